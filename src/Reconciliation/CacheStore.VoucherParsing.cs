/*
 * The parts of CacheStore that the other files call and no file held: the voucher parser that
 * FetchChunk feeds, the saving of fetched periods and vouchers, and the small text helpers the
 * parsers share. Tag names follow the field list in CacheStore.ReportColumnNames.
 */
namespace Reconciliation;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Data.Sqlite;
using WebHost;
using Messages = global::Resources.Messages;

public static partial class CacheStore
{
    private const RegexOptions TagOptions = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    /// <summary>One voucher element of an export reply.</summary>
    private static readonly Regex EntryPattern = new(@"<VOUCHER\b[^>]*>.*?</VOUCHER>", TagOptions);

    /// <summary>One master element: its NAME attribute and its body.</summary>
    private static readonly Regex EntryPattern2 = new(@"<(?<tag>[A-Z.]+)\b[^>]*?\bNAME=""(?<value>[^""]*)""[^>]*>(?<inner>.*?)</\k<tag>>", TagOptions);

    /// <summary>The first name of a NAME.LIST block.</summary>
    private static readonly Regex SplitPattern = new(@"<NAME\.LIST\b[^>]*>\s*<NAME>(?<value>[^<]*)</NAME>", TagOptions);

    /// <summary>Oldest changed date per company, as yyyyMMdd.</summary>
    private static readonly Dictionary<string, string> LookupCache = new(StringComparer.Ordinal);

    /// <summary>Per company, the keys waiting for ReconcileEntry with their earliest date.</summary>
    private static readonly Dictionary<string, Dictionary<string, string>> ItemsByKey = new(StringComparer.Ordinal);

    private static readonly ConcurrentDictionary<string, long> Counters = new(StringComparer.Ordinal);

    /// <summary>The master types whose stored names ScanSections keeps in step: (type, collection, element, referencing table and column).</summary>
    private static IEnumerable<(string BsMonth, string P2, string BsYear, (string Hieref, string Column)[] Meta)> Rules =>
        new[] { (Messages.aJf(), Messages.aJf(), Messages.aJf().ToUpperInvariant(), new[] { (Messages.aJG(), Messages.Cz()) }) };

    /// <summary>The record types FetchRecords reads, each with its collection and element name.</summary>
    private static Dictionary<string, (string Table, string Id)> RuleMap
    {
        get
        {
            var map = new Dictionary<string, (string Table, string Id)>(StringComparer.Ordinal);
            foreach (string type in new[] { Messages.aJf(), Messages.bw(), Messages.ajA(), Messages.aGq() })
            {
                map[type] = (type, type.ToUpperInvariant());
            }
            return map;
        }
    }

    /// <summary>The quoted type keys of Rules, for the count of stored names.</summary>
    private static string KeyList => string.Join(",", Rules.Select(rule => "'" + rule.BsMonth.Replace("'", "''") + "'"));

    /// <summary>Content of the first element named tag, or "" when there is none.</summary>
    internal static string ExtractTagContent(string text, string tag)
    {
        if (string.IsNullOrEmpty(text)) return "";
        Match match = Regex.Match(text, "<" + Regex.Escape(tag) + @"(?:\s[^>]*)?>(.*?)</" + Regex.Escape(tag) + ">", TagOptions);
        return match.Success ? match.Groups[1].Value : "";
    }

    internal static string DecodeEntities(string text) => WebUtility.HtmlDecode(text ?? "");

    /// <summary>Every tag block of the text, a nested block of the same tag staying inside its parent.</summary>
    internal static List<string> ExtractNestedBlocks(string text, string tag)
    {
        var blocks = new List<string>();
        string open = "<" + tag + ">", close = "</" + tag + ">";
        int from = 0;
        while (!string.IsNullOrEmpty(tag))
        {
            int start = text.IndexOf(open, from, StringComparison.OrdinalIgnoreCase);
            if (start < 0) break;
            int depth = 1, position = start + open.Length;
            while (depth > 0)
            {
                int nextOpen = text.IndexOf(open, position, StringComparison.OrdinalIgnoreCase);
                int nextClose = text.IndexOf(close, position, StringComparison.OrdinalIgnoreCase);
                if (nextClose < 0) { position = text.Length; break; }
                if (nextOpen >= 0 && nextOpen < nextClose) { depth++; position = nextOpen + open.Length; }
                else { depth--; position = nextClose + close.Length; }
            }
            blocks.Add(text.Substring(start, position - start));
            from = position;
        }
        return blocks;
    }

