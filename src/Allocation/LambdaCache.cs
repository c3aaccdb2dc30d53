using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using App.Accounting;
using App.Strings;

namespace Allocation;

/// <summary>
/// The small selectors and tests that ArticleIndex and StatementParser hand to LINQ, held on one
/// shared instance; the static fields cache the delegates that StatementParser.ImportBatch
/// creates on first use.
/// </summary>
public sealed class LambdaCache
{
    public static readonly LambdaCache Instance = new LambdaCache();

    public static Func<UsageReport, bool> IsCompleteRecord;
    public static Func<UsageReport, string> RecordReference;
    public static Func<UsageReport, bool> IsMarkedRecord;
    public static Func<UsageReport, bool> MatchesPartyRecord;
    public static Func<UsageReport, bool> IsFlaggedRecord;
    public static Func<UsageReport, string> RecordKeyText;
    public static Func<UsageReport, UsageReport> SameRecord;
    public static Func<UsageReport, string> RecordCode;
    public static Func<AccountClassifier.RowResult, bool> HasMatchingType;
    public static Func<string, bool> IsWordKey;

    private static readonly Regex DateText = new Regex(@"^\d{1,4}[./-]\d{1,2}[./-]\d{1,4}$");

    // ArticleIndex: masters, entry pulls and vouchers.

    internal string EntryNameOf(ArticleIndex.ArchiveEntry entry) => entry.Name;

    /// <summary>An entry whose weight (closing amount) is zero or below.</summary>
    internal bool HasNoWeight(ArticleIndex.ExportRequest request) => request.Weight <= 0d;

    /// <summary>An entry that came in more than one block.</summary>
    internal bool CameInSeveralBlocks(ArticleIndex.ExportRequest request) => request.Priority > 1;

    internal bool IsPrintable(char value) => !char.IsControl(value);

    internal int CountMetrics(ArticleIndex.DocumentRecord record) => record.Metrics.Count;

    internal int CountReferences(ArticleIndex.DocumentRecord record) => record.References.Count;

    internal int CountRows(ArticleIndex.DocumentRecord record) => record.Rows.Count;

    internal long TotalBytesOf(ArticleIndex.DocumentRecord record) => record.TotalBytes;

    internal string TitleOf(ArticleIndex.DocumentRecord record) => record.Title;

    internal bool IsNotEmpty(string text) => !string.IsNullOrWhiteSpace(text);

    /// <summary>The parameter name of the key at <paramref name="index"/> in a batched statement.</summary>
    internal string JoinWithPrefix(string key, int index) => StringTable.DecodedString316() + index.ToString();

    // StatementParser: page layout (Affine holds left, bottom, right, top, width, height).

    internal double BlockXOf(StatementParser.Cell cell) => cell.transform.m12;

    internal double BlockRightOf(StatementParser.Cell cell) => cell.transform.m11;

    internal int CompareBlocksByRight(StatementParser.Cell left, StatementParser.Cell right) => left.transform.m11.CompareTo(right.transform.m11);

    internal double BlockTopOf(StatementParser.Cell cell) => cell.transform.dy;

    internal double BlockCenterOf(StatementParser.Cell cell) => cell.transform.dy;

    internal double BlockBottomValueOf(StatementParser.Cell cell) => cell.transform.dy;

    internal double BlockMaxYOf(StatementParser.Cell cell) => cell.transform.m21;

    /// <summary>A cell holding an amount or a date, which marks a data row.</summary>
    internal bool IsAmountOrDatePasses(StatementParser.Cell cell) => StatementParser.IsSignedNumber(cell.text) || IsDateText(cell.text);

    /// <summary>A cell holding a date: the first cell of a transaction row.</summary>
    internal bool HeadingTextPasses(StatementParser.Cell cell) => IsDateText(cell.text);

    /// <summary>A cell of the amount column that holds no amount, as in a continued description.</summary>
    internal bool PaymentLinePasses(StatementParser.Cell cell) => !StatementParser.IsSignedNumber(cell.text);

