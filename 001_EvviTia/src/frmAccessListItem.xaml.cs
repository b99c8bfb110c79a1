/*
 * Edits one MyDomainListItem in a modal dialog. The constructor loads its search string, action
 * options and filter rule into the controls. OK validates the domain text and, only if it passes,
 * writes the action, search string and friendly description back into the same object, which the
 * caller then reads through GetResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BellaVia.Common;

namespace EvviTia
{
    /// <summary>
    /// Interaction logic for frmAccessListItem.xaml
    /// </summary>
    public partial class frmAccessListItem : Window
    {
        MyDomainListItem item;
        public frmAccessListItem(MyDomainListItem item)
        {
            InitializeComponent();
            this.item = item;

            // Asterisks are removed for display; the filter rule chosen in cbbFilterRule is passed
            // back with the bare text on OK.
            if (item.SearchString.Contains('*'))
            {
                txtDomain.Text = item.SearchString.Replace("*","");
            }
            else
            {
                txtDomain.Text = item.SearchString;
            }
            
            cbbActions.ItemsSource = item.ActionOptions;
            cbbActions.SelectedItem = item.SelectedAction;

            cbbFilterRule.ItemsSource = MyDomainListItem.FilterRules;
            cbbFilterRule.SelectedItem = item.GetFilterRule();  

            FocusManager.SetFocusedElement(this, txtDomain);
        }

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Requires at least three characters, drops one leading dot, then needs two or more left
        /// and a name that GenericMethods.IsValidDomainName accepts. Example: ".ab" passes the
        /// first test and becomes "ab" before the domain check.
        /// </summary>
        private static bool isValidSearchString(string candidate)
        {
            if (candidate.Length < 3) return false;

            if (candidate[0] == '.') candidate = candidate.Remove(0, 1);

            if (candidate.Length < 2) return false;


            if (GenericMethods.IsValidDomainName(candidate)) return true;
            else return false;
        }

        private void cmdOK_Click(object sender, RoutedEventArgs e)
        {
            if (isValidSearchString(txtDomain.Text))
            {
                item.SelectedAction = cbbActions.SelectedValue.ToString();
                // The search string is set first because the friendly description on the next line
                // is built from the updated item.SearchString.
                item.SetSearchString(cbbFilterRule.SelectedItem.ToString(), txtDomain.Text);
                item.DisplayDomain = MyDomainListItem.GetFriendlySearchStringDescription(item.SearchString);
                this.DialogResult = true;    
            }
            else
            {
                System.Windows.MessageBox.Show("The domain search text is too short or contains illegal characters.", "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        public MyDomainListItem GetResult()
        {
            return item;
        }
    }
}
