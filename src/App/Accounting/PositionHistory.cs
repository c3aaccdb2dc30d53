/*
 * Builds, for each requested symbol, a daily series of the lowest balance still to come between
 * each day and the financial year end, from text responses fetched through the service gateway.
 * BuildHistory drives the work: it fetches position summaries, a voucher type table, opening and
 * closing balances, and vouchers month by month. It hands them to BuildResult for per-symbol
 * series, then to ApplySuffixMinimums, which uses BuildDailyBalances to add per-location series to
 * the same result. Both paths share SignedQuantity, ResolveVoucherType and ExcludedVoucherTypes,
 * so a trade is signed and filtered the same way in either. Every response passes through
 * EnsureValidResponse before parsing, and a failure there throws and ends the build.
 */
using System.Linq;

namespace App.Accounting
{
   public static class PositionHistory
   {
      /// <summary>
      /// ASCII unit separator control character. BuildDailyBalances splits series keys at its first
      /// occurrence to recover symbol and location, and HasKeySeparator tests for it.
      /// </summary>
      private const char KeySeparator = '\x1F';

      /// <summary>
      /// Allowed absolute gap between computed and reported balances. Both the reconciliation check
      /// and the closing-excess correction use it, so differences up to 0.0005 are ignored.
      /// </summary>
      private const double Tolerance = 0.0005;

      /// <summary>
      /// Voucher types whose trades are skipped in both BuildResult and BuildDailyBalances. They
      /// are compared after ResolveVoucherType lowercases the type, and the set ignores case as
      /// well.
      /// </summary>
      private static readonly System.Collections.Generic.HashSet<string> ExcludedVoucherTypes =
         new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
         {
            App.Strings.StringTable.pR(),
            App.Strings.StringTable.pr(),
            App.Strings.StringTable.pS(),
            App.Strings.StringTable.ps(),
            App.Strings.StringTable.pT(),
            App.Strings.StringTable.px(),
            App.Strings.StringTable.pY(),
            App.Strings.StringTable.pt(),
            App.Strings.StringTable.pU()
         };

      /// <summary>
      /// Built once and reused for every ParseTrades call. Singleline lets a match span line breaks
      /// inside a voucher block.
      /// </summary>
      private static readonly System.Text.RegularExpressions.Regex VoucherRegex =
         new System.Text.RegularExpressions.Regex(
            App.Strings.StringTable.pq(),
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
               | System.Text.RegularExpressions.RegexOptions.Singleline
         );

      /// <summary>
      /// Composite key for one symbol at one location: the trimmed symbol, a string-table joiner,
      /// and the location passed through NormalizeName. A blank location therefore maps to the same
      /// default as in ParseFlows and SumFor. A null symbol is replaced before Trim, so it cannot
      /// throw.
      /// </summary>
      public static string BuildKey(string symbol, string location) =>
         (symbol ?? App.Strings.StringTable.DecodedString35()).Trim()
         + App.Strings.StringTable.CachedString498()
         + NormalizeName(location);

      /// <summary>
      /// Returns false for null rather than throwing.
      /// </summary>
      public static bool HasKeySeparator(string key) => key != null && key.IndexOf(KeySeparator) >= 0;

      /// <summary>
      /// Blank or null names collapse to one default name from the string table, so blank locations
      /// from different responses land on the same key. Any other name is only trimmed.
      /// </summary>
      public static string NormalizeName(string name)
      {
         return !string.IsNullOrWhiteSpace(name)
            ? name.Trim()
            : App.Strings.StringTable.lM();
      }

      /// <summary>
      /// Ordinal, case-sensitive substring checks, applied to the lowercased text that
      /// ResolveVoucherType returns. A type matching here wins over IsPositiveType in
      /// SignedQuantity.
      /// </summary>
      private static bool IsNegativeType(string voucherType)
      {
         return voucherType.Contains(App.Strings.StringTable.zP())
            || voucherType.Contains(App.Strings.StringTable.zp())
            || voucherType.Contains(App.Strings.StringTable.zQ());
      }

      /// <summary>
      /// Consulted only after IsNegativeType has returned false.
      /// </summary>
      private static bool IsPositiveType(string voucherType)
      {
         return voucherType.Contains(App.Strings.StringTable.zq());
      }

