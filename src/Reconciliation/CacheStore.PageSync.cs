/*
 * Keeps a per-key SQLite cache in step with XML pages fetched through PageFetcher. ImportPage and
 * SyncRangeByMonth fetch a reply and pass it to the regex parsers (ParseItems, FetchRecords) to
 * turn it into rows. They then delete and re-insert the cached rows for the key inside one
 * transaction, so a failure leaves the earlier rows in place. The query helpers open a fresh
 * connection per call and turn any exception into a logged default value. RenameReferences
 * rewrites stored values through a NameResolver, and DescribeOrphans and NormalizeKey build
 * user-facing text and comparison keys.
 */
using Microsoft.Data.Sqlite;
using WebHost;

namespace Reconciliation;

public static partial class CacheStore
{
    /// <summary>
    /// Swaps one specific resource string for another and passes every other value through
    /// unchanged. The comparison is an exact ordinal match, so case or whitespace differences are
    /// not treated as the placeholder.
    /// </summary>
    private static string DefaultIfPlaceholder(string value)
    {
        return value == Resources.Messages.ot() ? Resources.Messages.oU() : value;
    }
    /// <summary>
    /// Builds one sentence about unmatched entries. It returns null for a null or empty list, so
    /// callers can treat null as "nothing to report".
    /// </summary>
    public static string? DescribeOrphans(List<(string ParticularsRaw, string ParticularsNormalized)> orphans)
    {
        if (orphans == null || orphans.Count == 0) return null;

        // At most five raw values are quoted, each trimmed. A null raw value becomes an empty pair
        // of quotes.
        var samples = orphans.Take(5).Select(p => $"\"{p.ParticularsRaw?.Trim()}\"");
        // Past five entries, a tail with the remaining count is appended. For example, 8 orphans
        // give five samples plus a note of 3 more. Five or fewer append the empty resource string.
        var sampleStr = string.Join(Resources.Messages.fp(), samples) + (orphans.Count > 5 ? Resources.Messages.eT() + (orphans.Count - 5) + Resources.Messages.JH() : Resources.Messages.s());

        // Each count-dependent piece picks a singular resource when the count is exactly 1 and a
        // plural one otherwise. The count itself is written only in the plural case.
        return (orphans.Count == 1 ? Resources.Messages.aJj() : orphans.Count.ToString() + Resources.Messages.aJJ()) + Resources.Messages.aJK() + (orphans.Count == 1 ? Resources.Messages.fR() : Resources.Messages.fq()) + Resources.Messages.aJk() + sampleStr + Resources.Messages.aJL() + (orphans.Count == 1 ? Resources.Messages.fv() : Resources.Messages.fV()) + Resources.Messages.aJl();
    }
    /// <summary>
    /// Produces a comparison key by dropping every whitespace character, '.', '(' and ')' and
    /// lower-casing the rest with invariant rules. For example, " A.B (c) " becomes "abc". Null
    /// gives an empty string.
    /// </summary>
    internal static string NormalizeKey(string? value)
    {
        // Capacity is the input length, because the result can only be the same length or shorter.
        var builder = new System.Text.StringBuilder(value?.Length ?? 0);
        var text = value ?? Resources.Messages.s();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c) || c == '.' || c == '(' || c == ')')
                continue;
            builder.Append(char.ToLowerInvariant(c));
        }
        return builder.ToString();
    }
    /// <summary>
    /// Rewrites every value in the listed columns for one key to whatever the resolver maps it to,
    /// all inside one transaction. It returns the number of rows changed by the first update
    /// statement only. If anything throws, the transaction is disposed without Commit, so none of
    /// the changes stay.
    /// </summary>
    private static int RenameReferences(SqliteConnection connection, string key, string scope, (string Table, string Id)[] targets, NameResolver resolver)
    {
        var updated = 0;
        using (var transaction = connection.BeginTransaction())
        {
            // Targets with an empty Id are skipped. The tuple's Id is used as the column name.
            foreach (var target in targets.Where(i => !string.IsNullOrEmpty(i.Id)))
            {
                var (table, column) = target;
                // All current values are read into a list first, and the reader is disposed before
                // any update runs against the same table.
                var values = new List<string>();
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // Table and column names cannot be bound as parameters, so they are spliced
                    // into the SQL text. The targets must therefore hold valid identifiers.
                    command.CommandText = Resources.Messages.aJg() + column + Resources.Messages.aJH() + table + Resources.Messages.aJh() + column + Resources.Messages.aJI();
                    command.Parameters.AddWithValue(Resources.Messages.cv(), key);
                    using var reader = command.ExecuteReader();
                    while (reader.Read()) values.Add(reader.GetString(0));
                }
                foreach (var oldValue in values)
                {
                    var newValue = resolver.Resolve(scope, oldValue);
                    // Values that the resolver leaves unchanged cost no statement at all.
                    if (newValue == oldValue) continue;
                    updated += ExecuteReferenceUpdate(connection, transaction, Resources.Messages.aJB() + table + Resources.Messages.aJb() + column + Resources.Messages.aJC() + column + Resources.Messages.aJc(), key, oldValue, newValue);
                    // The second statement is sent with a null new value, so it binds only the key
                    // and old-value parameters. Its row count is not added to the total.
                    ExecuteReferenceUpdate(connection, transaction, Resources.Messages.aJd() + table + Resources.Messages.aJE() + column + Resources.Messages.aJc(), key, oldValue, (string?) null);
                }
            }
            transaction.Commit();
            return updated;
        }
    }
    /// <summary>
    /// Runs one statement inside the caller's transaction and returns the affected-row count. The
    /// new-value parameter is added only when non-null, so the SQL passed in must not reference it
    /// in that case.
    /// </summary>
    private static int ExecuteReferenceUpdate(SqliteConnection connection, SqliteTransaction transaction, string sql, string key, string oldValue, string? newValue)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue(Resources.Messages.cv(), key);
        command.Parameters.AddWithValue(Resources.Messages.aJM(), oldValue);
        if (newValue != null) command.Parameters.AddWithValue(Resources.Messages.aJm(), newValue);
        return command.ExecuteNonQuery();
    }
    /// <summary>
    /// Turns each regex match in the reply into a PageEntry. The pattern runs case-insensitive and
    /// Singleline, so a block may span lines.
    /// </summary>
    internal static List<PageEntry> ParseEntries3(string xml)
    {
        var entries = new List<PageEntry>();
        var pattern = new System.Text.RegularExpressions.Regex(Resources.Messages.aJN(), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        foreach (System.Text.RegularExpressions.Match match in pattern.Matches(xml))
        {
            var block = match.Groups[Resources.Messages.aJn()].Value;
            var name = DecodeEntities(ExtractField2(block, Resources.Messages.du()).Trim());
            // Matches whose name field is empty after trimming and entity decoding are dropped.
            if (name.Length == 0) continue;
            var attributes = match.Groups[Resources.Messages.aIQ()].Value;
            // Offsets that are missing or not numeric stay 0, because the TryParse result is
            // ignored.
            long.TryParse(ExtractTagContent(attributes, Resources.Messages.aEE()).Trim(), out long start);
            long.TryParse(ExtractTagContent(attributes, Resources.Messages.ahe()).Trim(), out long end);
            // IsDirty is three-valued. One resource value (any case) gives true, another gives
            // false, and anything else, including absence, gives null.
            var dirty = ExtractTagContent(attributes, Resources.Messages.aaB()).Trim();
            entries.Add(new PageEntry
            {
                PageName = name,
                PageAlias = ExtractTagContent(attributes, Resources.Messages.dv()),
                StartOffset = start,
                EndOffset = end,
                Checksum = DecodeEntities(ExtractField2(block, Resources.Messages.OG()).Trim()),
                IsDirty = dirty.Equals(Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase) ? true : dirty.Equals(Resources.Messages.hs(), StringComparison.OrdinalIgnoreCase) ? false : null
            });
        }
        return entries;
    }
    /// <summary>
    /// Returns the named group from the first case-insensitive match of the pattern built around
    /// tag, or an empty string when nothing matches. The tag text is inserted into the pattern as
    /// is.
    /// </summary>
    private static string ExtractField2(string text, string tag)
    {
        var match = System.Text.RegularExpressions.Regex.Match(text, Resources.Messages.aJO() + tag + Resources.Messages.aJo(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[Resources.Messages.eR()].Value : Resources.Messages.s();
    }
    /// <summary>
    /// Builds an identifier from a scalar query result, a stored value looked up by prefix plus key
    /// (with a resource fallback when absent), and an optional counter suffix. A separator is added
    /// only when that suffix is non-empty.
    /// </summary>
    public static string ResolveSlug(string key)
    {
        try
        {
            using var connection = SqliteStore.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = Resources.Messages.aJP();
            command.Parameters.AddWithValue(Resources.Messages.cv(), key);
            var suffix = SqliteStore.GetValue(BuildCounterKey(key)) ?? Resources.Messages.s();
            // Convert.ToString turns a null or DBNull scalar into an empty string, so the first
            // part may be empty rather than throwing.
            return Convert.ToString(command.ExecuteScalar()) + Resources.Messages.agZ() + (SqliteStore.GetValue(Resources.Messages.OR() + key) ?? Resources.Messages.nU()) + (suffix.Length > 0 ? Resources.Messages.aJp() + suffix : Resources.Messages.s());
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.aJQ(), ex);
            // On any failure the error is logged and a new random GUID string is returned. Two
            // failing calls therefore never return the same value.
            return Guid.NewGuid().ToString(Resources.Messages.bI());
        }
    }
    /// <summary>
    /// Returns a scalar count for the key. A query failure is logged and reported as 0,
    /// indistinguishable from a real zero.
    /// </summary>
    public static long QueryCount(string key)
    {
        try
        {
            using var connection = SqliteStore.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = Resources.Messages.aJq();
            command.Parameters.AddWithValue(Resources.Messages.cv(), key);
            return Convert.ToInt64(command.ExecuteScalar());
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.aJR(), ex);
            return 0;
        }
    }
    /// <summary>
    /// Like QueryCount, but a null scalar is mapped to 0 before conversion. Any exception still
    /// yields a logged 0.
    /// </summary>
    public static long QueryTotal(string key)
    {
        try
        {
            using var connection = SqliteStore.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = Resources.Messages.aJr();
            command.Parameters.AddWithValue(Resources.Messages.cv(), key);
            return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.aJS(), ex);
            return 0;
        }
    }
    /// <summary>
    /// Downloads the item list for the key and replaces its cached rows. It returns the item count,
    /// the elapsed time from SecondsSince, and an error text that is the empty resource string on
    /// success.
    /// </summary>
    public static (int Count, double WriteMs, string? Error) ImportPage(string key)
    {
        var started = DateTime.UtcNow;
        try
        {
            var response = PageFetcher.GetPage(Resources.Messages.aJs() + ColumnFormatter.C(key) + Resources.Messages.aJT());
            // A blank reply is an error and leaves the cache untouched.
            if (string.IsNullOrWhiteSpace(response))
                return (0, SecondsSince(started), Resources.Messages.aJt());
            // A reply containing the error marker (any case) is reported with the content of one
            // of its tags appended.
            if (response.IndexOf(Resources.Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0)
                return (0, SecondsSince(started), Resources.Messages.aIL() + ExtractTagContent(response, Resources.Messages.afy()));

            var items = ParseItems(response);
            // Zero parsed items returns before the delete, so existing cached rows are kept rather
            // than wiped, and no error text is set.
            if (items.Count == 0)
                return (0, SecondsSince(started), Resources.Messages.s());

            using var connection = SqliteStore.OpenConnection();
            using var transaction = connection.BeginTransaction();
            // Delete and inserts share one transaction, so the old rows disappear only if every
            // insert succeeds and Commit is reached.
            using (var deleteCommand = connection.CreateCommand())
            {
                deleteCommand.Transaction = transaction;
                deleteCommand.CommandText = Resources.Messages.aJU();
                deleteCommand.Parameters.AddWithValue(Resources.Messages.cv(), key);
                _ = deleteCommand.ExecuteNonQuery();
            }
            using (var insertCommand = connection.CreateCommand())
            {
                insertCommand.Transaction = transaction;
                insertCommand.CommandText = Resources.Messages.aJu();
                insertCommand.Parameters.AddWithValue(Resources.Messages.cv(), key);
                // Parameters are created once with fixed types and only their values change per
                // item, so one command serves the whole loop.
                var labelParam = insertCommand.Parameters.Add(Resources.Messages.afm(), SqliteType.Text);
                var categoryParam = insertCommand.Parameters.Add(Resources.Messages.aIV(), SqliteType.Text);
                var versionParam = insertCommand.Parameters.Add(Resources.Messages.aIv(), SqliteType.Integer);
                var descriptionParam = insertCommand.Parameters.Add(Resources.Messages.aIw(), SqliteType.Text);
                var compressedParam = insertCommand.Parameters.Add(Resources.Messages.aJV(), SqliteType.Integer);
                var encryptedParam = insertCommand.Parameters.Add(Resources.Messages.aJv(), SqliteType.Integer);
                var overflowParam = insertCommand.Parameters.Add(Resources.Messages.aJW(), SqliteType.Integer);
                foreach (var item in items)
                {
                    labelParam.Value = item.Label;
                    // A null category is stored as SQL NULL, but a null description becomes the
                    // empty resource string.
                    categoryParam.Value = (object?) item.Category ?? DBNull.Value;
                    versionParam.Value = item.Version;
                    descriptionParam.Value = item.Description ?? Resources.Messages.s();
                    // Flags are stored as 1 or 0.
                    compressedParam.Value = item.IsCompressed ? 1 : 0;
                    encryptedParam.Value = item.IsEncrypted ? 1 : 0;
                    overflowParam.Value = item.HasOverflow ? 1 : 0;
                    _ = insertCommand.ExecuteNonQuery();
                }
            }
            transaction.Commit();
            return (items.Count, SecondsSince(started), Resources.Messages.s());
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.aJw(), ex);
            // On failure the uncommitted transaction is rolled back on dispose, and the exception
            // message becomes the error text.
            return (0, SecondsSince(started), ex.Message);
        }
    }
    /// <summary>
    /// Parses each regex match into a PageHeader. Matches with an empty decoded label are skipped,
    /// and a missing or bad version stays 0.
    /// </summary>
    internal static List<PageHeader> ParseItems(string xml)
    {
        var items = new List<PageHeader>();
        var pattern = new System.Text.RegularExpressions.Regex(Resources.Messages.aJX(), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        foreach (System.Text.RegularExpressions.Match match in pattern.Matches(xml))
        {
            var label = DecodeEntities(match.Groups[Resources.Messages.aIp()].Value.Trim());
            if (label.Length == 0) continue;
            var attributes = match.Groups[Resources.Messages.aIQ()].Value;
            long.TryParse(ExtractTagContent(attributes, Resources.Messages.aEE()).Trim(), out var version);
            // The description is searched only in the text before the first '>'. When there is no
            // '>', IndexOf gives -1, Math.Max clamps it to 0, and the search runs on an empty
            // string.
            var descriptionMatch = System.Text.RegularExpressions.Regex.Match(match.Value[..Math.Max(0, match.Value.IndexOf('>'))], Resources.Messages.aJx());
            items.Add(new PageHeader
            {
                Label = label,
                Category = ExtractTagContent(attributes, Resources.Messages.dv()),
                Version = version,
                Description = descriptionMatch.Success ? DecodeEntities(descriptionMatch.Groups[1].Value.Trim()) : Resources.Messages.s(),
                IsCompressed = IsAffirmative(ExtractTagContent(attributes, Resources.Messages.aJY())),
                IsEncrypted = IsAffirmative(ExtractTagContent(attributes, Resources.Messages.aJy())),
                HasOverflow = IsAffirmative(ExtractTagContent(attributes, Resources.Messages.ahh()))
            });
        }
        return items;
    }
    /// <summary>
    /// Fetches statistics month by month and rewrites each month's cached rows. Processed counts
    /// only months that had rows and were committed.
    /// </summary>
    public static (int Processed, double TotalMs, string? Error) SyncRangeByMonth(string key, DateTime? from)
    {
        var started = DateTime.UtcNow;
        try
        {
            var today = DateTime.Today;
            // The range end starts at the last-modified date or today, is raised to today if
            // earlier, and is then capped at limit. The cap wins when the two conflict.
            var end = GetLastModified(key) ?? today;
            var limit = DataRefresher.GetRangeEnd(end, key);
            if (today > end) end = today;
            if (end > limit) end = limit;
            // The earliest month is one year before the value returned for limit. A stored floor
            // can move it later but never earlier.
            var earliest = DataRefresher.GetRangeStart(limit, key).AddYears(-1);
            var floor = DataRefresher.getMinVoucherDate(key);
            if (floor.HasValue && floor.Value > earliest) earliest = floor.Value;
            // An explicit from is honoured only when it is later than earliest, so callers cannot
            // reach back past that bound.
            var first = from.HasValue && from.Value > earliest ? from.Value : earliest;
            var relatedKeys = GetRelatedKeys(key);
            // Only a full run (no from) first clears the cached range. Both bounds are month-end
            // dates, so an earliest in mid-March clears from the last day of March.
            if (!from.HasValue)
            {
                using var connection = SqliteStore.OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = Resources.Messages.aJZ();
                command.Parameters.AddWithValue(Resources.Messages.cv(), key);
                command.Parameters.AddWithValue(Resources.Messages.dG(), new DateTime(earliest.Year, earliest.Month, 1).AddMonths(1).AddDays(-1.0).ToString(Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue(Resources.Messages.agS(), new DateTime(end.Year, end.Month, 1).AddMonths(1).AddDays(-1.0).ToString(Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture));
                _ = command.ExecuteNonQuery();
            }
            int processed = 0;
            // Months run from the first of the starting month through end inclusive. Each is keyed
            // by its last day, found as the next month's first minus one day.
            for (DateTime month = new(first.Year, first.Month, 1); month <= end; month = month.AddMonths(1))
            {
                var next = month.AddMonths(1);
                var monthEnd = next.AddDays(-1.0);
                var monthStart = DataRefresher.GetRangeStart(monthEnd, key);
                var rows = FetchRecords(key, Resources.Messages.aJz(), monthStart, monthEnd, null);
                // If the first fetch returns nothing, the month is skipped: no other types are
                // fetched, nothing is deleted, and Processed does not grow.
                if (rows.Count == 0) continue;
                // Only this fetch receives relatedKeys, which FetchRecords uses to drop rows by
                // name.
                rows.AddRange(FetchRecords(key, Resources.Messages.aJf(), monthStart, monthEnd, relatedKeys));
                rows.AddRange(FetchRecords(key, Resources.Messages.aGq(), monthStart, monthEnd, null));
                rows.AddRange(FetchRecords(key, Resources.Messages.bw(), monthStart, monthEnd, null));
                rows.AddRange(FetchRecords(key, Resources.Messages.ajA(), monthStart, monthEnd, null));
                using var connection = SqliteStore.OpenConnection();
                // Each month is deleted and re-inserted in its own transaction. A later failure
                // therefore leaves months that were already committed in place.
                using var transaction = connection.BeginTransaction();
                using (var deleteCommand = connection.CreateCommand())
                {
                    deleteCommand.Transaction = transaction;
                    deleteCommand.CommandText = Resources.Messages.aja();
                    deleteCommand.Parameters.AddWithValue(Resources.Messages.cv(), key);
                    deleteCommand.Parameters.AddWithValue(Resources.Messages.agS(), monthEnd.ToString(Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture));
                    _ = deleteCommand.ExecuteNonQuery();
                }
                using (var insertCommand = connection.CreateCommand())
                {
                    insertCommand.Transaction = transaction;
                    insertCommand.CommandText = Resources.Messages.ajB();
                    insertCommand.Parameters.AddWithValue(Resources.Messages.cv(), key);
                    insertCommand.Parameters.AddWithValue(Resources.Messages.dG(), monthStart.ToString(Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture));
                    insertCommand.Parameters.AddWithValue(Resources.Messages.agS(), monthEnd.ToString(Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture));
                    var sourceParam = insertCommand.Parameters.Add(Resources.Messages.dq(), SqliteType.Text);
                    var rowCountParam = insertCommand.Parameters.Add(Resources.Messages.dg(), SqliteType.Integer);
                    var minParam = insertCommand.Parameters.Add(Resources.Messages.afN(), SqliteType.Real);
                    var maxParam = insertCommand.Parameters.Add(Resources.Messages.ajb(), SqliteType.Real);
                    var averageParam = insertCommand.Parameters.Add(Resources.Messages.ajC(), SqliteType.Real);
                    var deviationParam = insertCommand.Parameters.Add(Resources.Messages.Do(), SqliteType.Real);
                    var groupParam = insertCommand.Parameters.Add(Resources.Messages.ajc(), SqliteType.Text);
                    var unitParam = insertCommand.Parameters.Add(Resources.Messages.ajD(), SqliteType.Text);
                    var formatParam = insertCommand.Parameters.Add(Resources.Messages.ajd(), SqliteType.Text);
                    var notesParam = insertCommand.Parameters.Add(Resources.Messages.ajE(), SqliteType.Text);
                    var suffixParam = insertCommand.Parameters.Add(Resources.Messages.aje(), SqliteType.Text);
                    // Every row is written with the same month start and end. Only the per-row
                    // fields change between executions.
                    foreach (var row in rows)
                    {
                        sourceParam.Value = row.Source;
                        rowCountParam.Value = row.RowCount;
                        minParam.Value = row.MinValue;
                        maxParam.Value = row.MaxValue;
                        averageParam.Value = row.AverageValue;
                        deviationParam.Value = row.DeviationValue;
                        groupParam.Value = row.Group;
                        unitParam.Value = row.Unit;
                        formatParam.Value = row.Format;
                        notesParam.Value = row.Notes;
                        suffixParam.Value = row.Suffix;
                        _ = insertCommand.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
                processed++;
            }
            return (processed, SecondsSince(started), Resources.Messages.s());
        }
        catch (PageFetcher.RetryExhaustedException)
        {
            // Retry exhaustion is rethrown so the caller sees it. Every other exception is logged
            // and turned into a zero result with its message, even if some months were already
            // committed.
            throw;
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.ajF(), ex);
            return (0, SecondsSince(started), ex.Message);
        }
    }
    /// <summary>
    /// Fetches one record type for a date range and maps each regex match to a TableStatistics row.
    /// Its RowCount field marks the kind: 4 or 5 for the two simple types, 1 or 2 for the primary
    /// type, 3 for the secondary type. A type matching none of the three flags keeps its four
    /// statistics and default RowCount.
    /// </summary>
    private static List<TableStatistics> FetchRecords(string key, string type, DateTime from, DateTime to, HashSet<string>? excluded)
    {
        var fromText = from.ToString(Resources.Messages.BB(), System.Globalization.CultureInfo.InvariantCulture);
        var toText = to.ToString(Resources.Messages.BB(), System.Globalization.CultureInfo.InvariantCulture);
        bool isPrimary = type == Resources.Messages.aJf(), isSimple = type == Resources.Messages.bw() || type == Resources.Messages.ajA(), isSecondary = type == Resources.Messages.aGq();
        // The type must be a key of RuleMap. Its Table goes into the request and its Id into the
        // match pattern.
        var rule = RuleMap[type];
        var response = PageFetcher.GetPage(Resources.Messages.ajf() + ColumnFormatter.C(key) + Resources.Messages.JC() + fromText + Resources.Messages.Jc() + toText + Resources.Messages.ajG() + type + Resources.Messages.ajg() + rule.Table + Resources.Messages.ajH());
        var rows = new List<TableStatistics>();
        // A blank reply or one containing the error marker yields an empty list instead of an
        // exception.
        if (string.IsNullOrWhiteSpace(response) || response.IndexOf(Resources.Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0) return rows;
        // The secondary type also needs a second marker in the reply, otherwise nothing is parsed.
        if (isSecondary && response.IndexOf(Resources.Messages.ajh(), StringComparison.OrdinalIgnoreCase) < 0) return rows;
        var pattern = new System.Text.RegularExpressions.Regex(Resources.Messages.ug() + rule.Id + Resources.Messages.aJA() + rule.Id + Resources.Messages.uH(), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        foreach (System.Text.RegularExpressions.Match match in pattern.Matches(response))
        {
            var source = DecodeEntities(match.Groups[Resources.Messages.aIp()].Value.Trim());
            if (source.Length == 0) continue;
            var attributes = match.Groups[Resources.Messages.aIQ()].Value;
            var row = new TableStatistics { Source = source };
            if (isSimple)
            {
                row.RowCount = type == Resources.Messages.bw() ? 4 : 5;
                row.MinValue = ParseDouble2(ExtractTagContent(attributes, Resources.Messages.ajI()));
                row.MaxValue = ParseDouble2(ExtractTagContent(attributes, Resources.Messages.aji()));
                row.Notes = CleanText(ExtractTagContent(attributes, Resources.Messages.dv()));
                rows.Add(row);
                continue;
            }
            row.MinValue = ParseDouble2(ExtractTagContent(attributes, Resources.Messages.EG()));
            row.MaxValue = ParseDouble2(ExtractTagContent(attributes, Resources.Messages.aIR()));
            row.AverageValue = ParseDouble2(ExtractTagContent(attributes, Resources.Messages.ajJ()));
            row.DeviationValue = ParseDouble2(ExtractTagContent(attributes, Resources.Messages.ajj()));
            // Exact comparison with zero: a row counts as empty only when all four parsed
            // statistics are exactly 0.
            var allZero = row.MinValue == 0d && row.MaxValue == 0d && row.AverageValue == 0d && row.DeviationValue == 0d;
            if (isPrimary)
            {
                var name = CleanText(ExtractTagContent(attributes, Resources.Messages.dv()));
                // Names in the excluded set are dropped before any other check.
                if (excluded != null && excluded.Contains(name)) continue;
                // One specific name (any case) gets RowCount 2, every other name gets 1.
                row.RowCount = string.Equals(name, Resources.Messages.ajK(), StringComparison.OrdinalIgnoreCase) ? 2 : 1;
                // All-zero rows are dropped only when RowCount is 1. The RowCount 2 row is kept
                // even when every statistic is zero.
                if (row.RowCount == 1 && allZero) continue;
                row.Group = EmptyIfOk(CleanText(ExtractTagContent(attributes, Resources.Messages.Te())));
                row.Unit = EmptyIfOk(CleanText(ExtractTagContent(attributes, Resources.Messages.yM())));
                row.Format = EmptyIfOk(CleanText(ExtractTagContent(attributes, Resources.Messages.yN())));
            }
            else if (isSecondary)
            {
                // Secondary rows are dropped whenever all four statistics are zero.
                if (allZero) continue;
                row.RowCount = 3;
                row.Notes = CleanText(ExtractTagContent(attributes, Resources.Messages.dv()));
                row.Suffix = EmptyIfOk(CleanText(ExtractTagContent(attributes, Resources.Messages.Zc())));
            }
            rows.Add(row);
        }
        return rows;
    }
}
