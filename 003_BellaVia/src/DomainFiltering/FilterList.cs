using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using BellaVia.Common;

namespace BellaVia.DomainFiltering {
	/// <summary>
	/// Holds one list file's regex and hash rules and decides the action for a domain name.
	/// </summary>
	public class FilterList {
		private FileInfo listFile;
		private int version;
		private string listID;
		private bool listDefaultEnabled;
		private int sensitivity;
		private FilterRuleAction listDefaultRuleAction;
		private string friendlyListName;
		/// <summary>
		/// Keyed by DomainHash. When several rules share a hash, the first one added is kept and
		/// later ones are dropped.
		/// </summary>
		private Dictionary<string, HashRule> hashes = new Dictionary<string, HashRule> ();
		private HashSet<RegexRule> searchStrings = new HashSet<RegexRule> ();

		public FilterList (FileInfo listFile) {
			this.listFile = listFile;
			listDefaultEnabled = true;
			listDefaultRuleAction = FilterRuleAction.NotListed;
			friendlyListName = "";
			sensitivity = 1;
		}

		public string FriendlyName {
			set {
				if (value != null && !value.Contains (';')) {
					friendlyListName = value;
				}
			}
			get {
				return friendlyListName;
			}
		}

		public string ListID {
			get {
				return listID;
			}
			set {
				if (value != null && value.Length > 0) {
					listID = value;
				}
			}
		}

		public int Version {
			get {
				return version;
			}
			set {
				if (value > 0) {
					version = value;
				}
			}
		}

