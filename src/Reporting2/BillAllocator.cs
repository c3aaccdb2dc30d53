/*
 * Turns validated ledger rows into dated, numbered sales bills for one company. Allocate resets
 * static per-company settings, validates and builds the rows, and optionally pre-allocates them
 * against a valuation schedule. It then runs FillCandidateByUsage for recorded ledger usage and
 * FillCandidate for every non-cash candidate and, when needed, the cash candidate. These calls share the
 * outstanding-amount arrays and the record list. SpreadBills then dates the records within the
 * period, moving bills it cannot place to the cash account. Allocate adjusts the candidate
 * maximums, writes the debug log, saves ledger usage and returns the numbered vouchers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Reconciliation;
using TaldeTor.Models;
using WebHost;

namespace Reporting2
{
    public static partial class BillAllocator
    {
        /// <summary>
        /// Throws when there are no rows, when validation reports issues, when no lines can be
        /// built, or when no candidates exist. A non-positive amountLimit means no limit, and
        /// omitted expansion dates fall back to fromDate and toDate.
        /// </summary>
        public static List<Bill> Allocate(
            string company,
            string reportFormat,
            string openingFormat,
            string roundingRuleName,
            string primaryVoucherType,
            string secondaryVoucherType,
            DateTime fromDate,
            DateTime toDate,
            List<Bill> rows,
            List<FileRecord> vouchers,
            List<AccountBalance> balances,
            List<Transaction> transactions,
            double amountLimit = 0,
            double fractionalNoiseMax = 2500,
            string formatLabel = "Unknown",
            string primaryNumberPrefix = "TI0000",
            string secondaryNumberPrefix = "BOS0000",
            DateTime? expandOpeningFrom = null,
            DateTime? expandClosingTo = null,
            PortfolioReportBuilder.ValuationReport report = null,
            List<string> debugLog = null,
            Dictionary<string, List<UsageReport.UsageEntry>> usageEntries = null)
        {
            AllocationContext context = new AllocationContext();
            context.Schedule = report;
            context.Invoices = vouchers;
            // SecondaryDate always holds the real period end, and PrimaryDate holds the expanded
            // end. With no expandClosingTo, both are toDate.
            context.SecondaryDate = toDate;
            DateTime expandedFrom = expandOpeningFrom.GetValueOrDefault(fromDate);
            context.PrimaryDate = expandClosingTo.GetValueOrDefault(toDate);

            if (rows == null || rows.Count == 0)
            {
                throw new Exception(Resources.Messages.aUu());
            }

            // These static fields are reset on every call, so nothing from an earlier company
            // carries over. Because they are shared by all calls, calls must run one at a time.
            cachedLimit = DecimalSettings.GetDecimals(company);
            cachedRatio = GetMaxDiscountPercent(company) / 100d;
            cachedAmount = VoucherSettings.GetMinAmount(company);
            cachedIndex = 0;
            cachedTotal = 0;
            cachedOffset = 0;
            cachedLength = 0;
            cachedPeriod = string.IsNullOrWhiteSpace(roundingRuleName) ? RoundingRules.NoRule : RoundingRules.LoadRoundingRule(roundingRuleName, company);
            cachedRuleSet = LedgerContext.Build(company);

            // Validation covers the widest window: from the earlier of fromDate and expandedFrom
            // to the later of the two end dates. For example, a 1 Apr to 31 Mar period expanded
            // from 1 Mar checks from 1 Mar.
            DateTime rangeStart = fromDate < expandedFrom ? fromDate : expandedFrom;
            List<string> issues = CollectIssues(rows, context.Invoices, company, rangeStart, context.SecondaryDate > context.PrimaryDate ? context.SecondaryDate : context.PrimaryDate);
            if (issues.Count > 0)
            {
                // All issues are joined into a single exception, so every problem surfaces at once
                // instead of one per run.
                throw new Exception(string.Join(Resources.Messages.atw(), issues));
            }

            context.Lines = BuildRows(rows, context.Invoices, company, primaryVoucherType, secondaryVoucherType, rangeStart);
            if (context.Lines.Count == 0)
            {
                throw new Exception(Resources.Messages.aUV());
            }

            context.TotalsByParty = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            context.TotalsByPartyAndBill = new Dictionary<(string, string), double>();
            context.TotalsByPartyAndItem = new Dictionary<(string, string), double>();

            // With a schedule, lines are grouped three ways, each with its own flags: by full
            // period label (only lines that have one), by short label, then by trimmed label.
            // Lines left with a non-positive period value are then dropped.
            if (context.Schedule != null)
            {
                context.Allocate(context.Lines.Where(DelegateCache.Instance.HasPeriodLabel).GroupBy(DelegateCache.Instance.FormatPeriodFull, StringComparer.OrdinalIgnoreCase), false, true);
                context.Allocate(context.Lines.GroupBy(DelegateCache.Instance.FormatPeriodShort, StringComparer.OrdinalIgnoreCase), true, false);
                context.Allocate(context.Lines.GroupBy(DelegateCache.Instance.SelectPeriodTrimmed, StringComparer.OrdinalIgnoreCase), false, false);
                context.Lines.RemoveAll(DelegateCache.Instance.IsPeriodNonPositive);
            }

            // The cash account chosen here is also passed to BuildCandidates, and it later becomes
            // the fallback party in SpreadBills.
            context.PartyName = CashAccounts.SelectAccount(company);
            context.Candidates = BuildCandidates(balances, fractionalNoiseMax, context.PartyName, company);
            if (context.Candidates.Count == 0)
            {
                throw new Exception(Resources.Messages.aUv());
            }

            RecordCodec.NumberingSession primaryNumbering = RecordCodec.CreateNumbering(company, primaryVoucherType, primaryNumberPrefix);
            // When both voucher types match, one numbering session serves both, so all bills share
            // a single sequence under the primary prefix and secondaryNumberPrefix is not used.
            RecordCodec.NumberingSession secondaryNumbering = string.Equals(primaryVoucherType, secondaryVoucherType, StringComparison.OrdinalIgnoreCase)
                ? primaryNumbering
                : RecordCodec.CreateNumbering(company, secondaryVoucherType, secondaryNumberPrefix);

            amountLimit = amountLimit <= 0d ? double.MaxValue : amountLimit;
            bool mixExempt = IsMixExempt(company);
            // The index and amount arrays are built once and passed to every fill call. Because
            // arrays are references, each call works on the state left by the earlier ones.
            int[] settledIndexes = Enumerable.Range(0, context.Lines.Count).Where(context.IsSettled).ToArray();
            int[] openIndexes = Enumerable.Range(0, context.Lines.Count).Where(context.IsOpen).ToArray();
            double[] settledAmounts = settledIndexes.Select(context.GetOutstanding).ToArray();
            double[] openAmounts = openIndexes.Select(context.GetOutstandingValue).ToArray();
            Dictionary<string, double> usedAmounts = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            List<BillRecord> records = new List<BillRecord>();
            int recordCount = 0;
            List<RateParameters> extraCandidates = new List<RateParameters>();
            double ratePercent = VoucherSettings.GetRatePercent(company);

            // Recorded ledger usage is handled before ordinary candidates. Ledgers are taken in
            // case-insensitive name order, which keeps the sequence stable from run to run.
            if (usageEntries != null && usageEntries.Count > 0)
            {
                CreditTracker tracker = new CreditTracker();
                tracker.Owner = context;
                tracker.DailyBalances = tracker.Owner.Schedule?.DailySeries.ToDictionary(entry => entry.Key, DelegateCache.Instance.CloneValues, StringComparer.OrdinalIgnoreCase);
                // The usage pass treats very large limits as zero. For example, amountLimit 0
                // becomes double.MaxValue, which passes 0 as the cap here.
                double cap = amountLimit >= 1e12 ? 0d : amountLimit;

                foreach (var (ledgerName, entries) in usageEntries.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
                {
                    // Skips blank ledger names, empty entry lists, and the cash account itself.
                    if (!string.IsNullOrWhiteSpace(ledgerName) && entries != null && entries.Count != 0 && !string.Equals(ledgerName, tracker.Owner.PartyName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Ratio and Minimum both start at the total of the entries' bill amounts,
                        // and Maximum starts at 0.
                        RateParameters usage = new RateParameters
                        {
                            Key = ledgerName.Trim(),
                            Ratio = entries.Sum(DelegateCache.Instance.SelectBillAmount),
                            Maximum = 0d
                        };
                        usage.Minimum = usage.Ratio;
                        // Usage candidates are collected apart from the others and merged only
                        // after the candidate loops. Otherwise the NameDiffers loop would run them
                        // a second time.
                        extraCandidates.Add(usage);

                        // The cost and capacity callbacks depend on the schedule's daily balances,
                        // so they are null when there is no schedule.
                        Func<BillItem, DateTime, double> costFunction = tracker.Owner.Schedule != null ? tracker.MinimumCost : null;
                        Func<List<(BillItem, double)>, DateTime, bool> capacityCheck = tracker.Owner.Schedule != null ? tracker.CanApply : null;

                        FillCandidateByUsage(usage, entries, cap, ratePercent, fromDate, tracker.Owner.SecondaryDate, expandedFrom, tracker.Owner.PrimaryDate, primaryVoucherType, secondaryVoucherType, formatLabel, tracker.Owner.Lines, settledIndexes, openIndexes, settledAmounts, openAmounts, transactions, usedAmounts, records, ref recordCount, mixExempt, costFunction, capacityCheck, debugLog);
                    }
                }
            }

            foreach (RateParameters candidate in context.Candidates.Where(context.NameDiffers))
            {
                FillCandidate(candidate, amountLimit, fromDate, context.SecondaryDate, expandedFrom, context.PrimaryDate, primaryVoucherType, secondaryVoucherType, formatLabel, context.Lines, settledIndexes, openIndexes, settledAmounts, openAmounts, transactions, usedAmounts, records, true, ref recordCount, false, mixExempt, ratePercent);
            }

            RateParameters cashCandidate = context.Candidates.FirstOrDefault(context.NameMatches);
            if (cashCandidate != null)
            {
                // The cash candidate runs only when NonePositive is false for either shared amount
                // array, judged after all earlier fill calls.
                if (!NonePositive(settledAmounts) || !NonePositive(openAmounts))
                {
                    FillCandidate(cashCandidate, amountLimit, fromDate, context.SecondaryDate, expandedFrom, context.PrimaryDate, primaryVoucherType, secondaryVoucherType, formatLabel, context.Lines, settledIndexes, openIndexes, settledAmounts, openAmounts, transactions, usedAmounts, records, false, ref recordCount, true, mixExempt, 0d);
                }
            }

            context.Candidates.AddRange(extraCandidates);

            List<(BillRecord, string)> movedToCash = new List<(BillRecord, string)>();
            Dictionary<string, double> expenseLedgers = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // SpreadBills takes fromDate and toDate as the plain window and the expanded dates as
            // the wider window. Each record in the list it returns lowers its party's Maximum by
            // the record total, never below zero.
            foreach (BillRecord record in SpreadBills(records, fromDate, context.SecondaryDate, expandedFrom, context.PrimaryDate, context.PartyName, context.Schedule, context.TotalsByParty, movedToCash, expenseLedgers))
            {
                RateParameters candidate = context.FindCandidate(record.Party);
                if (candidate != null)
                {
                    candidate.Maximum = Math.Max(0d, candidate.Maximum - record.Total);
                }
            }

            // For a bill moved to cash, its total leaves the previous party and joins the cash
            // party. For example, a 500 bill with previous Maximum 300 and cash Maximum 1000
            // leaves 0 and 1500.
            foreach (var (record, previousParty) in movedToCash)
            {
                RateParameters previous = context.FindCandidate(previousParty);
                if (previous != null)
                {
                    previous.Maximum = Math.Max(0d, previous.Maximum - record.Total);
                }

                RateParameters cash = context.FindCandidate(context.PartyName);
                if (cash != null)
                {
                    cash.Maximum = cash.Maximum + record.Total;
                }
            }

            // The log is built only when a list is supplied. Parties with a positive total are
            // listed by name, each followed by its per-item and per-bill breakdown.
            if (debugLog != null)
            {
                foreach (var (itemName, amount) in context.TotalsByParty.Where(DelegateCache.Instance.HasPositiveAmount).OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
                {
                    ItemNameFilter filter = new ItemNameFilter { ItemName = itemName };
                    var byBill = context.TotalsByPartyAndBill.Where(filter.HasPositiveAmount).OrderBy(DelegateCache.Instance.HasPositiveAmount, StringComparer.OrdinalIgnoreCase).ToList();
                    var byItem = context.TotalsByPartyAndItem.Where(filter.HasPositiveAmountAlt).OrderBy(DelegateCache.Instance.CloneValues, StringComparer.OrdinalIgnoreCase).ToList();
                    List<string> details = byItem.Select(DelegateCache.Instance.FormatPartyAmountLine).Concat(byBill.Select(DelegateCache.Instance.CloneSeriesValues)).ToList();
                    string section = details.Count == 0
                        ? Resources.Messages.s()
                        : Resources.Messages.Gg() + string.Join(Resources.Messages.fp(), details) + Resources.Messages.Go();

                    debugLog.Add($"{filter.ItemName}{Resources.Messages.By()}{DateFormatter.FormatNumber(amount, null)}{context.PartyLabel(filter.ItemName)}{Resources.Messages.atN()}{section}{Resources.Messages.aUW()}"
                        + (byItem.Count > 0 ? Resources.Messages.aUX() : byBill.Count == 0 ? Resources.Messages.s() : Resources.Messages.aUw())
                        + Resources.Messages.aUx());
                }

                // Expense ledger amounts come from bills that SpreadBills could neither date nor
                // move to cash.
                foreach (var (ledgerName, amount) in expenseLedgers.Where(DelegateCache.Instance.FormatPartyAmountLine).OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
                {
                    debugLog.Add($"{ledgerName}{Resources.Messages.By()}{DateFormatter.FormatNumber(amount, null)}{context.PartyLabel(ledgerName)}{Resources.Messages.aUY()}" + Resources.Messages.aUy());
                }
            }

            // The snapshot includes the usage candidates merged earlier, plus counts of records
            // with one item and with several items, and is saved for the company.
            LedgerUsageSnapshot snapshot = new LedgerUsageSnapshot();
            snapshot.SetRows(context.Candidates.Select(DelegateCache.Instance.ToLedgerUsageRow).ToList());
            snapshot.TotalCount = records.Count(DelegateCache.Instance.HasSingleItem);
            snapshot.MaxUsage = records.Count(DelegateCache.Instance.HasMultipleItems);
            LedgerStore.SaveLedgerUsage(company, snapshot);

            // Numbering happens last, after every record has its final party and date.
            return BuildVouchers(records, secondaryVoucherType, primaryNumbering, secondaryNumbering);
        }

        /// <summary>
        /// Dates each pending record within a window and keeps one bill per party per day through
        /// UsedKeys. A record that cannot be dated goes to the formatLabel party, or to Assign when
        /// that name is blank. Note that openingDate and closingDate bound the first pass, while
        /// startDate and endDate bound the second.
        /// </summary>
        private static List<BillRecord> SpreadBills(
            List<BillRecord> movements,
            DateTime openingDate,
            DateTime closingDate,
            DateTime startDate,
            DateTime endDate,
            string formatLabel,
            PortfolioReportBuilder.ValuationReport report = null,
            Dictionary<string, double> dbg = null,
            List<(BillRecord, string)> movedToCash = null,
            Dictionary<string, double> expenseLedgers = null)
        {
            SlotScheduler scheduler = new SlotScheduler();

            scheduler.Party = formatLabel;
            scheduler.Period = report;
            scheduler.Pending = movements;
            scheduler.FirstDate = startDate;
            scheduler.SecondDate = openingDate;
            scheduler.EndDateForward = endDate;
            scheduler.EndDateBackward = closingDate;
            scheduler.UsedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            scheduler.ByKey = new Dictionary<string, BillRecord>(StringComparer.OrdinalIgnoreCase);
            // Without a report, Balances is an empty dictionary, so the balance lookups below find
            // nothing and change nothing.
            scheduler.Balances = scheduler.Period?.DailySeries.ToDictionary(entry => entry.Key, DelegateCache.Instance.CloneSeriesValues, StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            scheduler.Allocated = new List<BillRecord>();

            // Defaults make sure Assign always receives a dictionary even when the caller passes
            // null.
            if (dbg == null)
            {
                dbg = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            }

            if (expenseLedgers == null)
            {
                expenseLedgers = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            }

            // Records matching IsDatedGroupFlagged go to Consume at their own date before either
            // pass. Whatever Consume records is therefore in place before the other bills are
            // dated.
            foreach (BillRecord opening in scheduler.Pending.Where(DelegateCache.Instance.IsDatedGroupFlagged))
            {
                scheduler.Consume(BuildAmountIndex(opening), opening.Date.Date, 1d);
            }

            // Pass 0 places records matching a false flag between openingDate and closingDate.
            // Pass 1 places records matching a true flag across the wider startDate to endDate
            // window.
            for (int pass = 0; pass < 2; pass++)
            {
                SlotFilter filter = new SlotFilter();
                filter.Slots = scheduler;
                filter.ExpectedFlag = pass == 1;

                SlotAssigner assigner = new SlotAssigner();
                assigner.Filter = filter;
                assigner.MinDate = (filter.ExpectedFlag ? scheduler.FirstDate : scheduler.SecondDate).Date;
                DateTime rangeEnd = (filter.ExpectedFlag ? scheduler.EndDateForward : scheduler.EndDateBackward).Date;
                // If the window is empty, the pass is skipped and its records are neither dated
                // nor assigned.
                if (rangeEnd >= assigner.MinDate)
                {
                    // Records are ordered by the second and then the third value that
                    // assigner.Schedule returns with each record.
                    List<BillRecord> ordered = scheduler.Pending
                        .Where(filter.MatchesFlag)
                        .Select(assigner.Schedule)
                        .OrderBy(x => x.Item2)
                        .ThenBy(x => x.Item3)
                        .Select(x => x.Item1)
                        .ToList();
                    DateTime segmentStart = assigner.MinDate;
                    int segmentIndex = 0;
                    for (int index = 0; index < ordered.Count; index++)
                    {
                        BillRecord record = ordered[index];
                        Dictionary<string, double> amounts = BuildAmountIndex(record);
                        // The due date is raised to the window start when it is earlier, so no
                        // bill is dated before the range.
                        DateTime date = record.DueDate < assigner.MinDate ? assigner.MinDate : record.DueDate.Date;
                        if (scheduler.Period != null)
                        {
                            // With a schedule, a record whose amounts have no free date inside the
                            // window goes to Assign, with dbg as the totals, and is never dated.
                            DateTime? freeDate = scheduler.EarliestFreeDate(amounts);
                            if (!freeDate.HasValue || freeDate.Value > rangeEnd)
                            {
                                scheduler.Assign(record, amounts, dbg);
                                continue;
                            }

                            if (freeDate.Value > date)
                            {
                                date = freeDate.Value;
                            }
                        }

                        if (date > rangeEnd)
                        {
                            date = rangeEnd;
                        }

                        // Calculate spacing for CURRENT record over REMAINING count and REMAINING date range
                        double spacing = (double)((rangeEnd - segmentStart).Days + 1) / (ordered.Count - segmentIndex);
                        DateTime baseDateForEntry = segmentStart.AddDays(Math.Floor((index - segmentIndex) * spacing));
                        // A record that cannot be placed before its own allowed date restarts the
                        // segment there. Later entries are then spread over what remains: with 10
                        // days and 6 records left, spacing becomes about 1.67.
                        if (date > baseDateForEntry)
                        {
                            // Gap between previous date and this detected date. Recalculate spacing for this and future.
                            segmentStart = date;
                            segmentIndex = index;
                            spacing = (double)((rangeEnd - segmentStart).Days + 1) / (ordered.Count - segmentIndex);
                            baseDateForEntry = segmentStart;
                        }

                        // Upper limit for this entry:
                        // It must be strictly less than the base date of the NEXT entry.
                        DateTime limitDate = segmentStart.AddDays(Math.Max(Math.Floor((index - segmentIndex + 1) * spacing) - 1, 0));

                        // With spacing below one day, the limit can fall before the base. For
                        // example, at spacing 0.5 entry 2 has base day 1 but limit day 0, so the
                        // limit is raised to the base.
                        if (limitDate < baseDateForEntry) limitDate = baseDateForEntry; // Avoid crash if < 1 day spacing
                        if (limitDate > rangeEnd) limitDate = rangeEnd;

                        // A random day is picked between the base and the limit, which keeps the
                        // dates spread out without fixing an exact pattern.
                        DateTime chosenDate = baseDateForEntry.AddDays(random.Next(0, (limitDate - baseDateForEntry).Days + 1));
                        if (!scheduler.IsParty(record.Party))
                        {
                            DateTime? val = null;
                            // The search looks forward to the window end for a day this party has
                            // not used yet. Only after that does it look backward, down to the
                            // record's earliest allowed date.
                            for (DateTime forward = chosenDate; forward <= rangeEnd && !val.HasValue; forward = forward.AddDays(1.0))
                            {
                                if (!scheduler.UsedKeys.Contains(BuildDatedKey(record.Party, forward)))
                                {
                                    val = forward;
                                }
                            }

                            for (DateTime backward = chosenDate.AddDays(-1.0); backward >= date && !val.HasValue; backward = backward.AddDays(-1.0))
                            {
                                if (!scheduler.UsedKeys.Contains(BuildDatedKey(record.Party, backward)))
                                {
                                    val = backward;
                                }
                            }

                            if (!val.HasValue)
                            {
                                // When every day in the window is taken for this party, Reschedule
                                // gets a final chance to find a date.
                                val = scheduler.Reschedule(record, date, rangeEnd);
                            }

                            if (val.HasValue)
                            {
                                chosenDate = val.Value;
                                scheduler.UsedKeys.Add(BuildDatedKey(record.Party, chosenDate));
                                // The key is stored in both sets, so later records of the same
                                // party avoid this day and the record can be found by its key.
                                scheduler.ByKey[BuildDatedKey(record.Party, chosenDate)] = record;
                            }
                            else if (!string.IsNullOrWhiteSpace(scheduler.Party))
                            {
                                // The original party is recorded before it is overwritten so that
                                // the caller can move the bill total between the two candidates.
                                // The moved bill still takes chosenDate, but its key is not marked
                                // as used.
                                movedToCash?.Add((record, record.Party));
                                record.Party = scheduler.Party;
                                record.Allocations = new List<BillAllocation>();
                            }
                            else
                            {
                                scheduler.Assign(record, amounts, expenseLedgers);
                                continue;
                            }
                        }

                        record.Date = chosenDate;
                        if (scheduler.Period != null)
                        {
                            foreach (KeyValuePair<string, double> item in amounts)
                            {
                                string ledgerName = item.Key;
                                double amount = item.Value;
                                if (scheduler.Balances.TryGetValue(ledgerName, out double[] values))
                                {
                                    // Each ledger's amount is taken from the chosen day's offset
                                    // to the end of the series, so every later day sees the lower
                                    // balance. The offset never goes below zero.
                                    for (int j = Math.Max((chosenDate - scheduler.Period.FromDate).Days, 0); j < values.Length; j++)
                                    {
                                        values[j] -= amount;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return scheduler.Allocated;
        }

        // Per-company settings and counters shared by every step of one Allocate run; Allocate
        // resets them at its start.
        private static int? cachedLimit;
        private static double? cachedRatio;
        private static double cachedAmount;
        private static int cachedIndex;
        private static int cachedTotal;
        private static int cachedOffset;
        private static int cachedLength;
        private static RoundingRules.RoundingRule? cachedPeriod;
        private static LedgerContext cachedRuleSet;

        private const string MixExemptKey = "BillAllocator.MixExempt";

        /// <summary>
        /// The share, in percent, of bills that may carry more than one item: the stored setting
        /// that the payment terms screen shows, 50 when unset, capped at 100.
        /// </summary>
        private static double GetMaxDiscountPercent(string company) => (double)Math.Min(100m, SettingStore.GetDecimalSetting(Resources.Messages.aUt(), 50m, company));

        /// <summary>
        /// Whether one bill may mix exempt and taxable items, kept per company like the wages switch.
        /// </summary>
        public static bool IsMixExempt(string company = null) => SettingStore.GetSetting(MixExemptKey, Resources.Messages.s(), company).Trim() == Resources.Messages.nt();

        public static void SetMixExempt(bool enabled, string company = null) => SettingStore.SetSetting(MixExemptKey, enabled ? Resources.Messages.nt() : Resources.Messages.nU(), company);

        /// <summary>
        /// The schedule keys an item draws its daily balance from: its name, its name with group,
        /// and, when it has a ledger, its name with group and ledger, as BuildAmountIndex keys them.
        /// </summary>
        private static IEnumerable<string> EnumerateItemKeys(BillItem item)
        {
            string name = (item.Name ?? Resources.Messages.s()).Trim();
            yield return name;
            yield return PortfolioReportBuilder.JoinKey(name, item.Group);
            if (!string.IsNullOrWhiteSpace(item.Ledger))
            {
                yield return PortfolioReportBuilder.JoinCompositeKey(name, item.Group, item.Ledger);
            }
        }

        /// <summary>
        /// True when some named bill's item has a positive configured tax rate, so the tax ledger
        /// checks apply to the selection.
        /// </summary>
        public static bool HasEligibleItem(List<Bill> bills, List<FileRecord> records, string company)
        {
            if (string.IsNullOrWhiteSpace(company)) return false;
            ValueFormatter engine = ValueFormatter.ForCompany(company);
            foreach (Bill bill in bills ?? new List<Bill>())
            {
                TrimmedNameMatcher matcher = new TrimmedNameMatcher { TrimmedName = (bill?.Name() ?? Resources.Messages.s()).Trim() };
                if (matcher.TrimmedName.Length == 0) continue;
                FileRecord record = records?.FirstOrDefault(matcher.MatchesTrimmedName);
                string code = string.IsNullOrWhiteSpace(bill.Code()) ? record?.Code() : bill.Code();
                if (engine.ConfiguredRate(record?.ItemName(), record?.Alias, code, record?.Group()) > 0) return true;
            }
            return false;
        }

        private const string PostingSource = "Sales bills";

        /// <summary>
        /// Checks the bills that are not pushed yet, posts them to the accounting package, one
        /// voucher per group of lines, 50 vouchers a request, and sets each bill's status from what
        /// the package then holds. Bills of vouchers that were not sent get their earlier status back
        /// after a cancel, else Processed. Cancellation is checked between requests.
        /// </summary>
        public static BillOutcome AllocateVouchers(string company, List<Bill> bills, IProgress<TaskModels.ProgressReport> progress, CancellationToken cancellation, Dictionary<Bill, string> previousStatus)
        {
            BillOutcome outcome = new BillOutcome();
            outcome.SetStarted(DateTime.Now);
            outcome.SetLabel(company);
            bills = bills ?? new List<Bill>();
            PageUpdater updater = new PageUpdater { outcome = outcome, overrides = previousStatus, indexes = new Dictionary<CartLine, int>() };
            updater.excluded = new HashSet<Bill>(bills.Where(bill => RecordStore.IsPushedValue(bill.StatusText())));
            List<Bill> toPost = bills.Where(updater.IsIncluded).ToList();
            // The checks throw with the offending items named, before anything is sent.
            AssignCodes(company, toPost);
            EnsureCodesAssigned(toPost);
            EnsureCessLedger(toPost, company);
            ValidateRanges(toPost, company);
            List<CartLine> lines = GroupVouchersByLedger(toPost);
            if (lines.Count == 0) return outcome;
            (DateTime from, DateTime to) = RecordStore.GetDateRange(lines.Select(line => line.GroupName ?? Resources.Messages.s()));
            HashSet<string> knownKeys = RecordStore.LoadKeys(company, from, to);
            List<RecordStore.Threshold> thresholds = new List<RecordStore.Threshold>();
            ImportLog log = new ImportLog(PostingSource);
            int batchCount = (lines.Count + 49) / 50;
            outcome.Total = batchCount;
            for (int batch = 0; batch < batchCount; batch++)
            {
                if (cancellation.IsCancellationRequested)
                {
                    outcome.IsPartial = true;
                    break;
                }
                int first = batch * 50, last = Math.Min(first + 49, lines.Count - 1);
                progress?.Report(new TaskModels.ProgressReport { Current = batch + 1, Total = batchCount, Message = $"{first + 1}-{last + 1} / {lines.Count}" });
                System.Text.StringBuilder body = new System.Text.StringBuilder();
                RecordStore.Threshold threshold = new RecordStore.Threshold();
                thresholds.Add(threshold);
                for (int index = first; index <= last; index++)
                {
                    string voucher = BuildReport(lines[index]);
                    if (voucher == null) continue;
                    body.Append(voucher);
                    updater.indexes[lines[index]] = batch;
                    threshold.SetCount(threshold.GetCount() + 1);
                }
                if (threshold.GetCount() == 0) continue;
                string request = ColumnFormatter.B(company, body.ToString());
                outcome.Created = outcome.Created + threshold.GetCount();
                try
                {
                    string response = PageFetcher.GetPage(request);
                    (int created, int altered, int errors, int exceptions) = ColumnFormatter.e(response);
                    threshold.SetHasLimit(RecordStore.IsPlaceKnown(response));
                    threshold.SetLimit(created + altered);
                    outcome.Added = outcome.Added + created;
                    outcome.Updated = outcome.Updated + altered;
                    outcome.Failed = outcome.Failed + errors;
                    outcome.Rejected = outcome.Rejected + exceptions;
                    log.Record(batch, first + 1, last + 1, created, altered, errors, exceptions, null, response, request);
                }
                catch (Exception ex)
                {
                    threshold.SetAllowExtra(ex is PageFetcher.RetryExhaustedException);
                    outcome.Failed = outcome.Failed + threshold.GetCount();
                    outcome.Problems().Add($"{batch + 1}: {ex.Message}");
                    log.A(batch, first + 1, last + 1, ex.Message, null, request);
                }
                outcome.Processed = batch + 1;
            }
            log.Save();
            string stamp = DateTime.Now.ToString(Resources.Messages.Iu(), System.Globalization.CultureInfo.InvariantCulture);
            int imported = -1;
            try
            {
                imported = RecordStore.ImportRecords(company, knownKeys, from, to, PostingSource, stamp);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(PostingSource, ex);
            }
            // Each sent voucher is matched against what the package now holds, and all its bills
            // take the voucher's status.
            List<CartLine> sent = lines.Where(updater.indexes.ContainsKey).ToList();
            List<RecordStore.Observation> observations = sent.Select(updater.ToObservation).ToList();
            RecordStore.ClassifyObservations(observations, thresholds, imported >= 0 ? RecordStore.LoadReportRows(company, stamp) : null);
            for (int index = 0; index < sent.Count; index++)
            {
                foreach (Bill bill in sent[index].Vouchers)
                {
                    RecordStore.ApplyStatus(bill, observations[index].GetStatus());
                }
            }
            outcome.Skipped = observations.Count(observation => observation.GetStatus() == RecordStore.MatchStatus.Processed);
            foreach (Bill bill in lines.Where(line => !updater.indexes.ContainsKey(line)).SelectMany(line => line.Vouchers))
            {
                updater.Apply(bill);
            }
            if (outcome.Added > 0 || outcome.Updated > 0)
            {
                PartyImporter.ClearFetchedAt(company);
            }
            return outcome;
        }
    }
}
