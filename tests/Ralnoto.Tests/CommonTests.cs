/*
 * Tests for the shared helpers: the logger's level threshold, time formatting, the diagnostics
 * file, the update check, and the search-string forms of custom domain rules. The logger test
 * changes Logger.MinLogLevel, which is static, and sets it back afterwards.
 */
using BellaVia.Common;
using EvviTia;
using System;
using System.IO;
using Xunit;

namespace Ralnoto.Tests
{
    public class CommonTests
    {
        [Fact]
        public void LoggerWritesLevelsFromThreshold()
        {
            TestEnvironment.Reset();
            try
            {
                // The log file takes its name from the first argument, LoggerTest.log under
                // Constants.LOG_DIR. INFO is the lowest level that is written.
                Logger.InitLogger("LoggerTest", 1024, 100, LogLevel.INFO);
                Logger.Log(LogLevel.DEBUG, this, "LoggerWritesLevelsFromThreshold", "below the threshold");
                Logger.Log(LogLevel.INFO, this, "LoggerWritesLevelsFromThreshold", "at or above the threshold");
                // Flushed before the file is read, so the buffered entries are on disk.
                Logger.FlushLog();

                string log = File.ReadAllText(Path.Combine(Constants.LOG_DIR, "LoggerTest.log"));
                // The level is padded inside its brackets, so "INFO" appears as "[INFO  ]".
                Assert.Contains("][INFO  ][", log);
                Assert.Contains("at or above the threshold", log);
                Assert.DoesNotContain("below the threshold", log);
            }
            finally
            {
                // Set back to TRACE so later tests in the same process log every level.
                Logger.MinLogLevel = LogLevel.TRACE;
            }
        }

        [Fact]
        public void FormatTimePicksUnits()
        {
            Assert.Equal("45 sec.", Format.FormatTime(TimeSpan.FromSeconds(45), false));
            // 59.6 seconds shows as "1 min.", so whole minutes are rounded and not cut off.
            Assert.Equal("1 min.", Format.FormatTime(TimeSpan.FromMilliseconds(59600), false));
            // 90 seconds rounds up to 2 minutes; with true, as in the next line, it is split into
            // minutes and seconds.
            Assert.Equal("2 min.", Format.FormatTime(TimeSpan.FromSeconds(90), false));
            Assert.Equal("1 min. and 30 sec.", Format.FormatTime(TimeSpan.FromSeconds(90), true));
            // One day and two hours show as 26 hours, since no day unit is used.
            Assert.Equal("26 hr. and 5 min.", Format.FormatTime(new TimeSpan(1, 2, 5, 0), false));
        }

        [Fact]
        public void DiagnosticsFileHoldsSystemNetworkAndConfig()
        {
            TestEnvironment.Reset();
            TestEnvironment.WriteSettings();
            string path = Path.Combine(Constants.LOG_DIR, "Diagnostics.txt");

            Assert.True(GenericMethods.WriteApplicationState(path));

            string diagnostics = File.ReadAllText(path);
            Assert.Contains("Product: Ralnoto", diagnostics);
            Assert.Contains("Application version: 16.63", diagnostics);
            Assert.Contains("Interface Info:", diagnostics);
            // The upstream from WriteSettings appears as a Resolver element, so the file carries
            // the settings XML.
            Assert.Contains("<Resolver>" + TestEnvironment.Upstream + "</Resolver>", diagnostics);
        }

        [Fact]
        public void UpdateIsAvailableWhenVersionHostNamesNewerBuild()
        {
            // The version host stand-in resolves to 127.0.0.64: build 64, one newer than 63.
            Assert.True(GenericMethods.IsUpdateAvailable());
        }

        [Fact]
        public void CustomRuleSearchStringFormsBothWays()
        {
            // Each rule is set on a fresh item and read back through GetFilterRule, and must come
            // out unchanged.
            foreach (string rule in MyDomainListItem.FilterRules)
            {
                MyDomainListItem item = new MyDomainListItem();
                item.SetSearchString(rule, "ads.test");
                Assert.Equal(rule, item.GetFilterRule());
            }
            Assert.Equal("Containing 'ads'", MyDomainListItem.GetFriendlySearchStringDescription("*ads*"));
            Assert.Equal("Starting with 'ads'", MyDomainListItem.GetFriendlySearchStringDescription("ads*"));
            Assert.Equal("Ending with 'ads'", MyDomainListItem.GetFriendlySearchStringDescription("*ads"));
            Assert.Equal("Matching 'ads' exactly", MyDomainListItem.GetFriendlySearchStringDescription("ads"));
            // A lone "*" reads back as "ending with".
            Assert.Equal("ending with", new MyDomainListItem { SearchString = "*" }.GetFilterRule());
            // The second argument of Parse picks the action: true gives always block, false gives
            // never block.
            Assert.Equal(MyDomainListItem.ActionAlwaysBlock, MyDomainListItem.Parse("*ads.test", true).SelectedAction);
            Assert.Equal(MyDomainListItem.ActionNeverBlock, MyDomainListItem.Parse("*ads.test", false).SelectedAction);
        }
    }
}
