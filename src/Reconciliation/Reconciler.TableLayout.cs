/*
 * Finds the transaction table in statement page words and loads statement files into DataTables.
 * FindTableLayout gathers candidate rows from every page and settles the first column from median
 * positions. It then clusters the right edges of interior cells into exactly two amount columns
 * and names them debit or credit by checking single amounts against the change in the running
 * balance, returning labelled column intervals and where the table starts. BuildFields, IsNumeric,
 * IsHeaderCell and the word-merging helpers split and classify words. ReadExcelSheet, ReadCellDate
 * and ReadSpreadsheet read workbooks or delimited text, keeping recognised dates as DateTime
 * values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ExcelDataReader;
using OfficeOpenXml;

namespace Reconciliation
{
    public static partial class Reconciler
    {
        /// <summary>
        /// Turns boxes into Span entries relative to reference. A box is skipped when its centre
        /// lies beyond 90% of the reference centre on both axes, or when it lies wholly outside the
        /// reference box. Kept boxes add one, four or no spans depending on CenterX and CenterY.
        /// </summary>
        private static List<Span> BuildSegments(List<BoundingBox> boxes, BoundingBox reference)
        {
            var result = new List<Span>();
            foreach (var box in boxes)
            {
                if (!(box.CenterX > reference.CenterX * 0.9 && box.CenterY > reference.CenterY * 0.9))
                {
                    if (!(box.Right < reference.Left || box.Left > reference.Right || box.Bottom < reference.Top || box.Top > reference.Bottom))
                    {
                        // A box with CenterX at most 2.5 and CenterY above 3 adds one inverted
                        // span at its horizontal midpoint, running Top to Bottom. For example,
                        // CenterX 2 and CenterY 40 give a single span.
                        if (box.CenterX <= 2.5 && box.CenterY > 3)
                        {
                            result.Add(new Span { IsInverted = true, Start = (box.Left + box.Right) / 2, End = box.Top, Center = box.Bottom });
                        }
                        else if (box.CenterY <= 2.5 && box.CenterX > 3)
                        {
                            result.Add(new Span { IsInverted = false, Start = (box.Top + box.Bottom) / 2, End = box.Left, Center = box.Right });
                        }
                        else if (box.CenterX > 3 && box.CenterY > 3)
                        {
                            result.Add(new Span { IsInverted = true, Start = box.Left, End = box.Top, Center = box.Bottom });
                            result.Add(new Span { IsInverted = true, Start = box.Right, End = box.Top, Center = box.Bottom });
                            result.Add(new Span { IsInverted = false, Start = box.Top, End = box.Left, Center = box.Right });
                            result.Add(new Span { IsInverted = false, Start = box.Bottom, End = box.Left, Center = box.Right });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sorts items by key and starts a new group whenever the gap to the previous item exceeds
        /// threshold. Each item is compared with the last member of the open group, not the first,
        /// so groups can chain wider than threshold. Keys 1, 3, 5 with threshold 2 form one group
        /// spanning 4. Empty input gives an empty list.
        /// </summary>
        private static List<List<T>> GroupNearby<T>(List<T> items, Func<T, double> keySelector, double threshold)
        {
            var groups = new List<List<T>>();
            foreach (var item in items.OrderBy(keySelector))
            {
                if (groups.Count > 0 && keySelector(item) - keySelector(groups[groups.Count - 1][groups[groups.Count - 1].Count - 1]) <= threshold)
                {
                    groups[groups.Count - 1].Add(item);
                }
                else
                {
                    groups.Add(new List<T> { item });
                }
            }
            return groups;
        }

        /// <summary>
        /// Returns null whenever any check fails, leaving both out values at -1. On success
        /// pageIndex is the page of the first accepted candidate and rowIndex is the row just above
        /// it.
        /// </summary>
        private static List<Interval> FindTableLayout(List<List<Group>> rowsByPage, out int pageIndex, out int rowIndex)
        {
            CandidateFinder finder = new CandidateFinder();
            pageIndex = -1;
            rowIndex = -1;

            var candidates = new List<(int PageIdx, int RowIdx, Group Row)>();
            for (int p = 0; p < rowsByPage.Count; p++)
            {
                for (int i = 0; i < rowsByPage[p].Count; i++)
                {
                    var columns = rowsByPage[p][i].Items;
                    // A candidate row has at least two cells, a numeric first cell and a last cell
                    // that passes IsHeaderCell. Candidates are collected across all pages in page
                    // order.
                    if (columns.Count >= 2 && IsNumeric(columns[0].Text) && IsHeaderCell(columns[columns.Count - 1].Text))
                    {
                        candidates.Add((p, i, rowsByPage[p][i]));
                    }
                }
            }

            if (candidates.Count < 5) return null;

            // Taking element Count/2 of the sorted values gives the median, the upper middle one
            // for even counts. With six values it picks index 3.
            finder.FirstStart = candidates.Select(LambdaCache.Instance.GetFragmentWeight).OrderBy(LambdaCache.Instance.GetDoubleCopy2).ElementAt(candidates.Count / 2);
            finder.Candidates = candidates.Where(finder.FirstStartMatches).ToList();

            // At least five candidates must agree with that start, and they must be 80% or more of
            // all candidates. With 10 candidates, 8 survivors pass and 7 fail.
            if (finder.Candidates.Count < 5 || finder.Candidates.Count < 0.8 * candidates.Count)
                return null;

            finder.Threshold = finder.Candidates.Max(LambdaCache.Instance.FormatRange);
            finder.LastEnd = finder.Candidates.Select(LambdaCache.Instance.GetPairFirst).OrderBy(LambdaCache.Instance.GetDoubleCopy3).ElementAt(finder.Candidates.Count / 2);
            // Nine in ten remaining candidates must also agree on the median end value, otherwise
            // there is no consistent layout.
            if (finder.Candidates.Count(finder.LastEndMatches) < 0.9 * finder.Candidates.Count)
                return null;

            var posGroups = finder.Candidates.SelectMany(LambdaCache.Instance.GetRowInteriorCells).Select(LambdaCache.Instance.GetCellRightEdge)
                .OrderBy(LambdaCache.Instance.GetDoubleCopy4).ToList();

            var clusterGroups = new List<List<double>>();
            // Sorted right edges are chained into clusters with a gap of at most 4. Edges 100,
            // 102, 105, 120 form the clusters [100, 102, 105] and [120].
            foreach (var x in posGroups)
            {
                if (clusterGroups.Count > 0 && x - clusterGroups[clusterGroups.Count - 1][clusterGroups[clusterGroups.Count - 1].Count - 1] <= 4)
                {
                    clusterGroups[clusterGroups.Count - 1].Add(x);
                }
                else
                {
                    clusterGroups.Add(new List<double> { x });
                }
            }

            clusterGroups = clusterGroups.Where(finder.AcceptsCluster).ToList();
            // Exactly two accepted clusters must remain; these become the two amount columns.
            if (clusterGroups.Count != 2) return null;

            finder.Bounds = BuildFields(clusterGroups[0]);
            var secondBounds = BuildFields(clusterGroups[1]);
            int firstDebits = 0, firstCredits = 0, secondDebits = 0, secondCredits = 0, amtRow = 0;

            // Starts at 1 because each row is compared with the previous candidate, which may sit
            // on an earlier page. Only rows with exactly one qualifying interior cell are counted
            // in amtRow.
            for (int i = 1; i < finder.Candidates.Count; i++)
            {
                var columns = finder.Candidates[i].Item3.Items;
                var amtCols = columns.Skip(1).Take(columns.Count - 2).Where(LambdaCache.Instance.IsCellLeading).ToList();
                if (amtCols.Count == 1)
                {
                    amtRow++;
                    double balance = ParseSignedAmount(columns[columns.Count - 1].Text);
                    var prevColumns = finder.Candidates[i - 1].Item3.Items;
                    double balanceChange = balance - ParseSignedAmount(prevColumns[prevColumns.Count - 1].Text);
                    double absAmt = Math.Abs(ParseAmount(amtCols[0].Text));
                    // A debit lowers the balance by the amount and a credit raises it. Previous
                    // balance 500.00 and current 420.00 give a change of -80.00, so an amount of
                    // 80.00 matches a debit within the 0.01 tolerance.
                    bool matchesDebit = Math.Abs(balanceChange + absAmt) < 0.01;
                    bool matchesCredit = Math.Abs(balanceChange - absAmt) < 0.01;

                    if (IsWithinRange(finder.Bounds, amtCols[0]))
                    {
                        if (matchesDebit) firstDebits++;
                        else if (matchesCredit) firstCredits++;
                    }
                    else if (IsWithinRange(secondBounds, amtCols[0]))
                    {
                        if (matchesDebit) secondDebits++;
                        else if (matchesCredit) secondCredits++;
                    }
                }
            }

            // Votes for "first column is debit" are first-column debits plus second-column
            // credits. A tie makes the first column credit.
            bool firstIsDebit = firstDebits + secondCredits > firstCredits + secondDebits;
            int dirConfidence = firstIsDebit ? firstDebits + secondCredits : firstCredits + secondDebits;

            // Rows whose amount fell in neither column still count in amtRow, so they lower
            // confidence. At least four such rows are needed, and 90% of them must agree with the
            // chosen direction.
            if (amtRow < 4 || dirConfidence < 0.9 * amtRow) return null;

            var words = finder.Candidates.SelectMany(finder.GetItems).ToList();
            if (words.Count == 0) return null;

            var intervals = new List<Interval>();
            intervals.Add(new Interval
            {
                Label = Resources.Messages.FirstColumnLabel(),
                Start = finder.FirstStart,
                End = finder.Threshold
            });

            finder.Excluded = words.Where(LambdaCache.Instance.IsCellWordMatch).ToList();
            double detailEnd = words.Max(LambdaCache.Instance.GetCellTopEdge);

            // When excluded words exist, a separate extra column is split off. This happens only
            // if the accepted words end more than 4 units before the smallest bottom edge of the
            // excluded words; otherwise the detail column keeps its default end.
            if (finder.Excluded.Count > 0)
            {
                UnlistedFilter filter = new UnlistedFilter();
                filter.Parent = finder;
                filter.Limit = filter.Parent.Excluded.Min(LambdaCache.Instance.GetCellBottomEdge);
                double lastBeforeLimit = words.Where(filter.Accepts).DefaultIfEmpty().Max(LambdaCache.Instance.GetCellCenter);
                if (lastBeforeLimit > 0 && lastBeforeLimit < filter.Limit - 4)
                {
                    detailEnd = lastBeforeLimit;
                    intervals.Add(new Interval
                    {
                        Label = Resources.Messages.DetailColumnLabel(),
                        Start = filter.Parent.Threshold + 3,
                        End = detailEnd
                    });
                    intervals.Add(new Interval
                    {
                        Label = Resources.Messages.ExtraColumnLabel(),
                        Start = filter.Limit,
                        End = filter.Parent.Excluded.Max(LambdaCache.Instance.GetCellMiddle)
                    });
                }
            }

            // Only the first interval exists here when no extra column was split off, so the
            // detail column starts 3 units after Threshold and runs to the largest top edge of the
            // words.
            if (intervals.Count == 1)
            {
                intervals.Add(new Interval
                {
                    Label = Resources.Messages.DetailColumnLabel(),
                    Start = finder.Threshold + 3,
                    End = detailEnd
                });
            }

            // Both amount intervals come from the cluster bounds, and the balance vote alone
            // decides which one is labelled debit.
            intervals.Add(new Interval
            {
                Label = firstIsDebit ? Resources.Messages.DebitColumnLabel() : Resources.Messages.CreditColumnLabel(),
                Start = finder.Bounds.Item1,
                End = finder.Bounds.Item2
            });
            intervals.Add(new Interval
            {
                Label = firstIsDebit ? Resources.Messages.CreditColumnLabel() : Resources.Messages.DebitColumnLabel(),
                Start = secondBounds.Item1,
                End = secondBounds.Item2
            });

            // The last interval covers the row span: the smallest X and the largest Y of all
            // candidate row bounds.
            var rowBounds = finder.Candidates.Select(LambdaCache.Instance.GetRowBounds).ToList();
            intervals.Add(new Interval
            {
                Label = Resources.Messages.RowRangeLabel(),
                Start = rowBounds.Min(LambdaCache.Instance.GetBoundsX),
                End = rowBounds.Max(LambdaCache.Instance.GetBoundsY)
            });

            var dt = new DataTable();
            foreach (var interval in intervals)
            {
                dt.Columns.Add();
            }

            // A one-row table holding each interval's value is passed through DetectColumns as a
            // check. The layout is rejected unless every required column is recognised.
            dt.Rows.Add(intervals.Select(LambdaCache.Instance.GetFragmentRawValue).ToArray());

            if (!DetectColumns(dt, 0).IsComplete()) return null;

            pageIndex = finder.Candidates[0].Item1;
            rowIndex = finder.Candidates[0].Item2 - 1;
            return intervals;
        }

        private static string RowText(Group row)
        {
            // Builds a row's text by joining its fields, normalised, with the field separator.
            // Words that BuildFields merges stay inside one field.
            return string.Join(Resources.Messages.FieldSeparator(), BuildFields(row.Items).Select(LambdaCache.Instance.NormalizeFragmentText));
        }

        /// <summary>
        /// Merges cells into fields in the order given, without sorting, so callers pass cells left
        /// to right. A cell joins the previous field when its left edge is less than gapThreshold
        /// past that field's end; overlapping cells also join.
        /// </summary>
        private static List<Interval> BuildFields(List<Word2> cells)
        {
            var result = new List<Interval>();
            // The median of the GetCellWidth values sets the scale, with 8 used for an empty list.
            // The threshold is 0.6 of that, clamped to 2..5: a median of 6 gives 3.6, 10 gives 5
            // and 2 gives 2.
            double rowHeight = cells.Count > 0 ? cells.Select(LambdaCache.Instance.GetCellWidth).OrderBy(LambdaCache.Instance.GetDoubleCopy5).ElementAt(cells.Count / 2) : 8;
            double gapThreshold = Math.Clamp(0.6 * rowHeight, 2, 5);

            foreach (var cell in cells)
            {
                if (result.Count > 0 && cell.Box.Left - result[result.Count - 1].End < gapThreshold)
                {
                    var last = result[result.Count - 1];
                    last.Label = last.Label + Resources.Messages.WordSeparator() + cell.Text;
                    result[result.Count - 1].End = cell.Box.Right;
                }
                else
                {
                    result.Add(new Interval
                    {
                        Label = cell.Text,
                        Start = cell.Box.Left,
                        End = cell.Box.Right
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Accepts text matching any of four value patterns. The second pattern also needs the
        /// first space-separated token, with trailing dots removed, to match NumericPattern. Null
        /// is tested as empty text.
        /// </summary>
        internal static bool IsNumeric(string text)
        {
            return Regex.IsMatch(text ?? Resources.Messages.EmptyText(), Resources.Messages.ValuePattern())
                || Regex.IsMatch(text ?? Resources.Messages.EmptyText(), Resources.Messages.ValueWithWordPattern()) && NumericPattern.IsMatch(text.Split(' ')[0].TrimEnd('.'))
                || Regex.IsMatch(text ?? Resources.Messages.EmptyText(), Resources.Messages.AlternateValuePattern())
                || Regex.IsMatch(text ?? Resources.Messages.EmptyText(), Resources.Messages.FallbackValuePattern());
        }

        /// <summary>
        /// Extends IsNumeric with measurement forms. The suffix form requires the second token to
        /// be numeric, and the prefix form requires the first token, minus trailing dots, to be
        /// numeric.
        /// </summary>
        internal static bool IsMeasurement(string text)
        {
            return IsNumeric(text)
                || Regex.IsMatch(text ?? Resources.Messages.EmptyText(), Resources.Messages.MeasurementPattern())
                || Regex.IsMatch(text ?? Resources.Messages.EmptyText(), Resources.Messages.MeasurementSuffixPattern()) && NumericPattern.IsMatch(text.Split(' ')[1])
                || Regex.IsMatch(text ?? Resources.Messages.EmptyText(), Resources.Messages.MeasurementPrefixPattern()) && NumericPattern.IsMatch(text.Split(' ')[0].TrimEnd('.'));
        }

        /// <summary>
        /// Merges a header prefix word with a following number, or a number with a following header
        /// suffix, into one Word2 in place. A third word is added when it matches the header number
        /// pattern and is also adjacent.
        /// </summary>
        private static void ClassifyWords(List<Word2> words)
        {
            for (int i = 0; i + 1 < words.Count; i++)
            {
                bool headerMatch = Regex.IsMatch(words[i].Text, Resources.Messages.HeaderPrefixPattern()) && NumericPattern.IsMatch(words[i + 1].Text);
                Weight weight;
                bool suffixHeaderMatch = NumericPattern.IsMatch(words[i].Text.TrimEnd('.')) && Regex.IsMatch(words[i + 1].Text, Resources.Messages.HeaderSuffixPattern());
                if (headerMatch || suffixHeaderMatch)
                {
                    // The tolerance for adjacency is 0.6 of the first word's CenterY, never below
                    // 2.5. The same weight is passed by ref to both adjacency checks.
                    weight.Value = Math.Max(2.5, 0.6 * words[i].Box.CenterY);
                    if (IsVerticallyAdjacent(words[i], words[i + 1], ref weight))
                    {
                        int groupSize = i + 2 < words.Count && Regex.IsMatch(words[i + 2].Text, Resources.Messages.HeaderNumberPattern()) && IsVerticallyAdjacent(words[i + 1], words[i + 2], ref weight) ? 3 : 2;
                        var group = words.GetRange(i, groupSize);
                        words[i] = new Word2
                        {
                            Text = string.Join(Resources.Messages.WordSeparator(), group.Select(LambdaCache.Instance.GetCellTextValue)),
                            Box = new BoundingBox(group[0].Box.Left, group.Min(LambdaCache.Instance.GetCellLeftValue), group[group.Count - 1].Box.Right, group.Max(LambdaCache.Instance.GetCellTopValue),
                                group[group.Count - 1].Box.Right - group[0].Box.Left, group.Max(LambdaCache.Instance.GetCellRightValue)),
                            Index = group[0].Index,
                            LineNumber = group.Sum(LambdaCache.Instance.GetCellIndex)
                        };
                        // Removing the merged followers leaves the loop on the word after the
                        // group, so a merged word is not tested again as the first of a pair.
                        words.RemoveRange(i + 1, groupSize - 1);
                    }
                }
            }
        }

        /// <summary>
        /// Joins two touching header words into one Word2 with no separator between their texts.
        /// They must be no more than 0.5 apart horizontally, and their tops may differ by at most
        /// 1. The merged word is not rechecked against the word after it.
        /// </summary>
        private static void GetSingleOrNull(List<Word2> words)
        {
            for (int i = 0; i + 1 < words.Count; i++)
            {
                var current = words[i];
                var next = words[i + 1];
                if (Regex.IsMatch(current.Text, Resources.Messages.FirstHeaderWordPattern()) && Regex.IsMatch(next.Text, Resources.Messages.SecondHeaderWordPattern())
                    && next.Box.Left - current.Box.Right <= 0.5 && Math.Abs(current.Box.Top - next.Box.Top) <= 1)
                {
                    words[i] = new Word2
                    {
                        Text = current.Text + next.Text,
                        Index = current.Index,
                        LineNumber = current.LineNumber + next.LineNumber,
                        Box = new BoundingBox(current.Box.Left, Math.Min(current.Box.Top, next.Box.Top),
                            next.Box.Right, Math.Max(current.Box.Bottom, next.Box.Bottom),
                            next.Box.Right - current.Box.Left, Math.Max(current.Box.CenterY, next.Box.CenterY))
                    };
                    words.RemoveAt(i + 1);
                }
            }
        }

        /// <summary>
        /// Both patterns must match; a null text fails the first test and never reaches the second.
        /// </summary>
        internal static bool IsHeaderCell(string text)
        {
            return Regex.IsMatch(text ?? Resources.Messages.EmptyText(), Resources.Messages.HeaderCellPattern()) && Regex.IsMatch(text, Resources.Messages.HeaderCellCasePattern());
        }

        /// <summary>
        /// Joins two cell texts, with or without a word separator. An empty a returns b unchanged,
        /// and an empty b is treated as starting with a space.
        /// </summary>
        private static string JoinCells(string a, string b, bool datePair)
        {
            if (string.IsNullOrEmpty(a)) return b;
            char last = a[a.Length - 1];
            char first = b.Length > 0 ? b[0] : ' ';
            string[] aWords = a.Split(' ');
            string lastWord = aWords[aWords.Length - 1];
            Match timeMatch = Regex.Match(lastWord, Resources.Messages.TimePattern());
            // The time case applies when the last word of a matches the time pattern, b continues
            // it, and the second captured group and b together have four characters. For example,
            // two characters plus two characters qualify.
            bool timePair = timeMatch.Success && Regex.IsMatch(b, Resources.Messages.TimeContinuationPattern()) && timeMatch.Groups[2].Value.Length + b.Length == 4;

            // Date pairs join tightly only after '-' or '/'. Other cells join tightly after a join
            // character, in the time case, before a decimal continuation, or between digits when
            // neither the last word nor all of a reads as numeric.
            if (datePair ? (last == '-' || last == '/') : (Resources.Messages.JoinCharacters().IndexOf(last) >= 0 || timePair
                || (char.IsDigit(last) && first == '.' && Regex.IsMatch(b, Resources.Messages.DecimalContinuationPattern()))
                || (char.IsDigit(last) && char.IsDigit(first) && !IsNumeric(lastWord) && !IsNumeric(a)
                    && !Regex.IsMatch(lastWord, Resources.Messages.NumberPattern()))))
            {
                return a + b;
            }
            return a + Resources.Messages.WordSeparator() + b;
        }

        private static DataTable ReadExcelSheet(string filePath)
        {
            var result = new DataTable();
            var originalCulture = CultureInfo.CurrentCulture;
            // The current culture is switched only when its decimal separator differs from the
            // expected one, so that cell.Text is formatted consistently. The finally block
            // restores it even when reading throws.
            bool useFallbackCulture = originalCulture.NumberFormat.NumberDecimalSeparator != Resources.Messages.DecimalSeparator();

            try
            {
                if (useFallbackCulture)
                    CultureInfo.CurrentCulture = new CultureInfo(Resources.Messages.FallbackCultureName());

                using (var package = new ExcelPackage(new FileInfo(filePath)))
                {
                    DataTable fallback = null;

                    foreach (var sheet in package.Workbook.Worksheets)
                    {
                        // Sheets without a Dimension hold no cells and are skipped, so they are
                        // never picked as the fallback.
                        if (sheet?.Dimension == null) continue;

                        var table = new DataTable();
                        int rows = sheet.Dimension.End.Row;
                        int columns = sheet.Dimension.End.Column;

                        for (int c = 1; c <= columns; c++)
                        {
                            table.Columns.Add(c.ToString(), typeof(object));
                        }

                        // Rows and columns are read from 1 up to the last used cell, so leading
                        // empty rows and columns are kept as empty cells.
                        for (int r = 1; r <= rows; r++)
                        {
                            var row = table.NewRow();
                            for (int c = 1; c <= columns; c++)
                            {
                                var cell = sheet.Cells[r, c];
                                row[c - 1] = ReadCellDate(cell) ?? (object)(cell.Text ?? Resources.Messages.EmptyText());
                            }
                            table.Rows.Add(row);
                        }

                        // The first sheet with a detectable header row wins. Otherwise the first
                        // non-empty sheet is returned, and an empty table when there is none.
                        if (FindHeaderRow(table) >= 0)
                            return table;

                        if (fallback == null)
                            fallback = table;
                    }

                    return fallback ?? result;
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = originalCulture;
            }
        }

        /// <summary>
        /// Returns a DateTime only for real date cells. Numeric values qualify when they lie
        /// between 1 and 2958465 and carry a date format.
        /// </summary>
        private static DateTime? ReadCellDate(ExcelRange cell)
        {
            var value = cell.Value;

            if (value is DateTime dt) return dt;

            if (!(value is double d) || d < 1 || d > 2958465)
                return null;

            var format = cell.Style.Numberformat;
            // Built-in number format ids in these ranges are treated as dates without looking at
            // the format text.
            bool isDateNumFmt = (format.NumFmtID >= 14 && format.NumFmtID <= 22)
                || (format.NumFmtID >= 27 && format.NumFmtID <= 36)
                || (format.NumFmtID >= 45 && format.NumFmtID <= 47)
                || (format.NumFmtID >= 50 && format.NumFmtID <= 58);

            if (isDateNumFmt == false)
            {
                // For custom formats, bracketed sections are removed first, and the remaining text
                // must contain a day or year letter to count as a date.
                var normalized = Regex.Replace(format.Format ?? Resources.Messages.EmptyText(), Resources.Messages.BracketSectionPattern(), Resources.Messages.EmptyText());
                if (normalized.IndexOfAny(new[] { 'd', 'D', 'y', 'Y' }) < 0)
                    return null;
            }

            // Any conversion failure gives null, so the caller falls back to the cell text.
            try { return DateTime.FromOADate(d); }
            catch { return null; }
        }

        /// <summary>
        /// Reads the first table from a workbook or a delimited text file. In CSV mode the options
        /// come from ReadTextFileWithEncoding, and a file flagged HasHeader is rejected with an
        /// InvalidDataException whose message is the backup file name.
        /// </summary>
        private static DataTable ReadSpreadsheet(string filePath, bool readAsCsv)
        {
            CsvOptions info = readAsCsv ? ReadTextFileWithEncoding(filePath) : null;
            if (info != null && info.HasHeader) throw new InvalidDataException(BuildBackupFileName(filePath));

            // The detected delimiter is passed as the only separator to autodetect, so the CSV
            // reader uses it directly.
            char[] delimiterChars = readAsCsv ? new[] { DetectDelimiter(filePath, info) } : null;
            // Workbooks are opened with FileShare.ReadWrite, so a file still open in another
            // program can be read.
            using (Stream stream = readAsCsv ? OpenTextStream(filePath, info) : File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = readAsCsv
                ? ExcelReaderFactory.CreateCsvReader(stream, new ExcelReaderConfiguration { AutodetectSeparators = delimiterChars, FallbackEncoding = Encoding.UTF8 })
                : ExcelReaderFactory.CreateReader(stream))
            {
                var dataSet = reader.AsDataSet(new ExcelDataSetConfiguration { ConfigureDataTable = LambdaCache.Instance.CreateExcelConfiguration });
                // Prefers the first table that passes HasColumns, then the first table, and
                // finally a new empty table.
                return dataSet.Tables.Cast<DataTable>().FirstOrDefault(LambdaCache.Instance.HasColumns) ?? (dataSet.Tables.Count > 0 ? dataSet.Tables[0] : new DataTable());
            }
        }
    }
}