      /// <summary>
      /// Fetches remote data in a fixed order: summaries, voucher types, opening balances, closing
      /// balances, then one voucher request per month. It reports progress before each stage and
      /// checks cancellation between them. The balance window runs from startDate to the financial
      /// year end, while the returned result's own day range stays startDate to endDate.
      /// </summary>
      public static HistoryResult BuildHistory(
         string company,
         System.Collections.Generic.IEnumerable<string> symbols,
         System.DateTime startDate,
         System.DateTime endDate,
         System.Action<string> progress = null,
         System.Threading.CancellationToken cancellationToken = default
      )
      {
         // Dropping the time part keeps the later day indexes whole-day differences.
         startDate = startDate.Date;
         endDate = endDate.Date;
         // For example, a start of 10 March and an end of 1 March become a start of 1 March and an
         // end of 10 March.
         if (endDate < startDate)
         {
            System.DateTime swap = endDate;
            endDate = startDate;
            startDate = swap;
         }

         // Blank symbols are dropped and the rest trimmed. The set is case-insensitive, so "ABC"
         // and "abc" count once.
         System.Collections.Generic.HashSet<string> symbolSet = new System.Collections.Generic.HashSet<string>(
            (symbols ?? System.Linq.Enumerable.Empty<string>())
               .Where(symbol => !string.IsNullOrWhiteSpace(symbol))
               .Select(symbol => symbol.Trim()),
            System.StringComparer.OrdinalIgnoreCase);
         // With no symbols, the method returns a result carrying only the date range and makes no
         // remote call.
         if (symbolSet.Count == 0)
         {
            HistoryResult empty = new HistoryResult();
            empty.SetStartDate(startDate);
            empty.SetEndDate(endDate);
            return empty;
         }

         // The year end is taken from the later of endDate and today, so the window reaches at
         // least to the current year end even for a past endDate.
         System.DateTime yearEnd = global::Allocation.FiscalYearService.GetFinancialYearEnd(
            endDate > System.DateTime.Today ? endDate : System.DateTime.Today, company);

         if (progress != null)
            progress(App.Strings.StringTable.zR());

         // Summaries are requested for startDate through yearEnd.
         string summaryResponse = global::Ledger.ServiceGateway.SendWithDefaultTimeout(
            BuildSummaryRequest(company, startDate, yearEnd));
         EnsureValidResponse(summaryResponse, App.Strings.StringTable.zr());
         // Only summaries whose Header is a requested symbol are kept. When several share a Header
         // (ignoring case), the first one parsed wins.
         System.Collections.Generic.Dictionary<string, global::Allocation.ArticleIndex.ReportLayout> summaries =
            global::Allocation.ArticleIndex.ParseArticles(summaryResponse)
               .Where(item => symbolSet.Contains(item.Header))
               .GroupBy(item => item.Header, System.StringComparer.OrdinalIgnoreCase)
               .ToDictionary(
                  group => group.Key,
                  group => group.First(),
                  System.StringComparer.OrdinalIgnoreCase);

         cancellationToken.ThrowIfCancellationRequested();

         if (progress != null)
            progress(App.Strings.StringTable.zS());

         string voucherTypeResponse = global::Ledger.ServiceGateway.SendWithDefaultTimeout(
            BuildVoucherTypeRequest(company));
         EnsureValidResponse(voucherTypeResponse, App.Strings.StringTable.zs());
         // Maps every named voucher type to its resolved owner; see ResolveVoucherTypes.
         System.Collections.Generic.Dictionary<string, string> voucherTypes =
            ResolveVoucherTypes(global::Allocation.ArticleIndex.ParseArchiveEntries(voucherTypeResponse));

         cancellationToken.ThrowIfCancellationRequested();

         if (progress != null)
            progress(App.Strings.StringTable.zT());

         // Opening balances are read as the figures for the day before startDate, keyed by symbol
         // and normalized location.
         System.Collections.Generic.Dictionary<(string, string), double> openingBalances =
            LoadDailyFlows(company, startDate.AddDays(-1), symbolSet);
         cancellationToken.ThrowIfCancellationRequested();
         // Closing balances at yearEnd. Together with the opening ones, they anchor and check the
         // running totals.
         System.Collections.Generic.Dictionary<(string, string), double> closingBalances =
            LoadDailyFlows(company, yearEnd, symbolSet);

         System.Collections.Generic.List<TradeRecord> trades = new System.Collections.Generic.List<TradeRecord>();
         // Each month range is clipped below so the first month starts no earlier than startDate
         // and the last ends no later than yearEnd.
         System.Collections.Generic.List<(System.DateTime, System.DateTime)> months =
            global::Allocation.ArticleIndex.SplitIntoMonths(startDate, yearEnd);
         for (int index = 0; index < months.Count; index++)
         {
            cancellationToken.ThrowIfCancellationRequested();
            var (monthStart, monthEnd) = months[index];
            if (monthStart < startDate)
               monthStart = startDate;
            if (monthEnd > yearEnd)
               monthEnd = yearEnd;
            if (progress != null)
               progress(
                  App.Strings.StringTable.zt()
                  + monthStart.ToString(App.Strings.StringTable.Ph())
                  + App.Strings.StringTable.LY()
                  + (index + 1)
                  + App.Strings.StringTable.CachedString384()
                  + months.Count
                  + App.Strings.StringTable.zU()
               );
            // Each month's vouchers are fetched separately and validated with the month's start
            // date as the error context.
            string voucherResponse = global::Ledger.ServiceGateway.SendWithDefaultTimeout(
               BuildVoucherRequest(company, monthStart, monthEnd));
            EnsureValidResponse(
               voucherResponse,
               App.Strings.StringTable.zu() + monthStart.ToString(App.Strings.StringTable.Ph()));
            // A trade is kept if any leg names a requested symbol. Legs for other symbols stay on
            // the trade and are skipped later because they have no position.
            trades.AddRange(
               ParseTrades(voucherResponse)
                  .Where(trade => trade.GetLegs().Any(leg => symbolSet.Contains(leg.GetSymbol()))));
         }

         // For each symbol: PaddingLeft becomes the opening figure and MarginLeft the closing
         // figure that BuildResult and BuildDailyBalances compare against. The label is Caption,
         // else Subtitle, else a string-table default.
         System.Collections.Generic.Dictionary<string, (double, double, string)> positions = summaries.ToDictionary(
            entry => entry.Key,
            entry => (
               entry.Value.PaddingLeft,
               entry.Value.MarginLeft,
               entry.Value.Caption ?? entry.Value.Subtitle ?? App.Strings.StringTable.DecodedString35()),
            System.StringComparer.OrdinalIgnoreCase);

         // Per-symbol series are built first. The result created here also fixes the start date
         // and day count that ApplySuffixMinimums reads back.
         HistoryResult result = BuildResult(
            startDate,
            endDate,
            yearEnd,
            positions,
            voucherTypes,
            trades.Select(ToDocumentRecord));

         // Adds per-location series to the same result. BuildResult must run first, since this
         // call reads the start date and day count from result.
         ApplySuffixMinimums(
            result,
            yearEnd,
            positions,
            openingBalances,
            closingBalances,
            voucherTypes,
            trades
         );

         return result;
      }

      /// <summary>
      /// Copies a trade into the field layout BuildResult reads. Category holds the trade's date
      /// text, Subcategory its voucher type, and the three flags go to IsHidden, IsLocked and
      /// IsEnabled. Each leg becomes a reference whose HostName, ConnectTimeout and KeepAlive carry
      /// its symbol, quantity and price.
      /// </summary>
      private static global::Allocation.ArticleIndex.DocumentRecord ToDocumentRecord(TradeRecord trade)
      {
         global::Allocation.ArticleIndex.DocumentRecord record =
            new global::Allocation.ArticleIndex.DocumentRecord
            {
               Category = trade.GetSymbol(),
               Subcategory = trade.GetAccount(),
               IsHidden = trade.GetIsDraft(),
               IsLocked = trade.GetIsVoided(),
               IsEnabled = trade.GetIsInternal()
            };
         foreach (TradeLeg leg in trade.GetLegs())
         {
            record.References.Add(
               new global::Allocation.ArticleIndex.ConnectionSettings
               {
                  HostName = leg.GetSymbol(),
                  ConnectTimeout = leg.GetQuantity(),
                  KeepAlive = leg.GetPrice()
               });
         }

         return record;
      }

