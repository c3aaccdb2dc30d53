/*
 * Builds a gzip-compressed SQLite snapshot of one company's data from the local database, along
 * with metadata, and finds such packages again later. Build drives the flow. It deletes old
 * outputs, has CopyTables fill a temporary database, calls WriteMetadata, runs the index and
 * finishing statements, renames the temporary file, and then has Compress write the package.
 * Outputs go in a subfolder next to the local database. Files are named from an optional numeric
 * serial and the slug of the company name. Four progress reports mark the stages, and any failure
 * deletes all three working files before the exception is rethrown.
 */
using System.Globalization;
using System.IO.Compression;
using App.Accounting;
using App.Strings;
using Ledger;
using Microsoft.Data.Sqlite;

namespace Allocation;

public static class DatabasePackager
{
    /// <summary>
    /// Matches the Total value that Report sends with every progress report.
    /// </summary>
    public const int ReportStepTotal = 4;
    /// <summary>
    /// WriteMetadata stores this same number as a literal 6, so the two must be changed together.
    /// </summary>
    public const int SchemaVersion = 6;

    /// <summary>
    /// Holds 14 table names, which CopyTables copies in this order. Build checks the copied row
    /// count of the first entry to decide whether the package has any data.
    /// </summary>
    private static readonly string[] TableNames = new[]
    {
        StringTable.py(), StringTable.nc(), StringTable.pZ(), StringTable.pz(), StringTable.Qb(), StringTable.SY(), StringTable.Sy(), StringTable.SZ(), StringTable.Sz(), StringTable.QA(), StringTable.sA(), StringTable.sa(), StringTable.sB(), StringTable.sb()
    };
    /// <summary>
    /// Holds eight statements that Build runs in order during step 2, after data and metadata are
    /// in place.
    /// </summary>
    private static readonly string[] IndexStatements = new[]
    {
        StringTable.sC(), StringTable.sc(), StringTable.sD(), StringTable.sd(), StringTable.sE(), StringTable.se(), StringTable.sF(), StringTable.sf()
    };

    /// <summary>
    /// Returns the finished result with the package path, or throws after deleting partial files.
    /// Cancellation is checked between tables, index statements and compression buffers.
    /// </summary>
    public static PackageResult Build(string companyName, IProgress<ProgressDialog.ProgressReport> progress = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(companyName))
        {
            throw new ArgumentException(StringTable.SA(), StringTable.Sa());
        }

        DateTime startedAt = DateTime.UtcNow;
        PackageResult result = new PackageResult();
        string folder = Path.Combine(Path.GetDirectoryName(LocalDatabase.DatabasePath) ?? StringTable.CachedString362(), StringTable.SB());
        Directory.CreateDirectory(folder);

        // Keeps this default serial when the license check fails, returns null or gives a
        // non-numeric serial. License errors are logged and never stop the build.
        string serial = StringTable.DecodedString35();
        try
        {
            LicenseService.LicenseResult license = LicenseService.CheckLicense();
            if (license != null && LicenseService.IsNumericSerial(license.AppSerial))
            {
                serial = license.AppSerial.Trim();
            }
        }
        catch (Exception ex)
        {
            ServiceGateway.LogError(StringTable.Sb(), ex);
        }

        result.Version = serial;
        // A refresh failure is only logged, and packaging goes on with whatever data exists.
        string refreshError = ArticleIndex.RefreshAll(companyName);
        if (refreshError.Length > 0)
        {
            ServiceGateway.LogError(StringTable.SC(), new Exception(refreshError));
        }

        // With a serial, the base name is the serial, a separator and the slug. Without one, it is
        // the default string followed by the slug.
        string baseName = ((serial.Length > 0) ? (serial + StringTable.DecodedString335()) : StringTable.DecodedString35()) + ToSlug(companyName);
        string databaseFile = Path.Combine(folder, baseName + StringTable.Sc());
        string packageFile = databaseFile + StringTable.SD();
        string tempFile = databaseFile + StringTable.Sd();

