/*
 * Reconciliation helpers that pair statement entries with ledger records and format the results.
 * MatchTransactions, BuildSummary, FindUnmatched and MatchByRules all skip records for which
 * IsOpen, IsOnline or IsRemote hold. They index the remaining record sections by the record's
 * Street text plus a cent value, and sometimes a direction. Each method keeps its working state in
 * a helper object: a resolver, a filter or a selector. That object carries candidate buckets, seen
 * sets or labels from one pass to the next, so the passes must run in the order written. The
 * remaining helpers score token overlap between texts, normalize dates, parse amounts with sign
 * markers, and read JSON properties.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ExcelDataReader;
using OfficeOpenXml;
using WebHost;

namespace Reconciliation
{
    public static partial class Reconciler
    {
        /// <summary>
        /// Pairs statement entries with record sections of the same account and amount and
        /// returns every paired entry together with the label of its record.
        /// </summary>
        public static List<(LedgerEntry Matched, string TracesStatus)> MatchTransactions(IEnumerable<LedgerEntry> traces, IEnumerable<LedgerEntry> vol, string tan, IEnumerable<CacheStore.RecordDetails> lines, Func<string, bool>? perChallanCallback = null)
        {
            // One resolver instance serves every pass below. Its candidate buckets, callback and
            // label map are shared state, so what each pass finds depends on the passes that ran
            // before it.
            BillPairResolver resolver = new BillPairResolver();
            resolver.Matcher = perChallanCallback;
            resolver.CandidatesByKey = new Dictionary<(string, long), List<ParseState>>();
            foreach (CacheStore.RecordDetails record in lines)
            {
                // Records marked open, online or remote never supply candidates. The other methods
                // apply the same test, so a change here should be mirrored there.
                if (record.IsOpen || record.IsOnline || record.IsRemote)
                {
                    continue;
                }
                List<CacheStore.SectionInfo> sections = record.Sections.ToList();
                // Shared is true only when a callback was supplied, the record has more than one
                // section, and resolver.Accepts holds for every one of them. A single-section
                // record is never shared. The flag is copied into HasAmount of every candidate
                // this record adds.
                bool shared = resolver.Matcher != null && sections.Count > 1 && sections.All(resolver.Accepts);
                foreach (CacheStore.SectionInfo section in sections)
                {
                    // Only sections whose title equals the account text, ignoring case, and whose
                    // ToCentsMagnitude value is nonzero become candidates.
                    if (!SameTextIgnoreCase(section.Title, tan) || ToCentsMagnitude(section.Weight) == 0)
                    {
                        continue;
                    }
                    // The bucket key is the record's Street text, with the fallback text when it
                    // is null, plus the cent value. Direction is not part of this key, unlike the
                    // keys in FindUnmatched and MatchByRules.
                    var key = (record.Street ?? Resources.Messages.s(), ToCentsMagnitude(section.Weight));
                    if (!resolver.CandidatesByKey.TryGetValue(key, out List<ParseState>? bucket))
                    {
                        resolver.CandidatesByKey[key] = bucket = [];
                    }
                    // HasDate keeps the section's IsVisible flag for the direction check in the
                    // fallback pass. Note joins City and State with a separator and trims the
                    // result; it becomes the label that is returned.
                    bucket.Add(new ParseState
                    {
                        HasDate = section.IsVisible,
                        HasAmount = shared,
                        Note = (record.City + Resources.Messages.t() + record.State).Trim()
                    });
                }
            }
            // The statement is materialized so it can be enumerated by several passes and loaded
            // into the lookup set.
            List<LedgerEntry> statement = traces.ToList();
            HashSet<LedgerEntry> known = new HashSet<LedgerEntry>(statement);
            foreach (LedgerEntry entry in vol)
            {
                // Entries from vol that are not in the statement and whose K() equals one of two
                // codes are resolved first. The return value is ignored, so this pass matters only
                // through what Resolve changes inside the resolver.
                if (!known.Contains(entry) && (entry.K() == Resources.Messages.gu() || entry.K() == Resources.Messages.dc()))
                {
                    resolver.Resolve(entry, false);
                }
            }
            resolver.LabelByItem = new Dictionary<LedgerEntry, string>();
            // This first pass over the statement calls Resolve with false. Every hit stores the
            // candidate's Note as the entry's label.
            foreach (LedgerEntry entry in statement)
            {
                ParseState? match = resolver.Resolve(entry, false);
                if (match != null)
                {
                    resolver.LabelByItem[entry] = match.Note;
                }
            }
            // The second pass revisits only entries still without a label and calls Resolve with
            // true.
            foreach (LedgerEntry entry in statement)
            {
                if (resolver.LabelByItem.ContainsKey(entry))
                {
                    continue;
                }
                ParseState? fallback = resolver.Resolve(entry, true);
                if (fallback == null)
                {
                    continue;
                }
                // Paid holds when the candidate's HasDate equals whether the entry's D() is
                // positive. That means a visible section against D() > 0, or a hidden section
                // against D() <= 0. Any other combination gets the Jg suffix appended to the
                // label.
                bool paid = fallback.HasDate == entry.D() > 0;
                resolver.LabelByItem[entry] = paid ? fallback.Note : fallback.Note + Resources.Messages.Jg();
            }
            // The output keeps statement order and includes only labelled entries, each turned
            // into a pair by GetLabeledPair.
            return statement.Where(resolver.LabelByItem.ContainsKey).Select(resolver.GetLabeledPair).ToList();
        }
        /// <summary>
        /// Builds a balance summary for an account: record lines not found among the entries,
        /// entries not found among the records, and the difference left after both are applied
        /// to the opening balance.
        /// </summary>
        public static Ledger? BuildSummary(IEnumerable<LedgerEntry> entries, string tan, IEnumerable<CacheStore.RecordDetails> lines, double opening, bool skipStartDay = false)
        {
            // The filter carries the account for the section predicates and, later, the set of
            // paired entries read by IsUnseen.
            SplitFilter filter = new SplitFilter();
            filter.Account = tan;
            // The period start and end come from the first and last elements of this list, so they
            // depend on the order GroupAndChain returns.
            List<LedgerEntry> entryList = GroupAndChain(entries.Where(LambdaCache.Instance.HasDateAndAmount2)).ToList();
            // Null is returned when no entry survives the filter, or when every surviving entry
            // passes IsCreditAmount.
            if (entryList.Count == 0 || entryList.All(LambdaCache.Instance.HasZeroBalance5))
            {
                return null;
            }
            DateTime start = ParseExactDate(entryList[0].B());
            DateTime end = ParseExactDate(entryList[entryList.Count - 1].B());
            List<(DateTime Date, long Cents, bool IsDebit, LedgerLine Line)> bookLines = [];
            foreach (CacheStore.RecordDetails record in lines)
            {
                if (record.IsOpen || record.IsOnline || record.IsRemote)
                {
                    continue;
                }
                // Records whose Street text does not match the gm pattern are skipped, because
                // Street is parsed as the record date on the next step.
                if (!Regex.IsMatch(record.Street ?? Resources.Messages.s(), Resources.Messages.gm()))
                {
                    continue;
                }
                DateTime date = ParseExactDate(record.Street);
                // Records dated after the period end are dropped here. Those before the start stay
                // in bookLines so they can still pair, and are excluded from the output further
                // down.
                if (date > end)
                {
                    continue;
                }
                // Label is the first distinct other-account text, plus the number of further ones
                // when there are several. For example, three distinct texts A, B, C give "A", then
                // eT, then "2", then JH.
                List<string> labels = record.Sections.Where(filter.IsOtherAccount).Select(LambdaCache.Instance.GetSectionTitle).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                string label = labels.Count != 0
                    ? labels[0] + (labels.Count <= 1 ? Resources.Messages.s() : $"{Resources.Messages.eT()}{labels.Count - 1}{Resources.Messages.JH()}")
                    : Resources.Messages.s();
                // Each section of this account becomes one book line. IsVisible decides the
                // direction and where the rounded absolute amount goes: Debit when visible, Credit
                // otherwise.
                foreach (CacheStore.SectionInfo section in record.Sections.Where(filter.IsSameAccount))
                {
                    double amount = Math.Round(Math.Abs(section.Weight), 2);
                    bookLines.Add((date, RoundToCents(section.Weight), section.IsVisible, new LedgerLine
                    {
                        Description = date.ToString(Resources.Messages.BB(), CultureInfo.InvariantCulture),
                        Reference = (record.City + Resources.Messages.t() + record.State).Trim(),
                        Category = label,
                        Debit = section.IsVisible ? amount : 0.0,
                        Credit = section.IsVisible ? 0.0 : amount
                    }));
                }
            }
            // Used marks consumed book lines, so each book line pairs with at most one entry.
            // Entries that paired go into SeenItems.
            bool[] used = new bool[bookLines.Count];
            filter.SeenItems = new HashSet<LedgerEntry>();
            // The first pass accepts only same-day pairs; the second accepts gaps up to 10 days.
            // Example: entries E1 on day 5 and E2 on day 3 share one amount with a single book
            // line on day 3. In one pass E1 could take that line with a gap of 2 and leave E2
            // unpaired. With two passes E2 wins it on its own day.
            foreach (bool sameDayOnly in new[] { true, false })
            {
                foreach (LedgerEntry entry in entryList)
                {
                    if (filter.SeenItems.Contains(entry))
                    {
                        continue;
                    }
                    DateTime entryDate = ParseExactDate(entry.B());
                    // The amount is D() when D() is positive and c() otherwise. The direction is
                    // D() > 0, which must equal the book line's IsVisible flag.
                    long cents = RoundToCents(entry.D() > 0 ? entry.D() : entry.c());
                    bool isDebit = entry.D() > 0;
                    int bestIndex = -1;
                    int bestGap = int.MaxValue;
                    for (int i = 0; i < bookLines.Count; i++)
                    {
                        if (used[i] || bookLines[i].Cents != cents || bookLines[i].IsDebit != isDebit)
                        {
                            continue;
                        }
                        int gap = Math.Abs((bookLines[i].Date - entryDate).Days);
                        // The strict less-than keeps the earliest book line when two lines have
                        // the same gap.
                        if ((sameDayOnly ? gap == 0 : gap <= 10) && gap < bestGap)
                        {
                            bestIndex = i;
                            bestGap = gap;
                        }
                    }
                    if (bestIndex >= 0)
                    {
                        used[bestIndex] = true;
                        filter.SeenItems.Add(entry);
                    }
                }
            }
            // The opening balance is stored negated and rounded to 2 decimals. The closing balance
            // is the d() value of the last entry in the list.
            Ledger ledger = new Ledger
            {
                Title = filter.Account,
                StartDate = start,
                EndDate = end,
                OpeningBalance = Math.Round(-opening, 2),
                ClosingBalance = entryList[entryList.Count - 1].d()
            };
            for (int i = 0; i < bookLines.Count; i++)
            {
                // Unpaired book lines are listed only from the start date on. With skipStartDay,
                // lines dated exactly on the start date are left out as well.
                if (!used[i] && bookLines[i].Date >= start && (!skipStartDay || bookLines[i].Date != start))
                {
                    ledger.Lines.Add(bookLines[i].Line);
                }
            }
            // Unpaired entries whose K() equals one of the two codes used in MatchTransactions go
            // to Unmatched; every other unpaired entry goes to Transactions.
            foreach (LedgerEntry entry in entryList.Where(filter.IsUnseen))
            {
                if (entry.K() == Resources.Messages.gu() || entry.K() == Resources.Messages.dc())
                {
                    ledger.Unmatched.Add(entry);
                }
                else
                {
                    ledger.Transactions.Add(entry);
                }
            }
            // Expected is the opening balance, plus the debits and minus the credits of the
            // unpaired book lines, plus SelectAmountSum over the unpaired entries. Example:
            // opening 100 is stored as -100, a debit line adds 40 and the entries sum to -10,
            // giving -70. A closing balance of -70 then leaves a Total of 0.
            double expected = ledger.OpeningBalance
                + ledger.Lines.Sum(LambdaCache.Instance.GetLineDebit)
                - ledger.Lines.Sum(LambdaCache.Instance.GetLineCredit)
                + ledger.Transactions.Concat(ledger.Unmatched).Sum(LambdaCache.Instance.GetNetAmount3);
            ledger.Total = Math.Round(ledger.ClosingBalance - expected, 2);
            return ledger;
        }
        /// <summary>
        /// Returns the eligible entries that have no record section of the same account,
        /// amount and direction. Each record section can account for one entry only.
        /// </summary>
        public static List<LedgerEntry> FindUnmatched(IEnumerable<LedgerEntry> entries, string tan, IEnumerable<CacheStore.RecordDetails> lines)
        {
            // The counts form a multiset of record sections keyed by Street, rounded cents and
            // direction, so several identical sections can each absorb one entry.
            Dictionary<(string Deductee, long Amount, bool IsDebit), int> counts = [];
            foreach (CacheStore.RecordDetails record in lines)
            {
                if (record.IsOpen || record.IsOnline || record.IsRemote) continue;
                foreach (CacheStore.SectionInfo section in record.Sections)
                {
                    if (!SameTextIgnoreCase(section.Title, tan) || ToRoundedCents(section.Weight) == 0) continue;
                    var key = (record.Street ?? Resources.Messages.s(), ToRoundedCents(section.Weight), section.IsVisible);
                    counts[key] = counts.TryGetValue(key, out int c) ? c + 1 : 1;
                }
            }
            List<LedgerEntry> unmatched = [];
            // Only entries kept by FilterEligible, then passed through GroupAndChain, are checked.
            // The entry's B() text plays the role of the record's Street in the key.
            foreach (LedgerEntry entry in GroupAndChain(FilterEligible(entries)))
            {
                var key = (entry.B() ?? Resources.Messages.s(), ToRoundedCents(entry.D() > 0 ? entry.D() : entry.c()), entry.D() > 0);
                // Each hit uses up one matching section. With two identical sections and three
                // identical entries, the third entry in this order is reported as unmatched.
                if (counts.TryGetValue(key, out int c) && c > 0)
                {
                    counts[key] = c - 1;
                }
                else
                {
                    unmatched.Add(entry);
                }
            }
            return unmatched;
        }
        /// <summary>Returns the entries that take part in the reconciliation.</summary>
        public static List<LedgerEntry> FilterEligible(IEnumerable<LedgerEntry> entries) => entries.Where(LambdaCache.Instance.IsCandidateEntry).ToList();
        /// <summary>
        /// Returns entries whose matching record sections name a single counter account that
        /// the entry's own description does not support.
        /// </summary>
        public static List<(LedgerEntry, string)> MatchByRules(IEnumerable<LedgerEntry> entries, IEnumerable<LedgerEntry> vol, string tan, IEnumerable<CacheStore.RecordDetails> lines, List<Account> sections)
        {
            // The filter carries the account and the rule list for the section predicates and the
            // rule checks below.
            CategoryFilter filter = new CategoryFilter();
            filter.Account = tan;
            filter.Rules = sections;
            Dictionary<(string Deductee, long Amount, bool IsDebit), List<string?>> candidates = [];
            foreach (CacheStore.RecordDetails record in lines)
            {
                if (record.IsOpen || record.IsOnline || record.IsRemote) continue;
                // Names are the distinct other-account names of this record, with skip words
                // removed. They are compared ignoring case.
                List<string> names = record.Sections.Where(filter.IsOtherAccountWithTotal).Select(LambdaCache.Instance.GetSectionTitle2).Where(LambdaCache.Instance.IsNotEmpty2).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                foreach (CacheStore.SectionInfo section in record.Sections)
                {
                    if (!SameTextIgnoreCase(section.Title, filter.Account) || ToMagnitudeCents(section.Weight) == 0)
                    {
                        continue;
                    }
                    var key = (record.Street ?? Resources.Messages.s(), ToMagnitudeCents(section.Weight), section.IsVisible);
                    if (!candidates.TryGetValue(key, out List<string?>? bucket))
                    {
                        candidates[key] = bucket = [];
                    }
                    // A bucket item holds the record's name only when the record has exactly one
                    // such name; otherwise it holds null.
                    bucket.Add(names.Count == 1 ? names[0] : null);
                }
            }
            // With no candidate sections nothing can be reported, so the entry loop is skipped.
            if (candidates.Count == 0)
            {
                return new List<(LedgerEntry, string)>();
            }
            // Expected counts how many vol entries share each description, amount and sign key,
            // using the same GetDescriptionAmountSign key as the entries.
            Dictionary<(string, long, bool), int> expected = vol.Where(LambdaCache.Instance.HasDate4)
                .GroupBy(GetDescriptionAmountSign)
                .ToDictionary(LambdaCache.Instance.GetGroupKey, LambdaCache.Instance.CountGroup);
            // A null rule list is replaced by an empty one, so the rule checks below always
            // receive a list.
            filter.Rules ??= new List<Account>();
            List<(LedgerEntry, string)> results = [];
            foreach (LedgerEntry entry in entries)
            {
                // A fresh name filter per entry holds that entry's candidate name while sharing
                // the outer filter.
                ExcludeNameFilter nameFilter = new ExcludeNameFilter();
                nameFilter.Filter = filter;
                if (entry.l()) continue;
                if (!Regex.IsMatch(entry.B() ?? Resources.Messages.s(), Resources.Messages.gm())) continue;
                var key = GetDescriptionAmountSign(entry);
                if (key.Item2 == 0 || !candidates.TryGetValue(key, out var names)) continue;
                // An entry is considered only when its key has at least as many record sections as
                // vol entries, or at least one section when vol has none.
                if (names.Count < (expected.TryGetValue(key, out int c) ? c : 1)) continue;
                nameFilter.Name = names[0];
                // The entry is skipped when the first name is null, or any bucket name differs
                // from it. It is also skipped when the name equals the entry's e() text,
                // HasDerivedKey holds, or the description matches a rule candidate.
                if (nameFilter.Name == null || names.Any(nameFilter.IsNotName) || SameTextIgnoreCase(nameFilter.Name, entry.e()) || HasDerivedKey(entry) || HasMatchingCandidate(entry.C(), nameFilter.Filter.Rules))
                {
                    continue;
                }
                var simplified = SimplifyText(entry.C());
                var parts = ExtractNameParts(entry.C()).Select(LambdaCache.Instance.AddPrefix).ToList();
                // An entry is reported only when neither a strict rule match nor an exact
                // name-part match supports the name. In addition, either the simplified text is
                // non-blank with no loose rule match, or some name part fails the loose match.
                if (!nameFilter.Filter.MatchesRule(simplified, nameFilter.Name, true) && !parts.Any(nameFilter.MatchesNameExact))
                {
                    if ((!string.IsNullOrWhiteSpace(simplified) && !nameFilter.Filter.MatchesRule(simplified, nameFilter.Name, false)) || !parts.All(nameFilter.MatchesNameLoose))
                    {
                        results.Add((entry, nameFilter.Name));
                    }
                }
            }
            return results;
        }
        /// <summary>
        /// Groups the counted entries by description in order of first appearance and tells
        /// for each group whether its first entry was paired.
        /// </summary>
        public static List<(string Label, bool InTraces)> FindDuplicateDescriptions(IEnumerable<LedgerEntry> entries, ISet<string> names)
        {
            GroupSelector selector = new GroupSelector();
            selector.Names = names;
            List<LedgerEntry> list = entries.ToList();
            // Entries that MatchPairs pairs are placed in Excluded, which IsCounted consults.
            selector.Excluded = new HashSet<LedgerEntry>(MatchPairs(list).Keys);
            // GroupBy keeps the order of first appearance, and descriptions differing only in case
            // fall into one group.
            return list.Where(selector.IsCounted).GroupBy(LambdaCache.Instance.GetAccount, StringComparer.OrdinalIgnoreCase).Select(selector.SelectGroupKey).ToList();
        }
        public static string BuildLinkMarkup(string title, string deducteeName, bool isContinuation = true)
        {
            // A blank title yields the fallback text, so no markup is built.
            if (string.IsNullOrWhiteSpace(title))
            {
                return Resources.Messages.s();
            }
            // Every value inserted below is first passed through ColumnFormatter.C. The title is
            // used three times, and a blank deductee name is replaced by Jh.
            var encodedTitle = ColumnFormatter.C(title);
            var name = ColumnFormatter.C(string.IsNullOrWhiteSpace(deducteeName) ? Resources.Messages.Jh() : deducteeName);
            var pan = ColumnFormatter.C(LedgerStore.ResolveGroupName(null));
            // When ResolveGroupName gives empty text, both optional fragments are left out instead
            // of wrapping an empty value.
            var tanEl = pan.Length == 0 ? Resources.Messages.s() : Resources.Messages.JI() + pan + Resources.Messages.Ji();
            var panTab = pan.Length == 0 ? Resources.Messages.s() : Resources.Messages.JJ() + pan + Resources.Messages.Jj();
            return $"{Resources.Messages.JK()}{encodedTitle}{Resources.Messages.Jk()}{encodedTitle}{Resources.Messages.JL()}{name}{Resources.Messages.Jl()}{(isContinuation ? Resources.Messages.Ef() : Resources.Messages.hs())}{Resources.Messages.JM()}{Resources.Messages.Jm()}{Resources.Messages.JN()}{encodedTitle}{Resources.Messages.Jn()}{tanEl}{Resources.Messages.JO()}{Resources.Messages.Jo()}{Resources.Messages.JP()}{panTab}{Resources.Messages.Jp()}";
        }
        private static (string BestChallan, double Similarity) FindBestMatch(string detailSectionDetails, List<string> challanAssessYears)
        {
            // Blank text or an empty candidate list returns the fallback text with similarity 0.
            if (string.IsNullOrWhiteSpace(detailSectionDetails) || challanAssessYears.Count == 0)
            {
                return (Resources.Messages.s(), 0.0);
            }
            var best = Resources.Messages.s();
            var bestSimilarity = 0.0;
            var bestCount = 0;
            foreach (var candidate in challanAssessYears)
            {
                var score = ScoreTokenMatch(detailSectionDetails, candidate);
                var similarity = score.Similarity;
                var matchCount = score.MatchCount;
                // Higher similarity wins. An equal, positive similarity with more matched tokens
                // also wins. On a full tie the earlier candidate stays, and if every score is 0
                // the fallback text is returned.
                if (similarity > bestSimilarity || similarity == bestSimilarity && similarity > 0 && matchCount > bestCount)
                {
                    bestSimilarity = similarity;
                    best = candidate;
                    bestCount = matchCount;
                }
            }
            return (best, bestSimilarity);
        }
        /// <summary>Scores how closely two texts agree: (share of the second text's tokens found in the
        /// first text, count of those tokens found). Tokens of four characters or more also match
        /// when one contains the other.</summary>
        private static (double Similarity, int MatchCount) ScoreTokenMatch(string text, string usedAssessYear)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(usedAssessYear))
            {
                return (0.0, 0);
            }
            List<string> textTokens, otherTokens;
            // The single bar evaluates both operands, so both token lists are always built before
            // the empty check.
            if ((otherTokens = Tokenize(usedAssessYear)).Count == 0 | (textTokens = Tokenize(text)).Count == 0)
            {
                return (0.0, 0);
            }
            int matches = 0;
            // Each token of the second text counts at most once, because the inner loop breaks on
            // the first hit. Example: tokens ABCD and XY against ABCDE count one match, ABCD being
            // contained in ABCDE, which gives (0.5, 1).
            foreach (string other in otherTokens)
            {
                foreach (string token in textTokens)
                {
                    if (token == other)
                    {
                        matches++;
                        break;
                    }
                    if (other.Length >= 4 && token.Length >= 4)
                    {
                        if (token.Contains(other) || other.Contains(token))
                        {
                            matches++;
                            break;
                        }
                    }
                }
            }
            // Here otherTokens is non-empty, so the ratio lies between 0 and 1.
            return (otherTokens.Count > 0 ? (double)matches / otherTokens.Count : 0.0, matches);
        }
        public static double ScoreSimilarity(string statement, string book) => ScoreTokenMatch(statement, book).Similarity;
        /// <summary>
        /// Text is upper-cased invariantly and split on the listed separators, empty pieces are
        /// dropped, and the rest is kept only where IsToken holds.
        /// </summary>
        private static List<string> Tokenize(string text) => [.. text.ToUpperInvariant().Split([' ', '-', '/', '_', '.', ',', '&', '@', '#'], StringSplitOptions.RemoveEmptyEntries).Where(LambdaCache.Instance.IsLongerThanTwo)];
        /// <summary>
        /// Normalizes a date string using the known date formats, falling back to a general parse.
        /// </summary>
        public static string NormalizeDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return Resources.Messages.s();
            }
            // The JQ pattern is stripped first, then CleanupRegex runs on the trimmed result.
            text = Regex.Replace(text.Trim(), Resources.Messages.JQ(), Resources.Messages.s());
            text = CleanupRegex.Replace(text.Trim(), Resources.Messages.s());

            // Formats are tried in list order and the first exact parse wins, so a string valid in
            // two formats takes the earlier one.
            foreach (var format in DateFormats)
            {
                if (DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
                {
                    return result.ToString(Resources.Messages.BU(), CultureInfo.InvariantCulture);
                }
            }
            // The general parse uses the current culture, unlike the exact formats. Text that
            // fails both is returned cleaned but unchanged.
            if (DateTime.TryParse(text, out var general))
            {
                return general.ToString(Resources.Messages.BU(), CultureInfo.InvariantCulture);
            }
            return text;
        }
        /// <summary>
        /// Converts a normalized date string back to its display format.
        /// </summary>
        private static string ReformatDate(string text)
        {
            // This reverses NormalizeDate: BU text becomes BB text, and anything else passes
            // through untouched.
            if (DateTime.TryParseExact(text, Resources.Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
            {
                return result.ToString(Resources.Messages.BB());
            }
            return text;
        }
        /// <summary>Parses an amount string, ignoring any sign marker.</summary>
        private static double ParseAmount(string text) => ParseAmountWithSign(text, out _);
        /// <summary>Parses an amount string and reports a sign marker when present.</summary>
        /// <param name="text">The raw amount text.</param>
        /// <param name="sign">-1 for a debit marker, 1 for another marker, 0 when there is none.</param>
        /// <returns>The parsed amount without the marker, or 0 when it cannot be parsed.</returns>
        private static double ParseAmountWithSign(string text, out int sign)
        {
            sign = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0.0;
            }
            // Eg text is removed, non-breaking spaces become spaces and currency symbols are
            // stripped. Trailing asterisks, hashes and whitespace are then trimmed before the
            // marker search.
            text = CurrencySymbolRegex.Replace(text.Replace(Resources.Messages.Eg(), Resources.Messages.s()).Replace('\u00A0', ' '), Resources.Messages.s()).TrimEnd().TrimEnd('*', '#').TrimEnd();
            var match = MiddlePattern.Match(text);
            if (match.Success)
            {
                // A marker group starting with Jq, ignoring case, gives -1; any other marker gives
                // 1. The marker is cut out so only the number is parsed.
                sign = match.Groups[1].Value.StartsWith(Resources.Messages.Jq(), StringComparison.OrdinalIgnoreCase) ? -1 : 1;
                text = text.Remove(match.Index, match.Length);
            }
            // NumberStyles.Any with the invariant culture accepts forms such as thousands
            // separators and parentheses. A failed parse returns 0, indistinguishable from a real
            // zero.
            return double.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : 0.0;
        }
        /// <summary>
        /// Resolves a sign marker to -1 for debit, 1 for credit and 0 for unmarked values.
        /// </summary>
        private static int ClassifySign(string text)
        {
            // Null is treated as the fallback text. The marker is upper-cased and stripped of the
            // JR pattern before the prefix tests.
            var marker = Regex.Replace((text ?? Resources.Messages.s()).ToUpperInvariant(), Resources.Messages.JR(), Resources.Messages.s());
            // Debit tests run before credit tests, so a marker fitting both is classed as -1.
            if (marker.StartsWith(Resources.Messages.eO()) || marker == Resources.Messages.Jq() || marker.StartsWith(Resources.Messages.em()) || marker.StartsWith(Resources.Messages.Gv()))
            {
                return -1;
            }
            if (marker.StartsWith(Resources.Messages.cF()) || marker == Resources.Messages.ir() || marker.StartsWith(Resources.Messages.eo()) || marker.StartsWith(Resources.Messages.Gy()))
            {
                return 1;
            }
            return 0;
        }
        /// <summary>Formats a cell value as invariant text.</summary>
        private static string ToInvariantString(object? value) => value switch
        {
            null or DBNull => Resources.Messages.s(),
            string text => text,
            DateTime date => date.ToString(Resources.Messages.Bs(), CultureInfo.InvariantCulture),
            double number => number.ToString(Resources.Messages.Jr(), CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => (value.ToString() ?? Resources.Messages.s())
        };
        /// <summary>Safely reads a string property from a JSON element</summary>
        private static string GetStringProperty(JsonElement element, string name)
        {
            // A JSON null yields the fallback text. Other non-string kinds make GetString throw.
            if (element.TryGetProperty(name, out var val))
            {
                return val.GetString() ?? Resources.Messages.s();
            }
            return Resources.Messages.s();
        }
        /// <summary>Safely reads a numeric/string property from a JSON element as double</summary>
        private static double GetNumberProperty(JsonElement element, string name)
        {
            if (!element.TryGetProperty(name, out var val))
            {
                return 0.0;
            }
            // Numbers are read directly. Otherwise the value is read as a string with Eg removed
            // and parsed invariantly, and unparsable text gives 0. Non-string, non-number kinds
            // make GetString throw.
            if (val.ValueKind == JsonValueKind.Number)
            {
                return val.GetDouble();
            }
            return double.TryParse(val.GetString()?.Replace(Resources.Messages.Eg(), Resources.Messages.s()) ?? Resources.Messages.s(), NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : 0.0;
        }
    }
}
