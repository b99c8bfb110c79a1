/*
 * Tests RalnotoServiceController as the service runs it, with settings and access lists written to
 * disk first through TestEnvironment and AccessList. A running controller redirects the adapters,
 * filters queries and counts them. Terminate must then undo the redirect, stop the local server
 * and save the totals. Other tests cover a start that fails because the Config folder is a file,
 * the first run's default lists and downloads, list updates that keep the user's enabled flags,
 * updates that fall due during maintenance, and controller calls that change and save settings.
 * Each test that builds a controller calls Terminate in a finally block, so the next test can take
 * port 53 and the netsh state.
 */
using BellaVia.Common;
using BellaVia.DomainAccess;
using BellaVia.Net;
using BellaVia.Net.Dns;
using RalnotoService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace Ralnoto.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ServiceFiltersWhileRunningAndRestoresOnStop()
        {
            TestEnvironment.Reset();
            TestEnvironment.WriteSettings();
            // The block pattern is saved before the controller is built, so it is there when the
            // lists load.
            AccessList myList = new AccessList(Constants.MY_LIST);
            myList.BlockListSearchStrings.Add("*malware.test");
            myList.SaveList();

            // As RalnotoService.OnStart runs it.
            RalnotoServiceController controller = new RalnotoServiceController();
            controller.ApplyNetworkConfig();
            try
            {
                Assert.Equal(OperationalState.Operational, controller.GetOperationalState());
                Assert.Contains(File.ReadAllLines(TestEnvironment.NetshState), i => i.EndsWith("\tipv4\tstatic\t127.0.0.1"));
                Assert.Equal(new[] { TestEnvironment.Upstream }, controller.GetCurrentDnsServers());

                DnsClient client = new DnsClient(IPAddress.Loopback, 2000);
                Assert.Equal(ReturnCode.NxDomain, client.Resolve("www.malware.test", RecordType.A, RecordClass.INet).ReturnCode);
                DnsMessage allowed = client.Resolve("www.allowed.test", RecordType.A, RecordClass.INet);
                Assert.Equal(IPAddress.Parse("127.0.0.10"), new IPAddress(Assert.Single(allowed.AnswerRecords).Data));
                // One blocked query and one forwarded query make two received requests, of which
                // one was blocked.
                Assert.Equal(2, controller.GetTotalReceivedRequests());
                Assert.Equal(1, controller.GetTotalBlockedRequests());
            }
            finally
            {
                controller.Terminate();
            }

            Assert.DoesNotContain(File.ReadAllLines(TestEnvironment.NetshState), i => i.Contains("127.0.0.1"));
            Assert.False(NetworkConfigHelper.IsInterceptionActive);
            Assert.Null(new DnsClient(IPAddress.Loopback, 500).Resolve("www.allowed.test", RecordType.A, RecordClass.INet));
            XDocument saved = XDocument.Load(Constants.SETTINGS_FULL_PATH);
            Assert.Equal("2", saved.Root.Element("QueriesReceivedTotal").Value);
            Assert.Equal("1", saved.Root.Element("QueriesBlockedTotal").Value);
        }

        [Fact]
        public void FailedStartIsLoggedAndStopReturns()
        {
            TestEnvironment.Reset();
            // A file where the Config folder belongs keeps the controller from being built.
            string config = Path.GetDirectoryName(Constants.SETTINGS_FULL_PATH);
            Directory.Delete(config, true);
            File.WriteAllText(config, "");
            try
            {
                // The service's failure message goes to this named log, which is polled below.
                Logger.InitLogger("ServiceStartTest", 1024, 100, LogLevel.INFO);
                string log = Path.Combine(Constants.LOG_DIR, "ServiceStartTest.log");
                RalnotoService.RalnotoService service = new RalnotoService.RalnotoService();
                BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;

                // OnStart and OnStop are non-public instance methods, so they are reached by
                // reflection.
                typeof(RalnotoService.RalnotoService).GetMethod("OnStart", flags).Invoke(service, new object[] { new string[0] });

                // Polls for up to ten seconds until the failure text appears in the log.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("Unable to start Ralnoto"), 10000));
                // OnStop runs on a task, so a hang shows up as a failed ten-second wait rather
                // than a stuck test.
                Assert.True(Task.Run(() => typeof(RalnotoService.RalnotoService).GetMethod("OnStop", flags).Invoke(service, null)).Wait(10000));
            }
            finally
            {
                // Puts the Config folder back for the tests that follow.
                File.Delete(config);
                Directory.CreateDirectory(config);
            }
        }

        [Fact]
        public void FirstRunWritesDefaultsAndDownloadsLists()
        {
            TestEnvironment.Reset();
            // A first run has no default resolver; only this keeps it from asking the adapters'.
            State.UseDefaultUpstreamServersOnly = true;
            // An empty list leaves the controller to build the default set of lists.
            State.AccessListSettings = new List<AccessListInfo>();

            RalnotoServiceController controller = new RalnotoServiceController();
            try
            {
                // Building the controller alone creates the "my" list file and registers a system
                // token.
                Assert.True(File.Exists(AccessList.GetListPath("my")));
                Assert.True(SystemToken.HasValidSystemToken());
                // Waits at most 100 × 200 ms = 20 s for the next update check to move more than a
                // day ahead, which happens once the first download is done.
                for (int i = 0; i < 100 && controller.GetNextCheckUpdates() < DateTime.Now.AddDays(1); i++)
                {
                    Thread.Sleep(200);
                }

                // The settings list the three downloaded lists in order, then "my"; 01-003 is
                // added disabled.
                Assert.Equal(new[] { "01-001", "01-002", "01-003", "my" }, XDocument.Load(Constants.SETTINGS_FULL_PATH).Root.Element("AccessLists").Elements().Select(i => i.Element("ListID").Value));
                Assert.False(controller.GetAccessListSettings().Single(i => i.ListID == "01-003").Enabled);
                Assert.True(File.Exists(AccessList.GetListPath("01-001")));
            }
            finally
            {
                controller.Terminate();
            }
        }

        [Fact]
        public void UpdateListsFetchesNewerListsAndKeepsChoices()
        {
            TestEnvironment.Reset();
            // In these settings 01-002 is missing, 01-001 is turned off, and 01-003 also gets a
            // local file below.
            TestEnvironment.WriteSettings(new XElement("AccessLists",
                TestEnvironment.AccessListSetting("01-001", false, 0),
                TestEnvironment.AccessListSetting("01-003", true, 1),
                TestEnvironment.AccessListSetting("my", true, 0)));
            // As new as the index's, so it is kept.
            File.WriteAllText(AccessList.GetListPath("01-003"), "1;1\n1;0;*kept.test\n");

            RalnotoServiceController controller = new RalnotoServiceController();
            try
            {
                DateTime before = DateTime.Now;
                // After the update, 01-002 is added enabled, 01-001 keeps its off flag while its
                // file is still fetched, and the local 01-003 file is left as is.
                controller.UpdateLists(false);

                List<AccessListInfo> settings = controller.GetAccessListSettings();
                Assert.Equal(new[] { "01-001", "01-002", "01-003", "my" }, settings.Select(i => i.ListID));
                Assert.Equal(new[] { false, true, true, true }, settings.Select(i => i.Enabled));
                Assert.Contains("1;1;2;HZ4xI44n9VtO4KMtz9zmRpYeFcM=", File.ReadAllLines(AccessList.GetListPath("01-001")));
                Assert.Equal("1;2", File.ReadLines(AccessList.GetListPath("01-002")).First());
                Assert.Contains("1;0;*kept.test", File.ReadAllLines(AccessList.GetListPath("01-003")));
                // The next check lands five days after the update.
                Assert.InRange(controller.GetNextCheckUpdates(), before.AddDays(5), DateTime.Now.AddDays(5));
                Assert.InRange(controller.GetLastUpdateCheck(), before, DateTime.Now);
            }
            finally
            {
                controller.Terminate();
            }
        }

        [Fact]
        public void MaintenanceUpdatesDueLists()
        {
            TestEnvironment.Reset();
            // A NextCheckUpdates of 0 makes an update due at once.
            TestEnvironment.WriteSettings(new XElement("NextCheckUpdates", 0));

            RalnotoServiceController controller = new RalnotoServiceController();
            try
            {
                // Maintenance runs the due update: the list is downloaded and the next check lands
                // more than four days ahead.
                controller.DoMaintenance(300);

                Assert.True(controller.GetNextCheckUpdates() > DateTime.Now.AddDays(4));
                Assert.True(File.Exists(AccessList.GetListPath("01-001")));
            }
            finally
            {
                controller.Terminate();
            }
        }

        [Fact]
        public void ManagerOperationsChangeAndSaveSettings()
        {
            TestEnvironment.Reset();
            // The stored settings start with totals of 5 queries received and 60 for the time
            // saved.
            TestEnvironment.WriteSettings(new XElement("QueriesReceivedTotal", 5), new XElement("TimeSaved", 60));

            RalnotoServiceController controller = new RalnotoServiceController();
            try
            {
                List<AccessListInfo> lists = controller.GetAccessListSettings();
                // An empty list is ignored, and the same list object stays in place.
                controller.SetAccessListSettings(new List<AccessListInfo>());
                Assert.Same(lists, controller.GetAccessListSettings());

                controller.SetDefaultUpstreamServers(new List<IPAddress> { TestEnvironment.Upstream, TestEnvironment.Silent });
                controller.SetProtectionEnabled(false);
                // Turning protection off reports Disabled, and the stored total of 5 is left
                // untouched.
                Assert.Equal(OperationalState.Disabled, controller.GetOperationalState());
                Assert.Equal(5, controller.GetTotalReceivedRequests());

                // ResetStats zeroes the counts and the time saved, and the file it writes also
                // carries the resolver and protection changes made before it.
                controller.ResetStats();

                Assert.Equal(0, controller.GetTotalReceivedRequests());
                XDocument saved = XDocument.Load(Constants.SETTINGS_FULL_PATH);
                Assert.Equal("0", saved.Root.Element("QueriesReceivedTotal").Value);
                Assert.Equal("0", saved.Root.Element("TimeSaved").Value);
                Assert.Equal("false", saved.Root.Element("ProtectionEnabled").Value);
                Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, saved.Root.Element("DefaultResolvers").Elements().Select(i => i.Value));
            }
            finally
            {
                controller.Terminate();
            }
        }
    }
}
