/*
 * Decides which ledger a bank statement line belongs to, checks and spreads split allocations, and
 * renders each line as voucher import text. Matching uses several scorers over the line's word
 * list: contiguous word runs, truncated trailing words, a code token beside its words, keyword
 * sets, and an amount-and-date lookup. Split entries pass through DescribeMismatch, and
 * SplitAmountAcrossPostings reuses it on its own output. BuildStatementLine reads the company from
 * the SQLite settings and uses ResolveAccountPair for the voucher type. It emits nothing for an
 * entry that is incomplete, has a non-positive amount or has inconsistent allocations. The
 * two-argument ScorePrefixMatch overload throws when a voucher type the entries need is absent.
 */
using System.Globalization;
using System.Text;
using Reporting2;
using WebHost;
using Messages = Resources.Messages;

namespace Reconciliation
{
    public static partial class Reconciler
    {
        /// <summary>
        /// Cuts orderedSequence into segments wherever unorderedSequence occurs as a contiguous
        /// case-insensitive run, dropping the separator words. It returns true as soon as any
        /// deferred text with at least two letter-bearing tokens is found inside a single segment.
        /// A match that would span a separator therefore never counts.
        /// </summary>
        private static bool MatchesPatternGroups(List<string> orderedSequence, List<string> unorderedSequence, IReadOnlyList<string> deferredSequences)
        {
            // Starts with one empty segment so that words before the first separator have a place
            // to go.
            List<List<string>> orderedSegments = new List<List<string>> { new List<string>() };
            var sequenceIndex = 0;
            while (sequenceIndex < orderedSequence.Count)
            {
                // The bounds test runs first, so the element-wise comparison never indexes past
                // the end of orderedSequence.
                if (sequenceIndex + unorderedSequence.Count <= orderedSequence.Count &&
                    unorderedSequence.Select((tokenValue, tokenIndex) => string.Equals(orderedSequence[sequenceIndex + tokenIndex], tokenValue, StringComparison.OrdinalIgnoreCase)).All(matches => matches))
                {
                    // Opens a new segment and skips the separator words, so they belong to no
                    // segment. Given [NEFT, ACME, LTD, BY, JOHN] and separator [BY], this yields
                    // [NEFT, ACME, LTD] and [JOHN].
                    orderedSegments.Add(new List<string>());
                    sequenceIndex += unorderedSequence.Count;
                    continue;
                }

                orderedSegments[^1].Add(orderedSequence[sequenceIndex++]);
            }

            // Empty segments come from a separator at the start, at the end, or two separators
            // back to back. If only separators were present, nothing is left and the result is
            // false.
            orderedSegments.RemoveAll(segment => segment.Count == 0);
            if (orderedSegments.Count == 0)
            {
                return false;
            }

            foreach (var deferredSequenceText in deferredSequences)
            {
                var deferredSequence = GetWordList(deferredSequenceText).Where(token => !string.IsNullOrWhiteSpace(token)).ToList();
                // A deferred text with fewer than two letter-bearing tokens, such as a bare number
                // or a single word, is too weak to accept and is skipped.
                if (deferredSequence.Count(token => token.Any(char.IsLetter)) < 2)
                {
                    continue;
                }

                var combinedDeferredTokens = string.Concat(deferredSequence);
                foreach (var orderedSegment in orderedSegments)
                {
                    // Slides a window the length of the deferred sequence over the segment and
                    // accepts a case-insensitive match of every token at that offset.
                    for (var index = 0; index + deferredSequence.Count <= orderedSegment.Count; index++)
                    {
                        var containsSequence = deferredSequence.Select((token, tokenIndex) => string.Equals(orderedSegment[index + tokenIndex], token, StringComparison.OrdinalIgnoreCase)).All(matches => matches);
                        if (containsSequence)
                        {
                            return true;
                        }
                    }

                    // Also accepts the deferred words written as one token, such as "ACMELTD" for
                    // "ACME LTD". It needs at least 8 characters, and List.Contains uses ordinal
                    // string equality, so this test is case-sensitive, unlike the windowed test.
                    if (combinedDeferredTokens.Length >= 8 && orderedSegment.Contains(combinedDeferredTokens))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Finds a party by exact amount and date among indexed transactions. The deposit index is
        /// used when Deposit is positive, otherwise the withdrawal index. It returns null unless
        /// exactly one party name (ignoring case) fits.
        /// </summary>
        private static (string Name, string VoucherType)? FindMatchByAmount(LedgerEntry entry, Dictionary<long, List<Transaction>> depositIndex, Dictionary<long, List<Transaction>> withdrawalIndex)
        {
            bool isDeposit = entry.Deposit > 0;
            // Keys are whole hundredths, so 1234.5 becomes 123450. This avoids comparing doubles
            // directly.
            long hundredths = (long)Math.Round((isDeposit ? entry.Deposit : entry.Withdrawal) * 100);
            if (hundredths <= 0 || !(isDeposit ? depositIndex : withdrawalIndex).TryGetValue(hundredths, out var candidates))
            {
                return null;
            }

            // Dates are compared as plain strings, so the same day written in two formats will not
            // match.
            var matches = candidates.Where(transaction => string.Equals(transaction.Date, entry.Date)).ToList();
            var distinct = matches.Select(transaction => transaction.PartyName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Two different parties on the same date and amount make the result ambiguous, so null
            // is returned rather than a guess.
            if (distinct.Count != 1)
            {
                return null;
            }

            // The voucher type comes from the first transaction of the chosen party in index
            // order.
            return (distinct[0], matches.First(transaction => string.Equals(transaction.PartyName, distinct[0], StringComparison.OrdinalIgnoreCase)).VoucherType);
        }

        /// <summary>
        /// True for amounts of at least 1000 that are not whole hundreds. For 1234, 123400 % 10000
        /// is 3400, so it returns true. For 1500 the remainder is 0, so it returns false. 999.99
        /// fails the threshold.
        /// </summary>
        private static bool IsLargeNonRound(double amount)
        {
            return amount >= 1000 && Math.Round(amount * 100) % 10000 != 0;
        }

        /// <summary>
        /// Returns the number of words in value when they occur as an exact contiguous run in
        /// orderedSequence. It also returns that count when their concatenation (at least 8
        /// characters) is in combinedNames. Otherwise it returns 0.
        /// </summary>
        private static int ScoreNameMatch(string value, List<string> orderedSequence, HashSet<string> combinedNames, List<string>? fallbackSequence = null)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            var valueWords = GetWordList(value);
            // Names with fewer than two letter-bearing words are too short for a run match. They
            // are scored by the code-and-words rule when a fallback sequence is given, otherwise
            // rejected.
            if (valueWords.Count(token => token.Any(char.IsLetter)) < 2)
            {
                if (fallbackSequence != null)
                {
                    return ScoreOrderedTokens(value, fallbackSequence);
                }

                return 0;
            }

            for (var start = 0; start + valueWords.Count <= orderedSequence.Count; start++)
            {
                var matches = true;
                for (var index = 0; index < valueWords.Count && matches; index++)
                {
                    // Uses ordinal equality, so casing must already agree between the two word
                    // lists.
                    matches = orderedSequence[start + index] == valueWords[index];
                }

                if (matches)
                {
                    return valueWords.Count;
                }
            }

            // Handles a name the statement printed without spaces, for example "ACME TRADERS"
            // against a token "ACMETRADERS".
            var combined = string.Concat(valueWords);
            if (combined.Length < 8 || !combinedNames.Contains(combined))
            {
                return 0;
            }

            return valueWords.Count;
        }

        /// <summary>
        /// Scores a name of three or more words that the statement truncated. Matching starts with
        /// at least two full leading words, followed either by the end of the description or by a
        /// cut-off fragment of the next word.
        /// </summary>
        private static int ScorePrefixMatch(string value, List<string> orderedSequence)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            var valueSequence = GetWordList(value);
            if (valueSequence.Count < 3)
            {
                return 0;
            }

            var bestPrefix = 0;
            for (var start = 0; start < orderedSequence.Count; start++)
            {
                var prefixLength = 0;
                // The run stops one word short of the whole name, so valueSequence[prefixLength]
                // below is always a valid index.
                while (prefixLength < valueSequence.Count - 1
                    && start + prefixLength < orderedSequence.Count
                    && orderedSequence[start + prefixLength] == valueSequence[prefixLength])
                {
                    prefixLength++;
                }

                if (prefixLength >= 2)
                {
                    // A run that reaches the end of the description is only remembered, since the
                    // rest of the name may simply be cut off. The longest such run wins.
                    if (start + prefixLength == orderedSequence.Count)
                    {
                        bestPrefix = Math.Max(bestPrefix, prefixLength);
                    }
                    else
                    {
                        var next = orderedSequence[start + prefixLength];
                        // The next description word must be a strictly shorter ordinal prefix of
                        // the name's next word. For the name [ACME, TRADING, COMPANY] against
                        // [ACME, TRADING, COM], this returns 3. The first such hit returns at once
                        // and takes precedence over any end-of-text run.
                        if (next.Length < valueSequence[prefixLength].Length
                            && valueSequence[prefixLength].StartsWith(next, StringComparison.Ordinal))
                        {
                            return prefixLength + 1;
                        }
                    }
                }
            }

            return bestPrefix;
        }

        /// <summary>
        /// Picks the one unmatched name whose truncated-prefix score against the entry's
        /// description is highest. It returns no match when the description has fewer than three
        /// words, nothing scores, or several different names tie.
        /// </summary>
        private static (string? Match, int Score) ClassifyEntry(LedgerEntry entry, List<string> unmatchedTokens)
        {
            if (entry == null || unmatchedTokens == null || unmatchedTokens.Count == 0)
            {
                return (null, 0);
            }

            var orderedSequence = GetWordList(entry.Description);
            if (orderedSequence.Count < 3)
            {
                return (null, 0);
            }

            var partialCandidates = unmatchedTokens
                .Select(value => (Value: value, Score: ScorePrefixMatch(value, orderedSequence)))
                .Where(candidate => candidate.Score > 0)
                .ToList();
            if (partialCandidates.Count == 0)
            {
                return (null, 0);
            }

            // If two distinct names (ignoring case) share the top score, the result is (null, 0),
            // so ambiguity never picks one arbitrarily.
            var maxScore = partialCandidates.Max(candidate => candidate.Score);
            var distinctMatches = partialCandidates
                .Where(candidate => candidate.Score == maxScore)
                .Select(candidate => candidate.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return distinctMatches.Count == 1 ? (distinctMatches[0], maxScore) : (null, 0);
        }

        /// <summary>
        /// Matches a short name built from one code-like token plus one to three plain words. The
        /// code must appear in orderedSequence, with the same words (in any order) directly after
        /// or directly before it.
        /// </summary>
        private static int ScoreOrderedTokens(string value, List<string> orderedSequence)
        {
            var valueWords = EnumerateWords(value).ToList();
            // A word with any digit counts as a code. Only words made entirely of letters form the
            // word set. Mixed words such as "A.B" fall in neither group but still count toward the
            // returned score.
            var codeTokens = valueWords.Where(token => token.Any(char.IsDigit)).ToList();
            var selectedRun = valueWords
                .Where(token => token.All(char.IsLetter))
                .OrderBy(token => token, StringComparer.Ordinal)
                .ToList();
            // Requires exactly one code of at least 6 characters. For "ACME 123456 LTD" the code
            // is 123456 and the sorted word set is [ACME, LTD].
            if (codeTokens.Count != 1
                || codeTokens[0].Length < 6
                || selectedRun.Count == 0
                || selectedRun.Count > 3)
            {
                return 0;
            }

            var selectedRunLength = selectedRun.Count;
            for (var start = 0; start < orderedSequence.Count; start++)
            {
                if (orderedSequence[start] == codeTokens[0])
                {
                    // Checks the window after the code and the window of the same length before
                    // it. [LTD, ACME, 123456] matches through the window before.
                    if (WindowMatchesSet(start + 1) || WindowMatchesSet(start - selectedRunLength))
                    {
                        return valueWords.Count;
                    }
                }
            }

            return 0;

            // Compares the window's words as a sorted multiset against the sorted word set. It
            // rejects windows that would run off either end.
            bool WindowMatchesSet(int windowStart)
            {
                if (windowStart < 0 || windowStart + selectedRunLength > orderedSequence.Count)
                {
                    return false;
                }

                return orderedSequence
                    .Skip(windowStart)
                    .Take(selectedRunLength)
                    .OrderBy(token => token, StringComparer.Ordinal)
                    .SequenceEqual(selectedRun);
            }
        }

        public static string? GetBestMatchName(string value, List<string> candidates)
        {
            return GetBestMatch(value, candidates).Match;
        }

        /// <summary>
        /// Scores each candidate by the number of its keywords (longer than one character) that all
        /// appear in the value's word set. Every keyword must be present; one missing keyword
        /// disqualifies the candidate.
        /// </summary>
        public static (string? Match, int Score) GetBestMatch(string value, List<string> candidates)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return (null, 0);
            }

            var valueWords = GetWordSet(value);
            if (valueWords.Count == 0)
            {
                return (null, 0);
            }

            string? bestMatch = null;
            var bestScore = 0;
            foreach (var candidate in candidates)
            {
                var keywords = ExtractKeywords(candidate)
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Where(word => word.Length > 1)
                    .ToList();
                if (keywords.Count == 0)
                {
                    continue;
                }

                // The strict comparison keeps the earlier candidate on a tie, so candidate order
                // decides between equally specific names.
                if (keywords.All(word => valueWords.Contains(word)) && keywords.Count > bestScore)
                {
                    bestScore = keywords.Count;
                    bestMatch = candidate;
                }
            }

            return (bestMatch, bestScore);
        }

        /// <summary>
        /// Returns a user message describing the first problem found in a split entry's
        /// allocations, or null when they are consistent or the entry is not split. The checks run
        /// in order: missing name, non-positive amount, duplicate name, and total.
        /// </summary>
        public static string? DescribeMismatch(LedgerEntry entry, int precision)
        {
            if (!entry.IsSplit)
            {
                return null;
            }

            double limit = DecimalSettings.RoundingTolerance(precision);
            double expected = DecimalSettings.RoundAmount(entry.Deposit > 0 ? entry.Deposit : entry.Withdrawal, precision);
            if (entry.Allocations.Any(allocation => string.IsNullOrWhiteSpace(allocation.Name)))
            {
                return Messages.AllocationNameMissing();
            }

            // Amounts at or below the rounding tolerance, including zero and negatives, are
            // rejected.
            if (entry.Allocations.Any(allocation => allocation.Amount <= limit))
            {
                return Messages.AllocationAmountInvalid();
            }

            // Names are compared ignoring case, so "Rent" and "RENT" count as the same ledger. The
            // first duplicated name is put into the message.
            var duplicate = entry.Allocations
                .GroupBy(allocation => allocation.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1);
            if (duplicate != null)
            {
                return duplicate.Key + Messages.AllocationNameDuplicated();
            }

            // Each allocation is rounded before summing, matching how they are exported. At 2
            // decimals, 33.333 + 33.333 + 33.334 rounds to 33.33 + 33.33 + 33.33 = 99.99, which
            // fails a total of 100.
            double allocated = DecimalSettings.RoundAmount(entry.Allocations.Sum(allocation => DecimalSettings.RoundAmount(allocation.Amount, precision)), precision);
            if (Math.Abs(allocated - expected) > limit)
            {
                // The number format is built by appending the precision to Messages.FixedFormat(),
                // so both totals show the company's decimal places.
                return $"{Messages.AllocationTotalStart()}{allocated.ToString(Messages.FixedFormat() + precision.ToString())}{Messages.AllocationTotalMiddle()}{expected.ToString(Messages.FixedFormat() + precision.ToString())}{Messages.AllocationTotalEnd()}";
            }

            return null;
        }

        /// <summary>
        /// Returns the allocation with the largest amount. The stable sort keeps the earliest on a
        /// tie, and an empty list throws.
        /// </summary>
        public static Author BuildFields(List<Author> allocations)
        {
            return allocations.OrderByDescending(allocation => allocation.Amount).First();
        }

        /// <summary>
        /// Keeps fixed allocations at their rounded amounts and spreads the rest of total over
        /// flexible allocations in proportion to their current amounts. It returns new Author
        /// copies (only Name, IsFixed and Amount are set), or null when no valid split exists.
        /// </summary>
        public static List<Author>? SplitAmountAcrossPostings(List<Author> allocations, double total, int precision)
        {
            if (allocations == null || allocations.Count < 2 || total <= 0)
            {
                return null;
            }

            double limit = DecimalSettings.RoundingTolerance(precision);
            total = DecimalSettings.RoundAmount(total, precision);
            var flexible = allocations.Where(allocation => !allocation.IsFixed).ToList();
            // The remainder is what the flexible allocations must share. With total 100 and one
            // fixed allocation of 40, the remainder is 60.
            double remainder = DecimalSettings.RoundAmount(total - allocations.Where(allocation => allocation.IsFixed).Sum(allocation => DecimalSettings.RoundAmount(allocation.Amount, precision)), precision);
            double flexibleTotal = flexible.Sum(allocation => allocation.Amount);
            if (remainder < -limit)
            {
                return null;
            }

            // Without flexible allocations, the fixed ones must already sum to total within
            // tolerance. With them, there must be a positive remainder and positive weights to
            // divide it by.
            if (flexible.Count == 0 ? Math.Abs(remainder) > limit : remainder <= limit || flexibleTotal <= 0)
            {
                return null;
            }

            var result = new List<Author>();
            double distributed = 0;
            // The last flexible allocation is located by reference. Its amount is set after the
            // loop so that it absorbs the rounding residue.
            Author? lastFlexible = flexible.LastOrDefault();
            Author? lastCopy = null;
            foreach (var allocation in allocations)
            {
                var copy = new Author();
                copy.Name = allocation.Name;
                copy.IsFixed = allocation.IsFixed;
                if (allocation.IsFixed)
                {
                    copy.Amount = DecimalSettings.RoundAmount(allocation.Amount, precision);
                }
                else if (ReferenceEquals(allocation, lastFlexible))
                {
                    lastCopy = copy;
                }
                else
                {
                    // With a remainder of 60 and weights 1 and 2 (flexibleTotal 3), the first
                    // share is 60 * 1 / 3 = 20.
                    copy.Amount = DecimalSettings.RoundAmount(remainder * allocation.Amount / flexibleTotal, precision);
                    distributed += copy.Amount;
                }

                result.Add(copy);
            }

            if (lastCopy != null)
            {
                // Takes whatever the rounded shares left over. Three equal weights over 100 at 2
                // decimals give 33.33, 33.33 and 33.34, so the total is exact.
                lastCopy.Amount = DecimalSettings.RoundAmount(remainder - distributed, precision);
            }

            // A share rounded down to zero or less makes the split invalid.
            if (result.Any(allocation => allocation.Amount <= limit))
            {
                return null;
            }

            // Runs the copies through DescribeMismatch as a deposit of the rounded total. Any
            // message it returns rejects the split, so a result is never returned that export
            // would refuse.
            var check = new LedgerEntry();
            check.Deposit = total;
            check.Allocations = result;
            if (DescribeMismatch(check, precision) != null)
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Renders a statement line with no bills, exchange rates, reference or note.
        /// </summary>
        public static string BuildSummary(LedgerEntry entry)
        {
            return BuildStatementLine(entry, null, null, null, null);
        }

        /// <summary>
        /// Chooses the voucher type and the party ledger for the voucher header. A non-split entry
        /// whose ledger PageStore.ContainsPage finds for the company becomes a contra voucher.
        /// Otherwise it is a receipt for deposits or a payment for withdrawals, with the bank
        /// ledger as party.
        /// </summary>
        public static (string VoucherType, string Ledger) ResolveAccountPair(LedgerEntry entry, string company)
        {
            if (!entry.IsSplit && PageStore.ContainsPage(company, entry.Ledger))
            {
                string voucherType = VoucherLookup.ContraAccountName(company);
                // For a contra voucher the party is the entry's ledger on a withdrawal and the
                // bank ledger on a deposit. BuildStatementLine applies the same choice as its
                // first ledger.
                string? ledger = entry.Withdrawal > 0 ? entry.Ledger : entry.BankLedger;
                if (ledger == null)
                {
                    ledger = Messages.Blank();
                }

                return (voucherType, ledger);
            }

            return (entry.Deposit > 0 ? VoucherLookup.ReceiptAccountName(company) : VoucherLookup.PaymentAccountName(company), entry.BankLedger ?? Messages.Blank());
        }

        /// <summary>
        /// Builds the import text for one statement entry, or Messages.Blank() when the entry
        /// cannot be exported. Contra entries get a two-ledger voucher. Other entries get a bank
        /// line followed by one posting per allocation, each with bill details from BuildText.
        /// </summary>
        public static string BuildStatementLine(LedgerEntry entry, IReadOnlyList<Transaction>? bills, Dictionary<string, double>? rates, string? reference = null, string? note = null)
        {
            // The note is only included when a reference is present, and both are escaped for the
            // import text.
            string referenceText = string.IsNullOrWhiteSpace(reference)
                ? Messages.Blank()
                : string.Concat(
                    Messages.ReferenceOpen(),
                    ColumnFormatter.Escape(reference),
                    Messages.ReferenceClose(),
                    string.IsNullOrWhiteSpace(note) ? Messages.Blank() : string.Concat(Messages.NoteOpen(), ColumnFormatter.Escape(note), Messages.NoteClose()));
            // Both the matched ledger and the bank ledger are required, so unmatched lines produce
            // no voucher.
            if (string.IsNullOrWhiteSpace(entry.Ledger) || string.IsNullOrWhiteSpace(entry.BankLedger))
            {
                return Messages.Blank();
            }

            // The company comes from the stored settings and sets the rounding precision used
            // throughout this voucher.
            string company = SqliteStore.GetValue(Messages.CompanySettingKey()) ?? Messages.Blank();
            int decimals = DecimalSettings.GetDecimals(company);
            double amount = DecimalSettings.RoundAmount(entry.Deposit > 0 ? entry.Deposit : entry.Withdrawal, decimals);
            // Zero or negative amounts, including ones that round to zero, produce no voucher.
            if (amount <= 0)
            {
                return Messages.Blank();
            }

            string amountText = DecimalSettings.FormatInvariant(amount);
            bool isDeposit = entry.Deposit > 0;
            var (voucherType, partyLedger) = ResolveAccountPair(entry, company);
            string voucherTypeText = ColumnFormatter.Escape(voucherType);
            // The bank line and the posting lines carry opposite flags and opposite dash prefixes.
            // For a deposit the bank amount is dashed and the postings are plain; a withdrawal
            // swaps them, so the two sides always mirror each other.
            string bankFlag = isDeposit ? Messages.FlagOn() : Messages.FlagOff();
            string bankAmount = isDeposit ? string.Concat(Messages.Dash(), amountText) : amountText;
            string label = isDeposit ? Messages.FlagOff() : Messages.FlagOn();
            string narration = ColumnFormatter.Escape(entry.Description ?? Messages.Blank());
            string bankName = TranslationCache.TranslateDecoded(company, entry.BankLedger);
            string ledgerName = TranslationCache.TranslateDecoded(company, entry.Ledger);
            List<(string Name, double Amount)> postings;
            if (entry.IsSplit)
            {
                // A split with any allocation problem is not exported at all, rather than
                // exporting a voucher whose lines do not balance.
                if (DescribeMismatch(entry, decimals) != null)
                {
                    return Messages.Blank();
                }

                postings = entry.Allocations.Select(allocation => (allocation.Name, DecimalSettings.RoundAmount(allocation.Amount, decimals))).ToList();
            }
            else
            {
                // An unsplit entry posts its whole rounded amount to the single matched ledger.
                postings = new List<(string Name, double Amount)> { (entry.Ledger, amount) };
            }

            // Uses the same test as ResolveAccountPair, so the contra layout always pairs with the
            // contra voucher type.
            if (!entry.IsSplit && PageStore.ContainsPage(company, entry.Ledger))
            {
                bool isWithdrawal = entry.Withdrawal > 0;
                // On a withdrawal the matched ledger takes the debit slot and the bank the credit
                // slot; a deposit reverses them. Both slots carry the same amount.
                string secondLedger = isWithdrawal ? bankName : ledgerName;
                string firstLedger = isWithdrawal ? ledgerName : bankName;
                return $"{Messages.VoucherHeaderStart()}{voucherTypeText}{Messages.VoucherHeaderDate()}{entry.Date}{Messages.VoucherHeaderNarration()}{narration}{Messages.VoucherHeaderType()}{voucherTypeText}{Messages.VoucherHeaderReference()}{referenceText}{Messages.VoucherHeaderParty()}{firstLedger}{Messages.LedgerEntryStart()}{firstLedger}{Messages.ContraDebitAmount()}{amountText}{Messages.ContraCreditLedger()}{secondLedger}{Messages.ContraCreditAmount()}{amountText}{Messages.ContraVoucherEnd()}";
            }

            string? billReference = entry.Reference?.Trim();
            // A reference equal to Messages.Dash() is treated as absent, so a name is derived from
            // the description instead.
            bool hasReference = !string.IsNullOrWhiteSpace(billReference) && billReference != Messages.Dash();
            string billName = hasReference ? billReference! : GenerateFallbackName(entry);
            string billCode = ColumnFormatter.Escape(billName);
            // The date must parse with Messages.DateFormat() under the invariant culture;
            // otherwise the bill details get no as-of date.
            DateTime? asOfDate = DateTime.TryParseExact(entry.Date ?? Messages.Blank(), Messages.DateFormat(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate)
                ? parsedDate
                : null;

            var postingLines = new StringBuilder();
            foreach (var (postingName, postingAmount) in postings)
            {
                string postingText = DecimalSettings.FormatInvariant(postingAmount);
                // Each posting line translates the ledger name for the company. It passes the same
                // bill name, date, flag and direction to BuildText for every posting of this
                // voucher.
                postingLines.Append($"{Messages.AllocationEntryStart()}{TranslationCache.TranslateDecoded(company, postingName)}{Messages.LedgerEntryFlag()}{label}{Messages.LedgerEntryAmount()}{(isDeposit ? postingText : string.Concat(Messages.Dash(), postingText))}{Messages.AllocationEntryDetails()}{BuildText(postingName, postingAmount, label, billCode, billName, asOfDate, decimals, isDeposit, bills, rates)}{Messages.AllocationEntryEnd()}");
            }

            return $"{Messages.VoucherHeaderStart()}{voucherTypeText}{Messages.VoucherHeaderDate()}{entry.Date}{Messages.VoucherHeaderNarration()}{narration}{Messages.VoucherHeaderType()}{voucherTypeText}{Messages.VoucherHeaderReference()}{referenceText}{Messages.VoucherHeaderParty()}{TranslationCache.TranslateDecoded(company, partyLedger)}{Messages.LedgerEntryStart()}{bankName}{Messages.LedgerEntryFlag()}{bankFlag}{Messages.LedgerEntryAmount()}{bankAmount}{Messages.BankEntryEnd()}{postingLines}{Messages.VoucherEnd()}";
        }

        /// <summary>
        /// Derives a bill name from the description part with the most digits, preferring the
        /// longer part on a tie and the earlier part after that. For "NEFT/AB12/9876543" it picks
        /// "9876543".
        /// </summary>
        private static string GenerateFallbackName(LedgerEntry entry)
        {
            string description = entry.Description ?? Messages.Blank();
            string? bestPart = description
                .Split(new[] { '/', '-', '\\', ' ', '_', ':' })
                .Where(part => part.Any(char.IsDigit))
                .OrderByDescending(part => part.Count(char.IsDigit))
                .ThenByDescending(part => part.Length)
                .FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(bestPart))
            {
                return bestPart;
            }

            // When no part contains a digit, the name is built from a prefix, the entry date and
            // the description's hash reduced modulo 65535.
            int hash = Math.Abs(description.GetHashCode()) % 65535;
            return string.Concat(Messages.FallbackNamePrefix(), entry.Date, hash.ToString(Messages.FallbackNumberFormat()));
        }

        /// <summary>
        /// Throws when the company's stored voucher types lack one that the entries need. Receipt
        /// is needed for any deposit, payment for any withdrawal, and contra for any non-split
        /// entry PageStore.ContainsPage finds. Contra entries also count toward receipt or payment,
        /// because they have a deposit or withdrawal.
        /// </summary>
        private static void ScorePrefixMatch(string accountName, List<LedgerEntry> entries)
        {
            List<string> existingNames = VoucherLookup.LoadNamesByKey(accountName);
            // With no stored names for the key, the check is skipped instead of reporting every
            // type as missing.
            if (existingNames.Count == 0)
            {
                return;
            }

            var existing = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
            var required = new List<(string Label, string Name)>();
            bool hasReceipts = entries.Any(entry => entry.Deposit > 0);
            bool hasPayments = entries.Any(entry => entry.Withdrawal > 0);
            bool hasContra = entries.Any(entry => !entry.IsSplit && PageStore.ContainsPage(accountName, entry.Ledger));
            if (hasReceipts)
            {
                required.Add((Messages.ReceiptLabel(), VoucherLookup.ReceiptAccountName(accountName)));
            }

            if (hasPayments)
            {
                required.Add((Messages.PaymentLabel(), VoucherLookup.PaymentAccountName(accountName)));
            }

            if (hasContra)
            {
                required.Add((Messages.ContraLabel(), VoucherLookup.ContraAccountName(accountName)));
            }

            // Names are compared ignoring case against the stored list.
            var missing = required.Where(item => !existing.Contains(item.Name)).ToList();
            if (missing.Count == 0)
            {
                return;
            }

            // The message lists each missing type as its label followed by its name, joined by
            // Messages.ListSeparator().
            throw new Exception(Messages.MissingAccountsStart() + accountName + Messages.MissingAccountsMiddle() + string.Join(Messages.ListSeparator(), missing.Select(item => $"{item.Label} {item.Name}")) + Messages.MissingAccountsEnd());
        }
    }
}
