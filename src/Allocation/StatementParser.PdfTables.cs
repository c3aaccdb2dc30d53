/*
 * Turns positioned text cells and drawn boxes from a sequence of pages into a main DataTable and
 * an optional summary table. BuildTables groups each page's cells into rows by vertical position.
 * It then takes the first row, plus up to two continuation rows, whose merged spans
 * DetectColumnMap accepts as a header. Columns come from a horizontal coverage histogram of the
 * body rows, and any column holding two header spans is split in two. Body rows are grouped per
 * page through one shared BuildState used by BlockSelector and BlockGrouper, then passed to
 * BuildTable. Vertical rules gathered by CollectRegions and clustered by GroupByGap can define a
 * second, ruled layout for the summary table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using App.Strings;

namespace Allocation
{
    public static partial class StatementParser
    {
        /// <summary>
        /// Throws when no page has a cell inside its bounds. Returns an empty table and a null
        /// summary when no header row is found or no body row follows it. The summary stays null
        /// unless at least three ruled column ranges fit nearly all body rows.
        /// </summary>
        internal static (DataTable Main, DataTable? Summary) BuildTables(IReadOnlyList<ChromatogramTrace> pages)
        {
            BuildState state = new();

            List<List<Group>> pageRows = [];
            List<List<BoundaryMark>> pageMarks = [];
            int cellCount = 0;

            foreach (ChromatogramTrace page in pages)
            {
                // The page's own transform is the bounds rectangle; the same rectangle later clips
                // the page's boxes in CollectRegions.
                BoundsFilter filter = new();

                filter.Bounds = page.transform;

                List<Cell> cells = [.. page.cells.Where(filter.IsWithinBounds)];

                cellCount += cells.Count;

                List<Group> rows = [];

                // Each cell is compared only with the latest row, so this ordering is what keeps
                // cells of one line adjacent.
                foreach (Cell cell in cells.OrderByDescending(LambdaCache.Instance.BlockXOf).ThenBy(LambdaCache.Instance.BlockRightOf))
                {
                    // A cell joins the latest row when its m12 lies within 2.5 of that row's
                    // score. The score stays at the first cell's m12: with a score of 700, a cell
                    // at 699 joins, but one at 697.4 (difference 2.6) starts a new row.
                    Group? row = rows.Count > 0 && Math.Abs(rows[^1].score - cell.transform.m12) <= 2.5 ? rows[^1] : null;

                    if (row == null)
                    {
                        row = new Group
                        {
                            score = cell.transform.m12
                        };

                        rows.Add(row);
                    }

                    row.items.Add(cell);
                }

                foreach (Group row in rows)
                {
                    // Rows are reordered left to right because FormatIndexList merges each cell
                    // only into the last span.
                    row.items.Sort(LambdaCache.Instance.CompareBlocksByRight);
                }

                pageRows.Add(rows);

                // pageMarks is filled in step with pageRows, so one page index addresses both
                // lists later.
                pageMarks.Add(CollectRegions(
                    page.boxes,
                    filter.Bounds
                ));
            }

            if (cellCount == 0)
            {
                throw new Exception(StringTable.CachedString379());
            }

            int headerPage = -1;
            int headerRow = -1;
            state.Lines = null;
            state.Heading = null;

            // Both loop conditions test state.Lines, so the first row accepted as a header ends
            // the search.
            for (int pageIndex = 0; pageIndex < pageRows.Count && state.Lines == null; pageIndex++)
            {
                for (int rowIndex = 0; rowIndex < pageRows[pageIndex].Count && state.Lines == null; rowIndex++)
                {
                    List<Span> spans = FormatIndexList(pageRows[pageIndex][rowIndex].items);

                    string heading = RowKey(pageRows[pageIndex][rowIndex]);

                    // Up to two following rows may continue a multi-line header; their cells are
                    // merged into the nearest span, which widens it.
                    for (int next = rowIndex + 1; next < pageRows[pageIndex].Count && next <= rowIndex + 2; next++)
                    {
                        double height = pageRows[pageIndex][next - 1].items.Average(LambdaCache.Instance.BlockTopOf);

                        // The continuation stops at a large vertical gap: with an average
                        // BlockTopOf of 8 the limit is max(12, 18.4) = 18.4, so a gap of 20 stops
                        // it.
                        if (pageRows[pageIndex][next - 1].score - pageRows[pageIndex][next].score >= Math.Max(12d, 2.3 * height))
                        {
                            break;
                        }

                        // A row containing an amount or a date is treated as data, so it ends the
                        // header continuation.
                        if (pageRows[pageIndex][next].items.Any(LambdaCache.Instance.IsAmountOrDatePasses))
                        {
                            break;
                        }

                        foreach (Cell cell in pageRows[pageIndex][next].items)
                        {
                            CenterDistance distance = new();
                            distance.Item = cell;
                            Span nearest = spans.OrderBy(distance.DistanceToCenter).First();
                            nearest.key = nearest.key + StringTable.DecodedString37() + cell.text;
                            nearest.startValue = Math.Min(nearest.startValue, cell.transform.m11);
                            nearest.endValue = Math.Max(nearest.endValue, cell.transform.m21);
                        }
                    }

                    // A one-row probe table with one column per span lets DetectColumnMap judge
                    // the header texts as it would a real row.
                    DataTable probe = new();

                    foreach (Span span in spans)
                    {
                        _ = probe.Columns.Add();
                    }

                    _ = probe.Rows.Add(spans.Select(LambdaCache.Instance.LineTextOf).ToArray());

                    if (DetectColumnMap(probe, 0).IsComplete)
                    {
                        state.Lines = spans;
                        headerPage = pageIndex;
                        headerRow = rowIndex;
                        state.Heading = heading;
                    }
                }
            }

            if (state.Lines == null)
            {
                return (
                    new DataTable(),
                    null
                );
            }

            // First throws InvalidOperationException if no header span passes the marker test.
            state.Line = state.Lines.First(LambdaCache.Instance.LineContainsMarkerPasses);
            state.Groups = [];

            // Groups holds one entry per page from the header page onward, so entry i belongs to
            // page headerPage + i; the header row and the rows above it are dropped.
            for (int pageIndex = headerPage; pageIndex < pageRows.Count; pageIndex++)
            {
                state.Groups.Add(pageIndex == headerPage ? [.. pageRows[pageIndex].Skip(headerRow + 1)] : pageRows[pageIndex]);
            }

            List<Group> bodyRows = [.. state.Groups.SelectMany(static page => page).Where(state.HasMatchingItem)];

            if (bodyRows.Count == 0)
            {
                return (
                    new DataTable(),
                    null
                );
            }

            // The histogram is the ceiling of the largest BlockMaxYOf plus two wide: 540.3 gives
            // 543 slots, indexed 0 to 542.
            int width = (int)Math.Ceiling(bodyRows.SelectMany(static row => row.items).Max(LambdaCache.Instance.BlockMaxYOf)) + 2;
            int[] coverage = new int[width];

            foreach (Group row in bodyRows)
            {
                foreach (Cell cell in row.items)
                {
                    // Each cell adds one to every integer position from its left edge m11 to its
                    // right edge m21, truncated and clamped to the histogram.
                    for (int x = Math.Max(0, (int)cell.transform.m11); x <= Math.Min(width - 1, (int)cell.transform.m21); x++)
                    {
                        coverage[x]++;
                    }
                }
            }

            state.Columns = [];

            for (int x = 0; x < width; x++)
            {
                if (coverage[x] == 0)
                {
                    continue;
                }

                int start = x;

                // A run continues through one empty slot when the two slots after it are covered.
                // For example, with 10, 11, 13 and 14 covered and 12 empty, everything from 10 to
                // 14 forms one column.
                while (x + 1 < width && (coverage[x + 1] > 0 || (x + 3 < width && coverage[x + 3] > 0 && coverage[x + 2] > 0)))
                {
                    x++;
                }

                state.Columns.Add((start, x));
            }

            ClusterContext cluster = new();
            cluster.Matcher = state;
            cluster.RangeIndex = 0;

            // Splits each column that contains two or more header spans, so that one header maps
            // to one column.
            while (cluster.RangeIndex < state.Columns.Count)
            {
                List<Span> inside = [.. state.Lines.Where(cluster.IsInColumnRange).OrderBy(LambdaCache.Instance.LineValueOf)];

                if (inside.Count >= 2)
                {
                    // The search range is the gap between the first two spans inside the column.
                    // For a column 100..200 with spans ending at 130 and starting at 150, it runs
                    // from 130 to 150.
                    int from = (int)Math.Max(state.Columns[cluster.RangeIndex].Item1, inside[0].endValue);
                    int to = (int)Math.Min(state.Columns[cluster.RangeIndex].Item2, inside[1].startValue);

                    // When the spans overlap or touch, the range falls back to the stretch between
                    // their midpoints.
                    if (to <= from)
                    {
                        from = (int)inside[0].Midpoint;
                        to = (int)inside[1].Midpoint;
                    }

                    // The split lands on the first position with the lowest coverage, where the
                    // fewest body cells cross.
                    int split = from;

                    for (int x = from; x <= to; x++)
                    {
                        if (coverage[x] < coverage[split])
                        {
                            split = x;
                        }
                    }

                    (double left, double right) = state.Columns[cluster.RangeIndex];

                    // The split position belongs to neither piece: splitting 100..200 at 140 gives
                    // 100..139 and 141..200.
                    state.Columns[cluster.RangeIndex] = (left, split - 1);

                    state.Columns.Insert(cluster.RangeIndex + 1, (split + 1, right));

                    // Stepping back rechecks the left piece on the next pass, so a column with
                    // three header spans is split twice.
                    cluster.RangeIndex--;
                }

                cluster.RangeIndex++;
            }

            // Each column is named from header text, and ColumnStart is -1 when no name matches
            // the term pattern.
            List<string> names = [.. state.Columns.Select(state.FindBestRunText)];

            state.ColumnStart = names.FindIndex(LambdaCache.Instance.MatchesTermPattern);
            // First throws if the first body row has no valid item.
            state.AltColumn = state.Columns.Count > 0 ? state.FindBestColumn(bodyRows[0].items.First(state.IsValidItem)) : -1;
            state.GroupSets = [];

            foreach (List<Group> blocks in state.Groups)
            {
                BlockSelector selector = new();
                selector.Matcher = state;
                selector.Blocks = blocks;

                BlockGrouper grouper = new();
                grouper.Selector = selector;
                grouper.Groups = [];

                // The list is registered before any early continue, so a page with no selected row
                // still adds an empty set and GroupSets stays aligned with Groups.
                state.GroupSets.Add(grouper.Groups);

                List<int> selected = [.. Enumerable.Range(0, blocks.Count).Where(selector.IsSelected)];

                if (selected.Count == 0)
                {
                    continue;
                }

                List<double> gaps = [];

                // Gaps are measured only between the first and last selected rows; gaps of 0.5 or
                // less are ignored and the rest are rounded to 0.1.
                for (int i = selected[0]; i < selected[^1]; i++)
                {
                    if (blocks[i].score - blocks[i + 1].score > 0.5)
                    {
                        gaps.Add(Math.Round(blocks[i].score - blocks[i + 1].score, 1));
                    }
                }

                // The smallest gap is taken as normal line spacing, with 14 used when no gap was
                // measured.
                grouper.Threshold = gaps.Count > 0 ? gaps.Min() : 14d;

                double wideGap = gaps.Where(grouper.IsWideGap).DefaultIfEmpty(0d).Min();

                bool hasBreaks = wideGap > 0d && gaps.Count(grouper.IsNarrowGap) >= 2;

                // With gaps 12, 12, 12 and 30, if 30 counts as wide and the 12s as narrow, the
                // limit is (12 + 30) / 2 = 21; otherwise it is 12 × 1.35 = 16.2.
                double limit = hasBreaks ? (grouper.Threshold + wideGap) / 2d : grouper.Threshold * 1.35;

                grouper.Flags = new bool[blocks.Count];

                foreach (int index in selected)
                {
                    grouper.Flags[index] = true;
                }

                // Unselected neighbours are pulled in while they stay within the limit of the
                // adjacent row and pass IsFullColumnBlock. Each walk stops at an already flagged
                // row.
                foreach (int index in selected)
                {
                    for (int before = index - 1; before >= 0 && !grouper.Flags[before] && blocks[before].score - blocks[before + 1].score <= limit && state.IsFullColumnBlock(blocks[before]); before--)
                    {
                        grouper.Flags[before] = true;
                    }

                    for (int after = index + 1; after < blocks.Count && !grouper.Flags[after] && blocks[after - 1].score - blocks[after].score <= limit && state.IsFullColumnBlock(blocks[after]); after++)
                    {
                        grouper.Flags[after] = true;
                    }
                }

                List<Group> chosen = [.. Enumerable.Range(0, blocks.Count).Where(grouper.IsFlagged).Select(selector.GetBlock)];

                grouper.Pending = [];

                for (int i = 0; i < chosen.Count; i++)
                {
                    // Without breaks, GroupBlocks runs before every row is added; with breaks, it
                    // runs only when the gap from the last pending row exceeds the limit.
                    if (!hasBreaks || (grouper.Pending.Count > 0 && grouper.Pending[^1].score - chosen[i].score > limit))
                    {
                        grouper.GroupBlocks();
                    }

                    grouper.Pending.Add(chosen[i]);
                }

                // Handles the rows still pending after the loop.
                grouper.GroupBlocks();
            }

            DataTable? mainTable = BuildTable(names, state.GroupSets, state.FindBestColumn, state.ColumnStart);

            DataTable? summaryTable = null;

            // This is the default value, replaced only when a summary table is built.
            CurrentSource = StringTable.CachedString380();

            // Anchors use the same HasMatchingItem filter as bodyRows, so their count equals the
            // number of body rows.
            List<(int PageIndex, double OffsetX)> anchors = [];

            for (int i = 0; i < state.Groups.Count; i++)
            {
                foreach (Group row in state.Groups[i])
                {
                    if (state.HasMatchingItem(row))
                    {
                        anchors.Add((headerPage + i, AverageScore(row)));
                    }
                }
            }

            // Only open marks are kept, which CollectRegions produces for vertical rules and box
            // side edges.
            List<(int PageIndex, BoundaryMark Segment)> marks = [];

            for (int pageIndex = headerPage; pageIndex < pageRows.Count; pageIndex++)
            {
                foreach (BoundaryMark mark in pageMarks[pageIndex])
                {
                    if (mark.isOpen)
                    {
                        marks.Add((pageIndex, mark));
                    }
                }
            }

            List<double> positions = [];

            // Marks closer than 2 apart are clustered. A cluster becomes a boundary when it meets
            // at least 60% of the anchors, for example 6 of 10.
            foreach (List<(int PageIndex, BoundaryMark Segment)> markGroup in GroupByGap(marks, LambdaCache.Instance.IndexedCellValueOf, 2d))
            {
                AreaContext area = new();
                area.Lines = markGroup;

                if (anchors.Count(area.HasLineAt) >= anchors.Count * 0.6)
                {
                    positions.Add(markGroup.Average(LambdaCache.Instance.IndexedCellAmountOf));
                }
            }

            positions.Sort();

            // Adjacent sorted boundary positions are paired into candidate column ranges, then
            // filtered.
            state.ColumnRanges = [.. positions.Zip(positions.Skip(1), static (left, right) => (left, right)).Where(LambdaCache.Instance.IndexedCellValueOf)];

            // With 20 body rows, at least 18 must have all items inside the ranges.
            if (state.ColumnRanges.Count >= 3 && state.Groups.SelectMany(static page => page).Where(state.HasMatchingItem).Count(state.AllItemsInRange) >= anchors.Count * 0.9)
            {
                SpanCoverage spanCoverage = new();
                spanCoverage.Matcher = state;

                List<string> rangeNames = [.. state.ColumnRanges.Select(state.JoinRunTexts)];
                int rangeStart = rangeNames.FindIndex(LambdaCache.Instance.MatchesNumericPattern);

                spanCoverage.Start = state.ColumnRanges[0].Item1;
                spanCoverage.End = state.ColumnRanges[^1].Item2;
                spanCoverage.Groups = [];

                ColumnContext2 column = new();
                column.Layout = spanCoverage;
                column.ColumnIndex = 0;

                while (column.ColumnIndex < state.Groups.Count)
                {
                    ColumnContext band = new();
                    band.Context = column;
                    // Boundaries are the page's non-open marks, clustered within 1.5, kept when
                    // half covered and averaged to one value each, highest first.
                    band.Boundaries = [.. GroupByGap(pageMarks[headerPage + column.ColumnIndex].Where(LambdaCache.Instance.CellIsNotFlagged).ToList(), LambdaCache.Instance.CellValueOf, 1.5)
                        .Where(spanCoverage.IsHalfCovered)
                        .Select(LambdaCache.Instance.AverageOfCells)
                        .OrderByDescending(static value => value)];

                    List<int> bands = [.. state.Groups[column.ColumnIndex].Where(state.HasMatchingItem).Select(band.FindBandOfBlock)];

                    // Bands are used only when every body row falls in some band and no two rows
                    // share one; otherwise the page keeps its earlier grouping.
                    bool distinctBands = bands.Count > 0 && bands.All(LambdaCache.Instance.IndexIsNonNegative) && bands.Distinct().Count() == bands.Count;

                    spanCoverage.Groups.Add(distinctBands ? [.. bands.OrderBy(static index => index).Select(band.GetBlocksInBand)] : state.GroupSets[column.ColumnIndex]);

                    column.ColumnIndex++;
                }

                summaryTable = BuildTable(rangeNames, spanCoverage.Groups, state.FindRangeIndex, rangeStart);

                // Counts the pages whose band grouping differs according to IsGroupChanged.
                int detailPages = Enumerable.Range(0, state.Groups.Count).Count(spanCoverage.IsGroupChanged);

                // Records the range count, the range names, the changed-page count and the count
                // of pages with a matching block.
                CurrentSource = $"{state.ColumnRanges.Count}{StringTable.CachedString381()}{string.Join(StringTable.CachedString382(), rangeNames)}{StringTable.CachedString383()}{detailPages}{StringTable.CachedString384()}{state.Groups.Count(state.AnyBlockMatches)}{StringTable.CachedString385()}";
            }

            return (
                mainTable,
                summaryTable
            );
        }

        /// <summary>
        /// Turns drawn boxes into BoundaryMarks. For a vertical rule, start is its horizontal
        /// center, and end and weight are its vertical extent. For a horizontal rule, start is its
        /// vertical center, and end and weight are its horizontal extent.
        /// </summary>
        private static List<BoundaryMark> CollectRegions(List<Affine> boxes, Affine bounds)
        {
            List<BoundaryMark> marks = [];

            foreach (Affine box in boxes)
            {
                // Because && binds before ||, this skips boxes covering over 90% of the bounds in
                // both directions, and also boxes lying wholly outside the bounds.
                if (box.dx > bounds.dx * 0.9 && box.dy > bounds.dy * 0.9 || box.m21 < bounds.m11 || box.m11 > bounds.m21 || box.m22 < bounds.m12 || box.m12 > bounds.m22)
                {
                    continue;
                }

                // A thin tall box, such as one 1 wide and 40 high, is a vertical rule and gives
                // one open mark.
                if (box.dx <= 2.5 && box.dy > 3d)
                {
                    marks.Add(new BoundaryMark { isOpen = true, start = (box.m11 + box.m21) / 2d, end = box.m12, weight = box.m22 });
                }
                else if (box.dy <= 2.5 && box.dx > 3d)
                {
                    marks.Add(new BoundaryMark { isOpen = false, start = (box.m12 + box.m22) / 2d, end = box.m11, weight = box.m21 });
                }
                else if (box.dx > 3d && box.dy > 3d)
                {
                    marks.Add(new BoundaryMark { isOpen = true, start = box.m11, end = box.m12, weight = box.m22 });
                    marks.Add(new BoundaryMark { isOpen = true, start = box.m21, end = box.m12, weight = box.m22 });
                    marks.Add(new BoundaryMark { isOpen = false, start = box.m12, end = box.m11, weight = box.m21 });
                    marks.Add(new BoundaryMark { isOpen = false, start = box.m22, end = box.m11, weight = box.m21 });
                }
            }

            return marks;
        }

        /// <summary>
        /// Sorts the items by key and starts a new group whenever a key exceeds the previous item's
        /// key by more than maxGap. With a gap of 2, keys 1, 2.5, 4 and 7 give [1, 2.5, 4] and [7].
        /// Empty input gives no groups.
        /// </summary>
        private static List<List<T>> GroupByGap<T>(List<T> items, Func<T, double> keyOf, double maxGap)
        {
            List<List<T>> groups = [];

            foreach (T item in items.OrderBy(keyOf))
            {
                if (groups.Count <= 0 || keyOf.Invoke(item) - keyOf.Invoke(groups[^1][^1]) > maxGap)
                {
                    groups.Add([item]);
                }
                else
                {
                    groups[^1].Add(item);
                }
            }

            return groups;
        }

        /// <summary>
        /// Builds a key for the row by joining the normalized texts of its merged spans.
        /// </summary>
        private static string RowKey(Group row)
        {
            return string.Join(StringTable.DecodedString222(), FormatIndexList(row.items).Select(LambdaCache.Instance.LineNormalizedTextOf));
        }

        private static List<Span> FormatIndexList(List<Cell> cells)
        {
            List<Span> spans = [];

            // Takes the upper median of BlockCenterOf, or 8 when the row has no cells.
            double typical = cells.Count > 0 ? cells.Select(LambdaCache.Instance.BlockCenterOf).OrderBy(static value => value).ElementAt(cells.Count / 2) : 8d;
            // The merge gap is 60% of that median, clamped to 2..5: a median of 6 gives 3.6, 10
            // gives 5, and 2 gives 2.
            double maxGap = Math.Clamp(0.6 * typical, 2d, 5d);

            foreach (Cell cell in cells)
            {
                // Relies on left-to-right order. A cell starting less than maxGap past the last
                // span's end is appended to it, and the span's end moves to the cell's right edge.
                if (spans.Count > 0 && cell.transform.m11 - spans[^1].endValue < maxGap)
                {
                    Span last = spans[^1];
                    last.key = last.key + StringTable.DecodedString37() + cell.text;
                    spans[^1].endValue = cell.transform.m21;
                }
                else
                {
                    spans.Add(new Span
                    {
                        key = cell.text,
                        startValue = cell.transform.m11,
                        endValue = cell.transform.m21
                    });
                }
            }

            return spans;
        }

        internal static bool IsNumericText(string text)
        {
            // A null text is replaced by a fallback string, so only the patterns decide the
            // result.
            return Regex.IsMatch(text ?? StringTable.DecodedString35(), StringTable.CachedString386()) || Regex.IsMatch(text ?? StringTable.DecodedString35(), StringTable.CachedString387()) || Regex.IsMatch(text ?? StringTable.DecodedString35(), StringTable.CachedString388());
        }

        internal static bool IsSignedNumber(string text)
        {
            return IsNumericText(text) || Regex.IsMatch(text ?? StringTable.DecodedString35(), StringTable.CachedString389());
        }

        internal static bool IsHeaderText(string text)
        {
            // Both patterns must match.
            return Regex.IsMatch(text ?? StringTable.DecodedString35(), StringTable.CachedString390()) && Regex.IsMatch(text, StringTable.CachedString391());
        }

        /// <summary>
        /// Appends token to current, either directly or after a separator, and returns token alone
        /// when current is null or empty.
        /// </summary>
        private static string JoinTokens(string current, string token, bool dateMode)
        {
            if (string.IsNullOrEmpty(current))
            {
                return token;
            }

            char lastChar = current[^1];
            char firstChar = token.Length > 0 ? token[0] : ' ';
            string[] parts = current.Split(' ');
            string lastWord = parts[^1];
            Match match = Regex.Match(lastWord, StringTable.CachedString392());
            // Joins a number split across tokens: the second captured group of the last word plus
            // the token must be four characters, for example a two-character group followed by a
            // two-character token.
            bool splitNumber = match.Success && Regex.IsMatch(token, StringTable.CachedString393()) && match.Groups[2].Value.Length + token.Length == 4;
            // In date mode, tokens attach only after '-' or '/'. Otherwise they attach after a
            // character in the cached set, for a split number, for a fractional part following a
            // digit, or for a digit after a digit when the last word is not yet numeric.
            bool attach = dateMode ? (lastChar == '-' || lastChar == '/') : (StringTable.CachedString394().IndexOf(lastChar) >= 0 || splitNumber || (char.IsDigit(lastChar) && firstChar == '.' && Regex.IsMatch(token, StringTable.CachedString395())) || char.IsDigit(lastChar) && char.IsDigit(firstChar) && !IsNumericText(lastWord) && !Regex.IsMatch(lastWord, StringTable.CachedString396()));

            return attach ? current + token : current + StringTable.DecodedString37() + token;
        }
    }
}
