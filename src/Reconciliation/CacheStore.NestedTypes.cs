/*
 * Holds nested types of the static CacheStore class: a resolver that rewrites codes in imported
 * records, plus plain holders for options, page data, statistics, settings and counters.
 * NameResolver is built either directly from (role, value) pairs or through LoadFromDatabase,
 * which reads those pairs for one year id inside the caller's transaction. ResolveTable then
 * rewrites a RecordDetails in place by calling Resolve once per field. The resolver keeps no state
 * besides the mappings built by its constructor, so one loaded instance can serve many records.
 * The other classes carry no logic beyond their field defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;
using ExcelDataReader;
using PdfPig = global::UglyToad.PdfPig;

namespace Reconciliation;

public static partial class CacheStore
{
    public sealed partial class Payment
    {
        public string PayerName { get => payerName; set => payerName = value; }
        public string Account { get => account; set => account = value; }
        public double Amount { get; set; }
        public double Total { get; set; }
        public bool? IsPaid { get; set; }
        public double? Surcharge { get; set; }

        /// <summary>
        /// Write-only in this part: an assigned value is stored in sqlBody, and there is no getter
        /// here.
        /// </summary>
        public string Sql
        {
            set => sqlBody = value;
        }

        /// <summary>
        /// Each text field starts from whatever Resources.Messages.s() returns instead of the
        /// default null.
        /// </summary>
        private string payerName = Resources.Messages.s();
        private string currency = Resources.Messages.s();
        private string account = Resources.Messages.s();
        private string bank = Resources.Messages.s();
        private string branch = Resources.Messages.s();
        private string reference = Resources.Messages.s();
        private string notes = Resources.Messages.s();
        private string comment = Resources.Messages.s();
        private string sqlBody = Resources.Messages.s();
    }

    /// <summary>
    /// Public fields with no logic; every flag starts false, every number zero and every string
    /// null, except ShowGridLines and AutoFit, which start true.
    /// </summary>
    internal class ExportOptions
    {
        public string Header;
        public string FallbackHeader;
        public string Footer;
        public string FallbackFooter;
        public string Prefix;
        public string FallbackPrefix;
        public string Suffix;
        public string FallbackSuffix;
        public string Separator;
        public string FallbackSeparator;
        public bool IncludeHeader;
        public bool IncludeFooter;
        public bool IncludeRowNumbers;
        public bool IncludeTotals;
        public int PageSize;
        public double MarginTop;
        public double MarginBottom;
        public int ColumnWidth;
        public bool Landscape;
        public bool ShowGridLines = true;
        public bool AutoFit = true;
    }

    /// <summary>
    /// Maps loosely spelled values to their stored spelling, separately for each role, and refuses
    /// to guess when two stored spellings collide.
    /// </summary>
    internal sealed class NameResolver
    {
        /// <summary>
        /// Per role, Known holds the exact stored values and Canonical maps a NormalizeKey result
        /// to its single stored spelling, or to null when distinct values share that key. Ordinal
        /// comparers make role names and exact matches case-sensitive, so any looser matching comes
        /// only from NormalizeKey.
        /// </summary>
        private readonly Dictionary<string, (HashSet<string> Known, Dictionary<string, string?> Canonical)> mappings = new(StringComparer.Ordinal);
        /// <summary>
        /// Builds every mapping up front in one pass, so rows may arrive in any order; only the
        /// null-on-collision rule depends on what has already been seen.
        /// </summary>
        public NameResolver(IEnumerable<(string Role, string Value)> masters)
        {
            foreach (var row in masters)
            {
                var role = row.Role;
                var value = row.Value;
                // Null or empty values are skipped, so they never enter Known or produce a key.
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                // The first value seen for a role creates that role's pair of collections.
                if (!mappings.TryGetValue(role, out var entry))
                {
                    entry = (new HashSet<string>(StringComparer.Ordinal),
                             new Dictionary<string, string?>(StringComparer.Ordinal));
                    mappings[role] = entry;
                }

                // HashSet.Add ignores repeats, so listing the same value twice is harmless.
                entry.Known.Add(value);
                var key = CacheStore.NormalizeKey(value);
                // Example: if A and B are distinct but both normalize to K, A sets Canonical[K] to
                // A and B then finds A != B and sets it to null. A later C with key K finds
                // existing null, and null != C keeps it null, so a collision stays in place. A
                // repeated A on its own keeps the entry as A.
                entry.Canonical[key] = entry.Canonical.TryGetValue(key, out var existing) && existing != value
                    ? null
                    : value;
            }
        }

        /// <summary>
        /// Reads every (role, value) row for fyId into memory and builds the resolver from them;
        /// the caller keeps ownership of the connection and transaction.
        /// </summary>
        public static NameResolver LoadFromDatabase(SqliteConnection sourceConn, SqliteTransaction tx, string fyId)
        {
            var rows = new List<(string Role, string Value)>();
            using (var cmd = sourceConn.CreateCommand())
            {
                // Microsoft.Data.Sqlite requires a command to carry the connection's active
                // transaction, so leaving this out would make ExecuteReader throw while tx is
                // open.
                cmd.Transaction = tx;
                cmd.CommandText = Resources.Messages.Biw();
                // fyId is bound as a parameter rather than joined into the SQL text.
                cmd.Parameters.AddWithValue(Resources.Messages.cv(), fyId);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Column 0 is read as the role and column 1 as the value, so the query must
                    // return them in that order.
                    rows.Add((reader.GetString(0), reader.GetString(1)));
                }
            }

            // The reader is disposed before the constructor runs, because the rows were copied
            // into the list first.
            return new NameResolver(rows);
        }

        /// <summary>
        /// Returns the stored spelling for a value, or the input itself when no single match
        /// exists.
        /// </summary>
        public string Resolve(string role, string? value)
        {
            // The input comes back unchanged when it is null or empty, when the role has no
            // masters, or when it already matches a stored value exactly, which also skips
            // normalization for values that are already right.
            if (string.IsNullOrEmpty(value) || !mappings.TryGetValue(role, out var entry) || entry.Known.Contains(value))
            {
                return value;
            }

            var key = CacheStore.NormalizeKey(value);
            // A null canonical marks a collision, so the input is kept rather than picking one of
            // the colliding spellings; an unknown key also returns the input.
            return entry.Canonical.TryGetValue(key, out var canonical) && canonical != null
                ? canonical
                : value;
        }

        /// <summary>
        /// Rewrites the record in place field by field. Each field is resolved independently, so
        /// the order of the loops does not change the result, and values with no unique match keep
        /// their original text.
        /// </summary>
        public void ResolveTable(RecordDetails data)
        {
            // The zip code, section, highlight and summary texts, and line item codes are all
            // looked up under the role from Resources.Messages.aJf().
            data.ZipCode = Resolve(Resources.Messages.aJf(), data.ZipCode);
            foreach (var section in data.Sections)
            {
                section.Title = Resolve(Resources.Messages.aJf(), section.Title);
            }

            foreach (var entry in data.Highlights)
            {
                entry.Title = Resolve(Resources.Messages.aJf(), entry.Title);
            }

            foreach (var item in data.LineItems)
            {
                item.Code = Resolve(Resources.Messages.aJf(), item.Code);
            }

            foreach (var summary in data.Summaries)
            {
                summary.Caption = Resolve(Resources.Messages.aJf(), summary.Caption);
            }

            // Payments use two other roles: one for the payer name and another for the account.
            foreach (var payment in data.Payments)
            {
                payment.PayerName = Resolve(Resources.Messages.ot(), payment.PayerName);
                payment.Account = Resolve(Resources.Messages.bw(), payment.Account);
            }
        }
    }

    /// <summary>
    /// IsDirty is a nullable bool, so an entry can also hold no value besides true and false.
    /// </summary>
    internal sealed class PageEntry
    {
        public string PageName;
        public string PageAlias;
        public long StartOffset;
        public long EndOffset;
        public string Checksum;
        public bool? IsDirty;
    }

    /// <summary>
    /// Version and the flags start at zero and false; the three strings start from
    /// Resources.Messages.s().
    /// </summary>
    internal sealed class PageHeader
    {
        public long Version;
        public bool IsCompressed;
        public bool IsEncrypted;
        public bool HasOverflow;
        public string Label = Resources.Messages.s();
        public string Category = Resources.Messages.s();
        public string Description = Resources.Messages.s();
    }

    /// <summary>
    /// Private, so only code inside CacheStore can create or read these statistics.
    /// </summary>
    private sealed class TableStatistics
    {
        public string Source;
        public int RowCount;
        public double MinValue;
        public double MaxValue;
        public double AverageValue;
        public double DeviationValue;
        public string Group = Resources.Messages.s();
        public string Unit = Resources.Messages.s();
        public string Format = Resources.Messages.s();
        public string Notes = Resources.Messages.s();
        public string Suffix = Resources.Messages.s();
    }

    /// <summary>
    /// Pooling starts true while Encrypt and TrustCertificate start false, so a new instance pools
    /// connections unless told otherwise.
    /// </summary>
    public sealed class ConnectionSettings
    {
        private bool encrypt;
        private bool trustCertificate;
        public string Server { get => server; set => server = value; }
        public string Database { get => database; set => database = value; }
        public string UserName { get => userName; set => userName = value; }
        public string Password { get => password; set => password = value; }
        public bool Encrypt { get => encrypt; set => encrypt = value; }
        public bool Pooling { get => pooling; set => pooling = value; }
        public bool TrustCertificate { get => trustCertificate; set => trustCertificate = value; }
        private string server = Resources.Messages.s();
        private string database = Resources.Messages.s();
        private string userName = Resources.Messages.s();
        private string password = Resources.Messages.s();
        private bool pooling = true;
    }

    /// <summary>
    /// Property wrappers over private fields; the numbers start at zero, IsPortrait starts null and
    /// the strings start from Resources.Messages.s().
    /// </summary>
    internal sealed class ProfileSettings
    {
        public string ProfileName { get => profileName; set => profileName = value; }
        public string Description { get => description; set => description = value; }
        public string OutputPath { get => outputPath; set => outputPath = value; }
        public string TemplateName { get => templateName; set => templateName = value; }
        public double MarginLeft { get => marginLeft; set => marginLeft = value; }
        public string HeaderText { get => headerText; set => headerText = value; }
        public double MarginRight { get => marginRight; set => marginRight = value; }
        public string FooterText { get => footerText; set => footerText = value; }
        public double MarginTopValue { get => marginTopValue; set => marginTopValue = value; }
        public double MarginBottomValue { get => marginBottomValue; set => marginBottomValue = value; }
        public double LineSpacing { get => lineSpacing; set => lineSpacing = value; }
        public string FontFamily { get => fontFamily; set => fontFamily = value; }
        public double FontSize { get => fontSize; set => fontSize = value; }
        public double ScaleFactor { get => scaleFactor; set => scaleFactor = value; }
        public double ContentWidth { get => contentWidth; set => contentWidth = value; }
        public double ContentHeight { get => contentHeight; set => contentHeight = value; }
        public double PaperWidth { get => paperWidth; set => paperWidth = value; }
        public double PaperHeight { get => paperHeight; set => paperHeight = value; }
        public double ZoomLevel { get => zoomLevel; set => zoomLevel = value; }
        public bool? IsPortrait { get => isPortrait; set => isPortrait = value; }
        public string Theme { get => theme; set => theme = value; }
        public string Language { get => language; set => language = value; }
        public string Culture { get => culture; set => culture = value; }
        public string Currency { get => currency; set => currency = value; }
        public string DateFormat { get => dateFormat; set => dateFormat = value; }

        private double marginLeft;
        private double marginRight;
        private double marginTopValue;
        private double marginBottomValue;
        private double lineSpacing;
        private double fontSize;
        private double scaleFactor;
        private double contentWidth;
        private double contentHeight;
        private double paperWidth;
        private double paperHeight;
        private double zoomLevel;
        private bool? isPortrait;
        private string profileName = Resources.Messages.s();
        private string description = Resources.Messages.s();
        private string outputPath = Resources.Messages.s();
        private string templateName = Resources.Messages.s();
        private string headerText = Resources.Messages.s();
        private string footerText = Resources.Messages.s();
        private string fontFamily = Resources.Messages.s();
        private string theme = Resources.Messages.s();
        private string language = Resources.Messages.s();
        private string culture = Resources.Messages.s();
        private string currency = Resources.Messages.s();
        private string dateFormat = Resources.Messages.s();
    }

    /// <summary>
    /// Ordinal and Weight start at zero; the three strings start from Resources.Messages.s().
    /// </summary>
    internal sealed class FieldDescriptor
    {
        public string FieldName { get => fieldName; set => fieldName = value; }
        public int Ordinal { get => ordinal; set => ordinal = value; }
        public string DisplayName { get => displayName; set => displayName = value; }
        public string Tooltip { get => tooltip; set => tooltip = value; }
        public double Weight { get => weight; set => weight = value; }

        private int ordinal;
        private double weight;
        private string fieldName = Resources.Messages.s();
        private string displayName = Resources.Messages.s();
        private string tooltip = Resources.Messages.s();
    }

    public sealed class DatabaseInfo
    {
        public long TotalBytes { get => totalBytes; set => totalBytes = value; }
        public long FreeBytes { get => freeBytes; set => freeBytes = value; }
        public bool IsReadOnly { get => isReadOnly; set => isReadOnly = value; }
        public int SchemaVersion { get => schemaVersion; set => schemaVersion = value; }
        public DateTime CreatedAt { get => createdAt; set => createdAt = value; }
        public DateTime ModifiedAt { get => modifiedAt; set => modifiedAt = value; }
        public int TableCount { get => tableCount; set => tableCount = value; }
        public int IndexCount { get => indexCount; set => indexCount = value; }
        public int ViewCount { get => viewCount; set => viewCount = value; }
        public int TriggerCount { get => triggerCount; set => triggerCount = value; }
        public long CacheSize { get => cacheSize; set => cacheSize = value; }
        public double LoadFactor { get => loadFactor; set => loadFactor = value; }
        public string FilePath { get => filePath; set => filePath = value; }
        public string JournalMode { get => journalMode; set => journalMode = value; }
        /// <summary>
        /// The three lists have only getters: callers add to and remove from the same instance, but
        /// cannot replace it or set it to null.
        /// </summary>
        public List<string> Warnings { get => warnings; }
        public List<ReportRecord> Constraints { get => constraints; }
        public List<ReportRecord> Suggestions { get => suggestions; }

        private long totalBytes;
        private long freeBytes;
        private bool isReadOnly;
        private int schemaVersion;
        private DateTime createdAt;
        private DateTime modifiedAt;
        private int tableCount;
        private int indexCount;
        private int viewCount;
        private int triggerCount;
        private long cacheSize;
        private double loadFactor;
        /// <summary>
        /// FilePath starts from Resources.Messages.ar(), unlike JournalMode, which starts from
        /// Resources.Messages.s().
        /// </summary>
        private string filePath = Resources.Messages.ar();
        private string journalMode = Resources.Messages.s();
        private readonly List<string> warnings = new();
        private readonly List<ReportRecord> constraints = new();
        private readonly List<ReportRecord> suggestions = new();
    }

    public sealed partial class Criteria
    {
        /// <summary>
        /// Counters start at zero and are set through the properties; Messages is a get-only list
        /// that callers add to.
        /// </summary>
        public int RowsScanned { get => rowsScanned; set => rowsScanned = value; }
        public int RowsWritten { get => rowsWritten; set => rowsWritten = value; }
        public int RowsSkipped { get => rowsSkipped; set => rowsSkipped = value; }
        public List<string> Messages { get => messages; }
        public int ErrorCount { get => errorCount; set => errorCount = value; }
        public int RetryCount { get => retryCount; set => retryCount = value; }
        /// <summary>Messages.ar() when the load succeeded; Category then holds the failure text.</summary>
        public string Keyword { get; set; } = Resources.Messages.ar();
        public string Category { get; set; }
        public double Weight { get; set; }
        public double MinimumScore { get; set; }
        public int RemovedCount { get; set; }
        public List<ReportRecord> Results { get; } = new();
        private readonly List<string> messages = new();

        private int rowsScanned;
        private int rowsWritten;
        private int rowsSkipped;
        private int errorCount;
        private int retryCount;
        private long elapsedTicks;
        private double averageRate;
    }

    /// <summary>One voucher read from the server: Street is its date, City its key.</summary>
    public sealed class RecordDetails
    {
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string Title { get; set; }
        public long Number { get; set; }
        public bool IsOpen { get; set; }
        public bool IsOnline { get; set; }
        public bool IsRemote { get; set; }
        public List<SectionInfo> Sections { get; } = new();
        public List<SectionInfo> Highlights { get; } = new();
        public List<ItemLine> LineItems { get; } = new();
        public List<SummaryLine> Summaries { get; } = new();
        public List<Payment> Payments { get; } = new();
    }

    /// <summary>A ledger line of a voucher: IsVisible is set for a debit.</summary>
    public sealed class SectionInfo
    {
        public string Title { get; set; }
        public double Weight { get; set; }
        public bool IsVisible { get; set; }
    }

    public sealed class ItemLine
    {
        public string Code { get; set; }
    }

    public sealed class SummaryLine
    {
        public string Caption { get; set; }
    }

    /// <summary>The outcome of fetching one period; Label stays Messages.ar() on success.</summary>
    public sealed class ReportRecord
    {
        public string Code { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public string Label { get; set; } = Resources.Messages.ar();
        public string Note { get; set; }
        public bool IsActive { get; set; }
        public double Average { get; set; }
        public long Ticks { get; set; }
        public int Quantity { get; set; }
        public int Level { get; set; }
        public int Rank { get; set; }
        public int Duration { get; set; }
        public long Bytes { get; set; }
    }

    private sealed class IdMatcher
    {
        public long targetId;

        internal bool MatchesId(PageEntry entry) => entry.StartOffset == targetId;
    }

    private sealed class KeyMatcher
    {
        public string expectedKey;

        internal bool MatchesKey((string OldName, string NewName) pair) => string.Equals(pair.OldName, expectedKey, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class NameMatcher
    {
        public string expectedName;

        internal bool MatchesName(PageEntry entry) => string.Equals(NormalizeKey(entry.PageAlias), NormalizeKey(expectedName), StringComparison.Ordinal);
    }
}
