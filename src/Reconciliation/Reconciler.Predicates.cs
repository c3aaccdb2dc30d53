/*
 * Holds the small predicates, selectors and state objects that the reconciler's LINQ queries take
 * as delegates. LambdaCache methods test or project ledger entries, Author items, words, regex
 * matches and tuples. Each other nested class keeps captured values in public fields, such as a
 * table and column map, expected names, a token list or a mask, and exposes methods that read
 * them. A caller must fill those fields before passing a method on as a delegate. Several classes
 * store a Func in a field on first use and reuse it, and child objects such as ContactTokenFilter
 * and GroupPeerTest hold a reference back to their owner to reach its shared state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Reporting2;
using WebHost;

namespace Reconciliation
{
    public static partial class Reconciler
    {
        private sealed partial class LambdaCache
        {
            /// <summary>
            /// TrimStart removes every leading '0' and nothing else, so "0042" gives "42" and "000"
            /// gives an empty string.
            /// </summary>
            internal string StripLeadingZeros(Match match) {
                return match.Value.TrimStart('0');
            }

            /// <summary>
            /// True only when two things hold. The B() text, or Messages.s() when B() is null, must
            /// match the gm() pattern, and at least one of D() or c() must be above zero. An entry
            /// with zero or negative values in both fails even when its date text matches.
            /// </summary>
            internal bool HasDateAndAmount(LedgerEntry entry) {
                return Regex.IsMatch(entry.B() ?? Resources.Messages.s(), Resources.Messages.gm()) && (entry.D() > 0d || entry.c() > 0d);
            }

            /// <summary>
            /// Identity selector over bool, used where a query asks whether any or all values in a
            /// sequence of flags are true.
            /// </summary>
            internal bool IsTrue(bool value) {
                return value;
            }

            /// <summary>
            /// Builds a fresh Author and sets it from the source's A(), a() and hcd() through the A
            /// overloads, which are picked by argument type. The source object is never changed.
            /// </summary>
            internal Author CopyAuthor(Author author) {
                Author copy = new Author();
                copy.Name = author.Name;
                copy.Amount = author.Amount;
                copy.IsFixed = author.IsFixed;
                return copy;
            }

            internal string TrimDotsAndQuotes(string text) {
                // Trim works only at the two ends, so "'abc.'" becomes "abc" while dots or quotes
                // inside the text stay.
                return text.Trim(new char[] { '.', '\'' });
            }

            internal bool IsNotEmpty(string text) {
                // A whitespace-only string still passes here, unlike the IsNotBlank checks, and a
                // null argument throws.
                return text.Length > 0;
            }

            internal bool MatchesWordPattern(string text) {
                // The text is matched as given, not upper-cased first, unlike the MatchesPattern
                // methods further down.
                return Regex.IsMatch(text, Resources.Messages.Bhx());
            }

            internal string ToUpperText(string text) {
                // Invariant upper-casing gives the same result on every machine culture, so later
                // ordinal comparisons and regex tests don't depend on locale.
                return text.ToUpperInvariant();
            }

            /// <summary>
            /// True if any one of three tests passes: IsNoiseWord, membership in ExtendedTerms, or
            /// a match against the HU() pattern. The tests short-circuit from left to right.
            /// </summary>
            internal bool IsNoiseOrExtendedTerm(string word) {
                return Reconciler.IsNoiseWord(word) || Reconciler.ExtendedTerms.Contains(word) || Regex.IsMatch(word, Resources.Messages.HU());
            }

            /// <summary>
            /// Word-length floors of two or three characters are used to drop fragments. A
            /// one-letter word such as "A" fails this test and "AB" passes.
            /// </summary>
            internal bool IsAtLeastTwoChars(string word) {
                return word.Length >= 2;
            }

            internal bool IsAtLeastThreeChars(string word) {
                return word.Length >= 3;
            }

            internal bool IsLongEnough(string word) {
                return word.Length >= 2;
            }

            internal bool IsMeaningfulWord(string word) {
                // Negates only the IsNoiseWord and HU() tests. A word found in ExtendedTerms can
                // still pass here although IsNoiseOrExtendedTerm reports it.
                return !Reconciler.IsNoiseWord(word) && !Regex.IsMatch(word, Resources.Messages.HU());
            }

            internal bool IsNotPrefixTerm(string word) {
                // Membership follows the comparer of the PrefixTerms collection, so case handling
                // depends on how that set was built.
                return !Reconciler.PrefixTerms.Contains(word);
            }

            /// <summary>
            /// GetFragmentWeight, FormatRange and GetPairFirst are overloads told apart by tuple
            /// shape. This one projects the string half of a (string, string[]) pair, for use as a
            /// key selector.
            /// </summary>
            internal string GetFragmentWeight((string, string[]) pair) {
                return pair.Item1;
            }

            internal bool IsTrue2(bool value) {
                return value;
            }

            /// <summary>
            /// Projects the third field, a bool, of the four-field tuple whose first field is an
            /// Identified and whose second is an int position.
            /// </summary>
            internal bool GetFragmentWeight((Identified, int, bool, bool) field) {
                return field.Item3;
            }

            /// <summary>
            /// Projects the int second field. PositionFilter compares this same field against its
            /// Position.
            /// </summary>
            internal int FormatRange((Identified, int, bool, bool) field) {
                return field.Item2;
            }

            internal string GetPairFirst((Identified, int, bool, bool) field) {
                // Reads A() from the Identified held in the first field.
                return field.Item1.Name;
            }

            internal int GetRowInteriorCells((Identified, int, bool, bool) field) {
                return field.Item2;
            }

            internal (LedgerEntry, int) ToIndexedPair(LedgerEntry entry, int index) {
                // Matches the indexed Select overload, so each entry keeps its zero-based position
                // through later grouping. For entries e0, e1 and e2 with B() values x, y and x,
                // the pairs are (e0,0), (e1,1) and (e2,2). Grouping them by GetFragmentWeight then
                // puts indexes 0 and 2 together.
                return (entry, index);
            }

            internal string GetFragmentWeight((LedgerEntry, int) item) {
                // Grouping key for an indexed pair: the entry's B(), or Messages.s() when B() is
                // null. Entries with a null B() therefore share one group with entries whose B()
                // equals that fallback.
                return item.Item1.B() ?? Resources.Messages.s();
            }

            internal string GetGroupKey(IGrouping<string, (LedgerEntry, int)> group) {
                return group.Key;
            }

            internal int FormatRange((LedgerEntry, int) item) {
                // Returns the saved position, so a group's members can be sorted back into their
                // original input order.
                return item.Item2;
            }

            internal LedgerEntry GetPairFirst((LedgerEntry, int) item) {
                return item.Item1;
            }

            internal bool HasZeroBalance(LedgerEntry entry) {
                // Exact double comparison. Both 0.0 and -0.0 pass, but a rounding remainder such
                // as 1e-12 does not.
                return entry.d() == 0d;
            }

            internal long GetBalanceCents(LedgerEntry entry) {
                // Converts d() with ToCents so balances can be compared as long values instead of
                // doubles.
                return Reconciler.ToCents(entry.d());
            }

            internal long GetOpeningBalanceCents(LedgerEntry entry) {
                // Computes d() minus D() plus c() after converting each value with ToCents on its
                // own, so the sum runs on longs. If the three converted values are 10000, 3000 and
                // 500, the result is 10000 - 3000 + 500 = 7500.
                return Reconciler.ToCents(entry.d()) - Reconciler.ToCents(entry.D()) + Reconciler.ToCents(entry.c());
            }

            internal bool IsLongEnough2(string word) {
                return word.Length >= 2;
            }

            internal string GetFragmentWeight((IndexedRecord, string) item) {
                // Keys an (IndexedRecord, string) pair by the record's Original text and ignores
                // the string half.
                return item.Item1.Original;
            }

            internal bool IsSkipTerm(string word) {
                // Membership follows the comparer SkipTerms was built with.
                return Reconciler.SkipTerms.Contains(word);
            }

            internal string GetOriginal(IndexedRecord record) {
                return record.Original;
            }

            internal string FormatRange((IndexedRecord, string) item) {
                return item.Item1.Original;
            }

            internal bool EqualsLabel(string text) {
                // The input is trimmed before an ordinal, case-insensitive comparison with Oj(),
                // so surrounding spaces and letter case don't matter. The Oj() value itself is not
                // trimmed.
                return string.Equals(text.Trim(), Resources.Messages.Oj(), StringComparison.OrdinalIgnoreCase);
            }

            internal string GetMatchValue(Match match) {
                return match.Value;
            }

            internal bool IsNotShortTerm(string word) {
                // Keeps words that are not in ShortTerms. The three IsNotShortTerm variants run
                // the same test.
                return !Reconciler.ShortTerms.Contains(word);
            }

            internal bool IsNotShortTerm2(string word) {
                return !Reconciler.ShortTerms.Contains(word);
            }

            internal bool IsLongEnough3(string word) {
                return word.Length >= 2;
            }

            internal bool IsTrue3(bool value) {
                return value;
            }

            internal bool IsTrue4(bool value) {
                return value;
            }

            internal bool GetRowsIdentity(List<string> words) {
                // True for an empty list, so a query can pick out or count lists that are left
                // with no words. A null list throws.
                return words.Count == 0;
            }

            internal bool IsNotShortTerm3(string word) {
                return !Reconciler.ShortTerms.Contains(word);
            }

            internal bool IsLongEnough4(string word) {
                return word.Length >= 2;
            }

            internal bool IsTrue5(bool value) {
                return value;
            }

            internal string GetTransactionName(Reporting2.Transaction transaction) {
                // Projects a() of a Reporting2.Transaction, for use as a selector such as a
                // grouping or lookup key.
                return transaction.GetLedgerName();
            }

            internal bool IsLongEnough5(string word) {
                return word.Length >= 2;
            }

            internal bool GetFragmentWeight((string, int) item) {
                // True only for a strictly positive count, so a pair whose second field is zero or
                // negative is dropped.
                return item.Item2 > 0;
            }

            internal int FormatRange((string, int) item) {
                return item.Item2;
            }

            internal string GetPairFirst((string, int) item) {
                return item.Item1;
            }

            internal bool IsLongEnough6(string word) {
                return word.Length >= 2;
            }

            internal bool IsSingleChar(string word) {
                // Exactly one character. An empty string fails, as does anything of two or more
                // characters.
                return word.Length == 1;
            }

            internal string Same(string text) {
                // Identity selector over string, used where a query method needs a key or element
                // selector that leaves the value unchanged.
                return text;
            }

            internal string Same2(string text) {
                return text;
            }

            internal bool IsAtLeastThreeChars2(string word) {
                return word.Length >= 3;
            }

            internal bool HasBlankName(Author author) {
                // Null, empty and whitespace-only A() values all count as blank.
                return string.IsNullOrWhiteSpace(author.Name);
            }

            internal string GetTrimmedName(Author author) {
                // Calls Trim on A() directly, so a query must drop blank or null names with
                // HasBlankName first or this throws.
                return author.Name.Trim();
            }

            internal bool HasDuplicates(IGrouping<string, Author> group) {
                // Count() walks the whole group. A group of one is not a duplicate, and one of two
                // or more is.
                return group.Count() > 1;
            }

            internal double GetAmount(Author author) {
                return author.Amount;
            }

            internal bool IsNotMarked(Author author) {
                // Negation of hcd(), so IsNotMarked and IsMarked split any Author list into two
                // disjoint parts.
                return !author.IsFixed;
            }

            internal bool IsMarked(Author author) {
                return author.IsFixed;
            }

            internal double GetAmount2(Author author) {
                return author.Amount;
            }

            internal bool IsLongWithDigit(string text) {
                // Needs at least eight characters, then at least one digit. Cache.IsSeparator
                // holds char.IsDigit; it is created on the first call and shared after that.
                // "INV12345" passes, "ABCDEFGH" has no digit and "A1" is too short. char.IsDigit
                // accepts any Unicode decimal digit, not only ASCII.
                if (text.Length >= 8) {
                    return text.Any(Reconciler.Cache.IsSeparator ?? (Reconciler.Cache.IsSeparator = new Func<char, bool>(char.IsDigit)));
                }
                return false;
            }

            internal int CountDigits(string text) {
                // Counts characters that pass char.IsDigit through the same shared
                // Cache.IsSeparator delegate, so "AB-12-3" gives 3.
                return text.Count(Reconciler.Cache.IsSeparator ?? (Reconciler.Cache.IsSeparator = new Func<char, bool>(char.IsDigit)));
            }

            internal int GetLength(string text) {
                return text.Length;
            }

            internal bool HasDebit(LedgerEntry entry) {
                // Strictly above zero, so a negative or zero D() fails.
                return entry.D() > 0d;
            }

            internal bool HasCredit(LedgerEntry entry) {
                return entry.c() > 0d;
            }

            internal string GetFragmentWeight((string, string) item) {
                // Concatenates Item2, BhY(), Item1 and Go() in that order. The tuple's second
                // field is written first.
                return item.Item2 + Resources.Messages.BhY() + item.Item1 + Resources.Messages.Go();
            }

            internal bool IsCompleteEntry(LedgerEntry entry) {
                // All four conditions must hold: K() differs from gu(), F() and e() are both
                // non-blank, and c() or D() is above zero. The != between strings compares their
                // values, not their references.
                return entry.K() != Resources.Messages.gu() && !string.IsNullOrWhiteSpace(entry.F()) && !string.IsNullOrWhiteSpace(entry.e()) && (entry.c() > 0d || entry.D() > 0d);
            }

            internal string GetDateText(LedgerEntry entry) {
                return entry.B() ?? Resources.Messages.s();
            }

            internal bool HasSplits(LedgerEntry entry) {
                return entry.l();
            }

            internal bool IsSelfOrRelated(LedgerEntry entry) {
                // True when F() and e() are the same text under SameTextIgnoreCase. Failing that,
                // it is true when l() holds and any Author in L() passes Closure.MatchesEntry. The
                // Closure carries the entry so that predicate can reach it. L() is never read when
                // l() is false, because && short-circuits.
                Closure closure = new Closure();
                closure.Transaction = entry;
                return Reconciler.SameTextIgnoreCase(closure.Transaction.F(), closure.Transaction.e()) || closure.Transaction.l() && closure.Transaction.L().Any(new Func<Author, bool>(closure.MatchesEntry));
            }

            internal bool HasSplits2(LedgerEntry entry) {
                return entry.l();
            }

            internal string GetDateRaw(LedgerEntry entry) {
                // Unlike GetDateText, this returns B() as is and can return null.
                return entry.B();
            }

            internal LedgerEntry Self(LedgerEntry entry) {
                // Identity selector over LedgerEntry, for use as an element or key selector.
                return entry;
            }

            internal string GetKind(LedgerEntry entry) {
                return entry.K();
            }

            internal bool IsPending(RecordStore.Observation observation) {
                // Keeps only observations whose GetStatus() is MatchStatus.Pending.
                return observation.GetStatus() == RecordStore.MatchStatus.Pending;
            }

            internal string GetName(Author author) {
                return author.Name;
            }

            internal bool IsNotBlank(string text) {
                return !string.IsNullOrWhiteSpace(text);
            }

            internal string TrimText(string text) {
                return text.Trim();
            }

            internal bool HasDate(LedgerEntry entry) {
                // The same date test that HasDateAndAmount applies, without the amount condition.
                return Regex.IsMatch(entry.B() ?? Resources.Messages.s(), Resources.Messages.gm());
            }

            internal bool HasZeroBalance2(LedgerEntry entry) {
                return entry.d() == 0d;
            }

            internal bool IsOtherKind(LedgerEntry entry) {
                // Both comparisons must fail, so this is true exactly when K() is neither gu() nor
                // dc(). That makes it the complement of the kind test at the start of
                // IsCandidateEntry.
                return entry.K() != Resources.Messages.gu() && entry.K() != Resources.Messages.dc();
            }

            internal double GetNetAmount(LedgerEntry entry) {
                // D() minus c(), so D() = 50 and c() = 20 gives 30. The result is negative when
                // c() is larger.
                return entry.D() - entry.c();
            }

            internal bool HasDate2(LedgerEntry entry) {
                return Regex.IsMatch(entry.B() ?? Resources.Messages.s(), Resources.Messages.gm());
            }

            internal bool HasZeroBalance3(LedgerEntry entry) {
                return entry.d() == 0d;
            }

            internal long GetFragmentWeight(((long, bool), long) item) {
                // Projects the outer long of a nested ((long, bool), long) tuple and skips the
                // inner pair.
                return item.Item2;
            }

            internal bool HasDate3(LedgerEntry entry) {
                return Regex.IsMatch(entry.B() ?? Resources.Messages.s(), Resources.Messages.gm());
            }

            internal bool HasZeroBalance4(LedgerEntry entry) {
                return entry.d() == 0d;
            }

            internal bool IsOtherKind2(LedgerEntry entry) {
                return entry.K() != Resources.Messages.gu() && entry.K() != Resources.Messages.dc();
            }

            internal double GetNetAmount2(LedgerEntry entry) {
                return entry.D() - entry.c();
            }

            internal bool IsPlainLongWord(string word) {
                // Three tests in order: at least four characters, not in ProperNouns, and no
                // digit. "BANK" passes, "BANK1" fails on the digit and "BNK" fails on length.
                if (word.Length >= 4 && !Reconciler.ProperNouns.Contains(word)) {
                    return !word.Any(Reconciler.Cache.IsSeparator ?? (Reconciler.Cache.IsSeparator = new Func<char, bool>(char.IsDigit)));
                }
                return false;
            }

            internal string GetMatchValue2(Match match) {
                return match.Value;
            }

            internal bool IsNotBlank2(string text) {
                return !string.IsNullOrWhiteSpace(text);
            }

            internal bool MatchesPattern1(string text) {
                // The text is upper-cased first, so the Bhy() pattern only has to describe
                // upper-case forms.
                return Regex.IsMatch(text.ToUpperInvariant(), Resources.Messages.Bhy());
            }

            internal bool MatchesPattern2(string text) {
                // Rejects text that matches BhZ(), then requires a match with Bhz(). The exclusion
                // runs first, and the text is upper-cased separately for each test.
                return !Regex.IsMatch(text.ToUpperInvariant(), Resources.Messages.BhZ()) && Regex.IsMatch(text.ToUpperInvariant(), Resources.Messages.Bhz());
            }

            internal bool MatchesPattern3(string text) {
                // Both lV() and BIA() must match the upper-cased text.
                return Regex.IsMatch(text.ToUpperInvariant(), Resources.Messages.lV()) && Regex.IsMatch(text.ToUpperInvariant(), Resources.Messages.BIA());
            }

            internal bool IsNotBlank3(string text) {
                return !string.IsNullOrWhiteSpace(text);
            }

            internal bool MatchesPattern4(string text) {
                // The blank check comes first, so null never reaches ToUpperInvariant.
                return !string.IsNullOrWhiteSpace(text) && Regex.IsMatch(text.ToUpperInvariant(), Resources.Messages.BIa());
            }

            internal bool MatchesPattern5(string text) {
                return Regex.IsMatch(text.ToUpperInvariant(), Resources.Messages.BIB());
            }

            internal bool DoesNotMatchPattern(string text) {
                // True when the upper-cased text does not match BIb().
                return !Regex.IsMatch(text.ToUpperInvariant(), Resources.Messages.BIb());
            }

            internal bool HasNoDigits(string text) {
                // True when no character is a digit, so an empty string passes.
                return !text.Any(Reconciler.Cache.IsSeparator ?? (Reconciler.Cache.IsSeparator = new Func<char, bool>(char.IsDigit)));
            }

            internal bool IsNotBlank4(string text) {
                return !string.IsNullOrWhiteSpace(text);
            }

            internal bool IsNotBlank5(string text) {
                return !string.IsNullOrWhiteSpace(text);
            }

            internal bool MatchesPattern7(string text) {
                return Regex.IsMatch(text.ToUpperInvariant(), Resources.Messages.BIC());
            }

            internal bool MatchesPattern8(string text) {
                // Unlike its neighbours, this test trims the text and relies on
                // RegexOptions.IgnoreCase instead of upper-casing.
                return Regex.IsMatch(text.Trim(), Resources.Messages.BIc(), RegexOptions.IgnoreCase);
            }

            internal bool MatchesPattern9(string text) {
                return Regex.IsMatch(text.ToUpperInvariant(), Resources.Messages.BID());
            }

            internal bool MatchesPattern10(string text) {
                return Regex.IsMatch(text.ToUpperInvariant(), Resources.Messages.BId());
            }

            internal bool HasDateAndAmount2(LedgerEntry entry) {
                return Regex.IsMatch(entry.B() ?? Resources.Messages.s(), Resources.Messages.gm()) && (entry.D() > 0d || entry.c() > 0d);
            }

            internal bool HasZeroBalance5(LedgerEntry entry) {
                return entry.d() == 0d;
            }

            internal string GetSectionTitle(CacheStore.SectionInfo section) {
                // A null Title falls back to Messages.s() before Trim, so Trim never sees null.
                return (section.Title ?? Resources.Messages.s()).Trim();
            }

            internal double GetLineCredit(LedgerLine line) {
                return line.Credit;
            }

            internal double GetLineDebit(LedgerLine line) {
                return line.Debit;
            }

            internal double GetNetAmount3(LedgerEntry entry) {
                return entry.D() - entry.c();
            }

            internal bool IsCandidateEntry(LedgerEntry entry) {
                // Four gates in order: K() is gu() or dc(); B() or its fallback matches gm(); D()
                // or c() is above zero; and k() equals neither BIE() nor BIe(). K() and k() are
                // separate members. Failing any gate ends at the final return false.
                if (entry.K() == Resources.Messages.gu() || entry.K() == Resources.Messages.dc()) {
                    if (Regex.IsMatch(entry.B() ?? Resources.Messages.s(), Resources.Messages.gm())) {
                        if (entry.D() > 0d || entry.c() > 0d) {
                            if (entry.k() != Resources.Messages.BIE()) {
                                return entry.k() != Resources.Messages.BIe();
                            }
                        }
                    }
                }
                return false;
            }

            internal string GetSectionTitle2(CacheStore.SectionInfo section) {
                return (section.Title ?? Resources.Messages.s()).Trim();
            }

            internal bool IsNotEmpty2(string text) {
                return text.Length > 0;
            }

            internal bool HasDate4(LedgerEntry entry) {
                return Regex.IsMatch(entry.B() ?? Resources.Messages.s(), Resources.Messages.gm());
            }

            internal (string, long, bool) GetGroupKey(IGrouping<(string, long, bool), LedgerEntry> group) {
                // Exposes the (string, long, bool) key of a group of entries, so that key can be
                // kept after filtering or projecting.
                return group.Key;
            }

            internal int CountGroup(IGrouping<(string, long, bool), LedgerEntry> group) {
                // Counts a group's entries, for example so that keys shared by more than one entry
                // can be found.
                return group.Count();
            }

            internal string AddPrefix(string text) {
                // Puts gv() in front of the text. The text itself is not trimmed or checked.
                return Resources.Messages.gv() + text;
            }

            internal string GetAccount(LedgerEntry entry) {
                return entry.F();
            }

            internal double GetCredit(LedgerEntry entry) {
                return entry.c();
            }

            internal double GetDebit(LedgerEntry entry) {
                return entry.D();
            }

            internal bool IsLongerThanTwo(string word) {
                // Strictly greater than two, which is the same floor as IsAtLeastThreeChars.
                return word.Length > 2;
            }
        }

        /// <summary>
        /// Carries one table's scan state. CellReader reads Total and ColumnMap through its Scanner
        /// reference, so both must be set before any CellReader is used.
        /// </summary>
        private sealed class RowScanner
        {
            /// <summary>
            /// Exclusive upper bound for row indexes passed to IsDetailRow.
            /// </summary>
            public int RowCount;
            public DataTable Table;
            public ColumnMap ColumnMap;
            /// <summary>
            /// Exclusive limit for shifted column indexes in CellReader.GetValue.
            /// </summary>
            public int Total;

            internal bool IsDetailRow(int rowIndex) {
                // Does not return true until every check passes. The index is within RowCount, the
                // AmountColumn cell is blank after trimming, the date cell is a valid date, and at
                // least one of the description, debit or reference cells is non-empty.
                if (rowIndex >= RowCount) {
                    return false;
                }
                // RowHandle is a struct, since its field is set without new, and ref passes the
                // same handle to each HasNonEmptyCell call without copying it.
                RowHandle handle;
                handle.Row = Table.Rows[rowIndex];
                if (Reconciler.ToInvariantString(handle.Row[ColumnMap.AmountColumn]).Trim().Length > 0) {
                    return false;
                }
                object dateValue = handle.Row[ColumnMap.DateColumn];
                // A DateTime cell is accepted as is. Any other value is turned into invariant
                // text, trimmed and run through NormalizeDate before the gm() test.
                if (!(dateValue is DateTime) && !Regex.IsMatch(Reconciler.NormalizeDate(Reconciler.ToInvariantString(dateValue).Trim()), Resources.Messages.gm())) {
                    return false;
                }
                return Reconciler.HasNonEmptyCell(ColumnMap.DescriptionColumn, ref handle) || Reconciler.HasNonEmptyCell(ColumnMap.DebitColumn, ref handle) || Reconciler.HasNonEmptyCell(ColumnMap.ReferenceColumn, ref handle);
            }
        }

        private sealed class RowReader
        {
            public DataRow Row;

            internal string ReadCell(int column) {
                // Returns the invariant string of the cell, trimmed.
                return Reconciler.ToInvariantString(Row[column]).Trim();
            }
        }

        private sealed class CellReader
        {
            public int Offset;
            public DataRow Row;
            public RowScanner Scanner;

            /// <summary>
            /// A negative column gives null. Columns after AmountColumn move right by Offset when
            /// Offset is non-zero, and give null when the moved index reaches Scanner.Total. With
            /// AmountColumn 3, Offset 1 and Total 8, column 5 reads Row[6], column 7 gives null
            /// because 8 &gt;= 8, and column 2 reads Row[2].
            /// </summary>
            internal object GetValue(int column) {
                if (column >= 0) {
                    if (column > Scanner.ColumnMap.AmountColumn && Offset != 0) {
                        if (column + Offset >= Scanner.Total) {
                            return null;
                        }
                        return Row[column + Offset];
                    }
                    return Row[column];
                }
                return null;
            }

            internal string GetText(int column) {
                // Reads Row[column] directly, without the Offset shift that GetValue applies.
                return Reconciler.ToInvariantString(Row[column]);
            }

            internal bool IsBalanceOrEmpty(int column) {
                // The balance column counts as true whatever it holds. Any other column is true
                // only when its trimmed text is empty.
                return column == Scanner.ColumnMap.BalanceColumn || Reconciler.ToInvariantString(Row[column]).Trim().Length == 0;
            }
        }

        private sealed class ValueMatcher
        {
            public string Expected;
            public Func<string, bool> Predicate;

            internal bool Matches(string value) {
                // Ordinal and case-sensitive, so "abc" does not match "ABC".
                return value.Equals(Expected, StringComparison.Ordinal);
            }
        }

        private sealed class NameMatcher
        {
            public string FirstName;
            public string LastName;
            public string Suffix;

            internal bool MatchesFirstName(string value) {
                // A null value falls back to Messages.s(), and the value is trimmed and compared
                // ignoring case. FirstName is compared as stored, so a stored value with
                // surrounding spaces never matches.
                return string.Equals((value ?? Resources.Messages.s()).Trim(), FirstName, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesLastName(Keyed item) {
                return string.Equals((item.a() ?? Resources.Messages.s()).Trim(), LastName, StringComparison.OrdinalIgnoreCase);
            }

            internal bool HasSuffix(Keyed item) {
                // B() needs at least four characters and must end with Suffix under ordinal
                // comparison.
                return item.B().Length >= 4 && item.B().EndsWith(Suffix, StringComparison.Ordinal);
            }

            internal bool IsSameFirst(Keyed item) {
                return MatchesFirstName(item.A());
            }

            internal bool IsOtherFirst(Keyed item) {
                return !MatchesFirstName(item.A());
            }

            internal bool IsSameFullName(Keyed item) {
                // Both the first-name and last-name tests must pass. The last-name test reads a()
                // rather than A().
                return MatchesFirstName(item.A()) && MatchesLastName(item);
            }
        }

        private sealed class WordSet
        {
            public HashSet<string> Words;

            internal bool Contains(string word) {
                return Words.Contains(word);
            }

            internal bool Lacks(string word) {
                // The inverse of Contains. Both use the comparer the Words set was built with.
                return !Words.Contains(word);
            }
        }

        private sealed class CountryFilter
        {
            public HashSet<string> Codes;
            public LedgerEntry Address;
            public Func<string, bool> CodeTest;
            public Func<Author, bool> PartTest;

            internal bool AllCodesKnown(string[] parts) {
                // True only when every part is in Codes, and true for an empty array. CodeTest is
                // created on the first call and reused.
                return parts.All(CodeTest ?? (CodeTest = new Func<string, bool>(IsKnownCode)));
            }

            internal bool IsKnownCode(string code) {
                return Codes.Contains(code);
            }

            internal bool MatchesAddress(Author author) {
                // Compares author.A() with e() of the stored Address using SameTextIgnoreCase.
                return Reconciler.SameTextIgnoreCase(author.Name, Address.e());
            }
        }

        private sealed class AddressFilter
        {
            public LedgerEntry Address;

            internal bool Matches(Author author) {
                return Reconciler.SameTextIgnoreCase(author.Name, Address.e());
            }
        }

        private sealed class MaskFilter
        {
            public bool[] Mask;

            internal bool IsUnmasked(string word, int index) {
                // Shaped for the indexed Where overload. The word is ignored and only Mask[index]
                // decides. Mask [false, true, false] over "A", "B", "C" keeps "A" and "C". Mask
                // must be at least as long as the sequence.
                return !Mask[index];
            }

            internal bool IsUnmasked2(string word, int index) {
                return !Mask[index];
            }
        }

        private sealed class ContactMatcher
        {
            public string City;
            public string Extension;
            public HashSet<string> Tokens;
            public List<Keyed> Contacts;
            public Func<Keyed, bool> Test;

            internal bool MatchesCity(string value) {
                // Null falls back to Messages.s(), and the value is trimmed and compared ignoring
                // case with City, which is used as stored.
                return string.Equals((value ?? Resources.Messages.s()).Trim(), City, StringComparison.OrdinalIgnoreCase);
            }

            internal bool HasExtension(Keyed contact) {
                // This EndsWith has no StringComparison argument, so it follows the current
                // culture's rules. NameMatcher.HasSuffix compares ordinally instead.
                return contact.B().Length >= 4 && contact.B().EndsWith(Extension);
            }

            internal bool IsInCity(Keyed contact) {
                return MatchesCity(contact.A());
            }

            internal bool IsOutsideCity(Keyed contact) {
                return !MatchesCity(contact.A());
            }

            internal bool IsInCityWithCode(Keyed contact) {
                // A() must match City and B() must be at least four characters long.
                return MatchesCity(contact.A()) && !(contact.B().Length < 4);
            }

            internal bool IsInCity2(Keyed contact) {
                return MatchesCity(contact.A());
            }

            internal bool IsOutsideCity2(Keyed contact) {
                return !MatchesCity(contact.A());
            }

            internal bool MatchesToken(string key) {
                // True when Tokens overlaps the word set of the key itself. Failing that, it is
                // true when some contact whose A() equals the key, ignoring case, has b() words
                // that overlap Tokens. The filter object carries the key and a back reference so
                // its predicate can reach Tokens.
                ContactTokenFilter filter = new ContactTokenFilter();
                filter.Owner = this;
                filter.Key = key;
                return Tokens.Overlaps(Reconciler.ToWordSet(filter.Key)) || Contacts.Any(new Func<Keyed, bool>(filter.Matches));
            }
        }

        private sealed class ContactTokenFilter
        {
            public string Key;
            public ContactMatcher Owner;

            internal bool Matches(Keyed contact) {
                // Both conditions must hold. The name comparison ignores case, and the overlap
                // uses the comparer of Owner.Tokens.
                return string.Equals(contact.A(), Key, StringComparison.OrdinalIgnoreCase) && Owner.Tokens.Overlaps(Reconciler.ToWordSet(contact.b()));
            }
        }

        private sealed class CodeFilter
        {
            public string Expected;

            internal bool Matches(string value) {
                // Converts the value with ToPrefixedKey and compares the result with Expected by
                // ordinal string equality.
                return Reconciler.ToPrefixedKey(value) == Expected;
            }
        }

        private sealed class TokenList
        {
            public List<string> Tokens;
        }

        private sealed class TokenMatcher
        {
            public int Start;
            public TokenList Tokens;

            /// <summary>
            /// Shaped for the indexed Select overload. The token at position offset of a phrase is
            /// compared with Tokens.Tokens[Start + offset]. With the list X, Y, Z, Start 1 and
            /// phrase Y, Z, both comparisons are true. The caller keeps Start plus the phrase
            /// length within the list.
            /// </summary>
            internal bool MatchesAt(string token, int offset) {
                return Tokens.Tokens[Start + offset] == token;
            }
        }

        private sealed class PositionFilter
        {
            public int Position;

            internal bool IsAtPosition((Identified, int, bool, bool) field) {
                // Picks the tuples whose int second field equals Position.
                return field.Item2 == Position;
            }

            internal bool IsAtPosition2((Identified, int, bool, bool) field) {
                return field.Item2 == Position;
            }
        }

        private sealed class GroupFilter
        {
            public List<LedgerEntry> Addresses;
            public List<long> Keys;
            public List<long> Groups;
            public bool[] Used;
            public int Index;
            public Func<int, bool> Test;

            /// <summary>
            /// True when no other index i has Keys[i] equal to Groups[index]. The index under test
            /// is skipped by GroupPeerTest. With Keys 5, 7, 5 and Groups[0] = 5, index 2 is a peer,
            /// so index 0 is not unique. Keys must hold at least Addresses.Count items.
            /// </summary>
            internal bool IsUnique(int index) {
                GroupPeerTest peerTest = new GroupPeerTest();
                peerTest.Filter = this;
                peerTest.Index = index;
                return !Enumerable.Range(0, Addresses.Count).Any(new Func<int, bool>(peerTest.IsPeerMatch));
            }

            internal bool IsAvailableMatch(int index) {
                // The candidate must be unused, and its Groups value must equal Keys at the stored
                // Index. Note that Keys and Groups swap roles compared with IsUnique.
                return !Used[index] && Groups[index] == Keys[Index];
            }
        }

        private sealed class GroupPeerTest
        {
            public int Index;
            public GroupFilter Filter;

            internal bool IsPeerMatch(int index) {
                // Compares Keys at the candidate with Groups at the fixed Index, and skips the
                // candidate equal to Index.
                return index != Index && Filter.Keys[index] == Filter.Groups[Index];
            }
        }

        private sealed class PrefixFilter
        {
            public string Prefix;

            internal bool StartsWithPrefix(IndexedRecord record) {
                // Applies TrimLeadingWords to the record's Tokens first. The record then needs at
                // least two words, with the first equal to Prefix under ordinal comparison.
                string[] words = Reconciler.TrimLeadingWords(record.Tokens);
                return words.Length >= 2 && words[0] == Prefix;
            }
        }

        private sealed class PhraseFilter
        {
            public LedgerEntry Address;
            public List<string> Phrases;
            public List<string> Words;
            public List<string> Tokens;
            public string Region;
            public Func<string, bool> Test;

            internal bool IsOtherRegion(Keyed contact) {
                // True when the contact's a() differs from Address.e() under SameTextIgnoreCase.
                return !Reconciler.SameTextIgnoreCase(contact.a(), Address.e());
            }

            internal bool MatchesPhrase(Keyed contact) {
                ContactPhraseTest phraseTest = new ContactPhraseTest();
                phraseTest.Contact = contact;
                // B() must have at least four characters before any phrase is tried. The phrase
                // test object carries the contact.
                return phraseTest.Contact.B().Length >= 4 && Phrases.Any(new Func<string, bool>(phraseTest.Matches));
            }

            internal bool MatchesWordsAt(int start) {
                WordRunMatcher matcher = new WordRunMatcher();
                matcher.Filter = this;
                matcher.Start = start;
                // Pairs each word with its offset, tests it against Tokens[start + offset], and
                // then requires every result to be true. The delegate cached in
                // LambdaCache.BoolNegateSelector2 wraps IsTrue3, which returns its input
                // unchanged. An empty Words list gives true.
                return Words.Select(new Func<string, int, bool>(matcher.MatchesAt)).All(LambdaCache.BoolNegateSelector2 ?? (LambdaCache.BoolNegateSelector2 = new Func<bool, bool>(LambdaCache.Instance.IsTrue3)));
            }

            internal bool MatchesAlias(Keyed contact) {
                ContactRegionFilter regionFilter = new ContactRegionFilter();
                regionFilter.Filter = this;
                regionFilter.Contact = contact;
                // True when at least one alias group in TokenAliases.Values has a word that occurs
                // in the contact's a() and a word that occurs in Region.
                return Reconciler.TokenAliases.Values.Any(new Func<string[], bool>(regionFilter.MatchesAnyAlias));
            }

            internal bool ContainsInRegion(string word) {
                return Reconciler.ContainsWholeWord(Region, word);
            }
        }

        private sealed class ContactPhraseTest
        {
            public Keyed Contact;

            internal bool Matches(string phrase) {
                // A phrase not passing the BIF() prefix test must equal B() exactly. Otherwise
                // every leading capital 'X' is removed, so "XX12" becomes "12", and B() must end
                // with the rest under current-culture rules.
                if (!phrase.StartsWith(Resources.Messages.BIF())) {
                    return phrase == Contact.B();
                }
                return Contact.B().EndsWith(phrase.TrimStart('X'));
            }
        }

        private sealed class WordRunMatcher
        {
            public int Start;
            public PhraseFilter Filter;

            internal bool MatchesAt(string word, int offset) {
                // Reads Filter.Tokens at the offset from Start, so each step of the run sees the
                // token list of the PhraseFilter that owns this matcher.
                return Filter.Tokens[Start + offset] == word;
            }
        }

        private sealed class ContactAnyFilter
        {
            public string[] Patterns;

            internal bool Matches(Keyed contact) {
                ContactPatternTest patternTest = new ContactPatternTest();
                patternTest.Contact = contact;
                // True when any pattern matches the contact. A new test object per contact carries
                // that contact into the pattern predicate.
                return Patterns.Any(new Func<string, bool>(patternTest.Matches));
            }
        }

        private sealed class ContactPatternTest
        {
            public Keyed Contact;

            internal bool Matches(string pattern) {
                // Regex.Escape makes the pattern's characters match literally. The escaped text is
                // placed between two copies of aiW() and tested against the upper-cased a().
                return Regex.IsMatch(Contact.a().ToUpperInvariant(), Resources.Messages.aiW() + Regex.Escape(pattern) + Resources.Messages.aiW());
            }
        }

        private sealed class ContactRegionFilter
        {
            public Keyed Contact;
            public PhraseFilter Filter;
            public Func<string, bool> Test;

            internal bool MatchesAnyAlias(string[] aliases) {
                // Region is only checked once some alias is found in the contact's a(). Test is
                // cached on this object, while Filter.Test is cached on the PhraseFilter and
                // shared by every region filter built from it.
                if (aliases.Any(Test ?? (Test = new Func<string, bool>(ContainsWord)))) {
                    return aliases.Any(Filter.Test ?? (Filter.Test = new Func<string, bool>(Filter.ContainsInRegion)));
                }
                return false;
            }

            internal bool ContainsWord(string word) {
                // Searches the upper-cased a() for the word with ContainsWholeWord.
                return Reconciler.ContainsWholeWord(Contact.a().ToUpperInvariant(), word);
            }
        }

        private sealed class RunMatcher
        {
            public List<string> Words;
            public int Start;
            public Func<string, int, bool> Test;

            internal bool MatchesAt(string word, int offset) {
                // The same offset comparison as TokenMatcher. Start + offset must stay within
                // Words.
                return Words[Start + offset] == word;
            }
        }

        private sealed class SequenceMatcher
        {
            public List<string> Words;
            public int Start;
            public Func<string, int, bool> Test;

            internal bool MatchesAt(string word, int offset) {
                return Words[Start + offset] == word;
            }
        }

        private sealed class AddressNameFilter
        {
            public LedgerEntry Address;
            public List<string> Names;

            internal bool IsNotLater(Reporting2.Transaction transaction) {
                // True when either date text is null or empty, or when the transaction's b() is
                // not ordinally greater than Address.B(). Ordinal comparison orders dates
                // correctly only when both use the same zero-padded, largest-unit-first layout.
                return string.IsNullOrEmpty(Address.B()) || string.IsNullOrEmpty(transaction.Date) || !(string.CompareOrdinal(transaction.Date, Address.B()) > 0);
            }

            internal bool MatchesName(Reporting2.Transaction transaction) {
                // Compares only Names[0], ignoring case, so Names must hold at least one item.
                return string.Equals(transaction.GetLedgerName(), Names[0], StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class CityIndexer
        {
            public List<string> Cities;
            public int Index;

            internal (string, int) Score(string city) {
                // Pairs each city with its ScorePrefixMatch score against Cities, so results can
                // be filtered by score.
                return (city, Reconciler.ScorePrefixMatch(city, Cities));
            }

            internal bool HasIndex((string, int) item) {
                // Keeps the cities whose score equals Index.
                return item.Item2 == Index;
            }
        }

        private sealed class SetFilter
        {
            public HashSet<string> Items;
            public Func<string, bool> Test;

            internal bool Contains(string item) {
                return Items.Contains(item);
            }
        }

        private sealed class RadiusFilter
        {
            public int Precision;
            public double Limit;

            internal bool IsWithinLimit(Author author) {
                // Rounds a() to Precision places with DecimalSettings.RoundAmount before the <=
                // test, so a value just above Limit that rounds down to it still passes.
                return DecimalSettings.RoundAmount(author.Amount, Precision) <= Limit;
            }

            internal double GetRounded(Author author) {
                return DecimalSettings.RoundAmount(author.Amount, Precision);
            }
        }

        private sealed class DistanceSorter
        {
            public int Precision;
            public double Limit;

            internal double GetRounded(Author author) {
                return DecimalSettings.RoundAmount(author.Amount, Precision);
            }

            internal bool IsWithinLimit(Author author) {
                return author.Amount <= Limit;
            }
        }

        private sealed partial class AllocationTextBuilder
        {
            public int DecimalPlaces;
            public IReadOnlyList<Reporting2.Transaction> Bills;
            public bool Flag;
            public Dictionary<string, double> Rates;
            public DateTime? AsOfDate;
            public string Currency;
            public string Code;
            public string Label;

            internal (string, double) ToLabeledAmount(Author author) {
                // Pairs A() with a() rounded to DecimalPlaces, so amounts and labels can be built
                // into text together.
                return (author.Name, DecimalSettings.RoundAmount(author.Amount, DecimalPlaces));
            }
        }
    }
}
