/*
 * Holds the service's settings and running query counters in static fields and saves them to one
 * XML settings file. Property setters clamp numbers into a range or ignore bad values.
 * InitSettings is the entry point. When there is no file, InitiateFirstState writes one with
 * default values. Otherwise ReadSettings loads the file and checkSettingsConsistency clears one
 * conflicting pair of settings. ReadSettings, SaveSettings and ResetStats are Synchronized static
 * methods, so they lock on the type and exclude each other, but the properties take no lock.
 * Changes reach the file only when SaveSettings runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using BellaVia.Common;
using BellaVia.DomainAccess;
using System.Runtime.CompilerServices;

namespace RalnotoService
{
    /// <summary>
    /// Provides a static state holder for service. Loads and writes state information from and to settings file.
    /// </summary>
    public static class State
    {
        /// <summary>
        /// ReadSettings and the property setter replace this list as a whole, and the setter
        /// ignores null. InitiateFirstState appends to the list instead of replacing it.
        /// </summary>
        private static List<AccessListInfo> accessListSettings = new List<AccessListInfo>();
        private static bool autoUpdateLists = true;
        /// <summary>
        /// InitiateFirstState saves without resetting these fields, so on a first run the file gets
        /// these initializer values for every setting it does not set itself.
        /// </summary>
        private static LogLevel minimumLogLevel = LogLevel.INFO;
        private static DynamicBlockerSensitivityThreshold dynamicBlockerSensitivity = DynamicBlockerSensitivityThreshold.Disabled;
        /// <summary>
        /// The three DateTime fields start at the time the static fields are initialized. They hold
        /// file values only after ReadSettings has run.
        /// </summary>
        private static DateTime lastCheckUpdates = DateTime.Now;
        private static DateTime nextCheckUpdates = DateTime.Now;
        private static bool firstRunAccepted = false;
        private static bool protectionEnabled = true;
        /// <summary>
        /// The MaxLogBufferLines setter clamps to 0 through 1000: 1500 stores 1000 and -3 stores 0.
        /// The MaxLogFileSizeKB setter only raises negatives to 0.
        /// </summary>
        private static int maxLogBufferLines = 1;
        private static int maxLogFileSizeKB = 10240;
        /// <summary>
        /// Both thread-count setters clamp to 1 through 32, so 0 stores 1 and 40 stores 32.
        /// </summary>
        private static int serverThreadsUDP = 4;
        private static int serverThreadsTCP = 1;
        /// <summary>
        /// The MaxCacheSize setter clamps to 0 through 2000. The MaintainTopQueries setter clamps
        /// to 0 through 256 and does not look at the cache size.
        /// </summary>
        private static int maxCacheSize = 500;
        private static int maintainTopQueries = 32;
        /// <summary>
        /// The UpstreamRequestTimeout setter clamps to 2000 through 30000, so 1000 stores 2000.
        /// </summary>
        private static int upstreamRequestTimeout = 5500;
        private static List<IPAddress> defaultUpstreamServers = new List<IPAddress>();
        private static bool useDefaultUpstreamServersOnly = false;
        /// <summary>
        /// The MaxFailedUpstreamRequests setter clamps to 1 through 128.
        /// </summary>
        private static int maxFailedUpstreamRequests = 5;
        private static DateTime lastStatsReset = DateTime.Now;
        /// <summary>
        /// The counter setters ignore negative values instead of clamping them, so setting -1
        /// leaves the old total in place.
        /// </summary>
        private static long queriesReceivedTotal = 0;
        private static long queriesAnsweredFromCacheTotal = 0;
        private static long queriesAnsweredTotal = 0;
        private static long queriesBlockedTotal = 0;
        private static TimeSpan timeSaved = new TimeSpan(0);
        /// <summary>
        /// Is the first run accepted?
        /// </summary>
        public static bool FirstRunAccepted { get { return firstRunAccepted; } set { firstRunAccepted = value; } }
        /// <summary>
        /// The Dynamic Blocker Sensitivity Threshold
        /// </summary>
        public static DynamicBlockerSensitivityThreshold DynBlockerSensitivity { get { return dynamicBlockerSensitivity; } set { dynamicBlockerSensitivity = value; } }
        /// <summary>
        /// The minimum log level to write to the file.
        /// </summary>
        public static LogLevel MinimumLogLevel { get { return minimumLogLevel; } set { minimumLogLevel = value; } }
        /// <summary>
        /// Gets and Sets the protection enabled state
        /// </summary>
        public static bool ProtectionEnabled { get { return protectionEnabled; } set { protectionEnabled = value; } }
        /// <summary>
        /// Gets and Sets the auto update state
        /// </summary>
        public static bool AutoUpdate { get { return autoUpdateLists; } set { autoUpdateLists = value; } }
        /// <summary>
        /// Gets and Sets the LastCheckUpdates time
        /// </summary>
        public static DateTime LastCheckUpdates { get { return lastCheckUpdates; } set { if (value >= Constants.OFFSET_DATETIME && value <= DateTime.Now) lastCheckUpdates = value; } }
        /// <summary>
        /// Gets and Sets the next time to check for updates
        /// </summary>
        public static DateTime NextCheckUpdates { get { return nextCheckUpdates; } set { nextCheckUpdates = value; } }
        /// <summary>
        /// Gets and sets the AccessList Settings
        /// </summary>
        public static List<AccessListInfo> AccessListSettings { get { return accessListSettings; } set { if (value != null) accessListSettings = value; } }
        /// <summary>
        /// Gets and Sets the max log buffer lines value.
        /// </summary>
        public static int MaxLogBufferLines { get { return maxLogBufferLines; } set { if (value < 0) maxLogBufferLines = 0; else if (value > 1000) maxLogBufferLines = 1000; else maxLogBufferLines = value; } }
        /// <summary>
        /// Gets and Sets the max log file size in KB.
        /// </summary>
        public static int MaxLogFileSizeKB { get { return maxLogFileSizeKB; } set { if (value < 0) maxLogFileSizeKB = 0; else maxLogFileSizeKB = value; } }
        /// <summary>
        /// Gets and Sets the number of listener threads the DNS Server runs for UDP.
        /// </summary>
        public static int ServerThreadsUDP { get { return serverThreadsUDP; } set { if (value < 1) serverThreadsUDP = 1; else if (value > 32) serverThreadsUDP = 32; else serverThreadsUDP = value; } }
        /// <summary>
        /// Gets and Sets the number of listener threads the DNS Server runs for TCP.
        /// </summary>
        public static int ServerThreadsTCP { get { return serverThreadsTCP; } set { if (value < 1) serverThreadsTCP = 1; else if (value > 32) serverThreadsTCP = 32; else serverThreadsTCP = value; } }
        /// <summary>
        /// Gets and Sets the maximum cache size.
        /// </summary>
        public static int MaxCacheSize { get { return maxCacheSize; } set { if (value < 0) maxCacheSize = 0; else if (value > 2000) maxCacheSize = 2000; else maxCacheSize = value; } }
        /// <summary>
        /// Gets and Sets the maximum number of queries to remember and keep track of.
        /// </summary>
        public static int MaintainTopQueries { get { return maintainTopQueries; } set { if (value < 0) maintainTopQueries = 0; else if (value > 256) maintainTopQueries = 256; else maintainTopQueries = value; } }
        /// <summary>
        /// Use default upstream servers only
        /// </summary>
        public static bool UseDefaultUpstreamServersOnly { get { return useDefaultUpstreamServersOnly; } set { useDefaultUpstreamServersOnly = value; } }
        /// <summary>
        /// Upstream Request time out value
        /// </summary>
        public static int UpstreamRequestTimeout { get { return upstreamRequestTimeout; } set { if (value < 2000) upstreamRequestTimeout = 2000; else if (value > 30000) upstreamRequestTimeout = 30000; else upstreamRequestTimeout = value; } }
        /// <summary>
        /// Gets and Sets the default upstream DNS Server for resolving queries.
        /// </summary>
        public static List<IPAddress> DefaultUpstreamServers { get { return defaultUpstreamServers; } set { if (value != null) defaultUpstreamServers = value; } }
        /// <summary>
        /// Gets and Sets the number of upstream request failures to reset the upstream server.
        /// </summary>
        public static int MaxFailedUpstreamRequests { get { return maxFailedUpstreamRequests; } set { if (value < 1) maxFailedUpstreamRequests = 1; else if (value > 128) maxFailedUpstreamRequests = 128; else maxFailedUpstreamRequests = value; } }
        /// <summary>
        /// Gets and sets the stats last reset time
        /// </summary>
        public static DateTime LastStatsReset { get { return lastStatsReset; } set { if (value >= Constants.OFFSET_DATETIME && value < DateTime.Now) lastStatsReset = value; } }
        /// <summary>
        /// Gets and sets queries received total
        /// </summary>
        public static long QueriesReceivedTotal { get { return queriesReceivedTotal; } set { if (value >= 0) queriesReceivedTotal = value; } }
        /// <summary>
        /// Gets and sets queries answered from cache total
        /// </summary>
        public static long QueriesAnsweredFromCacheTotal { get { return queriesAnsweredFromCacheTotal; } set { if (value >= 0) queriesAnsweredFromCacheTotal = value; } }
        /// <summary>
        /// Gets and sets queries answered total
        /// </summary>
        public static long QueriesAnsweredTotal { get { return queriesAnsweredTotal; } set { if (value >= 0) queriesAnsweredTotal = value; } }
        /// <summary>
        /// Gets and sets queries blocked total
        /// </summary>
        public static long QueriesBlockedTotal { get { return queriesBlockedTotal; } set { if (value >= 0) queriesBlockedTotal = value; } }
        /// <summary>
        /// Gets and sets time saved in seconds
        /// </summary>
        public static TimeSpan TimeSaved { get { return timeSaved; } set { if (value.TotalSeconds >= 0.0) timeSaved = value; } }


        /// <summary>
        /// Initializes the settings by writing or reading settings.
        /// </summary>
        /// <returns>Returns true if this is the first run.</returns>
        public static Boolean InitSettings()
        {
            // Writes the resolved settings path at TRACE level, which helps when the file is
            // looked for in the wrong place.
            Logger.Log(LogLevel.TRACE, "State", "InitSettings", "Settings path: " + Constants.SETTINGS_FULL_PATH);
            FileInfo settingsFile = new FileInfo(Constants.SETTINGS_FULL_PATH);
            bool isFirstRun = false;
            // A missing file is the only case that counts as a first run. An unreadable or
            // incompatible file is handled inside ReadSettings, so this method still returns false
            // for it.
            if (!settingsFile.Exists)
            {
                InitiateFirstState();
                isFirstRun = true;
            }
            else
            {
                Logger.Log(LogLevel.TRACE, "State", "InitSettings", "Settings file exists, opening it.");
                ReadSettings();
                // Runs only after a read, so it checks the loaded values. The first-run path skips
                // it.
                checkSettingsConsistency();
            }

            return isFirstRun;
        }

        /// <summary>
        /// Writes a default settings file.
        /// </summary>
        public static void InitiateFirstState()
        {
            Logger.Log(LogLevel.WARN, "State", "InitiateFirstState", "Settings file does not yet exist. Creating a default settings file and getting list files.");
            // These entries are appended to the current list. On the first-run path the list is
            // still empty from its initializer.
            accessListSettings.Add(new AccessListInfo("01-001", "Malicious domains", true, 0));
            accessListSettings.Add(new AccessListInfo("01-002", "Advertisement, marketing and web tracking domains", true, 0));
            accessListSettings.Add(new AccessListInfo("01-003", "Windows 10 user tracking domains", false, 0));
            accessListSettings.Add(Constants.MY_LIST);
            // Sets the next update check to now, so the first check is already due.
            nextCheckUpdates = DateTime.Now;
            defaultUpstreamServers = new List<IPAddress>();
            // Persists every field as it stands, so settings not touched above are written with
            // their initializer values, or with whatever a failed read had already loaded.
            SaveSettings();
            Logger.Log(LogLevel.INFO, "State", "InitiateFirstState", "Writing a default settings file.");
        }

        /// <summary>
        /// Reads the Settings File
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void ReadSettings()
        {
            Logger.Log(LogLevel.TRACE, "State", "ReadSettings", "Loading settings.");
            try
            {
                // Load or parse errors are caught by the outer handler, which then takes the
                // same .old and default path as a file of another version.
                XDocument xdoc = XDocument.Load(Constants.SETTINGS_FULL_PATH);
                // A missing Version element and a mismatched one both skip this block and end at
                // the .old copy and the defaults below.
                if (xdoc.Root.Element("Version") != null)
                {
                    // The comparison is plain text, so the element must equal the constant's
                    // ToString output exactly.
                    if (xdoc.Root.Element("Version").Value == Constants.SETTINGS_FILE_LAYOUT_VERSION.ToString())
                    {
                        // Dates are stored as seconds after Constants.OFFSET_DATETIME, so a stored
                        // 90 becomes OFFSET_DATETIME plus 90 seconds. The last argument is the
                        // current time in the same form.
                        lastStatsReset = Constants.OFFSET_DATETIME.AddSeconds(GenericMethods.GetDoubleFromXML(xdoc, "LastStatsReset", 0, double.MaxValue, DateTime.Now.Subtract(Constants.OFFSET_DATETIME).TotalSeconds));
                        queriesReceivedTotal = GenericMethods.GetIntFromXML(xdoc, "QueriesReceivedTotal", 0, int.MaxValue, 0);
                        queriesAnsweredTotal = GenericMethods.GetIntFromXML(xdoc, "QueriesAnsweredTotal", 0, int.MaxValue, 0);
                        queriesAnsweredFromCacheTotal = GenericMethods.GetIntFromXML(xdoc, "QueriesAnsweredFromCacheTotal", 0, int.MaxValue, 0);
                        queriesBlockedTotal = GenericMethods.GetIntFromXML(xdoc, "QueriesBlockedTotal", 0, int.MaxValue, 0);
                        // TimeSaved is stored as whole seconds and is rebuilt here as a TimeSpan
                        // of that many seconds.
                        timeSaved = new TimeSpan(0, 0, 0, GenericMethods.GetIntFromXML(xdoc, "TimeSaved", 0, int.MaxValue, 0));
                        // The range arguments come from the enum itself, its smallest and largest
                        // defined values. Adding an enum member therefore widens the accepted
                        // range with no change here.
                        minimumLogLevel = (LogLevel)GenericMethods.GetIntFromXML(xdoc, "MinimumLogLevel", (int)Enum.GetValues(typeof(LogLevel)).Cast<LogLevel>().Min(), (int)Enum.GetValues(typeof(LogLevel)).Cast<LogLevel>().Max(), (int)LogLevel.INFO);
                        protectionEnabled = GenericMethods.GetBoolFromXML(xdoc, "ProtectionEnabled", true);
                        firstRunAccepted = GenericMethods.GetBoolFromXML(xdoc, "FirstRunAccepted", false);
                        dynamicBlockerSensitivity = (DynamicBlockerSensitivityThreshold)GenericMethods.GetIntFromXML(xdoc, "DynamicBlockerSensitivity", (int)Enum.GetValues(typeof(DynamicBlockerSensitivityThreshold)).Cast<DynamicBlockerSensitivityThreshold>().Min(), (int)Enum.GetValues(typeof(DynamicBlockerSensitivityThreshold)).Cast<DynamicBlockerSensitivityThreshold>().Max(), 0);
                        autoUpdateLists = GenericMethods.GetBoolFromXML(xdoc, "AutoUpdateLists", true);
                        lastCheckUpdates = Constants.OFFSET_DATETIME.AddSeconds(GenericMethods.GetDoubleFromXML(xdoc, "LastCheckUpdates", 0, double.MaxValue, DateTime.Now.Subtract(Constants.OFFSET_DATETIME).TotalSeconds));
                        nextCheckUpdates = Constants.OFFSET_DATETIME.AddSeconds(GenericMethods.GetDoubleFromXML(xdoc, "NextCheckUpdates", 0, double.MaxValue, DateTime.Now.Subtract(Constants.OFFSET_DATETIME).TotalSeconds));
                        // The numeric arguments in these lines mirror the property setters'
                        // ranges, for example 1 to 32 for both thread counts.
                        maxLogBufferLines = GenericMethods.GetIntFromXML(xdoc, "MaxLogBufferLines", 1, 1000, 1);
                        maxLogFileSizeKB = GenericMethods.GetIntFromXML(xdoc, "MaxLogFileSizeKB", 0, 100 * 1024, 10 * 1024);
                        serverThreadsUDP = GenericMethods.GetIntFromXML(xdoc, "ServerThreadsUDP", 1, 32, 4);
                        serverThreadsTCP = GenericMethods.GetIntFromXML(xdoc, "ServerThreadsTCP", 1, 32, 1);
                        maxCacheSize = GenericMethods.GetIntFromXML(xdoc, "MaxCacheSize", 0, 2000, 500);
                        // The upper argument depends on maxCacheSize, so the MaxCacheSize line
                        // must stay above this one. A cache size of 100 gives 100 as the cap, and
                        // a cache size of 2000 gives 256.
                        maintainTopQueries = GenericMethods.GetIntFromXML(xdoc, "MaintainTopQueries", 0, Math.Min(maxCacheSize, 256), 32);
                        upstreamRequestTimeout = GenericMethods.GetIntFromXML(xdoc, "UpstreamRequestTimeout", 2000, 30000, 5000);
                        useDefaultUpstreamServersOnly = GenericMethods.GetBoolFromXML(xdoc, "UseDefaultUpstreamServersOnly", false);
                        maxFailedUpstreamRequests = GenericMethods.GetIntFromXML(xdoc, "MaxFailedUpstreamRequests", 1, 128, 4);
                        IPAddress tempIPAddress;
                        // Resolver elements at any depth below DefaultResolvers are taken. Entries
                        // that do not parse as an address are dropped without logging, so one good
                        // entry and one bad entry give a one-element list.
                        if (xdoc.Root.Element("DefaultResolvers") != null)
                            defaultUpstreamServers = xdoc.Root.Element("DefaultResolvers").Descendants("Resolver").Where(j => IPAddress.TryParse(j.Value, out tempIPAddress)).Select(i => IPAddress.Parse(i.Value)).ToList();
                        else
                            defaultUpstreamServers = new List<IPAddress>();

                        if (xdoc.Root.Element("AccessLists") != null)
                        {
                            // Each AccessList must have all four child elements with parsable
                            // values. One bad entry throws, and the outer catch then abandons the
                            // rest of the read and writes the defaults.
                            accessListSettings = xdoc.Root.Element("AccessLists").Descendants("AccessList").Select(i =>
                            { return new AccessListInfo(i.Element("ListID").Value, i.Element("FriendlyName").Value, Boolean.Parse(i.Element("Enabled").Value), Int32.Parse(i.Element("Version").Value)); }).ToList();
                        }
                        else
                        {
                            // Used when the file has no AccessLists element. The names and enabled
                            // flags here differ from the entries InitiateFirstState writes.
                            accessListSettings = new List<AccessListInfo>();
                            accessListSettings.Add(new AccessListInfo("01-001", "Malicious domains", true, 0));
                            accessListSettings.Add(new AccessListInfo("01-002", "Marketing and Tracking domains", false, 0));
                            accessListSettings.Add(Constants.MY_LIST);
                        }
                        // The .bak copy is made only after every field has been read, so it holds
                        // the last file that loaded. An existing .bak is overwritten, and a failed
                        // copy is logged without undoing the load.
                        try
                        {
                            FileInfo settingsFile = new FileInfo(Constants.SETTINGS_FULL_PATH);
                            settingsFile.CopyTo(settingsFile.FullName + ".bak", true);
                        }
                        catch (Exception e)
                        {
                            Logger.Log(LogLevel.ERROR, "State", "ReadSettings", "Failed to copy settings file to backup file. Error: " + e.ToString());
                        }
                        Logger.Log(LogLevel.TRACE, "State", "ReadSettings", "Loaded settings file: " + xdoc.ToString().Replace(Environment.NewLine, ""));
                        Logger.Log(LogLevel.INFO, "State", "ReadSettings", "Loading settings finished successfully.");
                        // Returning here skips the .old copy and the defaults below. Those run
                        // both after a version mismatch and after any exception in the read.
                        return;
                    }
                }

                Logger.Log(LogLevel.ERROR, "State", "ReadSettings", "Settings file is of an incompatible version. Writing current version to .old file and creating new settings file with default values.");
            }
            catch (Exception e)
            {
                // A file that cannot be read is kept in the .old file and replaced like one of
                // another version, so a later save does not write over it.
                Logger.Log(LogLevel.FATAL, "State", "ReadSettings", "Error loading settings. Writing it to .old file and creating new settings file with default values. Error: " + e.ToString());
            }
            // Fields assigned before an exception keep their read values. InitiateFirstState then
            // sets only the access lists, the next-check time and the resolver list before saving,
            // so the new file combines those with the values already in memory.
            try
            {
                FileInfo settingsFile = new FileInfo(Constants.SETTINGS_FULL_PATH);
                // Overwrites any earlier .old file, so only the most recently rejected file is
                // kept.
                settingsFile.CopyTo(settingsFile.FullName + ".old", true);
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.ERROR, "State", "ReadSettings", "Failed to copy settings file to backup file. Error: " + e.ToString());
            }
            // This writes a fresh file through SaveSettings. The lock taken by Synchronized
            // methods is reentrant, so this nested call does not block.
            InitiateFirstState();
        }

        /// <summary>
        /// Checks for the settings inconsistencies and resolves those.
        /// </summary>
        private static void checkSettingsConsistency()
        {
            // Turns off the use-defaults-only mode when there are no default resolvers. The change
            // is made in memory and reaches the file on the next save.
            if (useDefaultUpstreamServersOnly && defaultUpstreamServers.Count == 0)
            {
                useDefaultUpstreamServersOnly = false;
            }
        }

        /// <summary>
        /// Writes the Settings File
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void SaveSettings()
        {
            Logger.Log(LogLevel.TRACE, "State", "SaveSettings", "Writing settings.");
            try
            {
                // The whole document is built in memory and then written with one Save call. Any
                // exception is logged as FATAL and swallowed, so callers get no sign of failure.
                XDocument xdoc = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                    new XComment("Ralnoto Settings File - DO NOT MODIFY"));
                // Element names must match the names ReadSettings looks up, because the reader
                // finds values by name and not by position. Dates are written as seconds after
                // Constants.OFFSET_DATETIME with the "0" format, which rounds, so 90.6 seconds is
                // written as 91. TimeSaved is cast to int, which truncates, so 12.9 seconds is
                // written as 12.
                xdoc.Add(
                new XElement("Settings",
                    new XElement("Version", Constants.SETTINGS_FILE_LAYOUT_VERSION),
                    new XElement("LastStatsReset", (lastStatsReset - Constants.OFFSET_DATETIME).TotalSeconds.ToString("0", Format.DefaultFormatProvider)),
                    new XElement("QueriesReceivedTotal", queriesReceivedTotal),
                    new XElement("QueriesAnsweredTotal", queriesAnsweredTotal),
                    new XElement("QueriesAnsweredFromCacheTotal", queriesAnsweredFromCacheTotal),
                    new XElement("QueriesBlockedTotal", queriesBlockedTotal),
                    new XElement("TimeSaved", (int)timeSaved.TotalSeconds),
                    new XElement("MinimumLogLevel", (int)minimumLogLevel),
                    new XElement("ProtectionEnabled", protectionEnabled),
                    new XElement("FirstRunAccepted", firstRunAccepted),
                    new XElement("DynamicBlockerSensitivity", (int)dynamicBlockerSensitivity),
                    new XElement("AutoUpdateLists", autoUpdateLists),
                    new XElement("LastCheckUpdates", (lastCheckUpdates - Constants.OFFSET_DATETIME).TotalSeconds.ToString("0", Format.DefaultFormatProvider)),
                    new XElement("NextCheckUpdates", (nextCheckUpdates - Constants.OFFSET_DATETIME).TotalSeconds.ToString("0", Format.DefaultFormatProvider)),
                    new XElement("MaxLogBufferLines", maxLogBufferLines),
                    new XElement("MaxLogFileSizeKB", maxLogFileSizeKB),
                    new XElement("ServerThreadsUDP", serverThreadsUDP),
                    new XElement("ServerThreadsTCP", serverThreadsTCP),
                    new XElement("MaxCacheSize", maxCacheSize),
                    new XElement("MaintainTopQueries", maintainTopQueries),
                    new XElement("UpstreamRequestTimeout", upstreamRequestTimeout),
                    new XElement("UseDefaultUpstreamServersOnly", useDefaultUpstreamServersOnly),
                    new XElement("MaxFailedUpstreamRequests", maxFailedUpstreamRequests),
                    new XElement("DefaultResolvers", defaultUpstreamServers.Select(defres => new XElement("Resolver", defres.ToString()))),
                    new XElement("AccessLists",
                        accessListSettings.Select(alf =>
                        {
                            // Each entry writes the four children that the AccessLists reader in
                            // ReadSettings parses.
                            return new XElement("AccessList",
                                new XElement("ListID", alf.ListID),
                                new XElement("FriendlyName", alf.FriendlyName),
                                new XElement("Enabled", alf.Enabled),
                                new XElement("Version", alf.Version));
                        }))));
                // Overwrites the settings file in place.
                xdoc.Save(Constants.SETTINGS_FULL_PATH);
                Logger.Log(LogLevel.TRACE, "State", "SaveSettings", "Finished successfully writing settings.");
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.FATAL, "State", "SaveSettings", "Error saving settings. Error: " + e.ToString());
            }
        }

        /// <summary>
        /// Resets service stats
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void ResetStats()
        {
            // Counters are reset only in memory, and the file keeps the old totals until
            // SaveSettings runs.
            queriesAnsweredTotal = 0;
            queriesBlockedTotal = 0;
            queriesAnsweredFromCacheTotal = 0;
            queriesReceivedTotal = 0;
            timeSaved = new TimeSpan(0);
            // Assigns the field directly and skips the LastStatsReset setter, which accepts only
            // times before now.
            lastStatsReset = DateTime.Now;
            Logger.Log(LogLevel.TRACE, "State", "ResetStats", "Stats have been reset.");
        }
    }
}
