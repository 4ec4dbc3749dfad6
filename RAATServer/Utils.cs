/*
 * Small shared helpers: a one-argument callback delegate, version text with a chosen separator,
 * the lowercase hex MD5 of a string's UTF-8 bytes, a stream copy, and running a program to get its
 * exit code and standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Eldelin
{
    public delegate void Callback<T>(T arg);

    public static class VersionExtensions
    {
        public static string Serialize(this Version version, char separator)
        {
            return version.ToString().Replace('.', separator);
        }
    }

    static class Utils
    {
        public static string StringMD5(string text)
        {
            using (var md5 = MD5.Create())
                return Convert.ToHexString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        public static void CopyStream(Stream from, Stream to)
        {
            from.CopyTo(to);
        }

        /// <summary>
        /// Returns the exit code; a program that can't be started gives -1 and no output.
        /// </summary>
        public static int RunProcess(string file, string args, out string output)
        {
            try
            {
                // Redirecting output requires UseShellExecute to be false. Standard error is not
                // redirected, so the child writes it to this process's own standard error.
                var psi = new ProcessStartInfo(file, args ?? "") { RedirectStandardOutput = true, UseShellExecute = false };
                using (var p = Process.Start(psi))
                {
                    // Output is read to the end before WaitForExit, so a child that fills the pipe
                    // is never left blocked waiting for a reader.
                    output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Exception)
            {
                // Any failure, whether while starting or while reading, gives -1. A program that
                // itself exits with -1 looks the same.
                output = null;
                return -1;
            }
        }
    }
}
