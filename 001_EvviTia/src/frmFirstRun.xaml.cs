/*
 * Runs the first-run wizard as three tabs in tbcSettings, driven by cmdNext_Click and
 * cmdBack_Click. The access lists shown on tab 1 come from the IPCClientController. Their Enabled
 * flags are copied onto a freshly fetched list and sent back with SetAccessListSettings before any
 * license step. Tab 2 is reached only without a valid installed license and lets the user register
 * a key, start a trial or continue free. Every finishing path sets FirstRunAccepted and
 * ProtectionEnabled, then calls SaveSettings and ReloadAccessLists in that order before closing
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using BellaVia.Common;
using BellaVia.Net;
using BellaVia.IPC;

namespace EvviTia
{
    /// <summary>
    /// Interaction logic for frmFirstRun.xaml
    /// </summary>
    public partial class frmFirstRun : Window
    {
        /// <summary>
        /// Service connection passed in by the caller; the wizard reads and writes access list
        /// settings and the first-run flags through it.
        /// </summary>
        private IPCClientController ralnotoService;

        /// <summary>
        /// The list box is bound before the port check. If port 53 is taken, the error is shown and
        /// the window is closed once it has loaded, so the wizard does not go on.
        /// </summary>
        public frmFirstRun(IPCClientController ralnotoService)
        {
            InitializeComponent();
            this.ralnotoService = ralnotoService;
            lstSettingsDomainLists.ItemsSource = ralnotoService.GetAccessListSettings();
            Logger.Log(LogLevel.TRACE,this,"frmFirstRun","Start First Run procedure before actually starting Ralnoto Service.");
            if (NetworkConfigHelper.IsDnsPortAvailable() == false)
            {
                Logger.Log(LogLevel.ERROR,this,"frmFirstRun","Could not start First Run procedure, because other service is using DNS server port on local host.");
                System.Windows.MessageBox.Show("It appears another application is using the DNS port (TCP or UDP 53) on your computer. You may be running a DNS server. Ralnoto needs to use this port to function properly. Please make sure port 53 is available and try to start Ralnoto again.", "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Hand);
                this.Loaded += delegate { this.Close(); };
            }
        }

        #region Event handling

        /// <summary>
        /// Advances by the current tab index; each branch handles one tab, and any other index is
        /// ignored.
        /// </summary>
        private void cmdNext_Click(object sender, RoutedEventArgs e)
        {
            if (tbcSettings.SelectedIndex == 0)
            {
                tbcSettings.SelectedIndex = 1;

                // Leaving tab 0 swaps the large Next button for the regular Back and Next pair.
                cmdBack.Visibility = Visibility.Visible;
                cmdNext.Visibility = Visibility.Visible;
                cmdNextBig.Visibility = Visibility.Collapsed;

            }
            else if (tbcSettings.SelectedIndex == 1)
            {
                // IsChecked is a nullable bool, so only an explicit false stops the wizard here;
                // an indeterminate null goes on as if checked.
                if (chkEnableRalnoto.IsChecked == false)
                {
                    Logger.Log(LogLevel.INFO,this,"cmdNext_Click","User unchecked setting to have Ralnoto process all domain lookup requests.");
                    System.Windows.MessageBox.Show("It is required to have Ralnoto automatically process all your domain lookup requests in order for Ralnoto to function.", "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                
                    // Enabled values are copied from the bound items onto a fresh list from the
                    // service, matched by ListID. Bound items with no matching ID are skipped, and
                    // fresh entries not shown keep the service's values.
                    List<BellaVia.DomainAccess.AccessListInfo> alis = ralnotoService.GetAccessListSettings();
                    foreach (BellaVia.DomainAccess.AccessListInfo als in lstSettingsDomainLists.Items)
                    {

                        if (alis.Any(i => i.ListID.Equals(als.ListID)) == true)
                        {
                            alis.Single(i => i.ListID.Equals(als.ListID)).Enabled = als.Enabled;
                        }

                    }
                    ralnotoService.SetAccessListSettings(alis);

                    // With a valid license already installed, tab 2 is skipped and setup finishes
                    // here.
                    if (LicControl.IsValidLicenseInstalled() == true)
                    {
                        ralnotoService.FirstRunAccepted = true;
                        ralnotoService.ProtectionEnabled = true;
                        ralnotoService.SaveSettings();
                        ralnotoService.ReloadAccessLists();
                        this.Close();  
                    }
                    else
                    {
                         //Only show trial option if eligible
                        if (LicControl.IsTrialEligible() == false)
                        {
                            optTrial.Visibility = Visibility.Collapsed;
                            lblTrialInfo.Visibility = Visibility.Collapsed;
                        }
                                          
                        // Back is enabled only on arriving at tab 2; cmdBack_Click disables it
                        // again on return to tab 1.
                        tbcSettings.SelectedIndex = 2;
                        cmdBack.IsEnabled =true;      
                    }

                }
            }
            else if (tbcSettings.SelectedIndex == 2)
            {
                // Only the first checked option among licensed, trial and free is acted on; with
                // none checked, Next on tab 2 does nothing.
                if (optLicensed.IsChecked == true)
                {
                    string key = txtKey.Text;

                    // && short-circuits, so RegisterLicenseKey runs only for a key that validates.
                    // If either fails, the user stays on tab 2 after the warning.
                    if (LicControl.IsValidLicenseKey(key) == true && LicControl.RegisterLicenseKey(key) == true)
                    {
                        System.Windows.MessageBox.Show("Thank you for purchasing a license key. This copy of Ralnoto is now licensed.", "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                        ralnotoService.FirstRunAccepted = true;
                        ralnotoService.ProtectionEnabled = true;
                        
                        ralnotoService.SaveSettings();
                        ralnotoService.ReloadAccessLists();
                        Close();
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Invalid license key or unable to register license key. Please make sure you have sufficient rights on this system and try again.", "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                }
                else  if (optTrial.IsChecked == true)
                {
                    // Apart from setting the trial marker first, this path finishes the same way
                    // as the free option.
                    LicControl.SetProfessionalTrialMarker();

                    ralnotoService.FirstRunAccepted = true;
                    ralnotoService.ProtectionEnabled = true;
                    
                    ralnotoService.SaveSettings();
                    ralnotoService.ReloadAccessLists();
                    Close();
                }
                else if (optFree.IsChecked == true)
                {
                    ralnotoService.FirstRunAccepted = true;
                        ralnotoService.ProtectionEnabled = true;
                        
                    ralnotoService.SaveSettings();
                    ralnotoService.ReloadAccessLists();
                    Close();
                }
            }

        }

        private void cmdGetLicenseKey_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            GenericMethods.GotoProductWebsite();
        }

        private void cmdHelp_Click(object sender, RoutedEventArgs e)
        {
            // A left click does not open a context menu on its own, so IsOpen is set here, with
            // cmdHelp as its placement target.
            cmnHelp.PlacementTarget = cmdHelp;
            cmnHelp.IsOpen = true;
        }

        private void mnuViewHelp_Click(object sender, RoutedEventArgs e)
        {
            GenericMethods.GotoProductHelpWebsite();
        }

        private void cmdStatsWhatsThis_MouseUp(object sender, MouseButtonEventArgs e)
        {
            System.Windows.MessageBox.Show("Ralnoto protects you by blocking requests for domains you consider unwanted. " +
                            "Check all the domain lists you like Ralnoto to block for you." +
                            "Click 'My custom rules' to modify all your blocking rules.",
                            "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void mnuAbout_Click(object sender, RoutedEventArgs e)
        {
            frmAbout window = new frmAbout();
            // Owner ties the modal About dialog to this wizard window.
            window.Owner = this;
            window.ShowDialog();
        }

        private void cmdBack_Click(object sender, RoutedEventArgs e)
        {
            // Only tab 2 has a way back; clicks on other tabs do nothing.
            if (tbcSettings.SelectedIndex == 2)
            {
                tbcSettings.SelectedIndex = 1;
                cmdBack.IsEnabled = false;
            }
        }

        #endregion
    }
}
