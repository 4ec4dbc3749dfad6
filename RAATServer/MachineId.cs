/*
 * Reads the Linux machine id as a Guid. It throws if the file is missing or malformed.
 */
using System;
using System.IO;

namespace Eldelin {
    public static class MachineId {
        public static Guid
        GetMachineId()
        {
            return Guid.Parse(File.ReadAllText("/etc/machine-id").Trim());
        }
    }
}