      /// <summary>
      /// Decides the sign of a movement. Types matching IsNegativeType subtract, types matching
      /// IsPositiveType add, and for any other type the sign follows the amount.
      /// </summary>
      private static double SignedQuantity(string voucherType, double quantity, double amount)
      {
         if (IsNegativeType(voucherType))
            return -quantity;
         if (IsPositiveType(voucherType))
            return quantity;
         // A negative amount adds the quantity; any other amount, zero included, subtracts it. For
         // example, quantity 3 with amount -50 gives +3, and with amount 50 gives -3.
         return amount < 0 ? quantity : -quantity;
      }

      /// <summary>
      /// Looks the raw type up in the resolved table (case-insensitive) and falls back to the raw
      /// text when it is absent or the table is null. The result is always lowercased with the
      /// invariant culture, which the substring checks in IsNegativeType and IsPositiveType
      /// receive.
      /// </summary>
      private static string ResolveVoucherType(
         System.Collections.Generic.Dictionary<string, string> voucherTypes,
         string voucherType
      )
      {
         return (
               voucherTypes != null && voucherTypes.TryGetValue(voucherType ?? App.Strings.StringTable.DecodedString35(), out string resolved)
               ? resolved
               : voucherType ?? App.Strings.StringTable.DecodedString35()
            )
            .ToLowerInvariant();
      }

      /// <summary>
      /// Turns each per-location running balance into a series where every day holds the minimum
      /// balance from that day through yearEnd. Each series is stored in the result under that
      /// location's key and sized to the result's day count.
      /// </summary>
      internal static void ApplySuffixMinimums(
         HistoryResult result,
         System.DateTime yearEnd,
         System.Collections.Generic.Dictionary<string, (double, double, string)> positions,
         System.Collections.Generic.Dictionary<(string, string), double> openG,
         System.Collections.Generic.Dictionary<(string, string), double> closeG,
         System.Collections.Generic.Dictionary<string, string> voucherTypes,
         System.Collections.Generic.IEnumerable<TradeRecord> trades
      )
      {
         System.Collections.Generic.Dictionary<string, double[]> balances =
            BuildDailyBalances(result.GetStartDate(), yearEnd, positions, openG, closeG, voucherTypes, trades);

         // Counts days from the result's start through yearEnd inclusive, matching the array
         // length BuildDailyBalances uses.
         int dayCount = (yearEnd.Date - result.GetStartDate().Date).Days + 1;
         int resultDays = result.GetDayCount();
         // When BuildDailyBalances finds no days it returns an empty map, so this loop never
         // indexes an empty array.
         foreach (System.Collections.Generic.KeyValuePair<string, double[]> entry in balances)
         {
            double[] minimums = new double[dayCount];
            double minimum = double.MaxValue;
            // Walks backwards, keeping the smallest value seen so far. For example, balances 5, 3,
            // 7, 4 give 3, 3, 4, 4.
            for (int day = dayCount - 1; day >= 0; day--)
            {
               minimum = System.Math.Min(minimum, entry.Value[day]);
               minimums[day] = minimum;
            }

            double[] values = new double[resultDays];
            // Days beyond yearEnd reuse the last minimum. A result range shorter than the balance
            // window simply drops the tail.
            for (int day = 0; day < resultDays; day++)
               values[day] = minimums[System.Math.Min(day, dayCount - 1)];
            // Stored through the indexer, so an existing entry under the same key is replaced.
            result.GetSeriesBySymbol()[entry.Key] = values;
         }
      }