    /// <summary>An amount such as "1,234.50" or "-12.00 Dr"; 0 when no number leads it.</summary>
    internal static double ParseNumber(string text)
    {
        Match match = Regex.Match((text ?? "").Replace(",", ""), @"-?\d+(?:\.\d+)?");
        return match.Success ? double.Parse(match.Value, CultureInfo.InvariantCulture) : 0d;
    }

    internal static double ParseDouble(string text) => ParseNumber(text);

    /// <summary>The number before a unit or rate slash, e.g. "12 Nos" or "50.00/Nos".</summary>
    internal static double ParseDouble2(string text)
    {
        string value = text ?? "";
        int slash = value.IndexOf('/');
        return ParseNumber(slash >= 0 ? value.Substring(0, slash) : value);
    }

    internal static long ParseLong(string text) =>
        long.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : 0L;

    internal static bool IsAffirmative(string text) => string.Equals((text ?? "").Trim(), "Yes", StringComparison.OrdinalIgnoreCase);

    /// <summary>Decoded text without control characters, trimmed.</summary>
    internal static string CleanText(string text) => new string(DecodeEntities(text).Where(c => !char.IsControl(c)).ToArray()).Trim();

    /// <summary>The "Not Applicable" placeholder becomes empty; any other text is kept.</summary>
    internal static string EmptyIfOk(string text) => string.Equals(text, "Not Applicable", StringComparison.OrdinalIgnoreCase) ? "" : text;

    internal static bool HasXmlFlag(XmlElement element, string tag) => element != null && IsAffirmative(element[tag]?.InnerText);

    /// <summary>Reads the inward flag of an inventory line; a line without it keeps IsPaid null.</summary>
    private static void ApplyFlagFields(Payment payment, string entry)
    {
        string flag = ExtractTagContent(entry, "ISDEEMEDPOSITIVE");
        payment.IsPaid = flag.Length == 0 ? null : IsAffirmative(flag);
    }

    /// <summary>Calendar months covering from..to, the first and last cut at the bounds.</summary>
    internal static List<(DateTime Start, DateTime End)> SplitByMonth(DateTime from, DateTime to)
    {
        var periods = new List<(DateTime Start, DateTime End)>();
        for (DateTime start = from.Date; start <= to.Date; start = new DateTime(start.Year, start.Month, 1).AddMonths(1))
        {
            DateTime monthEnd = new DateTime(start.Year, start.Month, 1).AddMonths(1).AddDays(-1);
            periods.Add((start, monthEnd < to.Date ? monthEnd : to.Date));
        }
        return periods;
    }

    /// <summary>Each master of the reply with its bill lines: FieldName the master, Ordinal the line number.</summary>
    private static List<FieldDescriptor> ParseSummaries(string xml)
    {
        var fields = new List<FieldDescriptor>();
        foreach (Match match in EntryPattern2.Matches(xml ?? ""))
        {
            string name = ResolveTitle(match.Groups["value"].Value, match.Groups["inner"].Value);
            if (name.Length == 0) continue;
            int ordinal = 0;
            foreach (string row in ExtractNestedBlocks(match.Groups["inner"].Value, "BILLALLOCATIONS.LIST"))
            {
                string amount = ExtractTagContent(row, "OPENINGBALANCE");
                if (amount.Length == 0) continue;
                fields.Add(new FieldDescriptor
                {
                    FieldName = name,
                    Ordinal = ordinal++,
                    DisplayName = DecodeEntities(ExtractTagContent(row, "NAME")),
                    Tooltip = ExtractTagContent(row, "BILLDATE"),
                    Weight = ParseNumber(amount),
                });
            }
        }
        return fields;
    }

