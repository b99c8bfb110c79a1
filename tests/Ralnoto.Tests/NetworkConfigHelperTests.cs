using BellaVia.Net;
using BellaVia.Net.Dns;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Xunit;

namespace Ralnoto.Tests
{
    public class NetworkConfigHelperTests
    {
        [Fact]
        public void RedirectThenRestoreThroughNetsh()
        {
            TestEnvironment.Reset();

            Assert.True(NetworkConfigHelper.OverwriteDnsServer(new List<IPAddress> { TestEnvironment.Upstream }) > 0);

            Assert.Contains(File.ReadAllLines(TestEnvironment.NetshState), i => i.EndsWith("\tipv4\tstatic\t127.0.0.1"));
            Assert.True(NetworkConfigHelper.IsInterceptionActive);
            Assert.Equal(0, NetworkConfigHelper.OverwriteDnsServer(new List<IPAddress> { TestEnvironment.Upstream }));
            // A restarted service finds the redirected adapters again.
            NetworkConfigHelper.Init();
            Assert.True(NetworkConfigHelper.IsInterceptionActive);
            Dictionary<string, List<IPAddress>> record = NetworkConfigHelper.OverwrittenInterfaces();

            Assert.True(NetworkConfigHelper.RestoreOriginalDnsServerSettings());

            Assert.False(NetworkConfigHelper.IsInterceptionActive);
            string[] restored = File.ReadAllLines(TestEnvironment.NetshState);
            foreach (KeyValuePair<string, List<IPAddress>> item in record)
            {
                NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().Single(i => i.Name == item.Key);
                Assert.Equal(adapter.GetIPProperties().DnsAddresses.Where(i => !i.Equals(IPAddress.Loopback) && !i.Equals(IPAddress.IPv6Loopback)), item.Value);
                List<IPAddress> ipv4 = item.Value.Where(i => i.AddressFamily == AddressFamily.InterNetwork).ToList();
                Assert.Contains(item.Key + "\tipv4\t" + (ipv4.Count > 0 ? "static\t" + string.Join(",", ipv4) : "dhcp\t"), restored);
            }
            Assert.False(NetworkConfigHelper.RestoreOriginalDnsServerSettings());
        }

        [Fact]
        public void DnsPortIsTakenByLocalServerAddressesOnly()
        {
            // The stand-in listens on 127.0.0.2:53, which the local server does not use.
            Assert.NotNull(new DnsClient(TestEnvironment.Upstream, 2000).Resolve("allowed.test", RecordType.A, RecordClass.INet));
            Assert.True(NetworkConfigHelper.IsDnsPortAvailable());

            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 53)))
            {
                Assert.False(NetworkConfigHelper.IsDnsPortAvailable());
            }
            TcpListener tcp = new TcpListener(IPAddress.Loopback, 53);
            tcp.Start();
            try
            {
                Assert.False(NetworkConfigHelper.IsDnsPortAvailable());
            }
            finally
            {
                tcp.Stop();
            }
        }

        [Fact]
        public void DefaultOnlyKeepsAnsweringResolvers()
        {
            List<IPAddress> servers = NetworkConfigHelper.GetRecursiveDNSServers(new List<IPAddress> { TestEnvironment.Upstream, TestEnvironment.Silent }, 1000, true);

            Assert.Equal(new[] { TestEnvironment.Upstream }, servers);
        }
    }
}
