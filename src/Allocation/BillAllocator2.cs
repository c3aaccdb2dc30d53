using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using App.Accounting;
using App.Strings;
using Ledger;
using TaldeTor.Models;

namespace Allocation;

/// <summary>
/// Turns allocated purchase lines into invoices and posts invoices to Tally in batches, keeping
/// each line's posting status.
/// </summary>
public static class BillAllocator2
{
    private const int BatchSize = 50;
    private const string TraceKey = "BillTraceEnabled";
    private const string JournalKind = "Journal";

    /// <summary>The key that groups the lines of one invoice: voucher type, number and date.</summary>
    public static string BuildInvoiceKey(VoucherDetail line) =>
        string.Join("|", line?.VoucherType ?? "", line?.VoucherNumber ?? "", line?.Date ?? "");

    /// <summary>True when a line's ledger carries an outstanding balance, so its bills must be referenced.</summary>
    public static bool AnyBillOutstanding(List<VoucherDetail> entries, List<LedgerEntry> ledgers)
    {
        var outstanding = new HashSet<string>((ledgers ?? new List<LedgerEntry>())
            .Where(ledger => !string.IsNullOrWhiteSpace(ledger.LedgerName) && Math.Abs(ledger.Balance) > 0.005)
            .Select(ledger => ledger.LedgerName.Trim()), StringComparer.OrdinalIgnoreCase);
        return (entries ?? new List<VoucherDetail>()).Any(entry => outstanding.Contains((entry.LedgerName ?? "").Trim()));
    }

    public static double ReadPercentSetting(string company) => (double)SettingsStore.GetDecimalSetting(StringTable.Wk(), 50m, company);

    public static bool IsTraceEnabled(string company) => SettingsStore.GetSetting(TraceKey, "", company) == "1";

    public static void SetTraceEnabled(bool enabled, string company) => SettingsStore.SetSetting(TraceKey, enabled ? "1" : "0", company);

    /// <summary>
    /// Groups the allocated lines into purchase invoices, one per party and day, each kept within
    /// <paramref name="invoiceLimit"/>. Each invoice gets the company's journal voucher type (as the
    /// posting confirmed it), a running number and a date inside the posting period; lines dated
    /// outside the period are left out and named in <paramref name="notes"/>.
    /// </summary>
    public static List<VoucherDetail> AllocateBills(string company, string cgstLedger, string sgstLedger, string roundOffLedger,
        string firstTaxLedger, string secondTaxLedger, DateTime periodStart, DateTime periodEnd, List<VoucherDetail> allocated,
        List<LedgerEntry> ledgers, List<LedgerSummary> parties, List<AccountRecord> bills, double invoiceLimit, double lineLimit,
        string defaultGroup, string firstSetting, string secondSetting, DateTime? postingStart, DateTime? postingEnd,
        PositionHistory.HistoryResult history, List<string> notes)
    {
        DateTime from = postingStart.HasValue && postingStart.Value != default ? postingStart.Value.Date : periodStart.Date;
        DateTime to = postingEnd.HasValue && postingEnd.Value != default ? postingEnd.Value.Date : periodEnd.Date;
        string voucherType = VoucherLookup.ResolveVoucherName(VoucherDialog.KindDisplayName(JournalKind), JournalKind, company);
        var result = new List<VoucherDetail>();
        int number = 0;
        foreach (var day in (allocated ?? new List<VoucherDetail>())
                     .GroupBy(line => (Party: line.Party ?? "", Day: TextHelper.ParseDate(line.Date)?.Date ?? from))
                     .OrderBy(group => group.Key.Day).ThenBy(group => group.Key.Party, StringComparer.OrdinalIgnoreCase))
        {
            if (day.Key.Day < from || day.Key.Day > to)
            {
                notes?.Add($"{day.Key.Party} {day.Key.Day.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)}");
                continue;
            }
            double total = double.MaxValue;
            foreach (VoucherDetail line in day)
            {
                if (total + line.Tax > invoiceLimit && total > 0)
                {
                    number++;
                    total = 0;
                }
                total += line.Tax;
                line.VoucherType = voucherType;
                line.VoucherNumber = number.ToString(CultureInfo.InvariantCulture);
                line.Date = TextHelper.FormatDate(day.Key.Day);
                line.DisplayDate = day.Key.Day.ToString(StringTable.DecodedString55(), CultureInfo.InvariantCulture);
                result.Add(line);
            }
        }
        // As the web-view allocation does at this step, the usage is saved for the Ledger Usage panel:
        // each party's open balance, its room with the line limit and what the invoices took, with the
        // counts of one-line and of several-line invoices.
        var invoices = result.GroupBy(BuildInvoiceKey, StringComparer.OrdinalIgnoreCase).ToList();
        LedgerQueries.SaveUsageSnapshot(company, new LedgerUsageSnapshot
        {
            Rows = (parties ?? new List<LedgerSummary>()).Where(party => party.Total > 0 && !string.IsNullOrWhiteSpace(party.PartyName))
                .Select(party => new LedgerUsageRow
                {
                    LedgerName = party.PartyName,
                    DebitUsage = party.Total,
                    CreditUsage = party.Total + lineLimit,
                    TotalVch = result.Where(line => string.Equals(line.Party, party.PartyName, StringComparison.OrdinalIgnoreCase)).Sum(line => line.Tax)
                }).ToList(),
            TotalCount = invoices.Count(invoice => invoice.Count() == 1),
            MaxUsage = invoices.Count(invoice => invoice.Count() > 1)
        });
        return result;
    }

