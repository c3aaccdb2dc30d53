using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using App.Strings;
using Ledger;
using Microsoft.Data.Sqlite;

namespace Allocation;

/// <summary>
/// The data types of the voucher and master cache, and the helpers that the other ArticleIndex
/// parts share. Property names follow their callers; the comments say what each one holds.
/// </summary>
public static partial class ArticleIndex
{
    /// <summary>Raised after each period of a progressive pull: period index, period count, that period's summary.</summary>
    public delegate void PageCallback(int index, int count, ScanSummary summary);

    /// <summary>Outcome of pulling one period: vouchers (RowCount), ledger lines (ErrorCount), inventory lines (WarningCount), bill lines (SkipCount).</summary>
    public class ScanSummary
    {
        public string Label { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime FinishedAt { get; set; }
        public long ElapsedTicks { get; set; }
        public int RowCount { get; set; }
        public int ErrorCount { get; set; }
        public int WarningCount { get; set; }
        public int SkipCount { get; set; }
        public long ByteCount { get; set; }
        /// <summary>Stays the success status unless the period failed.</summary>
        public string Source { get; set; } = StringTable.SuccessStatus();
        public string Notes { get; set; }
        public double Score { get; set; }
    }

    /// <summary>One voucher: Title is its key, Category its date, Subcategory its type, with its ledger, bill, interest, inventory and balancing lines.</summary>
    public class DocumentRecord
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public long TotalRows { get; set; }
        public long TotalBytes { get; set; }
        public string Category { get; set; }
        public string Subcategory { get; set; }
        public string Unit { get; set; }
        public string Format { get; set; }
        public double Threshold { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsDefault { get; set; }
        public bool IsHidden { get; set; }
        public bool IsLocked { get; set; }
        public string Formula { get; set; }
        public string Alias { get; set; }
        public string Prefix { get; set; }
        public string Caption { get; set; }
        public string Tooltip { get; set; }
        public string Comment { get; set; }
        public string Owner { get; set; }
        public string Version { get; set; }
        public string Revision { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public string Pattern { get; set; }
        public string Signature { get; set; }
        public string Checksum { get; set; }
        public string GstRegistrationType { get; set; }
        public string PartyGstin { get; set; }
        public string PlaceOfSupply { get; set; }
        public string PartyPincode { get; set; }
        public string EWayBillNumber { get; set; }
        public string EWayBillDate { get; set; }
        public string Address { get; set; }
        public List<MetricEntry> Metrics { get; set; } = new List<MetricEntry>();
        public List<LineItem> Rows { get; set; } = new List<LineItem>();
        public List<Annotation> Annotations { get; set; } = new List<Annotation>();
        public List<ConnectionSettings> References { get; set; } = new List<ConnectionSettings>();
        public List<MetricEntry> Baselines { get; set; } = new List<MetricEntry>();
    }

    /// <summary>A ledger line: ledger name, amount and the deemed-positive flag.</summary>
    public class MetricEntry
    {
        public string Name { get; set; }
        public double Weight { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>A bill allocation of a ledger line (Key = ledger, Group = bill name) with its interest details.</summary>
    public class LineItem
    {
        public string Key { get; set; }
        public string Kind { get; set; }
        public string Group { get; set; }
        public string Unit { get; set; }
        public double Amount { get; set; }
        public string Currency { get; set; }
        public string Category { get; set; }
        public string Place { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        public string Title { get; set; }
        public int Width { get; set; }
        public double Ratio { get; set; }
        public double Threshold { get; set; }
        public string Footer { get; set; }
    }

    /// <summary>An interest collection of a ledger line: ledger (Name), interest name (Email), amount (Score).</summary>
    public class Annotation
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public double Score { get; set; }
    }

    /// <summary>An inventory line: stock item (HostName), actual and billed quantity, rate, amount, batch and godown.</summary>
    public class ConnectionSettings
    {
        public string HostName { get; set; }
        public double ConnectTimeout { get; set; }
        public double ReadTimeout { get; set; }
        public double RetryDelay { get; set; }
        public double KeepAlive { get; set; }
        public string UserAgent { get; set; }
        public string ProxyUrl { get; set; }
    }

    /// <summary>A master read back from the host: Name, its parent (Alias), master id (SizeBytes), alter id (ModifiedTicks) and reserved name (Owner).</summary>
    public class ArchiveEntry
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public long SizeBytes { get; set; }
        public long ModifiedTicks { get; set; }
        public string Owner { get; set; }
    }

    /// <summary>A ledger of an entries pull, with the flags and fields of its last block.</summary>
    public class ExportRequest
    {
        public string Header { get; set; }
        public double Weight { get; set; }
        public string Footer { get; set; }
        public string Caption { get; set; }
        public string Tag { get; set; }
        public string Code { get; set; }
        public int Level { get; set; }
        public string Subtitle { get; set; }
        public string Note { get; set; }
        public string Remark { get; set; }
        public double Margin { get; set; }
        public string Label { get; set; }
        public bool IsActive { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsVisible { get; set; }
        public bool IsHidden { get; set; }
        public int Priority { get; set; }
        public bool IsSelected { get; set; }
        public bool IsLocked { get; set; }
        public bool IsReady { get; set; }
        public string Tooltip { get; set; }
    }

    /// <summary>The selected detail element of a company: four texts and three flags.</summary>
    public class FilterOptions
    {
        public string Query { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public string Scope { get; set; }
        public bool IsCaseSensitive { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsInverted { get; set; }
    }

    /// <summary>An opening bill of a party: party (Term), serial (MaxResults), bill name, date and amount (MinScore).</summary>
    public class SearchCriteria
    {
        public string Term { get; set; }
        public int MaxResults { get; set; }
        public string SortBy { get; set; }
        public string Filter { get; set; }
        public double MinScore { get; set; }
    }

    /// <summary>A ledger's tax details: the name (Header), parent, group path and rates with their natures.</summary>
    public class ReportLayout
    {
        public string Header { get; set; }
        public string Footer { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
        public double PaddingTop { get; set; }
        public double PaddingBottom { get; set; }
        public double PaddingLeft { get; set; }
        public double PaddingRight { get; set; }
        public double LineSpacing { get; set; }
        public double ColumnWidth { get; set; }
        public double RowHeight { get; set; }
        public double PageScale { get; set; }
        public string Caption { get; set; }
        public string Notes { get; set; }
        public string Signature { get; set; }
    }

    /// <summary>Outcome of an incremental voucher sync; Status stays the success status unless it failed, then Remote holds the error.</summary>
    public class SyncRecord
    {
        public long CreatedTicks { get; set; }
        public long UpdatedTicks { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public long Checksum { get; set; }
        public int Version { get; set; }
        public int RetryCount { get; set; }
        public int BatchId { get; set; }
        public int Flags { get; set; }
        public List<string> Tags { get; } = new List<string>();
        public string Status { get; set; } = StringTable.SuccessStatus();
        public string Remote { get; set; }
        public double Progress { get; set; }
    }

    /// <summary>Outcome of a period check: keys fetched (Total), stored (Succeeded) and stale ones removed (Failed, Errors).</summary>
    public class ImportBatch
    {
        public long ElapsedTicks { get; set; }
        public int Total { get; set; }
        public int Succeeded { get; set; }
        public int Failed { get; set; }
        public List<string> Errors { get; } = new List<string>();
        public string SourceName { get; set; } = StringTable.SuccessStatus();
        public string SourcePath { get; set; }
        public double Duration { get; set; }
    }

    /// <summary>Finds the master that carries a stored master id.</summary>
    private sealed class IdFilter
    {
        public long Id;

        public bool MatchesId(ArchiveEntry entry) => entry.SizeBytes == Id;
    }

    /// <summary>Finds a match that already renames the stored name.</summary>
    private sealed class NameFilter
    {
        public string Name;

        public bool MatchesName((string GroupName, string LedgerName) match) => string.Equals(match.GroupName, Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Finds masters whose name equals the stored name once both are normalized.</summary>
    private sealed class TextFilter
    {
        public string Text;

        public bool MatchesText(ArchiveEntry entry) => NormalizeName(entry.Name) == NormalizeName(Text);
    }

    /// <summary>Each voucher element of a response, with its body.</summary>
    private static readonly Regex VoucherPattern = new Regex(@"<VOUCHER\b[^>]*>.*?</VOUCHER>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>Each ledger element of a response, its name and body in the groups that the parsers read.</summary>
    private static Regex RecordPattern => new Regex(
        "<LEDGER\\b[^>]*?NAME=\"(?<" + StringTable.DecodedString1322() + ">[^\"]*)\"[^>]*>(?<" + StringTable.DecodedString1466() + ">.*?)</LEDGER>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>Extra condition text of the unmatched-row count; the count's own text holds the whole query.</summary>
    private const string joinedColumns = "";

    /// <summary>Calendar months of the range, the first and last cut to the range.</summary>
    public static List<(DateTime, DateTime)> SplitIntoMonths(DateTime from, DateTime to)
    {
        var periods = new List<(DateTime, DateTime)>();
        for (DateTime start = from.Date; start <= to.Date; start = new DateTime(start.Year, start.Month, 1).AddMonths(1))
        {
            DateTime end = new DateTime(start.Year, start.Month, 1).AddMonths(1).AddDays(-1);
            periods.Add((start, end < to.Date ? end : to.Date));
        }
        return periods;
    }

    /// <summary>Lower-case letters and digits of a name, so spacing, case and punctuation do not count.</summary>
    internal static string NormalizeName(string name)
    {
        return new string((name ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    private static string GetNormalizedName(MetricEntry entry) => NormalizeName(entry?.Name);

    /// <summary>The filter clause and its formula for a pull of the masters altered after <paramref name="sinceId"/>; both empty for a full pull (negative id).</summary>
    private static (string, string) BuildIdFilter(long sinceId, string collection)
    {
        if (sinceId < 0)
        {
            return (string.Empty, string.Empty);
        }
        string name = collection + "Since";
        return ("<FILTERS>" + name + "</FILTERS>",
            "<SYSTEM TYPE=\"Formulae\" NAME=\"" + name + "\">$AlterID &gt; " + sinceId.ToString(CultureInfo.InvariantCulture) + "</SYSTEM>");
    }

    /// <summary>The named master elements of a response (voucher types, ledgers, ...) with their parent, ids and reserved name.</summary>
    internal static List<ArchiveEntry> ParseArchiveEntries(string xml)
    {
        var entries = new List<ArchiveEntry>();
        if (string.IsNullOrWhiteSpace(xml))
        {
            return entries;
        }
        foreach (Match match in Regex.Matches(xml, "<([A-Z][A-Z.]*)\\b[^>]*?\\bNAME=\"([^\"]*)\"[^>]*>(.*?)</\\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            string name = DecodeEntities(match.Groups[2].Value.Trim());
            if (name.Length == 0)
            {
                continue;
            }
            string body = match.Groups[3].Value;
            entries.Add(new ArchiveEntry
            {
                Name = name,
                Alias = ExtractTagValue(body, "PARENT"),
                SizeBytes = ParseLong(ExtractTagValue(body, "MASTERID")),
                ModifiedTicks = ParseLong(ExtractTagValue(body, "ALTERID")),
                Owner = ExtractTagValue(body, "RESERVEDNAME")
            });
        }
        return entries;
    }

    /// <summary>Names of the ledgers that an entries response carries, so their old rows can be replaced.</summary>
    private static List<string> ExtractLedgerNames(string xml)
    {
        var pattern = new Regex(StringTable.mk(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return pattern.Matches(xml).Cast<Match>()
            .Select(match => DecodeEntities(match.Groups[StringTable.mL()].Value).Trim())
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Names of the ledgers that a response marks as deleted.</summary>
    private static List<string> ExtractDeletedNames(string xml)
    {
        var names = new List<string>();
        if (string.IsNullOrWhiteSpace(xml))
        {
            return names;
        }
        foreach (Match match in RecordPattern.Matches(xml))
        {
            string name = DecodeEntities(match.Groups[StringTable.DecodedString1322()].Value.Trim());
            if (name.Length > 0 && IsTrueFlag(ExtractTagValue(match.Groups[StringTable.DecodedString1466()].Value, "ISDELETED")))
            {
                names.Add(name);
            }
        }
        return names;
    }

    /// <summary>True when the element's attribute <paramref name="name"/> holds the yes flag.</summary>
    private static bool IsAttributeEqual(XmlElement element, string name)
    {
        return IsTrueFlag(element.GetAttribute(name));
    }

    /// <summary>Keeps the summary of a pulled period in the scan log.</summary>
    private static void InsertUsageEntry(string company, ScanSummary summary)
    {
        try
        {
            using SqliteConnection connection = LocalDatabase.OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE IF NOT EXISTS scan_log (company TEXT NOT NULL, logged_at TEXT NOT NULL, summary TEXT NOT NULL);"
                + "INSERT INTO scan_log (company, logged_at, summary) VALUES (@company, @loggedAt, @summary);";
            command.Parameters.AddWithValue("@company", company);
            command.Parameters.AddWithValue("@loggedAt", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@summary", JsonSerializer.Serialize(summary));
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            ServiceGateway.LogError(StringTable.DecodedString1233(), ex);
        }
    }

    /// <summary>Stores each voucher with all its lines, replacing an earlier copy of the same voucher.</summary>
    private static void SaveDocumentGraph(string company, List<DocumentRecord> records)
    {
        using SqliteConnection connection = LocalDatabase.OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "CREATE TABLE IF NOT EXISTS voucher_documents (company TEXT NOT NULL, voucher_key TEXT NOT NULL, document TEXT NOT NULL, PRIMARY KEY (company, voucher_key))";
        command.ExecuteNonQuery();
        command.CommandText = "INSERT OR REPLACE INTO voucher_documents (company, voucher_key, document) VALUES (@company, @key, @document)";
        command.Parameters.AddWithValue("@company", company);
        SqliteParameter key = command.Parameters.Add("@key", SqliteType.Text);
        SqliteParameter document = command.Parameters.Add("@document", SqliteType.Text);
        foreach (DocumentRecord record in records.Where(record => !string.IsNullOrWhiteSpace(record.Title)))
        {
            key.Value = record.Title;
            document.Value = JsonSerializer.Serialize(record);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    private static string RevisionKey(string company) => "MasterRevision:" + company;

    /// <summary>The highest master id that the host reported at the company's last master refresh (0 before the first).</summary>
    public static long GetRevision(string company)
    {
        return long.TryParse(LocalDatabase.ReadValue(RevisionKey(company)), NumberStyles.Integer, CultureInfo.InvariantCulture, out long revision) ? revision : 0L;
    }

    /// <summary>Asks the host for the company's highest master id and keeps it as the company's revision.</summary>
    public static (long MaxVchid, int LedgerRemoved, string ErrorMessage) RefreshMasters(string company)
    {
        var result = CountRecords(company);
        if (string.IsNullOrEmpty(result.ErrorMessage))
        {
            LocalDatabase.SaveValue(RevisionKey(company), result.MaxVchid.ToString(CultureInfo.InvariantCulture));
        }
        return result;
    }
}
