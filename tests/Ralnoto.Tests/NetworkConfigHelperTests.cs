using BellaVia.Net;
using BellaVia.Net.Dns;
using Microsoft.Win32;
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
            // Windows keeps DNS servers set by hand in the NameServer value; here one adapter's
            // IPv4 servers get one, the others come from DHCP.
            NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().First(NetworkConfigHelper.IsInterfaceOperational);
            // Only IPv4 servers other than loopback are kept, joined with commas; this is the list
            // the restore must write back.
            string ownServers = string.Join(",", adapter.GetIPProperties().DnsAddresses.Where(i => i.AddressFamily == AddressFamily.InterNetwork && !i.Equals(IPAddress.Loopback)));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + adapter.Id))
            {
                // The value is set before the redirect and deleted right after it, so the static
                // restore below proves the helper recorded the original mode when it redirected,
                // not when it restores.
                key.SetValue("NameServer", ownServers);
                try
                {
                    // Returns the number of adapters changed, which must be more than zero here.
                    Assert.True(NetworkConfigHelper.OverwriteDnsServer(new List<IPAddress> { TestEnvironment.Upstream }) > 0);
                }
                finally
                {
                    key.DeleteValue("NameServer");
                }
            }

            Assert.Contains(adapter.Name + "\tipv4\tstatic\t127.0.0.1", File.ReadAllLines(TestEnvironment.NetshState));
            Assert.True(NetworkConfigHelper.IsInterceptionActive);
            // The adapters are already redirected, so a second call changes nothing and returns 0.
            Assert.Equal(0, NetworkConfigHelper.OverwriteDnsServer(new List<IPAddress> { TestEnvironment.Upstream }));
            // A restarted service finds the redirected adapters again.
            NetworkConfigHelper.Init();
            Assert.True(NetworkConfigHelper.IsInterceptionActive);

            Assert.True(NetworkConfigHelper.RestoreOriginalDnsServerSettings());

            Assert.False(NetworkConfigHelper.IsInterceptionActive);
            string[] restored = File.ReadAllLines(TestEnvironment.NetshState);
            Assert.Contains(adapter.Name + "\tipv4\tstatic\t" + ownServers, restored);
            // Nothing is left to restore, so a second restore returns false.
            Assert.False(NetworkConfigHelper.RestoreOriginalDnsServerSettings());

            // Without the value the same servers came from DHCP.
            NetworkConfigHelper.OverwriteDnsServer(new List<IPAddress> { TestEnvironment.Upstream });
            NetworkConfigHelper.RestoreOriginalDnsServerSettings();
            Assert.Contains(adapter.Name + "\tipv4\tdhcp\t", File.ReadAllLines(TestEnvironment.NetshState));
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
            // Both addresses are tried with a 1000 ms timeout in default-only mode, and only the
            // one that answers is kept.
            List<IPAddress> servers = NetworkConfigHelper.GetRecursiveDNSServers(new List<IPAddress> { TestEnvironment.Upstream, TestEnvironment.Silent }, 1000, true);

            Assert.Equal(new[] { TestEnvironment.Upstream }, servers);
        }
    }
}
