// Stand-in for the log dump of the audio devices on the network: this machine has none, so
// DumpAll answers with whatever devices a test adds to Devices, and none otherwise.
using System.Collections.Generic;

namespace Eldelin.Audio.Raat
{
    public class Device
    {
        public string Vendor { get; set; }
        public string Model { get; set; }
        public string Serial { get; set; }
        public string UniqueId { get; set; }
    }

    public class LogDump
    {
        public static readonly List<LogDump> Devices = new List<LogDump>();

        public Device Device { get; set; }
        public string Log { get; set; }

        public static IEnumerable<LogDump> DumpAll(int timeoutms)
        {
            lock (Devices)
                return Devices.ToArray();
        }
    }
}
