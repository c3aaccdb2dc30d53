/*
 * Turns bank statement text into LedgerEntry rows, then gives each row a ledger, a confidence and
 * a note. MatchInBatches cuts the text into fixed-size line chunks and adds a detected header row
 * to each. It passes every chunk to ExtractTransactions and merges the rows. ResolveMatches first
 * builds lookups from custom rules, split rules, party ledgers and party vouchers, then walks the
 * rows once, trying sources in a fixed priority order until one assigns a ledger. Rows nothing
 * resolves can draw a rotating ledger from the expense scope at low confidence, which IsWeakMatch
 * reports as weak.
 */
using Reporting2;
using WebHost;
using Messages = global::Resources.Messages;

namespace Reconciliation
{
    public static partial class Reconciler
    {
        /// <summary>
        /// Splits the statement text into chunks of <paramref name="chunkSize"/> lines and extracts
        /// the transactions of each chunk. The header row is repeated in every chunk.
        /// </summary>
        public static List<LedgerEntry> MatchInBatches(
            string statementLines,
            string apiKey,
            string statementFormat,
            string tallyCompany,
            out string statusMessage,
            int chunkSize = 40,
            CancellationToken cancellationToken = default,
            IProgress<string> progress = null)
        {
            // statusMessage stays empty whenever at least one transaction is extracted, even if
            // some chunks failed. It is only filled for empty input or when nothing at all was
            // extracted.
            statusMessage = string.Empty;
            var results = new List<LedgerEntry>();

            // Splitting on both '\r' and '\n' and dropping empty entries means CRLF text yields no
            // blank lines between rows. Lines made only of spaces are kept and counted.
            var lines = statementLines.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
            {
                statusMessage = "No statement lines to parse.";
                return results;
            }

            // Header row — included in every chunk so its columns can be mapped
            var firstNonEmpty = string.Empty;
            // The header is the first line hitting at least two of the four keyword groups,
            // compared in upper case. For example "Txn Date | Narration | Amount" scores 3 and is
            // chosen. If no line scores 2, firstNonEmpty stays empty and no header is added to any
            // chunk.
            foreach (var l in lines)
            {
                var u = l.ToUpperInvariant();
                int score = 0;
                if (u.Contains("DATE")) score++;
                if (u.Contains("DES") || u.Contains("DESCRIPTION") || u.Contains("NARRATION") || u.Contains("PARTICULAR")) score++;
                if (u.Contains("AMOUNT") || u.Contains("WITHDRAWAL") || u.Contains("DEPOSIT") || u.Contains("DEBIT")) score++;
                // The fourth group tests the line against four Messages values in the same way as
                // the literal keywords above.
                if (u.Contains(Messages.eo()) || u.Contains(Messages.Gy()) || u.Contains(Messages.eP()) || u.Contains(Messages.ep())) score++;

                if (score >= 2)
                {
                    firstNonEmpty = l;
                    break;
                }
            }

            // Read once before the loop, so the pause decision is the same for every chunk of this
            // call.
            bool skipSplitting = GroqAiService.GetSuppressSplitting();
            string statusText = string.Empty;
            // Ceiling division: 95 lines with chunkSize 40 gives (95 + 39) / 40 = 3 chunks of 40,
            // 40 and 15 lines. chunkSize must be positive, since zero divides by zero here.
            int totalChunks = (lines.Length + chunkSize - 1) / chunkSize;

            for (int start = 0; start < lines.Length; start += chunkSize)
            {
                // Checked before every chunk, so a cancelled call throws
                // OperationCanceledException instead of returning rows from later chunks.
                cancellationToken.ThrowIfCancellationRequested();

                // One-based for the progress text; start 80 with chunkSize 40 is chunk 3.
                int chunkNum = (start / chunkSize) + 1;
                progress?.Report($"⏳ Processing chunk {chunkNum} of {totalChunks} via background extraction...");

                var chunkLines = lines.Skip(start).Take(chunkSize).ToList();
                if (!string.IsNullOrWhiteSpace(firstNonEmpty))
                {
                    // The header is added only when no line in the chunk equals it exactly, so the
                    // chunk that already holds it is not given a second copy.
                    if (!chunkLines.Any(l => l == firstNonEmpty))
                    {
                        chunkLines.Insert(0, firstNonEmpty);
                    }
                }

                // Lines are re-joined with '\n' whatever the original line endings were.
                var chunkText = string.Join("\n", chunkLines);

                try
                {
                    // Each chunk is extracted on its own, and its rows are appended in chunk
                    // order.
                    var chunk = ExtractTransactions(chunkText, apiKey, statementFormat, tallyCompany, cancellationToken);
                    results.AddRange(chunk);
                }
                catch (Exception ex)
                {
                    // A failing chunk does not stop the loop; its rows are simply absent. Only the
                    // most recent error message is kept, for statusMessage when the whole call
                    // extracts nothing.
                    statusText = ex.Message;
                }

                // When GetSuppressSplitting returned true, every chunk but the last is followed by
                // a progress message built from Messages values and a 2.5-second blocking pause on
                // the calling thread.
                if (skipSplitting && chunkNum < totalChunks)
                {
                    progress?.Report($"{Messages.gR()}{chunkNum}{Messages.gr()}{totalChunks}{Messages.gS()}");
                    Thread.Sleep(2500);
                }
            }

            if (results.Count == 0)
            {
                // Reports the line and chunk counts, plus either the last chunk error or a hint to
                // check the file when no chunk threw.
                statusMessage = $"{lines.Length} lines across {totalChunks} chunks, but no transactions extracted."
                    + (string.IsNullOrEmpty(statusText) ? " Verify the file contains valid rows." : $" Last error: {statusText}");
            }

            // BuildFields runs over the merged list even when it is empty.
            BuildFields(results);
            return results;
        }

