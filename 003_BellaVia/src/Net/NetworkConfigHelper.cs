using BellaVia.Common;
using BellaVia.Net.Dns;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace BellaVia.Net
{
    /// <summary>
    /// Finds the upstream resolvers and points the network adapters' DNS at the local server and
    /// back again, through Windows' netsh. The adapters it redirects are recorded, with the DNS
    /// servers they had, in a file beside the settings, so a later start can restore them.
    /// Members marked Synchronized lock on this type.
    /// </summary>
    public static class NetworkConfigHelper
    {
        private const int DnsPort = 53;

        /// <summary>
        /// Adapter name to the DNS servers it had before it was pointed at the local server.
        /// </summary>
        private static Dictionary<string, List<IPAddress>> overwrittenInterfaces = new Dictionary<string, List<IPAddress>>();

        /// <summary>
        /// Adapter name to its stacks ("ipv4", "ipv6") whose DNS servers were set by hand; the
        /// others had theirs from DHCP and get DHCP back.
        /// </summary>
        private static Dictionary<string, List<string>> staticStacks = new Dictionary<string, List<string>>();

        private static string recordPath
        {
            get { return Path.Combine(Path.GetDirectoryName(Constants.SETTINGS_FULL_PATH), "OverwrittenInterfaces.xml"); }
        }

        /// <summary>
        /// Loads the record of the adapters a previous run redirected.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Init()
        {
            overwrittenInterfaces = new Dictionary<string, List<IPAddress>>();
            staticStacks = new Dictionary<string, List<string>>();
            try
            {
                if (File.Exists(recordPath))
                {
                    IPAddress address;
                    foreach (XElement item in XDocument.Load(recordPath).Root.Elements("Interface"))
                    {
                        overwrittenInterfaces[item.Attribute("Name").Value] = item.Elements("Server").Where(i => IPAddress.TryParse(i.Value, out address)).Select(i => IPAddress.Parse(i.Value)).ToList();
                        staticStacks[item.Attribute("Name").Value] = item.Elements("Static").Select(i => i.Value).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.ERROR, "NetworkConfigHelper", "Init", "Could not read the record of redirected interfaces. Error: " + ex.ToString());
            }
            Logger.Log(LogLevel.TRACE, "NetworkConfigHelper", "Init", "Interfaces redirected by a previous run: " + overwrittenInterfaces.Count);
        }

        public static bool IsInterceptionActive
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return overwrittenInterfaces.Count > 0; }
        }

        /// <summary>
        /// A copy of the record: adapter name to the DNS servers it had before.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static Dictionary<string, List<IPAddress>> OverwrittenInterfaces()
        {
            return new Dictionary<string, List<IPAddress>>(overwrittenInterfaces);
        }

        /// <summary>
        /// The servers to forward to, only those that answer: the defaults alone when
        /// useDefaultOnly, else the adapters' own servers followed by the defaults.
        /// </summary>
        public static List<IPAddress> GetRecursiveDNSServers(List<IPAddress> defaultServers, int timeout, bool useDefaultOnly)
        {
            List<IPAddress> candidates = new List<IPAddress>();
            if (!useDefaultOnly)
            {
                try
                {
                    foreach (NetworkInterface ni in operationalInterfaces())
                    {
                        // A loopback server is this service itself, once the adapter is
                        // redirected.
                        candidates.AddRange(ni.GetIPProperties().DnsAddresses.Where(i => !IPAddress.IsLoopback(i)));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.WARN, "NetworkConfigHelper", "GetRecursiveDNSServers", "Could not read the DNS servers of the interfaces. Error: " + ex.ToString());
                }
            }
            candidates = candidates.Concat(defaultServers).Distinct().ToList();

            List<IPAddress> servers = candidates.Where(i => IsOperationalDNSServer(i, 1, timeout)).ToList();
            Logger.Log(LogLevel.DEBUG, "NetworkConfigHelper", "GetRecursiveDNSServers", "Operational recursive DNS servers: " + string.Join(", ", servers) + ". Candidates: " + string.Join(", ", candidates));
            return servers;
        }

        /// <summary>
        /// True when a lookup of Constants.DEFAULT_TEST_DOMAIN gets an answer, trying retries
        /// more times.
        /// </summary>
        public static bool IsOperationalDNSServer(IPAddress server, int retries, int timeout)
        {
            for (int i = 0; i <= retries; i++)
            {
                DnsMessage response = new DnsClient(server, timeout).Resolve(Constants.DEFAULT_TEST_DOMAIN, RecordType.A, RecordClass.INet);
                if (response != null && (response.ReturnCode == ReturnCode.NoError || response.ReturnCode == ReturnCode.NxDomain))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// False while another listener holds UDP or TCP port 53 on an address the local server
        /// binds (127.0.0.1, ::1) or on the wildcard address.
        /// </summary>
        public static bool IsDnsPortAvailable()
        {
            try
            {
                IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
                IPAddress[] serverAddresses = { IPAddress.Loopback, IPAddress.IPv6Loopback, IPAddress.Any, IPAddress.IPv6Any };
                return !properties.GetActiveUdpListeners().Concat(properties.GetActiveTcpListeners())
                    .Any(i => i.Port == DnsPort && serverAddresses.Contains(i.Address));
            }
            catch (Exception ex)
            {
                // When the listeners cannot be read, starting the server tells.
                Logger.Log(LogLevel.WARN, "NetworkConfigHelper", "IsDnsPortAvailable", "Could not read the active listeners. Error: " + ex.ToString());
                return true;
            }
        }

        public static bool IsInterfaceOperational(NetworkInterface ni)
        {
            return ni.OperationalStatus == OperationalStatus.Up
                && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel;
        }

        /// <summary>
        /// Points the IPv4 DNS of each operational adapter not yet redirected at 127.0.0.1 and its
        /// IPv6 DNS at ::1, recording the servers it had. Returns how many adapters it changed.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static int OverwriteDnsServer(List<IPAddress> upstreamResolvers)
        {
            int changed = 0;
            try
            {
                foreach (NetworkInterface ni in operationalInterfaces())
                {
                    if (overwrittenInterfaces.ContainsKey(ni.Name))
                    {
                        continue;
                    }
                    // The local server's own addresses are not recorded, so a restore never points
                    // an adapter back at it.
                    List<IPAddress> ownServers = ni.GetIPProperties().DnsAddresses.Where(i => !i.Equals(IPAddress.Loopback) && !i.Equals(IPAddress.IPv6Loopback)).ToList();
                    // Read before the redirect, which sets the adapter's servers by hand.
                    staticStacks[ni.Name] = new[] { "ipv4", "ipv6" }.Where(stack => isSetByHand(ni.Id, stack)).ToList();
                    if (ni.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        setDnsServer(ni.Name, "ipv4", IPAddress.Loopback);
                    }
                    if (ni.Supports(NetworkInterfaceComponent.IPv6))
                    {
                        setDnsServer(ni.Name, "ipv6", IPAddress.IPv6Loopback);
                    }
                    overwrittenInterfaces[ni.Name] = ownServers;
                    changed++;
                    Logger.Log(LogLevel.DEBUG, "NetworkConfigHelper", "OverwriteDnsServer", "Redirected interface " + ni.Name + ", which had DNS servers: " + string.Join(", ", ownServers) + ". Upstream resolvers: " + string.Join(", ", upstreamResolvers));
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.ERROR, "NetworkConfigHelper", "OverwriteDnsServer", "Error while redirecting interfaces. Error: " + ex.ToString());
            }

            if (changed > 0)
            {
                saveRecord();
            }
            return changed;
        }

        /// <summary>
        /// Sets each recorded adapter back to its recorded servers where they were set by hand, else
        /// to DHCP, and clears the record. Returns true when it restored any.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool RestoreOriginalDnsServerSettings()
        {
            if (overwrittenInterfaces.Count == 0)
            {
                return false;
            }

            foreach (KeyValuePair<string, List<IPAddress>> item in overwrittenInterfaces)
            {
                List<string> setByHand = staticStacks[item.Key];
                restoreDnsServers(item.Key, "ipv4", setByHand.Contains("ipv4"), item.Value.Where(i => i.AddressFamily == AddressFamily.InterNetwork).ToList());
                restoreDnsServers(item.Key, "ipv6", setByHand.Contains("ipv6"), item.Value.Where(i => i.AddressFamily == AddressFamily.InterNetworkV6).ToList());
                Logger.Log(LogLevel.DEBUG, "NetworkConfigHelper", "RestoreOriginalDnsServerSettings", "Restored interface " + item.Key + " to DNS servers: " + string.Join(", ", item.Value));
            }
            overwrittenInterfaces.Clear();
            staticStacks.Clear();
            saveRecord();
            return true;
        }

        public static void FlushWindowsDNSCache()
        {
            GenericMethods.StartProcess("ipconfig", "/flushdns", true);
        }

        /// <summary>
        /// For IPv4 and IPv6, the operational adapters with that stack that have no DNS server of
        /// their own yet; a loopback server is the local one and does not count.
        /// </summary>
        public static Dictionary<NetworkInterfaceComponent, List<NetworkInterface>> GetInterfacesWaitingForNetwork()
        {
            Dictionary<NetworkInterfaceComponent, List<NetworkInterface>> waiting = new Dictionary<NetworkInterfaceComponent, List<NetworkInterface>>();
            waiting[NetworkInterfaceComponent.IPv4] = new List<NetworkInterface>();
            waiting[NetworkInterfaceComponent.IPv6] = new List<NetworkInterface>();
            try
            {
                foreach (NetworkInterface ni in operationalInterfaces())
                {
                    foreach (NetworkInterfaceComponent component in waiting.Keys)
                    {
                        if (ni.Supports(component) && !hasOwnDnsServer(ni, component))
                        {
                            waiting[component].Add(ni);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.WARN, "NetworkConfigHelper", "GetInterfacesWaitingForNetwork", "Could not read the interfaces. Error: " + ex.ToString());
            }
            return waiting;
        }

        /// <summary>
        /// True once one of the waiting adapters has a DNS server of its own for that stack.
        /// </summary>
        public static bool IsWaitingInterfaceNowWithDNS(Dictionary<NetworkInterfaceComponent, List<NetworkInterface>> waitingInterfaces)
        {
            try
            {
                // The adapters are read anew, since a NetworkInterface holds the state it was read
                // with.
                List<NetworkInterface> current = operationalInterfaces().ToList();
                return waitingInterfaces.Any(item => item.Value.Any(waitingInterface =>
                    current.Any(i => i.Id == waitingInterface.Id && hasOwnDnsServer(i, item.Key))));
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.WARN, "NetworkConfigHelper", "IsWaitingInterfaceNowWithDNS", "Could not read the interfaces. Error: " + ex.ToString());
                return false;
            }
        }

        private static IEnumerable<NetworkInterface> operationalInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(IsInterfaceOperational);
        }

        private static bool hasOwnDnsServer(NetworkInterface ni, NetworkInterfaceComponent component)
        {
            AddressFamily family = component == NetworkInterfaceComponent.IPv4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;
            return ni.GetIPProperties().DnsAddresses.Any(i => i.AddressFamily == family && !IPAddress.IsLoopback(i));
        }

        /// <summary>
        /// True when Windows keeps DNS servers set by hand for the adapter's stack: the NameServer
        /// value, which is empty or absent when they come from DHCP.
        /// </summary>
        private static bool isSetByHand(string interfaceId, string stack)
        {
            string keyName = @"SYSTEM\CurrentControlSet\Services\" + (stack == "ipv4" ? "Tcpip" : "Tcpip6") + @"\Parameters\Interfaces\" + interfaceId;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
            {
                return key != null && !string.IsNullOrWhiteSpace(key.GetValue("NameServer") as string);
            }
        }

        private static void restoreDnsServers(string interfaceName, string stack, bool setByHand, List<IPAddress> servers)
        {
            if (!setByHand || servers.Count == 0)
            {
                GenericMethods.StartProcess("netsh", "interface " + stack + " set dnsservers name=\"" + interfaceName + "\" source=dhcp", true);
                return;
            }
            setDnsServer(interfaceName, stack, servers[0]);
            for (int i = 1; i < servers.Count; i++)
            {
                GenericMethods.StartProcess("netsh", "interface " + stack + " add dnsservers name=\"" + interfaceName + "\" address=" + servers[i] + " index=" + (i + 1) + " validate=no", true);
            }
        }

        private static void setDnsServer(string interfaceName, string stack, IPAddress server)
        {
            GenericMethods.StartProcess("netsh", "interface " + stack + " set dnsservers name=\"" + interfaceName + "\" source=static address=" + server + " validate=no", true);
        }

        private static void saveRecord()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(recordPath));
                new XDocument(new XElement("OverwrittenInterfaces", overwrittenInterfaces.Select(i =>
                    new XElement("Interface", new XAttribute("Name", i.Key), i.Value.Select(j => new XElement("Server", j.ToString())),
                        staticStacks[i.Key].Select(j => new XElement("Static", j)))))).Save(recordPath);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.ERROR, "NetworkConfigHelper", "saveRecord", "Could not save the record of redirected interfaces. Error: " + ex.ToString());
            }
        }
    }
}
