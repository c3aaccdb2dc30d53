/*
 * Reconciles ledger and bank data and turns the results into readable notes. ReconcileBalance
 * counts bank rows for one day by cent amount and direction, then nets cached narrative amounts
 * for a company against those counts. When a required amount is given, it searches subsets of the
 * matched amounts for one that hits that amount. The statement check compares the closing balance
 * of the chained entries with the expected balance and breaks any gap into opening, pending and
 * unexplained parts. The other members sort descriptions with resource regex patterns, pull fields
 * from text lines that drive the tax split in BuildSplitLines, and fetch server records one
 * calendar month at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using WebHost;

namespace Reconciliation
{
    public static partial class Reconciler
    {
        /// <summary>
        /// Returns a net amount in currency units, rounded to two places. Work is done in whole
        /// cents (long) so that sums and comparisons avoid floating-point drift.
        /// </summary>
        public static double ReconcileBalance(
            IEnumerable<LedgerEntry> bankRows,
            string company,
            IEnumerable<CacheStore.RecordDetails> narrativeRows,
            DateTime dayDate,
            double? requiredAmount = null)
        {
            // The filter carries Category and Counts for its predicate methods. Both are set before
            // any predicate runs, and Counts is fully filled before candidates are split into counted
            // and uncounted.
            var filter = new CountLimitFilter();
            filter.Category = dayDate.ToString(Resources.Messages.BU(), CultureInfo.InvariantCulture);
            filter.Counts = new Dictionary<(long, bool), int>();
            foreach (var bankRow in bankRows.Where(filter.MatchesCategory))
            {
                // The key's cent value comes from D() when it is positive, otherwise from c(). The
                // bool records whether D() was positive, so equal amounts in opposite directions
                // are tallied apart. Rows whose cent value is zero never enter Counts.
                long cents = ToAbsoluteCents(bankRow.D() > 0d ? bankRow.D() : bankRow.c());
                if (cents == 0) continue;
                var key = (cents, bankRow.D() > 0d);
                filter.Counts[key] = filter.Counts.TryGetValue(key, out var count) ? count + 1 : 1;
            }

            var surplusCandidates = new List<((long, bool), long)>();
            // A null narrativeRows is treated as empty. Rows that are open, online or remote, or
            // whose Street differs from the day's Category text, are skipped.
            foreach (var narrativeRow in narrativeRows ?? Enumerable.Empty<CacheStore.RecordDetails>())
            {
                if (narrativeRow.IsOpen || narrativeRow.IsOnline || narrativeRow.IsRemote || narrativeRow.Street != filter.Category)
                    continue;
                foreach (var amount in narrativeRow.Sections)
                {
                    // Sections are kept only when the title matches the company ignoring case and
                    // the weight is non-zero. The candidate's signed value is positive when
                    // IsVisible is true and negative otherwise, so a visible 25.00 gives +2500
                    // and a hidden one gives -2500.
                    if (SameTextIgnoreCase(amount.Title, company) && ToAbsoluteCents(amount.Weight) != 0)
                        surplusCandidates.Add(((ToAbsoluteCents(amount.Weight), amount.IsVisible),
                                               amount.IsVisible ? ToAbsoluteCents(amount.Weight) : -ToAbsoluteCents(amount.Weight)));
                }
            }
            // Candidates are split by the same filter into a considered group, which is summed
            // directly, and an ignored group, which is first matched against the bank counts.
            var surplusConsidered = surplusCandidates
                .Where(filter.IsUncounted).ToList();
            var surplusIgnored = surplusCandidates
                .Where(filter.IsCounted).ToList();

            long total = surplusConsidered.Sum(LambdaCache.Instance.GetFragmentWeight);
            long netCents = total;
            // Works on a copy, so filter.Counts keeps the original counts for the IsWithinLimit check
            // in the subset search below.
            var remaining = new Dictionary<(long, bool), int>(filter.Counts);
            // Each ignored candidate uses up one bank occurrence with the same key, and only the
            // ones left over change the net. For example, with Counts[(5000,true)] = 2 and three
            // visible 50.00 candidates, the first two are absorbed and the third adds +5000.
            foreach (var row in surplusIgnored)
            {
                if (remaining[row.Item1] > 0)
                    remaining[row.Item1]--;
                else
                    netCents += row.Item2;
            }

            // With a required amount, the method can return that amount instead of the plain net.
            // It does so only when some choice of ignored candidates reproduces it exactly in
            // cents.
            if (requiredAmount.HasValue)
            {
                double explicitAmount = requiredAmount.GetValueOrDefault();
                const int maxSubset = 18;
                // The search tries 2^n subsets, so n is capped at 18, which is at most 262,144
                // masks. Larger lists, or an empty one, skip the search and fall through to the
                // plain net.
                if (surplusIgnored.Count > 0 && surplusIgnored.Count <= maxSubset)
                {
                    // For example, a required 12.34 becomes 1234 cents.
                    long targetCents = (long)Math.Round(explicitAmount * 100d);
                    if (netCents != targetCents)
                    {
                        // A set bit adds that candidate's signed value to the considered total. A
                        // clear bit counts the candidate as absorbed by a bank row under its key.
                        // The first mask whose sum equals the target, and whose absorbed counts
                        // all pass IsWithinLimit, wins.
                        for (int mask = 0; mask < (1 << surplusIgnored.Count); mask++)
                        {
                            long summed = total;
                            var subsetUsed = new Dictionary<(long, bool), int>();
                            for (int i = 0; i < surplusIgnored.Count; i++)
                            {
                                if ((mask & (1 << i)) != 0)
                                    summed += surplusIgnored[i].Item2;
                                else
                                    subsetUsed[surplusIgnored[i].Item1] = subsetUsed.TryGetValue(surplusIgnored[i].Item1, out var count) ? count + 1 : 1;
                            }
                            if (summed == targetCents
                                && subsetUsed.All(filter.IsWithinLimit))
                                return Math.Round(targetCents / 100d, 2);
                        }
                    }
                }
            }

            // Reached when no required amount was given, the subset search was skipped, or no mask
            // fitted.
            return Math.Round(netCents / 100d, 2);
        }

        /// <summary>
        /// Returns the sign-flipped value of offset minus amount, rounded to cents, only when it
        /// lands within half a cent of expected. In every other case amount comes back unchanged.
        /// For example, amount 100, offset 250 and expected 150 give adjusted 150 and a result of
        /// -150. With expected 149 the result stays 100.
        /// </summary>
        public static double AdjustForRounding(double amount, double expected, double offset)
        {
            // An offset under half a cent counts as no offset at all.
            if (Math.Abs(offset) < 0.005)
            {
                return amount;
            }
            double adjusted = Math.Round(-amount + offset, 2);
            if (!(Math.Abs(adjusted - expected) < 0.005))
            {
                return amount;
            }
            return -adjusted;
        }

        /// <summary>
        /// Returns null whenever DescribeDifference finds no difference, so callers can use null to
        /// mean the balances agree.
        /// </summary>
        public static string BuildMismatchNote(double balance, DateTime date, string company, double statementBalance)
        {
            string note = DescribeDifference(balance, date, company, statementBalance);
            if (note != null)
            {
                return note + Resources.Messages.iG();
            }
            return null;
        }

        /// <summary>
        /// Returns a message and a flag that says whether any gap of half a cent or more was found.
        /// Returns (null, false) when no eligible entries exist or every one of them satisfies N.
        /// </summary>
        public static (string, bool) BuildStatementCheck(
            IEnumerable<LedgerEntry> entries,
            string company,
            double closingBalance,
            (double, DateTime)? statementOpening,
            double? statementClosing)
        {
            var allEntries = entries.ToList();
            // Entries passing m are chained by GroupAndChain. The last element of the chain
            // supplies the ledger's running balance through d().
            var eligible = GroupAndChain(allEntries.Where(LambdaCache.Instance.HasDate3)).ToList();
            if (eligible.Count == 0 || eligible.All(LambdaCache.Instance.HasZeroBalance4))
            {
                return (null, false);
            }
            var last = eligible[eligible.Count - 1];
            double lastBalance = last.d();
            // The closing balance is sign-flipped before the comparison, in the same way that
            // DescribeDifference flips the statement balance.
            double expected = -closingBalance;
            double gap = Math.Round(expected - lastBalance, 2);
            // Without both statement figures, no breakdown is possible. The result is a plain
            // amount summary, flagged only by the closing gap.
            if (!statementOpening.HasValue || !statementClosing.HasValue)
            {
                return (BuildAmountSummary(allEntries, company, closingBalance), Math.Abs(gap) >= 0.005);
            }
            var opening = statementOpening.Value;
            double openingBalance = opening.Item1;
            DateTime openingDate = opening.Item2;
            // The gap is split into parts. openingGap compares the sign-flipped statement closing
            // with the statement opening, and the pending entries (those passing n, summed through
            // O) are added back. For example, gap 50, openingGap 20 and pendingTotal -30 give
            // unexplained 50 - 20 - 30 = 0.
            double statementBalance = -statementClosing.Value;
            double openingGap = Math.Round(statementBalance - openingBalance, 2);
            var pending = eligible.Where(LambdaCache.Instance.IsOtherKind2).ToList();
            double pendingTotal = Math.Round(pending.Sum(LambdaCache.Instance.GetNetAmount2), 2);
            double unexplained = Math.Round(gap - openingGap + pendingTotal, 2);
            string header = $"{company}{Resources.Messages.ia()}{last.b()}{Resources.Messages.By()}{FormatAmountLocale(expected)}{Resources.Messages.iB()}{FormatAmountLocale(lastBalance)}{Resources.Messages.Bz()}";
            // Returns the flag false only when all three parts are below half a cent, meaning the
            // header plus a confirmation.
            if (Math.Abs(gap) < 0.005 && Math.Abs(openingGap) < 0.005 && Math.Abs(unexplained) < 0.005)
            {
                return (header + Resources.Messages.ig(), false);
            }
            DateTime dayBefore = openingDate.AddDays(-1d);
            var builder = new StringBuilder(header);
            // Every part is written as an absolute value, so the wording in the resource messages
            // carries the direction. The opening part names the opening date and the day before
            // it.
            builder.Append(Math.Abs(gap) < 0.005 ? Resources.Messages.ih() : Resources.Messages.iD() + FormatAmountLocale(Math.Abs(gap)) + Resources.Messages.iH());
            if (Math.Abs(openingGap) >= 0.005)
            {
                builder.Append($"{Resources.Messages.iI()}{FormatAmountLocale(Math.Abs(openingGap))}{Resources.Messages.ii()}{openingDate.ToString(Resources.Messages.BB())}{Resources.Messages.iJ()}{dayBefore.ToString(Resources.Messages.BB())}{Resources.Messages.hl()}{FormatAmountLocale(statementBalance)}{Resources.Messages.ij()}{FormatAmountLocale(openingBalance)}{Resources.Messages.iK()}{openingDate.ToString(Resources.Messages.BB())}{Resources.Messages.ik()}");
            }
            if (pending.Count > 0 && Math.Abs(pendingTotal) >= 0.005)
            {
                builder.Append($"{Resources.Messages.iI()}{FormatAmountLocale(Math.Abs(pendingTotal))}{Resources.Messages.iL()}{pending.Count}{Resources.Messages.il()}");
            }
            // Any remainder that the opening gap and pending entries do not cover gets its own
            // line. When nothing is left, a closing message is appended instead.
            if (Math.Abs(unexplained) >= 0.005)
            {
                builder.Append(Resources.Messages.iI() + FormatAmountLocale(Math.Abs(unexplained)) + Resources.Messages.iM());
            }
            else
            {
                builder.Append(Resources.Messages.im());
            }
            return (builder.ToString(), true);
        }

        /// <summary>
        /// Compares the balance with the sign-flipped statement balance and treats a rounded
        /// difference under half a cent as a match, returning null. Otherwise the note quotes the
        /// balance at the date, the expected value at the day before, and the absolute difference.
        /// </summary>
        public static string DescribeDifference(double balance, DateTime date, string company, double statementBalance)
        {
            double expected = -statementBalance;
            double difference = Math.Round(expected - balance, 2);
            if (Math.Abs(difference) < 0.005)
            {
                return null;
            }
            DateTime dayBefore = date.AddDays(-1d);
            return $"{Resources.Messages.iN()}{FormatAmountDisplay(balance)}{Resources.Messages.@in()}{date.ToString(Resources.Messages.BB())}{Resources.Messages.Fc()}{company}{Resources.Messages.iO()}{dayBefore.ToString(Resources.Messages.BB())}{Resources.Messages.By()}{FormatAmountDisplay(expected)}{Resources.Messages.io()}{Resources.Messages.iP()}{FormatAmountDisplay(Math.Abs(difference))}{Resources.Messages.ip()}{date.ToString(Resources.Messages.BB())}{Resources.Messages.ik()}";
        }

        /// <summary>
        /// The description is upper-cased before matching, so the pattern only needs upper-case
        /// forms. A null entry or description is replaced by a fallback text instead of throwing.
        /// </summary>
        public static bool MatchesExcludedPattern(LedgerEntry entry)
        {
            return Regex.IsMatch((entry?.C() ?? Resources.Messages.s()).ToUpperInvariant(), Resources.Messages.iQ());
        }

        /// <summary>
        /// Excluded descriptions return null before any type pattern is tried, and text that does
        /// not match the type pattern also returns null.
        /// </summary>
        public static string ClassifyTransactionType(LedgerEntry entry)
        {
            string text = (entry?.C() ?? Resources.Messages.s()).ToUpperInvariant();
            if (MatchesExcludedPattern(entry))
            {
                return null;
            }
            Match match = Regex.Match(text, Resources.Messages.iq());
            if (!match.Success)
            {
                return null;
            }
            // The pattern has two alternative capture groups. The first is used when it matched,
            // otherwise the second. Because the text was upper-cased, the captured kind is
            // upper-case when it is compared.
            string kind = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
            if (kind == Resources.Messages.iR())
            {
                return Resources.Messages.Hb();
            }
            if (kind == Resources.Messages.ir())
            {
                return Resources.Messages.HC();
            }
            return Resources.Messages.Hc();
        }

        /// <summary>
        /// Builds the lines that split a gross amount into a net part and tax. It returns null when
        /// the fields lack a date, no tax ledger can be chosen, or the tax is within rounding
        /// tolerance.
        /// </summary>
        public static List<Author> BuildSplitLines(LedgerEntry entry, ImportRow fields, int decimals)
        {
            if (fields == null || fields.Date == null)
            {
                return null;
            }
            // The tax is split in two when both RawReference and Balance were extracted, unless
            // the row is a header that also has a RawBalance. Otherwise a single RawBalance line
            // is needed.
            bool split = fields.RawReference != null && fields.Balance != null && (!fields.IsHeader || fields.RawBalance == null);
            if (!split && fields.RawBalance == null)
            {
                return null;
            }
            // The gross comes from D() when positive, otherwise from c(). The net is gross divided
            // by 1.18, and the tax is what remains. For example, a gross of 118.00 gives a net of
            // 100.00 and a tax of 18.00.
            double gross = DecimalSettings.RoundAmount(entry.D() > 0d ? entry.D() : entry.c(), decimals);
            double net = DecimalSettings.RoundAmount(gross / 1.18, decimals);
            double tax = DecimalSettings.RoundAmount(gross - net, decimals);
            if (tax <= DecimalSettings.RoundingTolerance(decimals))
            {
                return null;
            }
            var lines = new List<Author>();
            var netLine = new Author();
            netLine.Name = fields.Date;
            netLine.Amount = net;
            lines.Add(netLine);
            // In a split, the second line takes the tax minus the first half, so any remainder
            // from halving lands there. For example, 18.00 becomes 9.00 and 9.00.
            if (split)
            {
                double half = DecimalSettings.RoundAmount(tax / 2d, decimals);
                var firstLine = new Author();
                firstLine.Name = fields.RawReference;
                firstLine.Amount = half;
                lines.Add(firstLine);
                var secondLine = new Author();
                secondLine.Name = fields.Balance;
                secondLine.Amount = DecimalSettings.RoundAmount(tax - half, decimals);
                lines.Add(secondLine);
            }
            else
            {
                var taxLine = new Author();
                taxLine.Name = fields.RawBalance;
                taxLine.Amount = tax;
                lines.Add(taxLine);
            }
            return lines;
        }

        /// <summary>
        /// Each line is formatted by the same formatter with Decimals set to decimals before use. The
        /// results are joined with a separator from the resources.
        /// </summary>
        public static string JoinSplitLines(List<Author> lines, int decimals)
        {
            var formatter = new BillKeyFormatter();
            formatter.Decimals = decimals;
            return string.Join(Resources.Messages.iS(), lines.Select(formatter.FormatKey));
        }

        public static string DetectCategory(LedgerEntry entry)
        {
            string text = entry?.C() ?? Resources.Messages.s();
            // Text containing '@', or text from which ExtractNameParts pulls any name part, is
            // left unclassified, as is an empty description.
            if (text.Length == 0 || text.Contains('@') || ExtractNameParts(text).Count > 0)
            {
                return null;
            }
            string upper = text.ToUpperInvariant();
            bool isCredit = entry.D() > 0d;
            // The patterns are tried in order and the first match wins. The first and third choose
            // between two labels by whether D() is positive, and the second has one label
            // regardless.
            if (Regex.IsMatch(upper, Resources.Messages.@is()))
            {
                return isCredit ? Resources.Messages.HH() : Resources.Messages.Hg();
            }
            if (Regex.IsMatch(upper, Resources.Messages.iT()))
            {
                return Resources.Messages.Hk();
            }
            if (Regex.IsMatch(upper, Resources.Messages.it()))
            {
                return isCredit ? Resources.Messages.HJ() : Resources.Messages.iU();
            }
            return null;
        }

        /// <summary>
        /// Returns a candidate only when exactly one name matches the description's words. Names
        /// that differ only in case count once. With allowSingle and a single candidate, that
        /// candidate is returned even when nothing matched.
        /// </summary>
        private static string PickBestMatch(LedgerEntry entry, List<string> names, bool allowSingle)
        {
            var matcher = new NormalizedNameMatcher();
            if (names == null || names.Count == 0)
            {
                return null;
            }
            // The description's words, filtered by w, are stored on the matcher before
            // MatchesNormalizedName is used.
            matcher.Names = EnumerateWords(entry.C()).Where(LambdaCache.Instance.IsPlainLongWord).ToList();
            var found = names.Where(matcher.MatchesNormalizedName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (found.Count == 1)
            {
                return found[0];
            }
            if (found.Count == 0 && allowSingle && names.Count == 1)
            {
                return names[0];
            }
            return null;
        }

        /// <summary>
        /// Unlike PickBestMatch, this falls back to a lone candidate whether or not it matched, and
        /// it does not remove duplicate names. A list with the same name twice, both matching,
        /// therefore returns null.
        /// </summary>
        private static string PickMatchByDescription(LedgerEntry entry, List<string> names)
        {
            var matcher = new RegexListMatcher();
            if (names == null || names.Count == 0)
            {
                return null;
            }
            matcher.Patterns = Regex.Matches(entry.C() ?? Resources.Messages.s(), Resources.Messages.iu()).Cast<Match>().Select(LambdaCache.Instance.GetMatchValue2).ToList();
            var found = names.Where(matcher.MatchesRegexPattern).ToList();
            if (found.Count == 1)
            {
                return found[0];
            }
            if (names.Count != 1)
            {
                return null;
            }
            return names[0];
        }

        public static bool IsCreditMarker(string text)
        {
            return Regex.IsMatch((text ?? Resources.Messages.s()).ToUpperInvariant(), Resources.Messages.iV());
        }

        /// <summary>
        /// Descriptions that ExtractCleanTitle can read are left to that path, and return null
        /// here.
        /// </summary>
        public static string DetectDirection(LedgerEntry entry)
        {
            string text = entry?.C() ?? Resources.Messages.s();
            if (text.Length == 0 || ExtractCleanTitle(text) != null)
            {
                return null;
            }
            string upper = text.ToUpperInvariant();
            bool firstKind = Regex.IsMatch(upper, Resources.Messages.iv());
            bool secondKind = Regex.IsMatch(upper, Resources.Messages.iW());
            bool thirdKind = Regex.IsMatch(upper, Resources.Messages.iw());
            // When D() is positive, the first or second pattern gives one shared label and the
            // third is ignored. Otherwise the patterns are checked in priority order: first,
            // second, third.
            if (entry.D() > 0d)
            {
                if (!(secondKind | firstKind))
                {
                    return null;
                }
                return Resources.Messages.iX();
            }
            if (firstKind)
            {
                return Resources.Messages.gX();
            }
            if (secondKind)
            {
                return Resources.Messages.gw();
            }
            if (thirdKind)
            {
                return Resources.Messages.gx();
            }
            return null;
        }

        /// <summary>
        /// Gathers one ImportRow from several groups of text lines. Date, Amount and RawDate come
        /// from ParseTextFields. Each extra group is filtered and de-duplicated ignoring case. A
        /// null group acts as empty.
        /// </summary>
        public static ImportRow ExtractFields(
            IEnumerable<string> firstLines,
            IEnumerable<string> secondLines,
            IEnumerable<string> extraLines = null,
            IEnumerable<string> headerLines = null,
            IEnumerable<string> markerLines = null)
        {
            ImportRow row = ParseTextFields(firstLines, secondLines);
            var extras = (extraLines ?? Enumerable.Empty<string>()).Where(LambdaCache.Instance.IsNotBlank2).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            row.Description = GetSingleOrNull(extras.Where(LambdaCache.Instance.MatchesPattern1).ToList());
            row.RawAmount = GetSingleOrNull(extras.Where(LambdaCache.Instance.MatchesPattern2).ToList());
            row.RawDescription = GetSingleOrNull(extras.Where(LambdaCache.Instance.MatchesPattern3).ToList());
            row.Headers = (headerLines ?? Enumerable.Empty<string>()).Where(LambdaCache.Instance.IsNotBlank3).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            row.Values = (markerLines ?? Enumerable.Empty<string>()).Where(IsCreditMarker).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Reference is taken from secondLines, not from the extra lines, so it is chosen
            // separately from the fields that follow.
            row.Reference = GetSingleOrNull((secondLines ?? Enumerable.Empty<string>()).Where(LambdaCache.Instance.MatchesPattern4).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
            // These three fields decide how BuildSplitLines splits tax: RawReference with Balance
            // gives two half lines, and RawBalance alone gives one tax line.
            row.RawReference = SelectFirstMatch(extras, Resources.Messages.ix());
            row.Balance = SelectFirstMatch(extras, Resources.Messages.iY());
            row.RawBalance = SelectFirstMatch(extras, Resources.Messages.iy());
            return row;
        }

        /// <summary>
        /// Narrows the lines that match the pattern in stages. It prefers lines passing aA and
        /// falls back to those passing aa. It then tries, in order, the raw-pattern matches, the
        /// lines passing aB and all preferred lines, taking the first that GetSingleValue resolves.
        /// </summary>
        private static string SelectFirstMatch(List<string> lines, string pattern)
        {
            var matcher = new RegexPatternMatcher();
            matcher.Pattern = pattern;
            var matching = lines.Where(matcher.IsMatch).ToList();
            var preferred = matching.Where(LambdaCache.Instance.MatchesPattern5).ToList();
            if (preferred.Count == 0)
            {
                preferred = matching.Where(LambdaCache.Instance.DoesNotMatchPattern).ToList();
            }
            // The raw pattern depends on which field is being extracted: iz is used for the iy
            // pattern that selects RawBalance, and iZ for the others. It must be set before
            // IsRawMatch runs.
            matcher.RawPattern = matcher.Pattern == Resources.Messages.iy() ? Resources.Messages.iz() : Resources.Messages.iZ();
            string result = GetSingleValue(preferred.Where(matcher.IsRawMatch).ToList());
            if (result == null)
            {
                result = GetSingleValue(preferred.Where(LambdaCache.Instance.HasNoDigits).ToList()) ?? GetSingleValue(preferred);
            }
            return result;
        }

        /// <summary>
        /// The date is the first candidate passing aD, or else the only candidate. Amount and
        /// RawDate prefer the labels passing ad or aE and fall back to the only summary label when
        /// that preferred subset gives nothing.
        /// </summary>
        private static ImportRow ParseTextFields(IEnumerable<string> firstLines, IEnumerable<string> secondLines)
        {
            var first = (firstLines ?? Enumerable.Empty<string>()).Where(LambdaCache.Instance.IsNotBlank4).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var second = (secondLines ?? Enumerable.Empty<string>()).Where(LambdaCache.Instance.IsNotBlank5).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var candidates = first.Where(LambdaCache.Instance.MatchesPattern7).ToList();
            string date = candidates.FirstOrDefault(LambdaCache.Instance.MatchesPattern8) ?? GetOnlyItem(candidates);
            var labels = first.Where(IsSummaryLabel2).ToList();
            string amount = GetOnlyItem(labels.Where(LambdaCache.Instance.MatchesPattern9).ToList()) ?? GetOnlyItem(labels);
            var secondLabels = second.Where(IsSummaryLabel2).ToList();
            string rawDate = GetOnlyItem(secondLabels.Where(LambdaCache.Instance.MatchesPattern10).ToList()) ?? GetOnlyItem(secondLabels);
            return new ImportRow { Date = date, Amount = amount, RawDate = rawDate };
        }

        /// <summary>
        /// Skips the same text as DetectCategory, and also text that ExtractCleanTitle can read.
        /// The first pattern picks its label by whether D() is positive. The second applies only
        /// when c() is positive.
        /// </summary>
        public static string DetectSubtype(LedgerEntry entry)
        {
            string text = entry?.C() ?? Resources.Messages.s();
            if (text.Length == 0 || text.Contains('@') || ExtractNameParts(text).Count > 0 || ExtractCleanTitle(text) != null)
            {
                return null;
            }
            string upper = text.ToUpperInvariant();
            bool firstKind = Regex.IsMatch(upper, Resources.Messages.JA());
            bool secondKind = Regex.IsMatch(upper, Resources.Messages.Ja());
            if (firstKind)
            {
                return entry.D() > 0d ? Resources.Messages.He() : Resources.Messages.JB();
            }
            if (secondKind && entry.c() > 0d)
            {
                return Resources.Messages.HB();
            }
            return null;
        }

        /// <summary>
        /// Sends one request for each calendar month in the range and adds up the parsed records.
        /// If from is after to, no request is made and the list is empty.
        /// </summary>
        public static List<CacheStore.RecordDetails> FetchStatementsByMonth(string company, string ledger, DateTime from, DateTime to, CancellationToken cancellationToken = default)
        {
            var results = new List<CacheStore.RecordDetails>();
            DateTime monthStart = from.Date;
            // Each window runs from monthStart to the month's last day, clipped to to. For
            // example, a range from the 15th of one month to the 10th of the month two later makes
            // three requests: the rest of the first month, the whole second month, and the first
            // ten days of the third.
            while (monthStart <= to.Date)
            {
                // Cancellation is checked before each request. A request already sent is not
                // interrupted.
                cancellationToken.ThrowIfCancellationRequested();
                DateTime monthEnd = new DateTime(monthStart.Year, monthStart.Month, 1).AddMonths(1).AddDays(-1d);
                if (monthEnd > to.Date)
                {
                    monthEnd = to.Date;
                }
                // Dates are formatted with the invariant culture, so the request text does not
                // depend on the machine's locale.
                string startText = monthStart.ToString(Resources.Messages.BB(), CultureInfo.InvariantCulture);
                string endText = monthEnd.ToString(Resources.Messages.BB(), CultureInfo.InvariantCulture);
                string request = $"{Resources.Messages.Jb()}{ColumnFormatter.C(company)}{Resources.Messages.JC()}{startText}{Resources.Messages.Jc()}{endText}{Resources.Messages.JD()}{ColumnFormatter.C(ledger)}{Resources.Messages.Jd()}{Resources.Messages.JE()}{Resources.Messages.Je()}{startText}{Resources.Messages.JF()}{endText}{Resources.Messages.Jf()}";
                string response = PageFetcher.GetPage(request);
                // A null response is matched against the fallback text. When the error pattern
                // matches, the trimmed and HTML-decoded capture is thrown. Any months already
                // fetched are then lost to the caller.
                Match error = Regex.Match(response ?? Resources.Messages.s(), Resources.Messages.Iw(), RegexOptions.Singleline);
                if (error.Success)
                {
                    throw new Exception(Resources.Messages.JG() + WebUtility.HtmlDecode(error.Groups[1].Value.Trim()));
                }
                results.AddRange(CacheStore.ParseListings(response, company));
                // The next window starts the day after this one ended, so windows never overlap or
                // leave gaps.
                monthStart = monthEnd.AddDays(1d);
            }
            return results;
        }
    }
}
