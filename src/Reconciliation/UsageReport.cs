/*
 * Turns cached voucher records into usage amounts. BuildUsageReport picks names from
 * VoucherSettings, pulls each name's records through Reconciler.FetchStatementsByMonth and hands them
 * to BuildUsageEntries. That method works in whole cents via ToCents, pooling credit sections and
 * applying the pool to dated amounts oldest first.
 */
namespace Reconciliation;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

/// <summary>Dated usage amounts per party, built from cached voucher records.</summary>
public static class UsageReport
{
    /// <summary>Builds the usage entries of one party, netting its credits against the oldest amounts first.</summary>
    public static List<UsageEntry> BuildUsageEntries(IEnumerable<CacheStore.RecordDetails> records, string name)
    {
        var pending = new List<(DateTime date, long cents)>();
        long credit = 0;
        foreach (var record in records ?? Enumerable.Empty<CacheStore.RecordDetails>())
        {
            // Records flagged open, online or remote never contribute, and neither do records
            // whose Street does not parse exactly in one of the two invariant-culture formats.
            if (record == null || record.IsOpen || record.IsOnline || record.IsRemote) continue;
            if (!DateTime.TryParseExact(record.Street ?? Resources.Messages.s(), new[] { Resources.Messages.BU(), Resources.Messages.Bs() }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)) continue;
            foreach (var section in record.Sections)
            {
                // A section matches the party when its title equals the name after trimming both,
                // ignoring case.
                if (!string.Equals((section.Title ?? Resources.Messages.s()).Trim(), (name ?? Resources.Messages.s()).Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                long cents = ToCents(section.Weight);
                if (cents == 0) continue;
                // Sections with IsVisible add to one credit pool regardless of their date; the
                // rest wait as dated amounts.
                if (section.IsVisible) credit += cents;
                else pending.Add((date.Date, cents));
            }
        }

        var entries = new List<UsageEntry>();
        // Credit covers the oldest amounts first. With 15000 cents of credit and pending amounts
        // of 10000 then 8000, the first is cleared and the second drops to 3000, reported as 30.0;
        // any credit left over is dropped.
        foreach (var (entryDate, cents) in pending.OrderBy(c => c.date))
        {
            long offset = Math.Min(credit, cents);
            credit -= offset;
            if (cents - offset > 0) entries.Add(new UsageEntry { Date = entryDate, Hours = (cents - offset) / 100.0 });
        }
        return entries;
    }

    /// <summary>Usage entries for every selected party of the company in the given period.</summary>
    public static Dictionary<string, List<UsageEntry>> BuildUsageReport(string company, DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        var report = new Dictionary<string, List<UsageEntry>>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> names = VoucherSettings.GetExcludedNames(company);
        // A reversed period or an empty name set gives an empty report without reading any
        // records.
        if (names.Count == 0 || to < from) return report;

        var allowed = new HashSet<string>(VoucherSettings.GetAllowedParties(company), StringComparer.OrdinalIgnoreCase);
        // Only names also in the allowed list are reported, in case-insensitive order, and
        // cancellation is checked before each name.
        foreach (string name in names.Where(allowed.Contains).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            List<CacheStore.RecordDetails> records = Reconciler.FetchStatementsByMonth(company, name, from, to, cancellationToken);
            report[name] = BuildUsageEntries(records, name);
        }
        return report;
    }

    /// <summary>
    /// The sign is dropped and the value rounded to whole cents with Math.Round's default
    /// round-half-to-even rule, so 0.125 gives 12.
    /// </summary>
    internal static long ToCents(double value) => (long)Math.Round(Math.Abs(value) * 100d);

    /// <summary>One usage amount by date.</summary>
    public sealed class UsageEntry
    {
        public DateTime Date { get; set; }
        public double Hours { get; set; }
    }
}
