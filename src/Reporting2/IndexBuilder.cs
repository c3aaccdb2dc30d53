/*
 * Builds a gzip-compressed SQLite snapshot of one data file's rows and reports four progress
 * steps; it can also locate a snapshot already on disk. BuildIndex runs the whole pipeline in a
 * fixed order: ExportSqlite copies the listed tables into a temporary database, WriteMetadata
 * stores key/value details gathered by CollectMetadata, index and finalize statements run, the
 * file is renamed, and CompressFile writes the .gz copy. The temporary, renamed and compressed
 * files are removed before a run and again on any failure, so a failed run leaves none of them
 * behind. FindIndexFile rebuilds the file name the same way, from an optional prefix and Slugify,
 * to look up an earlier snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Microsoft.Data.Sqlite;
using Reconciliation;
using WebHost;
using Messages = Resources.Messages;

namespace Reporting2
{
    public static class IndexBuilder
    {
        public const int SchemaVersion = 4;
        /// <summary>
        /// Written into the snapshot's metadata by CollectMetadata as the format version entry.
        /// </summary>
        public const int FormatVersion = 6;

        /// <summary>
        /// Returns sizes, row counts and the .gz path on success. Any exception, including
        /// cancellation, first deletes all three working files and is then rethrown unchanged.
        /// </summary>
        public static IndexResult BuildIndex(string filePath, IProgress<TaskModels.ProgressReport>? progress = null, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("Tally data file path is required.", nameof(filePath));
            }

            DateTime started = DateTime.UtcNow;
            IndexResult result = new IndexResult();
            // The export folder sits beside the main store's database, with a fixed fallback when
            // that path has no directory part.
            var desktopDir = Path.Combine(Path.GetDirectoryName(SqliteStore.DatabasePath) ?? @"C:\Tally.ERP9\Data", Messages.ExportFolderName);
            Directory.CreateDirectory(desktopDir);

            string savedNick = string.Empty;
            // The prefix is the license serial only when one is found and passes IsValidSerial.
            // Any failure here is logged and leaves the prefix empty, so the export still runs
            // without it.
            try { var c = LicenseCheck.CheckLicense(); if (c != null && LicenseCheck.IsValidSerial(c.SerialNumber)) savedNick = c.SerialNumber.Trim(); } catch (Exception ex) { PageFetcher.LogError("tally.portable-export.nickname-read-failed", ex); }
            result.Prefix = savedNick;
            string tallyCompanyName = CacheStore.RebuildIndex(filePath);
            // A non-empty company name is only written to the log here. It is not used in the file
            // name.
            if (tallyCompanyName.Length > 0) { PageFetcher.LogError("tally.portable-export.detected-company-name", new Exception(tallyCompanyName)); }
            // With a prefix the base name is prefix, Separator, then the slug of the data file
            // path; without one it is the slug alone. FindIndexFile tries these same two forms.
            string baseName = (savedNick.Length > 0 ? savedNick + Messages.Separator : string.Empty) + Slugify(filePath);
            string sqlitePath = Path.Combine(desktopDir, baseName + Messages.SnapshotFileSuffix);
            string gzipPath = sqlitePath + Messages.GzipExtension;
            string movePath = sqlitePath + Messages.TempExtension;
            // Leftovers from an earlier run are deleted first. File.Move later throws if its
            // destination already exists.
            foreach (var p in new[] { movePath, sqlitePath, gzipPath })
                if (File.Exists(p)) File.Delete(p);
            try
            {
                Report(progress, 1, Messages.ExportProgressSqlite, filePath);
                // All building happens in movePath. It is renamed to sqlitePath only after
                // indexing and finalizing, so sqlitePath exists only for a fully built database.
                result.RowCount = ExportSqlite(filePath, movePath, result.TableCounts, cancellationToken);
                int total;
                // TryGetValue leaves total at 0 when the voucher table has no entry. ExportSqlite
                // stores -1 when it finds no such table, and both cases count as empty here.
                result.TableCounts.TryGetValue(Messages.TableVoucher, out total);
                // An empty voucher table is accepted only when the cache already holds an entry
                // for this data file; otherwise the export is abandoned.
                if (total <= 0 && !CacheStore.HasCachedEntry(filePath))
                {
                    throw new InvalidOperationException(Messages.ErrorTallySnapshotEmptyPrefix + filePath + Messages.ErrorNoVouchersSuffix);
                }
                // Must run after ExportSqlite, because the metadata includes RowCount and the
                // per-table counts that the copy fills in.
                WriteMetadata(movePath, filePath, savedNick, result);

                Report(progress, 2, Messages.ExportProgressIndex, result.RowCount.ToString(Messages.CountFormat) + Messages.RowsSuffix);
                using (SqliteConnection sqlite = Open(movePath))
                {
                    // The token is checked between index statements, so a single statement always
                    // runs to completion.
                    foreach (string statement in IndexStatements)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        SqlMasterTableDml(sqlite, statement);
                    }
                }

                Report(progress, 3, Messages.ExportProgressOptimize, null);
                using (SqliteConnection sqlite = Open(movePath))
                {
                    SqlMasterTableDml(sqlite, Messages.FinalizeSql1);
                    SqlMasterTableDml(sqlite, Messages.FinalizeSql2);
                    SqlMasterTableDml(sqlite, Messages.FinalizeSql3);
                }
                // Both connections above are disposed by their using blocks before the file is
                // renamed.
                File.Move(movePath, sqlitePath);
                result.DatabaseSize = new FileInfo(sqlitePath).Length;

                Report(progress, 4, Messages.ExportProgressGzip, SizeFormat.Format(result.DatabaseSize) ?? string.Empty);
                CompressFile(sqlitePath, gzipPath, cancellationToken);
                result.CompressedSize = new FileInfo(gzipPath).Length;
                // The uncompressed file is no longer needed once the .gz exists. A failed delete
                // is only logged and the result is still returned.
                try { File.Delete(sqlitePath); } catch (Exception ex) { PageFetcher.LogError("tally.portable-export.cleanup-sqlite-move-failed", ex); }

                result.OutputPath = gzipPath;
                result.ElapsedSeconds = (DateTime.UtcNow - started).TotalSeconds;
                return result;
            }
            catch
            {
                // Cleanup errors are swallowed so that the original exception reaches the caller.
                foreach (var p in new[] { movePath, sqlitePath, gzipPath })
                {
                    try { if (File.Exists(p)) File.Delete(p); } catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// Creates the output database, runs the schema statement with the main store's path as a
        /// parameter, then copies each table in TableNames in order. Returns the sum of inserted
        /// rows over all copied tables; skipped tables add nothing.
        /// </summary>
        private static int ExportSqlite(string inputPath, string outputPath, Dictionary<string, int> counts, CancellationToken cancellationToken)
        {
            int total = 0;
            using (var sqlite = Open(outputPath))
            {
                using (var command = sqlite.CreateCommand())
                {
                    command.CommandText = Messages.ExportSchemaBaseTableDDL;
                    command.Parameters.AddWithValue(Messages.ParamSchema, SqliteStore.DatabasePath);
                    command.ExecuteNonQuery();
                }
                for (int i = 0; i < TableNames.Length; i++)
                {
                    string masterTable = TableNames[i];
                    cancellationToken.ThrowIfCancellationRequested();
                    // The scalar is used as a string. A null, DBNull or non-string result becomes
                    // null and counts as a missing table.
                    var existMaster = ReadValue(sqlite, Messages.MasterTableSql, new ValueTuple<string, object>(Messages.ParamMasterTable, masterTable)) as string;
                    if (string.IsNullOrWhiteSpace(existMaster))
                    {
                        // -1 marks a table that was not found. CollectMetadata skips negative
                        // counts, so such tables get no count entry.
                        counts[masterTable] = -1;
                        continue;
                    }
                    // The text read back is executed as SQL on the output connection before rows
                    // are inserted into that table.
                    SqlMasterTableDml(sqlite, existMaster);
                    // Tables that have the input-path column get the filtered insert, bound to the
                    // path of the data file being exported. Other tables are copied without a
                    // filter.
                    bool hasInputPath = isOtherExtendTable(sqlite, masterTable);
                    using (var insert = sqlite.CreateCommand())
                    {
                        insert.CommandText = hasInputPath ? Messages.InsertPrefix + masterTable + Messages.InsertMid + masterTable + Messages.InsertFilterSuffix
                            : Messages.InsertPrefix + masterTable + Messages.InsertMid + masterTable;
                        if (hasInputPath)
                        {
                            insert.Parameters.AddWithValue(Messages.ParamInputPath, inputPath);
                        }
                        // The affected-row count of the insert is both the table's recorded count
                        // and its share of the returned total.
                        int affected = insert.ExecuteNonQuery();
                        counts[masterTable] = affected;
                        total += affected;
                    }
                }
                // These two statements run once, after every table has been copied.
                SqlMasterTableDml(sqlite, Messages.PostCopySql1);
                SqlMasterTableDml(sqlite, Messages.PostCopySql2);
                return total;
            }
        }

        private static bool isOtherExtendTable(SqliteConnection sqlite, string masterTable)
        {
            using (var pragma = sqlite.CreateCommand())
            {
                pragma.CommandText = Messages.PragmaTableInfoPrefix + masterTable + Messages.PragmaTableInfoSuffix;
                using (var rows = pragma.ExecuteReader())
                {
                    while (rows.Read())
                    {
                        if (string.Equals(rows[Messages.ColumnName]?.ToString(), Messages.InputPathColumn, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Opens the database at dbPath, creates the metadata table, then inserts each pair from
        /// CollectMetadata with its own parameterized command. A null value is stored as an empty
        /// string.
        /// </summary>
        private static void WriteMetadata(string dbPath, string inputPath, string prefix, IndexResult result)
        {
            using (SqliteConnection sqlite = Open(dbPath))
            {
                SqlMasterTableDml(sqlite, Messages.MetadataTableDDL);
                foreach (var tuple in CollectMetadata(inputPath, prefix, result.RowCount, result.TableCounts))
                {
                    string key = tuple.Item1;
                    string value = tuple.Item2;
                    using (var insert = sqlite.CreateCommand())
                    {
                        insert.CommandText = Messages.MetadataInsert;
                        insert.Parameters.AddWithValue(Messages.ParamKey, key);
                        insert.Parameters.AddWithValue(Messages.ParamValue, value ?? string.Empty);
                        insert.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Gathers the metadata pairs in a fixed order. Most values are read from the main store
        /// via SqliteStore, not from the snapshot being built. Optional groups, such as header
        /// names, company rows and voucher dates, are omitted entirely when their source yields
        /// nothing.
        /// </summary>
        internal static List<ValueTuple<string, string>> CollectMetadata(
            string inputPath, string prefix, int rowCount,
            IDictionary<string, int> counts)
        {
            MetadataBuffer pairs;
            pairs.Entries = new List<ValueTuple<string, string>>();
            AddEntry(Messages.MetadataFormatVersionKey, FormatVersion.ToString(CultureInfo.InvariantCulture), ref pairs);
            AddEntry(Messages.MetadataPrefixKey, prefix, ref pairs);
            AddEntry(Messages.SourceName, inputPath, ref pairs);
            AddEntry(Messages.MetadataExportTimeKey, DateTime.UtcNow.ToString(Messages.DateTimeFormat, CultureInfo.InvariantCulture), ref pairs);
            AddEntry(Messages.MetadataAppVersionKey, AppInfo.Version ?? string.Empty, ref pairs);
            AddEntry(Messages.MetadataRowCountKey, rowCount.ToString(CultureInfo.InvariantCulture), ref pairs);
            AddEntry(Messages.MetadataBillRefModeKey, Messages.NoText, ref pairs);
            AddEntry(Messages.MetadataCachedKey, CacheStore.HasCachedData(inputPath) ? Messages.YesText : Messages.NoText, ref pairs);
            // Each header name is looked up separately. A lookup that throws or returns an empty
            // name adds no entry, and its key uses the lower-cased header name after
            // MetadataHeaderPrefix.
            foreach (var h in new[] { Messages.VoucherHeader, Messages.LedgerHeader, Messages.ItemHeader })
            {
                string headerValue = string.Empty;
                try
                { headerValue = VoucherLookup.ResolveDefaultName(h, inputPath); }
                catch { headerValue = string.Empty; }
                if (headerValue.Length > 0) AddEntry(Messages.MetadataHeaderPrefix + h.ToLowerInvariant(), headerValue, ref pairs);
            }
            AddEntry(Messages.ExportInfoSnapshotMethod, Messages.SnapshotMethodDirect, ref pairs);
            using (var c = SqliteStore.OpenConnection())
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = Messages.MetadataDebitCreditCountSql;
                    cmd.Parameters.AddWithValue(Messages.ParamInputPath, inputPath);
                    object? scalarValue = cmd.ExecuteScalar();
                    // The count is added only when the scalar comes back as a long. Null or any
                    // other type leaves the key out.
                    if (scalarValue is long dci)
                    {
                        AddEntry(Messages.MetadataDebitCreditCountKey, dci.ToString(CultureInfo.InvariantCulture), ref pairs);
                    }
                }
            }
            using (var c = SqliteStore.OpenConnection())
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = Messages.MetadataCompanyRowSql;
                    cmd.Parameters.AddWithValue(Messages.ParamInputPath, inputPath);
                    // Only the first row is read. With no row, none of the seven company keys are
                    // written. The reader sits in a struct so it can be passed by ref to the read
                    // helpers, and finally disposes it even if a read throws.
                    ReaderHolder row; row.Reader = cmd.ExecuteReader();
                    try
                    {
                        if (row.Reader.Read())
                        {
                            AddEntry(Messages.MetadataCompanyStartDateKey, readStringText(0, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyEndDateKey, readStringText(1, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyYearStartDateKey, readStringText(2, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyYearEndDateKey, readStringText(3, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyIsGstAppKey, readRegisterFlag(4, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyIsPayRoleAppKey, readRegisterFlag(5, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyIsInventoryAppKey, readRegisterFlag(6, ref row), ref pairs);
                        }
                    }
                    finally
                    {
                        if (row.Reader != null) row.Reader.Dispose();
                    }
                }
            }
            using (var c = SqliteStore.OpenConnection())
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = Messages.MetadataCompanyLedgerRowSql;
                    cmd.Parameters.AddWithValue(Messages.ParamInputPath, inputPath);
                    // Same pattern as the company row: columns 0 to 12 of the first row map to
                    // thirteen keys, and a NULL column is stored as an empty string.
                    ItemReaderHolder row; row.Reader = cmd.ExecuteReader();
                    try
                    {
                        if (row.Reader.Read())
                        {
                            AddEntry(Messages.MetadataCompanyAddrKey, readStringText(0, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyStateKey, readStringText(1, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyPincodeKey, readStringText(2, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyGstinKey, readStringText(3, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyEmailKey, readStringText(4, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyPhoneKey, readStringText(5, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyPanKey, readStringText(6, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyField8Key, readStringText(7, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyField9Key, readStringText(8, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyField10Key, readStringText(9, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyField11Key, readStringText(10, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyField12Key, readStringText(11, ref row), ref pairs);
                            AddEntry(Messages.MetadataCompanyField13Key, readStringText(12, ref row), ref pairs);
                        }
                    }
                    finally
                    {
                        if (row.Reader != null) row.Reader.Dispose();
                    }
                }
            }
            // Each date is added only when the lookup returns a value, so one bound can appear
            // without the other.
            DateTime? minVDate = DataRefresher.getMinVoucherDate(inputPath);
            if (minVDate.HasValue)
            {
                AddEntry(Messages.MetadataMinVoucherDateKey, minVDate.Value.ToString(Messages.MetadataDateFormat, CultureInfo.InvariantCulture), ref pairs);
            }
            DateTime? maxVDate = DataRefresher.getMaxVoucherDate(inputPath);
            if (maxVDate.HasValue)
            {
                AddEntry(Messages.MetadataMaxVoucherDateKey, maxVDate.Value.ToString(Messages.MetadataDateFormat, CultureInfo.InvariantCulture), ref pairs);
            }
            // Keys are MetadataTableCountPrefix plus the table name. For example, a count of 120
            // for a table becomes that key with the text "120", while a -1 entry is skipped.
            foreach (KeyValuePair<string, int> kvp in counts)
            {
                if (kvp.Value < 0) continue;
                string metaKey = Messages.MetadataTableCountPrefix + kvp.Key;
                AddEntry(metaKey, kvp.Value.ToString(CultureInfo.InvariantCulture), ref pairs);
            }
            return pairs.Entries;
        }

        /// <summary>
        /// Streams the file into gzip in 1 MiB chunks and checks for cancellation before each chunk
        /// is written. A cancelled run leaves a partial .gz, which BuildIndex's catch deletes.
        /// </summary>
        private static void CompressFile(string inputPath, string outputPath, CancellationToken cancellationToken)
        {
            using (FileStream sqlite = File.OpenRead(inputPath))
            {
                using (FileStream gzItem = File.Create(outputPath))
                {
                    using (var gzip = new GZipStream(gzItem, CompressionLevel.Optimal))
                    {
                        byte[] buffer = new byte[1048576];
                        int read;
                        while ((read = sqlite.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            gzip.Write(buffer, 0, read);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The connection string is Messages.ConnectionPrefix, the path, then
        /// Messages.ConnectionSuffix. The connection comes back already open, and the caller must
        /// dispose it.
        /// </summary>
        private static SqliteConnection Open(string dbPath)
        {
            var sqlite = new SqliteConnection(Messages.ConnectionPrefix + dbPath + Messages.ConnectionSuffix);
            sqlite.Open();
            return sqlite;
        }

        /// <summary>
        /// Runs one statement with no parameters and discards any result.
        /// </summary>
        private static void SqlMasterTableDml(SqliteConnection sqlite, string sql)
        {
            using (var command = sqlite.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Binds each (name, value) pair as a parameter and returns the first column of the first
        /// row, or null when there are no rows.
        /// </summary>
        private static object ReadValue(SqliteConnection sqlite, string sql, params ValueTuple<string, object>[] args)
        {
            using (var command = sqlite.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var item in args)
                {
                    command.Parameters.AddWithValue(item.Item1, item.Item2);
                }
                return command.ExecuteScalar();
            }
        }

        private static void Report(IProgress<TaskModels.ProgressReport>? progress, int step, string status, string? message)
        {
            // Total is fixed at 4 to match the four Report calls in BuildIndex. Status carries the
            // step text and message the optional detail.
            if (progress != null) progress.Report(new TaskModels.ProgressReport { Current = step, Total = 4, Message = status, Detail = message });
        }

        /// <summary>
        /// Each letter or digit is lower-cased and every other character becomes '-'; for example
        /// "Ab 1." maps to "ab-1-" before collapsing. Replacement then repeats until no DoubleDash
        /// remains, and leading or trailing dashes are trimmed. An empty result falls back to
        /// Messages.SourceName, so null or blank input still yields a name.
        /// </summary>
        internal static string Slugify(string value)
        {
            var chars = new List<char>();
            foreach (char c in (value ?? string.Empty).Trim())
            {
                chars.Add(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-');
            }
            string slug = new string(chars.ToArray());
            while (slug.Contains(Messages.DoubleDash)) slug = slug.Replace(Messages.DoubleDash, Messages.Separator);
            slug = slug.Trim('-');
            return string.IsNullOrEmpty(slug) ? Messages.SourceName : slug;
        }

        /// <summary>
        /// Returns null for a blank path or when no candidate exists. The prefixed name is tried
        /// before the bare slug, so a match on the prefixed name wins.
        /// </summary>
        public static FileInfo? FindIndexFile(string filePath, string? companyName = null)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return null;
            string tallyDataDir = Path.Combine(Path.GetDirectoryName(SqliteStore.DatabasePath) ?? @"C:\Tally.ERP9\Data", Messages.ExportFolderName);
            foreach (string? candidateName in new[]
            {
                string.IsNullOrWhiteSpace(companyName) ? null : companyName + Messages.Separator + Slugify(filePath), Slugify(filePath)
            })
            {
                if (candidateName == null) continue;
                var fi = new FileInfo(Path.Combine(tallyDataDir, candidateName + Messages.SnapshotFileSuffixGz));
                if (fi.Exists) return fi;
            }
            return null;
        }

        /// <summary>
        /// The export copies these tables in this order. The first entry is the voucher table whose
        /// count decides whether BuildIndex treats the export as empty.
        /// </summary>
        internal static readonly string[] TableNames =
        {
            Messages.TableVoucher, Messages.TableName02, Messages.TableName03, Messages.TableName04,
            Messages.TableName05, Messages.TableName06, Messages.TableName07, Messages.TableName08,
            Messages.TableName09, Messages.TableName10, Messages.TableName11, Messages.TableName12,
            Messages.TableName13, Messages.TableName14, Messages.TableName15, Messages.TableName16
        };

        /// <summary>
        /// Run in order on the copied database during step 2 of BuildIndex.
        /// </summary>
        private static readonly string[] IndexStatements =
        {
            Messages.IndexSql1, Messages.IndexSql2, Messages.IndexSql3, Messages.IndexSql4,
            Messages.IndexSql5, Messages.IndexSql6, Messages.IndexSql7, Messages.IndexSql8
        };

        /// <summary>
        /// Every value is stored non-null, so WriteMetadata's null check never sees a null from
        /// this path.
        /// </summary>
        private static void AddEntry(string key, string value, ref MetadataBuffer pairs)
        {
            pairs.Entries.Add((key, value ?? string.Empty));
        }

        /// <summary>
        /// The two readStringText overloads differ only in holder type. Both return an empty string
        /// for a NULL column.
        /// </summary>
        private static string readStringText(int i, ref ReaderHolder row) => row.Reader.IsDBNull(i) ? string.Empty : row.Reader.GetString(i);
        private static string readRegisterFlag(int i, ref ReaderHolder row) => row.Reader.IsDBNull(i) || row.Reader.GetInt64(i) == 0 ? Messages.YesText : Messages.NoText;
        private static string readStringText(int i, ref ItemReaderHolder row) => row.Reader.IsDBNull(i) ? string.Empty : row.Reader.GetString(i);

        /// <summary>
        /// Filled in stages by BuildIndex. OutputPath and the sizes are set only on success, and
        /// the sizes are file lengths in bytes.
        /// </summary>
        public class IndexResult
        {
            public string? OutputPath { get; set; }
            public string? Prefix { get; set; }
            public long DatabaseSize { get; set; }
            public long CompressedSize { get; set; }
            public int RowCount { get; set; }
            public double ElapsedSeconds { get; set; }
            /// <summary>
            /// Get-only, so ExportSqlite fills this same dictionary in place. A value of -1 means
            /// the table was not found.
            /// </summary>
            public Dictionary<string, int> TableCounts { get; } = new Dictionary<string, int>();

            public string Describe
            {
                get
                {
                    // Joins the row count, the compressed and uncompressed sizes and the elapsed
                    // seconds with fixed text pieces. The counts and seconds use the format
                    // strings from Messages.
                    return RowCount.ToString(Messages.CountFormat) + Messages.DescribeTablesText
                        + SizeFormat.Format(CompressedSize) + Messages.DescribeCompressedText + Messages.DescribeFromText
                        + SizeFormat.Format(DatabaseSize) + Messages.DescribeDatabaseText
                        + ElapsedSeconds.ToString(Messages.SecondsFormat()) + Messages.DescribeSecondsText;
                }
            }
        }

        /// <summary>
        /// Wraps a reader so it can be passed by ref to the column helpers. CollectMetadata
        /// disposes it.
        /// </summary>
        private struct ReaderHolder
        {
            public SqliteDataReader Reader;
        }

        /// <summary>
        /// Holds the growing pair list. AddEntry takes it by ref and appends to the shared list.
        /// </summary>
        private struct MetadataBuffer
        {
            public List<ValueTuple<string, string>> Entries;
        }

        private struct ItemReaderHolder
        {
            public SqliteDataReader Reader;
        }
    }
}
