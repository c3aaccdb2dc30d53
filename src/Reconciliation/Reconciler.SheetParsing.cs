/*
 * Turns statement tables and model output into LedgerEntry lists, then repairs debit and credit
 * direction from running balances. ParseSheet finds the header row with DetectColumns within the
 * first 40 rows and may merge a two-line header. It then chooses the date column through
 * PickDateColumn and walks the data rows, folding continuation rows into the previous entry.
 * Entries whose direction came from a negative cell or was guessed from an unsigned amount are
 * collected in sets and handed to ApplySignCorrections afterwards. ExtractTransactions sends
 * statement text to a completion service, filters the returned JSON rows and runs BuildFields,
 * which flips entries whose amount disagrees with the balance change.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Reporting2;
using WebHost;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Reconciliation;

public static partial class Reconciler
{
    /// <summary>
    /// Swaps Debit and Credit on entries that break the dominant balance alignment, returns how
    /// many were swapped, and adds one summary note to notes when notes is not null. It does nothing with
    /// fewer than three entries or when under 80% of entries pass IsLargeAmount.
    /// CountAlignedColumns runs once in each walk direction on the same Selection. The direction
    /// whose larger count is higher wins, and ties keep the forward walk.
    /// </summary>
    internal static int CorrectAmountSigns(List<LedgerEntry> entries, List<string> notes)
    {
        Selection selection = default;
        selection.Items = entries;
        if (selection.Items == null || selection.Items.Count < 3)
        {
            return 0;
        }
        if (selection.Items.Count(IsLargeAmount) < selection.Items.Count * 0.8)
        {
            return 0;
        }

        (int correctCount, int reversedCount) fwd = CountAlignedColumns(false, ref selection);
        (int correctCount, int reversedCount) rev = CountAlignedColumns(true, ref selection);

        bool useRev = Math.Max(rev.correctCount, rev.reversedCount) > Math.Max(fwd.correctCount, fwd.reversedCount);
        (int correctCount, int reversedCount) best = useRev ? rev : fwd;
        int maxTransitions = selection.Items.Count - 1;
        // creditFirst records which of the two edge alignments is the majority; a transition is
        // flagged only when exactly one edge test holds and it is the minority one.
        bool creditFirst = best.correctCount >= best.reversedCount;
        int heavierLoop = Math.Max(best.correctCount, best.reversedCount);
        // The majority must cover more than half of the transitions: with 11 entries there are 10
        // transitions, so a heavier count of 5 returns 0 and 6 proceeds.
        if (heavierLoop < 2 || heavierLoop <= maxTransitions / 2.0)
        {
            return 0;
        }

        List<string> holdoutReasons = new();
        for (int i = 1; i < selection.Items.Count; i++)
        {
            // In the forward walk prev is the later item and curr the earlier one; in the reverse
            // walk they follow list order, so the entry that gets swapped is always prev.
            LedgerEntry prev = useRev ? selection.Items[i - 1] : selection.Items[i];
            LedgerEntry curr = useRev ? selection.Items[i] : selection.Items[i - 1];
            bool currIsCorrect = IsSameLeftEdge(curr, prev);
            bool currIsReversed = IsSameRightEdge(curr, prev);

            if (currIsCorrect != currIsReversed && currIsCorrect != creditFirst)
            {
                (prev.Debit, prev.Credit) = (prev.Credit, prev.Debit);
                // Type is recomputed after the swap so it follows whichever side now holds a
                // positive amount.
                prev.Type = prev.Credit > 0.0 ? Resources.Messages.CreditType() : Resources.Messages.DebitType();
                string desc = Regex.Replace(
                    prev.Description ?? Resources.Messages.Empty(),
                    Resources.Messages.WhitespacePattern(), Resources.Messages.Space()).Trim();
                // Each reason starts with the one-based position of the swapped entry (i in the
                // reverse walk, i + 1 in the forward walk), then its date, its amount and a
                // description collapsed to single spaces, cut to 39 characters plus an ellipsis
                // when longer than 40.
                holdoutReasons.Add(
                    $"{(useRev ? i : (i + 1))}" +
                    Resources.Messages.HoldoutDateSeparator() +
                    FormatDateOrText(prev) +
                    Resources.Messages.HoldoutAmountSeparator() +
                    (prev.Credit > 0.0 ? prev.Credit : prev.Debit)
                        .ToString(Resources.Messages.AmountFormat(), CultureInfo.GetCultureInfo(Resources.Messages.CultureName())) +
                    (desc.Length > 0
                        ? Resources.Messages.DescriptionSeparator() + (desc.Length > 40 ? desc.Substring(0, 39) + Resources.Messages.Ellipsis() : desc)
                        : Resources.Messages.Empty()) +
                    Resources.Messages.HoldoutEnd());
            }
        }

        if (holdoutReasons.Count > 0)
        {
            // One reason is shown with a singular label; several are shown as a count followed by
            // at most the first five, with a suffix when more were left out.
            notes?.Add(
                Resources.Messages.HoldoutNotePrefix() +
                (holdoutReasons.Count == 1
                    ? Resources.Messages.HoldoutSingleLabel() + holdoutReasons[0]
                    : holdoutReasons.Count.ToString() +
                      Resources.Messages.HoldoutCountLabel() +
                      string.Join(Resources.Messages.ListSeparator(), holdoutReasons.Take(5)) +
                      (holdoutReasons.Count > 5 ? Resources.Messages.MoreSuffix() : Resources.Messages.Empty())) +
                Resources.Messages.HoldoutNoteEnd());
        }

        return holdoutReasons.Count;
    }

    // Returns the index of the header row within the first 40 rows, or -1 if not found.
    internal static int FindHeaderRow(DataTable table)
    {
        // The first row whose detected map is complete wins, so an earlier partial match never
        // blocks a later full header.
        for (int rowIndex = 0; rowIndex < Math.Min(40, table.Rows.Count); rowIndex++)
        {
            if (DetectColumns(table, rowIndex).IsComplete())
            {
                return rowIndex;
            }
        }
        return -1;
    }

    /// <summary>
    /// Maps header cells in row bb to column roles by matching upper-cased, trimmed text against
    /// resource patterns, and each role keeps the first column that matches from left to right.
    /// Description headers set AmountColumn, debit headers DescriptionColumn, credit headers
    /// DebitColumn, the balance header CreditColumn, reference headers BalanceColumn, amount
    /// headers ReferenceColumn and type headers CategoryColumn. ParseSheet reads each field with
    /// that same meaning.
    /// </summary>
    private static ColumnMap DetectColumns(DataTable ba, int bb)
    {
        ColumnMap bc = new ColumnMap();

        for (int bd = 0; bd < ba.Columns.Count; bd++)
        {
            string be = ToInvariantString(ba.Rows[bb][bd]).ToUpperInvariant().Trim();
            if (be.Length == 0)
            {
                continue;
            }
            // TypeColumn is overwritten on every non-blank cell, so it ends as the index of the
            // last non-blank header cell; ParseSheet uses it to spot rows wider than the header.
            bc.TypeColumn = bd;
            // bf is the header with noise characters removed and is used for the amount and type
            // matches, while the other roles match on the unstripped text be.
            string bf = Regex.Replace(be, Resources.Messages.HeaderNoisePattern(), Resources.Messages.Empty());

            // bg marks a combined cell naming both debit and credit; such a cell is kept out of
            // the separate debit and credit roles and becomes the signed amount column when it
            // also names an amount, or the type column otherwise.
            bool bg = Regex.IsMatch(be, Resources.Messages.DebitMarkerPattern()) &&
                      Regex.IsMatch(be, Resources.Messages.CreditMarkerPattern());

            bool bh = bf.Contains(Resources.Messages.AmountHeader()) || bf.Contains(Resources.Messages.AmountHeaderShort());

            if (bc.DateColumn < 0)
            {
                if (be.Contains(Resources.Messages.DateHeader()) || Regex.IsMatch(be, Resources.Messages.DateHeaderPattern()))
                    bc.DateColumn = bd;
            }
            if (bc.AmountColumn < 0)
            {
                if (be.Contains(Resources.Messages.DescriptionHeader1()) ||
                    be.Contains(Resources.Messages.DescriptionHeader2()) ||
                    be.Contains(Resources.Messages.DescriptionHeader3()) ||
                    be.Contains(Resources.Messages.DescriptionHeader4()) ||
                    be.Contains(Resources.Messages.DescriptionHeader5()) ||
                    be.Contains(Resources.Messages.DescriptionHeader6()))
                    bc.AmountColumn = bd;
            }
            if (bc.DescriptionColumn < 0)
            {
                if (!bg && (be.Contains(Resources.Messages.DebitHeader()) || be == Resources.Messages.DebitHeaderExact() ||
                    be.Contains(Resources.Messages.DebitHeader2()) || be.Contains(Resources.Messages.DebitHeader3()) ||
                    be.Contains(Resources.Messages.DebitHeader4()) || be.Contains(Resources.Messages.DebitHeader5()) ||
                    be.Contains(Resources.Messages.DebitHeader6()) || be.Contains(Resources.Messages.DebitHeader7())))
                    bc.DescriptionColumn = bd;
            }
            if (bc.DebitColumn < 0)
            {
                if (!bg && (be.Contains(Resources.Messages.CreditHeader()) || be == Resources.Messages.CreditHeaderExact() ||
                    be.Contains(Resources.Messages.CreditHeader2()) || be.Contains(Resources.Messages.CreditHeader3()) ||
                    be.Contains(Resources.Messages.CreditHeader4()) || be.Contains(Resources.Messages.CreditHeader5()) ||
                    be.Contains(Resources.Messages.CreditHeader6()) || be.Contains(Resources.Messages.CreditHeader7())))
                    bc.DebitColumn = bd;
            }
            if (bc.CreditColumn < 0)
            {
                if (be.Contains(Resources.Messages.BalanceHeader()))
                    bc.CreditColumn = bd;
            }
            if (bc.BalanceColumn < 0)
            {
                if (be.Contains(Resources.Messages.ReferenceHeader1()) || be.Contains(Resources.Messages.ReferenceHeader2()) ||
                    be.Contains(Resources.Messages.ReferenceHeader3()) || be.Contains(Resources.Messages.ReferenceHeader4()) ||
                    be == Resources.Messages.ReferenceHeaderExact1() || be == Resources.Messages.ReferenceHeaderExact2())
                    bc.BalanceColumn = bd;
            }
            if (bc.ReferenceColumn < 0)
            {
                // A header containing the balance word is never taken as the signed amount column,
                // even if it starts with an amount prefix.
                if (!be.Contains(Resources.Messages.BalanceHeader()))
                {
                    if (bf.StartsWith(Resources.Messages.AmountHeader()) || bf.StartsWith(Resources.Messages.AmountHeaderShort()) ||
                        bf.StartsWith(Resources.Messages.AmountHeaderPrefix1()) || bf.StartsWith(Resources.Messages.AmountHeaderPrefix2()) ||
                        bf.StartsWith(Resources.Messages.AmountHeaderPrefix3()) || bf.StartsWith(Resources.Messages.AmountHeaderPrefix4()) ||
                        bf.StartsWith(Resources.Messages.AmountHeaderPrefix5()) || bf.StartsWith(Resources.Messages.AmountHeaderPrefix6()) ||
                        bf == Resources.Messages.AmountHeaderExact() ||
                        (bg && bh))
                        bc.ReferenceColumn = bd;
                }
            }
            if (bc.CategoryColumn < 0)
            {
                if (bg && !bh)
                    bc.CategoryColumn = bd;
                else if (bf == Resources.Messages.TypeHeader1() || bf == Resources.Messages.TypeHeader2() ||
                    bf == Resources.Messages.TypeHeader3() || bf == Resources.Messages.TypeHeader4() ||
                    bf == Resources.Messages.TypeHeader5() || bf == Resources.Messages.TypeHeader6() ||
                    bf == Resources.Messages.TypeHeader7())
                    bc.CategoryColumn = bd;
            }
        }

        // Separate debit or credit columns take precedence: once either is found the single signed
        // amount column is dropped, so amounts are never read from both layouts.
        if (bc.DescriptionColumn >= 0 || bc.DebitColumn >= 0)
            bc.ReferenceColumn = -1;

        return bc;
    }

    // Keeps the detected column if it scores, else picks the best-scoring non-role column
    // (score at least 3); falls back to the detected column.
    private static int PickDateColumn(DataTable table, int headerRow, ColumnMap columns)
    {
        // cursor is passed by reference to CountDateValues, which scores how many values below header
        // row headerRow in a given column it accepts.
        TableCursor cursor = new();
        cursor.RowIndex = headerRow;
        cursor.Table = table;

        // The returned index is stored as DateColumn; the detected date column is kept whenever it
        // scores above zero.
        if (columns.DateColumn >= 0 && CountDateValues(columns.DateColumn, ref cursor) > 0)
            return columns.DateColumn;

        // Scan non-role columns for the highest score.
        int bestColumn = columns.DateColumn;
        int bestScore = 0;

        for (int column = 0; column < cursor.Table.Columns.Count; column++)
        {
            // Columns already holding any other role are never considered, so this choice cannot
            // take over an amount, description or balance column.
            if (column == columns.AmountColumn || column == columns.DescriptionColumn || column == columns.DebitColumn || column == columns.CreditColumn || column == columns.ReferenceColumn)
                continue;
            int score = CountDateValues(column, ref cursor);
            if (score > bestScore)
            {
                bestColumn = column;
                bestScore = score;
            }
        }

        // A replacement needs a score of at least 3; with a best score of 2 the detected column,
        // possibly -1, is returned.
        return bestScore >= 3 ? bestColumn : columns.DateColumn;
    }

    private static bool IsSummaryLabel(string label)
    {
        // Null is treated as empty and the text is upper-cased before JoinPattern is tested.
        return JoinPattern.IsMatch((label ?? Resources.Messages.Empty()).ToUpperInvariant());
    }

    // Extract transactions from a 2D DataTable.
    private static List<LedgerEntry> ParseSheet(
        DataTable table,
        string account,
        string source,
        bool allowOffset = false)
    {
        // Entries come back in row order, with account as each entry's Account and source as its Source.
        // When allowOffset is true, rows whose last non-blank cell lies right of the header's last column
        // are read with an offset. An empty list is returned when no complete header appears in
        // the first 40 rows.
        RowScanner scanner = new RowScanner();
        scanner.Table = table;

        List<LedgerEntry> entries = new List<LedgerEntry>();
        scanner.RowCount = scanner.Table.Rows.Count;
        scanner.Total = scanner.Table.Columns.Count;
        scanner.ColumnMap = null;
        int headerRow = -1;

        for (int rowIndex = 0; rowIndex < Math.Min(40, scanner.RowCount); rowIndex++)
        {
            ColumnMap columns = DetectColumns(scanner.Table, rowIndex);
            if (columns.IsComplete())
            {
                scanner.ColumnMap = columns;
                headerRow = rowIndex;
                break;
            }
        }

        if (scanner.ColumnMap == null)
        {
            return entries;
        }

        if (headerRow + 1 < scanner.RowCount)
        {
            // When either the debit-header or credit-header role is missing, the header may span
            // two rows: if the next row has some text and no numeric cell, the two rows are joined
            // cell by cell into a one-row clone and detected again.
            if (scanner.ColumnMap.DescriptionColumn < 0 || scanner.ColumnMap.DebitColumn < 0)
            {
                RowReader nextRow = new RowReader();
                nextRow.Row = scanner.Table.Rows[headerRow + 1];
                List<string> nextCells = Enumerable.Range(0, scanner.Total)
                    .Select(nextRow.ReadCell)
                    .ToList();
                bool hasText = nextCells.Any(HasStringLength);
                bool noNumbers = nextCells.All(IsNotNumeric);
                if (hasText && noNumbers)
                {
                    DataTable mergedTable = scanner.Table.Clone();
                    DataRow mergedRow = mergedTable.NewRow();
                    for (int column = 0; column < scanner.Total; column++)
                    {
                        mergedRow[column] = (object)(ToInvariantString(scanner.Table.Rows[headerRow][column]).Trim() + Resources.Messages.Space() + nextCells[column]).Trim();
                    }
                    mergedTable.Rows.Add(mergedRow);
                    ColumnMap mergedColumns = DetectColumns(mergedTable, 0);
                    // The merged header is accepted only if it is complete and now has both the
                    // debit-header and credit-header columns; headerRow then moves down one row so data
                    // reading starts after the second header line.
                    if (mergedColumns.IsComplete() && mergedColumns.DescriptionColumn >= 0 && mergedColumns.DebitColumn >= 0)
                    {
                        scanner.ColumnMap = mergedColumns;
                        headerRow++;
                    }
                }
            }
        }

        scanner.ColumnMap.DateColumn = PickDateColumn(scanner.Table, headerRow, scanner.ColumnMap);

        // lastUsedRow holds the index of the last row that created or extended an entry, so lastUsedRow == rowIndex - 1
        // means the previous row was consumed and the current row may continue it; heldPrefix and heldPrefixRow hold
        // a description waiting to be prefixed to the entry on row heldPrefixRow.
        int lastUsedRow = -1;
        string heldPrefix = null;
        int heldPrefixRow = -1;
        // negativeCellEntries collects entries read from a negative debit-header or credit-header cell, and guessedEntries
        // collects entries whose direction was only guessed from an unsigned single amount. positiveSigns and
        // negativeSigns count explicitly positive and negative single amounts seen when no type column
        // exists.
        HashSet<LedgerEntry> negativeCellEntries = new HashSet<LedgerEntry>();
        HashSet<LedgerEntry> guessedEntries = new HashSet<LedgerEntry>();
        int positiveSigns = 0;
        int negativeSigns = 0;
        for (int rowIndex = headerRow + 1; rowIndex < scanner.RowCount; rowIndex++)
        {
            CellReader cells = new CellReader();
            cells.Scanner = scanner;
            cells.Row = cells.Scanner.Table.Rows[rowIndex];
            cells.Offset = 0;

            if (allowOffset)
            {
                int lastFilled = -1;
                for (int column = cells.Scanner.Total - 1; column >= 0; column--)
                {
                    if (ToInvariantString(cells.Row[column]).Trim().Length > 0)
                    {
                        lastFilled = column;
                        break;
                    }
                }
                // With offset mode on, a row wider than the header gets the difference as its
                // offset, and its description is joined from offset + 1 cells starting at the
                // description column.
                if (lastFilled > cells.Scanner.ColumnMap.TypeColumn)
                    cells.Offset = lastFilled - cells.Scanner.ColumnMap.TypeColumn;
            }

            object dateValue = cells.GetValue(cells.Scanner.ColumnMap.DateColumn);
            string dateText = ToInvariantString(dateValue).Trim();
            string description = cells.Offset == 0
                ? ToInvariantString(cells.GetValue(cells.Scanner.ColumnMap.AmountColumn))
                : string.Join(Resources.Messages.CellSeparator(), Enumerable.Range(cells.Scanner.ColumnMap.AmountColumn, cells.Offset + 1)
                                               .Select(cells.GetText));
            description = Regex.Replace(description, Resources.Messages.WhitespacePattern(), Resources.Messages.Space()).Trim();

            if (string.IsNullOrWhiteSpace(dateText) && string.IsNullOrWhiteSpace(description))
            {
                // A row with no date and no description can only extend the previous entry's
                // reference. That requires a consumed previous row, a reference-header column, no
                // offset, every cell passing IsContinuationCell and reference text matching the
                // continuation pattern.
                if (lastUsedRow == rowIndex - 1 &&
                    entries.Count > 0 &&
                    cells.Scanner.ColumnMap.BalanceColumn >= 0 &&
                    cells.Offset == 0)
                {
                    string referenceText = ToInvariantString(cells.Row[cells.Scanner.ColumnMap.BalanceColumn]).Trim();
                    if (Enumerable.Range(0, cells.Scanner.Total).All(cells.IsBalanceOrEmpty) &&
                        Regex.IsMatch(referenceText, Resources.Messages.ReferenceContinuationPattern()))
                    {
                        entries[entries.Count - 1].Reference = entries[entries.Count - 1].Reference + referenceText;
                        lastUsedRow = rowIndex;
                    }
                }
                continue;
            }

            double signedDebit = cells.Scanner.ColumnMap.DescriptionColumn >= 0
                ? ParseAmount(ToInvariantString(cells.GetValue(cells.Scanner.ColumnMap.DescriptionColumn)))
                : 0.0;
            double signedCredit = cells.Scanner.ColumnMap.DebitColumn >= 0
                ? ParseAmount(ToInvariantString(cells.GetValue(cells.Scanner.ColumnMap.DebitColumn)))
                : 0.0;
            double debit = Math.Abs(signedDebit);
            double credit = Math.Abs(signedCredit);
            // hadNegativeCell is taken before Math.Abs drops the sign, so entries that had a negative debit or
            // credit cell can be reconsidered in ApplySignCorrections.
            bool hadNegativeCell = signedDebit < 0.0 || signedCredit < 0.0;
            double balance = 0.0;

            string balanceText = cells.Scanner.ColumnMap.CreditColumn >= 0 ? ToInvariantString(cells.GetValue(cells.Scanner.ColumnMap.CreditColumn)).Trim() : Resources.Messages.Empty();
            if (balanceText.Length > 0)
            {
                // An explicit negative sign makes the balance negative. An unsigned balance is
                // also made negative when the type column sits directly right of the balance
                // column, no single amount column exists and that type cell classifies as
                // negative.
                balance = ParseAmountWithSign(balanceText, out int balanceSign);
                if (balanceSign < 0)
                    balance = -Math.Abs(balance);
                else if (balanceSign == 0 && cells.Scanner.ColumnMap.CategoryColumn == cells.Scanner.ColumnMap.CreditColumn + 1 && cells.Scanner.ColumnMap.ReferenceColumn < 0 &&
                         ClassifySign(ToInvariantString(cells.GetValue(cells.Scanner.ColumnMap.CategoryColumn))) < 0)
                    balance = -Math.Abs(balance);
            }

            string reference = cells.Scanner.ColumnMap.BalanceColumn >= 0
                ? ToInvariantString(cells.GetValue(cells.Scanner.ColumnMap.BalanceColumn)).Trim()
                : Resources.Messages.Empty();

            bool directionGuessed = false;
            // The single signed amount column is read only when neither debit nor credit produced
            // a value.
            if (cells.Scanner.ColumnMap.ReferenceColumn >= 0 && debit == 0.0 && credit == 0.0)
            {
                double signedAmount = ParseAmountWithSign(ToInvariantString(cells.GetValue(cells.Scanner.ColumnMap.ReferenceColumn)), out int amountSign);
                if (signedAmount != 0.0)
                {
                    // Direction comes from the type cell first, then from the amount's own sign.
                    // When both give 0, the entry becomes a debit if the amount is negative or a
                    // type column exists, and otherwise a credit recorded in guessedEntries as guessed.
                    int direction = cells.Scanner.ColumnMap.CategoryColumn >= 0
                        ? ClassifySign(ToInvariantString(cells.GetValue(cells.Scanner.ColumnMap.CategoryColumn)))
                        : 0;
                    if (direction == 0) direction = amountSign;
                    if (cells.Scanner.ColumnMap.CategoryColumn < 0 && amountSign > 0) positiveSigns++;
                    if (cells.Scanner.ColumnMap.CategoryColumn < 0 && amountSign < 0) negativeSigns++;

                    if (direction == 0 && cells.Scanner.ColumnMap.CategoryColumn < 0 && signedAmount > 0.0) directionGuessed = true;
                    if (direction == 0) direction = signedAmount < 0.0 || cells.Scanner.ColumnMap.CategoryColumn >= 0 ? -1 : 1;
                    if (direction < 0) debit = Math.Abs(signedAmount);
                    else credit = Math.Abs(signedAmount);
                }
            }

            // Rows without any amount never create an entry: they either complete the previous
            // entry's date or carry description text.
            if (debit == 0.0 && credit == 0.0)
            {
                // When no balance text is present and the previous row was consumed, a partial
                // date is appended to the previous entry's date if that date is not yet full,
                // first without and then with a space. Success also updates DateKey and appends
                // any description.
                if (lastUsedRow == rowIndex - 1 && entries.Count > 0 && balanceText.Length == 0 &&
                    Regex.IsMatch(dateText, Resources.Messages.PartialDatePattern()))
                {
                    if (!Regex.IsMatch(entries[entries.Count - 1].Date ?? Resources.Messages.Empty(), Resources.Messages.FullDatePattern()))
                    {
                        string joinedDate = NormalizeDate(entries[entries.Count - 1].Date + dateText);
                        if (!Regex.IsMatch(joinedDate, Resources.Messages.FullDatePattern()))
                            joinedDate = NormalizeDate(entries[entries.Count - 1].Date + Resources.Messages.Space() + dateText);
                        if (Regex.IsMatch(joinedDate, Resources.Messages.FullDatePattern()))
                        {
                            entries[entries.Count - 1].Date = joinedDate;
                            entries[entries.Count - 1].DateKey = ReformatDate(joinedDate);
                            if (description.Length > 0)
                                entries[entries.Count - 1].Description = (entries[entries.Count - 1].Description + Resources.Messages.Space() + description).Trim();
                            lastUsedRow = rowIndex;
                            continue;
                        }
                    }
                }

                // A description-only row is held as a prefix when the next row is a data row, or
                // else appended to the previous entry if that entry came from the row just above.
                // Summary labels and rows that carry a balance add nothing.
                if (dateText.Length == 0 && description.Length > 0 &&
                    balanceText.Length == 0 && !IsSummaryLabel(description))
                {
                    if (cells.Scanner.IsDetailRow(rowIndex + 1))
                    {
                        heldPrefix = description;
                        heldPrefixRow = rowIndex + 1;
                    }
                    else if (lastUsedRow == rowIndex - 1)
                    {
                        entries[entries.Count - 1].Description = (entries[entries.Count - 1].Description + Resources.Messages.Space() + description).Trim();
                        lastUsedRow = rowIndex;
                    }
                }
                continue;
            }

            // A row with both a debit and a credit value is skipped rather than guessed.
            if (debit > 0.0 && credit > 0.0)
                continue;

            string upperDescription = description.Trim().ToUpperInvariant();
            // A percentage line whose amount equals the balance within half a cent is skipped.
            if (PercentRegex.IsMatch(upperDescription) && Math.Abs(Math.Max(debit, credit) - Math.Abs(balance)) < 0.005)
                continue;

            string date;
            if (dateValue is DateTime cellDate)
            {
                date = cellDate.ToString(Resources.Messages.DateFormat());
            }
            else if (dateValue is double serial && serial > 20000.0 && serial < 80000.0)
            {
                date = DateTime.FromOADate(serial).ToString(Resources.Messages.DateFormat());
            }
            else if (Regex.IsMatch(dateText, Resources.Messages.DigitsPattern()))
            {
                int serialNumber = int.Parse(dateText);
                date = serialNumber > 20000 && serialNumber < 80000
                    ? DateTime.FromOADate(serialNumber).ToString(Resources.Messages.DateFormat())
                    : NormalizeDate(dateText);
            }
            else
            {
                date = NormalizeDate(dateText);
            }

            // An undated row with a balance inherits the previous entry's full date when the
            // balances chain either way within 0.011. For example, previous balance 100.00 with
            // this debit 30.00 and balance 70.00 gives 100 + 0 - 30 - 70 = 0.
            if (dateText.Length == 0 && !(dateValue is DateTime) &&
                !Regex.IsMatch(date, Resources.Messages.FullDatePattern()) && balanceText.Length > 0 &&
                description.Length > 0 && !IsSummaryLabel(description) && lastUsedRow == rowIndex - 1 && entries.Count > 0)
            {
                LedgerEntry previous = entries[entries.Count - 1];
                if (Regex.IsMatch(previous.Date ?? Resources.Messages.Empty(), Resources.Messages.FullDatePattern()) &&
                    (Math.Abs(previous.Balance + credit - debit - balance) < 0.011 ||
                     Math.Abs(balance + previous.Credit - previous.Debit - previous.Balance) < 0.011))
                {
                    date = previous.Date;
                }
            }

            // The held prefix is used only by the row it was held for and is cleared after any
            // entry row, so it is never carried past an intervening row.
            if (heldPrefixRow == rowIndex && heldPrefix != null)
            {
                description = (heldPrefix + Resources.Messages.Space() + description).Trim();
            }
            heldPrefix = null;
            heldPrefixRow = -1;

            // Debit comes from the debit-header column, Credit from the credit-header column,
            // Balance from the balance column and Reference from the reference-header column; Type
            // is credit whenever Credit is positive.
            LedgerEntry entry = new LedgerEntry
            {
                Account = account,
                Date = date,
                DateKey = ReformatDate(date),
                Description = description,
                Debit = debit,
                Credit = credit,
                Balance = balance,
                Reference = reference,
                Source = source,
                Type = credit > 0.0 ? Resources.Messages.CreditType() : Resources.Messages.DebitType(),
                Origin = Resources.Messages.DefaultOrigin(),
            };

            entries.Add(entry);
            if (hadNegativeCell)
                negativeCellEntries.Add(entry);
            if (directionGuessed)
                guessedEntries.Add(entry);
            lastUsedRow = rowIndex;
        }

        // When any entry passes HasCompactDate, every entry that passes IsAmountNotBlank is
        // removed before sign correction.
        if (entries.Any(HasCompactDate))
            entries.RemoveAll(IsAmountNotBlank);

        // Negative-cell entries are corrected under the size limit in ApplySignCorrections;
        // guessed entries are corrected with that limit lifted.
        if (negativeCellEntries.Count > 0) ApplySignCorrections(entries, negativeCellEntries);
        if (guessedEntries.Count > 0) ApplySignCorrections(entries, guessedEntries, true);
        // If guessed entries exist, only positive signed amounts were seen and every entry passes
        // IsZeroAmount, all guessed entries are swapped outright.
        if (guessedEntries.Count > 0 && positiveSigns > 0 && negativeSigns == 0)
        {
            if (entries.All(IsZeroAmount))
            {
                foreach (LedgerEntry swapped in entries.Where(guessedEntries.Contains))
                {
                    (swapped.Debit, swapped.Credit) = (swapped.Credit, swapped.Debit);
                    swapped.Type = swapped.Credit > 0.0 ? Resources.Messages.CreditType() : Resources.Messages.DebitType();
                }
            }
        }
        return entries;
    }

    // Balance-driven direction fixing for paired Debit+Credit entries.
    private static void ApplySignCorrections(List<LedgerEntry> entries, HashSet<LedgerEntry> flagged, bool liftLimit = false)
    {
        SeenSet seen = default;
        seen.Items = flagged;
        // Without liftLimit, nothing changes when the flagged set covers more than half the list; lists
        // under two entries are always left alone.
        if (entries.Count < 2 || !liftLimit && seen.Items.Count * 2 > entries.Count)
        {
            return;
        }

        int forwardMatches = 0;
        int backwardMatches = 0;
        // forwardMatches counts transitions where the earlier balance matches the later entry, and backwardMatches counts
        // those where the later balance matches the earlier entry; both go through the SeenSet
        // passed by reference.
        for (int index = 1; index < entries.Count; index++)
        {
            if (MatchesWithTolerance(entries[index - 1].Balance, entries[index], ref seen))
            {
                forwardMatches++;
            }
            if (MatchesWithTolerance(entries[index].Balance, entries[index - 1], ref seen))
            {
                backwardMatches++;
            }
        }

        int transitions = entries.Count - 1;
        // One direction must fit at least 80% of transitions: with 11 entries there are 10
        // transitions, so a best count of 7 stops here and 8 proceeds.
        if (Math.Max(forwardMatches, backwardMatches) < transitions * 0.8)
        {
            return;
        }

        bool reversed = backwardMatches > forwardMatches;

        for (int index = 0; index < entries.Count; index++)
        {
            LedgerEntry entry = entries[index];
            if (!seen.Items.Contains(entry)) continue;
            // Each flagged entry is checked against its neighbour's balance: the next entry when
            // the list runs in reverse, the previous one otherwise. An end entry without that
            // neighbour is left alone.
            int neighbour = reversed ? index + 1 : index - 1;
            if (neighbour < 0 || neighbour >= entries.Count) continue;
            double neighbourBalance = entries[neighbour].Balance;
            // The swap happens only when IsOffsetFromRight holds and IsOffsetFromLeft does not.
            if (IsOffsetFromLeft(neighbourBalance, entry) || !IsOffsetFromRight(neighbourBalance, entry)) continue;
            (entry.Debit, entry.Credit) = (entry.Credit, entry.Debit);
            entry.Type = entry.Credit > 0.0 ? Resources.Messages.CreditType() : Resources.Messages.DebitType();
        }
    }

    /// <summary>
    /// Sends statement text ba with the extraction prompt to a completion model named by bb and
    /// turns the returned rows into entries for account bc and source bd. It then repairs
    /// directions with BuildFields, and be is passed to the completion call for cancellation.
    /// </summary>
    public static List<LedgerEntry> ExtractTransactions(
        string ba,
        string bb,
        string bc,
        string bd,
        CancellationToken be = default(CancellationToken))
    {
        List<LedgerEntry> bf = new List<LedgerEntry>();

        // Trim to avoid token limits on large statements
        if (ba.Length > 12000)
        {
            // Text longer than 12000 characters is cut to its first 12000 and marked, so the
            // prompt size stays bounded.
            ba = ba.Substring(0, 12000) + Resources.Messages.TruncationMarker();
        }

        string bg = Resources.Messages.ExtractionPrompt() + ba;

        string bh;
        // The preferred provider is used whenever it reports itself available; otherwise
        // CompletionService is called with 2048 as its last argument.
        if (PreferredProvider.IsAvailable())
        {
            bh = PreferredProvider.Complete(PreferredProvider.GetModel() != Resources.Messages.Empty() ? bb : bb, bg, be);
        }
        else
        {
            bh = CompletionService.Complete(bb, bg, be, true, 2048);
        }

        // Extract the JSON object — use the envelope unwrapper first then fall back
        JsonElement bi;
        try
        {
            using JsonDocument bk = JsonDocument.Parse(bh);
            // A reply that is itself JSON with a transactions property is used directly;
            // otherwise, or when the reply does not parse, the JSON is cut out with ExtractJson,
            // and an exception from that fallback is not caught here.
            if (bk.RootElement.TryGetProperty(Resources.Messages.TransactionsProperty(), out JsonElement bl))
                bi = bl.Clone();
            else
            {
                string bm = CompletionService.ExtractJson(bh);
                using JsonDocument bo = JsonDocument.Parse(bm);
                bi = bo.RootElement.Clone();
            }
        }
        catch
        {
            string bn = CompletionService.ExtractJson(bh);
            using JsonDocument bo = JsonDocument.Parse(bn);
            bi = bo.RootElement.Clone();
        }

        string bj = bi.GetRawText();

        try
        {
            using JsonDocument bm = JsonDocument.Parse(bj);
            // The root must be an array; anything else throws into the empty catch, as does any
            // failure mid-array, leaving the rows added so far, which BuildFields still processes.
            foreach (JsonElement bn in bm.RootElement.EnumerateArray())
            {
                string bo = GetStringProperty(bn, Resources.Messages.DateProperty());
                string bp = GetStringProperty(bn, Resources.Messages.DescriptionProperty());
                double bq = GetNumberProperty(bn, Resources.Messages.DebitProperty());
                double br = GetNumberProperty(bn, Resources.Messages.CreditProperty());
                double bs = GetNumberProperty(bn, Resources.Messages.BalanceProperty());
                string bt = GetStringProperty(bn, Resources.Messages.ReferenceProperty());

                if (string.IsNullOrWhiteSpace(bo)) continue;
                if (Regex.IsMatch(bo.Trim(), Resources.Messages.InvalidDatePattern())) continue;

                string bu = NormalizeDate(bo);
                // A row is kept only when NormalizeDate returns non-blank text that parses in the
                // resource date format with a year from 2000 to 2035.
                if (string.IsNullOrWhiteSpace(bu)) continue;

                bool bv = DateTime.TryParseExact(bu, Resources.Messages.DateFormat(),
                    CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out DateTime bw);
                if (!bv || bw.Year < 2000 || bw.Year > 2035) continue;

                // Rows with no description and no amount, or with both a debit and a credit, are
                // dropped.
                if (string.IsNullOrWhiteSpace(bp) && bq == 0 && br == 0) continue;

                if (bq > 0 && br > 0) continue;

                bf.Add(new LedgerEntry
                {
                    Account = bc,
                    Date = bu,
                    DateKey = ReformatDate(bu),
                    Description = bp,
                    Debit = bq,
                    Credit = br,
                    Balance = bs,
                    Reference = bt,
                    Source = bd,
                    Type = br > 0 ? Resources.Messages.CreditType() : Resources.Messages.DebitType(),
                    Origin = Resources.Messages.DefaultOrigin(),
                });
            }
        }
        catch { }

        BuildFields(bf);
        return bf;
    }

    /// <summary>
    /// Repairs entry directions in place from positive balances in three passes. Lists shorter than
    /// two entries are left as they are, and an entry whose Balance is zero or negative never
    /// serves as a comparison point.
    /// </summary>
    private static void BuildFields(List<LedgerEntry> ba)
    {
        if (ba.Count < 2) return;

        for (int bd = 1; bd < ba.Count; bd++)
        {
            LedgerEntry be = ba[bd - 1];
            LedgerEntry bf = ba[bd];

            // First pass: between neighbouring entries with positive balances, a rise of at least
            // 0.01 turns a debit-only entry into a credit and a fall turns a credit-only entry
            // into a debit; for example 500.00 then 650.00 with Debit 150 becomes Credit 150.
            if (be.Balance <= 0 || bf.Balance <= 0) continue;

            double bg = bf.Balance - be.Balance;
            if (Math.Abs(bg) < 0.01) continue;

            bool bh = bf.Debit > 0 && bf.Credit == 0;
            bool bi = bf.Credit > 0 && bf.Debit == 0;

            if (bg > 0 && bh)
            {
                bf.Credit = bf.Debit;
                bf.Debit = 0;
                bf.Type = Resources.Messages.CreditType();
            }
            else if (bg < 0 && bi)
            {
                bf.Debit = bf.Credit;
                bf.Credit = 0;
                bf.Type = Resources.Messages.DebitType();
            }
        }

        // bb is the first entry with a positive balance; without one, only the first pass applies.
        int bb = -1;
        for (int bj = 0; bj < ba.Count; bj++)
            if (ba[bj].Balance > 0) { bb = bj; break; }
        if (bb < 0) return;

        double bc = ba[bb].Balance;

        // Second pass, forward from that anchor, keeps a running balance bc. An entry with its own
        // positive balance is flipped toward whichever of bc - amount or bc + amount lies closer
        // to that balance, which then becomes bc. Other entries just move bc by credit minus
        // debit.
        for (int bk = bb + 1; bk < ba.Count; bk++)
        {
            LedgerEntry bl = ba[bk];
            double bm = bl.Debit > 0 ? bl.Debit : bl.Credit;
            if (bm <= 0) continue;

            if (bl.Balance > 0)
            {
                double bn = bc - bm;
                double bo = bc + bm;
                bool bz = bl.Debit > 0 && bl.Credit == 0;
                bool bp = bl.Credit > 0 && bl.Debit == 0;

                // For example, bc 1000.00 with Debit 200.00 and balance 1200.00: bc + 200 matches
                // exactly while bc - 200 is 400 away, so the debit becomes a credit. Equal
                // distances leave the entry unchanged.
                if (bz && Math.Abs(bo - bl.Balance) < Math.Abs(bn - bl.Balance))
                {
                    bl.Credit = bl.Debit;
                    bl.Debit = 0;
                    bl.Type = Resources.Messages.CreditType();
                }
                else if (bp && Math.Abs(bn - bl.Balance) < Math.Abs(bo - bl.Balance))
                {
                    bl.Debit = bl.Credit;
                    bl.Credit = 0;
                    bl.Type = Resources.Messages.DebitType();
                }

                bc = bl.Balance;
            }
            else
            {
                bc += bl.Credit - bl.Debit;
            }
        }
        bc = ba[bb].Balance;

        // Third pass walks backwards from just before the anchor, comparing each entry's balance
        // minus and plus its amount with bc. bc starts as the anchor's balance and then becomes
        // the balance of the last entry compared.
        for (int bq = bb - 1; bq >= 0; bq--)
        {
            LedgerEntry br = ba[bq];
            double bs = br.Debit > 0 ? br.Debit : br.Credit;
            if (bs <= 0 || br.Balance <= 0) continue;

            double bt = br.Balance - bs;
            double bu = br.Balance + bs;
            bool cc = br.Debit > 0 && br.Credit == 0;
            bool bv = br.Credit > 0 && br.Debit == 0;

            if (cc && Math.Abs(bu - bc) < Math.Abs(bt - bc))
            {
                br.Credit = br.Debit;
                br.Debit = 0;
                br.Type = Resources.Messages.CreditType();
            }
            else if (bv && Math.Abs(bt - bc) < Math.Abs(bu - bc))
            {
                br.Debit = br.Credit;
                br.Credit = 0;
                br.Type = Resources.Messages.DebitType();
            }

            bc = br.Balance;
        }
    }
}
