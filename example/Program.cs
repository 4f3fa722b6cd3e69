/*
 * Reads a threshold CSV into a DataTable, takes two rated snapshots one second apart with
 * UtilizationPackage, and prints each CPU core, network adapter, the memory total and each
 * partition with its status. It then prints the partition hash, the new-device flag and the
 * per-tag summary from ToDictionary. Finally it writes an XML report to the second path and reads
 * that file back to print its counts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using UtilizationLib;

namespace Example
{
    class Program
    {
        static int Main(string[] args)
        {
            // Exactly two arguments are needed: the threshold CSV path first and the report path
            // second.
            if (args.Length != 2)
            {
                Console.WriteLine("usage: dotnet run --project example -- <thresholds.csv> <report.xml>");
                return 1;
            }

            // The four columns match the order of each CSV line, for example "0103,Core_0,80,90"
            // gives ID "0103", tag "Core_0", HW 80 and HC 90.
            DataTable table = new DataTable();
            table.Columns.Add("UtilizationID", typeof(string));
            table.Columns.Add("UtilizationTag", typeof(string));
            table.Columns.Add("UtilizationHW", typeof(int));
            table.Columns.Add("UtilizationHC", typeof(int));
            foreach (string line in File.ReadAllLines(args[0]))
            {
                // Blank or whitespace-only lines are skipped; every other line becomes one
                // threshold row.
                if (line.Trim().Length > 0)
                {
                    // DataTable converts the third and fourth strings to int, so a header row or a
                    // non-numeric HW/HC value throws here, as does a line with more than four
                    // fields.
                    table.Rows.Add(line.Split(','));
                }
            }

            UtilizationPackage package = new UtilizationPackage();
            package.GetCurrentUtilizationWithStatus(table);
            // Only the readings from the second call, taken a second after the first, are printed
            // below.
            Thread.Sleep(1000);
            package.GetCurrentUtilizationWithStatus(table);

            foreach (CpuUtilization cpu in package.CPUs)
            {
                Console.WriteLine("{0}: {1:F1}% {2}", cpu.Tag, cpu.ProcessorTime, cpu.UtilizationStatus);
            }
            Console.WriteLine("CPU total: {0:F1}%", package.CpuTotalProcessorTime);
            foreach (NetworkUtilization nic in package.Networks)
            {
                Console.WriteLine("{0}: {1} {2} {3} bps, sent {4} B, received {5} B, load {6}% {7}", nic.Tag, nic.Type, nic.ConnectionStatus,
                    nic.Speed, nic.BytesSent, nic.BytesReceived, nic.LoadPercentage, nic.UtilizationStatus);
            }
            DimmUtilization dimm = package.Dimm;
            Console.WriteLine("{0}: {1} of {2} B, {3}% {4}", dimm.Tag, dimm.UsedPhysicalMemory, dimm.TotalPhysicalMemory, dimm.UsedPercent, dimm.UtilizationStatus);
            foreach (PartitionInfo part in package.Partitions)
            {
                Console.WriteLine("{0}: {1} {2} of {3} B, {4}% {5}", part.Tag, part.DriveFormat, part.UsedSpace, part.TotalSize, part.UsedPercent, part.UtilizationStatus);
            }
            Console.WriteLine("PartitionHashValue: {0}", package.PartitionHashValue);
            // As the tests show, this flag is set when a sensor had no matching row in the
            // threshold table.
            Console.WriteLine("New device detected: {0}", package.m_NewDeviceDetected);

            foreach (KeyValuePair<string, UtilizationSummary> entry in package.ToDictionary())
            {
                Console.WriteLine("{0}: {1} {2}", entry.Key, entry.Value.Type, entry.Value.Status);
            }

            package.GenerateXmlReport(args[1]);
            // The report is read back from disk, so the counts printed come from the file rather
            // than from the live package.
            UtilizationPackage loaded = UtilizationPackage.LoadFromXml(args[1]);
            Console.WriteLine("Report {0}: {1} cores, {2} NICs, {3} partitions", args[1], loaded.CPUs.Count, loaded.Networks.Count, loaded.Partitions.Count);
            return 0;
        }
    }
}
