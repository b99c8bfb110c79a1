/*
 * Runs a local DNS filtering server and redirects the machine's adapter DNS settings to it, which
 * the code calls interception. The constructor prepares files, settings, logging, access lists and
 * the DNS server, and removes any interception left from an earlier run. It then starts the IPC
 * endpoint and the network-change listeners. ApplyNetworkConfig, which the service's start task
 * calls right after construction and which is also public on the IPC contract, decides whether to
 * restart interception with freshly read upstream resolvers. Network events and excess upstream
 * failures only set newResolversRequested and speed up the keeper, and the next ApplyNetworkConfig
 * acts on that flag.
 */
using BellaVia.Common;
using BellaVia.DomainAccess;
using BellaVia.IPC;
using BellaVia.Net;
using BellaVia.Net.Dns;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace RalnotoService
{
    /// <summary>
    /// Single instance mode makes WCF serve every IPC call with one service object, so all calls
    /// share this object's fields and State.
    /// </summary>
    [System.ServiceModel.ServiceBehavior(InstanceContextMode = System.ServiceModel.InstanceContextMode.Single)]
    public class RalnotoServiceController : IIPCServiceContract
    {
        private DomainAccessManager domainAccessManager;
        /// <summary>
        /// Always replaced by a new list and never changed in place; GetCurrentDnsServers hands
        /// this same reference to callers.
        /// </summary>
        private List<System.Net.IPAddress> upstreamResolvers = new List<System.Net.IPAddress>();
        private DnsServerWrapper dnsServer;
        private Keeper keeper;
        private IPCServerController ipcServerController = new IPCServerController();
        private bool isServiceInitialized = false;
        /// <summary>
        /// Set by network events or by the server's excess-failure event, and cleared only in
        /// RestartInterception when at least one resolver was found, so a failed attempt is retried
        /// on the next ApplyNetworkConfig.
        /// </summary>
        private bool newResolversRequested = false;
        /// <summary>
        /// Holds interfaces, grouped by IP stack, that still had no DNS config from the network
        /// right after interception; ApplyNetworkConfig checks whether any of them has since got
        /// DNS settings and then restarts interception.
        /// </summary>
        private Dictionary<NetworkInterfaceComponent, List<NetworkInterface>> interfacesWaitingForNetworkAfterInterception = new Dictionary<NetworkInterfaceComponent, List<NetworkInterface>>();

        #region init
        /// <summary>
        /// The manager polls this, so it must turn true only after the constructor has finished.
        /// </summary>
        public bool IsInitialized()
        {
            return isServiceInitialized;
        }

        /// <summary>
        /// The constructor does not start the DNS server or enable interception; ApplyNetworkConfig
        /// does both later.
        /// </summary>
        public RalnotoServiceController()
        {
            //application starts here

            //check file infrastructure exists (including settings file)
            prepareFileInfrastructure();

            //load core settings
            bool isFirstRun = State.InitSettings();

            //start logger
            Logger.InitLogger("RalnotoService", State.MaxLogFileSizeKB, State.MaxLogBufferLines, State.MinimumLogLevel);
            Logger.Log(LogLevel.INFO, this, "RalnotoServiceController", "Starting Ralnoto. SystemToken=" + SystemToken.GetCurrentSystemToken() + " ProfessionalLicenseInstalled=" + LicControl.IsValidLicenseInstalled());

            GenericMethods.LogBinaryIntegrityHashes();

            //init core modules
            NetworkConfigHelper.Init();
            // Keeper gets this controller, and later code stops, starts and retunes its net-watch
            // frequency.
            keeper = new Keeper(this);

            domainAccessManager = new DomainAccessManager(State.DynBlockerSensitivity);

            // On a first run the list download runs in the background so the constructor is not
            // held up; UpdateLists checks domainAccessManager for null, but it is already set
            // here.
            if (isFirstRun)
            {
                Task.Factory.StartNew(() =>
                {
                    Logger.Log(LogLevel.INFO, this, "RalnotoServiceController", "First run detected. Downloading domain lists in background...");
                    UpdateLists(false);
                    Logger.Log(LogLevel.INFO, this, "RalnotoServiceController", "First run detected. Downloading domain lists completed.");
                });
            }
            else
            {
                // When this is not a first run, adapters may still point to this machine from an
                // earlier run, so they are restored first and the network is given time to settle.
                if (NetworkConfigHelper.IsInterceptionActive)
                {
                    disableInterception();
                    Thread.Sleep(Constants.NETWORK_SETTLEMENT_DURATION);
                }
            }

            // The access lists must be loaded before the DNS server is built, since the server
            // receives this manager.
            domainAccessManager.LoadAccessLists(State.AccessListSettings);
            upstreamResolvers = getUpstreamResolvers();
            dnsServer = new DnsServerWrapper(domainAccessManager, upstreamResolvers, State.MaxCacheSize, State.ServerThreadsUDP, State.ServerThreadsTCP, State.MaintainTopQueries, State.MaxFailedUpstreamRequests, State.UpstreamRequestTimeout);

            //start IPC
            ipcServerController.Start(this);
            //NetworkAddressChanged signals when new devices come online, or addresses change (e.g. DHCP)
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(networkConfigChangedCallback);
            // One handler serves both events, because its (object, EventArgs) signature fits both
            // delegate types.
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(networkConfigChangedCallback);
            dnsServer.ExcessFailedQueriesEvent += eventRequestsNewResolvers;
            // Set last, so the manager does not use a half-built controller.
            isServiceInitialized = true;
        }
        #endregion init

        #region internal functions
        /// <summary>
        /// Creates the settings, log and lists folders (CreateDirectory does nothing if a folder
        /// exists) and writes an empty personal list only when its file is missing, so existing
        /// entries are kept.
        /// </summary>
        private void prepareFileInfrastructure()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Constants.SETTINGS_FULL_PATH));
            Directory.CreateDirectory(Constants.LOG_DIR);
            Directory.CreateDirectory(Constants.LISTS_DIR);
            FileInfo fi = new FileInfo(AccessList.GetListPath(Constants.MY_LIST.ListID));
            if (!fi.Exists)
            {
                AccessList al = new AccessList(Constants.MY_LIST);
                al.SaveList();
            }
            LicControl.CheckExistenceInstallStampFile();

            // A token is registered only when no valid one exists, so repeated starts reuse the
            // same token.
            if (!SystemToken.HasValidSystemToken())
            {
                Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "No system token found. Creating new one.");
                SystemToken.RegisterSystemToken(); //must be done to let the user access the assigned features
            }
        }

        /// <summary>
        /// Static because it reads only State; the result can be empty, which RestartInterception
        /// checks before using it.
        /// </summary>
        private static List<System.Net.IPAddress> getUpstreamResolvers()
        {
            return NetworkConfigHelper.GetRecursiveDNSServers(State.DefaultUpstreamServers, 2000, State.UseDefaultUpstreamServersOnly);
        }
        #endregion internal functions

        #region DNS functions
        /// <summary>
        /// Synchronized locks on this instance, so it and the other synchronized methods never run
        /// at the same time; the lock is reentrant, so RestartInterception can call them while
        /// holding it.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void enableDNSServer()
        {
            // The server starts only if it is not already running and the DNS port is free; with
            // FirstRunAccepted false it stays stopped even when both hold.
            if (!dnsServer.IsServerActive() && NetworkConfigHelper.IsDnsPortAvailable())
            {
                if (State.FirstRunAccepted)
                {
                    dnsServer.StartServer();
                    Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "DNS server started.");
                }
                else
                    Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "DNS server not started, because Manager has not run for the first time.");
            }
            else
                Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "DNS server not started. DNS server is already active, or port 53 is already in use by other process.");
        }

        /// <summary>
        /// Terminate calls this after disableInterception; if interception is still active, for
        /// example because FirstRunAccepted is false and the restore was skipped, the server keeps
        /// running.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void disableDNSServer()
        {
            // Stopping is refused while interception is active, because intercepted interfaces
            // would then have no server to answer them.
            if (dnsServer.IsServerActive() && !NetworkConfigHelper.IsInterceptionActive)
            {
                dnsServer.StopServer();
                Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "DNS server stopped.");
            }
            else
                Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "DNS server not stopped. DNS server was not active or still in use by some interfaces. IsInterceptionActive: " + NetworkConfigHelper.IsInterceptionActive + ".");
        }
        #endregion DNS functions

        #region network interception functions
        /// <summary>
        /// Interception needs a running server with an upstream resolver and a failure count no
        /// higher than the limit; with MaxFailedUpstreamRequests = 5, a count of 5 still passes and
        /// 6 does not.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void enableInterception()
        {
            if (dnsServer.IsServerActive() && dnsServer.HasUpstreamResolver() && dnsServer.FailedConsecutiveQueries <= State.MaxFailedUpstreamRequests)
            {
                if (State.FirstRunAccepted)
                {
                    // The count covers only interfaces changed by this call, so 0 means nothing
                    // changed and the Windows cache is not flushed.
                    int interfacesOverwritten = NetworkConfigHelper.OverwriteDnsServer(upstreamResolvers);
                    if (interfacesOverwritten > 0)
                        NetworkConfigHelper.FlushWindowsDNSCache();
                    Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Intercepting on " + interfacesOverwritten + " (more) interfaces.");
                }
            }
            else
                Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Interception config was not altered. dnsServerActive=" + dnsServer.IsServerActive() + " hasUpstreamResolver=" + dnsServer.HasUpstreamResolver() + " overwrittenInterfaces=" + NetworkConfigHelper.OverwrittenInterfaces().Count + " upstreamResolvers=" + string.Join(", ", upstreamResolvers));
        }

        /// <summary>
        /// Adapter settings are restored only after FirstRunAccepted, since before that
        /// interception is never enabled; the cache is flushed only when the restore reports a
        /// change.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void disableInterception()
        {
            if (State.FirstRunAccepted)
            {
                // Flushing the Windows DNS cache after a restore drops answers cached while
                // interception was active.
                if (NetworkConfigHelper.RestoreOriginalDnsServerSettings())
                {
                    NetworkConfigHelper.FlushWindowsDNSCache();
                    Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Interception stopped.");
                }
            }
        }

        /// <summary>
        /// Disables network interception, waits 2s, re-gets upstream resolvers, and re-enables network intercetion.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RestartInterception()
        {
            // Adapters are restored before resolvers are read, so the resolvers come from the real
            // network configuration and not from the intercepted one.
            Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Getting new upstream resolvers.");
            disableInterception();

            // The wait lets adapters settle after the restore before their DNS servers are read
            // again.
            Thread.Sleep(Constants.NETWORK_SETTLEMENT_DURATION);

            List<System.Net.IPAddress> newUpstreamResolvers = getUpstreamResolvers();

            // With no resolvers found, interception stays off, the server keeps its old resolvers
            // and newResolversRequested stays true.
            if (newUpstreamResolvers.Count > 0)
            {
                // The flag is cleared before the server and interception are re-enabled, so an
                // event raised during re-enabling sets it again and is not lost.
                newResolversRequested = false;
                upstreamResolvers = newUpstreamResolvers;
                dnsServer.SetUpstreamResolvers(upstreamResolvers);
                enableDNSServer();
                enableInterception();
                // A second settlement wait passes before listing interfaces that still have no DNS
                // from the network; ApplyNetworkConfig later compares them against this snapshot.
                Thread.Sleep(Constants.NETWORK_SETTLEMENT_DURATION);
                interfacesWaitingForNetworkAfterInterception = NetworkConfigHelper.GetInterfacesWaitingForNetwork();
                Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Enabled interception. " + interfacesWaitingForNetworkAfterInterception.Sum(i => i.Value.Count) + " Interface IPv4 + IPv6 stacks are still waiting for DNS config from network.");
            }
            else
                Logger.Log(LogLevel.WARN, this, MethodBase.GetCurrentMethod().Name, "Did not re-enable interception, because no upstream resolvers were found.");
        }

        #region events
        /// <summary>
        /// Runs on a system notification thread; it only marks that resolvers are needed and leaves
        /// the restart to the next ApplyNetworkConfig call.
        /// </summary>
        public void networkConfigChangedCallback(object sender, EventArgs e)
        {
            //due to broadcast flood avoiding, new resolvers are not gained automatically, upon this event
            Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "New resolvers requested by network event: " + e.ToString());

            eventRequestsNewResolvers();
        }

        /// <summary>
        /// Also subscribed to the DNS server's ExcessFailedQueriesEvent, so repeated upstream
        /// failures lead to a resolver refresh the same way network changes do.
        /// </summary>
        private void eventRequestsNewResolvers()
        {
            // Only the first request after a clear logs and raises the keeper's frequency; later
            // requests find the flag already set and do nothing.
            if (!newResolversRequested) //if request state changes; preventing repeated log messages
            {
                newResolversRequested = true;
                Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "New resolvers requested.");
                keeper.SetNetWatchHighFrequency();
            }
        }
        #endregion events
        #endregion network interception functions

        #region IPC functions for manager
        /// <summary>
        /// Decides between restarting interception, keeping it, or removing it, based on
        /// ProtectionEnabled, the operational state, pending requests and interfaces that now have
        /// DNS settings.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ApplyNetworkConfig()
        {
            if (State.ProtectionEnabled)
            {
                //only restart interception if...
                if (GetOperationalState() != OperationalState.Operational           //ralnoto is not running yet
                    || newResolversRequested                                        //new resolvers has been requested by an event
                    || NetworkConfigHelper.IsWaitingInterfaceNowWithDNS(interfacesWaitingForNetworkAfterInterception)) //a now active interface came with broken DNS config, so new resolvers must be got, e.g. VPN adapter occured and got DNS config set to 10.0.0.1
                {
                    // Each condition is evaluated again here only for the log text.
                    Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Restarting interception. GetOperationalState=" + GetOperationalState() + " newResolversRequested=" + newResolversRequested + " IsWaitingInterfaceNowWithDNS=" + NetworkConfigHelper.IsWaitingInterfaceNowWithDNS(interfacesWaitingForNetworkAfterInterception));

                    // The keeper is stopped while adapters and resolvers change and started again
                    // at high frequency, so the new state is checked again soon.
                    keeper.Stop();
                    RestartInterception();
                    keeper.SetNetWatchHighFrequency();
                    keeper.Start();
                }
                else
                    keeper.SetNetWatchNormalFrequency();
            }
            else
            {
                // when not enabled, disable the service if it was enabled
                if (NetworkConfigHelper.IsInterceptionActive)
                {
                    // Reached only when protection is off while adapters are still redirected; the
                    // DNS server itself is not stopped here.
                    Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Disabling Ralnoto.");

                    keeper.Stop();
                    disableInterception();
                    keeper.SetNetWatchNormalFrequency();

                    Logger.Log(LogLevel.INFO, this, MethodBase.GetCurrentMethod().Name, "Ralnoto disabled.");
                }

                // The keeper is started in both cases, so it keeps running while protection is
                // disabled.
                keeper.Start();
            }

            // If the IPC endpoint is no longer active it is stopped and started again, so the
            // manager can reconnect.
            if (!ipcServerController.IsActive())
            {
                ipcServerController.Stop();
                ipcServerController.Start(this);
            }
        }

        /// <summary>
        /// Every path through UpdateLists moves NextCheckUpdates into the future, so an update that
        /// fails is not retried on each maintenance call.
        /// </summary>
        public void DoMaintenance(int intervalSeconds)
        {
            // Example: with NextCheckUpdates at 08:00 and AutoUpdate on, a call at 08:05 updates
            // the lists; a failed update sets the next check one day later.
            if (State.AutoUpdate && DateTime.Now > State.NextCheckUpdates)
            {
                UpdateLists(false);
            }

            // Server maintenance runs only when protection is on and the server, resolver and
            // interception are all up.
            if (GetOperationalState() == OperationalState.Operational)
                dnsServer.DoMaintenance(intervalSeconds);

            Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Maintenance executed. Component Status: IPCServerActive=" + ipcServerController.IsActive() + " IsDnsServerActive=" + dnsServer.IsServerActive() + " IsInterceptionActive=" + NetworkConfigHelper.IsInterceptionActive + " HasUpstreamResolver=" + dnsServer.HasUpstreamResolver());
        }

        /// <summary>
        /// Called from the service's stop path; it stops the keeper, IPC and interception, adds
        /// this session's counters to the persisted totals and saves settings.
        /// </summary>
        public void Terminate()
        {
            Logger.Log(LogLevel.INFO, this, MethodBase.GetCurrentMethod().Name, "Ralnoto termination started.");

            // The keeper is stopped first so nothing re-enables interception while it is being
            // removed.
            keeper.Stop();

            // IPC shutdown runs on its own task in parallel with the network restore and is
            // awaited at the end.
            Task ipcServerControllerStopTask = new Task(() =>
            {
                ipcServerController.Stop();
            });
            //allow IPC Server termination while DNS server stopping and restars network interface configs
            ipcServerControllerStopTask.Start();

            //stop interception and DNS;
            //order is important;
            //first stop intercepting, so no new request comes in
            //second stop server, so no request will be answered in the queue
            disableInterception();
            // No-op if interception is still active, for example when FirstRunAccepted is false
            // and disableInterception made no change.
            disableDNSServer();

            //cumulate stats
            State.QueriesReceivedTotal += dnsServer.QueriesReceived;
            // Session counters are added to State totals before settings are saved, so they
            // survive the restart.
            State.QueriesAnsweredTotal += dnsServer.QueriesAnswered;
            State.QueriesAnsweredFromCacheTotal += dnsServer.QueriesAnsweredFromCache;
            State.QueriesBlockedTotal += dnsServer.QueriesBlocked;
            State.TimeSaved = State.TimeSaved.Add(dnsServer.GetSavedTime());

            //save settings
            State.SaveSettings();

            Logger.Log(LogLevel.INFO, this, MethodBase.GetCurrentMethod().Name, "Ralnoto termination finished.");
            // The log is flushed before waiting on the IPC task, so the termination messages are
            // written even if that wait takes long.
            Logger.FlushLog();

            //allow IPC Server termination, if not already terminated
            ipcServerControllerStopTask.Wait();
        }

        public bool GetFirstRunAccepted()
        {
            return State.FirstRunAccepted;
        }

        /// <summary>
        /// Like the other setters here, this only changes State in memory; SaveSettings persists it
        /// and ApplyNetworkConfig applies it.
        /// </summary>
        public void SetFirstRunAccepted(Boolean value)
        {
            State.FirstRunAccepted = value;
            Logger.Log(LogLevel.INFO, this, MethodBase.GetCurrentMethod().Name, "Changed FirstRunAccepted to '" + value + "'");
        }

        public bool GetProtectionEnabled()
        {
            return State.ProtectionEnabled;
        }

        /// <summary>
        /// Interception does not change until the next ApplyNetworkConfig call reads this value.
        /// </summary>
        public void SetProtectionEnabled(bool value)
        {
            State.ProtectionEnabled = value;
            Logger.Log(LogLevel.INFO, this, MethodBase.GetCurrentMethod().Name, "Changed ProtectionEnabled to '" + value + "'");
        }

        public DateTime GetNextCheckUpdates()
        {
            return State.NextCheckUpdates;
        }

        public DateTime GetLastUpdateCheck()
        {
            return State.LastCheckUpdates;
        }

        public List<AccessListInfo> GetAccessListSettings()
        {
            return State.AccessListSettings;
        }

        public void SetAccessListSettings(List<AccessListInfo> value)
        {
            // A null or empty list is ignored, so at least one list setting is always kept; the
            // new lists are loaded only by ReloadAccessLists or a list update.
            if (value != null && value.Count > 0)
            {
                State.AccessListSettings = value;
                foreach (AccessListInfo ali in value)
                    Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Changed list settings of " + ali.ListID + " to '" + ali.Enabled + "'");
            }
        }

        public List<System.Net.IPAddress> GetDefaultUpstreamServers()
        {
            return State.DefaultUpstreamServers;
        }

        public void SetDefaultUpstreamServers(List<System.Net.IPAddress> value)
        {
            // Null is ignored, but an empty list is accepted; the resolvers in use change only on
            // the next resolver refresh.
            if (value != null)
            {
                State.DefaultUpstreamServers = value;
                Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Changed DefaultUpstreamServers to '" + string.Join(", ", value) + "'");
            }
        }

        public bool GetUseDefaultUpstreamServersOnly()
        {
            return State.UseDefaultUpstreamServersOnly;
        }

        public void SetUseDefaultUpstreamServersOnly(Boolean value)
        {
            State.UseDefaultUpstreamServersOnly = value;
            Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Changed UseDefaultUpstreamServersOnly to '" + value + "'");
        }

        public int GetMaxCacheSize()
        {
            return State.MaxCacheSize;
        }

        /// <summary>
        /// The running DNS server got MaxCacheSize when it was built, so this only changes the
        /// stored value.
        /// </summary>
        public void SetMaxCacheSize(int value)
        {
            State.MaxCacheSize = value;
            Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Changed MaxCacheSize to '" + value + "'");
        }

        public bool GetAutoUpdate()
        {
            return State.AutoUpdate;
        }

        public void SetAutoUpdate(Boolean value)
        {
            State.AutoUpdate = value;
            Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Changed AutoUpdate to '" + value + "'");
        }

        /// <summary>
        /// Reloads only the personal list in place, then flushes the Windows cache so changed
        /// domains are looked up again.
        /// </summary>
        public void ReloadMyAccessList()
        {
            Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Requested to reload My Custom Domain list.");

            // A null result means the manager has no personal list, and then nothing is reloaded
            // or flushed.
            AccessList al = domainAccessManager.GetMyAccessList();

            if (al != null)
            {
                al.LoadList();
                NetworkConfigHelper.FlushWindowsDNSCache();
            }
        }

        public bool IsUpdateAvailable()
        {
            return GenericMethods.IsUpdateAvailable();
        }

        public OperationalState GetOperationalState()
        {

            // Reports WaitingForNetwork when protection is enabled but any part is down;
            // ApplyNetworkConfig uses this to trigger a restart.
            if (State.ProtectionEnabled)
            {
                // All three checks must hold: a running server with resolvers but restored
                // adapters reports WaitingForNetwork, which makes ApplyNetworkConfig restart
                // interception.
                if (dnsServer.IsServerActive() && dnsServer.HasUpstreamResolver() && NetworkConfigHelper.IsInterceptionActive)
                    return OperationalState.Operational;
                else
                    return OperationalState.WaitingForNetwork;
            }

            return OperationalState.Disabled;
        }

        /// <summary>
        /// Rebuilds every list from the stored settings and flushes the Windows cache; UpdateLists
        /// calls this after a successful download.
        /// </summary>
        public void ReloadAccessLists()
        {
            Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Requested to reload all access list.");

            domainAccessManager.LoadAccessLists(State.AccessListSettings);
            NetworkConfigHelper.FlushWindowsDNSCache();
        }

        public void SaveSettings()
        {
            Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Requested to save settings.");

            State.SaveSettings();
        }

        /// <summary>
        /// Rereads settings from storage and applies the log level and a cache clear directly;
        /// server size, thread counts and timeouts set at construction stay as they are.
        /// </summary>
        public void ReloadSettings()
        {            
            Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Requested to reload settings.");

            State.ReadSettings();

            Logger.MinLogLevel = State.MinimumLogLevel;

            dnsServer.ClearCache();
            
            // With protection on, a resolver refresh is requested, since the stored upstream
            // settings may have changed.
            if (State.ProtectionEnabled)
                eventRequestsNewResolvers();
        }

        public List<LookupResult> GetLookupResults()
        {
            List<LookupResult> lookuplist = new List<LookupResult>();

            // If fetching fails, the empty list made above is returned, so callers never get null.
            try
            {
                Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Requested latest lookup results.");

                lookuplist = dnsServer.GetLookupResults();

                Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Returning " + lookuplist.Count + " lookup results.");
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.FATAL, this, MethodBase.GetCurrentMethod().Name, "Error while returning lookup results. Error: " + e);
                Logger.Log(LogLevel.FATAL, this, MethodBase.GetCurrentMethod().Name, "Returning " + lookuplist.Count + " lookup results.");
            }

            return lookuplist;
        }

        /// <summary>
        /// Refreshes the license expiry when due, then downloads domain lists unless the license
        /// has expired; the argument forces only the license refresh.
        /// </summary>
        public void UpdateLists(bool forceLicenseExpirationUpdate)
        {
            /* ----------------------
               - update license key -
               ---------------------- */
            if (LicControl.IsValidLicenseKey(LicControl.GetCurrentInstalledLicenseKey()))
            {
                double licExpirationDateOffset = LicControl.GetLicenseExpirationDateOffset();
                // Example: with a positive offset the refresh runs only at minutes divisible by
                // 10, so a call at 14:20 refreshes and one at 14:23 does not; an offset of 0 or
                // less always refreshes.
                if (forceLicenseExpirationUpdate || licExpirationDateOffset <= 0 || (licExpirationDateOffset > 0 && DateTime.Now.Minute % 10 == 0))
                    LicControl.UpdateLicenseExpirationDate(SystemToken.GetCurrentSystemToken());
            }

            /* --------------------------
               - update domain lists... -
               -------------------------- */
            bool isInTrial = LicControl.IsInTrialPeriod();
            bool isLicenseValid = LicControl.IsValidLicenseInstalled();
            // Expired here means an installed key is well-formed but no valid license is
            // installed.
            bool isLicenseExpired = !isLicenseValid && LicControl.IsValidLicenseKey(LicControl.GetCurrentInstalledLicenseKey());
            // The remaining case, with no valid license and no valid key, also reaches the list
            // download below.
            bool isUnlicensedTrialExpired = !isLicenseValid && !isLicenseExpired;

            // trial or valid license?
            if (isInTrial || isLicenseValid || isUnlicensedTrialExpired)
            {
                #region update domain lists
                // On success the schedule, list settings and saved file are updated together, and
                // the lists are reloaded only when the manager exists.
                ListUpdateResult result = ListUpdateController.Update(State.AccessListSettings);
                if (result.UpdateSuccess)
                {
                    State.LastCheckUpdates = DateTime.Now;
                    State.NextCheckUpdates = result.NextUpdateAfter;
                    State.AccessListSettings = result.NewAccessListSettings;

                    State.SaveSettings();

                    if (domainAccessManager != null)
                        ReloadAccessLists();

                    Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Updating access lists completed successfully.");
                }
                else
                {
                    // A failed download is retried after one day; an expired license waits three
                    // days.
                    State.LastCheckUpdates = DateTime.Now;
                    State.NextCheckUpdates = DateTime.Now.AddDays(1);
                    Logger.Log(LogLevel.WARN, this, MethodBase.GetCurrentMethod().Name, "Error while updating access lists. Will retry after " + State.NextCheckUpdates);
                }
                #endregion update domain lists
            }
            else if (isLicenseExpired)
            {
                State.NextCheckUpdates = DateTime.Now.AddDays(3);
                Logger.Log(LogLevel.WARN, this, MethodBase.GetCurrentMethod().Name, "Did not look for updates, because license has expired. Will retry after " + State.NextCheckUpdates);
            }
            /* --------------------------
               - ...update domain lists -
               -------------------------- */
        }

        /// <summary>
        /// Clears both the server's session counters and the persisted totals, then saves, so the
        /// getters below start again from zero.
        /// </summary>
        public void ResetStats()
        {
            Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Requested to reset stats.");

            dnsServer.ResetStats();
            State.ResetStats();
            State.SaveSettings();
        }

        public DateTime GetLastStatsResetDate()
        {
            return State.LastStatsReset;
        }

        public TimeSpan GetSavedTime()
        {
            // Persisted totals hold only earlier sessions, so the current server's counts are
            // added; for example 100 stored plus 20 this session returns 120.
            return State.TimeSaved.Add(dnsServer.GetSavedTime());
        }

        public long GetTotalReceivedRequests()
        {
            return State.QueriesReceivedTotal + dnsServer.QueriesReceived;
        }

        public long GetTotalBlockedRequests()
        {
            return State.QueriesBlockedTotal + dnsServer.QueriesBlocked;
        }

        public List<System.Net.IPAddress> GetCurrentDnsServers()
        {
            // Returns the live list reference; RestartInterception replaces the field instead of
            // changing this list.
            return upstreamResolvers;
        }

        public DynamicBlockerSensitivityThreshold GetDynamicBlockerSensitivity()
        {
            return State.DynBlockerSensitivity;
        }

        public void SetDynamicBlockerSensitivity(DynamicBlockerSensitivityThreshold value)
        {
            Logger.Log(LogLevel.DEBUG, this, MethodBase.GetCurrentMethod().Name, "Changed DynBlockerSensitivity to '" + Enum.GetName(typeof(DynamicBlockerSensitivityThreshold), value) + "'");

            State.DynBlockerSensitivity = value;
            // Unlike most setters here, this applies right away to the running access manager as
            // well as to State.
            domainAccessManager.SetRiskThresholdDynamicBlocker(State.DynBlockerSensitivity);
        }
        #endregion IPC functions for manager
    }
}
