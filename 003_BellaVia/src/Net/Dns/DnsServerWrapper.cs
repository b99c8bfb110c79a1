/*
 * Runs a local DNS forwarder on the IPv4 and IPv6 loopback addresses, and both listeners send
 * every query into one handler. A single-question query is lowercased and checked with the domain
 * access manager. A blocked name gets an NXDOMAIN reply; otherwise the reply comes from the cache
 * or from the upstream resolvers, and upstream answers are cached. Upstream failures build a
 * streak that raises ExcessFailedQueriesEvent once, until SetUpstreamResolvers resets it.
 * Counters, sampled upstream lookup times and a bounded recent-lookup history feed the statistics
 * getters. StartServer must run before queries arrive, and DoMaintenance refreshes the cache
 * through the first upstream resolver.
 */
using BellaVia.Common;
using BellaVia.DomainAccess;
using BellaVia.Net.Dns.Cache;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;

namespace BellaVia.Net.Dns
{
    public class DnsServerWrapper
    {
        #region Members

        private DnsServer server4;

        private DnsServer server6;

        private DnsServerCache cache = null;

        private List<IPAddress> recursiveDNSServers = null;

        /// <summary>
        /// Counts upstream failures in a row: a query that got no upstream answer, or a maintenance
        /// run that found the first resolver not working. It stops growing once the event has
        /// fired, and it goes back to 0 after any upstream answer or in SetUpstreamResolvers.
        /// </summary>
        private int failedConsecutiveQueries = 0;

        /// <summary>
        /// The event needs the streak to be strictly greater than this. With 3, the fourth failure
        /// makes the streak 4, and the next getRecursiveDNSServer call raises the event.
        /// </summary>
        private int maxFailedUpstreamRequests;

        private int upstreamRequestTimeout;

        /// <summary>
        /// Set only after Start returned without throwing, and cleared only after Stop did the
        /// same, so it follows the real listener state.
        /// </summary>
        private bool server4Active = false;

        private bool server6Active = false;

        private DomainAccessManager domainAccessManager;

        public event DnsEventHandler ExcessFailedQueriesEvent;

        /// <summary>
        /// Latch that keeps the event from being raised more than once per resolver list. While it
        /// is set, the failure streak is also frozen.
        /// </summary>
        private bool excessFailedQueriesEventFired = false;

        private long queriesReceived = 0;

        private long queriesAnsweredFromCache = 0;

        private long queriesAnswered = 0;

        private long queriesBlocked = 0;

        /// <summary>
        /// Exponential moving average of upstream lookup time in TimeSpan ticks (100 ns each). A
        /// value of 0 means no sample has been recorded yet.
        /// </summary>
        private double averageRecursiveLookupTicks = 0;

        /// <summary>
        /// A query is timed only when its TransactionID is divisible by this. It starts at 2 and
        /// grows by 2 with each recorded sample until it reaches 50.
        /// </summary>
        private int measurePerformanceEveryQueries = 2;

        /// <summary>
        /// Recent lookups with the newest first, trimmed to
        /// Constants.MAX_PROCESSED_DOMAIN_LOOKUP_HISTORY entries. Access goes through synchronized
        /// methods because handler threads add to it while callers read it.
        /// </summary>
        private LinkedList<LookupResult> processedDomainLookups;

        #endregion Members

        #region Ctor

        /// <summary>
        /// Both listeners are built here, but neither listens until StartServer runs.
        /// </summary>
        public DnsServerWrapper(DomainAccessManager domainAccessManager, List<IPAddress> recursiveDNSServers,
            int maxCacheSize, int serverThreadsUDP, int serverThreadsTCP, int maintainTopQueriesFresh,
            int maxFailedUpstreamRequests, int upstreamRequestTimeout)
        {
            this.cache = new DnsServerCache(maxCacheSize, maintainTopQueriesFresh);

            this.server4 = new DnsServer(IPAddress.Loopback, serverThreadsUDP, serverThreadsTCP);

            this.server6 = new DnsServer(IPAddress.IPv6Loopback, serverThreadsUDP, serverThreadsTCP);

            this.server4.QueryReceived += processQuery;

            this.server6.QueryReceived += processQuery;

            this.domainAccessManager = domainAccessManager;

            this.recursiveDNSServers = recursiveDNSServers;

            this.maxFailedUpstreamRequests = maxFailedUpstreamRequests;

            this.upstreamRequestTimeout = upstreamRequestTimeout;

            this.processedDomainLookups = new LinkedList<LookupResult>();
        }

