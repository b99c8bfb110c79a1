/*
 * Runs the main window of a desktop front end for a Windows service opened by the name "Ralnoto".
 * It checks whether that service is running through a ServiceController, and fetches statistics,
 * settings, lookups and updates through an IPC client. The constructor waits on a worker thread
 * for the service to initialize and handles first-run setup; then, on the UI thread, it loads
 * settings, license info and status and starts a polling timer. Each tick calls updateGUI, which
 * marshals to the UI thread to refresh the status tab and the lookup list, while enableGUIInput
 * switches the tick rate between fast while waiting and slow once ready. Longer IPC work started
 * by buttons runs on worker tasks whose UI-scheduled continuations restore the progress bar,
 * buttons and timer, and settings edits are validated as typed, gate the Apply button and are read
 * from the controls before being sent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvviTia
{
    public partial class frmMainWindow : Window
    {
        /// <summary>
        /// Used only to learn whether the Windows service is running; updateLiveServiceStatus
        /// refreshes it before each status check.
        /// </summary>
        private ServiceController windowsService;
        /// <summary>
        /// IPC client for every query and settings change sent to the service; its IsInitialized
        /// result decides whether the window shows live data or loading placeholders.
        /// </summary>
        private BellaVia.IPC.IPCClientController ralnotoService;
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so updateGUI and
        /// everything it calls must reach controls through the Dispatcher. Several handlers disable
        /// it while they work and turn it back on when done.
        /// </summary>
        private System.Timers.Timer updateTimer;
        /// <summary>
        /// Tick interval in milliseconds while input is disabled (service stopped, initializing or
        /// busy), so readiness is noticed within about 3 seconds; enableGUIInput chooses between
        /// this value and the next.
        /// </summary>
        private static int disabledUpdateInterval = 3000;
        /// <summary>
        /// Tick interval in milliseconds once the service is ready and input is enabled.
        /// </summary>
        private static int enabledUpdateInterval = 12000;
        /// <summary>
        /// Written from worker threads (startup, license entry, manual update check) and read by
        /// showCurrentStatus to decide whether the download button shows.
        /// </summary>
        private bool updateSoftwareAvailable = false;
        /// <summary>
        /// Starts false, so the constructor's first enableGUIInput call hides the admin-only
        /// controls; the startup task sets the real value before the continuation reaches
        /// showCurrentStatus(true).
        /// </summary>
        private bool isAdmin = false;

        /// <summary>
        /// Builds the window in a loading state, then waits off the UI thread for the service. The
        /// continuation, scheduled on the synchronization context captured here on the UI thread,
        /// picks one of three outcomes: close because the service is not running, show the live
        /// window, or close because initialization did not finish in time.
        /// </summary>
        public frmMainWindow()
        {
            InitializeComponent();
            // The logger is set up first because later steps, including the Closing handler, log
            // and flush through it.
            BellaVia.Common.Logger.InitLogger("EvviTia",
                                                   1024,
                                                   1,
                                                   BellaVia.Common.LogLevel.INFO);
            // Get Ralnoto Service via IPC
            this.windowsService = new ServiceController("Ralnoto");
            this.ralnotoService = new BellaVia.IPC.IPCClientController();

            // Setup GUI update timer
            this.updateTimer = new System.Timers.Timer(disabledUpdateInterval);
            // Elapsed is wired now, but the timer only starts once the continuation has loaded
            // data; loadLiveDomainLookups also sets Enabled, which starts it.
            this.updateTimer.Elapsed += updateGUI;

            // Get ready
            this.Dispatcher.Invoke(new Action(delegate() 
            { 
                // Called from the constructor on the UI thread, the Invoke above runs this block
                // at once; the indeterminate bar stays until showCurrentStatus(true) or the
                // continuation hides it.
                pgbLoading.IsIndeterminate = true;
                pgbLoading.Visibility = Visibility.Visible;
            }));
            // isAdmin is still false here, so this hides the settings and admin buttons and sets
            // the timer interval to disabledUpdateInterval.
            enableGUIInput(false);

            // Wait for ralnoto Service initialization
            Task.Factory.StartNew(() =>
            {
                // This whole task runs on a worker thread; the dialog and the window calls below
                // are marshalled to the UI.
                if (windowsService != null && windowsService.Status == ServiceControllerStatus.Running)
                {
                    // Polls once per second, so the wait lasts at most
                    // WAIT_FOR_INIT_SERVICE_DURATION_SEC seconds; with a value of 60 the loop
                    // gives up after about a minute of IsInitialized returning false.
                    int tries = BellaVia.Common.Constants.WAIT_FOR_INIT_SERVICE_DURATION_SEC;
                    while (tries > 0 && !ralnotoService.IsInitialized())
                    {
                        tries--;
                        Thread.Sleep(1000);
                    }

                    // Checked again because the loop also ends when tries reaches zero; if the
                    // service is still uninitialized nothing more happens here and the
                    // continuation shows the "still preparing" message.
                    if (ralnotoService.IsInitialized())
                    {
                        // Both fields are written on this worker before the continuation runs,
                        // which reads them through enableGUIInput and showCurrentStatus.
                        isAdmin = BellaVia.Common.GenericMethods.IsRunAsAdministrator();
                        updateSoftwareAvailable = ralnotoService.IsUpdateAvailable();

                        // In case first run has not yet completed then set that up too
                        if (!ralnotoService.FirstRunAccepted)
                        {
                            // Only an administrator may complete first-run setup; anyone else gets
                            // a warning and the window closes.
                            if (isAdmin)
                            {
                                // Invoke blocks this worker until the modal frmFirstRun dialog
                                // closes, so FirstRunAccepted below is read only after the user
                                // has answered.
                                this.Dispatcher.Invoke(new Action(delegate() 
                                { 
                                    frmFirstRun firstrun = new frmFirstRun(ralnotoService);
                                    firstrun.Owner = this;
                                    firstrun.ShowDialog();

                                    // This notice is overwritten later when the continuation calls
                                    // showLicenseInfo.
                                    lblLicenseStatus.Content = "Please wait while Ralnoto is preparing for the first time...";
                                    imgLicenseExclamation.Visibility = Visibility.Visible;
                                }));

                                // The dialog was given the same IPC client, so this reads the
                                // answer it recorded through the service.
                                if (ralnotoService.FirstRunAccepted)
                                {
                                    // Reload me!
                                    ralnotoService.ReloadSettings();
                                }
                                else
                                {
                                    // Never accepted first run!
                                    this.Dispatcher.Invoke(new Action(delegate() { Close(); }));
                                }
                            }
                            else
                            {
                                this.Dispatcher.Invoke(new Action(delegate()
                                {
                                    MessageBox.Show(this,
                                        "Please run EvviTia as System Administrator and configure Ralnoto for the first time.",
                                        "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    // Show nothing!
                                    Close();
                                }));
                            }
                        }
                    }
                }
            }).ContinueWith(result =>
            {
                // Runs on the UI thread. ServiceController keeps the status it last read until
                // Refresh is called, so this sees the value the startup task read; any state other
                // than Running closes the window.
                if (windowsService == null || windowsService.Status != ServiceControllerStatus.Running)
                {
                    // Service either disabled or terminated
                    MessageBox.Show(this,
                                    "Ralnoto Service is not running. Please make sure the service is started on this computer.",
                                    "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Close raises frmMainWindow_Closing, which only prompts about settings while
                    // the service reports Running.
                    Close();
                }
                else if (ralnotoService.IsInitialized())
                {
                    // Show data and start update timer
                    loadSettingsInGUI();
                    showLicenseInfo();
                    // Runs after loadSettingsInGUI because its showCurrentStatus(true) call
                    // reaches enableGUIInput(true), which enables the sliders and the
                    // resolvers-only option from the checkbox and text values just loaded. On the
                    // UI thread its Dispatcher.Invoke calls execute inline.
                    updateGUI(null, null);
                    // loadLiveDomainLookups inside updateGUI has normally set Enabled to true
                    // already; Start keeps the timer running either way.
                    updateTimer.Start();
                    pgbLoading.Visibility = Visibility.Hidden;
                    pgbLoading.IsIndeterminate = false;
                }
                else
                {
                    // We are not yet initialized!
                    MessageBox.Show(this,
                                    "Ralnoto Service is still preparing Ralnoto in the background. Please start EvviTia again in a few minutes.",
                                    "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Show nothing!
                    Close();
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Timer Elapsed handler, also called directly with null arguments at startup and after
        /// Apply. When the timer fires it runs on a thread-pool thread; both calls marshal control
        /// work to the Dispatcher, and any exception that escapes them is logged and not rethrown.
        /// </summary>
        private void updateGUI(object source, ElapsedEventArgs e)
        {
            try
            {
                updateLiveServiceStatus();
                loadLiveDomainLookups(false);
            }
            catch (Exception exception)
            {
                // Logging uses the full exception text, including the stack trace, from ToString.
                BellaVia.Common.Logger.Log(BellaVia.Common.LogLevel.ERROR, this, "updateGUI", "Error while updating GUI. Error: " + exception.ToString());
            }
        }

        /// <summary>
        /// Fills the status tab. With true it shows live figures from the service and enables
        /// input; with false it shows Loading and Unknown placeholders and disables input. Its only
        /// caller is updateLiveServiceStatus, inside its Dispatcher.Invoke, so it always runs on
        /// the UI thread.
        /// </summary>
        private void showCurrentStatus(bool serviceRunningAndReady)
        {
            if (serviceRunningAndReady)
            {
                // Hide progress bar and enable gui input
                pgbLoading.Visibility = Visibility.Hidden;
                pgbLoading.IsIndeterminate = false;
                // Enabling input also switches the timer to enabledUpdateInterval.
                enableGUIInput(true);

                // Get some useful info
                BellaVia.Common.OperationalState protectionState = ralnotoService.GetOperationalState();
                // Read once and reused in the tooltips and caption below.
                DateTime lastStatsResetDate = ralnotoService.GetLastStatsResetDate();

                // N0 formats with digit grouping and no decimals, e.g. 1234567 shows as "1,234,567
                // requests" in a culture that groups with commas.
                lblStatusProcessedRequests.Content = ralnotoService.GetProcessedRequestsTotal().ToString("N0") + " requests";
                lblStatusProcessedRequests.ToolTip = "Processed requests for domains (e.g., www.vendor.example) since " +
                                                     lastStatsResetDate.ToLongDateString() + ".";
                lblStatusBlockedRequests.Content = ralnotoService.GetBlockedRequestsTotal().ToString("N0") + " requests";
                lblStatusBlockedRequests.ToolTip = "Blocked requests for malicious, or otherwise unwanted domains since " + lastStatsResetDate.ToLongDateString() + ".";
                lblStatusTimeSavedCaption.Content = "Time Saved Since " + lastStatsResetDate.ToShortDateString();
                lblStatusTimeSaved.Content = BellaVia.Common.Format.FormatTime(ralnotoService.GetSavedTime(), true);
                lblStatusTimeSaved.ToolTip = "Time saved by blocking requests for malicious, or otherwise unwanted domains and applying intelligent caching since " + lastStatsResetDate.ToLongDateString() + ".";

                if (protectionState == BellaVia.Common.OperationalState.Operational)
                {
                    // Servers are listed only while protection is Operational; every other state
                    // shows "-".
                    List<IPAddress> dnsServers = ralnotoService.GetCurrentDnsServers();
                    // With five servers the label shows the first two addresses on separate lines
                    // and then "3 more"; with one or two they are all joined by newlines; with
                    // none it shows "-".
                    if (dnsServers.Count > 2)
                    {
                        // Show the first two IP addresses and the number of remaining ones
                        lblStatusDNSServers.Content = dnsServers[0] + Environment.NewLine +
                                                      dnsServers[1] + Environment.NewLine +
                                                      (dnsServers.Count - 2) + " more";
                    }
                    else if (dnsServers.Count > 0)
                    {
                        lblStatusDNSServers.Content = string.Join(Environment.NewLine, dnsServers);
                    }
                    else
                    {
                        lblStatusDNSServers.Content = "-";
                    }
                }
                else
                {
                    lblStatusDNSServers.Content = "-";
                }

                // Show protection status information
                if (protectionState == BellaVia.Common.OperationalState.Operational)
                {
                    imgStatusOk.Visibility = Visibility.Visible;
                    imgStatusFail.Visibility = Visibility.Hidden;
                    lblStatusProtection.Content = "On";
                    lblStatusProtection.Foreground = (Brush)new BrushConverter().ConvertFromString("#FF168700");
                }
                else if (protectionState == BellaVia.Common.OperationalState.WaitingForNetwork)
                {
                    imgStatusOk.Visibility = Visibility.Hidden;
                    imgStatusFail.Visibility = Visibility.Visible;
                    lblStatusProtection.Content = "Waiting for network";
                    lblStatusProtection.Foreground = (Brush)new BrushConverter().ConvertFromString("#FF494949");
                }
                else if (protectionState == BellaVia.Common.OperationalState.Disabled)
                {
                    imgStatusOk.Visibility = Visibility.Hidden;
                    imgStatusFail.Visibility = Visibility.Visible;
                    lblStatusProtection.Content = "Off";
                    lblStatusProtection.Foreground = Brushes.Red;
                }

                // Set when either the program or the lists are out of date, and drives the summary
                // label below.
                bool updatesRequired = false;
                if (updateSoftwareAvailable)
                {
                    lblUpdateStatusRalnoto.Content = "Out of date";
                    lblUpdateStatusRalnoto.Foreground = Brushes.Red;
                    cmdUpdateDownloadNewRalnoto.Visibility = Visibility.Visible;
                    updatesRequired = true;
                }
                else
                {
                    lblUpdateStatusRalnoto.Content = "Up to date";
                    lblUpdateStatusRalnoto.Foreground = (Brush)new BrushConverter().ConvertFromString("#FF168700");
                    cmdUpdateDownloadNewRalnoto.Visibility = Visibility.Hidden;
                }

                // Lists count as out of date once the current time is more than one day past the
                // next scheduled check; a check due at 10:00 on one day is flagged from just after
                // 10:00 the following day.
                if (DateTime.Now > ralnotoService.GetNextCheckUpdates().AddDays(1))
                {
                    // Outdated!
                    lblUpdateStatusLists.Content = "Out of date";
                    lblUpdateStatusLists.Foreground = Brushes.Red;
                    updatesRequired = true;
                }
                else
                {
                    lblUpdateStatusLists.Content = "Up to date";
                    lblUpdateStatusLists.Foreground = (Brush)new BrushConverter().ConvertFromString("#FF168700");
                }

                if (updatesRequired)
                {
                    lblStatusUpToDate.Content = "Updates available";
                    lblStatusUpToDate.Foreground = Brushes.Red;
                }
                else
                {
                    lblStatusUpToDate.Content = "No updates available";
                    lblStatusUpToDate.Foreground = (Brush)new BrushConverter().ConvertFromString("#FF494949");
                }

                // A MinValue result is queried once more; if the second call also returns
                // MinValue, that date is shown as it is.
                DateTime lastChecked = ralnotoService.GetLastUpdateCheck();
                if (lastChecked.Equals(DateTime.MinValue))
                {
                    // Retry
                    lastChecked = ralnotoService.GetLastUpdateCheck();
                }
                lblUpdateStatusLastChecked.Content = "Last checked for updates on " + lastChecked.ToShortDateString() + ".";
            }
            else
            {
                // Placeholder state used while the service is initializing, stopped or
                // unreachable.
                pgbLoading.IsIndeterminate = true;
                pgbLoading.Visibility = Visibility.Visible;
                // Show that gui is loading
                enableGUIInput(false);
                lblStatusProcessedRequests.Content = "Loading";
                lblStatusBlockedRequests.Content = "Loading";
                lblStatusTimeSaved.Content = "Loading";
                lblStatusDNSServers.Content = "Loading";
                imgStatusOk.Visibility = Visibility.Hidden;
                imgStatusFail.Visibility = Visibility.Visible;
                lblStatusProtection.Content = "Off";
                lblStatusProtection.Foreground = Brushes.Red;
                lblStatusUpToDate.Content = "Unknown";
                lblStatusUpToDate.Foreground = (Brush)new BrushConverter().ConvertFromString("#FF494949");
                cmdStatsReset.Visibility = Visibility.Hidden;
                lblUpdateStatusLists.Content = "Unknown";
                lblUpdateStatusLists.Foreground = (Brush)new BrushConverter().ConvertFromString("#FF494949");
                lblUpdateStatusRalnoto.Content = "Unknown";
                lblUpdateStatusRalnoto.Foreground = (Brush)new BrushConverter().ConvertFromString("#FF494949");
                lblUpdateStatusLastChecked.Content = "Ralnoto service is not avaiable.";
            }
        }

        /// <summary>
        /// Refreshes the service status on the calling thread, then does all control work in
        /// Dispatcher.Invoke, which blocks the caller until the UI thread has run it. Called from
        /// timer ticks, from worker tasks and directly on the UI thread.
        /// </summary>
        private void updateLiveServiceStatus()
        {
            // Refresh makes the Status reads below query the service again instead of reusing the
            // status read earlier.
            windowsService.Refresh();

            this.Dispatcher.Invoke(new Action(delegate() 
            {
                try
                {
                    // IsInitialized is an IPC call; if it throws, the catch below handles it the
                    // same way as a stopped service.
                    if (windowsService.Status == ServiceControllerStatus.Running && ralnotoService.IsInitialized())
                    {
                        showCurrentStatus(true);
                    }
                    else if (windowsService.Status == ServiceControllerStatus.Running && !ralnotoService.IsInitialized())
                    {
                        // Initializing
                        showCurrentStatus(false);
                    }
                    else if (windowsService.Status != ServiceControllerStatus.Running)
                    {
                        // Service terminated
                        showCurrentStatus(false);
                        // The timer is disabled while the modal box is open, so ticks cannot open
                        // more boxes during it, and re-enabled afterwards.
                        // showCurrentStatus(false) has set the interval to disabledUpdateInterval,
                        // so a service that stays stopped brings the box back about 3 seconds
                        // after each dismissal.
                        updateTimer.Enabled = false;
                        MessageBox.Show(this,
                                        "Ralnoto Service has stopped. Please make sure the service is started on this computer.",
                                        "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                        updateTimer.Enabled = true;
                    }
                }
                catch
                {
                    // Service terminated
                    showCurrentStatus(false);
                    // Any exception from the IPC calls or from showCurrentStatus ends up here and
                    // is shown as a stopped service.
                    updateTimer.Enabled = false;
                    MessageBox.Show(this,
                        "Ralnoto Service has stopped. Please make sure the service is started on this computer.",
                        "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                    updateTimer.Enabled = true;
                }
            }));
        }

        /// <summary>
        /// Reloads lstProcessedLookups from the service on the UI thread. Only the refresh button
        /// passes true; timer ticks and the stats reset pass false.
        /// </summary>
        private void loadLiveDomainLookups(bool forceUnselect)
        {
            this.Dispatcher.Invoke(new Action(delegate() 
            {
                cmdRefreshDomainLookups.IsEnabled = false;
                // The timer pauses during the IPC fetch and is re-enabled afterwards whether or
                // not the fetch failed, which also turns it on if it was off when the call began.
                updateTimer.Enabled = false;
                // Load last recorded domain lookups
                try
                {
                    // The reload is skipped while tab index 1 of tctMain is selected and the list
                    // has a selection, so items picked for exempting or blocking are not replaced
                    // under the user. Any other tab, an empty selection or forceUnselect reloads.
                    if (forceUnselect || tctMain.SelectedIndex != 1 || lstProcessedLookups.SelectedItems.Count == 0)
                    {
                        // Clear current selection
                        lstProcessedLookups.UnselectAll();
                        // Update contents of lstProcessedLookups
                        List<BellaVia.Common.LookupResult> currentDomainLookups = ralnotoService.GetLookupResults();
                        // The whole list is replaced; the selection was cleared first, so no stale
                        // selected items remain.
                        lstProcessedLookups.ItemsSource = currentDomainLookups;
                    }
                }
                catch
                {
                    // Just to be sure
                }
                updateTimer.Enabled = true;
                cmdRefreshDomainLookups.IsEnabled = true;
            }));
        }

        /// <summary>
        /// Copies the service's current settings into the settings controls, discarding unsaved
        /// edits. Called at startup, after Apply and on Cancel, always on the UI thread.
        /// </summary>
        private void loadSettingsInGUI()
        {
            // Load protection
            chkSettingsProtection.IsChecked = ralnotoService.ProtectionEnabled;

            // Load dynamic blocking sensitivity
            BellaVia.Common.DynamicBlockerSensitivityThreshold threshold = ralnotoService.DynamicBlockerSensitivity;
            // A Disabled threshold leaves the slider where it was and only unchecks the box.
            if (threshold != BellaVia.Common.DynamicBlockerSensitivityThreshold.Disabled)
            {
                chkSettingsDynamicBlocking.IsChecked = true;
                // The enum's numeric value is clamped into the slider's range, e.g. on a slider
                // from 1 to 3 a stored 5 shows as 3. Apply reads the slider, so the clamped value
                // replaces the stored one on the next save.
                sldSettingsDynamicBlocking.Value = Math.Max(Math.Min(sldSettingsDynamicBlocking.Maximum, (double)threshold), sldSettingsDynamicBlocking.Minimum);
                lblSettingsDynamicBlockingSensitivity.Content = getTranslatedSensitivityLevelString((int)sldSettingsDynamicBlocking.Value);
            }
            else
            {
                // Show disabled
                chkSettingsDynamicBlocking.IsChecked = false;
            }

            // Load block lists
            lstSettingsDomainLists.ItemsSource = ralnotoService.GetAccessListSettings();

            // Load default resolver
            txtSettingsDefaultResolver1.Text = (ralnotoService.DefaultUpstreamServers.Count > 0) ? ralnotoService.DefaultUpstreamServers[0].ToString() : "";
            // Only the first two upstream servers fit the two boxes; Apply rebuilds the list from
            // these boxes alone, so further entries are not carried into the next save.
            txtSettingsDefaultResolver2.Text = (ralnotoService.DefaultUpstreamServers.Count > 1) ? ralnotoService.DefaultUpstreamServers[1].ToString() : "";
            optSettingsUseDefaultResolversOnly.IsChecked = ralnotoService.UseDefaultUpstreamServersOnly;
            optSettingsAutoFindResolvers.IsChecked = !ralnotoService.UseDefaultUpstreamServersOnly;
            // With both boxes empty, auto-find is forced on whatever the stored flag says.
            if (txtSettingsDefaultResolver1.Text.Length == 0 && txtSettingsDefaultResolver2.Text.Length == 0)
            {
                // Disable using predefined resolvers only
                optSettingsUseDefaultResolversOnly.IsChecked = false;
                optSettingsAutoFindResolvers.IsChecked = true;
            }

            // Load Intelligent Caching
            if (ralnotoService.MaxCacheSize > 0)
            {
                chkSettingsIntelligentCaching.IsChecked = true;
                // Clamped like the sensitivity slider; a MaxCacheSize of zero or less means
                // caching is off.
                sldSettingsCacheSize.Value = Math.Max(Math.Min(sldSettingsCacheSize.Maximum, ralnotoService.MaxCacheSize), sldSettingsCacheSize.Minimum);
            }
            else
            {
                // Show disabled
                chkSettingsIntelligentCaching.IsChecked = false;
                // Cleared only here; sldSettingsCacheSize_ValueChanged fills it again when the
                // slider moves.
                lblSettingsCacheSize.Content = "";
            }

            // Update autoupdate setting
            chkSettingsAutoUpdateLists.IsChecked = ralnotoService.AutoUpdate;
            lblUpdateAutoUpdateInfo.Visibility = (ralnotoService.AutoUpdate) ? Visibility.Visible : Visibility.Hidden;

            // Disable settings apply button
            cmdSettingsApply.IsEnabled = false;
            // These come after every control assignment above, so they undo any enabling done by
            // guiSettingsChanged if those assignments raise change handlers.
            cmdSettingsCancel.IsEnabled = false;

            BellaVia.Common.Logger.Log(BellaVia.Common.LogLevel.DEBUG, this, "loadSettingsInGUI", "Loaded settings in GUI.");
        }

        /// <summary>
        /// Opens the help context menu anchored to the help button.
        /// </summary>
        private void cmdHelp_Click(object sender, RoutedEventArgs e)
        {
            cmnHelp.PlacementTarget = cmdHelp;
            cmnHelp.IsOpen = true;
        }

        /// <summary>
        /// Opens the custom list editor modally; only if it reports a change is the service asked
        /// to reload that list, on a worker thread.
        /// </summary>
        private void cmdMyCustomDomainList_Click(object sender, RoutedEventArgs e)
        {
            // Launch frmMyAccessList
            frmMyAccessList frmMyCustomDomainList = new frmMyAccessList();
            frmMyCustomDomainList.Owner = this;
            frmMyCustomDomainList.ShowDialog();

            if (frmMyCustomDomainList.IsChanged)
            {
                // Reload my access list
                cmdSettingsMyCustomDomainList.IsEnabled = false;
                pgbLoading.IsIndeterminate = true;
                pgbLoading.Visibility = Visibility.Visible;
                // The reload runs off the UI thread; the continuation restores the button and
                // progress bar on the UI thread whether or not the reload failed.
                Task.Factory.StartNew(() =>
                {
                    ralnotoService.ReloadMyAccessList();
                }).ContinueWith(result =>
                {
                    cmdSettingsMyCustomDomainList.IsEnabled = true;
                    pgbLoading.IsIndeterminate = false;
                    pgbLoading.Visibility = Visibility.Hidden;
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        /// <summary>
        /// License entry is offered only to administrators. After a key is accepted, updates are
        /// checked and lists fetched on a worker, then the license and status panels are refreshed.
        /// </summary>
        private void cmdEnterLicense_Click(object sender, RoutedEventArgs e)
        {
            if (isAdmin)
            {
                // Launch frmLicense dialog box to ask for license key
                frmLicense frmLicense = new frmLicense(ralnotoService);
                frmLicense.Owner = this;
                frmLicense.ShowDialog();

                // Only an explicit true result continues; null and false both skip the refresh.
                if (frmLicense.DialogResult != null && frmLicense.DialogResult == true)
                {
                    // Reload after new license key has been entered
                    pgbLoading.IsIndeterminate = true;
                    pgbLoading.Visibility = Visibility.Visible;
                    // Show that we are updating information
                    updateTimer.Enabled = false;
                    // Timer and update button stay disabled until the continuation, so a tick
                    // cannot refresh the panels halfway through the update.
                    cmdCheckForUpdates.IsEnabled = false;
                    lblUpdateStatusLastChecked.Content = "Updating ...";
                    Task.Factory.StartNew(() =>
                    {
                        // Both IPC calls run on the worker; showCurrentStatus reads
                        // updateSoftwareAvailable only after the continuation calls
                        // updateLiveServiceStatus.
                        updateSoftwareAvailable = ralnotoService.IsUpdateAvailable();
                        ralnotoService.UpdateLists(true);
                    }).ContinueWith(result =>
                    {
                        // Restart update timer
                        showLicenseInfo();
                        // In both of its states showCurrentStatus rewrites
                        // lblUpdateStatusLastChecked, so this replaces the "Updating ..." text.
                        updateLiveServiceStatus();
                        updateTimer.Enabled = true;
                        cmdCheckForUpdates.IsEnabled = true;
                        pgbLoading.Visibility = Visibility.Hidden;
                        pgbLoading.IsIndeterminate = false;
                    }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
                }
            }
            else
            {
                MessageBox.Show("Please run EvviTia as a System Administrator before entering a license key.",
                                "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void mnuAbout_Click(object sender, RoutedEventArgs e)
        {
            // Show about box
            frmAbout frmAbout = new frmAbout();
            frmAbout.Owner = this;
            frmAbout.ShowDialog();
        }

        /// <summary>
        /// Resets statistics on a worker, then refreshes status and lookups from that same worker;
        /// both refresh methods marshal their control work through the Dispatcher, so calling them
        /// off the UI thread works.
        /// </summary>
        private void cmdStatsReset_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Reset stats
            pgbLoading.IsIndeterminate = true;
            pgbLoading.Visibility = Visibility.Visible;
            Task.Factory.StartNew(() =>
            {
                ralnotoService.ResetStats();

                // Update stats
                updateLiveServiceStatus();
                loadLiveDomainLookups(false);
            }).ContinueWith(result =>
            {
                pgbLoading.Visibility = Visibility.Hidden;
                pgbLoading.IsIndeterminate = false;
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Handles changes of the caching checkbox. The null checks skip calls made before the
        /// slider and label exist, such as while the window's XAML is still loading.
        /// </summary>
        private void chkSettingsIntelligentCaching_Changed(object sender, RoutedEventArgs e)
        {
            if (sldSettingsCacheSize != null && lblSettingsCacheSize != null)
            {
                // Detect changed settings
                guiSettingsChanged(null, null);

                // The (bool) cast needs IsChecked to be non-null.
                sldSettingsCacheSize.IsEnabled = (bool)chkSettingsIntelligentCaching.IsChecked;
                lblSettingsCacheSize.IsEnabled = (bool)chkSettingsIntelligentCaching.IsChecked;
            }
        }

        /// <summary>
        /// Marks settings changed and shows the rounded size. Math.Round matches the rounding in
        /// cmdSettingsApply_Click, so the label equals what is saved: 2499.6 gives 2500, and 2500.5
        /// also gives 2500 because halves round to even.
        /// </summary>
        private void sldSettingsCacheSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (lblSettingsCacheSize != null && sldSettingsCacheSize != null)
            {
                // Detect changed settings
                guiSettingsChanged(null, null);
                // Show value
                lblSettingsCacheSize.Content = Math.Round(sldSettingsCacheSize.Value) + " entries";
            }
        }

        private void mnuExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void mnuViewHelp_Click(object sender, RoutedEventArgs e)
        {
            // Show online help
            BellaVia.Common.GenericMethods.GotoProductHelpWebsite();
        }

        private void mnuReportDomain_Click(object sender, RoutedEventArgs e)
        {
            // Show domain report page
            BellaVia.Common.GenericMethods.GotoProductReportDomainWebsite();
        }

        /// <summary>
        /// Asks Yes/No/Cancel about unsaved settings, but only while the service is running and
        /// Apply is enabled. Cancel, or dismissing the box, keeps the window open.
        /// </summary>
        private void frmMainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Uses the status from the last Refresh; none is done here.
            if (windowsService.Status == ServiceControllerStatus.Running)
            {
                if (cmdSettingsApply.IsEnabled)
                {
                    // Pending settings have not been applied!
                    MessageBoxResult result = MessageBox.Show(this,
                                                              "Do you want to save your changes?",
                                                              "Ralnoto",
                                                              MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        updateTimer.Stop();
                        // Stopping the timer keeps ticks from running while the window closes;
                        // Apply disables the timer again itself and starts its save on a worker
                        // task.
                        cmdSettingsApply_Click(null, null);
                    }
                    else if (result == MessageBoxResult.No)
                    {
                        updateTimer.Stop();
                    }
                    else
                    {
                        e.Cancel = true;
                    }
                }
            }

            // The log is flushed only when the close goes ahead.
            if (!e.Cancel)
            {
                BellaVia.Common.Logger.Log(BellaVia.Common.LogLevel.DEBUG, this, "frmMainWindow_Closing", 
                                                "EvviTia is now closing.");
                BellaVia.Common.Logger.FlushLog();
            }
        }
        
        /// <summary>
        /// The &amp;&amp; shows the confirmation only when something is selected. No is the default
        /// button, and Cancel acts like No.
        /// </summary>
        private void cmdProcessedLookupsAddExempt_Click(object sender, RoutedEventArgs e)
        {
            if (lstProcessedLookups.SelectedItems.Count > 0 &&
                MessageBox.Show(this, 
                                "Exempt the selected domains from blocking?", 
                                "Ralnoto", 
                                MessageBoxButton.YesNoCancel, 
                                MessageBoxImage.Question, 
                                MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                addEntriesToMyList(false);
            }
        }

        /// <summary>
        /// Same pattern as the exempt button, but asks addEntriesToMyList to block.
        /// </summary>
        private void cmdProcessedLookupsAddBlock_Click(object sender, RoutedEventArgs e)
        {
            if (lstProcessedLookups.SelectedItems.Count > 0 &&
                 MessageBox.Show(this, 
                                 "Always block the selected domains?",
                                 "Ralnoto",
                                 MessageBoxButton.YesNoCancel, 
                                 MessageBoxImage.Question, 
                                 MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                addEntriesToMyList(true);
            }
        }

        /// <summary>
        /// Adds each selected lookup's domain to the user's own access list as a block or exemption
        /// rule, saves the list and has the service reload it. Loading and saving run on a worker,
        /// but the selection is read inside Dispatcher.Invoke because only the UI thread may touch
        /// lstProcessedLookups.
        /// </summary>
        private void addEntriesToMyList(bool block)
        {
            // Show that we are updating information
            pgbLoading.IsIndeterminate = true;
            pgbLoading.Visibility = Visibility.Visible;
            // Add selected domains
            Task.Factory.StartNew(() =>
            {
                // Load domain access list and update contents
                BellaVia.DomainAccess.AccessList myList = new BellaVia.DomainAccess.AccessList(BellaVia.Common.Constants.MY_LIST);
                myList.LoadList();

                this.Dispatcher.Invoke(new Action(delegate() 
                {
                    foreach (BellaVia.Common.LookupResult selectedResult in lstProcessedLookups.SelectedItems.Cast<BellaVia.Common.LookupResult>()) 
                    {
                        if (block)
                        {
                            // Block these domains
                            if (myList.IsListed(selectedResult.DomainName) != BellaVia.Common.AccessListResult.BlockFoundAndExempted)
                            {
                                // Rules are stored as "*" plus the domain, e.g. "ads.example"
                                // becomes "*ads.example". A domain that IsListed reports as
                                // BlockFoundAndExempted is left alone; otherwise its exemption is
                                // removed before the block rule is added.
                                myList.ExemptionListSearchStrings.Remove("*" + selectedResult.DomainName);
                                myList.BlockListSearchStrings.Add("*" + selectedResult.DomainName);
                            }
                        }
                        else
                        {
                            // Exempt these domains
                            if (myList.IsListed(selectedResult.DomainName) != BellaVia.Common.AccessListResult.BlockFound)
                            {
                                // Mirror of the block case: a domain reported as BlockFound is
                                // left alone; otherwise its block rule is dropped and an exemption
                                // added.
                                myList.BlockListSearchStrings.Remove("*" + selectedResult.DomainName);
                                myList.ExemptionListSearchStrings.Add("*" + selectedResult.DomainName);
                            }
                        }
                    }
                }));
                // Save updates; a list that could not be saved fails the task
                if (!myList.SaveList())
                {
                    // The continuation checks IsFaulted to show the warning; throwing also skips
                    // ReloadMyAccessList, so the service keeps its previous rules.
                    throw new System.IO.IOException("Unable to save the custom domain list.");
                }
                ralnotoService.ReloadMyAccessList();
            }).ContinueWith(result =>
            {
                // Done
                lstProcessedLookups.UnselectAll();
                pgbLoading.Visibility = Visibility.Hidden;
                pgbLoading.IsIndeterminate = false;
                // Any exception in the task, including one rethrown from the Dispatcher.Invoke
                // above, shows up here as a fault.
                if (result.IsFaulted)
                {
                    BellaVia.Common.Logger.Log(BellaVia.Common.LogLevel.ERROR, this, "addEntriesToMyList",
                                                    "Error while adding domains to the custom domain list. Error: " + result.Exception.ToString());
                    MessageBox.Show(this,
                                    "Unable to add the selected domains to your custom domain list.",
                                    "Ralnoto",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                    return;
                }
                MessageBox.Show(this, 
                                "Selected domains have been added to your custom domain list.", 
                                "Ralnoto", 
                                MessageBoxButton.OK, 
                                MessageBoxImage.Information);
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Reads every setting from the controls on the UI thread, sends a few flags at once, then
        /// saves and reloads on a worker. The continuation reloads the controls from the service
        /// and restores input and the timer.
        /// </summary>
        private void cmdSettingsApply_Click(object sender, RoutedEventArgs e)
        {
            BellaVia.Common.Logger.Log(BellaVia.Common.LogLevel.DEBUG, this, "cmdSettingsApply_Click", "Requested to apply settings.");
            try
            {
                // Disable auto-update and lock apply button
                updateTimer.Enabled = false;
                cmdSettingsApply.Cursor = System.Windows.Input.Cursors.Wait;
                cmdSettingsApply.IsEnabled = false;
                cmdSettingsCancel.IsEnabled = false;
                pgbLoading.IsIndeterminate = true;
                pgbLoading.Visibility = Visibility.Visible;
                // Show that gui is loading
                enableGUIInput(false);

                // Read settings from the GUI
                ralnotoService.ProtectionEnabled = (bool)chkSettingsProtection.IsChecked;
                // Unchecked means Disabled; checked maps the slider through
                // getTranslatedSensitivityLevelValue, where a position matching none of Low,
                // Moderate or High also gives Disabled.
                BellaVia.Common.DynamicBlockerSensitivityThreshold dynamicBlockerSensitivity = BellaVia.Common.DynamicBlockerSensitivityThreshold.Disabled;
                if ((bool)chkSettingsDynamicBlocking.IsChecked)
                {
                    dynamicBlockerSensitivity = getTranslatedSensitivityLevelValue((int)sldSettingsDynamicBlocking.Value);
                }

                List<IPAddress> defaultResolvers = new List<IPAddress>();
                IPAddress outIPAddress;
                // Text that does not parse is dropped silently; guiSettingsChanged keeps Apply
                // disabled while either box holds such text. Parse repeats the successful TryParse
                // to add the same address.
                if (txtSettingsDefaultResolver1.Text.Length > 0 && (IPAddress.TryParse(txtSettingsDefaultResolver1.Text, out outIPAddress)))
                {
                    defaultResolvers.Add(IPAddress.Parse(txtSettingsDefaultResolver1.Text));
                }
                if (txtSettingsDefaultResolver2.Text.Length > 0 && (IPAddress.TryParse(txtSettingsDefaultResolver2.Text, out outIPAddress)))
                {
                    defaultResolvers.Add(IPAddress.Parse(txtSettingsDefaultResolver2.Text));
                }
                // Resolvers-only is sent as true only with at least one parsed address; the option
                // checked with both boxes empty is saved as false.
                ralnotoService.UseDefaultUpstreamServersOnly = ((bool)optSettingsUseDefaultResolversOnly.IsChecked) && defaultResolvers.Count > 0;

                int maxCacheSize = 0;
                if ((bool)chkSettingsIntelligentCaching.IsChecked)
                {
                    // Stays 0 when caching is unchecked, which loadSettingsInGUI reads back as
                    // caching off.
                    maxCacheSize = (int)Math.Round(sldSettingsCacheSize.Value);
                }

                // ProtectionEnabled, UseDefaultUpstreamServersOnly and AutoUpdate are set here on
                // the UI thread; the other values reach the service inside the worker task below.
                ralnotoService.AutoUpdate = (bool)chkSettingsAutoUpdateLists.IsChecked;

                // Get current setting value for die access settings
                List<BellaVia.DomainAccess.AccessListInfo> newAccessListSettings = ralnotoService.GetAccessListSettings();
                // Starts from the service's own list and copies only the Enabled flag of each GUI
                // item with a matching ListID; GUI items whose ListID the service no longer has
                // are ignored.
                foreach(BellaVia.DomainAccess.AccessListInfo als in lstSettingsDomainLists.Items) 
                {
                    // Test if new setting is in current list
                    if (newAccessListSettings.Any(i => i.ListID.Equals(als.ListID)))
                    {
                        // Any has ensured at least one match; Single throws if more than one item
                        // shares the ListID.
                        newAccessListSettings.Single(i => i.ListID.Equals(als.ListID)).Enabled = als.Enabled;
                    }
                }

                // Apply settings
                Task.Factory.StartNew(() =>
                {
                    // Apply setting on other thread
                    ralnotoService.DynamicBlockerSensitivity = dynamicBlockerSensitivity;
                    // Only locals captured above and the IPC client are used here, because the
                    // controls cannot be read from this thread.
                    ralnotoService.MaxCacheSize = maxCacheSize;
                    ralnotoService.DefaultUpstreamServers = defaultResolvers;
                    ralnotoService.SetAccessListSettings(newAccessListSettings);
                    ralnotoService.SaveSettings();
                    // This must be done after saving settings!!!
                    ralnotoService.ReloadSettings();
                    ralnotoService.ReloadAccessLists();
                }).ContinueWith(result =>
                {
                    // Done
                    loadSettingsInGUI();
                    // loadSettingsInGUI has just made the controls show what the service stored,
                    // so a dropped resolver entry disappears. updateGUI then re-enables input
                    // through showCurrentStatus(true) when the service is ready, and its
                    // loadLiveDomainLookups call re-enables the timer.
                    updateGUI(null, null);
                    updateTimer.Enabled = true;
                    cmdSettingsApply.Cursor = System.Windows.Input.Cursors.Arrow;
                    pgbLoading.Visibility = Visibility.Hidden;
                    pgbLoading.IsIndeterminate = false;
                    // The continuation runs on success and failure alike; only the log and message
                    // differ.
                    if (result.IsFaulted)
                    {
                        BellaVia.Common.Logger.Log(BellaVia.Common.LogLevel.ERROR, this, "cmdSettingsApply_Click",
                                                        "Error while applying settings. Error: " + result.Exception.ToString());
                        MessageBox.Show(this,
                                        "Unable to apply the settings. Please make sure the service is started on this computer.",
                                        "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        BellaVia.Common.Logger.Log(BellaVia.Common.LogLevel.DEBUG, this, "cmdSettingsApply_Click",
                                                        "Successfully applied settings.");
                    }
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch(Exception exception)
            {
                // Catches only failures before the task starts; failures inside the task go to the
                // continuation.
                BellaVia.Common.Logger.Log(BellaVia.Common.LogLevel.ERROR, this, "cmdSettingsApply_Click",
                                                "Error while applying settings. Error: " + exception.ToString());
            }
        }

        /// <summary>
        /// Discards edits by reloading every control from the service; loadSettingsInGUI also
        /// disables Apply and Cancel again.
        /// </summary>
        private void cmdSettingsCancel_Click(object sender, RoutedEventArgs e)
        {
            // Return to main screen
            tabMainHome.IsSelected = true;
            // Without saving changes
            loadSettingsInGUI();
        }

        /// <summary>
        /// The two overloads let TextChanged and routed events share one handler; both ignore their
        /// arguments.
        /// </summary>
        private void guiSettingsChanged(object sender, TextChangedEventArgs e)
        {
            guiSettingsChanged();
        }

        private void guiSettingsChanged(object sender, RoutedEventArgs e)
        {
            guiSettingsChanged();
        }

        /// <summary>
        /// Checks the resolver boxes and turns Apply and Cancel on. Apply is enabled only when each
        /// box is empty or holds text that IPAddress.TryParse accepts, so any format it accepts
        /// counts as valid. Exceptions are swallowed, leaving the buttons as they were.
        /// </summary>
        private void guiSettingsChanged()
        {
            try
            {
                // Apply is possible unless an invalid value has been entered
                bool ok = true;

                // Show test when invalid IP address has been entered
                IPAddress outIPAddress;
                if (txtSettingsDefaultResolver1.Text.Equals("") || (IPAddress.TryParse(txtSettingsDefaultResolver1.Text, out outIPAddress)))
                {
                    lblSettingsIPAddress1Validity.Visibility = Visibility.Hidden;
                }
                else
                {
                    lblSettingsIPAddress1Validity.Visibility = Visibility.Visible;
                    ok = false;
                }

                if (txtSettingsDefaultResolver2.Text.Equals("") || (IPAddress.TryParse(txtSettingsDefaultResolver2.Text, out outIPAddress)))
                {
                    lblSettingsIPAddress2Validity.Visibility = Visibility.Hidden;
                }
                else
                {
                    lblSettingsIPAddress2Validity.Visibility = Visibility.Visible;
                    ok = false;
                }

                // Check for available resolvers and disable predefined resolver only select if necessary
                if (txtSettingsDefaultResolver1.Text.Length == 0 && txtSettingsDefaultResolver2.Text.Length == 0)
                {
                    // Disable using predefined resolvers only
                    optSettingsUseDefaultResolversOnly.IsChecked = false;
                    optSettingsAutoFindResolvers.IsChecked = true;
                    // With both boxes empty, auto-find is forced on and resolvers-only cannot be
                    // chosen, matching cmdSettingsApply_Click, which would save it as false
                    // anyway.
                    optSettingsUseDefaultResolversOnly.IsEnabled = false;
                }
                else
                {
                    optSettingsUseDefaultResolversOnly.IsEnabled = true;
                }

                // All other settings
                lstSettingsDomainLists.IsEnabled = chkSettingsProtection.IsEnabled;

                // Cancel is enabled even when a box is invalid, so edits can always be thrown
                // away; above it, the domain list follows whether the protection checkbox is
                // enabled, not whether it is checked.
                cmdSettingsApply.IsEnabled = ok;
                cmdSettingsCancel.IsEnabled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies the enabled state to every input. Settings and admin buttons also depend on
        /// isAdmin: for non-administrators the settings tab stays hidden and lblSettingsNotAllowed
        /// shows, whatever enabled is. Must run on the UI thread.
        /// </summary>
        private void enableGUIInput(bool enabled)
        {
            cmdStatsReset.Visibility = (isAdmin && enabled) ? Visibility.Visible : Visibility.Hidden;
            lblSettingsNotAllowed.Visibility = (!isAdmin) ? Visibility.Visible : Visibility.Hidden;
            tctSettings.Visibility = (isAdmin) ? Visibility.Visible : Visibility.Hidden;
            cmdSettingsApply.Visibility = (isAdmin) ? Visibility.Visible : Visibility.Hidden;
            cmdSettingsCancel.Visibility = (isAdmin) ? Visibility.Visible : Visibility.Hidden;
            // The two lookup action buttons collapse instead of hiding, so they take no layout
            // space when unavailable.
            cmdProcessedLookupsAddExempt.Visibility = (isAdmin && enabled) ? Visibility.Visible : Visibility.Collapsed;
            cmdProcessedLookupsAddBlock.Visibility = (isAdmin && enabled) ? Visibility.Visible : Visibility.Collapsed;
            cmdRefreshDomainLookups.Visibility = (enabled) ? Visibility.Visible : Visibility.Hidden;

            cmdCheckForUpdates.IsEnabled = enabled;
            cmdEnterLicense.IsEnabled = enabled;
            chkSettingsProtection.IsEnabled = isAdmin && enabled;
            lstSettingsDomainLists.IsEnabled = isAdmin && enabled;
            chkSettingsDynamicBlocking.IsEnabled = isAdmin && enabled;
            // Each slider follows its checkbox; a null IsChecked counts as unchecked.
            sldSettingsDynamicBlocking.IsEnabled = isAdmin && enabled && ((chkSettingsDynamicBlocking.IsChecked != null) ? (bool)chkSettingsDynamicBlocking.IsChecked : false);
            txtSettingsDefaultResolver1.IsEnabled = isAdmin && enabled;
            txtSettingsDefaultResolver2.IsEnabled = isAdmin && enabled;
            // The resolvers-only option needs text in at least one resolver box.
            optSettingsUseDefaultResolversOnly.IsEnabled = isAdmin && enabled && 
                                                           (txtSettingsDefaultResolver1.Text.Length > 0 || txtSettingsDefaultResolver2.Text.Length > 0);
            optSettingsAutoFindResolvers.IsEnabled = isAdmin && enabled;
            chkSettingsIntelligentCaching.IsEnabled = isAdmin && enabled;
            sldSettingsCacheSize.IsEnabled = isAdmin && enabled && ((chkSettingsIntelligentCaching.IsChecked != null) ? (bool)chkSettingsIntelligentCaching.IsChecked : false);
            chkSettingsAutoUpdateLists.IsEnabled = isAdmin && enabled;
            cmdSettingsMyCustomDomainList.IsEnabled = isAdmin && enabled;

            // Polling is slow (enabledUpdateInterval) once input is on and fast
            // (disabledUpdateInterval) while waiting, so readiness is picked up sooner.
            updateTimer.Interval = (enabled) ? enabledUpdateInterval : disabledUpdateInterval;
        }
        
        /// <summary>
        /// Manual update check: the worker checks for a new program version and fetches lists; the
        /// continuation refreshes license and status, re-enables the timer and button, then warns
        /// if the installed key is valid but no valid license is installed.
        /// </summary>
        private void cmdCheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            // Launch update on other thread
            pgbLoading.IsIndeterminate = true;
            pgbLoading.Visibility = Visibility.Visible;
            // Show that we are updating information
            updateTimer.Enabled = false;
            cmdCheckForUpdates.IsEnabled = false;
            lblUpdateStatusLastChecked.Content = "Updating ...";
            Task.Factory.StartNew(() =>
            {
                // Allow the user to see the updating information
                Thread.Sleep(2100);
                updateSoftwareAvailable = ralnotoService.IsUpdateAvailable();
                ralnotoService.UpdateLists(true);
            }).ContinueWith(result =>
            {
                // Restart timer
                showLicenseInfo();
                updateLiveServiceStatus();
                updateTimer.Enabled = true;
                cmdCheckForUpdates.IsEnabled = true;
                pgbLoading.Visibility = Visibility.Hidden;
                pgbLoading.IsIndeterminate = false;
                // Check for validity of license
                bool validLicense = BellaVia.Common.LicControl.IsValidLicenseInstalled();
                // Same test showLicenseInfo uses for its expired branch: a key that passes
                // IsValidLicenseKey while IsValidLicenseInstalled is false.
                bool expiredLicense = !validLicense && BellaVia.Common.LicControl.IsValidLicenseKey(BellaVia.Common.LicControl.GetCurrentInstalledLicenseKey());
                if (expiredLicense)
                {
                    MessageBox.Show("Your Ralnoto Professional license has expired. Please purchase a new license key to receive the latest updates.",
                                    "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Opens the download page and closes; the Closing handler still asks about unsaved
        /// settings.
        /// </summary>
        private void cmdUpdateDownloadNewRalnoto_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            BellaVia.Common.GenericMethods.GotoProductDownloadUpdate();
            Close();
        }

        private void cmdGetLicenseKey_Click(object sender, RoutedEventArgs e)
        {
            BellaVia.Common.GenericMethods.GotoProductWebsite();
        }

        /// <summary>
        /// Queries licensing on the calling thread, then sets the labels via Dispatcher.Invoke, so
        /// it works from either thread. Exactly one branch runs: a valid license first, then a
        /// trial, then a valid key without a valid license, and otherwise the non-commercial case,
        /// since noLicenseInfo covers every remaining combination.
        /// </summary>
        private void showLicenseInfo()
        {
            bool inTrial = BellaVia.Common.LicControl.IsInTrialPeriod();
            bool validLicense = BellaVia.Common.LicControl.IsValidLicenseInstalled();
            bool validLicenseKeyButNotInstalled = !validLicense && BellaVia.Common.LicControl.IsValidLicenseKey(BellaVia.Common.LicControl.GetCurrentInstalledLicenseKey());
            bool noLicenseInfo = !validLicense && !validLicenseKeyButNotInstalled;

            // Show license related info
            this.Dispatcher.Invoke(new Action(delegate() 
            {
                if (validLicense)
                {
                    // The expiry date is OFFSET_DATETIME plus the offset in seconds.
                    DateTime expirationDate = BellaVia.Common.Constants.OFFSET_DATETIME.AddSeconds(BellaVia.Common.LicControl.GetLicenseExpirationDateOffset());
                    // Rounded to whole days with halves to even: 30.6 days gives 31 and only the
                    // date, 30.4 gives 30 and the warning, and -0.4 or -0.5 still give 0 and show
                    // "0 days left"; only below -0.5 does the expired branch clear the labels.
                    int expiresInDays = (int)Math.Round((expirationDate - DateTime.Now).TotalDays);
                    if (expiresInDays > 30)
                    {
                        lblLicenseExpiration.Content = expirationDate.ToLongDateString();
                        lblLicenseExpirationInfo.Visibility = Visibility.Visible;
                        lblLicenseStatus.Content = "";
                        imgLicenseExclamation.Visibility = Visibility.Hidden;
                    }
                    else if (expiresInDays >= 0)
                    {
                        lblLicenseExpiration.Content = expirationDate.ToLongDateString() + " (" + expiresInDays + " days left)";
                        lblLicenseStatus.Content = "Your license expires in " + expiresInDays + " days.";
                        imgLicenseExclamation.Visibility = Visibility.Visible;
                        lblLicenseExpirationInfo.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // Expired license!
                        lblLicenseExpiration.Content = "";
                        lblLicenseExpirationInfo.Visibility = Visibility.Hidden;
                        lblLicenseStatus.Content = "";
                        imgLicenseExclamation.Visibility = Visibility.Hidden;
                    }
                    lblLicenseType.Content = "Ralnoto Professional";
                    lblLicenseKey.Content = BellaVia.Common.LicControl.GetCurrentInstalledLicenseKey();
                    cmdStatsWantMoreProtection.Visibility = Visibility.Hidden;
                    // Remove trial information from title bar if any
                    Title = "Ralnoto 2016 Professional";
                }
                else if(inTrial)
                {
                    lblLicenseType.Content = "Ralnoto Professional trial period.";
                    lblLicenseKey.Content = "-";
                    lblLicenseExpiration.Content = "Your Professional trial period ends in " + ((int)BellaVia.Common.LicControl.DaysLeftInTrialPeriod()) + " days.";
                    lblLicenseExpirationInfo.Visibility = Visibility.Visible;
                    // The status line repeats the trial text.
                    lblLicenseStatus.Content = lblLicenseExpiration.Content;
                    imgLicenseExclamation.Visibility = Visibility.Visible;
                    cmdStatsWantMoreProtection.Visibility = Visibility.Visible;
                    // Add trial information to title bar
                    Title = "Ralnoto 2016 Professional (Trial period)";
                }
                else if (validLicenseKeyButNotInstalled)
                {
                    lblLicenseType.Content = "Ralnoto Professional license expired.";
                    lblLicenseKey.Content = BellaVia.Common.LicControl.GetCurrentInstalledLicenseKey();
                    lblLicenseExpiration.Content = "Installed license key has expired.";
                    lblLicenseExpirationInfo.Visibility = Visibility.Visible;
                    lblLicenseStatus.Content = "Your license of Ralnoto has expired, please purchase a new license key.";
                    imgLicenseExclamation.Visibility = Visibility.Visible;
                    cmdStatsWantMoreProtection.Visibility = Visibility.Visible;
                    // Add license information to title bar
                    Title = "Ralnoto 2016 (License expired)";
                }
                else if (noLicenseInfo)
                {
                    lblLicenseType.Content = "Licensed for non-commercial use only.";
                    lblLicenseKey.Content = "-";
                    lblLicenseExpiration.Content = "";
                    lblLicenseExpirationInfo.Visibility = Visibility.Hidden;
                    lblLicenseStatus.Content = "This product is licensed for non-commercial use only.";
                    imgLicenseExclamation.Visibility = Visibility.Visible;
                    cmdStatsWantMoreProtection.Visibility = Visibility.Visible;
                    // Add license information to title bar
                    Title = "Ralnoto 2016 (Non-commercial use only)";
                }
            }));
        }

        private void cmdStatsWantMoreProtection_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            BellaVia.Common.GenericMethods.GotoProductWebsite();
        }

        /// <summary>
        /// Marks settings changed and relabels the slider; the (int) cast truncates, so a value of
        /// 2.9 is looked up as 2.
        /// </summary>
        private void sldSettingsDynamicBlocking_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (lblSettingsDynamicBlockingSensitivity != null && sldSettingsDynamicBlocking != null)
            {
                // Detect changed settings
                guiSettingsChanged(null, null);
                // Show value
                lblSettingsDynamicBlockingSensitivity.Content = getTranslatedSensitivityLevelString((int)sldSettingsDynamicBlocking.Value);
            }
        }

        /// <summary>
        /// Maps a slider position to a label by comparing it with the threshold enum's numeric
        /// values; any value matching none of Low, Moderate or High reads "Disabled".
        /// </summary>
        private static string getTranslatedSensitivityLevelString(int sliderValue)
        {
            switch (sliderValue)
            {
                case (int)BellaVia.Common.DynamicBlockerSensitivityThreshold.Low:
                    return "Low";
                case (int)BellaVia.Common.DynamicBlockerSensitivityThreshold.Moderate:
                    return "Moderate";
                case (int)BellaVia.Common.DynamicBlockerSensitivityThreshold.High:
                    return "High";
                default:
                    return "Disabled";
            }
        }

        /// <summary>
        /// Same mapping as the label version, but returns the enum member; cmdSettingsApply_Click
        /// uses it to turn the slider into the stored threshold.
        /// </summary>
        private static BellaVia.Common.DynamicBlockerSensitivityThreshold getTranslatedSensitivityLevelValue(int sliderValue)
        {
            switch (sliderValue)
            {
                case (int)BellaVia.Common.DynamicBlockerSensitivityThreshold.Low:
                    return BellaVia.Common.DynamicBlockerSensitivityThreshold.Low;
                case (int)BellaVia.Common.DynamicBlockerSensitivityThreshold.Moderate:
                    return BellaVia.Common.DynamicBlockerSensitivityThreshold.Moderate;
                case (int)BellaVia.Common.DynamicBlockerSensitivityThreshold.High:
                    return BellaVia.Common.DynamicBlockerSensitivityThreshold.High;
                default:
                    return BellaVia.Common.DynamicBlockerSensitivityThreshold.Disabled;
            }
        }

        /// <summary>
        /// Enables the sensitivity slider and label with the checkbox, null-guarded like the
        /// caching handler, then marks settings changed.
        /// </summary>
        private void chkSettingsDynamicBlocking_Checked(object sender, RoutedEventArgs e)
        {
            if (sldSettingsDynamicBlocking != null && lblSettingsDynamicBlockingSensitivity != null)
            {
                sldSettingsDynamicBlocking.IsEnabled = (bool)chkSettingsDynamicBlocking.IsChecked;
                lblSettingsDynamicBlockingSensitivity.IsEnabled = (bool)chkSettingsDynamicBlocking.IsChecked;
                // Detect changed settings
                guiSettingsChanged(null, null);
            }
        }

        private void mnuViewLogFiles_Click(object sender, RoutedEventArgs e)
        {
            BellaVia.Common.GenericMethods.GotoLogFiles();
        }

        /// <summary>
        /// The click handlers check the selection count again, so these enables are not the only
        /// guard.
        /// </summary>
        private void lstProcessedLookups_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Disable buttons if nothing has been selected!
            cmdProcessedLookupsAddExempt.IsEnabled = lstProcessedLookups.SelectedItems.Count > 0;
            cmdProcessedLookupsAddBlock.IsEnabled = lstProcessedLookups.SelectedItems.Count > 0;
        }

        /// <summary>
        /// Passes true so the list reloads even while items are selected, clearing the selection.
        /// </summary>
        private void cmdRefreshDomainLookups_Click(object sender, RoutedEventArgs e)
        {
            // Update listview
            loadLiveDomainLookups(true);
        }

        private void mnuViewChangeLog_Click(object sender, RoutedEventArgs e)
        {
            BellaVia.Common.GenericMethods.GotoChangeLog();
        }

        /// <summary>
        /// Exports a diagnostics file whose suggested name is "RalnotoDiagnostics-" plus a
        /// timestamp, with a .log extension.
        /// </summary>
        private void mnuExportDiagnosticsFile_Click(object sender, RoutedEventArgs e)
        {
            // Configure save file dialog box
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.FileName = "RalnotoDiagnostics-" + 
                                      BellaVia.Common.GenericMethods.GetUniversalDateTimeStamp(DateTime.Now);
            saveFileDialog.DefaultExt = ".log";
            saveFileDialog.Filter = "Log File (.log)|*.log";

            // Show save file dialog box
            Nullable<bool> result = saveFileDialog.ShowDialog();

            // Process save file dialog box results
            if (result == true)
            {
                // Save document
                try
                {
                    // A false return and an exception are reported separately: the first points at
                    // the file, the second at the directory.
                    if (BellaVia.Common.GenericMethods.WriteApplicationState(saveFileDialog.FileName))
                    {
                        BellaVia.Common.Logger.Log(BellaVia.Common.LogLevel.INFO, this,
                                                        "mnuExportDiagnosticsFile_Click", "Successfully exported diagnostics file to " 
                                                        + saveFileDialog.FileName + ".");
                        MessageBox.Show("Successfully exported diagnostics file to " + saveFileDialog.FileName,
                                        "Ralnoto",
                                        MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        BellaVia.Common.Logger.Log(BellaVia.Common.LogLevel.ERROR, this,
                                "mnuExportDiagnosticsFile_Click", "Error while exporting diagnostics file to " + saveFileDialog.FileName + ".");
                        MessageBox.Show("Unable to export diagnostics file. Make sure you have write privileges for the file '" + 
                                        saveFileDialog.FileName + "'.",
                                        "Ralnoto",
                                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch (Exception exception)
                {
                    BellaVia.Common.Logger.Log(BellaVia.Common.LogLevel.ERROR, this,
                            "mnuExportDiagnosticsFile_Click", "Error while exporting diagnostics file to " + saveFileDialog.FileName + ". Error: " +
                            exception.ToString());
                    MessageBox.Show("Unable to export diagnostics file. Make sure you have write privileges in the destination directory.",
                                    "Ralnoto", 
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// These help handlers each show only a fixed information box and change no state.
        /// </summary>
        private void cmdProcessedLookupsWhatsThis_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MessageBox.Show("This view shows the domain lookup results of the most recent lookup requests " + 
                            "Ralnoto has received. Blocking of domains occurs in accordance with "+
                            "your preferrences in the settings tab.", 
                            "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void cmdSettingsProtectionWhatsThis_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MessageBox.Show("Ralnoto protects you by blocking requests for domains you consider unwanted. " +
                            "Check all the domain lists you like Ralnoto to block for you." +
                            "Click 'My custom rules' to modify all your blocking rules.", 
                            "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void cmdSettingsAdvancedWhatsThis_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MessageBox.Show("Dynamic blocking provides extra protection by blocking access to suspicious malicious domains, like " + 
                            "random domains used by crypto-malware. This feature attempts to block mailicious domains before they are listed " +
                            "in our Malware domains block list. Please note: dynamic blocking may unintentionally block some domains that are " +
                            "actually not related to malware.", 
                            "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void cmdSettingsResolversWhatsThis_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MessageBox.Show("Domain resolvers translate domain names to IP addresses. You can predefine which resolvers Ralnoto uses when " +
                            "forwarding domain lookup requests to upstream resolvers. If you are not sure, it is best to leave these fields " +
                            "empty and let Ralnoto automatically determine the best resolvers for you.", 
                            "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void cmdSettingsCachingWhatsThis_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MessageBox.Show("Ralnoto can cache resolver responses for you, thus improving your browsing experience. A larger cache size may " +
                            "require more system memory.",
                            "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void cmdSettingsUpdateWhatsThis_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MessageBox.Show("Ralnoto can automatically download updates for our domain lists you have selected for blocking. If you are " +
                            "not sure, it is best to leave this setting checked.",
                            "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
