/*
 * Holds one network interface's readings as plain properties: name, interface type, operational
 * status, speed, byte counters, load percentage and a status value; no member computes or
 * validates anything.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;

namespace UtilizationLib
{
    public class NetworkUtilization 
    {
        public string NICName { get; set; }
        public NetworkInterfaceType Type { get; set; }
        public float LoadPercentage { get; set; }
        public long Speed { get; set; }
        public OperationalStatus ConnectionStatus { get; set; }
        public long BytesSent { get; set; }
        public long BytesReceived { get; set; }
        public UtilStatus UtilizationStatus { get; set; }
        public string Tag { get; set; }
        public int HC { get; set; }
        public int HW { get; set; }
    }
}
