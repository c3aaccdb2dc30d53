/*
 * Turns statement files into ledger entries. Markup exports are scraped into a DataTable by regex,
 * other non-PDF files are loaded by ReadFile and passed to ExtractRecords, and PDFs go through
 * ReadRowSets, which parses two band-table layouts and keeps one. Both paths end in BuildIndex,
 * which checks running balances, may swap debit and credit in place, and returns a mismatch count
 * that drives the status text. Status and column summary live in static fields behind the Set/Get
 * pairs, so each import resets them and a later import overwrites the earlier result.
 * DescribeNumbering and DetectSource work from text alone, to report page gaps and pick the
 * statement source.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using WebHost;
using Messages = Resources.Messages;

namespace Reconciliation;

public static partial class Reconciler
{
    /// <summary>
    /// Samples up to 60 non-blank lines and picks the separator that splits the most of them into
    /// two or more fields. Only a strictly larger count replaces the best, so ties keep the earlier
    /// candidate in tab, comma, semicolon, pipe order. A file with no non-blank lines returns tab,
    /// because tab's count of 0 beats the starting -1. Example: tab 0, comma 40, semicolon 40 gives
    /// comma.
    /// </summary>
    internal static char DetectDelimiter(string path, CsvOptions? options = null)
    {
        char[] separators = ['\t', ',', ';', '|'];
        var lines = new List<string>();
        if (options == null)
            options = ReadTextFileWithEncoding(path);
        // FileShare.ReadWrite lets a file still open in another program be read, and the
        // StreamReader's byte-order-mark detection overrides the UTF-8 default when a mark is
        // present.
        using (var reader = options.Encoding != null
            ? new StreamReader(OpenTextStream(path, options), Encoding.UTF8, true)
            : new StreamReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8, true))
        {
            string? ln;
            // Blank lines are skipped and do not use up the 60-line sample.
            while (lines.Count < 60 && (ln = reader.ReadLine()) != null)
                if (ln.Trim().Length > 0) lines.Add(ln);
        }

        char best = ',';
        int bestN = -1;
        foreach (var sep in separators)
        {
            // A line counts once its split yields more than one piece, so a single occurrence of
            // the separator is enough.
            int n = lines.Count(l => l.Split(sep).Length > 1);
            if (n > bestN) { best = sep; bestN = n; }
        }
        return best;
    }

    /// <summary>
    /// Scrapes table rows from markup with regular expressions into one list of cell strings per
    /// row. These are then written into a DataTable whose columns are named 1, 2, 3 and so on. Rows
    /// shorter than the widest row leave their trailing cells at the column default.
    /// </summary>
    private static DataTable ParseTableFile(string path)
    {
        var raw = File.ReadAllText(path);
        var rows = new List<List<string>>();

        // Tables carrying the mat-mdc-table class use mat-row and mat-cell elements instead of tr
        // and td, so they take a separate path.
        if (raw.IndexOf(@"mat-mdc-table", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // Only the first tbody is searched when one exists, otherwise the whole text is
            // scanned. The lazy match with Singleline lets a row span lines but stops at the first
            // closing tag.
            var block = Regex.Match(raw, @"<tbody[^>]*>(.*?)</tbody>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            foreach (Match m in Regex.Matches(block.Success ? block.Value : raw, @"<mat-row[^>]*>(.*?)</mat-row>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                var cells = new List<string>();
                // Group 1 holds the cell's attributes and group 2 its content.
                foreach (Match cm in Regex.Matches(m.Groups[1].Value, @"<mat-cell([^>]*)>(.*?)</mat-cell>",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    // A cdk-column name ending in digits is taken as a 1-based column position,
                    // and empty cells are inserted until the list reaches it. Example: with one
                    // cell present, column 4 adds two blanks and the cell lands at index 3.
                    var idx = Regex.Match(cm.Groups[1].Value, @"cdk-column-\w+?(\d+)", RegexOptions.IgnoreCase);
                    if (idx.Success && int.TryParse(idx.Groups[1].Value, out var col))
                    {
                        while (cells.Count < col - 1) cells.Add("");
                    }
                    cells.Add(CleanCellText(cm.Groups[2].Value));
                }
                rows.Add(cells);
            }
        }
        else
        {
            // Every tr in the document becomes a row, header rows with th cells included.
            foreach (Match m in Regex.Matches(raw, @"<tr[^>]*>(.*?)</tr>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                var cells = new List<string>();
                // Group 2 holds the cell's attributes and group 3 its content.
                foreach (Match cm in Regex.Matches(m.Groups[1].Value, @"<t([dh])([^>]*)>(.*?)</t[dh]>",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    cells.Add(CleanCellText(cm.Groups[3].Value));
                    // A colspan of n adds n-1 empty cells so later cells keep their positions,
                    // capped at 49 extra cells. Only a double-quoted value is recognised. Example:
                    // colspan="3" adds two blanks.
                    var span = Regex.Match(cm.Groups[2].Value, @"colspan[^>]*""(\d+)""", RegexOptions.IgnoreCase);
                    if (span.Success && int.TryParse(span.Groups[1].Value, out var count))
                    {
                        for (int k = 1; k < Math.Min(count, 50); k++) cells.Add("");
                    }
                }
                rows.Add(cells);
            }
        }

        var dt = new DataTable();
        // The column count comes from the widest row. With no rows the table has neither columns
        // nor rows.
        var maxCols = rows.Count == 0 ? 0 : rows.Max(r => r.Count);
        for (int c = 0; c < maxCols; c++)
            dt.Columns.Add((c + 1).ToString());

        foreach (var row in rows)
        {
            var dr = dt.NewRow();
            for (int c = 0; c < row.Count; c++)
                dr[c] = row[c];
            dt.Rows.Add(dr);
        }
        return dt;
    }

    private static string CleanCellText(string? v) =>
        Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(v ?? "", @"<[^>]+>", " ", RegexOptions.IgnoreCase),
                Messages.TagPattern(), "")).Replace('\u00A0', ' '),
            @"\s+", " ").Trim();

    /// <summary>
    /// Reads a statement file into transactions.
    /// </summary>
    public static List<LedgerEntry> ImportTables(
        string path, string? carrier, string? source,
        string? password = null, List<string>? preFlightIssues = null, List<string>? statsLines = null)
    {
        // All four shared results are cleared before either path runs, so nothing from a previous
        // import carries into this one.
        SetStatusMessage(null);
        SetColumnSummary(null);
        SetImportFlag(false);
        SetBalancesVerified(false);

        // PDFs skip ReadFile and ExtractRecords and go to the two-layout comparison. statsLines is
        // only filled on that path.
        if (DetectFileType(path) == FileKind.Pdf)
            return ReadRecordsFromFile(path, carrier, source, password, preFlightIssues, statsLines);

        // The plain-text flag is recomputed from the file type and passed through to ParseSheet.
        return ExtractRecords(ReadFile(path, false, password), DetectFileType(path) == FileKind.PlainText,
            carrier, source, preFlightIssues);
    }

    internal static List<LedgerEntry> ExtractRecords(
        DataTable data, bool isText,
        string? carrier, string? source,
        List<string>? preFlightIssues)
    {
        // The failure message is set first, so every early return leaves it in place. Only a
        // completed parse replaces it.
        SetStatusMessage("The statement could not be parsed into transactions.");

        // A header row alone cannot hold a transaction, so fewer than two rows returns an empty
        // list.
        if (data == null || data.Rows.Count < 2)
            return new List<LedgerEntry>();

        var hdrIdx = FindHeaderRow(data);
        // Records the rows above the header, or the first 15 rows when hdrIdx is negative, as
        // comma-joined cells with rows separated by '|'. With the header at index 0 the summary is
        // empty.
        SetColumnSummary(string.Join("|", Enumerable.Range(0, hdrIdx >= 0 ? hdrIdx : Math.Min(15, data.Rows.Count))
            .Select(i => string.Join(",", data.Rows[i].ItemArray.Select(c => ToInvariantString(c))))));

        var entries = ParseSheet(data, carrier, source, isText);

        // When some credit cells hold several amounts on separate lines, FindHeaderDepth counts
        // each amount. If that count exceeds the parsed entries, a row was lost and the whole
        // import is rejected rather than returned in part. Example: ten rows, one with two lines,
        // give 11, and 10 entries fail the check.
        if (FindHeaderDepth(data) > entries.Count)
        {
            preFlightIssues?.Add(
                "One or more rows could not be read as transactions (found by structure, not formatting or platform). " +
                "The file was loaded but a row was skipped. " +
                $"Export your statement as CSV or XLSX to have every row captured.");
            SetStatusMessage("Parse error — a transaction row was checked but did not parse. Try exporting as CSV or XLSX.");
            return new List<LedgerEntry>();
        }

        // BuildIndex may swap debit and credit on these entries in place before they are returned.
        // Its -1 (unchecked) result yields a null status, just like zero mismatches.
        int mismatches = BuildIndex(entries, preFlightIssues);
        string? status;
        if (entries.Count != 0)
            status = mismatches <= 0 ? null : $"{mismatches}{Messages.BalanceMismatchSuffix()}";
        else
            status = "The statement could not be parsed into transactions.";
        SetStatusMessage(status);
        return entries;
    }

    /// <summary>
    /// Scans the first 40 rows for the first one where DetectColumns gives a complete map, and only
    /// that row is used. Returns 0 when no such row exists, when there is no credit column, or when
    /// no cell below it holds two or more lines; 0 disables the check in ExtractRecords.
    /// </summary>
    private static int FindHeaderDepth(DataTable data)
    {
        for (int row = 0; row < Math.Min(40, data.Rows.Count); row++)
        {
            ColumnMap map = DetectColumns(data, row);
            if (!map.IsComplete())
                continue;

            if (map.CreditColumn < 0)
                return 0;

            int total = 0;
            bool multiLine = false;
            for (int r = row + 1; r < data.Rows.Count; r++)
            {
                object cell = data.Rows[r][map.CreditColumn];
                // Numeric cells count as one amount. Other cells are converted to text and their
                // non-blank lines counted, so blank text counts zero.
                int count = cell is double
                    ? 1
                    : ToInvariantString(cell).Split('\n').Count(line => line.Trim().Length > 0);
                total += count;
                multiLine |= count >= 2;
            }
            return multiLine ? total : 0;
        }
        return 0;
    }

    /// <summary>
    /// Returns the table, the file kind as lowercase text, the plain-text flag and the delimiter,
    /// with '\0' as the delimiter for non-text files. DetectDelimiter reads the file a second time
    /// for text files, and PDFs throw.
    /// </summary>
    internal static (DataTable, string, bool, char) ReadTableWithFormat(string path, string? password)
    {
        FileKind kind = DetectFileType(path);
        if (kind == FileKind.Pdf)
            throw new InvalidOperationException(Messages.PdfNotSupported());

        DataTable table = ReadFile(path, false, password);
        bool isText = kind == FileKind.PlainText;
        return (table, kind.ToString().ToLowerInvariant(), isText, isText ? DetectDelimiter(path) : '\0');
    }

    private static List<LedgerEntry> ReadRecordsFromFile(
        string path, string? carrier, string? source, string? password,
        List<string>? preFlightIssues, List<string>? statsLines) =>
        ReadRowSets(ReadPages(path, password, false), carrier, source, preFlightIssues, statsLines);

    /// <summary>
    /// The status message is held in cachedPayerName and the column summary in cachedLedgerName.
    /// The getters return whatever the last Set call stored.
    /// </summary>
    internal static string? GetStatusMessage() => cachedPayerName;

    internal static void SetStatusMessage(string? message) => cachedPayerName = message;

    public static string? GetColumnSummary() => cachedLedgerName;

    internal static void SetColumnSummary(string? summary) => cachedLedgerName = summary;

    /// <summary>
    /// Detects the statement source from its text, falling back to the file name.
    /// </summary>
    public static string DetectSource(string? text, string? fileName = null)
    {
        // Works on upper-cased text in three tiers, and the first hit wins. First come codes
        // captured by Messages.SourceCodePattern that are keys in ReplacementMap, then the first
        // PairTable marker found by ordinal substring, then the file-name prefix, and finally the
        // default. Markers are compared against upper-cased text, so only upper-case markers can
        // match.
        string upper = (text ?? "").ToUpperInvariant();
        foreach (Match match in Regex.Matches(upper, Messages.SourceCodePattern()))
        {
            if (ReplacementMap.TryGetValue(match.Groups[1].Value, out var mapped))
                return mapped;
        }

        foreach (var (marker, value) in PairTable)
        {
            if (upper.Contains(marker, StringComparison.Ordinal))
                return value;
        }

        if (Path.GetFileName(fileName ?? "").StartsWith(Messages.SourceFilePrefix(), StringComparison.OrdinalIgnoreCase))
            return Messages.PrefixedFileSource();

        return Messages.DefaultSource();
    }

    /// <summary>
    /// Returns a note about page numbers missing between the pages of a PDF, or null.
    /// </summary>
    internal static string? DescribeNumbering(IReadOnlyList<Page> pages)
    {
        // One page cannot show a gap between pages, so fewer than two pages gives no note.
        if (pages == null || pages.Count < 2)
            return null;

        var pageNumbers = new List<int>();
        // totals gathers the second captured number from every page, so disagreeing pages leave
        // more than one value.
        var totals = new HashSet<int>();

        foreach (Page page in pages)
        {
            var bounds = page.Box;
            var lines = new List<List<Word2>>();
            double lineTop = double.NaN;
            // Only words in the top or bottom tenth of the page box are read. For a box 800 units
            // tall, a word qualifies with its top within 80 units of the top edge or its bottom
            // within 80 units of the bottom edge. Boxes are built from PdfPig as (Left, Bottom,
            // Right, Top), so Box.Bottom holds the upper edge and Box.Top the lower one.
            foreach (var word in page.Words
                .Where(w => w.Box.Bottom >= bounds.Bottom - (bounds.Bottom - bounds.Top) * 0.1
                         || w.Box.Top <= bounds.Top + (bounds.Bottom - bounds.Top) * 0.1)
                .OrderByDescending(w => w.Box.Top)
                .ThenBy(w => w.Box.Left))
            {
                // Words sorted from the top are grouped into lines. A word starts a new line when
                // its top differs by more than 2.5 units from the top of the word that opened the
                // current line.
                if (lines.Count == 0 || Math.Abs(lineTop - word.Box.Top) > 2.5)
                {
                    lines.Add(new List<Word2>());
                    lineTop = word.Box.Top;
                }
                lines[lines.Count - 1].Add(word);
            }

            var numbers = new HashSet<int>();
            foreach (var line in lines)
            {
                // Each line is re-sorted left to right so the pattern sees words in reading order.
                var text = string.Join(" ", line.OrderBy(w => w.Box.Left).Select(w => w.Text));
                foreach (Match m in Regex.Matches(text, Messages.PageNumberPattern(), RegexOptions.IgnoreCase))
                {
                    numbers.Add(int.Parse(m.Groups[1].Value));
                    if (m.Groups[2].Success)
                        totals.Add(int.Parse(m.Groups[2].Value));
                }
            }

            // A page with no number, or with more than one candidate, makes the whole result null.
            if (numbers.Count != 1)
                return null;
            pageNumbers.Add(numbers.First());
        }

        // Numbers must strictly rise from page to page. A repeat or a drop gives no note.
        for (int i = 1; i < pageNumbers.Count; i++)
        {
            if (pageNumbers[i] <= pageNumbers[i - 1])
                return null;
        }

        int last = pageNumbers[pageNumbers.Count - 1];
        // A total counts only when all pages agreed on one value and it is not below the last page
        // number; otherwise 0 disables the trailing gap.
        int declaredTotal = totals.Count == 1 && totals.First() >= last ? totals.First() : 0;

        var gaps = new List<(int, int)>();
        // Gaps are taken before the first page, between neighbours, and after the last page up to
        // the total. Example: pages 2, 3 and 6 with total 8 give 1, 4-5 and 7-8, so five pages are
        // missing.
        if (pageNumbers[0] > 1)
            gaps.Add((1, pageNumbers[0] - 1));
        for (int i = 1; i < pageNumbers.Count; i++)
        {
            if (pageNumbers[i] > pageNumbers[i - 1] + 1)
                gaps.Add((pageNumbers[i - 1] + 1, pageNumbers[i] - 1));
        }
        if (declaredTotal > last)
            gaps.Add((last + 1, declaredTotal));

        if (gaps.Count == 0)
            return null;

        int missing = gaps.Sum(g => g.Item2 - g.Item1 + 1);
        // Single pages print alone and ranges as start-end. The last item is joined with
        // Messages.ListAnd and the earlier ones with Messages.ListSeparator.
        var ranges = gaps.Select(g => g.Item1 == g.Item2 ? g.Item1.ToString() : $"{g.Item1}-{g.Item2}").ToList();
        string list = ranges.Count == 1
            ? ranges[0]
            : string.Join(Messages.ListSeparator(), ranges.Take(ranges.Count - 1)) + Messages.ListAnd() + ranges[ranges.Count - 1];
        // Singular or plural wording follows the number of missing pages, not the number of
        // ranges.
        bool single = missing == 1;

        return $"{Messages.MissingPagesStart()}{(single ? "" : Messages.PluralSuffix())} {list} " +
               $"{(single ? Messages.SingleMissingPageA() : Messages.ManyMissingPagesA())}{Messages.MissingPagesPart2()}" +
               $"{(single ? Messages.SingleMissingPageB() : Messages.ManyMissingPagesB())}{Messages.MissingPagesPart3()}" +
               $"{(single ? Messages.SingleMissingPageC() : Messages.ManyMissingPagesC())}{Messages.MissingPagesPart4()}" +
               $"{(single ? Messages.SingleMissingPageD() : Messages.ManyMissingPagesD())}{Messages.MissingPagesEnd()}";
    }

    /// <summary>
    /// Parses the PDF pages in two layouts, cross-checks them and keeps the more reliable result.
    /// </summary>
    internal static List<LedgerEntry> ReadRowSets(
        IReadOnlyList<Page> pages, string? carrier, string? source,
        List<string>? preFlightIssues, List<string>? statsLines)
    {
        // Clears only status and verification. The column summary is left as it was.
        SetStatusMessage(null);
        SetBalancesVerified(false);

        string? numberingNote = DescribeNumbering(pages);
        if (numberingNote != null)
            preFlightIssues?.Add(numberingNote);

        // BuildBandTables gives two renderings of the same pages, and the second may be null. Each
        // is parsed only with at least two rows.
        var (primaryTable, secondaryTable) = BuildBandTables(pages);
        List<LedgerEntry> primary = primaryTable.Rows.Count >= 2
            ? ParseSheet(primaryTable, carrier, source, false)
            : new List<LedgerEntry>();
        List<LedgerEntry>? secondary = secondaryTable != null && secondaryTable.Rows.Count >= 2
            ? ParseSheet(secondaryTable, carrier, source, false)
            : null;

        var primaryNotes = new List<string>();
        // Notes are kept per layout so only the chosen layout's notes reach the caller. BuildIndex
        // may already swap columns on primary here.
        int primaryMismatches = BuildIndex(primary, primaryNotes);

        // With no usable second layout there is nothing to compare. The verified line needs a
        // count of exactly 0, so -1 (unchecked) is not reported as verified.
        if (secondary == null || secondary.Count == 0)
        {
            SetBalancesVerified(primary.Count > 0 && primaryMismatches == 0);
            preFlightIssues?.AddRange(primaryNotes);
            if (primary.Count > 0)
            {
                statsLines?.Add(Messages.PdfTextNote());
                if (primaryMismatches == 0 && statsLines != null)
                    statsLines.Add($"{Messages.BalancesVerifiedPrefix()}{primary.Count}{Messages.BalancesVerifiedSuffix()}");
            }

            string? status;
            if (primary.Count != 0)
                status = primaryMismatches <= 0 ? null : $"{primaryMismatches}{Messages.BalanceMismatchSuffix()}";
            else
                status = "The statement could not be parsed into transactions.";
            SetStatusMessage(status);
            return primary;
        }

        var secondaryNotes = new List<string>();
        int secondaryMismatches = BuildIndex(secondary, secondaryNotes);

        var changedAmounts = new List<int>();
        var changedText = new List<int>();
        var benignText = new List<int>();

        // Rows are paired by position up to the shorter list, and numbers are stored 1-based. A
        // different date, or any amount off by more than half a cent, marks an amount change. Only
        // rows with equal amounts reach the description check.
        for (int index = 0; index < Math.Min(primary.Count, secondary.Count); index++)
        {
            LedgerEntry first = primary[index];
            LedgerEntry second = secondary[index];
            if (first.Date != second.Date
                || Math.Abs(first.Debit - second.Debit) > 0.005
                || Math.Abs(first.Credit - second.Credit) > 0.005
                || Math.Abs(first.Balance - second.Balance) > 0.005)
            {
                changedAmounts.Add(index + 1);
            }
            else if (NormalizeText(first.Description) != NormalizeText(second.Description))
            {
                string firstText = NormalizeText(first.Description);
                List<string> firstWords = TokenizeWords(first.Description);
                List<string> secondWords = TokenizeWords(second.Description);
                int current = index;

                // A text difference is benign in three cases: the primary description is contained
                // in the secondary one, or BuildIndex(firstWords, secondWords) holds, or the
                // reverse holds and every word CorrectAmountSigns returns appears in the secondary
                // description of the row before or after. Anything else is a real change.
                if (firstText.Length > 0 && NormalizeText(second.Description).Contains(firstText))
                    benignText.Add(index + 1);
                else if (firstWords.Count > 0 && BuildIndex(firstWords, secondWords))
                    benignText.Add(index + 1);
                else if (secondWords.Count > 0 && BuildIndex(secondWords, firstWords)
                    && CorrectAmountSigns(secondWords, firstWords).All(word =>
                        (current > 0 && NormalizeText(secondary[current - 1].Description).Contains(word))
                        || (current + 1 < secondary.Count && NormalizeText(secondary[current + 1].Description).Contains(word))))
                    benignText.Add(index + 1);
                else
                    changedText.Add(index + 1);
            }
        }

        // Secondary wins when its NonNegative count is no worse than primary's, ties included, and
        // it has at least 90% as many rows. Example: primary 50 rows with 2 mismatches, secondary
        // 46 rows with 0; 46 ≥ 45, so secondary is chosen.
        bool useSecondary = NonNegative(secondaryMismatches) <= NonNegative(primaryMismatches)
            && secondary.Count >= primary.Count * 0.9;
        // When primary is kept, the benign differences judged against secondary's wording are
        // reported as real changes and merged back in row order.
        if (!useSecondary)
        {
            changedText.AddRange(benignText);
            changedText.Sort();
            benignText.Clear();
        }

        int benignCount = benignText.Count;
        List<LedgerEntry> chosen = useSecondary ? secondary : primary;
        int chosenMismatches = useSecondary ? secondaryMismatches : primaryMismatches;
        preFlightIssues?.AddRange(useSecondary ? secondaryNotes : primaryNotes);

        // Agreement needs equal counts and no amount or text changes. Benign differences still
        // count as agreement, and then the corrected wording is used.
        if (primary.Count == secondary.Count && changedAmounts.Count == 0 && changedText.Count == 0)
        {
            if (statsLines != null)
            {
                statsLines.Add(!(benignCount > 0 && useSecondary)
                    ? $"{Messages.CrossCheckMatchedStart()}{Messages.CrossCheckMatchedMiddle()}{chosen.Count}{Messages.CrossCheckMatchedEnd()}"
                    : $"{Messages.CrossCheckCorrectedStart()}{chosen.Count}{Messages.CrossCheckCorrectedEnd()}");
            }
        }
        else
        {
            // Otherwise one issue lists count, amount and text differences with row numbers from
            // BuildFields. It ends with the chosen layout's balance result, where -1 takes the
            // balances-ok wording.
            var differences = new List<string>();
            if (primary.Count != secondary.Count)
                differences.Add($"{Messages.CrossCheckCountStart()}{secondary.Count}{Messages.CrossCheckCountMiddle()}{primary.Count}");
            if (changedAmounts.Count > 0)
                differences.Add(Messages.CrossCheckAmountRows() + BuildFields(changedAmounts));
            if (changedText.Count > 0)
                differences.Add(Messages.CrossCheckTextRows() + BuildFields(changedText));
            preFlightIssues?.Add(Messages.CrossCheckDiffStart() + string.Join(Messages.CrossCheckDiffSeparator(), differences)
                + Messages.CrossCheckDiffMiddle()
                + (chosenMismatches <= 0 ? Messages.CrossCheckBalancesOk() : Messages.CrossCheckBalancesOff())
                + Messages.CrossCheckDiffEnd());
        }

        if (chosenMismatches == 0 && statsLines != null)
            statsLines.Add($"{Messages.BalancesVerifiedPrefix()}{chosen.Count}{Messages.BalancesVerifiedSuffix()}");

        // Computed after benign rows were merged, so when primary is kept any description
        // difference makes the result non-identical.
        bool identical = primary.Count == secondary.Count && changedAmounts.Count == 0 && changedText.Count == 0;
        SetBalancesVerified(chosen.Count > 0 && chosenMismatches == 0);

        string? message;
        if (chosen.Count != 0)
        {
            // With balances fine or unchecked, a status is still set when the layouts differed, so
            // the user is told to review.
            if (chosenMismatches <= 0)
                message = !identical ? Messages.CrossCheckDiffStatus() : null;
            else
                message = $"{chosenMismatches}{Messages.BalanceMismatchSuffix()}";
        }
        else
            message = "The statement could not be parsed into transactions.";
        SetStatusMessage(message);
        return chosen;
    }

    /// <summary>
    /// Checks the running balance of each row and returns the number of rows that do not add up,
    /// or -1 when the entries carry too few balances to check.
    /// </summary>
    internal static int BuildIndex(List<LedgerEntry> entries, List<string>? notes)
    {
        // block shares the entries list and is passed by ref to CountAlignedBoxes for both
        // directions.
        var block = new BlockSet { Members = entries };
        // Returns -1 (unchecked) when there are fewer than three entries or fewer than 80% carry a
        // non-zero balance. Example: 10 entries with 7 balances gives 7 < 8, so -1.
        if (entries == null || entries.Count < 3)
            return -1;

        if (entries.Count(e => Math.Abs(e.Balance) >= 0.005) < entries.Count * 0.8)
            return -1;

        // Counts are taken with the rows read in both orders. The order whose larger count is
        // higher is treated as the statement's direction, and ties keep forward.
        var forward = CountAlignedBoxes(false, ref block);
        var backward = CountAlignedBoxes(true, ref block);
        bool descending = Math.Max(backward.Item1, backward.Item2) > Math.Max(forward.Item1, forward.Item2);
        var best = descending ? backward : forward;
        int pairs = entries.Count - 1;

        // When at least 90% of pairs fall in the second count, at most 10% in the first, and some
        // balance is negative, debit and credit are swapped in place on every entry. The type is
        // then recomputed and the counts exchanged. Example: 20 entries give 19 pairs, and (1, 18)
        // passes because 18 ≥ 17.1 and 1 ≤ 1.9.
        if (best.Item2 >= pairs * 0.9 && best.Item1 <= pairs * 0.1)
        {
            if (entries.Any(e => e.Balance < 0))
            {
                foreach (var entry in entries)
                {
                    double credit = entry.Credit;
                    double debit = entry.Debit;
                    entry.Debit = credit;
                    entry.Credit = debit;
                    entry.Type = entry.Credit > 0d ? Messages.CreditType() : Messages.DebitType();
                }
                notes?.Add(Messages.ColumnsSwappedNote());
                best = (best.Item2, best.Item1);
            }
        }

        // A sign of -1 makes the expected balance previous minus (credit - debit); a sign of 1
        // makes it previous plus (credit - debit).
        int sign = best.Item2 > best.Item1 ? -1 : 1;
        var badRows = new List<int>();
        var details = new List<string>();

        for (int i = 1; i < entries.Count; i++)
        {
            // In descending order the later list item is the earlier transaction, so current and
            // previous are swapped. rowNumber stays the 1-based position of current.
            LedgerEntry current = descending ? entries[i - 1] : entries[i];
            LedgerEntry previous = descending ? entries[i] : entries[i - 1];
            // Example with sign 1: previous 100.00, debit 30.00, balance 75.00 gives diff 75 - 70
            // = 5.00, reported as over by 5.00. Differences under 0.011 are treated as rounding.
            double diff = current.Balance - (previous.Balance + sign * (current.Credit - current.Debit));
            if (Math.Abs(diff) < 0.011)
                continue;

            int rowNumber = descending ? i : i + 1;
            badRows.Add(rowNumber);
            bool isShort = sign * diff < 0d;
            string amount = Messages.AmountPrefix() + Math.Abs(diff).ToString(Messages.AmountFormat(),
                CultureInfo.GetCultureInfo(Messages.AmountCulture()));
            details.Add($"{Messages.BalanceRowStart()}{rowNumber}{Messages.BalanceRowDate()}{FormatDateText(current)}" +
                        $"{Messages.BalanceRowPrevious()}{FormatDateText(previous)}{Messages.ListAnd()}{FormatDateText(current)}" +
                        $"{Messages.BalanceRowExpected()}{(isShort ? Messages.BalanceRowUnder() : Messages.BalanceRowOver())} {amount}" +
                        $"{Messages.BalanceRowHint()}{(isShort ? Messages.CreditWord() : Messages.DebitWord())} " +
                        $"{Messages.BalanceRowOf()}{amount}{Messages.BalanceRowEnd()}");
        }

        // If every pair fails, one generic note replaces the details. More than three bad rows are
        // summarised by count and the first ten row numbers, and three or fewer get full per-row
        // text.
        if (badRows.Count > 0 && badRows.Count == pairs)
        {
            notes?.Add(Messages.AllBalancesOffNote());
        }
        else if (badRows.Count > 0 && notes != null)
        {
            notes.Add(badRows.Count > 3
                ? $"{badRows.Count}{Messages.BalanceRowsOffSuffix()}" + string.Join(Messages.ListSeparator(), badRows.Take(10))
                  + (badRows.Count > 10 ? Messages.MoreRowsMarker() : "") + Messages.BalanceRowsOffEnd()
                : string.Join(Messages.BalanceNoteSeparator(), details) + Messages.BalanceNotesEnd());
        }

        // The count is measured after any column swap, against the entries as they are now.
        return badRows.Count;
    }
}
