/*
 * Builds per-day holding series for a set of items. It fetches a stock summary, a group list,
 * balance snapshots and month-sliced vouchers as text through PageFetcher, then pulls values out
 * with regular expressions and CacheStore helpers. BuildValuationReport drives the flow and
 * resolves voucher types through an alias map. BuildReportFromRows then produces one series per
 * item, and two ApplyCumulativeSeries overloads add series per item and lot, and per item, lot and
 * tag, to the same report. Each series starts from an opening balance, adds signed daily
 * movements, is pulled toward the reported closing and becomes a reverse running minimum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Reconciliation;
using WebHost;

namespace Reporting2
{
    /// <summary>
    /// Holds no mutable static state: the only static fields are the two separator constants, two
    /// read-only type sets and two regexes built once when the type loads.
    /// </summary>
    public static class PortfolioReportBuilder
    {
        /// <summary>
        /// Key separator searched by HasUnitSeparator, by GetSymbolPart and by the item-lot split
        /// in ComputeDailySeriesByKey, which all take the text before its first occurrence as the
        /// item name.
        /// </summary>
        private const char UnitSeparator = '\u001F';
        /// <summary>
        /// Only read by HasRecordSeparator.
        /// </summary>
        private const char RecordSeparator = '\u001E';

        /// <summary>
        /// Builds the item-and-lot key. The item is trimmed, with null mapped to Messages.s(), and
        /// Messages.dC() sits between item and lot. The lot goes through NormalizeText, so blank
        /// and whitespace lots share one key. SumForLot normalizes snapshot lots the same way, so
        /// both sides must keep using NormalizeText.
        /// </summary>
        public static string JoinKey(string symbol, string lot)
        {
            return (symbol ?? Resources.Messages.s()).Trim() + Resources.Messages.dC() + NormalizeText(lot);
        }

        /// <summary>
        /// Returns false for null rather than throwing.
        /// </summary>
        public static bool HasUnitSeparator(string value)
        {
            return value != null && value.IndexOf(UnitSeparator) >= 0;
        }

        /// <summary>
        /// Extends JoinKey with a tag passed through CleanText, joined by Messages.aYv(), so
        /// control characters in a tag cannot change the key. Example: the tag " A\tB " loses the
        /// tab and the outer spaces and becomes "AB".
        /// </summary>
        public static string JoinCompositeKey(string symbol, string lot, string tag)
        {
            return JoinKey(symbol, lot) + Resources.Messages.aYv() + CleanText(tag);
        }

        public static bool HasRecordSeparator(string value)
        {
            return value != null && value.IndexOf(RecordSeparator) >= 0;
        }

        /// <summary>
        /// Drops every control character and then trims. If nothing remains, including for null
        /// input, it returns Messages.WP() instead, so all blank tags collapse to that one value.
        /// </summary>
        public static string CleanText(string value)
        {
            var sb = new System.Text.StringBuilder();
            var src = value ?? Resources.Messages.s();
            for (var i = 0; i < src.Length; i++)
            {
                var c = src[i];
                if (!char.IsControl(c)) sb.Append(c);
            }
            var cleaned = sb.ToString().Trim();
            return cleaned.Length == 0 ? Resources.Messages.WP() : cleaned;
        }

        /// <summary>
        /// Null, empty and whitespace-only lots all map to Messages.Wp(). Other text is only
        /// trimmed, so its case is kept and key matching relies on the case-insensitive comparers.
        /// </summary>
        public static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? Resources.Messages.Wp() : value.Trim();
        }

        /// <summary>
        /// True only for a kind in DispatchLedgerKinds on a voucher that has a reconciled leg. Only
        /// amh() and amI() appear in both type sets, so these are the only ApostilleLedgerKinds
        /// entries that can pass the skip in the series builders.
        /// </summary>
        private static bool IsReturnFlagged(string kind, bool reconciled)
        {
            return reconciled && DispatchLedgerKinds.Contains(kind);
        }

        /// <summary>
        /// Dispatch kinds keep the full quantity; every other kind has the deduction subtracted.
        /// Example: quantity 10 and commission 1.5 give 10 for a dispatch kind and 8.5 otherwise.
        /// </summary>
        private static double NetQuantity(string kind, double quantity, double deduction)
        {
            return DispatchLedgerKinds.Contains(kind) ? quantity : quantity - deduction;
        }

        /// <summary>
        /// A missing flag counts as false, so a Flags list shorter than Allocations never throws.
        /// </summary>
        private static bool IsFlagged(TradeLine leg, int index)
        {
            return index < leg.Flags.Count && leg.Flags[index];
        }

        /// <summary>
        /// Uses ordinal ==, so unlike the two type sets this test is case-sensitive. Callers pass
        /// the lower-cased kind.
        /// </summary>
        private static bool IsMarkerType(string kind)
        {
            return kind == Resources.Messages.amL();
        }

        /// <summary>
        /// Moves the end of a cumulative series onto the reported closing. The gap d is delta minus
        /// the last value, and it is added from one marker day onward: the earliest marker day when
        /// the series ends too high, the latest when it ends too low. Example: bal [10, 12, 15],
        /// delta 13 and idxs [1, 2] give d = -2 and start 1, so bal becomes [10, 10, 13]. A gap
        /// within 0.0005, an empty array or a key with no marker days leaves bal unchanged.
        /// </summary>
        private static void ApplyClosingCorrection(double[] bal, double delta, List<int> idxs)
        {
            if (idxs == null || idxs.Count == 0 || bal.Length == 0)
                return;
            var d = delta - bal[bal.Length - 1];
            if (Math.Abs(d) <= 0.0005)
                return;
            int from = d < 0 ? idxs.Min() : idxs.Max();
            for (int i = from; i < bal.Length; i++) bal[i] += d;
        }

        /// <summary>
        /// These are substring tests, so any kind containing one of the three markers counts as
        /// outward. SignedQuantity runs this test first, so a kind matching both tests is treated
        /// as outward.
        /// </summary>
        private static bool IsOutwardType(string p)
        {
            return p.Contains(Resources.Messages.qQ()) || p.Contains(Resources.Messages.aYW()) || p.Contains(Resources.Messages.aYw());
        }

        /// <summary>
        /// Consulted only after IsOutwardType has failed.
        /// </summary>
        private static bool IsInwardType(string p)
        {
            return p.Contains(Resources.Messages.qr());
        }

        /// <summary>
        /// Normalizes the inputs, issues every server request in a fixed order, and hands the
        /// parsed data to the three series passes. The cancellation token is checked between
        /// requests, and progress goes through the optional callback. An empty or error response
        /// throws from EnsureValidResponse.
        /// </summary>
        public static ValuationReport BuildValuationReport(string company, IEnumerable<string> symbols, DateTime from, DateTime to, Action<string> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Requested items are trimmed, blanks are dropped and duplicates merge
            // case-insensitively. Every later filter on item names goes through this set.
            var opening_set = new HashSet<string>((from o in symbols ?? Enumerable.Empty<string>()
                                                   where !string.IsNullOrWhiteSpace(o)
                                                   select (o ?? string.Empty).Trim()), StringComparer.OrdinalIgnoreCase);
            from = from.Date;
            to = to.Date;
            // A reversed range is swapped rather than rejected, so from is always the earlier day.
            if (to < from)
            {
                var tmp = to;
                to = from;
                from = tmp;
            }

            // With no usable items no request is made. The empty report still carries both dates,
            // so DayCount stays valid.
            if (opening_set.Count == 0)
            {
                var emptyResult = new ValuationReport();
                emptyResult.FromDate = from;
                emptyResult.ToDate = to;
                return emptyResult;
            }

            // full_end ends the fetched window and every computed series; DataRefresher.GetRangeEnd receives
            // the later of to and today. Series that run longer than the report are cut to its day
            // count afterwards.
            var full_end = DataRefresher.GetRangeEnd(to > DateTime.Today ? to : DateTime.Today, company);
            if (progress != null)
                progress(Resources.Messages.aYX());

            var inze_xml_opening = PageFetcher.GetPage(BuildStockSummaryRequest(company, from, full_end));
            EnsureValidResponse(inze_xml_opening, Resources.Messages.aYx());
            // Keeps the first summary entry per requested item name. An item the summary does not
            // return gets no entry in items_map and therefore no series in any pass.
            var stockItemIndex = CacheStore.ParseObservations(inze_xml_opening).Where(item => opening_set.Contains(item.ProfileName)).GroupBy(item => item.ProfileName, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            cancellationToken.ThrowIfCancellationRequested();
            if (progress != null)
                progress(Resources.Messages.aYY());

            var reportry_xml_xren = PageFetcher.GetPage(BuildGroupRequest(company));
            EnsureValidResponse(reportry_xml_xren, Resources.Messages.aYy());
            var alias_name_map = BuildAliasMap(CacheStore.ParseEntries3(reportry_xml_xren));
            cancellationToken.ThrowIfCancellationRequested();
            if (progress != null)
                progress(Resources.Messages.aYZ());

            // Balances as of the day before from are the starting point, because daily movements
            // are added from the day from itself. The call returns one snapshot parsed two ways:
            // by item and lot, and by item, lot and tag.
            var tillDayOpenBal_t = LoadOpenCloseAmounts(company, from.AddDays(-1.0), opening_set);
            var godownOpenGqtyLot = tillDayOpenBal_t.Item1;
            var Openglot = tillDayOpenBal_t.Item2;
            cancellationToken.ThrowIfCancellationRequested();

            // Closing snapshot at full_end; each series' last day is pulled onto these values.
            var closing_till_today_t = LoadOpenCloseAmounts(company, full_end, opening_set);
            var godownCloseBakiLot = closing_till_today_t.Item1;
            var lotCloseBakiLot = closing_till_today_t.Item2;
            var vouchers = new List<TradeRecord>();
            // Vouchers are fetched one month slice at a time. The first and last slices are
            // clipped so that none reaches before from or past full_end.
            var range_gaps = CacheStore.SplitByMonth(from, full_end);
            for (var i = 0; i < range_gaps.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var (start_day, end_day) = range_gaps[i];
                if (start_day < from) start_day = from;
                if (end_day > full_end) end_day = full_end;

                if (progress != null)
                    progress(Resources.Messages.aYz() + start_day.ToString(Resources.Messages.sC()) + Resources.Messages.Gg() + (i + 1).ToString() + Resources.Messages.Fs() + range_gaps.Count.ToString() + Resources.Messages.ayA());
                var range_xml = PageFetcher.GetPage(BuildVoucherRequest(company, start_day, end_day));
                EnsureValidResponse(range_xml, Resources.Messages.aya() + start_day.ToString(Resources.Messages.sC()));
                // Only vouchers with at least one leg for a requested item are kept. Legs for
                // other items stay inside the voucher and are skipped later by the positions
                // check.
                vouchers.AddRange(ParseTransactions(range_xml).Where(v => v.Legs.Any(leg => opening_set.Contains(leg.Name))));
            }
            // For each item the tuple holds the summary LineSpacing as the opening and MarginLeft
            // as the closing. The third value is HeaderText, else TemplateName, else Messages.s(),
            // and is stored in Currencies. The lot passes compare their lot totals against the
            // first two values.
            var items_map = stockItemIndex.ToDictionary(kv => kv.Key, kv => (kv.Value.LineSpacing, kv.Value.MarginLeft, (kv.Value.HeaderText ?? kv.Value.TemplateName) ?? Resources.Messages.s()), StringComparer.OrdinalIgnoreCase);
            // The item-level pass must run first, because it creates the report and fixes FromDate
            // and DayCount, which both later passes read.
            var res = BuildReportFromRows(from, to, full_end, items_map, alias_name_map, vouchers.Select(ToRecordDetails));
            // The tuple-keyed snapshots resolve to the item-and-lot overload, and the string-keyed
            // ones to the item, lot and tag overload. Both add their keys to the same DailySeries.
            ApplyCumulativeSeries(res, full_end, items_map, godownOpenGqtyLot, godownCloseBakiLot, alias_name_map, vouchers);
            ApplyCumulativeSeries(res, full_end, items_map, Openglot, lotCloseBakiLot, alias_name_map, vouchers);
            return res;
        }

        /// <summary>
        /// Copies a parsed voucher into CacheStore.RecordDetails for BuildReportFromRows. The
        /// voucher flags and each leg's name, quantity, amount, reconciled value and commission
        /// move field for field into the target's differently named properties.
        /// </summary>
        private static CacheStore.RecordDetails ToRecordDetails(TradeRecord record)
        {
            var item = new CacheStore.RecordDetails();
            item.Street = record.Date;
            item.City = record.VoucherType;
            item.IsOnline = record.IsCancelled;
            item.IsRemote = record.IsDeleted;
            item.IsOpen = record.IsPending;
            var res = item;
            foreach (var src in record.Legs)
            {
                var list = res.Payments;
                var payment = new CacheStore.Payment();
                payment.PayerName = src.Name;
                payment.Amount = src.Quantity;
                payment.Total = src.Amount;
                payment.IsPaid = src.Reconciled;
                payment.Surcharge = src.Commission;
                list.Add(payment);
            }
            return res;
        }

        /// <summary>
        /// Gives a quantity its sign. Outward kinds are always negative and inward kinds always
        /// positive. For other kinds an explicit direction decides; without one, a negative amount
        /// makes the quantity positive. Example: a kind matching neither test, val 4 and amount
        /// -250 give +4 when direction is null, and -4 when direction is false.
        /// </summary>
        private static double SignedQuantity(string kind, double val, double amount, bool? direction = null)
        {
            if (IsOutwardType(kind))
                return -val;
            if (IsInwardType(kind))
                return val;
            if (!direction.HasValue)
            {
                return amount < 0 ? val : -val;
            }

            return direction.Value ? val : -val;
        }

        /// <summary>
        /// True when any leg carries a reconciled value, whether true or false.
        /// </summary>
        private static bool HasReconciledLeg(TradeRecord record)
        {
            return record.Legs.Any(p => p.Reconciled.HasValue);
        }

        /// <summary>
        /// Looks the raw name up in the alias map and keeps the raw name when it is absent. The
        /// result is lower-cased so IsMarkerType's exact compare sees one case. A null name or a
        /// null map is tolerated.
        /// </summary>
        private static string ResolveVoucherType(Dictionary<string, string> aliases, string name)
        {
            var key = name ?? Resources.Messages.s();
            var mapped = aliases != null && aliases.TryGetValue(key, out var v) ? v : name;
            return (mapped ?? Resources.Messages.s()).ToLowerInvariant();
        }

        /// <summary>
        /// Fits the item-and-lot series to the report. Each series becomes a reverse running
        /// minimum, so every day shows the lowest holding from that day to end. It is then cut or
        /// padded to DayCount by repeating the last day. Example: [5, 3, 4, 6] becomes [3, 3, 4,
        /// 6], and with DayCount 6 the report gets [3, 3, 4, 6, 6, 6].
        /// </summary>
        internal static void ApplyCumulativeSeries(ValuationReport report, DateTime end, Dictionary<string, (double, double, string)> positions, Dictionary<(string, string), double> openG, Dictionary<(string, string), double> closeG, Dictionary<string, string> aliases, IEnumerable<TradeRecord> records)
        {
            var series = ComputeDailySeriesByKey(report.FromDate, end, positions, openG, closeG, aliases, records);
            // count spans from to end and matches each computed series; count2 spans only to
            // ToDate.
            int count = (end.Date - report.FromDate.Date).Days + 1;
            int count2 = report.DayCount;
            foreach (var item in series)
            {
                var key = item.Key;
                var val2 = item.Value;
                var runningRev = new double[count];
                double min = double.MaxValue;
                for (int num = count - 1; num >= 0; num--)
                {
                    min = Math.Min(min, val2[num]);
                    runningRev[num] = min;
                }
                var array2 = new double[count2];
                for (int num2 = 0; num2 < count2; num2++)
                {
                    array2[num2] = runningRev[Math.Min(num2, count - 1)];
                }
                report.DailySeries[key] = array2;
            }
        }

        /// <summary>
        /// Builds one cumulative series per item and lot over from to end. First it drops items
        /// whose snapshot totals across all lots disagree with positions. Then it books each
        /// voucher's signed movements by lot and day and records marker days. Last, it accumulates
        /// each key from its opening and reconciles it with its closing. Unknown and diverged items
        /// never appear in the result.
        /// </summary>
        internal static Dictionary<string, double[]> ComputeDailySeriesByKey(DateTime from, DateTime end, Dictionary<string, (double, double, string)> positions, Dictionary<(string, string), double> openG, Dictionary<(string, string), double> closeG, Dictionary<string, string> aliases, IEnumerable<TradeRecord> records)
        {
            var result = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            int dayCount = (end.Date - from.Date).Days + 1;
            // A window that ends before it starts, or null positions, gives an empty map.
            if (dayCount <= 0 || positions == null)
                return result;
            var divergedItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pos in positions)
            {
                var symbol = pos.Key;
                var expected = pos.Value;
                // Sums every lot of the item in each snapshot. A gap above 0.0005 from the
                // summary's opening or closing marks the item diverged; it is logged and left out
                // of every lot series.
                var veh = openG.Where(kv => string.Equals(kv.Key.Item1, symbol, StringComparison.OrdinalIgnoreCase)).Sum(p => p.Value);
                var orw = closeG.Where(kv => string.Equals(kv.Key.Item1, symbol, StringComparison.OrdinalIgnoreCase)).Sum(p => p.Value);
                if (Math.Abs(veh - expected.Item1) > 0.0005 || Math.Abs(orw - expected.Item2) > 0.0005)
                {
                    divergedItems.Add(symbol);
                    PageFetcher.LogError(Resources.Messages.ayB(), new Exception(symbol + Resources.Messages.ayb() + DateFormatter.FormatNumber(veh, default(int?)) + Resources.Messages.ez() + DateFormatter.FormatNumber(orw, default(int?)) + Resources.Messages.ayC() + DateFormatter.FormatNumber(expected.Item1, default(int?)) + Resources.Messages.ez() + DateFormatter.FormatNumber(expected.Item2, default(int?)) + Resources.Messages.ayc()));
                }
            }
            var series = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            var idxsByItemLot = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

            // Creates the day array for a key lazily, so only keys with real movements get one.
            double[] SeriesFor(string key)
            {
                if (!series.TryGetValue(key, out var value))
                {
                    value = series[key] = new double[dayCount];
                }
                return value;
            }

            // Records a marker day for a key. Duplicates are kept, since only Min and Max are read
            // from the list.
            void AddIndex(string key, int index)
            {
                if (!idxsByItemLot.TryGetValue(key, out var value))
                {
                    value = idxsByItemLot[key] = new List<int>();
                }
                value.Add(index);
            }

            foreach (var tl in records ?? Enumerable.Empty<TradeRecord>())
            {
                // Skips cancelled, deleted and pending vouchers, and vouchers whose date does not
                // parse in the BU() format. The next check also drops dates outside the window.
                if (tl.IsCancelled || tl.IsDeleted || tl.IsPending || !DateTime.TryParseExact(tl.Date, Resources.Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    continue;
                int di = (date.Date - from.Date).Days;
                if (di < 0 || di >= dayCount)
                    continue;
                var kind = ResolveVoucherType(aliases, tl.VoucherType);
                // Apostille kinds are skipped unless IsReturnFlagged holds for the voucher.
                if (ApostilleLedgerKinds.Contains(kind) && !IsReturnFlagged(kind, HasReconciledLeg(tl)))
                    continue;
                foreach (var leg in tl.Legs)
                {
                    if (!positions.ContainsKey(leg.Name) || divergedItems.Contains(leg.Name))
                        continue;

                    // Marker vouchers add no quantity. They only note the day for each lot they
                    // touch, or for the blank lot when they have no allocations, and
                    // ApplyClosingCorrection starts its correction from these days.
                    if (IsMarkerType(kind))
                    {
                        if (leg.Allocations.Count == 0)
                        {
                            AddIndex(JoinKey(leg.Name, Resources.Messages.s()), di);
                        }

                        foreach (var pair in leg.Allocations)
                        {
                            AddIndex(JoinKey(leg.Name, pair.Item1), di);
                        }
                        continue;
                    }

                    // A leg with at most one allocation books its whole net quantity, after
                    // NetQuantity, to that lot or to the blank lot.
                    if (leg.Allocations.Count <= 1)
                    {
                        var lot = leg.Allocations.Count == 1 ? leg.Allocations[0].Item1 : Resources.Messages.s();
                        ref var reference = ref SeriesFor(JoinKey(leg.Name, lot))[di];
                        reference += SignedQuantity(kind, NetQuantity(kind, leg.Quantity, leg.Commission), leg.Amount, leg.Reconciled);
                    }
                    else if (leg.Allocations.All(p => p.Item2.HasValue))
                    {
                        // A leg with several allocations is booked one allocation at a time, only
                        // when every allocation has a quantity. The allocation quantities are used
                        // as given, without the commission deduction. Flagged allocations are
                        // skipped except for dispatch kinds.
                        for (int i = 0; i < leg.Allocations.Count; i++)
                        {
                            if (!DispatchLedgerKinds.Contains(kind) && IsFlagged(leg, i))
                                continue;
                            ref double reference2 = ref SeriesFor(JoinKey(leg.Name, leg.Allocations[i].Item1))[di];
                            reference2 += SignedQuantity(kind, leg.Allocations[i].Item2.Value, leg.Amount, leg.Reconciled);
                        }
                    }
                    else
                    {
                        // A multi-lot leg missing an allocation quantity cannot be split, so the
                        // whole item is dropped. Movements already booked for it stay in series
                        // but are never emitted, because the final loop skips diverged items.
                        divergedItems.Add(leg.Name);
                        PageFetcher.LogError(Resources.Messages.ayB(), new Exception(leg.Name + Resources.Messages.ayD() + tl.Date + Resources.Messages.ayd() + leg.Allocations.Count.ToString() + Resources.Messages.ayE() + Resources.Messages.aye()));
                    }
                }
            }

            // Every key seen in either snapshot, in the movements or in the marker days gets a
            // series. A lot with a balance but no movement still produces a flat line.
            var itemLotKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in openG.Keys.Concat(closeG.Keys))
            {
                itemLotKeys.Add(JoinKey(key.Item1, key.Item2));
            }

            foreach (var key2 in series.Keys)
            {
                itemLotKeys.Add(key2);
            }

            foreach (var key3 in idxsByItemLot.Keys)
            {
                itemLotKeys.Add(key3);
            }

            foreach (var itemLotKey in itemLotKeys)
            {
                // Splits the key at the first UnitSeparator into item and lot. SumForLot then
                // matches the lot against the normalized snapshot lots.
                int num = itemLotKey.IndexOf(UnitSeparator);
                string symbol = itemLotKey.Substring(0, num);
                string lot = itemLotKey.Substring(num + 1);
                if (!positions.ContainsKey(symbol))
                    continue;
                if (divergedItems.Contains(symbol))
                    continue;
                // Snapshot lots that normalize to the same text are summed together.
                double opening = SumForLot(openG, symbol, lot);
                double closing = SumForLot(closeG, symbol, lot);
                double[] array = series.TryGetValue(itemLotKey, out var value) ? value : new double[dayCount];
                double[] array2 = new double[dayCount];
                // The running total is the opening plus each day's net movement. Example: opening
                // 10 and movements [0, -3, 5] give [10, 7, 12].
                double num2 = opening;
                for (int i = 0; i < dayCount; i++)
                {
                    num2 += array[i];
                    array2[i] = num2;
                }

                // Pulls the last day onto the closing, starting from the key's marker days if it
                // has any.
                ApplyClosingCorrection(array2, closing, idxsByItemLot.TryGetValue(itemLotKey, out var value2) ? value2 : null);
                // Only a key without marker days can still end more than 0.0005 above the closing.
                // In that case the whole line is lowered by the excess and logged; a series ending
                // below the closing is left as it is. Example: an end of 12 with a closing of 11.9
                // lowers every day by 0.1.
                double num3 = array2[dayCount - 1] - closing;
                if (num3 > 0.0005)
                {
                    for (int j = 0; j < dayCount; j++)
                    {
                        array2[j] -= num3;
                    }

                    // The logged ending adds num3 back, so the log shows the value before the
                    // shift.
                    PageFetcher.LogError(Resources.Messages.ayB(), new Exception(symbol + Resources.Messages.qj() + lot + Resources.Messages.ayF() + DateFormatter.FormatNumber(array2[dayCount - 1] + num3, default(int?)) + Resources.Messages.ayf() + end.ToString(Resources.Messages.vZ()) + Resources.Messages.hl() + DateFormatter.FormatNumber(closing, default(int?)) + Resources.Messages.ayG() + DateFormatter.FormatNumber(num3, default(int?)) + Resources.Messages.Bz()));
                }

                result[itemLotKey] = array2;
            }

            return result;
        }

        /// <summary>
        /// String-keyed counterpart of the fitting above, for item, lot and tag series: the same
        /// reverse running minimum, then the same cut or pad to DayCount.
        /// </summary>
        internal static void ApplyCumulativeSeries(ValuationReport report, DateTime end, Dictionary<string, (double, double, string)> positions, Dictionary<string, double> openG, Dictionary<string, double> closeG, Dictionary<string, string> aliases, IEnumerable<TradeRecord> records)
        {
            var series = ComputeDailySeriesByKey(report.FromDate, end, positions, openG, closeG, aliases, records);
            int count = (end.Date - report.FromDate.Date).Days + 1;
            int count2 = report.DayCount;
            foreach (var item in series)
            {
                var key = item.Key;
                var val = item.Value;
                var array = new double[count];
                double val2 = double.MaxValue;
                for (int num = count - 1; num >= 0; num--)
                {
                    val2 = Math.Min(val2, val[num]);
                    array[num] = val2;
                }

                var array2 = new double[count2];
                for (int num2 = 0; num2 < count2; num2++)
                {
                    array2[num2] = array[Math.Min(num2, count - 1)];
                }

                report.DailySeries[key] = array2;
            }
        }

        /// <summary>
        /// Item, lot and tag version of the series builder, differing in three ways. Snapshot keys
        /// are already composite and are looked up directly, instead of being summed by lot. Each
        /// allocation's tag becomes part of the key. Divergent items are dropped without logging. A
        /// null snapshot gives an empty map.
        /// </summary>
        internal static Dictionary<string, double[]> ComputeDailySeriesByKey(DateTime from, DateTime end, Dictionary<string, (double, double, string)> positions, Dictionary<string, double> openeG, Dictionary<string, double> clseG, Dictionary<string, string> aliases, IEnumerable<TradeRecord> records)
        {
            var result = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            int dayCount = (end.Date - from.Date).Days + 1;
            if (dayCount <= 0 || positions == null || openeG == null || clseG == null)
                return result;
            var divergedItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pos in positions)
            {
                var symbol = pos.Key;
                var expected = pos.Value;
                // GetSymbolPart takes the text before the first UnitSeparator of each composite
                // key as the item name.
                var open = openeG.Where(kv => string.Equals(GetSymbolPart(kv.Key), symbol, StringComparison.OrdinalIgnoreCase)).Sum(p => p.Value);
                var clos = clseG.Where(kv => string.Equals(GetSymbolPart(kv.Key), symbol, StringComparison.OrdinalIgnoreCase)).Sum(p => p.Value);
                if (Math.Abs(open - expected.Item1) > 0.0005 || Math.Abs(clos - expected.Item2) > 0.0005)
                {
                    divergedItems.Add(symbol);
                }
            }

            var series = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            var idxsByItemLot = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

            double[] SeriesFor(string key)
            {
                if (!series.TryGetValue(key, out var value))
                {
                    value = series[key] = new double[dayCount];
                }
                return value;
            }

            void AddIndex(string key, int index)
            {
                if (!idxsByItemLot.TryGetValue(key, out var value))
                {
                    value = idxsByItemLot[key] = new List<int>();
                }
                value.Add(index);
            }

            foreach (var tl in records ?? Enumerable.Empty<TradeRecord>())
            {
                if (tl.IsCancelled || tl.IsDeleted || tl.IsPending || !DateTime.TryParseExact(tl.Date, Resources.Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    continue;
                int dateIdx = (date.Date - from.Date).Days;
                if (dateIdx < 0 || dateIdx >= dayCount)
                    continue;
                var kind = ResolveVoucherType(aliases, tl.VoucherType);
                if (ApostilleLedgerKinds.Contains(kind) && !IsReturnFlagged(kind, HasReconciledLeg(tl)))
                    continue;
                foreach (var leg in tl.Legs)
                {
                    if (!positions.ContainsKey(leg.Name) || divergedItems.Contains(leg.Name))
                        continue;

                    if (IsMarkerType(kind))
                    {
                        if (leg.Allocations.Count == 0)
                        {
                            // A marker leg without allocations notes its day under the blank lot
                            // and blank tag that JoinCompositeKey builds from Messages.s().
                            AddIndex(JoinCompositeKey(leg.Name, Resources.Messages.s(), Resources.Messages.s()), dateIdx);
                        }

                        for (int i = 0; i < leg.Allocations.Count; i++)
                        {
                            // Each allocation keeps its own tag; GetTag supplies the fallback when
                            // the Tags list is shorter.
                            AddIndex(JoinCompositeKey(leg.Name, leg.Allocations[i].Item1, GetTag(leg, i)), dateIdx);
                        }
                    }
                    else if (leg.Allocations.Count <= 1)
                    {
                        var lot = leg.Allocations.Count == 1 ? leg.Allocations[0].Item1 : Resources.Messages.s();
                        // Uses the first tag. ParseTransactions fills Tags alongside Allocations,
                        // so a leg with no allocations always gets GetTag's fallback here.
                        ref var reference = ref SeriesFor(JoinCompositeKey(leg.Name, lot, GetTag(leg, 0)))[dateIdx];
                        reference += SignedQuantity(kind, NetQuantity(kind, leg.Quantity, leg.Commission), leg.Amount, leg.Reconciled);
                    }
                    else if (leg.Allocations.All(p => p.Item2.HasValue))
                    {
                        for (int i = 0; i < leg.Allocations.Count; i++)
                        {
                            if (!DispatchLedgerKinds.Contains(kind) && IsFlagged(leg, i))
                                continue;
                            ref double reference2 = ref SeriesFor(JoinCompositeKey(leg.Name, leg.Allocations[i].Item1, GetTag(leg, i)))[dateIdx];
                            reference2 += SignedQuantity(kind, leg.Allocations[i].Item2.Value, leg.Amount, leg.Reconciled);
                        }
                    }
                    else
                    {
                        // Drops the item without logging; movements booked for it earlier are
                        // discarded by the final loop.
                        divergedItems.Add(leg.Name);
                    }
                }
            }

            // Union of every composite key seen anywhere, merged case-insensitively.
            var itemLotKeys = new HashSet<string>(openeG.Keys.Concat(clseG.Keys).Concat(series.Keys).Concat(idxsByItemLot.Keys), StringComparer.OrdinalIgnoreCase);
            foreach (var itemLotKey in itemLotKeys)
            {
                var item = GetSymbolPart(itemLotKey);
                if (!positions.ContainsKey(item))
                    continue;
                if (divergedItems.Contains(item))
                    continue;
                // Exact key lookup: an opening or closing missing from a snapshot counts as zero.
                double opening = openeG.TryGetValue(itemLotKey, out var ov) ? ov : 0.0;
                double closing = clseG.TryGetValue(itemLotKey, out var cv) ? cv : 0.0;
                double[] items_arr = series.TryGetValue(itemLotKey, out var d) ? d : new double[dayCount];
                double[] running = new double[dayCount];
                double cum = opening;
                for (int k = 0; k < dayCount; k++)
                {
                    cum += items_arr[k];
                    running[k] = cum;
                }
                ApplyClosingCorrection(running, closing, idxsByItemLot.TryGetValue(itemLotKey, out var idx) ? idx : null);
                // As in the item-and-lot pass, only an ending above the closing is shifted, here
                // without a log entry.
                double diag_tmp = running[dayCount - 1] - closing;
                if (diag_tmp > 0.0005)
                {
                    for (int p2 = 0; p2 < dayCount; p2++)
                    {
                        running[p2] -= diag_tmp;
                    }
                }

                result[itemLotKey] = running;
            }

            return result;
        }

        /// <summary>
        /// Returns the tag at index, or Messages.s() when the leg has fewer tags.
        /// </summary>
        private static string GetTag(TradeLine leg, int index)
        {
            if (index >= leg.Tags.Count)
            {
                return Resources.Messages.s();
            }
            return leg.Tags[index];
        }

        /// <summary>
        /// Scans the whole snapshot on each call. The item matches case-insensitively, and each
        /// snapshot lot is normalized with NormalizeText before it is compared with the
        /// already-normalized lot. Returns 0 when nothing matches.
        /// </summary>
        private static double SumForLot(Dictionary<(string, string), double> map, string item, string lot)
        {
            double tmp = 0.0;
            foreach (var kv in map)
            {
                var key = kv.Key;
                double val = kv.Value;
                var item2 = key.Item1;
                var lot2 = key.Item2;
                if (string.Equals(item2, item, StringComparison.OrdinalIgnoreCase) && string.Equals(NormalizeText(lot2), lot, StringComparison.OrdinalIgnoreCase))
                {
                    tmp += val;
                }
            }
            return tmp;
        }

        /// <summary>
        /// Fetches a one-day balance snapshot and parses only the item-and-lot totals.
        /// </summary>
        internal static Dictionary<(string, string), double> LoadPairAmounts(string company, DateTime date, HashSet<string> opening_set)
        {
            var xml = PageFetcher.GetPage(BuildBatchRequest(company, date));
            EnsureValidResponse(xml, Resources.Messages.ayg() + date.ToString(Resources.Messages.Nx()));
            return ParsePairAmounts(xml, opening_set);
        }

        /// <summary>
        /// Fetches the snapshot once and parses the same text twice, so both maps describe the same
        /// day.
        /// </summary>
        internal static (Dictionary<(string, string), double>, Dictionary<string, double>) LoadOpenCloseAmounts(string company, DateTime date, HashSet<string> opening_set)
        {
            var xml = PageFetcher.GetPage(BuildBatchRequest(company, date));
            EnsureValidResponse(xml, Resources.Messages.ayg() + date.ToString(Resources.Messages.Nx()));
            return (ParsePairAmounts(xml, opening_set), ParseSingleKeyAmounts(xml, opening_set));
        }

        /// <summary>
        /// Each match of the ayH() pattern is one balance row. The key joins the item, the lot from
        /// the aAl() tag, and a label from LotPattern's first group, decoded, or else from the du()
        /// tag. Rows that share a key are summed. Items outside allow are skipped; a null allow
        /// keeps every row.
        /// </summary>
        internal static Dictionary<string, double> ParseSingleKeyAmounts(string xml, HashSet<string> allow)
        {
            var dictionary = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in Regex.Matches(xml ?? Resources.Messages.s(), Resources.Messages.ayH(), RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                string value = match.Value;
                string itemcode = CacheStore.ExtractTagContent(value, Resources.Messages.aYO());
                if (allow == null || allow.Contains(itemcode))
                {
                    Match match2 = LotPattern.Match(value);
                    string lotLabel = (match2.Success ? CacheStore.DecodeEntities(match2.Groups[1].Value) : CacheStore.ExtractTagContent(value, Resources.Messages.du()));
                    string key = JoinCompositeKey(itemcode, CacheStore.ExtractTagContent(value, Resources.Messages.aAl()), lotLabel);
                    double oldValue;
                    dictionary[key] = (dictionary.TryGetValue(key, out oldValue) ? oldValue : 0.0) + ParseAmount(CacheStore.ExtractTagContent(value, Resources.Messages.aYo()));
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Same row scan as ParseSingleKeyAmounts, keyed by item and normalized lot. The tuple key
        /// uses the default comparer, so item names are case-sensitive here, while later readers
        /// compare items case-insensitively.
        /// </summary>
        internal static Dictionary<(string, string), double> ParsePairAmounts(string xml, HashSet<string> allow)
        {
            var dictionary = new Dictionary<(string, string), double>();
            foreach (Match match in Regex.Matches(xml ?? Resources.Messages.s(), Resources.Messages.ayH(), RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                string value = match.Value;
                string symbol = CacheStore.ExtractTagContent(value, Resources.Messages.aYO());
                if (allow == null || allow.Contains(symbol))
                {
                    var key = (symbol, NormalizeText(CacheStore.ExtractTagContent(value, Resources.Messages.aAl())));
                    double oldValue;
                    dictionary[key] = (dictionary.TryGetValue(key, out oldValue) ? oldValue : 0.0) + ParseAmount(CacheStore.ExtractTagContent(value, Resources.Messages.aYo()));
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Turns quantity or amount text into a number and returns 0 for blank, unmatched or
        /// unparsable text. Everything from the first '=' onward is discarded before the ayI()
        /// pattern picks out the number. t() characters are then removed before an
        /// invariant-culture parse.
        /// </summary>
        internal static double ParseAmount(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0.0;
            text = text.Replace(Resources.Messages.ayh(), Resources.Messages.Bd()).Replace(Resources.Messages.Eg(), Resources.Messages.s());
            int idxEq = text.IndexOf('=');
            if (idxEq >= 0)
            {
                text = text.Substring(0, idxEq);
            }
            var match = Regex.Match(text, Resources.Messages.ayI());
            if (!match.Success || !double.TryParse(match.Value.Replace(Resources.Messages.t(), Resources.Messages.s()), NumberStyles.Any, CultureInfo.InvariantCulture, out double num))
            {
                return 0.0;
            }
            return num;
        }

        /// <summary>
        /// Splits the response into vouchers with VchRx and builds one TradeRecord per match, even
        /// when it has no legs.
        /// </summary>
        internal static List<TradeRecord> ParseTransactions(string xml)
        {
            var result = new List<TradeRecord>();
            if (string.IsNullOrWhiteSpace(xml))
                return result;
            foreach (Match match in VchRx.Matches(xml))
            {
                string value = match.Value;
                string text = CacheStore.ExtractTagContent(value, Resources.Messages.sT());
                // When the sT() tag is empty, the type comes from the first group of the ayi()
                // pattern, decoded. With no match it becomes Messages.s().
                if (text.Length == 0)
                {
                    Match match2 = Regex.Match(value, Resources.Messages.ayi(), RegexOptions.IgnoreCase);
                    text = (match2.Success ? CacheStore.DecodeEntities(match2.Groups[1].Value.Trim()) : Resources.Messages.s());
                }
                var vch = new TradeRecord();
                vch.Date = CacheStore.ExtractTagContent(value, Resources.Messages.eK());
                vch.VoucherType = text;
                vch.IsCancelled = IsYes(CacheStore.ExtractTagContent(value, Resources.Messages.Tx()));
                vch.IsDeleted = IsYes(CacheStore.ExtractTagContent(value, Resources.Messages.TY()));
                vch.IsPending = IsYes(CacheStore.ExtractTagContent(value, Resources.Messages.Ty()));
                TradeRecord vch2 = vch;
                // Each tb() block with a non-blank aAL() name becomes a leg; blocks without a name
                // are dropped.
                foreach (var current in CacheStore.ExtractNestedBlocks(value, Resources.Messages.tb()))
                {
                    string text2 = CacheStore.ExtractTagContent(current, Resources.Messages.aAL());
                    if (!string.IsNullOrWhiteSpace(text2))
                    {
                        // Quantity, amount and the reconciled tag are read from a copy with the
                        // aID() matches removed. Commission and allocations still read the full
                        // block.
                        string input = Regex.Replace(current, Resources.Messages.aID(), Resources.Messages.s(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        string value2 = CacheStore.ExtractTagContent(input, Resources.Messages.ahh());

                        var pos = new TradeLine();
                        pos.Name = text2.Trim();
                        pos.Quantity = ParseAmount(CacheStore.ExtractTagContent(input, Resources.Messages.aHx()));
                        pos.Amount = ParseNumber(CacheStore.ExtractTagContent(input, Resources.Messages.GT()));
                        TradeLine pos2 = pos;
                        // Reconciled stays null when its tag is empty; HasReconciledLeg and
                        // SignedQuantity test for exactly that.
                        pos2.Reconciled = value2.Length != 0 ? IsYes(value2) : new bool?();
                        pos2.Commission = CacheStore.CalculateShippingCost(current, pos2.Quantity);
                        foreach (var current3 in CacheStore.ExtractNestedBlocks(current, Resources.Messages.aId()))
                        {
                            var qty = CacheStore.ExtractTagContent(current3, Resources.Messages.aHx());
                            // Allocations, Tags and Flags each get one entry per aId() block, in
                            // the same order, so index i refers to one allocation in all three. A
                            // blank quantity gives a null allocation quantity, which later blocks
                            // the per-lot split.
                            pos2.Allocations.Add(new ValueTuple<string, double?>(CacheStore.ExtractTagContent(current3, Resources.Messages.aAl()), (!string.IsNullOrWhiteSpace(qty) ? ParseAmount(qty) : new double?())));
                            pos2.Tags.Add(CacheStore.ExtractTagContent(current3, Resources.Messages.aAM()));
                            pos2.Flags.Add(CacheStore.HasMeaningfulText(CacheStore.ExtractTagContent(current3, Resources.Messages.aAm())));
                        }
                        vch2.Legs.Add(pos2);
                    }
                }
                result.Add(vch2);
            }
            return result;
        }

        /// <summary>
        /// Trims, then compares case-insensitively with Messages.Ef(); null gives false.
        /// </summary>
        private static bool IsYes(string text)
        {
            return string.Equals(text?.Trim(), Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase);
        }

        private static double ParseNumber(string text)
        {
            return NumberConverter.ParseLoose(text);
        }

        /// <summary>
        /// Item-level pass that creates the report. Each item's day array starts at zero, and each
        /// voucher adds signed net quantities on its day, while marker vouchers record their days
        /// instead. Every item then gets the opening plus a running sum, the closing correction,
        /// the excess shift, the reverse running minimum and the fit to DayCount. Every item in
        /// positions gets a series and a Currencies entry, even with no vouchers.
        /// </summary>
        internal static ValuationReport BuildReportFromRows(DateTime from, DateTime to, DateTime end, Dictionary<string, (double, double, string)> positions, Dictionary<string, string> aliases, IEnumerable<CacheStore.RecordDetails> rows)
        {
            var result = new ValuationReport();
            result.FromDate = from.Date;
            result.ToDate = to.Date;
            int dayCount = (end.Date - from.Date).Days + 1;
            // An end before from gives a report with dates but no series.
            if (dayCount <= 0)
                return result;
            var ledger = positions.Keys.ToDictionary(k => k, k => new double[dayCount], StringComparer.OrdinalIgnoreCase);
            var idxsByItem = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            foreach (var tl in rows)
            {
                if (tl.IsOnline || tl.IsRemote || tl.IsOpen || !DateTime.TryParseExact(tl.Street, Resources.Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    continue;
                int idx = (date.Date - from.Date).Days;
                if (idx < 0 || idx >= dayCount)
                    continue;
                // Resolves the type through the alias map, as ResolveVoucherType does, before
                // lower-casing.
                var kind = !(aliases != null && aliases.TryGetValue(tl.City ?? Resources.Messages.s(), out var val)) ? (tl.City ?? Resources.Messages.s()) : val;
                var kind_lower = kind.ToLowerInvariant();
                // Same apostille rule as in the lot passes, here testing IsPaid on the payments.
                if (ApostilleLedgerKinds.Contains(kind_lower) && !IsReturnFlagged(kind_lower, tl.Payments.Any(a => a.IsPaid.HasValue)))
                    continue;
                if (IsMarkerType(kind_lower))
                {
                    foreach (var b in tl.Payments)
                    {
                        var item = (b.PayerName ?? Resources.Messages.s()).Trim();
                        // ledger holds exactly the position keys, so names outside positions are
                        // ignored.
                        if (!ledger.ContainsKey(item)) continue;
                        if (!idxsByItem.TryGetValue(item, out var list))
                        {
                            list = (idxsByItem[item] = new List<int>());
                        }
                        list.Add(idx);
                    }
                }
                else
                {
                    foreach (var b2 in tl.Payments)
                    {
                        var key = (b2.PayerName ?? Resources.Messages.s()).Trim();
                        if (ledger.TryGetValue(key, out var runRev))
                        {
                            ref var reference = ref runRev[idx];
                            // A missing Surcharge counts as 0, so NetQuantity subtracts nothing.
                            reference += SignedQuantity(kind_lower, NetQuantity(kind_lower, b2.Amount, b2.Surcharge ?? 0.0), b2.Total, b2.IsPaid);
                        }
                    }
                }
            }

            // DayCount runs only to ToDate, while the arrays run to end.
            int realBanDate = result.DayCount;
            foreach (var item in positions)
            {
                string key = item.Key;
                var value = item.Value;
                double[] runningIncl = ledger[key];
                double[] array = new double[dayCount];
                // Starts from the summary opening held in Item1.
                double num = value.Item1;
                for (int j = 0; j < dayCount; j++)
                {
                    num += runningIncl[j];
                    array[j] = num;
                }

                // Item2 is the closing the series must end at.
                ApplyClosingCorrection(array, value.Item2, (idxsByItem.TryGetValue(key, out var value2) ? value2 : null));
                double num2 = array[dayCount - 1] - value.Item2;
                if (num2 > 0.0005)
                {
                    for (int k = 0; k < dayCount; k++)
                    {
                        array[k] -= num2;
                    }

                    PageFetcher.LogError(Resources.Messages.ayJ(), new Exception(key + Resources.Messages.ayj() + from.ToString(Resources.Messages.vZ()) + Resources.Messages.ayK() + DateFormatter.FormatNumber(array[dayCount - 1] + num2, default(int?)) + Resources.Messages.fp() + Resources.Messages.ayk() + end.ToString(Resources.Messages.vZ()) + Resources.Messages.hl() + DateFormatter.FormatNumber(value.Item2, default(int?)) + Resources.Messages.ayG() + DateFormatter.FormatNumber(num2, default(int?)) + Resources.Messages.Bz()));
                }

                var array2 = new double[dayCount];
                double num3 = double.MaxValue;
                // Reverse running minimum, as in ApplyCumulativeSeries.
                for (int num4 = dayCount - 1; num4 >= 0; num4--)
                {
                    num3 = Math.Min(num3, array[num4]);
                    array2[num4] = num3;
                }

                var array3 = new double[realBanDate];
                for (int i = 0; i < realBanDate; i++)
                {
                    // Cut or padded to DayCount by repeating the last computed day.
                    array3[i] = array2[Math.Min(i, dayCount - 1)];
                }

                result.DailySeries[key] = array3;
                // A null text is stored as Messages.s().
                result.Currencies[key] = value.Item3 ?? Resources.Messages.s();
            }

            return result;
        }

        /// <summary>
        /// Derives the items and dates from a request and its bills, then delegates to
        /// BuildValuationReport. A bill is kept only when it is non-null, its d() is above zero and
        /// its o() differs from aHj(); the kept D() values merge case-insensitively. The start is
        /// the smaller of request.D() and E(), and the end is the larger of d() and e().
        /// </summary>
        public static ValuationReport BuildFromRequest(ProfileDetails request, IEnumerable<Bill> bills, Action<string> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var list = (bills ?? Enumerable.Empty<Bill>())
                        .Where(c => c != null && c.EntryValue > 0.0 && c.StatusText() != Resources.Messages.aHj())
                        .Select(c => c.Name())
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var qgw = request.StartDate() < request.CompareStartDate() ? request.StartDate() : request.CompareStartDate();
            var adj = request.EndDate() > request.CompareEndDate() ? request.EndDate() : request.CompareEndDate();
            return BuildValuationReport(request.CompanyName(), list, qgw, adj, progress, cancellationToken);
        }

        /// <summary>
        /// Throws when the response is blank, or when it contains the ds() text, in which case the
        /// message quotes the afy() tag content. who names the failing step in the message.
        /// </summary>
        private static void EnsureValidResponse(string xml, string who)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                throw new Exception(Resources.Messages.ayL() + who + Resources.Messages.Bz());
            }
            if (xml.IndexOf(Resources.Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                throw new Exception(Resources.Messages.ayl() + who + Resources.Messages.By() + CacheStore.ExtractTagContent(xml, Resources.Messages.afy()));
            }
        }

        /// <summary>
        /// Resolves every type name to a final name; for duplicate PageName entries the first one
        /// wins. From each entry it follows PageAlias while the alias is non-blank, differs from
        /// the name and exists, for at most 20 steps, which also ends any cycle. The result is the
        /// reached entry's Checksum, or its PageName when that is blank. Example: A aliases B, B
        /// aliases C, C has none, so A resolves to C's Checksum or to C.
        /// </summary>
        private static Dictionary<string, string> BuildAliasMap(List<CacheStore.PageEntry> clist)
        {
            var dictionary = (from l in clist
                              where !string.IsNullOrWhiteSpace(l.PageName)
                              select l).GroupBy(l => l.PageName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            return dictionary.Values.ToDictionary(l => l.PageName, delegate (CacheStore.PageEntry l)
            {
                var item = l;
                for (int num = 0; num < 20; num++)
                {
                    if (string.IsNullOrWhiteSpace(item.PageAlias) || string.Equals(item.PageAlias, item.PageName, StringComparison.OrdinalIgnoreCase) || !dictionary.TryGetValue(item.PageAlias, out var value))
                    {
                        break;
                    }
                    item = value;
                }
                return string.IsNullOrWhiteSpace(item.Checksum) ? item.PageName : item.Checksum;
            }, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stock summary request for from to to; the dates use the BU() format in the invariant
        /// culture.
        /// </summary>
        private static string BuildStockSummaryRequest(string company, DateTime from, DateTime to)
        {
            return Resources.Messages.akP() + ColumnFormatter.C(company) + Resources.Messages.JC() + from.ToString(Resources.Messages.BU(), CultureInfo.InvariantCulture) + Resources.Messages.Jc() + to.ToString(Resources.Messages.BU(), CultureInfo.InvariantCulture) + Resources.Messages.ayM();
        }

        /// <summary>
        /// Balance request with the same date at both ends, which yields a one-day snapshot.
        /// </summary>
        private static string BuildBatchRequest(string company, DateTime date)
        {
            return Resources.Messages.aym() + ColumnFormatter.C(company) + Resources.Messages.JC() + date.ToString(Resources.Messages.BU(), CultureInfo.InvariantCulture) + Resources.Messages.Jc() + date.ToString(Resources.Messages.BU(), CultureInfo.InvariantCulture) + Resources.Messages.ayN();
        }

        /// <summary>
        /// Voucher request; the dates use the BB() format in the invariant culture, and each date
        /// is inserted twice.
        /// </summary>
        private static string BuildVoucherRequest(string company, DateTime from, DateTime to)
        {
            var fromText = from.ToString(Resources.Messages.BB(), CultureInfo.InvariantCulture);
            var toText = to.ToString(Resources.Messages.BB(), CultureInfo.InvariantCulture);
            return Resources.Messages.ayn() + ColumnFormatter.C(company) + Resources.Messages.JC() + fromText + Resources.Messages.Jc() + toText + Resources.Messages.ayO() + fromText + Resources.Messages.JF() + toText + Resources.Messages.Jf();
        }

        /// <summary>
        /// Group list request; it takes no dates.
        /// </summary>
        private static string BuildGroupRequest(string company)
        {
            return Resources.Messages.aIr() + ColumnFormatter.C(company) + Resources.Messages.ayo();
        }

        /// <summary>
        /// Voucher kinds the series passes skip unless IsReturnFlagged holds. The set is
        /// case-insensitive, like every lookup on resolved kinds except IsMarkerType.
        /// </summary>
        private static readonly HashSet<string> ApostilleLedgerKinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Resources.Messages.amF(), Resources.Messages.amf(), Resources.Messages.amG(), Resources.Messages.amg(), Resources.Messages.amH(), Resources.Messages.aml(), Resources.Messages.amM(), Resources.Messages.amh(), Resources.Messages.amI()
        };

        /// <summary>
        /// Kinds that keep their full quantity in NetQuantity, keep flagged allocations, and can
        /// make an apostille kind count.
        /// </summary>
        private static readonly HashSet<string> DispatchLedgerKinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Resources.Messages.amh(), Resources.Messages.amI(), Resources.Messages.ami(), Resources.Messages.amJ()
        };

        /// <summary>
        /// Its first group supplies the tag label in ParseSingleKeyAmounts.
        /// </summary>
        private static readonly Regex LotPattern = new Regex(Resources.Messages.ayP(), RegexOptions.IgnoreCase);

        /// <summary>
        /// Each match is one voucher block for ParseTransactions.
        /// </summary>
        private static readonly Regex VchRx = new Regex(Resources.Messages.amE(), RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// The key must contain UnitSeparator; otherwise IndexOf returns -1 and Substring throws.
        /// </summary>
        internal static string GetSymbolPart(string lotKey)
        {
            return lotKey.Substring(0, lotKey.IndexOf(UnitSeparator));
        }

        /// <summary>
        /// Result holder: both maps are filled by the builder passes and read through HasSeriesFor
        /// and internal access.
        /// </summary>
        public sealed class ValuationReport
        {
            public DateTime FromDate { get; set; }

            public DateTime ToDate { get; set; }

            /// <summary>
            /// Holds item keys, item-and-lot keys and item, lot and tag keys in one
            /// case-insensitive map. Each array has DayCount entries.
            /// </summary>
            internal Dictionary<string, double[]> DailySeries { get; } = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);

            internal Dictionary<string, string> Currencies { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Inclusive count, so a range that starts and ends on the same day gives 1.
            /// </summary>
            public int DayCount
            {
                get
                {
                    return (ToDate.Date - FromDate.Date).Days + 1;
                }
            }

            /// <summary>
            /// Trims the code before the case-insensitive lookup; null gives false.
            /// </summary>
            public bool HasSeriesFor(string itemCode)
            {
                return itemCode != null && DailySeries.ContainsKey(itemCode.Trim());
            }
        }

        /// <summary>
        /// One voucher as parsed from the response. Date stays text and is parsed with the BU()
        /// format only when series are built.
        /// </summary>
        internal sealed class TradeRecord
        {
            public string Date { get; set; } = Resources.Messages.s();

            public string VoucherType { get; set; } = Resources.Messages.s();

            public bool IsCancelled { get; set; }

            public bool IsDeleted { get; set; }

            public bool IsPending { get; set; }

            public List<TradeLine> Legs { get; } = new List<TradeLine>();
        }

        /// <summary>
        /// One voucher line for an item. Allocations, Tags and Flags are parallel lists filled
        /// together, one entry per allocation block.
        /// </summary>
        internal sealed class TradeLine
        {
            public string Name { get; set; } = Resources.Messages.s();

            public double Quantity { get; set; }

            public double Amount { get; set; }

            /// <summary>
            /// Lot name and optional quantity for each allocation. A null quantity stops the leg
            /// from being split across lots.
            /// </summary>
            public List<ValueTuple<string, double?>> Allocations { get; } = new List<ValueTuple<string, double?>>();

            public List<string> Tags { get; } = new List<string>();

            public bool? Reconciled { get; set; }

            /// <summary>
            /// Deduction from CacheStore.CalculateShippingCost, subtracted from Quantity for
            /// non-dispatch kinds.
            /// </summary>
            public double Commission { get; set; }

            public List<bool> Flags { get; } = new List<bool>();
        }
    }
}
