/*
 * Buffers lookup results in an in-memory queue, moves older ones into a SQLite database during
 * maintenance, and answers statistics queries over the stored visits. RegisterDomainVisit enqueues
 * each result. DoMaintenance drains the queue down to a given length, writes the drained visits in
 * one transaction when a retention period is set, and now and then deletes rows older than that
 * period. The static query methods each open their own connection and select Visits rows by
 * Occurrence, which is stored as DateTime ticks. When a query fails, the error is logged and the
 * method returns whatever it gathered before the failure. The Filters table maps each filter list
 * ID to an integer Id, and Visits.FilterId refers to that Id.
 */
using System;
using System.IO;
using System.Data.SQLite;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

using BellaVia.Common;

namespace BellaVia.DomainFiltering
{
    /// <summary>
    /// Class handles the logging of sucessful DNS queries (and other associate data).
    /// </summary>
    public class DomainVisitLog
    {
        /// <summary>
        /// FIFO buffer shared by the threads that register visits and the one that runs
        /// maintenance, so the oldest visits leave it first.
        /// </summary>
        private ConcurrentQueue<LookupResult> recentDomainVisits = new ConcurrentQueue<LookupResult>();

        /// <summary>
        /// Retention in days. A value of 0 or less means drained visits are never written to the
        /// database.
        /// </summary>
        private int maxVisitLogAgeDays = 0;
        public DomainVisitLog() : this(0)
        {

        }

        /// <summary>
        /// Ensures both tables exist on every construction. CREATE TABLE IF NOT EXISTS makes
        /// repeated calls harmless.
        /// </summary>
        public DomainVisitLog(int maxVisitLogAgeDays)
        {
            this.maxVisitLogAgeDays = maxVisitLogAgeDays;
            createDB();
        }

        public void RegisterDomainVisit(LookupResult visit)
        {
            recentDomainVisits.Enqueue(visit);
        }

        public List<LookupResult> RecentDomainVisits
        {
            get
            {
                // Builds a new list from a snapshot of the queue, so callers can iterate it while
                // visits keep arriving.
                return recentDomainVisits.ToList();
            }
        }

        /// <summary>
        /// Takes effect on the next DoMaintenance call. With 0 days, the pruning threshold becomes
        /// the current time, so a pruning run deletes every stored row.
        /// </summary>
        public void SetMaxVisitLogAgeDays(int days)
        {
            maxVisitLogAgeDays = days;
        }

        /// <summary>
        /// Keeps the newest holdLatest visits in memory and hands the older ones to the database.
        /// With holdLatest 0, the whole queue is drained and pruning is skipped.
        /// </summary>
        public void DoMaintenance(int holdLatest)
        {
            List<LookupResult> resultsToDB = new List<LookupResult>();

            LookupResult temp;
            // Count is checked before each dequeue. With 10 queued visits and holdLatest 3, the 7
            // oldest are taken and the 3 newest stay visible through RecentDomainVisits.
            while (recentDomainVisits.Count > holdLatest && recentDomainVisits.TryDequeue(out temp))
            {
                resultsToDB.Add(temp);
            }

            // When retention is off, the drained visits are dropped without being stored.
            if (maxVisitLogAgeDays > 0 && resultsToDB.Count > 0)
            {
                writeToDB(resultsToDB);
            }

            if (holdLatest > 0)
            {
                //Remove periodically - dotn remove on every iteration. 
                if (DateTime.Now.Millisecond % 100 == 0)
                {
                    // Runs only when the current millisecond is a multiple of 100, which is 10 of
                    // the 1000 possible values, so pruning happens on a timing-dependent share of
                    // maintenance calls.
                    removeOldItemsInDB();
                }
            }

        }

        /// <summary>
        /// Returns a new, unopened connection each time. Every caller opens it itself and disposes
        /// it with using.
        /// </summary>
        private static SQLiteConnection getDBConnection()
        {
            return new SQLiteConnection(Constants.VISIT_LOG_CONNECTIONSTRING);
        }

        /// <summary>
        /// Deletes the database file and recreates empty tables. A missing file is not an error for
        /// FileInfo.Delete. If the delete throws, the error is logged and createDB is not run
        /// again.
        /// </summary>
        public void ClearVisitLogDB()
        {
            try
            {
                new FileInfo(Constants.VISIT_LOG_DB_FILE).Delete();
                Logger.Info(string.Format("Cleared visit log DB at {0}.", Constants.VISIT_LOG_DB_FILE));
                createDB();
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Unable to delete visit log DB at {0}.", Constants.VISIT_LOG_DB_FILE), ex);
            }
        }

