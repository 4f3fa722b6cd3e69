/*
 * Describes one disk by index, device identifier and caption, with a list of its partitions and a
 * SMART record that carries its own status.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace UtilizationLib
{
    public class HddUtilization
    {
        public uint Index { get; set; }
        public string PNPDeviceID { get; set; }
        public SMARTinfo SMART { get;set ; }
        public List<PartitionInfo> Partitions;
        public string Caption { get; set; }

        /// <summary>
        /// Both start non-null, so callers can add partitions or set SMART fields without creating
        /// them first.
        /// </summary>
        public HddUtilization()
        {
            Partitions = new List<PartitionInfo>();
            SMART = new SMARTinfo();
        }
    }

    public class SMARTinfo 
    {
        public bool Active { get; set; }
        public bool PredictFailure { get; set; }
        public uint ReasonCode { get; set; }
        public UtilStatus UtilizationStatus { get; set; }
        public string Tag { get; set; }
    }
}
