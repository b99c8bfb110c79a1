namespace BellaVia.Net.Dns.DNSRecord
{
    using System;

    /// <summary>
    /// Digest Type
    /// </summary>
    public enum DnsSecDigestType : byte
    {
        /// <summary>
        /// SHA-1
        /// </summary>
        Sha1 = 1,
        /// <summary>
        /// SHA-256
        /// </summary>
        Sha256 = 2
    }
}
