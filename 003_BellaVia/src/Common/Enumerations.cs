using System.Text.RegularExpressions;

namespace BellaVia.Common {
	/// <summary>
	/// This enum contains the set of actions for how domains lookups are handled
	/// </summary>
	public enum FilterRuleAction {
		/// <summary>
		/// The numeric values are written to list files as single digits, so reordering or
		/// renumbering changes the meaning of saved lists.
		/// </summary>
		NotListed = 0,
		Default,
		Exempt,
		Block,
		ExemptAndNotify,
		BlockAndNotify,
		Notify
	}
	/// <summary>
	/// This enum contains the types of filter rules
	/// </summary>
	public enum FilterRuleType {
		/// <summary>
		/// Written as the fourth character of each rule line; Hash rules carry a label count, Regex
		/// rules carry a pattern.
		/// </summary>
		Regex = 0,
		Hash = 1
	}

	public enum ControlCenterStartupTask {
		None = 0,
		GotoTab,
		NeverBlockDomain,
		RunAfterSetup
	}

	public enum ControlCenterWelcomeTask {
		None = 0,
		GetStarted,
		Filters,
		Subscription,
		Quit
	}

	public enum ControlCenterMainWindowTab {
		Home = 0,
		Filters,
		Subscription,
		History,
		Settings
	}

	public enum Period {
		Hour = 0,
		Day,
		Month
	}

	public enum SubscriptionState {
		NoSubscriptionAvailable = 0,
		Expired,
		Valid
	}

	/// <summary>
	/// Zero is the default member, so an unset rule value reads as an exemption rather than a
	/// block.
	/// </summary>
	public enum RuleType {
		Exemption = 0,
		Block
	}

	public enum RuleEncodingType {
		SearchString = 0,
		Hash
	}

	public enum UpdateTrack {
		acc = 0,
		prod
	}

	public enum OperationalState {
		Disabled = 0,
		WaitingForNetwork,
		Operational
	}

	public enum LogLevel {
		/// <summary>
		/// Levels rise with severity, so a threshold compare keeps this order and these values.
		/// </summary>
		TRACE = 0, DEBUG = 1, INFO = 2, WARN = 3, ERROR = 4, FATAL = 5
	}

}