        // Deletes stale outputs from an earlier run so that the later File.Move and File.Create
        // calls start from missing files.
        foreach (string file in new[] { tempFile, databaseFile, packageFile })
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        try
        {
            Report(progress, 1, StringTable.SE(), companyName);
            result.PageCount = CopyTables(companyName, tempFile, result.Counts, cancellationToken);
            // TryGetValue leaves 0 when the first table was not recorded. A table whose schema was
            // missing is stored as -1. Both cases count as empty, so Build throws.
            result.Counts.TryGetValue(StringTable.py(), out var firstTableCount);
            if (firstTableCount <= 0)
            {
                throw new InvalidOperationException(StringTable.CachedString370() + companyName + StringTable.Se());
            }

            WriteMetadata(tempFile, companyName, serial, result);

            Report(progress, 2, StringTable.SF(), result.PageCount.ToString(StringTable.DecodedString23()) + StringTable.Sf());
            // Opens a new connection for the index statements, after CopyTables and WriteMetadata
            // have closed theirs.
            using (SqliteConnection connection = OpenDatabase(tempFile))
            {
                string[] statements = IndexStatements;
                foreach (string statement in statements)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Execute(connection, statement);
                }
            }

            Report(progress, 3, StringTable.SG());
            using (SqliteConnection connection = OpenDatabase(tempFile))
            {
                Execute(connection, StringTable.Sg());
                Execute(connection, StringTable.SH());
                Execute(connection, StringTable.Sh());
            }

