/*
 * Exercises UtilizationPackage against the live machine: an unrated snapshot, a snapshot rated by
 * a threshold table, the XML report and save/load round trips, and the per-tag summary. Each test
 * builds its threshold DataTable with the same four columns that the example program reads from
 * CSV. Assertions depend on the host, for example on a fixed root partition tagged "PART_/" and on
 * at least one adapter that is up.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using UtilizationLib;
using Xunit;

namespace UtilizationLib.Tests
{
    public class UtilizationPackageTests
    {
        /// <summary>
        /// Each row is an object array in column order: ID, tag, HW, then HC.
        /// </summary>
        private static DataTable Thresholds(params object[][] rows)
        {
            DataTable table = new DataTable();
            table.Columns.Add("UtilizationID", typeof(string));
            table.Columns.Add("UtilizationTag", typeof(string));
            table.Columns.Add("UtilizationHW", typeof(int));
            table.Columns.Add("UtilizationHC", typeof(int));
            foreach (object[] row in rows)
            {
                table.Rows.Add(row);
            }
            return table;
        }

        [Fact]
        public void SnapshotReadsEverySensorUnrated()
        {
            UtilizationPackage package = new UtilizationPackage();
            Assert.Same(package, package.GetCurrentUtilization());

            // Cores are tagged Core_0 through Core_{n-1} in processor order, one per logical
            // processor.
            Assert.Equal(Enumerable.Range(0, Environment.ProcessorCount).Select(i => "Core_" + i), package.CPUs.Select(c => c.Tag));
            Assert.Equal("DIMM_ALL", package.Dimm.Tag);
            Assert.True(package.Dimm.TotalPhysicalMemory > 0);
            // Used memory is derived as total minus available, so with 16 GB total and 10 GB
            // available it is 6 GB.
            Assert.Equal(package.Dimm.TotalPhysicalMemory - package.Dimm.AvailablePhysicalMemory, package.Dimm.UsedPhysicalMemory);
            Assert.InRange(package.Dimm.UsedPercent, 0, 100);
            Assert.Equal(UtilizationLib.DriveType.Fixed, package.Partitions.Single(p => p.Tag == "PART_/").DriveType);
            // Adapters are listed sorted by NICName, loopback adapters are left out, and each tag
            // equals the adapter name.
            Assert.Equal(package.Networks.Select(n => n.NICName).OrderBy(n => n), package.Networks.Select(n => n.NICName));
            Assert.All(package.Networks, n => Assert.NotEqual(NetworkInterfaceType.Loopback, n.Type));
            Assert.All(package.Networks, n => Assert.Equal(n.NICName, n.Tag));
            // An adapter that is up is only kept once its counter instance is found and getNicLoadPercentage has run.
            Assert.Contains(package.Networks, n => n.ConnectionStatus == OperationalStatus.Up);

            // The hash stays the same across a second snapshot while the set of partitions does
            // not change.
            string hash = package.PartitionHashValue;
            Assert.False(string.IsNullOrEmpty(hash));
            package.GetCurrentUtilization();
            Assert.Equal(hash, package.PartitionHashValue);

            // Without a threshold table no status leaves Init and no device is flagged as new.
            Assert.All(package.CPUs, c => Assert.Equal(UtilStatus.Init, c.UtilizationStatus));
            Assert.All(package.Partitions, p => Assert.Equal(UtilStatus.Init, p.UtilizationStatus));
            Assert.All(package.Networks, n => Assert.Equal(UtilStatus.Init, n.UtilizationStatus));
            Assert.Equal(UtilStatus.Init, package.Dimm.UtilizationStatus);
            Assert.False(package.m_NewDeviceDetected);
        }

        [Fact]
        public void RatedSnapshotBandsEachSensorAndFlagsOnesWithoutRow()
        {
            // The thresholds put any percent from 0 to 100 in a known band: HW 0 with HC 101 makes
            // memory Warning, HW 101 keeps the root partition Normal, and HC 0 makes Core_0
            // Critical.
            DataTable table = Thresholds(
                new object[] { "0102", "DIMM_ALL", 0, 101 },
                new object[] { "0101", "PART_/", 101, 102 },
                new object[] { "0103", "Core_0", 0, 0 });
            UtilizationPackage package = new UtilizationPackage().GetCurrentUtilizationWithStatus(table);

            Assert.Equal(UtilStatus.Warning, package.Dimm.UtilizationStatus);
            Assert.Equal(0, package.Dimm.HW);
            Assert.Equal(101, package.Dimm.HC);
            PartitionInfo root = package.Partitions.Single(p => p.Tag == "PART_/");
            Assert.Equal(UtilStatus.Normal, root.UtilizationStatus);
            Assert.Equal(101, root.HW);
            Assert.Equal(102, root.HC);
            Assert.Equal(UtilStatus.Critical, package.CPUs[0].UtilizationStatus);

            // Every other core has no threshold row, so it stays Init and sets
            // m_NewDeviceDetected; this check needs at least two logical processors.
            Assert.NotEmpty(package.CPUs.Skip(1));
            Assert.All(package.CPUs.Skip(1), c => Assert.Equal(UtilStatus.Init, c.UtilizationStatus));
            Assert.True(package.m_NewDeviceDetected);
        }

        [Fact]
        public void XmlReportIsWrittenWithoutBomAndLoadsBack()
        {
            // GetTempFileName creates an empty file, which the report then overwrites.
            string file = Path.GetTempFileName();
            UtilizationPackage package = new UtilizationPackage();
            Assert.True(package.GenerateXmlReport(file));

            // A first byte of '<' shows that no UTF-8 byte-order mark precedes the XML.
            Assert.Equal((byte)'<', File.ReadAllBytes(file)[0]);
            UtilizationPackage loaded = UtilizationPackage.LoadFromXml(file);
            Assert.Equal(package.CPUs.Select(c => c.Tag), loaded.CPUs.Select(c => c.Tag));
            Assert.Equal(package.Partitions.Select(p => p.Name), loaded.Partitions.Select(p => p.Name));
        }

        [Fact]
        public void SaveToXmlRoundTripsAndLoadRejectsMissingOrForeignFiles()
        {
            string file = Path.GetTempFileName();
            // The single row rates memory as Warning and leaves every other sensor unrated, so the
            // loaded file must keep both the Warning status and the new-device flag.
            UtilizationPackage package = new UtilizationPackage().GetCurrentUtilizationWithStatus(Thresholds(new object[] { "0102", "DIMM_ALL", 0, 101 }));
            Assert.True(package.SaveToXml(file));

            UtilizationPackage loaded = UtilizationPackage.LoadFromXml(file);
            Assert.Equal(package.CpuTotalProcessorTime, loaded.CpuTotalProcessorTime);
            Assert.Equal(package.PartitionHashValue, loaded.PartitionHashValue);
            Assert.Equal(package.Dimm.TotalPhysicalMemory, loaded.Dimm.TotalPhysicalMemory);
            Assert.Equal(package.Dimm.UsedPhysicalMemory, loaded.Dimm.UsedPhysicalMemory);
            Assert.Equal(package.Dimm.UsedPercent, loaded.Dimm.UsedPercent);
            Assert.Equal(UtilStatus.Warning, loaded.Dimm.UtilizationStatus);
            Assert.Equal(package.Partitions.Select(p => p.UtilizationStatus), loaded.Partitions.Select(p => p.UtilizationStatus));
            Assert.True(loaded.m_NewDeviceDetected);

            // LoadFromXml returns null both for a path that does not exist and for XML whose root
            // it does not recognise.
            Assert.Null(UtilizationPackage.LoadFromXml(file + ".missing"));
            File.WriteAllText(file, "<Other />");
            Assert.Null(UtilizationPackage.LoadFromXml(file));
        }

        [Fact]
        public void SummaryHasOneEntryPerTagAndSkipsRepeatedTags()
        {
            UtilizationPackage package = new UtilizationPackage().GetCurrentUtilization();
            package.CPUs.Add(new CpuUtilization { Tag = "DIMM_ALL", UtilizationStatus = UtilStatus.Critical });

            var summary = package.ToDictionary();
            Assert.Equal(UtilizationSensorType.DIMM, summary["DIMM_ALL"].Type);
            Assert.Equal(UtilStatus.Init, summary["DIMM_ALL"].Status);
            Assert.All(package.CPUs.Take(Environment.ProcessorCount), c => Assert.Equal(UtilizationSensorType.CPU, summary[c.Tag].Type));
            Assert.All(package.Partitions, p => Assert.Equal(UtilizationSensorType.Partition, summary[p.Tag].Type));
            Assert.All(package.Networks, n => Assert.Equal(UtilizationSensorType.Network, summary[n.Tag].Type));
            // One memory entry plus one per core, partition and adapter; the duplicate CPU adds
            // nothing, which holds only while the real sensors' tags are distinct.
            Assert.Equal(1 + Environment.ProcessorCount + package.Partitions.Count + package.Networks.Count, summary.Count);
        }
    }
}
