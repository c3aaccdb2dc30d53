/*
 * Turns a spending budget into one sales voucher at a time and then into exported rows.
 * TryAllocate picks item names, sizes their units, can tune prices toward a target and settles
 * open bills through BuildBillAllocations. It changes shared state only after every check has
 * passed: the caller's stock arrays, the caller's settled-amount map, the counter and the record
 * list. BuildVouchers later numbers the collected records per period and expands them into one row
 * per entry. GroupVouchersByLedger folds those rows into summary lines. The Func fields on
 * DelegateCache are created on first use and then reused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Reconciliation;
using TaldeTor.Models;
using WebHost;

namespace Reporting2
{
    public static partial class BillAllocator
    {
        /// <summary>
        /// Returns false without changing any stock, settled amount or record whenever the budget,
        /// names, target, tolerance, filter or free-date checks fail. The one exception is
        /// billTotal, which may already be set. On success it commits the units, merges the settled
        /// amounts, increments the counter and appends one BillRecord. The index and remaining
        /// arrays are shared with the caller, so a commit lowers the stock that later calls see.
        /// </summary>
        private static bool TryAllocate(bool useSecondPeriod, bool mixPeriods, bool allowMultiple, string voucherKey, double budget, DateTime firstStart, int firstDays, DateTime secondStart, int secondDays,
                              string firstMemo, string secondMemo, string currency, List<BillItem> lines, int[] secondIndexes, int[] firstIndexes, double[] secondRemaining, double[] firstRemaining,
                              List<Transaction> transactions, Dictionary<string, double> allocatedAmounts, List<BillRecord> records, bool uniqueDates, bool preferFewer, ref int counter, out double billTotal,
                              double targetTotal = 0.0, CalcOptions options = null)
        {
            AllocationSet set = new AllocationSet();
            set.Lines = lines;
            set.Options = options;
            set.Items = records;
            set.VoucherKey = voucherKey;
            billTotal = 0.0;
            // The budget is reduced by whatever CalculateCurrentAmount reports. When nothing is
            // left, no voucher is built.
            budget -= CalculateCurrentAmount();
            if (budget <= 0.0)
            {
                return false;
            }
            // Each slot is a tuple whose second element is a stock array and whose third is a
            // position in it; the commit loop below writes through these. In mixed mode the first
            // period's slots come first.
            set.Indexes = new List<(int[], double[], int)>();
            if(useSecondPeriod){
                set.AddIndexes(secondIndexes, secondRemaining);
            }else{
                set.AddIndexes(firstIndexes, firstRemaining);
                if(mixPeriods){
                    set.AddIndexes(secondIndexes, secondRemaining);
                }
            }
            List<string> names = set.GetNames((bool?)default(bool?));
            if(names.Count == 0){
                return false;
            }
            // Mixing needs at least one candidate name from each period. If either side is empty,
            // the attempt falls back to a single period: slots matching IsPaidLine are dropped and
            // the names are rebuilt.
            List<string> firstNames = mixPeriods ? set.GetNames(new bool?(false)) : null;
            List<string> secondNames = mixPeriods ? set.GetNames(new bool?(true)) : null;
            if(mixPeriods){
                if(firstNames.Count == 0 || secondNames.Count == 0){
                    mixPeriods = false;
                    set.Indexes.RemoveAll(new Predicate<(int[], double[], int)>(set.IsPaidLine));
                    names = set.GetNames((bool?)default(bool?));
                    if(names.Count == 0){
                        return false;
                    }
                }
            }
            // Today is the last day of the active period; for example, a start on the 1st with 30
            // days gives the 30th. A cutoff in the options replaces it. Items dated after Today
            // are never allocated.
            set.Today = useSecondPeriod ? secondStart.AddDays((double)(secondDays - 1)) : firstStart.AddDays((double)(firstDays - 1));
            if(set.Options?.Cutoff != null){
                set.Today = set.Options.Cutoff.Value.Date;
            }
            List<string> chosen;
            if(mixPeriods){
                ExclusionFilter filter = new ExclusionFilter();
                // One random name from each period is always included. The remaining take minus
                // two places go to other names that the filter does not exclude. For example, with
                // 6 names and take 3, the result is the two forced names plus one other, shuffled.
                filter.Excluded = new List<string>{ firstNames[random.Next(firstNames.Count)] };
                filter.Skipped = new List<string>{ secondNames[random.Next(secondNames.Count)] };
                int take = Math.Max(2, PickRandomCap(names.Count, preferFewer ? 3 : 4));
                List<string> others = names.Where(filter.IsNotExcluded).OrderBy(DelegateCache.Instance.NextRandomText).Take(take - 2).ToList();
                chosen = filter.Excluded.Concat(filter.Skipped).Concat(others).OrderBy(DelegateCache.Instance.NextRandomTextAlt).ToList();
            }else{
                // Without allowMultiple, exactly one name is used. Math.Max keeps at least one
                // even if the cap returns zero.
                int count = allowMultiple ? PickRandomCap(names.Count, preferFewer ? 3 : 4) : 1;
                chosen = names.OrderBy(DelegateCache.Instance.NextRandomTextSeed).Take(Math.Max(1, count)).ToList();
            }
            // Remaining holds the units allocated per slot, parallel to set.Indexes. Zero means
            // the slot is unused, and later loops skip those slots.
            set.Remaining = new double[set.Indexes.Count];
            int allocatedCount = 0;
            double spent = 0.0;
            int position = -1;
            // For each chosen name, the first slot that matches the name (ignoring case), has
            // stock and is not dated after Today gets units. Every break below leaves only the
            // slot search for that name; the next name meets the same check again.
            foreach(string name in chosen){
                position++;
                for(int index = 0; index < set.Indexes.Count; index++){
                    (int[], double[], int) slot = set.Indexes[index];
                    BillItem line = set.LineOf(slot);
                    double available = set.CostOfItem(slot);
                    if(!string.Equals(line.Name, name, StringComparison.OrdinalIgnoreCase) || available <= 0.0){
                        continue;
                    }
                    if(line.Date != null && line.Date.Value.Date > set.Today.Date){
                        continue;
                    }
                    double remainingBudget = budget - spent;
                    if(remainingBudget <= 0.0){
                        break;
                    }
                    int slotsLeft = chosen.Count - position;
                    // Shares are uneven on purpose, so the last name takes whatever is left. For
                    // example, with 1000 remaining and 4 names left, the share is 250 × a random
                    // factor in [0.7, 1.3), so 175 to 325.
                    double share = slotsLeft > 1 ? Math.Min(remainingBudget, remainingBudget / slotsLeft * (0.7 + 0.6 * random.NextDouble())) : remainingBudget;
                    double units;
                    if(targetTotal > 0.0){
                        double remainingTarget = targetTotal - spent;
                        if(remainingTarget <= RoundToDefaultDigits()){
                            break;
                        }
                        double targetShare = slotsLeft > 1 ? remainingTarget / slotsLeft * (0.7 + 0.6 * random.NextDouble()) : remainingTarget;
                        // With a target, units are sized toward the target share and capped by the
                        // remaining budget. The final name is flagged so it can close the gap.
                        units = ComputeCappedAmount(available, line.Amount, line.Quantity, line.IsCredit, targetShare, remainingBudget, slotsLeft == 1, line.Rule);
                    }else{
                        units = ComputeRoundedAmount(available, line.Amount, line.Quantity, line.IsCredit, share, preferFewer ? 0.6 : 0.7, line.Rule);
                    }
                    if(units <= 0.0){
                        break;
                    }
                    double cost = RoundWithDigits(units * line.Amount);
                    // Quantity is used as a tax rate on the net cost, and credit lines carry none.
                    // For example, 10 units at 50 give a cost of 500, and a Quantity of 0.18 adds
                    // 90.
                    double tax = line.IsCredit ? 0.0 : RoundWithDigits(cost * line.Quantity);
                    set.Remaining[index] = units;
                    allocatedCount++;
                    spent += cost + tax + ComputeItemAmount(line, units, cost);
                    break;
                }
            }
            // Top-up: each round adds units to one slot, checking the slots in random order. A
            // candidate that reaches the target with the smallest total wins. If none reaches it,
            // the one with the largest total wins. Because comparisons are strict, ties keep the
            // earlier slot in the random order.
            if(targetTotal > 0.0 && spent < targetTotal - RoundToDefaultDigits()){
                while(spent < targetTotal - RoundToDefaultDigits()){
                    int bestIndex = -1;
                    double bestUnits = 0.0;
                    double bestTotal = 0.0;
                    foreach(int index in Enumerable.Range(0, set.Indexes.Count).OrderBy(DelegateCache.Instance.NextRandomNumber)){
                        BillItem line = set.LineOf(set.Indexes[index]);
                        double available = DateFormatter.Round(set.CostOfItem(set.Indexes[index]) - set.Remaining[index]);
                        if(available <= 0.0){
                            continue;
                        }
                        if(line.Date != null && line.Date.Value.Date > set.Today.Date){
                            continue;
                        }
                        double extra = ComputeCappedAmount(available, line.Amount, line.Quantity, line.IsCredit, targetTotal - spent, budget - spent, true, line.Rule);
                        if(extra <= 0.0){
                            continue;
                        }
                        // CostToCover is taken before and after the added units, so only the
                        // change in this slot's contribution is added to spent.
                        double newTotal = spent - set.CostToCover(index, set.Remaining[index]) + set.CostToCover(index, set.Remaining[index] + extra);
                        bool reaches = newTotal >= targetTotal - RoundToDefaultDigits();
                        bool bestReaches = bestIndex >= 0 && bestTotal >= targetTotal - RoundToDefaultDigits();
                        if(bestIndex < 0 || (reaches && (!bestReaches || newTotal < bestTotal) || !reaches && !bestReaches && newTotal > bestTotal)){
                            bestIndex = index;
                            bestUnits = extra;
                            bestTotal = newTotal;
                        }
                    }
                    if(bestIndex < 0){
                        break;
                    }
                    // A slot that was empty before counts as newly allocated, which keeps
                    // allocatedCount in step with the slots used.
                    if(set.Remaining[bestIndex] <= 0.0){
                        allocatedCount++;
                    }
                    set.Remaining[bestIndex] = DateFormatter.Round(set.Remaining[bestIndex] + bestUnits);
                    spent = bestTotal;
                }
                bool anyDue = Enumerable.Range(0, set.Indexes.Count).Any(set.IsDueNotAfterToday);
                // Falling short of the target is accepted only when some slot satisfies
                // IsDueNotAfterToday.
                if(spent < targetTotal - RoundToDefaultDigits() && !anyDue){
                    return false;
                }
            }
            if(allocatedCount == 0){
                return false;
            }
            // When mixing leaves no slot matching HasRemainingAndOpen, the voucher moves to the
            // second period. Today becomes that period's end (or the cutoff), and the attempt
            // fails if any slot matches IsDueAfterToday.
            if(mixPeriods && !Enumerable.Range(0, set.Indexes.Count).Any(set.HasRemainingAndOpen)){
                useSecondPeriod = true;
                set.Today = set.Options?.Cutoff?.Date ?? secondStart.AddDays((double)(secondDays - 1));
                if(Enumerable.Range(0, set.Indexes.Count).Any(set.IsDueAfterToday)){
                    return false;
                }
            }
            // Price tuning runs only when options are given. Prices parallel set.Indexes, start at
            // the line amounts, and are passed to every Allocate call after this point.
            double[] prices = null;
            if(set.Options != null){
                PageMetrics metrics;
                metrics.value = Math.Max(0.0, set.Options.Tolerance);
                prices = new double[set.Indexes.Count];
                for(int i = 0; i < set.Indexes.Count; i++){
                    prices[i] = set.LineOf(set.Indexes[i]).Amount;
                }
                double baseTotal = set.Allocate(prices).Item3;
                if(baseTotal <= 0.0){
                    return false;
                }
                // The final total may miss Factor by at most half the rounding increment, but
                // never by less than the default rounding amount.
                double allowance = Math.Max(RoundToDefaultDigits(), (cachedPeriod ?? RoundingRules.DefaultRule).GetIncrement() / 2.0);
                if(metrics.value > 0.0){
                    // First pass: every used slot is scaled by one ratio, kept within the
                    // tolerance. For example, with Factor 1100, a base of 1000 and a tolerance of
                    // 0.05, the wanted ratio of 1.1 is clamped to 1.05. Prices are rounded to
                    // cents and kept within each slot's minimum and maximum.
                    double ratio = Math.Clamp(set.Options.Factor / baseTotal, 1.0 - metrics.value, 1.0 + metrics.value);
                    for(int i = 0; i < set.Indexes.Count; i++){
                        if(set.Remaining[i] > 0.0){
                            prices[i] = Math.Clamp(Math.Round(set.LineOf(set.Indexes[i]).Amount * ratio, 2, MidpointRounding.AwayFromZero), set.MinimumPrice(i, ref metrics), set.MaximumPrice(i, ref metrics));
                        }
                    }
                    // Then up to 80 rounds of searching one slot at a time. Each round applies
                    // only the single price change that reduces the gap most, and stops early once
                    // the gap is within rounding or no change improves it.
                    for(int pass = 0; pass < 80; pass++){
                        double gap = set.Options.Factor - set.Allocate(prices).Item3;
                        if(Math.Abs(gap) <= RoundToDefaultDigits()){
                            break;
                        }
                        int bestIndex = -1;
                        double bestPrice = 0.0;
                        double bestGap = Math.Abs(gap);
                        for(int i = 0; i < set.Indexes.Count; i++){
                            if(set.Remaining[i] <= 0.0){
                                continue;
                            }
                            BillItem line = set.LineOf(set.Indexes[i]);
                            // A one-cent price change moves the total by about units × (1 + tax
                            // rate) × 0.01. For example, 10 units at rate 0.18 gives 0.118, so a
                            // gap of 1.00 yields 8 steps (8.47 rounded). The candidates tried are
                            // then +0.08, +0.01 and +0.07.
                            double step = set.Remaining[i] * (1.0 + (line.IsCredit ? 0.0 : line.Quantity)) * 0.01;
                            if(step <= 0.0){
                                continue;
                            }
                            double steps = Math.Round(gap / step, MidpointRounding.AwayFromZero);
                            foreach(double delta in new double[]{ steps, Math.Sign(gap), steps - Math.Sign(gap) }){
                                if(delta == 0.0){
                                    continue;
                                }
                                double candidate = Math.Clamp(Math.Round(prices[i] + delta * 0.01, 2, MidpointRounding.AwayFromZero),
                                                       set.MinimumPrice(i, ref metrics), set.MaximumPrice(i, ref metrics));
                                // Changes that rounding and clamping reduce to under half a cent
                                // are skipped. The price is put back after each trial, so only the
                                // best candidate is kept.
                                if(Math.Abs(candidate - prices[i]) < 0.005){
                                    continue;
                                }
                                double previous = prices[i];
                                prices[i] = candidate;
                                double newGap = Math.Abs(set.Options.Factor - set.Allocate(prices).Item3);
                                prices[i] = previous;
                                if(newGap < bestGap - 0.000000001){
                                    bestGap = newGap;
                                    bestIndex = i;
                                    bestPrice = candidate;
                                }
                            }
                        }
                        if(bestIndex < 0){
                            break;
                        }
                        prices[bestIndex] = bestPrice;
                    }
                }
                double difference = set.Allocate(prices).Item3 - set.Options.Factor;
                // Going over Factor beyond the allowance always rejects the voucher. Falling short
                // is rejected only when UseCeiling is set.
                if(difference > allowance + RoundToDefaultDigits()){
                    return false;
                }
                if(set.Options.UseCeiling && difference < -(allowance + RoundToDefaultDigits())){
                    return false;
                }
                // The caller's Filter sees only the allocated lines with their amounts and can
                // veto the voucher.
                if(set.Options.Filter != null && !set.Options.Filter(Enumerable.Range(0, set.Indexes.Count).Where(set.HasRemaining).Select(set.LineWithAmount).ToList())){
                    return false;
                }
            }
            counter++;
            // Bill dates cycle through the period by counter. For example, with 30 days, counter 1
            // falls on the start date and counter 31 wraps back to it.
            DateTime billDate = useSecondPeriod ? secondStart.AddDays((double)((counter - 1) % secondDays)) : firstStart.AddDays((double)((counter - 1) % firstDays));
            if(set.Options?.Cutoff != null){
                billDate = set.Options.Cutoff.Value.Date;
            }
            DateTime earliestDate = useSecondPeriod ? secondStart.Date : firstStart.Date;
            // A bill is never dated before its latest allocated item. earliestDate ends up as the
            // later of the period start and that item date, and it becomes the due date.
            for(int i = 0; i < set.Indexes.Count; i++){
                if(set.Remaining[i] <= 0.0){
                    continue;
                }
                DateTime? itemDate = set.LineOf(set.Indexes[i]).Date;
                if(itemDate != null && itemDate.Value.Date > billDate){
                    billDate = itemDate.Value.Date;
                }
                if(itemDate != null && itemDate.Value.Date > earliestDate){
                    earliestDate = itemDate.Value.Date;
                }
            }
            (List<AllocationEntry>, double, double) result = set.Allocate(prices);
            List<AllocationEntry> entries = result.Item1;
            double paid = result.Item2;
            double total = result.Item3;
            billTotal = total;
            // Settlement works on a copy of the settled amounts, so a later rejection leaves the
            // caller's map unchanged. The copy is merged back only after the commit.
            Dictionary<string, double> pending = new Dictionary<string, double>(allocatedAmounts, StringComparer.OrdinalIgnoreCase);
            List<BillAllocation> allocations = BuildBillAllocations(set.VoucherKey, billTotal, transactions, pending, set.Today, out DateTime? latestBeyondHorizon);
            // A settled regular bill dated later than the voucher pushes both the voucher date and
            // the due date forward to it.
            if(latestBeyondHorizon != null && latestBeyondHorizon.Value.Date > billDate){
                billDate = latestBeyondHorizon.Value.Date;
            }
            if(latestBeyondHorizon != null && latestBeyondHorizon.Value.Date > earliestDate){
                earliestDate = latestBeyondHorizon.Value.Date;
            }
            // For unique dates, the search first looks forward from the bill date up to Today,
            // then backward down to earliestDate, for a day on which HasItemOn is false. If no
            // such day exists, the voucher is rejected and billTotal is reset.
            if(uniqueDates){
                DateTime? freeDate = null;
                for(DateTime day = billDate.Date; day <= set.Today.Date && freeDate == null; day = day.AddDays(1.0)){
                    if(!set.HasItemOn(day)){
                        freeDate = day;
                    }
                }
                for(DateTime day = billDate.Date.AddDays(-1.0); day >= earliestDate && freeDate == null; day = day.AddDays(-1.0)){
                    if(!set.HasItemOn(day)){
                        freeDate = day;
                    }
                }
                if(freeDate == null){
                    counter--;
                    billTotal = 0.0;
                    return false;
                }
                billDate = freeDate.Value;
            }
            // Commit: the allocated units are subtracted from the shared stock arrays and floored
            // at zero. This happens only after every rejection check has passed.
            for(int i = 0; i < set.Indexes.Count; i++){
                if(set.Remaining[i] <= 0.0){
                    continue;
                }
                (int[], double[], int) slot = set.Indexes[i];
                double[] stock = slot.Item2;
                int stockIndex = slot.Item3;
                stock[stockIndex] = DateFormatter.Round(stock[stockIndex] - set.Remaining[i]);
                if(stock[stockIndex] < 0.0){
                    stock[stockIndex] = 0.0;
                }
            }
            foreach(KeyValuePair<string, double> kvp in pending){
                allocatedAmounts[kvp.Key] = kvp.Value;
            }
            bool hasCutoff = set.Options?.Cutoff != null;
            // A cutoff marks the record as paid and due on its own date. Second-period records
            // take secondMemo, which BuildVouchers later uses to pick their numbering series.
            set.Items.Add(new BillRecord{
                Number = counter,
                Date = billDate,
                DueDate = hasCutoff ? billDate : earliestDate,
                IsPaid = hasCutoff,
                Party = set.VoucherKey,
                Memo = useSecondPeriod ? secondMemo : firstMemo,
                IsCancelled = useSecondPeriod,
                Currency = currency,
                Total = billTotal,
                Paid = paid,
                Entries = entries,
                Allocations = allocations,
                Reference = Resources.Messages.DefaultText()
            });
            return true;
        }

        /// <summary>
        /// Splits a voucher amount over the party's open bills in bill-label order, writing each
        /// settled portion into the allocated map it is given. latestDate receives the latest
        /// parsed date among the regular bills that were settled. Bills dated after the horizon are
        /// ignored, while bills whose dates cannot be parsed are still used.
        /// </summary>
        private static List<BillAllocation> BuildBillAllocations(string voucherKey, double amount, List<Transaction> transactions, Dictionary<string, double> allocated,
                                              DateTime horizon, out DateTime? latestDate)
        {
            List<BillAllocation> result = new List<BillAllocation>();
            double remaining = amount;
            List<Transaction> matches = AssignCodes(voucherKey, transactions);
            bool anyAllocated = false;
            latestDate = null;
            double outstanding = 0.0;
            // First pass: totals the open amounts on the normal side. The excess of that total
            // over the voucher amount limits how much opposite-side open amount can be drawn in
            // below.
            foreach (Transaction candidate in matches)
            {
                if (string.Equals(candidate.Kind, Resources.Messages.SpecialKind(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (TryParseBillDate(candidate.DateText, out DateTime candidateDate) && candidateDate.Date > horizon.Date)
                {
                    continue;
                }
                string candidateKey = BuildBillKey(voucherKey, candidate);
                double already = allocated.TryGetValue(candidateKey, out double stored) ? stored : 0.0;
                double open = RoundWithDigits(candidate.Amount - already);
                if (open > RoundToDefaultDigits())
                {
                    outstanding = RoundWithDigits(outstanding + open);
                }
            }
            double excess = RoundWithDigits(Math.Max(0.0, outstanding - amount));
            foreach (Transaction transaction in matches)
            {
                string side = string.Equals(transaction.Kind, Resources.Messages.SpecialKind(), StringComparison.OrdinalIgnoreCase)
                              ? Resources.Messages.SpecialSide()
                              : Resources.Messages.NormalSide();
                bool isSpecial = string.Equals(transaction.Reference, Resources.Messages.SpecialReference(), StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(transaction.BillName, Resources.Messages.SpecialReference(), StringComparison.OrdinalIgnoreCase);
                if (!TryParseBillDate(transaction.DateText, out DateTime transactionDate) || transactionDate.Date <= horizon.Date)
                {
                    string key = BuildBillKey(voucherKey, transaction);
                    double already = allocated.TryGetValue(key, out double stored) ? stored : 0.0;
                    double open = transaction.Amount - already;
                    if (open > RoundToDefaultDigits())
                    {
                        double portion;
                        // Normal-side bills use up the voucher amount. Each opposite-side portion
                        // comes out of the excess and adds the same sum back. For example, with a
                        // voucher of 1000, normal bills of 700 and 600, and an opposite entry of
                        // 400 sorted first, the excess is 300. The opposite entry takes 300,
                        // leaving 1300 to spend, which then settles 700 and 600 fully.
                        if (side == Resources.Messages.NormalSide())
                        {
                            portion = RoundWithDigits(Math.Min(open, remaining));
                            if (portion <= RoundToDefaultDigits())
                            {
                                continue;
                            }
                            remaining = RoundWithDigits(remaining - portion);
                        }
                        else
                        {
                            portion = RoundWithDigits(Math.Min(open, excess));
                            if (portion <= RoundToDefaultDigits())
                            {
                                continue;
                            }
                            excess = RoundWithDigits(excess - portion);
                            remaining = RoundWithDigits(remaining + portion);
                        }
                        // The key includes the voucher key, bill and amount text, so the same bill
                        // keeps adding up across vouchers. Two identical transactions share one
                        // key.
                        allocated[key] = already + portion;
                        result.Add(new BillAllocation
                        {
                            BillType = isSpecial ? Resources.Messages.SpecialReference() : Resources.Messages.RegularReferenceType(),
                            Name = transaction.BillName,
                            Amount = portion,
                            Side = side
                        });
                        if (!isSpecial && TryParseBillDate(transaction.DateText, out DateTime billDate) && (!latestDate.HasValue || billDate > latestDate.Value))
                        {
                            latestDate = billDate;
                        }
                        anyAllocated = true;
                    }
                }
            }
            // Any unsettled remainder, or a voucher that settled nothing, gets a fallback
            // allocation. Its amount is the remainder if there is one, otherwise the full voucher
            // amount.
            if (remaining > RoundToDefaultDigits() || !anyAllocated)
            {
                result.Add(new BillAllocation
                {
                    BillType = Resources.Messages.FallbackReference(),
                    Name = Resources.Messages.FallbackReference(),
                    Amount = remaining > RoundToDefaultDigits() ? RoundWithDigits(remaining) : RoundWithDigits(amount),
                    Side = Resources.Messages.NormalSide()
                });
            }
            return result;
        }

        /// <summary>
        /// A null list is treated as empty. Transactions that match the group name are returned
        /// sorted by bill label, and that order decides which bills get settled first.
        /// </summary>
        private static List<Transaction> AssignCodes(string groupName, List<Transaction> transactions)
        {
            return (transactions ?? new List<Transaction>()).Where(new Func<Transaction, bool>(new GroupNameFilter{ GroupName = groupName }.MatchesGroup)).OrderBy(DelegateCache.BillLabelSelector ?? (DelegateCache.BillLabelSelector = new Func<Transaction, string>(DelegateCache.Instance.SelectBillLabel))).ToList();
        }

        /// <summary>
        /// Parses the text exactly against three formats with the invariant culture. Null text is
        /// replaced by the default text before parsing.
        /// </summary>
        private static bool TryParseBillDate(string text, out DateTime date)
        {
            return DateTime.TryParseExact(text ?? Resources.Messages.DefaultText(), new string[]
            {
                Resources.Messages.DateFormat1(), Resources.Messages.DateFormat2(), Resources.Messages.DateFormat3()
            }, CultureInfo.InvariantCulture,
                                          DateTimeStyles.None, out date);
        }

        /// <summary>
        /// Builds the lookup key for settled amounts. Each null part is replaced by the default
        /// text, and the amount is formatted with the invariant culture, so the same bill yields
        /// the same key on every call.
        /// </summary>
        private static string BuildBillKey(string voucherKey, Transaction transaction)
        {
            string dateText = transaction.DateText ?? Resources.Messages.DefaultText();
            string amountText = transaction.Amount.ToString(Resources.Messages.AmountFormat(), CultureInfo.InvariantCulture);
            string separator = Resources.Messages.KeySeparator();
            return string.Join(separator, voucherKey ?? Resources.Messages.DefaultText(), transaction.BillName ?? Resources.Messages.DefaultText(), transaction.Reference ?? Resources.Messages.DefaultText(),
                               transaction.Kind ?? Resources.Messages.DefaultText(), dateText, amountText);
        }

        /// <summary>
        /// Records are ordered by group date and then by group index before numbering, so numbers
        /// rise with the dates within each series. Records carrying secondMemo use the second
        /// numbering session and all others use the first.
        /// </summary>
        private static List<Bill> BuildVouchers(List<BillRecord> records, string secondMemo, RecordCodec.NumberingSession firstNumbering, RecordCodec.NumberingSession secondNumbering)
        {
            List<Bill> bills = new List<Bill>();
            foreach (BillRecord record in records.OrderBy(DelegateCache.GroupDateValueSelector ??= new Func<BillRecord, DateTime>(DelegateCache.Instance.SelectGroupDateValue)).ThenBy(DelegateCache.GroupIndexValueSelector ??= new Func<BillRecord, int>(DelegateCache.Instance.SelectGroupIndexValue)))
            {
                string number = (string.Equals(record.Memo, secondMemo, StringComparison.OrdinalIgnoreCase) ? secondNumbering : firstNumbering).NextNumber(record.Date);
                // Allocations that match IsBlankAllocation take the voucher number as their name.
                foreach (BillAllocation allocation in record.Allocations.Where(DelegateCache.BlankAllocationPredicate ??= new Func<BillAllocation, bool>(DelegateCache.Instance.IsBlankAllocation)))
                {
                    allocation.Name = number;
                }
                // Each entry becomes one row. Paid appears only on the last row and the
                // allocations only on the first, so summing the rows counts each once. The first
                // row gets copies made by CopyAllocation.
                for (int i = 0; i < record.Entries.Count; i++)
                {
                    AllocationEntry entry = record.Entries[i];
                    bills.Add(new Bill
                    {
                        DateText = record.Date.ToString(Resources.Messages.DateFormat1(), CultureInfo.InvariantCulture),
                        PeriodText = record.Date.ToString(Resources.Messages.DateFormat3(), CultureInfo.InvariantCulture),
                        Party = record.Party,
                        Memo = record.Memo,
                        ItemReference = entry.Item.Reference,
                        ItemName = entry.Item.Name,
                        EntryValue = entry.Value,
                        UnitAmount = entry.Override ?? entry.Item.Amount,
                        Share = entry.Share,
                        Adjustment = entry.Adjustment,
                        Total = entry.Total,
                        Balance = entry.Balance,
                        Paid = i == record.Entries.Count - 1 ? record.Paid : 0.0,
                        BillTotal = record.Total,
                        Remarks = Resources.Messages.DefaultText(),
                        VoucherNumber = number,
                        Narration = entry.Item.Narration,
                        Ledger = entry.Item.Ledger,
                        Group = entry.Item.Group,
                        ItemDate = entry.Item.Date,
                        LineValue = entry.Value,
                        Allocations = i == 0
                                    ? record.Allocations.Select(DelegateCache.AllocationCopySelector ??= new Func<BillAllocation, BillAllocation>(DelegateCache.Instance.CopyAllocation)).ToList()
                                    : new List<BillAllocation>(),
                        Status = Resources.Messages.VoucherStatus()
                    });
                }
            }
            return bills;
        }

        private static bool NonePositive(double[] values)
        {
            return values.All(new Func<double, bool>(DelegateCache.NonPositivePredicate ??= new Func<double, bool>(DelegateCache.Instance.IsZeroOrNegative)));
        }

        /// <summary>
        /// Sums quantity × line amount, skipping quantities that are zero or negative. The
        /// quantities run parallel to indexes, and each index points into lines.
        /// </summary>
        private static double WeightedTotal(List<BillItem> lines, int[] indexes, double[] quantities)
        {
            double total = 0.0;
            for (int i = 0; i < indexes.Length; i++)
            {
                if (quantities[i] > 0.0)
                {
                    total += quantities[i] * lines[indexes[i]].Amount;
                }
            }
            return total;
        }

        /// <summary>
        /// Joins code, period, memo and item reference with the key separator. Each null part is
        /// replaced by the default text.
        /// </summary>
        public static string VoucherKey(Bill bill)
        {
            return string.Join(Resources.Messages.VoucherKeySeparator(), bill.Code() ?? Resources.Messages.DefaultText(), bill.PeriodText ?? Resources.Messages.DefaultText(), bill.Memo ?? Resources.Messages.DefaultText(),
                               bill.ItemReference ?? Resources.Messages.DefaultText());
        }

        /// <summary>
        /// The builder is filled once with the ledger context. Its Place is the first non-empty
        /// value among the stored setting, the round-off ledger name and the default ledger name.
        /// Each group of bills that share a key from BuildKeyedVoucherRow becomes one CartLine.
        /// </summary>
        private static List<CartLine> GroupVouchersByLedger(List<Bill> bills)
        {
            SummaryBuilder builder = new SummaryBuilder();
            builder.Source = LedgerStore.ResolveGroupName(null);
            builder.Ledger = LedgerContext.Build((string)null);
            builder.Narration = builder.Ledger.Period;
            builder.Party = builder.Ledger.CompanyName;
            builder.Place = FirstNonEmpty(new string[]
            {
                SettingStore.GetSetting(Resources.Messages.LedgerSettingKey(), Resources.Messages.DefaultText(), (string)null),
                GstLedgers.FindRoundOffLedgerName(null),
                Resources.Messages.DefaultLedgerName()
            });
            builder.Reference = builder.Ledger.Currency;
            return bills.GroupBy(DelegateCache.KeyedTupleSelector ??= new Func<Bill, Quad<string, string, string, string>>(DelegateCache.Instance.BuildKeyedVoucherRow))
                        .Select(new Func<IGrouping<Quad<string, string, string, string>, Bill>, CartLine>(builder.Build))
                        .ToList();
        }
    }
}
