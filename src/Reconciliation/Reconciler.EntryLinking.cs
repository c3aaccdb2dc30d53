/*
 * Static reconciliation helpers that turn entry descriptions into word sets, keyword strings and
 * up to two name parts, then use them to link ledger entries. Entries are matched to fixed phrase
 * groups from GroupTable, copy their match from a similar entry, get amounts split across postings
 * shared with a related entry, or are paired with an earlier equal-amount entry on the other side.
 * Accounts are ranked by one shared tie-break rule. All the lookups share StopWords, SuffixTerms,
 * GroupTable and the regex patterns. Entry fields are the only state changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Reporting2;
using WebHost;
using Messages = Resources.Messages;

namespace Reconciliation
{
    public static partial class Reconciler
    {
        /// <summary>
        /// Gives text-only assignments to entries that have no F() and no H(), or only a weak
        /// match. The &amp;&amp; pair binds tighter than ||, so IsWeakMatch alone is enough to
        /// qualify. Entries with blank i(), with G() set, or with either excluded K() value are
        /// left alone.
        /// </summary>
        private static void ClassifyWords(List<LedgerEntry> ba)
        {
            foreach (LedgerEntry bc in ba)
            {
                if (string.IsNullOrWhiteSpace(bc.i())) continue;
                if (bc.G()) continue;
                if (bc.K() == Messages.gu()) continue;
                if (bc.K() == Messages.dc()) continue;
                if (string.IsNullOrWhiteSpace(bc.F()) && string.IsNullOrWhiteSpace(bc.H()) || IsWeakMatch(bc))
                {
                    // The note starts with Messages.Dw() and gets Messages.By() plus the trimmed
                    // J() only when J() is not blank.
                    AssignPlainText(bc, bc.i().Trim(), Messages.Dw() + (string.IsNullOrWhiteSpace(bc.J()) ? Messages.s() : Messages.By() + bc.J().Trim()));
                    bc.hbz(true);
                }
            }
        }

        /// <summary>
        /// Keys are tried in list order, and the first key that yields any candidate decides the
        /// result. Within that key, IsBetterCandidate with equal weights picks the winner, so later
        /// keys are consulted only when earlier ones give nothing. Candidates whose B() equals bc,
        /// ignoring case, are skipped.
        /// </summary>
        private static Account FindBestByKeys(List<string> ba, Dictionary<string, List<Account>> bb, string bc)
        {
            if (ba == null || ba.Count == 0 || bb.Count == 0) return null;

            Account bd = null;
            foreach (string bf in ba)
            {
                List<Account> bg;
                if (!bb.TryGetValue(bf, out bg)) continue;
                foreach (Account bi in bg)
                {
                    if (SameTextIgnoreCase(bi.LedgerName, bc)) continue;
                    if (bd == null || IsBetterCandidate(bi, 1, bd, 1)) bd = bi;
                }
                if (bd != null) return bd;
            }
            return bd;
        }

        /// <summary>
        /// A voucher qualifies only when every one of its tokens is in ba, and the voucher with
        /// more tokens wins. For example, tokens {AB,12} beat {AB} when ba holds both. An empty
        /// token array passes All and so qualifies with weight 0.
        /// </summary>
        private static Account FindBestByTokens(List<(Account Voucher, string[] SkuTokens)> list, HashSet<string> ba, string bb)
        {
            if (list.Count == 0 || ba == null || ba.Count == 0) return null;

            Account bc = null;
            int bd = 0;
            foreach ((Account bf, string[] bg) in list)
            {
                if (SameTextIgnoreCase(bf.LedgerName, bb)) continue;
                if (!bg.All(ba.Contains)) continue;
                if (bc == null || IsBetterCandidate(bf, bg.Length, bc, bd))
                {
                    bc = bf;
                    bd = bg.Length;
                }
            }
            return bc;
        }

        /// <summary>
        /// Clears D() and zeroes b(), then stores the text in d() and the note in H().
        /// </summary>
        private static void AssignPlainText(LedgerEntry ba, string bb, string bc = null)
        {
            ba.D(Messages.s());
            ba.b(0);
            ba.d(bb);
            ba.H(bc);
        }

        /// <summary>
        /// Same clearing as AssignPlainText, but d() is nulled and the text goes into H() instead.
        /// </summary>
        private static void AssignFallbackText(LedgerEntry ba, string bb)
        {
            ba.D(Messages.s());
            ba.b(0);
            ba.d(null);
            ba.H(bb);
        }

        /// <summary>
        /// Both sides are trimmed first, and a value that trims to nothing never counts as equal,
        /// so two blank names never match.
        /// </summary>
        public static bool SameTextIgnoreCase(string ba, string bb)
        {
            string bc = (ba ?? Messages.s()).Trim();
            string bd = (bb ?? Messages.s()).Trim();
            return bc.Length > 0 && bd.Length > 0 && string.Equals(bc, bd, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only entries whose F() is a page of the stored value get G() set. The contra account
        /// name is looked up at most once, and only when the first such entry is found.
        /// </summary>
        private static void GetSingleOrNull(List<LedgerEntry> ba)
        {
            if (ba == null || ba.Count == 0) return;

            string bb = SqliteStore.GetValue(Messages.J()) ?? Messages.s();
            if (bb.Length == 0) return;

            string bc = null;
            foreach (LedgerEntry be in ba)
            {
                if (string.IsNullOrWhiteSpace(be.F())) continue;
                if (!PageStore.ContainsPage(bb, be.F())) continue;
                if (bc == null) bc = VoucherLookup.ContraAccountName(bb);
                be.G(bc);
            }
        }

        /// <summary>
        /// Ranking order: a higher weight wins, then hcv() true beats false, then the ordinally
        /// greater e(), then the larger E(). For example, with weights 2 and 2 and both hcv()
        /// false, e() values "B" and "A" make the first the better one.
        /// </summary>
        private static bool IsBetterCandidate(Account ba, int bb, Account bc, int bd)
        {
            if (bb != bd) return bb > bd;

            if (ba.IsLocked != bc.IsLocked) return ba.IsLocked;

            int be = string.CompareOrdinal(ba.LastUsed ?? Messages.s(), bc.LastUsed ?? Messages.s());
            if (be != 0) return be > 0;

            return ba.UsageCount > bc.UsageCount;
        }

        /// <summary>
        /// Returns a shuffled copy of the list using a Fisher-Yates pass: each index from the end
        /// swaps with a random index at or below it. The input list is not changed.
        /// </summary>
        private static List<string> BuildFields(List<string> ba)
        {
            List<string> bb = new List<string>(ba);
            for (int bc = bb.Count - 1; bc > 0; bc--)
            {
                int bd = RandomSource.Next(bc + 1);
                (bb[bd], bb[bc]) = (bb[bc], bb[bd]);
            }
            return bb;
        }

        /// <summary>
        /// Keeps words of at least two characters that are not stop words, joined with
        /// Messages.t().
        /// </summary>
        public static string ExtractKeywords(string ba)
        {
            List<string> bb = new List<string>();
            foreach (string bd in EnumerateWords(ba))
            {
                if (bd.Length < 2) continue;
                if (StopWords.Contains(bd)) continue;
                bb.Add(bd);
            }
            return string.Join(Messages.t(), bb);
        }

        public static string SimplifyText(string ba)
        {
            if (string.IsNullOrWhiteSpace(ba)) return Messages.s();

            // The text is uppercased, split on the Ht pattern, and only pieces passing IsPlainText
            // are rejoined before words are enumerated.
            List<string> bb = EnumerateWords(string.Join(Messages.t(), Regex.Split(ba.ToUpperInvariant(), Messages.Ht()).Where(LambdaCache.Instance.HasNoDigits)))
                .ToList();

            // Marks both words of any adjacent pair whose concatenation is a noise word. For
            // example, "FOO" and "BAR" are both dropped if "FOOBAR" is a stop word.
            bool[] bc = new bool[bb.Count];
            for (int be = 0; be + 1 < bb.Count; be++)
            {
                if (IsNoiseWord(bb[be] + bb[be + 1]))
                {
                    bc[be] = bc[be + 1] = true;
                }
            }

            List<string> bd = new List<string>();
            for (int bg = 0; bg < bb.Count; bg++)
            {
                if (bc[bg]) continue;
                if (bb[bg].Length < 2) continue;
                if (IsNoiseWord(bb[bg])) continue;

                // Words matching the HU pattern are dropped along with short and noise words.
                if (Regex.IsMatch(bb[bg], Messages.HU())) continue;

                bd.Add(bb[bg]);
            }
            return string.Join(Messages.t(), bd);
        }
        private static bool IsNoiseWord(string ba)
        {
            return StopWords.Contains(ba) || SuffixTerms.Contains(ba);
        }
        /// <summary>
        /// Finds unmatched entries that share a name part with ba or contain all of its simplified
        /// words. Word matching is used only when ba has at least two simplified words, or one word
        /// of four or more characters.
        /// </summary>
        public static List<LedgerEntry> FindSimilarEntries(LedgerEntry ba, IEnumerable<LedgerEntry> bb)
        {
            List<LedgerEntry> bc = new List<LedgerEntry>();

            string[] bd = SimplifyText(ba.C()).Split(' ', System.StringSplitOptions.RemoveEmptyEntries);

            bool be = bd.Length >= 2 || (bd.Length == 1 && bd[0].Length >= 4);

            HashSet<string> bf = new HashSet<string>(ExtractNameParts(ba.C()), System.StringComparer.Ordinal);

            if (!be && bf.Count == 0) return bc;

            foreach (LedgerEntry bh in bb)
            {
                if (bh == ba) continue;
                if (bh.G()) continue;
                if (bh.l()) continue;
                if (bh.K() == Messages.gu()) continue;
                if (bh.K() == Messages.dc()) continue;
                if (bh.K() == Messages.Hu()) continue;
                // Entries that already have a strong match through F(), or that fall into a
                // GroupTable group via DeriveKey, are not offered as similar.
                if (!string.IsNullOrWhiteSpace(bh.F()) && !IsWeakMatch(bh)) continue;
                if (DeriveKey(bh) != null) continue;

                // A shared name part is enough on its own. The all-words test is used only when no
                // name part is shared.
                bool bi = bf.Count > 0 && ExtractNameParts(bh.C()).Any(bf.Contains);
                if (!bi && be)
                {
                    HashSet<string> bj = GetWordSet(bh.C());
                    bi = bd.All(bj.Contains);
                }
                if (bi) bc.Add(bh);
            }

            return bc;
        }
        /// <summary>
        /// Spreads a multi-posting entry's split onto other entries with the same j() whose words
        /// contain all of ba's simplified words. The amount used is D() when positive, otherwise
        /// c(). Each accepted entry gets the split postings, confidence 0.95 and cleared d() and
        /// H().
        /// </summary>
        public static List<LedgerEntry> FindRelatedEntries(LedgerEntry ba, IEnumerable<LedgerEntry> bb, int bc, List<Account> bd)
        {
            List<LedgerEntry> be = new List<LedgerEntry>();

            // Fewer than two postings means there is nothing to split, so nothing is returned.
            if (ba?.L() == null || ba.L().Count < 2) return be;

            string[] bf = SimplifyText(ba.C()).Split(' ', System.StringSplitOptions.RemoveEmptyEntries);

            if (bf.Length < 2 && !(bf.Length == 1 && bf[0].Length >= 4)) return be;

            foreach (LedgerEntry bh in bb)
            {
                if (bh == ba) continue;
                if (bh.G()) continue;
                if (bh.K() == Messages.gu()) continue;
                if (bh.K() == Messages.dc()) continue;
                if (bh.K() == Messages.Hu()) continue;
                if (!string.Equals(bh.j(), ba.j(), System.StringComparison.OrdinalIgnoreCase)) continue;
                if (DeriveKey(bh) != null) continue;

                // Skips entries whose bank ledger is already one of ba's postings.
                if (ba.L().Any(new Closure { Transaction = bh }.MatchesEntry)) continue;

                if (!bf.All(GetWordSet(bh.C()).Contains)) continue;

                // Entries whose words already cover an active account's a() words are left for
                // that account.
                if (bd != null && HasMatchingCandidate(bh.C(), bd)) continue;

                List<Author> bi = SplitAmountAcrossPostings(ba.L(), bh.D() > 0 ? bh.D() : bh.c(), bc);

                // A null split means the amount could not be divided, so the entry is left
                // untouched.
                if (bi == null) continue;

                bh.A(bi);
                bh.D(BuildFields(bi).Name);
                bh.b(0.95);
                bh.d(null);
                bh.H(null);
                be.Add(bh);
            }
            return be;
        }
        /// <summary>
        /// An entry qualifies only if its uppercased C() matches NumberPattern, its subtype is not
        /// HB, it has no direction, and it does not match HV.
        /// </summary>
        public static bool IsEligibleName(LedgerEntry ba)
        {
            string bb = (ba?.C() ?? Messages.s()).ToUpperInvariant();
            if (!NumberPattern.IsMatch(bb)) return false;
            if (DetectSubtype(ba) == Messages.HB() || DetectDirection(ba) != null) return false;
            if (Regex.IsMatch(bb, Messages.HV())) return false;
            return true;
        }

        /// <summary>
        /// Maps each eligible entry to an earlier, not yet used, non-eligible entry with the same
        /// amount in cents and the opposite sign of D(). Each counterpart is used at most once.
        /// </summary>
        public static Dictionary<LedgerEntry, LedgerEntry> MatchPairs(IEnumerable<LedgerEntry> ba)
        {
            List<LedgerEntry> bb = GroupAndChain(ba.Where(LambdaCache.Instance.HasDateAndAmount)).ToList();
            Dictionary<LedgerEntry, LedgerEntry> bc = new Dictionary<LedgerEntry, LedgerEntry>();

            List<bool> bd = bb.Select(IsEligibleName).ToList();

            if (!bd.Any(LambdaCache.Instance.IsTrue)) return bc;

            HashSet<LedgerEntry> be = new HashSet<LedgerEntry>();

            for (int bf = 0; bf < bb.Count; bf++)
            {
                if (!bd[bf]) continue;

                LedgerEntry bg = bb[bf];
                long bh = GetAmountInCents(bg);
                bool bi = bg.D() > 0;

                System.DateTime bj = ParseDate(bg);

                HashSet<string> bk = ExtractTokenSet(bg.C());

                LedgerEntry bl = null;
                // Scans backward from the current entry and stops once an earlier entry is more
                // than 60 days before it. An entry with an overlapping token wins at once.
                // Otherwise the nearest candidate within 10 days is kept while the scan continues.
                // Example with the current entry on day 100: an overlap on day 80 beats a
                // non-overlap on day 95, and an entry on day 30 ends the scan.
                for (int bm = bf - 1; bm >= 0; bm--)
                {
                    LedgerEntry bn = bb[bm];

                    int bo = (bj - ParseDate(bn)).Days;
                    if (bo > 60) break;

                    if (bd[bm]) continue;
                    if (be.Contains(bn)) continue;
                    // > binds tighter than ==, so this skips candidates on the same side as the
                    // current entry.
                    if (bn.D() > 0 == bi) continue;
                    if (GetAmountInCents(bn) != bh) continue;

                    if (bk.Count > 0 && ExtractTokenSet(bn.C()).Overlaps(bk))
                    {
                        bl = bn;
                        break;
                    }

                    if (bl == null && bo <= 10) bl = bn;
                }

                if (bl != null)
                {
                    bc[bg] = bl;
                    be.Add(bl);
                }
            }
            return bc;
        }

        /// <summary>
        /// Copies bb's match onto ba: split postings when bb.l() is set, else bb's F() with its
        /// confidence, else only bb's H() text. ba is left unchanged when G() is set or K() is one
        /// of the two excluded values. H() always ends up holding a note built from Messages.Hv()
        /// and bb.b().
        /// </summary>
        public static void CopyMatchInfo(LedgerEntry ba, LedgerEntry bb)
        {
            if (ba.G()) return;
            if (ba.K() == Messages.gu()) return;
            if (ba.K() == Messages.dc()) return;

            string bc = Messages.Hv() + bb.b();

            ba.A((List<Author>)null);
            if (bb.l())
            {
                ba.A(bb.L().Select(LambdaCache.Instance.CopyAuthor).ToList());
                ba.D(BuildFields(ba.L()).Name);

                ba.b(0.95);
                ba.d(null);
            }
            else if (!string.IsNullOrWhiteSpace(bb.F()))
            {
                ba.D(bb.F());
                // Confidence falls back to 0.95 when bb.G() is set or bb.f() is not positive.
                ba.b((bb.G() || bb.f() <= 0) ? 0.95 : bb.f());
                ba.d(null);
            }
            else
            {
                ba.D(Messages.s());
                ba.b(0);
                ba.d(string.IsNullOrWhiteSpace(bb.H()) ? null : bb.H());

                // ba.H() is read here, before the final assignment below, so the HW suffix depends
                // on ba's earlier H() value.
                if (ba.H() == null) bc += Messages.HW();
            }
            ba.H(bc);
        }

        /// <summary>
        /// Returns the first piece of the text that reads as a short title, with words in their
        /// original form. A piece is rejected if it is empty, all its words fail J, it is left with
        /// more than six words after trimming noise, or any word passes K.
        /// </summary>
        public static string ExtractCleanTitle(string ba)
        {
            if (string.IsNullOrWhiteSpace(ba)) return null;

            string bm = Regex.Replace(ba, Messages.Hw(), Messages.t(), RegexOptions.IgnoreCase);

            string bb = Messages.s();
            foreach (string bn in Regex.Split(bm, Messages.HX()))
            {
                string bf = Regex.Replace(bn, Messages.fK(), Messages.t()).Trim();
                // The flag records whether the previous piece matched Hx. bb is updated before the
                // empty check, so an empty piece also counts as the previous one.
                bool bg = Regex.IsMatch(bb, Messages.Hx());
                bb = bf;
                if (bf.Length == 0) continue;

                List<string> bh = bf.Split(' ').Select(LambdaCache.Instance.TrimDotsAndQuotes).Where(LambdaCache.Instance.IsNotEmpty)
                    .ToList();

                if (bh.Count == 0) continue;
                if (!bh.All(LambdaCache.Instance.MatchesWordPattern)) continue;

                // bi holds the normalized forms and runs parallel to bh, so every removal below is
                // applied to both lists at the same index.
                List<string> bi = bh.Select(LambdaCache.Instance.ToUpperText).ToList();

                bool[] bj = new bool[bi.Count];
                for (int bk = 0; bk + 1 < bi.Count; bk++)
                {
                    if (IsNoiseWord(bi[bk] + bi[bk + 1]))
                    {
                        bj[bk] = bj[bk + 1] = true;
                    }
                }

                bh = bh.Where((bl, m) => !bj[m]).ToList();
                bi = bi.Where((bl, m) => !bj[m]).ToList();

                // Leading excluded or noise words and trailing noise words are trimmed off.
                while (bi.Count > 0 && (ExcludedTerms.Contains(bi[0]) || IsNoiseWord(bi[0])))
                {
                    bi.RemoveAt(0);
                    bh.RemoveAt(0);
                }

                while (bi.Count > 0 && IsNoiseWord(bi[bi.Count - 1]))
                {
                    bi.RemoveAt(bi.Count - 1);
                    bh.RemoveAt(bh.Count - 1);
                }

                if (bi.Count == 0) continue;
                if (bi.Count > 6) continue;

                if (bi.Any(LambdaCache.Instance.IsNoiseOrExtendedTerm)) continue;

                int bj_ = bi.Count(LambdaCache.Instance.IsAtLeastTwoChars);
                // A piece is accepted in three cases: at least two k words and any L word; exactly
                // one k word with two or more words and a first l word of four or more characters;
                // or a single word of six or more characters right after a piece that matched Hx.
                bool cj = (bj_ >= 2 && bi.Any(LambdaCache.Instance.IsAtLeastThreeChars)) ||
                          (bj_ == 1 && bi.Count >= 2 && bi.First(LambdaCache.Instance.IsLongEnough).Length >= 4) ||
                          (bi.Count == 1 && bg && bi[0].Length >= 6);

                if (cj)
                {
                    return string.Join(Messages.t(), bh);
                }
            }

            return null;
        }

        /// <summary>
        /// Applies the same length rule as the simplified-word test: at least two words passing M,
        /// or one of four or more characters.
        /// </summary>
        private static bool HasSubstantialWords(string[] ba)
        {
            List<string> bb = ba.Where(LambdaCache.Instance.IsMeaningfulWord).ToList();
            return bb.Count >= 2 || (bb.Count == 1 && bb[0].Length >= 4);
        }

        /// <summary>
        /// Union of the tokens and the keywords of the text, so either form of a word can be
        /// matched.
        /// </summary>
        public static HashSet<string> GetWordSet(string ba)
        {
            HashSet<string> bb = new HashSet<string>(EnumerateTokens(ba), System.StringComparer.Ordinal);
            foreach (string be in ExtractKeywords(ba).Split(' ', System.StringSplitOptions.RemoveEmptyEntries)) bb.Add(be);
            return bb;
        }

        /// <summary>
        /// Each SymbolPattern match needs at least three letters or digits in group 1 and two
        /// characters in group 2. Matches are joined with HY, lowercased, deduplicated, and
        /// collection stops after two.
        /// </summary>
        public static List<string> ExtractNameParts(string ba)
        {
            List<string> bb = new List<string>();
            if (string.IsNullOrWhiteSpace(ba)) return bb;
            foreach (Match bh in SymbolPattern.Matches(ba))
            {
                string bd = bh.Groups[1].Value;
                string be = bh.Groups[2].Value;
                if (bd.Count(char.IsLetterOrDigit) < 3 || be.Length < 2) continue;
                string bf = (bd + Messages.HY() + be).ToLowerInvariant();
                if (!bb.Contains(bf)) bb.Add(bf);
                if (bb.Count == 2) break;
            }
            return bb;
        }

        /// <summary>
        /// True when some account with c() set has all of its a() words in the text's word set. The
        /// word set is built lazily, only once an account qualifies.
        /// </summary>
        public static bool HasMatchingCandidate(string ba, IEnumerable<Account> bb)
        {
            if (bb == null) return false;

            HashSet<string> bc = null;
            foreach (Account be in bb)
            {
                if (!be.IsConfirmed) continue;
                string[] bf = (be.Key ?? Messages.s()).Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
                if (bf.Length == 0) continue;
                bc ??= GetWordSet(ba);
                if (bf.All(bc.Contains)) return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps enumerated words that pass m.
        /// </summary>
        private static List<string> GetWordList(string ba) =>
            EnumerateWords(ba).Where(LambdaCache.Instance.IsNotPrefixTerm).ToList();

        /// <summary>
        /// True when either of the identified item's two texts contains a GroupTable phrase.
        /// </summary>
        public static bool HasIdentifiedTitle(Identified ba)
        {
            return ba != null && (ClassifyWords(EnumerateWords(ba.Name).ToList()) != null || ClassifyWords(EnumerateWords(ba.GetAlias()).ToList()) != null);
        }

        public static bool HasDerivedKey(LedgerEntry ba)
        {
            return DeriveKey(ba) != null;
        }

        /// <summary>
        /// Groups only entries with a positive D() and a non-blank C() that have no name parts and
        /// do not contain the Hy word. The group is the first phrase found by ClassifyWords.
        /// </summary>
        public static string DeriveKey(LedgerEntry ba)
        {
            if (ba == null || ba.D() <= 0) return null;
            if (string.IsNullOrWhiteSpace(ba.C())) return null;
            if (ExtractNameParts(ba.C()).Any()) return null;

            List<string> bb = EnumerateWords(ba.C()).ToList();
            if (bb.Contains(Messages.Hy())) return null;

            return ClassifyWords(bb);
        }

        /// <summary>
        /// Uppercases the text, removes every Messages.t(), and prepends the gV prefix.
        /// </summary>
        public static string ToPrefixedKey(string ba)
        {
            return Messages.gV() + ba.ToUpperInvariant().Replace(Messages.t(), Messages.s());
        }

        /// <summary>
        /// Unprefixed input gives null. Otherwise the result is the first GroupTable-derived
        /// fragment found inside the key, ignoring case, or failing that the text after the prefix.
        /// </summary>
        public static string StripKeyPrefix(string ba)
        {
            if (ba == null || !ba.StartsWith(Messages.gV(), System.StringComparison.Ordinal))
                return null;
            
            return GroupTable.Select(LambdaCache.Instance.GetFragmentWeight).FirstOrDefault(bf => ba.Contains(bf, System.StringComparison.OrdinalIgnoreCase)) ??
                   ba.Substring(Messages.gV().Length);
        }

        public static bool MatchesKey(string ba, string bb)
        {
            return !string.IsNullOrWhiteSpace(ba) && ClassifyWords(EnumerateWords(ba).ToList()) == bb;
        }

        /// <summary>
        /// Groups are tried in GroupTable order, and the first whose token sequence appears
        /// contiguously in the words wins. Comparison is ordinal and case-sensitive. For example,
        /// tokens [B,C] are found at offset 1 in [A,B,C].
        /// </summary>
        private static string ClassifyWords(List<string> ba)
        {
            foreach ((string Name, string[] Tokens) bi in GroupTable)
            {
                string be = bi.Name;
                string[] bf = bi.Tokens;
                for (int bg = 0; bg + bf.Length <= ba.Count; bg++)
                {
                    if (bf.Select((bh, bj) => ba[bg + bj] == bh).All(LambdaCache.Instance.IsTrue2))
                    {
                        return be;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Exposes only the name, start, calculation and first quantity from
        /// PickMatchByDescription, dropping its token list and synthetic flag.
        /// </summary>
        public static (string Override, int Start, string Calc, int FirstQty) ClassifyEntry(LedgerEntry ba, List<Identified> bb)
        {
            (string Name, int MatchStart, string Calc, int FirstQty, List<string> Tokens, bool Synthetic) = PickMatchByDescription(ba, bb);
            return (Name, MatchStart, Calc, FirstQty);
        }
    }
}
