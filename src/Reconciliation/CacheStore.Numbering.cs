/*
 * Fetches records from a local accounting server over its XML interface, caches them in SQLite,
 * and checks voucher numbering against that cache. IndexPages asks for one company's date window,
 * parses the reply with ParseEntries2 and replaces the company's cached rows inside one
 * transaction. It returns two counts, the elapsed seconds and a status string. CountStoredPages
 * runs a cleanup statement and then counts what is left. ScanSections handles one rule at a time:
 * it fetches numbered entries, applies changed references to the tables named by the rule, stores
 * the entries, and collects the values that no fetched entry accounts for.
 */
using WebHost;
using Microsoft.Data.Sqlite;

namespace Reconciliation
{
    public static partial class CacheStore
    {
        /// <summary>
        /// Every exit returns a tuple, and each one fills the third item from
        /// SecondsSince(started). On success the first item is the number of tag occurrences
        /// counted in the raw reply, and the second is the number of entries the parser accepted.
        /// The two can differ, because ParseEntries2 drops blocks whose flag is not set.
        /// </summary>
        public static (int ImportedCount, int FailedCount, double LoadTimeSeconds, string StatusText) IndexPages(string company, long filterId = -1L)
        {
            (string AppKey, string CompanyGuid) fragments = BuildQueryFragments(filterId, Resources.Messages.aiB());
            // The start time is taken before the try block, so the elapsed time is reported even
            // when the request or the database work throws.
            DateTime started = DateTime.UtcNow;
            try
            {
                (DateTime FromDate, DateTime ToDate) range = GetDateWindow(company);
                (string From, string To) bounds = new(range.FromDate.ToString(Resources.Messages.BB(), System.Globalization.CultureInfo.InvariantCulture), range.ToDate.ToString(Resources.Messages.BB(), System.Globalization.CultureInfo.InvariantCulture));
                // The request is built by concatenating fixed fragments with the company, the two
                // date bounds and the two query fragments. Each user value passes through
                // ColumnFormatter.C before it is joined in.
                string response = PageFetcher.GetPage(Resources.Messages.aib() + ColumnFormatter.C(company) + Resources.Messages.aiC() + ColumnFormatter.C(bounds.From) + Resources.Messages.Jc() + ColumnFormatter.C(bounds.To) + Resources.Messages.aic() + fragments.AppKey + Resources.Messages.aiD() + fragments.CompanyGuid + Resources.Messages.nR());
                // An empty or whitespace reply ends the call before the database is opened, so the
                // cache is left as it was.
                if (string.IsNullOrWhiteSpace(response))
                {
                    return (0, 0, SecondsSince(started), Resources.Messages.aid());
                }

                // The reply is searched case-insensitively for an error marker. When it is found,
                // the text of one tag is appended to the status and nothing is written.
                if (response.Contains(Resources.Messages.ds(), StringComparison.OrdinalIgnoreCase))
                {
                    return (0, 0, SecondsSince(started), Resources.Messages.aIL() + ExtractTagContent(response, Resources.Messages.afy()));
                }

                // Entries and names are both parsed from the same reply. The names are used only
                // by the filtered delete below.
                List<ExportOptions> entries = ParseEntries2(response);
                List<string> names = ExtractNames(response);
                using SqliteConnection connection = SqliteStore.OpenConnection();
                using SqliteTransaction transaction = connection.BeginTransaction();
                // Deleting and inserting share one transaction, so a failure partway through
                // leaves the earlier cache rows in place.
                using (SqliteCommand deleteCommand = connection.CreateCommand())
                {
                    deleteCommand.Transaction = transaction;
                    // A negative filterId, which is the default, removes every row for the company
                    // with one statement. Any other value deletes once per extracted name, leaving
                    // rows whose names were not in this reply. For example, with names A and B,
                    // only the rows for A and B are removed before the insert.
                    if (filterId < 0L)
                    {
                        deleteCommand.CommandText = Resources.Messages.aiE();
                        deleteCommand.Parameters.AddWithValue(Resources.Messages.cv(), company);
                        deleteCommand.ExecuteNonQuery();
                    }
                    else
                    {
                        deleteCommand.CommandText = Resources.Messages.aie();
                        deleteCommand.Parameters.AddWithValue(Resources.Messages.cv(), company);
                        // One parameter object is added once and its value is swapped on each
                        // pass, so the same command text runs once per name.
                        SqliteParameter nameParam = deleteCommand.Parameters.Add(Resources.Messages.dg(), SqliteType.Text);
                        foreach (string name in names)
                        {
                            nameParam.Value = name;
                            deleteCommand.ExecuteNonQuery();
                        }
                    }
                }

                // The insert command and its parameters are created once and reused for every
                // entry. Only the values change inside the loop.
                using (SqliteCommand insertCommand = connection.CreateCommand())
                {
                    insertCommand.Transaction = transaction;
                    insertCommand.CommandText = Resources.Messages.aiF();
                    insertCommand.Parameters.AddWithValue(Resources.Messages.cv(), company);
                    SqliteParameter headerParam = insertCommand.Parameters.Add(Resources.Messages.afm(), SqliteType.Text);
                    SqliteParameter marginTopParam = insertCommand.Parameters.Add(Resources.Messages.aIw(), SqliteType.Real);
                    SqliteParameter fallbackHeaderParam = insertCommand.Parameters.Add(Resources.Messages.DT(), SqliteType.Text);
                    SqliteParameter footerParam = insertCommand.Parameters.Add(Resources.Messages.aif(), SqliteType.Text);
                    SqliteParameter columnWidthParam = insertCommand.Parameters.Add(Resources.Messages.aiG(), SqliteType.Integer);
                    SqliteParameter fallbackFooterParam = insertCommand.Parameters.Add(Resources.Messages.aig(), SqliteType.Text);
                    SqliteParameter marginBottomParam = insertCommand.Parameters.Add(Resources.Messages.aiH(), SqliteType.Real);
                    SqliteParameter prefixParam = insertCommand.Parameters.Add(Resources.Messages.aih(), SqliteType.Text);
                    SqliteParameter gridLinesParam = insertCommand.Parameters.Add(Resources.Messages.aiI(), SqliteType.Integer);
                    SqliteParameter autoFitParam = insertCommand.Parameters.Add(Resources.Messages.DS(), SqliteType.Integer);
                    SqliteParameter landscapeParam = insertCommand.Parameters.Add(Resources.Messages.aii(), SqliteType.Integer);
                    SqliteParameter fallbackPrefixParam = insertCommand.Parameters.Add(Resources.Messages.aiJ(), SqliteType.Text);
                    SqliteParameter suffixParam = insertCommand.Parameters.Add(Resources.Messages.aij(), SqliteType.Text);
                    SqliteParameter fallbackSuffixParam = insertCommand.Parameters.Add(Resources.Messages.aiK(), SqliteType.Text);
                    SqliteParameter includeHeaderParam = insertCommand.Parameters.Add(Resources.Messages.aik(), SqliteType.Integer);
                    SqliteParameter includeFooterParam = insertCommand.Parameters.Add(Resources.Messages.aiL(), SqliteType.Integer);
                    SqliteParameter rowNumbersParam = insertCommand.Parameters.Add(Resources.Messages.ail(), SqliteType.Integer);
                    SqliteParameter separatorParam = insertCommand.Parameters.Add(Resources.Messages.aiM(), SqliteType.Text);
                    SqliteParameter fallbackSeparatorParam = insertCommand.Parameters.Add(Resources.Messages.aim(), SqliteType.Text);
                    SqliteParameter totalsParam = insertCommand.Parameters.Add(Resources.Messages.aiN(), SqliteType.Integer);
                    SqliteParameter pageSizeParam = insertCommand.Parameters.Add(Resources.Messages.ain(), SqliteType.Integer);
                    // A single UTC timestamp is bound once, so every row inserted by this call
                    // carries the same time.
                    insertCommand.Parameters.AddWithValue(Resources.Messages.aiO(), DateTime.UtcNow.ToString(Resources.Messages.PF()));
                    foreach (ExportOptions entry in entries)
                    {
                        headerParam.Value = entry.Header;
                        marginTopParam.Value = entry.MarginTop;
                        // Optional strings are stored as SQL NULL when they are null, because
                        // ADO.NET parameters do not accept a CLR null.
                        fallbackHeaderParam.Value = (object?)entry.FallbackHeader ?? DBNull.Value;
                        footerParam.Value = (object?)entry.Footer ?? DBNull.Value;
                        columnWidthParam.Value = entry.ColumnWidth;
                        fallbackFooterParam.Value = (object?)entry.FallbackFooter ?? DBNull.Value;
                        marginBottomParam.Value = entry.MarginBottom;
                        prefixParam.Value = (object?)entry.Prefix ?? DBNull.Value;
                        // Booleans are stored as 0 or 1 in integer columns.
                        gridLinesParam.Value = (entry.ShowGridLines ? 1 : 0);
                        autoFitParam.Value = (entry.AutoFit ? 1 : 0);
                        landscapeParam.Value = (entry.Landscape ? 1 : 0);
                        // These three fields also turn empty or whitespace-only text into NULL,
                        // while the other optional strings keep whatever non-null text they hold.
                        fallbackPrefixParam.Value = (object)(string.IsNullOrWhiteSpace(entry.FallbackPrefix) ? ((string?)null) : entry.FallbackPrefix) ?? DBNull.Value;
                        suffixParam.Value = (object)(string.IsNullOrWhiteSpace(entry.Suffix) ? ((string?)null) : entry.Suffix) ?? DBNull.Value;
                        fallbackSuffixParam.Value = (object)(string.IsNullOrWhiteSpace(entry.FallbackSuffix) ? ((string?)null) : entry.FallbackSuffix) ?? DBNull.Value;
                        includeHeaderParam.Value = (entry.IncludeHeader ? 1 : 0);
                        includeFooterParam.Value = (entry.IncludeFooter ? 1 : 0);
                        rowNumbersParam.Value = (entry.IncludeRowNumbers ? 1 : 0);
                        separatorParam.Value = (object?)entry.Separator ?? DBNull.Value;
                        fallbackSeparatorParam.Value = (object?)entry.FallbackSeparator ?? DBNull.Value;
                        totalsParam.Value = (entry.IncludeTotals ? 1 : 0);
                        pageSizeParam.Value = entry.PageSize;
                        insertCommand.ExecuteNonQuery();
                    }
                }

                // The counts below are computed only after the commit succeeds. A throw before
                // this point goes to the catch block, and disposing the uncommitted transaction
                // rolls it back.
                transaction.Commit();
                int gridCount = entries.Count(option => option.ShowGridLines);
                int autoFitCount = entries.Count(option => option.AutoFit);
                int totalCount = CountMatches(response, Resources.Messages.IK());
                int parsedCount = entries.Count;
                double seconds = SecondsSince(started);
                // Each half of the status is added only when its count is above zero, and the
                // empty fragment s() takes its place otherwise. For example, with 3 grid-line
                // entries and no auto-fit entries, the status is "3" followed by the two grid
                // fragments. With both counts at zero the status is just the two empty fragments
                // joined.
                string status = ((gridCount > 0) ? gridCount.ToString(Resources.Messages.m()) + Resources.Messages.aio() + Resources.Messages.aiP() : Resources.Messages.s()) + (autoFitCount > 0 ? autoFitCount.ToString(Resources.Messages.m()) + Resources.Messages.aip() + Resources.Messages.aiQ() : Resources.Messages.s());
                return (totalCount, parsedCount, seconds, status);
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported through the status string with zero counts,
                // so callers never see it thrown.
                PageFetcher.LogError(Resources.Messages.aiq(), ex);
                return (0, 0, SecondsSince(started), ex.Message);
            }
        }

