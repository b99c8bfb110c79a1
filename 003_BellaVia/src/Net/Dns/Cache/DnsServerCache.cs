using BellaVia.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BellaVia.Net.Dns.Cache
{
    /// <summary>
    /// Answers keyed on the question's name, type and class. An answer lives for the smallest TTL
    /// of its answer records; one without answer records lives for its SOA's minimum, and one with
    /// neither is not kept. Members marked Synchronized lock on this instance.
    /// </summary>
    public class DnsServerCache
    {
        private int maxCacheSize;

        private int maintainTopQueriesFresh;

        private Dictionary<string, DnsServerCacheEntry> entries = new Dictionary<string, DnsServerCacheEntry>();

        /// <param name="maxCacheSize">Most entries kept; 0 caches nothing.</param>
        /// <param name="maintainTopQueriesFresh">How many of the most asked entries maintenance
        /// asks for again before they expire.</param>
        public DnsServerCache(int maxCacheSize, int maintainTopQueriesFresh)
        {
            this.maxCacheSize = maxCacheSize;
            this.maintainTopQueriesFresh = maintainTopQueriesFresh;
        }

        public void Add(DnsQuestion question, DnsMessage response)
        {
            store(question, response, 0);
        }

        /// <summary>
        /// Returns the entry, or null when there is none or it has expired.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public DnsServerCacheEntry Get(DnsQuestion question)
        {
            string key = getKey(question);
            DnsServerCacheEntry entry;
            if (!entries.TryGetValue(key, out entry))
            {
                return null;
            }
            if (entry.Expires <= DateTime.Now)
            {
                entries.Remove(key);
                return null;
            }
            entry.Hits++;
            return entry;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Clear()
        {
            entries.Clear();
        }

        /// <summary>
        /// Drops expired entries, then asks the client again for those of the most asked entries
        /// that would expire before the next maintenance.
        /// </summary>
        public void DoMaintenance(int intervalSeconds, DnsClient client)
        {
            List<DnsServerCacheEntry> refresh;
            lock (this)
            {
                DateTime now = DateTime.Now;
                foreach (string key in entries.Where(i => i.Value.Expires <= now).Select(i => i.Key).ToList())
                {
                    entries.Remove(key);
                }
                refresh = entries.Values.OrderByDescending(i => i.Hits).Take(maintainTopQueriesFresh)
                    .Where(i => i.Expires <= now.AddSeconds(intervalSeconds)).ToList();
            }

            // The lookups run outside the lock, so queries are not held up by them.
            foreach (DnsServerCacheEntry entry in refresh)
            {
                DnsMessage response = client.Resolve(entry.Question.Name, entry.Question.RecordType, entry.Question.RecordClass);
                if (response != null)
                {
                    store(entry.Question, response, entry.Hits);
                }
            }

            Logger.Log(LogLevel.TRACE, this, "DoMaintenance", "Refreshed " + refresh.Count + " cache entries. Entries: " + entries.Count);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void store(DnsQuestion question, DnsMessage response, int hits)
        {
            int timeToLive = getTimeToLive(response);
            if (maxCacheSize <= 0 || timeToLive <= 0)
            {
                return;
            }

            string key = getKey(question);
            DnsServerCacheEntry existing;
            if (entries.TryGetValue(key, out existing))
            {
                hits = Math.Max(hits, existing.Hits);
            }
            else if (entries.Count >= maxCacheSize)
            {
                // An expired entry goes first, else the least asked; among equals, the one that
                // expires first.
                DateTime now = DateTime.Now;
                DnsServerCacheEntry leastAsked = entries.Values.OrderBy(i => i.Expires > now).ThenBy(i => i.Hits).ThenBy(i => i.Expires).First();
                entries.Remove(getKey(leastAsked.Question));
            }

            entries[key] = new DnsServerCacheEntry(question, response, DateTime.Now.AddSeconds(timeToLive), hits);
        }

        private static int getTimeToLive(DnsMessage response)
        {
            if (response.AnswerRecords.Count > 0)
            {
                return response.AnswerRecords.Min(i => Math.Max(0, i.TimeToLive));
            }

            // A negative answer lives for the SOA's minimum, the last field of its data, and no
            // longer than the SOA record itself (RFC 2308, 5).
            DnsRecord soa = response.AuthorityRecords.FirstOrDefault(i => i.RecordType == RecordType.Soa && i.Data.Length >= 4);
            if (soa != null)
            {
                byte[] data = soa.Data;
                long minimum = ((long)data[data.Length - 4] << 24) | ((long)data[data.Length - 3] << 16) | ((long)data[data.Length - 2] << 8) | data[data.Length - 1];
                return (int)Math.Min(Math.Max(0, soa.TimeToLive), minimum);
            }
            return 0;
        }

        private static string getKey(DnsQuestion question)
        {
            return question.Name.ToLowerInvariant() + "|" + (ushort)question.RecordType + "|" + (ushort)question.RecordClass;
        }
    }
}
