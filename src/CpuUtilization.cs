/*
 * Plain data holder for one processor reading and its status; nothing here computes or checks the
 * values.
 */
using System.Management;

namespace UtilizationLib
{
    public class CpuUtilization
    {
        public string ID { get; set; }
        public float ProcessorTime { get; set; }
        public UtilStatus UtilizationStatus { get; set; }
        public string Tag { get; set; }
        public int HC { get; set; }
        public int HW { get; set; }
    }
}
