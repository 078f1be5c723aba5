/*
 * Reads live performance counters. The processor and available-memory counters are static, so all
 * callers share them. Each NetWork instance opens its own three counters for one network interface
 * and reports their rates in kilobytes per second. Every property read calls NextValue, which
 * takes a fresh sample, so what a read returns depends on how often the property is read.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;

namespace Simple.Management
{
    public class SystemPerformance
    {
        /// <summary>
        /// This is a rate counter, so its first NextValue call returns 0 because a rate needs two
        /// samples; the first CPU read after startup carries no real value.
        /// </summary>
        private static readonly PerformanceCounter cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
        private static readonly PerformanceCounter freeMem = new PerformanceCounter("Memory", "Available MBytes");

        public class NetWork
        {
            private PerformanceCounter netTotal;
            private PerformanceCounter netRecv;
            private PerformanceCounter netSent;

            /// <summary>
            /// NetworkDesc is used as the instance name in the Network Interface category for all
            /// three counters.
            /// </summary>
            public NetWork(string NetworkDesc)
            {
                netTotal = new PerformanceCounter("Network Interface", "Bytes Total/sec", NetworkDesc);
                netRecv = new PerformanceCounter("Network Interface", "Bytes Received/sec", NetworkDesc);
                netSent = new PerformanceCounter("Network Interface", "Bytes Sent/sec", NetworkDesc);
            }

            public float Total
            {
                get
                {
                    // Dividing bytes per second by 1024 gives kilobytes per second; for example,
                    // 51200 bytes/sec reads as 50.
                    return netTotal.NextValue() / 1024;
                }
            }
            public float Recv
            {
                get
                {
                    return netRecv.NextValue() / 1024;
                }
            }
            public float Sent
            {
                get
                {
                    return netSent.NextValue() / 1024;
                }
            }
        }

        public static float CPU
        {
            get
            {
                return cpu.NextValue();
            }
        }

        public static int FreeMemory
        {
            get
            {
                // Convert.ToInt32 rounds the float to the nearest integer, with halves going to
                // the even number, so 2047.5 becomes 2048.
                return Convert.ToInt32(freeMem.NextValue());
            }
        }
    }
}
