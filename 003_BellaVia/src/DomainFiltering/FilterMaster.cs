/*
 * Decides the action for a queried name by consulting the user's own list first, then the managed
 * lists loaded from the lists directory. FilterResult carries the decided action, the name and ID
 * of the list that decided, and whether a specific list was involved. DomainVisitLog uses that
 * flag to record the list against the visit. LoadFilterLists rebuilds the managed set and reloads
 * the user's list. It also updates the caller's settings list, adding defaults for newly found
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using BellaVia.Common;
using System.Runtime.CompilerServices;
using System.Linq;

namespace BellaVia.DomainFiltering
{
    /// <summary>
    /// SpecificFilterSet controls whether DomainVisitLog stores the FilterId and name in its
    /// Filters table.
    /// </summary>
    public class FilterResult
    {
        public FilterRuleAction RuleAction { get; set; }
        public string FilterName { get; set;}
        public string FilterId { get; set; }
        public bool SpecificFilterSet { get; set; }

        public FilterResult()
        {

        }
    }

    /// <summary>
    /// Class manages all the filter lists.
    /// </summary>
	public class FilterMaster
	{
        /// <summary>
        /// Replaced as a whole at the end of each reload, so a lookup iterates either the old set
        /// or the new one.
        /// </summary>
        List<FilterList> filterLists;
        FilterList myList;
        public FilterMaster()
		{
            filterLists = new List<FilterList>();
            myList = new FilterList(new FileInfo(Constants.MY_LIST_FILE));
		}

        /// <summary>
        /// Returns the user's list result whenever its action is not Unspecified. Otherwise it
        /// returns the first managed list result with an explicit action. If no list gives one, the
        /// user's result object is returned with its action still Unspecified, its name and ID
        /// emptied and its flag cleared.
        /// </summary>
        public FilterResult GetFilterResult(string nodeAddress)
        {
            //User's filter lists take prescedence. 
            FilterResult filterAction = myList.GetFilterResult(nodeAddress);

            if (filterAction.RuleAction == FilterRuleAction.Unspecified)
            {
                // AsOrdered keeps the lists in name order, so the earliest list with an explicit
                // action wins.
                FilterResult result = filterLists.AsParallel().AsOrdered().Select(i => i.GetFilterResult(nodeAddress)).FirstOrDefault(j => j.RuleAction.IsExplicitRuleAction());
                
                // FirstOrDefault yields null when no managed list returned an explicit action,
                // including when none are loaded.
                if (result == null)
                {
                    filterAction.FilterName = "";
                    filterAction.FilterId = "";
                    filterAction.SpecificFilterSet = false;
                }
                else
                {
                    return result;
                }
            }


            return filterAction;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void LoadFilterLists(List<FilterListSettings> filterListSettings)
        {

            Logger.Debug("Loading filter lists.");
            // The list set is rebuilt from the files on disk on every call and put in place at
            // the end, so lookups go on with the old set meanwhile. The Synchronized attribute
            // stops two reloads from interleaving.
            List<FilterList> newFilterLists = new List<FilterList>();
            DirectoryInfo listsDir = new DirectoryInfo(Constants.LISTS_DIR);

            // With a missing directory or null settings, the managed set ends up empty and the
            // user's list is not reloaded.
            if (listsDir.Exists && filterListSettings != null)
            {

                //Order by name. 
                foreach(FileInfo f in listsDir.GetFiles("*.list").OrderBy(i => i.Name).ToArray())
                {
                    FilterList fl = new FilterList(f);
                    if (fl.LoadList())
                    {
                        // Files are visited in name order, so when two files share a ListID the
                        // one whose name sorts first is kept.
                        if (newFilterLists.Count(i => i.ListID.Equals(fl.ListID)) > 0)
                        {
                            Logger.Error(string.Format("Failed to load filter list {0}. There is already a loaded list with the same ListID {1}.", fl.ListPath.FullName, fl.ListID));
                            continue;
                        }

                        FilterListSettings settings = filterListSettings.FirstOrDefault(i => i.ListID.Equals(fl.ListID));
                        // A list with settings that are disabled matches neither branch and is
                        // left out of the new set.
                        if (settings != null && settings.Enabled)
                        {
                            fl.Sensitivity = settings.Sensitivity;
                            fl.ListDefaultRuleAction = settings.DefaultRuleAction;
                            // Writes into the caller's settings object, so a changed friendly name
                            // in the file reaches the saved configuration.
                            settings.FriendlyName = fl.FriendlyName; //Make it more current.  
                            newFilterLists.Add(fl);
                            continue;
                        }
                        else if (settings == null)
                        {
                            // Appends to the caller's list with sensitivity 1 and the file's own
                            // defaults. The list is loaded now only if it is enabled by default.
                            filterListSettings.Add(new FilterListSettings(fl.ListID, fl.ListDefaultEnabled, 1, fl.ListDefaultRuleAction, fl.FriendlyName));
                            Logger.Info(string.Format("New filter list found and loaded {0}. Default settings for this list are added to config.", fl.ListPath.FullName));
                            if (fl.ListDefaultEnabled)
                                newFilterLists.Add(fl);
                        }
                    }
                    else
                    {
                        Logger.Error(string.Format("Failed to load filter list {0}.", fl.ListPath.FullName));
                    }
                }

                //Load the user's filter list, with maximum priority.
                if (myList.LoadList())
                {
                    // The user's list always uses sensitivity 0, whatever any settings say.
                    myList.Sensitivity = 0;
                    Logger.Debug("Loaded user's filter list.");
                }
                else
                {
                    Logger.Error(string.Format("Failed to load user's filter list {0}.", myList.ListPath.FullName));
                }

                Logger.Info(string.Format("Loaded {0} managed filter lists.", newFilterLists.Count));
            }
            else
            {
                Logger.Error("Failed to load filter lists. Directory does not exist or filterListSettings was null.");
            }
            filterLists = newFilterLists;
        }

    }
}
