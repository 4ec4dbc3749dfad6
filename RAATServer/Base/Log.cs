/*
 * Routes log lines through one process-wide writer. Log.Write stamps each message with local time
 * and level, then hands the line to Log.LogWriter. LogWriter serializes writes to one TextWriter
 * under a lock on itself. FileLogWriter appends to a file, flushing each line, and can be frozen
 * so that lines collect in memory until Unfreeze writes them in order. MultiLogWriter passes each
 * line to several writers, and passes Freeze and Unfreeze only to the writers among them that are
 * FileLogWriters.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Base
{
    public static class Log
    {
        public static LogWriter LogWriter { get; set; }

        public static void WriteError(string message)
        {
            Write("Error", message);
        }

        internal static void Write(string level, string message)
        {
            // The stamp is local time to the millisecond, with the largest unit first, so lines
            // from one time zone sort by plain text order.
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + ": " + message;
            // The property is read once into a local, so a writer swapped by another thread
            // between the null check and the call is never half seen.
            var writer = LogWriter;
            // Before a writer is set (the crash handler may run that early) lines go to standard error.
            if (writer != null)
                writer.WriteLine(line);
            else
                Console.Error.WriteLine(line);
        }
    }

    public class LogWriter
    {
        TextWriter _writer;

        /// <summary>
        /// Lets subclasses that keep their own output skip the TextWriter. Such a subclass must
        /// override WriteLine, because the base WriteLine would use the null _writer.
        /// </summary>
        protected LogWriter()
        {
        }

        public LogWriter(TextWriter writer)
        {
            _writer = writer;
        }

        public virtual void WriteLine(string line)
        {
            lock (this)
                _writer.WriteLine(line);
        }
    }

    /// <summary>
    /// Flushes every line, since the program ends with _exit; while frozen, lines wait in memory
    /// so that the file can be read whole.
    /// </summary>
    public class FileLogWriter : LogWriter
    {
        public string FileName { get; private set; }

        StreamWriter _writer;
        List<string> _held;

        public FileLogWriter(string filename)
        {
            FileName = filename;
            // Path.GetDirectoryName gives the Logs folder, and CreateDirectory does nothing when
            // that folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(filename));
            // Append keeps the lines of earlier runs. FileShare.ReadWrite lets other processes
            // open the log while it is open here. AutoFlush pushes each line to the file at once.
            _writer = new StreamWriter(new FileStream(filename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }

        public override void WriteLine(string line)
        {
            lock (this)
            {
                // A non-null _held is what marks the writer as frozen.
                if (_held != null)
                    _held.Add(line);
                else
                    _writer.WriteLine(line);
            }
        }

        public void Freeze()
        {
            // A second Freeze keeps the lines already held instead of starting a fresh list.
            lock (this)
                _held = _held ?? new List<string>();
        }

        public void Unfreeze()
        {
            lock (this)
            {
                // Held lines are written inside the same lock, so a line logged during Unfreeze
                // waits and lands after them, keeping the order.
                var held = _held;
                _held = null;
                if (held != null)
                    foreach (var line in held)
                        _writer.WriteLine(line);
            }
        }
    }

    public class MultiLogWriter : LogWriter
    {
        public LogWriter[] Writers { get; private set; }

        public MultiLogWriter(params LogWriter[] writers)
        {
            Writers = writers;
        }

        public override void WriteLine(string line)
        {
            // There is no lock here. Each writer locks only itself, so lines from two threads may
            // reach different writers in different orders.
            foreach (var writer in Writers)
                writer.WriteLine(line);
        }

        public void Freeze()
        {
            foreach (var writer in Writers)
                if (writer is FileLogWriter)
                    ((FileLogWriter)writer).Freeze();
        }

        public void Unfreeze()
        {
            foreach (var writer in Writers)
                if (writer is FileLogWriter)
                    ((FileLogWriter)writer).Unfreeze();
        }
    }
}
