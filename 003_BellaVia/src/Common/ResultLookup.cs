/*
 * Declares shared result and setting types: access-list outcomes, an IP version selector, dynamic
 * blocker sensitivity levels, and the result of a domain lookup.
 */
namespace BellaVia.Common
{
    public enum AccessListResult
    {
        NotListed = 0,
        Exempt = 1,
        Blocked = 2,
        // IsListed does not return these two in this version.
        BlockFound = 3,
        BlockFoundAndExempted = 4
    }

    public enum IpVersion
    {
        NONE = 0,
        ALL = 1,
        IPv4 = 4,
        IPv6 = 6
    }

    public enum DynamicBlockerSensitivityThreshold
    {
        Disabled = 0,
        /// <summary>
        /// A more sensitive setting has a lower number.
        /// </summary>
        High = 4,
        Moderate = 5,
        Low = 6
    }

    public class LookupResult
    {
        public string DomainName { get; set; }
        public bool Blocked { get; set; }
        public string ProcessingDetails { get; set; }
    }
}
