/*
 * Keeps a local store of one company's vouchers in step with a remote server, one calendar period
 * at a time. FetchVouchersInRange and RefreshCachedRanges send each period through FetchPeriod or
 * FetchPeriodInChunks, which both add into one ReportRecord through FetchChunk and then save it
 * with SaveRecord. ImportMonthlyVouchers works separately: it reads stored months and per-key line
 * counts from SQLite, fetches each month again, and inserts payment lines only where their count
 * matches. Settings stored per company carry a last-refresh timestamp, which IsCacheStale reads,
 * and a marker that FetchRecentMonths writes and HasPendingRefresh reads.
 */
namespace Reconciliation;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;
using WebHost;
using Messages = global::Resources.Messages;

public static partial class CacheStore
{
    /// <summary>
    /// A comma-separated list of field paths, where dotted names reach into nested collections and
    /// a trailing asterisk takes every field under that path.
    /// </summary>
    private const string ReportColumnNames = "Date, Guid, VoucherTypeName, VoucherNumber, Partyledgername, Amount, AlterId, MasterId, IsDeleted, IsInvoice, IsCancelled, IsOptional, Narration, BasicShipVesselNo, Reference, ReferenceDate, BasicShipDocumentNo, BasicShippingDate, BasicShipDeliveryNote, BasicPurchaseOrderNo, BasicShippedBy, PartyName, PartyMailingName, Address, StateName, CountryOfResidence, GSTRegistrationType, PartyGSTIN, PlaceOfSupply, PartyPincode, EWayBillDetails.BillNumber, EWayBillDetails.BillDate, EWayBillDetails.BillStatus, AllLedgerEntries.LedgerName, AllLedgerEntries.Amount, AllLedgerEntries.IsDeemedPositive, AllLedgerEntries.BillAllocations.Name, AllLedgerEntries.BillAllocations.BillType, AllLedgerEntries.BillAllocations.BillDate, AllLedgerEntries.BillAllocations.Amount, AllLedgerEntries.BillAllocations.InterestCollection.*, AllLedgerEntries.InterestCollection.*, AllInventoryEntries.StockItemName, AllInventoryEntries.ActualQty, AllInventoryEntries.BilledQty, AllInventoryEntries.Amount, AllInventoryEntries.Rate, AllInventoryEntries.BatchAllocations.BatchName, AllInventoryEntries.BatchAllocations.GodownName, AllInventoryEntries.IsDeemedPositive, AllInventoryEntries.BatchAllocations.ActualQty, AllInventoryEntries.BatchAllocations.TrackingNumber, AllInventoryEntries.BasicUserDescription, AllLedgerEntries.UserDescription, LedgerEntries.UserDescription, LedgerEntries.LedgerName, LedgerEntries.Amount, LedgerEntries.IsDeemedPositive, AllInventoryEntries.AccountingAllocations.LedgerName, AllInventoryEntries.AccountingAllocations.Amount, AllInventoryEntries.AccountingAllocations.IsDeemedPositive, CmpGSTIN, CmpGSTState, CmpGSTRegistrationType, IRN, IRNAckNo, IRNAckDate, IRNQRCode, BasicBuyerName, ConsigneeMailingName, BasicBuyerAddress, ConsigneeStateName, ConsigneeGSTIN, ConsigneePinCode, ConsigneeCountryName, BasicFinalDestination, BasicDueDateOfPymt, BasicOrderRef, BillOfLadingNo, BillOfLadingDate, BasicOrderDate, AllInventoryEntries.GSTHSNName, AllInventoryEntries.GSTHSNDescription, AllInventoryEntries.GSTOvrdnTaxability, AllInventoryEntries.RateDetails.GSTRateDutyHead, AllInventoryEntries.RateDetails.GSTRate, AllInventoryEntries.Discount, EWayBillDetails.ValidUpto, EWayBillDetails.UpdatedDate, EWayBillDetails.DocumentType, EWayBillDetails.SubType, EWayBillDetails.ConsignorPlace, EWayBillDetails.ConsignorPinCode, EWayBillDetails.ConsignorAddress, EWayBillDetails.ConsigneePlace, EWayBillDetails.ConsigneePinCode, EWayBillDetails.ConsigneeAddress, EWayBillDetails.ShippedFromState, EWayBillDetails.ShippedToState, EWayBillDetails.TransportDetails.TransportMode, EWayBillDetails.TransportDetails.VehicleNumber, EWayBillDetails.TransportDetails.VehicleType, EWayBillDetails.TransportDetails.Distance, EWayBillDetails.TransportDetails.TransporterID, EWayBillDetails.TransportDetails.TransporterName, EWayBillDetails.TransportDetails.DocumentNumber, EWayBillDetails.TransportDetails.DocumentDate";