    /// <summary>Parses every voucher of an export reply with its ledger, inventory and bill lines.</summary>
    internal static List<RecordDetails> ParseListings(string response, string company)
    {
        var records = new List<RecordDetails>();
        foreach (Match match in EntryPattern.Matches(response ?? ""))
        {
            string block = match.Value;
            var record = new RecordDetails
            {
                Street = ExtractTagContent(block, "DATE"),
                City = ExtractTagContent(block, "GUID"),
                State = DecodeEntities(ExtractTagContent(block, "VOUCHERTYPENAME")),
                ZipCode = DecodeEntities(ExtractTagContent(block, "PARTYLEDGERNAME")),
                Title = DecodeEntities(ExtractTagContent(block, "VOUCHERNUMBER")),
                Number = ParseLong(ExtractTagContent(block, "ALTERID")),
                IsOpen = IsAffirmative(ExtractTagContent(block, "ISOPTIONAL")),
                IsOnline = IsAffirmative(ExtractTagContent(block, "ISCANCELLED")),
                IsRemote = IsAffirmative(ExtractTagContent(block, "ISDELETED")),
            };
            if (record.City.Length == 0) continue;
            foreach (string tag in new[] { "ALLLEDGERENTRIES.LIST", "LEDGERENTRIES.LIST" })
            {
                foreach (string line in ExtractNestedBlocks(block, tag))
                {
                    string ledger = DecodeEntities(ExtractTagContent(line, "LEDGERNAME"));
                    if (ledger.Length == 0) continue;
                    record.Sections.Add(new SectionInfo { Title = ledger, Weight = ParseNumber(ExtractTagContent(line, "AMOUNT")), IsVisible = IsAffirmative(ExtractTagContent(line, "ISDEEMEDPOSITIVE")) });
                    foreach (string bill in ExtractNestedBlocks(line, "BILLALLOCATIONS.LIST"))
                    {
                        string billName = DecodeEntities(ExtractTagContent(bill, "NAME"));
                        if (billName.Length > 0) record.LineItems.Add(new ItemLine { Code = billName });
                    }
                }
            }
            // Inventory lines: item, actual quantity, amount, direction and the free quantity.
            foreach (string item in ExtractNestedBlocks(block, "ALLINVENTORYENTRIES.LIST"))
            {
                string name = DecodeEntities(ExtractTagContent(item, "STOCKITEMNAME"));
                if (name.Length == 0) continue;
                double quantity = ParseDouble2(ExtractTagContent(item, "ACTUALQTY"));
                var payment = new Payment { PayerName = name, Amount = quantity, Total = ParseNumber(ExtractTagContent(item, "AMOUNT")), Surcharge = CalculateShippingCost(item, quantity) };
                ApplyFlagFields(payment, item);
                record.Payments.Add(payment);
                foreach (string allocation in ExtractNestedBlocks(item, "ACCOUNTINGALLOCATIONS.LIST"))
                {
                    record.Highlights.Add(new SectionInfo { Title = DecodeEntities(ExtractTagContent(allocation, "LEDGERNAME")), Weight = ParseNumber(ExtractTagContent(allocation, "AMOUNT")), IsVisible = IsAffirmative(ExtractTagContent(allocation, "ISDEEMEDPOSITIVE")) });
                }
            }
            records.Add(record);
        }
        return records;
    }

    private static void EnsureCacheTables(SqliteConnection connection, SqliteTransaction transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "CREATE TABLE IF NOT EXISTS cache_fetch_log (company TEXT, code TEXT, from_date TEXT, to_date TEXT, label TEXT, note TEXT, quantity INTEGER, seconds REAL, fetched_at TEXT);"
            + "CREATE TABLE IF NOT EXISTS cache_voucher (company TEXT, id TEXT, date TEXT, type TEXT, number TEXT, party TEXT, alter_id INTEGER, optional INTEGER, cancelled INTEGER, deleted INTEGER, PRIMARY KEY (company, id));"
            + "CREATE TABLE IF NOT EXISTS cache_voucher_line (company TEXT, id TEXT, kind TEXT, line INTEGER, name TEXT, account TEXT, amount REAL, debit INTEGER);";
        command.ExecuteNonQuery();
    }