        /// <summary>
        /// Deletes every visit whose tick value is at or before now minus the retention days. For
        /// example, 30 days removes everything older than 30 days before the call, measured in
        /// local time. Failures are logged and not rethrown.
        /// </summary>
        private void removeOldItemsInDB()
        {
            using (SQLiteConnection conn = getDBConnection())
            {
                try
                {
                    Logger.Debug("Started db connection.");
                    conn.Open();
                
                    long oldest_ticks;
                    using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM Visits WHERE Occurrence <= @Threshold", conn))
                    {
                        oldest_ticks = DateTime.Now.AddDays(-maxVisitLogAgeDays).Ticks;
                        cmd.Parameters.AddWithValue("@Threshold", oldest_ticks);
                        cmd.ExecuteNonQuery();
                    }
                    Logger.Debug("Removed old visit log items from db. Connection closed.");
                }
                catch (Exception ex)
                {
                    Logger.Error("Unable to remove old db records.", ex);
                }
            }
        }

        /// <summary>
        /// Static, so the constructors and ClearVisitLogDB can call it without any instance state.
        /// Errors are logged instead of thrown, so construction still succeeds without a usable
        /// database.
        /// </summary>
        private static void createDB()
        {
            try
            {
                Logger.Debug("Started db connection.");
                using (SQLiteConnection conn = getDBConnection())
                {
                    conn.Open();

                    using (SQLiteCommand cmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS Visits (Occurrence INTEGER, DomainName TEXT, Tld TEXT, RecordType TEXT, FromLocalCache INTEGER, FromResolver INTEGER, FilterResult INTEGER, FilterId TEXT)", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    using (SQLiteCommand cmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS Filters (Id INTEGER PRIMARY KEY AUTOINCREMENT, ListId TEXT UNIQUE, Name TEXT)", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                }
                Logger.Debug("DB connection closed.");
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to create database.", ex);
            }
        }

        /// <summary>
        /// Returns the Filters Id as a string, or null when no row has that ListId. The UNIQUE
        /// constraint on ListId means at most one row can match.
        /// </summary>
        private static string getFilterId(SQLiteConnection conn, string listId)
        {
            string rowId = null;
            using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM Filters WHERE ListId = @ListId", conn))
            {
                cmd.Parameters.AddWithValue("@ListId", listId);
                using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                {
                    if (dataReader.Read())
                    {
                        rowId = dataReader["Id"].ToString();
                    }
                }
            }
            return rowId;
        }

        /// <summary>
        /// Returns the name stored for a numeric filter Id, or null when there is no such row.
        /// </summary>
        private static string getFilterName(SQLiteConnection conn, int id)
        {
            string sqlCmd = "SELECT Name FROM Filters WHERE Id = @id";
            string filename = null;
            using (SQLiteCommand cmd = new SQLiteCommand(sqlCmd, conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                {
                    if (dataReader.Read())
                    {
                        filename = dataReader["Name"].ToString();
                    }
                }
            }
            return filename;
        }

        /// <summary>
        /// ListId is UNIQUE, so this insert would fail for a list that is already stored.
        /// insertVisit checks for it first.
        /// </summary>
        private static void insertFilter(SQLiteConnection conn, FilterResult filter)
        {
            string sqlCmdInsertFilter = "INSERT INTO Filters (ListId, Name) values (@ListId, @Name)";
            using (SQLiteCommand cmd = new SQLiteCommand(sqlCmdInsertFilter, conn))
            {
                cmd.Parameters.AddWithValue("@ListId", filter.FilterId);
                cmd.Parameters.AddWithValue("@Name", filter.FilterName);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Must run on an open connection, inside the transaction that writeToDB starts. Visits
        /// without a specific filter get a null FilterId. Those are the rows that the LEFT JOIN
        /// queries later see with no filter name.
        /// </summary>
        private static void insertVisit(SQLiteConnection conn, LookupResult visit)
        {
            string filterId = null;
            if (visit.FilterResult.SpecificFilterSet)
            {
                //Insert the filter if it doesnt exist in DB. 
                filterId = getFilterId(conn, visit.FilterResult.FilterId);
                // Lookup, insert, then lookup again, so that the Id assigned by AUTOINCREMENT is
                // what the visit row refers to.
                if (filterId == null)
                {
                    Logger.Debug("FilterId is null, inserting filter.");
                    insertFilter(conn, visit.FilterResult);
                    filterId = getFilterId(conn, visit.FilterResult.FilterId);
                }
            }

            string sqlCmdInsertVisit = "INSERT INTO Visits (Occurrence, DomainName, Tld, RecordType, FromLocalCache, FromResolver, FilterResult, FilterId) values (@Occurrence, @DomainName, @Tld, @RecordType, @FromLocalCache, @FromResolver, @FilterResult, @FilterId)";
            using (SQLiteCommand cmd = new SQLiteCommand(sqlCmdInsertVisit, conn))
            {
                cmd.Parameters.AddWithValue("@Occurrence", visit.Occurrence.Ticks);
                cmd.Parameters.AddWithValue("@DomainName", visit.DomainName);
                cmd.Parameters.AddWithValue("@Tld", visit.TLD);
                cmd.Parameters.AddWithValue("@RecordType", visit.RecordType);
                cmd.Parameters.AddWithValue("@FromLocalCache", visit.FromLocalCache);
                cmd.Parameters.AddWithValue("@FromResolver", visit.FromResolver);
                // Stores the action as its integer value. The query methods compare against these
                // same casts of Block and BlockAndNotify.
                cmd.Parameters.AddWithValue("@FilterResult", (int)visit.FilterResult.RuleAction);
                cmd.Parameters.AddWithValue("@FilterId", filterId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sends explicit begin and end statements so the whole batch commits as one transaction
        /// instead of one per row. If an insert throws, the loop stops and the error is logged, but
        /// the transaction is still ended. Rows inserted before the failure are kept, and the rest
        /// of the batch is not stored.
        /// </summary>
        private static void writeToDB(List<LookupResult> resultsToDB)
        {
            using (SQLiteConnection conn = getDBConnection())
            {
                try
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand("begin", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    try
                    {
                        foreach (LookupResult visit in resultsToDB)
                        {
                            insertVisit(conn, visit);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Unable to insert db record.", ex);
                    }
                    using (SQLiteCommand cmd = new SQLiteCommand("end", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Unable to add db record.", ex);
                }
            }


        }

        /// <summary>
        /// Overwrites fileName with a header row and then one quoted row per visit returned by
        /// GetVists. The time uses the "s" sortable ISO 8601 format, and the Blocked column prints
        /// True or False.
        /// </summary>
        public static void ExportVisitsCSV(DateTime from, DateTime to, bool onlyBlocked, string searchString, int maxRecords, string fileName)
        {
            var usageList = GetVists(from, to, onlyBlocked, maxRecords, searchString);

            using (TextWriter tw = new StreamWriter(fileName, false))
            {
                tw.WriteLine("\"Time\",\"Domain\",\"Blocked\",\"Filter\"");
                usageList.ForEach(i => tw.WriteLine("\"{0}\",\"{1}\",\"{2}\",\"{3}\"", i.Occurrence.ToString("s"), i.DomainName, i.FilterResult.RuleAction == FilterRuleAction.Block || i.FilterResult.RuleAction == FilterRuleAction.BlockAndNotify, i.FilterResult.FilterName));
                tw.Flush();
                tw.Close();
            }
        }

        /// <summary>
        /// Reads every row in the inclusive tick range, newest first. It then applies the
        /// blocked-only filter and the regex search in memory, and only after both trims to
        /// maxRecords. Tld is not read back, so it stays unset on the returned results. A
        /// maxRecords of 0 or less returns an empty list.
        /// </summary>
        public static List<LookupResult> GetVists(DateTime from, DateTime to, bool onlyBlocked, int maxRecords, string searchString = null)
        {
            List<LookupResult> usageList = new List<LookupResult>();

            using (SQLiteConnection conn = getDBConnection())
            {
                long fromTicks = from.Ticks;
                long toTicks = to.Ticks;

                try
                {
                    Logger.Debug("Started db connection.");
                    conn.Open();

                    string sqlCmd = "SELECT v.Occurrence, v.DomainName, v.RecordType, v.FromLocalCache, v.FromResolver, v.FilterResult, v.FilterId, f.Name FROM Visits v LEFT JOIN Filters f ON f.Id = v.FilterId WHERE Occurrence >= @From AND Occurrence <= @To ORDER BY Occurrence DESC";
                    using (SQLiteCommand cmd = new SQLiteCommand(sqlCmd, conn))
                    {
                        cmd.Parameters.AddWithValue("@From", fromTicks);
                        cmd.Parameters.AddWithValue("@To", toTicks);
                        using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                
                                LookupResult l = new LookupResult();
                                l.Occurrence = new DateTime((long)dataReader["Occurrence"]);
                                l.DomainName = dataReader["DomainName"].ToString();
                                l.RecordType = dataReader["RecordType"].ToString();
                                // SQLite returns integer columns as long, including the stored
                                // booleans, so they are unboxed as long before comparing.
                                l.FromLocalCache = (long)dataReader["FromLocalCache"] > 0;
                                l.FromResolver = (long)dataReader["FromResolver"] > 0;
                                l.FilterResult = new FilterResult();
                                l.FilterResult.RuleAction = (FilterRuleAction)(int)(long)dataReader["FilterResult"];
                                // Visits with no filter have a null Name from the LEFT JOIN, which
                                // ToString turns into an empty string.
                                l.FilterResult.FilterName = dataReader["Name"].ToString(); ;
                                l.FilterResult.FilterId = dataReader["FilterId"].ToString();

                                if (!onlyBlocked || (onlyBlocked && ((l.FilterResult.RuleAction == FilterRuleAction.Block || l.FilterResult.RuleAction == FilterRuleAction.BlockAndNotify))))
                                {
                                    usageList.Add(l);
                                }
                            }
                        }

                        //Search
                        if (!string.IsNullOrEmpty(searchString) && RegexRule.IsValidRegexSearchString(searchString))
                        {
                            // Runs only when the search string passes RegexRule's check. Otherwise
                            // the full list is kept unfiltered rather than emptied.
                            Regex searchStringRegex = new Regex(searchString);
                            usageList.RemoveAll(i => !searchStringRegex.IsMatch(i.DomainName));
                        }

                    }
                    Logger.Debug("Obtained stats from db. Connection closed.");
                }
                catch (Exception ex)
                {
                    Logger.Error("Unable to get db records.", ex);
                }
            }

            // The limit is applied after searching, so it counts matching rows. With 500 rows, 40
            // matches and maxRecords 25, the 25 newest matches are returned.
            return usageList.Take(maxRecords).ToList();

        }

        /// <summary>
        /// Returns up to 15 domain names with their visit counts in the range, queried in
        /// descending count order.
        /// </summary>
        public static Dictionary<string, long> GetMostPopularDomains(DateTime from, DateTime to)
        {
            Dictionary<string, long> myDict = new Dictionary<string, long>();
            using (SQLiteConnection conn = getDBConnection())
            {
                long fromTicks = from.Ticks;
                long toTicks = to.Ticks;

                try
                {
                    Logger.Debug("Started db connection.");
                    conn.Open();

                    //Most visited. 
                    string sqlCmd = "SELECT DomainName, COUNT(*) as CNT FROM Visits WHERE Occurrence >= @From AND Occurrence <= @To GROUP BY DomainName ORDER BY CNT DESC LIMIT @Limit";
                    using (SQLiteCommand cmd = new SQLiteCommand(sqlCmd, conn))
                    {
                        cmd.Parameters.AddWithValue("@From", fromTicks);
                        cmd.Parameters.AddWithValue("@To", toTicks);
                        // The top-N size is fixed at 15 for both ranking queries.
                        cmd.Parameters.AddWithValue("@Limit", 15);

                        using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                myDict.Add(dataReader["DomainName"].ToString(), (long)dataReader["CNT"]);
                            }
                        }
                    }

                    Logger.Debug("Obtained stats from db. Connection closed.");
                }
                catch (Exception ex)
                {
                    Logger.Error("Unable to get db records.", ex);
                }
            }
            return myDict;
        }

        /// <summary>
        /// Same ranking as GetMostPopularDomains, but it counts only rows whose stored action is
        /// Block or BlockAndNotify.
        /// </summary>
        public static Dictionary<string, long> GetMostBlockedDomains(DateTime from, DateTime to)
        {
            Dictionary<string, long> myDict = new Dictionary<string, long>();
            using (SQLiteConnection conn = getDBConnection())
            {
                long fromTicks = from.Ticks;
                long toTicks = to.Ticks;

                try
                {
                    Logger.Debug("Started db connection.");
                    conn.Open();

                    //Most blocked. 
                    string sqlCmd = "SELECT DomainName, COUNT(*) as CNT FROM Visits WHERE (FilterResult = @BlockedVariant1 OR FilterResult = @BlockedVariant2) AND Occurrence >= @From AND Occurrence <= @To GROUP BY DomainName ORDER BY CNT DESC LIMIT @Limit";
                    using (SQLiteCommand cmd = new SQLiteCommand(sqlCmd, conn))
                    {
                        cmd.Parameters.AddWithValue("@From", fromTicks);
                        cmd.Parameters.AddWithValue("@To", toTicks);
                        cmd.Parameters.AddWithValue("@BlockedVariant1", (int)FilterRuleAction.Block);
                        cmd.Parameters.AddWithValue("@BlockedVariant2", (int)FilterRuleAction.BlockAndNotify);
                        cmd.Parameters.AddWithValue("@Limit", 15);

                        using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                myDict.Add(dataReader["DomainName"].ToString(), (long)dataReader["CNT"]);
                            }
                        }
                    }

                    Logger.Debug("Obtained stats from db. Connection closed.");
                }
                catch (Exception ex)
                {
                    Logger.Error("Unable to get db records.", ex);
                }
            }
            return myDict;
        }

        /// <summary>
        /// Counts visits per time bucket, split by the name of the filter that matched. Visits
        /// without a filter are counted under "Allowed Domain Visits". The bucket size is returned
        /// with the counts so callers can label the axis.
        /// </summary>
        public static Tuple<Period, Dictionary<DateTime, Dictionary<string, long>>> DomainVisitsPerPeriod(DateTime from, DateTime to)
        {
            Period period;
            Dictionary<DateTime, Dictionary<string, long>> allResults = new Dictionary<DateTime, Dictionary<string, long>>();

            using (SQLiteConnection conn = getDBConnection())
            {
                // A span of up to 170 hours uses hourly buckets, and anything longer uses daily
                // ones. For example, a 72-hour span gives hourly buckets and a 10-day span gives
                // daily ones.
                if ((to - from).TotalHours <= 170)
                {
                    period = Period.Hour;
                }
                else
                {
                    period = Period.Day;
                }

                long fromTicks = from.Ticks;
                long toTicks = to.Ticks;

                try
                {
                    Logger.Debug("Started db connection.");
                    conn.Open();

                    // MinValue marks that no bucket has been opened yet. No real visit tick rounds
                    // to it.
                    DateTime roundedTime = DateTime.MinValue;
                    Dictionary<string, long> periodResults = new Dictionary<string, long>();

                    // Fetched first so every bucket can be pre-filled with the same keys. Each
                    // series then has a value in every bucket.
                    List<string> filterNames = GetFilterNamesInRange(conn, from, to);

                    string sqlCmd = "SELECT v.Occurrence, v.FilterResult, f.Name FROM Visits v LEFT JOIN Filters f ON f.Id = v.FilterId WHERE Occurrence >= @From AND Occurrence <= @To ORDER BY Occurrence ASC";
                    using (SQLiteCommand cmd = new SQLiteCommand(sqlCmd, conn))
                    {
                        cmd.Parameters.AddWithValue("@From", fromTicks);
                        cmd.Parameters.AddWithValue("@To", toTicks);

                        using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                long occurrence = (long)dataReader["Occurrence"];
                                string key = String.IsNullOrEmpty(dataReader["Name"].ToString()) ? "Allowed Domain Visits" : dataReader["Name"].ToString();

                                // Rows arrive in ascending order, so a new rounded value means the
                                // previous bucket is complete. Visits at 10:15, 10:40 and 12:05
                                // give a 10:00 bucket with 2 and a 12:00 bucket with 1. No 11:00
                                // entry is created.
                                DateTime roundedOccurrence = getRoundedDate(occurrence, period);
                                if (!roundedOccurrence.Equals(roundedTime))
                                {
                                    if (!roundedTime.Equals(DateTime.MinValue))
                                    {
                                        allResults.Add(roundedTime, periodResults);
                                    }
                                    roundedTime = roundedOccurrence;
                                    periodResults = new Dictionary<string, long>() { { "Allowed Domain Visits", 0 } };
                                    filterNames.ForEach(i => periodResults.Add(i, 0));
                                }
                                // The key is always present, because a non-empty name comes from a
                                // filter row in the same range that GetFilterNamesInRange listed.
                                periodResults[key]++;
                            }
                        }
                    }
                    //Save the final portion, if any row opened one.
                    if (!roundedTime.Equals(DateTime.MinValue))
                    {
                        allResults.Add(roundedTime, periodResults);
                    }

                    Logger.Debug("Obtained stats from db. Connection closed.");
                }
                catch (Exception ex)
                {
                    Logger.Error("Unable to get db records.", ex);
                }
            }
            return new Tuple<BellaVia.Common.Period, Dictionary<DateTime, Dictionary<string, long>>>(period, allResults);
        }

        /// <summary>
        /// Maps each TLD to a two-item list of total visits and blocked visits in the range,
        /// queried in descending order of total. A null Tld becomes the empty-string key.
        /// </summary>
        public static Dictionary<string, List<long>> GetDomainVisitsPerRegion(DateTime from, DateTime to)
        {
            Dictionary<string, List<long>> tldCounts = new Dictionary<string, List<long>>();

            using (SQLiteConnection conn = getDBConnection())
            {
                long fromTicks = from.Ticks;
                long toTicks = to.Ticks;

                try
                {
                    Logger.Debug("Started db connection.");
                    conn.Open();

                    //Most visited TLDs
                    string sqlCmd = "SELECT Tld, SUM(CASE WHEN FilterResult=@BlockedVariant1 OR FilterResult=@BlockedVariant2 THEN 1 ELSE 0 END) as Blocked, COUNT(*) as CNT FROM Visits WHERE Occurrence >= @From AND Occurrence <= @To GROUP BY Tld ORDER BY CNT DESC";
                    using (SQLiteCommand cmd = new SQLiteCommand(sqlCmd, conn))
                    {
                        cmd.Parameters.AddWithValue("@From", fromTicks);
                        cmd.Parameters.AddWithValue("@To", toTicks);
                        cmd.Parameters.AddWithValue("@BlockedVariant1", (int)FilterRuleAction.Block);
                        cmd.Parameters.AddWithValue("@BlockedVariant2", (int)FilterRuleAction.BlockAndNotify);

                        using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                //Tld: Key, Value : Total Count, Blocked Count
                                tldCounts.Add(dataReader["Tld"].ToString(), new List<long>() { (long)dataReader["CNT"], (long)dataReader["Blocked"] });
                            }
                        }
                    }

                    Logger.Debug("Obtained stats from db. Connection closed.");
                }
                catch (Exception ex)
                {
                    Logger.Error("Unable to get db records.", ex);
                }
            }
            return tldCounts;
        }

