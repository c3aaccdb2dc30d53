/*
 * Supplies small helper objects for Reconciler. Each holds its state in public fields and exposes
 * instance methods that are passed to LINQ queries as predicates, selectors or comparers.
 * AllocationTextBuilder turns an amount into text, either one segment per bill allocation or one
 * segment overall. The filter and matcher classes test ledger entries, sections and strings
 * against accounts, exclusion sets, count tables, and substring or regex patterns.
 * BillPairResolver claims each candidate at most once by marking it final, and AlignmentContext
 * assigns words to column ranges and merges neighbouring row groups. No constructor sets any
 * field, so callers must fill them before handing out a method, or the first use of a null field
 * throws.
 */
using System.Linq;
using System.Text;
using Reporting2;
using plus = Resources.Messages;


namespace Reconciliation
{
    public static partial class Reconciler
    {
        private sealed partial class AllocationTextBuilder
        {
            /// <summary>
            /// Returns one formatted segment per allocation from BillAllocator.A when Bills is
            /// non-empty, joined with no separator. Otherwise it returns a single segment built
            /// from Code, Label and bb. Flag is forwarded to the allocator and also decides the
            /// prefix on the single-segment path.
            /// </summary>
            internal string BuildText(string ba, double bb)
            {
                string bc;
                // A null Bills and an empty Bills both fall through to the single-segment path
                // below.
                if (Bills != null && Bills.Count > 0)
                {
                    global::System.Collections.Generic.List<global::TaldeTor.Models.BillAllocation> bl = BillAllocator.Allocate(ba, bb, Flag, Bills, Rates, AsOfDate, Currency, DecimalPlaces);
                    global::System.Text.StringBuilder bd = new global::System.Text.StringBuilder();
                    foreach (global::TaldeTor.Models.BillAllocation bf in bl)
                    {
                        // The amount gets the plus.Bd() prefix only when bf.b() equals plus.nV(),
                        // ignoring case. The per-bill path ignores Flag here, so the prefix
                        // depends on the allocation alone.
                        string bg = string.Equals(bf.GetSide(), plus.nV(), global::System.StringComparison.OrdinalIgnoreCase) ? plus.Bd() + DecimalSettings.FormatInvariant(bf.GetAmount()) : DecimalSettings.FormatInvariant(bf.GetAmount());
                        // A blank or whitespace bf.a() falls back to this Code. Any other value
                        // goes through ColumnFormatter.C before it is written.
                        string bh = string.IsNullOrWhiteSpace(bf.GetName()) ? this.Code : global::WebHost.ColumnFormatter.C(bf.GetName());
                        // Each segment is appended straight into the shared builder, so no temporary
                        // string is created for each allocation.
                        bd.Append(plus.uI()).Append(bh).Append(plus.ui()).Append(bf.GetKind()).Append(plus.uJ()).Append(this.Label).Append(plus.uj()).Append(bg).Append(plus.BIf());
                    }

                    // If the allocator returns an empty list, the result is the empty string, not
                    // the single-segment text below.
                    return bd.ToString();
                }

                // The amount is formatted with DecimalSettings.FormatInvariant, the same formatter
                // the per-bill path uses.
                bc = DecimalSettings.FormatInvariant(bb);
                // This path writes plus.BIG() between Code and Label. The per-bill path writes
                // plus.ui(), the allocation's bf.A() value and plus.uJ() instead. When Flag is true
                // the amount is written as is. When Flag is false it gets the plus.Bd() prefix, the
                // same prefix the per-bill path uses.
                return string.Concat(plus.uI(), this.Code, plus.BIG(), this.Label, plus.uj(), Flag ? bc : string.Concat(plus.Bd(), bc), plus.BIf());
            }
        }

        /// <summary>
        /// MatchesAccount delegates to PageStore.ContainsPage with AccountName and the entry's F()
        /// value. IsNotExcluded looks up only the Guid element of the pair. Two pairs with the same
        /// Guid but different names are therefore treated alike.
        /// </summary>
        private sealed class ExclusionFilter
        {
            public string AccountName;

            /// <summary>
            /// Holds the Guid values that IsNotExcluded compares against, not the Name values.
            /// </summary>
            public global::System.Collections.Generic.HashSet<string> ExcludedNames;
            public ExclusionFilter()
            {
            }

            internal bool MatchesAccount(global::WebHost.LedgerEntry ba)
            {
                return PageStore.ContainsPage(AccountName, ba.F());
            }

            internal bool IsNotExcluded((string Name, string Guid) n)
            {
                return !ExcludedNames.Contains(n.Guid);
            }
        }

        /// <summary>
        /// The methods share AccountCode and the caches. CountByItem must hold every entry passed
        /// to BuildAllocation, and IsNotCounted is the test for that.
        /// </summary>
        private sealed class BillLookup
        {
            public global::System.Collections.Generic.HashSet<string> ExcludedIds;

            public string AccountCode;

