/*
 * Places text cells of a laid-out statement into columns, row bands and line spans by comparing
 * each cell's horizontal extent (transform m11 to m21) with stored intervals. BuildState combines
 * these geometric tests into predicates over Groups of cells. The small holder classes each
 * capture a range, bounds, band index or name so that one of their methods can be passed to LINQ
 * as a predicate or key selector. BlockGrouper buckets pending blocks, SpanCoverage measures how
 * much of a range some boundary marks cover, and WordTokenizer yields filtered uppercase words of
 * a text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using App.Accounting;
using App.Strings;

namespace Allocation
{
	public static partial class StatementParser
	{
		private sealed partial class BuildState
		{
			internal bool HasMatchingItem(Group group)
			{
				// The column test runs first, so the item scan happens only for groups that pass
				// ColumnHasBlockInside.
				if (ColumnHasBlockInside(group))
				{
					return group.items.Any(new Func<Cell, bool>(LambdaCache.Instance.HeadingTextPasses));
				}
				return false;
			}

			internal bool MatchesHeading(Group group)
			{
				return StatementParser.RowKey(group) == Heading;
			}

			/// <summary>
			/// Scores each line span by min(ends) minus max(starts), which is negative for disjoint
			/// spans. For example, with range (10,20), span (15,30) scores 5 and span (25,40)
			/// scores -5. The scored spans are ordered descending by the value
			/// LambdaCache.Instance.IndexedCellValueOf extracts. First() throws
			/// InvalidOperationException when Lines is empty.
			/// </summary>
			internal string FindBestRunText((double, double) range)
			{
				OverlapScorer scorer = new OverlapScorer();
				scorer.Range = range;
				(Span, double) best = Lines
					.Select(new Func<Span, (Span, double)>(scorer.ScoreOverlap))
					.OrderByDescending(new Func<(Span, double), double>(LambdaCache.Instance.IndexedCellValueOf))
					.First();
				// A score of exactly zero, where the span only touches the range edge, counts as
				// no overlap and takes the fallback. The fallback picks the span whose midpoint is
				// closest to the range centre, which is 15 in the example.
				if (best.Item2 > 0d)
				{
					return best.Item1.key;
				}
				return Lines.OrderBy(new Func<Span, double>(scorer.CenterOffset)).First().key;
			}

			/// <summary>
			/// Returns the index of the column interval with the largest overlap with the cell.
			/// Overlap can be negative, so a cell outside every column still gets the column with
			/// the smallest gap. The strict comparison keeps the earlier index on ties: a cell
			/// (5,15) against columns (0,10) and (10,20) overlaps both by 5 and gets 0. An empty
			/// Columns list returns 0.
			/// </summary>
			internal int FindBestColumn(Cell cell)
			{
				double left = cell.transform.m11;
				double right = cell.transform.m21;
				int bestIndex = 0;
				// Starting at MinValue lets the first column win even when every overlap is
				// negative.
				double bestOverlap = double.MinValue;
				for (int i = 0; i < Columns.Count; i++)
				{
					double overlap = Math.Min(right, Columns[i].Item2) - Math.Max(left, Columns[i].Item1);
					if (overlap > bestOverlap)
					{
						bestOverlap = overlap;
						bestIndex = i;
					}
				}
				return bestIndex;
			}

			internal bool IsValidItem(Cell cell)
			{
				return StatementParser.IsSignedNumber(cell.text) && IsInsideLine(cell);
			}

			/// <summary>
			/// Requires ColumnStart to be set, the group not to be the heading row, and no
			/// ColumnHasBlockInside match. Cells whose best column is AltColumn must all pass
			/// PaymentLinePasses, which holds trivially when there are none. Any cell in the
			/// ColumnStart column then makes the result true. Otherwise every cell must pass
			/// HasPaymentAmount. Each IsAltColumn or IsTargetColumn call rescans all of Columns.
			/// </summary>
			internal bool IsFullColumnBlock(Group group)
			{
				if (ColumnStart >= 0 && !MatchesHeading(group) && !ColumnHasBlockInside(group))
				{
					if (group.items.Where(new Func<Cell, bool>(IsAltColumn)).All(new Func<Cell, bool>(LambdaCache.Instance.PaymentLinePasses)))
					{
						if (!group.items.Any(new Func<Cell, bool>(IsTargetColumn)))
						{
							return group.items.All(new Func<Cell, bool>(LambdaCache.Instance.HasPaymentAmount));
						}
						return true;
					}
				}
				return false;
			}

			internal bool IsAltColumn(Cell cell)
			{
				return FindBestColumn(cell) == AltColumn;
			}

			internal bool IsTargetColumn(Cell cell)
			{
				return FindBestColumn(cell) == ColumnStart;
			}

			/// <summary>
			/// Uses the centre of the cell's horizontal extent and returns the first ColumnRanges
			/// entry that contains it, bounds included, or -1. A cell (10,30) has centre 20, so
			/// ranges (0,15) and (15,25) give 1. A centre of exactly 15 would match index 0 first.
			/// </summary>
			internal int FindRangeIndex(Cell cell)
			{
				double center = (cell.transform.m11 + cell.transform.m21) / 2d;
				for (int i = 0; i < ColumnRanges.Count; i++)
				{
					if (center >= ColumnRanges[i].Item1 && center <= ColumnRanges[i].Item2)
					{
						return i;
					}
				}
				return -1;
			}

			internal bool AllItemsInRange(Group group)
			{
				// The predicate is created once and stored in ItemFilter. An empty group returns
				// true.
				return group.items.All(ItemFilter ?? (ItemFilter = new Func<Cell, bool>(IsInAnyRange)));
			}

			internal bool IsInAnyRange(Cell cell)
			{
				return FindRangeIndex(cell) >= 0;
			}

			internal string JoinRunTexts((double, double) range)
			{
				IntervalFilter filter = new IntervalFilter();
				filter.Interval = range;
				// Keeps Lines order and joins only spans whose midpoint lies inside the range,
				// bounds included. When no span qualifies, the result is an empty string.
				return string.Join(StringTable.DecodedString37(), Lines
					.Where(new Func<Span, bool>(filter.IsInInterval))
					.Select(new Func<Span, string>(LambdaCache.Instance.LineTextValueOf)));
			}

			internal bool AnyBlockMatches(List<Group> groups)
			{
				return groups.Any(new Func<Group, bool>(HasMatchingItem));
			}
		}

		private sealed class BoundsFilter
		{
			public Affine Bounds;

			internal bool IsWithinBounds(Cell cell)
			{
				// Accepts non-blank cells whose four transform edges lie within Bounds, with a
				// tolerance of 1 unit on each side. For example, with Bounds.m11 = 100, a cell m11
				// of 99.5 passes and 98.9 fails.
				return !string.IsNullOrWhiteSpace(cell.text)
					&& cell.transform.m12 >= Bounds.m12 - 1d
					&& cell.transform.m22 <= Bounds.m22 + 1d
					&& cell.transform.m11 >= Bounds.m11 - 1d
					&& cell.transform.m21 <= Bounds.m21 + 1d;
			}
		}

		private sealed class IntervalFilter
		{
			public (double, double) Interval;

			internal bool IsInInterval(Span span)
			{
				return span.Midpoint >= Interval.Item1 && span.Midpoint <= Interval.Item2;
			}
		}

		private sealed class ColumnContext2
		{
			public int ColumnIndex;
			public SpanCoverage Layout;
		}

		private sealed class ColumnContext
		{
			public List<double> Boundaries;
			public ColumnContext2 Context;

			/// <summary>
			/// Reads Boundaries as descending, so band i is the closed interval [Boundaries[i+1],
			/// Boundaries[i]]. With [100, 60, 20], the value 80 gives 0, 60 gives 0 because the
			/// first match wins, and 10 gives -1. Fewer than two boundaries always gives -1.
			/// </summary>
			internal int FindBand(double value)
			{
				for (int i = 0; i + 1 < Boundaries.Count; i++)
				{
					if (value <= Boundaries[i] && value >= Boundaries[i + 1])
					{
						return i;
					}
				}
				return -1;
			}

			internal int FindBandOfBlock(Group group)
			{
				return FindBand(StatementParser.AverageScore(group));
			}

			/// <summary>
			/// Builds a new list each call from the column's groups in
			/// Context.Layout.Matcher.Groups, keeping groups whose AverageScore falls in the band.
			/// It recomputes FindBand for every group.
			/// </summary>
			internal List<Group> GetBlocksInBand(int band)
			{
				BandMatcher matcher = new BandMatcher();
				matcher.Index = this;
				matcher.BandIndex = band;
				return Context.Layout.Matcher.Groups[Context.ColumnIndex].Where(new Func<Group, bool>(matcher.IsInBand)).ToList();
			}
		}

		private sealed class BandMatcher
		{
			public int BandIndex;
			public ColumnContext Index;

			internal bool IsInBand(Group group)
			{
				return Index.FindBand(StatementParser.AverageScore(group)) == BandIndex;
			}
		}

		private sealed class CenterDistance
		{
			public Cell Item;

			internal double DistanceToCenter(Span span)
			{
				// Distance between the span midpoint and the cell's horizontal centre: a cell
				// (10,30) has centre 20, so a span midpoint of 26 gives 6.
				return Math.Abs(span.Midpoint - (Item.transform.m11 + Item.transform.m21) / 2d);
			}
		}

		private sealed class ClusterContext
		{
			public int RangeIndex;
			public BuildState Matcher;

			internal bool IsInColumnRange(Span span)
			{
				// RangeIndex must be a valid index into Matcher.Columns, or the list indexer
				// throws.
				return span.Midpoint >= Matcher.Columns[RangeIndex].Item1 && span.Midpoint <= Matcher.Columns[RangeIndex].Item2;
			}
		}

		private sealed class OverlapScorer
		{
			public (double, double) Range;

			internal (Span, double) ScoreOverlap(Span span)
			{
				// Returns the signed overlap length, so a negative value is the width of the gap
				// between the two intervals.
				return (span, Math.Min(Range.Item2, span.endValue) - Math.Max(Range.Item1, span.startValue));
			}

			internal double CenterOffset(Span span)
			{
				return Math.Abs(span.Midpoint - (Range.Item1 + Range.Item2) / 2d);
			}
		}

		private sealed class BlockSelector
		{
			public List<Group> Blocks;
			public BuildState Matcher;

			/// <summary>
			/// Index-based wrappers over Blocks, for LINQ overloads and loops that work by
			/// position.
			/// </summary>
			internal bool IsSelected(int index)
			{
				return Matcher.HasMatchingItem(Blocks[index]);
			}

			internal Group GetBlock(int index)
			{
				return Blocks[index];
			}
		}

		private sealed class BlockGrouper
		{
			public double Threshold;
			public bool[] Flags;
			public List<Group> Pending;
			public List<List<Group>> Groups;
			public BlockSelector Selector;

			internal bool IsWideGap(double gap)
			{
				// With Threshold 10, a gap of 13 is wide and a gap of 11 is narrow. A gap of 11.5
				// is neither, so the two tests leave a band between 1.1 and 1.25 times Threshold.
				return gap > Threshold * 1.25;
			}

			internal bool IsNarrowGap(double gap)
			{
				return gap <= Threshold * 1.1;
			}

			internal bool IsFlagged(int index)
			{
				return Flags[index];
			}

			/// <summary>Accumulates consecutive blocks into row buckets.</summary>
			internal void GroupBlocks()
			{
				if (Pending.Count == 0)
				{
					return;
				}
				foreach (Group block in Pending)
				{
					// The first pending block always opens a new bucket, so blocks from an earlier
					// call never join an old bucket. A later block opens a bucket only when it and
					// some block already in the last bucket both pass ColumnHasBlockInside. As a
					// result, a bucket made here holds at most one such block.
					bool startNew = Groups.Count == 0
						|| ReferenceEquals(block, Pending[0])
						|| (Selector.Matcher.ColumnHasBlockInside(block)
							&& Groups[Groups.Count - 1].Any(new Func<Group, bool>(Selector.Matcher.ColumnHasBlockInside)));
					if (startNew)
					{
						Groups.Add(new List<Group>());
					}
					Groups[Groups.Count - 1].Add(block);
				}
				// Clearing lets the caller refill Pending without the same blocks being grouped
				// twice.
				Pending.Clear();
			}
		}

		private sealed class AreaContext
		{
			public List<(int, BoundaryMark)> Lines;

			/// <summary>
			/// True when some line has the same integer key and the target value lies in [end - 1,
			/// weight + 1]. For example, line (2, end 50, weight 80) matches target (2, 49.5) but
			/// not (3, 60).
			/// </summary>
			internal bool HasLineAt((int, double) target)
			{
				LineMatcher matcher = new LineMatcher();
				matcher.Target = target;
				return Lines.Any(new Func<(int, BoundaryMark), bool>(matcher.MatchesLine));
			}
		}

		private sealed class LineMatcher
		{
			public (int, double) Target;

			internal bool MatchesLine((int, BoundaryMark) line)
			{
				return line.Item1 == Target.Item1 && line.Item2.end - 1d <= Target.Item2 && Target.Item2 <= line.Item2.weight + 1d;
			}
		}

		private sealed class SpanCoverage
		{
			public double Start;
			public double End;
			public List<List<List<Group>>> Groups;
			public BuildState Matcher;
			public Func<BoundaryMark, (double, double)> ToSpan;
			public Func<List<BoundaryMark>, bool> IsCovered;

			/// <summary>
			/// Computes the covered length of [Start, End] from marks clamped into that range,
			/// filtered and ordered by the LambdaCache keys. The variable reached holds the right
			/// end of coverage so far, so overlapping parts are counted once. For Start 0, End 100
			/// and spans (10,40), (30,60), (70,120 clamped to 100) in that order, the sum is 30 +
			/// 20 + 30 = 80.
			/// </summary>
			internal double CoveredLength(List<BoundaryMark> marks)
			{
				double covered = 0d;
				double reached = Start;
				IEnumerable<(double, double)> spans = marks
					.Select(ToSpan ?? (ToSpan = new Func<BoundaryMark, (double, double)>(ClampToRange)))
					.Where(new Func<(double, double), bool>(LambdaCache.Instance.IndexedCellAmountOf))
					.OrderBy(new Func<(double, double), double>(LambdaCache.Instance.IndexedRecordOf));
				foreach ((double, double) span in spans)
				{
					// A span ending at or before reached adds nothing. Otherwise only the part
					// past max(start, reached) is added, and any gap before its start stays
					// uncovered.
					if (!(span.Item2 <= reached))
					{
						covered += span.Item2 - Math.Max(span.Item1, reached);
						reached = span.Item2;
					}
				}
				return covered;
			}

			internal (double, double) ClampToRange(BoundaryMark mark)
			{
				// Takes mark.end as the start and mark.weight as the end. A mark lying wholly
				// outside the range yields a start greater than its end.
				return (Math.Max(mark.end, Start), Math.Min(mark.weight, End));
			}

			internal bool IsHalfCovered(List<BoundaryMark> marks)
			{
				// With the example above, 80 is at least half of 100, so it returns true.
				return CoveredLength(marks) >= (End - Start) * 0.5;
			}

			internal bool IsGroupChanged(int index)
			{
				// Compares by reference, so an entry that was replaced by a different list counts
				// as changed even when its contents are equal.
				return !ReferenceEquals(Groups[index], Matcher.GroupSets[index]);
			}
		}

		private sealed class CharCounter
		{
			public char Symbol;

			internal bool HasRepeatedSymbol(string text)
			{
				return StatementParser.CountFields(text, Symbol) >= 4;
			}
		}

		private sealed class RowCellReader
		{
			public int Offset;
			public DataRow Row;
			public string RowText;

			internal object ReadValue(int column, ref CellReadState state)
			{
				// A negative column yields null. Past Cursor.second, a non-zero Offset shifts the
				// column, and a shifted index at or beyond Limit yields null. With Cursor.second
				// 3, Offset 2 and Limit 8, column 2 reads Row[2], column 5 reads Row[7] and column
				// 6 yields null.
				if (column >= 0)
				{
					if (column > state.Cursor.second && Offset != 0)
					{
						if (column + Offset >= state.Limit) return null;
						return Row[column + Offset];
					}
					return Row[column];
				}
				return null;
			}

			internal string ReadText(int column)
			{
				return StatementParser.ToInvariantString(Row[column]);
			}

			internal bool ContainsText(string text)
			{
				// Only RowText is uppercased before the ordinal Contains, so text must already be
				// uppercase to match letter for letter.
				return RowText.ToUpperInvariant().Contains(text);
			}
		}

		private sealed class ExactTextMatcher
		{
			public string Expected;
			public Func<string, bool> Normalizer;

			internal bool EqualsExpected(string text)
			{
				return text.Equals(Expected, StringComparison.Ordinal);
			}
		}

		private sealed class WordSetFilter
		{
			public HashSet<string> Words;

			internal bool InWordSet(string word)
			{
				return Words.Contains(word);
			}

			internal bool NotInWordSet(string word)
			{
				return !Words.Contains(word);
			}
		}

		private sealed class CodeFilter
		{
			public HashSet<string> Codes;
			public UsageReport Source;
			public Func<string, bool> CodeTest;
			public Func<UsageLine, bool> ElementTest;

			internal bool AllCodesValid(string[] codes)
			{
				// The predicate is cached in CodeTest on first use. An empty array returns true.
				return codes.All(CodeTest ?? (CodeTest = new Func<string, bool>(IsKnownCode)));
			}

			internal bool IsKnownCode(string code)
			{
				return Codes.Contains(code);
			}

			internal bool MatchesElement(UsageLine line)
			{
				return StatementParser.TitlesEqual(line.Name, Source.Reference);
			}
		}

		private sealed class NormalizedMatcher
		{
			public string Expected;

			internal bool MatchesNormalized(string text)
			{
				return StatementParser.PrefixKey(text) == Expected;
			}
		}

		private sealed class SourceFilter
		{
			public string Name;
			public string Suffix;
			public HashSet<string> Keywords;
			public List<LedgerRecord> Items;
			public Func<LedgerRecord, bool> ItemTest;

			internal bool IsNamed(string name)
			{
				// A null name is replaced by the StringTable value before trimming. Name itself is
				// not trimmed, and the comparison ignores case ordinally.
				return string.Equals((name ?? StringTable.DecodedString35()).Trim(), Name, StringComparison.OrdinalIgnoreCase);
			}

			internal bool HasSuffix(LedgerRecord item)
			{
				// This EndsWith overload compares with the current culture. Keys shorter than 4
				// characters are rejected before it runs.
				return item.Key.Length >= 4 && item.Key.EndsWith(Suffix);
			}

			internal bool IsNamedItem(LedgerRecord item)
			{
				return IsNamed(item.Name);
			}

			internal bool IsNotNamedItem(LedgerRecord item)
			{
				return !IsNamed(item.Name);
			}

			internal bool IsNamedLongItem(LedgerRecord item)
			{
				return IsNamed(item.Name) && !(item.Key.Length < 4);
			}

			internal bool IsNamedMatch(LedgerRecord item)
			{
				return IsNamed(item.Name);
			}

			internal bool IsNotNamedMatch(LedgerRecord item)
			{
				return !IsNamed(item.Name);
			}

			internal bool HasKeywordMatch(string name)
			{
				SourceMatcher matcher = new SourceMatcher();
				matcher.Filter = this;
				matcher.Name = name;
				// True when a word of name is a keyword. Otherwise true when some item has the
				// same name, ignoring case, and its alias contains a keyword.
				return Keywords.Overlaps(StatementParser.TokenizeWords(matcher.Name)) || Items.Any(new Func<LedgerRecord, bool>(matcher.MatchesSourceItem));
			}
		}

		private sealed class SourceMatcher
		{
			public string Name;
			public SourceFilter Filter;

			internal bool MatchesSourceItem(LedgerRecord item)
			{
				return string.Equals(item.Name, Name, StringComparison.OrdinalIgnoreCase) && Filter.Keywords.Overlaps(StatementParser.TokenizeWords(item.Alias));
			}
		}

		/// <summary>
		/// Enumerates the words of Text. State is -2 before GetEnumerator, 0 before the first
		/// MoveNext, 1 after yielding a word, and -1 while running or when finished.
		/// </summary>
		private sealed class WordTokenizer : IEnumerable<string>, IEnumerable, IEnumerator<string>, IDisposable, IEnumerator
		{
			private int State;

			private string Current;

			private int ThreadId;

			private string SourceText;

			public string Text;

			private string[] Words;

			private int Index;

			[DebuggerHidden]
			public WordTokenizer(int state)
			{
				State = state;
				ThreadId = Environment.CurrentManagedThreadId;
			}

			[DebuggerHidden]
			void IDisposable.Dispose()
			{
				// Setting State back to -2 lets a later GetEnumerator call on the creating thread
				// reuse this instance.
				Words = null;
				State = -2;
			}

			bool IEnumerator.MoveNext()
			{
				switch (State)
				{
				case 0:
					State = -1;
					if (string.IsNullOrWhiteSpace(SourceText))
					{
						return false;
					}
					// Uppercases the text and turns every non-letter into a space, then skips
					// words shorter than 2 letters or found in abbreviations. "Net-amount 2 A/P"
					// splits into NET, AMOUNT, A and P, and only NET and AMOUNT can be yielded.
					StringBuilder stringBuilder = new StringBuilder(SourceText.Length);
					string text = SourceText.ToUpperInvariant();
					for (int i = 0; i < text.Length; i++)
					{
						char c = text[i];
						stringBuilder.Append((!char.IsLetter(c)) ? ' ' : c);
					}
					Words = stringBuilder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
					Index = 0;
					break;
				case 1:
					State = -1;
					// Resumes after the word yielded last.
					Index++;
					break;
				default:
					return false;
				}
				while (Index < Words.Length)
				{
					string word = Words[Index];
					if (word.Length >= 2 && !abbreviations.Contains(word))
					{
						Current = word;
						State = 1;
						return true;
					}
					Index++;
				}
				// Releasing Words ends the sequence, so further MoveNext calls fall into the
				// default case and return false.
				Words = null;
				return false;
			}

			string IEnumerator<string>.Current
			{
				[DebuggerHidden]
				get
				{
					return Current;
				}
			}

			[DebuggerHidden]
			void IEnumerator.Reset()
			{
				throw new NotSupportedException();
			}

			object IEnumerator.Current
			{
				[DebuggerHidden]
				get
				{
					return Current;
				}
			}

			[DebuggerHidden]
			IEnumerator<string> IEnumerable<string>.GetEnumerator()
			{
				WordTokenizer result;
				// Only the first enumeration on the creating thread reuses this object. Other
				// threads and repeated enumerations get their own instance with its own cursor.
				// Text is copied into SourceText, so later changes to Text do not affect a running
				// enumeration.
				if (State == -2 && ThreadId == Environment.CurrentManagedThreadId)
				{
					State = 0;
					result = this;
				}
				else
				{
					result = new WordTokenizer(0);
				}
				result.SourceText = Text;
				return result;
			}

			[DebuggerHidden]
			IEnumerator IEnumerable.GetEnumerator()
			{
				return ((IEnumerable<string>)this).GetEnumerator();
			}
		}

		private sealed partial class WordSplitter : IEnumerable<string>, IEnumerable, IEnumerator<string>, IDisposable, IEnumerator
		{
			private int State;

			private string Current;

			private int ThreadId;

			private string SourceText;

			public string Text;

			private string[] Words;

			private int Index;

			private string Word;

			/// <summary>
			/// Inner is disposed through DisposeInner only when Dispose finds State at -3 or 4.
			/// </summary>
			private IEnumerator Inner;

			[DebuggerHidden]
			public WordSplitter(int state)
			{
				State = state;
				ThreadId = Environment.CurrentManagedThreadId;
			}

			[DebuggerHidden]
			void IDisposable.Dispose()
			{
				int state = State;
				if (state == -3 || state == 4)
				{
					try
					{
					}
					finally
					{
						// Calling DisposeInner from a finally block keeps the inner dispose
						// running even if the thread is being aborted.
						DisposeInner();
					}
				}
				Words = null;
				Word = null;
				Inner = null;
				State = -2;
			}

			private void DisposeInner()
			{
				State = -1;
				IDisposable disposable = Inner as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}

			string IEnumerator<string>.Current
			{
				[DebuggerHidden]
				get
				{
					return Current;
				}
			}

			[DebuggerHidden]
			void IEnumerator.Reset()
			{
				throw new NotSupportedException();
			}

			object IEnumerator.Current
			{
				[DebuggerHidden]
				get
				{
					return Current;
				}
			}

			[DebuggerHidden]
			IEnumerator<string> IEnumerable<string>.GetEnumerator()
			{
				WordSplitter result;
				if (State == -2 && ThreadId == Environment.CurrentManagedThreadId)
				{
					State = 0;
					result = this;
				}
				else
				{
					result = new WordSplitter(0);
				}
				result.SourceText = Text;
				return result;
			}

			[DebuggerHidden]
			IEnumerator IEnumerable.GetEnumerator()
			{
				return ((IEnumerable<string>)this).GetEnumerator();
			}
		}

		private enum ItemKind
		{
			Header, HeaderAlt, Body, BodyAlt, Footer
		}

		private static class CachedDelegates
		{
			public static Func<string, bool> StringPredicate;
			public static Func<char, bool> CharPredicate;
			public static Func<UsageReport, bool> MatchPredicate;
			public static Func<char, bool> CharTest;
			public static Func<char, bool> CharTestAlt;
			public static Func<string, string> StringTransform;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct CellReadState
		{
			/// <summary>
			/// ReadValue, which receives this struct by ref, reads Cursor.second and Limit.
			/// </summary>
			public Anchors Cursor;
			public int Limit;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct VisitedSet
		{
			public HashSet<UsageReport> Items;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct ItemHolder
		{
			public Index Item;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct ItemList
		{
			public List<UsageReport> Items;
		}
	}
}
