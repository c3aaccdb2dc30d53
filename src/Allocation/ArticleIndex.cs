/*
 * Pulls voucher data for a company through ServiceGateway, turns each response into DocumentRecord
 * objects using regular expressions and plain string searches, and stores the results for each
 * period. It also refreshes a cached table of ledger balances in the local SQLite database.
 * ParseVoucherRange splits the range with SplitIntoMonths and calls ParseVoucherPeriod on each
 * piece. ParseVoucherPeriod builds the request, sends it, parses the reply with ParseVouchers and
 * passes the records to SaveRange. ReindexAndCount runs once after the last period. All extraction
 * works on text slices: ExtractBlocks cuts out nested blocks by counting tags, and ExtractTagValue
 * reads the first matching element. Failures inside a period or a summary load are caught and
 * returned as messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using App.Strings;
using Ledger;
using Microsoft.Data.Sqlite;

namespace Allocation;

/// <summary>
/// Parses Voucher Register XML (as returned by Tally's XML export) with regular expressions.
/// The document is read as text and every field is pulled out of the chunk of the document that
/// belongs to it: each voucher chunk is split into its nested <c>.LIST</c> blocks, so no XML parser
/// state or XPath evaluation is needed.
/// </summary>
public static partial class ArticleIndex
{
    /// <summary>The voucher fields requested from Tally: headers, ledger/bill allocations, e-way bill details and inventory entries.</summary>
    private const string VoucherFieldNames =
        "Date, Guid, VoucherTypeName, VoucherNumber, Partyledgername, Amount, AlterId, MasterId, IsDeleted, IsInvoice, IsCancelled, IsOptional, Narration, "
        + "BasicShipVesselNo, Reference, ReferenceDate, BasicShipDocumentNo, BasicShippingDate, BasicShipDeliveryNote, BasicPurchaseOrderNo, BasicShippedBy, "
        + "PartyName, PartyMailingName, Address, StateName, CountryOfResidence, GSTRegistrationType, PartyGSTIN, PlaceOfSupply, PartyPincode, "
        + "EWayBillDetails.BillNumber, EWayBillDetails.BillDate, EWayBillDetails.BillStatus, "
        + "AllLedgerEntries.LedgerName, AllLedgerEntries.Amount, AllLedgerEntries.IsDeemedPositive, "
        + "AllLedgerEntries.BillAllocations.Name, AllLedgerEntries.BillAllocations.BillType, AllLedgerEntries.BillAllocations.BillDate, AllLedgerEntries.BillAllocations.Amount, AllLedgerEntries.BillAllocations.InterestCollection.*, "
        + "AllLedgerEntries.InterestCollection.*, "
        + "AllInventoryEntries.StockItemName, AllInventoryEntries.ActualQty, AllInventoryEntries.BilledQty, AllInventoryEntries.Amount, AllInventoryEntries.Rate, "
        + "AllInventoryEntries.BatchAllocations.BatchName, AllInventoryEntries.BatchAllocations.GodownName, "
        + "LedgerEntries.LedgerName, LedgerEntries.Amount, LedgerEntries.IsDeemedPositive, "
        + "AllInventoryEntries.AccountingAllocations.LedgerName, AllInventoryEntries.AccountingAllocations.Amount, AllInventoryEntries.AccountingAllocations.IsDeemedPositive";

    private const int SchemaVersion = 1;

    #region Progressive pull

    /// <summary>
    /// Pulls the range one period after another. A period that fails does not stop the pull; its
    /// error is recorded on that period's summary. Re-indexing at the end is best-effort and only logged.
    /// </summary>
    /// <param name="company">Company name exactly as used by Tally.</param>
    /// <param name="from">First date to pull.</param>
    /// <param name="to">Last date to pull.</param>
    /// <param name="onProgress">Optional callback raised after each period has been attempted (period index, period count, that period's summary).</param>
    /// <param name="cancellationToken">Optional cancellation token; honoured between periods.</param>
    /// <returns>One summary per period of the range.</returns>
    public static List<ScanSummary> ParseVoucherRange(string company, DateTime from, DateTime to, PageCallback? onProgress = null, CancellationToken cancellationToken = default)
    {
        // A blank or whitespace company name is rejected before any request is built, so no period
        // is attempted.
        if (string.IsNullOrWhiteSpace(company))
        {
            throw new ArgumentException(StringTable.DecodedString1227());
        }
        // A reversed range is swapped rather than rejected, so the periods below always run
        // forward from the earlier date.
        if (to < from)
        {
            (from, to) = (to, from);
        }

        // Each pair returned here becomes one request. The loop keeps the pairs' order, so the
        // summaries line up index for index with the periods.
        var periods = SplitIntoMonths(from, to);
        var results = new List<ScanSummary>();
        for (var index = 0; index < periods.Count; index++)
        {
            // Cancellation is checked only before each period starts, so a period already sent
            // runs to completion. When it throws, the summaries gathered so far are not returned
            // to the caller.
            cancellationToken.ThrowIfCancellationRequested();
            var (periodFrom, periodTo) = periods[index];
            // ParseVoucherPeriod records failures from its try block on the summary instead of
            // throwing, so one bad period does not stop the later ones.
            var result = ParseVoucherPeriod(company, periodFrom, periodTo);
            results.Add(result);
            // The reported index is one-based. With twelve periods, the third call passes 3 and
            // 12.
            onProgress?.Invoke(index + 1, periods.Count, result);
        }

        // Re-indexing runs once, after every period, even when all of them failed. Any exception
        // from it is only logged, so the summaries are still returned.
        try
        {
            ReindexAndCount(company);
        }
        catch (Exception ex)
        {
            ServiceGateway.LogError(StringTable.DecodedString1228(), ex);
        }

        return results;
    }

    /// <summary>
    /// Requests one period from Tally, parses it, checks for a Tally error and saves the parsed
    /// vouchers. A thrown exception is recorded on the summary; it is never re-thrown.
    /// </summary>
    public static ScanSummary ParseVoucherPeriod(string company, DateTime from, DateTime to)
    {
        // StartedAt and FinishedAt hold the period bounds, not clock times. The label is the
        // period start formatted with the invariant culture, so it does not change with the
        // machine's locale.
        var summary = new ScanSummary
        {
            Label = from.ToString(StringTable.DecodedString1229(), CultureInfo.InvariantCulture),
            StartedAt = from,
            FinishedAt = to
        };
        // Wall-clock start, used after the try/catch to set Score to the elapsed seconds for both
        // successful and failed periods.
        var started = DateTime.UtcNow;

        try
        {
            string response = ServiceGateway.SendWithDefaultTimeout(BuildExportRequest(company, from, to));
            // ElapsedTicks receives the character length of the raw response, or 0 when the
            // response is null.
            summary.ElapsedTicks = response?.Length ?? 0;
            // An error marker found anywhere in the reply, in any letter case, is turned into an
            // exception. The catch below records it, and parsing and saving are skipped.
            if (!string.IsNullOrWhiteSpace(response) && response.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The first matching element gives the error detail. When it is empty, a fixed
                // fallback text is appended instead.
                string detail = ExtractTagValue(response, StringTable.DecodedString1117());
                throw new Exception(StringTable.DecodedString1230() + (string.IsNullOrEmpty(detail) ? StringTable.DecodedString1231() : detail));
            }

            // ParseVouchers returns an empty list for a blank response, so a blank reply leads to
            // zero rows being saved rather than an error.
            var vouchers = ParseVouchers(response, company);
            summary.RowCount = vouchers.Count;
            // The counters are filled from the parsed lists. ErrorCount totals ledger entries,
            // WarningCount totals inventory references and SkipCount totals bill rows across all
            // vouchers.
            summary.ErrorCount = vouchers.Sum(voucher => voucher.Metrics.Count);
            summary.WarningCount = vouchers.Sum(voucher => voucher.References.Count);
            summary.SkipCount = vouchers.Sum(voucher => voucher.Rows.Count);
            // Max throws on an empty sequence, so a period with no vouchers takes the 0 branch
            // instead.
            summary.ByteCount = vouchers.Count == 0 ? 0L : vouchers.Max(voucher => voucher.TotalBytes);
            // SaveRange is called even when the list is empty, as long as no earlier step threw.
            SaveRange(company, from, to, vouchers);
        }
        catch (Exception ex)
        {
            // The failure is recorded on the summary's Source and Notes fields, and the full
            // exception goes to the log.
            summary.Source = StringTable.DecodedString1232();
            summary.Notes = ex.Message;
            ServiceGateway.LogError(StringTable.DecodedString1233(), ex);
        }

        summary.Score = (DateTime.UtcNow - started).TotalSeconds;
        // This call sits outside the try block, so an exception thrown here reaches the caller of
        // ParseVoucherPeriod.
        InsertUsageEntry(company, summary);
        return summary;
    }

    /// <summary>Builds the Voucher Register export request for one company and period.</summary>
    internal static string BuildExportRequest(string company, DateTime from, DateTime to)
    {
        // Both bounds use the same format and the invariant culture, so the request text does not
        // depend on the current culture.
        string fromText = from.ToString(StringTable.DecodedString55(), CultureInfo.InvariantCulture);
        string toText = to.ToString(StringTable.DecodedString55(), CultureInfo.InvariantCulture);
        // Only the company name is passed through EncodePlaceholders. The two date texts go in
        // unchanged, and each appears twice in the request.
        return StringTable.DecodedString1234()
            + TextHelper.EncodePlaceholders(company)
            + StringTable.DecodedString1235()
            + fromText
            + StringTable.DecodedString1236()
            + toText
            + StringTable.DecodedString1237()
            + StringTable.DecodedString1238()
            + StringTable.DecodedString1239()
            + fromText
            + StringTable.DecodedString1240()
            + toText
            + StringTable.DecodedString1241();
    }

    #endregion

    #region Voucher parsing

    /// <summary>Parses every voucher chunk of a response into a record with its ledger, bill, inventory and balancing entries.</summary>
    public static List<DocumentRecord> ParseVouchers(string xml, string company)
    {
        var records = new List<DocumentRecord>();
        // A null or blank response yields an empty list instead of an exception from the regex
        // engine.
        if (string.IsNullOrWhiteSpace(xml))
        {
            return records;
        }

        // Each VoucherPattern match is one voucher chunk. Every later lookup searches only that
        // chunk, so fields never leak between vouchers.
        foreach (Match match in VoucherPattern.Matches(xml))
        {
            string chunk = match.Value;
            // A missing tag gives an empty string, or zero/false through ParseLong, ParseAmount
            // and IsTrueFlag, so a partial chunk still produces a record.
            var record = new DocumentRecord
            {
                Title = ExtractTagValue(chunk, StringTable.DecodedString1176()),
                Description = ExtractFirstTagValue(chunk, StringTable.DecodedString1242()),
                TotalRows = ParseLong(ExtractTagValue(chunk, StringTable.DecodedString1243())),
                TotalBytes = ParseLong(ExtractTagValue(chunk, StringTable.DecodedString1244())),
                Category = ExtractTagValue(chunk, StringTable.DecodedString342()),
                Subcategory = FirstNonEmpty(ExtractTagValue(chunk, StringTable.DecodedString1245()), ExtractFirstTagValue(chunk, StringTable.DecodedString1246())),
                Unit = ExtractTagValue(chunk, StringTable.DecodedString1247()),
                Format = ExtractTagValue(chunk, StringTable.DecodedString1248()),
                Threshold = ParseAmount(ExtractTagValue(chunk, StringTable.CachedString439())),
                IsEnabled = IsTrueFlag(ExtractTagValue(chunk, StringTable.DecodedString1249())),
                IsDefault = IsTrueFlag(ExtractTagValue(chunk, StringTable.DecodedString1250())),
                IsHidden = IsTrueFlag(ExtractTagValue(chunk, StringTable.DecodedString1251())),
                IsLocked = IsTrueFlag(ExtractTagValue(chunk, StringTable.DecodedString1252())),
                Formula = ExtractTagValue(chunk, StringTable.DecodedString1253()),
                Alias = ExtractTagValue(chunk, StringTable.DecodedString1254()),
                Prefix = ExtractTagValue(chunk, StringTable.DecodedString1255()),
                Caption = ExtractTagValue(chunk, StringTable.DecodedString1256()),
                Tooltip = ExtractTagValue(chunk, StringTable.DecodedString1257()),
                Comment = ExtractTagValue(chunk, StringTable.DecodedString1258()),
                Owner = ExtractTagValue(chunk, StringTable.DecodedString1259()),
                Version = ExtractTagValue(chunk, StringTable.DecodedString1260()),
                Revision = ExtractTagValue(chunk, StringTable.DecodedString1261()),
                Source = ExtractTagValue(chunk, StringTable.DecodedString1262()),
                Target = ExtractTagValue(chunk, StringTable.DecodedString1263()),
                Pattern = ExtractNameList(chunk),
                Signature = ExtractTagValue(chunk, StringTable.DecodedString1264()),
                Checksum = ExtractTagValue(chunk, StringTable.DecodedString1265()),
                GstRegistrationType = ExtractTagValue(chunk, StringTable.DecodedString1266()),
                PartyGstin = ExtractTagValue(chunk, StringTable.DecodedString1267()),
                PlaceOfSupply = ExtractTagValue(chunk, StringTable.DecodedString1268()),
                PartyPincode = ExtractTagValue(chunk, StringTable.DecodedString1269())
            };

            // The three joined strings from ExtractLedgerFields are stored, in order, as
            // EWayBillNumber, EWayBillDate and Address.
            var eWayBill = ExtractLedgerFields(chunk);
            record.EWayBillNumber = eWayBill.Item1;
            record.EWayBillDate = eWayBill.Item2;
            record.Address = eWayBill.Item3;

            // A chunk without a Title is dropped entirely, header fields included, and none of its
            // entries are read.
            if (string.IsNullOrWhiteSpace(record.Title))
            {
                continue;
            }

            // Ledger entries with their bill allocations.
            foreach (string ledgerBlock in ExtractBlocks(chunk, StringTable.DecodedString1270()))
            {
                // A ledger block without a name is skipped together with all the bill allocations
                // inside it.
                string ledgerName = ExtractTagValue(ledgerBlock, StringTable.DecodedString1271());
                if (string.IsNullOrWhiteSpace(ledgerName))
                {
                    continue;
                }

                // Metrics gets one entry per named ledger block, in document order, before any
                // merging. The merge below works on a separate list.
                record.Metrics.Add(new MetricEntry
                {
                    Name = ledgerName,
                    Weight = ParseAmount(ExtractTagValue(ledgerBlock, StringTable.CachedString439())),
                    IsActive = IsTrueFlag(ExtractTagValue(ledgerBlock, StringTable.DecodedString1272()))
                });

                // Only bill blocks nested inside this ledger block are read, so each row's Key
                // names the ledger it belongs to.
                foreach (string billBlock in ExtractBlocks(ledgerBlock, StringTable.DecodedString1273()))
                {
                    string billName = ExtractTagValue(billBlock, StringTable.DecodedString1274());
                    if (string.IsNullOrWhiteSpace(billName))
                    {
                        continue;
                    }

                    // When the bill has no unit of its own, the voucher's Category is used
                    // instead.
                    string billUnit = ExtractTagValue(billBlock, StringTable.DecodedString1275());
                    // FirstMatch supplies the text that the ExtractField calls below read. Numeric
                    // fields from it go through the same helpers that return zero when parsing
                    // fails.
                    string interest = FirstMatch(billBlock, StringTable.DecodedString1276());
                    record.Rows.Add(new LineItem
                    {
                        Key = ledgerName,
                        Kind = ExtractTagValue(billBlock, StringTable.DecodedString258()),
                        Group = billName,
                        Unit = billUnit.Length > 0 ? billUnit : record.Category,
                        Amount = ParseAmount(ExtractTagValue(billBlock, StringTable.CachedString439())),
                        Currency = ExtractField(interest, StringTable.DecodedString1277()),
                        Category = ExtractField(interest, StringTable.DecodedString1278()),
                        Place = ExtractField(interest, StringTable.DecodedString1279()),
                        Status = ExtractField(interest, StringTable.DecodedString1280()),
                        Detail = ExtractField(interest, StringTable.DecodedString1281()),
                        Title = ExtractField(interest, StringTable.DecodedString1282()),
                        Width = (int)ParseLong(ExtractField(interest, StringTable.DecodedString1283())),
                        Ratio = ParseAmount(ExtractField(interest, StringTable.DecodedString1284())),
                        Threshold = ParseAmount(ExtractField(interest, StringTable.DecodedString1285())),
                        Footer = ExtractField(interest, StringTable.DecodedString1286())
                    });
                }
            }

            // Interest collections of each ledger entry (bill allocations stripped first).
            foreach (string ledgerBlock in ExtractBlocks(chunk, StringTable.DecodedString1270()))
            {
                // This second pass over the same ledger blocks collects interest data at ledger
                // level only.
                string ledgerName = ExtractTagValue(ledgerBlock, StringTable.DecodedString1271());
                if (string.IsNullOrWhiteSpace(ledgerName))
                {
                    continue;
                }

                // The first pass used the same tag to read interest data inside bill allocations.
                // Removing those regions first stops that data from also being added here as
                // ledger annotations.
                string stripped = Regex.Replace(ledgerBlock, StringTable.DecodedString1287(), StringTable.DecodedString35(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
                foreach (string interestBlock in ExtractBlocks(stripped, StringTable.DecodedString1276()))
                {
                    string interestName = ExtractTagValue(interestBlock, StringTable.DecodedString258());
                    if (string.IsNullOrWhiteSpace(interestName))
                    {
                        continue;
                    }

                    // Each annotation pairs the ledger name (Name) with the interest block's name
                    // (Email) and its parsed amount (Score).
                    record.Annotations.Add(new Annotation
                    {
                        Name = ledgerName,
                        Email = interestName,
                        Score = ParseAmount(ExtractTagValue(interestBlock, StringTable.CachedString439()))
                    });
                }
            }

            // Inventory entries.
            foreach (string inventoryBlock in ExtractBlocks(chunk, StringTable.DecodedString1288()))
            {
                // An inventory block without an item name is skipped, so References holds only
                // named items.
                string itemName = ExtractTagValue(inventoryBlock, StringTable.DecodedString1289());
                if (string.IsNullOrWhiteSpace(itemName))
                {
                    continue;
                }

                // ReadTimeout takes the second quantity when it parses to a non-zero value and
                // otherwise falls back to the first. For example, a missing second quantity with a
                // first of "5" gives 5.
                record.References.Add(new ConnectionSettings
                {
                    HostName = itemName,
                    ConnectTimeout = ParseQuantity(ExtractTagValue(inventoryBlock, StringTable.DecodedString1290())),
                    ReadTimeout = ParseQuantity(ExtractTagValue(inventoryBlock, StringTable.DecodedString1291())) != 0d
                        ? ParseQuantity(ExtractTagValue(inventoryBlock, StringTable.DecodedString1291()))
                        : ParseQuantity(ExtractTagValue(inventoryBlock, StringTable.DecodedString1290())),
                    RetryDelay = ParseRate(ExtractTagValue(inventoryBlock, StringTable.DecodedString1292())),
                    KeepAlive = ParseAmount(ExtractTagValue(inventoryBlock, StringTable.CachedString439())),
                    UserAgent = ExtractTagValue(inventoryBlock, StringTable.DecodedString1293()),
                    ProxyUrl = ExtractTagValue(inventoryBlock, StringTable.DecodedString1294())
                });
            }

            // Accounting allocations of the inventory entries.
            var inventoryEntries = new List<MetricEntry>();
            // This pass reads the inventory blocks again but does not check the item name, so
            // allocations of an unnamed item are still collected.
            foreach (string inventoryBlock in ExtractBlocks(chunk, StringTable.DecodedString1288()))
            {
                foreach (string allocationBlock in ExtractBlocks(inventoryBlock, StringTable.DecodedString1295()))
                {
                    string ledgerName = ExtractTagValue(allocationBlock, StringTable.DecodedString1271());
                    if (string.IsNullOrWhiteSpace(ledgerName))
                    {
                        continue;
                    }

                    inventoryEntries.Add(new MetricEntry
                    {
                        Name = ledgerName,
                        Weight = ParseAmount(ExtractTagValue(allocationBlock, StringTable.CachedString439())),
                        IsActive = IsTrueFlag(ExtractTagValue(allocationBlock, StringTable.DecodedString1272()))
                    });
                }
            }

            // Plain ledger entries of invoice vouchers.
            var ledgerEntries = new List<MetricEntry>();
            // These blocks feed only the balancing list below, not Metrics.
            foreach (string entryBlock in ExtractBlocks(chunk, StringTable.DecodedString1296()))
            {
                string ledgerName = ExtractTagValue(entryBlock, StringTable.DecodedString1271());
                if (string.IsNullOrWhiteSpace(ledgerName))
                {
                    continue;
                }

                ledgerEntries.Add(new MetricEntry
                {
                    Name = ledgerName,
                    Weight = ParseAmount(ExtractTagValue(entryBlock, StringTable.CachedString439())),
                    IsActive = IsTrueFlag(ExtractTagValue(entryBlock, StringTable.DecodedString1272()))
                });
            }

            // Party ledger first, then the inventory allocations, then the remaining ledger entries.
            if (ledgerEntries.Count > 0)
            {
                // The order is: first ledger entry, then the inventory allocations, then the
                // remaining ledger entries. With ledger entries A and B and allocation X,
                // Baselines becomes A, X, B.
                record.Baselines.Add(ledgerEntries[0]);
                record.Baselines.AddRange(inventoryEntries);
                for (int index = 1; index < ledgerEntries.Count; index++)
                {
                    record.Baselines.Add(ledgerEntries[index]);
                }
            }
            else
            {
                // With no plain ledger entries, only the inventory allocations take part.
                record.Baselines.AddRange(inventoryEntries);
            }

            // Merge entries of the same ledger.
            if (record.Baselines.Count > 1)
            {
                // Entries are merged by name, trimmed and compared without regard to case. The
                // first occurrence keeps its spelling, its IsActive flag and its position. Copies
                // are used, so the source entries keep their own weights.
                var merged = new List<MetricEntry>();
                var positions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (MetricEntry entry in record.Baselines)
                {
                    // A null name becomes an empty key, so all nameless entries merge into one.
                    string key = (entry.Name ?? StringTable.DecodedString35()).Trim();
                    if (positions.TryGetValue(key, out int position))
                    {
                        // Summed weights are rounded to four decimals. "Sales" 100 and " sales "
                        // 50.25 merge into one "Sales" entry of 150.25.
                        merged[position].Weight = Math.Round(merged[position].Weight + entry.Weight, 4);
                    }
                    else
                    {
                        positions[key] = merged.Count;
                        merged.Add(new MetricEntry
                        {
                            Name = entry.Name,
                            Weight = entry.Weight,
                            IsActive = entry.IsActive
                        });
                    }
                }

                record.Baselines.Clear();
                record.Baselines.AddRange(merged);
            }

            // Only a balanced set that adds something beyond the ledger entries is kept.
            if (record.Baselines.Count > 0)
            {
                // The set must sum to zero within 0.005. For example, -1000 and 999.998 sum to
                // -0.002 and are kept, while -1000 and 999.99 sum to -0.01 and are cleared.
                if (Math.Abs(record.Baselines.Sum(entry => entry.Weight)) > 0.005)
                {
                    record.Baselines.Clear();
                }
            }

            // The set is also cleared when every one of its names already appears in Metrics,
            // since it would add no new ledger.
            if (!HasUnmatchedEntries(record.Metrics, record.Baselines))
            {
                record.Baselines.Clear();
            }

            // The record is kept whether or not its Baselines survived the two checks above.
            records.Add(record);
        }

        return records;
    }

    /// <summary>True when <paramref name="candidates"/> holds an entry whose normalized name is not among <paramref name="known"/>.</summary>
    private static bool HasUnmatchedEntries(List<MetricEntry> known, List<MetricEntry> candidates)
    {
        // An empty or null candidate list never counts as unmatched, while a null known list makes
        // any candidate unmatched.
        if (candidates == null || candidates.Count == 0)
        {
            return false;
        }
        if (known == null)
        {
            return true;
        }

        // Names are compared ordinally after GetNormalizedName, so only the normalized forms
        // decide a match.
        var names = new HashSet<string>(known.Select(GetNormalizedName), StringComparer.Ordinal);
        foreach (MetricEntry entry in candidates)
        {
            if (!names.Contains(GetNormalizedName(entry)))
            {
                return true;
            }
        }

        return false;
    }

    #endregion

    #region Field extraction (regex over the document text)

    /// <summary>Splits a chunk into its <paramref name="tag"/> blocks, keeping nested blocks of the same tag inside their parent.</summary>
    internal static List<string> ExtractBlocks(string text, string tag)
    {
        var blocks = new List<string>();
        // Both tag texts are built from string-table pieces around the tag name, and the searches
        // below ignore case.
        string openTag = StringTable.DecodedString1118() + tag + StringTable.DecodedString1297();
        string closeTag = StringTable.DecodedString1119() + tag + StringTable.DecodedString1297();
        int searchFrom = 0;
        while (true)
        {
            int start = text.IndexOf(openTag, searchFrom, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                break;
            }

            // Depth counts unclosed open tags. For open, open, close, close, depth goes 1, 2, 1,
            // 0, so the block ends at the close that matches the first open.
            int depth = 1;
            int position = start + openTag.Length;
            while (depth > 0)
            {
                int nextOpen = text.IndexOf(openTag, position, StringComparison.OrdinalIgnoreCase);
                int nextClose = text.IndexOf(closeTag, position, StringComparison.OrdinalIgnoreCase);
                // When no close tag is left, the block runs to the end of the text and the outer
                // search, now starting at the end, finds nothing more.
                if (nextClose < 0)
                {
                    position = text.Length;
                    break;
                }

                // An open tag that comes before the next close tag is a nested block of the same
                // tag, so depth rises instead of the block ending.
                if (nextOpen >= 0 && nextOpen < nextClose)
                {
                    depth++;
                    position = nextOpen + openTag.Length;
                }
                else
                {
                    depth--;
                    position = nextClose + closeTag.Length;
                }
            }

            // Math.Min keeps the substring within the text, even on the unclosed path.
            blocks.Add(text.Substring(start, Math.Min(position, text.Length) - start));
            // The search resumes after the whole block, so nested blocks of the same tag stay
            // inside their parent and are not returned on their own.
            searchFrom = position;
        }

        return blocks;
    }

    /// <summary>Joins the decoded, non-empty lines of a list block.</summary>
    internal static string ExtractNameList(string text)
    {
        // Only the first list match is used. Without one, the result is an empty string.
        Match listMatch = Regex.Match(text, StringTable.DecodedString1298(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!listMatch.Success)
        {
            return StringTable.DecodedString35();
        }

        var names = new List<string>();
        // Each line's first group is trimmed before decoding, and lines that end up empty are
        // dropped before the join.
        foreach (Match line in Regex.Matches(listMatch.Groups[1].Value, StringTable.DecodedString1299(), RegexOptions.IgnoreCase))
        {
            string name = DecodeEntities(line.Groups[1].Value.Trim());
            if (name.Length > 0)
            {
                names.Add(name);
            }
        }

        return string.Join(StringTable.CachedString489(), names);
    }

    /// <summary>E-way bill numbers, dates and statuses of a voucher, each joined into one string.</summary>
    internal static (string, string, string) ExtractLedgerFields(string text)
    {
        var numbers = new List<string>();
        var dates = new List<string>();
        var statuses = new List<string>();
        // Each match's first group is one bill body, and only the tags inside it are read.
        foreach (Match match in Regex.Matches(text, StringTable.DecodedString1300(), RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            string body = match.Groups[1].Value;
            string number = ExtractTagValue(body, StringTable.DecodedString1301());
            // A body without a number is skipped as a whole, so the number, date and status lists
            // stay the same length and aligned by position.
            if (number.Length == 0)
            {
                continue;
            }

            numbers.Add(number);
            dates.Add(ExtractTagValue(body, StringTable.DecodedString1275()));
            statuses.Add(ExtractTagValue(body, StringTable.DecodedString1302()));
        }

        // All three use the same separator. The statuses are joined only when at least one is
        // non-empty, so two blank statuses give an empty string rather than a bare separator.
        return (
            string.Join(StringTable.CachedString433(), numbers),
            string.Join(StringTable.CachedString433(), dates),
            statuses.Any(status => status.Length > 0) ? string.Join(StringTable.CachedString433(), statuses) : StringTable.DecodedString35());
    }

    /// <summary>Decoded, trimmed text of the first <paramref name="tag"/> element in a chunk.</summary>
    internal static string ExtractTagValue(string text, string tag)
    {
        // The tag text goes into the pattern as is, so it is read as regex syntax. Only the first
        // match is used, and its first group is trimmed before decoding.
        Match match = Regex.Match(text, StringTable.DecodedString1118() + tag + StringTable.DecodedString1303() + tag + StringTable.DecodedString1297(), RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return StringTable.DecodedString35();
        }

        return DecodeEntities(match.Groups[1].Value.Trim());
    }

    /// <summary>Decodes XML entities; text without an ampersand is returned as it is.</summary>
    internal static string DecodeEntities(string text)
    {
        // Null and empty input come back unchanged, so a null stays null.
        if (string.IsNullOrEmpty(text) || text.IndexOf('&') < 0)
        {
            return text;
        }

        return TextHelper.DecodePlaceholders(text);
    }

    /// <summary>Decoded, trimmed value that follows <paramref name="name"/> in a chunk.</summary>
    private static string ExtractFirstTagValue(string text, string name)
    {
        // The name is joined straight into the pattern. Only the first match's first group is
        // used, trimmed and then decoded.
        Match match = Regex.Match(text, name + StringTable.DecodedString1304(), RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return StringTable.DecodedString35();
        }

        return DecodeEntities(match.Groups[1].Value.Trim());
    }

    private static bool IsTrueFlag(string value)
    {
        // The value is trimmed and compared, ignoring case, with one string-table value. Null or
        // any other text gives false.
        return string.Equals(value?.Trim(), StringTable.DecodedString280(), StringComparison.OrdinalIgnoreCase);
    }

    private static long ParseLong(string value)
    {
        // The invariant culture and NumberStyles.Any are used. Null, empty or unparsable text
        // gives 0 instead of an exception.
        if (!long.TryParse((value ?? StringTable.DecodedString35()).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out long result))
        {
            return 0L;
        }

        return result;
    }

    private static double ParseAmount(string value)
    {
        // One string-table substring is removed before parsing. Any parse failure gives 0, so a
        // missing amount cannot be told apart from a zero one.
        if (!double.TryParse((value ?? StringTable.DecodedString35()).Replace(StringTable.DecodedString282(), StringTable.DecodedString35()).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double result))
        {
            return 0d;
        }

        return result;
    }

    /// <summary>Leading number of a quantity such as "12 Nos".</summary>
    private static double ParseQuantity(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0d;
        }

        // The same substring as in ParseAmount is removed, then only the first regex match is
        // parsed, so trailing unit text is ignored.
        Match match = Regex.Match(value.Replace(StringTable.DecodedString282(), StringTable.DecodedString35()), StringTable.DecodedString1305());
        if (!match.Success || !double.TryParse(match.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double result))
        {
            return 0d;
        }

        return result;
    }

    /// <summary>Number before the unit of a rate such as "10.00/Nos".</summary>
    private static double ParseRate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0d;
        }

        // Only the text before the first '/' is parsed. Without a slash, the whole value goes to
        // ParseQuantity.
        return ParseQuantity(value.Split('/', StringSplitOptions.None)[0]);
    }

    private static string FirstNonEmpty(params string[] values)
    {
        // A null array is treated as empty. The first value that is not blank is returned trimmed,
        // and an empty string is returned when none qualifies.
        foreach (string value in values ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return StringTable.DecodedString35();
    }

    #endregion

    #region Cached ledger summary

    /// <summary>
    /// Refreshes the cached ledger balances of a company for its stored period and returns the two
    /// counts read back afterwards, the elapsed seconds and an error message (empty on success).
    /// </summary>
    public static (int, int, double, string) LoadCachedSummary(string company)
    {
        // The start time feeds ElapsedSeconds on every return path, including the error ones.
        DateTime started = DateTime.UtcNow;
        try
        {
            string fromText = StringTable.DecodedString35();
            string toText = StringTable.DecodedString35();
            // The first connection only reads the stored period and is closed before the request
            // is sent, so no connection stays open while waiting for the reply.
            using (SqliteConnection connection = LocalDatabase.OpenConnection())
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = StringTable.DecodedString1306();
                    command.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        // Only the first row is read. A null second column makes the end equal the
                        // start.
                        if (reader.Read() && !reader.IsDBNull(0))
                        {
                            fromText = reader.GetString(0);
                            toText = reader.IsDBNull(1) ? fromText : reader.GetString(1);
                        }
                    }
                }
            }

            // The start text must be exactly eight characters long. A company with no stored row
            // keeps the empty string and stops here without sending a request.
            if (fromText.Length != 8)
            {
                return (0, 0, ElapsedSeconds(started), StringTable.DecodedString1307());
            }

            // Only the company name is encoded. The two stored texts are inserted exactly as read
            // from the database.
            string request = StringTable.DecodedString1308()
                + TextHelper.EncodePlaceholders(company)
                + StringTable.DecodedString1309()
                + fromText
                + StringTable.DecodedString1310()
                + toText
                + StringTable.DecodedString1311();
            string response = ServiceGateway.SendWithDefaultTimeout(request);
            // Blank replies, error replies and replies with no ledgers all return before the table
            // is touched, so the cached rows already there are kept.
            if (string.IsNullOrWhiteSpace(response))
            {
                return (0, 0, ElapsedSeconds(started), StringTable.DecodedString1312());
            }
            if (response.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return (0, 0, ElapsedSeconds(started), StringTable.DecodedString1313() + ExtractTagValue(response, StringTable.DecodedString1117()));
            }

            var entries = ParseLedgerEntries(response);
            if (entries.Count == 0)
            {
                return (0, 0, ElapsedSeconds(started), StringTable.DecodedString1314() + company + StringTable.DecodedString1315());
            }

            using SqliteConnection database = LocalDatabase.OpenConnection();
            // Clearing, inserting and updating share one transaction. An exception before Commit
            // disposes the transaction uncommitted, so the old rows stay.
            using (SqliteTransaction transaction = database.BeginTransaction())
            {
                using (SqliteCommand clearCommand = database.CreateCommand())
                {
                    clearCommand.Transaction = transaction;
                    // The clear command runs inside the transaction and takes no parameters.
                    clearCommand.CommandText = StringTable.DecodedString1316();
                    clearCommand.ExecuteNonQuery();
                }

                using (SqliteCommand insertCommand = database.CreateCommand())
                {
                    insertCommand.Transaction = transaction;
                    insertCommand.CommandText = StringTable.DecodedString1317();
                    // The three parameters are created once and only their values change per
                    // entry, so a single prepared command serves every row.
                    SqliteParameter nameParameter = insertCommand.Parameters.Add(StringTable.DecodedString1093(), SqliteType.Text);
                    SqliteParameter amountParameter = insertCommand.Parameters.Add(StringTable.DecodedString1094(), SqliteType.Real);
                    SqliteParameter closingParameter = insertCommand.Parameters.Add(StringTable.DecodedString185(), SqliteType.Real);
                    foreach (var entry in entries)
                    {
                        nameParameter.Value = entry.Item1;
                        amountParameter.Value = entry.Item2;
                        // The closing value is written only when it parsed. Otherwise it is stored
                        // as NULL, which keeps a missing closing distinct from a zero one.
                        if (entry.Item4)
                        {
                            closingParameter.Value = entry.Item3;
                        }
                        else
                        {
                            closingParameter.Value = DBNull.Value;
                        }
                        insertCommand.ExecuteNonQuery();
                    }
                }

                using (SqliteCommand updateCommand = database.CreateCommand())
                {
                    updateCommand.Transaction = transaction;
                    // After the rows are in place, the company row is updated within the same
                    // transaction.
                    updateCommand.CommandText = StringTable.DecodedString1318();
                    updateCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                    updateCommand.ExecuteNonQuery();
                }

                transaction.Commit();
            }

            using SqliteCommand countCommand = database.CreateCommand();
            // The counts are read after the commit and outside the transaction, so they reflect
            // the rows just written. A NULL column reads as 0.
            countCommand.CommandText = StringTable.DecodedString1319();
            countCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company);
            using SqliteDataReader countReader = countCommand.ExecuteReader();
            int firstCount = 0;
            int secondCount = 0;
            if (countReader.Read())
            {
                firstCount = countReader.IsDBNull(0) ? 0 : countReader.GetInt32(0);
                secondCount = countReader.IsDBNull(1) ? 0 : countReader.GetInt32(1);
            }

            return (firstCount, secondCount, ElapsedSeconds(started), StringTable.DecodedString35());
        }
        catch (Exception ex)
        {
            // Any exception is logged and returned as the message, together with zero counts and
            // the elapsed seconds.
            ServiceGateway.LogError(StringTable.DecodedString1320(), ex);
            return (0, 0, ElapsedSeconds(started), ex.Message);
        }
    }

    private static double ElapsedSeconds(DateTime started)
    {
        return (DateTime.UtcNow - started).TotalSeconds;
    }

    /// <summary>Ledger name, amount, closing amount and whether a closing amount was present, for each ledger in a response.</summary>
    internal static List<(string, double, double, bool)> ParseLedgerEntries(string xml)
    {
        var entries = new List<(string, double, double, bool)>();
        // The pattern is built on every call. Its named groups give the ledger name and the body
        // searched below.
        var ledgerPattern = new Regex(StringTable.DecodedString1321(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        foreach (Match match in ledgerPattern.Matches(xml))
        {
            string name = DecodeEntities(match.Groups[StringTable.DecodedString1322()].Value.Trim());
            // A match whose decoded name is empty adds no entry.
            if (name.Length == 0)
            {
                continue;
            }

            string body = match.Groups[StringTable.DecodedString1323()].Value;
            double amount = 0d;
            string amountText = ExtractTagValue(body, StringTable.DecodedString1324());
            if (amountText.Length > 0)
            {
                // A failed parse leaves the amount at 0 because TryParse sets its output to zero
                // on failure.
                double.TryParse(amountText.Replace(StringTable.DecodedString282(), StringTable.DecodedString35()), NumberStyles.Any, CultureInfo.InvariantCulture, out amount);
            }

            double closing = 0d;
            string closingText = ExtractTagValue(body, StringTable.DecodedString1325());
            // The flag is true only when the closing text is present and parses. An empty text
            // gives (0, false), and unparsable text also gives 0 with false.
            bool hasClosing = closingText.Length > 0 && double.TryParse(closingText.Replace(StringTable.DecodedString282(), StringTable.DecodedString35()), NumberStyles.Any, CultureInfo.InvariantCulture, out closing);
            entries.Add((name, amount, closing, hasClosing));
        }

        return entries;
    }

    #endregion
}
