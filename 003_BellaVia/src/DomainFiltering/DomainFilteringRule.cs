/*
 * Holds the settings every filtering rule shares: an enabled flag, a minimum sensitivity value, a
 * display name and the action for a match. Derived rules such as HashRule fill these in through
 * the public properties in their own constructors, because the protected constructor sets nothing.
 */
using BellaVia.Common;

namespace BellaVia.DomainFiltering
{
    /// <summary>
    /// Base class for ListRule, RegexRule and HashRule. 
    /// </summary>
    public abstract class DomainFilteringRule
    {
        bool enabledRule = false;
        int minSensitivity = 0;
        string friendlyName = null;
        /// <summary>
        /// Until a derived constructor assigns them, a rule starts disabled, with sensitivity 0, no
        /// name and an Unspecified action.
        /// </summary>
        FilterRuleAction ruleAction = FilterRuleAction.Unspecified;

        public bool EnabledRule
        {
            get { return enabledRule; }
            set { enabledRule = value; }
        }

        public int MinSensitivity
        {
            get { return minSensitivity; }
            set { minSensitivity = value; }
        }

        public string FriendlyName
        {
            get { return friendlyName; }
            set { friendlyName = value; }
        }

        public FilterRuleAction RuleAction
        {
            get { return ruleAction; }
            set { ruleAction = value; }
        }

        protected DomainFilteringRule()
        {

        }

    }
}
