using System;

namespace Eldelin {
    public static class EldelinCommandLine {
        /// <summary>
        /// Reads -name or -name=value from the program's arguments: the value, "" for a bare
        /// -name, null when absent.
        /// </summary>
        public static string
        Get(string name)
        {
            var args = Environment.GetCommandLineArgs();
            for(int i = 1; i < args.Length; i++) {
                if(args[i] == "-" + name)
                    return "";
                if(args[i].StartsWith("-" + name + "=", StringComparison.Ordinal))
                    return args[i].Substring(name.Length + 2);
            }
            return null;
        }
    }
}
