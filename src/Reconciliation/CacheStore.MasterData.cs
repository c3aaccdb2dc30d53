/*
 * Pulls master data for one account from the server through PageFetcher.GetPage and writes it into
 * the local SQLite cache. ImportSite fetches stock items, either all of them or only those past a
 * given master id, and parses the reply with the regex-based helpers below. It then replaces or
 * adds the cached rows inside one transaction. GetStatistics only reads from the server, reporting
 * the highest master id and a voucher count. RebuildIndex runs three independent stages (ledgers,
 * company level, connection settings) so that one failure does not stop the others. Every server
 * reply is checked for the error marker before parsing, and each cache method opens its own
 * connection.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Data.Sqlite;
using WebHost;
using Messages = Resources.Messages;

namespace Reconciliation;

/// <summary>
/// Imports Tally master data for an account into the local SQLite cache.
/// </summary>
public static partial class CacheStore
{
    /// <summary>Returns the names directly under either root parent together with all of their descendants.</summary>
    private static HashSet<string> GetRelatedKeys(string tallyAccountId)
    {
        // Case-insensitive, so names that differ only in letter case count as one group; on any
        // failure the method returns whatever was gathered before the exception, possibly an empty
        // set.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Build parent map from the cached rows
            var parentMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (SqliteConnection conn = SqliteStore.OpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = Messages.SelectGroupsSql();
                cmd.Parameters.AddWithValue(Messages.AccountIdParameter(), tallyAccountId);
                using SqliteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    string name = r.GetString(0);
                    // Column 2 is only tested against the two roots, while column 1 is what
                    // parentMap records as the parent used by the downward walk below.
                    string parent = r.IsDBNull(2) ? Messages.Empty() : r.GetString(2);
                    // A later row with the same name overwrites the earlier parent, so each name
                    // keeps exactly one parent.
                    parentMap[name] = r.IsDBNull(1) ? Messages.Empty() : r.GetString(1);
                    if (parent.Equals(Messages.PrimaryRoot(), StringComparison.OrdinalIgnoreCase) ||
                        parent.Equals(Messages.SecondaryRoot(), StringComparison.OrdinalIgnoreCase))
                    { result.Add(name); }
                }
            }

            // Walk downward - add children of known descendants until stable
            bool changed = result.Count > 0;
            // Fixed-point loop: each pass adds every name whose recorded parent is already in the
            // set, and the loop stops after a pass that adds nothing. Example: A sits under a
            // root, B's parent is A and C's parent is B; the first pass adds B (and C too if it is
            // enumerated after B), and a later pass that finds nothing new ends the loop.
            while (changed)
            {
                changed = false;
                foreach (KeyValuePair<string, string> kvp in parentMap)
                {
                    // Names already in the set are never re-added, so a cycle in the parent map
                    // cannot keep the loop running; there are at most parentMap.Count additions.
                    if (!result.Contains(kvp.Key) && result.Contains(kvp.Value))
                    {
                        result.Add(kvp.Key);
                        changed = true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.GroupLoadFailed(), ex);
        }
        return result;
    }

    /// <summary>
    /// Returns null when the scalar is not a string, when it does not match StoredDateFormat
    /// exactly under the invariant culture, or when any exception occurs.
    /// </summary>
    private static DateTime? GetLastModified(string tallyAccountId)
    {
        try
        {
            using SqliteConnection connection = SqliteStore.OpenConnection();
            using SqliteCommand cmd = connection.CreateCommand();
            cmd.CommandText = Messages.SelectLastModifiedSql();
            cmd.Parameters.AddWithValue(Messages.AccountIdParameter(), tallyAccountId);
            DateTime d;
            return cmd.ExecuteScalar() is string s && DateTime.TryParseExact(s, Messages.StoredDateFormat(), CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                ? d : null;
        }
        catch { return null; }
    }

    public static bool Exists(string tallyAccountId)
    {
        try
        {
            using SqliteConnection connection = SqliteStore.OpenConnection();
            using SqliteCommand cmd = connection.CreateCommand();
            cmd.CommandText = Messages.SelectExistsSql();
            cmd.Parameters.AddWithValue(Messages.AccountIdParameter(), tallyAccountId);
            // A row whose first column is SQL NULL still yields DBNull.Value, which is not null,
            // so that account is reported as existing.
            return cmd.ExecuteScalar() != null;
        }
        catch { return false; }
    }
    /// <summary>
    /// Returns the scalar from SelectMaxMasterIdSql as a long, with 0 when there is no row, the
    /// value is SQL NULL, or the query throws.
    /// </summary>
    public static long GetRecordCount(string tallyAccountId)
    {
        try
        {
            using SqliteConnection connection = SqliteStore.OpenConnection();
            using SqliteCommand cmd = connection.CreateCommand();
            cmd.CommandText = Messages.SelectMaxMasterIdSql();
            cmd.Parameters.AddWithValue(Messages.AccountIdParameter(), tallyAccountId);
            object val = cmd.ExecuteScalar();
            return val == null || val == DBNull.Value ? 0 : Convert.ToInt64(val);
        }
        catch (Exception ex) { PageFetcher.LogError(Messages.MaxMasterIdFailed(), ex); return 0; }
    }

    /// <summary>
    /// A negative maxMasterId means a full import, and both fragments come back empty so no filter
    /// is added to the request.
    /// </summary>
    private static (string Action, string FetchAction) BuildQueryFragments(long maxMasterId, string objectType)
    {
        if (maxMasterId < 0)
        { return (Messages.Empty(), Messages.Empty()); }
        // Both fragments embed objectType, and the fetch fragment also embeds the id in decimal;
        // for example, 1500 is inserted as the text 1500.
        return (Messages.FilterOpen() + objectType + Messages.FilterClose(),
            Messages.FetchFilterOpen() + objectType + Messages.FetchFilterMiddle() + maxMasterId.ToString() + Messages.FetchFilterClose());
    }

    /// <summary>
    /// Returns every non-empty, trimmed and entity-decoded match of NamePattern in document order,
    /// keeping duplicates; blank input gives an empty list.
    /// </summary>
    private static List<string> ExtractNames(string xml)
    {
        List<string> result = new List<string>();
        if (string.IsNullOrWhiteSpace(xml)) { return result; }

        foreach (Match m in Regex.Matches(xml, Messages.NamePattern(), RegexOptions.IgnoreCase))
        {
            string name = DecodeEntities(m.Groups[Messages.ValueGroup()].Value.Trim());
            if (name.Length > 0) { result.Add(name); }
        }
        return result;
    }

    /// <summary>
    /// Returns the number of items written, elapsed seconds and an error text. When maxMasterId is
    /// negative the cache is fully replaced; otherwise only entries from the filtered reply are
    /// added and their keys cleared.
    /// </summary>
    public static (int Count, double ElapsedSeconds, string Error) ImportSite(string tallyAccountId, DateTime? fromDate = null, DateTime? toDate = null, long maxMasterId = -1)
    {
        (string Action, string FetchAction) = BuildQueryFragments(maxMasterId, Messages.StockItemType());
        // Without explicit dates the request spans from ten years before the range start to the
        // range end; a range start in year N gives a from date in year N-10.
        DateTime from = fromDate ?? DataRefresher.GetRangeStart(DateTime.Today, tallyAccountId).AddYears(-10);
        DateTime to = toDate ?? DataRefresher.GetRangeEnd(DateTime.Today, tallyAccountId);

        DateTime started = DateTime.UtcNow;

        try
        {
            string xml = PageFetcher.GetPage(
                Messages.StockRequestStart() + ColumnFormatter.EscapeXml(tallyAccountId)
                + Messages.StockRequestFromDate() + from.ToString(Messages.RequestDateFormat())
                + Messages.StockRequestToDate() + to.ToString(Messages.RequestDateFormat())
                + Messages.StockRequestBody() + Messages.StockRequestFields()
                + Messages.StockRequestFilters() + Action
                + Messages.FilterSeparator() + FetchAction
                + Messages.EnvelopeEnd());

            // A reply containing the error marker stops the import before anything is written, and
            // reports zero elapsed time along with the extracted error text.
            if (!string.IsNullOrWhiteSpace(xml) && xml.IndexOf(Messages.ErrorMarker(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return (0, 0, Messages.ExportErrorPrefix() + ExtractTagContent(xml, Messages.ErrorTag()));
            }

            List<(string Name, string Parent, string Category, long MasterId, int Language, int Incomplete)> items = ParseRecords(xml);
            // An empty result is normal for an incremental import (nothing newer), so no error is
            // returned there; a full import with no items returns NoStockItemsParsed and leaves
            // the cache untouched.
            if (items.Count == 0)
            {
                return maxMasterId >= 0
                    ? (0, (DateTime.UtcNow - started).TotalSeconds, null)
                    : (0, (DateTime.UtcNow - started).TotalSeconds, Messages.NoStockItemsParsed());
            }

            List<string> names = ExtractNames(xml);

            // All deletes and inserts share this transaction. If any step throws before Commit,
            // disposing the uncommitted transaction rolls back, so a full import never leaves the
            // stock table half-emptied.
            using (SqliteConnection connection = SqliteStore.OpenConnection())
            using (SqliteTransaction tx = connection.BeginTransaction())
            {
                // Only a full import wipes the account's stock items first; an incremental import
                // adds the new rows to those already stored.
                if (maxMasterId < 0)
                {
                    using (SqliteCommand cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = Messages.DeleteStockItemsSql();
                        cmd.Parameters.AddWithValue(Messages.AccountIdParameter(), tallyAccountId);
                        cmd.ExecuteNonQuery();
                    }
                }

                // Alias lookup is case-insensitive, matching ParseAliases' dictionary comparer.
                Dictionary<string, string> aliases = ParseAliases(xml);

                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = Messages.InsertStockItemSql();
                    cmd.Parameters.AddWithValue(Messages.AccountIdParameter(), tallyAccountId);
                    // Parameters are created once and only their values change per row, so one
                    // prepared command serves the whole loop.
                    SqliteParameter pName = cmd.Parameters.Add(Messages.NameParameter(), SqliteType.Text);
                    SqliteParameter pParent = cmd.Parameters.Add(Messages.ParentParameter(), SqliteType.Text);
                    SqliteParameter pCategory = cmd.Parameters.Add(Messages.CategoryParameter(), SqliteType.Text);
                    SqliteParameter pMasterId = cmd.Parameters.Add(Messages.MasterIdParameter(), SqliteType.Integer);
                    SqliteParameter pLang = cmd.Parameters.Add(Messages.LanguageParameter(), SqliteType.Integer);
                    SqliteParameter pIncomplete = cmd.Parameters.Add(Messages.IncompleteParameter(), SqliteType.Integer);
                    SqliteParameter pAlias = cmd.Parameters.Add(Messages.AliasParameter(), SqliteType.Text);

                    foreach ((string Name, string Parent, string Category, long MasterId, int Language, int Incomplete) item in items)
                    {
                        pName.Value = item.Name;
                        pParent.Value = item.Parent ?? Messages.Empty();
                        pCategory.Value = item.Category ?? Messages.Empty();
                        pMasterId.Value = item.MasterId;
                        pLang.Value = item.Language;
                        pIncomplete.Value = item.Incomplete;
                        // Items with no alias entry get an empty alias rather than NULL.
                        pAlias.Value = aliases.TryGetValue(item.Name, out string alias) ? alias : Messages.Empty();

                        cmd.ExecuteNonQuery();
                    }
                }

                // Clear stored entries: all on a full import, only the returned ones otherwise
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Full import clears every key for the account; incremental import deletes
                    // only the names present in this reply so that the rows inserted next replace
                    // them.
                    if (maxMasterId < 0)
                    {
                        cmd.CommandText = Messages.DeleteAllKeysSql();
                        cmd.Parameters.AddWithValue(Messages.AccountIdParameter(), tallyAccountId);
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        cmd.CommandText = Messages.DeleteKeySql();
                        cmd.Parameters.AddWithValue(Messages.AccountIdParameter(), tallyAccountId);
                        SqliteParameter pKey = cmd.Parameters.Add(Messages.KeyParameter(), SqliteType.Text);
                        foreach (string name in names)
                        {
                            pKey.Value = name;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }

                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = Messages.InsertFieldSql();
                    cmd.Parameters.AddWithValue(Messages.AccountIdParameter(), tallyAccountId);
                    SqliteParameter pKey = cmd.Parameters.Add(Messages.KeyParameter(), SqliteType.Text);
                    SqliteParameter pOrdinal = cmd.Parameters.Add(Messages.OrdinalParameter(), SqliteType.Integer);
                    SqliteParameter pDisplayName = cmd.Parameters.Add(Messages.DisplayNameParameter(), SqliteType.Text);
                    SqliteParameter pTooltip = cmd.Parameters.Add(Messages.TooltipParameter(), SqliteType.Text);
                    SqliteParameter pWeight = cmd.Parameters.Add(Messages.WeightParameter(), SqliteType.Real);
                    // Field rows are inserted after the key deletion above, so both steps fall
                    // inside the same transaction.
                    foreach (FieldDescriptor field in ParseSummaries(xml))
                    {
                        pKey.Value = field.FieldName;
                        pOrdinal.Value = field.Ordinal;
                        pDisplayName.Value = field.DisplayName ?? Messages.Empty();
                        pTooltip.Value = field.Tooltip ?? Messages.Empty();
                        pWeight.Value = field.Weight;
                        cmd.ExecuteNonQuery();
                    }
                }

                tx.Commit();
            }

            return (items.Count, (DateTime.UtcNow - started).TotalSeconds, Messages.Empty());
        }
        catch (Exception ex)
        {
            // Any failure, whether in the fetch, the parsing or the database, is logged and
            // reported through the error text with a count of zero.
            PageFetcher.LogError(Messages.StockItemSyncFailed(), ex);
            return (0, (DateTime.UtcNow - started).TotalSeconds, ex.Message);
        }
    }

    /// <summary>Resolves the best human-readable name from an element's name attribute or its inner markup.</summary>
    internal static string ResolveTitle(string name, string inner)
    {
        // A null inner string is treated as empty, so a missing body falls back to the name
        // attribute.
        Match m = SplitPattern.Match(inner ?? Messages.Empty());
        string title = m.Success ? DecodeEntities(m.Groups[Messages.ValueGroup()].Value.Trim()) : Messages.Empty();
        // Falls back when the pattern finds no match or the match trims to nothing. Example: no
        // match in inner with name "  Cash  " gives the decoded "Cash".
        if (title.Length <= 0)
        {
            return DecodeEntities((name ?? Messages.Empty()).Trim());
        }
        return title;
    }

    /// <summary>
    /// Maps each entry's resolved title to the decoded, trimmed content of its alias tag; entries
    /// whose title resolves to empty are skipped.
    /// </summary>
    private static Dictionary<string, string> ParseAliases(string xml)
    {
        Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(xml)) { return map; }

        foreach (Match m in EntryPattern2.Matches(xml))
        {
            string key = ResolveTitle(m.Groups[Messages.ValueGroup()].Value, m.Groups[Messages.InnerGroup()].Value);
            if (key.Length > 0)
            {
                // If two entries resolve to the same title ignoring case, the later one's alias
                // wins.
                map[key] = DecodeEntities(ExtractTagContent(m.Groups[Messages.InnerGroup()].Value, Messages.AliasTag()).Trim());
            }
        }
        return map;
    }

    /// <summary>
    /// Scans the reply with the same EntryPattern2 as ParseAliases, so item names and alias keys
    /// are resolved identically and the lookup in ImportSite lines up.
    /// </summary>
    internal static List<(string Name, string Parent, string Category, long MasterId, int Language, int Incomplete)> ParseRecords(string xml)
    {
        List<(string Name, string Parent, string Category, long MasterId, int Language, int Incomplete)> items = [];
        if (string.IsNullOrWhiteSpace(xml)) { return items; }

        foreach (Match m in EntryPattern2.Matches(xml))
        {
            string name = ResolveTitle(m.Groups[Messages.ValueGroup()].Value, m.Groups[Messages.InnerGroup()].Value);
            // Entries whose title resolves to an empty string are dropped, so they are never
            // inserted.
            if (name.Length != 0)
            {
                string inner = m.Groups[Messages.InnerGroup()].Value;
                string completion = ExtractTagContent(inner, Messages.CompletionTag());
                // The last value is 1 unless the completion tag's text equals FalseText ignoring
                // case, so any other value, or none at all, marks the item with 1.
                items.Add((name,
                    ExtractTagContent(inner, Messages.ParentTag()),
                    ExtractTagContent(inner, Messages.CategoryTag()),
                    ParseLong(ExtractTagContent(inner, Messages.MasterIdTag())),
                    ParseCount(ExtractTagContent(inner, Messages.LanguageTag())),
                    !string.Equals(completion, Messages.FalseText(), StringComparison.OrdinalIgnoreCase) ? 1 : 0));
            }
        }

        return items;
    }

    /// <summary>
    /// Returns a value from 0 to 9999: blank text, no CountPattern match, a non-integer first
    /// group, a negative number, or a number of 10000 or more all give 0. Example: a group "12"
    /// gives 12, while "10000" gives 0.
    /// </summary>
    internal static int ParseCount(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) { return 0; }

        Match m = Regex.Match(text.Trim(), Messages.CountPattern(), RegexOptions.IgnoreCase);
        if (!m.Success) { return 0; }

        if (!int.TryParse(m.Groups[1].Value, out int value) || value < 0 || value >= 10000)
            return 0;

        return value;
    }

    /// <summary>
    /// Returns the highest master id found across the exported collections and the number of
    /// voucher entries seen. Does not write.
    /// </summary>
    public static (long MaxMasterId, int VoucherCount, string Error) GetStatistics(string tallyAccountId)
    {
        (string, string)[] collections =
        {
            (Messages.VoucherCollection(), Messages.VoucherElement()),
            (Messages.LedgerCollection(), Messages.LedgerElement()),
            (Messages.StockCollection(), Messages.StockElement()),
            (Messages.GroupCollection(), Messages.GroupElement())
        };
        // Starts at 0 and only grows, so the result is never negative even if no ids parse.
        long maxMasterId = 0;
        int voucherCount = 0;
        try
        {
            foreach ((string collection, string element) in collections)
            {
                string response = PageFetcher.GetPage(
                    Messages.StatisticsRequestStart() + ColumnFormatter.EscapeXml(tallyAccountId)
                    + Messages.StatisticsRequestCollection() + collection
                    + Messages.StatisticsRequestEnd());
                // One request per collection, in the order listed; an empty reply or an error
                // marker from any of them aborts the whole call and returns zeros.
                if (string.IsNullOrWhiteSpace(response))
                {
                    return (0, 0, Messages.EmptyResponse());
                }
                if (response.IndexOf(Messages.ErrorMarker(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return (0, 0, Messages.TallyErrorPrefix() + ExtractTagContent(response, Messages.ErrorTag()));
                }
                // Built per element and compiled with Singleline so that an element's body can
                // span line breaks.
                Regex elementRegex = new Regex(Messages.ElementPatternStart() + element + Messages.ElementPatternMiddle() + element + Messages.ElementPatternEnd(),
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                foreach (Match m in elementRegex.Matches(response))
                {
                    if (element == Messages.VoucherElement())
                    {
                        voucherCount++;
                    }
                    // The maximum is taken across all four collections together. Ids that fail to
                    // parse are ignored; for example, ids 5, 42 and 17 leave 42.
                    if (long.TryParse(ExtractTagContent(m.Groups[Messages.BodyGroup()].Value, Messages.MasterIdTag()).Trim(), out long id) && id > maxMasterId)
                    {
                        maxMasterId = id;
                    }
                }
            }
            // Only elements of the voucher collection add to the count; the other collections feed
            // the maximum id alone.
            return (maxMasterId, voucherCount, Messages.Empty());
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.StatisticsFailed(), ex);
            return (0, 0, ex.Message);
        }
    }

    /// <summary>
    /// Returns the ledger and company errors joined by ErrorSeparator, which is an empty string
    /// when both stages succeed. Connection-settings failures are logged but not included in the
    /// result.
    /// </summary>
    public static string RebuildIndex(string tallyAccountId)
    {
        List<string> errors = new List<string>();
        try
        {
            // The ledger list is fetched before any connection or transaction opens, so a failed
            // fetch leaves the existing ledger rows as they were.
            List<(string Name, int Level)> ledgers = ReadSitemapEntries(tallyAccountId, Messages.LedgerCollection(), Messages.LedgerElement(), false);
            using (SqliteConnection connection = SqliteStore.OpenConnection())
            using (SqliteTransaction tx = connection.BeginTransaction())
            {
                // Delete and reinsert happen in one transaction; a failure before Commit rolls
                // back, keeping the previous ledger list.
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = Messages.DeleteLedgersSql();
                    cmd.Parameters.AddWithValue(Messages.AccountIdParameter(), tallyAccountId);
                    cmd.ExecuteNonQuery();
                }

                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = Messages.InsertLedgerSql();
                    cmd.Parameters.AddWithValue(Messages.AccountIdParameter(), tallyAccountId);
                    SqliteParameter pName = cmd.Parameters.Add(Messages.NameParameter(), SqliteType.Text);
                    SqliteParameter pLevel = cmd.Parameters.Add(Messages.LevelParameter(), SqliteType.Integer);

                    foreach ((string Name, int Level) ledger in ledgers)
                    {
                        pName.Value = ledger.Name;
                        pLevel.Value = ledger.Level;

                        cmd.ExecuteNonQuery();
                    }
                }

                tx.Commit();
            }
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.LedgerRebuildFailed(), ex);
            errors.Add(Messages.LedgerRebuildError() + ex.Message);
        }

        try
        {
            List<(string Name, int Level)> companies = ReadSitemapEntries(tallyAccountId, Messages.CompanyCollection(), Messages.CompanyElement(), true);
            // An empty company list is turned into an exception so that it is logged and reported
            // like any other failure of this stage.
            if (companies.Count == 0)
            {
                throw new Exception(Messages.NoCompanyDataStart() + tallyAccountId + Messages.NoCompanyDataEnd());
            }
            using SqliteConnection connection = SqliteStore.OpenConnection();
            using SqliteCommand cmd = connection.CreateCommand();
            cmd.CommandText = Messages.UpdateCompanyLevelSql();
            cmd.Parameters.AddWithValue(Messages.AccountIdParameter(), tallyAccountId);
            // Only the first company entry's level is stored; further entries are ignored.
            cmd.Parameters.AddWithValue(Messages.LevelParameter(), companies[0].Level);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.CompanyLevelFailed(), ex);
            errors.Add(Messages.CompanyLevelError() + ex.Message);
        }

        try
        {
            ConnectionSettings settings = LoadSiteInfo(tallyAccountId);
            // A null result means the reply held no settings element, and nothing is saved or
            // reported.
            if (settings != null)
            {
                using SqliteConnection connection = SqliteStore.OpenConnection();
                using SqliteCommand cmd = connection.CreateCommand();
                cmd.CommandText = Messages.SaveConnectionSettingsSql();
                cmd.Parameters.AddWithValue(Messages.AccountIdParameter(), tallyAccountId);
                cmd.Parameters.AddWithValue(Messages.ServerParameter(), settings.Server);
                cmd.Parameters.AddWithValue(Messages.DatabaseParameter(), settings.Database);
                cmd.Parameters.AddWithValue(Messages.UserNameParameter(), settings.UserName);
                cmd.Parameters.AddWithValue(Messages.PasswordParameter(), settings.Password);
                cmd.Parameters.AddWithValue(Messages.EncryptParameter(), settings.Encrypt ? 1 : 0);
                cmd.Parameters.AddWithValue(Messages.PoolingParameter(), settings.Pooling ? 1 : 0);
                cmd.Parameters.AddWithValue(Messages.TrustCertificateParameter(), settings.TrustCertificate ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.ConnectionSettingsFailed(), ex);
        }

        // These calls run regardless of which stages failed, because every stage catches its own
        // exceptions.
        RefreshStation(tallyAccountId);
        DataRefresher.NotifyChanged();
        return string.Join(Messages.ErrorSeparator(), errors);
    }

    /// <summary>
    /// Returns (name, level) pairs from the named collection. It throws on an empty reply or an
    /// error marker, and callers rely on that to record a failure.
    /// </summary>
    private static List<(string Name, int Level)> ReadSitemapEntries(string tallyAccountId, string collection, string element, bool withFilter)
    {
        // Only the company lookup passes true, adding an extra field and filter to the request;
        // otherwise both fragments are empty.
        string extraField = withFilter ? Messages.ExtraFetchField() : Messages.Empty();
        string extraFilter = withFilter ? Messages.ExtraFetchFilter() : Messages.Empty();
        string response = PageFetcher.GetPage(
            Messages.CollectionRequestStart() + ColumnFormatter.EscapeXml(tallyAccountId)
            + Messages.CollectionRequestType() + collection
            + Messages.CollectionRequestFields() + extraField
            + Messages.FilterSeparator() + extraFilter
            + Messages.EnvelopeEnd());
        if (string.IsNullOrWhiteSpace(response))
        {
            throw new Exception(Messages.EmptyResponseError());
        }
        if (response.IndexOf(Messages.ErrorMarker(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            throw new Exception(Messages.TallyErrorPrefix() + ExtractTagContent(response, Messages.ErrorTag()));
        }

        List<(string Name, int Level)> entries = new List<(string Name, int Level)>();
        foreach (XmlElement el in ColumnFormatter.SelectElements(ColumnFormatter.LoadDocument(response), element))
        {
            string name = ColumnFormatter.InnerText(el);
            // Elements with empty text, a non-integer level, or a level outside 0 to 4 are
            // silently skipped. For example, a level of 5 or "x" drops that entry.
            if (name.Length > 0 && int.TryParse(ColumnFormatter.InnerText(el, Messages.LevelTag()), out int level) && level >= 0 && level <= 4)
            {
                entries.Add((name, level));
            }
        }
        return entries;
    }

    /// <summary>
    /// Throws on an empty reply or an error marker, and returns null when the reply has no settings
    /// element.
    /// </summary>
    private static ConnectionSettings LoadSiteInfo(string tallyAccountId)
    {
        string response = PageFetcher.GetPage(Messages.CompanyRequestStart() + ColumnFormatter.EscapeXml(tallyAccountId) + Messages.CompanyRequestEnd());
        if (string.IsNullOrWhiteSpace(response))
        {
            throw new Exception(Messages.EmptyResponseError());
        }
        if (response.IndexOf(Messages.ErrorMarker(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            throw new Exception(Messages.TallyErrorPrefix() + ExtractTagContent(response, Messages.ErrorTag()));
        }

        XmlElement selected = null;
        foreach (XmlElement el in ColumnFormatter.SelectElements(ColumnFormatter.LoadDocument(response), Messages.SettingsElement()))
        {
            // Preference order: the first element carrying ActiveFlag wins immediately; if none
            // carries it, the very first element is used.
            if (HasXmlFlag(el, Messages.ActiveFlag()))
            {
                selected = el;
                break;
            }
            // Records only the first element seen, so later unflagged elements never replace it.
            if (selected == null)
            {
                selected = el;
            }
        }
        if (selected == null)
        {
            return null;
        }

        // Text values are trimmed. The three booleans come only from HasXmlFlag on the selected
        // element.
        ConnectionSettings settings = new ConnectionSettings();
        settings.Server = ColumnFormatter.InnerText(selected, Messages.ServerTag()).Trim();
        settings.Database = ColumnFormatter.InnerText(selected, Messages.DatabaseTag()).Trim();
        settings.UserName = ColumnFormatter.InnerText(selected, Messages.UserNameTag()).Trim();
        settings.Password = ColumnFormatter.InnerText(selected, Messages.PasswordTag()).Trim();
        settings.Encrypt = HasXmlFlag(selected, Messages.EncryptTag());
        settings.Pooling = HasXmlFlag(selected, Messages.PoolingTag());
        settings.TrustCertificate = HasXmlFlag(selected, Messages.TrustCertificateTag());
        return settings;
    }
}
