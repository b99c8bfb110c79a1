/*
 * Extension method that says whether a FilterRuleAction is a concrete outcome rather than
 * NotListed or Default. FilterList's default-action setter relies on this check.
 */
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;

namespace BellaVia.Common {
	// <summary>
	// This class contains methods to perform common operations on Enum
	// </summary>
	public static class EnumHelperMethods {
		/// <summary>
		/// Returns true only for the five block, exempt and notify actions. NotListed, Default and
		/// any undefined numeric value return false.
		/// </summary>
		public static bool IsExplicitRuleAction (this FilterRuleAction action) {
			switch (action) {
				case FilterRuleAction.Block:
				case FilterRuleAction.BlockAndNotify:
				case FilterRuleAction.Exempt:
				case FilterRuleAction.ExemptAndNotify:
				case FilterRuleAction.Notify:
					return true;
				default:
					return false;
			}
		}
	}


}
