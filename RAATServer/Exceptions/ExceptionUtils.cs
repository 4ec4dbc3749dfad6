/*
 * Builds plain-text crash details. SysInfoToString gives a short summary of the application, OS,
 * machine, runtime and processor count. ExceptionToString renders an exception's type, message and
 * stack lines, followed by each inner exception nested one level deeper.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Eldelin.Exceptions
{
    public static class ExceptionUtils
    {
        static Assembly _parent;

        public static Assembly GetParentAssembly()
        {
            // The entry assembly is looked up once and then cached. Two threads racing here would
            // store the same value.
            if (_parent == null)
                _parent = Assembly.GetEntryAssembly();
            return _parent;
        }

        public static string SysInfoToString()
        {
            var name = GetParentAssembly().GetName();
            var sb = new StringBuilder();
            sb.AppendLine("Application: " + name.Name + " " + name.Version);
            sb.AppendLine("OS: " + RuntimeInformation.OSDescription);
            sb.AppendLine("Machine: " + Environment.MachineName);
            sb.AppendLine("Runtime: " + RuntimeInformation.FrameworkDescription);
            // Append rather than AppendLine, so the summary has no trailing newline.
            sb.Append("Processors: " + Environment.ProcessorCount);
            return sb.ToString();
        }

        public static string ExceptionToString(string indent, Exception e, string prefix)
        {
            var sb = new StringBuilder();
            if (prefix != null)
                sb.AppendLine(indent + prefix);
            sb.AppendLine(indent + e.GetType().FullName + ": " + e.Message);
            if (e.StackTrace != null)
                foreach (var line in e.StackTrace.Split('\n'))
                    sb.AppendLine(indent + line.TrimEnd('\r'));
            if (e.InnerException != null)
                sb.Append(ExceptionToString(indent + "    ", e.InnerException, "Inner exception:"));
            return sb.ToString();
        }
    }
}