      /// <summary>
      /// Produces running balances per symbol-and-location key from startDate to endDate. First it
      /// checks each position's opening and closing totals, summed over all locations, against the
      /// summary figures and rejects symbols that disagree. Next it adds each counted trade leg's
      /// signed quantity to its day and location. Finally it accumulates the flows from the opening
      /// figure and lowers the series when it ends above the closing figure. Rejected symbols get
      /// no series.
      /// </summary>
      internal static System.Collections.Generic.Dictionary<string, double[]> BuildDailyBalances(
         System.DateTime startDate,
         System.DateTime endDate,
         System.Collections.Generic.Dictionary<string, (double, double, string)> positions,
         System.Collections.Generic.Dictionary<(string, string), double> openG,
         System.Collections.Generic.Dictionary<(string, string), double> closeG,
         System.Collections.Generic.Dictionary<string, string> voucherTypes,
         System.Collections.Generic.IEnumerable<TradeRecord> trades
      )
      {
         System.Collections.Generic.Dictionary<string, double[]> balances =
            new System.Collections.Generic.Dictionary<string, double[]>(System.StringComparer.OrdinalIgnoreCase);
         int dayCount = (endDate.Date - startDate.Date).Days + 1;
         // A reversed range or null positions gives an empty map.
         if (dayCount <= 0 || positions == null)
            return balances;

         // Holds symbols excluded from output. It is filled by the reconciliation check and by
         // legs whose allocations cannot be split.
         System.Collections.Generic.HashSet<string> rejected =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
         foreach (System.Collections.Generic.KeyValuePair<string, (double, double, string)> position in positions)
         {
            string symbol = position.Key;
            // Sums across every location of the symbol, so a balance split across locations can
            // still match the single summary figure.
            double openTotal = openG
               .Where(kv => string.Equals(kv.Key.Item1, symbol, System.StringComparison.OrdinalIgnoreCase))
               .Sum(kv => kv.Value);
            double closeTotal = closeG
               .Where(kv => string.Equals(kv.Key.Item1, symbol, System.StringComparison.OrdinalIgnoreCase))
               .Sum(kv => kv.Value);
            // Item1 is compared with the opening total and Item2 with the closing total. A gap
            // beyond Tolerance on either rejects the symbol and logs the four figures without
            // throwing.
            if (
               System.Math.Abs(openTotal - position.Value.Item1) > Tolerance
               || System.Math.Abs(closeTotal - position.Value.Item2) > Tolerance
            )
            {
               rejected.Add(symbol);
               string message =
                  symbol
                  + App.Strings.StringTable.zv()
                  + global::Ledger.DecimalRounding.FormatAmount(openTotal, null)
                  + App.Strings.StringTable.CachedString360()
                  + global::Ledger.DecimalRounding.FormatAmount(closeTotal, null)
                  + App.Strings.StringTable.zW()
                  + global::Ledger.DecimalRounding.FormatAmount(position.Value.Item1, null)
                  + App.Strings.StringTable.CachedString360()
                  + global::Ledger.DecimalRounding.FormatAmount(position.Value.Item2, null)
                  + App.Strings.StringTable.zw();
               global::Ledger.ServiceGateway.LogError(App.Strings.StringTable.zV(), new System.Exception(message));
            }
         }

         System.Collections.Generic.Dictionary<string, double[]> series =
            new System.Collections.Generic.Dictionary<string, double[]>(System.StringComparer.OrdinalIgnoreCase);

         // Lazily creates a zeroed array per key, so only locations that receive flows get one
         // here. Other locations are added later from the balance keys.
         double[] GetSeries(string seriesKey)
         {
            if (!series.TryGetValue(seriesKey, out double[] values))
               series[seriesKey] = values = new double[dayCount];
            return values;
         }

         foreach (TradeRecord trade in trades ?? System.Linq.Enumerable.Empty<TradeRecord>())
         {
            // Skips drafts, voided and internal trades, and trades whose date text does not parse
            // with the expected format.
            if (
               trade.GetIsDraft()
               || trade.GetIsVoided()
               || trade.GetIsInternal()
               || !System.DateTime.TryParseExact(
                  trade.GetSymbol(),
                  App.Strings.StringTable.DecodedString167(),
                  System.Globalization.CultureInfo.InvariantCulture,
                  System.Globalization.DateTimeStyles.None,
                  out System.DateTime date
               )
            )
               continue;

            // Day index counted from startDate; trades outside the window are ignored.
            int day = (date.Date - startDate.Date).Days;
            if (day < 0 || day >= dayCount)
               continue;

            string voucherType = ResolveVoucherType(voucherTypes, trade.GetAccount());
            if (ExcludedVoucherTypes.Contains(voucherType))
               continue;

            foreach (TradeLeg leg in trade.GetLegs())
            {
               // Skips legs whose symbol has no position or has already been rejected.
               if (!positions.ContainsKey(leg.GetSymbol()) || rejected.Contains(leg.GetSymbol()))
                  continue;
               // With zero or one allocation, the whole leg quantity goes to that allocation's
               // location, or to the default location when there is none.
               if (leg.Allocations.Count <= 1)
               {
                  string location =
                     leg.Allocations.Count == 1
                        ? leg.Allocations[0].Item1
                        : App.Strings.StringTable.DecodedString35();
                  GetSeries(BuildKey(leg.GetSymbol(), location))[day] +=
                     SignedQuantity(voucherType, leg.GetQuantity(), leg.GetPrice());
               }
               else if (leg.Allocations.All(allocation => allocation.Item2.HasValue))
               {
                  // With several allocations that all carry a quantity, each location receives its
                  // own quantity, signed using the leg's price.
                  foreach ((string location, double? quantity) in leg.Allocations)
                     GetSeries(BuildKey(leg.GetSymbol(), location))[day] +=
                        SignedQuantity(voucherType, quantity.Value, leg.GetPrice());
               }
               else
               {
                  // Several allocations with any quantity missing cannot be split, so the whole
                  // symbol is rejected and logged. Flows already added for it stay in series but
                  // are skipped when balances are built below.
                  rejected.Add(leg.GetSymbol());
                  string message =
                     leg.GetSymbol()
                     + App.Strings.StringTable.zX()
                     + trade.GetSymbol()
                     + App.Strings.StringTable.zx()
                     + leg.Allocations.Count
                     + App.Strings.StringTable.zY()
                     + App.Strings.StringTable.zy();
                  global::Ledger.ServiceGateway.LogError(App.Strings.StringTable.zV(), new System.Exception(message));
               }
            }
         }

         // Keys come from opening, closing and flow data. A location with a balance but no trades
         // still gets a flat series, and one with trades but no balances starts from zero.
         System.Collections.Generic.HashSet<string> keys =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
         foreach ((string symbol, string location) in openG.Keys.Concat(closeG.Keys))
            keys.Add(BuildKey(symbol, location));
         foreach (string seriesKey in series.Keys)
            keys.Add(seriesKey);

         foreach (string key in keys)
         {
            // The key is split at the first separator; everything after it is treated as the
            // location.
            int separator = key.IndexOf(KeySeparator);
            string symbol = key.Substring(0, separator);
            string location = key.Substring(separator + 1);
            if (!positions.ContainsKey(symbol) || rejected.Contains(symbol))
               continue;

            // SumFor normalizes the stored locations, so a blank location in the balances matches
            // the default location in the key.
            double opening = SumFor(openG, symbol, location);
            double closing = SumFor(closeG, symbol, location);
            // A key with no flows gets all-zero flows, so its series stays constant at the opening
            // figure.
            double[] flows = series.TryGetValue(key, out double[] found)
               ? found
               : new double[dayCount];
            double[] running = new double[dayCount];
            double total = opening;
            // Builds the running total. For example, an opening of 10 with flows +2 and -1 gives
            // 12, 11.
            for (int day = 0; day < dayCount; day++)
            {
               total += flows[day];
               running[day] = total;
            }

            // Only an end above the closing figure is corrected: every day is lowered by the
            // excess and the case is logged. An end below the closing figure is kept as computed.
            // Continuing the example with a closing of 9, the excess of 2 gives 10, 9.
            double excess = running[dayCount - 1] - closing;
            if (excess > Tolerance)
            {
               for (int day = 0; day < dayCount; day++)
                  running[day] -= excess;
               string message =
                  symbol
                  + App.Strings.StringTable.lJ()
                  + location
                  + App.Strings.StringTable.zZ()
                  + global::Ledger.DecimalRounding.FormatAmount(running[dayCount - 1] + excess, null)
                  + App.Strings.StringTable.zz()
                  + endDate.ToString(App.Strings.StringTable.qG())
                  + App.Strings.StringTable.CachedString536()
                  + global::Ledger.DecimalRounding.FormatAmount(closing, null)
                  + App.Strings.StringTable.aAA()
                  + global::Ledger.DecimalRounding.FormatAmount(excess, null)
                  + App.Strings.StringTable.CachedString362();
               global::Ledger.ServiceGateway.LogError(App.Strings.StringTable.zV(), new System.Exception(message));
            }

            balances[key] = running;
         }

         return balances;
      }

