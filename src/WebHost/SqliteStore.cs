/*
 * Sets up and uses a SQLite database file in a folder under the user's application-data directory,
 * with all file names, SQL text and parameter names taken from Resources.Messages. Initialize must
 * run first: it creates the folder, fixes DatabasePath and the connection string, then runs
 * EnsureSchema. EnsureSchema runs one batch command and then calls EnsureColumn for each table and
 * column pair, so a database made by an older build gains the columns it lacks. Every method
 * reaches the file through OpenConnection, which runs the same setup command on each new
 * connection before handing it out. GetValue and SetValue read and write one value by key with
 * bound parameters.
 */
using Microsoft.Data.Sqlite;
using System;
using System.IO;

namespace WebHost {
	public static class SqliteStore {
		/// <summary>
		/// Holds the connection string built in Initialize; it stays null until then, so
		/// OpenConnection and everything that goes through it depend on Initialize having run
		/// first.
		/// </summary>
		private static string connectionString;

		/// <summary>
		/// Full path of the database file; only Initialize sets it, and it is set before the
		/// connection string, which is built from it.
		/// </summary>
		public static string DatabasePath { get; private set; }

		// The names under which other parts read DatabasePath.
		public static string GetDatabasePath() => DatabasePath;

		/// <summary>
		/// Order matters here: the folder must exist before SQLite can create a file in it, and
		/// connectionString must be assigned before EnsureSchema, which opens connections through
		/// OpenConnection.
		/// </summary>
		public static void Initialize() {
			string folder = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Messages.aZ()
			);

			// CreateDirectory does nothing if the folder already exists, so calling Initialize on
			// every start is fine.
			Directory.CreateDirectory(folder);
			DatabasePath = Path.Combine(folder, Resources.Messages.Bfi());
			// The connection string is the resource prefix followed directly by the file path, so
			// it points at the one file under the application-data folder.
			connectionString = Resources.Messages.aQs() + DatabasePath;
			EnsureSchema();
		}

		/// <summary>
		/// The caller owns the returned open connection and must dispose it. Every connection
		/// opened here, including those made inside this class, first runs the same setup command,
		/// so no caller ever gets a connection without that setup.
		/// </summary>
		public static SqliteConnection OpenConnection() {
			SqliteConnection connection = new SqliteConnection(connectionString);
			try {
				connection.Open();

				// The setup command is disposed at once, but its effect stays with the open connection
				// it ran on.
				using (SqliteCommand command = connection.CreateCommand()) {
					command.CommandText = Resources.Messages.BfJ();
					command.ExecuteNonQuery();
				}
			} catch {
				connection.Dispose();
				throw;
			}

			return connection;
		}

