/*
 * Pulls a company's records from the remote service through ServiceGateway, parses the text reply,
 * and rewrites the company's rows in the local SQLite database. ImportDocument and SyncEntries
 * follow the same path: send a request, turn a blank or marker-bearing reply into an error tuple,
 * parse it, then clear and re-insert rows inside one transaction that is committed only after
 * every write succeeds. ImportDocument also works out which local groups map to which fetched
 * entries, applies those pairs, and then runs ReindexAndCount on a fresh connection. Exceptions
 * inside each main body are logged and returned as the tuple's message rather than thrown. A
 * per-company watermark is kept as a stored text value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using App.Strings;
using Ledger;

namespace Allocation
{
    public static partial class ArticleIndex
    {
        /// <summary>
        /// Returns the number of parsed entries as MatchedCount, the count from ReindexAndCount as
        /// UnmatchedCount, elapsed seconds, a message, and one (group, ledger, rows affected) item
        /// per applied match. Every early return and the catch return zero counts with a message,
        /// so callers must read the message to tell a failure from an empty result.
        /// </summary>
        public static (int MatchedCount, int UnmatchedCount, double ElapsedSec, string Error,
                       List<(string IndexNo, string TallyLedger, int RowsAffected)> Updates)
            ImportDocument(string company)
        {
            // Taken before the request so every return, including the error ones, reports the
            // total time spent on the network call and the database work.
            var startedAt = DateTime.UtcNow;
            // Created outside the try so the catch can return it; after an exception it holds
            // whatever items were added before the failure, while the transaction's writes are
            // rolled back when it is disposed uncommitted.
            var updates = new List<(string IndexNo, string TallyLedger, int RowsAffected)>();
            try
            {
                // The request text is the company name, passed through EncodePlaceholders, between
                // two fixed fragments.
                string? response = ServiceGateway.SendWithDefaultTimeout(StringTable.mN() + TextHelper.EncodePlaceholders(company) + StringTable.mn());
                if (string.IsNullOrWhiteSpace(response)) return (0, 0, ElapsedSeconds(startedAt), StringTable.mO(), updates);
                // A reply containing the marker text anywhere, in any case, is treated as a
                // service-side error, and the message carries the value extracted from the km tag.
                if (response.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0) return (0, 0, ElapsedSeconds(startedAt), StringTable.mg() + ExtractTagValue(response, StringTable.km()), updates);
                var entries = ParseArchiveEntries(response);
                // A reply that parses to no entries ends here, before the database is opened, so
                // the company's existing rows stay untouched.
                if (entries.Count == 0) return (0, 0, ElapsedSeconds(startedAt), StringTable.mo() + company + StringTable.mP(), updates);

                // Disposed at the end of the try, after ReindexAndCount has already run on its own
                // connection.
                using var connection = LocalDatabase.OpenConnection();

                int unmatched;
                using (var transaction = connection.BeginTransaction())
                {
                    // Matches are resolved first, inside the transaction, so they are read from
                    // the database as it stood before the clear and the inserts below change it.
                    var matches = ResolveMatches(connection, transaction, company, entries);

                    // Removes the company's existing rows so the loop below re-inserts the full
                    // set from this reply; both steps share the transaction, so a failure leaves
                    // the old rows in place.
                    using (var clearCommand = connection.CreateCommand())
                    {
                        clearCommand.Transaction = transaction;
                        clearCommand.CommandText = StringTable.mp();
                        clearCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                        clearCommand.ExecuteNonQuery();
                    }
                    using (var insertCommand = connection.CreateCommand())
                    {
                        insertCommand.Transaction = transaction;
                        insertCommand.CommandText = StringTable.mQ();
                        insertCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                        // Parameters are added once and only their values change per entry, so one
                        // command is reused for every row.
                        var pName = insertCommand.Parameters.Add(StringTable.ka(), SqliteType.Text);
                        var pAlias = insertCommand.Parameters.Add(StringTable.mq(), SqliteType.Text);
                        var pSize = insertCommand.Parameters.Add(StringTable.mR(), SqliteType.Integer);
                        var pModified = insertCommand.Parameters.Add(StringTable.mr(), SqliteType.Integer);
                        var pOwner = insertCommand.Parameters.Add(StringTable.mS(), SqliteType.Text);
                        foreach (var entry in entries)
                        {
                            pName.Value = entry.Name;
                            // A blank or missing alias falls back to the entry's name; e.g. an
                            // entry named X with alias " " is stored with X as its alias.
                            pAlias.Value = string.IsNullOrWhiteSpace(entry.Alias) ? entry.Name : entry.Alias;
                            pSize.Value = entry.SizeBytes;
                            pModified.Value = entry.ModifiedTicks;
                            // A null owner is stored as the fixed fallback value rather than as a
                            // database null.
                            pOwner.Value = entry.Owner ?? StringTable.DecodedString35();
                            insertCommand.ExecuteNonQuery();
                        }
                    }

                    // Applies each resolved (group, ledger) pair; the rows-affected count of each
                    // execution is kept in updates, so a pair that changed nothing is reported
                    // with 0.
                    using (var updateCommand = connection.CreateCommand())
                    {
                        updateCommand.Transaction = transaction;
                        updateCommand.CommandText = StringTable.ms();
                        updateCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                        var pGroup = updateCommand.Parameters.Add(StringTable.mT(), SqliteType.Text);
                        var pLedger = updateCommand.Parameters.Add(StringTable.mt(), SqliteType.Text);
                        foreach (var match in matches)
                        {
                            var groupName = match.GroupName;
                            var ledgerName = match.LedgerName;
                            pGroup.Value = groupName;
                            pLedger.Value = ledgerName;
                            var rowsAffected = updateCommand.ExecuteNonQuery();
                            updates.Add((groupName, ledgerName, rowsAffected));
                        }
                    }

                    // Runs a second statement over the same pairs after all updates have been
                    // applied; its row counts are not recorded.
                    using (var linkCommand = connection.CreateCommand())
                    {
                        linkCommand.Transaction = transaction;
                        linkCommand.CommandText = StringTable.mU();
                        linkCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                        var pGroup = linkCommand.Parameters.Add(StringTable.mT(), SqliteType.Text);
                        var pLedger = linkCommand.Parameters.Add(StringTable.mt(), SqliteType.Text);
                        foreach (var match in matches)
                        {
                            var groupName = match.GroupName;
                            var ledgerName = match.LedgerName;
                            pGroup.Value = groupName;
                            pLedger.Value = ledgerName;
                            linkCommand.ExecuteNonQuery();
                        }
                    }

                    // Nothing above is persisted until this point; an exception before it skips
                    // Commit, and disposing the transaction then rolls back the clear, inserts,
                    // updates and links together.
                    transaction.Commit();
                } // transaction disposed

                // Called after the transaction has been committed and disposed because
                // ReindexAndCount opens its own connection and only sees the new rows once they
                // are committed.
                unmatched = ReindexAndCount(company);

                // MatchedCount is the number of entries fetched, not the number of resolved pairs;
                // those are listed in updates.
                return (entries.Count, unmatched, ElapsedSeconds(startedAt), StringTable.DecodedString35(), updates);
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.mu(), ex);
                return (0, 0, ElapsedSeconds(startedAt), ex.Message, updates);
            }
        }

        /// <summary>
        /// Builds (group, ledger) pairs in three passes: rows whose id selects an entry, then names
        /// from a second query that are still unpaired, then among those names only the ones that
        /// match exactly one entry by text. A group whose name already equals a fetched entry name,
        /// ignoring case, is skipped in every pass.
        /// </summary>
        private static List<(string GroupName, string LedgerName)> ResolveMatches(SqliteConnection connection, SqliteTransaction transaction,
            string company, List<ArchiveEntry> entries)
        {
            var matches = new List<(string GroupName, string LedgerName)>();
            // Case-insensitive set of the names EntryNameOf yields for the entries; e.g. a group
            // "abc" is skipped when an entry yields "ABC".
            var knownNames = new HashSet<string>(entries.Select(LambdaCache.Instance.EntryNameOf), StringComparer.OrdinalIgnoreCase);

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = StringTable.mV();
                command.Parameters.AddWithValue(StringTable.DecodedString185(), company);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A fresh filter per row carries that row's id into the predicate handed
                        // to FirstOrDefault.
                        var idFilter = new IdFilter();
                        string group = reader.GetString(0);
                        idFilter.Id = reader.GetInt64(1);

                        // Rows with an id of zero or below, or whose group is already among the
                        // entries' names, take no part in id matching.
                        if (idFilter.Id <= 0 || knownNames.Contains(group)) continue;

                        // Only the first entry the predicate accepts is paired; later entries that
                        // also match are ignored.
                        var entry = entries.FirstOrDefault(idFilter.MatchesId);
                        if (entry != null)
                        {
                            matches.Add((group, entry.Name));
                        }
                    }
                }
            }

            // Names gathered here are matched against entries only after this reader is closed, in
            // the loop below.
            var candidates = new List<string>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = StringTable.mv();
                command.Parameters.AddWithValue(StringTable.DecodedString185(), company);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var nameFilter = new NameFilter();
                        nameFilter.Name = reader.GetString(0);

                        // A name qualifies only when it is non-empty, not among the entries'
                        // names, and not accepted by the filter's predicate for any pair found so
                        // far, so pairs from the id pass take precedence.
                        if (nameFilter.Name.Length > 0 && 
                            !knownNames.Contains(nameFilter.Name) && 
                            !matches.Any(nameFilter.MatchesName))
                        {
                            candidates.Add(nameFilter.Name);
                        }
                    }
                }
            }

            foreach (var candidate in candidates)
            {
                var textFilter = new TextFilter();
                textFilter.Text = candidate;

                var found = entries.Where(textFilter.MatchesText).ToList();

                // Only an unambiguous match is kept: a candidate that matches two entries, or
                // none, is left without a pair.
                if (found.Count == 1)
                {
                    matches.Add((textFilter.Text, found[0].Name));
                }
            }

            return matches;
        }

        /// <summary>
        /// Returns the count of tag occurrences in the raw reply, the number of parsed requests,
        /// elapsed seconds, and a message that holds the warning text on success or the exception
        /// message on failure. A negative runId, the default, clears all of the company's rows
        /// before inserting; a non-negative one clears only the ledgers named in the reply.
        /// ResolveRunLabels runs outside the try, so its exceptions reach the caller.
        /// </summary>
        public static (int MatchedCount, int UnmatchedCount, double ElapsedSec, string Error)
            SyncEntries(string company, long runId = -1)
        {
            // Resolve run label before try-catch (needed for error path).
            var (runName, runLabel) = ResolveRunLabels(runId, StringTable.mW());

            var startedAt = DateTime.UtcNow;
            try
            {
                // The coverage range is formatted with the invariant culture so the dates in the
                // request do not depend on the machine's regional settings.
                var (dateMin, dateMax) = GetCoverageRange(company);
                var (dateFrom, dateTo) = (
                    dateMin.ToString(StringTable.DecodedString55(), CultureInfo.InvariantCulture),
                    dateMax.ToString(StringTable.DecodedString55(), CultureInfo.InvariantCulture));

                // Company and dates pass through EncodePlaceholders; runName and runLabel are
                // inserted as ResolveRunLabels returned them.
                string? response = ServiceGateway.SendWithDefaultTimeout(StringTable.mw() + TextHelper.EncodePlaceholders(company) + StringTable.mX() + TextHelper.EncodePlaceholders(dateFrom) + StringTable.lU() + TextHelper.EncodePlaceholders(dateTo) + StringTable.mx() + (runName) + StringTable.mY() + (runLabel) + StringTable.my());

                if (string.IsNullOrWhiteSpace(response))
                    return (0, 0, ElapsedSeconds(startedAt), StringTable.mZ());
                if (response.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0)
                    return (0, 0, ElapsedSeconds(startedAt), StringTable.mg() + ExtractTagValue(response, StringTable.km()));

                // Both parsers read the same raw reply: the requests feed the insert loop, and the
                // ledger names drive the per-ledger clear when runId is non-negative.
                var requests = ParseEntries3(response);
                var ledgerNames = ExtractLedgerNames(response);

                using var connection = LocalDatabase.OpenConnection();
                using (var transaction = connection.BeginTransaction())
                {
                    using (var clearCommand = connection.CreateCommand())
                    {
                        clearCommand.Transaction = transaction;

                        // E.g. runId -1 runs a single clear for the whole company; runId 500 runs
                        // the clear once per ledger name found in the reply, so ledgers absent
                        // from the reply keep their rows.
                        if (runId < 0)
                        {
                            clearCommand.CommandText = StringTable.mz();
                            clearCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                            clearCommand.ExecuteNonQuery();
                        }
                        else
                        {
                            clearCommand.CommandText = StringTable.NA();
                            clearCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                            var pLedgerName = clearCommand.Parameters.Add(StringTable.DecodedString232(), SqliteType.Text);
                            foreach (var ledgerName in ledgerNames)
                            {
                                pLedgerName.Value = ledgerName;
                                clearCommand.ExecuteNonQuery();
                            }
                        }
                    }

                    using (var insertCommand = connection.CreateCommand())
                    {
                        insertCommand.Transaction = transaction;
                        insertCommand.CommandText = StringTable.Na();
                        insertCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                        // As in ImportDocument, each parameter is created once and only its value
                        // is reassigned per request.
                        var pHeader = insertCommand.Parameters.Add(StringTable.ka(), SqliteType.Text);
                        var pWeight = insertCommand.Parameters.Add(StringTable.mS(), SqliteType.Real);
                        var pFooter = insertCommand.Parameters.Add(StringTable.DecodedString211(), SqliteType.Text);
                        var pCaption = insertCommand.Parameters.Add(StringTable.NB(), SqliteType.Text);
                        var pLevel = insertCommand.Parameters.Add(StringTable.Nb(), SqliteType.Integer);
                        var pSubtitle = insertCommand.Parameters.Add(StringTable.NC(), SqliteType.Text);
                        var pMargin = insertCommand.Parameters.Add(StringTable.Nc(), SqliteType.Real);
                        var pLabel = insertCommand.Parameters.Add(StringTable.ND(), SqliteType.Text);
                        var pIsActive = insertCommand.Parameters.Add(StringTable.Nd(), SqliteType.Integer);
                        var pIsSelected = insertCommand.Parameters.Add(StringTable.DecodedString209(), SqliteType.Integer);
                        var pIsReady = insertCommand.Parameters.Add(StringTable.NE(), SqliteType.Integer);
                        var pTooltip = insertCommand.Parameters.Add(StringTable.Ne(), SqliteType.Text);
                        var pNote = insertCommand.Parameters.Add(StringTable.NF(), SqliteType.Text);
                        var pRemark = insertCommand.Parameters.Add(StringTable.Nf(), SqliteType.Text);
                        var pIsEnabled = insertCommand.Parameters.Add(StringTable.NG(), SqliteType.Integer);
                        var pIsVisible = insertCommand.Parameters.Add(StringTable.Ng(), SqliteType.Integer);
                        var pIsLocked = insertCommand.Parameters.Add(StringTable.NH(), SqliteType.Integer);
                        var pTag = insertCommand.Parameters.Add(StringTable.Nh(), SqliteType.Text);
                        var pCode = insertCommand.Parameters.Add(StringTable.NI(), SqliteType.Text);
                        var pIsHidden = insertCommand.Parameters.Add(StringTable.Ni(), SqliteType.Integer);
                        var pPriority = insertCommand.Parameters.Add(StringTable.NJ(), SqliteType.Integer);
                        // The timestamp is fixed once before the loop, so every row inserted by
                        // this run carries the same UTC value.
                        insertCommand.Parameters.AddWithValue(StringTable.Nj(), DateTime.UtcNow.ToString(StringTable.lH()));

                        foreach (var request in requests)
                        {
                            pHeader.Value = request.Header;
                            pWeight.Value = request.Weight;
                            // Missing optional strings are stored as database nulls; the cast to
                            // object lets the ?? operator mix a string with DBNull.Value.
                            pFooter.Value = request.Footer ?? (object)DBNull.Value;
                            pCaption.Value = request.Caption ?? (object)DBNull.Value;
                            pLevel.Value = request.Level;
                            pSubtitle.Value = request.Subtitle ?? (object)DBNull.Value;
                            pMargin.Value = request.Margin;
                            pLabel.Value = request.Label ?? (object)DBNull.Value;
                            // Flags are stored as the integers 1 or 0.
                            pIsActive.Value = request.IsActive ? 1 : 0;
                            pIsSelected.Value = request.IsSelected ? 1 : 0;
                            pIsReady.Value = request.IsReady ? 1 : 0;
                            // Unlike the fields above, these three also turn blank or
                            // whitespace-only text into a database null.
                            pTooltip.Value = !string.IsNullOrWhiteSpace(request.Tooltip) ? request.Tooltip : DBNull.Value;
                            pNote.Value = !string.IsNullOrWhiteSpace(request.Note) ? request.Note : DBNull.Value;
                            pRemark.Value = !string.IsNullOrWhiteSpace(request.Remark) ? request.Remark : DBNull.Value;
                            pIsEnabled.Value = request.IsEnabled ? 1 : 0;
                            pIsVisible.Value = request.IsVisible ? 1 : 0;
                            pIsLocked.Value = request.IsLocked ? 1 : 0;
                            pTag.Value = request.Tag ?? (object)DBNull.Value;
                            pCode.Value = request.Code ?? (object)DBNull.Value;
                            pIsHidden.Value = request.IsHidden ? 1 : 0;
                            // Priority is the number of blocks ParseEntries3 found in the entry's
                            // body.
                            pPriority.Value = request.Priority;
                            insertCommand.ExecuteNonQuery();
                        }
                    }

                    // Commits the clear and the inserts together; on an exception the disposed
                    // transaction rolls both back.
                    transaction.Commit();
                }

                // The warning counts are taken from the parsed requests after the commit, so they
                // describe the rows just stored.
                int nonPositiveCount = requests.Count(LambdaCache.Instance.HasNoWeight);
                int multipleCount = requests.Count(LambdaCache.Instance.CameInSeveralBlocks);
                // Counted by a separate pattern over the whole reply, independently of the parser,
                // so it need not equal requests.Count.
                int matchCount = CountMatches(response, StringTable.NK());
                int requestCount = requests.Count;
                double elapsed = ElapsedSeconds(startedAt);
                // Each warning part appears only when its count is positive: the count is
                // formatted with a fixed format string and followed by two fixed fragments, and
                // the two parts are concatenated into the returned message.
                string nonPositiveMessage = nonPositiveCount <= 0
                    ? StringTable.DecodedString35()
                    : nonPositiveCount.ToString(StringTable.DecodedString23()) + StringTable.Nk() + StringTable.NL();
                string multipleMessage = multipleCount <= 0
                    ? StringTable.DecodedString35()
                    : multipleCount.ToString(StringTable.DecodedString23()) + StringTable.Nl() + StringTable.NM();
                return (matchCount, requestCount, elapsed, nonPositiveMessage + multipleMessage);
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.Nm(), ex);
                return (0, 0, ElapsedSeconds(startedAt), ex.Message);
            }
        }

        /// <summary>
        /// Scans the reply with a case-insensitive pattern in which the dot also matches line
        /// breaks, so one entry may span many lines. A match's named body group is kept only when
        /// its NN flag is set; most fields come from the last block inside the body, while Code,
        /// Tooltip and every flag are read from the whole body.
        /// </summary>
        internal static List<ExportRequest> ParseEntries3(string text)
        {
            var requests = new List<ExportRequest>();
            var pattern = new Regex(
                StringTable.mk(),
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            foreach (Match match in pattern.Matches(text))
            {
                string body = match.Groups[StringTable.ml()].Value;
                if (!HasFlag(body, StringTable.NN())) continue;

                var blocks = ExtractBlocks(body, StringTable.MO());
                // E.g. a body with three blocks yields values from the third block and Priority 3;
                // a body with no blocks yields Priority 0 and fields read from the fallback text.
                string lastBlock = blocks.Count > 0 ? blocks[^1] : StringTable.DecodedString35();
                requests.Add(new ExportRequest
                {
                    Header = DecodeEntities(match.Groups[StringTable.mL()].Value),
                    Weight = ParseAmount(ExtractField(lastBlock, StringTable.MS())),
                    Footer = ExtractField(lastBlock, StringTable.Mp()),
                    Caption = ExtractField(lastBlock, StringTable.MQ()),
                    Tag = ExtractField(lastBlock, StringTable.Mq()),
                    Code = ExtractField(body, StringTable.Nn()),
                    Level = (int)ParseLong(ExtractField(lastBlock, StringTable.Mr())),
                    Subtitle = ExtractField(lastBlock, StringTable.MP()),
                    Note = ExtractField(lastBlock, StringTable.Mo()),
                    Remark = ExtractField(lastBlock, StringTable.MR()),
                    Margin = ParseAmount(ExtractField(lastBlock, StringTable.Ms())),
                    Label = ExtractField(lastBlock, StringTable.MT()),
                    IsActive = HasFlag(body, StringTable.NO()),
                    IsEnabled = HasFlag(body, StringTable.No()),
                    IsVisible = HasFlag(body, StringTable.NP()),
                    IsHidden = HasFlag(body, StringTable.Np()),
                    Priority = blocks.Count,
                    IsSelected = HasFlag(body, StringTable.NQ()),
                    IsLocked = HasFlag(body, StringTable.Nq()),
                    IsReady = HasFlag(body, StringTable.NR()),
                    Tooltip = ExtractField(body, StringTable.Nr())
                });
            }
            return requests;
        }

        /// <summary>
        /// Returns the first block found for the tag, or an empty value.
        /// </summary>
        private static string FirstMatch(string text, string tag)
        {
            // A null text is replaced by the fallback value before ExtractBlocks is called.
            var blocks = ExtractBlocks(text ?? StringTable.DecodedString35(), tag);
            if (blocks.Count <= 0) return StringTable.DecodedString35();
            return blocks[0]; // First occurrence only
        }

        /// <summary>
        /// Reads the first value wrapped by the given tag, decoding entities and dropping
        /// characters that IsPrintable rejects. Returns null when the text is empty, the tag is
        /// absent, or nothing remains after cleaning, so callers treat missing and blank alike.
        /// </summary>
        private static string? ExtractField(string text, string tag)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // The tag is concatenated into the pattern as is, so it is read as regex text;
            // Singleline lets the captured value span lines, and only the first occurrence is
            // used.
            var match = Regex.Match(
                text,
                StringTable.kN() + tag + StringTable.NS() + tag + StringTable.My(),
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success) return null;
            string value = DecodeEntities(match.Groups[1].Value).Trim();
            // Trimmed again because removing characters can leave whitespace at an end; e.g. a
            // leading rejected character followed by a space leaves that space at the start.
            value = new string(value.Where(LambdaCache.Instance.IsPrintable).ToArray()).Trim();
            return value.Length > 0 ? value : null;
        }

        private static bool HasFlag(string text, string tag)
        {
            // True only when the field's cleaned value equals the fixed flag text ignoring case; a
            // missing or blank field is null and counts as false.
            return string.Equals(ExtractField(text, tag), StringTable.DecodedString280(), StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// The filter of an entries pull after <paramref name="runId"/>; both empty for a full pull.
        /// It is the filter of the records pull (the web-view builds both pulls' filters with one
        /// member, CacheStore.BuildQueryFragments).
        /// </summary>
        private static (string, string) ResolveRunLabels(long runId, string collection) => BuildIdFilter(runId, collection);

        /// <summary>
        /// Each company gets its own key, so watermarks of different companies never overwrite each
        /// other.
        /// </summary>
        private static string WatermarkKey(string company) => "SyncWatermark:" + company;

        /// <summary>The highest master id that the company's last completed sync reached; -1 before the first, which asks for a full pull.</summary>
        public static long GetSyncWatermark(string company)
        {
            // A missing or unparseable stored value yields -1, the same value as SyncEntries'
            // default runId; e.g. a stored "1200" reads back as 1200.
            return long.TryParse(LocalDatabase.ReadValue(WatermarkKey(company)), NumberStyles.Integer, CultureInfo.InvariantCulture, out long watermark) ? watermark : -1L;
        }

        /// <summary>Keeps the highest master id that a completed sync reached, for the next sync's pulls.</summary>
        public static void SaveSyncWatermark(string company, long watermark)
        {
            // Written with the invariant culture so GetSyncWatermark's invariant parse reads it
            // back unchanged.
            LocalDatabase.SaveValue(WatermarkKey(company), watermark.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Count all occurrences of a tag pattern.</summary>
        private static int CountMatches(string text, string tag)
        {
            // Counts non-overlapping matches; unlike ExtractField, this pattern omits Singleline.
            return Regex.Matches(text,
                StringTable.kN() + tag + StringTable.Ns(),
                RegexOptions.IgnoreCase).Count;
        }

        /// <summary>
        /// Runs a reset statement for the company and then a count query on a fresh connection,
        /// outside any transaction, and returns the count. ImportDocument calls it only after its
        /// own transaction has committed.
        /// </summary>
        public static int ReindexAndCount(string company)
        {
            using (var connection = LocalDatabase.OpenConnection())
            {
                using (var resetCommand = connection.CreateCommand())
                {
                    resetCommand.CommandText = StringTable.NT();
                    resetCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                    resetCommand.ExecuteNonQuery();
                }

                // Disposed in the finally block, so the command is released even when the query
                // throws.
                var countCommand = connection.CreateCommand();
                try
                {
                    // The query text is two fixed fragments around joinedColumns.
                    countCommand.CommandText = StringTable.Nt() + joinedColumns + StringTable.CachedString593();
                    countCommand.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                    // Convert.ToInt32 turns a null scalar into 0.
                    return Convert.ToInt32(countCommand.ExecuteScalar());
                }
                finally
                {
                    if (countCommand != null) countCommand.Dispose();
                }
            }
        }
    }
}
