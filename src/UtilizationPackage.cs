/*
 * Collects a snapshot of network adapter load, per-core CPU load, physical memory use and fixed or
 * removable drive usage into one object that can be written to and read back from XML.
 * GetCurrentUtilization and GenerateXmlReport first make sure the CPU and network counters are set
 * up once per instance. They then refresh the network, CPU, memory and partition data in that
 * order, and GetCurrentUtilization also hashes the partition list. After
 * GetCurrentUtilizationWithStatus enables checks, each reading is compared with warning and
 * critical thresholds looked up in a DataTable by sensor type and tag. CPU readings are smoothed
 * against a cached previous sample, NIC speeds are cached in a static dictionary shared by all
 * instances, and only public fields and properties are serialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Management;
using System.Xml.Serialization;
using System.IO;
using System.IO.Ports;
using System.Xml;
using DbgLib;
using System.Text.RegularExpressions;
using System.Data;


namespace UtilizationLib
{
    /// <summary>
    /// Each instance keeps its own counters, CPU history and check settings, so one-time counter
    /// setup and CPU smoothing only carry over when the same instance is sampled again.
    /// </summary>
    public class UtilizationPackage
    {        
        /// <summary>
        /// Set once both counter setups have run; it is private, so it is never written to XML, and
        /// a loaded instance sets its counters up again on the first sample.
        /// </summary>
        private bool m_bInitedPerformanceCounter { get; set; }

        /// <summary>
        /// Mean of the per-core ProcessorTime values from the latest CPU sample. It is left
        /// unchanged when the sample list is empty, because Average then throws before the
        /// assignment.
        /// </summary>
        public float CpuTotalProcessorTime;
        public List<CpuUtilization> CPUs;
        public List<NetworkUtilization> Networks;
        public List<PartitionInfo> Partitions;
        public DimmUtilization Dimm;
        /// <summary>
        /// Decimal rendering of the MD5 digest of PartitionHashString, set by
        /// CalcPartitionHashValue, or empty if hashing fails.
        /// </summary>
        public string PartitionHashValue;
        /// <summary>
        /// Built up by GetPartitionUtilization from each partition's label, tag and drive type; it
        /// is private, so it is not serialized.
        /// </summary>
        private string PartitionHashString;

        /// <summary>
        /// Threshold table and check flag, both set by GetCurrentUtilizationWithStatus. While the
        /// flag is false, every reading gets UtilStatus.Init and its HW and HC are left unset.
        /// </summary>
        private DataTable m_dtUtilizationNotifySetting=null;
        private bool m_bCheckStatus=false;

        /// <summary>
        /// Static cache of WMI-reported adapter speeds keyed by interface GUID, shared across all
        /// instances and created on first use; only successful lookups are stored.
        /// </summary>
        private static Dictionary<string, long> m_dicNicSpeed { get; set; }
        /// <summary>
        /// Raised by GetUtilStatus when a device has no row in the threshold table; only the
        /// constructor sets it back to false. It is public, so it is serialized.
        /// </summary>
        public bool m_NewDeviceDetected { get; set; }


        /// <summary>
        /// Starts with empty lists and a blank DimmUtilization, so serialization and ToDictionary
        /// work before any sample. Status checks stay off until GetCurrentUtilizationWithStatus
        /// turns them on.
        /// </summary>
        public UtilizationPackage()
        {
            Networks = new List<NetworkUtilization>();
            CPUs = new List<CpuUtilization>();
            Partitions = new List<PartitionInfo>();
            Dimm = new DimmUtilization();
            m_bInitedPerformanceCounter = false;
            m_bCheckStatus = false;
            m_dtUtilizationNotifySetting = null;
            m_NewDeviceDetected = false;
        }

        /// <summary>
        /// One "% Processor Time" counter per logical processor, filled only when there are at most
        /// 32 logical processors.
        /// </summary>
        private List<PerformanceCounter> perfCounterCPUs;     
        /// <summary>
        /// Logical processor count from GetNativeSystemInfo. It stays 0 until InitCPUCounter runs,
        /// and a value above 32 selects the WMI path.
        /// </summary>
        private int LogicCoreNumber = 0;        
        /// <summary>
        /// Starting core index for each processor package, built by GetCoreIndexBaseDic.
        /// </summary>
        private Dictionary<int, int> dicCoreIndexShifBaseTable;     

        /// <summary>
        /// Previous CPU sample, used by calcCpuCoreProcessorTime for smoothing. It is null until
        /// the first sample is cached, so the first sample is reported unsmoothed.
        /// </summary>
        private List<CpuUtilization> preCpuUtil = null;     

        /// <summary>
        /// Snapshot of the "Network Interface" instance names taken when the counters are
        /// initialized; adapters are matched only against this snapshot.
        /// </summary>
        private string[] m_NicInstanceNames = null;
        private PerformanceCounterCategory m_NicPerfCounterCategory;
        private PerformanceCounter m_pfNicTotalBytes = null;
        private PerformanceCounter m_pfNicBandWith = null;

        #region GenerateXmlReport
        /// <summary>
        /// Refreshes network, CPU, memory and partition data, then overwrites FileName with this
        /// object's XML in UTF-8 without a byte order mark. PartitionHashValue is not recomputed
        /// here, so it keeps the value from the last GetCurrentUtilization call. Returns false if
        /// serialization throws.
        /// </summary>
        public bool GenerateXmlReport(string FileName)
        {
            // Initialization must come before the sampling calls, which read the counters,
            // instance names and LogicCoreNumber that it sets.
            PerformanceCounterInitCheck();
            Networks = GetNetworkUtilization();
            CPUs = GetCpuUtilization();
            Dimm = GetDimmUtilization();
            Partitions = GetPartitionUtilization();
            XmlSerializer serializer = new XmlSerializer(typeof(UtilizationPackage));
            using (StreamWriter writer = new StreamWriter(FileName, false, new UTF8Encoding()))
            {
                try
                {
                    AswmEntDebug.WriteLine("Save NetworkAdapterInfo");
                    serializer.Serialize(writer, this);
                    writer.Flush();
                    writer.Close();
                }
                catch (Exception ex)
                {
                    AswmEntDebug.WriteLine(ex.ToString());
                    return false;
                }
                return true;
            }
        }
        #endregion

        /// <summary>
        /// Refreshes every collection on this same instance and returns it, so the returned
        /// reference is the caller's own object. Returns null if any step throws past its own
        /// handling.
        /// </summary>
        public UtilizationPackage GetCurrentUtilization()
        {
            try
            {
                PerformanceCounterInitCheck();
                AswmEntDebug.WriteLine(" - GetCurrentUtilization : Network ");
                Networks = GetNetworkUtilization();
                AswmEntDebug.WriteLine(" - GetCurrentUtilization : Network , count : " + Networks.Count.ToString());
  
                AswmEntDebug.WriteLine(" - GetCurrentUtilization : CPU ");            
                CPUs = GetCpuUtilization();
                AswmEntDebug.WriteLine(" - GetCurrentUtilization : CPU , count : " + CPUs.Count.ToString());
 
                AswmEntDebug.WriteLine(" - GetCurrentUtilization : DIMM ");    
                Dimm = GetDimmUtilization();
                AswmEntDebug.WriteLine(" - GetCurrentUtilization : DIMM , count : " + Dimm.Tag.ToString());

                AswmEntDebug.WriteLine(" - GetCurrentUtilization : Partition ");    
                Partitions = GetPartitionUtilization();
                AswmEntDebug.WriteLine(" - GetCurrentUtilization : Partition , count : " + Partitions.Count.ToString());

                AswmEntDebug.WriteLine(" - GetCurrentUtilization : HashValue ");    
                // Must follow GetPartitionUtilization, which rebuilds the string that this hashes.
                CalcPartitionHashValue();
                

                return this;
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
                return null;
            }

        }

        /// <summary>
        /// Turns on threshold checks and stores the table before sampling. Both stay set on the
        /// instance, so later GetCurrentUtilization and GenerateXmlReport calls also compute
        /// statuses against this table.
        /// </summary>
        public UtilizationPackage GetCurrentUtilizationWithStatus(DataTable dtUtilizationSetting)
        {
            try
            {
                AswmEntDebug.WriteLine("Call GetCurrentUtilizationWithStatus() method ");
                m_bCheckStatus = true;
                m_dtUtilizationNotifySetting = dtUtilizationSetting;
                return GetCurrentUtilization();
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
                return null;
            }
        }


        /// <summary>
        /// Sets up the CPU and NIC counters once per instance. Both init methods catch their own
        /// exceptions, so the flag becomes true even if setup partly failed, and setup is not
        /// retried.
        /// </summary>
        private void PerformanceCounterInitCheck()
        {
            try
            {
                if (!m_bInitedPerformanceCounter)
                {
                    AswmEntDebug.WriteLine("PerformanceCounterInitCheck ... Start");
                    InitCPUCounter();
                    InitNicPerformanceCounter();
                    AswmEntDebug.WriteLine("Init Utilization Performance Counter... Done");
                    m_bInitedPerformanceCounter = true;
                }
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
            }

        }

        /// <summary>
        /// Serializes the current state as it stands, without sampling again; returns false on any
        /// I/O or serialization error.
        /// </summary>
        public bool SaveToXml(string FileName)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(UtilizationPackage));
                using (TextWriter writer = new StreamWriter(FileName))
                {
                    serializer.Serialize(writer, this);
                    writer.Close();
                }
                return true;
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Flattens the latest readings into a tag-to-status map, in the order DIMM, CPUs,
        /// partitions, networks. Each Add has its own try, so a duplicate tag, such as two adapters
        /// with the same description, is logged and the later entry is dropped while the rest are
        /// kept.
        /// </summary>
        public Dictionary<string, UtilizationSummary> ToDictionary()
        {
            Dictionary<string, UtilizationSummary> dic = new Dictionary<string, UtilizationSummary>();
            try
            {                
                UtilizationSummary util = new UtilizationSummary();          
                util.Status = this.Dimm.UtilizationStatus;
                util.Type = UtilizationSensorType.DIMM;
                dic.Add(this.Dimm.Tag, util);
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
            }

            foreach(CpuUtilization cpu in CPUs)
            {
                try
                {
                    UtilizationSummary summary = new UtilizationSummary();
                    summary.Type = UtilizationSensorType.CPU;
                    summary.Status = cpu.UtilizationStatus;
                    dic.Add(cpu.Tag, summary);
                }
                catch (System.Exception ex)
                {
                    AswmEntDebug.WriteLine(ex.ToString());
                }
            }

            foreach (PartitionInfo part in Partitions)
            {
                try
                {
                    UtilizationSummary summary = new UtilizationSummary();
                    summary.Type = UtilizationSensorType.Partition;
                    summary.Status = part.UtilizationStatus;
                    dic.Add(part.Tag, summary);
                }
                catch (System.Exception ex)
                {
                    AswmEntDebug.WriteLine(ex.ToString());
                }
            }

            foreach (NetworkUtilization net in Networks)
            {
                try
                {
                    UtilizationSummary summary = new UtilizationSummary();
                    summary.Type = UtilizationSensorType.Network;
                    summary.Status = net.UtilizationStatus;
                    dic.Add(net.Tag, summary);
                }
                catch (System.Exception ex)
                {
                    AswmEntDebug.WriteLine(ex.ToString());
                }
            }
            
            return dic;
        }

        /// <summary>
        /// Returns null both when the file does not exist and when it cannot be read as a
        /// UtilizationPackage. Private state such as counters, CPU history and check settings is
        /// not stored in XML, so a loaded instance starts with none of it.
        /// </summary>
        public static UtilizationPackage LoadFromXml(string FileName)
        {
            if (!File.Exists(FileName))
            {
                return null;
            }
            
            XmlSerializer serializer = new XmlSerializer(typeof(UtilizationPackage));
            try
            {
                UtilizationPackage item;
                 
                using (FileStream stream = new FileStream(FileName, FileMode.Open, FileAccess.Read))
                {
                     XmlTextReader reader = new XmlTextReader(stream);

                    reader.Normalization = true;
                    item = (UtilizationPackage)serializer.Deserialize(reader);
                }
                return item;
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
                return null;
            }

        }

        #region NIC utilization function

        /// <summary>
        /// Opens the "Network Interface" category and records its instance names for
        /// GetNicInstanceName.
        /// </summary>
        private void InitNicPerformanceCounter()
        {
            try
            {
                m_NicPerfCounterCategory = new PerformanceCounterCategory("Network Interface");
                m_NicInstanceNames = m_NicPerfCounterCategory.GetInstanceNames();
                m_pfNicTotalBytes = new PerformanceCounter("Network Interface", "Bytes Total/sec", true);
                m_pfNicBandWith = new PerformanceCounter("Network Interface", "Current Bandwidth", true);
                
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Builds one entry per adapter, leaving out tunnel and loopback types and descriptions
        /// containing Bluetooth, Mobile or MBIM. Speed comes from WMI, with NetworkInterface.Speed
        /// as the fallback. Load is measured only for IPv4-capable adapters that are up and whose
        /// description matches a counter instance. Returns null rather than an empty list when the
        /// platform reports no interfaces; otherwise the result is sorted by NICName.
        /// </summary>
        private List<NetworkUtilization> GetNetworkUtilization()
        {
            List<NetworkUtilization> Networks = new List<NetworkUtilization>();
            try
            {
                IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                if (interfaces == null || interfaces.Length < 1)
                {
                    Console.WriteLine("  No network interfaces found.");
                    return null;
                }

                foreach (NetworkInterface nic in interfaces)
                {
                    string nicDescription = string.Empty;
                    // Reading Description can throw for an adapter, and such an adapter is skipped
                    // entirely.
                    try
                    {
                        nicDescription = nic.Description;
                    }
                    catch (System.Exception ex)
                    {
                        AswmEntDebug.WriteLine(ex.ToString());
                        continue;
                    }                  

                    if (nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel
                        && nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                        && !nicDescription.Contains("Bluetooth") 
                        && !nicDescription.Contains("Mobile")
                        && !nicDescription.Contains("MBIM"))
                    {
                        try
                        {
                            NetworkUtilization util = new NetworkUtilization();
                            IPInterfaceProperties nicProperties = nic.GetIPProperties();
                            util.NICName = nic.Description;
                            // The value is copied only if it is defined in the
                            // NetworkInterfaceType enum. Platform values this enum does not define
                            // are stored as Unknown.
                            if (Enum.IsDefined(typeof(NetworkInterfaceType),(int)nic.NetworkInterfaceType))
                            {
                                util.Type = nic.NetworkInterfaceType;
                            }
                            else
                            {
                                util.Type = NetworkInterfaceType.Unknown;
                            }
                            util.ConnectionStatus = nic.OperationalStatus;
                            

                            // An adapter that is not up gets speed 0, which later sets
                            // LoadPercentage to 0 without sampling.
                            if (util.ConnectionStatus != OperationalStatus.Up)
                            {
                                util.Speed = 0;
                            }
                            else
                            {
                                util.Speed = GetNicSpeedByGUID(nic.Id);

                                // A zero from the WMI lookup (no match, a failed query or a null
                                // Speed) falls back to the speed NetworkInterface reports.
                                if (util.Speed == 0)
                                {
                                    util.Speed = nic.Speed;
                                }
                            }
                            
                            // The description also serves as the tag for the threshold lookup and
                            // as the ToDictionary key.
                            util.Tag = util.NICName;

                            // Adapters without IPv4 keep default byte counts, load and status, but
                            // they are still added.
                            if (nic.Supports(NetworkInterfaceComponent.IPv4))
                            {
                                IPv4InterfaceStatistics statistics = nic.GetIPv4Statistics( );
                                util.BytesReceived =   statistics.BytesReceived;
                                util.BytesSent = statistics.BytesSent;
                                if (util.Speed == 0)
                                {
                                    util.LoadPercentage = 0;
                                }
                                else
                                {
                                    string instanceName = GetNicInstanceName(util.NICName);
                                    if (!string.IsNullOrEmpty(instanceName))
                                    {                                        
                                        // Blocks for about a second per adapter, since
                                        // getNicLoadPercentage takes ten samples 100 ms apart.
                                        util.LoadPercentage = (float)getNicLoadPercentage(instanceName);
                                    }
                                    else
                                    {
                                        AswmEntDebug.WriteLine("Can't get NIC utilization , skip " + util.NICName);
                                        // This continue skips Networks.Add, so an up, IPv4-capable
                                        // adapter with no matching counter instance is left out of
                                        // the result.
                                        continue;
                                    }
                                }
                                if (m_bCheckStatus)
                                {
                                    int HW = 0;
                                    int HC = 0;                                    
                                    // The load is truncated to int before the comparison, so 79.9%
                                    // is checked as 79.
                                    util.UtilizationStatus = GetUtilStatus(UtilizationSensorType.Network, util.Tag, (int)util.LoadPercentage, ref HW, ref HC);
                                    util.HC = HC;
                                    util.HW = HW;
                                }
                                else
                                {
                                    util.UtilizationStatus = UtilStatus.Init;
                                }
                            }
                            
                            Networks.Add(util);
                        }
                        catch (System.Exception ex)
                        {
                            AswmEntDebug.WriteLine(ex.ToString());
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
            }

            Networks = Networks.OrderBy(x => x.NICName).ToList();
            return Networks;
        }

        /// <summary>
        /// Looks up the adapter's speed in Win32_NetworkAdapter by GUID, using the static cache
        /// when it already holds the key. Backslashes and single quotes in the GUID are escaped for
        /// the WQL string literal. The first matching row's Speed is cached and returned. If
        /// nothing matches or the query throws, 0 is returned and not cached, so the query runs
        /// again on the next call.
        /// </summary>
        private long GetNicSpeedByGUID(string strNicGUID)
        {
            try
            {
                // On the very first call the cache is created and the key check is skipped, since
                // the cache is empty.
                if(m_dicNicSpeed==null)
                {
                    m_dicNicSpeed = new Dictionary<string, long>();
                }
                else if (m_dicNicSpeed.ContainsKey(strNicGUID))
                {
                    return m_dicNicSpeed[strNicGUID];
                }

                using (ManagementObjectSearcher mos = new ManagementObjectSearcher(@"root\CIMV2",
                                  string.Format("SELECT * FROM Win32_NetworkAdapter where GUID ='{0}' ",strNicGUID.Replace("\\", "\\\\").Replace("'", "\\'"))))
                using (ManagementObjectCollection moc = mos.Get())
                {
                    foreach (ManagementBaseObject managementBaseObject in moc)
                    {
                        long Speed = Convert.ToInt64(managementBaseObject["Speed"]);
                        m_dicNicSpeed.Add(strNicGUID, Speed);
                        return Speed;
                    }
                }
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
            }

            return 0;
        }

        /// <summary>
        /// Public, so it can be called with any "Network Interface" instance name. Returns the
        /// averaged load percentage, or 0 if a counter cannot be opened or read.
        /// </summary>
        public double getNicLoadPercentage(string networkCard)
        {
            try
            {
                float bandwidth;
                float totalSentBytes = 0;
                float totalReceivedBytes = 0;
                using (PerformanceCounter pcBandwidth = new PerformanceCounter("Network Interface", "Current Bandwidth", networkCard))
                using (PerformanceCounter pcSentBytesPerSecond = new PerformanceCounter("Network Interface", "Bytes Sent/sec", networkCard))
                using (PerformanceCounter pcReceivedBytesPerSecond = new PerformanceCounter("Network Interface", "Bytes Received/sec", networkCard))
                {
                    bandwidth = pcBandwidth.NextValue();
                    // The first NextValue of a rate counter returns 0, so each counter is read once
                    // to start it, and then sampled ten times, 100 ms apart, to get real readings.
                    pcSentBytesPerSecond.NextValue();
                    pcReceivedBytesPerSecond.NextValue();
                    for (int i = 0; i < 10; i++)
                    {
                        System.Threading.Thread.Sleep(100);
                        totalSentBytes += pcSentBytesPerSecond.NextValue();
                        totalReceivedBytes += pcReceivedBytesPerSecond.NextValue();
                    }
                }

                // Sums ten samples of bytes per second and divides by ten times the
                // bandwidth in bits per second. The factor 8 turns bytes into bits. Example: 10
                // samples totalling 12,500,000 B at 100,000,000 bps gives 8*12.5e6/(1e9)*100 =
                // 10%. A bandwidth of 0 gives infinity or NaN rather than an exception.
                double loadPercentage = (8 * (totalSentBytes + totalReceivedBytes) / (bandwidth * 10)) * 100;

                AswmEntDebug.WriteLine(string.Format("Network Utilization : TotalBytes : {0} ; BandWith : {1} ; Percentage : {2}%",
                    (totalSentBytes + totalReceivedBytes).ToString(), bandwidth.ToString(), loadPercentage.ToString()));
                
                return loadPercentage;
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
                return 0;
            }
        }

        /// <summary>
        /// Matches an adapter description to a counter instance name by removing every character
        /// other than ASCII letters and digits from both, then comparing the rest exactly,
        /// including case. For example, "Intel(R) Ethernet #2" and "Intel[R] Ethernet _2" both
        /// reduce to "IntelREthernet2". Returns empty when nothing matches, or when the name
        /// snapshot was never taken and the loop throws.
        /// </summary>
        private string GetNicInstanceName(string NicName)
        {
            try
            {
                AswmEntDebug.WriteLine(string.Format("Get NIC insatance name , NIC Name : {0} ",NicName));
                for (int index = 0; index < m_NicInstanceNames.Length;index++ )
                {
                    string insName = Regex.Replace(m_NicInstanceNames[index], @"[^a-zA-Z\d]", "");
                    string nicName = Regex.Replace(NicName, @"[^a-zA-Z\d]", "");
                    AswmEntDebug.WriteLine(string.Format("Comapre : {0} , {1} ",nicName,insName));
                    if (insName == nicName)
                    {
                        AswmEntDebug.WriteLine("=> Equal");
                        return m_NicInstanceNames[index];
                    }
                    AswmEntDebug.WriteLine("=> Not Equal");
                }
                return string.Empty;
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
                return string.Empty;
            }
        }


        #endregion

        #region CPU utilization function

        /// <summary>
        /// Creates per-core counters only when the Processor category exists and there are at most
        /// 32 logical processors. With more, perfCounterCPUs stays empty and GetCpuUtilization
        /// reads WMI instead.
        /// </summary>
        private void InitCPUCounter()
        {
            try
            {
                if (PerformanceCounterCategory.Exists("Processor"))
                {
                    perfCounterCPUs = new List<PerformanceCounter>();
                    LogicCoreNumber = GetLogicCoreNumber();
                    dicCoreIndexShifBaseTable = GetCoreIndexBaseDic();
                    AswmEntDebug.WriteLine("Detect CPU logic Core Numbers : " + LogicCoreNumber.ToString());

                    // This limit and the one in GetCpuUtilization must stay equal; otherwise the
                    // chosen path would find no counters or would miss the ones that exist.
                    if (LogicCoreNumber <= 32)
                    {
                        for (int index = 0; index < LogicCoreNumber; index++)
                        {
                            PerformanceCounter perfCounterCPU = new PerformanceCounter("Processor", "% Processor Time");
                            // Instance names are the plain processor numbers "0", "1" and so on,
                            // which become the IDs and the Core_n tags.
                            perfCounterCPU.InstanceName = index.ToString();
                            perfCounterCPUs.Add(perfCounterCPU);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Reads dwNumberOfProcessors from GetNativeSystemInfo, which reports the native count even
        /// for a 32-bit process on 64-bit Windows. Falls back to 1 if the call throws.
        /// </summary>
        private int GetLogicCoreNumber()
        {
            try
            {
                UtilizationLib.NativeMethods.SYSTEM_INFO systemInfo = new NativeMethods.SYSTEM_INFO();
                NativeMethods.GetNativeSystemInfo(ref systemInfo);

                return (int)systemInfo.dwNumberOfProcessors;
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
                return 1;
            }
        }
      
        /// <summary>
        /// Maps each Win32_Processor DeviceID number to the number of logical processors on all
        /// lower-numbered processors, giving a starting offset. Example: CPU0 with 16 and CPU1 with
        /// 16 give {0:0, 1:16}, and a third with 8 adds {2:32}. If a lower number is missing, the
        /// indexer throws and the partly built table is returned.
        /// </summary>
        private Dictionary<int, int> GetCoreIndexBaseDic()
        {
            Dictionary<int, int> dicLogicCoreCountPerNuma = new Dictionary<int, int>();
            Dictionary<int, int> dicNumaIndexShifBaseTable = new Dictionary<int, int>();

            try
            {
                ManagementObjectSearcher cpuQuery = new ManagementObjectSearcher("root\\CIMV2",
                                                                              "SELECT * FROM Win32_Processor");
                foreach (ManagementObject item in cpuQuery.Get())
                {
                    int deviceId = Convert.ToInt16(Convert.ToString(item["DeviceID"]).Remove(0, 3));//[CPU1037]->[1037]
                    int logicalProcessors = Convert.ToInt16(item["NumberOfLogicalProcessors"]);
                    dicLogicCoreCountPerNuma.Add(deviceId, logicalProcessors);
                }

                foreach (int numa_key in dicLogicCoreCountPerNuma.Keys)
                {
                    if (numa_key == 0)
                    {
                        dicNumaIndexShifBaseTable.Add(0, 0);
                    }
                    else
                    {
                        int sum = 0;
                        for (int index = 0; index < numa_key; index++)
                        {
                            sum += dicLogicCoreCountPerNuma[index];
                        }
                        dicNumaIndexShifBaseTable.Add(numa_key, sum);
                    }
                }
                return dicNumaIndexShifBaseTable;
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
                return dicNumaIndexShifBaseTable;
            }
        }

        /// <summary>
        /// Sorts by the numeric value of ID, so Core_10 comes after Core_9 rather than after
        /// Core_1.
        /// </summary>
        private List<CpuUtilization> GetCpuUtilization()
        {
            List<CpuUtilization> CPUs = new List<CpuUtilization>();
            if (LogicCoreNumber > 32)
            {
                AswmEntDebug.WriteLine("Get Cpu Utilization By WMI");
                CPUs = GetCpuUtilizationByWmi().OrderBy(x => Convert.ToInt16(x.ID)).ToList();
            }
            else
            {
                AswmEntDebug.WriteLine("Get Cpu Utilization By Performance Counter");
                CPUs = GetCpuUtilizationByPerfCounter().OrderBy(x => Convert.ToInt16(x.ID)).ToList();
            }

            return CPUs;
        }

        /// <summary>
        /// Samples every counter once. An error while computing one core's value makes its
        /// ProcessorTime 0, while an error elsewhere in the inner try drops that core.
        /// </summary>
        private List<CpuUtilization> GetCpuUtilizationByPerfCounter()
        {
            AswmEntDebug.WriteLine("GetCpuUtilizationByPerfCounter count : " + perfCounterCPUs.Count.ToString());
            List<CpuUtilization> CPUs = new List<CpuUtilization>(perfCounterCPUs.Count) ;

            try
            {

                foreach (PerformanceCounter perfCounterCPU in perfCounterCPUs)
                {
                    CpuUtilization c = new CpuUtilization();
                    try
                    {
                        c.ID = perfCounterCPU.InstanceName;
                        c.Tag = string.Format("Core_{0}", c.ID);

                        try
                        {
                            // NextValue on a newly created rate counter returns 0 on its first
                            // call, so the first sample after initialization reports 0 for every
                            // core. Smoothing here reads preCpuUtil before this call's cache
                            // update replaces it.
                            c.ProcessorTime = calcCpuCoreProcessorTime(c.ID, perfCounterCPU.NextValue());
                        }
                        catch (System.Exception ex)
                        {
                            AswmEntDebug.WriteLine(ex.ToString());
                            c.ProcessorTime = 0;
                        }


                        if (m_bCheckStatus)
                        {
                            int HW = 0;
                            int HC = 0;
                            c.UtilizationStatus = GetUtilStatus(UtilizationSensorType.CPU, c.Tag, (int)c.ProcessorTime, ref HW, ref HC);
                            c.HW = HW;
                            c.HC = HC;
                        }
                        else
                        {
                            c.UtilizationStatus = UtilStatus.Init;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        AswmEntDebug.WriteLine(ex.ToString());
                        continue;
                    }
                    CPUs.Add(c);
                }

                // Caching only after all cores are computed keeps calcCpuCoreProcessorTime
                // comparing against the previous call's values rather than this one's.
                cacheCpuUtilization(CPUs);
               

                // Average throws on an empty list; the catch below then logs it, and the list is
                // returned without updating CpuTotalProcessorTime.
                CpuTotalProcessorTime = CPUs.Average(CPU => CPU.ProcessorTime);

                return CPUs;
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
            }
            return CPUs;

        }


        /// <summary>
        /// Reads formatted per-processor data from WMI, where each instance name is "group,core"
        /// and totals contain "_Total". Returns null if any exception other than a
        /// ManagementException reaches the outer catch.
        /// </summary>
        private List<CpuUtilization> GetCpuUtilizationByWmi()
        {         
            try
            {

                    List<CpuUtilization> CPUs = new List<CpuUtilization>(LogicCoreNumber);

                    try
                    {
                        ManagementObjectSearcher cpuQuery = new ManagementObjectSearcher("root\\CIMV2",
                                                                                       "SELECT Name,PercentProcessorTime FROM Win32_PerfFormattedData_Counters_ProcessorInformation");
                        int iCoresPerNuma = 0;
                        int iPreviouseNumaIndex = 0;
                        foreach (ManagementObject item in cpuQuery.Get())
                        {
                            string name = Convert.ToString(item["Name"]);
                            int index = 0;
                            if (!name.Contains("_Total"))
                            {
                                // A name part that is not an integer throws FormatException here,
                                // which the outer catch turns into a null result.
                                int[] indexList = Array.ConvertAll<string, int>(name.Split(','), int.Parse);
                                // iPreviouseNumaIndex never changes, so this counts the entries of
                                // group 0, whose indexes equal their core numbers. The flat index
                                // relies on WMI listing all group-0 entries before any later
                                // group. Example: after "0,0" to "0,7" the count is 8, and "1,3"
                                // maps to 1*8+3 = 11.
                                if (indexList[0] == iPreviouseNumaIndex)
                                {
                                    iCoresPerNuma++;
                                    AswmEntDebug.WriteLine(" iCoresPerNuma :" + iCoresPerNuma.ToString());
                                }
                                index = indexList[0] * iCoresPerNuma + indexList[1];

                                CpuUtilization c = new CpuUtilization();
                                c.ID = index.ToString();
                                c.Tag = string.Format("Core_{0}", c.ID);
                                AswmEntDebug.WriteLine(c.Tag);
                                // PercentProcessorTime is already a formatted percentage, so this
                                // path needs no warm-up read.
                                c.ProcessorTime =  calcCpuCoreProcessorTime(c.ID,  Convert.ToInt16(item["PercentProcessorTime"]));
                                if (m_bCheckStatus)
                                {
                                    int HW = 0;
                                    int HC = 0;
                                    c.UtilizationStatus = GetUtilStatus(UtilizationSensorType.CPU, c.Tag, (int)c.ProcessorTime, ref HW, ref HC);
                                    c.HW = HW;
                                    c.HC = HC;
                                }
                                else
                                {
                                    c.UtilizationStatus = UtilStatus.Init;
                                }


                                CPUs.Add(c);
                            }
                        }
                        cacheCpuUtilization(CPUs);
                    }
                    catch (ManagementException ex)
                    {
                        AswmEntDebug.WriteLine( ex.ToString());
                    }

                    // Runs even after a ManagementException, so an empty list reaches Average,
                    // which throws into the outer catch, and that returns null.
                    CpuTotalProcessorTime = CPUs.Average(CPU => CPU.ProcessorTime);
                    return CPUs;
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Keeps this sample for the next call; a new list is created on first use and cleared on
        /// later calls.
        /// </summary>
        private void cacheCpuUtilization(List<CpuUtilization> lsCurrentCpuUtil)
        {
            try
            {
                if (preCpuUtil == null)
                {
                    preCpuUtil = new List<CpuUtilization>();
                }
                else
                {
                    preCpuUtil.Clear();
                }
                AswmEntDebug.WriteLine("CPU Utilization Status Cached");
                preCpuUtil.AddRange(lsCurrentCpuUtil);
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
            }
            
        }

        /// <summary>
        /// Smooths a core's reading only when it crosses upward into the warning zone. If the new
        /// value is at or above the previous sample's HW while the previous value was below it, the
        /// two are averaged. Example: HW 80, previous 50 and current 90 give 70; a second 90 then
        /// stays 90. Without status checks HW is 0 and no reading is below it, so the value passes
        /// through unchanged.
        /// </summary>
        private float calcCpuCoreProcessorTime(string cpuId,float currentProcessorTime)
        {
            float calcCPU=0;
            if (preCpuUtil == null)
            {
                return currentProcessorTime;
            }
            CpuUtilization previousCPU = preCpuUtil.FindLast(x => x.ID == cpuId);          

            if (currentProcessorTime >= previousCPU.HW && previousCPU.ProcessorTime<previousCPU.HW)
            {
                calcCPU = (currentProcessorTime + previousCPU.ProcessorTime) / 2;
            }
            else
            {
                calcCPU = currentProcessorTime;
            }

            AswmEntDebug.WriteLine(string.Format("CPU ID : {0} , Previous Utilization is {1} , Current Utilization is {2} , after calc is {3}",cpuId,previousCPU.ProcessorTime,currentProcessorTime,calcCPU));
            return calcCPU;
        }


        #endregion


        /// <summary>
        /// Public, and it resets PartitionHashString on every call, so CalcPartitionHashValue
        /// reflects the last call here. Only drives that are ready, fixed or removable, and that
        /// report a nonzero size are included.
        /// </summary>
        public List<PartitionInfo> GetPartitionUtilization()
        {
            AswmEntDebug.WriteLine("Entry GetPartitionUtilization");

            List<PartitionInfo> Partitions = new List<PartitionInfo>();
            PartitionHashString = string.Empty;
            foreach (DriveInfo d in System.IO.DriveInfo.GetDrives())
            {
                try
                {
                    if (!d.IsReady)
                    {
                        AswmEntDebug.WriteLine("Utilization : Drive not ready , skip");
                        continue;
                    }

                    if (d.DriveType == System.IO.DriveType.Fixed || d.DriveType == System.IO.DriveType.Removable)
                    {
                        try
                        {
                            // A size of 0, or an error while reading the size, skips the drive.
                            if (d.TotalSize == 0)
                            {
                                continue;
                            }
                        }
                        catch (System.Exception ex)
                        {                            
                            AswmEntDebug.WriteLine(ex.ToString());
                            continue;
                        }

                        PartitionInfo p = new PartitionInfo();
                        // Converted by numeric value into this library's DriveType enum.
                        p.DriveType = (UtilizationLib.DriveType)d.DriveType;
                        p.DriveFormat = d.DriveFormat;
                        p.Name = d.Name;
                        p.IsReady = d.IsReady;
                        p.Tag = string.Format("PART_{0}", p.Name);

                        if (d.IsReady == true)
                        {
                            try
                            {
                                p.VolumeLabel = d.VolumeLabel;
                                p.UsedSpace = d.TotalSize - d.TotalFreeSpace;
                                p.TotalSize = d.TotalSize;
                                p.AvailableFreeSpace = d.AvailableFreeSpace;
                                // Rounded to the nearest integer: 60 GB used of 200 GB gives 30.
                                p.UsedPercent = Convert.ToInt32(((float)p.UsedSpace / (float)p.TotalSize) * 100);

                                if (m_bCheckStatus)
                                {
                                    int HW = 0;
                                    int HC = 0;                                    
                                    p.UtilizationStatus = GetUtilStatus(UtilizationSensorType.Partition, p.Tag, p.UsedPercent, ref HW, ref HC);
                                    p.HC = HC;
                                    p.HW = HW;
                                }
                                else
                                {
                                    p.UtilizationStatus = UtilStatus.Init;
                                }


                                // Each partition whose details were read without error adds
                                // "label;tag;type;". A changed label, an added or removed drive,
                                // or a changed type therefore alters the string and its hash. A
                                // partition that threw above is still listed but adds nothing
                                // here.
                                PartitionHashString += string.Format("{0};{1};{2};", p.VolumeLabel, p.Tag, p.DriveType.ToString());
                            }
                            catch (System.Exception ex)
                            {
                                AswmEntDebug.WriteLine(ex.ToString());
                            }
                        }
                        else
                        {
                            p.VolumeLabel = "";
                            p.UsedSpace = 0;
                            p.TotalSize = 0;
                            p.AvailableFreeSpace = 0;
                        }
                        Partitions.Add(p);
                    }
                }
                catch (System.Exception ex)
                {
                    AswmEntDebug.WriteLine(ex.ToString());
                }
            }
            return Partitions;
        }

        /// <summary>
        /// Hashes PartitionHashString with MD5 after encoding it with Encoding.Default. Each of the
        /// 16 digest bytes is written as an unpadded decimal number with no separator, so the
        /// result is 16 to 48 digits long; for example, bytes 7 and 200 become "7200".
        /// </summary>
        private void CalcPartitionHashValue()
        {
            try
            {
                //輸入字串轉成byte
                byte[] data = System.Text.Encoding.Default.GetBytes(PartitionHashString);

                System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();

                //tmpSource為md5加密後的值，是byte[]類型的
                byte[] tmpSource = md5.ComputeHash(data);

                //md5計算後的結果儲存到字串中
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < tmpSource.Length; i++)
                {
                    builder.Append(tmpSource[i].ToString());
                }
                PartitionHashValue = builder.ToString();
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
                PartitionHashValue = string.Empty;
            }
        }

        /// <summary>
        /// Reads total and available physical memory through the Visual Basic Computer.Info object.
        /// The used percentage is truncated: 16 GiB total with 4.5 GiB available gives 71 from
        /// 71.875. On an exception, any field not yet set keeps its default.
        /// </summary>
        private DimmUtilization GetDimmUtilization()
        {
            DimmUtilization dimm = new DimmUtilization();
            AswmEntDebug.WriteLine("Entry GetDimmUtilization");
            try
            {
                Microsoft.VisualBasic.Devices.Computer computer = new Microsoft.VisualBasic.Devices.Computer();
                dimm.AvailablePhysicalMemory = computer.Info.AvailablePhysicalMemory;
                dimm.TotalPhysicalMemory = computer.Info.TotalPhysicalMemory;
                dimm.UsedPhysicalMemory = computer.Info.TotalPhysicalMemory - computer.Info.AvailablePhysicalMemory;
                // This fixed tag is the key for memory in both the threshold table and
                // ToDictionary.
                dimm.Tag = "DIMM_ALL";
                dimm.UsedPercent = (int)((float)dimm.UsedPhysicalMemory / (float)dimm.TotalPhysicalMemory * 100);


                 if (m_bCheckStatus)
                 {
                     int HW = 0;
                     int HC = 0;                     
                     dimm.UtilizationStatus = GetUtilStatus(UtilizationSensorType.DIMM, dimm.Tag, dimm.UsedPercent, ref HW, ref HC);
                     dimm.HC = HC;
                     dimm.HW = HW;
                 }
                 else
                 {
                     dimm.UtilizationStatus = UtilStatus.Init;
                 }
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
            }
            return dimm;
        }        

        /// <summary>
        /// Finds the threshold row whose UtilizationID is the sensor type's fixed code and whose
        /// UtilizationTag equals the device tag, and passes its HW and HC back through the ref
        /// parameters. Below HW is Normal, from HW up to just below HC is Warning, and HC or above
        /// is Critical. Example: HW 70 and HC 90 give Normal for 69, Warning for 75 and Critical
        /// for 90. A missing row, a missing table or a conversion error yields Init, with HW and HC
        /// left at 0.
        /// </summary>
        private UtilStatus GetUtilStatus(UtilizationSensorType Type, string DeviceTag, int iCurrentUtilization, ref int HW, ref int HC)
        {
            string UtilizationID = string.Empty;
            switch (Type)
            {
                case UtilizationSensorType.Partition:
                    AswmEntDebug.WriteLine("HDD_Partition");
                    UtilizationID = "0101";
                    break;
                case UtilizationSensorType.DIMM:
                    AswmEntDebug.WriteLine("DIMM");
                    UtilizationID = "0102";
                    break;
                case UtilizationSensorType.CPU:
                    AswmEntDebug.WriteLine("CPU");
                    UtilizationID = "0103";
                    break;
                case UtilizationSensorType.Network:
                    AswmEntDebug.WriteLine("Network");
                    UtilizationID = "0104";
                    break;
                default:
                    return UtilStatus.Init;
                    
            }
            // Single quotes in the tag are doubled so the DataTable filter keeps a valid string
            // literal; a null tag is treated as empty.
            string sFilterCondition = string.Format("UtilizationID ='{0}' AND UtilizationTag ='{1}' ", UtilizationID,(DeviceTag ?? string.Empty).Replace("'", "''"));
            try
            {
                DataRow[] SingleDr = m_dtUtilizationNotifySetting.Select(sFilterCondition);
                if (SingleDr.Length == 0)
                {
                    AswmEntDebug.WriteLine("Utilization Notify Setting not found");
                    // Signals that a sensor has no threshold row yet, such as a newly attached
                    // drive.
                    m_NewDeviceDetected = true;
                    return UtilStatus.Init;
                }

                int iHW = Convert.ToInt16( SingleDr[0]["UtilizationHW"] );
                int iHC = Convert.ToInt32(SingleDr[0]["UtilizationHC"]);

                HW = iHW;
                HC = iHC;

                AswmEntDebug.WriteLine(string.Format ("Utilization HW : {0} , HC : {1} ,Current Value : {2}",HW.ToString(),HC.ToString(),iCurrentUtilization));

                if (iCurrentUtilization < iHW)
                {
                    return UtilStatus.Normal;
                }
                else if (iHW <= iCurrentUtilization && iCurrentUtilization < iHC)
                {
                    return UtilStatus.Warning;
                }
                else if (iHC <= iCurrentUtilization)
                {
                    return UtilStatus.Critical;
                }

                return UtilStatus.Init;
            }
            catch (System.Exception ex)
            {
                AswmEntDebug.WriteLine(ex.ToString());
                return UtilStatus.Init;
            }
        }
    }



   


}