        /// <summary>
        /// Lists the distinct names of filters that matched at least one visit in the range. It
        /// runs on the caller's already-open connection and leaves it open.
        /// </summary>
        private static List<string> GetFilterNamesInRange(SQLiteConnection conn, DateTime from, DateTime to)
        {
            List<string> filterList = new List<string>();

            long fromTicks = from.Ticks;
            long toTicks = to.Ticks;

            string sqlCmd = "SELECT f.Name FROM Visits v LEFT JOIN Filters f ON f.Id = v.FilterId WHERE Occurrence >= @From AND Occurrence <= @To AND v.FilterId NOTNULL GROUP BY Name";
            using (SQLiteCommand cmd = new SQLiteCommand(sqlCmd, conn))
            {
                cmd.Parameters.AddWithValue("@From", fromTicks);
                cmd.Parameters.AddWithValue("@To", toTicks);

                using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        filterList.Add(dataReader["Name"].ToString());
                    }
                }
            }
            return filterList;
        }

        /// <summary>
        /// Truncates a tick value to the start of its hour or day. For example, 14:37:12 becomes
        /// 14:00:00 for Hour and 00:00:00 of the same date for Day.
        /// </summary>
        private static DateTime getRoundedDate(long ticks, Period period)
        {
            DateTime d = new DateTime(ticks);
            switch (period)
            {
                case Period.Hour:
                    return new DateTime(d.Year, d.Month, d.Day, d.Hour, 0, 0);
                case Period.Day:
                    return new DateTime(d.Year, d.Month, d.Day, 0, 0, 0);
                // Any other Period value falls back to day buckets.
                default:
                    return new DateTime(d.Year, d.Month, d.Day, 0, 0, 0);
            }
        }
    }
}
