/*
 * Keeps a local SQLite database file under the user's application-data folder and gives static
 * access to it. Initialize must run first. It builds the file path and connection string, then
 * seeds default rows by passing each table, key and default value to EnsureDefault. Every
 * operation opens its own new connection through OpenConnection, which runs one setup statement on
 * each open, so no connection is shared between calls. ReadValue and SaveValue then read or write
 * single values by key, using bound parameters.
 */
using App.Strings;
using Microsoft.Data.Sqlite;
using System;
using System.Data.Common;
using System.IO;

namespace Ledger
{
    public static class LocalDatabase
    {
        /// <summary>
        /// Only Initialize assigns this. Until Initialize has run, OpenConnection has no real
        /// connection string to open with, so Initialize must be called before any other member.
        /// </summary>
        private static string connectionString;
        private static string databasePath;

        /// <summary>
        /// Full path of the database file. It is null before Initialize and is set again on each
        /// Initialize call.
        /// </summary>
        public static string DatabasePath
        {
            get { return databasePath; }
            private set { databasePath = value; }
        }

        public static void Initialize()
        {
            // The folder is a fixed subfolder of the roaming application-data directory, named by
            // a StringTable entry.
            string appData = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                 StringTable.GetString982());

            // CreateDirectory does nothing if the folder already exists, so calling Initialize
            // again does not fail here.
            Directory.CreateDirectory(appData);

            DatabasePath = Path.Combine(appData, StringTable.aoL());

            // The connection string is a fixed prefix followed directly by the file path.
            connectionString = StringTable.SW() + DatabasePath;
            // Seeding must come after connectionString is assigned, because SeedDefaults and
            // EnsureDefault open their connections with it.
            SeedDefaults();
        }
        public static SqliteConnection OpenConnection()
        {
            // Each call returns a new connection that the caller owns and must dispose. Every
            // caller in this class does so with using.
            var conn = new SqliteConnection(connectionString);
            try
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    // This setup statement runs on every connection before it is returned, so each
                    // caller gets a connection that has already been through it.
                    cmd.CommandText = StringTable.aol();
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // If Open or the setup statement throws, the connection is disposed before the
                // exception is rethrown unchanged. The caller therefore never receives a
                // half-prepared connection, and nothing stays open.
                conn.Dispose();
                throw;
            }

