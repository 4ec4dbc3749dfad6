using System;
using System.IO;

namespace Eldelin {
    /// <summary>
    /// One setting, kept as the text file Settings/name in the application data folder.
    /// </summary>
    public class EldelinSettings {
        string _path;

        public EldelinSettings(string name)
        {
            _path = Path.Combine(Base.Utils.GetLocalApplicationDataDirectory(), "Settings", name);
        }

        public bool Exists {
            get { return File.Exists(_path); }
        }

        public string String {
            get { return File.ReadAllText(_path); }
            set {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, value);
            }
        }
    }
}