        /// <summary>
        /// An entry is a weak match when it is neither ignored nor a GST row and its confidence
        /// is above zero but below 0.6.
        /// </summary>
        public static bool IsWeakMatch(LedgerEntry r)
        {
            // Null-safe. Confidences of 0.5 and 0.55, set by the scope queue and the low-priority
            // rules in ResolveMatches, count as weak. A confidence of 0.6 or more does not, and
            // neither does exactly 0 (no match).
            return r != null
                && !r.IsIgnored
                && !r.IsGstRow
                && r.Confidence > 0
                && r.Confidence < 0.6;
        }

        /// <summary>
        /// Assigns a ledger to each statement entry from custom rules, split rules, party ledgers,
        /// matching Tally vouchers and the ledger scope. Results are set directly on the entries.
        /// </summary>
        public static void ResolveMatches(
            List<LedgerEntry> matchRows,
            List<string> ledgerNames,
            string tallyCompany,
            bool depositsAreReceipts,
            IProgress<(int current, int total)> progress = null,
            CancellationToken cancellationToken = default,
            List<string> expenseLedgerScope = null,
            List<Account> customRules = null,
            List<string> incomeLedgerNames = null,
            List<CatalogEntry> splitRules = null,
            List<Identified> partyLedgers = null,
            List<Transaction> tallyVouchers = null,
            MatchSetup specialPurposeConfig = null,
            bool allowLowConfidenceRules = true,
            ImportRow defaults = null)
        {
            // Scope and party lists only count when non-empty; an empty list behaves like null
            // throughout.
            var hasScope = expenseLedgerScope != null && expenseLedgerScope.Count > 0;
            var hasPartyLedgers = partyLedgers != null && partyLedgers.Count > 0;
            // Both indexes map an amount in whole cents to the party vouchers with that amount.
            // They stay empty unless party ledgers and vouchers are both supplied.
            var paymentIndex = new Dictionary<long, List<Transaction>>();
            var receiptIndex = new Dictionary<long, List<Transaction>>();

            if (hasPartyLedgers && tallyVouchers != null)
            {
                var partyNames = new HashSet<string>(partyLedgers.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
                foreach (var voucher in tallyVouchers)
                {
                    // Only positive amounts from parties named in partyLedgers are indexed, with
                    // names compared ignoring case. A null PartyName is compared as empty text.
                    if (voucher.Amount <= 0)
                        continue;
                    if (!partyNames.Contains(voucher.PartyName ?? string.Empty))
                        continue;

                    // The voucher type, compared ignoring case against two Messages values,
                    // selects the payment or the receipt index. Vouchers of any other type are
                    // left out.
                    var index = string.Equals(voucher.VoucherType, Messages.eO(), StringComparison.OrdinalIgnoreCase)
                        ? paymentIndex
                        : string.Equals(voucher.VoucherType, Messages.cF(), StringComparison.OrdinalIgnoreCase)
                            ? receiptIndex
                            : null;
                    if (index == null)
                        continue;

                    // Amounts are keyed in whole cents so lookups avoid floating-point equality;
                    // for example 1500.25 becomes 150025. Vouchers with equal amounts share one
                    // list.
                    long cents = (long)Math.Round(voucher.Amount * 100);
                    if (!index.TryGetValue(cents, out var list))
                        index[cents] = list = new List<Transaction>();
                    list.Add(voucher);
                }
            }

            bool hasVoucherIndex = paymentIndex.Count > 0 || receiptIndex.Count > 0;
            // Counts how many statement rows FindMatchByAmount pairs with each voucher pair (both
            // returned values joined by a Messages separator, ignoring case). A count of exactly 1
            // later lets a voucher alone decide a row.
            var voucherPairCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (hasVoucherIndex)
            {
                foreach (var entry in matchRows)
                {
                    // Uses the same skip test as the main loop, so rows that will not be resolved
                    // do not inflate the counts.
                    if (entry.IsIgnored || entry.Status == Messages.gu() || entry.Status == Messages.dc())
                        continue;

                    var match = FindMatchByAmount(entry, paymentIndex, receiptIndex);
                    if (match.HasValue)
                    {
                        var key = string.Concat(match.Value.Item1, Messages.dC(), match.Value.Item2);
                        voucherPairCounts[key] = voucherPairCounts.TryGetValue(key, out var count) ? count + 1 : 1;
                    }
                }
            }

            // Split rule keywords are split on spaces once, up front. Rules whose keywords fail
            // HasSubstantialWords are dropped and can never match.
            var splitRuleWords = new List<(CatalogEntry rule, string[] words)>();
            if (splitRules != null)
            {
                foreach (var rule in splitRules)
                {
                    var words = (rule.Keywords ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (HasSubstantialWords(words))
                        splitRuleWords.Add((rule, words));
                }
            }

            // One decimal setting serves the whole list, taken from the first row's currency code;
            // an empty list passes a null code.
            int decimals = DecimalSettings.GetDecimals(matchRows.FirstOrDefault()?.CurrencyCode);

            var wordRules = new List<(Account rule, string[] words)>();
            var lowPriorityWordRules = new List<(Account rule, string[] words)>();
            var ignoreWordSets = new List<string[]>();
            var nameRules = new Dictionary<string, List<Account>>(StringComparer.Ordinal);
            var lowPriorityNameRules = new Dictionary<string, List<Account>>(StringComparer.Ordinal);
            var partyWordRules = new List<(Account rule, string[] words)>();
            var partyNameRules = new Dictionary<string, List<Account>>(StringComparer.Ordinal);
            var keyedLedgers = new Dictionary<string, string>(StringComparer.Ordinal);

            // Custom rules are sorted by key. Keys with one Messages prefix become keyed ledgers.
            // Keys with another prefix become name rules, stored under the text after the prefix.
            // All other keys become word rules split on spaces.
            if (customRules != null)
            {
                foreach (var rule in customRules)
                {
                    if ((rule.Key ?? string.Empty).StartsWith(Messages.gV(), StringComparison.Ordinal))
                    {
                        // Only verified keyed rules that have a ledger are kept, and for a
                        // duplicate key the first such rule wins.
                        if (rule.IsVerified && !string.IsNullOrWhiteSpace(rule.LedgerName) && !keyedLedgers.ContainsKey(rule.Key))
                            keyedLedgers[rule.Key] = rule.LedgerName;
                    }
                    else if ((rule.Key ?? string.Empty).StartsWith(Messages.gv(), StringComparison.Ordinal))
                    {
                        if (!string.IsNullOrWhiteSpace(rule.LedgerName))
                        {
                            // Low priority is tested before party, so a rule flagged as both goes
                            // to the low-priority bucket. Several rules can share one name.
                            var target = rule.IsLowPriority ? lowPriorityNameRules : rule.IsPartyRule ? partyNameRules : nameRules;
                            var name = rule.Key.Substring(Messages.gv().Length);
                            if (!target.TryGetValue(name, out var list))
                                target[name] = list = new List<Account>();
                            list.Add(rule);
                        }
                    }
                    else
                    {
                        var words = (rule.Key ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (!HasSubstantialWords(words))
                            continue;

                        // A word rule with a blank ledger is an ignore rule: a row whose narration
                        // holds all its words skips every matching step below.
                        if (string.IsNullOrWhiteSpace(rule.LedgerName))
                            ignoreWordSets.Add(words);
                        else if (rule.IsLowPriority)
                            lowPriorityWordRules.Add((rule, words));
                        else if (rule.IsPartyRule)
                            partyWordRules.Add((rule, words));
                        else
                            wordRules.Add((rule, words));
                    }
                }
            }

            bool hasWordRules = wordRules.Count > 0;
            bool hasNameRules = nameRules.Count > 0 || lowPriorityNameRules.Count > 0 || partyNameRules.Count > 0;

            // With nothing to match against, only ClassifyWords runs and no row's ledger is
            // touched. Vouchers alone do not count here, because they are indexed only together
            // with party ledgers.
            if (!hasScope && !hasWordRules && lowPriorityWordRules.Count == 0 && partyWordRules.Count == 0
                && !hasNameRules && !hasPartyLedgers && splitRuleWords.Count == 0
                && specialPurposeConfig == null && keyedLedgers.Count == 0)
            {
                ClassifyWords(matchRows);
                return;
            }

            // Holds one rotating queue of scope ledgers per matching-ledger name and direction,
            // shared by all rows in this call.
            var fallbackQueues = new Dictionary<string, Queue<string>>(StringComparer.Ordinal);
            var incomeSet = new HashSet<string>(incomeLedgerNames ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            // The scope is split by the income list. For example, scope [Rent, Sales, Fuel] with
            // income [Sales] gives debit scope [Rent, Fuel] and credit scope [Sales].
            var debitScope = hasScope ? expenseLedgerScope.Where(s => !incomeSet.Contains(s)).ToList() : new List<string>();
            var creditScope = hasScope ? expenseLedgerScope.Where(s => incomeSet.Contains(s)).ToList() : new List<string>();
            var recordIndex = BuildIndex(hasScope ? expenseLedgerScope : null, partyLedgers);
            // Built only when a special-purpose config is given: every party alias plus the scope
            // ledgers, with blanks removed and duplicates dropped ignoring case.
            var addressCandidates = specialPurposeConfig == null
                ? null
                : (partyLedgers ?? new List<Identified>()).SelectMany(p => p.Aliases)
                    .Concat(expenseLedgerScope ?? new List<string>())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            // Rows that are keys in matchedPairs are skipped by the loop and handled after it
            // through CopyMatchInfo.
            var matchedPairs = MatchPairs(matchRows);

            // Each row tries its sources in this order: keyed ledger, split rule, name rule, word
            // rule, party rule, address, defaults, then party, voucher and scope scoring, then
            // low-priority rules, then the scope queue. The first source that assigns something
            // ends the row with continue.
            for (int i = 0; i < matchRows.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Progress is one-based and is reported for every row, including skipped ones.
                progress?.Report((i + 1, matchRows.Count));

                var entry = matchRows[i];
                // Ignored rows and rows in either of two Messages statuses keep whatever values
                // they already have.
                if (entry.IsIgnored || entry.Status == Messages.gu() || entry.Status == Messages.dc())
                    continue;

                // GST rows lose their earlier allocations, ledger and confidence, and every
                // resolved row loses its matching ledger and auto-split flag. A repeated call
                // therefore starts these fields afresh.
                if (entry.IsGstRow)
                {
                    entry.Allocations = null;
                    entry.TallyLedgerName = string.Empty;
                    entry.Confidence = 0;
                }
                entry.MatchingLedgerName = null;
                entry.IsAutoSplit = false;

                if (matchedPairs.ContainsKey(entry))
                    continue;

                var entryWords = GetWordSet(entry.Narration);
                // An ignore set applies only when every one of its words is in the narration's
                // word set.
                bool isIgnoredByRule = ignoreWordSets.Count > 0 && entryWords.Count > 0
                    && ignoreWordSets.Any(set => set.All(entryWords.Contains));
                // When DeriveKey yields a key, matchWords is empty. Split rules, word rules and
                // low-priority word rules all need matchWords.Count > 0, and party rules need a
                // null key, so none of them can fire. Only the keyed lookup, name rules and later
                // steps can match such a row.
                string derivedKey = DeriveKey(entry);
                var matchWords = derivedKey != null ? new HashSet<string>() : entryWords;

                // Rows ignored by a rule skip this whole block and go straight to the scope
                // fallback at the end.
                if (!isIgnoredByRule)
                {
                    // A keyed ledger is used only when it differs from the row's BankLedgerName,
                    // so a row is not posted against its own bank ledger. Otherwise matching
                    // carries on.
                    if (derivedKey != null
                        && keyedLedgers.TryGetValue(ToPrefixedKey(derivedKey), out var keyedLedger)
                        && !SameTextIgnoreCase(keyedLedger, entry.BankLedgerName))
                    {
                        entry.TallyLedgerName = keyedLedger;
                        entry.Confidence = 0.95;
                        entry.MapNote = null;
                        continue;
                    }

                    // Among split rules for the same AccountName whose splits avoid the bank
                    // ledger and whose keywords all appear, the rule with the most keywords wins.
                    // On a tie the earlier rule stays, because the comparison is strict.
                    if (splitRuleWords.Count > 0 && matchWords.Count > 0)
                    {
                        CatalogEntry bestSplit = null;
                        int bestSplitLength = 0;
                        foreach (var (rule, ruleWords) in splitRuleWords)
                        {
                            if (!string.Equals(rule.AccountName, entry.AccountName, StringComparison.OrdinalIgnoreCase))
                                continue;

                            bool hasOwnLedger = rule.Splits != null
                                && rule.Splits.Any(s => SameTextIgnoreCase(s.LedgerName, entry.BankLedgerName));
                            if (!hasOwnLedger && ruleWords.All(matchWords.Contains)
                                && (bestSplit == null || ruleWords.Length > bestSplitLength))
                            {
                                bestSplit = rule;
                                bestSplitLength = ruleWords.Length;
                            }
                        }

                        // The split uses the withdrawal when it is positive, else the deposit. If
                        // SplitAmountAcrossPostings returns null, the row falls through to the
                        // next steps.
                        var allocations = bestSplit == null
                            ? null
                            : SplitAmountAcrossPostings(bestSplit.Splits, entry.Withdrawal > 0 ? entry.Withdrawal : entry.Deposit, decimals);
                        if (allocations != null)
                        {
                            entry.Allocations = allocations;
                            // The ledger name comes from BuildFields over the allocations, at the
                            // same 0.95 confidence as the other rule hits.
                            entry.TallyLedgerName = BuildFields(allocations).LedgerName;
                            entry.Confidence = 0.95;
                            entry.MapNote = null;
                            continue;
                        }
                    }

                    // Name parts are extracted only when name rules exist. They are reused later
                    // for the party and low-priority name lookups.
                    var nameParts = hasNameRules ? ExtractNameParts(entry.Narration) : null;
                    var nameRule = FindBestByKeys(nameParts, nameRules, entry.BankLedgerName);
                    if (nameRule != null)
                    {
                        entry.TallyLedgerName = nameRule.LedgerName;
                        entry.Confidence = 0.95;
                        entry.MapNote = null;
                        continue;
                    }

                    if (hasWordRules && matchWords.Count > 0)
                    {
                        Account bestRule = null;
                        int bestRuleLength = 0;
                        // Every word of the rule must be in the narration, and rules pointing at
                        // the row's own bank ledger are skipped. IsBetterCandidate settles between
                        // two matching rules, given their word counts.
                        foreach (var (rule, ruleWords) in wordRules)
                        {
                            if (SameTextIgnoreCase(rule.LedgerName, entry.BankLedgerName))
                                continue;
                            if (!ruleWords.All(matchWords.Contains))
                                continue;
                            if (bestRule == null || IsBetterCandidate(rule, ruleWords.Length, bestRule, bestRuleLength))
                            {
                                bestRule = rule;
                                bestRuleLength = ruleWords.Length;
                            }
                        }

                        if (bestRule != null)
                        {
                            entry.TallyLedgerName = bestRule.LedgerName;
                            entry.Confidence = 0.95;
                            entry.MapNote = null;
                            continue;
                        }
                    }

                    // Party rules try names first, then words. They assign through AssignPlainText
                    // with a note rather than a fixed 0.95.
                    if (derivedKey == null && (partyNameRules.Count > 0 || partyWordRules.Count > 0))
                    {
                        var partyRule = FindBestByKeys(nameParts, partyNameRules, entry.BankLedgerName)
                            ?? FindBestByTokens(partyWordRules, matchWords, entry.BankLedgerName);
                        if (partyRule != null)
                        {
                            AssignPlainText(entry, partyRule.LedgerName, Messages.gW());
                            continue;
                        }
                    }

                    // ResolveAddress gives no value when it does not apply. A result whose first
                    // value is null still ends the row, as fallback text built from the second
                    // value.
                    var address = ResolveAddress(entry, specialPurposeConfig, addressCandidates);
                    if (address.HasValue)
                    {
                        if (address.Value.Item1 != null)
                            AssignPlainText(entry, address.Value.Item1, address.Value.Item2);
                        else
                            AssignFallbackText(entry, address.Value.Item2);
                        continue;
                    }

                    // The defaults block runs three detectors in turn: direction, subtype and
                    // category. Any row one of them recognises ends here, with either a ledger or
                    // fallback text.
                    if (defaults != null)
                    {
                        string direction = DetectDirection(entry);
                        if (direction != null)
                        {
                            // Each Messages direction maps to one property of defaults. An
                            // unrecognised direction gets no ledger but still has its own note.
                            string directionLedger = direction == Messages.gw() ? defaults.RawAmount
                                : direction == Messages.gX() ? defaults.Description
                                : direction == Messages.gx() ? defaults.RawDescription
                                : null;
                            string directionNote = direction == Messages.gw() ? Messages.gz()
                                : direction == Messages.gX() ? Messages.gZ()
                                : direction == Messages.gx() ? Messages.gy()
                                : Messages.gY();
                            // When the chosen ledger is null or equals the bank ledger, the row
                            // gets fallback text instead: the note plus one of two Messages
                            // suffixes, chosen by direction.
                            if (directionLedger != null && !SameTextIgnoreCase(directionLedger, entry.BankLedgerName))
                            {
                                AssignPlainText(entry, directionLedger, directionNote);
                                continue;
                            }
                            AssignFallbackText(entry, string.Concat(directionNote, direction == Messages.gx() ? Messages.Ha() : Messages.HA()));
                            continue;
                        }

                        string subtype = DetectSubtype(entry);
                        // For this one subtype, the transaction type is tried first, then a split
                        // into lines when MatchesExcludedPattern holds. If neither assigns a
                        // ledger, the row continues to the general subtype handling below.
                        if (subtype == Messages.HB())
                        {
                            string transactionType = ClassifyTransactionType(entry);
                            string typeLedger = transactionType == Messages.Hb() ? defaults.RawBalance
                                : transactionType == Messages.HC() ? defaults.RawReference
                                : transactionType == Messages.Hc() ? defaults.Balance
                                : null;
                            if (typeLedger != null && !SameTextIgnoreCase(typeLedger, entry.BankLedgerName))
                            {
                                AssignPlainText(entry, typeLedger, Messages.HD());
                                continue;
                            }

                            // BuildSplitLines runs only for rows matching the excluded pattern.
                            // Its lines are joined into the note using the decimal setting, while
                            // the ledger itself is defaults.Date.
                            var splitLines = MatchesExcludedPattern(entry) ? BuildSplitLines(entry, defaults, decimals) : null;
                            if (splitLines != null)
                            {
                                AssignPlainText(entry, defaults.Date, string.Concat(Messages.Hd(), JoinSplitLines(splitLines, decimals), Messages.HE()));
                                continue;
                            }
                        }

                        if (subtype != null)
                        {
                            // Any subtype not named here gets defaults.Amount. As with direction,
                            // a null ledger or the row's own bank ledger turns into fallback text.
                            string subtypeLedger = subtype == Messages.HB() ? defaults.Date
                                : subtype == Messages.He() ? defaults.RawDate
                                : defaults.Amount;
                            string subtypeNote = subtype == Messages.HB() ? Messages.HG()
                                : subtype == Messages.He() ? Messages.Hf()
                                : Messages.HF();
                            if (subtypeLedger != null && !SameTextIgnoreCase(subtypeLedger, entry.BankLedgerName))
                            {
                                AssignPlainText(entry, subtypeLedger, subtypeNote);
                                continue;
                            }
                            AssignFallbackText(entry, string.Concat(subtypeNote, Messages.HA()));
                            continue;
                        }

                        string category = DetectCategory(entry);
                        if (category != null)
                        {
                            // Two categories resolve through PickMatchByDescription over
                            // defaults.Values, each with its own note but a shared fallback text.
                            if (category == Messages.Hg() || category == Messages.HH())
                            {
                                string pairLedger = PickMatchByDescription(entry, defaults.Values);
                                string pairNote = category == Messages.Hg() ? Messages.HI() : Messages.Hh();
                                if (pairLedger != null && !SameTextIgnoreCase(pairLedger, entry.BankLedgerName))
                                {
                                    AssignPlainText(entry, pairLedger, pairNote);
                                    continue;
                                }
                                AssignFallbackText(entry, Messages.Hi());
                                continue;
                            }

                            // This category takes defaults.Reference without the own-bank-ledger
                            // check used by the other branches.
                            if (category == Messages.HJ())
                            {
                                if (defaults.Reference != null)
                                {
                                    AssignPlainText(entry, defaults.Reference, Messages.Hj());
                                    continue;
                                }
                                AssignFallbackText(entry, Messages.HK());
                                continue;
                            }

                            // The remaining categories pick from defaults.Headers, passing whether
                            // the category equals one Messages value. The note depends on whether
                            // the row is a withdrawal.
                            string headerLedger = PickBestMatch(entry, defaults.Headers, category == Messages.Hk());
                            if (headerLedger != null && !SameTextIgnoreCase(headerLedger, entry.BankLedgerName))
                            {
                                AssignPlainText(entry, headerLedger, entry.Withdrawal > 0 ? Messages.Hl() : Messages.HL());
                                continue;
                            }
                            AssignFallbackText(entry, category == Messages.Hk() ? Messages.Hm() : Messages.HM());
                            continue;
                        }
                    }

                    // From here, candidates from several sources are gathered and compared before
                    // any is assigned. The voucher lookup repeats FindMatchByAmount over the same
                    // indexes used for voucherPairCounts.
                    var partyMatch = hasPartyLedgers ? PickMatchByDescription(entry, partyLedgers) : default;
                    double amount = entry.Withdrawal > 0 ? entry.Withdrawal : entry.Deposit;
                    var voucherMatch = hasVoucherIndex ? FindMatchByAmount(entry, paymentIndex, receiptIndex) : null;
                    string voucherNote = !voucherMatch.HasValue
                        ? null
                        : string.Concat(Messages.HN(), voucherMatch.Value.Item2, Messages.Fs(), voucherMatch.Value.Item1);

                    string partyLedger = null;
                    string partyNote = null;
                    string weakPartyLedger = null;
                    bool isUniqueVoucher = false;

                    // A strong party match (the first tuple value) takes the party ledger. Its
                    // note records whether a voucher of the same amount names the same party,
                    // ignoring case, or another one. With no voucher and a false sixth value,
                    // partyNote stays null.
                    if (partyMatch.Item1 != null)
                    {
                        partyLedger = partyMatch.Item1;
                        string matchNote = partyMatch.Item6 ? Messages.HO() : Messages.Hn();
                        if (voucherMatch.HasValue)
                        {
                            partyNote = string.Equals(voucherMatch.Value.Item1, partyMatch.Item1, StringComparison.OrdinalIgnoreCase)
                                ? string.Concat(matchNote, Messages.HP(), voucherNote)
                                : string.Concat(matchNote, Messages.Ho(), voucherNote);
                        }
                        else if (partyMatch.Item6)
                        {
                            partyNote = Messages.HO();
                        }
                    }
                    else if (partyMatch.Item3 != null)
                    {
                        // A weak party match (the third value) is replaced by the voucher's party
                        // when that party appears in the fifth value's list. Otherwise it is kept
                        // as a weak ledger for fallback text.
                        if (voucherMatch.HasValue && partyMatch.Item5 != null
                            && partyMatch.Item5.Contains(voucherMatch.Value.Item1, StringComparer.OrdinalIgnoreCase))
                        {
                            partyLedger = voucherMatch.Value.Item1;
                            partyNote = string.Concat(Messages.Hp(), voucherNote);
                        }
                        else
                        {
                            weakPartyLedger = partyMatch.Item3;
                        }
                    }
                    else if (voucherMatch.HasValue && IsLargeNonRound(amount)
                        && voucherPairCounts.TryGetValue(string.Concat(voucherMatch.Value.Item1, Messages.dC(), voucherMatch.Value.Item2), out var pairCount)
                        && pairCount == 1)
                    {
                        // With no party match, a voucher alone is accepted only for an amount
                        // passing IsLargeNonRound whose voucher pair matched exactly one statement
                        // row. Two rows of one amount against the same voucher give a count of 2,
                        // so neither is taken.
                        partyLedger = voucherMatch.Value.Item1;
                        partyNote = string.Concat(Messages.HQ(), voucherNote);
                        isUniqueVoucher = true;
                    }

                    // The score of whichever party match was found, or 0 when there is none, in
                    // which case any positive scope score wins.
                    int partyScore = partyMatch.Item1 != null ? partyMatch.Item2 : partyMatch.Item3 != null ? partyMatch.Item4 : 0;

                    string scopeLedger = null;
                    int scopeScore = 0;
                    if (hasScope)
                        (scopeLedger, scopeScore) = GetBestMatch(entry.Narration, expenseLedgerScope);

                    string classifiedLedger = null;
                    int classifiedScore = 0;
                    if (hasScope)
                        (classifiedLedger, classifiedScore) = ClassifyEntry(entry, expenseLedgerScope);
                    // The classified ledger is kept only when its score strictly beats the scope
                    // score; for example, 3 against 3 drops it.
                    if (classifiedScore <= scopeScore)
                        classifiedLedger = null;

                    string indexedLedger = null;
                    string indexedNote = null;
                    // The record index is consulted only when there is no party match of either
                    // kind, no scope ledger, and the index holds records. Its note gets the same
                    // voucher-agreement suffix as a party match.
                    if (partyMatch.Item1 == null && partyMatch.Item3 == null && scopeLedger == null && recordIndex.RecordCount > 0)
                    {
                        var indexed = MatchIndexed(entry, recordIndex);
                        if (indexed.HasValue)
                        {
                            indexedLedger = indexed.Value.Item1;
                            indexedNote = string.Concat(Messages.Hq(), indexed.Value.Item2);
                            if (voucherMatch.HasValue)
                            {
                                indexedNote += string.Equals(voucherMatch.Value.Item1, indexedLedger, StringComparison.OrdinalIgnoreCase)
                                    ? string.Concat(Messages.HP(), voucherNote)
                                    : string.Concat(Messages.Ho(), voucherNote);
                            }
                        }
                    }

                    // Rows above 100000 follow a different order. The voucher-only party waits
                    // behind the classified, scope and indexed ledgers. The scope ledger goes
                    // through AssignPlainText with a note instead of a fixed 0.7. These rows never
                    // reach IsEligibleName, the low-priority rules or the scope queue, and when
                    // nothing fits, a note is set only if the row has no ledger yet.
                    if (amount > 100000)
                    {
                        // The party ledger beats the scope only when its score is strictly higher
                        // and it did not come from the voucher alone.
                        if (partyLedger != null && !isUniqueVoucher && partyScore > scopeScore)
                        {
                            AssignPlainText(entry, partyLedger, partyNote);
                            continue;
                        }
                        if (weakPartyLedger != null && partyScore > scopeScore)
                        {
                            AssignFallbackText(entry, weakPartyLedger);
                            continue;
                        }
                        if (classifiedLedger != null)
                        {
                            AssignPlainText(entry, classifiedLedger, Messages.HO());
                            continue;
                        }
                        if (scopeLedger != null)
                        {
                            AssignPlainText(entry, scopeLedger, Messages.HR());
                            continue;
                        }
                        if (indexedLedger != null)
                        {
                            AssignPlainText(entry, indexedLedger, indexedNote);
                            continue;
                        }
                        // Reached when the party ledger lost on score or came from the voucher
                        // alone; it is still preferred to leaving the row blank.
                        if (partyLedger != null)
                        {
                            AssignPlainText(entry, partyLedger, partyNote);
                            continue;
                        }
                        if (weakPartyLedger != null)
                        {
                            AssignFallbackText(entry, weakPartyLedger);
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(entry.TallyLedgerName))
                            entry.MapNote = Messages.Hr();
                        continue;
                    }

                    // Smaller rows use the same order up to the scope, where a scope hit gets a
                    // fixed confidence of 0.7.
                    if (partyLedger != null && !isUniqueVoucher && partyScore > scopeScore)
                    {
                        AssignPlainText(entry, partyLedger, partyNote);
                        continue;
                    }
                    if (weakPartyLedger != null && partyScore > scopeScore)
                    {
                        AssignFallbackText(entry, weakPartyLedger);
                        continue;
                    }
                    if (classifiedLedger != null)
                    {
                        AssignPlainText(entry, classifiedLedger, Messages.HO());
                        continue;
                    }
                    if (scopeLedger != null)
                    {
                        entry.TallyLedgerName = scopeLedger;
                        entry.Confidence = 0.7;
                        entry.MapNote = null;
                        continue;
                    }
                    if (indexedLedger != null)
                    {
                        AssignPlainText(entry, indexedLedger, indexedNote);
                        continue;
                    }
                    // A voucher-only party is the last candidate tried before the low-confidence
                    // steps.
                    if (partyLedger != null && isUniqueVoucher)
                    {
                        AssignPlainText(entry, partyLedger, partyNote);
                        continue;
                    }
                    // Rows IsEligibleName accepts get fallback text and never reach the
                    // low-priority rules.
                    if (IsEligibleName(entry))
                    {
                        AssignFallbackText(entry, Messages.HS());
                        continue;
                    }

                    // Low-priority rules run only when allowLowConfidenceRules is true, and they
                    // set 0.55, which IsWeakMatch treats as weak.
                    var lowPriorityNameRule = allowLowConfidenceRules
                        ? FindBestByKeys(nameParts, lowPriorityNameRules, entry.BankLedgerName)
                        : null;
                    if (lowPriorityNameRule != null)
                    {
                        entry.TallyLedgerName = lowPriorityNameRule.LedgerName;
                        entry.Confidence = 0.55;
                        entry.MapNote = null;
                        continue;
                    }

                    if (allowLowConfidenceRules && lowPriorityWordRules.Count > 0 && matchWords.Count > 0)
                    {
                        Account bestLowRule = null;
                        int bestLowLength = 0;
                        // Uses the same selection as the main word rules: all words present, the
                        // own bank ledger skipped, and IsBetterCandidate choosing between matches.
                        foreach (var (rule, ruleWords) in lowPriorityWordRules)
                        {
                            if (!SameTextIgnoreCase(rule.LedgerName, entry.BankLedgerName) && ruleWords.All(matchWords.Contains))
                            {
                                if (bestLowRule == null || IsBetterCandidate(rule, ruleWords.Length, bestLowRule, bestLowLength))
                                {
                                    bestLowRule = rule;
                                    bestLowLength = ruleWords.Length;
                                }
                            }
                        }

                        if (bestLowRule != null)
                        {
                            entry.TallyLedgerName = bestLowRule.LedgerName;
                            entry.Confidence = 0.55;
                            entry.MapNote = null;
                            continue;
                        }
                    }
                }

                // Reached by rows no step resolved and by rows ignored by a rule. Without a scope,
                // they keep their current values.
                if (hasScope)
                {
                    // With low-confidence rules off, a row whose current confidence is in the weak
                    // band is cleared to a blank ledger and 0 rather than given a queued ledger.
                    if (!allowLowConfidenceRules && !isIgnoredByRule)
                    {
                        if (IsWeakMatch(entry))
                        {
                            entry.TallyLedgerName = string.Empty;
                            entry.Confidence = 0;
                        }
                    }
                    else
                    {
                        // Rows ignored by a rule land here even when low-confidence rules are off.
                        bool isDebit = entry.Withdrawal > 0;
                        // Queues are kept per LedgerNameForMatching and direction. Debits draw the
                        // debit scope first and then the credit scope, credits the reverse, and an
                        // empty queue is rebuilt so the ledgers cycle. For example, if BuildFields
                        // returns [A, B] for debits and [C] for credits, four debit rows on one
                        // account get A, B, C, then A.
                        string queueKey = string.Concat(entry.LedgerNameForMatching, isDebit ? Messages.HT() : Messages.Hs());
                        if (!fallbackQueues.TryGetValue(queueKey, out var queue) || queue.Count == 0)
                        {
                            var ordered = new List<string>(BuildFields(isDebit ? debitScope : creditScope));
                            ordered.AddRange(BuildFields(isDebit ? creditScope : debitScope));
                            queue = new Queue<string>(ordered);
                            fallbackQueues[queueKey] = queue;
                        }

                        entry.TallyLedgerName = queue.Dequeue();
                        // A confidence of 0.5 puts these rows in the IsWeakMatch band.
                        entry.Confidence = 0.5;
                        entry.MapNote = null;
                    }
                }
            }

            // Paired rows skipped by the loop get their values through CopyMatchInfo only now,
            // after every other row has been resolved.
            foreach (var pair in matchedPairs)
                CopyMatchInfo(pair.Key, pair.Value);

            // ClassifyWords and GetSingleOrNull run over every row, including skipped and ignored
            // ones. The early-exit path runs only ClassifyWords.
            ClassifyWords(matchRows);
            GetSingleOrNull(matchRows);
        }
    }
}