            public global::System.Collections.Generic.Dictionary<string, RecordCodec.NumberingSession> RateCache;

            public global::System.Collections.Generic.Dictionary<global::WebHost.LedgerEntry, int> CountByItem;

            public global::System.Collections.Generic.Dictionary<global::WebHost.LedgerEntry, (string Name, string Guid)> TagByItem;

            public global::System.Func<global::WebHost.Author, bool> ItemPredicate;

            public global::System.Func<global::WebHost.LedgerEntry, bool> TransactionPredicate;
            public BillLookup()
            {
            }

            internal bool IsNotExcludedId(global::WebHost.Author ba)
            {
                // Returns false for any entry whose A() value is in ExcludedIds, compared with the
                // set's own comparer.
                return !ExcludedIds.Contains(ba.Name);
            }

            internal bool IsNotExcludedAccount(global::WebHost.LedgerEntry ba)
            {
                // This is the inverse of ExclusionFilter.MatchesAccount, applied with AccountCode.
                return !PageStore.ContainsPage(AccountCode, ba.F());
            }

            /// <summary>
            /// The result is memoised per key, and a null key shares the cache slot of plus.s().
            /// Null results are cached too, so a key whose registration fails the status test is
            /// not loaded again on later calls.
            /// </summary>
            internal RecordCodec.NumberingSession GetRate(string ba)
            {
                RecordCodec.NumberingSession bb;
                if (RateCache.TryGetValue(ba ?? plus.s(), out bb))
                {
                    return bb;
                }

                // Loads the record for AccountCode and ba and keeps only its first registration.
                // The later test treats a missing registration as not eligible.
                RecordCodec.Registration bc = RecordCodec.FirstRegistration(RecordCodec.LoadRecord(AccountCode, ba));
                // This is true only when a registration exists and its status, trimmed, starts
                // with plus.BIg() ignoring case. A null status is replaced with plus.s() before
                // Trim, so it cannot throw.
                bool bd = bc != null && (bc.Status ?? plus.s()).Trim().StartsWith(plus.BIg(), global::System.StringComparison.OrdinalIgnoreCase);

                {
                    // The cache key uses the coalesced value, but CreateNumbering receives the
                    // original ba, which may be null.
                    return RateCache[ba ?? plus.s()] = bd ? RecordCodec.CreateNumbering(AccountCode, ba, null) : null;
                }
            }

            /// <summary>
            /// Builds an Observation from the entry's resolved account pair, its count index and
            /// its optional tag.
            /// </summary>
            internal RecordStore.Observation BuildAllocation(global::WebHost.LedgerEntry ba)
            {
                (string Name, string Guid) be = Reconciler.ResolveAccountPair(ba, AccountCode);
                string bb = be.Name;
                string bc = be.Guid;
                RecordStore.Observation bf = new RecordStore.Observation();
                // The indexer throws KeyNotFoundException for an entry that is not in CountByItem,
                // so filter with IsNotCounted first.
                bf.SetIndex(CountByItem[ba]);
                bf.SetSource(bb);
                bf.SetTitle(ba.B() ?? plus.s());
                bf.SetRegion(bc);
                (string Name, string Guid) bd;
                // An entry with no tag gets plus.s() as its category instead of throwing.
                bf.SetCategory(TagByItem.TryGetValue(ba, out bd) ? bd.Name : plus.s());
                // Uses D() when it is positive and c() otherwise. For example, D()=0 and c()=250
                // gives 250, while D()=80 gives 80 whatever c() is.
                bf.SetValue((ba.D() > 0 ? ba.D() : ba.c()));
                return bf;
            }

            internal bool IsNotCounted(global::WebHost.LedgerEntry ba)
            {
                return !CountByItem.ContainsKey(ba);
            }
        }

        /// <summary>
        /// MatchesEntry compares an Author's A() value with Transaction.e() through
        /// SameTextIgnoreCase. Transaction must be assigned before the method is used as a
        /// predicate.
        /// </summary>
        private sealed class Closure
        {
            public global::WebHost.LedgerEntry Transaction;
            public Closure()
            {
            }

            internal bool MatchesEntry(global::WebHost.Author ba)
            {
                return SameTextIgnoreCase(ba.Name, Transaction.e());
            }
        }

        private sealed class KeyFilter
        {
            public global::System.Collections.Generic.Dictionary<string, string> Lookup;

            public global::System.Func<global::WebHost.LedgerEntry, bool> Predicate;
            public KeyFilter()
            {
            }

            /// <summary>
            /// The e() value is trimmed before the lookup, so keys stored in Lookup must already be
            /// trimmed to match.
            /// </summary>
            internal bool HasKey(global::WebHost.LedgerEntry ba)
            {
                return Lookup.ContainsKey(ba.e().Trim());
            }
        }

        private sealed class PatternListMatcher
        {
            public global::System.Collections.Generic.List<string> Patterns;
            public PatternListMatcher()
            {
            }

