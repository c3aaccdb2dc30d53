/*
 * Nested helper types for BillAllocator that carry the state behind its lambdas and predicates
 * while bills are fitted against daily stock balances. AllocationContext trims group amounts that
 * exceed the balance on a line's date and adds the excess to per-party totals. CreditTracker and
 * SlotScheduler read and deduct per-key daily balance arrays, where day 0 is the schedule or
 * period start; every deduction runs from the chosen day to the end of the array. SlotScheduler
 * also moves booked bills to other dates and keeps its date-keyed indexes in step. AllocationSet
 * works out tax halves, extra amounts and rounding for the lines it selects, and the smaller
 * classes bind one value so that a method can be passed as a delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Reconciliation;
using TaldeTor.Models;

namespace Reporting2;

public static partial class BillAllocator
{
    /// <summary>
    /// Allocate changes line rates and the three totals dictionaries in place, so those
    /// dictionaries and Schedule must be set before it is called.
    /// </summary>
    private sealed class AllocationContext
    {
        public PortfolioReportBuilder.ValuationReport Schedule;
        public DateTime PrimaryDate;
        public DateTime SecondaryDate;
        public List<FileRecord> Invoices;
        public Dictionary<string, double> TotalsByParty;
        public Dictionary<(string StockItem, string Party), double> TotalsByPartyAndItem;
        public Dictionary<(string StockItem, string Unit), double> TotalsByPartyAndBill;
        public List<BillItem> Lines;
        public string? PartyName;
        public List<RateParameters> Candidates;
        public Func<RateParameters, bool>? CandidateFilter;

        /// <summary>
        /// A group is checked only when its key has a non-empty daily series; other groups are left
        /// unchanged. The excess is always added to the party's total, and then to the
        /// party-and-ledger total when byItem is set or to the party-and-group total when only
        /// byBill is set, since byItem is tested first.
        /// </summary>
        internal void Allocate(IEnumerable<IGrouping<string, BillItem>> groups, bool byBill, bool byItem = false)
        {
            // The groups are read into a list once, before any line rate is changed.
            foreach (var group in groups.ToList())
            {
                // A new filter is made for each group, because MatchesParty reads its PartyName
                // when Invoices is searched below.
                var filter = new PartyNameFilter();
                if (Schedule.DailySeries.TryGetValue(group.Key, out var series) && series.Length != 0)
                {
                    filter.PartyName = (group.First().Name ?? Resources.Messages.s()).Trim();
                    // Only the group's first line decides the date: credit lines use PrimaryDate
                    // and all others use SecondaryDate.
                    var date = group.First().IsCredit ? PrimaryDate : SecondaryDate;
                    // The day offset from Schedule.FromDate is clamped into the series, so a date 10
                    // days before the start reads index 0 and a date past the end reads the last
                    // index.
                    var dayIndex = Math.Min(Math.Max((date.Date - Schedule.FromDate).Days, 0), series.Length - 1);
                    // Null when Invoices is null or when no matching invoice yields a value that
                    // passes the HasQuantity test.
                    var digits = Invoices?.Where(filter.MatchesParty).Select(DelegateCache.Instance.SelectItemQuantity).FirstOrDefault(DelegateCache.Instance.HasQuantity);
                    // The precision defaults to 3 and is clamped to 0..6; for example, digits 2
                    // gives a scale of 100.
                    var scale = Math.Pow(10, Math.Clamp(digits ?? 3, 0, 6));
                    // The day's balance is floored to that precision and never goes below zero.
                    // The 1e-9 stops float error from dropping a value that sits exactly on a
                    // step. For example, 12.3456 at scale 100 gives 12.34, and -5 gives 0.
                    var available = Math.Max(0, Math.Floor(series[dayIndex] * scale + 1e-9) / scale);
                    var excess = WebHost.DateFormatter.DropNoise(group.Sum(DelegateCache.Instance.SelectPeriodAmount) - available);
                    // When the group fits within the available balance, nothing is recorded and no
                    // line is changed.
                    if (excess <= 0) continue;
                    TotalsByParty[filter.PartyName] = (TotalsByParty.TryGetValue(filter.PartyName, out var partyTotal) ? partyTotal : 0) + excess;
                    if (byItem)
                    {
                        var itemKey = (filter.PartyName, PortfolioReportBuilder.CleanText(group.First().Ledger));
                        TotalsByPartyAndItem[itemKey] = (TotalsByPartyAndItem.TryGetValue(itemKey, out var itemTotal) ? itemTotal : 0) + excess;
                    }
                    else if (byBill)
                    {
                        var billKey = (filter.PartyName, PortfolioReportBuilder.NormalizeText(group.First().Group));
                        TotalsByPartyAndBill[billKey] = (TotalsByPartyAndBill.TryGetValue(billKey, out var billTotal) ? billTotal : 0) + excess;
                    }
                    // Lines are walked from last to first, and each gives up at most its own rate.
                    // For example, an excess of 5 over rates 3 and 4 takes 4 from the last line
                    // and then 1 from the first, leaving 0 and 2.
                    foreach (var line in Enumerable.Reverse(group))
                    {
                        var taken = Math.Min(line.Rate, excess);
                        line.Rate = WebHost.DateFormatter.DropNoise(line.Rate - taken); excess = WebHost.DateFormatter.DropNoise(excess - taken); if (excess <= 0) break;
                    }
                }
            }
        }

        /// <summary>
        /// These accessors use the list's own bounds checking, so an index outside Lines throws.
        /// </summary>
        internal bool IsSettled(int index) => Lines[index].IsCredit;
        internal bool IsOpen(int index) => !Lines[index].IsCredit;
        internal double GetOutstanding(int index) => Lines[index].Rate;
        internal double GetOutstandingValue(int index) => Lines[index].Rate;
        /// <summary>
        /// Both comparisons ignore case, and a null PartyName matches only a null key.
        /// </summary>
        internal bool NameDiffers(RateParameters candidate) => !string.Equals(candidate.Key, PartyName, StringComparison.OrdinalIgnoreCase);
        internal bool NameMatches(RateParameters candidate) => string.Equals(candidate.Key, PartyName, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Returns the first candidate whose key matches the name, ignoring case, or null when
        /// there is none.
        /// </summary>
        internal RateParameters? FindCandidate(string name) => Candidates.FirstOrDefault(candidate => string.Equals(candidate.Key, name, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Uses Resources.Messages.t() followed by the symbol only when Schedule maps the currency
        /// to a non-empty symbol; otherwise it returns Resources.Messages.s().
        /// </summary>
        internal string PartyLabel(string currency) => Schedule != null && Schedule.Currencies.TryGetValue(currency, out var symbol) && symbol.Length > 0 ? Resources.Messages.t() + symbol : Resources.Messages.s();
    }

    private sealed class PartyNameFilter
    {
        public string? PartyName;
        internal bool MatchesParty(FileRecord record) => string.Equals(record.Name, PartyName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// DailyBalances arrays are indexed by day from Owner.Schedule.FromDate, so Owner must be set
    /// whenever a key is found.
    /// </summary>
    private sealed class CreditTracker
    {
        public Dictionary<string, double[]>? DailyBalances;
        public AllocationContext? Owner;
        public Func<BillItem, DateTime, double>? CostFunction;
        public Func<List<(BillItem Line, double Dis)>, DateTime, bool>? FitCheck;
        /// <summary>
        /// Gives the smallest balance from the date's day to the end of the array, with the start
        /// day clamped into range. It returns double.MaxValue, meaning no limit, when there is no
        /// array for the key. For example, [5,3,7] read from day 1 gives 3.
        /// </summary>
        internal double MinimumBalanceFrom(string key, DateTime date)
        {
            if (DailyBalances == null || !DailyBalances.TryGetValue(key, out var balances) || balances.Length == 0) return double.MaxValue;
            var minimum = double.MaxValue;
            for (var day = Math.Clamp((date.Date - Owner.Schedule.FromDate.Date).Days, 0, balances.Length - 1); day < balances.Length; day++)
                minimum = Math.Min(minimum, balances[day]);
            return minimum;
        }
        /// <summary>
        /// Takes the tightest balance over all of the item's keys; Enumerable.Min throws when the
        /// item yields no keys.
        /// </summary>
        internal double MinimumCost(BillItem item, DateTime date) => BillAllocator.EnumerateItemKeys(item).Min(key => MinimumBalanceFrom(key, date));

        /// <summary>
        /// Checks every key first and deducts only if all of them pass, so a false result leaves
        /// the balances untouched. For example, two lines with 2 and 3 that share key K need 5, so
        /// a minimum of 4.9 rejects them.
        /// </summary>
        internal bool CanApply(List<(BillItem Line, double Dis)> lines, DateTime date)
        {
            var needed = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Distinct stops one line from counting a repeated key twice, while quantities from
            // different lines still add up.
            foreach (var (line, quantity) in lines)
                foreach (var key in BillAllocator.EnumerateItemKeys(line).Distinct(StringComparer.OrdinalIgnoreCase))
                    needed[key] = (needed.TryGetValue(key, out var sum) ? sum : 0) + quantity;
            foreach (var (key, quantity) in needed)
                if (DailyBalances != null && MinimumBalanceFrom(key, date) + 1e-9 < quantity) return false;
            // Deducting from the date's day through the end keeps every later minimum in line with
            // the stock now taken.
            foreach (var (key, quantity) in needed)
                if (DailyBalances.TryGetValue(key, out var balances))
                    for (var day = Math.Max((date.Date - Owner.Schedule.FromDate.Date).Days, 0); day < balances.Length; day++) balances[day] -= quantity;
            return true;
        }
    }

    /// <summary>
    /// Fixes the date so that MinimumBalance can be passed as a one-argument delegate.
    /// </summary>
    private sealed class DateBoundLookup
    {
        public DateTime Date;
        public CreditTracker Tracker;
        internal double MinimumBalance(string key) => Tracker.MinimumBalanceFrom(key, Date);
    }

    private sealed class NameMatcher { public string? Name; internal bool MatchesName(RateParameters candidate) => string.Equals(candidate.Key, Name, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Both methods apply the same test: the Inum matches ItemName, ignoring case, and the value is
    /// strictly positive.
    /// </summary>
    private sealed class ItemNameFilter
    {
        public string? ItemName;
        internal bool HasPositiveAmount(KeyValuePair<(string Inum, string Dc), double> x) => string.Equals(x.Key.Inum, ItemName, StringComparison.OrdinalIgnoreCase) && x.Value > 0;
        internal bool HasPositiveAmountAlt(KeyValuePair<(string Inum, string Dc), double> x) => string.Equals(x.Key.Inum, ItemName, StringComparison.OrdinalIgnoreCase) && x.Value > 0;
    }
    /// <summary>
    /// Balances arrays start at Period.FromDate. ByKey and UsedKeys are keyed by BuildDatedKey(party,
    /// date), and Reschedule updates both of them together with the balances.
    /// </summary>
    private sealed class SlotScheduler
    {
        public string? Party; public PortfolioReportBuilder.ValuationReport Period;
        public Dictionary<string, double[]> Balances;
        public List<BillRecord> Allocated, Pending;
        public Dictionary<string, BillRecord> ByKey;
        public DateTime FirstDate, SecondDate;
        public DateTime EndDateForward, EndDateBackward;
        public HashSet<string> UsedKeys;

        internal bool IsParty(string name) => string.Equals(name, Party, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// For each key, the scan runs backward and keeps the minimum of the tail, so firstDay
        /// becomes the earliest day from which every later balance covers the quantity. For
        /// example, [1,5,4] with a need of 3 gives day 1. The result is the latest such date over
        /// all keys, or null if some key falls short even on its last day.
        /// </summary>
        internal DateTime? EarliestFreeDate(Dictionary<string, double> needed)
        {
            // Starts at Period.FromDate, or at DateTime.MinValue when Period is null; keys without
            // balances never move it.
            DateTime? earliest = Period?.FromDate ?? DateTime.MinValue;
            foreach (var (key, quantity) in needed)
            {
                if (!Balances.TryGetValue(key, out var balances) || balances.Length == 0) continue;
                var firstDay = -1; var minimum = double.MaxValue;
                for (var day = balances.Length - 1; day >= 0; day--)
                {
                    minimum = Math.Min(minimum, balances[day]); if (minimum + 1e-9 < quantity) break; firstDay = day;
                }
                if (firstDay < 0) return null;
                // Reaching this line needs Period to be non-null, because the key was found in
                // Balances.
                var candidate = Period!.FromDate.AddDays(firstDay); if (candidate > earliest) earliest = candidate;
            }
            return earliest;
        }

        /// <summary>
        /// Moves the bill from Pending to Allocated and adds each amount to totals, except for keys
        /// where HasUnitSeparator is true.
        /// </summary>
        internal void Assign(BillRecord bill, Dictionary<string, double> amounts, Dictionary<string, double> totals)
        {
            Allocated.Add(bill); Pending.Remove(bill);
            foreach (var (key, amount) in amounts) if (!PortfolioReportBuilder.HasUnitSeparator(key)) totals[key] = (totals.TryGetValue(key, out var sum) ? sum : 0) + amount;
        }

        /// <summary>
        /// Subtracts factor times the amount from the date's day onward; a factor of -1 gives stock
        /// back. It does nothing when Period is null.
        /// </summary>
        internal void Consume(Dictionary<string, double> amounts, DateTime date, double factor)
        {
            if (Period == null) return;
            foreach (var (key, amount) in amounts)
                if (Balances.TryGetValue(key, out var balances))
                    for (var day = Math.Max((date - Period!.FromDate).Days, 0); day < balances.Length; day++) balances[day] -= factor * amount;
        }

        /// <summary>
        /// Requires each known key's balance to cover its amount on every day in [from, until),
        /// clipped to the array. In Reschedule, until is the old day, so a move to an earlier date
        /// checks the days in between, while a move to a later date passes at once.
        /// </summary>
        internal bool HasCapacity(Dictionary<string, double> amounts, DateTime until, DateTime from)
        {
            if (Period == null || from >= until) return true;
            foreach (var (key, amount) in amounts)
                if (Balances.TryGetValue(key, out var balances))
                    for (var day = Math.Max((from - Period.FromDate).Days, 0); day < Math.Min((until - Period.FromDate).Days, balances.Length); day++) if (balances[day] + 1e-9 < amount) return false;
            return true;
        }

        /// <summary>
        /// Goes through the days from..to and, for each day that has a booking for the bill's
        /// party, tries to move that booking to another unused date within the booking's own
        /// window. It returns the vacated day on the first successful move, or null if nothing
        /// moves.
        /// </summary>
        internal DateTime? Reschedule(BillRecord bill, DateTime from, DateTime to)
        {
            for (var day = from; day <= to; day = day.AddDays(1))
            {
                if (ByKey.TryGetValue(BillAllocator.BuildDatedKey(bill.Party, day), out var booked))
                {
                    // Cancelled bookings use the window FirstDate..EndDateForward and the others
                    // use SecondDate..EndDateBackward. The search starts at the later of the
                    // window start and the due date.
                    var start = (booked.IsCancelled ? FirstDate : SecondDate).Date; var end = (booked.IsCancelled ? EndDateForward : EndDateBackward).Date; var first = booked.DueDate < start ? start : booked.DueDate.Date; var amounts = BillAllocator.BuildAmountIndex(booked);
                    // A move returns stock to the old day, takes it from the target, points both
                    // dated keys at the target and sets the booking's date, all before returning,
                    // so the indexes and balances stay consistent.
                    for (var target = first; target <= end; target = target.AddDays(1))
                        if (target != day && !UsedKeys.Contains(BillAllocator.BuildDatedKey(bill.Party, target)) && HasCapacity(amounts, day, target)) { Consume(amounts, day, -1); Consume(amounts, target, 1); UsedKeys.Remove(BillAllocator.BuildDatedKey(bill.Party, day)); ByKey.Remove(BillAllocator.BuildDatedKey(bill.Party, day)); UsedKeys.Add(BillAllocator.BuildDatedKey(bill.Party, target)); ByKey[BillAllocator.BuildDatedKey(bill.Party, target)] = booked; booked.Date = target; return day; }
                }
            }
            return default;
        }
    }

    /// <summary>
    /// Matches bills whose cancelled flag equals ExpectedFlag and which are not paid.
    /// </summary>
    private sealed class SlotFilter { public bool ExpectedFlag; public SlotScheduler? Slots; internal bool MatchesFlag(BillRecord bill) => bill.IsCancelled == ExpectedFlag && !bill.IsPaid; }
    private sealed class SlotAssigner
    {
        public DateTime MinDate; public SlotFilter? Filter;
        /// <summary>
        /// Filter and Filter.Slots must be set before Schedule is called.
        /// </summary>
        internal (BillRecord Inv, DateTime Min, int Tie) Schedule(BillRecord bill)
        {
            // The bill's due date is raised to MinDate when it falls earlier.
            var earliest = bill.DueDate < MinDate ? MinDate : bill.DueDate.Date;
            // When a Period exists, the date moves to the earliest free date if that is later.
            // DateTime.MaxValue marks a bill that never fits, so it sorts last.
            if (Filter.Slots.Period != null) { var free = Filter.Slots.EarliestFreeDate(BillAllocator.BuildAmountIndex(bill)); earliest = !free.HasValue ? DateTime.MaxValue : free.Value > earliest ? free.Value : earliest; }
            // The random value breaks ties between equal dates in no fixed order.
            return (bill, earliest, BillAllocator.random.Next());
        }
    }
    private sealed class VoucherMatcher
    {
        public Bill Voucher;
        public string LedgerName;
        /// <summary>
        /// Null values on either side are replaced by Resources.Messages.s() before the
        /// case-insensitive comparison.
        /// </summary>
        internal bool MatchesVoucher(FileRecord record) => string.Equals(record.Name, LedgerName, StringComparison.OrdinalIgnoreCase) && string.Equals(record.IsBatchWiseOn ?? Resources.Messages.s(), Voucher.RateText() ?? Resources.Messages.s(), StringComparison.OrdinalIgnoreCase);
        internal bool MatchesName(FileRecord record) => string.Equals(record.Name, LedgerName, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// The record name is trimmed, with null replaced by the fallback, and compared with
    /// TrimmedName ignoring case.
    /// </summary>
    private sealed class TrimmedNameMatcher { public string TrimmedName; internal bool MatchesTrimmedName(FileRecord record) => string.Equals((record.Name ?? Resources.Messages.s()).Trim(), TrimmedName, StringComparison.OrdinalIgnoreCase); }
    private sealed class RateHolder { public global::Reconciliation.RateCalculator.GstRateTable Rates; }
    /// <summary>
    /// True when the table returns an empty ledger name for this name at Rate.
    /// </summary>
    private sealed class ZeroRateFilter { public double Rate; public RateHolder Lookup; internal bool HasNoRate(string name) => Lookup.Rates.FindLedgerNameByRate(name, Rate).Length == 0; }
    private sealed class VoucherScheduler
    {
        public string Name; public FileRecord? Entry; public global::Reconciliation.FeeSchedule Calendar; public string Group;
        /// <summary>
        /// Also requires the record's i() to be null or empty.
        /// </summary>
        internal bool MatchesOpenEntry(FileRecord record) => string.Equals((record.Name ?? Resources.Messages.s()).Trim(), Name, StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(record.IsBatchWiseOn);
        internal bool MatchesName(FileRecord record) => string.Equals((record.Name ?? Resources.Messages.s()).Trim(), Name, StringComparison.OrdinalIgnoreCase);
        internal global::Reconciliation.LedgerFlags Evaluate(DateTime date, ref PageInfo info) => info.formatter.ffx(date, Name, Entry?.CategoryName, Entry?.DiscardMaintainInventory, Calendar, Group, Entry?.Alias);
        /// <summary>
        /// Tries info.date first and then each date in info.dates in order. The name is added
        /// once, to the first date whose flags are accepted, and that date's list is created if
        /// needed. If no date is accepted, nothing is added.
        /// </summary>
        internal void Place(SortedDictionary<DateTime, List<string>> calendar, Func<global::Reconciliation.LedgerFlags, bool> accept, ref PageInfo info)
        {
            foreach (var day in new[] { info.date.Date }.Concat(info.dates))
                if (accept(Evaluate(day, ref info))) { if (!calendar.TryGetValue(day, out var names)) calendar[day] = names = new(); names.Add(Name); return; }
        }
    }
    private sealed class LedgerNameMatcher
    {
        public string? Key;
        internal bool MatchesKey(FileRecord record) => string.Equals((record.Name ?? Resources.Messages.s()).Trim(), Key, StringComparison.OrdinalIgnoreCase);
    }
    private sealed class CandidateFactory
    {
        public string? Source, Category; public HashSet<string>? Allowed; public double Offset;
        public string? ExpectedName;
        /// <summary>
        /// A balance is eligible only with a positive D(), enabled for Source, a non-blank name and
        /// selection under Category and Allowed.
        /// </summary>
        internal bool IsEligible(AccountBalance balance) => balance.Credit() > 0 && global::Reconciliation.GstImporter.IsEnabledFor(balance, Source) && !string.IsNullOrWhiteSpace(balance.Name) && global::Reconciliation.VoucherSettings.IsNameSelected(balance.Name, Category, Allowed);
        /// <summary>
        /// Minimum is D() plus Offset, so D() 100 with Offset -5 gives 95; Maximum always starts at
        /// 0.
        /// </summary>
        internal RateParameters ToLineItem(AccountBalance balance)
        {
            var parameters = new RateParameters();
            parameters.Key = balance.Name;
            parameters.Ratio = balance.Credit();
            parameters.Minimum = balance.Credit() + Offset;
            parameters.Maximum = 0;
            return parameters;
        }
        internal bool HasName(RateParameters candidate) => string.Equals(candidate.Key, ExpectedName, StringComparison.OrdinalIgnoreCase);
    }
    private sealed class CostFunctions
    {
        public Func<BillItem, DateTime, double>? CostFunction;
        public Func<List<(BillItem Line, double Dis)>, DateTime, bool>? FitCheckFunction;
    }

    /// <summary>
    /// Fixes Date so that the shared functions can be used as one-argument delegates; invoking
    /// either one while it is unset throws NullReferenceException.
    /// </summary>
    private sealed class CostEvaluator
    {
        public DateTime Date;
        public CostFunctions Functions;
        public Func<BillItem, double>? UnitCost;
        public Func<List<(BillItem Line, double Dis)>, bool>? FitsFunction;
        internal double CostOf(BillItem item) => Functions.CostFunction!(item, Date);
        internal bool Fits(List<(BillItem Line, double Dis)> lines) => Functions.FitCheckFunction!(lines, Date);
    }

    /// <summary>
    /// Each slot reaches Lines through Lines[slot.Lines[slot.Idx]] and carries its own cap in
    /// End[Idx]. Remaining, and any rates array passed in, run parallel to Indexes, so index
    /// arguments are positions in Indexes.
    /// </summary>
    private sealed class AllocationSet
    {
        public List<(int[] Lines, double[] End, int Idx)> Indexes;
        public List<BillItem> Lines;
        public CalcOptions Options;
        public double[] Remaining;
        public DateTime Today;
        public List<BillRecord> Items;
        public string? VoucherKey;
        /// <summary>
        /// Adds one slot per element, and every slot shares the same two arrays.
        /// </summary>
        internal void AddIndexes(int[] lines, double[] ends) { for (var i = 0; i < lines.Length; i++) Indexes.Add((lines, ends, i)); }
        internal BillItem LineOf((int[] Lines, double[] End, int Idx) slot) => Lines[slot.Lines[slot.Idx]];
        /// <summary>
        /// The cap is lowered to the selector's result when Options has a selector, and that result
        /// is floored at 0 first. For example, cap 10 with selector 7 gives 7, and selector -2
        /// gives 0.
        /// </summary>
        internal double CostOfItem((int[] Lines, double[] End, int Idx) slot) => Options?.Selector != null ? Math.Min(slot.End[slot.Idx], WebHost.DateFormatter.DropNoise(Math.Max(0, Options.Selector(LineOf(slot))))) : slot.End[slot.Idx];
        /// <summary>
        /// Collects distinct names from lines that still have a positive cost, in first-seen order.
        /// A null credit keeps every line; otherwise only lines whose credit flag equals it are
        /// kept.
        /// </summary>
        internal List<string> GetNames(bool? credit)
        {
            var names = new List<string>();
            foreach (var slot in Indexes)
            {
                if (CostOfItem(slot) <= 0) continue;
                var line = LineOf(slot);
                if (credit.HasValue && line.IsCredit != credit.Value) continue;
                if (!names.Contains(line.Name)) names.Add(line.Name);
            }
            return names;
        }
        internal bool IsPaidLine((int[] Lines, double[] End, int Idx) slot) => LineOf(slot).IsCredit;
        /// <summary>
        /// Returns 0 for a quantity of zero or less. Otherwise, for example, quantity 2 at Amount
        /// 50 gives 100; a non-credit line with Quantity() 0.18 adds 18, and ComputeItemAmount adds
        /// its part.
        /// </summary>
        internal double CostToCover(int index, double quantity)
        {
            if (quantity <= 0) return 0;
            var line = LineOf(Indexes[index]); var amount = BillAllocator.RoundWithDigits(quantity * line.Amount); return amount + (line.IsCredit ? 0 : BillAllocator.RoundWithDigits(amount * line.Quantity)) + BillAllocator.ComputeItemAmount(line, quantity, amount);
        }
        /// <summary>
        /// The slot's cost must still exceed Remaining, and the line must have no date or a date on
        /// or before Today.
        /// </summary>
        internal bool IsDueNotAfterToday(int index) => WebHost.DateFormatter.DropNoise(CostOfItem(Indexes[index]) - Remaining[index]) > 0 && (LineOf(Indexes[index]).Date is not { } due || due.Date <= Today.Date);
        internal bool HasRemainingAndOpen(int index) => Remaining[index] > 0 && !LineOf(Indexes[index]).IsCredit;
        internal bool IsDueAfterToday(int index) => Remaining[index] > 0 && LineOf(Indexes[index]).Date is { } due && due.Date > Today.Date;
        /// <summary>
        /// Only slots with positive Remaining produce entries. The share uses the override rate
        /// when given, otherwise the line's Amount. Non-credit lines split Quantity() into two
        /// equal halves. For example, Remaining 3 at 10 gives a share of 30, and 0.18 gives two
        /// parts of 2.7.
        /// </summary>
        internal (List<AllocationEntry> Lines, double R, double Total) Allocate(double[]? rates)
        {
            double net = 0, firstTax = 0, secondTax = 0, extras = 0; var entries = new List<AllocationEntry>();
            for (var i = 0; i < Indexes.Count; i++)
            {
                if (Remaining[i] <= 0) continue;
                var line = LineOf(Indexes[i]); var share = BillAllocator.RoundWithDigits(Remaining[i] * (rates?[i] ?? line.Amount)); double first = 0, second = 0;
                if (!line.IsCredit) { var half = line.Quantity / 2; first = BillAllocator.RoundWithDigits(share * half); second = BillAllocator.RoundWithDigits(share * half); firstTax += first; secondTax += second; }
                var extra = BillAllocator.ComputeItemAmount(line, Remaining[i], share); extras += extra; net += share;
                var entry = new AllocationEntry();
                entry.Item = line; entry.Value = Remaining[i]; entry.Override = rates?[i]; entry.Share = share; entry.Adjustment = first; entry.Total = second; entry.Balance = extra;
                entries.Add(entry);
            }
            var subtotal = net + firstTax + secondTax + extras; var adjusted = subtotal + BillAllocator.CalculateGroupAdjustment(entries, extras);
            // The group adjustment changes only the rounding input, because the total is rebuilt
            // as subtotal plus roundOff. For example, subtotal 35.4 with a rule result of 35 gives
            // roundOff -0.4. A null cached rule or limit falls back to DefaultRule and 2.
            var roundOff = BillAllocator.RoundWithDigits(RoundingRules.RoundWithRule(adjusted, cachedPeriod ?? RoundingRules.DefaultRule, cachedLimit ?? 2) - subtotal);
            return (entries, roundOff, BillAllocator.RoundWithDigits(subtotal + roundOff));
        }

        /// <summary>
        /// The price is reduced by the fraction metrics.value and rounded up to cents. It is no lower
        /// than Tax but never above Amount. For example, Amount 100 with value 0.1 gives 90, or 95
        /// when Tax is 95, and 100 when Tax is 120.
        /// </summary>
        internal double MinimumPrice(int index, ref PageMetrics metrics)
        {
            var line = LineOf(Indexes[index]);
            return Math.Min(line.Amount, Math.Max(Math.Ceiling(line.Amount * (1 - metrics.value) * 100 - 1e-6) / 100, line.Tax));
        }

        /// <summary>
        /// The price is raised by metrics.value and rounded down to cents, never below Amount; for
        /// example, 100 with value 0.1 gives 110.
        /// </summary>
        internal double MaximumPrice(int index, ref PageMetrics metrics) => Math.Max(LineOf(Indexes[index]).Amount, Math.Floor(LineOf(Indexes[index]).Amount * (1 + metrics.value) * 100 + 1e-6) / 100);
        internal bool HasRemaining(int index) => Remaining[index] > 0;
        internal (BillItem, double) LineWithAmount(int index) => (LineOf(Indexes[index]), Remaining[index]);
        /// <summary>
        /// True when some item falls on the same calendar day and its party matches VoucherKey,
        /// ignoring case.
        /// </summary>
        internal bool HasItemOn(DateTime day) => Items.Any(item => item.Date.Date == day.Date && string.Equals(item.Party, VoucherKey, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// A name passes only when it is in neither list.
    /// </summary>
    private sealed class ExclusionFilter { public List<string> Excluded; public List<string> Skipped; internal bool IsNotExcluded(string name) => !Excluded.Contains(name) && !Skipped.Contains(name); }
    private sealed class SameDayFilter
    {
        public DateTime Day;
        public AllocationSet Owner;
        /// <summary>
        /// Compares calendar days only, so the time of day is ignored.
        /// </summary>
        internal bool MatchesDayAndKey(BillRecord bill) => bill.Date.Date == Day.Date && string.Equals(bill.Party, Owner.VoucherKey, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// IsExactMatch is true only when ResolveStatus reports Cancelled. IsCounted requires the line
    /// to be excluded and to be present in Counts.
    /// </summary>
    private sealed class AllocationContext2
    {
        public string? Name;
        public Dictionary<CartLine, int> Counts;
        public Func<CartLine, bool> Filter;
        internal string Resolve(string value) => RecordCodec.CreateNumbering(Name, value, null).RegistrationName;
        internal bool IsExactMatch(string value) => RecordCodec.ResolveStatus(Name, value) == RecordCodec.ResolutionKind.Cancelled;
        internal bool IsCounted(CartLine line) => line.IsExcluded && Counts.ContainsKey(line);
    }
    /// <summary>
    /// The name must match, B() must be non-blank and different from Resources.Messages.BIJ(), and
    /// C() must be strictly greater than BillAllocator.RoundToDefaultDigits().
    /// </summary>
    private sealed class GroupNameFilter { public string? GroupName; internal bool MatchesGroup(Transaction transaction) => string.Equals(transaction.GetLedgerName(), GroupName, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(transaction.GetBillName()) && !string.Equals(transaction.GetBillName(), Resources.Messages.BIJ(), StringComparison.OrdinalIgnoreCase) && transaction.GetAmount() > BillAllocator.RoundToDefaultDigits(); }
    private sealed class SummaryBuilder
    {
        public string? Source, Narration, Party, Place, Reference;
        public LedgerContext Ledger;
        /// <summary>
        /// The four key parts become the ledger, group, item and narration. Reference and category
        /// come from the group's first bill, and the remaining fields are copied from the builder.
        /// </summary>
        internal CartLine Build(IGrouping<global::Reconciliation.Quad<string, string, string, string>, Bill> group)
        {
            var line = new CartLine();
            line.LedgerName = group.Key.GetFirst();
            line.GroupName = group.Key.GetSecond();
            line.ItemName = group.Key.GetThird();
            line.Narration = group.Key.GetFourth();
            line.Reference = group.First().PartyCode();
            line.Category = group.First().Code();
            line.Currency = Source;
            line.Subgroup = Narration;
            line.Remarks = Party;
            line.Label = Place;
            line.Code = Reference;
            line.Summary = Ledger;
            line.Vouchers = group.OrderBy(DelegateCache.Instance.SelectVoucherNameOnly).ToList();
            line.Allocations = group.SelectMany(DelegateCache.Instance.SelectAllocations).ToList();
            return line;
        }
    }
    private sealed partial class GroupKeyBuilder
    {
        /// <summary>
        /// Rates must be set before ToKeyedItem or BuildKey is used. BuildKey takes the table's
        /// ledger name for Key at the item's rate and falls back to Suffix through FirstNonEmpty.
        /// Summarize stores a into Weight the first time Weight is null.
        /// </summary>
        public global::Reconciliation.RateCalculator.GstRateTable? Rates;
        public string? Key, Suffix;
        public Func<Bill, double>? Amount;
        public Func<(double? Paras, Bill Line), double>? Weight;
        internal (double? Paras, Bill Line) ToKeyedItem(Bill bill) => (Rates.ComputeRatePercent(bill.Amount(), bill.StateTax() + bill.CentralTax(), 2), bill);
        internal string BuildKey((double? Paras, Bill Line) x) => BillAllocator.FirstNonEmpty(new[] { Rates!.FindLedgerNameByRate(Key, x.Paras), Suffix });
        internal (string Key, double Qty, double Val) Summarize(IGrouping<string, (double? Paras, Bill Line)> g) => (g.Key, g.Sum(Weight ?? (Weight = AmountOf)), g.Min(DelegateCache.Instance.NextRandomIndex));
    }

    /// <summary>
    /// The code a bill line is filed under: the ledger remembered for the item in the company
    /// (K, as the voucher form and OrderAllocator look it up), else the ledger hint, else the class
    /// (taxable or exempt) the caller names.
    /// </summary>
    private sealed class CodeResolver
    {
        private readonly string value;
        private CodeResolver(string value) => this.value = value;
        internal string Value() => value;
        internal static CodeResolver Resolve(string kind, string name, string ledgerHint, string company) => new CodeResolver(FirstNonEmpty(ItemLedgers.Find(kind, name, null, company).Ledger(), ledgerHint, kind));
    }

    /// <summary>
    /// The selectors and predicates the allocation hands to LINQ, made once; the static fields
    /// hold the delegates that are cached on first use.
    /// </summary>
    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new DelegateCache();
        public static Func<Transaction, string> BillLabelSelector;
        public static Func<BillRecord, DateTime> GroupDateValueSelector;
        public static Func<BillRecord, int> GroupIndexValueSelector;
        public static Func<BillAllocation, bool> BlankAllocationPredicate;
        public static Func<BillAllocation, BillAllocation> AllocationCopySelector;
        public static Func<double, bool> NonPositivePredicate;
        public static Func<Bill, global::Reconciliation.Quad<string, string, string, string>> KeyedTupleSelector;

        // Random sort keys, drawn from the allocator's one shared sequence.
        internal int NextRandomIndex((bool, bool) option) => random.Next();
        internal int NextRandomSeed((bool, bool) option) => random.Next();
        internal int NextRandomText(string name) => random.Next();
        internal int NextRandomTextAlt(string name) => random.Next();
        internal int NextRandomTextSeed(string name) => random.Next();
        internal int NextRandomNumber(int index) => random.Next();
        // Tax groups: the rate of an item, a group's rate as its sort key, and the group without it.
        internal double NextRandomIndex((double? Paras, Bill Line) item) => item.Paras ?? 0d;
        internal double NextRandomIndex((string Key, double Qty, double Val) group) => group.Val;
        internal (string, double) NextRandomSeed((string Key, double Qty, double Val) group) => (group.Key, group.Qty);

        internal double SelectUsageAmount(RateParameters candidate) => candidate.Ratio;
        internal LedgerUsageRow ToLedgerUsageRow(RateParameters candidate) => new LedgerUsageRow { LedgerName = candidate.Key, DebitUsage = candidate.Ratio, CreditUsage = candidate.Minimum, TotalVch = candidate.Maximum };
        internal bool HasPositiveBillAmount(UsageReport.UsageEntry entry) => entry.Hours > 0d;
        internal DateTime SelectBillDate(UsageReport.UsageEntry entry) => entry.Date;
        internal double SelectBillAmount(UsageReport.UsageEntry entry) => entry.Hours;

        // Entries: the item name tells bills of one item from bills of several, and the credit
        // flag tells exempt items from taxed ones.
        internal string SelectPartyCode(AllocationEntry entry) => entry.Item.Name;
        internal string SelectPartyCodeOrBlank(AllocationEntry entry) => entry.Item?.Name ?? Resources.Messages.s();
        internal bool IsPartyActive(AllocationEntry entry) => entry.Item.IsCredit;
        internal bool IsPartyInactive(AllocationEntry entry) => !entry.Item.IsCredit;
        internal bool IsPartyNotActive(AllocationEntry entry) => !entry.Item.IsCredit;

        // Lines against the schedule's keys: name, name with group, name with group and ledger.
        internal bool HasPeriodLabel(BillItem line) => !string.IsNullOrWhiteSpace(line.Ledger);
        internal string FormatPeriodFull(BillItem line) => PortfolioReportBuilder.JoinCompositeKey(SelectPeriodTrimmed(line), line.Group, line.Ledger);
        internal string FormatPeriodShort(BillItem line) => PortfolioReportBuilder.JoinKey(SelectPeriodTrimmed(line), line.Group);
        internal string SelectPeriodTrimmed(BillItem line) => (line.Name ?? Resources.Messages.s()).Trim();
        internal double SelectPeriodAmount(BillItem line) => line.Rate;
        internal bool IsPeriodNonPositive(BillItem line) => line.Rate <= 0d;
        internal int? SelectItemQuantity(FileRecord record) => record.ReorderLevel;
        internal bool HasQuantity(int? digits) => digits.HasValue;

        internal double[] CloneValues(KeyValuePair<string, double[]> series) => (double[])series.Value.Clone();
        internal double[] CloneSeriesValues(KeyValuePair<string, double[]> series) => (double[])series.Value.Clone();
        // Debug log: positive totals, the second key part as sort key, and one line per detail.
        internal bool HasPositiveAmount(KeyValuePair<string, double> total) => total.Value > 0d;
        internal bool FormatPartyAmountLine(KeyValuePair<string, double> total) => total.Value > 0d;
        internal string HasPositiveAmount(KeyValuePair<(string, string), double> total) => total.Key.Item2;
        internal string CloneValues(KeyValuePair<(string, string), double> total) => total.Key.Item2;
        internal string FormatPartyAmountLine(KeyValuePair<(string, string), double> total) => $"{total.Key.Item2}{Resources.Messages.By()}{WebHost.DateFormatter.FormatNumber(total.Value, null)}";
        internal string CloneSeriesValues(KeyValuePair<(string, string), double> total) => FormatPartyAmountLine(total);

        internal bool HasSingleItem(BillRecord record) => record.Entries.Count == 1;
        internal bool HasMultipleItems(BillRecord record) => record.Entries.Count > 1;
        internal bool IsDatedGroupFlagged(BillRecord record) => record.IsPaid;
        internal DateTime SelectGroupDateValue(BillRecord record) => record.Date;
        internal int SelectGroupIndexValue(BillRecord record) => record.Number;
        internal bool IsZeroOrNegative(double value) => value <= 0d;

        internal string SelectBillLabel(Transaction transaction) => transaction.BillName;
        internal bool IsSettled(Transaction transaction) => transaction.GetAmount() <= 0.005;
        internal Transaction CopyBill(Transaction transaction)
        {
            var copy = new Transaction();
            copy.SetLedgerName(transaction.GetLedgerName()); copy.SetBillName(transaction.GetBillName()); copy.SetDate(transaction.Date); copy.SetAmount(transaction.GetAmount()); copy.SetRefType(transaction.RefType); copy.SetSide(transaction.GetSide());
            return copy;
        }
        // The placeholder bill of a new reference takes the voucher number as its name.
        internal bool IsBlankAllocation(BillAllocation allocation) => string.IsNullOrWhiteSpace(allocation.Name) || allocation.Name == Resources.Messages.FallbackReference();
        internal BillAllocation CopyAllocation(BillAllocation allocation) => new BillAllocation { BillType = allocation.BillType, Name = allocation.Name, Amount = allocation.Amount, Side = allocation.Side };

        // Bills as voucher lines: the key is the voucher number, date, party and voucher type.
        internal global::Reconciliation.Quad<string, string, string, string> BuildKeyedVoucherRow(Bill bill) => new global::Reconciliation.Quad<string, string, string, string>(bill.Alias(), bill.DateText, bill.PartyName(), bill.Memo);
        internal string SelectVoucherNameOnly(Bill bill) => bill.Name();
        internal IEnumerable<BillAllocation> SelectAllocations(Bill bill) => bill.Allocations ?? new List<BillAllocation>();
        internal double SelectAmountNetCopy(Bill bill) => bill.CentralTax();
        internal double SelectAmountGrossCopy(Bill bill) => bill.StateTax();
        internal double SelectAmountDiscount(Bill bill) => bill.Cess();
        internal double SelectAmountTax(Bill bill) => bill.TaxAmount();
        internal double SelectAmountRoundOff(Bill bill) => bill.Paid;
    }
}
