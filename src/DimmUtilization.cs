/*
 * Holds one memory reading as plain properties; used, available, total and percent are each set
 * independently, so nothing here keeps them consistent.
 */
using System.Management;

namespace UtilizationLib
{
    public class DimmUtilization
    {
        public ulong AvailablePhysicalMemory { get; set; }
        public ulong TotalPhysicalMemory { get; set; }
        public ulong UsedPhysicalMemory { get; set; }
        public UtilStatus UtilizationStatus { get; set; }
        public int UsedPercent { get; set; }
        public string Tag { get; set; }
        public int HC { get; set; }
        public int HW { get; set; }
    }
}
