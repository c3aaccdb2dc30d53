/*
 * Turns XML responses into ReportLayout and SearchCriteria lists using regex matches and tag
 * extraction, and keeps per-company records in a local SQLite store in step with a remote service
 * reached through ServiceGateway. SyncArchive counts the stored rows, takes a date window from
 * GetCoverageRange, narrows it unless forceFresh is set, and sends a request built by
 * BuildRequestUrl. It parses the reply with ParseVouchers, saves the records through SaveArticles
 * and then calls ReindexAndCount. ImportArticles fetches the keys for a date range, compares them
 * with the keys stored locally for that range, and hands the keys found only locally to
 * SaveArticles and SaveCoverage. Both entry points catch every exception, record the message and a
 * status on the object they return, and report the elapsed seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using App.Strings;
using Ledger;
using Microsoft.Data.Sqlite;

namespace Allocation
{
    public static partial class ArticleIndex
    {
        /// <summary>
        /// Each regex match whose name group is not blank becomes one ReportLayout. Header is the
        /// trimmed, entity-decoded name, and the other fields come from tags inside the match's
        /// inner group.
        /// </summary>
        internal static List<ReportLayout> ParseArticles(string xml)
        {
            var items = new List<ReportLayout>();
            // Singleline lets the pattern span line breaks inside a block, and IgnoreCase
            // tolerates tag casing. The regex is built anew on every call.
            var ledgerRegex = new Regex(StringTable.DecodedString1540(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
            foreach (Match m in ledgerRegex.Matches(xml))
            {
                var name = DecodeEntities(m.Groups[StringTable.DecodedString1322()].Value.Trim());
                // A blank name drops the whole block, so its inner tags are never read.
                if (name.Length == 0) continue;

                var inner = m.Groups[StringTable.DecodedString1323()].Value;
                var p = new ReportLayout { Header = name };
                p.Footer = ExtractTagValue(inner, StringTable.DecodedString260());
                p.Title = JoinNames(inner);
                p.Subtitle = ExtractTagValue(inner, StringTable.DecodedString1541());
                p.MarginTop = ParseAmount(ExtractTagValue(inner, StringTable.DecodedString1542()));
                // MarginBottom and PaddingTop first pass the tag text through ExtractFirstMatch,
                // so only the first piece matching that pattern is parsed. When nothing matches,
                // the fallback string from ExtractFirstMatch is parsed instead.
                p.MarginBottom = ParseAmount(ExtractFirstMatch(ExtractTagValue(inner, StringTable.DecodedString1543())));
                p.PaddingRight = ParseAmount(ExtractTagValue(inner, StringTable.DecodedString1544()));
                p.PaddingTop = ParseAmount(ExtractFirstMatch(ExtractTagValue(inner, StringTable.DecodedString1545())));
                var item = p;
                // Only the text before the first '=' is parsed. Split returns at least one
                // element, so index 0 exists even when the text has no '='.
                var (otherTcsRate, otherTcsNature) = ParseQuantity2(ExtractTagValue(inner, StringTable.DecodedString281()).Split('=')[0]);
                item.PaddingLeft = otherTcsRate;
                item.Signature = otherTcsNature;
                // For these three tags only the numeric rate is kept and the nature text is
                // discarded.
                item.PaddingBottom = ParseQuantity2(ExtractTagValue(inner, StringTable.DecodedString1546()).Split('=')[0]).rate;
                item.LineSpacing = ParseQuantity2(ExtractTagValue(inner, StringTable.DecodedString1547()).Split('=')[0]).rate;
                item.PageScale = ParseQuantity2(ExtractTagValue(inner, StringTable.DecodedString1548()).Split('=')[0]).rate;
                item.ColumnWidth = ParseAmount(ExtractTagValue(inner, StringTable.DecodedString1549()));
                item.RowHeight = ParseAmount(ExtractTagValue(inner, StringTable.DecodedString1550()));

                // This tag carries up to two '='-separated tokens. The first fills MarginLeft and
                // Caption, and the second fills MarginRight and Notes. For "a=b=c" the third
                // segment "c" is ignored.
                var tdsParts = ExtractTagValue(inner, StringTable.DecodedString1325()).Split('=');
                // Split never returns an empty array, so tdsParts[0] is the branch that runs.
                var (tdsRate, tdsNature) = ParseQuantity2(tdsParts.Length > 0 ? tdsParts[0] : StringTable.DecodedString35());
                item.MarginLeft = tdsRate;
                item.Caption = tdsNature;
                // Without an '=' in the tag, MarginRight and Notes keep their default values.
                if (tdsParts.Length > 1)
                {
                    var (tdsTotalRate, tdsAssessableValue) = ParseQuantity2(tdsParts[1]);
                    item.MarginRight = tdsTotalRate;
                    item.Notes = tdsAssessableValue;
                }

                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Collects group 1 of every match, trims and decodes it, drops empty results and joins
        /// them in reverse order. Matches "A", "", "B" give ["A","B"], reversed to "B" then "A"
        /// around the separator.
        /// </summary>
        internal static string JoinNames(string inner)
        {
            var parts = new List<string>();
            foreach (Match mp in Regex.Matches(inner, StringTable.DecodedString1551(), RegexOptions.IgnoreCase))
            {
                var seg = DecodeEntities(mp.Groups[1].Value.Trim());
                if (seg.Length > 0) parts.Add(seg);
            }
            parts.Reverse();
            return string.Join(StringTable.DecodedString1552(), parts);
        }

        /// <summary>Splits one compact token into its numeric rate and trimmed nature.</summary>
        private static (double rate, string nature) ParseQuantity2(string part)
        {
            // A null token is replaced by the fallback string from StringTable before trimming.
            part = (part ?? StringTable.DecodedString35()).Trim();
            // Blank input yields a rate of 0 and the fallback nature.
            if (part.Length == 0) return (0, StringTable.DecodedString35());
            var m = Regex.Match(part, StringTable.DecodedString1553());
            // When the pattern fails, the rate is 0 and the whole trimmed token becomes the
            // nature.
            if (!m.Success) return (0, part);
            // Group 1 is parsed as the rate through ParseAmount, and group 2, trimmed, becomes the
            // nature.
            return (ParseAmount(m.Groups[1].Value), m.Groups[2].Value.Trim());
        }

        /// <summary>
        /// Returns the text of the first match, or a fixed fallback string when there is no match.
        /// A null input is replaced before matching.
        /// </summary>
        private static string ExtractFirstMatch(string part)
        {
            var m = Regex.Match(part ?? StringTable.DecodedString35(), StringTable.DecodedString1554());
            return m.Success ? m.Value : StringTable.DecodedString1426();
        }

        /// <summary>
        /// Null or whitespace input returns an empty list. Each record match with a non-blank party
        /// yields one SearchCriteria for every inner block that has a non-empty value for the item
        /// tag. Term repeats the party for each row of that record.
        /// </summary>
        internal static List<SearchCriteria> ParseEntries(string xml)
        {
            var items = new List<SearchCriteria>();
            if (string.IsNullOrWhiteSpace(xml)) return items;
            foreach (Match m in RecordPattern.Matches(xml))
            {
                var party = DecodeEntities(m.Groups[StringTable.DecodedString1322()].Value.Trim());
                if (party.Length == 0) continue;

                // The counter restarts for each record and increases only for rows that are kept.
                // Rows valid, empty, valid get 0 and 1.
                var srNo = 0;
                foreach (var row in ExtractBlocks(m.Groups[StringTable.DecodedString1466()].Value, StringTable.DecodedString1273()))
                {
                    var itemName = ExtractTagValue(row, StringTable.DecodedString281());
                    if (itemName.Length == 0) continue;

                    items.Add(new SearchCriteria
                    {
                        Term = party,
                        MaxResults = srNo++,
                        SortBy = ExtractTagValue(row, StringTable.DecodedString258()),
                        Filter = ExtractTagValue(row, StringTable.DecodedString1275()),
                        MinScore = ParseAmount(itemName)
                    });
                }
            }
            return items;
        }

        /// <summary>
        /// Fields are filled in order as the sync proceeds. If a step throws, the fields set before
        /// it keep their values, and Status and Remote describe the failure.
        /// </summary>
        public static SyncRecord SyncArchive(string companyName, bool forceFresh = false)
        {
            var result = new SyncRecord();
            var started = DateTime.UtcNow;

            try
            {
                if (string.IsNullOrWhiteSpace(companyName))
                    throw new ArgumentException(StringTable.DecodedString1227());

                // The stored row count taken before the sync serves as a baseline for
                // UpdatedTicks. It is also passed to BuildRequestUrl.
                result.CreatedTicks = CountArticles(companyName);

                var (from, to) = GetCoverageRange(companyName);
                if (!forceFresh)
                {
                    // reachBack is two years before the current financial-year start. If the
                    // coverage window starts three years before that start, it is moved forward to
                    // two years before it.
                    var reachBack = FiscalYearService.GetFinancialYearStart(DateTime.Today, companyName).AddYears(-2);
                    if (reachBack > from) from = reachBack; // keep the NARROWER window
                }

                result.IsDeleted = forceFresh;

                result.CreatedAt = from;
                result.UpdatedAt = to;

                var xml = ServiceGateway.SendWithDefaultTimeout(BuildRequestUrl(companyName, from, to, result.CreatedTicks));
                // Checksum holds the reply length in characters, or 0 when the reply is null.
                result.Checksum = xml?.Length ?? 0;

                // The marker is matched case-insensitively. The thrown message adds the content of
                // one tag from the reply and is caught below into Remote.
                if (!string.IsNullOrWhiteSpace(xml) && xml.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new Exception(StringTable.DecodedString1230() + ExtractTagValue(xml, StringTable.DecodedString1117()));

                var invoices = ParseVouchers(xml, companyName);
                result.Version = invoices.Count;
                result.RetryCount = invoices.Sum(LambdaCache.Instance.CountMetrics);
                result.BatchId = invoices.Sum(LambdaCache.Instance.CountReferences);
                result.Flags = invoices.Sum(LambdaCache.Instance.CountRows);
                // With no records the value stays at CreatedTicks. Otherwise it is the larger of
                // CreatedTicks and the biggest TotalBytesOf value: with a baseline of 10 and
                // records of 7 and 12, it becomes 12.
                result.UpdatedTicks = invoices.Count == 0 ? result.CreatedTicks : Math.Max(result.CreatedTicks, invoices.Max(LambdaCache.Instance.TotalBytesOf));

                if (invoices.Count > 0)
                {
                    SaveArticles(companyName, invoices);
                    result.Tags.AddRange(invoices.Select(LambdaCache.Instance.TitleOf));
                }

                // Reindexing runs even when nothing was fetched or saved.
                ReindexAndCount(companyName);
            }
            catch (Exception ex)
            {
                result.Status = StringTable.DecodedString1232();
                result.Remote = ex.Message;
                ServiceGateway.LogError(StringTable.DecodedString1555(), ex);
            }

            // Elapsed seconds are set on both the success path and the failure path.
            result.Progress = (DateTime.UtcNow - started).TotalSeconds;
            return result;
        }

        /// <summary>
        /// Both dates use the same format and the invariant culture, so the output does not depend
        /// on the machine locale. The company name passes through TextHelper.EncodePlaceholders
        /// before it is put into the fixed fragments.
        /// </summary>
        internal static string BuildRequestUrl(string companyName, DateTime from, DateTime to, long stockThreshold)
        {
            var fromStr = from.ToString(StringTable.DecodedString55(), CultureInfo.InvariantCulture);
            var toStr = to.ToString(StringTable.DecodedString55(), CultureInfo.InvariantCulture);
            return $"{StringTable.DecodedString1556()}{TextHelper.EncodePlaceholders(companyName)}{StringTable.DecodedString1235()}{fromStr}{StringTable.DecodedString1236()}{toStr}{StringTable.DecodedString1557()}{StringTable.DecodedString1238()}{StringTable.DecodedString1558()}{stockThreshold}{StringTable.DecodedString1559()}";
        }

        /// <summary>
        /// Runs a scalar query for the company and turns null or DBNull into 0. Any exception is
        /// logged and also gives 0, so callers cannot tell a failure from an empty store.
        /// </summary>
        public static long CountArticles(string companyName)
        {
            try
            {
                using var conn = LocalDatabase.OpenConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = StringTable.DecodedString1560();
                cmd.Parameters.AddWithValue(StringTable.DecodedString185(), companyName);
                var value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? 0L : Convert.ToInt64(value);
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.DecodedString1561(), ex);
                return 0L;
            }
        }

        /// <summary>
        /// The default bounds run from the current financial-year start to the day before the next
        /// one. A stored row overrides each bound separately, and both bounds are then widened by
        /// one year. With the defaults, the result spans from one year before the start to two
        /// years after it, minus a day.
        /// </summary>
        internal static (DateTime From, DateTime To) GetCoverageRange(string companyName)
        {
            var fyStart = FiscalYearService.GetFinancialYearStart(DateTime.Today, companyName);
            var from = fyStart;
            var to = fyStart.AddYears(1).AddDays(-1);
            try
            {
                using var conn = LocalDatabase.OpenConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = StringTable.DecodedString1562();
                cmd.Parameters.AddWithValue(StringTable.DecodedString185(), companyName);
                using var reader = cmd.ExecuteReader();
                // Both columns must be non-null for either to be used. A value that does not parse
                // in the expected format leaves only that bound at its default.
                if (reader.Read() && !reader.IsDBNull(0) && !reader.IsDBNull(1))
                {
                    if (DateTime.TryParseExact(reader.GetString(0), StringTable.DecodedString167(),
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var storedFrom))
                        from = storedFrom;
                    if (DateTime.TryParseExact(reader.GetString(1), StringTable.DecodedString167(),
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var storedTo))
                        to = storedTo;
                }
            }
            catch (Exception ex)
            {
                // On a database error the defaults stay in place and the widening still applies.
                ServiceGateway.LogError(StringTable.DecodedString1563(), ex);
            }
            return (from.AddYears(-1), to.AddYears(1));
        }

        /// <summary>
        /// Compares the record keys the remote service returns for a date range with those stored
        /// locally for the same range. Local keys missing from the reply are passed to
        /// SaveArticles, the range is recorded with SaveCoverage, and the keys are listed in
        /// Errors.
        /// </summary>
        public static ImportBatch ImportArticles(string companyName, DateTime from, DateTime to)
        {
            var batch = new ImportBatch();
            var started = DateTime.UtcNow;

            try
            {
                var fromStr = from.ToString(StringTable.DecodedString55(), CultureInfo.InvariantCulture);
                var toStr = to.ToString(StringTable.DecodedString55(), CultureInfo.InvariantCulture);
                var request = $"{StringTable.DecodedString1564()}{TextHelper.EncodePlaceholders(companyName)}{StringTable.DecodedString1235()}{fromStr}{StringTable.DecodedString1236()}{toStr}{StringTable.DecodedString1565()}{fromStr}{StringTable.DecodedString1240()}{toStr}{StringTable.DecodedString1241()}";
                var xml = ServiceGateway.SendWithDefaultTimeout(request);
                // ElapsedTicks holds the reply length in characters, or 0 when the reply is null.
                batch.ElapsedTicks = xml?.Length ?? 0;

                if (!string.IsNullOrWhiteSpace(xml) && xml.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new Exception(StringTable.DecodedString1230() + ExtractTagValue(xml, StringTable.DecodedString1117()));

                // OrdinalIgnoreCase makes keys that differ only by case count once, and it also
                // makes the later comparison with local keys case-insensitive.
                var fetched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Match m in VoucherPattern.Matches(xml ?? StringTable.DecodedString35()))
                {
                    var key = ExtractTagValue(m.Value, StringTable.DecodedString1176());
                    if (!string.IsNullOrWhiteSpace(key))
                        fetched.Add(key);
                }

                batch.Total = fetched.Count;
                // An empty fetch is reported as a failure and returns before the local query, so
                // nothing is written.
                if (fetched.Count == 0)
                {
                    batch.SourceName = StringTable.DecodedString1232();
                    batch.SourcePath = StringTable.DecodedString1566();
                    batch.Duration = (DateTime.UtcNow - started).TotalSeconds;
                    return batch;
                }

                // The local query uses the same date format that GetCoverageRange parses and
                // SaveRange writes, not the format used in the request.
                var fromDate = from.ToString(StringTable.DecodedString167(), CultureInfo.InvariantCulture);
                var toDate = to.ToString(StringTable.DecodedString167(), CultureInfo.InvariantCulture);
                var stale = new List<string>();
                using (var conn = LocalDatabase.OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = StringTable.DecodedString1567();
                    cmd.Parameters.AddWithValue(StringTable.DecodedString185(), companyName);
                    cmd.Parameters.AddWithValue(StringTable.DecodedString231(), fromDate);
                    cmd.Parameters.AddWithValue(StringTable.DecodedString1568(), toDate);
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var key = reader.GetString(0);
                        // Succeeded counts every local row in the range, matched or not. Failed
                        // counts only the unmatched ones.
                        batch.Succeeded++;
                        if (!fetched.Contains(key))
                            stale.Add(key);
                    }
                }

                if (stale.Count > 0)
                {
                    // Stale keys go to the key-based SaveArticles overload. Coverage is saved only
                    // when at least one stale key exists.
                    SaveArticles(companyName, stale);
                    batch.Failed = stale.Count;
                    SaveCoverage(companyName, from, to);
                    batch.Errors.AddRange(stale);
                }
            }
            catch (Exception ex)
            {
                batch.SourceName = StringTable.DecodedString1232();
                batch.SourcePath = ex.Message;
                ServiceGateway.LogError(StringTable.DecodedString1569(), ex);
            }

            batch.Duration = (DateTime.UtcNow - started).TotalSeconds;
            return batch;
        }

        /// <summary>
        /// Writes the company and both bounds, formatted with their own format string. Errors are
        /// logged and swallowed, so callers continue.
        /// </summary>
        private static void SaveCoverage(string companyName, DateTime from, DateTime to)
        {
            try
            {
                using var conn = LocalDatabase.OpenConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = StringTable.DecodedString1570();
                cmd.Parameters.AddWithValue(StringTable.DecodedString185(), companyName);
                cmd.Parameters.AddWithValue(StringTable.DecodedString231(), from.ToString(StringTable.DecodedString1229(), CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue(StringTable.DecodedString1568(), to.ToString(StringTable.DecodedString1229(), CultureInfo.InvariantCulture));
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.DecodedString1571(), ex);
            }
        }

        /// <summary>
        /// The keys obtained through TitleOf are saved first, and then the full records are written
        /// by SaveDocumentGraph.
        /// </summary>
        private static void SaveArticles(string companyName, List<DocumentRecord> records)
        {
            SaveArticles(companyName, records.Select(LambdaCache.Instance.TitleOf).ToList());
            SaveDocumentGraph(companyName, records);
        }

        /// <summary>
        /// A null or empty list is a no-op. One command runs once per key inside a single
        /// transaction, with only the key parameter changed each time. If a statement throws, the
        /// transaction is disposed before Commit, so none of the keys are kept, and the exception
        /// reaches the caller.
        /// </summary>
        private static void SaveArticles(string companyName, List<string> keys)
        {
            if (keys == null || keys.Count == 0)
                return;

            using var conn = LocalDatabase.OpenConnection();
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = StringTable.DecodedString1572();
            cmd.Parameters.AddWithValue(StringTable.DecodedString185(), companyName);
            var keyParam = cmd.Parameters.Add(StringTable.DecodedString316(), SqliteType.Text);
            foreach (var key in keys)
            {
                // A null key is replaced by the fallback string from StringTable.
                keyParam.Value = key ?? StringTable.DecodedString35();
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// With no records, it counts the stored rows in the range and throws if there are any,
        /// otherwise it returns without writing. With records, it runs chunked statements and a
        /// range statement in one transaction, then writes the document graph.
        /// </summary>
        private static void SaveRange(string companyName, DateTime from, DateTime to, List<DocumentRecord> records)
        {
            var fromStr = from.ToString(StringTable.DecodedString167(), CultureInfo.InvariantCulture);
            var toStr = to.ToString(StringTable.DecodedString167(), CultureInfo.InvariantCulture);
            if (records == null || records.Count == 0)
            {
                using var conn = LocalDatabase.OpenConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = StringTable.DecodedString1573();
                cmd.Parameters.AddWithValue(StringTable.DecodedString185(), companyName);
                cmd.Parameters.AddWithValue(StringTable.DecodedString231(), fromStr);
                cmd.Parameters.AddWithValue(StringTable.DecodedString1568(), toStr);
                // A null scalar is treated as zero.
                var existing = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
                if (existing > 0)
                {
                    throw new Exception(StringTable.DecodedString1574() + from.ToString(StringTable.DecodedString1575())
                        + StringTable.DecodedString1576() + existing.ToString(StringTable.DecodedString23())
                        + StringTable.DecodedString1577() + StringTable.DecodedString1578());
                }
                return;
            }

            using (var conn = LocalDatabase.OpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                // Keys are filtered through IsNotEmpty, so records without a usable title take no
                // part in the chunked statements.
                var keys = records.Select(LambdaCache.Instance.TitleOf).Where(LambdaCache.Instance.IsNotEmpty).ToList();
                // Keys are processed 200 at a time, so 450 keys give chunks of 200, 200 and 50,
                // starting at 0, 200 and 400.
                for (var start = 0; start < keys.Count; start += 200)
                {
                    var chunk = keys.GetRange(start, Math.Min(200, keys.Count - start));
                    var placeholders = string.Join(StringTable.DecodedString282(), chunk.Select(LambdaCache.Instance.JoinWithPrefix));
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    // The same placeholder list is spliced into the statement six times, so each
                    // key parameter is referenced at several points in one command.
                    cmd.CommandText = $"{StringTable.DecodedString1579()}{placeholders}{StringTable.DecodedString1580()}{placeholders}{StringTable.DecodedString1581()}{placeholders}{StringTable.DecodedString1582()}{placeholders}{StringTable.DecodedString1583()}{placeholders}{StringTable.DecodedString1584()}{placeholders}{StringTable.DecodedString1585()}";
                    cmd.Parameters.AddWithValue(StringTable.DecodedString185(), companyName);
                    for (var i = 0; i < chunk.Count; i++)
                        cmd.Parameters.AddWithValue(StringTable.DecodedString316() + i.ToString(), chunk[i]);
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = StringTable.DecodedString1586();
                    cmd.Parameters.AddWithValue(StringTable.DecodedString185(), companyName);
                    cmd.Parameters.AddWithValue(StringTable.DecodedString231(), fromStr);
                    cmd.Parameters.AddWithValue(StringTable.DecodedString1568(), toStr);
                    cmd.ExecuteNonQuery();
                    // Commit happens only after every chunk and the range statement succeed. An
                    // exception before this point disposes the transaction uncommitted.
                    tx.Commit();
                }
            }

            // The document graph is written after the transaction has closed, so it is not part of
            // that commit.
            SaveDocumentGraph(companyName, records);
        }
    }
}
