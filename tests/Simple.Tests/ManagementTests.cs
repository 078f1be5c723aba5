/*
 * Tests the performance readings in two ways. It reads the CPU value before and after half a
 * second of busy spinning. It also reads the loopback network counters before and after about two
 * megabytes cross a local TCP connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Simple.Management;
using Xunit;

namespace Simple.Tests
{
    public class ManagementTests
    {
        [Fact]
        public void CpuAfterBusySpell()
        {
            // This first CPU reading is never checked. Only the reading taken after the spin must
            // fall between float.Epsilon and 100.
            float first = SystemPerformance.CPU;
            var end = DateTime.Now.AddMilliseconds(500);
            long spin = 0;
            while (DateTime.Now < end) spin++;
            float second = SystemPerformance.CPU;
            Assert.InRange(second, float.Epsilon, 100f);
        }

        [Fact]
        public void LoopbackTraffic()
        {
            var net = new SystemPerformance.NetWork("lo");
            float[] primed = { net.Total, net.Recv, net.Sent };

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient())
            {
                client.Connect((IPEndPoint)listener.LocalEndpoint);
                using (var server = listener.AcceptSocket())
                {
                    var data = new byte[100000];
                    // Twenty rounds of 100000 bytes move 2,000,000 bytes over loopback. The server
                    // reads the whole buffer each round before the client writes again.
                    for (int i = 0; i < 20; i++)
                    {
                        client.GetStream().Write(data, 0, data.Length);
                        for (int got = 0; got < data.Length; )
                            got += server.Receive(data, got, data.Length - got, SocketFlags.None);
                    }
                }
            }
            listener.Stop();
            Thread.Sleep(100);
            Assert.True(net.Total > 0 || net.Recv > 0 || net.Sent > 0);
        }
    }
}
