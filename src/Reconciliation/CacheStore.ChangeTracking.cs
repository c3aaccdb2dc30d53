/*
 * Reconciles one company's local SQLite cache against the accounting server and keeps in-memory
 * records of what changed. LoadPeriodSummary fetches per-entry totals and change stamps for a date
 * range. It deletes local entries the server no longer returns, through InsertFills and
 * CollectKeyPairs, and refetches every month that holds a new or changed entry. Each deletion
 * feeds RecordOldestDate and RecordEntryDate, which keep the earliest date per company and per key
 * in the shared LookupCache and ItemsByKey maps and bump the update counter. Callers read those
 * maps once: TakeOldestDate removes the oldest date, and DrainEntries removes the pending keys and
 * runs ReconcileEntry on each to store revised alter ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Reporting2;
using Resources;
using WebHost;

namespace Reconciliation
{
    public static partial class CacheStore
    {
        /// <summary>
        /// Counts the company's cached rows with a single scalar query. A null or DBNull result
        /// counts as zero. Any failure is logged and also reported as zero, so callers cannot tell
        /// an empty cache from an unreadable one.
        /// </summary>
        public static long CountByKey(string company)
        {
            try
            {
                using var connection = SqliteStore.OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = Messages.aLR();
                command.Parameters.AddWithValue(Messages.cv(), company);
                object? result = command.ExecuteScalar();
                return result == null || result == DBNull.Value ? 0L : Convert.ToInt64(result, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.aLr(), ex);
                return 0L;
            }
        }

        /// <summary>
        /// A positive row count is enough to answer yes. Otherwise a second query's first row
        /// decides.
        /// </summary>
        public static bool HasCachedEntry(string company)
        {
            if (CountByKey(company) > 0L)
            {
                return true;
            }

            try
            {
                using var connection = SqliteStore.OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = Messages.aLS();
                command.Parameters.AddWithValue(Messages.cv(), company);
                using var reader = command.ExecuteReader();
                // No row, or a null in the first column, means nothing is cached.
                if (!reader.Read() || reader.IsDBNull(0))
                {
                    return false;
                }

                // All three conditions must hold: column 0 is positive, column 1 is exactly zero,
                // and column 2 is present. Column 2 is compared as text, ordinally, against
                // today's date formatted with the same pattern, so it must be today or later in
                // that text order.
                return reader.GetInt64(0) > 0L && reader.GetInt64(1) == 0L && !reader.IsDBNull(2) && string.CompareOrdinal(reader.GetString(2), DateTime.Today.ToString(Messages.BU(), CultureInfo.InvariantCulture)) >= 0;
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.aLs(), ex);
                return false;
            }
        }

        /// <summary>
        /// Returns whether the server-side marks trail the local counts. The third value is the
        /// mark's total_amount, or zero when nothing is reported.
        /// </summary>
        public static (bool total_stale, bool ledger_stale, long pending) GetCacheStatus(string company)
        {
            try
            {
                // ResetKey writes this same sentinel value. While it is stored, staleness is never
                // reported for the company.
                if (SqliteStore.GetValue(BuildKey(company)) == Messages.nt())
                {
                    return (false, false, 0L);
                }

                // A company with no loaded mark is reported as not stale.
                if (!CompanyCatalog.LoadCompanyMarks().TryGetValue(company, out (long total_amount, long ledgers) value))
                {
                    return (false, false, 0L);
                }

                // A mark of zero or less never flags staleness. For example, a mark total of 100
                // against 120 local rows gives total_stale true, and a mark of 100 against 90 rows
                // gives false.
                bool flag = value.total_amount > 0L && value.total_amount < CountByKey(company);
                bool item = value.ledgers > 0L && value.ledgers < CountStale(company);
                return (flag, item, value.total_amount);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.aLT(), ex);
                return (false, false, 0L);
            }
        }

        private static string BuildKey(string company)
        {
            return Messages.afs() + company;
        }

        public static void ResetKey(string company)
        {
            SqliteStore.SetValue(BuildKey(company), Messages.nt());
        }

        /// <summary>
        /// Unlike CountByKey, this has no catch, so query errors reach the caller. In
        /// GetCacheStatus that caller logs them and reports nothing stale.
        /// </summary>
        private static long CountStale(string company)
        {
            using var connection = SqliteStore.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = Messages.aLt();
            command.Parameters.AddWithValue(Messages.cv(), company);
            object? result = command.ExecuteScalar();
            return result == null || result == DBNull.Value ? 0L : Convert.ToInt64(result, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Selects ids by company and threshold, then deletes them through InsertFills, which also
        /// records their dates. The reading connection is disposed before InsertFills opens its
        /// own. The return value is the number of ids selected.
        /// </summary>
        public static int PurgeRecords(string company, long threshold)
        {
            List<string> list = [];

            using (var connection = SqliteStore.OpenConnection())
            {
                using var command = connection.CreateCommand();
                command.CommandText = Messages.aLU();
                command.Parameters.AddWithValue(Messages.cv(), company);
                command.Parameters.AddWithValue(Messages.aIv(), threshold);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(reader.GetString(0));
                }
            }

            InsertFills(company, list);
            return list.Count;
        }

        /// <summary>
        /// Accepts only a stored value of exactly eight characters. It keeps the first six and
        /// appends a fixed suffix, so "abcdefgh" becomes "abcdef" plus that suffix. Any other
        /// length, null, or an error yields Messages.s().
        /// </summary>
        internal static string GetShortCode(string company)
        {
            try
            {
                using var connection = SqliteStore.OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = Messages.aLu();
                command.Parameters.AddWithValue(Messages.cv(), company);
                string? result = command.ExecuteScalar() as string;
                return !string.IsNullOrEmpty(result) && result!.Length == 8 ? result.Substring(0, 6) + Messages.aHW() : Messages.s();
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.aLV(), ex);
                return Messages.s();
            }
        }

        /// <summary>
        /// The default window is one year from the year start that DataRefresher.GetRangeStart gives for today,
        /// ending the day before the next year start.
        /// </summary>
        internal static (DateTime From, DateTime To) GetDateWindow(string company)
        {
            DateTime yearStart = DataRefresher.GetRangeStart(DateTime.Today, company);
            DateTime start = yearStart;
            DateTime end = yearStart.AddYears(1).AddDays(-1.0);

            try
            {
                using var connection = SqliteStore.OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = Messages.aLv();
                command.Parameters.AddWithValue(Messages.cv(), company);
                using var reader = command.ExecuteReader();
                // Stored bounds apply only when both columns are non-null. Each one then replaces
                // its default only if it parses, so a bad first date can still sit beside a good
                // last date.
                if (reader.Read() && !reader.IsDBNull(0) && !reader.IsDBNull(1))
                {
                    if (DateTime.TryParseExact(reader.GetString(0), Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var first))
                    {
                        start = first;
                    }

                    if (DateTime.TryParseExact(reader.GetString(1), Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var last))
                    {
                        end = last;
                    }
                }
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.aLW(), ex);
            }

            // The window is widened by a year on each side. A default start S therefore gives S
            // minus one year through S plus two years minus one day.
            return (From: start.AddYears(-1), To: end.AddYears(1));
        }

        /// <summary>
        /// Compares server totals with local ones for a range and returns a Criteria holding its
        /// counters, any deleted ids, and one ReportRecord per refetched month. When refetchChanged
        /// is false, only deleted entries are handled.
        /// </summary>
        public static Criteria LoadPeriodSummary(string company, DateTime from, DateTime to, bool refetchChanged = true)
        {
            Criteria criteria = new();
            DateTime utcNow = DateTime.UtcNow;

            try
            {
                string fromText = from.ToString(Messages.BB(), CultureInfo.InvariantCulture);
                string toText = to.ToString(Messages.BB(), CultureInfo.InvariantCulture);
                string? response = PageFetcher.GetPage($"{Messages.aLw()}{ColumnFormatter.C(company)}{Messages.JC()}{fromText}{Messages.Jc()}{toText}{Messages.aLX()}{fromText}{Messages.JF()}{toText}{Messages.Jf()}");
                // RowsScanned holds the response length in characters, not a row count.
                criteria.RowsScanned = response?.Length ?? 0;
                // A response containing the error marker is turned into an exception. The catch
                // below then records its tag content as the Category.
                if (!string.IsNullOrWhiteSpace(response) && response!.IndexOf(Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new Exception(Messages.aHs() + ExtractTagContent(response, Messages.afy()));
                }

                // Entries are keyed case-insensitively by id. If the server repeats an id, the
                // last match wins.
                Dictionary<string, (long total, string last_modified)> remote = new(StringComparer.OrdinalIgnoreCase);
                foreach (Match match in EntryPattern.Matches(response ?? Messages.s()))
                {
                    string id = ExtractTagContent(match.Value, Messages.aDB());
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        remote[id] = (ParseLong(ExtractTagContent(match.Value, Messages.aEE())), ExtractTagContent(match.Value, Messages.eK()));
                    }
                }

                // RowsSkipped holds the number of distinct remote ids.
                criteria.RowsSkipped = remote.Count;
                // An empty server list is treated as an error, and nothing local is touched.
                // Deleting everything on an empty reply is avoided this way. The finally block
                // still sets Weight.
                if (remote.Count == 0)
                {
                    criteria.Keyword = Messages.ah();
                    criteria.Category = Messages.aLx();
                    return criteria;
                }

                string fromKey = from.ToString(Messages.BU(), CultureInfo.InvariantCulture);
                string toKey = to.ToString(Messages.BU(), CultureInfo.InvariantCulture);
                List<string> removed = [];
                Dictionary<string, long> local = new(StringComparer.OrdinalIgnoreCase);
                using (var connection = SqliteStore.OpenConnection())
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = Messages.aLY();
                        command.Parameters.AddWithValue(Messages.cv(), company);
                        command.Parameters.AddWithValue(Messages.dG(), fromKey);
                        command.Parameters.AddWithValue(Messages.agS(), toKey);
                        using var reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            string id = reader.GetString(0);
                            // RowsWritten counts local rows in the range. A null local total is
                            // read as zero.
                            criteria.RowsWritten++;
                            local[id] = (reader.IsDBNull(1) ? 0 : reader.GetInt64(1));
                            // A local id absent from the server list is deleted below.
                            if (!remote.ContainsKey(id))
                            {
                                removed.Add(id);
                            }
                        }
                    }
                }

                if (removed.Count > 0)
                {
                    // InsertFills deletes the missing ids in one transaction and records their
                    // dates before deletion. The requested range is then saved, and the ids are
                    // returned in Messages.
                    InsertFills(company, removed);
                    criteria.RemovedCount = removed.Count;
                    SaveRequestedRange(company, from, to);
                    criteria.Messages.AddRange(removed);
                }

                SortedSet<DateTime> months = [];
                // Iterating an empty dictionary is how refetchChanged=false skips change
                // detection.
                foreach (var entry in (!refetchChanged) ? new Dictionary<string, (long total, string last_modified)>() : remote)
                {
                    string id = entry.Key;
                    (long total, string last_modified) value = entry.Value;
                    bool isNew = !local.TryGetValue(id, out var storedTotal);
                    // An entry is refetched when it is new locally or its total differs. An entry
                    // whose change stamp does not parse is neither counted nor refetched.
                    if (isNew || storedTotal != value.total)
                    {
                        if (DateTime.TryParseExact(value.last_modified, Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var modified))
                        {
                            if (isNew)
                            {
                                // ErrorCount counts new ids and RetryCount counts changed ones.
                                criteria.ErrorCount++;
                            }
                            else
                            {
                                criteria.RetryCount++;
                            }

                            // Months are normalised to the first day, and the sorted set removes
                            // duplicates. Ten changed entries in one month therefore cause a
                            // single fetch.
                            months.Add(new DateTime(modified.Year, modified.Month, 1));
                        }
                    }
                }

                {
                    foreach (DateTime month in months)
                    {
                        ReportRecord record = FetchPeriod(company, month, month.AddMonths(1).AddDays(-1.0));
                        // Each month runs from its first to its last day. A result that is not
                        // labelled Messages.ar() and that NeedsRetry flags is fetched again in
                        // chunks, and the chunked result replaces the first one.
                        if (record.Label != Messages.ar() && NeedsRetry(record))
                        {
                            record = FetchPeriodInChunks(company, month, month.AddMonths(1).AddDays(-1.0));
                        }

                        criteria.Results.Add(record);
                    }

                    // If any month came back inactive, stored pages are recounted. A failure there
                    // is only logged, so the summary is still returned.
                    if (criteria.Results.Any((ReportRecord result) => !result.IsActive))
                    {
                        try
                        {
                            CountStoredPages(company);
                        }
                        catch (Exception ex)
                        {
                            PageFetcher.LogError(Messages.aLy(), ex);
                        }
                    }

                    return criteria;
                }
            }
            catch (Exception ex)
            {
                criteria.Keyword = Messages.ah();
                criteria.Category = ex.Message;
                PageFetcher.LogError(Messages.aLZ(), ex);
            }
            finally
            {
                // The finally block runs on every exit, including the early return and the error
                // path, so Weight always holds the elapsed seconds.
                TimeSpan timeSpan = DateTime.UtcNow - utcNow;
                criteria.Weight = timeSpan.TotalSeconds;
            }

            return criteria;
        }

        /// <summary>
        /// Stores the requested range using the Messages.aHr() date format. Failures are logged and
        /// swallowed, so the deletion that came before still stands.
        /// </summary>
        private static void SaveRequestedRange(string company, DateTime from, DateTime to)
        {
            try
            {
                using var connection = SqliteStore.OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = Messages.aLz();
                command.Parameters.AddWithValue(Messages.cv(), company);
                command.Parameters.AddWithValue(Messages.dG(), from.ToString(Messages.aHr(), CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue(Messages.agS(), to.ToString(Messages.aHr(), CultureInfo.InvariantCulture));
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.alA(), ex);
            }
        }

        /// <summary>
        /// In one transaction it deletes the entries keyed by each detail's City and then passes
        /// the details to the other CollectKeyPairs overload. After the commit, each City is
        /// recorded as a key with its Street as the date.
        /// </summary>
        private static void InsertFills(string company, List<RecordDetails> details)
        {
            using var connection = SqliteStore.OpenConnection();
            using var transaction = connection.BeginTransaction();
            CollectKeyPairs(connection, transaction, company, [.. details.Select((RecordDetails detail) => detail.City)]);
            CollectKeyPairs(connection, transaction, company, details);
            transaction.Commit();
            foreach (RecordDetails item in details)
            {
                RecordEntryDate(company, item.City, item.Street);
            }
        }

        /// <summary>
        /// An empty or null list opens no connection. Otherwise all deletes commit together or, on
        /// an exception, are rolled back when the transaction is disposed.
        /// </summary>
        private static void InsertFills(string company, List<string> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return;
            }

            using var connection = SqliteStore.OpenConnection();
            using var transaction = connection.BeginTransaction();
            CollectKeyPairs(connection, transaction, company, ids);
            transaction.Commit();
        }

        /// <summary>
        /// Both commands are prepared once and reused for each id, with only the parameter value
        /// swapped. They must run on the caller's transaction.
        /// </summary>
        private static void CollectKeyPairs(SqliteConnection connection, SqliteTransaction transaction, string company, List<string> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return;
            }

            using var deleteCommand = connection.CreateCommand();
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText = Messages.ala();
            deleteCommand.Parameters.AddWithValue(Messages.cv(), company);
            SqliteParameter deleteParam = deleteCommand.Parameters.Add(Messages.dq(), SqliteType.Text);
            using var lookupCommand = connection.CreateCommand();
            lookupCommand.Transaction = transaction;
            lookupCommand.CommandText = Messages.alB();
            lookupCommand.Parameters.AddWithValue(Messages.cv(), company);
            SqliteParameter lookupParam = lookupCommand.Parameters.Add(Messages.dq(), SqliteType.Text);
            // For each id the date and key are read before the row is deleted, because they cannot
            // be read afterwards. Only the first row of the lookup is used.
            foreach (string item in ids)
            {
                lookupParam.Value = item ?? Messages.s();
                string? date = null;
                string? key = null;
                using (var reader = lookupCommand.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        date = (reader.IsDBNull(0) ? null : reader.GetString(0));
                        key = (reader.IsDBNull(1) ? null : reader.GetString(1));
                    }
                }

                // RecordOldestDate bumps the update counter even when no row was found, so the
                // counter rises once per id passed in.
                RecordOldestDate(company, date);
                RecordEntryDate(company, key, date);
                deleteParam.Value = item ?? Messages.s();
                deleteCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Keeps the smallest eight-character date prefix per company. A shorter or missing date
        /// still counts as an update and is otherwise ignored.
        /// </summary>
        private static void RecordOldestDate(string company, string? date)
        {
            MarkUpdated(company);
            if (string.IsNullOrEmpty(company) || string.IsNullOrEmpty(date) || date!.Length < 8)
            {
                return;
            }

            string text = date!.Substring(0, 8);
            lock (LookupCache)
            {
                // Prefixes are compared ordinally. If "00000200" is stored, "00000150" replaces it
                // and "00000300" does not.
                if (!LookupCache.TryGetValue(company, out var value) || string.CompareOrdinal(text, value) < 0)
                {
                    LookupCache[company] = text;
                }
            }
        }

        /// <summary>
        /// Increments the per-company counter atomically and evicts that company's cached
        /// responses. An empty or null company changes nothing.
        /// </summary>
        internal static void MarkUpdated(string company)
        {
            if (!string.IsNullOrEmpty(company))
            {
                Counters.AddOrUpdate(company, 1L, (string _, long old) => old + 1);
                ResponseCache.Evict(company);
            }
        }

        public static long GetUpdateCount(string company)
        {
            // A null company is looked up as Messages.s(). An unknown company yields the default
            // of zero.
            Counters.TryGetValue(company ?? Messages.s(), out var value);
            return value;
        }

        /// <summary>
        /// Reads and removes in one step under the lock, so each recorded oldest date is returned
        /// only once. If the stored text does not parse, it is still removed and null is returned.
        /// </summary>
        public static DateTime? TakeOldestDate(string company)
        {
            string value;
            lock (LookupCache)
            {
                if (!LookupCache.Remove(company, out value))
                {
                    return null;
                }
            }

            if (!DateTime.TryParseExact(value, Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Per company and per trimmed, case-insensitive key, keeps the earliest eight-character
        /// date prefix. Calls with an empty company, a blank key, or a short date are ignored.
        /// </summary>
        private static void RecordEntryDate(string company, string? key, string? date)
        {
            if (string.IsNullOrEmpty(company) || string.IsNullOrWhiteSpace(key) || string.IsNullOrEmpty(date) || date!.Length < 8)
            {
                return;
            }

            string trimmedKey = key!.Trim();
            string text = date!.Substring(0, 8);
            lock (ItemsByKey)
            {
                if (!ItemsByKey.TryGetValue(company, out var value))
                {
                    // The inner map is created on the first entry for a company.
                    ItemsByKey[company] = (value = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                }

                if (!value.TryGetValue(trimmedKey, out var existing) || string.CompareOrdinal(text, existing) < 0)
                {
                    value[trimmedKey] = text;
                }
            }
        }

        public static void ClearEntries(string company)
        {
            lock (ItemsByKey)
            {
                ItemsByKey.Remove(company ?? Messages.s());
            }
        }

        /// <summary>
        /// Selects keys for the given date and queues each of them in ItemsByKey with that date.
        /// Nothing is deleted from the store.
        /// </summary>
        public static void DropEntriesForDate(string company, DateTime date)
        {
            string value = date.ToString(Messages.BU(), CultureInfo.InvariantCulture);
            List<string> list = [];
            using (var connection = SqliteStore.OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = Messages.alb();
                    command.Parameters.AddWithValue(Messages.cv(), company);
                    command.Parameters.AddWithValue(Messages.dG(), value);
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        list.Add(reader.GetString(0));
                    }
                }
            }

            foreach (string item in list)
            {
                RecordEntryDate(company, item, value);
            }
        }

        public static bool HasEntries(string company)
        {
            lock (ItemsByKey)
            {
                return ItemsByKey.ContainsKey(company ?? Messages.s());
            }
        }

        private static string BuildCounterKey(string company)
        {
            return Messages.afr() + company;
        }

        /// <summary>
        /// Returns the master ids whose alter ids were updated. The pending map is removed under
        /// the lock and processed outside it, so other threads can queue new entries during the
        /// slow server calls.
        /// </summary>
        public static List<string> DrainEntries(string company)
        {
            List<string> list = [];
            Dictionary<string, string> entries;
            lock (ItemsByKey)
            {
                if (!ItemsByKey.Remove(company ?? Messages.s(), out entries))
                {
                    return list;
                }
            }

            foreach (var item in entries)
            {
                string key = item.Key;
                string date = item.Value;

                bool handled;
                try
                {
                    handled = ReconcileEntry(company, key, date, list);
                }
                catch (Exception ex)
                {
                    handled = false;
                    PageFetcher.LogError(Messages.alC(), ex);
                }

                // A failed or throwing reconciliation is queued again. Because RecordEntryDate
                // keeps the minimum, a newer entry queued meanwhile cannot push its date later.
                if (!handled)
                {
                    RecordEntryDate(company, key, date);
                }
            }

            if (list.Count > 0)
            {
                // A missing stored counter falls back to Messages.nU(). Text that fails to parse
                // leaves result at zero. A stored "5" with three changed ids becomes "8".
                long.TryParse(SqliteStore.GetValue(BuildCounterKey(company)) ?? Messages.nU(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result);
                SqliteStore.SetValue(BuildCounterKey(company), (result + list.Count).ToString(CultureInfo.InvariantCulture));
                MarkUpdated(company);
            }

            return list;
        }

        /// <summary>
        /// A return of true means the entry needs no retry, whether it was updated or deliberately
        /// skipped. A return of false means the server call failed and the caller should queue it
        /// again.
        /// </summary>
        private static bool ReconcileEntry(string company, string key, string date, List<string> changed)
        {
            // Keys containing a double quote are skipped and treated as handled.
            if (key.Contains('"'))
            {
                return true;
            }

            // Only open registrations are reconciled. All other entries are dropped as handled.
            RecordCodec.Registration registration = RecordCodec.FirstRegistration(RecordCodec.LoadRecord(company, key));
            if (!RecordCodec.IsOpen(registration))
            {
                return true;
            }

            if (!DateTime.TryParseExact(date, Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
            {
                return true;
            }

            Dictionary<string, string> stored = new(StringComparer.OrdinalIgnoreCase);
            DateTime latest = start;
            using (var connection = SqliteStore.OpenConnection())
            {
                using (var checkCommand = connection.CreateCommand())
                {
                    checkCommand.CommandText = Messages.alc();
                    checkCommand.Parameters.AddWithValue(Messages.cv(), company);
                    checkCommand.Parameters.AddWithValue(Messages.agS(), key);
                    // A null scalar here means the key is not found, and the entry is treated as
                    // handled.
                    if (checkCommand.ExecuteScalar() == null)
                    {
                        return true;
                    }
                }

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = Messages.alD();
                    command.Parameters.AddWithValue(Messages.cv(), company);
                    command.Parameters.AddWithValue(Messages.agS(), key);
                    command.Parameters.AddWithValue(Messages.dG(), date);
                    using SqliteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // A row is kept only if its date parses and RecordCodec.SameVersion
                        // accepts it against the start date. The latest accepted date becomes the
                        // upper bound of the server query.
                        if (!reader.IsDBNull(2) && DateTime.TryParseExact(reader.GetString(2), Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var entryDate) && RecordCodec.SameVersion(registration, start, entryDate))
                        {
                            stored[reader.GetString(0)] = (reader.IsDBNull(1) ? Messages.s() : reader.GetString(1));
                            if (entryDate > latest)
                            {
                                latest = entryDate;
                            }
                        }
                    }
                }
            }

            // When no stored row qualifies there is nothing to compare, so the entry is treated as
            // handled.
            if (stored.Count == 0)
            {
                return true;
            }

            string? text = PageFetcher.GetPage(BuildQueryText(company, key, start, latest));
            // An empty reply or the error marker returns false, so DrainEntries queues the entry
            // again.
            if (string.IsNullOrWhiteSpace(text) || text!.IndexOf(Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            List<(string MasterId, string NewAlterId)> list = [];
            foreach (Match match in EntryPattern.Matches(text!))
            {
                string masterId = ExtractTagContent(match.Value, Messages.aDB());
                string alterId = ExtractTagContent(match.Value, Messages.st());
                // A change needs a non-empty id and alter id, an id already stored, and an alter
                // id that differs ordinally from the stored one.
                if (masterId.Length == 0 || alterId.Length == 0 || !stored.TryGetValue(masterId, out var storedAlterId) || string.Equals(alterId, storedAlterId, StringComparison.Ordinal))
                {
                    continue;
                }

                string parent = ExtractTagContent(match.Value, Messages.sT());
                // The entry's parent must match the key case-insensitively. Matches that belong to
                // another key are ignored.
                if (string.Equals(parent, key, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add((masterId, alterId));
                }
            }

            if (list.Count == 0)
            {
                return true;
            }

            using (var connection = SqliteStore.OpenConnection())
            {
                // All alter id updates commit together. If one fails, the transaction is disposed
                // without a commit, and the caller logs the exception and queues the entry again.
                using var transaction = connection.BeginTransaction();
                using var updateCommand = connection.CreateCommand();
                updateCommand.Transaction = transaction;
                updateCommand.CommandText = Messages.ald();
                updateCommand.Parameters.AddWithValue(Messages.cv(), company);
                SqliteParameter alterParam = updateCommand.Parameters.Add(Messages.afm(), SqliteType.Text);
                SqliteParameter masterParam = updateCommand.Parameters.Add(Messages.dq(), SqliteType.Text);
                foreach (var change in list)
                {
                    string masterId = change.MasterId;
                    string newAlterId = change.NewAlterId;
                    alterParam.Value = newAlterId;
                    masterParam.Value = masterId;
                    updateCommand.ExecuteNonQuery();
                }

                transaction.Commit();
            }

            // Changed master ids are appended to the caller's list, which DrainEntries uses for
            // its counter and return value.
            changed.AddRange([.. list.Select(((string MasterId, string NewAlterId) chg) => chg.MasterId)]);
            return true;
        }

        /// <summary>
        /// Formats both dates with the Messages.BB() pattern. Company and key are passed through
        /// ColumnFormatter.C before being placed into the query text.
        /// </summary>
        internal static string BuildQueryText(string company, string key, DateTime from, DateTime to)
        {
            string fromText = from.ToString(Messages.BB(), CultureInfo.InvariantCulture);
            string toText = to.ToString(Messages.BB(), CultureInfo.InvariantCulture);
            return $"{Messages.alE()}{ColumnFormatter.C(company)}{Messages.JC()}{fromText}{Messages.Jc()}{toText}{Messages.ale()}{ColumnFormatter.C(key)}{Messages.alF()}{fromText}{Messages.alf()}{toText}{Messages.alG()}";
        }
    }
}