		/// <summary>
		/// The batch command runs first, ahead of any column check, so the tables exist before
		/// EnsureColumn queries them. The calls after it only add columns. Each one is its own
		/// (table, column, definition) check and opens its own connection, so one startup runs over
		/// a hundred and sixty short checks. They are idempotent. On a new file every check finds
		/// its column missing and adds it. On a second start every check finds a match and returns
		/// without changing anything.
		/// </summary>
		private static void EnsureSchema() {
			using (SqliteConnection connection = OpenConnection()) {
				using (SqliteCommand command = connection.CreateCommand()) {
					command.CommandText = Resources.Messages.Bfj();
					command.ExecuteNonQuery();
					// These calls work on the same table. Each new column is appended after the
					// existing ones, so on an older file the columns end up in the order of these
					// calls.
					EnsureColumn(Resources.Messages.aQu(), Resources.Messages.BfK(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.aQu(), Resources.Messages.BfL(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.aQu(), Resources.Messages.Bfl(), Resources.Messages.BfM());
					EnsureColumn(Resources.Messages.aQu(), Resources.Messages.Bfm(), Resources.Messages.BfN());
					EnsureColumn(Resources.Messages.aQu(), Resources.Messages.Bfn(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.aQu(), Resources.Messages.Bfo(), Resources.Messages.BfO());
					// A column name that has already been used for one table is checked again here
					// for a different table, because each check only looks at the table passed in.
					EnsureColumn(Resources.Messages.aQX(), Resources.Messages.Bfo(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.aQy(), Resources.Messages.BfP(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.aQy(), Resources.Messages.Bfp(), Resources.Messages.BfM());
					EnsureColumn(Resources.Messages.aQy(), Resources.Messages.BfQ(), Resources.Messages.BfM());
					EnsureColumn(Resources.Messages.aQy(), Resources.Messages.Bfq(), Resources.Messages.BfM());
					EnsureColumn(Resources.Messages.aSd(), Resources.Messages.bw(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.aSd(), Resources.Messages.bX(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQW(), Resources.Messages.Bfr(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQW(), Resources.Messages.BfS(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQW(), Resources.Messages.Bfs(), Resources.Messages.BfM());
					EnsureColumn(Resources.Messages.aQW(), Resources.Messages.BfT(), Resources.Messages.BfM());
					EnsureColumn(Resources.Messages.aQW(), Resources.Messages.Bft(), Resources.Messages.BfN());
					EnsureColumn(Resources.Messages.aQW(), Resources.Messages.BfU(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQW(), Resources.Messages.Bfu(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQW(), Resources.Messages.BfV(), Resources.Messages.BfM());
					EnsureColumn(Resources.Messages.aQW(), Resources.Messages.Bfv(), Resources.Messages.BfN());
					EnsureColumn(Resources.Messages.amn(), Resources.Messages.BfW(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.amn(), Resources.Messages.Bfw(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.amn(), Resources.Messages.BfX(), Resources.Messages.Bfx());
					EnsureColumn(Resources.Messages.amn(), Resources.Messages.BfY(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.amn(), Resources.Messages.Bfy(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.amn(), Resources.Messages.BfZ(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.amn(), Resources.Messages.Bfz(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.amn(), Resources.Messages.BGA(), Resources.Messages.BGa());
					EnsureColumn(Resources.Messages.amn(), Resources.Messages.BGB(), Resources.Messages.BGa());
					EnsureColumn(Resources.Messages.amn(), Resources.Messages.BGb(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGC(), Resources.Messages.BfM());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGc(), Resources.Messages.BfM());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGD(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGd(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGE(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGe(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGF(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGf(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGG(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGg(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGH(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGh(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGI(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGi(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGJ(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGj(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGK(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGk(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGL(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGl(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGM(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGm(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amm(), Resources.Messages.BGN(), Resources.Messages.BfO());
					// Shorthand for twenty-one separate calls. All of these names go on the same
					// table with the same definition, in array order. Adding a name to the array
					// is enough to add the column on the next start.
					foreach (string column in new string[] {
						Resources.Messages.BGn(), Resources.Messages.BGO(), Resources.Messages.BGo(), Resources.Messages.BGP(), Resources.Messages.BGp(),
						Resources.Messages.BGQ(), Resources.Messages.BGq(), Resources.Messages.BGR(), Resources.Messages.BGr(), Resources.Messages.BGS(),
						Resources.Messages.BGs(), Resources.Messages.BGT(), Resources.Messages.BGt(), Resources.Messages.BGU(), Resources.Messages.BGu(),
						Resources.Messages.BGV(), Resources.Messages.BGv(), Resources.Messages.BGW(), Resources.Messages.BGw(), Resources.Messages.BGX(), Resources.Messages.BGx()
					}) {
						// Each pass is a full EnsureColumn call, so a name already present on the
						// table is skipped, not added twice.
						EnsureColumn(Resources.Messages.amm(), column, Resources.Messages.BfO());
					}

					EnsureColumn(Resources.Messages.amp(), Resources.Messages.BGY(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amp(), Resources.Messages.BGy(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amp(), Resources.Messages.BGZ(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amp(), Resources.Messages.BGz(), Resources.Messages.BGa());
					EnsureColumn(Resources.Messages.amp(), Resources.Messages.BgA(), Resources.Messages.BGa());
					EnsureColumn(Resources.Messages.amp(), Resources.Messages.Bga(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.amp(), Resources.Messages.BgB(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amp(), Resources.Messages.Bgb(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amp(), Resources.Messages.BgC(), Resources.Messages.Bfx());
					EnsureColumn(Resources.Messages.amp(), Resources.Messages.Bgc(), Resources.Messages.BGa());
					EnsureColumn(Resources.Messages.amp(), Resources.Messages.BgD(), Resources.Messages.BfO());
					// The same column name and definition are ensured on three different tables,
					// one call each, so the tables can be extended independently.
					EnsureColumn(Resources.Messages.aJG(), Resources.Messages.BgD(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.amN(), Resources.Messages.BgD(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.Bgd(), Resources.Messages.BgE(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.Bgd(), Resources.Messages.Bge(), Resources.Messages.BfN());
					EnsureColumn(Resources.Messages.aQw(), Resources.Messages.BgF(), Resources.Messages.BfM());
					EnsureColumn(Resources.Messages.aQw(), Resources.Messages.Bgf(), Resources.Messages.BfM());
					EnsureColumn(Resources.Messages.aQw(), Resources.Messages.BfP(), Resources.Messages.BfO());
					EnsureColumn(Resources.Messages.aQw(), Resources.Messages.BgG(), Resources.Messages.Bfx());
					EnsureColumn(Resources.Messages.aQV(), Resources.Messages.Bgg(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.aQV(), Resources.Messages.BgH(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQV(), Resources.Messages.Bgh(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.aQV(), Resources.Messages.BgI(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.aQV(), Resources.Messages.Bgi(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQV(), Resources.Messages.BgJ(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQV(), Resources.Messages.Bgj(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.aQV(), Resources.Messages.BgK(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.aQV(), Resources.Messages.Bgk(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.aQV(), Resources.Messages.BgL(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.aQV(), Resources.Messages.Bgl(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.aQV(), Resources.Messages.BgM(), Resources.Messages.Bfx());
					EnsureColumn(Resources.Messages.aQV(), Resources.Messages.bP(), Resources.Messages.BfR());
					// These column names were ensured on another table above with a different
					// definition. Each table gets the definition given in its own call.
					EnsureColumn(Resources.Messages.aQV(), Resources.Messages.BGz(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQV(), Resources.Messages.BGZ(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQV(), Resources.Messages.BGY(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQV(), Resources.Messages.BGy(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.Bgm(), Resources.Messages.ce(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.BgN(), Resources.Messages.ck(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.BgN(), Resources.Messages.Bgn(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQx(), Resources.Messages.CS(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQx(), Resources.Messages.CT(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQx(), Resources.Messages.bP(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQx(), Resources.Messages.Ct(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQx(), Resources.Messages.Cw(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQx(), Resources.Messages.CX(), Resources.Messages.Bfx());
					EnsureColumn(Resources.Messages.BgO(), Resources.Messages.Bgo(), Resources.Messages.Bfx());
					EnsureColumn(Resources.Messages.BgO(), Resources.Messages.Cx(), Resources.Messages.BGa());
					EnsureColumn(Resources.Messages.BgO(), Resources.Messages.CY(), Resources.Messages.BGa());
					// The same two column names were added to another table just above with a
					// different definition. Both pairs are kept, because the check is keyed on
					// table and column together.
					EnsureColumn(Resources.Messages.aQx(), Resources.Messages.Cx(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.aQx(), Resources.Messages.CY(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.aSd(), Resources.Messages.bs(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.BgP(), Resources.Messages.Bgp(), Resources.Messages.BfM());
					EnsureColumn(Resources.Messages.BgP(), Resources.Messages.BgQ(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.BgP(), Resources.Messages.Bfv(), Resources.Messages.BfM());
					EnsureColumn(Resources.Messages.BgP(), Resources.Messages.Bgq(), Resources.Messages.BfM());
					EnsureColumn(Resources.Messages.aQx(), Resources.Messages.Cu(), Resources.Messages.Bfx());
					EnsureColumn(Resources.Messages.aSd(), Resources.Messages.by(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aSd(), Resources.Messages.bx(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aSd(), Resources.Messages.bY(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.aSE(), Resources.Messages.by(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.BgR(), Resources.Messages.cB(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.BgR(), Resources.Messages.cb(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.BgR(), Resources.Messages.Bgr(), Resources.Messages.BfM());
					EnsureColumn(Resources.Messages.aSD(), Resources.Messages.DI(), Resources.Messages.BfM());
					EnsureColumn(Resources.Messages.aQX(), Resources.Messages.Bgr(), Resources.Messages.BfM());
					EnsureColumn(Resources.Messages.aQX(), Resources.Messages.BgS(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQX(), Resources.Messages.Bgs(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQX(), Resources.Messages.aKz(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQX(), Resources.Messages.BgT(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQX(), Resources.Messages.Bgt(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQX(), Resources.Messages.BgU(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQX(), Resources.Messages.Bgu(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQX(), Resources.Messages.BgV(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aQX(), Resources.Messages.Bgv(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.amp(), Resources.Messages.BgW(), Resources.Messages.Bfk());
					EnsureColumn(Resources.Messages.aQX(), Resources.Messages.Bgw(), Resources.Messages.BfR());
					// This definition is used only here, so the column gets a definition that no
					// other ensured column shares.
					EnsureColumn(Resources.Messages.amo(), Resources.Messages.Dj(), Resources.Messages.BgX());
					EnsureColumn(Resources.Messages.aSD(), Resources.Messages.DJ(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aSD(), Resources.Messages.Di(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.Bgx(), Resources.Messages.bR(), Resources.Messages.BGa());
					EnsureColumn(Resources.Messages.BgY(), Resources.Messages.aJf(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.BgY(), Resources.Messages.Di(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aSD(), Resources.Messages.Dj(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aSD(), Resources.Messages.DK(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aSD(), Resources.Messages.Dk(), Resources.Messages.BfR());
					EnsureColumn(Resources.Messages.aSD(), Resources.Messages.DL(), Resources.Messages.BfR());
					// The last check. After it returns, every listed column exists on its table,
					// so code that runs after Initialize can rely on all of them being present.
					EnsureColumn(Resources.Messages.Bgy(), Resources.Messages.BgZ(), Resources.Messages.BfR());
				}
			}
		}

		/// <summary>
		/// Lists the existing columns of the table and reads a named field from each row, comparing
		/// it to the requested column name. The table and column names are joined straight into the
		/// SQL text, not bound as parameters. Example: if a row holds "Title" and the request is
		/// "title", the ordinal ignore-case match succeeds and nothing is changed. If no row
		/// matches, including when the list comes back empty, the column is added with the given
		/// definition.
		/// </summary>
		private static void EnsureColumn(string table, string column, string definition) {
			using (SqliteConnection connection = OpenConnection()) {
				using (SqliteCommand command = connection.CreateCommand()) {
					command.CommandText = Resources.Messages.aqP() + table + Resources.Messages.Go();

					using (SqliteDataReader reader = command.ExecuteReader()) {
						while (reader.Read()) {
							// The null-conditional ToString turns a null field into null, which
							// never equals a non-null column name, so such a row simply does not
							// match.
							if (string.Equals(reader[Resources.Messages.po()]?.ToString(), column, StringComparison.OrdinalIgnoreCase)) {
								// Returning here leaves the using blocks, which dispose the
								// reader, command and connection before the method exits.
								return;
							}
						}

						using SqliteCommand alterCommand = connection.CreateCommand();
						// The statement is assembled from table, column and definition between
						// fixed resource fragments, so the definition string must be valid SQL
						// text for a column.
						alterCommand.CommandText = $"{Resources.Messages.Bgz()}{table}{Resources.Messages.BHA()}{column}{Resources.Messages.t()}{definition}";
						alterCommand.ExecuteNonQuery();
					}
				}
			}
		}

		/// <summary>
		/// Binds the key as a named parameter and returns the first column of the first row.
		/// ExecuteScalar gives null when no row matches. The as-cast also turns a database NULL or
		/// a non-text value into null, so callers see null both when the key is absent and when its
		/// value is not text.
		/// </summary>
		public static string GetValue(string key) {
			using (SqliteConnection connection = OpenConnection()) {
				using (SqliteCommand command = connection.CreateCommand()) {
					command.CommandText = Resources.Messages.BHa();
					// This parameter name is also used in SetValue, so the query and write
					// commands must both refer to it under the same name.
					command.Parameters.AddWithValue(Resources.Messages.arw(), key);
					return command.ExecuteScalar() as string;
				}
			}
		}

		/// <summary>
		/// Writes one value under the key through a single command on a fresh connection. Whether
		/// an existing row is replaced or a new one inserted depends on the command text.
		/// </summary>
		public static void SetValue(string key, string value) {
			using (SqliteConnection connection = OpenConnection()) {
				using (SqliteCommand command = connection.CreateCommand()) {
					command.CommandText = Resources.Messages.BHB();
					command.Parameters.AddWithValue(Resources.Messages.arw(), key);
					// A null value is replaced by a fixed resource string before binding, so the
					// bound parameter is never null.
					command.Parameters.AddWithValue(Resources.Messages.aYq(), value ?? Resources.Messages.s());
					command.ExecuteNonQuery();
				}
			}
		}
	}
}