    /// <summary>A cell that holds no date, so the row continues the one above.</summary>
    internal bool HasPaymentAmount(StatementParser.Cell cell) => !IsDateText(cell.text);

    internal string LineTextOf(StatementParser.Span span) => span.key;

    internal string LineTextValueOf(StatementParser.Span span) => span.key;

    internal string LineNormalizedTextOf(StatementParser.Span span) => StatementParser.NormalizeText(span.key);

    internal double LineValueOf(StatementParser.Span span) => span.startValue;

    /// <summary>The header that marks the amount column.</summary>
    internal bool LineContainsMarkerPasses(StatementParser.Span span) => StatementParser.MarkerPattern.IsMatch(span.key ?? string.Empty);

    internal bool MatchesTermPattern(string name) => StatementParser.MatchesPattern(name ?? string.Empty);

    internal bool MatchesNumericPattern(string name) => StatementParser.IsHeaderText(name);

    internal double IndexedCellValueOf((int, StatementParser.BoundaryMark) mark) => mark.Item2.start;

    internal double IndexedCellValueOf((StatementParser.Span, double) scored) => scored.Item2;

    /// <summary>A column range wide enough to hold text.</summary>
    internal bool IndexedCellValueOf((double, double) range) => range.Item2 - range.Item1 > 5d;

    internal double IndexedCellAmountOf((int, StatementParser.BoundaryMark) mark) => mark.Item2.start;

    internal bool IndexedCellAmountOf((double, double) span) => span.Item2 > span.Item1;

    internal double IndexedRecordOf((double, double) span) => span.Item1;

    internal bool CellIsNotFlagged(StatementParser.BoundaryMark mark) => !mark.isOpen;

    internal double CellValueOf(StatementParser.BoundaryMark mark) => mark.start;

    internal double AverageOfCells(List<StatementParser.BoundaryMark> marks) => marks.Average(mark => mark.start);

    internal bool IndexIsNonNegative(int index) => index >= 0;

    // StatementParser: records and words.

    /// <summary>A record that carries a running balance.</summary>
    internal bool AmountIsNonZero(UsageReport record) => record.Discount != 0d;

    internal bool AmountIsNegative(UsageReport record) => record.Discount < 0d;

    internal string PartyKeyOf(ReportFilter filter) => filter.Account;

    internal IEnumerable<string> PartyNamesOf(ReportFilter filter) => new[] { filter.Account, filter.Category };

    internal bool LabelNotBlank(string label) => !string.IsNullOrWhiteSpace(label);

    internal bool WordNotExcluded(string word) => !StatementParser.ignoredWords.Contains(word);

    internal bool CandidateTermPasses(string word) => word.Length >= 3 && !StatementParser.shortWords.Contains(word);

    internal bool TextLongerThanTwo(string word) => word.Length > 2;

    /// <summary>A tagged record with an amount that is not posted yet.</summary>
    internal bool RecordIsComplete(UsageReport record) =>
        !record.IsPosted && !string.IsNullOrWhiteSpace(record.Description) && (record.Tax > 0d || record.Total > 0d);

    internal string RecordReferenceOf(UsageReport record) => record.Title ?? string.Empty;

    internal bool RecordIsMarked(UsageReport record) => record.HasMultipleLines;

    internal bool RecordIsFlagged(UsageReport record) => record.HasMultipleLines;

    /// <summary>A record tagged to the bank ledger it comes from.</summary>
    internal bool RecordMatchesParty(UsageReport record) => StatementParser.TitlesEqual(record.Description, record.Reference);

    internal string RecordKeyTextOf(UsageReport record) => record.Title;

    internal UsageReport ReturnRecord(UsageReport record) => record;

    internal string RecordCodeOf(UsageReport record) => record.Token;

    internal bool TypeMatches(AccountClassifier.RowResult row) => row.Kind == AccountClassifier.LedgerKind.Confirmed;

    private static bool IsDateText(string text) => DateText.IsMatch((text ?? string.Empty).Trim());
}