    /// <summary>Keeps the outcome of one fetched period; a store error is only logged.</summary>
    private static void SaveRecord(string company, ReportRecord record)
    {
        try
        {
            using SqliteConnection connection = SqliteStore.OpenConnection();
            EnsureCacheTables(connection);
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "INSERT INTO cache_fetch_log VALUES ($company, $code, $from, $to, $label, $note, $quantity, $seconds, $at)";
            command.Parameters.AddWithValue("$company", company);
            command.Parameters.AddWithValue("$code", record.Code ?? "");
            command.Parameters.AddWithValue("$from", record.FromDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$to", record.ToDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$label", record.Label ?? "");
            command.Parameters.AddWithValue("$note", record.Note ?? "");
            command.Parameters.AddWithValue("$quantity", record.Quantity);
            command.Parameters.AddWithValue("$seconds", record.Average);
            command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.aHq(), ex);
        }
    }

    /// <summary>
    /// Replaces the stored vouchers of a fetched range with the parsed ones. An empty reply for a
    /// range that holds stored vouchers is refused, so a failed export never empties the cache.
    /// </summary>
    private static void PurgeRecords(string company, DateTime from, DateTime to, List<RecordDetails> entries)
    {
        if (entries.Count == 0)
        {
            using SqliteConnection connection = SqliteStore.OpenConnection();
            EnsureCacheTables(connection);
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM cache_voucher WHERE company = $company AND date BETWEEN $from AND $to";
            command.Parameters.AddWithValue("$company", company);
            command.Parameters.AddWithValue("$from", from.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$to", to.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            long stored = Convert.ToInt64(command.ExecuteScalar() ?? 0L);
            if (stored > 0)
                throw new Exception(from.ToString("MMM yyyy", CultureInfo.InvariantCulture) + ": empty reply, " + stored.ToString(CultureInfo.InvariantCulture) + " stored vouchers kept");
            return;
        }
        InsertFills(company, entries);
        SaveRequestedRange(company, from, to);
    }

    /// <summary>Writes each voucher with its lines, replacing an earlier copy of the same id.</summary>
    private static void CollectKeyPairs(SqliteConnection connection, SqliteTransaction transaction, string company, List<RecordDetails> details)
    {
        EnsureCacheTables(connection, transaction);
        foreach (RecordDetails detail in details)
        {
            using (SqliteCommand delete = connection.CreateCommand())
            {
                delete.Transaction = transaction;
                delete.CommandText = "DELETE FROM cache_voucher_line WHERE company = $company AND id = $id";
                delete.Parameters.AddWithValue("$company", company);
                delete.Parameters.AddWithValue("$id", detail.City);
                delete.ExecuteNonQuery();
            }
            using (SqliteCommand insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = "INSERT OR REPLACE INTO cache_voucher VALUES ($company, $id, $date, $type, $number, $party, $alter, $optional, $cancelled, $deleted)";
                insert.Parameters.AddWithValue("$company", company);
                insert.Parameters.AddWithValue("$id", detail.City);
                insert.Parameters.AddWithValue("$date", detail.Street ?? "");
                insert.Parameters.AddWithValue("$type", detail.State ?? "");
                insert.Parameters.AddWithValue("$number", detail.Title ?? "");
                insert.Parameters.AddWithValue("$party", detail.ZipCode ?? "");
                insert.Parameters.AddWithValue("$alter", detail.Number);
                insert.Parameters.AddWithValue("$optional", detail.IsOpen ? 1 : 0);
                insert.Parameters.AddWithValue("$cancelled", detail.IsOnline ? 1 : 0);
                insert.Parameters.AddWithValue("$deleted", detail.IsRemote ? 1 : 0);
                insert.ExecuteNonQuery();
            }
            var lines = detail.Sections.Select(s => ("ledger", s.Title, "", s.Weight, (bool?)s.IsVisible))
                .Concat(detail.Highlights.Select(s => ("allocation", s.Title, "", s.Weight, (bool?)s.IsVisible)))
                .Concat(detail.LineItems.Select(i => ("bill", i.Code, "", 0d, (bool?)null)))
                .Concat(detail.Payments.Select(p => ("item", p.PayerName, p.Account, p.Amount, p.IsPaid)));
            int index = 0;
            foreach (var (kind, name, account, amount, debit) in lines)
            {
                using SqliteCommand insert = connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText = "INSERT INTO cache_voucher_line VALUES ($company, $id, $kind, $line, $name, $account, $amount, $debit)";
                insert.Parameters.AddWithValue("$company", company);
                insert.Parameters.AddWithValue("$id", detail.City);
                insert.Parameters.AddWithValue("$kind", kind);
                insert.Parameters.AddWithValue("$line", index++);
                insert.Parameters.AddWithValue("$name", name ?? "");
                insert.Parameters.AddWithValue("$account", account ?? "");
                insert.Parameters.AddWithValue("$amount", amount);
                insert.Parameters.AddWithValue("$debit", debit.HasValue ? (debit.Value ? 1 : 0) : (object)DBNull.Value);
                insert.ExecuteNonQuery();
            }
        }
    }

    /// <summary>Rewrites the inventory lines of each voucher at their index; returns the lines written.</summary>
    private static int InsertFills(string company, List<(string Key, int Index, Payment Payment)> fills)
    {
        if (fills.Count == 0) return 0;
        int written = 0;
        using SqliteConnection connection = SqliteStore.OpenConnection();
        EnsureCacheTables(connection);
        using SqliteTransaction transaction = connection.BeginTransaction();
        foreach (var (key, index, payment) in fills)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE cache_voucher_line SET name = $name, amount = $amount, debit = $debit WHERE rowid = "
                + "(SELECT rowid FROM cache_voucher_line WHERE company = $company AND id = $id AND kind = 'item' ORDER BY line LIMIT 1 OFFSET $index)";
            command.Parameters.AddWithValue("$company", company);
            command.Parameters.AddWithValue("$id", key);
            command.Parameters.AddWithValue("$index", index);
            command.Parameters.AddWithValue("$name", payment.PayerName ?? "");
            command.Parameters.AddWithValue("$amount", payment.Amount);
            command.Parameters.AddWithValue("$debit", payment.IsPaid.HasValue ? (payment.IsPaid.Value ? 1 : 0) : (object)DBNull.Value);
            written += command.ExecuteNonQuery();
        }
        transaction.Commit();
        return written;
    }

    /// <summary>Drops the company's cached replies once its stock masters were read again.</summary>
    private static void RefreshStation(string company) => ResponseCache.Evict(company);

    /// <summary>The free quantity of an inventory line: its actual quantity beyond the billed one.</summary>
    internal static double CalculateShippingCost(string block, double quantity)
    {
        string billed = ExtractTagContent(block, "BILLEDQTY");
        return billed.Length == 0 ? 0d : Math.Max(0d, quantity - ParseDouble2(billed));
    }

    internal static bool HasMeaningfulText(string text) => EmptyIfOk(CleanText(text)).Length > 0;

    /// <summary>Stock items of a summary reply: opening quantity (LineSpacing), value (MarginLeft), unit and group.</summary>
    internal static List<ProfileSettings> ParseObservations(string xml)
    {
        var items = new List<ProfileSettings>();
        foreach (Match match in EntryPattern2.Matches(xml ?? ""))
        {
            string name = ResolveTitle(match.Groups["value"].Value, match.Groups["inner"].Value);
            if (name.Length == 0) continue;
            string inner = match.Groups["inner"].Value;
            items.Add(new ProfileSettings
            {
                ProfileName = name,
                LineSpacing = ParseDouble2(ExtractTagContent(inner, "OPENINGBALANCE")),
                MarginLeft = ParseNumber(ExtractTagContent(inner, "OPENINGVALUE")),
                HeaderText = CleanText(ExtractTagContent(inner, "BASEUNITS")),
                TemplateName = CleanText(ExtractTagContent(inner, "PARENT")),
            });
        }
        return items;
    }

    /// <summary>Reads the company's stock items with their opening balances into the cache; returns the count, seconds and an error text.</summary>
    public static (int Count, double ElapsedSeconds, string Error) ImportObservations(string company)
    {
        DateTime started = DateTime.UtcNow;
        try
        {
            string response = PageFetcher.GetPage("<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE><ID>Stock Observations</ID></HEADER><BODY><DESC>"
                + "<STATICVARIABLES><SVCURRENTCOMPANY>" + WebUtility.HtmlEncode(company) + "</SVCURRENTCOMPANY><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT></STATICVARIABLES>"
                + "<TDL><TDLMESSAGE><COLLECTION NAME='Stock Observations' ISMODIFY='No'><TYPE>StockItem</TYPE><NATIVEMETHOD>Name, Parent, BaseUnits, OpeningBalance, OpeningValue</NATIVEMETHOD></COLLECTION></TDLMESSAGE></TDL>"
                + "</DESC></BODY></ENVELOPE>");
            if (string.IsNullOrWhiteSpace(response)) return (0, (DateTime.UtcNow - started).TotalSeconds, Messages.EmptyResponseError());
            if (response.IndexOf(Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0)
                return (0, (DateTime.UtcNow - started).TotalSeconds, Messages.aHs() + ExtractTagContent(response, Messages.afy()));
            List<ProfileSettings> items = ParseObservations(response);
            using SqliteConnection connection = SqliteStore.OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "CREATE TABLE IF NOT EXISTS cache_stock_observation (company TEXT, item TEXT, quantity REAL, value REAL, unit TEXT, parent TEXT);"
                    + "DELETE FROM cache_stock_observation WHERE company = $company";
                command.Parameters.AddWithValue("$company", company);
                command.ExecuteNonQuery();
            }
            foreach (ProfileSettings item in items)
            {
                using SqliteCommand insert = connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText = "INSERT INTO cache_stock_observation VALUES ($company, $item, $quantity, $value, $unit, $parent)";
                insert.Parameters.AddWithValue("$company", company);
                insert.Parameters.AddWithValue("$item", item.ProfileName);
                insert.Parameters.AddWithValue("$quantity", item.LineSpacing);
                insert.Parameters.AddWithValue("$value", item.MarginLeft);
                insert.Parameters.AddWithValue("$unit", item.HeaderText ?? "");
                insert.Parameters.AddWithValue("$parent", item.TemplateName ?? "");
                insert.ExecuteNonQuery();
            }
            transaction.Commit();
            if (items.Count > 0) MarkUpdated(company);
            return (items.Count, (DateTime.UtcNow - started).TotalSeconds, Messages.s());
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.StockItemSyncFailed(), ex);
            return (0, (DateTime.UtcNow - started).TotalSeconds, ex.Message);
        }
    }

    /// <summary>Months of the company's date window with a good fetch, months without one, and the share missing.</summary>
    public static (int Months, int Gaps, double Ratio) ComputeStatistics(string company)
    {
        (DateTime from, DateTime to) = GetDateWindow(company);
        var months = SplitByMonth(from, to).Select(period => period.Start.ToString("yyyyMM", CultureInfo.InvariantCulture)).ToList();
        var fetched = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            using SqliteConnection connection = SqliteStore.OpenConnection();
            EnsureCacheTables(connection);
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT DISTINCT substr(from_date, 1, 6) FROM cache_fetch_log WHERE company = $company AND label = $ok";
            command.Parameters.AddWithValue("$company", company);
            command.Parameters.AddWithValue("$ok", Messages.ar());
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read()) fetched.Add(reader.GetString(0));
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.aHU(), ex);
        }
        int gaps = months.Count(month => !fetched.Contains(month));
        return (months.Count - gaps, gaps, months.Count == 0 ? 0d : (double)gaps / months.Count);
    }

    /// <summary>
    /// Brings the voucher history up to date: the whole date window when a recheck is due, else
    /// only the stored ranges older than maxAge. FilePath stays Messages.ar() when every period was
    /// fetched; otherwise it is Messages.ah() and JournalMode holds the first failure.
    /// </summary>
    public static DatabaseInfo LoadHistory(string company, bool recheck, TimeSpan maxAge)
    {
        var info = new DatabaseInfo();
        List<ReportRecord> records;
        try
        {
            if (recheck)
            {
                (DateTime from, DateTime to) = GetDateWindow(company);
                records = FetchVouchersInRange(company, from, to);
            }
            else
            {
                records = RefreshCachedRanges(company, maxAge);
            }
        }
        catch (Exception ex)
        {
            info.FilePath = Messages.ah();
            info.JournalMode = ex.Message;
            return info;
        }
        info.Constraints.AddRange(records.Where(record => record.Label == Messages.ar() && record.Quantity > 0));
        info.Suggestions.AddRange(records.Where(record => record.Label != Messages.ar()));
        info.TableCount = records.Sum(record => record.Quantity);
        info.SchemaVersion = records.Sum(record => record.Level + record.Rank + record.Duration);
        info.ModifiedAt = DateTime.UtcNow;
        if (info.Suggestions.Count > 0)
        {
            info.FilePath = Messages.ah();
            info.JournalMode = info.Suggestions[0].Note;
        }
        return info;
    }

    /// <summary>
    /// Fetches the vouchers of start..end and keeps those altered after the highest alter id
    /// stored. Nothing is fetched when the source's mark is not above it. Returns null with the
    /// error set when the fetch fails.
    /// </summary>
    public static List<RecordDetails> FetchMissingRecords(string company, DateTime start, DateTime end, long mark, out string error)
    {
        error = null;
        try
        {
            long stored;
            using (SqliteConnection connection = SqliteStore.OpenConnection())
            {
                EnsureCacheTables(connection);
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = "SELECT COALESCE(MAX(alter_id), 0) FROM cache_voucher WHERE company = $company";
                command.Parameters.AddWithValue("$company", company);
                stored = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            if (mark <= stored) return new List<RecordDetails>();
            string response = PageFetcher.GetPage(BuildInvoiceQuery(company, start, end));
            if (!string.IsNullOrWhiteSpace(response) && response.IndexOf(Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0)
                throw new Exception(Messages.aHs() + ExtractTagContent(response, Messages.afy()));
            List<RecordDetails> missing = ParseListings(response, company).Where(record => record.Number > stored).ToList();
            if (missing.Count > 0)
            {
                InsertFills(company, missing);
                MarkUpdated(company);
            }
            return missing;
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.aHq(), ex);
            error = ex.Message;
            return null;
        }
    }

    private sealed class KeyPairFactory
    {
        public string leftKey;

        internal (string Role, string Value) CreateKeyPair((long VchNo, string Narration, long Ordinal) entry) => (leftKey, entry.Narration);
    }

    /// <summary>Compares fresh master names with the stored names of the same number.</summary>
    private sealed class LookupResolver
    {
        public Dictionary<long, string> valueLookup;

        internal bool HasMismatch((long VchNo, string Narration, long Ordinal) entry) =>
            valueLookup.TryGetValue(entry.VchNo, out string stored) && !string.Equals(stored, entry.Narration, StringComparison.Ordinal);

        internal (string Narration, string Linked) ResolvePair((long VchNo, string Narration, long Ordinal) entry) => (valueLookup[entry.VchNo], entry.Narration);
    }
}