        /// <summary>
        /// The pattern runs case-insensitively in Singleline mode, so a block can span several
        /// lines. Named groups carry the header and the body of each match. Only blocks whose aiR
        /// flag is set produce an entry.
        /// </summary>
        internal static List<ExportOptions> ParseEntries2(string text)
        {
            List<ExportOptions> result = [];
            foreach (System.Text.RegularExpressions.Match match in new System.Text.RegularExpressions.Regex(Resources.Messages.aIP(), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline).Matches(text))
            {
                string block = match.Groups[Resources.Messages.aIQ()].Value;
                if (IsFlagSet(block, Resources.Messages.aiR()))
                {
                    // Most fields come from the last nested item of the block, not the first. When
                    // the block has no nested items, last is the empty fragment, and every
                    // ExtractField call on it returns null.
                    List<string> items = ExtractNestedBlocks(block, Resources.Messages.ahI());
                    string last = ((items.Count > 0) ? items[items.Count - 1] : Resources.Messages.s());
                    // PageSize holds the number of nested items. FallbackSeparator, FallbackPrefix
                    // and all the flags are read from the whole block instead of the last item.
                    result.Add(new ExportOptions {
                        Header = DecodeEntities(match.Groups[Resources.Messages.aIp()].Value),
                        MarginTop = ParseDouble(ExtractField(last, Resources.Messages.uB())),
                        FallbackHeader = ExtractField(last, Resources.Messages.Uy()),
                        Footer = ExtractField(last, Resources.Messages.Uz()),
                        Separator = ExtractField(last, Resources.Messages.UZ()),
                        FallbackSeparator = ExtractField(block, Resources.Messages.air()),
                        ColumnWidth = (int)ParseLong(ExtractField(last, Resources.Messages.uC())),
                        FallbackFooter = ExtractField(last, Resources.Messages.uA()),
                        Suffix = ExtractField(last, Resources.Messages.UY()),
                        FallbackSuffix = ExtractField(last, Resources.Messages.ahi()),
                        MarginBottom = ParseDouble(ExtractField(last, Resources.Messages.uc())),
                        Prefix = ExtractField(last, Resources.Messages.ua()),
                        ShowGridLines = IsFlagSet(block, Resources.Messages.aiS()),
                        IncludeHeader = IsFlagSet(block, Resources.Messages.ais()),
                        IncludeFooter = IsFlagSet(block, Resources.Messages.aiT()),
                        IncludeTotals = IsFlagSet(block, Resources.Messages.ait()),
                        PageSize = items.Count,
                        AutoFit = IsFlagSet(block, Resources.Messages.aiU()),
                        IncludeRowNumbers = IsFlagSet(block, Resources.Messages.aiu()),
                        Landscape = IsFlagSet(block, Resources.Messages.aiV()),
                        FallbackPrefix = ExtractField(block, Resources.Messages.aiv())
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// A null input is replaced with the empty fragment before searching. When there is no
        /// block, the same empty fragment comes back instead of null.
        /// </summary>
        private static string FirstMatch(string text, string tag)
        {
            List<string> matches = ExtractNestedBlocks(text ?? Resources.Messages.s(), tag);
            return (matches.Count > 0) ? matches[0] : Resources.Messages.s();
        }

        /// <summary>
        /// Returns null for null or empty input, when the tag is not found, and when nothing is
        /// left after cleanup. Callers therefore treat null as "absent".
        /// </summary>
        private static string ExtractField(string text, string tag)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            // The pattern places the tag inside fixed fragments on both sides. Group 1 captures
            // the content between the opening and closing forms, and only the first occurrence is
            // used.
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(text, Resources.Messages.ug() + tag + Resources.Messages.ZY() + tag + Resources.Messages.uH(), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            if (!match.Success)
            {
                return null;
            }

            // The value is decoded, trimmed, stripped of control characters and trimmed again. For
            // example, " a\tb " becomes "a\tb" after the first trim and "ab" once the tab is
            // removed. A value made only of spaces and control characters ends up empty, so null
            // is returned.
            string value = DecodeEntities(match.Groups[1].Value).Trim();
            value = new string(value.Where((char ch) => !char.IsControl(ch)).ToArray()).Trim();
            return (value.Length != 0) ? value : null;
        }

        /// <summary>
        /// A missing field yields null, so the flag is false. The comparison ignores case.
        /// </summary>
        private static bool IsFlagSet(string text, string tag)
        {
            return string.Equals(ExtractField(text, tag), Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts occurrences of the pattern built around the tag. Unlike ExtractField it does not
        /// use Singleline mode.
        /// </summary>
        private static int CountMatches(string text, string tag)
        {
            return System.Text.RegularExpressions.Regex.Matches(text, Resources.Messages.ug() + tag + Resources.Messages.aiW(), System.Text.RegularExpressions.RegexOptions.IgnoreCase).Count;
        }

        /// <summary>
        /// The cleanup runs first, so the count covers only the rows that survive it. MarkUpdated
        /// is called only when the cleanup actually affected rows.
        /// </summary>
        public static int CountStoredPages(string company)
        {
            using SqliteConnection connection = SqliteStore.OpenConnection();
            using (SqliteCommand cleanupCommand = connection.CreateCommand())
            {
                cleanupCommand.CommandText = Resources.Messages.aiw();
                cleanupCommand.Parameters.AddWithValue(Resources.Messages.cv(), company);
                if (cleanupCommand.ExecuteNonQuery() > 0)
                {
                    MarkUpdated(company);
                }
            }

            using SqliteCommand countCommand = connection.CreateCommand();
            // The query text is formed by joining the fixed fragments with KeyList. Only the
            // company is bound as a parameter.
            countCommand.CommandText = Resources.Messages.aiX() + KeyList + Resources.Messages.Go();
            countCommand.Parameters.AddWithValue(Resources.Messages.cv(), company);
            // ExecuteScalar returns the single value of the first row, and Convert.ToInt32 turns
            // the numeric result into an int.
            return Convert.ToInt32(countCommand.ExecuteScalar());
        }

        /// <summary>
        /// Rules are handled one at a time, each with its own transaction. An empty or error reply
        /// for one rule returns at once with what earlier rules produced, and their changes are
        /// already committed.
        /// </summary>
        public static (List<(string VType, string ManualPrefix, string AutoPrefix, int Count)> Summaries, List<(string VType, string VoucherNumber)> Missing, string StatusText) ScanSections(string company)
        {
            List<(string VType, string ManualPrefix, string AutoPrefix, int Count)> summaries = [];
            List<(string VType, string VoucherNumber)> missing = [];
            try
            {
                using SqliteConnection connection = SqliteStore.OpenConnection();
                // When the second item of the cache status is true, change detection is skipped.
                // Entries are still stored and missing values are still collected.
                bool skipChanges = GetCacheStatus(company).Item2;
                foreach ((string BsMonth, string P2, string BsYear, (string Hieref, string Column)[] Meta) rule in Rules)
                {
                    // A new factory and resolver are created for each rule, so lookups and keys
                    // from one rule never leak into the next. leftKey holds the rule's first
                    // element and is used throughout as the type key.
                    KeyPairFactory factory = new();
                    factory.leftKey = rule.BsMonth;
                    LookupResolver resolver = new();
                    string response = PageFetcher.GetPage(Resources.Messages.aix() + ColumnFormatter.C(company) + Resources.Messages.aiY() + rule.P2 + Resources.Messages.aiy());
                    if (string.IsNullOrWhiteSpace(response))
                    {
                        return (summaries, missing, Resources.Messages.aiZ() + factory.leftKey + Resources.Messages.aiz());
                    }

                    if (response.Contains(Resources.Messages.ds(), StringComparison.OrdinalIgnoreCase))
                    {
                        return (summaries, missing, Resources.Messages.aIL() + ExtractTagContent(response, Resources.Messages.afy()));
                    }

                    // The pattern opens and closes on the rule's own element name, so each rule
                    // reads only its own kind of record from the reply.
                    System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(Resources.Messages.ug() + rule.BsYear + Resources.Messages.aJA() + rule.BsYear + Resources.Messages.uH(), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
                    List<(long VchNo, string Narration, long Ordinal)> entries = [];
                    foreach (System.Text.RegularExpressions.Match match in regex.Matches(response))
                    {
                        string title = ResolveTitle(match.Groups[Resources.Messages.aIp()].Value, match.Groups[Resources.Messages.aIQ()].Value);
                        if (title.Length != 0)
                        {
                            // A failed parse leaves number at 0, and such a match is dropped by
                            // the check below. Entries with a non-numeric ordinal are still kept,
                            // with an ordinal of 0.
                            _ = long.TryParse(ExtractTagContent(match.Groups[Resources.Messages.aIQ()].Value, Resources.Messages.ahe()).Trim(), out var number);
                            _ = long.TryParse(ExtractTagContent(match.Groups[Resources.Messages.aIQ()].Value, Resources.Messages.aEE()).Trim(), out var ordinal);
                            if (number > 0)
                            {
                                entries.Add((number, title, ordinal));
                            }
                        }
                    }

                    // A rule that parses no entries is skipped entirely: no stored rows are
                    // touched and it adds nothing to the missing list.
                    if (entries.Count == 0)
                    {
                        continue;
                    }

                    using SqliteTransaction transaction = connection.BeginTransaction();
                    // Maps the stored number in the first column to the stored text in the second.
                    // This is the previous state that the fresh entries are compared against.
                    resolver.valueLookup = new Dictionary<long, string>();
                    using (SqliteCommand selectCommand = connection.CreateCommand())
                    {
                        selectCommand.Transaction = transaction;
                        selectCommand.CommandText = Resources.Messages.aJa();
                        selectCommand.Parameters.AddWithValue(Resources.Messages.cv(), company);
                        selectCommand.Parameters.AddWithValue(Resources.Messages.dh(), factory.leftKey);
                        using SqliteDataReader reader = selectCommand.ExecuteReader();
                        while (reader.Read())
                        {
                            resolver.valueLookup[reader.GetInt64(0)] = reader.GetString(1);
                        }
                    }

                    // Only entries the resolver reports as mismatched become changes. Each change
                    // is a pair of an old value and its replacement.
                    List<(string Narration, string Linked)> changes = (skipChanges ? [] : entries.Where(resolver.HasMismatch).Select(resolver.ResolvePair).ToList());
                    List<(string VType, string ManualPrefix, string AutoPrefix, int Count)> applied = [];
                    if (changes.Count > 0)
                    {
                        int[] counts = new int[changes.Count];
                        // For every table and column in the rule, each change is applied in two
                        // steps through indexed placeholders, followed by a third statement for
                        // each placeholder. Going through placeholders stops renames from
                        // chaining. For example, with A→B and B→C applied directly, the rows first
                        // changed to B would then become C as well. Routed as A→P0, B→P1, then
                        // P0→B, P1→C, each row moves exactly once.
                        foreach ((string table, string column) in rule.Meta)
                        {
                            for (int i = 0; i < changes.Count; i++)
                            {
                                // Only this first pass adds to the per-change counts, so each
                                // count is the number of rows that held the old value across all
                                // the rule's columns.
                                counts[i] += ExecuteReferenceUpdate(connection, transaction, Resources.Messages.aJB() + table + Resources.Messages.aJb() + column + Resources.Messages.aJC() + column + Resources.Messages.aJc(), company, changes[i].Narration, Resources.Messages.aJD() + i);
                            }

                            for (int i = 0; i < changes.Count; i++)
                            {
                                ExecuteReferenceUpdate(connection, transaction, Resources.Messages.aJB() + table + Resources.Messages.aJb() + column + Resources.Messages.aJC() + column + Resources.Messages.aJc(), company, Resources.Messages.aJD() + i, changes[i].Linked);
                            }

                            for (int i = 0; i < changes.Count; i++)
                            {
                                // This statement uses a different template from the two passes
                                // above, and each placeholder is passed with a null second value.
                                ExecuteReferenceUpdate(connection, transaction, Resources.Messages.aJd() + table + Resources.Messages.aJE() + column + Resources.Messages.aJc(), company, Resources.Messages.aJD() + i, null);
                            }
                        }

                        for (int i = 0; i < changes.Count; i++)
                        {
                            applied.Add((factory.leftKey, changes[i].Narration, changes[i].Linked, counts[i]));
                        }
                    }

                    // Runs before the insert, keyed by the company and this rule's type, so the
                    // entries stored below reflect only this reply.
                    ExecuteReferenceUpdate(connection, transaction, Resources.Messages.aJe(), company, factory.leftKey, null);
                    using (SqliteCommand insertCommand = connection.CreateCommand())
                    {
                        insertCommand.Transaction = transaction;
                        insertCommand.CommandText = Resources.Messages.aJF();
                        insertCommand.Parameters.AddWithValue(Resources.Messages.cv(), company);
                        insertCommand.Parameters.AddWithValue(Resources.Messages.dh(), factory.leftKey);
                        SqliteParameter numberParam = insertCommand.Parameters.Add(Resources.Messages.da(), SqliteType.Integer);
                        SqliteParameter titleParam = insertCommand.Parameters.Add(Resources.Messages.afm(), SqliteType.Text);
                        SqliteParameter ordinalParam = insertCommand.Parameters.Add(Resources.Messages.aIv(), SqliteType.Integer);
                        foreach ((long VchNo, string Narration, long Ordinal) entry in entries)
                        {
                            numberParam.Value = entry.VchNo;
                            titleParam.Value = entry.Narration;
                            ordinalParam.Value = entry.Ordinal;
                            insertCommand.ExecuteNonQuery();
                        }
                    }

                    // The commit comes before RenameReferences, which works on the connection
                    // without this transaction.
                    transaction.Commit();
                    // The changes are reported, and the company marked updated when at least one
                    // row really changed, only once they are committed.
                    summaries.AddRange(applied);
                    if (applied.Any(change => change.Count > 0))
                    {
                        MarkUpdated(company);
                    }
                    if (RenameReferences(connection, company, factory.leftKey, rule.Meta, new NameResolver(entries.Select(factory.CreateKeyPair))) > 0)
                    {
                        MarkUpdated(company);
                    }

                    // Parsed titles are compared case-insensitively when deciding what is missing.
                    HashSet<string> titles = new(entries.Select(static (entry) => entry.Narration), StringComparer.OrdinalIgnoreCase);
                    var (lookupTable, lookupColumn) = rule.Meta[0];
                    // One particular type key reads its values from a different table and column
                    // than the rule's first metadata pair.
                    if (factory.leftKey == Resources.Messages.aJf())
                    {
                        lookupTable = Resources.Messages.aJG();
                        lookupColumn = Resources.Messages.Cz();
                    }

                    using (SqliteCommand missingCommand = connection.CreateCommand())
                    {
                        // Every value read from the lookup column that matches no parsed title is
                        // reported as missing under this rule's type key.
                        missingCommand.CommandText = Resources.Messages.aJg() + lookupColumn + Resources.Messages.aJH() + lookupTable + Resources.Messages.aJh() + lookupColumn + Resources.Messages.aJI();
                        missingCommand.Parameters.AddWithValue(Resources.Messages.cv(), company);
                        using SqliteDataReader reader = missingCommand.ExecuteReader();
                        while (reader.Read())
                        {
                            string text = reader.GetString(0);
                            if (!titles.Contains(text))
                            {
                                missing.Add((factory.leftKey, text));
                            }
                        }
                    }
                }

                // A full run returns the empty fragment as its status. Both lists hold the results
                // of every rule processed.
                return (summaries, missing, Resources.Messages.s());
            }
            catch (Exception ex)
            {
                // On an exception the partial lists gathered so far are returned with the message.
                // A transaction still open is rolled back when it is disposed.
                PageFetcher.LogError(Resources.Messages.aJi(), ex);
                return (summaries, missing, ex.Message);
            }
        }
    }
}
