/*
 * Sets up process-wide identity and logging. Init records the product name that the folder helpers
 * in Base.Utils need, then installs a writer that sends each log line to a file under Logs in the
 * application data folder and to standard output. The Write methods pass a level and a message on
 * to Log.Write.
 */
using System;
using System.IO;
using System.Reflection;

using Base;

namespace Eldelin
{
    public static class Debug
    {
        public static string Product { get; private set; }

        public static string Source { get; private set; }

        public static Version Version
        {
            // Taken from the entry assembly, so this is the version of the program that was
            // launched.
            get { return Assembly.GetEntryAssembly().GetName().Version; }
        }

        public static string SerialNumber
        {
            // Format "N" gives 32 hex digits with no hyphens.
            get { return MachineId.GetMachineId().ToString("N"); }
        }

        public static void Init(string name)
        {
            Product = name;
            Source = name;

            // GetLocalApplicationDataDirectory reads Product, so Product has to be set on the
            // lines above before this call.
            var logfile = Path.Combine(Base.Utils.GetLocalApplicationDataDirectory(), "Logs", name + "_log.txt");
            Log.LogWriter = new MultiLogWriter(new FileLogWriter(logfile), new LogWriter(Console.Out));
        }

        public static void WriteCritical(string format, params object[] args) { _Write("Critical", format, args); }
        public static void WriteError(string format, params object[] args) { _Write("Error", format, args); }
        public static void WriteWarning(string format, params object[] args) { _Write("Warning", format, args); }
        public static void WriteInfo(string format, params object[] args) { _Write("Info", format, args); }
        public static void WriteTrace(string format, params object[] args) { _Write("Trace", format, args); }
        public static void WriteDebug(string format, params object[] args) { _Write("Debug", format, args); }

        static void _Write(string level, string format, object[] args)
        {
            // Messages often carry braces of their own, so they are formatted only when given args.
            Log.Write(level, args != null && args.Length > 0 ? string.Format(format, args) : format);
        }
    }
}
