/*
 * Brings one company's local cache up to date with the bookkeeping source and, when something
 * changed, uploads a built index to the phone service. SyncFull is the main pass. It refreshes
 * sources through RefreshSources, reloads vouchers or history, imports stock through
 * ImportStockData, resyncs month ranges, and then calls TryStoreArchive when there is something to
 * send. SyncRange and SyncFile are narrower passes that reuse the same helpers. Per-company state
 * is kept in SqliteStore under prefixed keys, plus two process-wide sets: MarkCache mirrors the
 * last stored source mark, and PendingRanges remembers companies that still owe a month-range
 * resync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using Reporting2;
using WebHost;
using Messages = Resources.Messages;
using ReportRecord = Reconciliation.CacheStore.ReportRecord;
using RecordDetails = Reconciliation.CacheStore.RecordDetails;
using DatabaseInfo = Reconciliation.CacheStore.DatabaseInfo;
using Criteria = Reconciliation.CacheStore.Criteria;
using RetryExhaustedException = WebHost.PageFetcher.RetryExhaustedException;
using IndexResult = Reporting2.IndexBuilder.IndexResult;
using TransferOutcome = Reporting2.FileSender.TransferOutcome;

namespace Reconciliation
{
    public static class SyncEngine
    {
        /// <summary>
        /// Held only through Monitor.TryEnter in TryStoreArchive, so a second upload that starts
        /// while one is running returns at once instead of waiting.
        /// </summary>
        private static readonly object SendLock = new object();

        /// <summary>
        /// The value equals the 168.0-hour (seven-day) age limit that SyncFull uses to decide when
        /// a recheck is due.
        /// </summary>
        public const int RecheckIntervalHours = 168;

        /// <summary>
        /// In-memory copy of each company's stored source mark, compared case-insensitively by
        /// company name. StoreMark writes it, and GetStoredMark reads it before falling back to
        /// SqliteStore. Access is guarded by locking the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, long> MarkCache = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Companies whose month-range resync failed or was deferred. SyncRange and SyncFile add to
        /// it, and SyncFull reads it to force a full resync later, then removes the entry once that
        /// runs. Access is guarded by locking the set.
        /// </summary>
        private static readonly HashSet<string> PendingRanges = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns true when the company's current slug differs from the slug last saved under
        /// SentSlugKey. A missing saved slug counts as Messages.s(), and the comparison is ordinal,
        /// so letter case matters.
        /// </summary>
        public static bool IsStale(string company)
        {
            string slug = CacheStore.ResolveSlug(company);
            return !string.Equals(slug, SqliteStore.GetValue(SentSlugKey(company)) ?? Messages.s(), StringComparison.Ordinal);
        }

        public const string AlreadySentNotice = "being sent to your phone already";

        /// <summary>
        /// Each key helper below joins a distinct prefix to the company name, so every company gets
        /// its own entry per kind of value in SqliteStore.
        /// </summary>
        private static string MarkerKey(string company)
        {
            return Messages.On() + company;
        }

        /// <summary>
        /// Returns null when neither the cache nor the store holds a value, or when the stored text
        /// does not parse as an invariant-culture integer. A value read from the store is not
        /// copied into MarkCache.
        /// </summary>
        private static long? GetStoredMark(string company)
        {
            lock (MarkCache)
            {
                if (MarkCache.TryGetValue(company, out var cached))
                    return cached;
            }
            if (!long.TryParse(SqliteStore.GetValue(MarkerKey(company)), NumberStyles.Integer, CultureInfo.InvariantCulture, out var stored))
                return null;
            return stored;
        }

        /// <summary>
        /// The cache is updated before the store is written, and a failed write is swallowed. As a
        /// result, the new mark still holds for the rest of the process even if it never reached
        /// SqliteStore.
        /// </summary>
        private static void StoreMark(string company, long mark)
        {
            lock (MarkCache)
            {
                MarkCache[company] = mark;
            }
            try
            {
                SqliteStore.SetValue(MarkerKey(company), mark.ToString(CultureInfo.InvariantCulture));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Brings the cache up to date for one date range. The first step is a source refresh, run
        /// only when the source's second mark differs from the stored one. The method then lists
        /// records missing between start and end. It returns null with error set when the company
        /// has no marks, when the source looks older than the cache, or when the refresh reports
        /// problems.
        /// </summary>
        public static SyncResult SyncRange(string company, DateTime start, DateTime end, out string error, Action<string> onStatus = null)
        {
            error = null;
            (long, long)? marks = CompanyCatalog.GetCompanyMarks(company);
            if (!marks.HasValue)
            {
                error = Messages.OO();
                return null;
            }
            // queryCountMoved records whether QueryCount moved during the refresh, and feeds Skipped below.
            SyncResult result = new SyncResult();
            bool queryCountMoved = false;
            long? stored = GetStoredMark(company);
            // With no stored mark, stored is null and this lifted comparison is true, so the first
            // call for a company always refreshes.
            if (stored != marks.Value.Item2)
            {
                long recordCount = CacheStore.GetRecordCount(company);
                long totalCount = CacheStore.QueryTotal(company);
                long queryCount = CacheStore.QueryCount(company);
                // Refuses to sync when the source's mark is below the stored mark, or below the
                // largest of the three local counts. For example, with a mark of 100 and counts of
                // 80, 120 and 90, the maximum is 120, which exceeds 100, so the call fails. A null
                // stored mark makes the first comparison false.
                if (marks.Value.Item2 < stored || marks.Value.Item2 < Math.Max(recordCount, Math.Max(totalCount, queryCount)))
                {
                    error = Messages.Oo();
                    return null;
                }
                // Not forced. The final argument enables the orphan check. A missing onStatus is
                // replaced with a no-op, because RefreshSources invokes its reporter
                // unconditionally.
                if (!RefreshSources(company, false, recordCount, totalCount, result, onStatus ?? (_ => { }), CancellationToken.None, true))
                {
                    error = Messages.OP() + result.Messages2.FirstOrDefault();
                    return null;
                }
                // The mark is saved only after a clean refresh, so a failed refresh is retried on
                // the next call.
                StoreMark(company, marks.Value.Item2);
                result.Fresh = true;
                queryCountMoved = CacheStore.QueryCount(company) != queryCount;
                onStatus?.Invoke(Messages.Op());
                // NeedsRefresh is true when any of the three counts taken before the refresh has
                // changed.
                result.NeedsRefresh = CacheStore.GetRecordCount(company) != recordCount || CacheStore.QueryTotal(company) != totalCount || CacheStore.QueryCount(company) != queryCount;
            }
            // Uses the first mark from the source. A null list means FetchMissingRecords failed,
            // and its error passes straight out through the out parameter.
            List<RecordDetails> missing = CacheStore.FetchMissingRecords(company, start, end, marks.Value.Item1, out error);
            if (missing == null)
                return null;
            result.ItemCount = missing.Count;
            result.Details.AddRange(missing.Select(record => record.Title));
            List<string> drained = CacheStore.DrainEntries(company);
            result.DownloadCount = drained.Count;
            // Drained entry names are appended only when no record title already matches them,
            // ignoring case.
            result.Details.AddRange(drained.Except(result.Details, StringComparer.OrdinalIgnoreCase).ToList());
            // Skipped is false only when a refresh ran in this call and either a page had entries
            // (Failed) or QueryCount changed.
            result.Skipped = !(result.Fresh && (result.Failed || queryCountMoved));
            // When any fetched record carries payments, the stored statistics value is overwritten
            // with Messages.nU(). That is the same value StatisticsChanged and ImportStockData use
            // when nothing is stored.
            if (missing.Any(record => record.Payments.Count > 0))
            {
                SqliteStore.SetValue(StatisticsKey(company), Messages.nU());
            }
            // After a count change, the month-range resync is left to a later SyncFull by adding
            // the company to PendingRanges, rather than running it here.
            if (result.NeedsRefresh)
            {
                var (_, _, _, entryError) = CacheStore.ResolveEntry(company);
                if (!string.IsNullOrEmpty(entryError))
                {
                    result.Messages2.Add(entryError);
                }
                lock (PendingRanges)
                {
                    PendingRanges.Add(company);
                }
            }
            // Completed uses the same slug test as IsStale.
            result.Completed = !string.Equals(CacheStore.ResolveSlug(company), SqliteStore.GetValue(SentSlugKey(company)) ?? Messages.s(), StringComparison.Ordinal);
            return result;
        }

        /// <summary>
        /// Imports stock, not forced, then resyncs months. The month resync runs when there is an
        /// oldest date to start from, or when the cache does not exist yet. Any failure leaves the
        /// company in PendingRanges.
        /// </summary>
        public static void SyncFile(string company, Action<string> onStatus = null)
        {
            SyncResult result = new SyncResult();
            ImportStockData(company, false, result, onStatus ?? (_ => { }), CancellationToken.None);
            DateTime? oldestDate = CacheStore.TakeOldestDate(company);
            bool cacheExists = CacheStore.Exists(company);
            if (oldestDate.HasValue || !cacheExists)
            {
                bool synced;
                try
                {
                    // A missing cache passes null as the reference even if a date was taken;
                    // otherwise the oldest date is used.
                    DateTime? reference = (cacheExists ? oldestDate : ((DateTime?)null));
                    // A non-empty third item is an error text. Like RetryExhaustedException, it
                    // counts as a failed sync.
                    synced = string.IsNullOrEmpty(CacheStore.SyncRangeByMonth(company, reference).Item3);
                }
                catch (RetryExhaustedException)
                {
                    synced = false;
                }
                if (!synced)
                {
                    lock (PendingRanges)
                    {
                        PendingRanges.Add(company);
                    }
                }
            }
        }

        private static string LastCheckKey(string company)
        {
            return Messages.OQ() + company;
        }

        private static string SentSlugKey(string company)
        {
            return Messages.Oq() + company;
        }

        private static string StatisticsKey(string company)
        {
            return Messages.OR() + company;
        }

        /// <summary>
        /// Reads the stored reminder value for the company. It resets the value to Messages.s()
        /// when ReminderRegistry.IsReminder rejects it, or when the A() result of FileSender.A for the given
        /// prefix is true. An empty value is left alone. Any exception is logged and not rethrown,
        /// so an upload that already succeeded still reports success.
        /// </summary>
        private static void ValidateReminder(string company, string prefix)
        {
            try
            {
                string text = SqliteStore.GetValue(ReminderRegistry.GetKey(company));
                if (!string.IsNullOrEmpty(text))
                {
                    if (!ReminderRegistry.IsReminder(text, company) || FileSender.A(prefix, text).A())
                    {
                        SqliteStore.SetValue(ReminderRegistry.GetKey(company), Messages.s());
                    }
                }
            }
            catch (Exception e)
            {
                PageFetcher.LogError(Messages.Or(), e);
            }
        }

        private static string RangeKey(string company)
        {
            return Messages.OS() + company;
        }

        /// <summary>
        /// Runs the full pass and fills a SyncResult. Its progress callbacks move from 0.05 to 1.0.
        /// A cancelled token throws OperationCanceledException at several checkpoints. Most
        /// problems are recorded in Messages2 rather than thrown.
        /// </summary>
        public static SyncResult SyncFull(string company, SyncOptions options, CancellationToken cancellationToken = default(CancellationToken))
        {
            options = options ?? new SyncOptions();
            // These wrappers make the reporter callbacks optional, so the steps below can call
            // them without null checks.
            Action<string> reportStatus = text => options.StatusReporter?.Invoke(text);
            Action<double> reportProgress = value => options.ProgressReporter?.Invoke(value);
            SyncResult result = new SyncResult();
            // A company with no cached entry has nothing to sync, so the result reports success
            // and nothing else.
            if (!CacheStore.HasCachedEntry(company))
            {
                result.Succeeded = true;
                return result;
            }
            var status = CacheStore.GetCacheStatus(company);
            // Either flag from GetCacheStatus marks the data as updated. That sends the pass down
            // the voucher reload branch below instead of the history branch.
            result.Updated = status.Item1 || status.Item2;
            // With SkipDownload set, an updated company returns without doing any work at all.
            if (options.SkipDownload && result.Updated)
            {
                return result;
            }
            // forceRefresh forces the source refresh. recheckDue means a recheck is due.
            bool forceRefresh = options.ForceRefresh || options.AllowNetwork;
            bool recheckDue = result.Updated || options.ForceRefresh;
            if (!recheckDue && !options.SkipDownload)
            {
                // A missing or unreadable last-check time reads as DateTime.MinValue. The age is
                // then huge, so a company that was never checked is always due.
                TimeSpan sinceLastCheck = DateTime.UtcNow - ReadTime(LastCheckKey(company));
                recheckDue = sinceLastCheck.TotalHours >= RecheckIntervalHours;
            }
            reportProgress(0.05);
            long recordCount = CacheStore.GetRecordCount(company);
            long totalCount = CacheStore.QueryTotal(company);
            long queryCount = CacheStore.QueryCount(company);
            (long, long)? marks = CompanyCatalog.GetCompanyMarks(company);
            // The refresh is forced when either flag is set. The orphan check runs only when the
            // data was not updated. The mark is saved only if the refresh added no messages and
            // the source returned marks.
            if (RefreshSources(company, forceRefresh || recheckDue, recordCount, totalCount, result, reportStatus, cancellationToken, !result.Updated) && marks.HasValue)
            {
                StoreMark(company, marks.Value.Item2);
            }
            // NeedsRefresh compares the three counts taken before the refresh. Later it triggers
            // ResolveEntry and the full range resync.
            result.NeedsRefresh = CacheStore.GetRecordCount(company) != recordCount || CacheStore.QueryTotal(company) != totalCount || CacheStore.QueryCount(company) != queryCount;
            cancellationToken.ThrowIfCancellationRequested();
            reportProgress(0.45);
            List<ReportRecord> reloaded;
            List<ReportRecord> unsavedPeriods;
            // changed tracks whether any step below altered cached data. It gates entry
            // resolution, forced stock import and the range resync.
            bool changed;
            if (result.Updated)
            {
                options.DetailReporter?.Invoke(Messages.Os() + company + Messages.OT());
                reportStatus(Messages.Os() + company + Messages.OT());
                if (status.Item1)
                {
                    // Records are purged before the reload, using the third status item as the
                    // bound. After the fetch, CountByKey is checked against the same bound.
                    CacheStore.PurgeRecords(company, status.Item3);
                }
                // Per-record progress maps into the 0.45 to 0.75 band. For example, record 5 of 10
                // gives 0.45 + 0.3 * 5 / 10 = 0.6. Math.Max avoids dividing by zero when the total
                // is 0.
                reloaded = CacheStore.FetchVouchersInRange(company, EntryStore.c(company), DataRefresher.GetRangeEnd(DateTime.Today, company), (index, total, record) => reportProgress(0.45 + 0.3 * index / Math.Max(1, total)), cancellationToken);
                if (status.Item1 && CacheStore.CountByKey(company) > status.Item3)
                {
                    CacheStore.ResetKey(company);
                }
                // Records whose Label differs from Messages.ar() are treated as failed. They are
                // reported together with the first line of the first one's note.
                List<ReportRecord> failed = reloaded.Where(record => record.Label != Messages.ar()).ToList();
                result.ItemCount = reloaded.Sum(record => record.Quantity);
                result.Notes.Add(Messages.Ot());
                if (failed.Count > 0)
                {
                    result.Messages2.Add(Messages.OU() + CacheStore.JoinPeriodLabels(failed) + Messages.iE() + FirstLine(failed[0].Note) + Messages.Ou());
                }
                unsavedPeriods = CacheStore.SelectUnsavedPeriods(company, failed);
                // The check time and the setting are recorded only when every period loaded, so a
                // partial reload stays due for a recheck.
                if (failed.Count == 0)
                {
                    WriteTime(LastCheckKey(company), DateTime.UtcNow);
                }
                if (failed.Count == 0)
                {
                    SettingStore.SetSetting(Messages.OV(), Messages.Ov(), company);
                }
                changed = true;
            }
            else
            {
                // The status wording depends on whether a recheck is due.
                reportStatus(recheckDue ? (Messages.OW() + company + Messages.Ow()) : (Messages.OW() + company + Messages.GO()));
                // Loads history, checking the source when a recheck is due and otherwise honouring
                // options.CacheDuration. A FilePath equal to Messages.ar() is treated as success
                // below.
                DatabaseInfo info = CacheStore.LoadHistory(company, recheckDue, options.CacheDuration);
                if (recheckDue && info.FilePath == Messages.ar())
                {
                    WriteTime(LastCheckKey(company), DateTime.UtcNow);
                }
                // A failed recheck that was not forced falls back to loaded data. Setting the
                // check time 144 hours back leaves the 168-hour threshold crossed again after 24
                // more hours, so the next recheck comes a day later instead of a week later.
                if (info.FilePath != Messages.ar() && recheckDue && !options.ForceRefresh)
                {
                    result.Messages2.Add(Messages.OX() + FirstLine(info.JournalMode) + Messages.Ox());
                    string checkKey = LastCheckKey(company);
                    DateTime now = DateTime.UtcNow;
                    WriteTime(checkKey, now.AddHours(-144.0));
                    DatabaseInfo previous = info;
                    // The reload passes 3650 days in place of options.CacheDuration and no
                    // recheck. The first attempt's constraints and suggestions are carried over
                    // into it.
                    info = CacheStore.LoadHistory(company, false, TimeSpan.FromDays(3650.0));
                    info.Constraints.AddRange(previous.Constraints);
                    info.Suggestions.AddRange(previous.Suggestions);
                }
                // When the load still fails, the method returns here with RetryNeeded set. Stock
                // import, the range resync and the upload are all skipped.
                if (info.FilePath != Messages.ar())
                {
                    result.RetryNeeded = true;
                    result.Messages2.Add(info.JournalMode);
                    return result;
                }
                result.ItemCount = info.TableCount;
                if (info.SchemaVersion > 0)
                {
                    // A positive SchemaVersion is added to Bytes, and any Bytes above zero later
                    // forces Completed to true.
                    result.Bytes = result.Bytes + info.SchemaVersion;
                    result.Notes.Add(info.SchemaVersion.ToString() + Messages.OY());
                }
                if (info.Constraints.Count > 0)
                {
                    result.Notes.Add(Messages.Oy() + CacheStore.JoinPeriodLabels(info.Constraints) + Messages.Gg() + info.Constraints.Sum(record => record.Quantity).ToString(Messages.m()) + Messages.OZ());
                }
                unsavedPeriods = CacheStore.SelectUnsavedPeriods(company, info.Suggestions);
                if (info.Suggestions.Count > 0)
                {
                    result.Messages2.Add(Messages.Oz() + CacheStore.JoinPeriodLabels(info.Suggestions) + Messages.iE() + FirstLine(info.Suggestions[0].Note));
                }
                // Either loaded tables or constraints count as a change.
                changed = info.TableCount > 0 || info.Constraints.Count > 0;
                if (CacheStore.HasPendingRefresh(company))
                {
                    reportStatus(Messages.oA() + company + Messages.oa());
                    // Only months that loaded, with Label equal to Messages.ar(), mark a change.
                    // Failed months are reported and added to the unsaved periods.
                    List<ReportRecord> recentMonths = CacheStore.FetchRecentMonths(company, cancellationToken);
                    List<ReportRecord> failedMonths = recentMonths.Where(record => record.Label != Messages.ar()).ToList();
                    if (failedMonths.Count > 0)
                    {
                        result.Messages2.Add(Messages.OU() + CacheStore.JoinPeriodLabels(failedMonths) + Messages.oB() + FirstLine(failedMonths[0].Note) + Messages.ob());
                    }
                    unsavedPeriods.AddRange(CacheStore.SelectUnsavedPeriods(company, failedMonths));
                    if (recentMonths.Any(record => record.Label == Messages.ar()))
                    {
                        changed = true;
                    }
                }
            }
            // This check runs after both branches, so it applies whether the data was updated or
            // not.
            if (CacheStore.IsCacheStale(company))
            {
                reportStatus(Messages.oC() + company + Messages.oa());
                PageRequest request = CacheStore.ImportMonthlyVouchers(company, cancellationToken);
                if (request.PageSize > 0)
                {
                    changed = true;
                }
                if (request.Items.Count > 0)
                {
                    result.Notes.Add(Messages.oc() + request.Items.Count + Messages.oD() + FirstLine(request.Items[0]) + Messages.od());
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Windowed fetching runs only for data that was not updated. When local caching is
            // off, the SampleDates branch below runs instead.
            if (options.UseLocalCache && !result.Updated)
            {
                reportProgress(0.6);
                (DateTime, DateTime, bool) fetchWindow = FetchScheduler.GetFetchWindow(company);
                reportStatus(fetchWindow.Item3 ? (Messages.oe() + company + Messages.GO()) : (Messages.oE() + company + Messages.GO()));
                Criteria criteria = FetchScheduler.FetchWindowed(company, fetchWindow);
                if (criteria.Keyword != Messages.ar())
                {
                    result.Messages2.Add(Messages.oF() + criteria.Category);
                }
                if (criteria.RowsSkipped > 0)
                {
                    // Total takes RowsSkipped from the windowed fetch.
                    result.Total = criteria.RowsSkipped;
                    result.Notes.Add(criteria.RowsSkipped.ToString() + Messages.of());
                    changed = true;
                }
                if (criteria.Results.Count > 0)
                {
                    // This assignment replaces any amount already added to Bytes from
                    // SchemaVersion.
                    result.Bytes = criteria.ErrorCount + criteria.RetryCount;
                    result.Notes.Add(result.Bytes.ToString() + Messages.oG() + ((criteria.Results.Count != 1) ? Messages.og() : Messages.oH()) + Messages.Gg() + CacheStore.JoinPeriodLabels(criteria.Results) + Messages.oh());
                    List<ReportRecord> failedResults = criteria.Results.Where(record => record.Label != Messages.ar()).ToList();
                    if (failedResults.Count > 0)
                    {
                        result.Messages2.Add(Messages.oI() + CacheStore.JoinPeriodLabels(failedResults) + Messages.iE() + FirstLine(failedResults[0].Note) + Messages.Ou());
                    }
                    unsavedPeriods.AddRange(CacheStore.SelectUnsavedPeriods(company, failedResults));
                    changed = true;
                }
            }
            else if (!result.Updated && options.SampleDates != null && options.SampleDates.Count > 0)
            {
                // Time of day is dropped and duplicates removed, and at most five days are
                // checked.
                IEnumerable<DateTime> source = options.SampleDates.Select(date => date.Date).Distinct().Take(5);
                foreach (DateTime day in source)
                {
                    Criteria summary = CacheStore.LoadPeriodSummary(company, day, day, false);
                    // A day whose summary is not Messages.ar() and scanned no rows is retried over
                    // its whole month. For example, the 17th widens to the 1st through the 1st
                    // plus one month minus one day, which is the month's last day.
                    if (summary.Keyword != Messages.ar() && summary.RowsScanned == 0)
                    {
                        DateTime monthStart = new DateTime(day.Year, day.Month, 1);
                        summary = CacheStore.LoadPeriodSummary(company, monthStart, monthStart.AddMonths(1).AddDays(-1.0), false);
                    }
                    // Only summaries equal to Messages.ar() with skipped rows add to Total.
                    if (summary.Keyword != Messages.ar() || summary.RowsSkipped == 0)
                    {
                        continue;
                    }
                    result.Total = result.Total + summary.RowsSkipped;
                    changed = true;
                }
                if (result.Total > 0)
                {
                    result.Notes.Add(result.Total + Messages.of());
                }
                // Deleted is set whenever this branch runs, whether or not any rows were counted.
                result.Deleted = true;
            }
            if (result.Updated)
            {
                CacheStore.ClearEntries(company);
            }
            else
            {
                // Old entries are dropped when a recheck is due, or when RangeKey does not yet
                // hold Messages.nt(). The drop is skipped under SkipDownload.
                bool dropOldEntries = !options.SkipDownload && (recheckDue || SqliteStore.GetValue(RangeKey(company)) != Messages.nt());
                if (dropOldEntries)
                {
                    // The cut-off date is computed by DataRefresher.GetRangeStart from the date three months before
                    // today.
                    CacheStore.DropEntriesForDate(company, DataRefresher.GetRangeStart(DateTime.Today.AddMonths(-3), company));
                }
                result.DownloadCount = CacheStore.DrainEntries(company).Count;
                // Once the store has no entries left after a drop, RangeKey is set to
                // Messages.nt(). Later drops then happen only on a due recheck.
                if (dropOldEntries && !CacheStore.HasEntries(company))
                {
                    SqliteStore.SetValue(RangeKey(company), Messages.nt());
                }
                if (result.DownloadCount > 0)
                {
                    result.Notes.Add(result.DownloadCount + Messages.oi());
                }
            }
            // Entry resolution runs only when something changed, the counts moved, or network use
            // is allowed. An error text from it is reported.
            if (changed || result.NeedsRefresh || options.AllowNetwork)
            {
                reportProgress(0.75);
                reportStatus(Messages.oJ() + company + Messages.GO());
                var (_, _, _, resolveError) = CacheStore.ResolveEntry(company);
                if (!string.IsNullOrEmpty(resolveError))
                {
                    result.Messages2.Add(resolveError);
                }
            }
            reportProgress(0.8);
            // Passing changed forces the stock import to skip its early exit.
            ImportStockData(company, changed, result, reportStatus, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            bool cacheExists = CacheStore.Exists(company);
            bool pending;
            lock (PendingRanges)
            {
                pending = PendingRanges.Contains(company);
            }
            // The range resync is needed after any change, for a cache that does not exist yet, or
            // when a resync is pending and downloads are allowed.
            bool resyncNeeded = changed || result.NeedsRefresh || options.AllowNetwork || !cacheExists || (pending && !options.SkipDownload);
            if (resyncNeeded)
            {
                reportProgress(0.83);
                DateTime? oldestDate = CacheStore.TakeOldestDate(company);
                // fullResync selects a full resync, passing a null reference, over an incremental one
                // from the oldest date.
                bool fullResync = (result.Updated || result.NeedsRefresh || options.AllowNetwork || !cacheExists) || pending;
                lock (PendingRanges)
                {
                    // With SkipDownload and an existing cache, the full resync is deferred. The
                    // company is recorded as pending and an incremental resync runs now. Otherwise
                    // a full resync clears the pending mark.
                    if (fullResync && options.SkipDownload && cacheExists)
                    {
                        PendingRanges.Add(company);
                        fullResync = false;
                    }
                    else if (fullResync)
                    {
                        PendingRanges.Remove(company);
                    }
                }
                // An incremental resync starts from the oldest taken date, or from today when none
                // is available.
                DateTime? resyncFrom = (fullResync ? null : new DateTime?(oldestDate ?? DateTime.Today));
                try
                {
                    var (_, _, resyncError) = CacheStore.SyncRangeByMonth(company, resyncFrom);
                    if (!string.IsNullOrEmpty(resyncError))
                    {
                        result.Messages2.Add(Messages.oj() + resyncError);
                        if (fullResync && pending)
                        {
                            lock (PendingRanges)
                            {
                                PendingRanges.Add(company);
                            }
                        }
                    }
                }
                catch (RetryExhaustedException)
                {
                    result.Messages2.Add(Messages.oK());
                    if (fullResync && pending)
                    {
                        lock (PendingRanges)
                        {
                            PendingRanges.Add(company);
                        }
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();
            }
            // There is something to send when Bytes is positive or the current slug differs from
            // the last sent one.
            result.Completed = result.Bytes > 0 || !string.Equals(CacheStore.ResolveSlug(company), SqliteStore.GetValue(SentSlugKey(company)) ?? Messages.s(), StringComparison.Ordinal);
            result.Stale = unsavedPeriods.Count > 0;
            // Each early return below still reports progress 1.0, so the caller's progress reaches
            // the end.
            if (!result.Completed || !options.VerifyHashes)
            {
                reportProgress(1.0);
                return result;
            }
            // Periods that were never saved block the upload. They are listed in one message and
            // the upload is skipped.
            if (unsavedPeriods.Count > 0)
            {
                result.Messages2.Add(Messages.ok() + CacheStore.JoinPeriodLabels(unsavedPeriods) + Messages.oL());
                reportProgress(1.0);
                return result;
            }
            // The caller's cancel request is polled once, just before the upload. Setting Paused
            // here leaves the data ready for a later send.
            if (options.CancelRequested?.Invoke() ?? false)
            {
                result.Paused = true;
                reportProgress(1.0);
                return result;
            }
            reportProgress(0.85);
            reportStatus(Messages.ol() + company + Messages.oM());
            var archive = TryStoreArchive(company, options.StatusReporter);
            // A null message means no activation value was found, which is reported as a problem.
            // Messages.oN() means another upload holds the lock. Any other message is added to
            // Messages2, unless PreviousSyncFound is set, which marks the result Archived.
            if (archive.Message == null)
            {
                result.Messages2.Add(Messages.om());
            }
            else if (archive.Message == Messages.oN())
            {
                result.Paused = true;
            }
            else if (archive.PreviousSyncFound)
            {
                result.Archived = true;
            }
            else
            {
                result.Messages2.Add(archive.Message);
            }
            result.Forced = archive.MemoryFullForCurrentDigestor;
            reportProgress(1.0);
            return result;
        }

        /// <summary>
        /// Runs the import steps in a fixed order: pages, site, entries, optional section scan,
        /// page renames, indexing, and finally the ledger XML. The total and record counts are
        /// compared after each step to decide what the later steps must redo. It returns true when
        /// no step added a message to Messages2, ignoring the one added by the orphan check.
        /// </summary>
        private static bool RefreshSources(string company, bool force, long recordCount, long totalCount, SyncResult result, Action<string> report, CancellationToken cancellationToken, bool checkOrphans)
        {
            // The starting message count is the baseline for the return value at the end.
            int count = result.Messages2.Count;
            report.Invoke(Messages.on());
            var (_, _, pageError) = CacheStore.ImportPage(company);
            if (!string.IsNullOrEmpty(pageError))
            {
                result.Messages2.Add(Messages.oO() + pageError);
            }
            // totalChanged means the page import changed QueryTotal.
            bool totalChanged = CacheStore.QueryTotal(company) != totalCount;
            // A forced run, or a changed total, passes -1 to ImportSite and IndexPages instead of
            // the prior record count.
            long sinceCount = (force || totalChanged) ? (-1L) : recordCount;
            report.Invoke(Messages.oo());
            var (_, _, siteError) = CacheStore.ImportSite(company, default(DateTime?), default(DateTime?), sinceCount);
            if (!string.IsNullOrEmpty(siteError))
            {
                result.Messages2.Add(Messages.oP() + siteError);
            }
            // recordCountChanged means the site import changed the record count.
            bool recordCountChanged = CacheStore.GetRecordCount(company) != recordCount;
            cancellationToken.ThrowIfCancellationRequested();
            report.Invoke(Messages.op());
            var entries = CacheStore.ImportEntries(company);
            if (!string.IsNullOrEmpty(entries.Item4))
            {
                result.Messages2.Add(Messages.oQ() + entries.Item4);
            }
            // Any entry triple with a positive count sets Failed and adds a note naming both
            // strings and the count.
            if (entries.Item5.Any(x => x.Item3 > 0))
            {
                result.Failed = true;
            }
            foreach ((string first, string second, int entryCount) in entries.Item5.Where(x => x.Item3 > 0))
            {
                result.Notes.Add(Messages.oq() + first + Messages.oR() + second + Messages.Gg() + entryCount + Messages.@or());
            }
            var scannedSections = new List<(string, string, string, int)>();
            // The section scan runs only when forced, after a count change, or when the stored
            // statistics differ from the source.
            bool statisticsChanged = StatisticsChanged(company);
            if (force || totalChanged || recordCountChanged || statisticsChanged)
            {
                report.Invoke(Messages.oS());
                var sections = CacheStore.ScanSections(company);
                if (!string.IsNullOrEmpty(sections.Item3))
                {
                    result.Messages2.Add(Messages.os() + sections.Item3);
                }
                scannedSections = sections.Item1;
                if (sections.Item1.Count > 0)
                {
                    result.Failed = true;
                }
                foreach ((string kind, string first, string second, int sectionCount) in sections.Item1)
                {
                    result.Notes.Add(Messages.oT() + ((kind == Messages.ot()) ? Messages.oU() : kind) + Messages.t() + first + Messages.oR() + second + Messages.Gg() + sectionCount + Messages.ou());
                }
                // Orphans are described only when the caller asked for the check. A description
                // sets Truncated, so that message is not counted against success.
                string orphans = checkOrphans ? CacheStore.DescribeOrphans(sections.Item2) : null;
                if (orphans != null)
                {
                    result.Truncated = true;
                    result.Messages2.Add(orphans);
                }
            }
            // Renames cover the entry pairs, labelled with Messages.bo(), together with any
            // scanned sections under their own kinds.
            foreach (string renamed in PageRenamer.RenamePages(company, entries.Item5.Select(x => (Messages.bo(), x.Item1, x.Item2)).Concat(scannedSections.Select(x => (x.Item1, x.Item2, x.Item3)))))
            {
                result.Notes.Add(Messages.oV() + renamed);
            }
            cancellationToken.ThrowIfCancellationRequested();
            report.Invoke(Messages.ov());
            var (_, _, _, indexError) = CacheStore.IndexPages(company, sinceCount);
            if (!string.IsNullOrEmpty(indexError))
            {
                result.Messages2.Add(Messages.oW() + indexError);
            }
            // The ledger XML is reimported only when forced or after a count change. A failure is
            // logged and reported, not thrown.
            if (force || totalChanged || recordCountChanged)
            {
                report.Invoke(Messages.ow());
                try
                {
                    LedgerStore.ImportLedgerXml(company);
                }
                catch (Exception ex)
                {
                    result.Messages2.Add(Messages.oX() + ex.Message);
                    PageFetcher.LogError(Messages.ox(), ex);
                }
            }
            // For example, with a baseline of 2 and only an orphan message added, 3 - 1 = 2
            // matches and the call returns true.
            return result.Messages2.Count - (result.Truncated ? 1 : 0) == count;
        }

        /// <summary>
        /// Returns true when no statistics value is stored, because a failed parse or a missing key
        /// leaves stored at 0. It also returns true when the source read fails, or when its current
        /// value differs from the stored one.
        /// </summary>
        private static bool StatisticsChanged(string company)
        {
            long.TryParse(SqliteStore.GetValue(StatisticsKey(company)) ?? Messages.nU(), out var stored);
            if (stored == 0L)
            {
                return true;
            }
            var (current, _, error) = CacheStore.GetStatistics(company);
            return !string.IsNullOrEmpty(error) || current != stored;
        }

        /// <summary>
        /// Runs the query from Messages.oY() with the company as its parameter, and reports whether
        /// the scalar is non-zero. Any failure returns false, which lets ImportStockData take its
        /// early-exit check.
        /// </summary>
        private static bool HasStockRows(string company)
        {
            try
            {
                using SqliteConnection connection = SqliteStore.OpenConnection();
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = Messages.oY();
                command.Parameters.AddWithValue(Messages.cv(), company);
                return Convert.ToInt64(command.ExecuteScalar()) != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Skips all work when not forced, a statistics value is stored, no stock rows exist, and
        /// the source's statistics read cleanly and equal the stored value. Otherwise it imports
        /// observations and stock, then saves the latest statistics value. Cancellation is
        /// rethrown, and any other stock failure is reported and logged.
        /// </summary>
        private static void ImportStockData(string company, bool force, SyncResult result, Action<string> report, CancellationToken cancellationToken)
        {
            long.TryParse(SqliteStore.GetValue(StatisticsKey(company)) ?? Messages.nU(), out var storedCount);
            long latestCount = 0L;
            bool statisticsRead = false;
            if (!force && storedCount != 0 && !HasStockRows(company))
            {
                report.Invoke(Messages.oy());
                var (current, _, error) = CacheStore.GetStatistics(company);
                if (string.IsNullOrEmpty(error))
                {
                    latestCount = current;
                    statisticsRead = true;
                    if (latestCount == storedCount)
                        return;
                }
            }
            report.Invoke(Messages.oZ());
            var (imported, _, observationError) = CacheStore.ImportObservations(company);
            if (!string.IsNullOrEmpty(observationError))
            {
                result.Messages2.Add(Messages.oz() + observationError);
            }
            try
            {
                var stock = StockImporter.ImportStock(company, null, cancellationToken, true);
                // An empty list, when observations were imported or stored data exists, adds the
                // Messages.PA() note. A null list adds nothing.
                if (stock != null && stock.Count == 0 && (imported > 0 || CacheStore.HasCachedData(company)))
                {
                    result.Notes.Add(Messages.PA());
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                result.Messages2.Add(Messages.Pa() + ex.Message);
                PageFetcher.LogError(Messages.PB(), ex);
            }
            // Statistics are read again only if they were not already read cleanly above, or when
            // forced.
            if (!statisticsRead || force)
            {
                var (latest, _, latestError) = CacheStore.GetStatistics(company);
                if (string.IsNullOrEmpty(latestError))
                {
                    latestCount = latest;
                }
            }
            // Zero is never stored, which keeps StatisticsChanged and this method's skip test from
            // treating a failed read as a match.
            if (latestCount != 0L)
            {
                SqliteStore.SetValue(StatisticsKey(company), latestCount.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Returns three results. A null message means there is no activation value. Messages.oN()
        /// means the lock is busy. PreviousSyncFound is set when the data is in place, either
        /// already summarised or newly uploaded. MemoryFullForCurrentDigestor is set when
        /// outcome.E() holds.
        /// </summary>
        public static (bool PreviousSyncFound, bool MemoryFullForCurrentDigestor, string Message) TryStoreArchive(string company, Action<string> onStatus = null)
        {
            string text = ActivationStore.GetAccountKey();
            if (string.IsNullOrWhiteSpace(text))
            {
                return (PreviousSyncFound: false, MemoryFullForCurrentDigestor: false, Message: null);
            }
            // The lock is taken before the try block, so the finally that releases it runs only
            // after TryEnter succeeded.
            if (!Monitor.TryEnter(SendLock))
            {
                return (PreviousSyncFound: false, MemoryFullForCurrentDigestor: false, Message: Messages.oN());
            }
            try
            {
                StoreResult stored = ResponseCache.BuildSummary(company, text);
                // A summary that BuildSummary can already produce needs no upload. Its fingerprint
                // becomes the sent slug.
                if (stored.Succeeded)
                {
                    SqliteStore.SetValue(SentSlugKey(company), stored.Fingerprint);
                    return (PreviousSyncFound: true, MemoryFullForCurrentDigestor: false, Message: Messages.Pb() + stored.Describe() + Messages.Bz());
                }
                ResponseCache.InternedStrings[company] = stored.ErrorMessage ?? Messages.s();
                // The slug and update count are captured before the index is built. After a
                // successful send, these are the values saved.
                string text2 = CacheStore.ResolveSlug(company);
                long num = CacheStore.GetUpdateCount(company);
                IndexResult index = IndexBuilder.BuildIndex(company, null, default(CancellationToken));
                long lastPercent = -1L;
                // Reports only when the whole percentage changes, so many chunks do not flood the
                // status line. For example, 512 of 2048 bytes gives 512 * 100 / 2048 = 25. A
                // non-positive total reports nothing.
                Action<long, long> onBytes = (onStatus != null) ? ((Action<long, long>)delegate (long sent, long total)
                {
                    if (total <= 0)
                    {
                        return;
                    }
                    long percent = sent * 100 / total;
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        onStatus(Messages.ol() + company + Messages.BIj() + percent + Messages.BIK() + SizeFormat.Format(sent) + Messages.Fs() + SizeFormat.Format(total) + Messages.Go());
                    }
                }) : null;
                TransferOutcome outcome = FileSender.A(new FileInfo(index.OutputPath), index.Prefix, company, text, onBytes);
                // The outcome checks run in order E, F, then A. Only an outcome that passes A()
                // saves the slug, stores the response and validates the reminder.
                if (outcome.E())
                {
                    EntryStore.a(company, false);
                    return (PreviousSyncFound: false, MemoryFullForCurrentDigestor: true, Message: Messages.PC() + (string.IsNullOrWhiteSpace(outcome.e()) ? Messages.s() : (Messages.Pc() + outcome.e())) + Messages.PD());
                }
                if (outcome.F())
                {
                    return (PreviousSyncFound: false, MemoryFullForCurrentDigestor: false, Message: FileSender.D(outcome.f()));
                }
                if (!outcome.A())
                {
                    return (PreviousSyncFound: false, MemoryFullForCurrentDigestor: false, Message: Messages.Pd() + outcome.a());
                }
                SqliteStore.SetValue(SentSlugKey(company), text2);
                ResponseCache.Store(company, num, outcome.d(), index.Prefix);
                ValidateReminder(company, index.Prefix);
                return (PreviousSyncFound: true, MemoryFullForCurrentDigestor: false, Message: Messages.PE() + outcome.G() + Messages.Bz());
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.Pe(), ex);
                return (PreviousSyncFound: false, MemoryFullForCurrentDigestor: false, Message: Messages.Pd() + ex.Message);
            }
            finally
            {
                Monitor.Exit(SendLock);
            }
        }

        /// <summary>
        /// A null text is replaced by Messages.s() before splitting. Otherwise the text up to the
        /// first '\n' is returned, so "a\nb" gives "a".
        /// </summary>
        private static string FirstLine(string text)
        {
            return (text ?? Messages.s()).Split('\n')[0];
        }

        /// <summary>
        /// RoundtripKind preserves the kind written by WriteTime. A missing or unreadable value
        /// returns DateTime.MinValue, which SyncFull treats as overdue.
        /// </summary>
        private static DateTime ReadTime(string key)
        {
            if (!DateTime.TryParse(SqliteStore.GetValue(key), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result))
            {
                return DateTime.MinValue;
            }
            return result;
        }

        /// <summary>
        /// The format comes from Messages.PF() and uses the invariant culture, matching the parse
        /// in ReadTime.
        /// </summary>
        private static void WriteTime(string key, DateTime value)
        {
            SqliteStore.SetValue(key, value.ToString(Messages.PF(), CultureInfo.InvariantCulture));
        }

        public sealed class SyncOptions
        {
            public bool ForceRefresh { get; set; }

            public bool AllowNetwork { get; set; }

            /// <summary>
            /// Passed to LoadHistory on the first history load. The default is one hour.
            /// </summary>
            public TimeSpan CacheDuration { get; set; } = TimeSpan.FromHours(1);

            /// <summary>
            /// When true, and the data was not updated, windowed fetching runs. When false,
            /// SampleDates are checked instead.
            /// </summary>
            public bool UseLocalCache { get; set; } = true;

            public List<DateTime> SampleDates { get; set; }

            /// <summary>
            /// When false, SyncFull returns before any upload, even if there is something to send.
            /// </summary>
            public bool VerifyHashes { get; set; } = true;

            /// <summary>
            /// Makes an updated company return at once, suppresses the age-based recheck and
            /// old-entry drops, and defers a full range resync.
            /// </summary>
            public bool SkipDownload { get; set; }

            /// <summary>
            /// Polled once, just before the upload. Returning true leaves the result Paused.
            /// </summary>
            public Func<bool> CancelRequested { get; set; }

            /// <summary>
            /// Also passed to TryStoreArchive for byte-level upload progress.
            /// </summary>
            public Action<string> StatusReporter { get; set; }

            public Action<string> DetailReporter { get; set; }

            /// <summary>
            /// Receives fractions from 0.05 to 1.0.
            /// </summary>
            public Action<double> ProgressReporter { get; set; }
        }

        public sealed class SyncResult
        {
            /// <summary>
            /// Set only when the company has no cached entry.
            /// </summary>
            public bool Succeeded { get; set; }

            public bool Updated { get; set; }

            public bool Truncated { get; set; }

            public bool RetryNeeded { get; set; }

            public int ItemCount { get; set; }

            public bool NeedsRefresh { get; set; }

            public bool Fresh { get; set; }

            public bool Failed { get; set; }

            public List<string> Details { get; } = new List<string>();

            public int DownloadCount { get; set; }

            public bool Skipped { get; set; }

            public bool Deleted { get; set; }

            public int Total { get; set; }

            /// <summary>
            /// Any positive value makes Completed true in SyncFull.
            /// </summary>
            public int Bytes { get; set; }

            /// <summary>
            /// True when there is something to send to the phone service.
            /// </summary>
            public bool Completed { get; set; }

            public bool Archived { get; set; }

            public bool Paused { get; set; }

            public bool Stale { get; set; }

            public bool Forced { get; set; }

            /// <summary>
            /// Problems found during a pass. RefreshSources compares its count before and after to
            /// decide success.
            /// </summary>
            public List<string> Messages2 { get; } = new List<string>();

            /// <summary>
            /// Informational lines, such as counts of loaded or dropped items, which do not affect
            /// success.
            /// </summary>
            public List<string> Notes { get; } = new List<string>();
        }
    }
}