    public const string InvoiceFieldsReadKey = "InvoiceFieldsRead";

    public const string SchemaVersion = "2";

    public const string StockFlagsTriedKey = "StockFlagsTried";

    private const int DefaultRetryCount = 1;

    /// <summary>
    /// Results come back in the same order as the periods, one record per period, failed periods
    /// included. The progress callback receives the count done so far, the total and that period's
    /// record.
    /// </summary>
    public static List<ReportRecord> FetchVouchersInRange(string company, DateTime from, DateTime to, RowAction? progress = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(company)) throw new ArgumentException(Messages.aHp());
        // Bounds given in reverse order are swapped rather than rejected, so the same range is
        // fetched either way.
        if (to < from) { (from, to) = (to, from); }

        List<(DateTime Start, DateTime End)> periods = SplitByMonth(from, to);
        List<ReportRecord> results = new();

        for (int i = 0; i < periods.Count; i++)
        {
            // Cancellation is only checked between periods, so a period already being fetched runs
            // to the end before the token is seen.
            cancellationToken.ThrowIfCancellationRequested();
            (DateTime start, DateTime end) = periods[i];
            ReportRecord result = FetchPeriod(company, start, end);
            // A period is fetched again in two halves only when its Label differs from
            // Messages.ar() and NeedsRetry accepts it. The retry's record replaces the first one
            // in the results, and both records have already been saved.
            if (result.Label != Messages.ar() && NeedsRetry(result))
            {
                result = FetchPeriodInChunks(company, start, end);
            }
            results.Add(result);
            progress?.Invoke(i + 1, periods.Count, result);
        }

