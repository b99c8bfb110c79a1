namespace BellaVia.Net.Dns.DNSRecord
{
    using System.Net;
 
    /// <summary>
    /// Base interface for records that carry an IP address.
    /// </summary>
    public interface IAddressRecord
    {
        /// <summary>
        /// Can hold either an IPv4 or an IPv6 address, so callers should check the address family.
        /// </summary>
        IPAddress Address{get;}
    }
}
