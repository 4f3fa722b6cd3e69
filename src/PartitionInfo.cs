/*
 * Holds one drive's reading: name, type, format and label, sizes in bytes, the used percent, its
 * threshold pair and the status derived from them.
 */
namespace UtilizationLib
{
    public class PartitionInfo
    {
        public string Name { get; set; }
        public DriveType DriveType { get; set; }
        public string DriveFormat { get; set; }
        public bool IsReady { get; set; }
        public string VolumeLabel { get; set; }
        public long UsedSpace { get; set; }
        public long TotalSize { get; set; }
        public long AvailableFreeSpace { get; set; }
        public int UsedPercent { get; set; }
        public UtilStatus UtilizationStatus { get; set; }
        /// <summary>
        /// Partition tags take the form "PART_" plus the name, such as "PART_/", and are matched
        /// against the UtilizationTag column.
        /// </summary>
        public string Tag { get; set; }
        /// <summary>
        /// HC and HW come from the matching threshold row; a row with HW 101 and HC 102 yields HW
        /// 101 and HC 102 here.
        /// </summary>
        public int HC { get; set; }
        public int HW { get; set; }
    }

    /// <summary>
    /// Same members and values as System.IO.DriveType, which is cast into it.
    /// </summary>
    public enum DriveType
    {
        Unknown = 0,
        NoRootDirectory = 1,
        Removable = 2,
        Fixed = 3,
        Network = 4,
        CDRom = 5,
        Ram = 6,
    }
}