        // Runs only after the loop has finished normally; a cancellation thrown inside the loop
        // skips it. Its own failure is logged, never thrown, so the fetched results are still
        // returned.
        try
        {
            CountStoredPages(company);
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.aHQ(), ex);
        }

        return results;
    }

    public static ReportRecord FetchPeriod(string company, DateTime from, DateTime to)
    {
        // The timer starts before the fetch, so Average holds the elapsed seconds for failed
        // attempts too.
        var result = CreateResult(from, to);
        var started = DateTime.UtcNow;
        try
        {
            FetchChunk(company, from, to, result);
        }
        catch (Exception ex)
        {
            result.Label = Messages.ah();
            result.Note = ex.Message;
            // IsActive is set only when the fetcher gave up after its retries. NeedsRetry then
            // returns false, so callers don't try the period again in halves.
            result.IsActive = ex is PageFetcher.RetryExhaustedException;
            PageFetcher.LogError(Messages.aHq(), ex);
        }
        result.Average = (DateTime.UtcNow - started).TotalSeconds;
        // Saved on success and on failure alike, so every attempt leaves a stored record of its
        // outcome.
        SaveRecord(company, result);
        return result;
    }

    public static ReportRecord FetchPeriodInChunks(string company, DateTime from, DateTime to)
    {
        var result = CreateResult(from, to);
        var started = DateTime.UtcNow;
        // The first half ends 14 days after the start, and the second half begins the day after.
        // For a period running from day 1 to day 31 of a month, that gives days 1–15 and 16–31. A
        // period of 14 days or fewer (split >= to) is fetched whole.
        DateTime split = from.AddDays(14);
        try
        {
            if (split >= to)
            {
                FetchChunk(company, from, to, result);
            }
            else
            {
                // Both halves add into the same record. If the second half throws, the first
                // half's counts remain in it next to the failure label.
                FetchChunk(company, from, split, result);
                FetchChunk(company, split.AddDays(1), to, result);
            }
        }
        catch (Exception ex)
        {
            result.Label = Messages.ah();
            result.Note = ex.Message;
            result.IsActive = ex is PageFetcher.RetryExhaustedException;
            PageFetcher.LogError(Messages.aHR(), ex);
        }
        result.Average = (DateTime.UtcNow - started).TotalSeconds;
        SaveRecord(company, result);
        return result;
    }

    private static ReportRecord CreateResult(DateTime from, DateTime to)
    {
        // The Code comes only from the start date, so a period fetched whole and fetched in halves
        // gets the same Code.
        return new ReportRecord
        {
            Code = from.ToString(Messages.aHr(), CultureInfo.InvariantCulture),
            FromDate = from,
            ToDate = to,
        };
    }

    /// <summary>
    /// Returns true only for a record whose fetch did not run out of retries and whose Note (or
    /// Messages.s() when Note is null) does not contain Messages.aHS(), compared without regard to
    /// case.
    /// </summary>
    private static bool NeedsRetry(ReportRecord record)
    {
        if (!record.IsActive)
            return !(record.Note ?? Messages.s()).Contains(Messages.aHS(), StringComparison.OrdinalIgnoreCase);
        return false;
    }

    private static void FetchChunk(string company, DateTime from, DateTime to, ReportRecord result)
    {
        string response = PageFetcher.GetPage(BuildInvoiceQuery(company, from, to));
        // Ticks adds up the raw response length over every chunk, counting a null response as
        // zero.
        result.Ticks += response?.Length ?? 0;

        // The server can report an error inside a normal response. When that marker text is found,
        // the error tag's content (or a fallback message) is raised as an exception, and the
        // caller turns it into a failed record.
        if (!string.IsNullOrWhiteSpace(response) && response.IndexOf(Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            throw new Exception(Messages.aHs() + (ExtractTagContent(response, Messages.afy()) ?? Messages.aHT()));
        }

        List<RecordDetails> entries = ParseListings(response, company);
        result.Quantity += entries.Count;
        // Counts add up across chunks, while Bytes keeps the largest value seen. The guard is
        // needed because Max throws on an empty sequence.
        result.Level += entries.Sum(ExpressionCache.Instance.CountFirst);
        result.Rank += entries.Sum(ExpressionCache.Instance.CountSecond);
        result.Duration += entries.Sum(ExpressionCache.Instance.CountThird);
        if (entries.Count > 0)
        {
            result.Bytes = Math.Max(result.Bytes, entries.Max(ExpressionCache.Instance.GetNumber));
        }
        // Runs only after the counts are taken, and it is given the exact from/to range of this
        // chunk with its parsed entries.
        PurgeRecords(company, from, to, entries);
    }

    public static List<ReportRecord> FetchRecentMonths(string company, CancellationToken cancellationToken = default)
    {
        // The window covers three whole months: from the first day of the month two months before
        // the current one, to the last day of the current month.
        DateTime monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        List<ReportRecord> results = FetchVouchersInRange(company, monthStart.AddMonths(-2), monthStart.AddMonths(1).AddDays(-1), null, cancellationToken);
        // Marks the company only when every returned record satisfies IsEmptyValue.
        // HasPendingRefresh returns false once this marker is stored.
        if (results.All(ExpressionCache.Instance.IsEmptyValue))
        {
            SettingStore.SetSetting(Messages.OV(), Messages.Ov(), company);
        }
        return results;
    }

    internal static bool HasCachedData(string company)
    {
        try
        {
            using SqliteConnection connection = SqliteStore.OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = Messages.aHt();
            command.Parameters.AddWithValue(Messages.cv(), company);
            // Any non-zero scalar counts as cached data. Any database error gives false, which
            // makes IsCacheStale report the cache as not stale.
            return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0L;
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.aHU(), ex);
            return false;
        }
    }

    public static bool IsCacheStale(string company)
    {
        if (!HasCachedData(company))
        {
            return false;
        }
        // The cache counts as stale when the stored timestamp is missing, cannot be parsed, or is
        // more than 12 hours old. It is compared in UTC, and RoundtripKind keeps the kind that was
        // written.
        return !DateTime.TryParse(SettingStore.GetSetting(Messages.aHu(), Messages.s(), company), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime lastRun)
            || DateTime.UtcNow - lastRun.ToUniversalTime() > TimeSpan.FromHours(12);
    }

    public static PageRequest ImportMonthlyVouchers(string company, CancellationToken cancellationToken = default)
    {
        PageRequest summary = new PageRequest();
        // The timestamp is written before any fetching. An import that is cancelled or fails part
        // way through still resets the 12-hour staleness clock.
        SettingStore.SetSetting(Messages.aHu(), DateTime.UtcNow.ToString(Messages.PF(), CultureInfo.InvariantCulture), company);
        List<string> months = new List<string>();
        // Maps each stored key to the number of payment lines the store expects for it. A later
        // row with the same key overwrites the earlier one.
        Dictionary<string, int> expectedCounts = new Dictionary<string, int>(StringComparer.Ordinal);

        using (SqliteConnection connection = SqliteStore.OpenConnection())
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = Messages.aHV();
                command.Parameters.AddWithValue(Messages.cv(), company);
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    months.Add(reader.GetString(0));
                }
            }
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = Messages.aHv();
                command.Parameters.AddWithValue(Messages.cv(), company);
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    expectedCounts[reader.GetString(0)] = reader.GetInt32(1);
                }
            }
        }

        foreach (string month in months)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            // Each stored month string is joined with a fixed suffix to parse as a full date.
            // Months that don't parse are skipped without being recorded in the summary.
            if (!DateTime.TryParseExact(month + Messages.aHW(), Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime monthStart))
            {
                continue;
            }
            DateTime monthEnd = monthStart.AddMonths(1).AddDays(-1);

            string response;
            try
            {
                response = PageFetcher.GetPage(BuildVoucherRequest(company, monthStart, monthEnd));
                if (!string.IsNullOrWhiteSpace(response) && response.IndexOf(Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new Exception(Messages.aHw() + (ExtractTagContent(response, Messages.afy()) ?? Messages.aHT()));
                }
            }
            catch (Exception ex)
            {
                summary.Items.Add(monthStart.ToString(Messages.sC(), CultureInfo.InvariantCulture) + Messages.By() + ex.Message);
                PageFetcher.LogError(Messages.aHX(), ex);
                // When the fetcher has given up after retries, the import stops and leaves later
                // months untouched. Any other error is noted in the summary, and the loop moves on
                // to the next month.
                if (ex is PageFetcher.RetryExhaustedException)
                {
                    break;
                }
                continue;
            }

            var fills = new List<(string Key, int Index, Payment Payment)>();
            foreach (Match match in EntryPattern.Matches(response ?? Messages.s()))
            {
                string block = match.Value;
                string key = ExtractTagContent(block, Messages.aDB());
                // Entries whose key is empty, or has no stored expected count, are ignored.
                if (key.Length == 0 || !expectedCounts.TryGetValue(key, out int expected))
                {
                    continue;
                }

                List<Payment> payments = new List<Payment>();
                foreach (string entry in ExtractNestedBlocks(block, Messages.tb()))
                {
                    // Sub-blocks whose payer tag is blank are dropped, so they don't count toward
                    // the expected total.
                    if (string.IsNullOrWhiteSpace(ExtractTagContent(entry, Messages.aAL())))
                    {
                        continue;
                    }
                    Payment payment = new Payment
                    {
                        PayerName = ExtractTagContent(entry, Messages.aAL()),
                        Amount = ParseNumber(ExtractTagContent(entry, Messages.aHx())),
                    };
                    ApplyFlagFields(payment, entry);
                    payments.Add(payment);
                }

                // Lines are written only when the count matches exactly. For example, with an
                // expected count of 3, three named payments give fills at indexes 0, 1 and 2,
                // while two or four give none for that voucher.
                if (payments.Count == expected)
                {
                    for (int i = 0; i < payments.Count; i++)
                    {
                        fills.Add((key, i, payments[i]));
                    }
                }
            }

            // PageSize adds up whatever InsertFills reports for each month. Page counts months
            // whose fetch succeeded, even when no fills matched.
            summary.PageSize += InsertFills(company, fills);
            summary.Page++;
        }

        return summary;
    }

    private static string BuildVoucherRequest(string company, DateTime from, DateTime to)
    {
        string fromText = from.ToString(Messages.BB(), CultureInfo.InvariantCulture);
        string toText = to.ToString(Messages.BB(), CultureInfo.InvariantCulture);
        // The formatted start and end dates each appear twice in the request text, and the company
        // name is passed through ColumnFormatter.C first.
        return Messages.aHY() + ColumnFormatter.C(company)
            + Messages.JC() + fromText
            + Messages.Jc() + toText
            + Messages.aHy() + fromText
            + Messages.JF() + toText
            + Messages.Jf();
    }

    public static bool HasPendingRefresh(string company)
    {
        // Returns true whenever the stored marker differs from the value FetchRecentMonths writes,
        // including when no marker has been stored yet.
        return !string.Equals(SettingStore.GetSetting(Messages.OV(), Messages.s(), company), Messages.Ov(), StringComparison.Ordinal);
    }

    public static List<ReportRecord> RefreshCachedRanges(string company, TimeSpan maxAge)
    {
        var ranges = new List<(DateTime Start, DateTime End)>();
        try
        {
            using SqliteConnection connection = SqliteStore.OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = Messages.aHZ();
            command.Parameters.AddWithValue(Messages.cv(), company);
            // A negative maxAge is clamped to zero seconds, and the fractional part of the seconds
            // is dropped by the int cast.
            command.Parameters.AddWithValue(Messages.aHz(), Messages.Bd() + ((int)Math.Max(0d, maxAge.TotalSeconds)).ToString() + Messages.ahA());
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Rows where either bound fails to parse are skipped. A database error leaves the
                // list with whatever rows were read before it, and the fetch loop below still runs
                // over them.
                if (DateTime.TryParseExact(reader.GetString(0), Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime start)
                    && DateTime.TryParseExact(reader.GetString(1), Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime end))
                {
                    ranges.Add((start, end));
                }
            }
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.aha(), ex);
        }

        var results = new List<ReportRecord>();
        foreach ((DateTime rangeStart, DateTime rangeEnd) in ranges)
        {
            ReportRecord result = FetchPeriodInChunks(company, rangeStart, rangeEnd);
            results.Add(result);
            // The loop stops after the first range whose Label differs from Messages.ar() and that
            // NeedsRetry rejects, so later stale ranges wait for another call.
            if (result.Label != Messages.ar() && !NeedsRetry(result))
            {
                break;
            }
        }

        // Stored pages are counted again only when some result satisfies HasEmptyValue, and a
        // failure there is only logged.
        if (results.Any(ExpressionCache.Instance.HasEmptyValue))
        {
            try
            {
                CountStoredPages(company);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.ahB(), ex);
            }
        }

        return results;
    }

    public static List<ReportRecord> SelectUnsavedPeriods(string company, IEnumerable<ReportRecord> records)
    {
        var unsaved = new List<ReportRecord>();
        try
        {
            using SqliteConnection connection = SqliteStore.OpenConnection();
            // Only records that satisfy HasValue are checked. A record counts as unsaved when the
            // lookup of its exact from/to range returns zero or null.
            foreach (ReportRecord record in records.Where(ExpressionCache.Instance.HasValue))
            {
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = Messages.ahb();
                command.Parameters.AddWithValue(Messages.cv(), company);
                command.Parameters.AddWithValue(Messages.dG(), record.FromDate.ToString(Messages.BU(), CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue(Messages.agS(), record.ToDate.ToString(Messages.BU(), CultureInfo.InvariantCulture));
                if (Convert.ToInt64(command.ExecuteScalar() ?? 0L) == 0L)
                {
                    unsaved.Add(record);
                }
            }
        }
        catch (Exception ex)
        {
            // On a database error, the periods already found unsaved are still returned, and the
            // rest go unchecked.
            PageFetcher.LogError(Messages.ahC(), ex);
        }
        return unsaved;
    }

    public static string JoinPeriodLabels(IEnumerable<ReportRecord> records)
    {
        // An empty sequence gives an empty string.
        return string.Join(Messages.fp(), records.Select(ExpressionCache.Instance.FormatNumber));
    }

    internal static string BuildInvoiceQuery(string company, DateTime from, DateTime to)
    {
        string fromText = from.ToString(Messages.BB(), CultureInfo.InvariantCulture);
        string toText = to.ToString(Messages.BB(), CultureInfo.InvariantCulture);
        // Built in the same way as BuildVoucherRequest, but with two extra fixed parts placed
        // between the first and second pairs of dates.
        return Messages.ahc() + ColumnFormatter.C(company)
            + Messages.JC() + fromText
            + Messages.Jc() + toText
            + Messages.ahD() + Messages.ahd()
            + Messages.ahE() + fromText
            + Messages.JF() + toText
            + Messages.Jf();
    }
}