        #endregion Ctor

        #region Methods

        /// <summary>
        /// Starts each address family on its own, so a failure on IPv6 does not undo IPv4.
        /// Exceptions are only logged, and the result is true when at least one listener is
        /// running.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool StartServer()
        {
            // Start server listening on IPv4
            try
            {
                server4.Start();
                server4Active = true;

                Logger.Log(LogLevel.INFO, this, "StartServer", "Successfully started local dns server listening on IPv4.");
            }
            catch
            {
                Logger.Log(LogLevel.WARN, this, "StartServer", "Failed to start local dns server listening on IPv4.");
            }

            // Start server listening on IPv6
            try
            {
                server6.Start();
                server6Active = true;

                Logger.Log(LogLevel.INFO, this, "StartServer", "Successfully started local dns server listening on IPv6.");
            }
            catch
            {
                Logger.Log(LogLevel.WARN, this, "StartServer", "Failed to start local dns server listening on IPv6.");
            }

            return server4Active || server6Active;
        }

        /// <summary>
        /// Only listeners marked active are stopped, and a Stop that throws leaves its flag set, so
        /// the result is false. The cache is cleared whatever happens, but the lookup history is
        /// kept; ClearCache clears both.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool StopServer()
        {
            if (server4Active)
            {
                try
                {
                    server4.Stop();
                    server4Active = false;
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.ERROR, this, "StopServer", "Unable to stop local dns server on IPv4. Error: " + ex.ToString());
                }
            }

            if (server6Active)
            {
                try
                {
                    server6.Stop();
                    server6Active = false;
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.ERROR, this, "StopServer", "Unable to stop local dns server on IPv6. Error: " + ex.ToString());
                }
            }

            // Clear the cache
            cache.Clear();

