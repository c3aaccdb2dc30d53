/*
 * Runs a seven-step report pipeline against the data at a given path and returns the outcome in a
 * ReportResult rather than throwing. BuildReport checks the party fetch and the entry built from
 * the path, then allocates the rows and builds their history. It runs the bill allocation, saves
 * and processes the vouchers, builds and generates bill summaries, and finally imports a feed
 * whose items are split into processed and skipped counts. Local helpers report progress as step n
 * of PageSizeLimit and check for cancellation. DescribeIssues turns the posted state of processed
 * entries into an error that stops the run, and ReportResult.ToReportText renders the collected
 * counters.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using App.Accounting;
using App.Strings;
using Ledger;


namespace Allocation
{
    public static class TaxReportBuilder
    {
        /// <summary>
        /// Number of pipeline steps. It is the progress Total and ReportResult.TotalSteps, and
        /// ToReportText shows the import counts only once StepIndex reaches it.
        /// </summary>
        public const int PageSizeLimit = 7;

        public const string RefreshHelpText = "Run Refresh All from the sidebar, which reads them from Tally, or type them in \"Last Tax #\" and \"Last BOS #\" on Voucher Input.";

        /// <summary>
        /// Always returns a result. Any exception, including cancellation, is caught and its
        /// message stored in StatusText, and StepIndex shows the last step that completed. A
        /// non-null allocatedEntries skips OrderAllocator, and ignoreLastReportDate forces the last
        /// report date to null.
        /// </summary>
        public static ReportResult BuildReport(string path, List<VoucherDetail> entries, List<VoucherDetail>? allocatedEntries = null, IProgress<ProgressDialog.ProgressReport>? progress = null, CancellationToken cancellationToken = default, bool ignoreLastReportDate = false)
        {
            // Reports progress only when a sink was passed, but checks cancellation on every call,
            // so each Step call is also a cancellation point.
            void Step(int step, string label, string? detail = null)
            {
                if (progress != null)
                {
                    progress.Report(new ProgressDialog.ProgressReport
                    {
                        Completed = step,
                        Total = PageSizeLimit,
                        StatusText = label,
                        DetailText = detail
                    });
                }
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Wraps the outer progress so that a sub-operation's own StatusText appears as the
            // detail line under a fixed step number and label. Progress<T> posts callbacks to the
            // synchronization context captured at construction, so these can arrive after the
            // pipeline has moved on.
            IProgress<ProgressDialog.ProgressReport> CreateStepProgress(int step, string label)
            {
                return new Progress<ProgressDialog.ProgressReport>(report =>
                {
                    if (progress == null) return;
                    progress.Report(new ProgressDialog.ProgressReport
                    {
                        Completed = step,
                        Total = PageSizeLimit,
                        StatusText = label,
                        DetailText = report.StatusText
                    });
                });
            }

            // Passed to PositionHistory as its log callback. Each message appears as step 2 detail
            // and, through Step, lets cancellation interrupt history building.
            void Log(string message) => Step(2, StringTable.aRA(), message);

            var result = new ReportResult();
            var started = DateTime.Now;
            try
            {
                Step(1, StringTable.VY());
                // The party fetch must succeed before any other work, and its error text is
                // wrapped into the exception message.
                if (!PartyDataService.TryFetchParty(path, out var fetchError, null, default)) throw new Exception(StringTable.Vy() + fetchError + StringTable.VZ());
                result.StepIndex = 1;
                var entry = EntryBuilder.Build(path);
                // A null entries list is treated as empty and is then rejected by the count check.
                var rows = entries ?? new List<VoucherDetail>();
                if (rows.Count == 0) throw new Exception(StringTable.Vz());
                if (entry.Senses.Count == 0) throw new Exception(StringTable.vA());
                // If either KeyValueStore comparison returns false, the run aborts with one shared
                // message.
                if (!KeyValueStore.IsDifferentFrom(entry.Domain, entry.Pronunciation, StringTable.va(), path)
                    || !KeyValueStore.IsDifferentFrom(entry.Level, entry.PartOfSpeech, StringTable.vB(), path))
                    throw new Exception(StringTable.vb());
                // Collects the ledger names of rows that have no TaxRate and whose matching sense,
                // found by case-insensitive LedgerName, has no Email. A row with a blank name is
                // listed under a placeholder, and duplicates are merged case-insensitively.
                var missing = rows
                    .Where(h => string.IsNullOrWhiteSpace(h.TaxRate)
                        && string.IsNullOrWhiteSpace(entry.Senses.FirstOrDefault(i => string.Equals(i.LedgerName, h.LedgerName, StringComparison.OrdinalIgnoreCase))?.Email))
                    .Select(static h => !string.IsNullOrWhiteSpace(h.LedgerName) ? h.LedgerName.Trim() : StringTable.aqz())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (missing.Count > 0)
                {
                    // At most 15 names are listed. For example, 18 missing names show the first 15
                    // plus a suffix that carries the count 3.
                    string header = StringTable.vC(),
                    names = string.Join(StringTable.CachedString577(), missing.Take(15)),
                    more = missing.Count <= 15 ? StringTable.DecodedString35() : StringTable.VM() + (missing.Count - 15) + StringTable.Vm(),
                    footer = StringTable.vc();
                    throw new Exception(header + names + more + footer);
                }
                Step(2, StringTable.vD());
                // Allocations supplied by the caller bypass OrderAllocator entirely.
                var allocated = allocatedEntries ?? OrderAllocator.Allocate(rows, entry.Senses);
                if (allocated.Count == 0) throw new Exception(StringTable.vd());
                PositionHistory.HistoryResult history;
                // Cancellation passes through unchanged, while any other history error is
                // rewrapped keeping only its message.
                try { history = PositionHistory.BuildFromRequest(entry, allocated, Log, cancellationToken); }
                catch (OperationCanceledException) { throw; }
                catch (Exception historyError) { throw new Exception(StringTable.vE() + historyError.Message); }
                // Reports step 2 again with no detail, replacing the last history log line shown.
                Step(2, StringTable.vD());
                var notes = new List<string>();
                var processed = BillAllocator2.AllocateBills(
                    entry.Headword,
                    entry.Reading,
                    entry.Kana,
                    entry.Romanization,
                    entry.Pronunciation,
                    entry.PartOfSpeech,
                    entry.CreatedOn,
                    entry.UpdatedOn,
                    allocated,
                    entry.Senses,
                    entry.Examples,
                    entry.Links,
                    entry.Score,
                    entry.Weight,
                    entry.Notes,
                    entry.Domain,
                    entry.Level,
                    new DateTime?(entry.ExpiresOn),
                    new DateTime?(entry.CheckedOn),
                    history,
                    notes);
                foreach (var note in notes) result.Messages.Add(StringTable.ve() + note);
                // WarningCount is the number of distinct invoice keys among the processed entries,
                // compared case-insensitively, not the number of notes.
                result.WarningCount = processed.Select(BillAllocator2.BuildInvoiceKey).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                result.ProcessedEntries = processed;
                result.StepIndex = 2;
                Step(3, StringTable.vF());
                // Captures each entry's LookupKey before the statuses change and the allocation
                // runs, and hands this map to Allocate.
                var keys = processed.ToDictionary(static m => m, static m => m.LookupKey);
                foreach (var detail in processed)
                    AccountClassifier.SetStatus(detail, AccountClassifier.StatusKind.InProgress);
                // Entries are saved in their in-progress state before Allocate and saved again
                // after it, so the changes Allocate makes are stored.
                LedgerQueries.SaveVouchersByKey(path, processed);
                result.Company = BillAllocator2.Allocate(path, processed, CreateStepProgress(3, StringTable.vF()), cancellationToken, keys);
                result.Messages.AddRange(result.Company.Tags);
                LedgerQueries.SaveVouchersByKey(path, processed);
                // A pending cancellation aborts here only when the returned header is Locked.
                if (result.Company.Locked) cancellationToken.ThrowIfCancellationRequested();
                result.StepIndex = 3;

                // A non-null description means there are unposted groups, failed groups or header
                // errors, and the run aborts with StepIndex left at 3.
                var issues = DescribeIssues(result.Company, processed);
                if (issues != null) throw new Exception(issues);
                Step(4, StringTable.vf());
                // Unlike the final fetch, a failure of this second fetch stops the run.
                if (!PartyDataService.TryFetchParty(path, out var refetchError, null, default)) throw new Exception(StringTable.vG() + refetchError + StringTable.vg());
                result.StepIndex = 4;
                Step(5, StringTable.vH());
                var stock = LedgerQueries.GetStockRecords(path);
                var closing = LedgerQueries.GetClosingRecords(path);
                var warnings = new List<string>();
                // When the date is ignored it is null, so FormatOverdueNotice receives no date.
                DateTime? lastReportDate = ignoreLastReportDate ? null : global::Ledger.ReportBuilder.GetLastReportDate(path);
                List<BillSummary> bills;
                // When an overdue notice exists, no bills are built and a message carrying the
                // last report date is added. Bills stay empty, so ErrorCount becomes 0 and
                // GenerateReport runs on an empty list.
                if (global::Ledger.ReportBuilder.FormatOverdueNotice(lastReportDate, entry.UpdatedOn) != null)
                {
                    bills = new List<BillSummary>();
                    result.Messages.Add(StringTable.vh() + lastReportDate?.ToString(StringTable.DecodedString55()) + StringTable.vI());
                }
                else
                {
                    bills = global::Ledger.ReportBuilder.AllocateBills(path, entry.CreatedOn, entry.UpdatedOn, entry.Score, stock, closing, warnings, lastReportDate);
                }
                foreach (var warning in warnings) result.Messages.Add(StringTable.vi() + warning);
                // ErrorCount is the number of bill summaries produced.
                result.ErrorCount = bills.Count;
                result.StepIndex = 5;
                Step(6, StringTable.vJ());

                var billKeys = bills.ToDictionary(static m => m, static m => m.LookupKey);
                foreach (var bill in bills)
                    AccountClassifier.SetStatus(bill, AccountClassifier.StatusKind.InProgress);
                // Uses the same save-before-and-after pattern as the voucher step, so the
                // generated state of each bill is stored.
                LedgerQueries.SaveVoucherItems(path, bills);
                result.ComparisonCompany = global::Ledger.ReportBuilder.GenerateReport(path, bills, CreateStepProgress(6, StringTable.vJ()), cancellationToken, billKeys);
                LedgerQueries.SaveVoucherItems(path, bills);
                if (result.ComparisonCompany.Locked) cancellationToken.ThrowIfCancellationRequested();
                // A failed final fetch is only recorded as a message and does not stop the run.
                if (!PartyDataService.TryFetchParty(path, out var finalError, null, default)) result.Messages.Add(StringTable.vj() + finalError + StringTable.vK());
                result.StepIndex = 6;
                Step(7, StringTable.vk());

                var ledgers = App.Accounting.FeedImporter.ImportFeed(path, CreateStepProgress(7, StringTable.vk()), cancellationToken);
                // Items with a blank Region count as processed and the rest as skipped. For
                // example, 10 items with 4 blank regions give 4 processed and 6 skipped.
                result.ProcessedCount = ledgers.Count(static m => string.IsNullOrWhiteSpace(m.Region));
                result.SkippedCount = ledgers.Count - result.ProcessedCount;
                result.StepIndex = 7;
                result.Succeeded = true;
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.vL(), ex);
                result.StatusText = ex.Message;
            }
            // Elapsed is set on both the success and the failure path.
            result.Elapsed = DateTime.Now - started;
            return result;
        }

        /// <summary>
        /// Groups entries by invoice key and classifies each group. It returns null only when every
        /// group is fully posted and the header is null or has no errors.
        /// </summary>
        public static string? DescribeIssues(VoucherHeader? company, List<VoucherDetail>? entries)
        {
            var groups = (entries ?? new List<VoucherDetail>()).GroupBy(BillAllocator2.BuildInvoiceKey, StringComparer.OrdinalIgnoreCase).ToList();
            // A group counts here only when all of its entries are posted. Null or empty input
            // gives zero groups, so all three counts are 0.
            var blank = groups.Count(static m => m.All(static a1 => AccountClassifier.IsPosted(a1.LookupKey)));
            // A conflicting group is not fully posted and contains at least one failed entry, and
            // every other group counts as remaining. For example, 5 groups with 2 fully posted and
            // 1 holding a failure give 2, 1 and 2.
            var conflicting = groups.Count(static m => !m.All(static a1 => AccountClassifier.IsPosted(a1.LookupKey)) && m.Any(static a1 => AccountClassifier.IsFailed(a1.LookupKey)));
            var remaining = groups.Count - blank - conflicting;
            if (remaining == 0 && conflicting == 0) if (company == null || company.ErrorCount == 0) return null;
            // Quotes up to three header tags as samples.
            var samples = (company?.Tags ?? new List<string>()).Take(3).ToList();
            // Parts 2, 4 and 6 are optional and fall back to one fixed table entry when their
            // count is zero or their sample list is empty.
            string[] parts = new string[8];
            parts[0] = StringTable.vl();
            parts[1] = $"{blank}{StringTable.CachedString384()}{groups.Count}{StringTable.vM()}{remaining}{StringTable.vm()}";
            parts[2] = conflicting <= 0 ? StringTable.DecodedString35() : $"{StringTable.CachedString508()}{conflicting}{StringTable.vN()}";
            parts[3] = StringTable.CachedString362();
            parts[4] = samples.Count > 0 ? StringTable.vn() + string.Join(StringTable.CachedString489(), samples) : StringTable.DecodedString35();
            parts[5] = StringTable.vO();
            parts[6] = conflicting > 0 ? StringTable.vo() : StringTable.DecodedString35();
            parts[7] = StringTable.vP();
            return string.Concat(parts);
        }

        /// <summary>
        /// A mutable outcome that BuildReport fills step by step, so after a failure it holds
        /// whatever was set before the exception.
        /// </summary>
        public class ReportResult
        {
            public bool Succeeded { get; set; }

            public string? StatusText { get; set; }

            public int StepIndex { get; set; }

            /// <summary>
            /// Always equals PageSizeLimit, however far the run got.
            /// </summary>
            public int TotalSteps => PageSizeLimit;

            public int WarningCount { get; set; }

            public VoucherHeader? Company { get; set; }

            public int ErrorCount { get; set; }

            public VoucherHeader? ComparisonCompany { get; set; }

            public int ProcessedCount { get; set; }

            public int SkippedCount { get; set; }

            public TimeSpan Elapsed { get; set; }

            /// <summary>
            /// Collects notes, header tags, warnings and notices in the order the steps add them.
            /// </summary>
            public List<string> Messages { get; set; } = new List<string>();

            public List<VoucherDetail> ProcessedEntries { get; set; } = new List<VoucherDetail>();

            /// <summary>
            /// Header lines appear only when their header was set, and the exception suffix appears
            /// only when ExceptionCount is positive.
            /// </summary>
            public string ToReportText()
            {
                var lines = new List<string>
                {
                    StringTable.aqT() + Elapsed.TotalSeconds.ToString(StringTable.tz()) + StringTable.DecodedString50(),
                    StringTable.aqt() + WarningCount
                };
                if (Company != null)
                {
                    lines.Add(StringTable.aqU() + Company.AlteredCount + StringTable.aqu() + Company.ErrorCount + StringTable.aqV()
                        + (Company.ExceptionCount <= 0 ? StringTable.DecodedString35() : StringTable.CachedString433() + Company.ExceptionCount + StringTable.aqv()));
                }
                lines.Add(StringTable.aqW() + ErrorCount);
                if (ComparisonCompany != null)
                {
                    lines.Add(StringTable.aqw() + ComparisonCompany.AlteredCount + StringTable.aqu() + ComparisonCompany.ErrorCount + StringTable.aqV()
                        + (ComparisonCompany.ExceptionCount <= 0 ? StringTable.DecodedString35() : StringTable.CachedString433() + ComparisonCompany.ExceptionCount + StringTable.aqv()));
                }
                // Import counts are shown only when all seven steps completed.
                if (StepIndex >= PageSizeLimit)
                {
                    lines.Add(StringTable.aqX() + ProcessedCount + StringTable.aqx() + SkippedCount + StringTable.aqY());
                }
                if (Messages.Count > 0)
                {
                    lines.Add(StringTable.aqy() + string.Join(StringTable.CachedString424(), Messages));
                }
                // BuildReport sets StatusText only on its failure path, so this line marks a
                // failed run.
                if (!string.IsNullOrWhiteSpace(StatusText))
                {
                    lines.Add(StringTable.aqZ() + StatusText);
                }
                return string.Join(StringTable.CachedString489(), lines);
            }
        }
    }
}
