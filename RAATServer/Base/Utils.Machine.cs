/*
 * Describes the machine and the build: the machine name, the OS text, and the vendor and model
 * read from the Linux DMI files under /sys/class/dmi/id. IsDevEnvironment decides from the entry
 * assembly's configuration attribute, and AppNameModifier turns that answer into a display suffix.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Base {
    public class JDictionary : System.Collections.Generic.Dictionary<string, object> {
    }

    public static partial class Utils {
        public static string MachineName {
            get { return Environment.MachineName; }
        }

        public static string AppNameModifier {
            get { return IsDevEnvironment ? " (dev)" : ""; }
        }

        public static string OSVersion {
            get { return RuntimeInformation.OSDescription; }
        }

        public static string Vendor {
            get { return ReadDmi("sys_vendor"); }
        }

        public static string Model {
            get { return ReadDmi("product_name"); }
        }

        /// <summary>
        /// True when the entry assembly was built in the Debug configuration.
        /// </summary>
        public static bool IsDevEnvironment {
            get {
                var config = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyConfigurationAttribute>();
                // A missing attribute counts as not dev. The comparison is case-sensitive, so a
                // configuration named "debug" does not match.
                return config != null && config.Configuration == "Debug";
            }
        }

        static string
        ReadDmi(string name)
        {
            var path = Path.Combine("/sys/class/dmi/id", name);
            // An absent file gives an empty string. Trim drops the trailing newline that sysfs
            // files end with. Read errors such as a denied permission still throw.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }
    }
}
