/*
 * Holds one domain rule list in memory, loads it from and saves it to a semicolon-separated text
 * file in the lists folder, and decides whether a host name is exempt, blocked or not listed. A
 * rule is either a lowercase search string with an optional "*" at its start or end, or a Base64
 * SHA-1 hash of a salted domain suffix, grouped by that suffix's label count. LoadList clears and
 * refills the four rule sets that IsListed reads. IsListed checks exemptions before blocks, so a
 * name that matches an exemption is never reported as blocked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BellaVia.Common;

namespace BellaVia.DomainAccess
{
	public class AccessList
	{
		private string friendlyName;
		private string UID;
		private int version;
		/// <summary>
		/// Counts every Blocked result from IsListed since construction and is returned by
		/// GetListHits. LoadList does not reset it.
		/// </summary>
		private int listBlockHit;
		private SHA1Managed sha1 = new SHA1Managed();

		/// <summary>
		/// Keys are the label count of the hashed suffix, read from a hash line's third field. For
		/// example, key 2 holds hashes of two-label names such as "b.com".
		/// </summary>
		private Dictionary<int, HashSet<string>> exemptionListHashes = new Dictionary<int, HashSet<string>>();
		/// <summary>
		/// LoadList stores these search strings in lowercase.
		/// </summary>
		private HashSet<string> exemptionListSearchStrings = new HashSet<string>();
		private Dictionary<int, HashSet<string>> blockListHashes = new Dictionary<int, HashSet<string>>();
		private HashSet<string> blockListSearchStrings = new HashSet<string>();

		/// <summary>
		/// The version starts at 0 and every rule set starts empty until LoadList fills them.
		/// </summary>
		public AccessList(AccessListInfo listInfo)
		{
			this.friendlyName = listInfo.FriendlyName;
			this.UID = listInfo.ListID;
			this.version = 0;
			this.listBlockHit = 0;
		}

		public Dictionary<int, HashSet<string>> ExemptionListHashes
		{
			get { return this.exemptionListHashes; }
			// This setter and the other rule-set setters ignore null, so IsListed and LoadList can
			// always use the sets without a null check.
			set
			{
				if (value != null)
				{
					this.exemptionListHashes = value;
				}
			}
		}

		public HashSet<string> ExemptionListSearchStrings
		{
			get { return this.exemptionListSearchStrings; }
			set
			{
				if (value != null)
				{
					this.exemptionListSearchStrings = value;
				}
			}
		}

		public Dictionary<int, HashSet<string>> BlockListHashes
		{
			get { return this.blockListHashes; }
			set
			{
				if (value != null)
				{
					this.blockListHashes = value;
				}
			}
		}

		public HashSet<string> BlockListSearchStrings
		{
			get { return this.blockListSearchStrings; }
			set
			{
				if (value != null)
				{
					this.blockListSearchStrings = value;
				}
			}
		}

		/// <summary>
		/// A list's file is "&lt;UID&gt;.list" inside the lists folder.
		/// </summary>
		public static string GetListPath(string UID) { return Path.Combine(Constants.LISTS_DIR, UID + ".list"); }

		/// <summary>
		/// Returns true only when the file exists and its header is valid. When the UID is set, all
		/// rule sets are cleared first, so a missing or rejected file leaves the list empty.
		/// </summary>
		public bool LoadList()
		{
			if (UID == null || UID.Length == 0)
			{
				Logger.Log(LogLevel.ERROR, this, "LoadList", "Failed to load list file. UID not set.");
				return false;
			}

			exemptionListHashes.Clear();
			exemptionListSearchStrings.Clear();
			blockListHashes.Clear();
			blockListSearchStrings.Clear();

			string fullFilePath = GetListPath(UID);
			TextReader tr = null;
			try
			{
				// Load the list file lines into a list
				if (new FileInfo(fullFilePath).Exists)
				{
					tr = new StreamReader(fullFilePath);
					// An empty file gives a null first line, and the exception that follows is
					// logged by the outer catch, which returns false.
					string line = tr.ReadLine();
					string[] headerBlock = line.Split(';');
					string lineOfText = "";

					//Check list version
					if (line.Length < 3 || headerBlock[0][0] != Constants.LIST_FILE_LAYOUT_VERSION_SUPPORTED)
					{
						tr.Dispose();
						Logger.Log(LogLevel.ERROR, this, "LoadList", "Failed to load list file. Header too small. Path=" + fullFilePath);
						return false;
					}
					if (headerBlock.Length != 2)
					{
						tr.Dispose();
						Logger.Log(LogLevel.ERROR, this, "LoadList",
										"Failed to load list file. Header does not contain 2 parts. Path=" + fullFilePath);
						return false;
					}
					// If the second header part is not a number, TryParse leaves the version at 0.
					int.TryParse(headerBlock[1], out version); // Version

					while ((lineOfText = tr.ReadLine()) != null)
					{
						// The empty catch below skips any line that fails to parse, so one bad
						// rule does not stop the remaining lines from loading.
						try
						{
							if (!lineOfText.StartsWith("#")) // Comment
							{
								// Lines with fewer than two separators are ignored.
								if (lineOfText.Count(i => i == ';') >= 2)
								{
									string[] data = lineOfText.Split(';');
									// Enum.Parse accepts either a member name or its number, and
									// SaveList writes numbers. An unknown value throws, and that
									// line is skipped.
									RuleType ruleType = (RuleType)Enum.Parse(typeof(RuleType), data[0]);
									RuleEncodingType encodingType = (RuleEncodingType)Enum.Parse(typeof(RuleEncodingType), data[1]);
									if (encodingType == RuleEncodingType.SearchString)
									{
										// A search-string line needs exactly three fields and a
										// non-empty pattern, so a pattern that contains ';' splits
										// into more fields and is dropped.
										if (data.Length == 3 && data[2].Length > 0)
										{
											string searchString = data[2].ToLower(); //<-- allows case insensitive string search
											if (ruleType == RuleType.Block)
											{
												blockListSearchStrings.Add(searchString);
											}
											else if (ruleType == RuleType.Exemption)
											{
												exemptionListSearchStrings.Add(searchString);
											}
										}
									}
									else if (encodingType == RuleEncodingType.Hash)
									{
										// A hash line has four fields: rule type, encoding, label
										// count and Base64 hash.
										if (data.Length == 4)
										{
											// A label count that is not a number throws here, and
											// the line is skipped.
											int domainBlockSize = int.Parse(data[2]);
											string domainHash = data[3];
											if (ruleType == RuleType.Block)
											{
												if (!blockListHashes.ContainsKey(domainBlockSize))
												{
													blockListHashes.Add(domainBlockSize, new HashSet<string>());
												}
												blockListHashes[domainBlockSize].Add(domainHash);
											}
											else if (ruleType == RuleType.Exemption)
											{
												if (!exemptionListHashes.ContainsKey(domainBlockSize))
												{
													exemptionListHashes.Add(domainBlockSize, new HashSet<string>());
												}
												exemptionListHashes[domainBlockSize].Add(domainHash);
											}
										}
									}
								}
							}
						}
						catch
						{
						}
					}
					tr.Close();
					tr.Dispose();
					Logger.Log(LogLevel.TRACE, this, "LoadList", "Successfully loaded list file. Path=" + fullFilePath);
					return true;
				}
				Logger.Log(LogLevel.WARN, this, "LoadList", "Failed to load list file. File does not exist. Path=" + fullFilePath);
				return false;
			}
			catch (Exception ee)
			{
				Logger.Log(LogLevel.ERROR, this, "LoadList", "Unable to load list file. Path=" + fullFilePath + ". Error: " + ee.ToString());
				return false;
			}
			finally
			{
				if (tr != null)
					tr.Dispose();
			}
		}

		/// <summary>
		/// Overwrites the list file with a header and then one line per rule, in the layout
		/// LoadList reads. Search strings are written sorted, and hashes are written in dictionary
		/// order. Failures are logged and return false.
		/// </summary>
		public bool SaveList()
		{
			string fullFilePath = Path.Combine(Constants.LISTS_DIR, UID + ".list");
			try
			{
				using (TextWriter tw = new StreamWriter(fullFilePath, false))
				{
					// The header is the layout character, ';' and the version, for example "1;7".
					tw.WriteLine(Constants.LIST_FILE_LAYOUT_VERSION_SUPPORTED + ";" + version); //Header

					//Block string list
					blockListSearchStrings.OrderBy(i => i).ToList().ForEach(i =>
						{
							tw.WriteLine((byte)RuleType.Block + ";" + (byte)RuleEncodingType.SearchString + ";" + i);
						});
					//Exemption string list
					exemptionListSearchStrings.OrderBy(i => i).ToList().ForEach(i =>
					{
						tw.WriteLine((byte)RuleType.Exemption + ";" + (byte)RuleEncodingType.SearchString + ";" + i);
					});

					//Block hash list
					foreach (var item in blockListHashes)
					{
						foreach (var domHash in item.Value)
						{
							tw.WriteLine((byte)RuleType.Block + ";" + (byte)RuleEncodingType.Hash + ";" + item.Key + ";" + domHash);
						}
					}
					//Exemption hash list
					foreach (var item in exemptionListHashes)
					{
						foreach (var domHash in item.Value)
						{
							tw.WriteLine((byte)RuleType.Exemption + ";" + (byte)RuleEncodingType.Hash + ";" + item.Key + ";" + domHash);
						}
					}

					tw.Flush();
				}
				Logger.Log(LogLevel.TRACE, this, "SaveList", "Successfully saved list file. Path=" + fullFilePath);
				return true;
			}
			catch (Exception ee)
			{
				Logger.Log(LogLevel.ERROR, this, "SaveList", "Unable to save list file. Path=" + fullFilePath + " Error: " + ee.ToString());
				return false;
			}
		}

		public string FriendlyName
		{
			get { return friendlyName; }
			set
			{
				// A value that is null or contains ';' is ignored and the old name is kept.
				if (value != null && !value.Contains(';'))
				{
					friendlyName = value;
				}
			}
		}
		public string ListID
		{
			get { return UID; }
			set
			{
				// A value that is null or contains ';' is ignored. The ID becomes the list's file
				// name.
				if (value != null && !value.Contains(';'))
				{
					UID = value;
				}
			}
		}
		public int Version
		{
			get { return version; }
			set
			{
				// Zero and negative values are ignored.
				if (value > 0)
				{
					version = value;
				}
			}
		}

		/// <summary>
		/// A null or empty name returns NotListed without touching the hit counter.
		/// </summary>
		public AccessListResult IsListed(string nodeAddress)
		{
			if (nodeAddress != null && nodeAddress.Length > 0)
			{
				// For "a.b.com" the labels are "a", "b" and "com", and the loop below hashes
				// "a.b.com", "b.com" and "com".
				string[] nodeBlockArray = nodeAddress.Split('.');
				string[] lookupHashes = new string[nodeBlockArray.Length];

				//Hash each block in the host routine to check lists
				for (int i = 0; i < nodeBlockArray.Length; i++)
				{
					string domBlock = "";
					for (int j = i; j < nodeBlockArray.Length; j++)
					{
						if (j != nodeBlockArray.Length - 1)
						{
							domBlock += nodeBlockArray[j] + ".";
						}
						else
						{
							domBlock += nodeBlockArray[j];
						}
					}
					// Each hash is stored by label count minus one: "a.b.com" goes to index 2,
					// "b.com" to 1 and "com" to 0. The salt prefix must match the one the hash
					// rules were built with, or no hash rule can ever match.
					// The DNS server looks names up on several threads at once, and one hash object
					// must not compute two hashes at the same time.
					lock (sha1)
					{
						lookupHashes[nodeBlockArray.Length - 1 - i] = Convert.ToBase64String(sha1.ComputeHash(System.Text.Encoding.ASCII.GetBytes(Constants.DOMAIN_HASH_KEY + domBlock)));
					}
				}

				//Exemption Check Step 1: by hash
				for (int i = 1; i <= nodeBlockArray.Length; i++)
				{
					if (exemptionListHashes.ContainsKey(i) && exemptionListHashes[i].Contains(lookupHashes[i - 1]))
					{
						return AccessListResult.Exempt; //Exemption hit, return not blocked
					}
				}
				//Exemption Check Step 2: by string match
				if (exemptionListSearchStrings.Any(i => testMatchSearchString(nodeAddress, i)))
				{
					return AccessListResult.Exempt; //Exemption hit, return not blocked
				}

				//Block Check Step 1: by hash
				for (int i = 1; i <= nodeBlockArray.Length; i++)
				{
					if (blockListHashes.ContainsKey(i) && blockListHashes[i].Contains(lookupHashes[i - 1]))
					{
						// Only Blocked results are counted. Exempt and NotListed results are not.
						listBlockHit++; //Block hit, count and return blocked
						return AccessListResult.Blocked;
					}
				}
				//Block Check Step 2: by string match
				if (blockListSearchStrings.Any(i => testMatchSearchString(nodeAddress, i)))
				{
					listBlockHit++; //Block hit, count and return blocked
					return AccessListResult.Blocked;
				}
			}
			return AccessListResult.NotListed;
		}

		/// <summary>
		/// "*ads*" matches any name containing "ads", "ads*" matches names starting with "ads", and
		/// "*.example.com" matches "x.example.com" but not "example.com". A pattern with no '*'
		/// must equal the name. LoadList never stores an empty pattern, which would fail on the
		/// first character check.
		/// </summary>
		private bool testMatchSearchString(string url, string searchString)
		{
			bool prefix = searchString[0] == '*';
			bool postfix = searchString[searchString.Length - 1] == '*';
			if (prefix && postfix)
			{
				// A lone "*" is both, and matches every name.
				return url.Contains(searchString.Substring(1, Math.Max(0, searchString.Length - 2)));
			}
			if (!prefix && postfix)
			{
				return url.StartsWith(searchString.Substring(0, searchString.Length - 1));
			}
			if (prefix && !postfix)
			{
				return url.EndsWith(searchString.Substring(1));
			}
			return url.Equals(searchString);
		}

		/// <summary>
		/// Returns the number of Blocked results recorded by IsListed.
		/// </summary>
		public int GetListHits() { return listBlockHit; }
	}
}
