/*
 * Shows and edits the user's own domain access list as a single sorted list of rows. At
 * construction a background task loads the saved exemption and block strings through AccessList
 * and merges them with two fixed tables of wildcard top-level domains. A continuation on the UI
 * thread then binds the rows, which are grouped by SortOrder. Add, edit, delete, import and the
 * per-row action choice each set the shared changed flag. Apply, or Yes in the closing prompt,
 * rebuilds both saved lists from the rows and writes them with SaveList. Each background step
 * hands back to the UI thread through a continuation that runs on the captured scheduler, and
 * refreshView hides the list and disables the buttons while the view re-sorts.
 */
namespace EvviTia
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using BellaVia.Common;
    using BellaVia.DomainAccess;
    using Microsoft.Win32;

    /// <summary>
    /// Interaction logic for frmMyAccessList.xaml
    /// </summary>
    public partial class frmMyAccessList : Window
    {
        /// <summary>
        /// Generic top-level domains. Each key is used as the row's SearchString and each value as
        /// its label, so "*.com" is shown as "Commercial (*.com)". Rows from this table get
        /// SortOrder 2 and cannot be edited or deleted, only given an action.
        /// </summary>
        private static Dictionary<string, string> genericTLDs = new Dictionary<string, string>
        { { "*.aero", "Air-transport industry" }, { "*.asia", "Asia-Pacific region" }, { "*.biz", "Business related sites" }, { "*.cat", "Catalan" }, { "*.com", "Commercial" }, { "*.coop", "Cooperatives" }, { "*.edu", "Educational" }, { "*.gov", "U.S. Governmental" }, { "*.info", "Information" }, { "*.int", "International organizations" }, { "*.jobs", "Job related sites" }, { "*.mil", "U.S. military" }, { "*.mobi", "Mobile devices" }, { "*.museum", "Musea" }, { "*.name", "Individuals, by name" }, { "*.net", "Network" }, { "*.org", "Organization" }, { "*.pro", "Professions" }, { "*.tel", "Internet communication services" }, { "*.travel", "Travel and tourism industry related sites" }, { "*.xxx", "Adult entertainment" }
        };

        /// <summary>
        /// Country-code top-level domains, handled like the generic table but given SortOrder 3 so
        /// they sort after it. Some labels repeat under different keys, such as "*.gb" and "*.uk";
        /// rows are matched by key, so each key still gets its own row.
        /// </summary>
        private static Dictionary<string, string> ccTLDs = new Dictionary<string, string>
        { { "*.ac", "Ascension Island"}, { "*.ad", "Andorra"}, { "*.ae", "United Arab Emirates"}, { "*.af", "Afghanistan"}, { "*.ag", "Antigua and Barbuda"}, { "*.ai", "Anguilla"}, { "*.al", "Albania"}, { "*.am", "Armenia"}, { "*.an", "Netherlands Antilles"}, { "*.ao", "Angola"}, { "*.aq", "Antarctica"}, { "*.ar", "Argentina"}, { "*.as", "American Samoa"}, { "*.at", "Austria"}, { "*.au", "Australia"}, { "*.aw", "Aruba"}, { "*.ax", "Åland"}, { "*.az", "Azerbaijan"}, { "*.ba", "Bosnia and Herzegovina"}, { "*.bb", "Barbados"}, { "*.bd", "Bangladesh"}, { "*.be", "Belgium"}, { "*.bf", "Burkina Faso"}, { "*.bg", "Bulgaria"}, { "*.bh", "Bahrain"}, { "*.bi", "Burundi"}, { "*.bj", "Benin"}, { "*.bm", "Bermuda"}, { "*.bn", "Brunei Darussalam"}, { "*.bo", "Bolivia"}, { "*.br", "Brazil"}, { "*.bs", "Bahamas"}, { "*.bt", "Bhutan"}, { "*.bv", "Bouvet Island"}, { "*.bw", "Botswana"}, { "*.by", "Belarus"}, { "*.bz", "Belize"}, { "*.ca", "Canada"}, { "*.cc", "Cocos (Keeling) Islands"}, { "*.cd", "Democratic Republic of the Congo"}, { "*.cf", "Central African Republic"}, { "*.cg", "Republic of the Congo"}, { "*.ch", "Switzerland"}, { "*.ci", "Côte d’Ivoire"}, { "*.ck", "Cook Islands"}, { "*.cl", "Chile"}, { "*.cm", "Cameroon"}, { "*.cn", "People’s Republic of China"}, { "*.co", "Colombia"}, { "*.cr", "Costa Rica"}, { "*.cs", "Czechoslovakia"}, { "*.cu", "Cuba"}, { "*.cv", "Cape Verde"}, { "*.cx", "Christmas Island"}, { "*.cy", "Cyprus"}, { "*.cz", "Czech Republic"}, { "*.dd", "East Germany"}, { "*.de", "Germany"}, { "*.dj", "Djibouti"}, { "*.dk", "Denmark"}, { "*.dm", "Dominica"}, { "*.do", "Dominican Republic"}, { "*.dz", "Algeria"}, { "*.ec", "Ecuador"}, { "*.ee", "Estonia"}, { "*.eg", "Egypt"}, { "*.eh", "Western Sahara"}, { "*.er", "Eritrea"}, { "*.es", "Spain"}, { "*.et", "Ethiopia"}, { "*.eu", "European Union"}, { "*.fi", "Finland"}, { "*.fj", "Fiji"}, { "*.fk", "Falkland Islands"}, { "*.fm", "Federated States of Micronesia"}, { "*.fo", "Faroe Islands"}, { "*.fr", "France"}, { "*.ga", "Gabon"}, { "*.gb", "United Kingdom"}, { "*.gd", "Grenada"}, { "*.ge", "Georgia"}, { "*.gf", "French Guiana"}, { "*.gg", "Guernsey"}, { "*.gh", "Ghana"}, { "*.gi", "Gibraltar"}, { "*.gl", "Greenland"}, { "*.gm", "The Gambia"}, { "*.gn", "Guinea"}, { "*.gp", "Guadeloupe"}, { "*.gq", "Equatorial Guinea"}, { "*.gr", "Greece"}, { "*.gs", "South Georgia and the South Sandwich Islands"}, { "*.gt", "Guatemala"}, { "*.gu", "Guam"}, { "*.gw", "Guinea-Bissau"}, { "*.gy", "Guyana"}, { "*.hk", "Hong Kong"}, { "*.hm", "Heard Island and McDonald Islands"}, { "*.hn", "Honduras"}, { "*.hr", "Croatia"}, { "*.ht", "Haiti"}, { "*.hu", "Hungary"}, { "*.id", "Indonesia"}, { "*.ie", "Ireland"}, { "*.il", "Israel"}, { "*.im", "Isle of Man"}, { "*.in", "India"}, { "*.io", "British Indian Ocean Territory"}, { "*.iq", "Iraq"}, { "*.ir", "Iran"}, { "*.is", "Iceland"}, { "*.it", "Italy"}, { "*.je", "Jersey"}, { "*.jm", "Jamaica"}, { "*.jo", "Jordan"}, { "*.jp", "Japan"}, { "*.ke", "Kenya"}, { "*.kg", "Kyrgyzstan"}, { "*.kh", "Cambodia"}, { "*.ki", "Kiribati"}, { "*.km", "Comoros"}, { "*.kn", "Saint Kitts and Nevis"}, { "*.kp", "Democratic People’s Republic of Korea"}, { "*.kr", "Republic of Korea"}, { "*.kw", "Kuwait"}, { "*.ky", "Cayman Islands"}, { "*.kz", "Kazakhstan"}, { "*.la", "Laos"}, { "*.lb", "Lebanon"}, { "*.lc", "Saint Lucia"}, { "*.li", "Liechtenstein"}, { "*.lk", "Sri Lanka"}, { "*.lr", "Liberia"}, { "*.ls", "Lesotho"}, { "*.lt", "Lithuania"}, { "*.lu", "Luxembourg"}, { "*.lv", "Latvia"}, { "*.ly", "Libya"}, { "*.ma", "Morocco"}, { "*.mc", "Monaco"}, { "*.md", "Moldova"}, { "*.me", "Montenegro"}, { "*.mg", "Madagascar"}, { "*.mh", "Marshall Islands"}, { "*.mk", "Republic of Macedonia"}, { "*.ml", "Mali"}, { "*.mm", "Myanmar"}, { "*.mn", "Mongolia"}, { "*.mo", "Macau"}, { "*.mp", "Northern Mariana Islands"}, { "*.mq", "Martinique"}, { "*.mr", "Mauritania"}, { "*.ms", "Montserrat"}, { "*.mt", "Malta"}, { "*.mu", "Mauritius"}, { "*.mv", "Maldives"}, { "*.mw", "Malawi"}, { "*.mx", "Mexico"}, { "*.my", "Malaysia"}, { "*.mz", "Mozambique"}, { "*.na", "Namibia"}, { "*.nc", "New Caledonia"}, { "*.ne", "Niger"}, { "*.nf", "Norfolk Island"}, { "*.ng", "Nigeria"}, { "*.ni", "Nicaragua"}, { "*.nl", "Netherlands"}, { "*.no", "Norway"}, { "*.np", "Nepal"}, { "*.nr", "Nauru"}, { "*.nu", "Niue"}, { "*.nz", "New Zealand"}, { "*.om", "Oman"}, { "*.pa", "Panama"}, { "*.pe", "Peru"}, { "*.pf", "French Polynesia"}, { "*.pg", "Papua New Guinea"}, { "*.ph", "Philippines"}, { "*.pk", "Pakistan"}, { "*.pl", "Poland"}, { "*.pm", "Saint-Pierre and Miquelon"}, { "*.pn", "Pitcairn Islands"}, { "*.pr", "Puerto Rico"}, { "*.ps", "Palestinian territories"}, { "*.pt", "Portugal"}, { "*.pw", "Palau"}, { "*.py", "Paraguay"}, { "*.qa", "Qatar"}, { "*.re", "Réunion"}, { "*.ro", "Romania"}, { "*.rs", "Serbia"}, { "*.ru", "Russia"}, { "*.rw", "Rwanda"}, { "*.sa", "Saudi Arabia"}, { "*.sb", "Solomon Islands"}, { "*.sc", "Seychelles"}, { "*.sd", "Sudan"}, { "*.se", "Sweden"}, { "*.sg", "Singapore"}, { "*.sh", "Saint Helena"}, { "*.si", "Slovenia"}, { "*.sj", "Svalbard and Jan Mayen Islands"}, { "*.sk", "Slovakia"}, { "*.sl", "Sierra Leone"}, { "*.sm", "San Marino"}, { "*.sn", "Senegal"}, { "*.so", "Somalia"}, { "*.sr", "Suriname"}, { "*.st", "São Tomé and Príncipe"}, { "*.su", "Soviet Union"}, { "*.sv", "El Salvador"}, { "*.sy", "Syria"}, { "*.sz", "Swaziland"}, { "*.tc", "Turks and Caicos Islands"}, { "*.td", "Chad"}, { "*.tf", "French Southern and Antarctic Lands"}, { "*.tg", "Togo"}, { "*.th", "Thailand"}, { "*.tj", "Tajikistan"}, { "*.tk", "Tokelau"}, { "*.tl", "East Timor"}, { "*.tm", "Turkmenistan"}, { "*.tn", "Tunisia"}, { "*.to", "Tonga"}, { "*.tp", "East Timor"}, { "*.tr", "Turkey"}, { "*.tt", "Trinidad and Tobago"}, { "*.tv", "Tuvalu"}, { "*.tw", "Republic of China (Taiwan)"}, { "*.tz", "Tanzania"}, { "*.ua", "Ukraine"}, { "*.ug", "Uganda"}, { "*.uk", "United Kingdom"}, { "*.us", "United States of America"}, { "*.uy", "Uruguay"}, { "*.uz", "Uzbekistan"}, { "*.va", "Vatican City"}, { "*.vc", "Saint Vincent and the Grenadines"}, { "*.ve", "Venezuela"}, { "*.vg", "British Virgin Islands"}, { "*.vi", "U.S. Virgin Islands"}, { "*.vn", "Vietnam"}, { "*.vu", "Vanuatu"}, { "*.wf", "Wallis and Futuna"}, { "*.ws", "Samoa"}, { "*.ye", "Yemen"}, { "*.yt", "Mayotte"}, { "*.za", "South Africa"}, { "*.zm", "Zambia"}, { "*.zw", "Zimbabwe"}
        };

        /// <summary>
        /// Backing list of every row on screen. It is built on a background thread, then bound on
        /// the UI thread. It is a plain List, so the view only shows later additions and removals
        /// after myView.Refresh.
        /// </summary>
        private List<MyDomainListItem> domainListing;
        /// <summary>
        /// Source and target of the saved strings: loaded once with Constants.MY_LIST, and its two
        /// lists are cleared and refilled by saveChanges.
        /// </summary>
        private AccessList myAccessList;
        /// <summary>
        /// Default view over domainListing. It holds the two-level sort and is refreshed after each
        /// change. It stays null until the load continuation runs, and refreshView depends on it.
        /// </summary>
        private CollectionView myView;
        /// <summary>
        /// Set by any add, edit, delete, import or action choice. Only the Cancel button clears it.
        /// saveChanges writes nothing while it is false.
        /// </summary>
        private bool changed;
        /// <summary>
        /// Set after SaveList succeeds, so Window_Closing does not ask again after Apply.
        /// </summary>
        private bool changesSaved;

        /// <summary>
        /// InitializeComponent must run first because the load continuation touches the list box,
        /// buttons and label. The constructor returns before loading finishes.
        /// </summary>
        public frmMyAccessList()
        {
            this.InitializeComponent();
            this.asyncLoadList();
        }

        private void asyncLoadList()
        {
            // Captured on the constructor's thread, so the continuation below runs where the
            // window's controls can be touched.
            var uiThread = TaskScheduler.FromCurrentSynchronizationContext();

            Task.Factory.StartNew(
                    () =>
                        {
                            this.myAccessList = new AccessList(Constants.MY_LIST);
                            this.myAccessList.LoadList();
                            this.domainListing = new List<MyDomainListItem>();
                            // Exemption entries go in first with SortOrder 0. Because the later
                            // loops skip strings already present, a string found in both saved
                            // lists appears once, as an exemption.
                            foreach (string searchString in this.myAccessList.ExemptionListSearchStrings)
                            {
                                MyDomainListItem item = MyDomainListItem.Parse(searchString, false);
                                item.SortOrder = 0;
                                this.domainListing.Add(item);
                            }

                            foreach (var searchString in this.myAccessList.BlockListSearchStrings)
                            {
                                // Linear scan by exact SearchString, so each block entry is
                                // checked against every row added so far.
                                if (!this.domainListing.Any(
                                    delegate(MyDomainListItem i)
                                    {
                                        return i.SearchString.Equals(searchString);
                                    }
                                    ))
                                {
                                    MyDomainListItem item = MyDomainListItem.Parse(searchString, true);
                                    item.SortOrder = 1;
                                    this.domainListing.Add(item);
                                }
                            }

                            // A top-level-domain row is added only if no loaded entry already has
                            // the same search string. A saved "*.de" entry therefore replaces the
                            // default "*.de" row instead of appearing twice.
                            foreach (KeyValuePair<string, string> kv in genericTLDs)
                            {
                                if (!this.domainListing.Any(
                                    delegate(MyDomainListItem i)
                                    {
                                        return i.SearchString.Equals(kv.Key);
                                    }
                                    ))
                                {
                                    var item = new MyDomainListItem();
                                    item.DisplayDomain = kv.Value + " (" + kv.Key + ")";
                                    item.SearchString = kv.Key;
                                    // Unlike user entries, these rows offer a "not specified"
                                    // action and start with it. saveChanges skips rows with that
                                    // action, so untouched rows are never written.
                                    item.ActionOptions = new List<string>() { MyDomainListItem.ActionAlwaysBlock, MyDomainListItem.ActionNeverBlock, MyDomainListItem.ActionNotSpecified };
                                    item.SelectedAction = MyDomainListItem.ActionNotSpecified;
                                    item.SortOrder = 2;
                                    this.domainListing.Add(item);
                                }
                            }

                            foreach (KeyValuePair<string, string> kv in ccTLDs)
                            {
                                if (!this.domainListing.Any(
                                    delegate(MyDomainListItem i)
                                    {
                                        return i.SearchString.Equals(kv.Key);
                                    }
                                    ))
                                {
                                    var item = new MyDomainListItem();
                                    item.DisplayDomain = kv.Value + " (" + kv.Key + ")";
                                    item.SearchString = kv.Key;
                                    item.ActionOptions = new List<string>() { MyDomainListItem.ActionAlwaysBlock, MyDomainListItem.ActionNeverBlock, MyDomainListItem.ActionNotSpecified };
                                    item.SelectedAction = MyDomainListItem.ActionNotSpecified;
                                    item.SortOrder = 3;
                                    this.domainListing.Add(item);
                                }
                            }
                        }
                ).ContinueWith(
                            result =>
                            {
                                // On failure the error is logged, a warning is shown and the
                                // window closes. changed is still false, so the closing handler
                                // does not prompt.
                                if (result.IsFaulted)
                                {
                                    Logger.Log(LogLevel.ERROR, this, "asyncLoadList", "Error loading My Custom Domain list. Error: " + result.Exception.ToString());
                                    MessageBox.Show("Error loading My Custom Domain list.", "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    this.Close();
                                    return;
                                }

                                // Binding happens here on the UI thread, after the whole list is
                                // built. Rows are sorted by SortOrder, so exemptions, blocks,
                                // generic and country domains appear in that order, and by
                                // SearchString within each group.
                                this.lstDomains.ItemsSource = this.domainListing;
                                this.myView = (CollectionView)CollectionViewSource.GetDefaultView(this.lstDomains.ItemsSource);
                                this.myView.SortDescriptions.Add(new SortDescription("SortOrder", ListSortDirection.Ascending));
                                this.myView.SortDescriptions.Add(new SortDescription("SearchString", ListSortDirection.Ascending));
                                // Edit and Delete are not enabled here;
                                // lstDomains_SelectionChanged enables them once a suitable row is
                                // selected.
                                this.cmdAdd.IsEnabled = true;
                                this.cmdImport.IsEnabled = true;
                                this.cmdApply.IsEnabled = true;
                                this.cmdCancel.IsEnabled = true;
                                this.lblLoading.Visibility = Visibility.Hidden;
                                Logger.Log(LogLevel.INFO, this, "asyncLoadList", "Successfully loaded My Custom Domain list.");
                            },
                CancellationToken.None,
                TaskContinuationOptions.None,
                uiThread);
        }

        /// <summary>
        /// Reports whether edits were made and not dropped with the Cancel button. Saving does not
        /// clear it, so after Apply it still reads true.
        /// </summary>
        public bool IsChanged
        {
            get
            {
                return this.changed;
            }
        }

        /// <summary>
        /// Reads a text file line by line on a background task and adds each usable domain as a
        /// block entry, then refreshes the view and reports the count on the UI thread.
        /// </summary>
        private void cmdImport_Click(object sender, RoutedEventArgs e)
        {
            // Incremented inside the background task and read by the continuation, which runs only
            // after the task has finished.
            int addedHosts = 0;
            var dialog = new OpenFileDialog();
            dialog.FileName = "";
            dialog.DefaultExt = ".txt";
            dialog.Filter = "Hosts File (.txt)|*.txt";
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    string resultFilename = dialog.FileName;
                    // The list and all buttons are locked until the continuation calls
                    // refreshView, which unlocks them again.
                    this.lblLoading.Visibility = Visibility.Visible;
                    this.lstDomains.Visibility = Visibility.Hidden;
                    this.cmdAdd.IsEnabled = false;
                    this.cmdImport.IsEnabled = false;
                    this.cmdEdit.IsEnabled = false;
                    this.cmdDelete.IsEnabled = false;
                    this.cmdApply.IsEnabled = false;
                    this.cmdCancel.IsEnabled = false;
                    var uiThread = TaskScheduler.FromCurrentSynchronizationContext();

                    Task.Factory.StartNew(
                            () =>
                            {
                                string line = "";
                                using (var reader = new System.IO.StreamReader(resultFilename))
                                {
                                    while ((line = reader.ReadLine()) != null)
                                    {
                                        // Lines are lowercased and trimmed before any test. For
                                        // example "  Example.COM " becomes "example.com", passes
                                        // the length check and, if
                                        // GenericMethods.IsValidDomainName accepts it, becomes the
                                        // search string "*example.com". Any line containing '#'
                                        // anywhere is dropped whole, as is any line of two
                                        // characters or fewer.
                                        line = line.ToLower().Trim();
                                        if (line.Length > 2 && !line.Contains("#") && GenericMethods.IsValidDomainName(line))
                                        {
                                            var newItem = new MyDomainListItem();
                                            newItem.SearchString = "*" + line;
                                            newItem.DisplayDomain = MyDomainListItem.GetFriendlySearchStringDescription(newItem.SearchString);
                                            // Imported entries are always block entries with
                                            // SortOrder 1 and offer only the two explicit actions,
                                            // like entries made with Add.
                                            newItem.SelectedAction = MyDomainListItem.ActionAlwaysBlock;
                                            newItem.ActionOptions = new List<string>() { MyDomainListItem.ActionAlwaysBlock, MyDomainListItem.ActionNeverBlock };
                                            newItem.SortOrder = 1;
                                            // Skips a domain that already has a row. New rows go
                                            // into domainListing at once, so a domain repeated in
                                            // the same file is added only once.
                                            if (!this.domainListing.Any(
                                                delegate(MyDomainListItem i)
                                                {
                                                    return i.SearchString.Equals(newItem.SearchString);
                                                }
                                                ))
                                            {
                                                this.domainListing.Add(newItem);
                                                addedHosts++;
                                            }
                                        }
                                    }
                                }
                            }
                    ).ContinueWith(
                                result =>
                                {
                                    // Runs even when the task faulted, so rows added before the
                                    // failure remain and still count as changes.
                                    if (addedHosts > 0)
                                    {
                                        this.changed = true;
                                    }

                                    // Called before the fault check so that the buttons and list
                                    // are restored on both paths.
                                    this.refreshView();
                                    if (result.IsFaulted)
                                    {
                                        Logger.Log(LogLevel.ERROR, this, "cmdImport_Click", "Error importing domains from hosts file. Error: " + result.Exception.ToString());
                                        MessageBox.Show("Error importing domains from hosts file.", "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Warning);
                                        return;
                                    }
                                    // The count is formatted with "N0", so 1234 is shown with
                                    // group separators, as in 1,234 under an English culture.
                                    Logger.Log(LogLevel.INFO, this, "cmdImport_Click", "Succesfully imported " + addedHosts.ToString("N0") + " domains from " + resultFilename + ".");
                                    MessageBox.Show(addedHosts.ToString("N0") + " domains added.", "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Information);
                                },
                    CancellationToken.None,
                    TaskContinuationOptions.None,
                    uiThread);
                }
                catch (Exception ex)
                {
                    // Catches only failures that happen before or while the task is started. An
                    // exception inside the task shows up through result.IsFaulted in the
                    // continuation instead.
                    Logger.Log(LogLevel.ERROR, this, "cmdImport_Click", "Error importing domains from hosts file. Error: " + ex.ToString());
                    MessageBox.Show("Error importing domains from hosts file.", "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Opens the item dialog on the selected row itself, and only for a single user entry
        /// (SortOrder 0 or 1). Top-level-domain rows are changed only through their action choice.
        /// </summary>
        private void cmdEdit_Click(object sender, RoutedEventArgs e)
        {
            if (this.lstDomains.SelectedItems.Count == 1)
            {
                MyDomainListItem item = (MyDomainListItem)this.lstDomains.SelectedItem;
                if (item.SortOrder == 0 || item.SortOrder == 1)
                {
                    var win = new frmAccessListItem(item);
                    win.Owner = this;
                    win.ShowDialog();
                    // SortOrder is not recomputed here, unlike in cmdAdd_Click, so an edited entry
                    // keeps its place in the sort even if its action changed.
                    if (win.DialogResult.HasValue && win.DialogResult == true)
                    {
                        Logger.Log(LogLevel.INFO, this, "cmdEdit_Click", "Edited '" + item.DisplayDomain + "' (" + item.SelectedAction + ") entry to My Custom Domain list.");
                        this.refreshView();
                        this.changed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Removes every selected user entry and leaves any selected top-level-domain rows in
        /// place. The view is refreshed once, after the loop.
        /// </summary>
        private void cmdDelete_Click(object sender, RoutedEventArgs e)
        {
            if (this.lstDomains.SelectedItems.Count > 0)
            {
                foreach (MyDomainListItem item in this.lstDomains.SelectedItems)
                {
                    if (item.SortOrder == 0 || item.SortOrder == 1)
                    {
                        this.domainListing.Remove(item);
                        this.changed = true;
                        Logger.Log(LogLevel.INFO, this, "cmdDelete_Click", "Removed '" + item.DisplayDomain + "' (" + item.SelectedAction + ") entry from My Custom Domain list.");
                    }
                }

                this.refreshView();
            }
        }

        /// <summary>
        /// Starts a blank block entry, lets the item dialog fill it in, and adds the dialog's
        /// result only when it closes with true.
        /// </summary>
        private void cmdAdd_Click(object sender, RoutedEventArgs e)
        {
            MyDomainListItem newItem = new MyDomainListItem();
            newItem.SearchString = "";
            newItem.SelectedAction = MyDomainListItem.ActionAlwaysBlock;
            newItem.ActionOptions = new List<string>() { MyDomainListItem.ActionAlwaysBlock, MyDomainListItem.ActionNeverBlock };
            var win = new frmAccessListItem(newItem);
            win.Owner = this;
            win.ShowDialog();
            if (win.DialogResult.HasValue)
            {
                if (win.DialogResult.Value == true)
                {
                    newItem = win.GetResult();
                    newItem.DisplayDomain = MyDomainListItem.GetFriendlySearchStringDescription(newItem.SearchString);
                    // The group follows the chosen action: "always block" gives SortOrder 1 and
                    // "never block" gives 0. This matches how saved entries are grouped when the
                    // list loads.
                    newItem.SortOrder = newItem.SelectedAction == MyDomainListItem.ActionAlwaysBlock ? 1 : 0;
                    this.domainListing.Add(newItem);
                    this.changed = true;
                    Logger.Log(LogLevel.INFO, this, "cmdAdd_Click", "Added '" + newItem.DisplayDomain + "' (" + newItem.SelectedAction + ") entry to My Custom Domain list.");
                    this.refreshView();
                }
            }
        }

        /// <summary>
        /// Locks the window, re-sorts the view and then unlocks it. The work is split between a
        /// background task and the UI thread, and the ordering is handled through a continuation.
        /// </summary>
        private void refreshView()
        {
            this.lblLoading.Visibility = Visibility.Visible;
            this.lstDomains.Visibility = Visibility.Hidden;
            this.cmdAdd.IsEnabled = false;
            this.cmdImport.IsEnabled = false;
            this.cmdEdit.IsEnabled = false;
            this.cmdDelete.IsEnabled = false;
            this.cmdApply.IsEnabled = false;
            this.cmdCancel.IsEnabled = false;

            var uiThread = TaskScheduler.FromCurrentSynchronizationContext();

            Task.Factory.StartNew(
                () =>
                {
                    // The pause runs off the UI thread. The selection and view calls go through
                    // Dispatcher.Invoke because those objects belong to the UI thread.
                    Thread.Sleep(100);
                    this.Dispatcher.Invoke(
                        delegate()
                        {
                            // Clearing the selection first means Edit and Delete stay disabled
                            // after the refresh, because the continuation does not enable them.
                            // Only a new selection does.
                            this.lstDomains.UnselectAll();
                            this.myView.Refresh();
                        }
                        );
                }
            ).ContinueWith(
                        result =>
                        {
                            this.cmdAdd.IsEnabled = true;
                            this.cmdImport.IsEnabled = true;
                            this.cmdApply.IsEnabled = true;
                            this.cmdCancel.IsEnabled = true;
                            this.lblLoading.Visibility = Visibility.Hidden;
                            this.lstDomains.Visibility = Visibility.Visible;
                        },
            CancellationToken.None,
            TaskContinuationOptions.None,
            uiThread);
        }

        /// <summary>
        /// Enables Edit only for a single user entry, and Delete when at least one selected row is
        /// a user entry. With more than one row selected Edit is always off. With nothing selected
        /// both are off.
        /// </summary>
        private void lstDomains_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.lstDomains.SelectedItems.Count > 1)
            {
                this.cmdEdit.IsEnabled = false;
                bool enabled = false;
                foreach (MyDomainListItem item in this.lstDomains.SelectedItems)
                {
                    if (item.SortOrder == 0 || item.SortOrder == 1)
                    {
                        enabled = true;
                    }
                }

                this.cmdDelete.IsEnabled = enabled;
            }
            else
            {
                if (this.lstDomains.SelectedItems.Count == 1)
                {
                    bool enabled = false;
                    foreach (MyDomainListItem item in this.lstDomains.SelectedItems)
                    {
                        if (item.SortOrder == 0 || item.SortOrder == 1)
                        {
                            enabled = true;
                        }
                    }

                    this.cmdEdit.IsEnabled = enabled;
                    this.cmdDelete.IsEnabled = enabled;
                }
                else
                {
                    this.cmdEdit.IsEnabled = false;
                    this.cmdDelete.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Clearing changed first means Window_Closing skips its prompt and the edits are dropped.
        /// It also makes IsChanged report false.
        /// </summary>
        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            this.changed = false;
            this.Close();
        }

        /// <summary>
        /// saveChanges sets changesSaved when it writes, so the Close that follows does not prompt
        /// again.
        /// </summary>
        private void cmdApply_Click(object sender, RoutedEventArgs e)
        {
            this.saveChanges();
            this.Close();
        }

        /// <summary>
        /// Writes nothing unless changed is set. Otherwise both saved lists are emptied and
        /// refilled from the rows in domainListing order, not view order.
        /// </summary>
        private void saveChanges()
        {
            if (this.changed)
            {
                this.myAccessList.ExemptionListSearchStrings.Clear();
                this.myAccessList.BlockListSearchStrings.Clear();
                // Only rows with an explicit action are written. For example, a "*.de" row set to
                // "always block" is added to BlockListSearchStrings, while rows left at "not
                // specified" are skipped.
                this.domainListing.Where(i => i.SelectedAction.Equals(MyDomainListItem.ActionNeverBlock) || i.SelectedAction.Equals(MyDomainListItem.ActionAlwaysBlock)).ToList().ForEach(
                    delegate(MyDomainListItem j)
                    {
                        if (j.SelectedAction.Equals(MyDomainListItem.ActionNeverBlock))
                        {
                            this.myAccessList.ExemptionListSearchStrings.Add(j.SearchString);
                        }
                        else
                        {
                            if (j.SelectedAction.Equals(MyDomainListItem.ActionAlwaysBlock))
                            {
                                this.myAccessList.BlockListSearchStrings.Add(j.SearchString);
                            }
                        }
                    }
                    );
                // changesSaved is set only after SaveList returns, so a failed write still leaves
                // the closing prompt in effect.
                this.myAccessList.SaveList();
                this.changesSaved = true;
                Logger.Log(LogLevel.INFO, this, "saveChanges", "Changes saved successfully.");
            }
        }

        /// <summary>
        /// Prompts only when there are unsaved changes. Yes saves and closes, No closes and
        /// discards, and Cancel keeps the window open.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (this.changed && !this.changesSaved)
            {
                var result = MessageBox.Show(this, "Do you want to save your changes?", "Ralnoto", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    this.saveChanges();
                }
                else
                {
                    if (result == MessageBoxResult.Cancel)
                    {
                        // Setting Cancel keeps the window open with all edits in place. changed is
                        // still set, so the next close prompts again.
                        e.Cancel = true;
                    }
                    else
                    {
                        Logger.Log(LogLevel.INFO, this, "Window_Closing", "Changes to My Custom Domain list are discarded.");
                    }
                }
            }
        }

        /// <summary>
        /// Any newly selected value counts as a change; an event that only removes items does not.
        /// This handler is how a top-level-domain row's new action reaches saveChanges.
        /// </summary>
        private void comboBoxValueChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                this.changed = true;
            }
        }

        /// <summary>
        /// Reuses the Edit handler, so double-clicking does something only for a single selected
        /// user entry.
        /// </summary>
        private void lstDomains_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.cmdEdit_Click(sender, e);
        }
    }
}
