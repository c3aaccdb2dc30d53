/*
 * Imports one company's data from the remote service into the local SQLite database. Each public
 * method builds a request from string-table pieces and the encoded company name, sends it through
 * ServiceGateway, and treats any response containing a fixed marker string (ignoring case) as a
 * service error. It parses the reply with the regex helpers or as XML, then writes rows through
 * parameterized commands, usually inside one transaction per call, so a failure part-way commits
 * nothing. ImportRecords, CountRecords and ImportDetails log any exception and return its message
 * instead of throwing. RefreshAll runs three independent steps and joins the step errors it
 * collects into one string.
 */
using Microsoft.Data.Sqlite;
using System.Text.RegularExpressions;
using App.Strings;

namespace Allocation;

/// <summary>
/// Requests master data from the accounting service and stores it in the local database.
/// </summary>
public static partial class ArticleIndex
{
    /// <summary>
    /// Imports the records of <paramref name="company"/>. Without dates, the period runs from ten years
    /// before the start of the current financial year to the end of that year. A negative
    /// <paramref name="sinceId"/> takes the full refresh path; otherwise the incremental one.
    /// </summary>
    public static (int Added, double Seconds, string ErrorMessage) ImportRecords(string company, DateTime? from = null, DateTime? to = null, long sinceId = -1)
    {
        (string filterHead, string filterTail) = BuildIdFilter(sinceId, StringTable.DecodedString1344());
        // startedAt is taken before the request is sent, so the Seconds values returned include
        // the network round trip. Each default date depends on the company's financial year, as
        // reported by FiscalYearService.
        DateTime start = from ?? FiscalYearService.GetFinancialYearStart(DateTime.Today, company).AddYears(-10), end = to ?? FiscalYearService.GetFinancialYearEnd(DateTime.Today, company), startedAt = DateTime.UtcNow;
        try
        {
            // The whole request is one concatenated string, and both dates use the same format
            // string. BuildIdFilter's head and tail pieces sit around a fixed middle piece, so the
            // id filter text changes with sinceId.
            string response = global::Ledger.ServiceGateway.SendWithDefaultTimeout($"{StringTable.DecodedString1447()}{(global::Ledger.TextHelper.EncodePlaceholders(company))}{StringTable.DecodedString1235()}{start.ToString(StringTable.DecodedString55())}{StringTable.DecodedString1236()}{end.ToString(StringTable.DecodedString55())}{StringTable.DecodedString1448()}{StringTable.DecodedString1449()}{StringTable.DecodedString1450()}{filterHead}{StringTable.DecodedString1348()}{filterTail}{StringTable.DecodedString1349()}");
            // A service error returns 0 seconds rather than the elapsed time, and it happens
            // before any database work.
            if (!string.IsNullOrWhiteSpace(response) && response.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0)
                return (0, 0d, $"{StringTable.DecodedString1230()}{ExtractTagValue(response, StringTable.DecodedString1117())}");
            List <(string Name, string TextA, string TextB, long Id, int Limit, int Flag)> entries = ParseEntries2(response);
            // An empty reply is normal on the incremental path (sinceId >= 0) and returns a null
            // message. On the full path it is reported as an error, so existing rows are never
            // replaced with nothing.
            if (entries.Count == 0) return sinceId >= 0 ? (0, (DateTime.UtcNow - startedAt).TotalSeconds, null) : (0, (DateTime.UtcNow - startedAt).TotalSeconds, StringTable.DecodedString1451());
            // Every write below uses this one transaction. If anything throws before Commit,
            // disposing the uncommitted transaction rolls it back, and the database keeps its
            // previous state.
            List <string> deletedNames = ExtractDeletedNames(response); using var connection = global::Ledger.LocalDatabase.OpenConnection(); using var transaction = connection.BeginTransaction();
            // On the full path only, clearCommand runs for the company before any inserts, inside
            // the same transaction.
            if (sinceId < 0) { using var clearCommand = connection.CreateCommand(); clearCommand.Transaction = transaction; clearCommand.CommandText = StringTable.DecodedString1452(); clearCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company); clearCommand.ExecuteNonQuery(); }
            // The key/value map is parsed from the same response and matched to entries by name,
            // ignoring case. An entry with no matching key gets the fallback value instead.
            Dictionary<string, string> keyValues = ParseKeyValues(response);
            using (var insertCommand = connection.CreateCommand())
            {
                insertCommand.Transaction = transaction; insertCommand.CommandText = StringTable.DecodedString1453(); insertCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                // Each parameter is created once and only its Value is reassigned per row, so the
                // command text and parameter set are shared by every insert.
                SqliteParameter nameParam = insertCommand.Parameters.Add(StringTable.DecodedString1093(), SqliteType.Text), textAParam = insertCommand.Parameters.Add(StringTable.DecodedString1333(), SqliteType.Text), textBParam = insertCommand.Parameters.Add(StringTable.DecodedString1454(), SqliteType.Text), idParam = insertCommand.Parameters.Add(StringTable.DecodedString1334(), SqliteType.Integer), limitParam = insertCommand.Parameters.Add(StringTable.DecodedString1455(), SqliteType.Integer), flagParam = insertCommand.Parameters.Add(StringTable.DecodedString1456(), SqliteType.Integer), valueParam = insertCommand.Parameters.Add(StringTable.DecodedString1457(), SqliteType.Text);
                foreach ((string name, string textA, string textB, long id, int limit, int flag) in entries)
                {
                    // Null texts and missing key values are replaced by the same string-table
                    // value, so the parameters never carry null.
                    nameParam.Value = name; textAParam.Value = textA ?? StringTable.DecodedString35(); textBParam.Value = textB ?? StringTable.DecodedString35(); idParam.Value = id; limitParam.Value = limit; flagParam.Value = flag; valueParam.Value = keyValues.TryGetValue(name, out string value) ? value : StringTable.DecodedString35();
                    insertCommand.ExecuteNonQuery();
                }
            }
            using (var deleteCommand = connection.CreateCommand())
            {
                deleteCommand.Transaction = transaction;
                // The full path runs one company-scoped command. The incremental path runs its
                // command once per name from ExtractDeletedNames, and runs nothing when that list
                // is empty.
                if (sinceId < 0) { deleteCommand.CommandText = StringTable.DecodedString1458(); deleteCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company); deleteCommand.ExecuteNonQuery(); }
                else
                {
                    deleteCommand.CommandText = StringTable.DecodedString1459(); deleteCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                    SqliteParameter deleteNameParam = deleteCommand.Parameters.Add(StringTable.DecodedString232(), SqliteType.Text);
                    // These commands run after the inserts in the same transaction, so any row
                    // inserted above for the same name is already visible to them.
                    foreach (string deletedName in deletedNames) { deleteNameParam.Value = deletedName; deleteCommand.ExecuteNonQuery(); }
                }
            }
            using (var detailCommand = connection.CreateCommand())
            {
                detailCommand.Transaction = transaction; detailCommand.CommandText = StringTable.DecodedString1460(); detailCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                SqliteParameter termParam = detailCommand.Parameters.Add(StringTable.DecodedString232(), SqliteType.Text), maxResultsParam = detailCommand.Parameters.Add(StringTable.DecodedString1461(), SqliteType.Integer), sortByParam = detailCommand.Parameters.Add(StringTable.DecodedString1462(), SqliteType.Text), filterParam = detailCommand.Parameters.Add(StringTable.DecodedString1463(), SqliteType.Text), minScoreParam = detailCommand.Parameters.Add(StringTable.DecodedString1464(), SqliteType.Real);
                // ParseEntries makes a second, separate pass over the same response. Its
                // SearchCriteria rows are written but are not counted in the returned total.
                foreach (SearchCriteria criteria in ParseEntries(response))
                {
                    termParam.Value = criteria.Term; maxResultsParam.Value = criteria.MaxResults; sortByParam.Value = criteria.SortBy ?? StringTable.DecodedString35(); filterParam.Value = criteria.Filter ?? StringTable.DecodedString35(); minScoreParam.Value = criteria.MinScore;
                    detailCommand.ExecuteNonQuery();
                }
            }
            // The returned count is the number of parsed entries, not the number of rows actually
            // affected in the database.
            transaction.Commit(); return (entries.Count, (DateTime.UtcNow - startedAt).TotalSeconds, StringTable.DecodedString35());
        }
        catch (Exception ex) { global::Ledger.ServiceGateway.LogError(StringTable.DecodedString1465(), ex); return (0, (DateTime.UtcNow - startedAt).TotalSeconds, ex.Message); }
    }

    /// <summary>
    /// Builds a name-to-value map from every RecordPattern match. Keys compare ignoring case, so
    /// when two matches share a key in any casing, the later one wins.
    /// </summary>
    private static Dictionary<string, string> ParseKeyValues(string text)
    {
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text)) return result;
        // A match whose decoded, trimmed key is empty is skipped. The value is pulled from the
        // match body, trimmed, then entity-decoded.
        foreach (Match match in RecordPattern.Matches(text)) { string key = DecodeEntities(match.Groups[StringTable.DecodedString1322()].Value.Trim()); if (key.Length > 0) result[key] = DecodeEntities(ExtractTagValue(match.Groups[StringTable.DecodedString1466()].Value, StringTable.DecodedString261()).Trim()); }
        return result;
    }

    /// <summary>
    /// Turns every RecordPattern match into one tuple, keeping duplicates and the order of the
    /// response. Used by ImportRecords alongside ParseKeyValues, which scans the same matches.
    /// </summary>
    internal static List<(string Name, string TextA, string TextB, long Id, int Limit, int Flag)> ParseEntries2(string text)
    {
        List <(string Name, string TextA, string TextB, long Id, int Limit, int Flag)> result = new();
        if (string.IsNullOrWhiteSpace(text)) return result;
        foreach (Match match in RecordPattern.Matches(text))
        {
            string name = DecodeEntities(match.Groups[StringTable.DecodedString1322()].Value.Trim());
            // Matches whose decoded name is empty are dropped, so every returned entry has a
            // non-empty name.
            if (name.Length == 0) continue;
            // The body group holds the inner text that each field is pulled from by tag name.
            string body = match.Groups[StringTable.DecodedString1466()].Value, flagText = ExtractTagValue(body, StringTable.DecodedString1467());
            // Flag is 0 only when the flag text equals the cached string (ignoring case) and 1 for
            // any other text. Id goes through ParseLong and Limit through ParseLimit.
            result.Add((name, ExtractTagValue(body, StringTable.DecodedString260()), ExtractTagValue(body, StringTable.DecodedString1468()), ParseLong(ExtractTagValue(body, StringTable.DecodedString1243())), ParseLimit(ExtractTagValue(body, StringTable.DecodedString1469())), !string.Equals(flagText, StringTable.CachedString551(), StringComparison.OrdinalIgnoreCase) ? 1 : 0));
        }
        return result;
    }

    /// <summary>
    /// Returns the first captured group of the pattern as an int when it lies in 0..9999, and 0 for
    /// anything else.
    /// </summary>
    internal static int ParseLimit(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        Match match = Regex.Match(text.Trim(), StringTable.DecodedString1470(), RegexOptions.IgnoreCase);
        // For example, a capture of "250" gives 250, "12000" is out of range and gives 0, and a
        // capture too large for int fails TryParse and also gives 0.
        return match.Success && int.TryParse(match.Groups[1].Value, out int value) && value >= 0 && value < 10000 ? value : 0;
    }

    /// <summary>
    /// Requests each master type and returns the highest id found, the number of entries of the
    /// first type and an error message. Any failure returns zeros and the message.
    /// </summary>
    public static (long MaxVchid, int LedgerRemoved, string ErrorMessage) CountRecords(string company)
    {
        (string, string)[] masterTypes = { (StringTable.DecodedString1416(), StringTable.DecodedString1471()), (StringTable.DecodedString120(), StringTable.DecodedString1472()), (StringTable.DecodedString1473(), StringTable.DecodedString1474()), (StringTable.DecodedString1164(), StringTable.DecodedString1475()) };
        // maxId starts at 0, so ids that are zero or negative can never raise it.
        long maxId = 0; int firstCount = 0;
        try
        {
            foreach ((string collection, string tag) in masterTypes)
            {
                string response = global::Ledger.ServiceGateway.SendWithDefaultTimeout($"{StringTable.DecodedString1476()}{(global::Ledger.TextHelper.EncodePlaceholders(company))}{StringTable.DecodedString1477()}{collection}{StringTable.DecodedString1478()}");
                // An empty reply for any type aborts the whole call with zeros, discarding ids
                // already found for earlier types.
                if (string.IsNullOrWhiteSpace(response)) return (0, 0, StringTable.DecodedString1479());
                if (response.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0) return (0, 0, $"{StringTable.DecodedString1313()}{ExtractTagValue(response, StringTable.DecodedString1117())}");
                // The pattern is rebuilt for each type around that type's tag. Singleline lets the
                // captured body span line breaks, and IgnoreCase lets the tags match in any
                // casing.
                Regex tagPattern = new(StringTable.DecodedString1118() + tag + StringTable.DecodedString1480() + tag + StringTable.DecodedString1297(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // firstCount grows only while the tag equals the first pair's tag. maxId keeps the
                // largest parseable id across all types, so ids 5, 12 and 7 leave it at 12.
                // Unparseable ids are skipped.
                foreach (Match match in tagPattern.Matches(response)) { if (tag == StringTable.DecodedString1471()) firstCount++; if (long.TryParse(ExtractTagValue(match.Groups[StringTable.DecodedString1323()].Value, StringTable.DecodedString1243()).Trim(), out long id) && id > maxId) maxId = id; }
            }
            return (maxId, firstCount, StringTable.DecodedString35());
        }
        catch (Exception ex) { global::Ledger.ServiceGateway.LogError(StringTable.DecodedString1481(), ex); return (0, 0, ex.Message); }
    }

    /// <summary>
    /// Runs three steps, each in its own try, so a failure in one does not stop the next. Returns
    /// the collected messages joined with a separator, or an empty string when none were added.
    /// </summary>
    public static string RefreshAll(string company)
    {
        List<string> errors = new();
        try
        {
            // If FetchLevels throws, the transaction is never opened and the stored rows stay as
            // they were.
            List <(string, int)> levels = FetchLevels(company, StringTable.DecodedString120(), StringTable.DecodedString1472(), false);
            using var connection = global::Ledger.LocalDatabase.OpenConnection(); using var transaction = connection.BeginTransaction();
            // clearCommand and the inserts share one transaction, so the company's rows change
            // only when all of them succeed.
            using (var clearCommand = connection.CreateCommand()) { clearCommand.Transaction = transaction; clearCommand.CommandText = StringTable.DecodedString1482(); clearCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company); clearCommand.ExecuteNonQuery(); }
            using (var insertCommand = connection.CreateCommand()) { insertCommand.Transaction = transaction; insertCommand.CommandText = StringTable.DecodedString1483(); insertCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company); SqliteParameter nameParam = insertCommand.Parameters.Add(StringTable.DecodedString1093(), SqliteType.Text), levelParam = insertCommand.Parameters.Add(StringTable.DecodedString227(), SqliteType.Integer); foreach ((string name, int level) in levels) { nameParam.Value = name; levelParam.Value = level; insertCommand.ExecuteNonQuery(); } }
            transaction.Commit();
        }
        catch (Exception ex) { global::Ledger.ServiceGateway.LogError(StringTable.DecodedString1484(), ex); errors.Add($"{StringTable.DecodedString1485()}{ex.Message}"); }
        try
        {
            // Only the level of the first returned pair is used. An empty list is turned into an
            // error whose message names the company.
            List<(string, int)> commonLevels = FetchLevels(company, StringTable.DecodedString173(), StringTable.CachedString642(), true); if (commonLevels.Count == 0) throw new Exception(StringTable.DecodedString1486() + company + StringTable.DecodedString1487());
            using var connection = global::Ledger.LocalDatabase.OpenConnection(); using var command = connection.CreateCommand();
            // This single command runs without an explicit transaction.
            command.CommandText = StringTable.DecodedString1488(); command.Parameters.AddWithValue(StringTable.DecodedString185(), company); command.Parameters.AddWithValue(StringTable.DecodedString227(), commonLevels[0].Item2); command.ExecuteNonQuery();
        }
        catch (Exception ex) { global::Ledger.ServiceGateway.LogError(StringTable.DecodedString1489(), ex); errors.Add($"{StringTable.DecodedString1490()}{ex.Message}"); }
        try
        {
            // A null result means the response had no matching element. The step is then skipped
            // without recording an error.
            FilterOptions options = FetchDetail(company);
            if (options != null)
            {
                using var connection = global::Ledger.LocalDatabase.OpenConnection(); using var command = connection.CreateCommand();
                // The three booleans are stored as 1 or 0.
                command.CommandText = StringTable.DecodedString1491(); command.Parameters.AddWithValue(StringTable.DecodedString185(), company); command.Parameters.AddWithValue(StringTable.DecodedString1492(), options.Query); command.Parameters.AddWithValue(StringTable.DecodedString1493(), options.Source); command.Parameters.AddWithValue(StringTable.DecodedString286(), options.Target); command.Parameters.AddWithValue(StringTable.DecodedString1494(), options.Scope); command.Parameters.AddWithValue(StringTable.DecodedString1495(), options.IsCaseSensitive ? 1 : 0); command.Parameters.AddWithValue(StringTable.DecodedString213(), options.IsEnabled ? 1 : 0); command.Parameters.AddWithValue(StringTable.DecodedString1496(), options.IsInverted ? 1 : 0); command.ExecuteNonQuery();
            }
        }
        catch (Exception ex) { global::Ledger.ServiceGateway.LogError(StringTable.DecodedString1497(), ex); }
        // ImportCompanies runs after all three steps, whatever their outcome. It sits outside
        // every try, so an exception from it propagates to the caller.
        FiscalYearService.ImportCompanies(); return string.Join(StringTable.CachedString424(), errors);
    }

    /// <summary>Requests a collection and returns the (name, level) pairs whose level lies between 0 and 4.</summary>
    private static List<(string, int)> FetchLevels(string company, string collection, string tag, bool common)
    {
        // When common is false, both filter pieces take the same string-table value used elsewhere
        // as the default text.
        string filterHead = common ? StringTable.DecodedString1498() : StringTable.DecodedString35(), filterTail = common ? StringTable.DecodedString1499() : StringTable.DecodedString35();
        string response = global::Ledger.ServiceGateway.SendWithDefaultTimeout($"{StringTable.DecodedString1500()}{(global::Ledger.TextHelper.EncodePlaceholders(company))}{StringTable.DecodedString1501()}{collection}{StringTable.DecodedString1502()}{filterHead}{StringTable.DecodedString1348()}{filterTail}{StringTable.DecodedString1349()}");
        // Unlike the import methods, this throws on an empty or error reply, leaving the calling
        // step in RefreshAll to log it and record the message.
        if (string.IsNullOrWhiteSpace(response)) throw new Exception(StringTable.DecodedString1503());
        if (response.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0) throw new Exception($"{StringTable.DecodedString1313()}{ExtractTagValue(response, StringTable.DecodedString1117())}");
        List<(string, int)> levels = new();
        // Elements come from the parsed XML by tag. The name is read from an attribute and must be
        // non-empty after trimming. The level is read from child text and must parse as an int, so
        // texts such as "5", "-1" or "" drop that element.
        foreach (System.Xml.XmlElement element in global::Ledger.TextHelper.SelectAttributedElements(global::Ledger.TextHelper.ParseXml(response), tag)) { string name = element.GetAttribute(StringTable.DecodedString258()).Trim(); if (name.Length > 0 && int.TryParse(global::Ledger.TextHelper.GetChildText(element, StringTable.DecodedString1504()), out int level) && level >= 0 && level <= 4) levels.Add((name, level)); }
        return levels;
    }

    /// <summary>
    /// Picks one element from the reply and copies its child texts and attribute tests into a new
    /// FilterOptions.
    /// </summary>
    private static FilterOptions? FetchDetail(string company)
    {
        string response = global::Ledger.ServiceGateway.SendWithDefaultTimeout($"{StringTable.DecodedString1505()}{(global::Ledger.TextHelper.EncodePlaceholders(company))}{StringTable.DecodedString1506()}");
        if (string.IsNullOrWhiteSpace(response)) throw new Exception(StringTable.DecodedString1503());
        if (response.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0) throw new Exception($"{StringTable.DecodedString1313()}{ExtractTagValue(response, StringTable.DecodedString1117())}");
        System.Xml.XmlElement? selected = null;
        // The first element passing the attribute test is taken and the loop stops. Otherwise
        // `??=` keeps the earliest element seen, so the fallback is the first element in document
        // order.
        foreach (System.Xml.XmlElement element in global::Ledger.TextHelper.SelectAttributedElements(global::Ledger.TextHelper.ParseXml(response), StringTable.DecodedString1507()))
        {
            if (IsAttributeEqual(element, StringTable.DecodedString1508())) { selected = element; break; }
            selected ??= element;
        }
        // Returns null only when the reply contains no such element.
        if (selected == null) return null;
        FilterOptions options = new();
        options.Query = global::Ledger.TextHelper.GetChildText(selected, StringTable.DecodedString1509()).Trim(); options.Source = global::Ledger.TextHelper.GetChildText(selected, StringTable.DecodedString1510()).Trim(); options.Target = global::Ledger.TextHelper.GetChildText(selected, StringTable.DecodedString1511()).Trim(); options.Scope = global::Ledger.TextHelper.GetChildText(selected, StringTable.DecodedString1512()).Trim();
        options.IsCaseSensitive = IsAttributeEqual(selected, StringTable.DecodedString1513()); options.IsEnabled = IsAttributeEqual(selected, StringTable.DecodedString1514()); options.IsInverted = IsAttributeEqual(selected, StringTable.DecodedString1515());
        return options;
    }

    /// <summary>
    /// Reads the stored period for the company, requests the data for that period, and writes the
    /// parsed layouts as the company's rows in one transaction.
    /// </summary>
    public static (int Count, double Seconds, string ErrorMessage) ImportDetails(string company)
    {
        DateTime startedAt = DateTime.UtcNow;
        try
        {
            string fromText = StringTable.DecodedString35(), toText = StringTable.DecodedString35();
            // The read connection is closed at the end of this block, before the write connection
            // below is opened.
            using (var readConnection = global::Ledger.LocalDatabase.OpenConnection()) using (var readCommand = readConnection.CreateCommand())
            {
                readCommand.CommandText = StringTable.DecodedString1306(); readCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company); using var reader = readCommand.ExecuteReader();
                // Only the first row is read. A null second column reuses the first column's
                // value, so the period then covers a single value.
                if (reader.Read() && !reader.IsDBNull(0)) { fromText = reader.GetString(0); toText = reader.IsDBNull(1) ? fromText : reader.GetString(1); }
            }
            // Any fromText that is not exactly eight characters long is replaced, whether it was
            // read from the row or left at its initial value. toText is then reset to today in the
            // given format; a stored toText is never checked on its own.
            if (fromText.Length != 8) { fromText = StringTable.DecodedString1516(); toText = DateTime.Today.ToString(StringTable.DecodedString167()); }
            string? response = global::Ledger.ServiceGateway.SendWithDefaultTimeout($"{StringTable.DecodedString1517()}{(global::Ledger.TextHelper.EncodePlaceholders(company))}{StringTable.DecodedString1235()}{fromText}{StringTable.DecodedString1236()}{toText}{StringTable.DecodedString1518()}");
            if (string.IsNullOrWhiteSpace(response)) return (0, ElapsedSeconds(startedAt), StringTable.DecodedString1519());
            if (response.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0) return (0, ElapsedSeconds(startedAt), $"{StringTable.DecodedString1313()}{ExtractTagValue(response, StringTable.DecodedString1117())}");
            // Zero parsed layouts return an error naming the company before anything is written,
            // so stored rows stay untouched.
            List <ReportLayout> layouts = ParseArticles(response); if (layouts.Count == 0) return (0, ElapsedSeconds(startedAt), $"{StringTable.DecodedString1520()}{company}{StringTable.DecodedString1330()}");
            using var connection = global::Ledger.LocalDatabase.OpenConnection(); using var transaction = connection.BeginTransaction();
            using (var clearCommand = connection.CreateCommand()) { clearCommand.Transaction = transaction; clearCommand.CommandText = StringTable.DecodedString1521(); clearCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company); clearCommand.ExecuteNonQuery(); }
            using (var insertCommand = connection.CreateCommand())
            {
                insertCommand.Transaction = transaction; insertCommand.CommandText = StringTable.DecodedString1522(); insertCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                SqliteParameter headerParam = insertCommand.Parameters.Add(StringTable.DecodedString1093(), SqliteType.Text), footerParam = insertCommand.Parameters.Add(StringTable.DecodedString1333(), SqliteType.Text), subtitleParam = insertCommand.Parameters.Add(StringTable.DecodedString1523(), SqliteType.Text), marginLeftParam = insertCommand.Parameters.Add(StringTable.DecodedString1524(), SqliteType.Real), captionParam = insertCommand.Parameters.Add(StringTable.DecodedString1525(), SqliteType.Text), marginRightParam = insertCommand.Parameters.Add(StringTable.DecodedString1526(), SqliteType.Real), notesParam = insertCommand.Parameters.Add(StringTable.DecodedString1527(), SqliteType.Text), marginTopParam = insertCommand.Parameters.Add(StringTable.DecodedString1528(), SqliteType.Real), marginBottomParam = insertCommand.Parameters.Add(StringTable.DecodedString202(), SqliteType.Real), titleParam = insertCommand.Parameters.Add(StringTable.DecodedString1529(), SqliteType.Text), paddingLeftParam = insertCommand.Parameters.Add(StringTable.DecodedString1530(), SqliteType.Real), signatureParam = insertCommand.Parameters.Add(StringTable.DecodedString1531(), SqliteType.Text), paddingRightParam = insertCommand.Parameters.Add(StringTable.DecodedString1532(), SqliteType.Real), paddingTopParam = insertCommand.Parameters.Add(StringTable.DecodedString1533(), SqliteType.Real);
                // The period start actually used, including the default from above, is written
                // with every inserted row.
                insertCommand.Parameters.AddWithValue(StringTable.DecodedString1534(), fromText);
                SqliteParameter paddingBottomParam = insertCommand.Parameters.Add(StringTable.DecodedString1535(), SqliteType.Real), lineSpacingParam = insertCommand.Parameters.Add(StringTable.DecodedString1536(), SqliteType.Real), columnWidthParam = insertCommand.Parameters.Add(StringTable.DecodedString1537(), SqliteType.Real), rowHeightParam = insertCommand.Parameters.Add(StringTable.DecodedString1538(), SqliteType.Real), pageScaleParam = insertCommand.Parameters.Add(StringTable.DecodedString1357(), SqliteType.Real);
                // The nullable texts fall back to the default string, while Header is written as
                // it stands. The numeric values are passed through without checks.
                foreach (ReportLayout layout in layouts) { headerParam.Value = layout.Header; footerParam.Value = layout.Footer ?? StringTable.DecodedString35(); titleParam.Value = layout.Title ?? StringTable.DecodedString35(); subtitleParam.Value = layout.Subtitle ?? StringTable.DecodedString35(); marginLeftParam.Value = layout.MarginLeft; captionParam.Value = layout.Caption ?? StringTable.DecodedString35(); marginRightParam.Value = layout.MarginRight; notesParam.Value = layout.Notes ?? StringTable.DecodedString35(); marginTopParam.Value = layout.MarginTop; marginBottomParam.Value = layout.MarginBottom; paddingLeftParam.Value = layout.PaddingLeft; signatureParam.Value = layout.Signature ?? StringTable.DecodedString35(); paddingRightParam.Value = layout.PaddingRight; paddingTopParam.Value = layout.PaddingTop; paddingBottomParam.Value = layout.PaddingBottom; lineSpacingParam.Value = layout.LineSpacing; columnWidthParam.Value = layout.ColumnWidth; rowHeightParam.Value = layout.RowHeight; pageScaleParam.Value = layout.PageScale; insertCommand.ExecuteNonQuery(); }
            }
            // The returned count is the number of parsed layouts written in this transaction.
            transaction.Commit(); return (layouts.Count, ElapsedSeconds(startedAt), StringTable.DecodedString35());
        }
        catch (Exception ex) { global::Ledger.ServiceGateway.LogError(StringTable.DecodedString1539(), ex); return (0, ElapsedSeconds(startedAt), ex.Message); }
    }
}