/// <summary>The delegates CacheStore passes to LINQ over its pages, vouchers and period records.</summary>
internal sealed class ExpressionCache
{
    public static readonly ExpressionCache Instance = new();

    internal string GetName(CacheStore.PageEntry entry) => entry.PageName;

    internal int CountFirst(CacheStore.RecordDetails record) => record.Sections.Count;

    internal int CountSecond(CacheStore.RecordDetails record) => record.LineItems.Count;

    internal int CountThird(CacheStore.RecordDetails record) => record.Payments.Count;

    internal long GetNumber(CacheStore.RecordDetails record) => record.Number;

    /// <summary>A period fetched without error that held no voucher.</summary>
    internal bool IsEmptyValue(CacheStore.ReportRecord record) => record.Label == Messages.ar() && record.Quantity == 0;

    /// <summary>A period fetched without error.</summary>
    internal bool HasEmptyValue(CacheStore.ReportRecord record) => record.Label == Messages.ar();

    internal bool HasValue(CacheStore.ReportRecord record) => record.FromDate != default;

    internal string FormatNumber(CacheStore.ReportRecord record) => record.Code;
}

/// <summary>Progress of a ranged fetch: periods done, periods in all, and the period just fetched.</summary>
public delegate void RowAction(int done, int total, CacheStore.ReportRecord record);

/// <summary>What ImportMonthlyVouchers did: months read (Page), bill lines written (PageSize) and month errors (Items).</summary>
public sealed class PageRequest
{
    public List<string> Items { get; } = new();
    public int Page { get; set; }
    public int PageSize { get; set; }
}