      /// <summary>
      /// Adds every entry for the symbol and location, comparing case-insensitively after
      /// normalizing each stored location. It scans the whole map on each call and returns 0 when
      /// nothing matches.
      /// </summary>
      private static double SumFor(
         System.Collections.Generic.Dictionary<(string, string), double> map,
         string symbol,
         string location
      )
      {
         double total = 0;
         foreach (System.Collections.Generic.KeyValuePair<(string, string), double> entry in map)
         {
            if (
               string.Equals(entry.Key.Item1, symbol, System.StringComparison.OrdinalIgnoreCase)
               && string.Equals(NormalizeName(entry.Key.Item2), location, System.StringComparison.OrdinalIgnoreCase)
            )
               total += entry.Value;
         }

         return total;
      }

      /// <summary>
      /// Sends one balance request whose range starts and ends on the same date, validates the
      /// response, and parses it filtered to the given symbols.
      /// </summary>
      internal static System.Collections.Generic.Dictionary<(string, string), double> LoadDailyFlows(
         string company,
         System.DateTime date,
         System.Collections.Generic.HashSet<string> symbols
      )
      {
         string response = global::Ledger.ServiceGateway.SendWithDefaultTimeout(BuildClosingRequest(company, date));
         EnsureValidResponse(
            response,
            App.Strings.StringTable.aAa() + date.ToString(App.Strings.StringTable.GetString914()));
         return ParseFlows(response, symbols);
      }

      /// <summary>
      /// Finds each matching block in the response, reads symbol, location and amount from its
      /// tags, and sums the amounts per symbol and normalized location. A null symbol set keeps
      /// every block, and a null response is replaced by a string-table default before matching.
      /// </summary>
      internal static System.Collections.Generic.Dictionary<(string, string), double> ParseFlows(
         string response,
         System.Collections.Generic.HashSet<string> symbols
      )
      {
         System.Collections.Generic.Dictionary<(string, string), double> flows =
            new System.Collections.Generic.Dictionary<(string, string), double>();
         foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
                     response ?? App.Strings.StringTable.DecodedString35(),
                     App.Strings.StringTable.aAB(),
                     System.Text.RegularExpressions.RegexOptions.IgnoreCase
                        | System.Text.RegularExpressions.RegexOptions.Singleline
                  ))
         {
            string block = match.Value;
            string symbol = global::Allocation.ArticleIndex.ExtractTagValue(block, App.Strings.StringTable.zH());
            // Symbol matching uses whatever comparer the caller's set has; BuildHistory passes a
            // case-insensitive one.
            if (symbols != null && !symbols.Contains(symbol))
               continue;
            (string, string) key = (
               symbol,
               NormalizeName(global::Allocation.ArticleIndex.ExtractTagValue(block, App.Strings.StringTable.MX()))
            );
            // A missing key leaves existing at 0, so repeated blocks for the same symbol and
            // location add up.
            flows.TryGetValue(key, out double existing);
            flows[key] = existing + ParseAmount(
               global::Allocation.ArticleIndex.ExtractTagValue(block, App.Strings.StringTable.zh()));
         }