    /// <summary>
    /// Posts each invoice as one voucher: the party for the total, the two tax ledgers for the
    /// central and state tax, the round-off ledger for the rounding, and the line ledger for the rest.
    /// </summary>
    public static VoucherHeader Allocate(string company, List<VoucherDetail> lines, IProgress<ProgressDialog.ProgressReport> progress,
        CancellationToken cancellationToken, Dictionary<VoucherDetail, string> originalKeys)
    {
        WordEntry setup = EntryBuilder.Build(company);
        return PostVouchers(company, lines, BuildInvoiceKey, invoice =>
        {
            VoucherDetail first = invoice[0];
            double central = invoice.Sum(line => line.CentralTax), state = invoice.Sum(line => line.StateTax);
            double gross = invoice.Sum(line => line.Tax > 0 ? line.Tax : line.LineAmount + line.CentralTax + line.StateTax);
            double total = Math.Round(gross, MidpointRounding.AwayFromZero);
            return global::Ledger.ReportBuilder.BuildReport(first.Date, first.Party, first.VoucherType, first.VoucherNumber, total,
                setup.Reading, setup.Kana, setup.Romanization, first.LedgerName, central, state, total - gross);
        }, (line, status) => line.LookupKey = status, originalKeys, progress, cancellationToken);
    }

    /// <summary>
    /// Sends the invoices to Tally <see cref="BatchSize"/> at a time. Lines of an accepted batch are
    /// marked posted, of a refused one failed; a cancelled run stops (Locked) and gives the lines it
    /// did not send their status from <paramref name="originalKeys"/> back.
    /// </summary>
    internal static VoucherHeader PostVouchers<T>(string company, List<T> items, Func<T, string> invoiceKey, Func<List<T>, string> render,
        Action<T, string> setStatus, Dictionary<T, string> originalKeys, IProgress<ProgressDialog.ProgressReport> progress, CancellationToken cancellationToken)
    {
        var header = new VoucherHeader { StartedAt = DateTime.Now, GeneratedAt = DateTime.Now };
        List<List<T>> invoices = (items ?? new List<T>()).GroupBy(invoiceKey, StringComparer.OrdinalIgnoreCase).Select(group => group.ToList()).ToList();
        header.TotalCount = invoices.Count;
        header.BatchCount = (invoices.Count + BatchSize - 1) / BatchSize;
        bool trace = IsTraceEnabled(company);
        int sent = 0;
        for (int batch = 0; batch < header.BatchCount; batch++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                header.Cancelled = header.Locked = true;
                break;
            }
            List<List<T>> part = invoices.Skip(batch * BatchSize).Take(BatchSize).ToList();
            progress?.Report(new ProgressDialog.ProgressReport { Completed = batch + 1, Total = header.BatchCount, StatusText = $"{batch + 1} / {header.BatchCount}" });
            var xml = new StringBuilder();
            foreach (List<T> invoice in part)
                xml.AppendLine(render(invoice));
            string status;
            try
            {
                string response = ServiceGateway.SendWithDefaultTimeout(TextHelper.WrapValue(company, xml.ToString()));
                if (trace)
                    ServiceGateway.LogError("Posting batch " + (batch + 1), new Exception(response));
                var (created, altered, errors, exceptions) = TextHelper.ParseIntTuple(response);
                header.CreatedCount += created;
                header.AlteredCount += altered;
                header.ErrorCount += errors;
                header.ExceptionCount += exceptions;
                header.SavedCount += created + altered;
                header.FailedCount += errors;
                header.DuplicateCount += exceptions;
                bool accepted = AccountClassifier.IsSuccessResponse(response) && created + altered >= part.Count && errors == 0 && exceptions == 0;
                status = accepted ? StringTable.CachedString497() : StringTable.CachedString590();
                if (!accepted)
                    header.Tags.Add(AccountClassifier.ParseResponse(response));
            }
            catch (Exception ex)
            {
                header.FailedCount += part.Count;
                header.ErrorCount += part.Count;
                header.Tags.Add(ex.Message);
                status = StringTable.CachedString590();
            }
            foreach (T line in part.SelectMany(invoice => invoice))
                setStatus(line, status);
            sent += part.Count;
            header.CompletedBatches = batch + 1;
        }
        header.Weight = sent;
        header.Position = invoices.Count;
        header.SkippedCount = invoices.Count - sent;
        foreach (T line in invoices.Skip(sent).SelectMany(invoice => invoice))
            if (originalKeys != null && originalKeys.TryGetValue(line, out string original))
                setStatus(line, original);
        return header;
    }
}
