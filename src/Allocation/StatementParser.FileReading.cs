/*
 * Turns statement files into lists of UsageReport records. The XLSX, delimited or workbook, and
 * HTML readers each flatten a source into an untyped DataTable. Its columns are named "1" upward
 * and header lines stay as ordinary rows, so FindHeaderRow and DetectColumnMap can later find
 * headers by their text. LoadFileRecords picks the route from DetectFileKind: the Footer kind goes
 * through ReadPdfLayout, BuildTables and ParseSheetRecords, and other kinds go through ReadTable
 * and ParseTableRecords. BuildLookupIndex then checks the records as a running balance, and the
 * record loaders leave a summary in the shared status slot that GetStatusMessage reads.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using ExcelDataReader;
using App.Accounting;
using App.Strings;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace Allocation
{
    public static partial class StatementParser
    {
        /// <summary>
        /// Reads the first XLSX worksheet into a DataTable through EPPlus.
        /// <para>Cells holding a serial date (see <see cref="ReadCellDate"/>) become DateTime values, every other cell its displayed
        /// text. The current culture is pinned while the workbook is read and restored afterwards.</para>
        /// </summary>
        private static DataTable LoadExcelSheet(string path)
        {
            DataTable table = new DataTable();
            CultureInfo previousCulture = CultureInfo.CurrentCulture;
            // The culture is switched only when its decimal separator differs from
            // CachedString362, because cell.Text below is formatted under the current culture.
            bool hasExpectedSeparator = previousCulture.NumberFormat.NumberDecimalSeparator == StringTable.CachedString362();

            try
            {
                if (!hasExpectedSeparator)
                {
                    CultureInfo.CurrentCulture = new CultureInfo(StringTable.CachedString397());
                }

                using ExcelPackage package = new ExcelPackage(new FileInfo(path));
                ExcelWorksheet? sheet = package.Workbook.Worksheets.FirstOrDefault();

                // With no worksheet, or a sheet with no used range, the result is a table with no
                // columns. The finally block still restores the culture on this early return.
                if (sheet?.Dimension == null)
                {
                    return table;
                }

                // End.Row and End.Column are used as counts from 1, so empty leading rows and
                // columns above or left of the data are kept as blank cells. This keeps table row
                // and column positions equal to sheet positions minus one.
                int rowCount = sheet.Dimension.End.Row;
                int columnCount = sheet.Dimension.End.Column;

                for (int column = 1; column <= columnCount; column++)
                {
                    // Columns are typed object so that DateTime values and text can share a
                    // column.
                    table.Columns.Add(column.ToString(), typeof(object));
                }

                for (int row = 1; row <= rowCount; row++)
                {
                    DataRow dataRow = table.NewRow();

                    for (int column = 1; column <= columnCount; column++)
                    {
                        ExcelRange cell = sheet.Cells[row, column];
                        // Date cells as DateTime, everything else as the displayed text (empty when there is none)
                        DateTime? date = ReadCellDate(cell);
                        dataRow[column - 1] = date is DateTime value ? value : cell.Text ?? StringTable.DecodedString35();
                    } // ends: for (int column = 1; column <= columnCount; column++)

                    table.Rows.Add(dataRow);
                } // ends: for (int row = 1; row <= rowCount; row++)
            }
            finally
            {
                // Restoring here also covers exceptions thrown while EPPlus opens or reads the
                // file.
                CultureInfo.CurrentCulture = previousCulture;
            }

            return table;
        } // ends: private static DataTable LoadExcelSheet (string path)

        // A cell is a date when its typed Value is a DateTime, or a serial between 1 and 2958465 (1900-01-01..9999-12-31) whose number
        // format is a built-in date format or a custom pattern that still holds a day or year token once cleaned.
        private static DateTime? ReadCellDate(ExcelRange cell)
        {
            object? value = cell.Value;

            if (value is DateTime date)
            {
                return date;
            }

            // Only a double inside the serial range goes on. Strings, empty cells and out-of-range
            // numbers return null, and LoadExcelSheet then falls back to the cell's text.
            if (!(value is double serial && serial >= 1d && serial <= 2958465d))
            {
                return null;
            }

            ExcelNumberFormat numberFormat = cell.Style.Numberformat;
            int formatId = numberFormat.NumFmtID;
            // These ranges are the built-in number format ids treated as dates. A cell formatted
            // with id 22 and value 45000.5 passes here, and its .5 fraction becomes a 12:00 time
            // of day.
            bool isBuiltInDate = formatId is >= 14 and <= 22 or >= 27 and <= 36 or >= 45 and <= 47 or >= 50 and <= 58;

            // For a non-built-in id, text matched by pattern CachedString398 is stripped from the
            // custom format first, so only day or year letters left outside it count. A format
            // with no d, D, y or Y left returns null and the number stays plain text.
            if (!isBuiltInDate && Regex.Replace(numberFormat.Format ?? StringTable.DecodedString35(), StringTable.CachedString398(), StringTable.DecodedString35()).IndexOfAny(['d', 'D', 'y', 'Y']) < 0)
            {
                return null;
            }

            try
            {
                // FromOADate throws for values it cannot convert, and the catch turns that into
                // null instead of failing the whole sheet.
                return DateTime.FromOADate(serial);
            }
            catch
            {
                return null;
            }
        } // ends: private static DateTime? ReadCellDate (ExcelRange cell)

        /// <summary>
        /// With isDelimitedText the file goes to the CSV reader, using the separator from
        /// DetectDelimiter as the only autodetect candidate and UTF-8 as the fallback encoding.
        /// Otherwise ExcelReaderFactory.CreateReader picks the workbook format. FileShare.ReadWrite
        /// lets a file still open in another program be read.
        /// </summary>
        private static DataTable ReadDelimitedFile(string path, bool isDelimitedText)
        {
            // DetectDelimiter opens and reads the file on its own before the main stream is
            // opened.
            char? delimiter = isDelimitedText ? DetectDelimiter(path) : null;

            using FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using IExcelDataReader reader = isDelimitedText
                ? ExcelReaderFactory.CreateCsvReader(stream, new ExcelReaderConfiguration
                {
                    AutodetectSeparators = (char[]?)(delimiter is { } separator ? new[] { separator } : null),
                    FallbackEncoding = Encoding.UTF8
                })
                : ExcelReaderFactory.CreateReader(stream);

            // UseHeaderRow is false, so the header line stays as row 0 and FindHeaderRow can
            // search for it later.
            DataSet dataSet = reader.AsDataSet(new ExcelDataSetConfiguration
            {
                ConfigureDataTable = (IExcelDataReader dataReader) => new ExcelDataTableConfiguration
                {
                    UseHeaderRow = false
                }
            });

            // Only the first sheet or table is used; a source with none gives an empty DataTable.
            return dataSet.Tables.Count > 0 ? dataSet.Tables[0] : new DataTable();
        } // ends: private static DataTable ReadDelimitedFile (string path, bool isDelimitedText)

        // Samples up to 60 non-blank lines and picks the candidate that splits the most of them
        private static char DetectDelimiter(string path)
        {
            // Order matters: candidates are tried in this order and a tie keeps the earlier one.
            char[] candidates = ['\t', ',', ';', '|'];
            List<string> sampleLines = new List<string>();

            using (StreamReader reader = new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            {
                string? line;

                // Blank or whitespace-only lines are skipped and do not count toward the 60.
                while (sampleLines.Count < 60 && (line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length > 0)
                    {
                        sampleLines.Add(line);
                    }
                }
            }

            char best = ',';
            int bestCount = -1;

            foreach (char candidate in candidates)
            {
                // A line counts when it contains the candidate at least once. For example, with 10
                // lines where 8 hold ';' and 3 hold ',', ';' wins with 8.
                int count = sampleLines.Count(sampleLine => sampleLine.Split(candidate).Length > 1);

                // The comparison is strict and bestCount starts at -1, so the tab, tried first,
                // wins whenever no candidate splits any line, including when the file has no
                // sample lines.
                if (count > bestCount)
                {
                    best = candidate;
                    bestCount = count;
                }
            }

            return best;
        } // ends: private static char DetectDelimiter (string path)

        private static DataTable ReadHtmlTable(string path)
        {
            string html = File.ReadAllText(path);
            List<List<string>> rows = new List<List<string>>();

            // Two parsing schemes are chosen by whether the text contains CachedString399. The
            // first reads cells that carry a column index; the second reads cells that may carry a
            // span.
            if (html.IndexOf(StringTable.CachedString399(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Match tableMatch = Regex.Match(html, StringTable.CachedString400(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // When pattern CachedString400 finds no match, the whole document is scanned for
                // rows.
                string tableHtml = tableMatch.Success ? tableMatch.Value : html;

                foreach (Match rowMatch in Regex.Matches(tableHtml, StringTable.CachedString401(), RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    List<string> cells = new List<string>();

                    foreach (Match cellMatch in Regex.Matches(rowMatch.Groups[1].Value, StringTable.CachedString402(), RegexOptions.IgnoreCase | RegexOptions.Singleline))
                    {
                        Match indexMatch = Regex.Match(cellMatch.Groups[1].Value, StringTable.CachedString403(), RegexOptions.IgnoreCase);

                        // A cell whose attributes give a 1-based column index is padded to that
                        // place. With one cell already collected and an index of 4, two fillers
                        // are added, so the new cell becomes the fourth. An index at or below the
                        // current count adds no padding and the cell is simply appended.
                        if (indexMatch.Success && int.TryParse(indexMatch.Groups[1].Value, out int columnIndex))
                        {
                            while (cells.Count < columnIndex - 1)
                            {
                                cells.Add(StringTable.DecodedString35());
                            }
                        } // ends: if (indexMatch.Success && int.TryParse (indexMatch.Groups[1].Value, out int columnIndex))

                        cells.Add(CleanHtmlText(cellMatch.Groups[2].Value));
                    } // ends: foreach (Match cellMatch in Regex.Matches (rowMatch.Groups[1].Value, StringTable.CachedString402 (), ...))

                    rows.Add(cells);
                } // ends: foreach (Match rowMatch in Regex.Matches (tableHtml, StringTable.CachedString401 (), ...))
            } // ends: if (html.IndexOf (StringTable.CachedString399 (), StringComparison.OrdinalIgnoreCase) >= 0)
            else
            {
                foreach (Match rowMatch in Regex.Matches(html, StringTable.CachedString404(), RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    List<string> cells = new List<string>();

                    foreach (Match cellMatch in Regex.Matches(rowMatch.Groups[1].Value, StringTable.CachedString405(), RegexOptions.IgnoreCase | RegexOptions.Singleline))
                    {
                        cells.Add(CleanHtmlText(cellMatch.Groups[3].Value));
                        Match spanMatch = Regex.Match(cellMatch.Groups[2].Value, StringTable.CachedString406(), RegexOptions.IgnoreCase);

                        // A span of n adds n - 1 empty fillers after the cell, so later cells keep
                        // their column positions. For example, a span of 3 adds 2 fillers. The
                        // loop bound caps this at 49 fillers for any span of 50 or more.
                        if (spanMatch.Success && int.TryParse(spanMatch.Groups[1].Value, out int span))
                        {
                            for (int filler = 1; filler < Math.Min(span, 50); filler++)
                            {
                                cells.Add(StringTable.DecodedString35());
                            }
                        } // ends: if (spanMatch.Success && int.TryParse (spanMatch.Groups[1].Value, out int span))
                    } // ends: foreach (Match cellMatch in Regex.Matches (rowMatch.Groups[1].Value, StringTable.CachedString405 (), ...))

                    rows.Add(cells);
                } // ends: foreach (Match rowMatch in Regex.Matches (html, StringTable.CachedString404 (), ...))
            } // ends: else (for if (html.IndexOf (StringTable.CachedString399 (), StringComparison.OrdinalIgnoreCase) >= 0))

            DataTable table = new DataTable();
            // The widest row sets the column count, and an input with no rows gives a table with
            // no columns.
            int columnCount = rows.Count == 0 ? 0 : rows.Max(cellRow => cellRow.Count);

            for (int column = 0; column < columnCount; column++)
            {
                // Columns are named "1", "2" and so on, like the other readers, and use the
                // DataTable default string type.
                table.Columns.Add((column + 1).ToString());
            } // ends: for (int column = 0; column < columnCount; column++)

            foreach (List<string> row in rows)
            {
                DataRow dataRow = table.NewRow();

                // Rows shorter than the widest row leave their trailing cells unset.
                for (int column = 0; column < row.Count; column++)
                {
                    dataRow[column] = row[column];
                } // ends: for (int column = 0; column < row.Count; column++)

                table.Rows.Add(dataRow);
            } // ends: foreach (List<string> row in rows)

            return table;
        } // ends: private static DataTable ReadHtmlTable (string path)

        /// <summary>
        /// Pattern CachedString407 is replaced by DecodedString37 and pattern CachedString408 is
        /// removed. Entities are then decoded, non-breaking spaces become ordinary spaces, runs
        /// matching CachedString409 are collapsed to DecodedString37, and the ends are trimmed.
        /// Null input is replaced by DecodedString35 first.
        /// </summary>
        private static string CleanHtmlText(string html)
        {
            string text = Regex.Replace(
                Regex.Replace(
                    html ?? StringTable.DecodedString35(),
                    StringTable.CachedString407(),
                    StringTable.DecodedString37(),
                    RegexOptions.IgnoreCase),
                StringTable.CachedString408(),
                StringTable.DecodedString35());

            return Regex.Replace(WebUtility.HtmlDecode(text).Replace('\u00A0', ' '), StringTable.CachedString409(), StringTable.DecodedString37()).Trim();
        } // ends: private static string CleanHtmlText (string html)

        public static List<UsageReport> LoadFileRecords(string path, string primaryLabel, string secondaryLabel, string? formatHint = null, List<string>? warnings = null, List<string>? notes = null)
        {
            // Clearing the status first means a message from an earlier file cannot survive this
            // call.
            SetStatusMessage(null);

            // The Footer kind takes the sheet route, which can compare two tables and fill notes.
            // Other kinds ignore notes.
            if (DetectFileKind(path) == ItemKind.Footer)
            {
                return LoadSheetRecords(path, primaryLabel, secondaryLabel, formatHint, warnings, notes);
            }

            // DetectFileKind runs a second time here; the BodyAlt kind marks the table as
            // delimited text for ParseTable.
            return ParseTableRecords(ReadTable(path, false, formatHint), DetectFileKind(path) == ItemKind.BodyAlt, primaryLabel, secondaryLabel, warnings);
        } // ends: public static List<UsageReport> LoadFileRecords (string path, string primaryLabel, string secondaryLabel, ...)

        internal static List<UsageReport> ParseTableRecords(DataTable table, bool isDelimitedText, string primaryLabel, string secondaryLabel, List<string>? warnings)
        {
            // The status is set before the row check, so an empty or header-only table leaves
            // message CachedString410.
            SetStatusMessage(StringTable.CachedString410());

            // At least two rows are needed, a header row and one data row.
            if (table == null || table.Rows.Count < 2)
            {
                return new List<UsageReport>();
            }

            List<UsageReport> records = ParseTable(table, primaryLabel, secondaryLabel, isDelimitedText);
            int breaks = BuildLookupIndex(records, warnings);
            // The status becomes CachedString410 when no record was parsed, or the break count
            // followed by CachedString411 when the balance check found breaks. It becomes null
            // when there were no breaks, and also when BuildLookupIndex returned -1 for skipping
            // the check.
            SetStatusMessage(records.Count == 0 ? StringTable.CachedString410() : (breaks > 0 ? $"{breaks}{StringTable.CachedString411()}" : null));
            return records;
        } // ends: internal static List<UsageReport> ParseTableRecords (DataTable table, bool isDelimitedText, ...)

        // Table plus the resolved parser settings, using the same source selection as LoadFileRecords
        internal static (DataTable Table, string Mode, bool IsFreeText, char Delimiter) ReadFileMetadata(string path, string formatHint)
        {
            // Uses the same kind test as LoadFileRecords, but refuses the Footer kind instead of
            // taking the sheet route.
            ItemKind kind = DetectFileKind(path);

            if (kind == ItemKind.Footer)
            {
                throw new InvalidOperationException(StringTable.CachedString412());
            }

            DataTable table = ReadTable(path, false, formatHint);
            bool isFreeText = kind == ItemKind.BodyAlt;
            // Mode is the kind's name in lower case. Delimiter is '\0' unless the kind is BodyAlt,
            // and in that case DetectDelimiter reads the file once more.
            return (table, kind.ToString().ToLowerInvariant(), isFreeText, isFreeText ? DetectDelimiter(path) : '\0');
        }
        private static List<UsageReport> LoadSheetRecords(string path, string primaryLabel, string secondaryLabel, string formatHint, List<string>? warnings, List<string>? notes)
        {
            return ParseSheetRecords(ReadPdfLayout(path, formatHint, false), primaryLabel, secondaryLabel, warnings, notes);
        }

        /// <summary>
        /// Returns the latest value set by SetStatusMessage. lastText is one static slot shared by
        /// every call on this class.
        /// </summary>
        internal static string? GetStatusMessage()
        {
            return lastText;
        }

        internal static void SetStatusMessage(string? message)
        {
            lastText = message;
        }

        internal static List<UsageReport> ParseSheetRecords(IReadOnlyList<ChromatogramTrace> pages, string primaryLabel, string secondaryLabel, List<string>? warnings, List<string>? notes)
        {
            SetStatusMessage(null);
            (DataTable mainTable, DataTable? altTable) = BuildTables(pages);
            // Each table is parsed only when it has a header and at least one data row.
            List<UsageReport> mainRecords = mainTable.Rows.Count >= 2 ? ParseTable(mainTable, primaryLabel, secondaryLabel, false) : new List<UsageReport>();
            List<UsageReport>? altRecords = altTable != null && altTable.Rows.Count >= 2 ? ParseTable(altTable, primaryLabel, secondaryLabel, false) : null;
            // Issues are collected into local lists rather than straight into warnings, so only
            // the warnings of the table finally chosen reach the caller.
            List<string> mainIssues = new List<string>();
            int mainBreaks = BuildLookupIndex(mainRecords, mainIssues);

            // A missing alternate table, or one that yields no records, leaves the main records as
            // the result with no comparison.
            if (altRecords is not { Count: > 0 })
            {
                warnings?.AddRange(mainIssues);

                if (mainRecords.Count > 0)
                {
                    notes?.Add(StringTable.CachedString413());

                    if (mainBreaks == 0)
                    {
                        // Notes the record count only when the balance check ran and found no
                        // breaks. A -1 result, where the check was skipped, adds no note.
                        notes?.Add($"{StringTable.CachedString414()}{mainRecords.Count}{StringTable.CachedString415()}");
                    } // ends: if (mainBreaks == 0)
                } // ends: if (mainRecords.Count > 0)

                SetStatusMessage(mainRecords.Count == 0 ? StringTable.CachedString410() : (mainBreaks > 0 ? $"{mainBreaks}{StringTable.CachedString411()}" : null));
                return mainRecords;
            } // ends: if (altRecords is not { Count: > 0 })

            List<string> altIssues = new List<string>();
            int altBreaks = BuildLookupIndex(altRecords, altIssues);
            List<int> valueMismatches = new List<int>();
            List<int> textMismatches = new List<int>();

            // Records are compared in position order up to the shorter list, and indexes are
            // stored 1-based for messages.
            for (int index = 0; index < Math.Min(mainRecords.Count, altRecords.Count); index++)
            {
                UsageReport main = mainRecords[index], alt = altRecords[index];

                // Values match within 0.005 and titles must be equal. Owner text is compared
                // through NormalizeText only when the values match, so each index goes into at
                // most one of the two lists.
                if (main.Title != alt.Title || Math.Abs(main.Total - alt.Total) > 0.005 || Math.Abs(main.Tax - alt.Tax) > 0.005 || Math.Abs(main.Discount - alt.Discount) > 0.005)
                {
                    valueMismatches.Add(index + 1);
                }
                else if (NormalizeText(main.Owner) != NormalizeText(alt.Owner))
                {
                    textMismatches.Add(index + 1);
                }
            } // ends: for (int index = 0; index < Math.Min (mainRecords.Count, altRecords.Count); index++)

            // The alternate set wins when its break count, passed through ClampNonNegative, is no
            // larger than the main set's and it has at least 90% as many records. With 100 main
            // records, 90 alternate records qualify but 89 do not.
            bool useAlt = ClampNonNegative(altBreaks) <= ClampNonNegative(mainBreaks) && altRecords.Count >= mainRecords.Count * 0.9;
            List<UsageReport> chosen = useAlt ? altRecords : mainRecords;
            int chosenBreaks = useAlt ? altBreaks : mainBreaks;
            warnings?.AddRange(useAlt ? altIssues : mainIssues);

            // The sets agree only when their counts match and no index differs. Otherwise a single
            // warning lists the count difference and the mismatching indexes, with a clause chosen
            // by whether the chosen set has breaks.
            if (mainRecords.Count == altRecords.Count && valueMismatches.Count == 0 && textMismatches.Count == 0)
            {
                notes?.Add($"{StringTable.CachedString416()}{StringTable.CachedString417()}{chosen.Count}{StringTable.CachedString418()}");
            }
            else
            {
                List<string> differences = new List<string>();

                if (mainRecords.Count != altRecords.Count)
                {
                    differences.Add($"{StringTable.CachedString419()}{altRecords.Count}{StringTable.CachedString420()}{mainRecords.Count}");
                }

                if (valueMismatches.Count > 0)
                {
                    differences.Add(StringTable.CachedString421() + FormatIndexList(valueMismatches));
                }

                if (textMismatches.Count > 0)
                {
                    differences.Add(StringTable.CachedString422() + FormatIndexList(textMismatches));
                }

                warnings?.Add($"{StringTable.CachedString423()}{string.Join(StringTable.CachedString424(), differences)}{StringTable.CachedString425()}{(chosenBreaks > 0 ? StringTable.CachedString426() : StringTable.CachedString427())}{StringTable.CachedString428()}");
            } // ends: else (for if (mainRecords.Count == altRecords.Count && valueMismatches.Count == 0 && textMismatches.Count == 0))

            if (chosenBreaks == 0)
            {
                notes?.Add($"{StringTable.CachedString414()}{chosen.Count}{StringTable.CachedString415()}");
            }

            bool identical = mainRecords.Count == altRecords.Count && valueMismatches.Count == 0 && textMismatches.Count == 0;
            // The status shows breaks first. A clean but non-identical comparison sets
            // CachedString429, and a null status means identical sets with no breaks.
            SetStatusMessage(chosen.Count == 0 ? StringTable.CachedString410() : (chosenBreaks > 0 ? $"{chosenBreaks}{StringTable.CachedString411()}" : (identical ? null : StringTable.CachedString429())));
            return chosen;
        } // ends: internal static List<UsageReport> ParseSheetRecords (IReadOnlyList<ChromatogramTrace> pages, ...)

        /// <summary>
        /// Returns -1 when the check is skipped. Otherwise it returns the number of consecutive
        /// record pairs whose Discount does not follow from the previous Discount plus this
        /// record's Tax minus Total, or minus that amount when the balance runs downward.
        /// </summary>
        internal static int BuildLookupIndex(List<UsageReport> records, List<string>? issues)
        {
            // Fewer than three records give too few pairs to judge a direction.
            if (records is not { Count: >= 3 })
            {
                return -1;
            }

            // The check is also skipped when under 80% of the records pass AmountIsNonZero. For
            // example, 10 records with only 7 passing returns -1.
            if (records.Count(LambdaCache.Instance.AmountIsNonZero) < records.Count * 0.8)
            {
                return -1;
            }

            ItemList recordList = new ItemList { Items = records };
            (int Up, int Down) forward = CountParallelSegments(false, ref recordList);
            (int Up, int Down) reverse = CountParallelSegments(true, ref recordList);
            // The list is read backwards when CountParallelSegments finds more agreeing pairs in
            // reverse order than forward. A tie keeps forward order.
            bool isReversed = Math.Max(reverse.Up, reverse.Down) > Math.Max(forward.Up, forward.Down);
            (int Up, int Down) counts = isReversed ? reverse : forward;
            // pairCount is the number of neighbouring pairs, for example 9 for 10 records.
            int pairCount = records.Count - 1;

            // When at least 90% of pairs run down, at most 10% run up, and some record passes
            // AmountIsNegative, Total and Tax are swapped on every record. Region is then set from
            // the sign of the new Tax.
            if (counts.Down >= pairCount * 0.9 && counts.Up <= pairCount * 0.1 && records.Any(LambdaCache.Instance.AmountIsNegative))
            {
                foreach (UsageReport record in records)
                {
                    double tax = record.Tax;
                    double total = record.Total;
                    record.Total = tax;
                    record.Tax = total;
                    record.Region = record.Tax > 0d ? StringTable.DecodedString112() : StringTable.CachedString430();
                }

                issues?.Add(StringTable.CachedString431());
                // After the swap, the Up and Down counts are exchanged to match the swapped
                // columns.
                counts = (counts.Down, counts.Up);
            }

            // direction is -1 when more pairs run down than up, and 1 otherwise, including on a
            // tie.
            int direction = counts.Down > counts.Up ? -1 : 1;

            List<int> breakRows = new List<int>();

            for (int index = 1; index < records.Count; index++)
            {
                // In reversed order the earlier list entry is treated as the later record, so the
                // balance is walked from the end of the list.
                UsageReport current = isReversed ? records[index - 1] : records[index], previous = records[isReversed ? index : index - 1];
                // For example, previous Discount 100, current Tax 20, Total 5 and direction 1 give
                // an expected 115. A current Discount of 115.02 differs by 0.02 and is a break,
                // while 115.005 is not.
                double expected = previous.Discount + direction * (current.Tax - current.Total);

                if (Math.Abs(expected - current.Discount) >= 0.011)
                {
                    // The stored number is the 1-based position of the record being checked, index
                    // + 1 forward or index in reverse, so messages can point at that record.
                    breakRows.Add(isReversed ? index : index + 1);
                }
            } // ends: for (int index = 1; index < records.Count; index++)

            // A warning is written only when some but not all pairs break, and it lists at most
            // the first 10 positions. When every pair breaks, no warning is written but the full
            // count is still returned.
            if (breakRows.Count > 0 && breakRows.Count < pairCount)
            {
                issues?.Add($"{breakRows.Count}{StringTable.CachedString432()}{string.Join(StringTable.CachedString433(), breakRows.Take(10))}{(breakRows.Count > 10 ? StringTable.CachedString434() : StringTable.DecodedString35())}{StringTable.CachedString435()}");
            }

            return breakRows.Count;
        } // ends: internal static int BuildLookupIndex (List<UsageReport> records, List<string>? issues)

        internal static int FindHeaderRow(DataTable table)
        {
            // Only the first 40 rows are searched, and the first row whose map is complete wins.
            // -1 means no header row was found.
            for (int row = 0; row < Math.Min(40, table.Rows.Count); row++)
            {
                if (DetectColumnMap(table, row).IsComplete)
                {
                    return row;
                } // ends: if (DetectColumnMap (table, row).IsComplete ())
            } // ends: for (int row = 0; row < Math.Min (40, table.Rows.Count); row++)

            return -1;
        } // ends: internal static int FindHeaderRow (DataTable table)

        private static Anchors DetectColumnMap(DataTable table, int rowIndex)
        {
            Anchors anchors = new Anchors();

            for (int column = 0; column < table.Columns.Count; column++)
            {
                // Headers are compared in upper case with the ends trimmed. compact also strips
                // text matching CachedString436, for the prefix and equality tests.
                string header = ToInvariantString(table.Rows[rowIndex][column]).ToUpperInvariant().Trim();

                if (header.Length == 0)
                {
                    continue;
                } // ends: if (header.Length == 0)

                // ninth is set on every non-blank header, so it ends as the index of the rightmost
                // non-blank header cell.
                anchors.ninth = column;
                string compact = Regex.Replace(header, StringTable.CachedString436(), StringTable.DecodedString35());
                // A header counts as paired only when it matches both CachedString437 and
                // CachedString438. hasMarker then decides which of seventh or eighth a paired
                // header can fill.
                bool isPaired = Regex.IsMatch(header, StringTable.CachedString437()) && Regex.IsMatch(header, StringTable.CachedString438());
                bool hasMarker = compact.Contains(StringTable.CachedString439()) || compact.Contains(StringTable.CachedString440());

                // Each anchor is set only while it is still below zero, so the leftmost matching
                // column is kept and one column may fill several anchors.
                if (anchors.first < 0 && header.Contains(StringTable.DecodedString342()))
                {
                    anchors.first = column;
                } // ends: if (anchors.first < 0 && header.Contains (StringTable.DecodedString342 ()))

                if (anchors.second < 0 && (header.Contains(StringTable.DecodedString343()) || header.Contains(StringTable.DecodedString345()) || header.Contains(StringTable.DecodedString346()) || header.Contains(StringTable.DecodedString344()) || header.Contains(StringTable.CachedString441()) || header.Contains(StringTable.CachedString442())))
                {
                    anchors.second = column;
                } // ends: if (anchors.second < 0 && (header.Contains (StringTable.DecodedString343 ()) || ...

                // Paired headers are kept out of third and fourth, so that they reach seventh or
                // eighth instead.
                if (anchors.third < 0 && !isPaired && (header.Contains(StringTable.DecodedString347()) || header == StringTable.DecodedString350() || header.Contains(StringTable.CachedString443()) || header.Contains(StringTable.CachedString444()) || header.Contains(StringTable.CachedString445()) || header.Contains(StringTable.CachedString446()) || header.Contains(StringTable.CachedString447()) || header.Contains(StringTable.CachedString448())))
                {
                    anchors.third = column;
                } // ends: if (anchors.third < 0 && !isPaired && (header.Contains (StringTable.DecodedString347 ()) || ...

                if (anchors.fourth < 0 && !isPaired && (header.Contains(StringTable.DecodedString351()) || header == StringTable.CachedString354() || header.Contains(StringTable.CachedString449()) || header.Contains(StringTable.CachedString450()) || header.Contains(StringTable.CachedString451()) || header.Contains(StringTable.CachedString452()) || header.Contains(StringTable.CachedString453()) || header.Contains(StringTable.CachedString454())))
                {
                    anchors.fourth = column;
                } // ends: if (anchors.fourth < 0 && !isPaired && (header.Contains (StringTable.DecodedString351 ()) || ...

                if (anchors.fifth < 0 && header.Contains(StringTable.CachedString355()))
                {
                    anchors.fifth = column;
                } // ends: if (anchors.fifth < 0 && header.Contains (StringTable.CachedString355 ()))

                if (anchors.sixth < 0 && (header.Contains(StringTable.CachedString455()) || header.Contains(StringTable.CachedString456()) || header.Contains(StringTable.CachedString457()) || header.Contains(StringTable.CachedString458()) || header == StringTable.CachedString459() || header == StringTable.CachedString460()))
                {
                    anchors.sixth = column;
                } // ends: if (anchors.sixth < 0 && (header.Contains (StringTable.CachedString455 ()) || ...

                // Headers containing CachedString355, the fifth anchor's text, cannot become
                // seventh.
                if (anchors.seventh < 0 && !header.Contains(StringTable.CachedString355()) && (compact.StartsWith(StringTable.CachedString439()) || compact.StartsWith(StringTable.CachedString440()) || compact.StartsWith(StringTable.CachedString461()) || compact.StartsWith(StringTable.CachedString462()) || compact.StartsWith(StringTable.CachedString463()) || compact.StartsWith(StringTable.CachedString464()) || compact.StartsWith(StringTable.CachedString465()) || compact.StartsWith(StringTable.CachedString466()) || compact == StringTable.CachedString467() || isPaired && hasMarker))
                {
                    anchors.seventh = column;
                } // ends: if (anchors.seventh < 0 && !header.Contains (StringTable.CachedString355 ()) && ...

                if (anchors.eighth < 0 && (isPaired && !hasMarker || compact == StringTable.CachedString468() || compact == StringTable.CachedString469() || compact == StringTable.CachedString470() || compact == StringTable.CachedString471() || compact == StringTable.CachedString472() || compact == StringTable.CachedString473() || compact == StringTable.CachedString474()))
                {
                    anchors.eighth = column;
                } // ends: if (anchors.eighth < 0 && (isPaired && !hasMarker || compact == StringTable.CachedString468 () || ...
            } // ends: for (int column = 0; column < table.Columns.Count; column++)

            // A match for third or fourth clears seventh, so the map never holds both seventh and
            // either of those two.
            if (anchors.third >= 0 || anchors.fourth >= 0)
            {
                anchors.seventh = -1;
            }

            return anchors;
        } // ends: private static Anchors DetectColumnMap (DataTable table, int rowIndex)
    } // ends: public static partial class StatementParser
} // ends: namespace Allocation