            return conn;
        }

        /// <summary>
        /// Runs one statement on its own connection, then ensures each default row in turn. This
        /// connection stays open for the whole method, while each EnsureDefault call opens its own
        /// separate connection.
        /// </summary>
        private static void SeedDefaults()
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            {
                // This statement runs once, before any of the existence checks below.
                cmd.CommandText = StringTable.aoM();
                cmd.ExecuteNonQuery();

                // The arguments are table, key and default value. A key that already exists in its
                // table is left untouched, so running Initialize again neither duplicates rows nor
                // overwrites values that were saved since.
                EnsureDefault(StringTable.SY(), StringTable.aom(), StringTable.aoN());
                EnsureDefault(StringTable.SY(), StringTable.aon(), StringTable.aoN());
                EnsureDefault(StringTable.SY(), StringTable.aoO(), StringTable.aoo());
                EnsureDefault(StringTable.SY(), StringTable.aoP(), StringTable.aop());
                EnsureDefault(StringTable.SY(), StringTable.aoQ(), StringTable.aoq());
                // The same key appears here and on the next line under two different tables. Each
                // check only looks at its own table, so each table can get its own row.
                EnsureDefault(StringTable.SY(), StringTable.aoR(), StringTable.aoq());
                EnsureDefault(StringTable.sa(), StringTable.aoR(), StringTable.aoq());
                EnsureDefault(StringTable.tl(), StringTable.DecodedString72(), StringTable.aoq());
                EnsureDefault(StringTable.tl(), StringTable.DecodedString73(), StringTable.aor());
                EnsureDefault(StringTable.Sz(), StringTable.aoS(), StringTable.aor());
                EnsureDefault(StringTable.Sz(), StringTable.aos(), StringTable.aor());
                EnsureDefault(StringTable.Sz(), StringTable.aoT(), StringTable.aoo());
                EnsureDefault(StringTable.Sz(), StringTable.aot(), StringTable.aoo());
                EnsureDefault(StringTable.Sz(), StringTable.aoU(), StringTable.aop());
                EnsureDefault(StringTable.Sz(), StringTable.aou(), StringTable.aor());
                EnsureDefault(StringTable.Sz(), StringTable.aoV(), StringTable.aor());
                EnsureDefault(StringTable.Sz(), StringTable.aov(), StringTable.aoo());
                EnsureDefault(StringTable.Sz(), StringTable.aoW(), StringTable.aop());
                EnsureDefault(StringTable.pz(), StringTable.aow(), StringTable.aor());
                EnsureDefault(StringTable.pz(), StringTable.aoX(), StringTable.aor());
                EnsureDefault(StringTable.pz(), StringTable.aox(), StringTable.aoY());
                EnsureDefault(StringTable.pz(), StringTable.aoy(), StringTable.aor());
                EnsureDefault(StringTable.pz(), StringTable.aoZ(), StringTable.aor());
                EnsureDefault(StringTable.pz(), StringTable.aoz(), StringTable.aor());
                EnsureDefault(StringTable.pz(), StringTable.aPA(), StringTable.aor());
                EnsureDefault(StringTable.pz(), StringTable.aPa(), StringTable.aPB());
                EnsureDefault(StringTable.pz(), StringTable.aPb(), StringTable.aPB());
                EnsureDefault(StringTable.pz(), StringTable.aPC(), StringTable.aor());
                EnsureDefault(StringTable.py(), StringTable.aPc(), StringTable.aoo());
                EnsureDefault(StringTable.py(), StringTable.aPD(), StringTable.aoo());
                EnsureDefault(StringTable.py(), StringTable.aPd(), StringTable.aor());
                EnsureDefault(StringTable.py(), StringTable.aPE(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aeh(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPe(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPF(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPf(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPG(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPg(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPH(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPh(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPI(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPi(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPJ(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPj(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPK(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPk(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPL(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPl(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPM(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPm(), StringTable.aoq());
                EnsureDefault(StringTable.py(), StringTable.aPN(), StringTable.aoq());
                EnsureDefault(StringTable.aPn(), StringTable.aPO(), StringTable.aoq());
                EnsureDefault(StringTable.aPn(), StringTable.aPo(), StringTable.aop());
                EnsureDefault(StringTable.sA(), StringTable.aPP(), StringTable.aoo());
                EnsureDefault(StringTable.sA(), StringTable.aPp(), StringTable.aoo());
                EnsureDefault(StringTable.sA(), StringTable.aPQ(), StringTable.aoq());
                EnsureDefault(StringTable.Sy(), StringTable.aPq(), StringTable.aoN());
                EnsureDefault(StringTable.Sy(), StringTable.aPR(), StringTable.aor());
                EnsureDefault(StringTable.Sy(), StringTable.aPr(), StringTable.aoN());
                EnsureDefault(StringTable.Sy(), StringTable.aPS(), StringTable.aoN());
                EnsureDefault(StringTable.Sy(), StringTable.aPs(), StringTable.aor());
                EnsureDefault(StringTable.Sy(), StringTable.aPT(), StringTable.aor());
                EnsureDefault(StringTable.Sy(), StringTable.aPt(), StringTable.aoN());
                EnsureDefault(StringTable.Sy(), StringTable.aPU(), StringTable.aoN());
                EnsureDefault(StringTable.Sy(), StringTable.aPu(), StringTable.aoN());
                EnsureDefault(StringTable.Sy(), StringTable.aPV(), StringTable.aoN());
                EnsureDefault(StringTable.Sy(), StringTable.aPv(), StringTable.aoN());
                EnsureDefault(StringTable.aPW(), StringTable.DecodedString137(), StringTable.aor());
                EnsureDefault(StringTable.aPw(), StringTable.DecodedString147(), StringTable.aor());
                EnsureDefault(StringTable.aPw(), StringTable.aPX(), StringTable.aor());
                EnsureDefault(StringTable.sB(), StringTable.DecodedString116(), StringTable.aor());
                EnsureDefault(StringTable.sB(), StringTable.DecodedString118(), StringTable.aor());
                EnsureDefault(StringTable.sB(), StringTable.DecodedString58(), StringTable.aor());
                EnsureDefault(StringTable.sB(), StringTable.DecodedString119(), StringTable.aor());
                EnsureDefault(StringTable.sB(), StringTable.DecodedString125(), StringTable.aor());
                EnsureDefault(StringTable.sB(), StringTable.DecodedString121(), StringTable.aoY());
                // This key is seeded again further down under another table. Because of the
                // per-table check, the second call does not conflict with this one.
                EnsureDefault(StringTable.tl(), StringTable.DecodedString76(), StringTable.aor());
                EnsureDefault(StringTable.tl(), StringTable.DecodedString74(), StringTable.aor());
                EnsureDefault(StringTable.tl(), StringTable.DecodedString75(), StringTable.aoN());
                EnsureDefault(StringTable.tM(), StringTable.DecodedString76(), StringTable.aor());
                EnsureDefault(StringTable.aPx(), StringTable.DecodedString131(), StringTable.aoN());
                EnsureDefault(StringTable.aPx(), StringTable.DecodedString132(), StringTable.aoN());
                EnsureDefault(StringTable.tL(), StringTable.DecodedString193(), StringTable.aoo());
                EnsureDefault(StringTable.sa(), StringTable.aPY(), StringTable.aoo());
                EnsureDefault(StringTable.sa(), StringTable.aPy(), StringTable.aor());
                EnsureDefault(StringTable.sa(), StringTable.aPZ(), StringTable.aor());
                EnsureDefault(StringTable.sa(), StringTable.aPz(), StringTable.aor());
                EnsureDefault(StringTable.sa(), StringTable.apA(), StringTable.aor());

                EnsureDefault(StringTable.sa(), StringTable.apa(), StringTable.aor());
                EnsureDefault(StringTable.sa(), StringTable.apB(), StringTable.aor());
                EnsureDefault(StringTable.sa(), StringTable.apb(), StringTable.aor());
                EnsureDefault(StringTable.sa(), StringTable.apC(), StringTable.aor());
                EnsureDefault(StringTable.sa(), StringTable.apc(), StringTable.aor());
                EnsureDefault(StringTable.Qb(), StringTable.apD(), StringTable.aoN());
                EnsureDefault(StringTable.sa(), StringTable.apd(), StringTable.aor());
                // This is the only row whose default comes from apE.
                EnsureDefault(StringTable.Qa(), StringTable.aEq(), StringTable.apE());
                EnsureDefault(StringTable.tL(), StringTable.DecodedString195(), StringTable.aor());
                EnsureDefault(StringTable.tL(), StringTable.DecodedString194(), StringTable.aor());
                EnsureDefault(StringTable.ape(), StringTable.DecodedString62(), StringTable.aPB());
                EnsureDefault(StringTable.apF(), StringTable.nC(), StringTable.aor());
                // This key was also seeded earlier under the tL table. Here it is checked
                // separately under apF.
                EnsureDefault(StringTable.apF(), StringTable.DecodedString194(), StringTable.aor());
            }
        }


        /// <summary>
        /// Reads every row that the check query returns for the given table. For each row it
        /// compares the qY column with the key, using ordinal comparison that ignores letter case,
        /// and returns on the first match. Only when no row matches does it insert a single new
        /// row. For example, if the table already holds the key in different letter case, nothing
        /// is inserted.
        /// </summary>
        private static void EnsureDefault(string table, string key, string defaultValue)
        {
            using var conn = OpenConnection();
            using var check = conn.CreateCommand();

            // check existing
            check.CommandText = StringTable.apf() + table + StringTable.CachedString593();
            // The reader stays open until the method ends, including while the insert below runs
            // on the same connection.
            using var reader = check.ExecuteReader();

            while (reader.Read())
            {
                // If the column is null, ?. turns it into a null string, which never equals a
                // non-null key, so that row is skipped.
                if (string.Equals(reader[StringTable.qY()]?.ToString(), key, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            // insert if missing
            using var insert = conn.CreateCommand();

            // The insert text is formed by joining fixed StringTable pieces with the table, key
            // and defaultValue strings directly. Unlike ReadValue and SaveValue, it binds no
            // parameters.
            insert.CommandText = StringTable.apG() + table + StringTable.apg() + key + StringTable.DecodedString37() + defaultValue;
            
            insert.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the single value the query yields for the key. The as string cast gives null
        /// when no row matches, and also when the stored value is DBNull or is not a string.
        /// Callers cannot tell these cases apart.
        /// </summary>
        public static string ReadValue(string key)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
            StringTable.apH();
            // The key is bound as a parameter, so it is never written into the command text.
            cmd.Parameters.AddWithValue(StringTable.te(), key);

            return cmd.ExecuteScalar() as string;
        }

        /// <summary>
        /// Runs one statement with the key and value bound as parameters. Whether that statement
        /// inserts a new row or replaces an existing one depends on its text.
        /// </summary>
        public static void SaveValue(string key, string value)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = StringTable.aph();
            cmd.Parameters.AddWithValue(StringTable.te(), key);
            // A null value is replaced by a fixed StringTable value, so the parameter bound here
            // is never null.
            cmd.Parameters.AddWithValue(StringTable.zl(), value ?? StringTable.DecodedString35());
            cmd.ExecuteNonQuery();
        }
    }
}
