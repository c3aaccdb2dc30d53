/*
 * Matches one entry against candidate names and builds a reason message, and separately reorders
 * entries into chains. PickMatchByDescription scores identified items against the words of
 * entry.C(), by whole name first and by prefix second. BuildIndex, MatchIndexed and
 * MatchTokenSequence do the same against a token and prefix index, and ScoreEntryAt,
 * CompareTokens, ScoreEntry and EditDistance allow small spelling differences. ResolveAddress
 * picks a lexicon entry by patterns, exact phrases, aliases, mentions or a sole remaining
 * candidate. Every matcher skips candidates equal to the entry's own e(), and it returns null or a
 * null name when the choice is not unique.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WebHost;

namespace Reconciliation;

public static partial class Reconciler
{
    /// <summary>
    /// The tuple holds the chosen name and its score, or else a reason message with the best score
    /// and, when ambiguous, the tied names; the last flag tells whether the chosen match came only
    /// from the prefix fallback.
    /// </summary>
    private static (string, int, string, int, List<string>, bool) PickMatchByDescription(LedgerEntry entry, List<Identified> identified)
    {
        if (entry == null || identified == null || identified.Count == 0)
        {
            return (null, 0, null, 0, null, false);
        }

        // A zero or negative D() is treated as not credit.
        bool isCredit = entry.D() > 0d;
        List<string> words = GetWordList(entry.C());
        if (words.Count == 0)
        {
            return (null, 0, null, 0, null, false);
        }

        HashSet<string> wordSet = new HashSet<string>(words, StringComparer.Ordinal);
        List<string> allWords = EnumerateWords(entry.C()).ToList();
        List<(Identified Item, int Score, bool Flag, bool Loose)> scored = new List<(Identified Item, int Score, bool Flag, bool Loose)>();
        foreach (Identified item in identified)
        {
            if (SameTextIgnoreCase(item.Name, entry.e()))
            {
                continue;
            }

            // Both A() and a() are tried and the higher score counts; the prefix score is tried
            // only when neither text matches by name, and any score it gives marks the candidate
            // loose.
            int score = Math.Max(ScoreNameMatch(item.Name, words, wordSet, allWords), ScoreNameMatch(item.GetAlias(), words, wordSet, allWords));
            bool loose = false;
            if (score == 0)
            {
                score = Math.Max(ScorePrefixMatch(item.Name, words), ScorePrefixMatch(item.GetAlias(), words));
                loose = score > 0;
            }

            if (score == 0)
            {
                continue;
            }

            // For credits, an item is kept only if b() is set or HasIdentifiedTitle fails; for
            // other entries every scored item is kept. Flag is b() for credits and C() otherwise.
            if (!isCredit || item.b() || !HasIdentifiedTitle(item))
            {
                scored.Add((item, score, isCredit ? item.b() : item.C(), loose));
            }
        }

        if (scored.Count == 0)
        {
            return (null, 0, null, 0, null, false);
        }

        List<(Identified Item, int Score, bool Flag, bool Loose)> flagged = scored.Where(c => c.Flag).ToList();
        if (flagged.Count > 0)
        {
            // Only flagged items can give a match; a unique best name wins, while a tie between
            // different names returns the first three names in the message and the full list for
            // the caller.
            int bestScore = flagged.Max(c => c.Score);
            List<string> names = flagged.Where(c => c.Score == bestScore).Select(c => c.Item.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (names.Count == 1)
            {
                return (names[0], bestScore, null, 0, null, flagged.First(c => c.Score == bestScore).Loose);
            }

            return (null, 0, Resources.Messages.HZ() + string.Join(Resources.Messages.fp(), names.Take(3)) + Resources.Messages.Hz(), bestScore, names, false);
        }

        (Identified Item, int Score, bool Flag, bool Loose) top = scored.OrderByDescending(c => c.Score).First();
        string kind = top.Item.b() ? Resources.Messages.ha() : Resources.Messages.hA();
        string message = Resources.Messages.hB() + top.Item.Name + Resources.Messages.fp() + kind + Resources.Messages.hb()
            + (isCredit ? Resources.Messages.hc() : Resources.Messages.hC()) + Resources.Messages.hD();
        return (null, 0, message, top.Score, null, false);
    }

    public static List<LedgerEntry> GroupAndChain(IEnumerable<LedgerEntry> entries)
    {
        List<LedgerEntry> result = new List<LedgerEntry>();
        // Groups are emitted in ordinal order of e(), and within a group the original input order
        // is kept, which is what GetSingleValue sees.
        foreach (IGrouping<string, (LedgerEntry Entry, int Index)> group in entries.Select((c, i) => (Entry: c, Index: i)).GroupBy(c => c.Entry.e()).OrderBy(c => c.Key, StringComparer.Ordinal))
        {
            List<LedgerEntry> ordered = group.OrderBy(c => c.Index).Select(c => c.Entry).ToList();
            // A null from GetSingleValue means no unique chain exists, so the group is emitted
            // unchanged.
            result.AddRange(GetSingleValue(ordered) ?? ordered);
        }
        return result;
    }

    /// <summary>
    /// Returns the entries ordered so that each entry's closing balance equals the next entry's
    /// opening balance (d() − D() + c()), both in cents, or null when that order is not unique. For
    /// example, (opening, closing) pairs (100,150), (150,120), (120,200) start at the first, whose
    /// 100 is no entry's closing balance, and then follow 150 and 120.
    /// </summary>
    private static List<LedgerEntry> GetSingleValue(List<LedgerEntry> entries)
    {
        // Single entries and any group where an entry has a zero balance are left to the caller's
        // fallback.
        if (entries.Count < 2 || entries.Any(LambdaCache.Instance.HasZeroBalance))
        {
            return null;
        }

        List<long> keys = entries.Select(LambdaCache.Instance.GetOpeningBalanceCents).ToList();
        List<long> values = entries.Select(LambdaCache.Instance.GetBalanceCents).ToList();
        // The start must be the only entry whose opening balance appears as no closing balance;
        // none, as in a cycle, or several, as in two chains, gives null.
        List<int> starts = Enumerable.Range(0, entries.Count).Where(i => !values.Contains(keys[i])).ToList();
        if (starts.Count != 1)
        {
            return null;
        }

        bool[] used = new bool[entries.Count];
        List<LedgerEntry> chain = new List<LedgerEntry>(entries.Count);
        int current = starts[0];
        while (true)
        {
            used[current] = true;
            chain.Add(entries[current]);
            if (chain.Count == entries.Count)
            {
                return chain;
            }

            // Each step needs exactly one unused entry with a matching opening; a fork or a gap before
            // every entry is placed gives null.
            List<int> next = Enumerable.Range(0, entries.Count).Where(j => !used[j] && keys[j] == values[current]).ToList();
            if (next.Count != 1)
            {
                return null;
            }

            current = next[0];
        }
    }

    private static string Normalize(string word)
    {
        // Words not in Abbreviations are returned unchanged.
        return Abbreviations.TryGetValue(word, out string expanded) ? expanded : word;
    }

    private static bool IsVowel(char letter)
    {
        // Only uppercase letters count, so lowercase vowels never take the vowel rule in
        // EditDistance.
        return letter is 'A' or 'E' or 'I' or 'O' or 'U';
    }

    /// <summary>
    /// Names are added with all three flags true; each identified item is added twice, with A() and
    /// then a() as the second argument and A() as the first both times.
    /// </summary>
    private static RecordIndex BuildIndex(List<string> names, List<Identified> identified)
    {
        ResultHolder holder = default(ResultHolder);
        holder.Result = new RecordIndex();
        if (names != null)
        {
            foreach (string name in names)
            {
                IndexRecord(name, name, true, true, true, ref holder);
            }
        }

        if (identified != null)
        {
            foreach (Identified item in identified)
            {
                IndexRecord(item.Name, item.Name, false, item.b(), item.C(), ref holder);
                IndexRecord(item.Name, item.GetAlias(), false, item.b(), item.C(), ref holder);
            }
        }

        return holder.Result;
    }

    private static (string, string)? MatchIndexed(LedgerEntry entry, RecordIndex index)
    {
        List<string> words = GetWordList(entry.C());
        if (words.Count == 0)
        {
            return null;
        }

        // normalized keeps the same length and positions as words, so ScoreEntryAt can map a
        // window back to the raw words.
        List<string> normalized = words.Select(Normalize).ToList();

        bool isCredit = entry.D() > 0d;

        HashSet<IndexedRecord> candidates = new HashSet<IndexedRecord>();
        foreach (string word in normalized)
        {
            // Token lookup uses abbreviation-expanded words of at least four characters; prefix
            // lookup uses the raw first four characters of words of ten or more, to catch long
            // run-together or misspelt words.
            if (word.Length >= 4 && index.ByToken.TryGetValue(word, out List<IndexedRecord> byToken))
            {
                candidates.UnionWith(byToken);
            }
        }

        foreach (string word in words)
        {
            if (word.Length >= 10 && index.ByPrefix.TryGetValue(word.Substring(0, 4), out List<IndexedRecord> byPrefix))
            {
                candidates.UnionWith(byPrefix);
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        int bestScore = int.MaxValue;
        int bestLength = 0;
        List<(IndexedRecord Record, string Text)> best = new List<(IndexedRecord Record, string Text)>();
        foreach (IndexedRecord record in candidates)
        {
            // A record without HasDate must suit the direction: HasAmount for credits, IsDebit
            // otherwise.
            if (!record.HasDate)
            {
                if (!(isCredit ? record.HasAmount : record.IsDebit))
                {
                    continue;
                }
            }

            if (SameTextIgnoreCase(record.Original, entry.e()))
            {
                continue;
            }

            int score = ScoreEntryAt(record, words, normalized, out string matched);
            if (score < 0)
            {
                continue;
            }

            // Lower score wins, and on a tie the record with more tokens wins. For example, score
            // 1 with two tokens is replaced by score 1 with three tokens, while a later score 1
            // with two tokens is then ignored.
            if (score < bestScore || score == bestScore && record.Tokens.Length > bestLength)
            {
                bestScore = score;
                bestLength = record.Tokens.Length;
                best.Clear();
            }

            if (score == bestScore && record.Tokens.Length == bestLength)
            {
                best.Add((record, matched));
            }
        }

        // No candidate survived the scoring, so single distinctive tokens are tried instead.
        if (best.Count == 0)
        {
            return MatchTokenSequence(words, normalized, isCredit, entry, index);
        }

        // Tied records for different names make the match ambiguous, so nothing is returned.
        if (best.Select(c => c.Record.Original).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
        {
            return null;
        }

        var (bestRecord, bestText) = best[0];
        return (bestRecord.Original, Resources.Messages.hd() + bestText + Resources.Messages.hE() + bestRecord.Trimmed);
    }

    private static string[] TrimLeadingWords(string[] words)
    {
        // Only leading tokens of two characters or fewer are dropped; short tokens after the first
        // longer one are kept.
        return words.SkipWhile(c => c.Length <= 2).ToArray();
    }

    private static (string, string)? MatchTokenSequence(List<string> words, List<string> normalized, bool isCredit, LedgerEntry entry, RecordIndex index)
    {
        List<(IndexedRecord Record, string Word)> matches = new List<(IndexedRecord Record, string Word)>();
        foreach (string word in normalized.Distinct(StringComparer.Ordinal))
        {
            if (word.Length < 4 || !index.ByToken.TryGetValue(word, out List<IndexedRecord> records))
            {
                continue;
            }

            // A token is used only when every record under it has the same name, and only from a
            // record that begins with that token.
            if (records.Select(c => c.Original).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
            {
                continue;
            }

            IndexedRecord record = records.FirstOrDefault(c => c.Tokens.Length > 0 && c.Tokens[0] == word);
            if (record == null)
            {
                continue;
            }

            if (!record.HasDate)
            {
                if (!(isCredit ? record.HasAmount : record.IsDebit))
                {
                    continue;
                }
            }

            if (!SameTextIgnoreCase(record.Original, entry.e()))
            {
                matches.Add((record, word));
            }
        }

        // Zero or several distinct names give null, so matches[0] below always exists.
        if (matches.Select(c => c.Record.Original).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
        {
            return null;
        }

        var (match, matchedWord) = matches[0];
        // rest lists the record's remaining tokens after the leading short ones and the first real
        // token.
        string rest = string.Join(Resources.Messages.t(), TrimLeadingWords(match.Tokens).Skip(1));
        string message = Resources.Messages.he() + matchedWord + Resources.Messages.hF() + match.Trimmed + Resources.Messages.hf() + rest + Resources.Messages.Go();
        return (match.Original, message);
    }

    /// <summary>
    /// Returns the lowest total distance for any placement of the record's tokens over consecutive
    /// words, or -1; matched gets the raw words of that placement.
    /// </summary>
    private static int ScoreEntryAt(IndexedRecord record, List<string> words, List<string> normalized, out string matched)
    {
        matched = null;
        int best = -1;
        int length = record.Tokens.Length;
        for (int start = 0; start + length <= normalized.Count; start++)
        {
            int total = 0;
            bool fits = true;
            bool anchored = false;
            for (int k = 0; k < length && fits; k++)
            {
                int distance = CompareTokens(record.Tokens[k], normalized[start + k], k == length - 1);
                if (distance < 0)
                {
                    fits = false;
                }
                else
                {
                    total += distance;
                    // A placement counts only if at least one token of four or more characters
                    // matches exactly and the total distance is at most 2.
                    anchored |= distance == 0 && record.Tokens[k].Length >= 4;
                }
            }

            if (fits && anchored && total <= 2 && (best < 0 || total < best))
            {
                best = total;
                matched = string.Join(Resources.Messages.t(), words.GetRange(start, length));
            }
        }

        // Long single words are also compared with the record's whole text, and a lower score
        // there replaces the window result.
        foreach (string word in words)
        {
            if (word.Length < 10)
            {
                continue;
            }

            int score = ScoreEntry(record, word);
            if (score >= 0 && (best < 0 || score < best))
            {
                best = score;
                matched = word;
            }
        }

        return best;
    }

    /// <summary>
    /// Returns 0 for equal tokens, 1 for a cut-off last token, the EditDistance result, or -1 for
    /// no match.
    /// </summary>
    private static int CompareTokens(string expected, string actual, bool isLast)
    {
        if (expected == actual)
        {
            return 0;
        }

        if (expected.Length < 4 || actual.Length < 4 || expected[0] != actual[0])
        {
            return -1;
        }

        // Lets the last token be abbreviated. For example, SERVICES against SERV is four
        // characters short and a prefix, so it scores 1.
        if (isLast && expected.Length >= 6 && expected.Length - actual.Length >= 2 && expected.StartsWith(actual, StringComparison.Ordinal))
        {
            return 1;
        }

        // Longer tokens allow two edits and shorter ones one.
        return EditDistance(expected, actual, Math.Max(expected.Length, actual.Length) >= 8 ? 2 : 1);
    }

    private static int ScoreEntry(IndexedRecord record, string word)
    {
        int best = -1;
        foreach (string text in new string[] { record.Normalized, record.Compact })
        {
            // Whole-record texts shorter than ten characters, or with a different first letter,
            // are not compared.
            if (text.Length < 10 || text[0] != word[0])
            {
                continue;
            }

            // A prefix counts as 1 when it covers at least 70% of the text. For example, a
            // 14-character word against a 20-character text gives 140 >= 140.
            int score = text == word ? 0
                : text.StartsWith(word, StringComparison.Ordinal) && word.Length * 10 >= text.Length * 7 ? 1
                : EditDistance(text, word, text.Length >= 12 ? 2 : 1);
            if (score >= 0 && (best < 0 || score < best))
            {
                best = score;
            }
        }

        return best;
    }

    /// <summary>
    /// The distance is limited: for different lengths only deletions from the longer string are
    /// counted, and for equal lengths only adjacent swaps and, in strings of seven or more, vowel
    /// substitutions. Any other difference returns -1.
    /// </summary>
    private static int EditDistance(string first, string second, int limit)
    {
        int lengthDifference = Math.Abs(first.Length - second.Length);
        if (lengthDifference > limit)
        {
            return -1;
        }

        if (lengthDifference > 0)
        {
            string longer = first.Length > second.Length ? first : second;
            string shorter = first.Length > second.Length ? second : first;
            // A plain prefix is refused here, so truncations are scored only by the prefix rules
            // in the callers.
            if (longer.StartsWith(shorter, StringComparison.Ordinal))
            {
                return -1;
            }

            // A greedy scan checks that the shorter string is a subsequence of the longer. For
            // example, PAYMNT inside PAYMENT gives 1.
            int matchedCount = 0;
            foreach (char letter in longer)
            {
                if (matchedCount < shorter.Length && shorter[matchedCount] == letter)
                {
                    matchedCount++;
                }
            }

            return matchedCount == shorter.Length ? lengthDifference : -1;
        }

        int edits = 0;
        for (int i = 0; i < first.Length; i++)
        {
            if (first[i] == second[i])
            {
                continue;
            }

            // Swapped neighbours count as one edit and both positions are skipped. For example,
            // RECIEVE against RECEIVE differs at positions 3 and 4 and gives 1.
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

    public static (string, string)? ResolveAddress(LedgerEntry entry, MatchSetup lexicon, IReadOnlyList<string> patternGroups = null)
    {
        if (lexicon == null || entry == null || string.IsNullOrWhiteSpace(entry.C()))
        {
            return null;
        }

        string text = entry.C().ToUpperInvariant();
        bool isCredit = entry.D() > 0d;
        // Pattern test: credits need PrimaryPattern, others need PunctuationPattern without
        // ElisionPattern, and both need no Hy() text, no BreakPattern and no ExcludedPattern
        // match.
        if ((isCredit ? PrimaryPattern.IsMatch(text) : PunctuationPattern.IsMatch(text) && !ElisionPattern.IsMatch(text)) && !text.Contains(Resources.Messages.Hy())
        && !BreakPattern.IsMatch(text) && !ExcludedPattern.IsMatch(text))
        {
            // A single GroupNames element is taken as it is; otherwise the first non-blank one is used,
            // and a null name still returns a message.
            string name = lexicon.GroupNames.Count == 1 ? lexicon.GroupNames[0] : lexicon.GroupNames.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c));
            string kind = isCredit ? Resources.Messages.hg() : Resources.Messages.hG();
            return name != null
                ? (name, Resources.Messages.hI() + kind + Resources.Messages.hi() + name)
                : ((string)null, Resources.Messages.hH() + kind + Resources.Messages.hh());
        }

        List<Keyed> candidates = lexicon.CodedNames.Where(c => !SameTextIgnoreCase(c.a(), entry.e())).ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        List<string> phrases = Regex.Matches(text, Resources.Messages.hJ()).Cast<Match>().Select(c => c.Value).ToList();

        // One candidate equal to a whole phrase found by the hJ() expression wins at once; several
        // fall through to the later rules.
        List<Keyed> exact = candidates.Where(c => phrases.Contains(c.a(), StringComparer.OrdinalIgnoreCase)).ToList();
        if (exact.Count == 1)
        {
            return (exact[0].a(), Resources.Messages.hj() + exact[0].a() + Resources.Messages.hK());
        }

        List<string> ownWords = GetWordList(lexicon.Company).Where(c => c.Length > 1).ToList();
        List<string> tokens = GetWordList(entry.C()).Where(c => c.Length > 1).ToList();
        // namesSelf requires at least two words of four or more characters from lexicon.Company to
        // appear consecutively in the entry. For example, tokens X ALPHA BETA Y contain own words
        // ALPHA BETA at position 1. Math.Max keeps the range empty when the entry has fewer
        // tokens.
        bool namesSelf = ownWords.Count(c => c.Length >= 4) >= 2
        && Enumerable.Range(0, Math.Max(0, tokens.Count - ownWords.Count + 1)).Any(i => Enumerable.Range(0, ownWords.Count).All(k => tokens[i + k] == ownWords[k]));
        // A match on one of the pattern groups cancels namesSelf.
        if (namesSelf && patternGroups != null && MatchesPatternGroups(tokens, ownWords, patternGroups))
        {
            namesSelf = false;
        }
        if (!namesSelf && !ElisionPattern.IsMatch(text))
        {
            return null;
        }

        // The first alias group from a BreakPattern match that maps to exactly one candidate
        // decides the result.
        foreach (Match match in BreakPattern.Matches(text))
        {
            if (TokenAliases.TryGetValue(match.Groups[1].Value, out string[] aliases))
            {
                List<Keyed> aliased = candidates.Where(c => aliases.Contains(c.a(), StringComparer.OrdinalIgnoreCase)).ToList();
                if (aliased.Count == 1)
                {
                    return (aliased[0].a(), Resources.Messages.hI() + (namesSelf ? Resources.Messages.hL() : Resources.Messages.hk()) + Resources.Messages.eT() + match.Groups[1].Value + Resources.Messages.hl() + aliased[0].a() + Resources.Messages.hM());
                }
            }
        }

        // Containment is checked against the uppercased text, so a short name inside a longer word
        // also counts.
        List<Keyed> mentioned = candidates.Where(c => !string.IsNullOrEmpty(c.a()) && text.Contains(c.a().ToUpperInvariant())).ToList();
        if (mentioned.Count == 1)
        {
            return (mentioned[0].a(), Resources.Messages.hI() + (namesSelf ? Resources.Messages.hL() : Resources.Messages.hk()) + Resources.Messages.hm() + mentioned[0].a() + Resources.Messages.hM());
        }

        // With a single candidate left it is chosen even without a mention; otherwise a null name
        // with a message is returned.
        if (candidates.Count == 1)
        {
            return (candidates[0].a(), Resources.Messages.hI() + (namesSelf ? Resources.Messages.hL() : Resources.Messages.hk()) + Resources.Messages.HP() + candidates[0].a() + Resources.Messages.hN());
        }

        return ((string)null, Resources.Messages.hn());
    }
}