            // Gives the database its final name only after every SQL step has succeeded, so a
            // half-written file keeps only the temporary name.
            File.Move(tempFile, databaseFile);
            // CompressedSize holds the length of the uncompressed database file, and Size (set
            // below) holds the length of the gzip package.
            result.CompressedSize = new FileInfo(databaseFile).Length;
            Report(progress, 4, StringTable.SI(), ByteSizeFormatter.FormatBytes(result.CompressedSize) ?? StringTable.DecodedString35());
            Compress(databaseFile, packageFile, cancellationToken);
            result.Size = new FileInfo(packageFile).Length;
            // Failing to remove the uncompressed copy is logged but does not fail the build,
            // because the package already exists.
            try
            {
                File.Delete(databaseFile);
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.Si(), ex);
            }

            result.FilePath = packageFile;
            result.Duration = (DateTime.UtcNow - startedAt).TotalSeconds;
            return result;
        }
        catch
        {
            string[] leftovers = new[] { tempFile, databaseFile, packageFile };
            foreach (string file in leftovers)
            {
                try
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                }
            }

            throw;
        }
    }

    /// <summary>
    /// Works on one connection to the target file. The first command is given the local database
    /// path as its parameter. For each table, a schema query bound to the table name returns SQL,
    /// which is then run on the target. Rows are copied, filtered by company only when
    /// HasFilterColumn finds the column. The method returns the sum of all copied rows, and tables
    /// without SQL are skipped.
    /// </summary>
    private static int CopyTables(string companyName, string targetPath, Dictionary<string, int> counts, CancellationToken cancellationToken)
    {
        int total = 0;
        using (SqliteConnection connection = OpenDatabase(targetPath))
        {
            using (SqliteCommand attachCommand = connection.CreateCommand())
            {
                attachCommand.CommandText = StringTable.SJ();
                attachCommand.Parameters.AddWithValue(StringTable.DecodedString236(), LocalDatabase.DatabasePath);
                attachCommand.ExecuteNonQuery();
            }

            string[] tables = TableNames;
            foreach (string table in tables)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string createSql = ExecuteScalar(connection, StringTable.Sj(), (StringTable.PE(), table)) as string;
                if (string.IsNullOrWhiteSpace(createSql))
                {
                    // Marks the table as absent with -1. WriteMetadata skips negative counts, and
                    // Build treats them as no data.
                    counts[table] = -1;
                    continue;
                }

                Execute(connection, createSql);
                bool filtered = HasFilterColumn(connection, table);
                using SqliteCommand copyCommand = connection.CreateCommand();
                // The table name is concatenated into the command text twice, so each TableNames
                // entry must be valid as-is in that SQL.
                copyCommand.CommandText = (filtered ? (StringTable.SK() + table + StringTable.Sk() + table + StringTable.SL()) : (StringTable.SK() + table + StringTable.Sk() + table));
                if (filtered)
                {
                    copyCommand.Parameters.AddWithValue(StringTable.DecodedString185(), companyName);
                }

                // ExecuteNonQuery returns the number of rows inserted, which becomes both the
                // per-table count and part of the total.
                int copied = copyCommand.ExecuteNonQuery();
                counts[table] = copied;
                total += copied;
            }

            Execute(connection, StringTable.Sl());
            Execute(connection, StringTable.SM());
            return total;
        }
    }

    /// <summary>
    /// Reads the row set returned for the table and compares a named field of each row, ignoring
    /// case, against one fixed column name. It stops at the first match.
    /// </summary>
    private static bool HasFilterColumn(SqliteConnection connection, string table)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = StringTable.Sm() + table + StringTable.CachedString593();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader[StringTable.qY()]?.ToString(), StringTable.DecodedString173(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Opens a separate target connection for metadata writes. Source values are read over separate
    /// connections to the local database, and each pair is stored through SetMetadata on the target
    /// connection.
    /// </summary>
    private static void WriteMetadata(string path, string companyName, string serial, PackageResult result)
    {
        using SqliteConnection connection = OpenDatabase(path);
        Execute(connection, StringTable.SN());
        SetMetadata(StringTable.Sn(), 6.ToString(CultureInfo.InvariantCulture));
        SetMetadata(StringTable.Rf(), serial);
        SetMetadata(StringTable.Sa(), companyName);
        SetMetadata(StringTable.SO(), DateTime.UtcNow.ToString(StringTable.lH(), CultureInfo.InvariantCulture));
        SetMetadata(StringTable.So(), AppVersion.ShortVersion ?? StringTable.DecodedString35());
        SetMetadata(StringTable.SP(), result.PageCount.ToString(CultureInfo.InvariantCulture));
        using (SqliteConnection source = LocalDatabase.OpenConnection())
        {
            using SqliteCommand command = source.CreateCommand();
            command.CommandText = StringTable.Sp();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyName);
            // Only a long result is stored, since SQLite returns integers as Int64. Null or any
            // other type leaves this key unwritten.
            if (command.ExecuteScalar() is long number)
            {
                SetMetadata(StringTable.SQ(), number.ToString(CultureInfo.InvariantCulture));
            }
        }

        using (SqliteConnection source = LocalDatabase.OpenConnection())
        {
            using SqliteCommand command = source.CreateCommand();
            command.CommandText = StringTable.Sq();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyName);
            using SqliteDataReader reader = command.ExecuteReader();
            // Only the first returned row is used. Text columns 0–3 become strings, and columns
            // 4–6 become one of two fixed flag strings.
            if (reader.Read())
            {
                SetMetadata(StringTable.SR(), ReadText(0));
                SetMetadata(StringTable.Sr(), ReadText(1));
                SetMetadata(StringTable.SS(), ReadText(2));
                SetMetadata(StringTable.Ss(), ReadText(3));
                SetMetadata(StringTable.ST(), ReadFlag(4));
                SetMetadata(StringTable.St(), ReadFlag(5));
                SetMetadata(StringTable.SU(), ReadFlag(6));
            }

            string ReadText(int ordinal)
            {
                if (!reader.IsDBNull(ordinal))
                {
                    return reader.GetString(ordinal);
                }

                return StringTable.DecodedString35();
            }

            string ReadFlag(int ordinal)
            {
                // A NULL value or zero maps to the second flag string, and any other integer maps
                // to the first.
                if (!reader.IsDBNull(ordinal) && reader.GetInt64(ordinal) != 0L)
                {
                    return StringTable.sg();
                }

                return StringTable.nL();
            }
        }

        // Year dates are written only when the service returns a value, and both use the same
        // invariant-culture format.
        DateTime? yearStart = FiscalYearService.GetFinancialYearFrom(companyName);
        if (yearStart.HasValue)
        {
            SetMetadata(StringTable.Su(), yearStart.Value.ToString(StringTable.DecodedString167(), CultureInfo.InvariantCulture));
        }

        DateTime? booksFrom = FiscalYearService.GetBooksFrom(companyName);
        if (booksFrom.HasValue)
        {
            SetMetadata(StringTable.SV(), booksFrom.Value.ToString(StringTable.DecodedString167(), CultureInfo.InvariantCulture));
        }

        // Writes one key per copied table, made of a fixed prefix plus the table name. Tables
        // marked -1 are skipped, while tables with zero rows are still written.
        foreach (KeyValuePair<string, int> count in result.Counts)
        {
            if (count.Value >= 0)
            {
                SetMetadata(StringTable.Sv() + count.Key, count.Value.ToString(CultureInfo.InvariantCulture));
            }
        }

        void SetMetadata(string key, string value)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = StringTable.sG();
            command.Parameters.AddWithValue(StringTable.DecodedString234(), key);
            // A null value is replaced with the default string, so no parameter is bound to null.
            command.Parameters.AddWithValue(StringTable.LU(), value ?? StringTable.DecodedString35());
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Streams the source through a 1,048,576-byte buffer into a gzip file with optimal
    /// compression. The using declarations dispose the gzip stream before the output file, which
    /// flushes the gzip trailer.
    /// </summary>
    private static void Compress(string sourcePath, string targetPath, CancellationToken cancellationToken)
    {
        using FileStream input = File.OpenRead(sourcePath);
        using FileStream stream = File.Create(targetPath);
        using GZipStream gZipStream = new GZipStream(stream, CompressionLevel.Optimal);
        byte[] buffer = new byte[1048576];
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Checks for cancellation after each read, so at most one buffer is written after a
            // cancel request.
            cancellationToken.ThrowIfCancellationRequested();
            gZipStream.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Returns an open connection that the caller must dispose. The path is placed between two
    /// fixed connection-string fragments.
    /// </summary>
    private static SqliteConnection OpenDatabase(string path)
    {
        SqliteConnection connection = new SqliteConnection(StringTable.SW() + path + StringTable.Sw());
        connection.Open();
        return connection;
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds each name/value pair as a parameter and returns the first column of the first row, or
    /// null when no rows are returned.
    /// </summary>
    private static object ExecuteScalar(SqliteConnection connection, string sql, params (string Name, object Value)[] args)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in args)
        {
            command.Parameters.AddWithValue(name, value);
        }

        return command.ExecuteScalar();
    }

    /// <summary>
    /// Does nothing when no progress sink is given. Step is the number of the stage now running,
    /// and Total is fixed at 4.
    /// </summary>
    private static void Report(IProgress<ProgressDialog.ProgressReport> progress, int step, string status, string detail = null)
    {
        if (progress != null)
        {
            progress.Report(new ProgressDialog.ProgressReport
            {
                Completed = step,
                Total = 4,
                StatusText = status,
                DetailText = detail
            });
        }
    }

    /// <summary>
    /// Trims the input, lowercases letters and digits, and turns every other character into '-'.
    /// For example, "A&amp;B 1" becomes "a-b-1". The replacement then repeats until the searched
    /// text no longer appears, and hyphens are trimmed from both ends. An empty result becomes a
    /// fixed fallback name.
    /// </summary>
    internal static string ToSlug(string value)
    {
        List<char> list = new List<char>();
        string text = (value ?? StringTable.DecodedString35()).Trim();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            list.Add(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-');
        }

        string slug = new string(list.ToArray());
        while (slug.Contains(StringTable.SX()))
        {
            slug = slug.Replace(StringTable.SX(), StringTable.DecodedString335());
        }

        slug = slug.Trim('-');
        if (string.IsNullOrEmpty(slug))
        {
            return StringTable.Sa();
        }

        return slug;
    }

    /// <summary>
    /// Returns null for a blank company name. Otherwise it looks in the same folder Build writes to
    /// and checks the serial-prefixed name first, then the plain slug. The first file that exists
    /// is returned, or null if neither does.
    /// </summary>
    public static FileInfo FindPackage(string companyName, string serial = null)
    {
        if (string.IsNullOrWhiteSpace(companyName))
        {
            return null;
        }

        string path = Path.Combine(Path.GetDirectoryName(LocalDatabase.DatabasePath) ?? StringTable.CachedString362(), StringTable.SB());
        string[] candidates = new string[2]
        {
            (string.IsNullOrWhiteSpace(serial) ? null : (serial + StringTable.DecodedString335() + ToSlug(companyName))),
            ToSlug(companyName)
        };
        foreach (string candidate in candidates)
        {
            if (candidate != null)
            {
                FileInfo fileInfo = new FileInfo(Path.Combine(path, candidate + StringTable.Sx()));
                if (fileInfo.Exists)
                {
                    return fileInfo;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Build fills these properties: a version from the serial, page and per-table counts from
    /// CopyTables, two file sizes, and the elapsed seconds.
    /// </summary>
    public class PackageResult
    {
        public string FilePath { get; set; }

        public string Version { get; set; }

        public long CompressedSize { get; set; }

        public long Size { get; set; }

        public int PageCount { get; set; }

        public double Duration { get; set; }

        /// <summary>
        /// This property is get-only and created empty, so CopyTables adds entries to the same
        /// dictionary that Build later returns.
        /// </summary>
        public Dictionary<string, int> Counts { get; } = new Dictionary<string, int>();

        /// <summary>
        /// Formats the page count, both sizes and the duration into one summary string, using the
        /// size formatter for the byte values.
        /// </summary>
        public string Describe => PageCount.ToString(StringTable.DecodedString23()) + StringTable.aKW() + ByteSizeFormatter.FormatBytes(Size) + StringTable.aqm() + StringTable.lK() + ByteSizeFormatter.FormatBytes(CompressedSize) + StringTable.aqN() + Duration.ToString(StringTable.apt()) + StringTable.DecodedString50();
    }
}
