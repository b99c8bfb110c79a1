using BellaVia.Common;
using BellaVia.Net;
using System;
using System.IO;
using System.Net;
using System.Xml.Linq;
using Xunit;

// The tests share the service's static state, the folders beside the binaries and port 53, so
// they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralnoto.Tests
{
    /// <summary>
    /// What the tests share: the stand-ins that stubs/standins starts, the netsh stand-in's state
    /// and a clean start for each test.
    /// </summary>
    internal static class TestEnvironment
    {
        /// <summary>
        /// The upstream resolver stand-in (dnsmasq).
        /// </summary>
        public static readonly IPAddress Upstream = IPAddress.Parse("127.0.0.2");

        /// <summary>
        /// A loopback address on which nothing listens.
        /// </summary>
        public static readonly IPAddress Silent = IPAddress.Parse("127.0.0.3");

        public static readonly string NetshState = Environment.GetEnvironmentVariable("NETSH_STATE") ?? "/tmp/ralnoto-netsh.state";

        static TestEnvironment()
        {
            // The netsh and ipconfig stand-ins go first on PATH.
            string folder = Path.GetDirectoryName(typeof(TestEnvironment).Assembly.Location);
            while (folder != null && !File.Exists(Path.Combine(folder, "stubs", "netsh")))
            {
                folder = Path.GetDirectoryName(folder);
            }
            if (folder != null)
            {
                Environment.SetEnvironmentVariable("PATH", Path.Combine(folder, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            }
        }

        /// <summary>
        /// Empties the Config, Lists and Log folders and the netsh state, and forgets redirected
        /// adapters.
        /// </summary>
        public static void Reset()
        {
            foreach (string folder in new[] { Path.GetDirectoryName(Constants.SETTINGS_FULL_PATH), Constants.LISTS_DIR, Constants.LOG_DIR })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                Directory.CreateDirectory(folder);
            }
            File.Delete(NetshState);
            NetworkConfigHelper.Init();
        }

        /// <summary>
        /// Writes Settings.xml with the first run accepted and the stand-in as the only resolver,
        /// followed by the given elements.
        /// </summary>
        public static void WriteSettings(params XElement[] elements)
        {
            new XDocument(new XElement("Settings",
                new XElement("Version", 1),
                new XElement("FirstRunAccepted", true),
                new XElement("UseDefaultUpstreamServersOnly", true),
                new XElement("DefaultResolvers", new XElement("Resolver", Upstream)),
                elements)).Save(Constants.SETTINGS_FULL_PATH);
        }

        public static XElement AccessListSetting(string listID, bool enabled, int version)
        {
            return new XElement("AccessList", new XElement("ListID", listID), new XElement("FriendlyName", listID), new XElement("Enabled", enabled), new XElement("Version", version));
        }
    }
}