         return flows;
      }

      /// <summary>
      /// Parses an amount leniently and returns 0 for blank text or anything that does not parse.
      /// </summary>
      internal static double ParseAmount(string text)
      {
         if (string.IsNullOrWhiteSpace(text))
            return 0;
         // Two string-table substitutions run before any parsing.
         text = text.Replace(
               App.Strings.StringTable.aAb(),
               App.Strings.StringTable.DecodedString335()
            )
            .Replace(
               App.Strings.StringTable.DecodedString282(),
               App.Strings.StringTable.DecodedString35()
            );
         // Everything from the first '=' onward is dropped before the number is searched for.
         int equalsIndex = text.IndexOf('=');
         if (equalsIndex >= 0)
            text = text.Substring(0, equalsIndex);
         // Only the first match of the string-table pattern is parsed, using the invariant culture
         // and any number style.
         System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(
               text,
               App.Strings.StringTable.aAC()
            );
         return !match.Success
            || !double.TryParse(
               match.Value.Replace(
                  App.Strings.StringTable.DecodedString37(),
                  App.Strings.StringTable.DecodedString35()
               ),
               System.Globalization.NumberStyles.Any,
               System.Globalization.CultureInfo.InvariantCulture,
               out double value
            )
               ? 0
               : value;
      }

      /// <summary>
      /// Splits the response into voucher blocks and builds one TradeRecord per block, holding its
      /// date text, voucher type, three flags and legs. Entries without a symbol are dropped, and
      /// allocations keep their document order.
      /// </summary>
      internal static System.Collections.Generic.List<TradeRecord> ParseTrades(string response)
      {
         System.Collections.Generic.List<TradeRecord> trades =
               new System.Collections.Generic.List<TradeRecord>();
         if (string.IsNullOrWhiteSpace(response))
            return trades;
         foreach (System.Text.RegularExpressions.Match match in VoucherRegex.Matches(response))
         {
            string block = match.Value;
            string voucherType = global::Allocation.ArticleIndex.ExtractTagValue(block, App.Strings.StringTable.ly());
            // When the type tag is empty, a second pattern is tried and its first group is trimmed
            // and entity-decoded. If that also fails, a string-table default is used.
            if (voucherType.Length == 0)
            {
               System.Text.RegularExpressions.Match fallback =
                  System.Text.RegularExpressions.Regex.Match(
                     block,
                     App.Strings.StringTable.aAc(),
                     System.Text.RegularExpressions.RegexOptions.IgnoreCase
                  );
               voucherType = fallback.Success
                  ? global::Allocation.ArticleIndex.DecodeEntities(fallback.Groups[1].Value.Trim())
                  : App.Strings.StringTable.DecodedString35();
            }

            TradeRecord trade = new TradeRecord();
            // This value is later parsed as the trade date in BuildDailyBalances and, through
            // Category, in BuildResult.
            trade.SetSymbol(global::Allocation.ArticleIndex.ExtractTagValue(block, App.Strings.StringTable.DecodedString342()));
            trade.SetAccount(voucherType);
            trade.SetIsDraft(IsYes(global::Allocation.ArticleIndex.ExtractTagValue(block, App.Strings.StringTable.Mb())));
            trade.SetIsVoided(IsYes(global::Allocation.ArticleIndex.ExtractTagValue(block, App.Strings.StringTable.MC())));
            trade.SetIsInternal(IsYes(global::Allocation.ArticleIndex.ExtractTagValue(block, App.Strings.StringTable.Ma())));

            foreach (string entryBlock in global::Allocation.ArticleIndex.ExtractBlocks(block, App.Strings.StringTable.MU()))
            {
               string symbol = global::Allocation.ArticleIndex.ExtractTagValue(entryBlock, App.Strings.StringTable.Mu());
               if (string.IsNullOrWhiteSpace(symbol))
                  continue;
               // Quantity and price are read from the entry after removing whatever the
               // string-table pattern matches. The allocations below are read from the unmodified
               // entry.
               string entryBody = System.Text.RegularExpressions.Regex.Replace(
                  entryBlock,
                  App.Strings.StringTable.aAD(),
                  App.Strings.StringTable.DecodedString35(),
                  System.Text.RegularExpressions.RegexOptions.IgnoreCase
                     | System.Text.RegularExpressions.RegexOptions.Singleline
               );
               TradeLeg leg = new TradeLeg();
               leg.SetSymbol(symbol.Trim());
               leg.SetQuantity(ParseAmount(
                  global::Allocation.ArticleIndex.ExtractTagValue(entryBody, App.Strings.StringTable.MV())));
               // The price goes through ParseNumber rather than ParseAmount, so no '=' cut or
               // pattern search applies to it.
               leg.SetPrice(ParseNumber(
                  global::Allocation.ArticleIndex.ExtractTagValue(entryBody, App.Strings.StringTable.CachedString439())));
               foreach (string allocationBlock in global::Allocation.ArticleIndex.ExtractBlocks(
                           entryBlock,
                           App.Strings.StringTable.aAd()
                        ))
               {
                  // A blank allocation quantity is stored as null. When the leg has more than one
                  // allocation, that makes BuildDailyBalances reject the symbol.
                  string quantity = global::Allocation.ArticleIndex.ExtractTagValue(allocationBlock, App.Strings.StringTable.MV());
                  leg.Allocations.Add(
                     (
                        global::Allocation.ArticleIndex.ExtractTagValue(allocationBlock, App.Strings.StringTable.MX()),
                        string.IsNullOrWhiteSpace(quantity)
                              ? default(double?)
                              : ParseAmount(quantity)
                     )
                  );
               }

               trade.GetLegs().Add(leg);
            }

            trades.Add(trade);
         }

         return trades;
      }

      /// <summary>
      /// True only when the trimmed text equals the string-table value, ignoring case; null gives
      /// false.
      /// </summary>
      private static bool IsYes(string text)
      {
         return string.Equals(
            text?.Trim(),
            App.Strings.StringTable.DecodedString280(),
            System.StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>
      /// Removes one string-table substring, trims, and parses with the invariant culture. Null or
      /// unparseable input yields 0.
      /// </summary>
      private static double ParseNumber(string text)
      {
         return !double.TryParse(
               (text ?? App.Strings.StringTable.DecodedString35()).Replace(
                  App.Strings.StringTable.DecodedString282(),
                  App.Strings.StringTable.DecodedString35()
               )
                  .Trim(),
               System.Globalization.NumberStyles.Any,
               System.Globalization.CultureInfo.InvariantCulture,
               out double value
            )
               ? 0
               : value;
      }

      /// <summary>
      /// Builds the per-symbol series for the result. Signed quantities of counted records are
      /// added per day for each position symbol, accumulated from the opening figure, and lowered
      /// when they end above the closing figure. The totals are then turned into
      /// minimum-from-here-on values and sized to the result's day range. Locations are not split
      /// here, so all of a symbol's flow lands in one series.
      /// </summary>
      internal static HistoryResult BuildResult(
         System.DateTime startDate,
         System.DateTime endDate,
         System.DateTime yearEnd,
         System.Collections.Generic.Dictionary<string, (double, double, string)> positions,
         System.Collections.Generic.Dictionary<string, string> voucherTypes,
         System.Collections.Generic.IEnumerable<global::Allocation.ArticleIndex.DocumentRecord> records
      )
      {
         HistoryResult result = new HistoryResult();
         result.SetStartDate(startDate.Date);
         result.SetEndDate(endDate.Date);
         // Covers startDate to yearEnd. If yearEnd precedes startDate, the result keeps only its
         // dates.
         int dayCount = (yearEnd.Date - startDate.Date).Days + 1;
         if (dayCount <= 0)
            return result;

         System.Collections.Generic.Dictionary<string, double[]> flows = positions.Keys.ToDictionary(
            key => key,
            key => new double[dayCount],
            System.StringComparer.OrdinalIgnoreCase);

         foreach (global::Allocation.ArticleIndex.DocumentRecord record in records)
         {
            if (
               record.IsHidden
               || record.IsLocked
               || record.IsEnabled
               || !System.DateTime.TryParseExact(
                  record.Category,
                  App.Strings.StringTable.DecodedString167(),
                  System.Globalization.CultureInfo.InvariantCulture,
                  System.Globalization.DateTimeStyles.None,
                  out System.DateTime date
               )
            )
               continue;

            int day = (date.Date - startDate.Date).Days;
            if (day < 0 || day >= dayCount)
               continue;

            string voucherType = ResolveVoucherType(voucherTypes, record.Subcategory);
            if (ExcludedVoucherTypes.Contains(voucherType))
               continue;

            foreach (global::Allocation.ArticleIndex.ConnectionSettings reference in record.References)
            {
               // References are matched to positions by trimmed symbol, ignoring case; any other
               // reference is ignored.
               if (!flows.TryGetValue((reference.HostName ?? App.Strings.StringTable.DecodedString35()).Trim(), out double[] values))
                  continue;
               values[day] += SignedQuantity(voucherType, reference.ConnectTimeout, reference.KeepAlive);
            }
         }

         int resultDays = result.GetDayCount();
         foreach (System.Collections.Generic.KeyValuePair<string, (double, double, string)> position in positions)
         {
            double[] dayFlows = flows[position.Key];
            double[] running = new double[dayCount];
            double total = position.Value.Item1;
            for (int day = 0; day < dayCount; day++)
            {
               total += dayFlows[day];
               running[day] = total;
            }

            // Applies the same downward correction as BuildDailyBalances, against the summary's
            // own closing figure.
            double excess = running[dayCount - 1] - position.Value.Item2;
            if (excess > Tolerance)
            {
               for (int day = 0; day < dayCount; day++)
                  running[day] -= excess;
               string message =
                  position.Key
                  + App.Strings.StringTable.aAe()
                  + startDate.ToString(App.Strings.StringTable.qG())
                  + App.Strings.StringTable.aAF()
                  + global::Ledger.DecimalRounding.FormatAmount(running[dayCount - 1] + excess, null)
                  + App.Strings.StringTable.CachedString433()
                  + App.Strings.StringTable.aAf()
                  + yearEnd.ToString(App.Strings.StringTable.qG())
                  + App.Strings.StringTable.CachedString536()
                  + global::Ledger.DecimalRounding.FormatAmount(position.Value.Item2, null)
                  + App.Strings.StringTable.aAA()
                  + global::Ledger.DecimalRounding.FormatAmount(excess, null)
                  + App.Strings.StringTable.CachedString362();
               global::Ledger.ServiceGateway.LogError(App.Strings.StringTable.aAE(), new System.Exception(message));
            }

            // Suffix minimum, computed the same way as in ApplySuffixMinimums.
            double[] minimums = new double[dayCount];
            double minimum = double.MaxValue;
            for (int day = dayCount - 1; day >= 0; day--)
            {
               minimum = System.Math.Min(minimum, running[day]);
               minimums[day] = minimum;
            }

            double[] values = new double[resultDays];
            for (int day = 0; day < resultDays; day++)
               values[day] = minimums[System.Math.Min(day, dayCount - 1)];
            result.GetSeriesBySymbol()[position.Key] = values;
            result.GetLabelsBySymbol()[position.Key] = position.Value.Item3 ?? App.Strings.StringTable.DecodedString35();
         }

         return result;
      }

      /// <summary>
      /// Derives the symbol list and date range from a request and its details, then delegates to
      /// BuildHistory with Headword as the company argument.
      /// </summary>
      public static HistoryResult BuildFromRequest(
         global::Allocation.WordEntry request,
         System.Collections.Generic.IEnumerable<VoucherDetail> details,
         System.Action<string> progress = null,
         System.Threading.CancellationToken cancellationToken = default
      )
      {
         // Keeps details that are non-null, have a positive LineQuantity and a LookupKey other
         // than one string-table value. Their LedgerName values are de-duplicated, ignoring case.
         System.Collections.Generic.List<string> symbols = (details ?? System.Linq.Enumerable.Empty<VoucherDetail>())
            .Where(detail => detail != null && detail.LineQuantity > 0 && detail.LookupKey != App.Strings.StringTable.lI())
            .Select(detail => detail.LedgerName)
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
         // The earlier of CreatedOn and ExpiresOn becomes the start.
         System.DateTime startDate = request.CreatedOn < request.ExpiresOn ? request.CreatedOn : request.ExpiresOn;
         // The later of UpdatedOn and CheckedOn becomes the end. BuildHistory still swaps the two
         // if they arrive reversed.
         System.DateTime endDate = request.UpdatedOn > request.CheckedOn ? request.UpdatedOn : request.CheckedOn;
         return BuildHistory(request.Headword, symbols, startDate, endDate, progress, cancellationToken);
      }

      /// <summary>
      /// Throws with the given context when the response is blank. It also throws when the response
      /// contains a marker string, appending the value of one tag from the response to the message.
      /// </summary>
      private static void EnsureValidResponse(string response, string context)
      {
         if (string.IsNullOrWhiteSpace(response))
            throw new System.Exception(
               App.Strings.StringTable.aAG() + context + App.Strings.StringTable.CachedString362());

         if (response.IndexOf(App.Strings.StringTable.DecodedString254(), System.StringComparison.OrdinalIgnoreCase) >= 0)
            throw new System.Exception(
               App.Strings.StringTable.aAg()
               + context
               + App.Strings.StringTable.CachedString583()
               + global::Allocation.ArticleIndex.ExtractTagValue(response, App.Strings.StringTable.km())
            );
      }

      /// <summary>
      /// Resolves each named voucher type to a root by following Alias links through the table,
      /// then maps the name to that root's Owner, or to its Name when Owner is blank. Duplicate
      /// names keep the first entry.
      /// </summary>
      private static System.Collections.Generic.Dictionary<string, string> ResolveVoucherTypes(
         System.Collections.Generic.List<global::Allocation.ArticleIndex.ArchiveEntry> entries
      )
      {
         System.Collections.Generic.Dictionary<string, global::Allocation.ArticleIndex.ArchiveEntry> byName = entries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Name))
            .GroupBy(entry => entry.Name, System.StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
               group => group.Key,
               group => group.First(),
               System.StringComparer.OrdinalIgnoreCase);

         System.Collections.Generic.Dictionary<string, string> resolved =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
         foreach (global::Allocation.ArticleIndex.ArchiveEntry entry in byName.Values)
         {
            global::Allocation.ArticleIndex.ArchiveEntry current = entry;
            // The chain stops on a blank alias, an alias equal to its own name, or an alias
            // missing from the table, and is capped at 20 steps so a cycle cannot loop forever.
            // For example, if A aliases B, B aliases C and C has no alias, A maps to C's owner.
            for (int depth = 0; depth < 20; depth++)
            {
               if (
                  string.IsNullOrWhiteSpace(current.Alias)
                  || string.Equals(current.Alias, current.Name, System.StringComparison.OrdinalIgnoreCase)
                  || !byName.TryGetValue(current.Alias, out global::Allocation.ArticleIndex.ArchiveEntry parent)
               )
                  break;
               current = parent;
            }

            resolved[entry.Name] = string.IsNullOrWhiteSpace(current.Owner) ? current.Name : current.Owner;
         }

         return resolved;
      }

      /// <summary>
      /// The company text goes through EncodePlaceholders, and both dates use the same format that
      /// trade dates are parsed with.
      /// </summary>
      private static string BuildSummaryRequest(string company, System.DateTime startDate, System.DateTime endDate)
      {
         return App.Strings.StringTable.aAH()
            + global::Ledger.TextHelper.EncodePlaceholders(company)
            + App.Strings.StringTable.aAh()
            + startDate.ToString(App.Strings.StringTable.DecodedString167())
            + App.Strings.StringTable.aAI()
            + endDate.ToString(App.Strings.StringTable.DecodedString167())
            + App.Strings.StringTable.aAi();
      }

      /// <summary>
      /// Start and end are the same date, giving a single-day query.
      /// </summary>
      private static string BuildClosingRequest(string company, System.DateTime date)
      {
         return App.Strings.StringTable.aAJ()
            + global::Ledger.TextHelper.EncodePlaceholders(company)
            + App.Strings.StringTable.aAh()
            + date.ToString(App.Strings.StringTable.DecodedString167())
            + App.Strings.StringTable.aAI()
            + date.ToString(App.Strings.StringTable.DecodedString167())
            + App.Strings.StringTable.aAj();
      }

      /// <summary>
      /// Dates use a separate format with the invariant culture, and the range appears twice in the
      /// request.
      /// </summary>
      private static string BuildVoucherRequest(string company, System.DateTime startDate, System.DateTime endDate)
      {
         string from = startDate.ToString(
            App.Strings.StringTable.DecodedString55(),
            System.Globalization.CultureInfo.InvariantCulture);
         string to = endDate.ToString(
            App.Strings.StringTable.DecodedString55(),
            System.Globalization.CultureInfo.InvariantCulture);
         return App.Strings.StringTable.aAK()
            + global::Ledger.TextHelper.EncodePlaceholders(company)
            + App.Strings.StringTable.aAh()
            + from
            + App.Strings.StringTable.aAI()
            + to
            + App.Strings.StringTable.aAk()
            + from
            + App.Strings.StringTable.lW()
            + to
            + App.Strings.StringTable.aAL();
      }

      /// <summary>
      /// Only the encoded company varies between calls.
      /// </summary>
      private static string BuildVoucherTypeRequest(string company)
      {
         return App.Strings.StringTable.aAl()
            + global::Ledger.TextHelper.EncodePlaceholders(company)
            + App.Strings.StringTable.aAM();
      }

      /// <summary>
      /// Holds the requested date range and two case-insensitive maps filled by BuildResult and
      /// ApplySuffixMinimums. The first holds value series keyed by symbol or by
      /// symbol-and-location key; the second holds labels keyed by symbol.
      /// </summary>
      public sealed class HistoryResult
      {
         private System.DateTime startDate;
         private System.DateTime endDate;

         private readonly System.Collections.Generic.Dictionary<string, double[]> seriesBySymbol =
            new System.Collections.Generic.Dictionary<string, double[]>(System.StringComparer.OrdinalIgnoreCase);

         private readonly System.Collections.Generic.Dictionary<string, string> labelsBySymbol =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

         public System.DateTime GetStartDate() => startDate;

         public void SetStartDate(System.DateTime value) => startDate = value;

         public System.DateTime GetEndDate() => endDate;

         public void SetEndDate(System.DateTime value) => endDate = value;

         internal System.Collections.Generic.Dictionary<string, double[]> GetSeriesBySymbol() => seriesBySymbol;

         internal System.Collections.Generic.Dictionary<string, string> GetLabelsBySymbol() => labelsBySymbol;

         /// <summary>
         /// Inclusive count; for example, 1 to 31 January gives 31. Reversed dates give zero or
         /// less.
         /// </summary>
         public int GetDayCount() => (GetEndDate().Date - GetStartDate().Date).Days + 1;

         /// <summary>
         /// Trims before the lookup; null gives false.
         /// </summary>
         public bool ContainsSymbol(string symbol) => symbol != null && GetSeriesBySymbol().ContainsKey(symbol.Trim());
      }

      /// <summary>
      /// Holds one parsed voucher: symbol carries the date text and account the voucher type, as
      /// ParseTrades sets them.
      /// </summary>
      internal sealed class TradeRecord
      {
         private string symbol = App.Strings.StringTable.DecodedString35();
         private string account = App.Strings.StringTable.DecodedString35();
         private bool isDraft;
         private bool isVoided;
         private bool isInternal;
         private readonly System.Collections.Generic.List<TradeLeg> legs = new System.Collections.Generic.List<TradeLeg>();

         public string GetSymbol() => symbol;

         public void SetSymbol(string value) => symbol = value;

         public string GetAccount() => account;

         public void SetAccount(string value) => account = value;

         public bool GetIsDraft() => isDraft;

         public void SetIsDraft(bool value) => isDraft = value;

         public bool GetIsVoided() => isVoided;

         public void SetIsVoided(bool value) => isVoided = value;

         public bool GetIsInternal() => isInternal;

         public void SetIsInternal(bool value) => isInternal = value;

         public System.Collections.Generic.List<TradeLeg> GetLegs() => legs;
      }

      /// <summary>
      /// Holds one voucher entry. Price is the amount whose sign SignedQuantity uses when the
      /// voucher type decides nothing. Allocations pairs a location with an optional quantity.
      /// </summary>
      internal sealed class TradeLeg
      {
         private string symbol = App.Strings.StringTable.DecodedString35();
         private double quantity;
         private double price;

         public string GetSymbol() => symbol;

         public void SetSymbol(string value) => symbol = value;

         public double GetQuantity() => quantity;

         public void SetQuantity(double value) => quantity = value;

         public double GetPrice() => price;

         public void SetPrice(double value) => price = value;

         public System.Collections.Generic.List<(string, double?)> Allocations { get; } =
            new System.Collections.Generic.List<(string, double?)>();
      }
   }
}