		/// <summary>
		/// gets or sets the sensitivity level for the filter list.
		/// higher number will result in many rules that equal or exceed the provided number to be activated
		/// </summary>
		public int Sensitivity {
			get {
				return sensitivity;
			}
			set {
				// Negative values are ignored and the previous sensitivity is kept.
				if (value >= 0) {
					sensitivity = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets whether or not the entire list is enabled (for use if not specified granular rule is provided)
		/// </summary>
		public bool ListDefaultEnabled {
			get {
				return listDefaultEnabled;
			}
			set {
				listDefaultEnabled = value;
			}
		}

		/// <summary>
		/// Gets or sets the action to employ if filter list rule is ofund but does not have an explicit rule action
		/// </summary>
		public FilterRuleAction ListDefaultRuleAction {
			get {
				return listDefaultRuleAction;
			}
			set {
				if (value.IsExplicitRuleAction ()) {
					listDefaultRuleAction = value;
				}
			}
		}

		/// <summary>
		/// returns the hash rules of the filter list
		/// </summary>
		public List<HashRule> GetHashes () {
			return hashes.Values.ToList ();
		}

		public void SetHashes (List<HashRule> value) {
			if (value != null) {
				hashes.Clear ();
				foreach (HashRule rule in value) {
					if (!hashes.ContainsKey (rule.DomainHash)) {
						hashes.Add (rule.DomainHash, rule);
					}
				}
			}
		}

		public HashSet<RegexRule> SearchStrings {
			get {
				return searchStrings;
			}
			set {
				if (value != null) {
					searchStrings = value;
				}
			}
		}

		public FileInfo ListPath {
			get {
				return listFile;
			}
		}

		/// <summary>
		/// clears and loads destination list with the entries retrieved from the source file
		/// </summary>
		public bool LoadList () {
			// The rules are cleared before reading, so a failed load leaves the list empty or
			// partly filled.
			hashes.Clear ();
			searchStrings.Clear ();

			try {
				if (listFile.Exists) {
					using (TextReader tr = new StreamReader (listFile.FullName)) {
						// The header is "2;id;version;enabled;action;name". On an empty file
						// ReadLine returns null, Split throws, and the outer catch returns false.
						string[] header = tr.ReadLine ().Split (';');
						string lineIn = "";
						// Get General Configuration Section of File
						if (!header [0].Equals (2.ToString (CultureInfo.InvariantCulture))) {
							Logger.Error (String.Format ("Failed to load list file. File layout not supported. Path={0}", listFile.FullName));
							return false;
						}

						if (header.Length != 6) {
							Logger.Error (String.Format ("Failed to load list file. Header does not contain 6 parts. Path={0}", listFile.FullName));
							return false;
						}

						listID = header [1];
						// If parsing fails, TryParse sets version to 0.
						Int32.TryParse (header [2], out version);
						listDefaultEnabled = header [3].Equals ("1");
						// Enum.Parse accepts the numeric form that SaveList writes, for example
						// "3" for Block.
						listDefaultRuleAction = (FilterRuleAction)Enum.Parse (typeof (FilterRuleAction), header [4]);
						friendlyListName = header [5];

						while ((lineIn = tr.ReadLine ()) != null) {
							try {
								if (!lineIn.StartsWith ("#")) { //If this line is a comment, then do not try to parse the rest
									// The first field holds four single characters: enabled,
									// action, sensitivity and type. For example "1310" means
									// enabled, Block, sensitivity 1, Regex.
									if (lineIn.Count (i => i == ';') >= 2) {
										string[] entry = lineIn.Split (';');
										bool entryEnabled = entry [0] [0].Equals ('1');
										FilterRuleAction ruleAction = (FilterRuleAction)Enum.Parse (typeof (FilterRuleAction), entry [0] [1].ToString ());
										int sensitivity = int.Parse (entry [0] [2].ToString (CultureInfo.InvariantCulture));
										FilterRuleType entryType = (FilterRuleType)Enum.Parse (typeof (FilterRuleType), entry [0] [3].ToString ());

										if (entryType == FilterRuleType.Hash) {
											// Lines without exactly three fields are skipped
											// without being logged.
											if (entry.Length == 3) {
												int labels = int.Parse (entry [1]);
												string hash = entry [2];
												HashRule newHashRule = new HashRule (entryEnabled, sensitivity, labels, hash, ruleAction);
												if (!hashes.ContainsKey (newHashRule.DomainHash)) {
													hashes.Add (newHashRule.DomainHash, newHashRule);
												}
											}
										} else if (entryType == FilterRuleType.Regex) {
											if (entry.Length == 3) {
												string searchString = entry [1];
												string description = entry [2];
												RegexRule newRegexRule = new RegexRule (entryEnabled, sensitivity, searchString, description, ruleAction);
												searchStrings.Add (newRegexRule);
											}
										}
									}
								}
							} catch (Exception ex) {
								// A bad line is logged and skipped, and the remaining lines still
								// load.
								Logger.Error (String.Format ("Failed to load line from filter list file. Path={0}, Line={1}", listFile.FullName, lineIn), ex);
							}
						}
					}
					Logger.Debug (String.Format ("Successfully loaded list file. Path={0}", listFile.FullName));
					return true;
				} else {
					Logger.Error (String.Format ("Failed to load list file. File does not exist. Path={0}", listFile.FullName));
					return false;
				}
			} catch (Exception ex) {
				Logger.Error (String.Format ("Failed to load list file. Path={0}", listFile.FullName), ex);
				return false;
			}
		}

		/// <summary>
		/// Saves a filter list to file in a format that is both human editable and can be parsed by the filter
		/// list logic component.
		/// </summary>
		/// <returns>True if successful.</returns>
		public bool SaveList () {
			try {
				// The whole file is rewritten, with regex rules first and hash rules after them.
				using (TextWriter tw = new StreamWriter (listFile.FullName, false)) {
					// Header
					tw.WriteLine (2 + ";" + listID + ";" + version + ";" + (listDefaultEnabled ? "1" : "0") + ";" + (byte)listDefaultRuleAction + ";" + friendlyListName);

					// Each flag is read back as one character, so a rule's sensitivity survives a
					// save and load only if it is between 0 and 9.
					searchStrings.ToList ().ForEach (i => tw.WriteLine ((i.EnabledRule ? "1" : "0") + ((byte)i.RuleAction).ToString () + i.MinSensitivity + (byte)FilterRuleType.Regex + ";" + i.SearchString + ";" + i.FriendlyName));
					foreach (HashRule hashRule in GetHashes ()) {
						tw.WriteLine ((hashRule.EnabledRule ? "1" : "0") + ((byte)hashRule.RuleAction).ToString () + hashRule.MinSensitivity + (byte)FilterRuleType.Hash + ";" + hashRule.Labels + ";" + hashRule.DomainHash);
					}

					tw.Flush ();
					tw.Close ();
				}
				Logger.Debug (String.Format ("Successfully saved list file. Path={0}", listFile.FullName));
				return true;
			} catch (Exception ex) {
				Logger.Error (String.Format ("Unable to save list file. Path={0}", listFile.FullName), ex);
				return false;
			}
		}

		/// <summary>
		/// Returns a FilterResult for the provided node
		/// </summary>
		/// <param name="nodeAddress"></param>
		public FilterResult GetFilterResult (string nodeAddress) {
			// Regex rules are checked before hash rules, and the first match decides the result.
			SHA1Managed sha = new SHA1Managed ();
			FilterResult fResult = new FilterResult ();
			fResult.FilterName = friendlyListName;
			fResult.FilterId = listID;
			fResult.SpecificFilterSet = true;

			// bail out if the parameter is not valid.
			if (nodeAddress != null && nodeAddress.Length > 0) {
				// Get regex rule result
				RegexRule rRule = searchStrings.AsParallel ().FirstOrDefault (i => i.EnabledRule && i.RuleAction != FilterRuleAction.NotListed &&
					i.MinSensitivity <= sensitivity && i.SearchStringRegex.IsMatch (nodeAddress));

				if (rRule != null) {
					// A Default action takes the list's default action, which can only be an
					// explicit one.
					if (rRule.RuleAction == FilterRuleAction.Default) {
						fResult.RuleAction = listDefaultRuleAction;
					} else {
						fResult.RuleAction = rRule.RuleAction;
					}
					return fResult;
				} else {
					// Get hash rue result by preparing the DNS name hashes for each label in the DNS name
					string[] nodeparts = nodeAddress.Split ('.');
					string[] base64Hashes = new string[nodeparts.Length];

					// Get all sub-labels of nodeAddress
					for (int i = 0; i < nodeparts.Length; i++) {
						string hostTryString = "";
						for (int j = i; j < nodeparts.Length; j++) {
							if (j != nodeparts.Length - 1) {
								hostTryString += nodeparts [j] + ".";
							} else {
								hostTryString += nodeparts [j];
							}
						}
						// The salted text must match the one used to build the hashes in list
						// files; changing it stops every hash rule from matching.
						base64Hashes [ (nodeparts.Length - 1) - i ] = Convert.ToBase64String (sha.ComputeHash (System.Text.Encoding.ASCII.GetBytes ("Helium9872" + hostTryString)));
					}

					// Filter only the hashed names that have an entry in the filter list
					for (int i = 1; i <= nodeparts.Length; i++) {
						HashRule hRule = hashes.ContainsKey (base64Hashes [ i - 1 ]) ? hashes [ base64Hashes [ i - 1 ] ] : null;
						if (hRule != null && hRule.Labels == i && hRule.EnabledRule && hRule.RuleAction != FilterRuleAction.NotListed &&
							hRule.MinSensitivity <= sensitivity) {
							// Check if hash rule has an explicit value or if the list default should be applied.
							if (hRule.RuleAction == FilterRuleAction.Default) {
								fResult.RuleAction = listDefaultRuleAction;
							} else {
								fResult.RuleAction = hRule.RuleAction;
							}
							return fResult;
						}
					}
					// If hash lookup succeeded, then this line will not be executed
				}
			}
			// Reached when the name is null or empty or when no rule matches.
			fResult.RuleAction = FilterRuleAction.NotListed;
			return fResult;
		}
	}
}
