using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Allocation;
using App.Strings;
using Ledger;
using Microsoft.Data.Sqlite;

namespace App.Accounting
{
    /// <summary>
    /// Posting status of local records and the log of the vouchers each posting run created in the
    /// accounting host: which days are posted, which vouchers a run added, and which of them are
    /// still waiting to be removed again.
    /// </summary>
    public static class AccountClassifier
    {
        public enum StatusKind { InProgress }

        public enum LedgerKind { Failed, Confirmed, Ambiguous }

        /// <summary>One batch of a posting run: its size, how many the host accepted, and whether the host answered.</summary>
        public class BatchResult
        {
            public int Size { get; set; }
            public int SuccessCount { get; set; }
            public bool Unavailable { get; set; }
            public string Response { get; set; }
        }

        /// <summary>One posted record: the batch it was sent in, the voucher key it should have in the host, and its outcome.</summary>
        public class RowResult
        {
            public int Batch { get; set; }
            public string Key { get; set; }
            public LedgerKind Kind { get; set; }
        }

        /// <summary>A voucher that a posting run created in the host, as kept in the run log.</summary>
        public class Snapshot
        {
            private string name, date, code, label, note, description, reference, title;
            private double fileSize;
            private bool hidden;

            public string Name() => name;
            public void Name(string value) => name = value;
            public string Date() => date;
            public void Date(string value) => date = value;
            public string Code() => code;
            public void Code(string value) => code = value;
            public string Label() => label;
            public void Label(string value) => label = value;
            public string Note() => note;
            public string Description() => description;
            public string Reference() => reference;
            public string Title() => title;
            public void Title(string value) => title = value;
            public double FileSize() => fileSize;
            public void FileSize(double value) => fileSize = value;
            public bool IsHidden() => hidden;
            public void IsHidden(bool value) => hidden = value;
        }

        public static bool IsPosted(string status) => string.Equals(status, StringTable.CachedString497(), StringComparison.OrdinalIgnoreCase);

        public static bool IsFailed(string status) => string.Equals(status, StringTable.CachedString590(), StringComparison.OrdinalIgnoreCase);

        /// <summary>Marks a record as being posted, so that an interrupted run leaves it flagged instead of unposted.</summary>
        public static void SetStatus(VoucherDetail item, StatusKind kind) => item.LookupKey = StatusText(kind);

        public static void SetStatus(BillSummary item, StatusKind kind) => item.LookupKey = StatusText(kind);

        /// <summary>The status a kind stands for: a record being posted carries the queued status that ImportBatch also gives; any other kind the not-posted one.</summary>
        private static string StatusText(StatusKind kind) => kind == StatusKind.InProgress ? StringTable.CachedString590() : StringTable.DecodedString78();

        public static string DescribeKind(LedgerKind kind) => kind == LedgerKind.Confirmed ? StringTable.CachedString497() : StringTable.CachedString590();

        /// <summary>True when the host answered without an error line.</summary>
        public static bool IsSuccessResponse(string response) =>
            !string.IsNullOrWhiteSpace(response) && response.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) < 0;

        /// <summary>The error text of a host answer, or an empty string.</summary>
        public static string ParseResponse(string response) =>
            IsSuccessResponse(response) ? StringTable.DecodedString35() : TextHelper.ExtractBetween(response ?? StringTable.DecodedString35(), StringTable.ServerErrorTagName()) ?? StringTable.DecodedString35();

        /// <summary>The first and last of the given dates; today for both when none parses.</summary>
        public static (DateTime, DateTime) GetDateRange(IEnumerable<string> dates)
        {
            var parsed = (dates ?? Enumerable.Empty<string>()).Select(ParseDay).Where(day => day.HasValue).Select(day => day.Value).ToList();
            return parsed.Count == 0 ? (DateTime.Today, DateTime.Today) : (parsed.Min(), parsed.Max());
        }

        private static DateTime? ParseDay(string text) =>
            DateTime.TryParseExact(text ?? string.Empty, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day) ? day : TextHelper.ParseDate(text)?.Date;

