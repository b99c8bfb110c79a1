/*
 * Decides whether a domain is blocked by asking the loaded access lists first and a heuristic
 * dynamic blocker second. LoadAccessLists keeps only enabled lists whose load succeeds. IsBlocked
 * queries every list in parallel and picks by precedence: any exemption beats any block, and any
 * list block beats the dynamic check. The dynamic blocker runs only when no list matches, and its
 * sensitivity can be changed after construction.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace BellaVia.DomainAccess
{
	public class DomainAccessManager
	{
		private List<AccessList> accessLists;
		private DynamicBlocker dynBlocker;

		public DomainAccessManager(Common.DynamicBlockerSensitivityThreshold sensitivityLevel)
		{
			accessLists = new List<AccessList>();
			dynBlocker = new DynamicBlocker(sensitivityLevel);
		}

		public AccessList GetMyAccessList()
		{
			// Returns null when no loaded list has the ID "my", for example when it is disabled or
			// did not load.
			return accessLists.Where(i => i.ListID.Equals("my")).FirstOrDefault();
		}

		public BlockingResult IsBlocked(string nodeAddress, IPAddress myDnsServer)
		{
			var res = new BlockingResult();
			// Keys are friendly names, so two loaded lists that share a name make ToDictionary
			// throw.
			var results = accessLists.AsParallel().ToDictionary(i => i.FriendlyName, i => i.IsListed(nodeAddress));
			if (results.Any(i => i.Value == Common.AccessListResult.Exempt))
			{
				res.Result = Common.AccessListResult.Exempt;
				res.Reason = "Exempt from blocking";
			}
			else if (results.Any(i => i.Value == Common.AccessListResult.Blocked))
			{
				res.Result = Common.AccessListResult.Blocked;
				// Only one blocking list is named, even when several match.
				res.Reason = "Listed in " + results.Where(i => i.Value == Common.AccessListResult.Blocked).First().Key;
			}
			else if (dynBlocker.IsBlocked(nodeAddress, myDnsServer))
			{
				res.Result = Common.AccessListResult.Blocked;
				res.Reason = "Blocked by Dynamic Blocker";
			}
			else
			{
				res.Result = Common.AccessListResult.NotListed;
				res.Reason = "";
			}
			return res;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void LoadAccessLists(List<AccessListInfo> accessListSettings)
		{
			Common.Logger.Log(Common.LogLevel.TRACE, this, "LoadAccessLists", "Loading access lists.");

			// The lists are loaded aside and then put in place at once, so lookups on other
			// threads go on with the old set until the new one is complete.
			var newAccessLists = new List<AccessList>();

			// Without the lists directory the set becomes empty, which leaves only the dynamic
			// blocker.
			if (new DirectoryInfo(Common.Constants.LISTS_DIR).Exists)
			{
				foreach (var item in accessListSettings)
				{
					var newAccessList = new AccessList(item);
					if (item.Enabled)
						if (newAccessList.LoadList())
							newAccessLists.Add(newAccessList);
				}
			}
			accessLists = newAccessLists;

			Common.Logger.Log(Common.LogLevel.TRACE, this, "LoadAccessLists", "Loaded " + accessLists.Count + " access lists.");
		}

		public void SetRiskThresholdDynamicBlocker(Common.DynamicBlockerSensitivityThreshold riskThreshold)
		{
			dynBlocker.SetRiskThreshold(riskThreshold);
			Common.Logger.Log(Common.LogLevel.TRACE, this, "SetRiskThresholdDynamicBlocker", "Risk threshold for Dynamic Blocker set to " + Enum.GetName(typeof(Common.DynamicBlockerSensitivityThreshold), riskThreshold));
		}
	}
}
