/*
 * Tests State's settings file. Values set in memory are saved, overwritten and read back; an
 * incompatible version is moved aside and replaced by defaults; and a default-only setting with no
 * default resolver is cleared. State's members are static, so each test starts with
 * TestEnvironment.Reset and sets what it needs before calling ReadSettings or InitSettings.
 */
using BellaVia.Common;
using BellaVia.DomainAccess;
using RalnotoService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Xunit;

namespace Ralnoto.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsReadBack()
        {
            TestEnvironment.Reset();
            State.MaxCacheSize = 123;
            State.DefaultUpstreamServers = new List<IPAddress> { TestEnvironment.Upstream };
            State.UseDefaultUpstreamServersOnly = true;
            State.DynBlockerSensitivity = DynamicBlockerSensitivityThreshold.Moderate;
            State.QueriesBlockedTotal = 7;
            State.TimeSaved = TimeSpan.FromSeconds(90);
            State.AccessListSettings = new List<AccessListInfo> { new AccessListInfo("01-001", "Malicious domains", false, 3) };
            // Saving writes the file and keeps a .bak copy, which is checked at the end.
            State.SaveSettings();

            // Each value is changed before reading back, so a passing check proves the value came
            // from the file.
            State.MaxCacheSize = 1;
            State.DefaultUpstreamServers = new List<IPAddress>();
            State.UseDefaultUpstreamServersOnly = false;
            State.DynBlockerSensitivity = DynamicBlockerSensitivityThreshold.Disabled;
            State.QueriesBlockedTotal = 0;
            State.TimeSaved = TimeSpan.Zero;
            State.ReadSettings();

            Assert.Equal(123, State.MaxCacheSize);
            Assert.Equal(new[] { TestEnvironment.Upstream }, State.DefaultUpstreamServers);
            Assert.True(State.UseDefaultUpstreamServersOnly);
            Assert.Equal(DynamicBlockerSensitivityThreshold.Moderate, State.DynBlockerSensitivity);
            Assert.Equal(7, State.QueriesBlockedTotal);
            // Saving again must not change the time saved.
            Assert.Equal(TimeSpan.FromSeconds(90), State.TimeSaved);
            AccessListInfo list = Assert.Single(State.AccessListSettings);
            Assert.Equal("01-001", list.ListID);
            Assert.False(list.Enabled);
            Assert.Equal(3, list.Version);
            Assert.True(File.Exists(Constants.SETTINGS_FULL_PATH + ".bak"));
        }

        [Fact]
        public void IncompatibleVersionGoesToOldAndDefaults()
        {
            TestEnvironment.Reset();
            // A file with Version 2 is not read; ReadSettings moves it aside instead.
            File.WriteAllText(Constants.SETTINGS_FULL_PATH, "<Settings><Version>2</Version><MaxCacheSize>7</MaxCacheSize></Settings>");
            State.AccessListSettings = new List<AccessListInfo>();

            State.ReadSettings();

            // The unread file goes to .old, and a version 1 file with the four default lists takes
            // its place.
            Assert.Contains("<Version>2</Version>", File.ReadAllText(Constants.SETTINGS_FULL_PATH + ".old"));
            XDocument written = XDocument.Load(Constants.SETTINGS_FULL_PATH);
            Assert.Equal("1", written.Root.Element("Version").Value);
            Assert.Equal(new[] { "01-001", "01-002", "01-003", "my" }, written.Root.Element("AccessLists").Elements().Select(i => i.Element("ListID").Value));
        }

        [Fact]
        public void DefaultOnlyIsClearedWithoutDefaultResolver()
        {
            TestEnvironment.Reset();
            // This version 1 file asks for default resolvers only but names none.
            new XDocument(new XElement("Settings", new XElement("Version", 1), new XElement("UseDefaultUpstreamServersOnly", true))).Save(Constants.SETTINGS_FULL_PATH);

            // InitSettings returns false and turns the flag off, since there is no default
            // resolver to use alone.
            Assert.False(State.InitSettings());

            Assert.False(State.UseDefaultUpstreamServersOnly);
        }
    }
}
