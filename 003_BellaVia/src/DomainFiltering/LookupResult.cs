using System;
using System.Linq;
using BellaVia.Net.Dns.Protocol;
using BellaVia.Common;

namespace BellaVia.DomainFiltering {
	/// <summary>
	/// This class contains the result of a lookup of a filter
	/// </summary>
	public class LookupResult : IEquatable<LookupResult> {
		/// <summary>
		/// Gets or sets the time of the lookup
		/// </summary>
		public DateTime Occurrence {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the host that was looked up
		/// </summary>
		public string DomainName {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the the DNS query type of the lookup
		/// </summary>
		public string RecordType {
			get;
			set;
		}

		/// <summary>
		/// Gets the tld extrapolated from the DomainName looked up
		/// </summary>
		public string TLD {
			get {
				if (DomainName != null && DomainName.Contains (".")) {
					string[] parts = DomainName.Split ('.');
					return parts [parts.Length - 1];
				} else {
					return DomainName;
				}
			}
		}

		/// <summary>
		/// Gets or sets the result of the lookup up
		/// </summary>
		public FilterResult FilterResult {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the whether or not the lookup resulted in a hit from the local cache
		/// </summary>
		public bool FromLocalCache {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the whether or not the lookup resulted in a live DNS query
		/// </summary>
		public bool FromResolver {
			get;
			set;
		}

		/// <summary>
		/// Public parameterless constructor to make class XML serializable
		/// </summary>
		public LookupResult () { }

		/// <summary>
		/// determine if two lookup result objects are equal.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public override bool Equals (Object value) {
			if (value == null || !(value is LookupResult)) {
				return false;
			}
			LookupResult inValue = (value as LookupResult);

			// Equality uses only DomainName and RuleAction. This throws if either object's
			// DomainName or FilterResult is null.
			return (inValue.DomainName.Equals (DomainName) && (inValue.FilterResult.RuleAction == FilterResult.RuleAction));
		}

		public bool Equals (LookupResult other) {
			if (other == null) {
				return false;
			}
			return (other.DomainName.Equals (DomainName) && (other.FilterResult.RuleAction == FilterResult.RuleAction));
		}

		public override int GetHashCode () {
			// Uses the same two fields as Equals, so equal results get equal hash codes.
			return DomainName.GetHashCode () + FilterResult.RuleAction.GetHashCode ();
		}
	}
}
