using System;

namespace BellaVia.Net.Dns.Cache
{
    /// <summary>
    /// One cached answer with the time it expires and how often it has been asked for.
    /// </summary>
    public class DnsServerCacheEntry
    {
        private DnsMessage answer;

        internal DnsServerCacheEntry(DnsQuestion question, DnsMessage answer, DateTime expires, int hits)
        {
            this.Question = question;
            this.answer = answer;
            this.Expires = expires;
            this.Hits = hits;
        }

        internal DnsQuestion Question { get; private set; }

        internal DateTime Expires { get; private set; }

        internal int Hits { get; set; }

        /// <summary>
        /// Returns a copy of the stored answer, so each reply can carry its own client's ID.
        /// </summary>
        public DnsMessage GetOriginalAnswer()
        {
            return DnsMessage.Parse(answer.Encode());
        }
    }
}
