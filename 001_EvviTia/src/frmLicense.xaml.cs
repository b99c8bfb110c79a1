/*
 * Takes a license key in a modal dialog. OK validates and registers it through LicControl and
 * closes with DialogResult true only when both succeed; otherwise it warns and stays open. Cancel
 * closes with false.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BellaVia.IPC;
using BellaVia.Common;

namespace EvviTia
{
    /// <summary>
    /// Interaction logic for frmLicense.xaml
    /// </summary>
    public partial class frmLicense : Window
    {
        private IPCClientController ralnotoService;

        public frmLicense(IPCClientController ralnotoService)
        {
            InitializeComponent();
            this.ralnotoService = ralnotoService;

            // Puts the cursor in the key box so the user can type or paste straight away.
            FocusManager.SetFocusedElement(this, txtKey);
        }

        private void cmdGetLicenseKey_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            GenericMethods.GotoProductWebsite();
        }

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
           this.DialogResult = false;
        }

        private void cmdOK_Click(object sender, RoutedEventArgs e)
        {
           string key = txtKey.Text;

            // && short-circuits, so registration is tried only for a key that passes
            // IsValidLicenseKey.
            if (LicControl.IsValidLicenseKey(key) == true && LicControl.RegisterLicenseKey(key) == true)
            {
                System.Windows.MessageBox.Show("Thank you for purchasing a license key. This copy of Ralnoto is now licensed.", "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                this.DialogResult = true;
            }
            else
            {
                System.Windows.MessageBox.Show("Invalid license key or unable to register license key.", "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
    }
}
