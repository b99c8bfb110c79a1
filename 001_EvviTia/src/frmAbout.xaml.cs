/*
 * Fills an About window at construction with the product name, version, a license line and system
 * diagnostic text. Its buttons close the window or open the product website or license terms
 * through GenericMethods.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BellaVia.Common;
using BellaVia.Net;

namespace EvviTia
{
    /// <summary>
    /// Interaction logic for frmAbout.xaml
    /// </summary>
    public partial class frmAbout : Window
    {
        public frmAbout()
        {
            InitializeComponent();

            lblProductName.Content = GenericMethods.AssemblyProduct;
            lblVersion.Content = "Version: " + GenericMethods.RalnotoVersion;

            // An installed valid license takes precedence over the trial check. Only when neither
            // holds does the label report non-commercial use.
            if (LicControl.IsValidLicenseInstalled() == true)
                lblLicense.Content = "License: Professional License";
            else if (LicControl.IsInTrialPeriod() == true)
                lblLicense.Content = "Ralnoto Professional trial period.";
            else if (LicControl.IsInTrialPeriod() == false)
                lblLicense.Content = "License: Non-commercial use only.";

            txtDetails.Text = GenericMethods.SystemDiagnosticInfo;
            // Read-only leaves the diagnostic text selectable for copying but not editable.
            txtDetails.IsReadOnly = true;
        }

        private void cmdClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void cmdVisitProductWebsite_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            GenericMethods.GotoProductWebsite();
        }

        private void cmdLicenseTerms_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
           GenericMethods.GotoProductEULA();
        }
    }
}
