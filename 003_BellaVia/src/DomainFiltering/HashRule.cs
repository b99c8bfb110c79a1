/*
 * Describes a rule that matches by a stored domain hash together with a label count, and takes its
 * enabled flag, sensitivity and action from the base class. Equality and hashing use DomainHash
 * alone. Two rules with the same hash but different labels or actions therefore count as equal,
 * and a hash set keeps only one of them.
 */
using System;

using BellaVia.Common;

namespace BellaVia.DomainFiltering
{
	public class HashRule : DomainFilteringRule
	{
		int labels;
        string domainHash;

        public int Labels
        {
            get { return labels; }
            set { labels = value; }
        }

        public string DomainHash
        {
            get { return domainHash; }
            set { domainHash = value; }
        }

        public HashRule (bool enabledRule, int minSensitivity, int labels, string domainHash, FilterRuleAction ruleAction)
		{
            this.EnabledRule = enabledRule;
            this.MinSensitivity = minSensitivity;

            this.Labels = labels;
            this.DomainHash = domainHash;

            this.RuleAction = ruleAction;
		}

        public override bool Equals(object value)
        {
            if (value == null || !(value is HashRule))
                return false;
            
            // Compares hash strings only. The label count, action and sensitivity do not affect
            // equality, which keeps it consistent with GetHashCode.
            return ((HashRule)value).DomainHash.Equals(this.DomainHash);
        }

        public override int GetHashCode()
        {
            return this.DomainHash.GetHashCode();
        }
    }
}
