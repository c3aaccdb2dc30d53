/*
 * Turns one voucher record into a posted entry and reports the outcome in a BillResult.
 * BuildReport checks the two ledger names taken from the record's Source, the due date and the
 * rounded amount. It refreshes the ledger names once when one is missing and rejects the record if
 * a matching listing already exists. It then sends text from BuildReportText and reads back the
 * created, altered and error counts. Retry exhaustion anywhere gives a skipped result, while other
 * exceptions are logged and rejected. After a successful create, rows stored under a time-stamped
 * batch tag fill in the result's ledger, status and number.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Reconciliation
{
    public static class ReportBuilder
    {
        /// <summary>
        /// The result is built before the try block, so every return path, including both catch
        /// handlers, returns this same object with the voucher number, party and amount already
        /// set.
        /// </summary>
        public static BillSyncService.BillResult BuildReport(BillSyncService.VoucherRecord record)
        {
            // A missing Source or a missing key falls back to Messages.s(), and trimming means
            // names made only of whitespace fail the length check below.
            string sourceLedger = ((string)record.Source?[Resources.Messages.Qm()] ?? Resources.Messages.s()).Trim();
            string targetLedger = ((string)record.Source?[Resources.Messages.QN()] ?? Resources.Messages.s()).Trim();
            BillSyncService.BillResult result = new BillSyncService.BillResult
            {
                VoucherNumber = record.VoucherNumber, PartyName = record.PartyName, VoucherType = record.VoucherType, ReferenceText = targetLedger, Amount = record.Amount
            };
            try
            {
                if (sourceLedger.Length == 0 || targetLedger.Length == 0) return BillSyncService.MarkRejected(result, Resources.Messages.Qn());
                // The comparison ignores case, so "Cash" and "cash" count as the same ledger and
                // are rejected.
                if (string.Equals(sourceLedger, targetLedger, StringComparison.OrdinalIgnoreCase)) return BillSyncService.MarkRejected(result, Resources.Messages.QO());
                if (!DateTime.TryParseExact(record.DueDateText, Resources.Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)) return BillSyncService.MarkRejected(result, Resources.Messages.Qo());
                // The party name serves as the company key, and the amount is rounded to that
                // company's decimal count before any test.
                string company = record.PartyName; int decimals = DecimalSettings.GetDecimals(company); double amount = DecimalSettings.RoundAmount(record.Amount, decimals);
                // The rounded value replaces result.Amount, so rejections report it. Zero,
                // negative and near-zero amounts at or below the tolerance are rejected.
                result.Amount = amount; if (amount <= DecimalSettings.RoundingTolerance(decimals)) return BillSyncService.MarkRejected(result, Resources.Messages.QP());
                var ledgerNames = new HashSet<string>(LedgerStore.LoadSecondaryNames(company) ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                // Only one import is attempted, and the names are reloaded afterwards. A null list
                // is treated as an empty set.
                if (!ledgerNames.Contains(sourceLedger) || !ledgerNames.Contains(targetLedger)) { try { LedgerStore.ImportLedgerXml(company); } catch (global::WebHost.PageFetcher.RetryExhaustedException) { return BillSyncService.MarkSkipped(result); } ledgerNames = new HashSet<string>(LedgerStore.LoadSecondaryNames(company) ?? new List<string>(), StringComparer.OrdinalIgnoreCase); }
                // The source ledger is checked before the target. Each one must be among the names
                // and also have a page in PageStore.
                foreach (string ledger in new[] { sourceLedger, targetLedger }) { if (!ledgerNames.Contains(ledger)) return BillSyncService.MarkRejected(result, Resources.Messages.pF() + ledger + Resources.Messages.Qp()); if (!global::Reporting2.PageStore.ContainsPage(company, ledger)) return BillSyncService.MarkRejected(result, Resources.Messages.pF() + ledger + Resources.Messages.QQ()); }
                string voucherNumber = BillSyncService.ResolveVoucherType(record, Resources.Messages.Qq(), company, result, true);
                // A null number returns the result as ResolveVoucherType left it, because that
                // call also receives the result.
                if (voucherNumber == null) return result; result.DueDateText = voucherNumber;
                // Both date bounds are the due date, so only that single day's listings are
                // searched.
                List<global::Reporting2.ListingScraper.Listing> listings; try { listings = global::Reporting2.ListingScraper.FetchListings(company, date, date); } catch (global::WebHost.PageFetcher.RetryExhaustedException) { return BillSyncService.MarkSkipped(result); }
                // Flagged records skip the duplicate check entirely.
                if (!record.IsFlagged) { var match = global::Reporting2.ListingScraper.FindMatchingListing(company, listings, voucherNumber, amount, targetLedger, sourceLedger, true); if (match != null) return BillSyncService.MarkRejected(result, $"{Resources.Messages.QR()}{voucherNumber}{Resources.Messages.t()}{match.Status()}{Resources.Messages.Qr()}"); }
                // Resolution runs only for Incomplete status, and a null from it skips the record.
                string ledgerName = global::Reporting2.RecordCodec.ResolveStatus(company, voucherNumber) == global::Reporting2.RecordCodec.ResolutionKind.Incomplete ? BillSyncService.ResolveVoucherNumber(company, voucherNumber, date, false) : Resources.Messages.s(); if (ledgerName == null) return BillSyncService.MarkSkipped(result);
                string narration = ((string)record.Source?[Resources.Messages.BV()] ?? Resources.Messages.s()).Trim();
                string reportText = BuildReportText(voucherNumber, date, ledgerName, sourceLedger, targetLedger, amount, record.Status, narration);
                // Preview mode stores the text and marks the result synced. Nothing is sent,
                // logged or stored.
                if (BillSyncService.PreviewMode) { BillSyncService.PreviewReport = reportText; result.IsSynced = true; return result; }
                // The references are taken before sending, so ImportRecords gets the set that
                // existed before this import.
                var knownReferences = new HashSet<string>(listings.Select(listing => listing.Reference()), StringComparer.OrdinalIgnoreCase);
                string response; try { response = global::WebHost.PageFetcher.GetPage(global::WebHost.ColumnFormatter.WrapEnvelope(company, reportText)); } catch (global::WebHost.PageFetcher.RetryExhaustedException) { return BillSyncService.MarkSkipped(result); }
                var (created, altered, errors, _) = global::WebHost.ColumnFormatter.ParseImportCounts(response);
                // The log is saved whatever the counts are.
                var importLog = new global::Reporting2.ImportLog(Resources.Messages.QS()); importLog.Record(0, 1, 1, created, altered, errors, 0, null, response, reportText); importLog.Save();
                // When nothing was created, the first regex group from the response becomes the
                // reason if the pattern matches. Otherwise a fixed message is used.
                if (created < 1) { var failure = System.Text.RegularExpressions.Regex.Match(response ?? Resources.Messages.s(), Resources.Messages.Iw(), System.Text.RegularExpressions.RegexOptions.Singleline); return BillSyncService.MarkRejected(result, failure.Success ? Resources.Messages.QT() + failure.Groups[1].Value.Trim() : Resources.Messages.Qs()); }
                global::Reporting2.PartyImporter.ClearFetchedAt(company);
                // The current local time makes the tag distinct, which lets the rows stored by
                // this import be loaded back by tag.
                string batchTag = Resources.Messages.ir() + DateTime.Now.ToString(Resources.Messages.Qt(), System.Globalization.CultureInfo.InvariantCulture);
                // A row whose absolute measure is within 0.01 of the amount is preferred; for
                // example, a measure of -250.00 matches an amount of 250.00. Otherwise the first
                // row is taken. Errors here are only logged, and the result is still marked
                // synced.
                try { global::Reporting2.RecordStore.ImportRecords(company, knownReferences, date, date, Resources.Messages.QS(), batchTag, response); var row = global::Reporting2.RecordStore.LoadReportRows(company, batchTag).FirstOrDefault(candidate => candidate.GetMeasure() is double measure && Math.Abs(Math.Abs(measure) - amount) < 0.01) ?? global::Reporting2.RecordStore.LoadReportRows(company, batchTag).FirstOrDefault(); if (row != null) { result.LedgerName = row.GetLocality(); result.Status = row.GetTitle(); result.DueDateText = string.IsNullOrWhiteSpace(row.GetRegion()) ? voucherNumber : row.GetRegion(); } } catch (Exception storeError) { global::WebHost.PageFetcher.LogError(Resources.Messages.QU(), storeError); }
                // BillName takes the record's DueDateText, and an empty ledger name falls back to
                // the resolved one.
                result.IsSynced = true; result.BillName = record.DueDateText; if (string.IsNullOrWhiteSpace(result.LedgerName)) result.LedgerName = ledgerName; return result;
            }
            catch (global::WebHost.PageFetcher.RetryExhaustedException) { return BillSyncService.MarkSkipped(result); } catch (Exception ex) { global::WebHost.PageFetcher.LogError(Resources.Messages.Qu(), ex); return BillSyncService.MarkRejected(result, ex.Message); }
        }

        /// <summary>
        /// Builds the import text by string assembly alone. Every free-text value goes through
        /// Escape before insertion.
        /// </summary>
        public static string BuildReportText(string voucherNumber, DateTime date, string ledgerName, string sourceLedger, string targetLedger, double amount, string status, string narration = "")
        {
            // A blank ledger name or narration leaves out its whole wrapped part rather than
            // inserting empty tags.
            string escapedNumber = global::WebHost.ColumnFormatter.Escape(voucherNumber), amountText = DecimalSettings.FormatInvariant(amount), ledgerPart = string.IsNullOrWhiteSpace(ledgerName) ? Resources.Messages.s() : $"{Resources.Messages.hq()}{(global::WebHost.ColumnFormatter.Escape(ledgerName))}{Resources.Messages.hR()}";
            string narrationPart = string.IsNullOrWhiteSpace(narration) ? Resources.Messages.s() : $"{Resources.Messages.QV()}{(global::WebHost.ColumnFormatter.Escape(narration.Trim()))}{Resources.Messages.Qv()}";
            // The escaped number appears twice, and the target ledger is inserted twice. The same
            // amountText sits beside both the target and source ledgers.
            return $@"{Resources.Messages.hT()}{escapedNumber}{Resources.Messages.ht()}{date.ToString(Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture)}{Resources.Messages.hU()}{(global::WebHost.ColumnFormatter.Escape(status ?? Resources.Messages.s()))}{Resources.Messages.hu()}{escapedNumber}{Resources.Messages.hV()}{ledgerPart}{narrationPart}{Resources.Messages.hv()}{(global::WebHost.ColumnFormatter.Escape(targetLedger))}{Resources.Messages.hW()}{(global::WebHost.ColumnFormatter.Escape(targetLedger))}{Resources.Messages.hw()}{amountText}{Resources.Messages.hX()}{(global::WebHost.ColumnFormatter.Escape(sourceLedger))}{Resources.Messages.hx()}{amountText}{Resources.Messages.hY()}";
        }
    }
}