            return !server4Active && !server6Active;
        }

        /// <summary>
        /// Returns the upstream resolver at the given position, or null past the end, which ends
        /// the fallback loop. As a side effect, any call made while the streak exceeds the limit
        /// raises ExcessFailedQueriesEvent. That call runs under the instance lock, and the event
        /// is raised only when a handler is attached and the latch is clear.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private IPAddress getRecursiveDNSServer(int index)
        {
            // Check server index
            if (recursiveDNSServers.Count > index)
            {
                if (failedConsecutiveQueries > maxFailedUpstreamRequests && ExcessFailedQueriesEvent != null && !excessFailedQueriesEventFired)
                {
                    Logger.Log(LogLevel.TRACE, this, "getRecursiveDNSServer", "ExcessFailedQueriesEvent initiated. FailedQueries=" + failedConsecutiveQueries);

                    ExcessFailedQueriesEvent.Invoke();
                    excessFailedQueriesEventFired = true;
                }

                return recursiveDNSServers[index];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Handler for both listeners; whatever it puts in e.Response is sent back. The query is
        /// checked for blocking first, then against the cache, and only then sent upstream.
        /// </summary>
        private void processQuery(object sender, QueryReceivedEventArgs e)
        {
            try
            {
                // Query contains one ore more questions
                DnsMessage query = e.Query as DnsMessage;

                DnsServerCacheEntry serverCacheEntry = null;

                BlockingResult domainAccessResult;

                // With the interval at 2, a query with ID 4096 is timed. Once the interval is 10,
                // 4096 % 10 = 6 and that query is not timed.
                bool performMeasurements = query != null && query.TransactionID % measurePerformanceEveryQueries == 0;

                addQueriesReceived();

                if (query != null && query.Questions.Count == 1)
                {
                    DnsQuestion question = query.Questions[0];

                    // Gives blocking checks, cache lookups and history one form of the name: "
                    // Example.COM " becomes "example.com".
                    question.Name = question.Name.Trim().ToLower();

                    // Check if host is blocked
                    domainAccessResult = isHostBlocked(question, performMeasurements);

                    // A blocked name never reaches the cache or an upstream resolver. The query
                    // itself is turned into the NXDOMAIN reply and counted as both answered and
                    // blocked.
                    if (domainAccessResult.Result == AccessListResult.Blocked)
                    {
                        addQueriesAnswered();
                        addQueriesBlocked();
                        addProcessedDomainLookupResult(question.Name, true, domainAccessResult.Reason);

                        Logger.Log(LogLevel.TRACE, this, "ProcessQuery",
                            "Blocked request for " + GenericMethods.GetDomainPseudonym(question.Name) + ". FailedQueries=" + failedConsecutiveQueries);

                        // Send blocked answer
                        query.IsQuery = false;
                        query.ReturnCode = ReturnCode.NxDomain;

                        e.Response = query;

                        return;
                    }

                    // Check if the query is cached
                    serverCacheEntry = getCacheEntry(question);

                    // Not cached, perform a recursive lookup at the upstream resolvers
                    if (serverCacheEntry == null)
                    {
                        // Null here means the resolver that was tried gave no message, or no
                        // resolver is configured.
                        DnsMessage response = queryRecursiveResolver(question, performMeasurements);

                        // We have an answer
                        if (response != null)
                        {
                            // An NXDOMAIN from the last resolver tried is also a non-null message,
                            // so it is cached and returned like any other answer.
                            cache.Add(question, response);

                            addProcessedDomainLookupResult(question.Name, false, "Requested at upstream resolver");

                            addQueriesAnswered();

                            // Any upstream answer, even NXDOMAIN, ends the failure streak.
                            Interlocked.Exchange(ref failedConsecutiveQueries, 0);

                            // The message comes from the upstream client, so it gets the client's
                            // ID; otherwise the client could not match it to its request.
                            response.TransactionID = query.TransactionID;

                            // Send answer
                            e.Response = response;

                            return;
                        }
                        else
                        {
                            // While the latch is set the streak is frozen, so it keeps the value
                            // it had when the event fired.
                            if (!excessFailedQueriesEventFired)
                            {
                                Interlocked.Increment(ref failedConsecutiveQueries);
                            }

                            Logger.Log(LogLevel.TRACE, this, "ProcessQuery",
                                "No answer from upstream DNS resolver(s). Requested: " + GenericMethods.GetDomainPseudonym(question.Name) + ". FailedQueries: " + failedConsecutiveQueries);

                            // If all upstream servers failed to respond (return null), return server failure
                            query.IsQuery = false;
                            query.ReturnCode = ReturnCode.ServerFailure;

                            e.Response = query;

                            return;
                        }
                    }
                    else // Cached, just send the cached response
                    {
                        Logger.Log(LogLevel.TRACE, this, "ProcessQuery",
                            "Responded from cache. Requested: " + GenericMethods.GetDomainPseudonym(question.Name) + ". FailedQueries: " + failedConsecutiveQueries);

                        addProcessedDomainLookupResult(question.Name, false, "Responded from cache");

                        DnsMessageBase cachedResponse = serverCacheEntry.GetOriginalAnswer();

                        // The cached answer is a copy for this request alone; it gets this
                        // client's ID.
                        cachedResponse.TransactionID = query.TransactionID;

                        // Mark the answer from cache
                        addQueriesAnsweredFromCache();
                        // A cache hit raises both the cache counter and the answered counter;
                        // GetSavedTime uses the cache counter.
                        addQueriesAnswered();

                        // Send answer
                        e.Response = cachedResponse;

                        return;
                    }
                }
                else
                {
                    // Reached when the message is not a DnsMessage or holds zero or several
                    // questions.
                    Logger.Log(LogLevel.WARN, this, "ProcessQuery", "Illegal query format or contents. Query dropped. FailedQueries: " + failedConsecutiveQueries);

                    // Send server failure response, also for a message that is no DnsMessage
                    e.Query.IsQuery = false;
                    e.Query.ReturnCode = ReturnCode.ServerFailure;

                    e.Response = e.Query;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged rather than rethrown, so the listener keeps serving.
                // e.Response stays as it was when the exception occurred.
                Logger.Log(LogLevel.ERROR, this, "ProcessQuery", "Uncaught exception in process query. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Adds a history entry unless it repeats the newest one by name and blocked flag; details
        /// are not compared. So an upstream lookup of a name followed by a cache hit on it makes
        /// one entry, while a, b, a makes three.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void addProcessedDomainLookupResult(string domainName, bool blocked, string details)
        {
            if (domainName != null && details != null)
            {
                // Check if we already have a matching entry at the top of the list
                if (processedDomainLookups.Count > 0)
                {
                    var firstEntry = processedDomainLookups.First.Value;

                    if (firstEntry.DomainName.Equals(domainName) && firstEntry.Blocked == blocked)
                    {
                        return;
                    }
                }

                LookupResult result = new LookupResult();
                result.DomainName = domainName;
                result.Blocked = blocked;
                result.ProcessingDetails = details;

                // Add the entry to the top of the list
                processedDomainLookups.AddFirst(result);

                // Clip if growing too big
                while (processedDomainLookups.Count > Constants.MAX_PROCESSED_DOMAIN_LOOKUP_HISTORY)
                {
                    // Removes from the oldest end until the count is back at the cap.
                    processedDomainLookups.RemoveLast();
                }
            }
        }

        /// <summary>
        /// Asks upstream resolvers in list order. Index 0 is always tried, and the next index only
        /// when the previous reply was NXDOMAIN. With resolvers [A, B]: A says NXDOMAIN, so B is
        /// asked and its reply is returned. If A returns null, the loop ends with null and B is
        /// never asked. Each check in the loop condition may raise the excess-failure event.
        /// </summary>
        private DnsMessage queryRecursiveResolver(DnsQuestion question, bool performMeasurements)
        {
            DnsMessage responseMessage = null;

            int index = 0;

            IPAddress server;

            while ((index == 0 || responseMessage != null && responseMessage.ReturnCode == ReturnCode.NxDomain)
                && (server = getRecursiveDNSServer(index)) != null)
            {
                // A new client is made for each resolver tried, using the configured timeout.
                DnsClient recursiveClient = new DnsClient(server, upstreamRequestTimeout);

                if (performMeasurements)
                {
                    Stopwatch recursiveWatch = new Stopwatch();

                    recursiveWatch.Start();

                    responseMessage = recursiveClient.Resolve(question.Name, question.RecordType, question.RecordClass);

                    recursiveWatch.Stop();

                    Logger.Log(LogLevel.TRACE, this, "queryRecursiveResolver",
                        "Querying " + server + ". Lookup Time: " + recursiveWatch.ElapsedMilliseconds + " ms. Requested: " + GenericMethods.GetDomainPseudonym(question.Name) + ". FailedQueries: " + failedConsecutiveQueries);

                    if (responseMessage != null)
                    {
                        // Only timed lookups that returned a message feed the average, so a
                        // timeout does not skew it.
                        addRecursiveLookupTimeSample(recursiveWatch.Elapsed.Ticks);
                    }
                }
                else
                {
                    responseMessage = recursiveClient.Resolve(question.Name, question.RecordType, question.RecordClass);

                    Logger.Log(LogLevel.TRACE, this, "queryRecursiveResolver",
                        "Querying " + server + ". Requested: " + GenericMethods.GetDomainPseudonym(question.Name) + ". FailedQueries: " + failedConsecutiveQueries);
                }

                index++;
            }

            return responseMessage;
        }

        /// <summary>
        /// Returns a copy made under the lock, so callers can enumerate it while handler threads
        /// keep adding entries.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<LookupResult> GetLookupResults()
        {
            return processedDomainLookups.Take(Constants.MAX_PROCESSED_DOMAIN_LOOKUP_HISTORY).ToList();
        }

        /// <summary>
        /// Passes the first upstream resolver, or null when none is set, to IsBlocked along with
        /// the normalized name.
        /// </summary>
        private BlockingResult isHostBlocked(DnsQuestion question, bool performMeasurements)
        {
            BlockingResult result;

            if (performMeasurements)
            {
                Stopwatch watch = new Stopwatch();
                watch.Start();
                result = domainAccessManager.IsBlocked(question.Name, getRecursiveDNSServer(0));
                watch.Stop();
            }
            else
            {
                result = domainAccessManager.IsBlocked(question.Name, getRecursiveDNSServer(0));
            }

            return result;
        }

        private DnsServerCacheEntry getCacheEntry(DnsQuestion question)
        {
            return cache.Get(question);
        }

        /// <summary>
        /// Runs only while a listener is active. The first resolver is probed, and the cache
        /// refresh uses a client for that resolver. If the resolver is missing or fails the probe,
        /// this counts as one more failure unless the latch is set. The method is not synchronized.
        /// </summary>
        public void DoMaintenance(int maintenanceInterval)
        {
            if (IsServerActive())
            {
                Logger.Log(LogLevel.TRACE, this, "DoMaintenance", "Starting dns server maintenance.");

                var server = getRecursiveDNSServer(0);

                if (server != null && NetworkConfigHelper.IsOperationalDNSServer(server, 0, upstreamRequestTimeout))
                {
                    cache.DoMaintenance(maintenanceInterval, new DnsClient(server, upstreamRequestTimeout));
                }
                else if (!excessFailedQueriesEventFired)
                {
                    Logger.Log(LogLevel.TRACE, this, "DoMaintenance", "Maintenance skipped, upstream resolver is dead.");
                    Interlocked.Increment(ref failedConsecutiveQueries);
                }
            }
            else
            {
                Logger.Log(LogLevel.TRACE, this, "DoMaintenance", "Maintenance skipped, local dns server not active.");
            }
        }

        /// <summary>
        /// Unlike StopServer, this also clears the lookup history, and the listeners keep running.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ClearCache()
        {
            // Clear the cache
            cache.Clear();
            processedDomainLookups.Clear();

            Logger.Log(LogLevel.TRACE, this, "ClearCache", "Cache and lookup results cleared.");
        }

        public bool IsServerActive()
        {
            // Reads both flags without taking the lock.
            return server4Active || server6Active;
        }

        public bool HasUpstreamResolver()
        {
            // Because it calls getRecursiveDNSServer, this check can also raise the excess-failure
            // event.
            return getRecursiveDNSServer(0) != null;
        }

        /// <summary>
        /// Stores the given list and clears the streak and the latch, so the event can fire again
        /// for the new resolvers.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetUpstreamResolvers(List<IPAddress> recursiveDNSServers)
        {
            this.recursiveDNSServers = recursiveDNSServers;

            // Set the flag false to indicate we have activity
            failedConsecutiveQueries = 0;
            excessFailedQueriesEventFired = false;

            Logger.Log(LogLevel.TRACE, this, "SetUpstreamResolvers", "New recursive DNS servers registered: " + String.Join(", ", recursiveDNSServers)
                + ". FailedQueries: " + failedConsecutiveQueries);
        }

        public int FailedConsecutiveQueries
        {
            get { return this.failedConsecutiveQueries; }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void addQueriesReceived()
        {
            this.queriesReceived += 1;
        }

        public long QueriesReceived
        {
            get { return this.queriesReceived; }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void addQueriesAnsweredFromCache()
        {
            this.queriesAnsweredFromCache += 1;
        }

        public long QueriesAnsweredFromCache
        {
            get { return this.queriesAnsweredFromCache; }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void addQueriesAnswered()
        {
            this.queriesAnswered += 1;
        }

        public long QueriesAnswered
        {
            get { return this.queriesAnswered; }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void addQueriesBlocked()
        {
            this.queriesBlocked += 1;
        }

        public long QueriesBlocked
        {
            get { return this.queriesBlocked; }
        }

        /// <summary>
        /// 10,000,000 ticks is 1 s. The first sample becomes the average, and later samples weigh
        /// 2%: an average of 2,000,000 with a sample of 500,000 gives 10,000 + 1,960,000 =
        /// 1,970,000. The interval climbs 2, 4, … 50, which takes 24 samples.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void addRecursiveLookupTimeSample(long ticks)
        {
            // Clip to max 1 s
            ticks = Math.Min(ticks, 10000000);

            if (averageRecursiveLookupTicks <= 1)
            {
                averageRecursiveLookupTicks = ticks;
            }
            else
            {
                averageRecursiveLookupTicks = ticks * 0.02 + averageRecursiveLookupTicks * 0.98;
            }

            // Once recorded, measure less frequently
            if (measurePerformanceEveryQueries < 50)
            {
                measurePerformanceEveryQueries += 2;
            }
        }

        /// <summary>
        /// Estimates saved time as the average upstream lookup multiplied by cache hits plus
        /// blocked queries. With an average of 1,970,000 ticks, 10 hits and 5 blocked, that is
        /// 29,550,000 ticks, about 2.96 s. Negative products are clamped to zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public TimeSpan GetSavedTime()
        {
            long ticksCache = Math.Max(0L, (long)(averageRecursiveLookupTicks * queriesAnsweredFromCache));

            long ticksBlocked = Math.Max(0L, (long)(averageRecursiveLookupTicks * queriesBlocked));

            return new TimeSpan(Math.Max(0, ticksCache + ticksBlocked));
        }

        /// <summary>
        /// Only the four counters are reset; the lookup average, the sampling interval and the
        /// failure streak stay as they are.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ResetStats()
        {
            queriesReceived = 0;
            queriesAnsweredFromCache = 0;
            queriesAnswered = 0;
            queriesBlocked = 0;
        }

        #endregion Methods
    }
}