        /// <summary>Keys of the vouchers the host holds for the company in the date range.</summary>
        public static HashSet<string> GetExistingKeys(string company, DateTime from, DateTime to) =>
            ReleaseNotes.FetchReleaseNotes(company, from, to).Where(note => !note.IsMandatory()).Select(note => note.Name()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Logs the vouchers that appeared in the host since <paramref name="existingKeys"/> was read,
        /// under the run's category and stamp. Returns how many were logged.
        /// </summary>
        public static int SaveRun(string company, HashSet<string> existingKeys, DateTime from, DateTime to, string category, string runStamp)
        {
            var added = ReleaseNotes.FetchReleaseNotes(company, from, to)
                .Where(note => !note.IsMandatory() && !(existingKeys ?? new HashSet<string>()).Contains(note.Name())).ToList();
            using SqliteConnection connection = OpenLog();
            foreach (var note in added)
            {
                Execute(connection, "INSERT OR REPLACE INTO posting_log (company, category, name, day, label, amount, run_stamp, processed) VALUES ($company, $category, $name, $day, $label, $amount, $stamp, 0)",
                    ("$company", company), ("$category", category), ("$name", note.Name()), ("$day", note.Date()), ("$label", note.Title()), ("$amount", note.FileSize()), ("$stamp", runStamp ?? string.Empty));
            }
            return added.Count;
        }

        /// <summary>The vouchers logged for one run.</summary>
        public static List<Snapshot> LoadOptions(string company, string runStamp) =>
            Load(company, "run_stamp = $key", runStamp);

        /// <summary>The logged vouchers of a category that have not been processed yet.</summary>
        public static List<Snapshot> LoadSnapshots(string company, string category) =>
            Load(company, "category = $key AND processed = 0", category);

        public static void MarkProcessed(string company, IEnumerable<string> names)
        {
            using SqliteConnection connection = OpenLog();
            foreach (string name in names ?? Enumerable.Empty<string>())
                Execute(connection, "UPDATE posting_log SET processed = 1 WHERE company = $company AND name = $name", ("$company", company), ("$name", name));
        }

        /// <summary>
        /// Drops the given vouchers from the log of category <paramref name="code"/>. Returns how many
        /// were dropped and the ones the log did not hold.
        /// </summary>
        public static (int, List<Snapshot>) ApplyUpdates(string company, string code, List<Snapshot> items)
        {
            var rejected = new List<Snapshot>();
            int deleted = 0;
            using SqliteConnection connection = OpenLog();
            foreach (Snapshot item in items ?? new List<Snapshot>())
            {
                if (Execute(connection, "DELETE FROM posting_log WHERE company = $company AND category = $category AND name = $name", ("$company", company), ("$category", code ?? string.Empty), ("$name", item.Name())) > 0)
                    deleted++;
                else
                    rejected.Add(item);
            }
            return (deleted, rejected);
        }

        /// <summary>
        /// Days (yyyyMMdd) of a category whose logged vouchers the host still holds, and days whose
        /// logged vouchers are all gone from it.
        /// </summary>
        public static (HashSet<string>, HashSet<string>) GetDayStatusSets(string company, string category)
        {
            var posted = new HashSet<string>(StringComparer.Ordinal);
            var removed = new HashSet<string>(StringComparer.Ordinal);
            var logged = Load(company, "category = $key", category);
            if (logged.Count == 0)
                return (posted, removed);
            var (from, to) = GetDateRange(logged.Select(item => item.Date()));
            HashSet<string> present = GetExistingKeys(company, from, to);
            foreach (var day in logged.GroupBy(item => ParseDay(item.Date())?.ToString("yyyyMMdd", CultureInfo.InvariantCulture)).Where(group => group.Key != null))
            {
                if (day.Any(item => present.Contains(item.Name()))) posted.Add(day.Key);
                else removed.Add(day.Key);
            }
            return (posted, removed);
        }

        /// <summary>
        /// Gives each posted record its outcome: confirmed when the run log holds its voucher or its
        /// whole batch was accepted, failed when its batch was refused or unanswered, else ambiguous.
        /// </summary>
        public static void Classify(List<RowResult> items, List<BatchResult> batches, List<Snapshot> created)
        {
            var createdKeys = new HashSet<string>((created ?? new List<Snapshot>()).SelectMany(item => new[] { item.Name(), item.Title() }).Where(key => !string.IsNullOrWhiteSpace(key)), StringComparer.OrdinalIgnoreCase);
            foreach (RowResult item in items ?? new List<RowResult>())
            {
                BatchResult batch = item.Batch >= 0 && item.Batch < (batches?.Count ?? 0) ? batches[item.Batch] : null;
                item.Kind = !string.IsNullOrWhiteSpace(item.Key) && createdKeys.Contains(item.Key) ? LedgerKind.Confirmed
                    : batch == null || batch.Unavailable || batch.SuccessCount <= 0 ? LedgerKind.Failed
                    : batch.SuccessCount >= batch.Size && created == null ? LedgerKind.Confirmed
                    : LedgerKind.Ambiguous;
            }
        }

        private static List<Snapshot> Load(string company, string condition, string key)
        {
            var result = new List<Snapshot>();
            using SqliteConnection connection = OpenLog();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT name, day, category, label, amount, processed FROM posting_log WHERE company = $company AND " + condition + " ORDER BY day, name";
            command.Parameters.AddWithValue("$company", company ?? string.Empty);
            command.Parameters.AddWithValue("$key", key ?? string.Empty);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                var snapshot = new Snapshot();
                snapshot.Name(reader.GetString(0));
                snapshot.Date(reader.GetString(1));
                snapshot.Code(reader.GetString(2));
                snapshot.Label(reader.GetString(3));
                snapshot.Title(reader.GetString(3));
                snapshot.FileSize(reader.GetDouble(4));
                snapshot.IsHidden(reader.GetInt32(5) != 0);
                result.Add(snapshot);
            }
            return result;
        }

        private static SqliteConnection OpenLog()
        {
            SqliteConnection connection = LocalDatabase.OpenConnection();
            Execute(connection, "CREATE TABLE IF NOT EXISTS posting_log (company TEXT NOT NULL, category TEXT NOT NULL, name TEXT NOT NULL, day TEXT NOT NULL DEFAULT '', label TEXT NOT NULL DEFAULT '', amount REAL NOT NULL DEFAULT 0, run_stamp TEXT NOT NULL DEFAULT '', processed INTEGER NOT NULL DEFAULT 0, PRIMARY KEY (company, category, name))");
            return connection;
        }

        private static int Execute(SqliteConnection connection, string sql, params (string, object)[] parameters)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value ?? string.Empty);
            return command.ExecuteNonQuery();
        }
    }
}
