/*
 * Turns imported bills into ledger-ready BillItem rows and checks them against the company's tax
 * setup before they are posted. BuildRows matches each bill to a FileRecord by item name and
 * alias, falling back to item name alone. It then asks the company's rate engine twice: first to
 * pick the taxable or exempt class for code lookup, then with the resolved code for the final
 * percent and fees. The Ensure and Validate methods throw an Exception whose message lists the
 * offending items. BuildWarningReport, CollectIssues, FindInvalidItems and FormatFiscalYear return
 * text or lists instead of throwing. No state is kept between calls: each call rebuilds the engine
 * and rate table from the company name.
 */
using System.Text;
using Resources;
using WebHost;
using Reconciliation;

namespace Reporting2;

public static partial class BillAllocator
{
    /// <summary>
    /// Bills with a blank name or a resolved rate of zero or less produce no row, so the result can
    /// be shorter than the input. When date is null, every evaluation uses today.
    /// </summary>
    private static List<BillItem> BuildRows(List<Bill> bills, List<FileRecord> records, string company, string taxableClass, string exemptClass, DateTime? date = null)
    {
        var rows = new List<BillItem>();
        var engine = ValueFormatter.ForCompany(company);
        foreach (var bill in bills)
        {
            var name = bill.Name()?.Trim() ?? Messages.Empty();
            if (string.IsNullOrWhiteSpace(name)) continue;
            // An exact name-and-alias match wins over a name-only match. A null records list
            // leaves record null, and every later step then falls back to bill values or zeros.
            var record = records?.FirstOrDefault(l => string.Equals(l.ItemName(), bill.ItemName, StringComparison.OrdinalIgnoreCase) && string.Equals(l.Alias, bill.Alias(), StringComparison.OrdinalIgnoreCase)) ?? records?.FirstOrDefault(l => string.Equals(l.ItemName(), bill.ItemName, StringComparison.OrdinalIgnoreCase));
            var rate = DateFormatter.ResolveRate(bill.RateText(), record?.DefaultRate());
            if (rate <= 0)
                continue;
            // This first evaluation passes no code. It only decides whether the taxable or the
            // exempt class is used when the bill has no code of its own. It stays zero when there
            // is no record or the engine is disabled.
            var percent = record != null && !engine.IsDisabled() ? (engine.Evaluate((DateTime)(date ?? DateTime.Today), name, record.ItemName(), record.Alias, new FeeSchedule(record.FeePercent, record.FeeFixed), null, record.Group()).RatePercent() ?? 0d) / 100d : 0d;
            var narration = string.IsNullOrWhiteSpace(bill.Narration) ? record?.Narration() ?? Messages.DefaultNarration() : bill.Narration;
            var code = !string.IsNullOrWhiteSpace(bill.Code())
                ? bill.Code().Trim()
                : CodeResolver.Resolve(percent > 0 ? taxableClass : exemptClass, name, record?.Code(), company).Value();
            // The second evaluation runs even without a record, using a zero fee schedule. Its
            // percent replaces the one above, so IsCredit, Quantity and Rule all follow this
            // result.
            var flags = engine.Evaluate((DateTime)(date ?? DateTime.Today), name, record?.ItemName(), record?.Alias, new FeeSchedule(record?.FeePercent ?? 0d, record?.FeeFixed ?? 0d), code, record?.Group());
            percent = (flags.RatePercent() ?? 0d) / 100d;
            // A bill amount of zero or less falls back to the record amount, and a negative record
            // amount is clamped to zero.
            var amount = bill.Amount() > 0 ? bill.Amount() : Math.Max(record?.Amount() ?? 0d, 0d);
            rows.Add(new BillItem
            {
                Name = name,
                Ledger = bill.Ledger ?? Messages.Empty(),
                Group = bill.Group ?? Messages.Empty(),
                Date = bill.Date(),
                Amount = amount,
                Tax = bill.IsExempt() || amount <= 0 ? 0 : Math.Round(amount / (1d + (bill.HasTaxPercent() || bill.TaxPercent() > 0 ? bill.TaxPercent() / 100d : RateSettings.GetPercent(percent))), 2, MidpointRounding.AwayFromZero),
                Narration = narration,
                Reference = code,
                Rate = rate,
                IsCredit = percent <= 0,
                Quantity = percent,
                Rule = percent > 0 ? flags.Fees() : FeeSchedule.Zero
            });
        }
        return rows;
    }
    /// <summary>
    /// Returns the first candidate that is not blank, trimmed. A null array is treated as empty,
    /// and Messages.Empty() is returned when nothing qualifies.
    /// </summary>
    private static string FirstNonEmpty(params string[] candidates)
    {
        foreach (var candidate in candidates ?? Array.Empty<string>())
            if (!string.IsNullOrWhiteSpace(candidate)) return candidate.Trim();
        return Messages.Empty();
    }
    /// <summary>
    /// Only bills whose classification is blank are changed. The others keep what they already
    /// have.
    /// </summary>
    private static void AssignCodes(string company, List<Bill> bills)
    {
        var pending = (bills ?? new List<Bill>()).Where(e => string.IsNullOrWhiteSpace(e.Classification())).ToList();
        if (pending.Count == 0) return;
        // Keeps voucher records that have a group and keys them by trimmed item name, ignoring
        // case. Each key holds the first non-blank code among that name's records, or null if none
        // has one.
        var codes = LedgerStore.LoadVoucherRecords(company).Where(k => !string.IsNullOrWhiteSpace(k.Group())).GroupBy(k => k.ItemName().Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Select(k => k.Code()).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)), StringComparer.OrdinalIgnoreCase);
        foreach (var bill in pending)
        {
            // On a miss ledgerCode stays null, and CodeResolver receives no ledger hint for that
            // bill.
            codes.TryGetValue((bill.Name() ?? Messages.Empty()).Trim(), out string ledgerCode);
            bill.SetClassification(CodeResolver.Resolve(bill.Classification(), bill.Name(), ledgerCode, company).Value());
        }
    }
    private static void EnsureCodesAssigned(List<Bill> bills)
    {
        // Collects item names with no code, without duplicates (ignoring case), sorted for a
        // stable message. The message shows at most 15 names. For example, 20 missing names show
        // 15 plus a count of 5 more.
        var missing = (bills ?? new List<Bill>()).Where(i => !i.HasCode()).Select(i => i.ItemName).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(e => e, StringComparer.OrdinalIgnoreCase).ToList();
        if (missing.Count == 0) return;
        var header = Messages.UnmappedItemsHeader();
        var shown = string.Join(Messages.ListSeparator(), missing.Take(15));
        var more = missing.Count > 15 ? $"{Messages.MoreItemsPrefix()}{missing.Count - 15}{Messages.MoreItemsSuffix()}" : Messages.Empty();
        throw new Exception($"{header}{shown}{more}{Messages.UnmappedItemsFooter()}");
    }
    private static void EnsureCessLedger(List<Bill> bills, string company)
    {
        // Throws only when at least one bill carries cess and the company has no cess ledger. The
        // distinct codes of those bills are the names listed in the message.
        var codes = (bills ?? new List<Bill>()).Where(i => i.HasCess()).Select(i => i.Code()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (codes.Count == 0) return;
        if (GstLedgers.FindCessLedgerName(company).Length > 0) return;
        throw new Exception(DescribeList(codes, company));
    }
    private static void ValidateRanges(List<Bill> bills, string company)
    {
        // When the company has neither a central nor a state tax ledger, no rate can be checked,
        // so validation is skipped rather than failing every bill.
        var rateTable = RateCalculator.CreateRateTable(company, GstLedgers.FindCgstLedgerName(company), GstLedgers.FindSgstLedgerName(company));
        if (!rateTable.ContainsLedger(Messages.CentralTaxKey()) && !rateTable.ContainsLedger(Messages.StateTaxKey()))
            return;
        var itemsByRate = new SortedDictionary<double, List<string>>();
        foreach (var bill in bills ?? new())
        {
            // Bills whose combined central and state tax is within the rounding epsilon are taken
            // as untaxed and ignored.
            if (bill.CentralTax() + bill.StateTax() <= DecimalSettings.RoundingEpsilon)
                continue;
            // The effective rate comes from the amounts actually on the bill, to two decimals, not
            // from the configured rate. A null result means no rate could be derived, and the bill
            // is skipped.
            var rate = rateTable.ComputeRatePercent(bill.TaxableValue(), bill.CentralTax() + bill.StateTax(), 2);
            if (!rate.HasValue)
                continue;
            // A rate passes only when both a central and a state ledger exist for it. Missing
            // either one puts the bill's name under that rate.
            if (rateTable.FindLedgerNameByRate(Messages.CentralTaxKey(), rate).Length > 0 && rateTable.FindLedgerNameByRate(Messages.StateTaxKey(), rate).Length > 0)
                continue;
            if (!itemsByRate.TryGetValue(rate.Value, out var names))
                itemsByRate[rate.Value] = names = new();
            var name = (bill.Name() ?? Messages.Empty()).Trim();
            if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
                names.Add(name);
        }
        if (itemsByRate.Count > 0)
            throw new Exception(FormatSections(itemsByRate, rateTable));
    }
    /// <summary>
    /// Runs the same ledger check as ValidateRanges but uses the configured rate instead of bill
    /// amounts, and returns the message instead of throwing. It returns an empty string when the
    /// company is blank, no tax ledgers exist, or every rate is covered.
    /// </summary>
    public static string BuildWarningReport(IEnumerable<Bill> bills, List<FileRecord> records, string company)
    {
        if (string.IsNullOrWhiteSpace(company))
            return Messages.Empty();
        var rateTable = RateCalculator.CreateRateTable(company, GstLedgers.FindCgstLedgerName(company), GstLedgers.FindSgstLedgerName(company));
        if (!rateTable.ContainsLedger(Messages.CentralTaxKey()) && !rateTable.ContainsLedger(Messages.StateTaxKey()))
            return Messages.Empty();
        var engine = ValueFormatter.ForCompany(company);
        var itemsByRate = new SortedDictionary<double, List<string>>();

        foreach (var bill in bills ?? Enumerable.Empty<Bill>())
        {
            var name = (bill?.Name() ?? Messages.Empty()).Trim();
            if (name.Length == 0)
                continue;
            // Matches on item name only, with no alias step. The bill's own code is preferred over
            // the record's.
            var record = records?.FirstOrDefault(l => string.Equals(l.ItemName(), name, StringComparison.OrdinalIgnoreCase));
            var code = string.IsNullOrWhiteSpace(bill?.Code()) ? record?.Code() : bill.Code();
            var rate = engine.ConfiguredRate(record?.ItemName(), record?.Alias, code, record?.Group()) ?? 0d;
            if (rate <= 0)
                continue;
            if (rateTable.FindLedgerNameByRate(Messages.CentralTaxKey(), rate).Length > 0 && rateTable.FindLedgerNameByRate(Messages.StateTaxKey(), rate).Length > 0)
                continue;
            if (!itemsByRate.TryGetValue(rate, out var names))
                itemsByRate[rate] = names = new();
            if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
                names.Add(name);
        }

        return itemsByRate.Count == 0 ? Messages.Empty() : FormatSections(itemsByRate, rateTable);
    }
    /// <summary>
    /// Expects at least one entry in itemsByRate, because Keys.First() below throws on an empty
    /// map. Both callers only call it when Count is above zero.
    /// </summary>
    private static string FormatSections(SortedDictionary<double, List<string>> itemsByRate, RateCalculator.GstRateTable rateTable)
    {
        var builder = new StringBuilder();
        foreach (var (rate, names) in itemsByRate)
        {
            // Lists, for each rate, which of the two tax kinds has no ledger at that rate, so a
            // section can name one kind or both.
            var missingKinds = new[] { Messages.CentralTaxKey(), Messages.StateTaxKey() }.Where(kind => rateTable.FindLedgerNameByRate(kind, rate).Length == 0).ToList();
            var kinds = string.Join(Messages.KindSeparator(), missingKinds);
            var shown = string.Join(Messages.ListSeparator(), names.Take(10));
            var more = names.Count > 10 ? $"{Messages.MoreItemsPrefix()}{names.Count - 10}{Messages.MoreItemsSuffix()}" : Messages.Empty();
            builder.Append($"{Messages.RateSectionPrefix()}{kinds}{Messages.RateSectionMiddle()}{ValueFormatter.Format(rate)}{Messages.RateSectionItemsLabel()}{shown}{more}{Messages.LineBreak()}");
        }

        // Shows at most six configured ledger names, central entries first and then state entries.
        var configured = rateTable.GetEntriesFor(Messages.CentralTaxKey()).Select(i => i.Item2).Concat(rateTable.GetEntriesFor(Messages.StateTaxKey()).Select(i => i.Item2)).Take(6).ToList();
        // The map is sorted ascending, so the hint uses the lowest failing rate. For example, a
        // lowest rate of 18 suggests a half-rate ledger of 9 for each kind.
        var firstRate = itemsByRate.Keys.First();

        builder.Append($"{Messages.ConfiguredLedgersPrefix()}{string.Join(Messages.ConfiguredLedgersSeparator(), configured)}{Messages.ConfiguredLedgersSuffix()}{Messages.HalfRateHintPrefix()}{ValueFormatter.Format(firstRate / 2d).Replace(Messages.HalfRateStripText(), Messages.Empty())}{Messages.HalfRateHintMiddle()}{ValueFormatter.Format(firstRate)}{Messages.HalfRateHintSuffix()}{Messages.RateSectionFooter()}");
        return builder.ToString();
    }
    
    public static string DescribeList(List<string> names, string company)
    {
        // More than one cess candidate selects the plural hint, and zero or one selects the single
        // hint.
        var candidateCount = GstCandidateStore.GetCessCandidates(company).Count;
        var header = Messages.MissingCessHeader();
        var shown = string.Join(Messages.ListSeparator(), names.Take(10));
        var more = names.Count > 10 ? $"{Messages.MoreItemsPrefix()}{names.Count - 10}{Messages.MoreItemsSuffix()}" : Messages.Empty();
        return header + shown + more + (candidateCount > 1 ? Messages.MissingCessPluralHint() : Messages.MissingCessSingleHint());
    }
    public static List<string> CollectIssues(IEnumerable<Bill> bills, List<FileRecord> records, string company, DateTime start, DateTime end)
    {
        var issues = new List<string>();
        // An empty list is returned for a blank company, unset dates or an end before the start,
        // as well as for a disabled engine or one without a schedule.
        if (string.IsNullOrWhiteSpace(company) || start == default || end == default || end < start)
            return issues;
        var engine = ValueFormatter.ForCompany(company);
        if (engine.IsDisabled())
            return issues;
        // A period starting before the engine's earliest date yields only this one issue. No item
        // checks follow.
        if (start.Date < ValueFormatter.EarliestDate)
        {
            issues.Add($"{Messages.EarliestDatePrefix()}{ValueFormatter.EarliestDate.ToString(Messages.DateFormat())}{Messages.EarliestDateSuffix()}");
            return issues;
        }
        if (!engine.HasSchedule()) return issues;
        var dates = engine.ChangeDates(start, end);
        var noRate = new List<string>();
        var firstFlag = new SortedDictionary<DateTime, List<string>>();
        var secondFlag = new SortedDictionary<DateTime, List<string>>();
        var thirdFlag = new SortedDictionary<DateTime, List<string>>();
        var rateChanges = new SortedDictionary<DateTime, List<string>>();
        // Bills are grouped by trimmed name and trimmed code, so one name with two different codes
        // is checked twice.
        foreach (var items in (bills ?? Enumerable.Empty<Bill>()).Where(i => !string.IsNullOrWhiteSpace(i.Name())).GroupBy(i => (i.Name().Trim(), (i.Code() ?? Messages.Empty()).Trim())))
        {
            var name = items.Key.Item1;
            var entry = records?.FirstOrDefault(l => string.Equals(l.ItemName(), items.Key.Item1, StringComparison.OrdinalIgnoreCase) && string.Equals(l.Alias, items.Key.Item2, StringComparison.OrdinalIgnoreCase)) ?? records?.FirstOrDefault(l => string.Equals(l.ItemName(), items.Key.Item1, StringComparison.OrdinalIgnoreCase));
            var code = items.Key.Item2.Length > 0 ? items.Key.Item2 : entry?.Code();
            var fees = new FeeSchedule(entry?.FeePercent ?? 0d, entry?.FeeFixed ?? 0d);
            LedgerFlags Evaluate(DateTime date) => engine.Evaluate(date, name, entry?.ItemName(), entry?.Alias, fees, code, entry?.Group());
            // Walks the change dates in order and files the name under the first date where the
            // predicate holds, then stops. Each item therefore appears at most once per map.
            void Place(SortedDictionary<DateTime, List<string>> target, Func<LedgerFlags, bool> predicate)
            {
                foreach (var date in dates)
                {
                    if (!predicate(Evaluate(date))) continue;
                    if (!target.TryGetValue(date, out var names)) target[date] = names = new List<string>();
                    if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
                    break;
                }
            }
            var flags = Evaluate(start);
            Place(firstFlag, e => e.FlagOne());
            Place(secondFlag, e => e.FlagTwo());
            Place(thirdFlag, e => e.FlagThree());
            // With no rate at the start, an item is reported only when the engine still has a
            // positive configured rate for it. The rate-change check is skipped for that item.
            if (flags.RatePercent() is null)
            {
                if (engine.ConfiguredRate(entry?.ItemName(), entry?.Alias, code, entry?.Group()) > 0) noRate.Add(name);
                continue;
            }
            // Records the first change date where the item's rate differs from the rate at the
            // start.
            foreach (var date in dates)
            {
                if (Evaluate(date).SameRateAs(flags)) continue;
                if (!rateChanges.TryGetValue(date, out var names)) rateChanges[date] = names = new List<string>();
                if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
                break;
            }
        }
        if (noRate.Count > 0) issues.Add($"{Messages.NoRatePrefix()}{start.ToString(Messages.DateFormat())}{Messages.ItemsLabel()}{DescribeList(noRate)}{Messages.NoRateSuffix()}{Messages.NoRateHint()}");
        // Each flag issue names only the earliest date, but it lists the distinct names found on
        // every date.
        if (firstFlag.Count > 0) { var first = firstFlag.Keys.First(); issues.Add($"{Messages.FirstFlagPrefix()}{first.ToString(Messages.DateFormat())}{Messages.ItemsLabel()}{DescribeList(firstFlag.Values.SelectMany(i => i).Distinct().ToList())}{Messages.FlagItemsSuffix()}{Messages.FirstFlagHint()}"); }
        if (secondFlag.Count > 0) { var first = secondFlag.Keys.First(); issues.Add($"{Messages.SecondFlagPrefix()}{first.ToString(Messages.DateFormat())}{Messages.ItemsLabel()}{DescribeList(secondFlag.Values.SelectMany(i => i).Distinct().ToList())}{Messages.FlagItemsSuffix()}{Messages.SecondFlagHint()}"); }
        if (thirdFlag.Count > 0) { var first = thirdFlag.Keys.First(); issues.Add($"{Messages.ThirdFlagPrefix()}{first.ToString(Messages.DateFormat())}{Messages.ItemsLabel()}{DescribeList(thirdFlag.Values.SelectMany(i => i).Distinct().ToList())}{Messages.FlagItemsSuffix()}{Messages.ThirdFlagHint()}"); }
        // Lists only the items at the earliest change and suggests splitting there. For example, a
        // change on the 1st gives one period ending the day before and a second starting on the
        // 1st.
        if (rateChanges.Count > 0) { var first = rateChanges.Keys.First(); issues.Add($"{Messages.RateChangePrefix()}{first.ToString(Messages.DateFormat())}{Messages.ItemsLabel()}{DescribeList(rateChanges[first])}{Messages.RateChangeSuffix()}{Messages.SplitPeriodPrefix()}{first.AddDays(-1).ToString(Messages.DateFormat())}{Messages.SplitPeriodMiddle()}{first.ToString(Messages.DateFormat())}{Messages.SplitPeriodSuffix()}"); }
        return issues;
    }

    /// <summary>
    /// Returns null for an unset date or a date on or after the start of the previous fiscal year.
    /// For older dates, it labels the year by its starting year and the next year's last two
    /// digits, so a start year ending in 99 shows 00.
    /// </summary>
    public static string FormatFiscalYear(DateTime date) { if (date == default) return null; var cutoff = DataRefresher.FiscalYearStart(DateTime.Today, 4, 1).AddYears(-1); if (date.Date >= cutoff) return null; var yearStart = DataRefresher.FiscalYearStart(date, 4, 1); return $"{Messages.OldYearPrefix()}{yearStart.Year}{Messages.YearSeparator()}{((yearStart.Year + 1) % 100).ToString(Messages.TwoDigitFormat())}{Messages.OldYearSuffix()}{Messages.OldYearHint()}"; }
    
    public static List<string> FindInvalidItems(IEnumerable<Bill> bills, List<FileRecord> records, string company)
    {
        var invalid = new List<string>();
        if (string.IsNullOrWhiteSpace(company)) return invalid;
        var engine = ValueFormatter.ForCompany(company);
        foreach (var bill in bills ?? Enumerable.Empty<Bill>())
        {
            var name = (bill?.Name() ?? Messages.Empty()).Trim();
            // Each name is reported once, ignoring case. Names that pass are checked again
            // whenever they repeat.
            if (name.Length == 0 || invalid.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
            var record = records?.FirstOrDefault(l => string.Equals(l.ItemName(), name, StringComparison.OrdinalIgnoreCase));
            var code = string.IsNullOrWhiteSpace(bill?.Code()) ? record?.Code() : bill.Code();
            // Only items with a positive configured rate are checked. An item counts as invalid
            // when its resolved fees come out positive.
            if (engine.ConfiguredRate(record?.ItemName(), record?.Alias, code, record?.Group()) <= 0) continue;
            var fees = engine.ResolveFees(new FeeSchedule(record?.FeePercent ?? 0d, record?.FeeFixed ?? 0d), record?.ItemName(), record?.Alias, code, record?.Group());
            if (fees.IsPositive) invalid.Add(name);
        }
        return invalid;
    }
}
