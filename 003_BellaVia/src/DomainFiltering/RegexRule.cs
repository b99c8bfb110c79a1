using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using BellaVia.Common;

namespace BellaVia.DomainFiltering {
	/// <summary>
	/// A filtering rule that matches domain names against a regular expression
	/// </summary>
	public class RegexRule : DomainFilteringRule {
		/// <summary>
		/// searchString and searchStringRegex are only kept in step by the SearchString setter;
		/// setting SearchStringRegex directly lets them differ.
		/// </summary>
		private string searchString;
		private Regex searchStringRegex;

		public Regex SearchStringRegex {
			get {
				return searchStringRegex;
			}
			set {
				searchStringRegex = value;
			}
		}

		/// <summary>
		/// The SearchString setter throws ArgumentException for an invalid pattern, so construction
		/// fails too. An empty friendly name is replaced by the search string, but a null one stays
		/// null.
		/// </summary>
		public RegexRule (bool enabledRule, int minSensitivity, string searchString, string friendlyName, FilterRuleAction ruleAction) {
			EnabledRule = enabledRule;
			MinSensitivity = minSensitivity;
			SearchString = searchString;
			FriendlyName = friendlyName;
			RuleAction = ruleAction;
			if (friendlyName != null && FriendlyName.Length == 0) {
				FriendlyName = searchString;
			}
		}

		public string SearchString {
			get { return searchString; }
			set {
				// ';' is the field separator in list files, so a pattern containing it would split
				// into extra fields when the list is loaded.
				if (value != null && !value.Contains(";") && IsValidRegexSearchString(value)) {
					searchString = value;
					SearchStringRegex = new Regex (value);
				} else {
					throw new System.ArgumentException (String.Format ("Search string {0} is not a valid regex.", value));
				}
			}
		}

		/// <summary>
		/// Check so the regex rule only matches one named host
		/// </summary>
		/// <returns></returns>
		public bool IsSingleDnsName () {
			// The prefix "^(.*\.)?" is 8 characters and "$" is 1, so a length above 9 leaves at
			// least one host character between them.
			return (searchString.Length > 9 && searchString.StartsWith (@"^(.*\.)?") && searchString.EndsWith (@"$") && Uri.CheckHostName (RegexAsSingleDomain) == UriHostNameType.Dns);
		}

		/// <summary>
		/// Returns the regex rule stripped into url without regex specific characters (meaningful if the search string is a single url)
		/// </summary>
		public string RegexAsSingleDomain {
			get {
				// Drops the 8-character prefix and the trailing "$", then unescapes dots. For
				// example "^(.*\.)?example\.com$" becomes "example.com".
				string temp = searchString.Remove (0, 8);
				return temp.Remove (temp.Length - 1).Replace (@"\.", ".");
			}
		}

		/// <summary>
		/// Determine if a search string is a valid regex
		/// </summary>
		/// <param name="candidatePattern"></param>
		/// <returns>True if valid, false if not</returns>
		public static bool IsValidRegexSearchString (string candidatePattern) {
			// A pattern counts as valid only if it compiles; any exception means invalid.
			try {
				Regex test = new Regex (candidatePattern);
				return true;
			} catch (Exception) {
			}
			return false;
		}

		/// <summary>
		/// Turns a url into regex that matches that exact url (and only it) and can be used as a regex string in a RegexRule object.
		/// </summary>
		/// <param name="url"></param>
		/// <returns>The URL converted into regex (String.Empty if the input was null or an empty string) </returns>
		public static string GetSingleDomainAsRegex (string url) {
			//Return an empty string if the given url is null or empty
			if (String.IsNullOrEmpty (url)) {
				return "";
			}

			//Take care of the actual url part of it
			string result = "^(.*\\.)?" + url.ToLower (CultureInfo.InvariantCulture).Replace (".", @"\.") + "$";

			// For example "Ads.Example.com" becomes "^(.*\.)?ads\.example\.com$", which matches
			// that name and any subdomain of it.
			return result;
		}

		/// <summary>
		/// determine if two regex rule objects are equal.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public override bool Equals (Object value) {
			// Equality uses only the search string, so a HashSet keeps just one rule per pattern
			// even when their actions differ.
			if (value == null || !(value is RegexRule)) {
				return false;
			}
			return ((value as RegexRule).searchString.Equals (searchString));
		}

		public override int GetHashCode () {
			return searchString.GetHashCode ();
		}
	}
}
