/*
 * Defines the status levels and sensor kinds shared by the utilization types, and a summary
 * pairing one sensor kind with one status.
 */
using System;

namespace UtilizationLib
{
    /// <summary>
    /// Byte-backed values rise from Init to Critical.
    /// </summary>
    public enum UtilStatus : byte
    {
        Init = 0x00,
        Normal = 0x01,
        Warning = 0x02,
        Critical = 0x03,
    }

    public enum UtilizationSensorType
    {
        Partition = 0x00,
        DIMM = 0x01,
        CPU = 0x02,
        Network = 0x03,
    }

    public class UtilizationSummary
    {
        public UtilizationSensorType Type { get; set; }
        public UtilStatus Status { get; set; }
    }
}
