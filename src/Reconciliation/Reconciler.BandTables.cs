/*
 * Turns bank-statement PDF pages into a transaction DataTable and, when ruled lines allow, an
 * alternative table laid out by those lines. Each page's words are de-duplicated and grouped into
 * text lines. The search then looks for a header line, which may take in up to two wrapped caption
 * lines below it. Column bands come from how densely the data rows cover each horizontal position,
 * and are split wherever two header captions share one band. Rows are then clustered into records
 * using their vertical spacing. All shared state lives in one AlignmentContext that later helper
 * objects read and change in place, so the steps must run in the order written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Reconciliation
{
    public static partial class Reconciler
    {
        /// <summary>
        /// Returns (empty table, null) when no header layout or no data rows are found, and throws
        /// when no page has any word inside its window. The second table stays null unless the
        /// ruled-line check near the end passes.
        /// </summary>
        internal static (DataTable 主, DataTable 备选) BuildBandTables(IReadOnlyList<Page> pages)
        {
            // Helper objects created further down (BandFilter, GroupBuilder, CoverageCalculator)
            // hold this same context and change its Ranges, Labels and SplitIndex through it, so
            // what they change is what the later steps see.
            var context = new AlignmentContext();
            // Both per-page lists are filled in step with the pages, so pageRows[p] and
            // pageSegments[p] always describe the same page; later code indexes them as
            // ThresholdIndex plus a group index.
            var pageRows = new List<List<Group>>();
            var pageSegments = new List<List<Span>>();
            // Counted over all pages only so that input with no words anywhere can be rejected
            // after the loop.
            int wordCount = 0;
            foreach (Page page in pages)
            {
                WindowFilter windowFilter = new WindowFilter
                {
                    Window = page.Box
                };
                List<Word2> words = page.Words.Where(windowFilter.IsInWindow).ToList();
                wordCount += words.Count;

                var uniqueWords = new List<Word2>();
                var seen = new HashSet<(string, long, long)>();
                foreach (Word2 word in words)
                {
                    // Drops repeated text: a word counts as a duplicate when the same text is
                    // already kept at a floored Left and Top within one unit in both directions.
                    // For example, "12.00" at (100.4, 500.9) is kept as (100, 500), and a second
                    // "12.00" at (101.2, 499.7) floors to (101, 499), hits on dx = -1, dy = +1,
                    // and is skipped.
                    long x = (long)Math.Floor(word.Box.Left), y = (long)Math.Floor(word.Box.Top);
                    bool duplicate = false;
                    for (long dx = -1L; dx <= 1L && !duplicate; dx++)
                        for (long dy = -1L; dy <= 1L && !duplicate; dy++)
                            duplicate = seen.Contains((word.Text, x + dx, y + dy));

                    if (duplicate)
                        continue;

                    // Only kept words go into the set, so each later word is compared with kept
                    // positions, never with dropped ones.
                    seen.Add((word.Text, x, y));
                    uniqueWords.Add(word);
                }

                var rows = new List<Group>();
                // Each word is compared only with the most recently opened row, so the order set
                // here decides which words can share a line.
                foreach (Word2 word in uniqueWords.OrderByDescending(LambdaCache.Instance.GetCellLeft).ThenBy(LambdaCache.Instance.GetCellBottom))
                {
                    // A row's Total is the Top of its first word and is never updated, so the 2.5
                    // tolerance cannot drift. With Total 700.0, a word at 702.4 joins the row,
                    // while one at 702.6 opens a new row.
                    Group row = rows.Count > 0 && Math.Abs(rows[^1].Total - word.Box.Top) <= 2.5 ? rows[^1] : null;
                    if (row == null)
                    {
                        row = new Group
                        {
                            Total = word.Box.Top
                        };
                        rows.Add(row);
                    }
                    row.Items.Add(word);
                }

                // Grouping order is not kept inside a row; each row's words are re-sorted before
                // classification and field building.
                foreach (var row in rows)
                    row.Items.Sort(LambdaCache.Instance.CompareCellBottom);

                foreach (var row in rows)
                    ClassifyWords(row.Items);

                foreach (var row in rows)
                    GetSingleOrNull(row.Items);

                pageRows.Add(rows);
                // Segments are built from the page's boxes, clipped to the same window as the
                // words.
                pageSegments.Add(BuildSegments(page.Boxes, windowFilter.Window));
            }
            // This also fires when every word lies outside the page windows.
            if (wordCount == 0)
                throw new Exception(Resources.Messages.FP());

            // -1 and null mean "no header yet"; ThresholdIndex holds the header's page index and
            // MaxCount its row index on that page.
            context.ThresholdIndex = -1;
            context.MaxCount = -1;
            context.Markers = null;
            context.Key = null;

            // Remembers the first complete header that lacks a credit column, used only if no
            // header with a credit column turns up.
            List<Interval> fallbackFields = null;
            int fallbackPage = -1, fallbackRow = -1;
            string fallbackKey = null;
            // The search stops as soon as a header with a credit column is found. Once a fallback
            // exists, it goes on for at most two more pages: a fallback on page 0 means pages 0 to
            // 2 are scanned.
            for (int pageIndex = 0; pageIndex < pageRows.Count && context.Markers == null && (fallbackFields == null || pageIndex <= fallbackPage + 2); pageIndex++)
            {
                for (int rowIndex = 0; rowIndex < pageRows[pageIndex].Count && context.Markers == null; rowIndex++)
                {
                    List<Interval> fields = BuildFields(pageRows[pageIndex][rowIndex].Items);
                    // The row text is stored as Key so that headers repeated on later pages can be
                    // recognised and skipped.
                    string rowText = RowText(pageRows[pageIndex][rowIndex]);
                    // A row with a keyword cell is tested on its own, without merging the lines
                    // below it.
                    bool hasKeyword = pageRows[pageIndex][rowIndex].Items.Any(LambdaCache.Instance.IsKeywordCell);
                    // Takes in up to two following lines as wrapped caption text. It stops at a
                    // large vertical gap, at a line with a keyword or header cell, or at a line
                    // whose cells all match the regex.
                    for (int next = rowIndex + 1; next < pageRows[pageIndex].Count && next <= rowIndex + 2 && !hasKeyword; next++)
                    {
                        double height = pageRows[pageIndex][next - 1].Items.Average(LambdaCache.Instance.GetCellMetricC);
                        // The gap limit is max(12, 2.3 × the previous line's average metric): an
                        // average of 6 gives 13.8, so Totals 700 and 687 (gap 13) still merge. A
                        // negative difference never breaks.
                        if (pageRows[pageIndex][next - 1].Total - pageRows[pageIndex][next].Total >= Math.Max(12d, 2.3 * height))
                            break;

                        if (pageRows[pageIndex][next].Items.Any(LambdaCache.Instance.IsKeywordOrHeaderCell))
                            break;

                        if (pageRows[pageIndex][next].Items.All(LambdaCache.Instance.MatchesCellRegex))
                            break;

                        foreach (Word2 word in pageRows[pageIndex][next].Items)
                        {
                            var center = new CenterDistance
                            {
                                Center = (word.Box.Left + word.Box.Right) / 2d
                            };
                            // Each word is matched to the field whose centre is nearest its own.
                            // It opens a new field only if it lies more than 3 units outside that
                            // field's edges. For field [100, 150], a word at [152, 170] merges and
                            // widens the field to [100, 170], while one at [155, 170] becomes a
                            // new field.
                            Interval nearest = fields.OrderBy(center.DistanceFromCenter).First();
                            if (word.Box.Left > nearest.End + 3d || word.Box.Right < nearest.Start - 3d)
                            {
                                fields.Add(new Interval
                                {
                                    Label = word.Text,
                                    Start = word.Box.Left,
                                    End = word.Box.Right
                                });
                                // Re-sorting after each insert keeps the field order in line with
                                // the column order that DetectColumns sees.
                                fields.Sort(LambdaCache.Instance.CompareFragmentOrder);
                            }
                            else
                            {
                                // Merged text is joined with a separator, and the field's bounds
                                // widen to cover the word.
                                nearest.Label = nearest.Label + Resources.Messages.t() + word.Text;
                                nearest.Start = Math.Min(nearest.Start, word.Box.Left);
                                nearest.End = Math.Max(nearest.End, word.Box.Right);
                            }
                        }
                    }

                    // A one-row table of the field texts lets DetectColumns, which works on
                    // tables, classify the candidate header; incomplete layouts are skipped.
                    var headerTable = new DataTable();
                    foreach (Interval field in fields)
                        headerTable.Columns.Add();

                    headerTable.Rows.Add(fields.Select(LambdaCache.Instance.GetFragmentText).ToArray());
                    ColumnMap columns = DetectColumns(headerTable, 0);
                    if (!columns.IsComplete())
                        continue;
                    // Accepting here also ends both search loops, because their conditions test
                    // Markers.
                    if (columns.CreditColumn >= 0)
                    {
                        context.Markers = fields;
                        context.ThresholdIndex = pageIndex;
                        context.MaxCount = rowIndex;
                        context.Key = rowText;
                    }
                    else if (fallbackFields == null)
                    {
                        fallbackFields = fields;
                        fallbackPage = pageIndex;
                        fallbackRow = rowIndex;
                        fallbackKey = rowText;
                    }
                }
            }
            // The fallback header is used only when no header with a credit column was found in
            // the scanned pages.
            if (context.Markers == null && fallbackFields != null)
            {
                context.Markers = fallbackFields;
                context.ThresholdIndex = fallbackPage;
                context.MaxCount = fallbackRow;
                context.Key = fallbackKey;
            }
            if (context.Markers == null)
            {
                // Last resort: FindTableLayout sets the header page and row through out
                // parameters, and may still leave Markers null.
                context.Markers = FindTableLayout(pageRows, out context.ThresholdIndex, out context.MaxCount);
                context.Key = Resources.Messages.Fp();
            }
            // The summary text covers the first page's rows when no layout exists; otherwise it
            // covers the rows of pages up to the header page, as limited by TakeLimited.
            SetColumnSummary(string.Join(Resources.Messages.FQ(), (context.Markers == null
                ? pageRows.Take(1).SelectMany(LambdaCache.Instance.AverageSegments)
                : pageRows.Take(context.ThresholdIndex + 1).SelectMany((rowSet, setIndex) => context.TakeLimited(rowSet, setIndex))).Select(LambdaCache.Instance.JoinRowText)));
            if (context.Markers == null)
                return (new DataTable(), null);

            context.Bounds = context.Markers.First(LambdaCache.Instance.HasUpperKeyword);
            // Groups[g] is page ThresholdIndex + g. Rows up to and including the header are
            // dropped from the header page. Later pages are added as the very same list objects as
            // in pageRows, so edits through either list show in both.
            context.Groups = new List<List<Group>>();
            for (int index = context.ThresholdIndex; index < pageRows.Count; index++)
                context.Groups.Add(index == context.ThresholdIndex ? pageRows[index].Skip(context.MaxCount + 1).ToList() : pageRows[index]);

            // Without a header row (MaxCount < 0), pages are not realigned.
            Group headerRow = context.MaxCount >= 0 ? pageRows[context.ThresholdIndex][context.MaxCount] : null;
            // Realigns later pages that repeat the header at a horizontal offset. A page needs a
            // row matching Key with the same word count. The shift is skipped when the average
            // offset is under 2 units or any single offset is an outlier. Offsets of 10.1, 9.8 and
            // 10.0 average to 9.97, and every word on that page moves left by 9.97.
            for (int pageIndex = context.ThresholdIndex + 1; pageIndex < pageRows.Count && headerRow != null; pageIndex++)
            {
                var outlierFilter = new ValueOutlierFilter();
                Group repeatedHeader = pageRows[pageIndex].FirstOrDefault(context.MatchesKey);
                if (repeatedHeader == null || repeatedHeader.Items.Count != headerRow.Items.Count)
                    continue;

                List<double> offsets = repeatedHeader.Items.Zip(headerRow.Items, LambdaCache.Instance.GetCellDeltaX).ToList();
                outlierFilter.Reference = offsets.Average();
                if (Math.Abs(outlierFilter.Reference) < 2d)
                    continue;
                if (offsets.Any(outlierFilter.IsOutlier))
                    continue;

                foreach (Group row in pageRows[pageIndex])
                {
                    for (int i = 0; i < row.Items.Count; i++)
                    {
                        Word2 word = row.Items[i];
                        BoundingBox box = word.Box;
                        // Words are replaced with new instances instead of being changed in place;
                        // only Left and Right move.
                        row.Items[i] = new Word2
                        {
                            Text = word.Text,
                            Index = word.Index,
                            LineNumber = word.LineNumber,
                            Box = new BoundingBox(box.Left - outlierFilter.Reference, box.Top, box.Right - outlierFilter.Reference, box.Bottom, box.CenterX, box.CenterY)
                        };
                    }
                }
                // The page's ruled segments move by the same offset: Start for inverted segments,
                // End and Center for the others.
                foreach (Span segment in pageSegments[pageIndex])
                {
                    if (segment.IsInverted)
                    {
                        segment.Start -= outlierFilter.Reference;
                    }
                    else
                    {
                        segment.End -= outlierFilter.Reference;
                        segment.Center -= outlierFilter.Reference;
                    }
                }
            }

            // Sigma is taken at index Count/2 of the sorted values, the upper median for even
            // counts. With 4 values, index 2 is used.
            List<double> heights = context.Groups.SelectMany(LambdaCache.Instance.GetRowsIdentity).SelectMany(LambdaCache.Instance.GetRowCells).Select(LambdaCache.Instance.GetCellCenterY).OrderBy(LambdaCache.Instance.GetDoubleIdentity).ToList();
            if (heights.Count > 0)
            {
                var sigmaFilter = new SigmaFilter
                {
                    Sigma = heights[heights.Count / 2]
                };
                // Words beyond sigma are removed from each row; rows left empty are then dropped,
                // which also changes pageRows for pages after the header page.
                foreach (Group row in context.Groups.SelectMany(LambdaCache.Instance.CopyRowGroups))
                    row.Items.RemoveAll(sigmaFilter.IsBeyondSigma);

                foreach (var rows in context.Groups)
                    rows.RemoveAll(LambdaCache.Instance.IsEmptyRow);
            }

            // The set of header words lets a header-like row made only of caption words be told
            // apart from a new table's header.
            HashSet<string> headerWords = new HashSet<string>(context.Markers.SelectMany(LambdaCache.Instance.SplitFragmentWords).Where(LambdaCache.Instance.IsNonEmptyString));
            bool dataStarted = false;
            bool truncated = false;
            // Cuts the data off where a second table seems to start. Rows before the first
            // ShouldSplit row are ignored. A row that gives a date column, plus a description,
            // debit or reference column but no credit column, ends the data, unless it repeats
            // Key, has a keyword cell, or uses only header words.
            for (int groupIndex = 0; groupIndex < context.Groups.Count && !truncated; groupIndex++)
            {
                for (int rowIndex = 0; rowIndex < context.Groups[groupIndex].Count && !truncated; rowIndex++)
                {
                    Group row = context.Groups[groupIndex][rowIndex];
                    if (context.ShouldSplit(row))
                    {
                        dataStarted = true;
                        continue;
                    }
                    if (!dataStarted || context.MatchesKey(row))
                        continue;
                    if (row.Items.Any(LambdaCache.Instance.IsAnyKeywordCell))
                        continue;

                    List<Interval> fields = BuildFields(row.Items);
                    // Fewer than two fields cannot give a date column plus another column.
                    if (fields.Count < 2)
                        continue;

                    var table = new DataTable();
                    foreach (Interval field in fields)
                        table.Columns.Add();

                    table.Rows.Add(fields.Select(LambdaCache.Instance.GetFragmentValue).ToArray());
                    ColumnMap columns = DetectColumns(table, 0);
                    if (columns.DateColumn < 0 || !(columns.DescriptionColumn >= 0 || columns.DebitColumn >= 0 || columns.ReferenceColumn >= 0) || columns.CreditColumn >= 0)
                        continue;
                    if (fields.SelectMany(LambdaCache.Instance.SplitFragmentTokens).Where(LambdaCache.Instance.IsNonEmptyToken).All(headerWords.Contains))
                        continue;

                    // The matched row and everything after it on that page are removed, and all
                    // later pages are dropped.
                    context.Groups[groupIndex] = context.Groups[groupIndex].Take(rowIndex).ToList();
                    context.Groups.RemoveRange(groupIndex + 1, context.Groups.Count - groupIndex - 1);
                    truncated = true;
                }
            }

            // Only ShouldSplit rows form the coverage profile. With none, there is nothing to lay
            // out.
            List<Group> dataRows = context.Groups.SelectMany(LambdaCache.Instance.GetRowsCopy).Where(context.ShouldSplit).ToList();
            if (dataRows.Count == 0)
                return (new DataTable(), null);

            // The array length is the largest GetCellY over the data words plus 2; word spans are
            // clamped to it. Each slot counts how many data-row words cover that integer x.
            int width = (int)Math.Ceiling(dataRows.SelectMany(LambdaCache.Instance.GetRowCellsCopy).Max(LambdaCache.Instance.GetCellY)) + 2;
            int[] coverage = new int[width];
            foreach (Group row in dataRows)
            {
                foreach (Word2 word in row.Items)
                    for (int x = Math.Max(0, (int)word.Box.Left); x <= Math.Min(width - 1, (int)word.Box.Right); x++)
                        coverage[x]++;
            }

            context.Ranges = new List<(double, double)>();
            // Runs of covered x form bands. A single empty column is bridged only when the two
            // columns after it are covered. Coverage 1,1,0,1,1 gives one band (0, 4), while
            // 1,1,0,0,1 gives (0, 1) and (4, 4).
            for (int x = 0; x < width; x++)
            {
                if (coverage[x] == 0)
                    continue;
                int start = x;
                while (x + 1 < width && (coverage[x + 1] > 0 || x + 3 < width && coverage[x + 3] > 0 && coverage[x + 2] > 0))
                    x++;
                context.Ranges.Add((start, x));
            }

            {
                // Splits any band holding two or more header markers at the least covered x
                // between the first two of them, as ordered by GetFragmentScore.
                var bandFilter = new BandFilter();
                bandFilter.Bands = context;
                bandFilter.Index = 0;
                while (bandFilter.Index < bandFilter.Bands.Ranges.Count)
                {
                    var markers = bandFilter.Bands.Markers.Where(bandFilter.InBand).OrderBy(LambdaCache.Instance.GetFragmentScore).ToList();
                    if (markers.Count >= 2)
                    {
                        // The search runs from the first marker's end to the second's start,
                        // clipped to the band. When that range is empty, it runs between the
                        // markers' midpoints instead.
                        int low = (int)Math.Max(bandFilter.Bands.Ranges[bandFilter.Index].Item1, markers[0].End);
                        int high = (int)Math.Min(bandFilter.Bands.Ranges[bandFilter.Index].Item2, markers[1].Start);
                        if (high <= low)
                        {
                            low = (int)markers[0].Midpoint();
                            high = (int)markers[1].Midpoint();
                        }

                        int gap = low;
                        for (int x = low; x <= high; x++)
                        {
                            // The strict comparison keeps the leftmost x with the least coverage.
                            // For band (100, 300) with markers ending at 150 and starting at 200,
                            // a minimum at 172 gives (100, 171) and (173, 300).
                            if (coverage[x] < coverage[gap])
                                gap = x;
                        }

                        (double rangeStart, double rangeEnd) = bandFilter.Bands.Ranges[bandFilter.Index];
                        bandFilter.Bands.Ranges[bandFilter.Index] = (rangeStart, (double)(gap - 1));
                        bandFilter.Bands.Ranges.Insert(bandFilter.Index + 1, ((double)(gap + 1), rangeEnd));

                        // Stepping back rechecks the narrowed left band, so a band holding three
                        // markers is split twice.
                        bandFilter.Index--;
                    }

                    bandFilter.Index++;
                }
                // Labels run parallel to Ranges; every later insert into Ranges adds a label at
                // the same position.
                context.Labels = context.Ranges.Select(context.LabelFor).ToList();
                // Markers containing digits that overlap no band get a band of their own. Its
                // position is the number of bands for which EndsBefore holds.
                foreach (Interval marker in context.Markers.Where(LambdaCache.Instance.HasFragmentDigits).ToList())
                {
                    var overlap = new SpanOverlapChecker();
                    overlap.Span = marker;
                    if (context.Ranges.Any(overlap.Overlaps3))
                        continue;
                    int position = context.Ranges.Count(overlap.EndsBefore);
                    context.Ranges.Insert(position, (overlap.Span.Start, overlap.Span.End));
                    context.Labels.Insert(position, overlap.Span.Label);
                }
                // SplitIndex is the first numeric label. If there is none, a numeric marker that
                // overlaps no band gets a band filling the whole gap between its neighbours. With
                // neighbours (100, 180) and (260, 320) it becomes (181, 259); at either end, the
                // marker's own edge is used.
                context.SplitIndex = context.Labels.FindIndex(LambdaCache.Instance.IsNumericWord);
                if (context.SplitIndex < 0)
                {
                    var spanChecker = new SpanChecker();
                    spanChecker.Span = context.Markers.FirstOrDefault(LambdaCache.Instance.IsNumericFragment);
                    if (spanChecker.Span != null && !context.Ranges.Any(spanChecker.Overlaps4))
                    {
                        int position = context.Ranges.Count(spanChecker.EndsBefore);
                        double start = position > 0 ? context.Ranges[position - 1].Item2 + 1d : spanChecker.Span.Start;
                        double end = position < context.Ranges.Count ? context.Ranges[position].Item1 - 1d : spanChecker.Span.End;
                        context.Ranges.Insert(position, (start, end));
                        context.Labels.Insert(position, spanChecker.Span.Label);
                        context.SplitIndex = position;
                    }
                }
                // A free marker becomes a band only if a non-header row has a word spanning its
                // boundary. SplitIndex moves up when the insert lands at or before it, so it still
                // points at the same label.
                foreach (Interval marker in context.Markers.Where(context.IsFreeSegment).ToList())
                {
                    var boundaryFilter = new BoundaryFilter();
                    boundaryFilter.Context = context;
                    boundaryFilter.Boundary = marker;
                    if (!boundaryFilter.Context.Groups.SelectMany(LambdaCache.Instance.GetRowsClone).Where(boundaryFilter.Context.IsNotKey).SelectMany(LambdaCache.Instance.GetRowCellsClone).Any(boundaryFilter.SpansBoundary))
                        continue;
                    int position = boundaryFilter.Context.Ranges.Count(boundaryFilter.EndsBeforeBoundary);
                    boundaryFilter.Context.Ranges.Insert(position, (boundaryFilter.Boundary.Start, boundaryFilter.Boundary.End));
                    boundaryFilter.Context.Labels.Insert(position, boundaryFilter.Boundary.Label);
                    if (boundaryFilter.Context.SplitIndex >= position)
                        boundaryFilter.Context.SplitIndex++;
                }
                // The band nearest the first qualifying word of the first data row, or -1 when
                // there are no bands.
                context.FlaggedGroup = context.Ranges.Count > 0 ? context.NearestRangeIndex(dataRows[0].Items.First(context.IsInRangeFallback)) : -1;
                // clusters and aligned get one entry per page in Groups, even when the page yields
                // nothing, so indexes stay in step. MinGap and MaxGap carry regular row spacing
                // from earlier pages to later ones.
                var clusters = new List<List<List<Group>>>();
                var aligned = new List<bool>();
                context.MinGap = 0d;
                context.MaxGap = 0d;
                List<Group> carryOver = null;
                foreach (List<Group> groupRows in context.Groups)
                {
                    var builder = new GroupBuilder();
                    builder.Context = context;
                    builder.Clusters = new List<List<Group>>();
                    clusters.Add(builder.Clusters);
                    aligned.Add(false);
                    // Rows are cloned before AlignGroups and SplitGroups change them, so
                    // context.Groups keeps the unsplit rows for the ruled-line pass. Indices are
                    // the anchor rows that IsAlignedIndex accepts.
                    builder.Groups = groupRows.Select(LambdaCache.Instance.CloneRow).ToList();
                    builder.Context.AlignGroups(builder.Groups);
                    builder.Context.SplitGroups(builder.Groups);
                    builder.Indices = Enumerable.Range(0, builder.Groups.Count).Where(builder.IsAlignedIndex).ToList();
                    if (builder.Indices.Count == 0)
                    {
                        carryOver = null;
                        continue;
                    }

                    // Spacing is measured between non-isolated rows from the first anchor to the
                    // last. Gaps of 0.5 or less are ignored, and the rest are rounded to 0.1.
                    // BaseWidth falls back to 14 when no gap is left.
                    var candidates = Enumerable.Range(builder.Indices[0], builder.Indices[^1] - builder.Indices[0] + 1).Where(builder.IsNotIsolated).ToList();
                    var gaps = new List<double>();
                    for (int i = 0; i + 1 < candidates.Count; i++)
                    {
                        double gap = builder.Groups[candidates[i]].Total - builder.Groups[candidates[i + 1]].Total;
                        if (gap > 0.5)
                            gaps.Add(Math.Round(gap, 1));
                    }
                    builder.BaseWidth = gaps.Count > 0 ? gaps.Min() : 14d;
                    builder.MaxWidth = gaps.Where(builder.IsWideRun).DefaultIfEmpty(0d).Min();
                    // Spacing counts as regular when a wide run exists and at least two gaps are
                    // narrow runs; an extra-wide level can then replace MaxWidth.
                    bool regular = builder.MaxWidth > 0d && gaps.Count(builder.IsNarrowRun) >= 2;
                    double extraWidth = regular ? gaps.Where(builder.IsExtraWide).DefaultIfEmpty(0d).Min() : 0d;
                    if (extraWidth > 0d && builder.Indices.Count >= 2 && builder.IsSingleRunWithin(builder.BaseWidth, builder.MaxWidth, extraWidth))
                        builder.MaxWidth = extraWidth;
                    // A regular page records its widths for later pages. An irregular page borrows
                    // earlier widths when its gaps fit those levels, or when it has no gaps but
                    // HasSingleNeighborPeak holds.
                    if (regular)
                    {
                        builder.Context.MinGap = builder.BaseWidth;
                        builder.Context.MaxGap = builder.MaxWidth;
                    }
                    else
                    {
                        if (builder.Context.MaxGap > 0 && gaps.Count > 0 && gaps.All(builder.Context.IsNearPrimaryLevel) && gaps.Any(builder.Context.IsNearSecondaryLevel))
                        {
                            builder.BaseWidth = builder.Context.MinGap;
                            builder.MaxWidth = builder.Context.MaxGap;
                            regular = true;
                        }
                        else if (builder.Context.MaxGap > 0 && gaps.Count == 0 && builder.HasSingleNeighborPeak())
                        {
                            builder.BaseWidth = builder.Context.MinGap;
                            builder.MaxWidth = builder.Context.MaxGap;
                            regular = true;
                        }
                    }
                    // The threshold is the midpoint of the two levels when spacing is regular: 12
                    // and 24 give 18. Otherwise it is 1.35 × BaseWidth: 14 gives 18.9.
                    double threshold = regular ? (builder.BaseWidth + builder.MaxWidth) / 2d : builder.BaseWidth * 1.35;
                    aligned[^1] = regular;
                    builder.Flags = new bool[builder.Groups.Count];
                    foreach (int index in builder.Indices)
                        builder.Flags[index] = true;
                    // Flags spread up and down from each anchor while each step is within the
                    // threshold and the neighbour NeedsSplit. The spread stops at a row that is
                    // already flagged.
                    foreach (int index in builder.Indices)
                    {
                        for (int above = index - 1; above >= 0 && !builder.Flags[above] && builder.Groups[above].Total - builder.Groups[above + 1].Total <= threshold && builder.Context.NeedsSplit(builder.Groups[above]); above--)
                            builder.Flags[above] = true;
                        for (int below = index + 1; below < builder.Groups.Count && !builder.Flags[below] && builder.Groups[below - 1].Total - builder.Groups[below].Total <= threshold && builder.Context.NeedsSplit(builder.Groups[below]); below++)
                            builder.Flags[below] = true;
                    }
                    var flagged = Enumerable.Range(0, builder.Groups.Count).Where(builder.GetFlag).Select(builder.GetGroup).ToList();
                    builder.Pending = new List<Group>();
                    for (int i = 0; i < flagged.Count; i++)
                    {
                        // With regular spacing, a new cluster starts when the vertical step
                        // exceeds the threshold. Otherwise every flagged row is flushed on its
                        // own; the final flush emits what is left.
                        if (!regular || builder.Pending.Count > 0 && builder.Pending[^1].Total - flagged[i].Total > threshold)
                            builder.FlushPending();
                        builder.Pending.Add(flagged[i]);
                    }
                    builder.FlushPending();
                    var clusterRows = clusters.SelectMany(LambdaCache.Instance.AverageSegments).Where(LambdaCache.Instance.HasMultipleRows).ToList();
                    // Both tests need at least two multi-row clusters across all pages so far, and
                    // every one of them must pass.
                    bool firstTargets = clusterRows.Count >= 2 && clusterRows.All(builder.Context.IsFirstTargetGroup);
                    bool lastTargets = clusterRows.Count >= 2 && clusterRows.All(builder.Context.IsLastOnlyTarget);
                    var previous = clusters.Take(clusters.Count - 1).LastOrDefault(LambdaCache.Instance.GetRowsIdentity);
                    // Unnamed rows just above the first anchor go to the end of an earlier page's
                    // last cluster. The first step must exceed the threshold but stay within 1.3 ×
                    // MaxWidth, and later steps must stay within the threshold. With threshold 18
                    // and MaxWidth 24, the first step must be in (18, 31.2].
                    if (regular & firstTargets && previous != null)
                    {
                        var leading = new List<Group>();
                        for (int above = builder.Indices[0] - 1; above >= 0 && !builder.Flags[above] && builder.Context.HasUnnamedLabel(builder.Groups[above]); above--)
                        {
                            double step = builder.Groups[above].Total - builder.Groups[above + 1].Total;
                            if (above + 1 == builder.Indices[0] ? (step <= threshold || step > builder.MaxWidth * 1.3) : step > threshold)
                                break;
                            // Inserting at the front keeps the moved rows in top-to-bottom order.
                            leading.Insert(0, builder.Groups[above]);
                        }
                        if (leading.Count > 0)
                            previous[^1].AddRange(leading);
                    }
                    // Trailing rows kept from the previous page open this page's first cluster.
                    if (carryOver != null & lastTargets && builder.Clusters.Count > 0)
                        builder.Clusters[0].InsertRange(0, carryOver);
                    // Cleared each page, so trailing rows only ever reach the next page.
                    carryOver = null;
                    // Mirrors the leading-row rule below the last anchor; the rows found are held
                    // for the next page.
                    if (regular & lastTargets)
                    {
                        var trailing = new List<Group>();
                        for (int below = builder.Indices[^1] + 1; below < builder.Groups.Count && !builder.Flags[below] && builder.Context.HasUnnamedLabel(builder.Groups[below]); below++)
                        {
                            double step = builder.Groups[below - 1].Total - builder.Groups[below].Total;
                            if (below - 1 == builder.Indices[^1] ? (step <= threshold || step > builder.MaxWidth * 1.3) : step > threshold)
                                break;
                            trailing.Add(builder.Groups[below]);
                        }
                        if (trailing.Count > 0)
                            carryOver = trailing;
                    }
                }
                DataTable primary;
                DataTable alternative;
                // Words are placed into columns by their nearest band, and SplitIndex is passed
                // with the labels.
                primary = BuildDataTable(context.Labels, clusters, context.NearestRangeIndex, context.SplitIndex);
                alternative = null;
                SetStatusMessage(Resources.Messages.Fq());
                // Records, for each data row, its page index and ComputeScore, so ruled-line
                // clusters can be checked against them.
                var headerPositions = new List<(int, double)>();
                for (int g = 0; g < context.Groups.Count; g++)
                    foreach (Group row in context.Groups[g])
                        if (context.ShouldSplit(row))
                            headerPositions.Add((context.ThresholdIndex + g, ComputeScore(row)));
                // Only inverted segments from the header page onward are candidates for column
                // rules.
                var flaggedSegments = new List<(int, Span)>();
                for (int p = context.ThresholdIndex; p < pageRows.Count; p++)
                    foreach (Span segment in pageSegments[p])
                        if (segment.IsInverted)
                            flaggedSegments.Add((p, segment));
                var levels = new List<double>();
                // Nearby segments within 2 units form one cluster. A cluster is kept only if it
                // appears at 60% or more of the data rows: with 10 rows, it needs 6.
                List<List<(int, Span)>> segmentClusters = GroupNearby<(int, Span)>(flaggedSegments, LambdaCache.Instance.GetFragmentWeight, 2d);
                foreach (List<(int, Span)> cluster in segmentClusters)
                {
                    var lookup = new SegmentLookup();
                    lookup.Segments = cluster;
                    if (headerPositions.Count(lookup.HasSegmentAt) < headerPositions.Count * 0.6)
                        continue;
                    levels.Add(lookup.Segments.Average(LambdaCache.Instance.FormatRange));
                }
                // Sorted levels are paired with their neighbours to form the alternative table's
                // column intervals.
                levels.Sort();
                context.Intervals = levels.Zip(levels.Skip(1), LambdaCache.Instance.MakePair).Where(LambdaCache.Instance.GetFragmentWeight).ToList();
                // The alternative layout is built only with at least three intervals and when 90%
                // or more of the data rows fit them.
                if (context.Intervals.Count >= 3 && context.Groups.SelectMany(LambdaCache.Instance.GetRowsNormalized).Where(context.ShouldSplit).Count(context.AllBaysInInterval) >= headerPositions.Count * 0.9)
                {
                    var coverageCalc = new CoverageCalculator();
                    coverageCalc.Context = context;
                    List<string> intervalLabels = coverageCalc.Context.Intervals.Select(coverageCalc.Context.JoinMarkerNames).ToList();
                    // keywordIndex plays the part of SplitIndex for the alternative table;
                    // RangeStart and RangeEnd span the outer interval edges.
                    int keywordIndex = intervalLabels.FindIndex(LambdaCache.Instance.IsUpperKeyword);
                    coverageCalc.RangeStart = coverageCalc.Context.Intervals[0].Item1;
                    coverageCalc.RangeEnd = coverageCalc.Context.Intervals[^1].Item2;
                    var alternativeClusters = new List<List<List<Group>>>();
                    int matchedCount = 0;
                    bool replaced = false;
                    var rate = new RateContext();
                    rate.Data = coverageCalc;
                    rate.Index = 0;
                    // Each page's non-inverted segments, grouped within 1.5 and filtered for
                    // coverage, give rule positions sorted in descending order. A page is
                    // consistent when every data row maps to a non-negative, distinct position,
                    // that is, one row per gap between rules.
                    while (rate.Index < rate.Data.Context.Groups.Count)
                    {
                        var finder = new RangeFinder();
                        finder.Context = rate;
                        finder.Values = GroupNearby<Span>(pageSegments[finder.Context.Data.Context.ThresholdIndex + finder.Context.Index].Where(LambdaCache.Instance.IsSegmentUnflagged).ToList(), LambdaCache.Instance.GetSegmentLength, 1.5)
                            .Where(finder.Context.Data.HasEnoughCoverage)
                            .Select(LambdaCache.Instance.AverageSegments)
                            .OrderByDescending(LambdaCache.Instance.GetDoubleCopy)
                            .ToList();
                        List<int> positions = finder.Context.Data.Context.Groups[finder.Context.Index].Where(finder.Context.Data.Context.ShouldSplit).Select(finder.FindIndexOf).ToList();
                        bool consistent = positions.Count > 0 && positions.All(LambdaCache.Instance.IsNonNegative) && positions.Distinct().Count() == positions.Count;
                        List<List<Group>> ordered = consistent ? positions.OrderBy(LambdaCache.Instance.GetIntCopy2).Select(finder.GetMatches).ToList() : null;
                        if (consistent)
                            matchedCount++;
                        // Ruled clusters replace the primary ones only on pages whose spacing was
                        // not regular.
                        if (consistent && !aligned[finder.Context.Index])
                        {
                            clusters[finder.Context.Index] = ordered;
                            replaced = true;
                        }
                        // Pages that are not consistent keep their primary clusters in the
                        // alternative table.
                        alternativeClusters.Add(consistent ? ordered : clusters[finder.Context.Index]);
                        rate.Index++;
                    }
                    // The primary table is rebuilt only when at least one page's clusters were
                    // replaced.
                    if (replaced)
                        primary = BuildDataTable(coverageCalc.Context.Labels, clusters, coverageCalc.Context.NearestRangeIndex, coverageCalc.Context.SplitIndex);
                    alternative = BuildDataTable(intervalLabels, alternativeClusters, coverageCalc.Context.IntervalIndexOf, keywordIndex);
                    // The status reports the interval count, the interval labels, the number of
                    // consistent pages, and how many pages contain a target.
                    SetStatusMessage($"{coverageCalc.Context.Intervals.Count}{Resources.Messages.FR()}{string.Join(Resources.Messages.Fr(), intervalLabels)}{Resources.Messages.FS()}{matchedCount}{Resources.Messages.Fs()}{coverageCalc.Context.Groups.Count(coverageCalc.Context.ContainsTarget)}{Resources.Messages.FT()}");
                }
                return (primary, alternative);
            }
        }
    }
}
