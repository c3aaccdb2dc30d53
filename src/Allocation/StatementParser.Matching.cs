/*
 * Matches a usage report's Owner text against filters, an index of entries, a category group and
 * amount-keyed ledger records, returning a resolved name with a message, or nothing.
 * MatchCandidates scores filters by contiguous runs of whole tokens, while MatchFromIndex gathers
 * index entries by prefix and code and ranks them with the fuzzy comparisons in FindWindowMatch,
 * CompareTokens, ScoreAgainstAlias and BoundedEditDistance. MatchAddress tries pattern rules,
 * labels, markers and item names in a fixed order. ChainAddresses reorders reports inside each
 * Code group so that each record's opening balance follows the previous record's closing balance.
 * Throughout, a report counts as tax when Tax > 0, and that choice selects which flag, pattern or
 * dictionary applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using App.Accounting;
using App.Strings;

namespace Allocation;

public static partial class StatementParser
{
    /// <summary>
    /// The tuple is (resolved name, its score, message, message score, tied names). A single best
    /// flagged account fills only the first two slots. Ambiguity fills the last three. An unflagged
    /// best fills the message and score only. All slots are null or zero when there are no tokens,
    /// no filters or no scored filter.
    /// </summary>
    private static (string?, int, string?, int, List<string>?) MatchCandidates(UsageReport report,
        List<ReportFilter> filters)
    {
        if (report == null || filters == null || filters.Count == 0)
            return (null, 0, null, 0, null);

        // isTax chooses the flag that marks a preferred candidate: IncludeDebits for tax reports
        // and IncludeVoided otherwise.
        bool isTax = report.Tax > 0d;
        List<string> tokens = FilterTokens(report.Owner);
        if (tokens.Count == 0)
            return (null, 0, null, 0, null);

        // The set lets CountMatchingTokens test a concatenated filter name against single tokens
        // without scanning the list.
        var tokenSet = new HashSet<string>(tokens, StringComparer.Ordinal);
        var scored = new List<(ReportFilter Filter, int Score, bool Flag)>();
        foreach (ReportFilter filter in filters)
        {
            if (TitlesEqual(filter.Account, report.Reference)) continue;
            // The score is the word count of Account or Category when that text occurs as a
            // contiguous run in the tokens, whichever is larger. For example, an Account that
            // splits into three words found in order scores 3.
            int score = Math.Max(CountMatchingTokens(filter.Account, tokens, tokenSet),
                CountMatchingTokens(filter.Category, tokens, tokenSet));
            if (score == 0) continue;
            // For tax reports, a filter without IncludeDebits but with an identifier is dropped
            // completely, not kept as an unflagged candidate.
            if (isTax && !filter.IncludeDebits && HasIdentifier(filter)) continue;
            scored.Add((filter, score, isTax ? filter.IncludeDebits : filter.IncludeVoided));
        }

        if (scored.Count == 0)
            return (null, 0, null, 0, null);

        // Flagged candidates take precedence over unflagged ones. Only the top flagged score
        // counts, and account names are de-duplicated case-insensitively.
        var flagged = scored.Where(s => s.Flag).ToList();
        if (flagged.Count > 0)
        {
            int bestScore = flagged.Max(s => s.Score);
            List<string> names = flagged
                .Where(s => s.Score == bestScore)
                .Select(s => s.Filter.Account)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // With more than one tied name, the message shows at most the first three, but the
            // full list is returned in the fifth slot.
            if (names.Count == 1)
                return (names[0], bestScore, null, 0, null);
            return (null, 0,
                StringTable.CachedString513() + string.Join(StringTable.CachedString433(), names.Take(3)) +
                StringTable.CachedString514(), bestScore, names);
        }

        // OrderByDescending is stable, so among equal scores the filter that appears first in the
        // input list is the one reported.
        var best = scored.OrderByDescending(s => s.Score).First();
        string state = best.Filter.IncludeDebits ? StringTable.CachedString516() : StringTable.CachedString515();
        return (null, 0,
            StringTable.CachedString517() + best.Filter.Account + StringTable.CachedString433() + state +
            StringTable.CachedString518() + (isTax ? StringTable.CachedString520() : StringTable.CachedString519()) +
            StringTable.CachedString521(), best.Score, null);
    }

    /// <summary>
    /// Groups are emitted in ordinal order of Code, and each group keeps its input order unless
    /// BuildChain finds a chain. Every input report appears exactly once in the result.
    /// </summary>
    public static List<UsageReport> ChainAddresses(IEnumerable<UsageReport> reports)
    {
        var result = new List<UsageReport>();
        foreach (var group in reports
                     .Select((report, position) => (Report: report, Position: position))
                     .GroupBy(x => x.Report.Code)
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            List<UsageReport> ordered = group.OrderBy(x => x.Position).Select(x => x.Report).ToList();
            result.AddRange(BuildChain(ordered) ?? ordered);
        }
        return result;
    }

    /// <summary>
    /// Amounts are compared in whole cents. Closing is Balance, and opening is derived as Balance +
    /// Tax - Total. For example, Balance 150.00, Tax 20.00 and Total 70.00 give an opening of 10000
    /// cents, so this record follows one that closed at 10000. A group of fewer than two records,
    /// or one containing any zero Balance, returns null.
    /// </summary>
    private static List<UsageReport>? BuildChain(List<UsageReport> records)
    {
        if (records.Count < 2 || records.Any(r => r.Balance == 0d))
            return null;

        List<long> closing = records.Select(r => (long)Math.Round(r.Balance * 100d)).ToList();
        List<long> opening = records.Select(r => (long)Math.Round((r.Balance + r.Tax - r.Total) * 100d)).ToList();

        // A start is a record whose opening matches no other record's closing, and there must be
        // exactly one start.
        List<int> starts = Enumerable.Range(0, records.Count)
            .Where(i => !Enumerable.Range(0, records.Count).Any(j => j != i && closing[j] == opening[i]))
            .ToList();
        if (starts.Count != 1)
            return null;

        var used = new bool[records.Count];
        var chain = new List<UsageReport>(records.Count);
        int index = starts[0];
        while (true)
        {
            used[index] = true;
            chain.Add(records[index]);
            if (chain.Count == records.Count)
                return chain;

            // The next record must be the only unused record whose opening equals the current
            // closing. A gap or a fork returns null. The loop ends because each step marks one
            // more record as used.
            List<int> next = Enumerable.Range(0, records.Count)
                .Where(j => !used[j] && opening[j] == closing[index])
                .ToList();
            if (next.Count != 1)
                return null;
            index = next[0];
        }
    }

    private static string ExpandAbbreviation(string word)
    {
        return AbbreviationMap.TryGetValue(word, out string? expanded) ? expanded : word;
    }

    /// <summary>
    /// Only uppercase A, E, I, O and U return true; lowercase vowels return false.
    /// </summary>
    private static bool IsVowel(char letter)
    {
        switch (letter)
        {
            case 'A':
            case 'E':
            case 'I':
            case 'O':
            case 'U':
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Each name is added with all three flags set. Each filter is added twice under its Account:
    /// once with the Account text and once with the Category text, both carrying the filter's
    /// IncludeDebits and IncludeVoided values. The holder is passed by ref so that AddEntry can
    /// update the shared Index.
    /// </summary>
    private static Index BuildLookupIndex(List<string> names, List<ReportFilter> filters)
    {
        var holder = new ItemHolder { Item = new Index() };
        if (names != null)
        {
            foreach (string name in names)
                AddEntry(name, name, true, true, true, ref holder);
        }
        if (filters != null)
        {
            foreach (ReportFilter filter in filters)
            {
                AddEntry(filter.Account, filter.Account, false, filter.IncludeDebits, filter.IncludeVoided, ref holder);
                AddEntry(filter.Account, filter.Category, false, filter.IncludeDebits, filter.IncludeVoided, ref holder);
            }
        }
        return holder.Item;
    }

    private static (string, string)? MatchFromIndex(UsageReport report, Index index)
    {
        List<string> tokens = FilterTokens(report.Owner);
        if (tokens.Count == 0)
            return null;

        // Expanded tokens drive the prefix lookup and the window comparison. The raw tokens drive
        // the code lookup, the alias scoring and the matched text shown in the message.
        List<string> expanded = tokens.Select(ExpandAbbreviation).ToList();
        bool isTax = report.Tax > 0d;
        var candidates = new HashSet<Entry>();
        foreach (string token in expanded)
        {
            // Only tokens of four or more characters consult byPrefix, and only tokens of ten or
            // more characters consult byCode, keyed on their first four characters.
            if (token.Length >= 4 && index.byPrefix.TryGetValue(token, out List<Entry>? entries))
                candidates.UnionWith(entries);
        }
        foreach (string token in tokens)
        {
            if (token.Length >= 10 && index.byCode.TryGetValue(token.Substring(0, 4), out List<Entry>? entries))
                candidates.UnionWith(entries);
        }
        if (candidates.Count == 0)
            return null;

        // A lower score is better. On equal scores, an entry with more parts replaces the current
        // best. Entries that tie on both score and part count accumulate in best.
        int bestScore = int.MaxValue;
        int bestLength = 0;
        var best = new List<(Entry Entry, string? Matched)>();
        foreach (Entry entry in candidates)
        {
            // An entry stays in play only if isHeader is set or, for tax reports, isFooter, and
            // otherwise isTotal.
            if (!entry.isHeader && !(isTax ? entry.isFooter : entry.isTotal)) continue;
            if (TitlesEqual(entry.text, report.Reference)) continue;

            int score = FindWindowMatch(entry, tokens, expanded, out string? matched);
            if (score < 0) continue;
            if (score < bestScore || score == bestScore && entry.parts.Length > bestLength)
            {
                bestScore = score;
                bestLength = entry.parts.Length;
                best.Clear();
            }
            if (score == bestScore && entry.parts.Length == bestLength)
                best.Add((entry, matched));
        }

        // All best entries must share one text, compared case-insensitively. An empty best list
        // gives a count of 0 and therefore returns null.
        if (best.Select(b => b.Entry.text).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
            return null;

        var winner = best[0];
        return (winner.Entry.text,
            StringTable.CachedString522() + winner.Matched + StringTable.CachedString523() + winner.Entry.key);
    }

    /// <summary>
    /// A window as wide as entry.parts slides over the expanded tokens. A window is accepted only
    /// when every part compares non-negative, the summed cost is at most 2, and at least one part
    /// of four or more characters matches exactly. Afterwards, long raw tokens scored against the
    /// entry's aliases can replace the result when they score strictly lower. The method returns -1
    /// when nothing qualifies.
    /// </summary>
    private static int FindWindowMatch(Entry entry, List<string> tokens, List<string> expanded, out string? matched)
    {
        matched = null;
        int best = -1;
        int width = entry.parts.Length;
        for (int start = 0; start + width <= expanded.Count; start++)
        {
            int total = 0;
            bool ok = true;
            bool exact = false;
            for (int i = 0; i < width && ok; i++)
            {
                int cost = CompareTokens(entry.parts[i], expanded[start + i], i == width - 1);
                if (cost < 0)
                {
                    ok = false;
                }
                else
                {
                    total += cost;
                    exact |= cost == 0 && entry.parts[i].Length >= 4;
                }
            }
            if (ok && exact && total <= 2 && (best < 0 || total < best))
            {
                best = total;
                // The matched text is joined from the raw tokens, not the expanded ones.
                matched = string.Join(StringTable.DecodedString37(), tokens.GetRange(start, width));
            }
        }

        foreach (string token in tokens)
        {
            if (token.Length < 10) continue;
            int score = ScoreAgainstAlias(entry, token);
            if (score >= 0 && (best < 0 || score < best))
            {
                best = score;
                matched = token;
            }
        }
        return best;
    }

    /// <summary>
    /// Costs are 0 for an exact match and -1 when either word is shorter than four characters or
    /// the first letters differ. A truncated last word costs 1: for example, "SERVICES" against
    /// "SERV" has an expected length of 8 or more and a gap of at least 2. Everything else goes to
    /// the edit check, with a limit of 2 when the longer word has eight or more characters and 1
    /// otherwise.
    /// </summary>
    private static int CompareTokens(string expected, string actual, bool isLast)
    {
        if (expected == actual)
            return 0;
        if (expected.Length < 4 || actual.Length < 4 || expected[0] != actual[0])
            return -1;
        if (isLast && expected.Length >= 6 && expected.Length - actual.Length >= 2 &&
            expected.StartsWith(actual, StringComparison.Ordinal))
            return 1;
        // For example, "WIDGETS" against "WIGDETS" is a single adjacent swap, costing 1 against a
        // limit of 1.
        return BoundedEditDistance(expected, actual, Math.Max(expected.Length, actual.Length) >= 8 ? 2 : 1);
    }

    /// <summary>
    /// Both the normalized and the compact form are tried. An alias must be at least ten characters
    /// long and share the token's first character. A prefix token costs 1 when it covers at least
    /// 70% of the alias: a 9-character token against a 12-character alias gives 90 &gt;= 84.
    /// </summary>
    private static int ScoreAgainstAlias(Entry entry, string token)
    {
        int best = -1;
        foreach (string alias in new[] { entry.normalized, entry.compact })
        {
            if (alias.Length < 10 || alias[0] != token[0]) continue;
            int score = alias == token
                ? 0
                : alias.StartsWith(token, StringComparison.Ordinal) && token.Length * 10 >= alias.Length * 7
                    ? 1
                    : BoundedEditDistance(alias, token, alias.Length >= 12 ? 2 : 1);
            if (score >= 0 && (best < 0 || score < best))
                best = score;
        }
        return best;
    }

    /// <summary>
    /// This is not a general edit distance. For unequal lengths, only insertions count: the shorter
    /// string must be a subsequence of the longer one, and the cost is the length gap. For equal
    /// lengths, each mismatch must be an adjacent swap or, in strings of seven or more characters,
    /// a vowel-for-vowel substitution. For example, "MARKETING" against "MERKETING" costs 1.
    /// </summary>
    private static int BoundedEditDistance(string first, string second, int limit)
    {
        int lengthGap = Math.Abs(first.Length - second.Length);
        if (lengthGap > limit)
            return -1;

        if (lengthGap > 0)
        {
            string longer = first.Length > second.Length ? first : second;
            string shorter = first.Length > second.Length ? second : first;
            // When the longer string only extends the shorter one, the result is -1, so
            // truncations succeed only through the prefix rules in CompareTokens and
            // ScoreAgainstAlias.
            if (longer.StartsWith(shorter, StringComparison.Ordinal))
                return -1;

            // A greedy subsequence scan: "COMPNY" inside "COMPANY" finds all six letters in order,
            // so it costs the gap of 1.
            int found = 0;
            foreach (char letter in longer)
            {
                if (found < shorter.Length && shorter[found] == letter)
                    found++;
            }
            return found == shorter.Length ? lengthGap : -1;
        }

        int edits = 0;
        for (int i = 0; i < first.Length; i++)
        {
            if (first[i] == second[i]) continue;
            // A swapped pair counts as one edit, and i skips the second character of the pair.
            if (i + 1 < first.Length && first[i] == second[i + 1] && first[i + 1] == second[i])
            {
                edits++;
                i++;
            }
            else if (first.Length >= 7 && IsVowel(first[i]) && IsVowel(second[i]))
            {
                edits++;
            }
            else
            {
                return -1;
            }
        }
        return edits > limit ? -1 : edits;
    }

    /// <summary>
    /// The stages run in this order: the address patterns resolve straight to a group tag, then
    /// labels, then the phrase gate, then markers, then whole-word item names, then a lone item,
    /// and finally a null name with a message. Null is returned for missing input, when no items
    /// remain after excluding the reference, or when the gate fails.
    /// </summary>
    public static (string?, string)? MatchAddress(UsageReport report, CategoryGroup group,
        IReadOnlyList<string>? knownNames = null)
    {
        if (group == null || report == null || string.IsNullOrWhiteSpace(report.Owner))
            return null;

        string name = report.Owner.ToUpperInvariant();
        bool isTax = report.Tax > 0d;
        if ((isTax
                ? NumericAddressPattern.IsMatch(name)
                : AlphaAddressPattern.IsMatch(name) && !ExclusionPattern.IsMatch(name)) &&
            !name.Contains(StringTable.CachedString512()) && !MarkerPattern.IsMatch(name) &&
            !ExcludedAddressPattern.IsMatch(name))
        {
            // A single tag is used even if it is blank. Otherwise the first non-blank tag is used,
            // or null when there is none.
            string? tag = group.Tags.Count == 1
                ? group.Tags[0]
                : group.Tags.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
            string kind = isTax ? StringTable.CachedString525() : StringTable.CachedString524();
            return tag != null
                ? (tag, StringTable.CachedString528() + kind + StringTable.CachedString529() + tag)
                : (null, StringTable.CachedString526() + kind + StringTable.CachedString527());
        }

        List<CategoryItem> items = group.Items.Where(item => !TitlesEqual(item.Name, report.Reference)).ToList();
        if (items.Count == 0)
            return null;

        // Each regex match in the uppercase owner is a label. An item counts as labelled when its
        // uppercase name contains any label, and exactly one labelled item resolves the match
        // before the phrase gate is checked.
        List<string> labels = Regex.Matches(name, StringTable.CachedString530()).Cast<Match>().Select(m => m.Value).ToList();
        List<CategoryItem> labelled = items
            .Where(item => labels.Any(label => item.Name.ToUpperInvariant().Contains(label)))
            .ToList();
        if (labelled.Count == 1)
            return (labelled[0].Name, StringTable.CachedString531() + labelled[0].Name + StringTable.CachedString532());

        List<string> phrases = FilterTokens(group.Name).Where(word => !ExclusionPattern.IsMatch(word)).ToList();
        List<string> terms = FilterTokens(report.Owner).Where(word => !ExclusionPattern.IsMatch(word)).ToList();
        // phraseFound needs at least two group-name words of two or more characters, with the
        // whole filtered group name appearing as a contiguous run of owner terms. Math.Max keeps
        // the range empty when there are fewer terms than phrase words.
        bool phraseFound = phrases.Count(word => word.Length >= 2) >= 2 &&
                           Enumerable.Range(0, Math.Max(0, terms.Count - phrases.Count + 1))
                               .Any(offset => phrases.Select((phrase, i) => terms[offset + i] == phrase).All(hit => hit));
        // A phrase hit is cancelled when ContainsSequence finds a known name among the owner words
        // outside the phrase.
        if (phraseFound && knownNames != null && ContainsSequence(terms, phrases, knownNames))
            phraseFound = false;
        // Without a phrase hit, the exclusion pattern must match the owner for matching to
        // continue, and how records which of the two paths was taken.
        if (!phraseFound && !ExclusionPattern.IsMatch(name))
            return null;

        string how = phraseFound ? StringTable.CachedString534() : StringTable.CachedString533();
        foreach (Match marker in MarkerPattern.Matches(name))
        {
            // The first marker whose aliases pick out exactly one item wins. Markers with no hit
            // or several hits fall through to the next marker.
            if (!MarkerAliases.TryGetValue(marker.Groups[1].Value, out string[]? keywords)) continue;
            List<CategoryItem> hits = items
                .Where(item => keywords.Any(keyword => ContainsWholeWord(item.Name.ToUpperInvariant(), keyword)))
                .ToList();
            if (hits.Count == 1)
                return (hits[0].Name,
                    StringTable.CachedString528() + how + StringTable.CachedString535() + marker.Groups[1].Value +
                    StringTable.CachedString536() + hits[0].Name + StringTable.CachedString537());
        }

        List<CategoryItem> named = items
            .Where(item => ContainsWholeWord(name, item.Name.ToUpperInvariant()))
            .ToList();
        if (named.Count == 1)
            return (named[0].Name,
                StringTable.CachedString528() + how + StringTable.CachedString538() + named[0].Name +
                StringTable.CachedString537());

        // A lone remaining item is returned even without any name evidence.
        if (items.Count == 1)
            return (items[0].Name,
                StringTable.CachedString528() + how + StringTable.CachedString508() + items[0].Name +
                StringTable.CachedString539());

        return (null, StringTable.CachedString540());
    }

    /// <summary>
    /// Terms are split into segments around each non-overlapping occurrence of the phrase, scanning
    /// left to right, and empty segments are dropped. For example, terms [A, B, P, Q] with phrase
    /// [P, Q] leave the segment [A, B]. A known name with at least two words of two or more
    /// characters matches if it occurs contiguously inside one segment, or if its concatenation of
    /// eight or more characters equals a single term.
    /// </summary>
    private static bool ContainsSequence(List<string> terms, List<string> phrase, IReadOnlyList<string> knownNames)
    {
        var segments = new List<List<string>> { new List<string>() };
        int position = 0;
        while (position < terms.Count)
        {
            if (position + phrase.Count <= terms.Count &&
                phrase.Select((word, i) => terms[position + i] == word).All(hit => hit))
            {
                segments.Add(new List<string>());
                position += phrase.Count;
                continue;
            }
            segments[segments.Count - 1].Add(terms[position++]);
        }

        segments.RemoveAll(segment => segment.Count == 0);
        if (segments.Count == 0)
            return false;

        foreach (string known in knownNames)
        {
            List<string> words = FilterTokens(known).Where(word => !ExclusionPattern.IsMatch(word)).ToList();
            if (words.Count(word => word.Length >= 2) < 2) continue;

            string joined = string.Concat(words);
            foreach (List<string> segment in segments)
            {
                for (int offset = 0; offset + words.Count <= segment.Count; offset++)
                {
                    if (words.Select((word, i) => segment[offset + i] == word).All(hit => hit))
                        return true;
                }
                if (joined.Length >= 8 && segment.Contains(joined))
                    return true;
            }
        }
        return false;
    }

    private static (string, string)? MatchByCode(UsageReport report,
        Dictionary<long, List<AccountRecord>> debits, Dictionary<long, List<AccountRecord>> credits)
    {
        bool isTax = report.Tax > 0d;
        // The amount is taken in cents from Tax for tax reports and from Total otherwise, so 12.50
        // becomes 1250. It is looked up in debits or credits respectively.
        long cents = (long)Math.Round((isTax ? report.Tax : report.Total) * 100d);
        if (cents <= 0L || !(isTax ? debits : credits).TryGetValue(cents, out List<AccountRecord>? records))
            return null;

        List<AccountRecord> eligible = records.Where(r => !TitlesEqual(r.PartyName, report.Reference)).ToList();
        List<string> names = eligible.Select(r => r.PartyName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // After excluding the report's own reference, the records must name exactly one party,
        // compared case-insensitively. The ledger comes from the first record with that name.
        if (names.Count != 1)
            return null;

        return (names[0],
            eligible.First(r => string.Equals(r.PartyName, names[0], StringComparison.OrdinalIgnoreCase)).LedgerName);
    }

    private static bool IsLargeNonRoundNumber(double value)
    {
        // This is true for amounts of at least 1000 that are not whole hundreds: 1234.00 gives
        // 123400 % 10000 = 3400, which is true, while 1500.00 gives a remainder of 0, which is
        // false.
        return value >= 1000d && Math.Round(value * 100d) % 10000d != 0d;
    }

    /// <summary>
    /// The text needs at least two words of three or more characters. It scores its word count when
    /// the words occur contiguously in tokens, or when their concatenation of at least eight
    /// characters equals one token, as with two words joined into a single 9-character token.
    /// Otherwise it scores 0.
    /// </summary>
    private static int CountMatchingTokens(string text, List<string> tokens, HashSet<string> tokenSet)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;

        List<string> words = FilterTokens(text);
        if (words.Count(word => word.Length >= 3) < 2)
            return 0;

        for (int start = 0; start + words.Count <= tokens.Count; start++)
        {
            bool match = true;
            for (int i = 0; i < words.Count && match; i++)
                match = tokens[start + i] == words[i];
            if (match)
                return words.Count;
        }

        string joined = string.Concat(words);
        if (joined.Length < 8 || !tokenSet.Contains(joined))
            return 0;
        return words.Count;
    }

    public static string ResolveLocality(string text, List<string> candidates)
    {
        // Only the first element of FindBestMatch's result is returned.
        return FindBestMatch(text, candidates).Item1;
    }
}
