/*
 * Models one domain rule: a search string whose leading and trailing '*' mark how a URL is
 * matched, plus an always-block or never-block action. SetSearchString builds that wildcard form
 * from a rule name and URL, and GetFilterRule and GetFriendlySearchStringDescription read the rule
 * back from the asterisks.
 */
using System.Collections.Generic;

namespace EvviTia
{
    public class MyDomainListItem
    {
        /// <summary>
        /// These are the exact, case-sensitive strings SetSearchString compares against and
        /// GetFilterRule returns.
        /// </summary>
        public static List<string> FilterRules = new List<string>(new string[] { "matching", "ending with", "starting with", "containing" });

        public const string ActionNotSpecified = "Not Specified";
        public const string ActionNeverBlock = "Never Block";
        public const string ActionAlwaysBlock = "Block All";
	
		public string DisplayDomain { get; set; }
        public List<string> ActionOptions { get; set; }
        public string SelectedAction { get; set; }
		public string SearchString { get; set; }
        public int SortOrder { get; set; }
        
        /// <summary>
        /// Only the two block choices are offered; ActionNotSpecified is never among the options
        /// set here.
        /// </summary>
        public static MyDomainListItem Parse(string searchString, bool block)
        {
            return new MyDomainListItem()
            {
                DisplayDomain = GetFriendlySearchStringDescription(searchString),
                SearchString = searchString,
                ActionOptions = new List<string> { ActionAlwaysBlock, ActionNeverBlock },
                SelectedAction = block ? ActionAlwaysBlock : ActionNeverBlock,
                SortOrder = 0
            };
        }

        public static string GetFriendlySearchStringDescription(string searchString)
        {
            // An empty string throws here, because both ends are indexed; a lone "*" counts as
            // starting and ending, giving "Containing ''".
            var starts = searchString[0] == '*';
            var ends = searchString[searchString.Length - 1] == '*';
            // Replace strips every asterisk, including inner ones, before quoting.
            if (starts && ends) return "Containing '" + searchString.Replace("*", "") + "'";
            else if (!starts && ends) return "Starting with '" + searchString.Replace("*", "") + "'";
            else if (starts && !ends) return "Ending with '" + searchString.Replace("*", "") + "'";
            else return "Matching '" + searchString.Replace("*", "") + "' exactly";
        }

        public string GetFilterRule()
        {
            // Shorter strings, including empty and a lone "*", are reported as "ending with"
            // without indexing.
            if(SearchString.Length < 2) return "ending with";
            
            var starts = SearchString[0] == '*';
            var ends = SearchString[SearchString.Length - 1] == '*';
            if (starts && ends) return "containing";
            else if (!starts && ends) return "starting with";
            else if (starts && !ends) return "ending with";
            else return "matching";
        }

        /// <summary>
        /// Unrecognised names, including "ending with", fall to the last branch; for example
        /// ("containing", "ads") gives "*ads*" and ("x", "ads") gives "*ads".
        /// </summary>
        public void SetSearchString(string filterAction, string url)
        {
            if (filterAction.Equals("matching")) SearchString = url;
            else if (filterAction.Equals("starting with")) SearchString = url + "*";
            else if (filterAction.Equals("containing")) SearchString = "*" + url + "*";
            else SearchString = "*" + url;
        }
    }
}
