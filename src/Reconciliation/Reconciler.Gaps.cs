/*
 * The members of the Reconciler that its other parts call and that no part held: the shared
 * LambdaCache instance with the selectors, predicates and comparers that the PDF layout passes
 * hand to LINQ, the small state objects those passes fill before handing out a method, the
 * by-ref holders, the word splitters and the import flags. Geometry follows the rest of the
 * class: a BoundingBox is built from PdfPig as (Left, Bottom, Right, Top, Width, Height), so Top
 * holds the lower y, Bottom the upper y and CenterY the height, and rows run from the top of the
 * page downwards as their Total falls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using ExcelDataReader;
using Reporting2;
using WebHost;

namespace Reconciliation
{
    public static partial class Reconciler
    {
        private static bool importFlag;
        private static bool balancesVerified;

        internal static void SetImportFlag(bool value) => importFlag = value;

        internal static void SetBalancesVerified(bool value) => balancesVerified = value;

        /// <summary>Upper-cased runs of letters and digits, in text order.</summary>
        private static IEnumerable<string> EnumerateWords(string text)
        {
            StringBuilder word = new StringBuilder();
            foreach (char ch in (text ?? string.Empty).ToUpperInvariant())
            {
                if (char.IsLetterOrDigit(ch))
                {
                    word.Append(ch);
                }
                else if (word.Length > 0)
                {
                    yield return word.ToString();
                    word.Clear();
                }
            }
            if (word.Length > 0)
            {
                yield return word.ToString();
            }
        }

        /// <summary>Upper-cased pieces between spaces, with punctuation trimmed from both ends.</summary>
        private static IEnumerable<string> EnumerateTokens(string text)
        {
            foreach (string piece in (text ?? string.Empty).ToUpperInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                int start = 0;
                int end = piece.Length;
                while (start < end && !char.IsLetterOrDigit(piece[start]))
                {
                    start++;
                }
                while (end > start && !char.IsLetterOrDigit(piece[end - 1]))
                {
                    end--;
                }
                if (end > start)
                {
                    yield return piece.Substring(start, end - start);
                }
            }
        }

        /// <summary>The bill-wise detail text of one posting line, built by AllocationTextBuilder.</summary>
        private static string BuildText(string ledger, double amount, string label, string code, string onAccountName, DateTime? asOfDate, int decimals, bool isCredit, IReadOnlyList<Transaction> bills, Dictionary<string, double> rates)
        {
            AllocationTextBuilder builder = new AllocationTextBuilder
            {
                Code = code,
                Label = label,
                Currency = onAccountName,
                AsOfDate = asOfDate,
                DecimalPlaces = decimals,
                Flag = isCredit,
                Bills = bills,
                Rates = rates
            };
            return builder.BuildText(ledger, amount);
        }

        /// <summary>A balance of at least half a cent, the same test BuildIndex counts.</summary>
        private static bool IsLargeAmount(LedgerEntry entry) => Math.Abs(entry.Balance) >= 0.005;

        private static bool IsZeroAmount(LedgerEntry entry) => Math.Abs(entry.Balance) < 0.005;

        /// <summary>An entry whose date is not in the compact form, dropped once other entries have one.</summary>
        private static bool IsAmountNotBlank(LedgerEntry entry) => !HasCompactDate(entry);

        private static bool HasStringLength(string text) => text.Length > 0;

        private static bool IsNotNumeric(string text) =>
            !double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _);

        private static bool IsDateLabel(string label)
        {
            string text = (label ?? string.Empty).ToUpperInvariant();
            return text.Contains(Resources.Messages.DateHeader()) || System.Text.RegularExpressions.Regex.IsMatch(text, Resources.Messages.DateHeaderPattern());
        }

        private static bool IsReferenceLabel(string label)
        {
            string text = (label ?? string.Empty).ToUpperInvariant().Trim();
            return text.Contains(Resources.Messages.ReferenceHeader1()) || text.Contains(Resources.Messages.ReferenceHeader2())
                || text.Contains(Resources.Messages.ReferenceHeader3()) || text.Contains(Resources.Messages.ReferenceHeader4())
                || text == Resources.Messages.ReferenceHeaderExact1() || text == Resources.Messages.ReferenceHeaderExact2();
        }

        /// <summary>Text words: neither a date nor an amount.</summary>
        private static bool IsTextWord(Word2 word) => !IsMeasurement(word.Text) && !IsHeaderCell(word.Text);

        private static class Cache
        {
            internal static Func<char, bool> IsSeparator;
        }

        private struct Selection
        {
            public List<LedgerEntry> Items;
        }

        private struct SeenSet
        {
            public HashSet<LedgerEntry> Items;
        }

        private struct BlockSet
        {
            public List<LedgerEntry> Members;
        }

        private struct TableCursor
        {
            public DataTable Table;
            public int RowIndex;
        }

        private struct RowHandle
        {
            public DataRow Row;
        }

        private struct ColumnSet
        {
            public List<string> Names;
            public int Count;
            public IEnumerable<string> Aliases;
        }

        private struct NameHolder
        {
            public string Text;
        }

        private struct ResultHolder
        {
            public RecordIndex Result;
        }

        private struct Weight
        {
            public double Value;
        }

        private sealed partial class LambdaCache
        {
            internal static readonly LambdaCache Instance = new LambdaCache();

            internal static Func<bool, bool> BoolNegateSelector2;
            internal static Func<LedgerEntry, double> AmountScoreSelector;
            internal static Func<LedgerEntry, double> AmountWeightSelector;
            internal static Func<Word2, bool> CellNonEmptyPredicate;
            internal static Func<(Interval, double), double> FragmentWeightSelector;
            internal static Func<Word2, bool> CellFlaggedPredicate;
            internal static Func<Word2, bool> CellBoundedPredicate;
            internal static Func<Word2, bool> CellInRangePredicate;
            internal static Comparison<Word2> CellLeftComparer;
            internal static Func<int, int> IntIdentitySelector;

            // PdfPig words: top of the page first, then left to right.
            internal double GetNegatedWordBottom(UglyToad.PdfPig.Content.Word word) => -word.BoundingBox.Bottom;
            internal double GetRoundedNegatedWordBottom(UglyToad.PdfPig.Content.Word word) => -Math.Round(word.BoundingBox.Bottom);
            internal double GetWordLeft(UglyToad.PdfPig.Content.Word word) => word.BoundingBox.Left;
            internal double GetWordLeftEdge(UglyToad.PdfPig.Content.Word word) => word.BoundingBox.Left;

            // Ledger and contact lists of the payer matchers.
            internal string GetTrimmedToken(Keyed ledger) => ledger.a().Trim();
            internal string GetJoinedTokenText(Keyed contact) => string.Join(Resources.Messages.t(), contact.a().Trim(), contact.A().Trim());
            internal string GetTokenValue(Keyed contact) => contact.A();
            internal bool IsUsefulWord(string word) => word.Length >= 2 && !IsNoiseWord(word);

            // Words of a row: Box.Top is the row's vertical key, Box.Left its horizontal one and
            // Box.CenterY the word's height.
            internal double GetCellLeft(Word2 word) => word.Box.Top;
            internal double GetCellBottom(Word2 word) => word.Box.Left;
            internal double GetCellMetricC(Word2 word) => word.Box.CenterY;
            internal double GetCellCenterY(Word2 word) => word.Box.CenterY;
            internal double GetCellHeight(Word2 word) => word.Box.CenterY;
            internal double GetCellSize(Word2 word) => word.Box.CenterY;
            internal double GetCellOffset(Word2 word) => word.Box.CenterY;
            internal double GetCellDepth(Word2 word) => word.Box.CenterY;
            internal double GetCellRight(Word2 word) => word.Box.CenterY;
            internal double GetCellWidth(Word2 word) => word.Box.CenterY;
            internal double GetCellY(Word2 word) => word.Box.Right;
            internal double GetCellRightEdge(Word2 word) => word.Box.Right;
            internal double GetCellTopEdge(Word2 word) => word.Box.Right;
            internal double GetCellMiddle(Word2 word) => word.Box.Right;
            internal double GetCellBottomEdge(Word2 word) => word.Box.Left;

            /// <summary>DefaultIfEmpty hands in null when no word qualifies; that reads as 0.</summary>
            internal double GetCellCenter(Word2 word) => word == null ? 0d : word.Box.Right;

            internal double GetCellLeftValue(Word2 word) => word.Box.Top;
            internal double GetCellTopValue(Word2 word) => word.Box.Bottom;
            internal double GetCellRightValue(Word2 word) => word.Box.CenterY;
            internal string GetCellTextValue(Word2 word) => word.Text;
            internal string GetCellRaw(Word2 word) => word.Text;
            internal int GetCellIndex(Word2 word) => word.LineNumber;
            internal double GetCellDeltaX(Word2 word, Word2 other) => word.Box.Left - other.Box.Left;

            internal int CompareCellBottom(Word2 first, Word2 second) => first.Box.Left.CompareTo(second.Box.Left);
            internal int CompareCellY(Word2 first, Word2 second) => first.Box.Left.CompareTo(second.Box.Left);
            internal int CompareCellLeft(Word2 first, Word2 second) => first.Box.Left.CompareTo(second.Box.Left);
            internal int CompareCellOrder(Word2 first, Word2 second) => first.Box.Left.CompareTo(second.Box.Left);
            internal int CompareCellSpan(Word2 first, Word2 second) => first.Box.Left.CompareTo(second.Box.Left);
            internal int CompareCellX(Word2 first, Word2 second) => first.Box.Left.CompareTo(second.Box.Left);
            internal int CompareCellTop(Word2 first, Word2 second) => first.Box.Left.CompareTo(second.Box.Left);

            // Dates are IsMeasurement words and amounts IsHeaderCell words.
            internal bool IsKeywordCell(Word2 word) => IsMeasurement(word.Text);
            internal bool IsAnyKeywordCell(Word2 word) => IsMeasurement(word.Text);
            internal bool IsKeywordOrHeaderCell(Word2 word) => IsMeasurement(word.Text) || Reconciler.IsHeaderCell(word.Text);
            internal bool IsHeaderCell(Word2 word) => Reconciler.IsHeaderCell(word.Text);
            internal bool IsCellLeading(Word2 word) => Reconciler.IsHeaderCell(word.Text);
            internal bool IsCellNumeric(Word2 word) => Reconciler.IsHeaderCell(word.Text);
            internal bool MatchesCellRegex(Word2 word) => IsSummaryLabel(word.Text);
            internal bool IsRegexCell(Word2 word) => IsSummaryLabel(word.Text);
            internal bool IsCellInRange(Word2 word) => !IsMeasurement(word.Text);
            internal bool IsCellBounded(Word2 word) => !Reconciler.IsHeaderCell(word.Text);
            internal bool IsCellUpper(Word2 word) => IsTextWord(word);
            internal bool IsCellHeaderMark(Word2 word) => !Reconciler.IsHeaderCell(word.Text);
            internal bool IsCellDigit(Word2 word) => word.Text.Any(char.IsDigit);
            internal bool IsCellCode(Word2 word) => word.Text.Count(char.IsDigit) >= 4;
            internal bool IsCellWordMatch(Word2 word) => NumericPattern.IsMatch(word.Text);

            // Rows, pages and clusters.
            internal IEnumerable<Group> GetRowsIdentity(List<Group> rows) => rows;
            internal IEnumerable<Group> GetRowsCopy(List<Group> rows) => rows;
            internal IEnumerable<Group> GetRowsClone(List<Group> rows) => rows;
            internal IEnumerable<Group> GetRowsNormalized(List<Group> rows) => rows;
            internal IEnumerable<Group> CopyRowGroups(List<Group> rows) => rows;
            internal IEnumerable<Group> AverageSegments(List<Group> rows) => rows;
            internal IEnumerable<List<Group>> AverageSegments(List<List<Group>> clusters) => clusters;
            internal bool GetRowsIdentity(List<List<Group>> clusters) => clusters.Count > 0;
            internal List<Word2> GetRowCells(Group row) => row.Items;
            internal List<Word2> GetRowCellsCopy(Group row) => row.Items;
            internal List<Word2> GetRowCellsClone(Group row) => row.Items;
            internal bool IsEmptyRow(Group row) => row.Items.Count == 0;
            internal bool HasMultipleRows(List<Group> cluster) => cluster.Count > 1;
            internal Group CloneRow(Group row) => new Group { Total = row.Total, Items = new List<Word2>(row.Items) };
            internal string JoinRowText(Group row) => string.Join(Resources.Messages.t(), row.Items.Select(word => word.Text));

            // Header markers and column labels.
            internal string GetFragmentText(Interval marker) => marker.Label;
            internal string GetFragmentValue(Interval marker) => marker.Label;
            internal string GetFragmentRawValue(Interval marker) => marker.Label;
            internal string GetFragmentTextValue(Interval marker) => marker.Label;
            internal string NormalizeFragmentText(Interval marker) => NormalizeText(marker.Label);
            internal double GetFragmentScore(Interval marker) => marker.Start;
            internal int CompareFragmentOrder(Interval first, Interval second) => first.Start.CompareTo(second.Start);
            internal IEnumerable<string> SplitFragmentWords(Interval marker) => marker.Label.ToUpperInvariant().Split(' ');
            internal IEnumerable<string> SplitFragmentTokens(Interval marker) => marker.Label.ToUpperInvariant().Split(' ');
            internal bool IsNonEmptyString(string word) => word.Length > 0;
            internal bool IsNonEmptyToken(string word) => word.Length > 0;
            internal bool HasFragmentDigits(Interval marker) => marker.Label.Any(char.IsDigit);
            internal bool HasUpperKeyword(Interval marker) => IsDateLabel(marker.Label);
            internal bool IsNumericFragment(Interval marker) => IsDateLabel(marker.Label);
            internal bool IsNumericWord(string label) => IsDateLabel(label);
            internal bool IsUpperKeyword(string label) => IsDateLabel(label);
            internal bool ContainsQueryKeyword(string label) => IsReferenceLabel(label);
            internal double GetFragmentWeight((Interval, double) overlap) => overlap.Item2;

            // Ruled lines: vertical segments sit at Start across End..Center, horizontal ones at
            // Start along End..Center.
            internal double GetFragmentWeight((int, Span) segment) => segment.Item2.Start;
            internal double FormatRange((int, Span) segment) => segment.Item2.Start;
            internal bool IsSegmentUnflagged(Span segment) => !segment.IsInverted;
            internal double GetSegmentLength(Span segment) => segment.Start;
            internal double AverageSegments(List<Span> segments) => segments.Average(segment => segment.Start);
            internal (double, double) MakePair(double left, double right) => (left, right);

            /// <summary>Column intervals narrower than a character are double rules, not columns.</summary>
            internal bool GetFragmentWeight((double, double) range) => range.Item2 - range.Item1 > 5d;

            internal bool FormatRange((double, double) range) => range.Item2 > range.Item1;
            internal double GetPairFirst((double, double) range) => range.Item1;

            // Candidate rows of FindTableLayout: first cell a date, last cell the balance.
            internal double GetFragmentWeight((int, int, Group) candidate) => candidate.Item3.Items[0].Box.Left;
            internal double FormatRange((int, int, Group) candidate) => candidate.Item3.Items[0].Box.Right;
            internal double GetPairFirst((int, int, Group) candidate) => candidate.Item3.Items[candidate.Item3.Items.Count - 1].Box.Right;
            internal IEnumerable<Word2> GetRowInteriorCells((int, int, Group) candidate) => candidate.Item3.Items.Skip(1).Take(candidate.Item3.Items.Count - 2);
            internal (double, double) GetRowBounds((int, int, Group) candidate) => (candidate.Item3.Items[0].Box.Left, candidate.Item3.Items[candidate.Item3.Items.Count - 1].Box.Right);
            internal double GetBoundsX((double, double) bounds) => bounds.Item1;
            internal double GetBoundsY((double, double) bounds) => bounds.Item2;

            // Identity selectors.
            internal double GetDoubleIdentity(double value) => value;
            internal double GetDoubleCopy(double value) => value;
            internal double GetDoubleCopy2(double value) => value;
            internal double GetDoubleCopy3(double value) => value;
            internal double GetDoubleCopy4(double value) => value;
            internal double GetDoubleCopy5(double value) => value;
            internal int GetIntIdentity(int value) => value;
            internal int GetIntCopy(int value) => value;
            internal int GetIntCopy2(int value) => value;
            internal bool IsNonNegative(int value) => value >= 0;

            // Workbook reading.
            internal ExcelDataTableConfiguration CreateExcelConfiguration(IExcelDataReader reader) => new ExcelDataTableConfiguration { UseHeaderRow = false };
            internal bool HasColumns(DataTable table) => table.Columns.Count > 0 && table.Rows.Count > 0;
        }

        /// <summary>Offsets of a repeated header are one shift only when they agree within 2 units.</summary>
        private sealed class ValueOutlierFilter
        {
            public double Reference;

            internal bool IsOutlier(double offset) => Math.Abs(offset - Reference) > 2d;
        }

        /// <summary>Sigma is the median word height; words three times taller are not table text.</summary>
        private sealed class SigmaFilter
        {
            public double Sigma;

            internal bool IsBeyondSigma(Word2 word) => word.Box.CenterY > Sigma * 3d;
        }

        private sealed class BandFilter
        {
            public AlignmentContext Bands;
            public int Index;

            internal bool InBand(Interval marker) =>
                marker.Midpoint() >= Bands.Ranges[Index].Item1 && marker.Midpoint() <= Bands.Ranges[Index].Item2;
        }

        private sealed class SpanOverlapChecker
        {
            public Interval Span;

            internal bool Overlaps3((double, double) range) => range.Item1 <= Span.End && range.Item2 >= Span.Start;

            internal bool EndsBefore((double, double) range) => range.Item2 < Span.Start;
        }

        private sealed class SpanChecker
        {
            public Interval Span;

            internal bool Overlaps4((double, double) range) => range.Item1 <= Span.End && range.Item2 >= Span.Start;

            internal bool EndsBefore((double, double) range) => range.Item2 < Span.Start;
        }

        private sealed class SpanFilter
        {
            public Interval Span;

            internal bool Overlaps2((double, double) range) => range.Item1 <= Span.End && range.Item2 >= Span.Start;
        }

        private sealed class OverlapCalculator
        {
            public (double, double) Range;

            internal (Interval, double) GetOverlap(Interval marker) =>
                (marker, Math.Min(marker.End, Range.Item2) - Math.Max(marker.Start, Range.Item1));

            internal double GetDistanceFromCenter(Interval marker) => Math.Abs(marker.Midpoint() - (Range.Item1 + Range.Item2) / 2d);
        }

        /// <summary>The page, by its index in the context's Groups, whose ruled lines are being read.</summary>
        private sealed class RateContext
        {
            public CoverageCalculator Data;
            public int Index;
        }

        /// <summary>
        /// Values are the page's horizontal rules from the top down; a row belongs to the gap whose
        /// two rules enclose its middle.
        /// </summary>
        private sealed class RangeFinder
        {
            public RateContext Context;
            public List<double> Values;

            internal int FindIndexOf(Group row)
            {
                double middle = ComputeScore(row);
                for (int i = 0; i + 1 < Values.Count; i++)
                {
                    if (middle < Values[i] && middle > Values[i + 1])
                    {
                        return i;
                    }
                }
                return -1;
            }

            internal List<Group> GetMatches(int index) => Context.Data.Context.Groups[Context.Index].Where(row => FindIndexOf(row) == index).ToList();
        }

        /// <summary>
        /// State of FindTableLayout: the candidate rows, the first column's start and end, the
        /// balance column's end and the first amount column's bounds.
        /// </summary>
        private sealed class CandidateFinder
        {
            public List<(int PageIdx, int RowIdx, Group Row)> Candidates;
            public (double, double) Bounds;
            public List<Word2> Excluded;
            public double Threshold;
            public double FirstStart;
            public double LastEnd;

            internal bool FirstStartMatches((int, int, Group) candidate) => Math.Abs(candidate.Item3.Items[0].Box.Left - FirstStart) <= 3d;

            internal bool LastEndMatches((int, int, Group) candidate) => Math.Abs(candidate.Item3.Items[candidate.Item3.Items.Count - 1].Box.Right - LastEnd) <= 3d;

            /// <summary>An amount column holds the right edges of at least a fifth of the rows.</summary>
            internal bool AcceptsCluster(List<double> cluster) => cluster.Count >= 2 && cluster.Count >= Candidates.Count * 0.2;

            /// <summary>The words between the first column and the first amount column.</summary>
            internal IEnumerable<Word2> GetItems((int, int, Group) candidate) =>
                candidate.Item3.Items.Skip(1).Take(candidate.Item3.Items.Count - 2).Where(word => word.Box.Left > Threshold && word.Box.Right < Bounds.Item1 - 3d);
        }

        private sealed class UnlistedFilter
        {
            public CandidateFinder Parent;
            public double Limit;

            internal bool Accepts(Word2 word) => !Parent.Excluded.Contains(word) && word.Box.Right <= Limit;
        }
    }
}