            /// <summary>
            /// Builds a fresh SubstringMatcher around ba and returns true if any pattern is found.
            /// An empty Patterns list gives false.
            /// </summary>
            internal bool MatchesAnyPattern(string ba)
            {
                SubstringMatcher bb = new SubstringMatcher
                {
                    Text = ba
                };
                return Patterns.Any(bb.ContainsPattern);
            }
        }

        private sealed class SubstringMatcher
        {
            public string Text;
            public SubstringMatcher()
            {
            }

            internal bool ContainsPattern(string ba)
            {
                // Each pattern is wrapped on both sides with plus.apN(), so it matches only where
                // Text has that delimiter around it. Letter case is ignored.
                return Text.IndexOf(plus.apN() + ba + plus.apN(), global::System.StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// The helpers work as a pipeline: MatchesCategory picks entries by exact B() value,
        /// IsUncounted and IsCounted split keys by whether they are in Counts, and IsWithinLimit
        /// caps a tally by the stored count.
        /// </summary>
        private sealed class CountLimitFilter
        {
            public string Category;

            public global::System.Collections.Generic.Dictionary<(long, bool), int> Counts;

            public global::System.Func<global::WebHost.LedgerEntry, bool> CategoryPredicate;

            public global::System.Func<global::System.Collections.Generic.KeyValuePair<(long, bool), int>, bool> CountPredicate;
            public CountLimitFilter()
            {
            }

            internal bool MatchesCategory(global::WebHost.LedgerEntry ba)
            {
                // Uses ordinal, case-sensitive string equality.
                return ba.B() == Category;
            }

            internal bool IsUncounted(((long, bool) Key, long Count) x)
            {
                return !Counts.ContainsKey(x.Key);
            }

            internal bool IsCounted(((long, bool) Key, long Count) x)
            {
                return Counts.ContainsKey(x.Key);
            }

            internal bool IsWithinLimit(global::System.Collections.Generic.KeyValuePair<(long, bool), int> ba)
            {
                // Counts[ba.Key] throws when the key is absent, so apply this only to keys that
                // pass IsCounted. For example, a tally of 3 against a stored count of 2 returns
                // false, and 2 against 2 returns true.
                return ba.Value <= Counts[ba.Key];
            }
        }

        private sealed class BillKeyFormatter
        {
            public int Decimals;
            public BillKeyFormatter()
            {
            }

            /// <summary>
            /// The key is the A() value, then plus.t(), then a() formatted with plus.bI() followed
            /// by Decimals, under the culture named by plus.fE(). A fixed culture keeps the key
            /// text the same whatever the thread's culture is.
            /// </summary>
            internal string FormatKey(global::WebHost.Author ba)
            {
                return ba.Name + plus.t() + ba.Amount.ToString(plus.bI() + Decimals.ToString(), global::System.Globalization.CultureInfo.GetCultureInfo(plus.fE()));
            }
        }

        private sealed class NormalizedNameMatcher
        {
            public global::System.Collections.Generic.List<string> Names;
            public NormalizedNameMatcher()
            {
            }

            /// <summary>
            /// Normalises ba once per call: it upper-cases it invariantly and removes every match
            /// of plus.nn(). Each listed name is then tested against that normalised text.
            /// </summary>
            internal bool MatchesNormalizedName(string ba)
            {
                NameContainsMatcher bb = new NameContainsMatcher
                {
                    NormalizedName = global::System.Text.RegularExpressions.Regex.Replace(ba.ToUpperInvariant(), plus.nn(), plus.s())
                };
                return Names.Any(bb.ContainsName);
            }
        }

        private sealed class NameContainsMatcher
        {
            public string NormalizedName;
            public NameContainsMatcher()
            {
            }

            internal bool ContainsName(string ba)
            {
                // First tries plain containment. For names of at least 8 characters and normalised
                // text of at least 6, it also accepts a name that contains the first 8 characters
                // of the text, or all of it when the text is 6 or 7 long. For example, text
                // ABCDEFGHIJ matches the name XXABCDEFGHYY. An empty name always matches, because
                // any string contains the empty string.
                return NormalizedName.Contains(ba) || (ba.Length >= 8 && NormalizedName.Length >= 6 && ba.Contains(NormalizedName[..global::System.Math.Min(NormalizedName.Length, 8)]));
            }
        }

        private sealed class RegexListMatcher
        {
            public global::System.Collections.Generic.List<string> Patterns;
            public RegexListMatcher()
            {
            }

            /// <summary>
            /// Removes every match of plus.um() from ba. Inputs with fewer than 4 characters left
            /// never match, whatever the pattern list holds.
            /// </summary>
            internal bool MatchesRegexPattern(string ba)
            {
                ContainsMatcher bb = new ContainsMatcher
                {
                    Pattern = global::System.Text.RegularExpressions.Regex.Replace(ba, plus.um(), plus.s())
                };
                return bb.Pattern.Length >= 4 && Patterns.Any(bb.ContainsEither);
            }
        }

        private sealed class ContainsMatcher
        {
            public string Pattern;
            public ContainsMatcher()
            {
            }

            internal bool ContainsEither(string ba)
            {
                // Containment is tested both ways with ordinal, case-sensitive comparison, so a
                // short list entry inside the stripped text also counts.
                return ba.Contains(Pattern) || Pattern.Contains(ba);
            }
        }

        private sealed class RegexPatternMatcher
        {
            public string Pattern;

            public string RawPattern;
            public RegexPatternMatcher()
            {
            }

            internal bool IsMatch(string ba)
            {
                // The input is upper-cased but Pattern is not, so Pattern is used as regex text
                // between plus.BIH() and plus.BIh(). The combined pattern is rebuilt on every
                // call.
                return global::System.Text.RegularExpressions.Regex.IsMatch(ba.ToUpperInvariant(), plus.BIH() + Pattern + plus.BIh());
            }

            internal bool IsRawMatch(string ba)
            {
                // The input is matched as given, with no case change or wrapping.
                return global::System.Text.RegularExpressions.Regex.IsMatch(ba, RawPattern);
            }
        }

        /// <summary>
        /// Resolve finds candidates by description and cent key and claims at most one per call. A
        /// claimed candidate is marked final so no later call can take it, which means the order of
        /// calls decides which entry gets which candidate.
        /// </summary>
        private sealed class BillPairResolver
        {
            public global::System.Func<string, bool> Matcher;

            public global::System.Collections.Generic.Dictionary<(string EntityId, long Amount), global::System.Collections.Generic.List<ParseState>> CandidatesByKey;

            public global::System.Collections.Generic.Dictionary<global::WebHost.LedgerEntry, string> LabelByItem;

            public global::System.Func<CacheStore.SectionInfo, bool> Filter;
            public BillPairResolver()
            {
            }

            internal bool Accepts(CacheStore.SectionInfo ba)
            {
                // Unlike IsMatched, there is no null check here, so a null Matcher throws.
                return Matcher(ba.Title);
            }

            internal ParseState Resolve(global::WebHost.LedgerEntry ba, bool bb)
            {
                PairMatchContext bc;
                // An entry whose key has no candidate list gets null right away.
                if (!CandidatesByKey.TryGetValue(Reconciler.GetDescriptionAndCents(ba), out global::System.Collections.Generic.List<ParseState> bd))
                {
                    return null;
                }

                bc = new PairMatchContext
                {
                    IsPositive = (ba.D() > 0),
                    Transaction = ba,
                    Owner = this
                };
                // The first pass takes the first unclaimed candidate whose HasDate equals whether
                // D() is positive. Only when that finds nothing and bb is true does the fallback
                // pass run. The fallback takes the first unclaimed candidate with HasAmount, or
                // any unclaimed candidate when IsMatched holds for the entry.
                ParseState be = bd.FirstOrDefault(bc.IsExactMatch) ?? (bb ? bd.FirstOrDefault(bc.IsFallbackMatch) : null);
                if (be is not null)
                {
                    // Marking the candidate final removes it from both passes for every later
                    // entry with the same key.
                    be.IsFinal = true;
                }

                return be;
            }

            internal bool IsMatched(global::WebHost.LedgerEntry ba)
            {
                // Gives false for a null Matcher, for entries with l() true, and for a blank F().
                // Only then is Matcher called on F().
                return Matcher != null && !ba.l() && !string.IsNullOrWhiteSpace(ba.F()) && Matcher(ba.F());
            }

            internal (global::WebHost.LedgerEntry, string) GetLabeledPair(global::WebHost.LedgerEntry ba)
            {
                // The indexer throws when the entry has no label, so pass only entries that are
                // keys of LabelByItem.
                return (ba, LabelByItem[ba]);
            }
        }

        private sealed class PairMatchContext
        {
            public bool IsPositive;

            public global::WebHost.LedgerEntry Transaction;

            public BillPairResolver Owner;
            public PairMatchContext()
            {
            }

            /// <summary>
            /// Already claimed candidates are rejected first in both tests.
            /// </summary>
            internal bool IsExactMatch(ParseState ba)
            {
                if (ba.IsFinal)
                {
                    return false;
                }

                return ba.HasDate == IsPositive;
            }

            internal bool IsFallbackMatch(ParseState ba)
            {
                if (ba.IsFinal)
                {
                    return false;
                }

                // The second clause does not depend on the candidate. Once the owner matches the
                // transaction, the first unclaimed candidate in the list wins.
                return ba.HasAmount || Owner.IsMatched(Transaction);
            }
        }

        private sealed class SplitFilter
        {
            public string Account;

            public global::System.Collections.Generic.HashSet<global::WebHost.LedgerEntry> SeenItems;

            public global::System.Func<CacheStore.SectionInfo, bool> OtherAccountPredicate;

            public global::System.Func<CacheStore.SectionInfo, bool> SameAccountPredicate;

            public global::System.Func<global::WebHost.LedgerEntry, bool> UnseenPredicate;
            public SplitFilter()
            {
            }

            /// <summary>
            /// Rejects sections whose title equals Account, ignoring case. Of the rest, only those
            /// whose weight rounds to a positive amount pass. Zero and negative weights fail.
            /// </summary>
            internal bool IsOtherAccount(CacheStore.SectionInfo ba)
            {
                if (SameTextIgnoreCase(ba.Title, Account))
                {
                    return false;
                }

                return RoundToCents(ba.Weight) > 0;
            }

            /// <summary>
            /// Mirrors IsOtherAccount with the title test inverted, so together the two split
            /// positive-weight sections by title.
            /// </summary>
            internal bool IsSameAccount(CacheStore.SectionInfo ba)
            {
                if (!SameTextIgnoreCase(ba.Title, Account))
                {
                    return false;
                }

                return RoundToCents(ba.Weight) > 0;
            }

            internal bool IsUnseen(global::WebHost.LedgerEntry ba)
            {
                return !SeenItems.Contains(ba);
            }
        }

        private sealed class CategoryFilter
        {
            public string Account;

            public global::System.Collections.Generic.List<global::WebHost.Account> Rules;

            public global::System.Func<CacheStore.SectionInfo, bool> TotalPredicate;
            public CategoryFilter()
            {
            }

            internal bool IsOtherAccountWithTotal(CacheStore.SectionInfo ba)
            {
                if (SameTextIgnoreCase(ba.Title, Account))
                {
                    return false;
                }

                // Unlike SplitFilter, any non-zero ToMagnitudeCents result passes, not only
                // positive ones.
                return ToMagnitudeCents(ba.Weight) != 0;
            }

            /// <summary>
            /// Builds a matcher for the category, name and flag, and reports whether any rule
            /// matches all three. An empty Rules list gives false.
            /// </summary>
            internal bool MatchesRule(string ba, string bb, bool bc)
            {
                CategoryItemMatcher bd = new CategoryItemMatcher
                {
                    Category = ba,
                    Name = bb,
                    Flag = bc
                };
                return Rules.Any(bd.MatchesRuleItem);
            }
        }

        private sealed class CategoryItemMatcher
        {
            public string Category;

            public string Name;

            public bool Flag;
            public CategoryItemMatcher()
            {
            }

            internal bool MatchesRuleItem(global::WebHost.Account ba)
            {
                // The category is compared ordinally with case, the name ignoring case, and the
                // flag exactly.
                return ba.Key == Category && global::System.String.Equals(ba.LedgerName, this.Name, global::System.StringComparison.OrdinalIgnoreCase) && ba.IsEdited == Flag;
            }
        }

        private sealed class ExcludeNameFilter
        {
            public string Name;

            public CategoryFilter Filter;
            public ExcludeNameFilter()
            {
            }

            /// <summary>
            /// Keeps every string except Name, ignoring case.
            /// </summary>
            internal bool IsNotName(string ba)
            {
                return !global::System.String.Equals(ba, Name, global::System.StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesNameExact(string ba)
            {
                // Same rule lookup as MatchesNameLoose, but requires the rule's D() flag to be
                // true rather than false.
                return Filter.MatchesRule(ba, Name, true);
            }

            internal bool MatchesNameLoose(string ba)
            {
                return Filter.MatchesRule(ba, Name, false);
            }
        }

        private sealed class GroupSelector
        {
            public global::System.Collections.Generic.ISet<string> Names;

            public global::System.Collections.Generic.HashSet<global::WebHost.LedgerEntry> Excluded;

            public global::System.Func<global::WebHost.LedgerEntry, bool> NotExcludedPredicate;
            public GroupSelector()
            {
            }

            /// <summary>
            /// Skips entries with l() true or a blank F(). The rest count only when their F() is
            /// not already in Names.
            /// </summary>
            internal bool IsCounted(global::WebHost.LedgerEntry ba)
            {
                if (ba.l())
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(ba.F()))
                {
                    return false;
                }

                return !Names.Contains(ba.F());
            }

            /// <summary>
            /// Decides which side a group falls on from the entries that are not excluded. If every
            /// entry is excluded, the whole group is used instead. The Guid comes from the first
            /// entry of the full group, not of the filtered list.
            /// </summary>
            internal (string Guid, bool Debit) SelectGroupKey(IGrouping<string, global::WebHost.LedgerEntry> ba)
            {
                // The predicate delegate is created on the first call and reused through
                // NotExcludedPredicate after that.
                global::System.Collections.Generic.List<global::WebHost.LedgerEntry> bb = ba.Where(NotExcludedPredicate ??= new global::System.Func<global::WebHost.LedgerEntry, bool>(IsNotExcludedItem)).ToList();
                if (bb.Count is 0)
                {
                    bb = ba.ToList();
                }

                double bc = bb.Sum(LambdaCache.AmountScoreSelector ??= new global::System.Func<global::WebHost.LedgerEntry, double>(LambdaCache.Instance.GetCredit));
                double bd = bb.Sum(LambdaCache.AmountWeightSelector ??= new global::System.Func<global::WebHost.LedgerEntry, double>(LambdaCache.Instance.GetDebit));
                // A difference of at least 0.005 between the sums decides directly. For example,
                // sums of 120.00 and 80.00 give true. Sums of 100.000 and 99.998 are treated as a
                // tie, broken by the sign of c() on the first entry from GroupAndChain.
                bool be = global::System.Math.Abs(bc - bd) >= 0.005 ? bc > bd : GroupAndChain(bb).First().c() > 0;
                return (ba.First().F(), be);
            }

            internal bool IsNotExcludedItem(global::WebHost.LedgerEntry ba)
            {
                return !Excluded.Contains(ba);
            }
        }

        private sealed partial class AlignmentContext
        {
            /// <summary>
            /// TakeLimited compares row indices with this value, and rows at or after it are capped
            /// to MaxCount groups.
            /// </summary>
            public int ThresholdIndex;

            public int MaxCount;

            public Interval Bounds;

            public string Key;

            /// <summary>
            /// Column ranges by left and right edge. NearestRangeIndex returns positions in this
            /// list, and SplitIndex and FlaggedGroup refer to those positions.
            /// </summary>
            public global::System.Collections.Generic.List<(double CLeft, double CRight)> Ranges;

            public global::System.Collections.Generic.List<Interval> Markers;

            /// <summary>
            /// A negative value turns off NeedsSplit, IsSplitCandidate's column test and
            /// SplitGroups.
            /// </summary>
            public int SplitIndex;

            public int FlaggedGroup;

            public global::System.Collections.Generic.List<string> Labels;

            public double MinGap;

            public double MaxGap;

            public global::System.Collections.Generic.List<(double CLeft, double CRight)> Intervals;

            public global::System.Collections.Generic.List<global::System.Collections.Generic.List<Group>> Groups;

            public global::System.Func<Interval, bool> FreeSegmentFilter;

            public global::System.Func<Group, bool> KeyRowFilter;

            public global::System.Func<Word2, bool> OtherSplitSideFilter;

            public global::System.Func<Word2, bool> NotTargetFilter;

            public global::System.Func<Word2, bool> TargetFilter;

            public global::System.Func<double, bool> PrimaryLevelFilter;

            public global::System.Func<double, bool> SecondaryLevelFilter;

            public global::System.Func<global::System.Collections.Generic.List<Group>, bool> FirstTargetGroupFilter;

            public global::System.Func<global::System.Collections.Generic.List<Group>, bool> LastOnlyTargetGroupFilter;

            public global::System.Func<Word2, bool> InIntervalFilter;
            public AlignmentContext()
            {
            }

            /// <summary>
            /// Take is lazy, and a negative MaxCount is clamped to 0, which yields no groups.
            /// Indices below ThresholdIndex return the list itself, uncapped.
            /// </summary>
            internal global::System.Collections.Generic.IEnumerable<Group> TakeLimited(global::System.Collections.Generic.List<Group> ba, int bb)
            {
                global::System.Collections.Generic.IEnumerable<Group> bc;
                if (bb >= ThresholdIndex)
                {
                    return ba.Take(global::System.Math.Max(val1: 0, val2: MaxCount));
                }

                {
                    return bc = ba;
                }
            }

            internal bool OverlapsBounds(Word2 ba)
            {
                // Widens Bounds by 40 on each side and uses strict comparisons. With bounds 100 to
                // 200, a word spanning 230 to 260 passes because 230 < 240, but a word starting at
                // exactly 240 does not.
                return ba.Box.Left < Bounds.End + 40d && ba.Box.Right > Bounds.Start - 40d;
            }

            internal bool HasOverlap(Group ba)
            {
                return ba.Items.Any(predicate: this.IsInRange);
            }

            /// <summary>
            /// Only words whose text passes IsMeasurement are considered, and then only when they
            /// overlap the widened bounds.
            /// </summary>
            internal bool IsInRange(Word2 ba)
            {
                if (!IsMeasurement(ba.Text))
                {
                    return false;
                }

                return OverlapsBounds(ba);
            }

            /// <summary>
            /// Requires both a measurement word inside the bounds and at least one item that passes
            /// LambdaCache.Instance.IsHeaderCell.
            /// </summary>
            internal bool ShouldSplit(Group ba)
            {
                if (HasOverlap(ba))
                {
                    return ba.Items.Any(LambdaCache.CellNonEmptyPredicate ??= new global::System.Func<Word2, bool>(LambdaCache.Instance.IsHeaderCell));
                }

                return false;
            }

            internal bool MatchesKey(Group ba)
            {
                // Exact ordinal comparison of the group's row text with Key.
                return RowText(ba) == Key;
            }

            /// <summary>
            /// Picks the marker with the greatest overlap weight and uses its label when that
            /// weight is positive. Otherwise it falls back to the marker nearest by distance from
            /// centre. An empty Markers list makes First throw.
            /// </summary>
            internal string LabelFor((double, double) c)
            {
                OverlapCalculator ba = new OverlapCalculator
                {
                    Range = c
                };
                (Interval, double) bb = Markers.Select(ba.GetOverlap).OrderByDescending(LambdaCache.FragmentWeightSelector ??= new global::System.Func<(Interval, double), double>(LambdaCache.Instance.GetFragmentWeight)).First();
                if (bb.Item2 > 0)
                {
                    return bb.Item1.Label;
                }

                return Markers.OrderBy(ba.GetDistanceFromCenter).First().Label;
            }

            /// <summary>
            /// Overlap is min(right) minus max(left), which is negative when there is no overlap,
            /// so every word gets some index. Ties keep the earlier range. For a word spanning 50
            /// to 70 with ranges (0,40) and (80,120), both give -10 and index 0 wins. An empty
            /// Ranges list returns 0.
            /// </summary>
            internal int NearestRangeIndex(Word2 ba)
            {
                double bb = ba.Box.Left;
                double bc = ba.Box.Right;
                int bd = 0;
                double be = double.MinValue;
                for (int bf = 0; bf < Ranges.Count; bf++)
                {
                    double bg = global::System.Math.Min(bc, Ranges[bf].CRight) - global::System.Math.Max(bb, Ranges[bf].CLeft);
                    if (bg <= be)
                    {
                        continue;
                    }

                    be = bg;
                    bd = bf;
                }

                return bd;
            }

            /// <summary>
            /// A segment is free when no column range overlaps it according to
            /// SpanFilter.Overlaps2.
            /// </summary>
            internal bool IsFreeSegment(Interval ba)
            {
                SpanFilter bb = new SpanFilter
                {
                    Span = ba
                };
                return !Ranges.Any(bb.Overlaps2);
            }

            internal bool IsNotKey(Group ba)
            {
                return !MatchesKey(ba);
            }

            internal bool IsInRangeFallback(Word2 ba)
            {
                return IsMeasurement(ba.Text) && OverlapsBounds(ba);
            }

            internal bool HasSplitItem(Group ba)
            {
                return ba.Items.Any(predicate: this.IsSplitCandidate);
            }

            /// <summary>
            /// A candidate is a measurement word inside the widened bounds that does not sit
            /// nearest the split column. When SplitIndex is negative, the column test is skipped.
            /// </summary>
            internal bool IsSplitCandidate(Word2 ba)
            {
                if (!IsMeasurement(ba.Text))
                {
                    return false;
                }

                if (!OverlapsBounds(ba))
                {
                    return false;
                }

                if (SplitIndex >= 0 && NearestRangeIndex(ba) == SplitIndex)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Applies only when SplitIndex is set, the row is not the key row, and the row has no
            /// measurement word outside the split column. The row must then not be made up entirely
            /// of IsRegexCell items, and every word nearest FlaggedGroup must pass IsCellInRange.
            /// If the row also has a word in the split column, it qualifies. If it does not, every
            /// item must pass IsCellBounded.
            /// </summary>
            internal bool NeedsSplit(Group ba)
            {
                if (SplitIndex >= 0 && !MatchesKey(ba) && !HasSplitItem(ba))
                {
                    if (!ba.Items.All(LambdaCache.CellFlaggedPredicate ??= new global::System.Func<Word2, bool>(LambdaCache.Instance.IsRegexCell)) && ba.Items.Where(predicate: this.SideMatches).All(LambdaCache.CellBoundedPredicate ??= new global::System.Func<Word2, bool>(LambdaCache.Instance.IsCellInRange)))
                    {
                        if (!ba.Items.Any(new global::System.Func<Word2, bool>(this.IsSplitSide)))
                        {
                            return ba.Items.All(LambdaCache.CellInRangePredicate ??= new global::System.Func<Word2, bool>(LambdaCache.Instance.IsCellBounded));
                        }

                        return true;
                    }
                }

                return false;
            }

            internal bool SideMatches(Word2 ba)
            {
                return NearestRangeIndex(ba) == FlaggedGroup;
            }

            internal bool IsSplitSide(Word2 ba)
            {
                return NearestRangeIndex(ba) == SplitIndex;
            }

            /// <summary>
            /// Merges suitable neighbouring rows into target rows, the rows chosen by
            /// GapSplitter.IsTargetIndex. Merged rows are then removed from the list ba in place.
            /// </summary>
            internal void SplitGroups(global::System.Collections.Generic.List<Group> ba)
            {
                GapSplitter bb = new GapSplitter
                {
                    Context = this,
                    Groups = ba
                };
                if (SplitIndex < 0)
                {
                    return;
                }

                // With fewer than two target rows there is no gap to measure, so nothing changes.
                bb.Indices = global::System.Linq.Enumerable.Range(start: 0, count: bb.Groups.Count).Where(predicate: bb.IsTargetIndex).ToList();
                if (bb.Indices.Count < 2)
                {
                    return;
                }

                global::System.Collections.Generic.List<double> bc = new global::System.Collections.Generic.List<double>();
                for (int i = bb.Indices[0]; i < bb.Indices[^1]; i++)
                {
                    // Each gap is the Total of one row minus the Total of the next row. Only
                    // differences above 0.5 are kept, rounded to one decimal. Zero and negative
                    // differences are dropped.
                    double bd = bb.Groups[i].Total - bb.Groups[i + 1].Total;
                    if (bd <= 0.5)
                    {
                        continue;
                    }

                    bc.Add(global::System.Math.Round(bd, 1));
                }

                if (bc.Count == 0)
                {
                    return;
                }

                bb.ReferenceWidth = bc.Min();
                double be = bc.Where(bb.IsWideGap).DefaultIfEmpty(0d).Min();
                bool bf = be > 0 && !(bc.Count(bb.IsNarrowGap) < 2);
                // When a wide gap exists and at least two gaps count as narrow, Tolerance is the
                // midpoint. For gaps 12.0, 12.0 and 24.5 that gives (12.0 + 24.5) / 2 = 18.25.
                // Otherwise Tolerance is 12.0 × 1.35 = 16.2.
                bb.Tolerance = bf ? ((bb.ReferenceWidth + be) / 2) : (bb.ReferenceWidth * 1.35);
                global::System.Collections.Generic.HashSet<int> bg = new global::System.Collections.Generic.HashSet<int>();
                foreach (int bi in bb.Indices)
                {
                    // Target rows that already hold a word in the split column are left as they
                    // are.
                    if (bb.Groups[bi].Items.Any(OtherSplitSideFilter ??= new global::System.Func<Word2, bool>(IsOtherSplitSide)))
                    {
                        continue;
                    }

                    int bj = -1;
                    double bk = double.MaxValue;
                    int[] bm = [bi - 1, bi + 1];
                    foreach (int bn in bm)
                    {
                        // A neighbour is rejected if it is outside the list, already merged, a
                        // ShouldSplit row, not a NeedsSplit row, or flagged by HasNearbyIndex.
                        if (bn < 0 || bn >= bb.Groups.Count || bg.Contains(bn) || ShouldSplit(bb.Groups[bn]) || !NeedsSplit(bb.Groups[bn]) || bb.HasNearbyIndex(bn))
                        {
                            continue;
                        }

                        double bo = global::System.Math.Abs(bb.Groups[bn].Total - bb.Groups[bi].Total);
                        // Neighbours more than three reference widths away in Total are too far to
                        // merge.
                        if (bo > bb.ReferenceWidth * 3)
                        {
                            continue;
                        }

                        int bp = bn + (bn - bi);
                        // bp is the row on the far side of the neighbour. If that row is a
                        // ShouldSplit row at least as close to the neighbour, the neighbour is
                        // left for it instead.
                        if (bp >= 0 && bp < bb.Groups.Count && ShouldSplit(bb.Groups[bp]) && global::System.Math.Abs(bb.Groups[bp].Total - bb.Groups[bn].Total) <= bo)
                        {
                            continue;
                        }

                        // The strict comparison lets the row above win a tie, because it is
                        // checked first.
                        if (bo < bk)
                        {
                            bk = bo;
                            bj = bn;
                        }
                    }

                    if (bj < 0)
                    {
                        continue;
                    }

                    bb.Groups[bi].Items.AddRange(collection: bb.Groups[bj].Items);
                    // After merging, the row's items are re-sorted with CompareCellTop so they are
                    // in order again.
                    bb.Groups[bi].Items.Sort(comparison: LambdaCache.CellLeftComparer ??= new global::System.Comparison<Word2>(LambdaCache.Instance.CompareCellTop));
                    bg.Add(bj);
                }

                // Indices are removed from highest to lowest so that each removal leaves the
                // remaining indices still valid.
                int[] bl = [.. bg.OrderByDescending(LambdaCache.IntIdentitySelector ??= new global::System.Func<int, int>(LambdaCache.Instance.GetIntIdentity))];
                foreach (int bq in bl)
                {
                    bb.Groups.RemoveAt(bq);
                }
            }

            /// <summary>
            /// Gives the same result as IsSplitSide. SplitGroups uses it through
            /// OtherSplitSideFilter to skip target rows that already hold a split-column word.
            /// </summary>
            internal bool IsOtherSplitSide(Word2 ba)
            {
                return NearestRangeIndex(ba) == SplitIndex;
            }
        }
    }
}
