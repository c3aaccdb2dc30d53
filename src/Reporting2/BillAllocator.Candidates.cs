/*
 * Spreads a ledger's target amount across bills in two date windows. BuildCandidates makes the
 * ordered RateParameters list, adding a placeholder when the expected key is absent. FillCandidate
 * grows a candidate's Maximum chunk by chunk until it reaches the target. FillCandidateByUsage
 * does the same from dated usage figures, carrying unplaced amounts forward and warning about what
 * is left. Both methods pass all real placement to TryAllocate, share static random and cached
 * counters that bias later mixed-party choices, and read the newest record in records after each
 * success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Reconciliation;

namespace Reporting2
{
    public static partial class BillAllocator
    {
        /// <summary>
        /// Filters balances through the factory, maps each one to a RateParameters, and sorts by
        /// usage amount, largest first, so larger items are filled earlier.
        /// </summary>
        private static List<RateParameters> BuildCandidates(List<AccountBalance> balances, double offset, string key, string action = null) {
            CandidateFactory factory = new CandidateFactory();
            factory.Source = action;
            factory.Offset = offset;
            factory.ExpectedName = key;
            factory.Category = VoucherSettings.GetBillToMode(factory.Source);
            // The allowed-entry list is loaded only when the bill-to mode equals that message
            // value; otherwise Allowed stays null.
            factory.Allowed = factory.Category == Resources.Messages.nY() ? VoucherSettings.GetBillToEntries(factory.Source) : null;

            List<RateParameters> candidates = balances
                .Where(factory.IsEligible)
                .Select(factory.ToLineItem)
                .OrderByDescending(DelegateCache.Instance.SelectUsageAmount)
                .ToList();
            // Guarantees the expected key is always present: the placeholder has Ratio 0 and the
            // large Minimum, so FillCandidate treats it as unbounded with target equal to that
            // Minimum.
            if (!candidates.Any(factory.HasName)) {
                candidates.Add(new RateParameters {
                    Key = factory.ExpectedName,
                    Ratio = 0d,
                    Minimum = 9.99999999e+08,
                    Maximum = 0d
                });
            }
            return candidates;
        }

        private static void FillCandidate(RateParameters candidate, double chunkLimit, DateTime firstStart, DateTime firstEnd, DateTime secondStart, DateTime secondEnd, string company, string ledger, string narration, List<BillItem> items, int[] firstIndexes, int[] secondIndexes, double[] firstAmounts, double[] secondAmounts,
            List<Transaction> transactions, Dictionary<string, double> balances, List<BillRecord> records, bool flag, ref int counter, bool randomize = false, bool allowMix = false, double tolerance = 0d) {
            // A candidate whose Minimum does not exceed its Maximum has nothing to fill.
            if (candidate.Minimum - candidate.Maximum <= 0d) {
                return;
            }

            // Unbounded candidates aim at Minimum and the others at Ratio. For example, Ratio 800
            // with Minimum 1000 gives a target of 800.
            bool unbounded = candidate.Minimum >= 9.99999999e+08 || candidate.Ratio <= 0d;
            double target = unbounded ? candidate.Minimum : candidate.Ratio;
            // Inclusive day count, floored at 1: an end 30 days after the start gives 31, and an
            // end 5 days before the start gives -4, which becomes 1.
            int firstDays = Math.Max((int)(firstEnd - firstStart).TotalDays + 1, 1);
            int secondDays = Math.Max((int)(secondEnd - secondStart).TotalDays + 1, 1);
            // Counts consecutive failed rounds; two in a row end the method, so the loop cannot
            // spin when nothing fits.
            int failures = 0;
            while (candidate.Maximum < target) {
                // A window stays usable while it has indexes and NonePositive of its amounts is
                // false; with neither usable the loop stops.
                bool firstOpen = firstIndexes.Length != 0 && !NonePositive(firstAmounts);
                bool secondOpen = secondIndexes.Length != 0 && !NonePositive(secondAmounts);
                if (!firstOpen && !secondOpen) {
                    break;
                }
                // The chunk is the gap between Minimum and Maximum, capped by a positive
                // chunkLimit. For example, Minimum 1000, Maximum 200 and limit 300 give 300, and
                // randomization then picks between 30 and 300.
                double chunk = candidate.Minimum - candidate.Maximum;
                if (chunkLimit > 0d && chunkLimit < chunk) {
                    chunk = chunkLimit;
                }
                double fullChunk = chunk;
                if (randomize && chunkLimit > 0d && chunk >= chunkLimit) {
                    chunk = chunkLimit * (0.1 + 0.9 * random.NextDouble());
                }
                if (chunk <= 0d) {
                    break;
                }
                // Mixed-party probability is the ratio plus a third of the drift from the expected
                // mixed count. For example, ratio 0.5, cachedIndex 10 and cachedTotal 3 give 0.5 +
                // 2/3, which is clamped to 1.
                double ratio = cachedRatio.GetValueOrDefault(0.5);
                double drift = ratio * cachedIndex - cachedTotal;
                bool mixed = random.NextDouble() < Math.Clamp(ratio + drift / 3d, 0d, 1d);
                bool mixAllowed = mixed & allowMix & firstOpen & secondOpen;
                bool preferMix = mixAllowed && random.NextDouble() < Math.Clamp(0.7 + (0.7 * cachedOffset - cachedLength), 0d, 1d);
                // With both windows open, the first window's share is its weighted total over both
                // totals; it stays 0.5 when the totals sum to zero.
                double firstShare = 0.5;
                if (firstOpen & secondOpen) {
                    double firstTotal = WeightedTotal(items, firstIndexes, firstAmounts);
                    double secondTotal = WeightedTotal(items, secondIndexes, secondAmounts);
                    if (firstTotal + secondTotal > 0d) {
                        firstShare = firstTotal / (firstTotal + secondTotal);
                    }
                }
                bool useFirst = !preferMix && (firstOpen & secondOpen ? random.NextDouble() < firstShare : firstOpen);
                bool done = false;
                double allocated = 0d;
                double remaining = target - candidate.Maximum;
                bool finished = false;
                // Exact-fit path, taken only when not randomizing, bounded, and the remainder is
                // above the rounding floor but within chunkLimit; a non-positive chunkLimit never
                // enters it.
                if (!randomize && !unbounded && remaining > RoundToDefaultDigits() && remaining <= chunkLimit) {
                    // The chosen option goes first, then mixed, second-only and first-only as the
                    // windows allow; Distinct later drops repeats.
                    List<(bool, bool)> options = new List<(bool, bool)> { (useFirst, preferMix) };
                    if (allowMix & firstOpen & secondOpen) {
                        options.Add((false, true));
                    }
                    if (secondOpen) {
                        options.Add((false, false));
                    }
                    if (firstOpen) {
                        options.Add((true, false));
                    }
                    if (tolerance > 0d) {
                        // With a tolerance, tries the full remainder and then the remainder shrunk
                        // by the tolerance, each in up to 8 shuffled rounds, with ceiling rounding
                        // in CalcOptions.
                        foreach (double cap in new double[] { remaining, remaining / (1d + tolerance) }) {
                            for (int attempt = 0; attempt < 8 && !done; attempt++) {
                                foreach ((bool first, bool mix) in options.Distinct().OrderBy(DelegateCache.Instance.NextRandomIndex)) {
                                    CalcOptions calc = new CalcOptions { Factor = remaining, Tolerance = tolerance, UseCeiling = true };
                                    if (TryAllocate(first, mix, mixed | mix, candidate.Key, fullChunk, firstStart, firstDays, secondStart, secondDays, company, ledger, narration, items, firstIndexes, secondIndexes, firstAmounts, secondAmounts, transactions, balances, records, flag, randomize, ref counter, out allocated, cap, calc)) {
                                        done = finished = true;
                                        break;
                                    }
                                }
                            }
                            if (done) {
                                break;
                            }
                        }
                    }
                    // Otherwise tries each option once in fixed order, capped at the remainder.
                    if (!done) {
                        foreach ((bool first, bool mix) in options.Distinct()) {
                            // Success here also sets finished, so the loop ends once the remainder
                            // is placed.
                            if (TryAllocate(first, mix, mixed | mix, candidate.Key, fullChunk, firstStart, firstDays, secondStart, secondDays, company, ledger, narration, items, firstIndexes, secondIndexes, firstAmounts, secondAmounts, transactions, balances, records, flag, randomize, ref counter, out allocated, remaining, null)) {
                                done = finished = true;
                                break;
                            }
                        }
                    }
                }
                // Spread path for randomized runs: only when cachedAmount is positive and below a
                // finite chunkLimit and the full chunk is about the size of that limit.
                if (!done & randomize && cachedAmount > 0d && chunkLimit < 1e+12 && cachedAmount < chunkLimit && fullChunk >= chunkLimit - RoundToDefaultDigits()) {
                    // Picks a cap between cachedAmount and chunkLimit and then shrinks it. For
                    // example, cachedAmount 100, limit 500 and a draw of 0.5 give 300, then 225,
                    // 150, 90 and 45.
                    double spread = cachedAmount + (chunkLimit - cachedAmount) * random.NextDouble();
                    List<(bool, bool)> spreadOptions = new List<(bool, bool)> { (useFirst, preferMix) };
                    if (allowMix & firstOpen & secondOpen) {
                        spreadOptions.Add((false, true));
                    }
                    if (secondOpen) {
                        spreadOptions.Add((false, false));
                    }
                    if (firstOpen) {
                        spreadOptions.Add((true, false));
                    }
                    foreach (double cap in new double[] { spread, spread * 0.75, spread * 0.5, spread * 0.3, spread * 0.15 }) {
                        foreach ((bool first, bool mix) in spreadOptions.Distinct()) {
                            if (TryAllocate(first, mix, mixed | mix, candidate.Key, fullChunk, firstStart, firstDays, secondStart, secondDays, company, ledger, narration, items, firstIndexes, secondIndexes, firstAmounts, secondAmounts, transactions, balances, records, flag, randomize, ref counter, out allocated, cap, null)) {
                                done = true;
                                break;
                            }
                        }
                        if (done) {
                            break;
                        }
                    }
                }
                // Last resort: the randomized chunk, then the full chunk if it differs, with cap
                // 0.
                if (!done) {
                    foreach (double size in chunk < fullChunk ? new double[] { chunk, fullChunk } : new double[] { chunk }) {
                        done = TryAllocate(useFirst, preferMix, mixed, candidate.Key, size, firstStart, firstDays, secondStart, secondDays, company, ledger, narration, items, firstIndexes, secondIndexes, firstAmounts, secondAmounts, transactions, balances, records, flag, randomize, ref counter, out allocated, 0d, null);
                        if (done) {
                            break;
                        }
                    }
                }
                if (!done) {
                    failures++;
                    if (failures >= 2) {
                        return;
                    }
                } else {
                    // After a success the cached counters advance: cachedIndex per bill and
                    // cachedTotal per bill whose entries have more than one distinct party code,
                    // compared without regard to case; these feed the drift above.
                    candidate.Maximum += allocated;
                    failures = 0;
                    cachedIndex++;
                    BillRecord last = records[records.Count - 1];
                    bool multiParty = last.Entries.Select(DelegateCache.Instance.SelectPartyCode).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
                    if (multiParty) {
                        cachedTotal++;
                    }
                    // cachedOffset and cachedLength grow only for mixed bills that were allowed;
                    // they shift the preferMix probability of later rounds.
                    if (mixAllowed & multiParty) {
                        cachedOffset++;
                        if (last.Entries.Any(DelegateCache.Instance.IsPartyActive)) {
                            if (last.Entries.Any(DelegateCache.Instance.IsPartyInactive)) {
                                cachedLength++;
                            }
                        }
                    }
                    if (finished) {
                        break;
                    }
                }
            }
        }

        private static void FillCandidateByUsage(RateParameters candidate, List<UsageReport.UsageEntry> usage, double chunkLimit, double tolerance, DateTime firstStart, DateTime firstEnd, DateTime secondStart, DateTime secondEnd, string company, string ledger, string narration, List<BillItem> items, int[] primaryIndexes, int[] secondaryIndexes, double[] primaryAmounts, double[] secondaryAmounts,
            List<Transaction> transactions, Dictionary<string, double> balances, List<BillRecord> records, ref int counter, bool allowMix, Func<BillItem, DateTime, double> costFunction, Func<List<(BillItem, double)>, DateTime, bool> take, List<string> warnings) {
            // Same inclusive, floored day counts as in FillCandidate.
            int firstDays = Math.Max((int)(firstEnd - firstStart).TotalDays + 1, 1);
            int secondDays = Math.Max((int)(secondEnd - secondStart).TotalDays + 1, 1);
            double minimum = RoundToDefaultDigits();
            RoundingRules.RoundingRule? period = cachedPeriod;
            // Threshold is the larger of the rounding floor and half the increment of the cached
            // or default rounding rule. For example, an increment of 1 gives 0.5.
            double threshold = Math.Max(minimum, (period.HasValue ? period.GetValueOrDefault() : RoundingRules.DefaultRule).GetIncrement() / 2d);
            double carried = 0d;
            double pending = 0d;
            int skipped = 0;

            // Walks entries with a positive bill amount in bill-date order, so carried amounts
            // move forward in time.
            foreach (UsageReport.UsageEntry entry in usage.Where(DelegateCache.Instance.HasPositiveBillAmount).OrderBy(DelegateCache.Instance.SelectBillDate)) {
                DateTime day = entry.Date.Date;
                bool inFirst = day >= firstStart.Date && day <= firstEnd.Date;
                bool inSecond = day >= secondStart.Date && day <= secondEnd.Date;
                // Amounts carried from an earlier entry are added to this entry's hours before
                // anything else.
                double amount = RoundWithDigits(carried + entry.Hours);
                carried = 0d;
                // Days outside both windows are counted as skipped, and their amount moves on to
                // the next entry.
                if (!inFirst && !inSecond) {
                    skipped++;
                    carried = amount;
                    continue;
                }
                // Small leftovers collect in pending and are folded back in only once their size
                // exceeds the threshold.
                if (Math.Abs(pending) > threshold + RoundToDefaultDigits()) {
                    amount = RoundWithDigits(amount + pending);
                    pending = 0d;
                }
                while (amount > threshold + RoundToDefaultDigits()) {
                    // The day's window membership decides which index sets may take the amount, as
                    // written here.
                    bool secondaryOpen = inFirst && secondaryIndexes.Length != 0 && !NonePositive(secondaryAmounts);
                    bool primaryOpen = inSecond && primaryIndexes.Length != 0 && !NonePositive(primaryAmounts);
                    if (!secondaryOpen && !primaryOpen) {
                        break;
                    }
                    double chunk = amount;
                    // Large amounts are split. For example, with limit 500, an amount of 1000
                    // (above 800) gives floor(375..500), and 700 gives floor(315..385).
                    if (chunkLimit > 0d && amount > chunkLimit) {
                        chunk = Math.Floor(amount > chunkLimit * 1.6 ? chunkLimit * (0.75 + 0.25 * random.NextDouble()) : amount * (0.45 + 0.1 * random.NextDouble()));
                    }
                    if (chunk <= 0d) {
                        break;
                    }
                    List<(bool, bool)> options = new List<(bool, bool)>();
                    if (primaryOpen) {
                        options.Add((true, false));
                    }
                    if (secondaryOpen) {
                        options.Add((false, false));
                    }
                    if (allowMix & primaryOpen & secondaryOpen) {
                        options.Add((false, true));
                    }
                    double allocated = 0d;
                    // Up to 40 randomized rounds with ceiling rounding, then 12 without; each
                    // round redraws the mixed flag and shuffles the options.
                    foreach (bool useCeiling in new[] { true, false }) {
                        int attempt = 0;
                        while (attempt < (useCeiling ? 40 : 12) && allocated <= 0d) {
                            double ratio = cachedRatio.GetValueOrDefault(0.5);
                            bool mixed = random.NextDouble() < Math.Clamp(ratio + (ratio * cachedIndex - cachedTotal) / 3d, 0d, 1d);
                            foreach ((bool first, bool mix) in options.OrderBy(DelegateCache.Instance.NextRandomSeed)) {
                                CalcOptions calc = new CalcOptions {
                                    Factor = chunk,
                                    Cutoff = day,
                                    Tolerance = tolerance,
                                    UseCeiling = useCeiling,
                                    Selector = costFunction != null ? (Func<BillItem, double>)(item => costFunction(item, day)) : null,
                                    Filter = take != null ? (Func<List<(BillItem, double)>, bool>)(list => take(list, day)) : null
                                };
                                // Budget widens the chunk by the tolerance and adds
                                // CalculateCurrentAmount(); the cap narrows it. For example, chunk
                                // 100 and tolerance 0.1 give 111.1 plus that amount, with a cap of
                                // about 90.91. Tolerances of 0.99 or more hit the 0.01 floor.
                                double budget = chunk / Math.Max(1d - tolerance, 0.01) + CalculateCurrentAmount();
                                double result;
                                if (TryAllocate(first, mix, mixed | mix, candidate.Key, budget, firstStart, firstDays, secondStart, secondDays, company, ledger, narration, items, primaryIndexes, secondaryIndexes, primaryAmounts, secondaryAmounts, transactions, balances, records, false, true, ref counter, out result, chunk / (1d + tolerance), calc)) {
                                    allocated = result;
                                    break;
                                }
                            }
                            attempt++;
                        }
                        if (allocated > 0d) {
                            break;
                        }
                    }
                    // No placement for this chunk ends the day; what is left is either pended or
                    // carried.
                    if (allocated <= 0d) {
                        break;
                    }
                    candidate.Maximum += allocated;
                    cachedIndex++;
                    // This counts only toward cachedTotal; unlike FillCandidate, the counters
                    // behind preferMix are not touched.
                    if (records[records.Count - 1].Entries.Select(DelegateCache.Instance.SelectPartyCodeOrBlank).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1) {
                        cachedTotal++;
                    }
                    amount = RoundWithDigits(amount - allocated);
                }
                // Remainders within the threshold go to pending; larger ones carry to the next
                // entry.
                if (Math.Abs(amount) <= threshold + RoundToDefaultDigits()) {
                    pending = RoundWithDigits(pending + amount);
                } else {
                    carried = amount;
                }
            }

            // Whatever was carried and pended at the end is reported when it exceeds the threshold
            // and warnings is not null.
            carried = RoundWithDigits(carried + pending);
            if (warnings != null && carried > threshold + RoundToDefaultDigits()) {
                // The number is formatted with fixed message-supplied format and culture strings,
                // so it does not depend on the current culture.
                string text = carried.ToString(Resources.Messages.bD(), CultureInfo.GetCultureInfo(Resources.Messages.fE()));
                // One wording applies when entries were skipped and nothing was allocated; the
                // other wording varies with whether a tolerance was used.
                warnings.Add(skipped > 0 && candidate.Maximum <= 0d
                    ? candidate.Key + Resources.Messages.auP() + text + Resources.Messages.aur()
                    : candidate.Key + Resources.Messages.auP() + text + Resources.Messages.aup() + (tolerance > 0d ? Resources.Messages.auq() : Resources.Messages.auQ()) + Resources.Messages.auR());
            }
        }
    }
}
