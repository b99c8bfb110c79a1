/*
 * Data contract carrying one filter list's settings: its ID, enabled flag, sensitivity, default
 * rule action and display name. The constructor sets every field, and each field is exposed as a
 * serialized read-write property that does no checking.
 */
using BellaVia.Common;
using System.Runtime.Serialization;

namespace BellaVia.DomainFiltering {
	/// <summary>
	/// This class holds various attributes of a filter list which facilitates filter list management
	/// </summary>
	[DataContract (Namespace = "https://www.vendor.example/ralnoto/v2")]
	public class FilterListSettings {
		private string listID;
		private bool enabled;
		private int sensitivity;
		private FilterRuleAction defaultRuleAction;
		private string friendlyName;

		public FilterListSettings (string listID, bool enabled, int sensitivity, FilterRuleAction defaultRuleAction, string friendlyName) {
			this.listID = listID;
			this.enabled = enabled;
			this.sensitivity = sensitivity;
			this.defaultRuleAction = defaultRuleAction;
			this.friendlyName = friendlyName;
		}

		[DataMember]
		public string ListID {
			get {
				return listID;
			}
			set {
				listID = value;
			}
		}

		[DataMember]
		public bool Enabled {
			get {
				return enabled;
			}
			set {
				enabled = value;
			}
		}

		[DataMember]
		public int Sensitivity {
			get {
				return sensitivity;
			}
			set {
				sensitivity = value;
			}
		}

		[DataMember]
		public FilterRuleAction DefaultRuleAction {
			get {
				return defaultRuleAction;
			}
			set {
				defaultRuleAction = value;
			}
		}

		[DataMember]
		public string FriendlyName {
			get {
				return friendlyName;
			}
			set {
				friendlyName = value;
			}
		}
	}
}
