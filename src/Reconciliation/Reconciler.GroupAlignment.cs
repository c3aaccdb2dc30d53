/*
 * Cleans up rows built from PDF words. AlignGroups runs five correction passes over an ordered
 * list of groups, and each pass sees the result of the one before it. A pass either moves chosen
 * words from one group into an adjacent group or merges a whole group into a neighbour, and any
 * group left empty is deleted. Every pass compares Total values against tolerances taken from
 * average cell measurements. Most passes refuse a move that would put two words into the same
 * column range. The small classes after it keep the state their predicate methods read, so those
 * methods can be handed to LINQ and list calls as delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Reconciliation
{
    public static partial class Reconciler
    {
        private sealed partial class AlignmentContext
        {
            internal void AlignGroups(List<Group> groups)
            {
                // ==============================
                // =====STEP 5(i)=CORRECTION=====
                // ==============================

                // A row without flagged items gives its other items to the nearest flagged row.

                for (int i = 0; i < groups.Count; i++)
                {
                    // Only groups with an overlap, no flagged bay and no key match are donors. The
                    // key test keeps key rows out as both donors and targets.
                    if (HasOverlap(groups[i]) && !HasFlaggedBay(groups[i]) && !MatchesKey(groups[i]))
                    {
                        // The scans give up at a key row. In that case the distance on that side
                        // below becomes double.MaxValue.
                        int above = i - 1;
                        int below = i + 1;

                        while (above >= 0 && !HasFlaggedBay(groups[above]))
                        {
                            if (MatchesKey(groups[above]))
                            {
                                break;
                            }
                            above--;
                        }
                        while (below < groups.Count && !HasFlaggedBay(groups[below]) && !MatchesKey(groups[below]))
                        {
                            below++;
                        }

                        // The subtraction order makes both distances non-negative when Total falls
                        // as the index rises. double.MaxValue stands for no flagged row found on
                        // that side.
                        double distanceAbove = above >= 0 && HasFlaggedBay(groups[above]) && !MatchesKey(groups[above]) ? groups[above].Total - groups[i].Total : double.MaxValue;
                        double distanceBelow = below < groups.Count && HasFlaggedBay(groups[below]) && !MatchesKey(groups[below]) ? groups[i].Total - groups[below].Total : double.MaxValue;

                        // Nothing moves on an exact tie. This includes the case where neither side
                        // found a flagged row and both distances are double.MaxValue.
                        if (distanceAbove != distanceBelow)
                        {
                            int target = distanceAbove < distanceBelow ? above : below;

                            if (Math.Min(distanceAbove, distanceBelow) <= 2 * groups[i].Items.Average(LambdaCache.Instance.GetCellHeight))
                            {
                                // Words in the SplitIndex column stay behind in the donor. The
                                // delegate is kept in a field and reused, so it is not rebuilt on
                                // every pass.
                                var moved = groups[i].Items.Where(NotTargetFilter ??= IsNotTarget).ToList();
                                // The move is cancelled if any moved word shares a
                                // NearestRangeIndex with a word already in the target, so a column
                                // never ends up holding two words.
                                if (!moved.Any(word => groups[target].Items.Any(other => NearestRangeIndex(other) == NearestRangeIndex(word))))
                                {
                                    groups[target].Items.AddRange(moved);
                                    groups[target].Items.Sort(LambdaCache.Instance.CompareCellY);

                                    // An emptied group is removed and i is decremented. The loop
                                    // then revisits the same position, which now holds the next
                                    // group.
                                    groups[i].Items.RemoveAll(moved.Contains);
                                    if (groups[i].Items.Count <= 0)
                                    {
                                        groups.RemoveAt(i);
                                        i--;
                                    }
                                }
                            }
                        }
                    }
                }

                // ==============================
                // =====STEP 5(ii)=CORRECTION====
                // ==============================

                // A loose row close to a flagged neighbour is merged into it.

                for (int i = 0; i < groups.Count; i++)
                {
                    // A group with no overlap may be absorbed whole by an adjacent flagged row.
                    // The rows must be closer than half the average cell size of the loose group.
                    if (!HasOverlap(groups[i]) && !MatchesKey(groups[i]))
                    {
                        double tolerance = 0.5 * groups[i].Items.Average(LambdaCache.Instance.GetCellSize);
                        // The row above is tried before the row below, so the upper neighbour wins
                        // when both qualify. DefaultIfEmpty(-1) signals that neither qualified.
                        int neighbor = new int[] { i - 1, i + 1 }
                            .Where(n => n >= 0 && n < groups.Count && HasFlaggedBay(groups[n]) && !MatchesKey(groups[n]) && Math.Abs(groups[n].Total - groups[i].Total) < tolerance)
                            .DefaultIfEmpty(-1)
                            .First();

                        // The same column-collision test as the first pass applies. After merging,
                        // the items are re-sorted by left edge and the absorbed group is dropped.
                        if (neighbor >= 0 && !groups[i].Items.Any(word => groups[neighbor].Items.Any(other => NearestRangeIndex(other) == NearestRangeIndex(word))))
                        {
                            groups[neighbor].Items.AddRange(groups[i].Items);
                            groups[neighbor].Items.Sort(LambdaCache.Instance.CompareCellLeft);

                            groups.RemoveAt(i);
                            i--;
                        }
                    }
                }

                // ==============================
                // =====STEP 5(iii)=CORRECTION===
                // ==============================

                for (int i = 0; i < groups.Count; i++)
                {
                    // A group with a split item but no matching token pulls IsCellUpper words from
                    // the nearest adjacent group. That group must have a matching token and no
                    // overlap.
                    if (HasSplitItem(groups[i]) && !HasMatchingToken(groups[i]) && !MatchesKey(groups[i]))
                    {
                        double offset = groups[i].Items.Average(LambdaCache.Instance.GetCellOffset);
                        int best = -1;
                        var bestDistance = double.MaxValue;

                        foreach (var n in new int[] { i - 1, i + 1 })
                        {
                            if (n >= 0 && n < groups.Count && !HasOverlap(groups[n]) && HasMatchingToken(groups[n]) && !MatchesKey(groups[n]))
                            {
                                var distance = Math.Abs(groups[n].Total - groups[i].Total);
                                // The limit is never below 3 units. For example, an average offset
                                // of 10 gives 8, which is raised to 3? No: 0.8 × 10 = 8 is above
                                // 3, so the limit is 8. An average offset of 2 gives 1.6, so the
                                // limit becomes 3.
                                if (distance <= Math.Max(3, 0.8 * offset))
                                {
                                    // far is the group one step further in the same direction. The
                                    // neighbour is rejected when far is a split row lying at least
                                    // as close to the neighbour as group i does, because the
                                    // neighbour then belongs to far.
                                    var far = n + (n - i);
                                    if (far < 0 || far >= groups.Count || !ShouldSplit(groups[far]) || !(Math.Abs(groups[far].Total - groups[n].Total) <= distance))
                                    {
                                        // The strict comparison keeps the upper neighbour on a
                                        // tie, because i - 1 is checked first.
                                        if (distance < bestDistance)
                                        {
                                            bestDistance = distance;
                                            best = n;
                                        }
                                    }
                                }
                            }
                        }

                        if (best >= 0)
                        {
                            var moved = groups[best].Items.Where(LambdaCache.Instance.IsCellUpper).ToList();

                            groups[i].Items.AddRange(moved);
                            groups[i].Items.Sort(LambdaCache.Instance.CompareCellOrder);

                            groups[best].Items.RemoveAll(moved.Contains);
                            // If the donor empties it is removed. i is decremented only when the
                            // donor sat before i, so i keeps pointing at the same group.
                            if (groups[best].Items.Count <= 0)
                            {
                                groups.RemoveAt(best);
                                if (best < i)
                                    i--;
                            }
                        }
                    }
                }

                // The fourth and fifth passes compare columns against this label's index, so both
                // are skipped when no label contains the query keyword.
                int labelIndex = Labels.FindIndex(LambdaCache.Instance.ContainsQueryKeyword);
                if (labelIndex < 0)
                {
                    return;
                }

                // ==============================
                // =====STEP 5(iv)=CORRECTION====
                // ==============================

                for (int i = 0; i < groups.Count; i++)
                {
                    // An overlap row with no word in the label column can absorb adjacent rows
                    // whose words all lie in the label column. The merge happens only if at least
                    // one of those rows holds a code cell.
                    if (HasOverlap(groups[i]) && !MatchesKey(groups[i]))
                    {
                        if (!groups[i].Items.Any(word => NearestRangeIndex(word) == labelIndex))
                        {
                            double depth = groups[i].Items.Average(LambdaCache.Instance.GetCellDepth);
                            var neighbors = new List<int>();

                            foreach (var n in new int[] { i - 1, i + 1 })
                            {
                                // Empty neighbours are excluded here. Without this, the All-style
                                // test below would pass on them vacuously.
                                if (n >= 0 && n < groups.Count && !HasOverlap(groups[n]) && !MatchesKey(groups[n]) && groups[n].Items.Count != 0)
                                {
                                    if (!groups[n].Items.Any(word => NearestRangeIndex(word) != labelIndex))
                                    {
                                        var distance = Math.Abs(groups[n].Total - groups[i].Total);
                                        // Up to both neighbours can qualify. They are collected
                                        // rather than ranked, and every one of them is merged.
                                        if (distance <= Math.Max(3, 1.1 * depth))
                                        {
                                            var far = n + (n - i);
                                            if (far < 0 || far >= groups.Count || !HasOverlap(groups[far]) || !(Math.Abs(groups[far].Total - groups[n].Total) <= distance))
                                            {
                                                neighbors.Add(n);
                                            }
                                        }
                                    }
                                }
                            }

                            if (neighbors.Any(n => groups[n].Items.Any(LambdaCache.Instance.IsCellCode)))
                            {
                                foreach (var n in neighbors)
                                {
                                    groups[i].Items.AddRange(groups[n].Items);
                                }
                                groups[i].Items.Sort(LambdaCache.Instance.CompareCellSpan);

                                // Removal goes in descending order of the GetIntCopy key. With the
                                // index as key, i = 5 and neighbours 4 and 6 remove 6 first, then
                                // 4, and i steps once to 4. Removing 4 first would shift 6 out of
                                // place.
                                foreach (var n in neighbors.OrderByDescending(LambdaCache.Instance.GetIntCopy))
                                {
                                    groups.RemoveAt(n);
                                    if (n < i)
                                        i--;
                                }
                            }
                        }
                    }
                }

                // ==============================
                // =====STEP 5(v)=CORRECTION=====
                // ==============================

                for (int i = 0; i < groups.Count; i++)
                {
                    if (HasOverlap(groups[i]) && !MatchesKey(groups[i]))
                    {
                        // The fifth pass needs at least one digit cell, and every digit cell must
                        // sit in the label column.
                        var digits = groups[i].Items.Where(LambdaCache.Instance.IsCellDigit).ToList();
                        if (digits.Count != 0 && !digits.Any(word => NearestRangeIndex(word) != labelIndex))
                        {
                            double right = groups[i].Items.Average(LambdaCache.Instance.GetCellRight);
                            int best = -1;
                            var bestDistance = double.MaxValue;

                            foreach (var n in new int[] { i - 1, i + 1 })
                            {
                                if (n >= 0 && n < groups.Count && !HasOverlap(groups[n]) && !MatchesKey(groups[n]))
                                {
                                    var numbers = groups[n].Items.Where(LambdaCache.Instance.IsCellNumeric).ToList();
                                    // The donor must hold exactly one numeric cell, and that cell
                                    // must lie outside the label column.
                                    if (numbers.Count == 1 && NearestRangeIndex(numbers[0]) != labelIndex)
                                    {
                                        var distance = Math.Abs(groups[n].Total - groups[i].Total);
                                        // The tolerance is the larger of 3 and the average
                                        // GetCellRight value of group i.
                                        if (distance <= Math.Max(3, right))
                                        {
                                            var far = n + (n - i);
                                            if (far < 0 || far >= groups.Count || !HasOverlap(groups[far]) || !(Math.Abs(groups[far].Total - groups[n].Total) <= distance))
                                            {
                                                if (distance < bestDistance)
                                                {
                                                    bestDistance = distance;
                                                    best = n;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            if (best >= 0)
                            {
                                // Only IsCellHeaderMark words move. The donor keeps the rest,
                                // including its numeric cell, unless that cell is itself a header
                                // mark.
                                var moved = groups[best].Items.Where(LambdaCache.Instance.IsCellHeaderMark).ToList();

                                groups[i].Items.AddRange(moved);
                                groups[i].Items.Sort(LambdaCache.Instance.CompareCellX);

                                groups[best].Items.RemoveAll(moved.Contains);
                                if (groups[best].Items.Count <= 0)
                                {
                                    groups.RemoveAt(best);
                                    if (best < i)
                                        i--;
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// True when any word is a measurement lying in the FlaggedGroup column.
            /// </summary>
            internal bool HasFlaggedBay(Group group)
            {
                return group.Items.Any(IsFlaggedOther);
            }

            internal bool IsFlaggedOther(Word2 word)
            {
                return IsMeasurement(word.Text) && NearestRangeIndex(word) == FlaggedGroup;
            }

            internal bool IsNotTarget(Word2 word)
            {
                return !(NearestRangeIndex(word) == SplitIndex);
            }

            internal bool IsTarget(Word2 word)
            {
                return NearestRangeIndex(word) == SplitIndex;
            }

            /// <summary>
            /// Within 1 unit of either gap level. For example, with MinGap 12 and MaxGap 24, a
            /// value of 13 matches here but not in IsNearSecondaryLevel. A value of 23.5 matches in
            /// both.
            /// </summary>
            internal bool IsNearPrimaryLevel(double value)
            {
                return Math.Abs(value - MinGap) <= 1 || Math.Abs(value - MaxGap) <= 1;
            }

            internal bool IsNearSecondaryLevel(double value)
            {
                return Math.Abs(value - MaxGap) <= 1;
            }

            /// <summary>
            /// Only groups that need a split are checked. Their raw cell texts are joined with the
            /// Resources.Messages.t() separator, and the group counts as unnamed when the joined
            /// text is not a summary label.
            /// </summary>
            internal bool HasUnnamedLabel(Group group)
            {
                if (NeedsSplit(group))
                    return !IsSummaryLabel(string.Join(Resources.Messages.t(), group.Items.Select(LambdaCache.Instance.GetCellRaw)));

                return false;
            }

            /// <summary>
            /// Reads groups[0], so the list must not be empty.
            /// </summary>
            internal bool IsFirstTargetGroup(List<Group> groups)
            {
                return HasSplitItem(groups[0]);
            }

            /// <summary>
            /// A one-group list always gives false, because the first and last group are then the
            /// same group.
            /// </summary>
            internal bool IsLastOnlyTarget(List<Group> groups)
            {
                return HasSplitItem(groups[groups.Count - 1]) && !HasSplitItem(groups[0]);
            }

            /// <summary>
            /// The word's horizontal centre is tested against each interval, with both ends
            /// inclusive. The first hit wins when intervals overlap. For example, Left 100 and
            /// Right 140 give 120, which falls in (115, 160) but not in (90, 110).
            /// </summary>
            internal int IntervalIndexOf(Word2 word)
            {
                var center = (word.Box.Left + word.Box.Right) / 2;

                for (int i = 0; i < Intervals.Count; i++)
                {
                    if (center >= Intervals[i].Item1 && center <= Intervals[i].Item2)
                        return i;
                }

                return -1;
            }

            internal bool AllBaysInInterval(Group group)
            {
                // An empty group passes, because All is true on an empty sequence.
                return group.Items.All(InIntervalFilter ??= InAnyInterval);
            }

            internal bool InAnyInterval(Word2 word)
            {
                return IntervalIndexOf(word) >= 0;
            }

            /// <summary>
            /// Selects markers whose midpoint lies inside the range, ends included, and joins their
            /// text.
            /// </summary>
            internal string JoinMarkerNames((double, double) range)
            {
                return string.Join(Resources.Messages.t(), Markers.Where(marker => marker.Midpoint() >= range.Item1 && marker.Midpoint() <= range.Item2).Select(LambdaCache.Instance.GetFragmentTextValue));
            }

            internal bool ContainsTarget(List<Group> groups)
            {
                return groups.Any(ShouldSplit);
            }
        }

        /// <summary>
        /// Holds one bounding box so that IsInWindow can serve as a word filter.
        /// </summary>
        private sealed class WindowFilter
        {
            public BoundingBox Window;

            internal bool IsInWindow(Word2 word)
            {
                // Each of the four edges is compared with the window's matching edge using 1 unit
                // of slack. A word that sticks out by a fraction still passes. Blank words never
                // pass.
                return !string.IsNullOrWhiteSpace(word.Text)
                    && word.Box.Top >= Window.Top - 1
                    && word.Box.Bottom <= Window.Bottom + 1
                    && word.Box.Left >= Window.Left - 1
                    && word.Box.Right <= Window.Right + 1;
            }
        }

        /// <summary>
        /// Pairs a boundary interval with the context so that SpansBoundary can test words against
        /// both.
        /// </summary>
        private sealed class BoundaryFilter
        {
            public Interval Boundary;
            public AlignmentContext Context;

            internal bool SpansBoundary(Word2 word)
            {
                // The word must overlap the boundary strictly, not just touch it. It must also
                // touch none of the context's ranges, and here touching counts because the
                // comparisons are inclusive.
                return word.Box.Left < Boundary.End
                    && word.Box.Right > Boundary.Start
                    && !Context.Ranges.Any(range => word.Box.Left <= range.Item2 && word.Box.Right >= range.Item1);
            }

            internal bool EndsBeforeBoundary((double, double) range)
            {
                return range.Item2 < Boundary.Start;
            }
        }

        /// <summary>
        /// Holds the reference width, index list and tolerance read by its gap predicates.
        /// </summary>
        private sealed class GapSplitter
        {
            public List<Group> Groups;
            public double ReferenceWidth;
            public List<int> Indices;
            public double Tolerance;
            public AlignmentContext Context;

            internal bool IsTargetIndex(int index)
            {
                return Context.ShouldSplit(Groups[index]);
            }

            internal bool IsWideGap(double gap)
            {
                // Between 1.1 and 1.15 times the reference width a gap is neither wide nor narrow.
                // For example, with a width of 20, 22 is narrow, 22.5 is neither and 23.5 is wide.
                return gap > ReferenceWidth * 1.15;
            }

            internal bool IsNarrowGap(double gap)
            {
                return gap <= ReferenceWidth * 1.1;
            }

            internal bool HasNearbyIndex(int index)
            {
                // True when any listed group's Total lies within Tolerance of the given group's
                // Total.
                return Indices.Any(other => Math.Abs(Groups[other].Total - Groups[index].Total) <= Tolerance);
            }
        }

        private sealed class CenterDistance
        {
            public double Center;

            /// <summary>
            /// Gives how far an interval's midpoint lies from Center.
            /// </summary>
            internal double DistanceFromCenter(Interval interval)
            {
                return Math.Abs(interval.Midpoint() - Center);
            }
        }

        /// <summary>
        /// Holds the groups, width limits, selected indices, flags and the pending and cluster
        /// lists shared by the methods below.
        /// </summary>
        private sealed class GroupBuilder
        {
            public List<Group> Groups;
            public double BaseWidth;
            public double MaxWidth;
            public List<int> Indices;
            public bool[] Flags;
            /// <summary>
            /// Groups waiting to be assigned to Clusters. FlushPending empties this list.
            /// </summary>
            public List<Group> Pending;
            public List<List<Group>> Clusters;
            public AlignmentContext Context;

            internal bool IsAlignedIndex(int index)
            {
                return Context.ShouldSplit(Groups[index]);
            }

            /// <summary>
            /// True for a split row with no word in the SplitIndex column that sits between two
            /// rows needing a split, where the gaps above and below differ by at most 1. For
            /// example, Totals 100, 88 and 76.5 give gaps of 12 and 11.5, so it returns true.
            /// </summary>
            internal bool IsIsolatedPeak(int index)
            {
                if (Context.SplitIndex >= 0 && index > 0 && index + 1 < Groups.Count && Context.ShouldSplit(Groups[index]))
                {
                    if (!Groups[index].Items.Any(Context.IsTarget) && Context.NeedsSplit(Groups[index - 1]) && Context.NeedsSplit(Groups[index + 1]))
                    {
                        return Math.Abs(Groups[index - 1].Total - Groups[index].Total - (Groups[index].Total - Groups[index + 1].Total)) <= 1;
                    }
                }
                return false;
            }

            internal bool IsNotIsolated(int index)
            {
                return !IsIsolatedPeak(index);
            }

            internal bool IsWideRun(double width)
            {
                return width > BaseWidth * 1.15;
            }

            internal bool IsNarrowRun(double width)
            {
                return width <= BaseWidth * 1.1;
            }

            internal bool IsExtraWide(double width)
            {
                // Compared against MaxWidth, not BaseWidth, so it uses its own scale.
                return width >= MaxWidth * 1.5;
            }

            /// <summary>
            /// Indices must be non-empty and are read as ascending, because the span runs from the
            /// first entry to the last. With baseGap 12, nearGap 14 and farGap 30, the limits are
            /// 13 and 21.
            /// </summary>
            internal bool IsSingleRunWithin(double baseGap, double nearGap, double farGap)
            {
                double nearLimit = (baseGap + nearGap) / 2;
                double farLimit = (baseGap + farGap) / 2;
                int first = Indices[0];
                int last = Indices[Indices.Count - 1];
                int count = 0;

                // Any gap above farLimit closes a run. Each run, including the last one, must
                // contain exactly one split row, or the method returns false.
                for (int i = first; i <= last; i++)
                {
                    if (i > first && Groups[i - 1].Total - Groups[i].Total > farLimit)
                    {
                        if (count != 1)
                            return false;
                        count = 0;
                    }
                    if (Context.ShouldSplit(Groups[i]))
                        count++;
                }

                if (count != 1)
                    return false;

                var visited = new bool[Groups.Count];
                // From each index, the walk spreads up and down through adjacent rows that need a
                // split and are at most nearLimit apart. It stops at rows already reached.
                foreach (int index in Indices)
                {
                    visited[index] = true;
                    for (int i = index - 1; i >= first && !visited[i] && Groups[i].Total - Groups[i + 1].Total <= nearLimit && Context.NeedsSplit(Groups[i]); i--)
                    {
                        visited[i] = true;
                    }
                    for (int i = index + 1; i <= last && !visited[i] && Groups[i - 1].Total - Groups[i].Total <= nearLimit && Context.NeedsSplit(Groups[i]); i++)
                    {
                        visited[i] = true;
                    }
                }

                // The result is true only if some row that needs a split could not be reached by
                // close gaps from any index.
                return Enumerable.Range(first, last - first + 1).Any(i => !visited[i] && Context.NeedsSplit(Groups[i]));
            }

            /// <summary>
            /// Requires exactly one index. A neighbour needing a split sets found when its gap is
            /// within 1 of MinGap. Any other gap below MaxGap - 1 rejects at once, and larger gaps
            /// are ignored. With MinGap 12 and MaxGap 24, gaps of 12.5 and 30 pass, but 12.5 and 18
            /// fail.
            /// </summary>
            internal bool HasSingleNeighborPeak()
            {
                if (Indices.Count != 1)
                    return false;

                int index = Indices[0];
                bool found = false;
                foreach (int neighbor in new int[] { index - 1, index + 1 })
                {
                    if (neighbor >= 0 && neighbor < Groups.Count && Context.NeedsSplit(Groups[neighbor]))
                    {
                        double distance = Math.Abs(Groups[neighbor].Total - Groups[index].Total);
                        if (Math.Abs(distance - Context.MinGap) <= 1)
                            found = true;
                        else if (distance < Context.MaxGap - 1)
                            return false;
                    }
                }
                return found;
            }

            internal bool GetFlag(int index)
            {
                return Flags[index];
            }

            internal Group GetGroup(int index)
            {
                return Groups[index];
            }

            /// <summary>
            /// A new cluster always starts for the first pending group. Later groups join the
            /// current cluster unless both they and that cluster hold a split item, so each cluster
            /// built here has at most one split-item group.
            /// </summary>
            internal void FlushPending()
            {
                if (Pending.Count == 0)
                    return;

                foreach (var group in Pending)
                {
                    if (Clusters.Count == 0
                        || ReferenceEquals(group, Pending[0])
                        || (Context.HasSplitItem(group) && Clusters[Clusters.Count - 1].Any(Context.HasSplitItem)))
                    {
                        Clusters.Add(new List<Group>());
                    }
                    Clusters[Clusters.Count - 1].Add(group);
                }
                Pending.Clear();
            }
        }

        private sealed class SegmentLookup
        {
            public List<(int, Span)> Segments;

            /// <summary>
            /// Matches a segment with the same integer key whose window from End - 1 up to Center +
            /// 1 contains the point's value.
            /// </summary>
            internal bool HasSegmentAt((int, double) point)
            {
                return Segments.Any(segment => segment.Item1 == point.Item1 && segment.Item2.End - 1 <= point.Item2 && point.Item2 <= segment.Item2.Center + 1);
            }
        }

        /// <summary>
        /// Measures how much of the span from RangeStart to RangeEnd the given spans cover
        /// together.
        /// </summary>
        private sealed class CoverageCalculator
        {
            public double RangeStart;
            public double RangeEnd;
            public AlignmentContext Context;
            public Func<Span, (double, double)> ToRange;
            public Func<List<Span>, bool> CoverageCheck;

            /// <summary>
            /// This is a sweep over ranges ordered by the GetPairFirst key. The cursor starts at
            /// RangeStart, ranges ending at or before it add nothing, and overlaps are counted
            /// once. For example, (0,10), (5,15) and (20,25) add 10, 5 and 5, giving 20.
            /// </summary>
            internal double MeasureCoverage(List<Span> spans)
            {
                double covered = 0;
                double cursor = RangeStart;
                foreach (var range in spans.Select(ToRange ??= ToClampedRange).Where(LambdaCache.Instance.FormatRange).OrderBy(LambdaCache.Instance.GetPairFirst))
                {
                    if (!(range.Item2 <= cursor))
                    {
                        covered += range.Item2 - Math.Max(range.Item1, cursor);
                        cursor = range.Item2;
                    }
                }
                return covered;
            }

            /// <summary>
            /// Each span is limited to the measured range, using its End as the start and its
            /// Center as the end.
            /// </summary>
            internal (double, double) ToClampedRange(Span span)
            {
                return (Math.Max(span.End, RangeStart), Math.Min(span.Center, RangeEnd));
            }

            /// <summary>
            /// With RangeStart 0 and RangeEnd 40, the spans must cover at least 20 units.
            /// </summary>
            internal bool HasEnoughCoverage(List<Span> spans)
            {
                return MeasureCoverage(spans) >= (RangeEnd - RangeStart) * 0.5;
            }
        }
    }
}
