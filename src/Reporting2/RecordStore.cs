/*
 * Stores imported listings and report rows per company in a local SQLite database, then reconciles
 * them against bills and source rows. ImportRecords fetches listings for a date range and drops
 * references already known from LoadKeys. SaveListings then writes the remaining listings under
 * one shared stamp, after a retention purge. ReconcileRows matches report rows to candidates,
 * first on code, unit and region, then in groups by code, region and value, and updates the
 * matched ids in one transaction. ClassifyObservations sets each observation to Pending, Pushed or
 * Processed from per-index thresholds and the report rows that have no reference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using Reconciliation;
using WebHost;
using Messages = global::Resources.Messages;

namespace Reporting2
{
    public static class RecordStore
    {
        /// <summary>
        /// Age in days of the purge cutoff that PurgeExpired passes as a parameter; the cutoff is
        /// taken from UTC now, not local time.
        /// </summary>
        private const int RetentionDays = 30;

        public const string StatusPushed = "Pushed";
        public const string StatusError = "Error";
        public const string StatusProcessed = "Processed";

        /// <summary>
        /// Returns a range that pads the parsed dates by one day on each side. Values that match
        /// none of the three formats are ignored, and a null input counts as empty.
        /// </summary>
        public static (DateTime Start, DateTime End) GetDateRange(IEnumerable<string> values)
        {
            var formats = new[] { Messages.BU(), Messages.Bs(), Messages.BB() };
            var dates = (values ?? Enumerable.Empty<string>())
                .Select(value => DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? (DateTime?)parsed : null)
                .Where(date => date.HasValue)
                .Select(date => date!.Value)
                .ToList();

            // With no parsable dates, the range is yesterday to tomorrow. Otherwise dates on the
            // 3rd and 7th of a month give the 2nd to the 8th.
            return dates.Count == 0
                ? (DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1))
                : (dates.Min().AddDays(-1), dates.Max().AddDays(1));
        }

        /// <summary>
        /// Returns null, not an empty set, when fetching fails. ImportRecords treats that null as a
        /// failed lookup and returns -1, while an empty set means nothing is known yet.
        /// </summary>
        public static HashSet<string> LoadKeys(string company, DateTime from, DateTime to)
        {
            try
            {
                return ListingScraper.FetchListingReferences(company, from, to);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.arO(), new Exception(Messages.aro() + from.ToString(Messages.BU()) + Messages.Bd() + to.ToString(Messages.BU()) + Messages.By() + ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Any failure is logged and swallowed, so SaveListings goes on writing even if the purge
        /// fails.
        /// </summary>
        private static void PurgeExpired(string company)
        {
            try
            {
                using var connection = SqliteStore.OpenConnection();
                using var command = connection.CreateCommand();

                command.CommandText = Messages.arP();
                command.Parameters.AddWithValue(Messages.Dm(), company ?? Messages.s());
                // The cutoff is formatted with the invariant culture so its text does not depend
                // on the machine's regional settings.
                command.Parameters.AddWithValue(Messages.arp(), DateTime.UtcNow.AddDays(-RetentionDays).ToString(Messages.dU(), CultureInfo.InvariantCulture));
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.arQ(), ex);
            }
        }

        /// <summary>
        /// Returns -1 on failure, 0 when nothing new was found, and otherwise the number of
        /// listings saved. A reference that InspectReference rates as 1 is parsed and saved on its
        /// own, skipping the key check and the featured filter.
        /// </summary>
        public static int ImportRecords(string company, HashSet<string> existingKeys, DateTime from, DateTime to, string source, string stamp = null, string reference = null)
        {
            // Text used only in log messages, built from the two dates in the same format that
            // GetDateRange accepts.
            var range = $"{from.ToString(Messages.BU())}{Messages.Bd()}{to.ToString(Messages.BU())}";

            if (reference != null)
            {
                ListingScraper.Listing single = ColumnFormatter.InspectReference(reference).Item1 == 1 ? ListingScraper.ParseListing(company, reference) : null;
                // If the single reference cannot be parsed, or InspectReference rates it other
                // than 1, control falls through to the normal range import.
                if (single != null) return SaveListings(company, new List<ListingScraper.Listing> { single }, source, stamp);
            }

            // A null key set means LoadKeys failed. Importing without it would save listings again
            // that are already stored, so the import stops here.
            if (existingKeys == null)
            {
                PageFetcher.LogError(Messages.arq(), new Exception(Messages.arR() + range + Messages.arr() + source + Messages.afF() + Messages.arS()));
                return -1;
            }

            List<ListingScraper.Listing> listings;
            try { listings = ListingScraper.FetchListings(company, from, to); }
            catch (Exception ex) { PageFetcher.LogError(Messages.arq(), new Exception(Messages.ars() + range + Messages.arr() + source + Messages.aET() + ex.Message)); return -1; }

            // Keeps listings whose reference is not in existingKeys and that are not featured.
            // With 50 fetched, 45 known and 2 featured among the rest, 3 remain.
            var fresh = listings.Where(listing => !existingKeys.Contains(listing.Reference()) && !listing.IsFeatured).ToList();
            // Logs the known, fetched and fresh counts through the error logger even when the
            // import succeeds.
            PageFetcher.LogError(Messages.arq(), new Exception(Messages.arT() + range + Messages.arr() + source + Messages.art() + existingKeys.Count + Messages.fp() + Messages.arU() + listings.Count + Messages.aru() + fresh.Count));

            // Returns before SaveListings, so no purge runs when nothing is new.
            if (fresh.Count == 0) return 0;

            return SaveListings(company, fresh, source, stamp);
        }

        /// <summary>
        /// Purges first, then for each listing runs a delete and an insert keyed by company and
        /// reference, all in one transaction. Afterwards it counts the rows stored under the stamp.
        /// Every listing in a call shares the same stamp, which LoadReportRows can later use to
        /// select this batch.
        /// </summary>
        private static int SaveListings(string company, List<ListingScraper.Listing> listings, string source, string stamp)
        {
            PurgeExpired(company); // cleanup expired

            // A caller-supplied stamp is kept as given. Otherwise the local time is formatted with
            // the invariant culture.
            if (stamp == null)
                stamp = DateTime.Now.ToString(Messages.Iu(), CultureInfo.InvariantCulture);

            using var connection = SqliteStore.OpenConnection();
            // If any insert throws before Commit, disposing the transaction rolls the whole batch
            // back, so no partial batch is kept.
            using var transaction = connection.BeginTransaction();

            foreach (var listing in listings)
            {
                // The delete runs before each insert with the same company and reference, inside
                // the same transaction.
                using (var deleteCommand = connection.CreateCommand())
                {
                    deleteCommand.Transaction = transaction;
                    deleteCommand.CommandText = Messages.arV();
                    deleteCommand.Parameters.AddWithValue(Messages.Dm(), company ?? Messages.s());
                    deleteCommand.Parameters.AddWithValue(Messages.arv(), listing.Reference() ?? Messages.s());
                    deleteCommand.ExecuteNonQuery();
                }

                using var insertCommand = connection.CreateCommand();
                insertCommand.Transaction = transaction;
                insertCommand.CommandText = Messages.arW();
                insertCommand.Parameters.AddWithValue(Messages.Dm(), company ?? Messages.s());
                insertCommand.Parameters.AddWithValue(Messages.Cj(), stamp);
                insertCommand.Parameters.AddWithValue(Messages.arv(), listing.Reference() ?? Messages.s());
                insertCommand.Parameters.AddWithValue(Messages.arw(), listing.Title ?? Messages.s());
                // Category falls back to Location and then to the empty text, so the column is
                // never bound to null.
                insertCommand.Parameters.AddWithValue(Messages.Ds(), listing.Category ?? listing.Location ?? Messages.s());
                insertCommand.Parameters.AddWithValue(Messages.alx(), listing.Status() ?? Messages.s());
                insertCommand.Parameters.AddWithValue(Messages.arX(), listing.Condition ?? Messages.s());
                insertCommand.Parameters.AddWithValue(Messages.Cb(), listing.Seller ?? Messages.s());
                insertCommand.Parameters.AddWithValue(Messages.di(), source ?? Messages.s());
                // A missing price is written as DBNull rather than zero.
                insertCommand.Parameters.AddWithValue(Messages.ajy(), listing.Price.HasValue ? (object)listing.Price!.Value : DBNull.Value);
                insertCommand.ExecuteNonQuery();
            }

            transaction.Commit();

            // The count runs after Commit on the same connection, so it sees the committed rows
            // for this stamp and company.
            using var countCommand = connection.CreateCommand();

            countCommand.CommandText = Messages.arx();

            countCommand.Parameters.AddWithValue(Messages.aMY(), stamp);

            countCommand.Parameters.AddWithValue(Messages.Dm(), company ?? Messages.s());

            var stored = Convert.ToInt32(countCommand.ExecuteScalar());
            // A mismatch is only logged. The method still reports the number of listings it tried
            // to write.
            if (stored != listings.Count)
                PageFetcher.LogError(Messages.arq(), new Exception(Messages.arY() + listings.Count + Messages.ary() + stored + Messages.t() + Messages.arZ() + stamp + Messages.arz()));
            return listings.Count;
        }

        /// <summary>
        /// Splits the keys returned for a company and source into two ordinal sets by the second
        /// column. Rows whose value is exactly 1 go to Set and all others to ExSet. Null or empty
        /// keys are skipped, and a key can land in both sets if different rows carry different
        /// values.
        /// </summary>
        public static (HashSet<string> Set, HashSet<string> ExSet) LoadFlaggedKeys(string company, string source)
        {
            var flagged = new HashSet<string>(StringComparer.Ordinal);
            var others = new HashSet<string>(StringComparer.Ordinal);

            using var connection = SqliteStore.OpenConnection();
            using var command = connection.CreateCommand();

            command.CommandText = Messages.aSA();

            command.Parameters.AddWithValue(Messages.Dm(), company ?? Messages.s());
            command.Parameters.AddWithValue(Messages.di(), source ?? Messages.s());

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var key = reader.IsDBNull(0) ? Messages.s() : reader.GetString(0);
                if (key.Length == 0) continue;

                if (Convert.ToInt32(reader.GetValue(1)) == 1)
                    flagged.Add(key);
                else
                    others.Add(key);
            }

            return (flagged, others);
        }

        /// <summary>
        /// Reads five columns per row. Columns 1 and 3 map null to empty text, while columns 0, 2
        /// and 4 are read without a null check and expect a value.
        /// </summary>
        public static List<(string dt, string bag, int line, string pro, int search)> LoadSourceRows(string company)
        {
            var rows = new List<(string dt, string bag, int line, string pro, int search)>();
            using (var connection = SqliteStore.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = Messages.aSa();
                
                command.Parameters.AddWithValue(Messages.Dm(), company ?? Messages.s());

                using var reader = command.ExecuteReader();
                while (reader.Read())
                    rows.Add((reader.GetString(0),
                        reader.IsDBNull(1) ? Messages.s() : reader.GetString(1),
                        reader.GetInt32(2),
                        reader.IsDBNull(3) ? Messages.s() : reader.GetString(3),
                        reader.GetInt32(4)));
            }

            return rows;
        }

        /// <summary>
        /// Rebuilds ReportRow objects for one company and stamp. Reference and measure stay null
        /// when the column is null, so HasReference and the value comparisons can tell missing from
        /// empty. Most other text columns become empty text.
        /// </summary>
        public static List<ReportRow> LoadReportRows(string company, string stamp)
        {
            var rows = new List<ReportRow>();
            using (var connection = SqliteStore.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = Messages.aSB();

                command.Parameters.AddWithValue(Messages.Dm(), company ?? Messages.s());
                command.Parameters.AddWithValue(Messages.aMY(), stamp ?? Messages.s());

                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var row = new ReportRow();
                    row.SetId(reader.GetInt64(0));
                    row.SetSource(reader.GetString(1));
                    row.SetCategory(reader.IsDBNull(2) ? Messages.s() : reader.GetString(2));
                    row.SetTitle(reader.GetString(3));
                    row.SetSubtype(reader.IsDBNull(4) ? Messages.s() : reader.GetString(4));
                    row.SetRegion(reader.IsDBNull(5) ? Messages.s() : reader.GetString(5));
                    row.SetLocality(reader.IsDBNull(6) ? Messages.s() : reader.GetString(6));
                    row.SetAddress(reader.IsDBNull(7) ? Messages.s() : reader.GetString(7));
                    row.SetDescription(reader.IsDBNull(8) ? Messages.s() : reader.GetString(8));
                    row.SetNote(reader.IsDBNull(9) ? Messages.s() : reader.GetString(9));
                    row.SetTag(reader.IsDBNull(10) ? Messages.s() : reader.GetString(10));
                    row.SetReference(reader.IsDBNull(11) ? null : reader.GetString(11));
                    row.SetMeasure(reader.IsDBNull(12) ? null : (double?)reader.GetDouble(12));
                    rows.Add(row);
                }
            }

            return rows;
        }

        
        /// <summary>
        /// Only rows with a non-blank address take part, and the trimmed address is the match code.
        /// Applied counts database rows changed, which can exceed the matched row count when a
        /// grouped candidate carries several ids. Remaining lists the rows that found no candidate.
        /// </summary>
        public static (int applied, List<ReportRow> remaining) ReconcileRows(string company, string mode, IList<ReportRow> rows)
        {
            var pending = (rows ?? new List<ReportRow>()).Where(row => row != null && !string.IsNullOrWhiteSpace(row.GetAddress())).ToList();
            if (pending.Count == 0) return (0, new List<ReportRow>());

            // In this mode every pending row counts as handled and none are returned as remaining,
            // even if MarkPushed could not parse its address as a date.
            if (mode == Messages.aSb()) return (MarkPushed(company, pending), new List<ReportRow>());
            // Any other unknown mode changes nothing and hands back all pending rows.
            if (mode != Messages.Il() && mode != Messages.aSC() && mode != Messages.aSc()) return (0, pending);

            var table = mode == Messages.Il() ? Messages.aSD() : mode == Messages.aSC() ? Messages.aSd() : Messages.aSE();
            if (table == null) return (0, pending);

            // Candidates are limited to codes that some pending row uses, so later lookups scan
            // only relevant entries.
            var productKeys = new HashSet<string>(pending.Select(row => row.GetAddress().Trim()), StringComparer.Ordinal);
            var candidates = new List<MatchCandidate>();

            if (table == Messages.aSD())
            {
                // Only bills whose status reads as pushed become candidates. Their Unit is left
                // empty, so they can never match in the first pass and are reached only by the
                // grouped pass.
                foreach (var entry in LedgerStore.LoadBills(company))
                {
                    if (!IsPushedValue(entry.Status)) continue;
                    if (productKeys.Contains(entry.Name ?? Messages.s()))
                        candidates.Add(new MatchCandidate
                        {
                            Ids = new long[] { entry.Id },
                            Code = entry.Name,
                            Unit = Messages.s(),
                            Region = Reconciler.ResolveAccountPair(entry, company).Item2,
                            Record = entry,
                            Value = entry.NetAmount > 0 ? entry.NetAmount : entry.GrossAmount
                        });
                }
            }
            else
            {
                // In grouped mode, source rows that share columns 1 and 2 and the normalized
                // columns 3 and 4 merge into one candidate that carries all of their ids.
                var grouped = table == Messages.aSd();

                using var sourceConnection = SqliteStore.OpenConnection();
                using var command = sourceConnection.CreateCommand();

                // The query text is put together from fixed fragments around the table value
                // chosen from the mode; only the company is bound as a parameter.
                command.CommandText = $"{Messages.aSe()}{(grouped ? Messages.aSf() : Messages.aSF())}{Messages.aSG()}{(grouped ? Messages.aSH() : Messages.aSg())}{Messages.aSh()}{table}{Messages.aSI()}";

                command.Parameters.AddWithValue(Messages.Dm(), company ?? Messages.s());

                var found = new List<(long, string, string, string, string, double)>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var name = reader.GetString(1);
                        if (productKeys.Contains(name))
                            found.Add((
                                reader.GetInt64(0),
                                name,
                                reader.GetString(2),
                                reader.GetString(3),
                                reader.GetString(4),
                                Math.Abs(Convert.ToDouble(reader.GetValue(5), CultureInfo.InvariantCulture))
                            ));
                    }

                foreach (var group in grouped
                    ? found.GroupBy(x => (x.Item3, x.Item2, NormalizeKey(x.Item4), NormalizeKey(x.Item5)))
                        .Select(g => g.ToList())
                    : found.Select(x => new List<(long, string, string, string, string, double)> { x }))
                {
                    // Unit, region and value come from the first item of the group. In grouped
                    // mode the items already agree on unit and region, but the value may differ
                    // between them.
                    candidates.Add(new MatchCandidate
                    {
                        Ids = group.Select(item => item.Item1).ToArray(),
                        Code = group[0].Item2,
                        Unit = group[0].Item3,
                        Region = group[0].Item4,
                        Value = group[0].Item6
                    });
                }
            }

            // Working copy from which each candidate is removed once used, so no candidate can
            // satisfy two rows.
            var available = candidates.ToList();
            var matched = new List<MatchCandidate>();
            var unmatched = new List<ReportRow>();

            foreach (var row in pending)
            {
                var key = row.GetAddress().Trim();

                // First pass: the first unused candidate with the same code, a non-empty unit
                // equal to the row's locality, and a region equal to the row's description, with
                // both compared after normalizing.
                var candidate = available.FirstOrDefault(c =>
                    c.Code == key &&
                    c.Unit.Length > 0 &&
                    NormalizeKey(c.Unit) == NormalizeKey(row.GetLocality()) &&
                    NormalizeKey(c.Region) == NormalizeKey(row.GetDescription()));

                if (candidate == null)
                    unmatched.Add(row);
                else
                {
                    available.Remove(candidate);
                    matched.Add(candidate);
                }
            }

            var remaining = new List<ReportRow>();

            // Second pass: rows that are still unmatched are grouped by code, normalized
            // description and rounded measure, and candidates are compared on code, region and,
            // when the row has a measure, the same rounded value.
            foreach (var group in unmatched.GroupBy(row => (Key: row.GetAddress().Trim(), Region: NormalizeKey(row.GetDescription()), Value: FormatValue(row.GetMeasure()))))
            {
                var hits = available.Where(c =>
                    c.Code == group.Key.Key &&
                    NormalizeKey(c.Region) == group.Key.Region &&
                    (group.Key.Value.Length == 0 || FormatValue(c.Value) == group.Key.Value)).ToList();

                // Matches only when the group has at least as many rows as candidate hits. With 3
                // rows and 2 hits, both candidates match and the last row is returned as
                // remaining. With 1 row and 2 hits, nothing matches because it is unclear which
                // candidate belongs to the row.
                if (hits.Count > 0 && group.Count() >= hits.Count)
                {
                    matched.AddRange(hits);
                    available.RemoveAll(hits.Contains);
                    // Skip keeps the rows past the first hits.Count in the group's order, so it is
                    // the later rows that stay unmatched.
                    remaining.AddRange(group.Skip(hits.Count));
                }
                else
                {
                    remaining.AddRange(group);
                }
            }


            if (matched.Count == 0) return (0, remaining);

            int applied = 0;
            using (var connection = SqliteStore.OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                // One update per id, all in one transaction, so either every matched id is updated
                // or none are.
                foreach (var id in matched.SelectMany(c => c.Ids))
                {
                    using var updateCommand = connection.CreateCommand();
                    updateCommand.Transaction = transaction;
                    
                    updateCommand.CommandText = Messages.aSi() + table + Messages.aSJ();
                    
                    updateCommand.Parameters.AddWithValue(Messages.Dm(), company ?? Messages.s());
                    updateCommand.Parameters.AddWithValue(Messages.da(), id);
                    applied += updateCommand.ExecuteNonQuery();
                }
                transaction.Commit();
            }

            // Only bill candidates carry a Record. Their identities are saved after the commit, so
            // a failure there does not undo the status updates.
            var records = matched.Where(c => c.Record != null).Select(c => c.Record).ToList();
            if (records.Count > 0) LedgerStore.SaveBillIdentities(company, records);

            return (applied, remaining);
        }

        /// <summary>
        /// Null becomes empty text before trimming and upper-casing, so null and blank compare
        /// equal.
        /// </summary>
        private static string NormalizeKey(string value) => (value ?? Messages.s()).Trim().ToUpperInvariant();

        /// <summary>
        /// Each row's trimmed address is parsed in one date format and rewritten in another.
        /// Unparsable addresses are dropped and duplicates merged, so three rows on the same day
        /// cause a single update. Returns the total number of database rows affected.
        /// </summary>
        private static int MarkPushed(string company, IList<ReportRow> rows)
        {
            var dates = rows
                .Select(row => row.GetAddress().Trim())
                .Select(value => DateTime.TryParseExact(value, Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date.ToString(Messages.Bs(), CultureInfo.InvariantCulture) : null)
                .Where(value => value != null)
                .Distinct()
                .ToList();
            int updated = 0;
            using var connection = SqliteStore.OpenConnection();
            using var transaction = connection.BeginTransaction();

            foreach (var date in dates)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = Messages.aSj();
                command.Parameters.AddWithValue(Messages.Dm(), company ?? Messages.s());
                command.Parameters.AddWithValue(Messages.dE(), date);
                updated += command.ExecuteNonQuery();
            }

            transaction.Commit();
            return updated;
        }

        /// <summary>
        /// Null counts as empty, and the comparison trims and ignores case, so " PUSHED " and
        /// "pushed" give the same result when they match the label.
        /// </summary>
        public static bool IsPushedValue(string value) => string.Equals((value ?? Messages.s()).Trim(), Messages.gu(), StringComparison.OrdinalIgnoreCase);
        public static bool IsErrorValue(string value) => string.Equals((value ?? Messages.s()).Trim(), Messages.Ir(), StringComparison.OrdinalIgnoreCase);

        public enum MatchStatus { Pending = 0, Pushed = 1, Processed = 2 }

        /// <summary>
        /// Pending and every other value map to the same label that IsErrorValue checks, so a
        /// Pending label reads back as an error value.
        /// </summary>
        public static string StatusLabel(MatchStatus status) => status switch
        {
            MatchStatus.Processed => Messages.IN(),
            MatchStatus.Pushed => Messages.gu(),
            _ => Messages.Ir()
        };

        /// <summary>
        /// A Pushed status gets an empty note. Processed and all other statuses get their own note
        /// text.
        /// </summary>
        private static string StatusNote(MatchStatus status) => status switch
        {
            MatchStatus.Processed => Messages.Ix(),
            MatchStatus.Pushed => Messages.s(),
            _ => Messages.aSK()
        };

        /// <summary>
        /// Label and note are always set together from the same status, so they cannot disagree.
        /// </summary>
        public static void ApplyStatus(Bill bill, MatchStatus status)
        {
            bill.Status = StatusLabel(status);
            bill.StatusNote = StatusNote(status);
        }

        public static void ApplyStatus(BillItem item, MatchStatus status)
        {
            item.Status = StatusLabel(status);
            item.StatusNote = StatusNote(status);
        }

        /// <summary>
        /// True when the value is non-empty and FindMatch finds it in either of the two lookups.
        /// </summary>
        public static bool IsPlaceKnown(string value) => !string.IsNullOrEmpty(value) && (ColumnFormatter.FindMatch(value, Messages.aSk()) != null || ColumnFormatter.FindMatch(value, Messages.aSL()) != null);


        /// <summary>
        /// Plain holder for one stored report row. ReconcileRows matches on address, locality,
        /// description and measure, and ClassifyObservations on locality, region, address,
        /// description, measure and reference.
        /// </summary>
        public class ReportRow
        {
            public long GetId() => id;
            public void SetId(long value) { id = value; }

            public string GetSource() => source;
            public void SetSource(string value) { source = value; }

            public string GetCategory() => category;
            public void SetCategory(string value) { category = value; }

            public string GetTitle() => title;
            public void SetTitle(string value) { title = value; }

            public string GetSubtype() => subtype;
            public void SetSubtype(string value) { subtype = value; }

            public string GetRegion() => region;
            public void SetRegion(string value) { region = value; }

            public string GetLocality() => locality;
            public void SetLocality(string value) { locality = value; }

            public string GetAddress() => address;
            public void SetAddress(string value) { address = value; }

            public string GetDescription() => description;
            public void SetDescription(string value) { description = value; }

            public double? GetMeasure() => measure;
            public void SetMeasure(double? value) { measure = value; }

            public string GetNote() => note;
            public void SetNote(string value) { note = value; }

            public string GetTag() => tag;
            public void SetTag(string value) { tag = value; }

            public string GetReference() => reference;
            public void SetReference(string value) { reference = value; }

            /// <summary>
            /// Whitespace counts as no reference. Rows with a reference are left out of
            /// ClassifyObservations matching.
            /// </summary>
            public bool HasReference() => !string.IsNullOrWhiteSpace(GetReference());

            private long id;
            private string source;
            private string category;
            private string title;
            private string subtype;
            private string region;
            private string locality;
            private string address;
            private string description;
            private double? measure;
            private string note;
            private string tag;
            private string reference;
        }


        /// <summary>
        /// One matchable target. Ids holds several ids when grouped source rows were merged, and
        /// Record is set only for bill candidates so their identities can be saved after matching.
        /// </summary>
        private sealed class MatchCandidate
        {
            public long[] Ids;
            public string Code;
            public string Unit;
            public string Region;
            public double Value;
            public LedgerEntry Record;
        }


        /// <summary>
        /// Item to classify. Index selects its Threshold, and the default of -1 means there is
        /// none, which makes ClassifyObservations mark the item Processed at once.
        /// </summary>
        public sealed class Observation
        {
            public int GetIndex() => index;
            public void SetIndex(int value) { index = value; }


            public string GetSource() => source;
            public void SetSource(string value) { source = value; }

            public string GetCategory() => category;
            public void SetCategory(string value) { category = value; }

            public string GetTitle() => title;
            public void SetTitle(string value) { title = value; }

            public string GetRegion() => region;
            public void SetRegion(string value) { region = value; }

            public double? GetValue2() => value;
            public void SetValue(double? newValue) { value = newValue; }

            public MatchStatus GetStatus() => status;
            public void SetStatus(MatchStatus newStatus) { status = newStatus; }

            private int index = -1;
            private string source;
            private string category;
            private string title;
            private string region;
            private double? value;
            private MatchStatus status;
        }


        /// <summary>
        /// Per-index limits for ClassifyObservations. Count is compared with Limit only when
        /// HasLimit is set, and AllowExtra makes every observation with that index Processed.
        /// </summary>
        public sealed class Threshold
        {
            public int GetCount() => count;
            public void SetCount(int value) { count = value; }

            public bool GetHasLimit() => hasLimit;
            public void SetHasLimit(bool value) { hasLimit = value; }

            public int GetLimit() => limit;
            public void SetLimit(int value) { limit = value; }

            public bool GetAllowExtra() => allowExtra;
            public void SetAllowExtra(bool value) { allowExtra = value; }

            private int count;
            private bool hasLimit;
            private int limit;
            private bool allowExtra;
        }


        /// <summary>
        /// Gives every observation a status, first from its threshold alone and then, for those
        /// still pending, from matches against report rows without a reference. Rows already
        /// matched by Pushed observations are used up first, so pending ones cannot claim them.
        /// </summary>
        public static void ClassifyObservations(IList<Observation> observations, IList<Threshold> thresholds, IList<ReportRow> rows)
        {
            List<ReportRow> unmatchedRows = null;

            foreach (var observation in observations)
            {
                var threshold = GetThreshold(observation);
                // No threshold or AllowExtra gives Processed. A limit of 3 with count 2 gives
                // Pushed. A limit of 0 with count 1 gives Processed. No limit, or a limit of 1
                // with count 3, leaves Pending.
                observation.SetStatus(threshold == null || threshold.GetAllowExtra() ? MatchStatus.Processed : threshold.GetHasLimit() && threshold.GetLimit() >= threshold.GetCount() ? MatchStatus.Pushed : threshold.GetHasLimit() && threshold.GetLimit() == 0 ? MatchStatus.Processed : MatchStatus.Pending);
            }

            var pending = observations.Where(observation => observation.GetStatus() == MatchStatus.Pending).ToList();
            // Leaves the first-pass statuses as they are when nothing is pending or no rows are
            // given.
            if (pending.Count == 0 || rows == null) return;

            unmatchedRows = rows.Where(row => row != null && !row.HasReference()).ToList();
            // The result is discarded; this call only removes the rows that Pushed observations
            // match from unmatchedRows.
            MatchObservations(observations.Where(observation => observation.GetStatus() == MatchStatus.Pushed), null);

            var partlyMatched = new HashSet<Observation>();
            var matched = MatchObservations(pending, partlyMatched);
            // Every pending observation has a valid index here, because one with no threshold was
            // already made Processed.
            foreach (var group in pending.GroupBy(observation => observation.GetIndex()))
            {
                var threshold = thresholds[group.Key];
                var matchedCount = group.Count(matched.Contains);
                var overLimit = threshold.GetHasLimit() && matchedCount > threshold.GetLimit();
                // Exact needs the matched count to equal the limit and no observation in the group
                // to be only partly matched.
                var exact = threshold.GetHasLimit() && matchedCount == threshold.GetLimit() && !group.Any(partlyMatched.Contains);
                // If the group went over its limit, all of it stays Pending. Otherwise matched
                // observations become Pushed, the rest become Processed if exact, and Pending if
                // not.
                foreach (var observation in group) observation.SetStatus(overLimit ? MatchStatus.Pending : matched.Contains(observation) ? MatchStatus.Pushed : exact ? MatchStatus.Processed : MatchStatus.Pending);
            }

            Threshold GetThreshold(Observation observation)
            {
                if (observation.GetIndex() < 0 || thresholds == null || observation.GetIndex() >= thresholds.Count) return null;
                return thresholds[observation.GetIndex()];
            }

            // Pass one pairs each observation with the first row that has the same trimmed
            // locality, the same key and, when both values exist, values within 0.011. So 10.00
            // matches 10.01 but not 10.02. Pass two matches the leftovers in groups.
            HashSet<Observation> MatchObservations(IEnumerable<Observation> candidates, HashSet<Observation> partial)
            {
                var found = new HashSet<Observation>();
                var leftover = new List<Observation>();

                foreach (var observation in candidates)
                {
                    var category = (observation.GetCategory() ?? Messages.s()).Trim();
                    // An observation with a blank category skips pass one and can only match in
                    // pass two.
                    var row = category.Length == 0 ? null : unmatchedRows.FirstOrDefault(r =>
                        string.Equals((r.GetLocality() ?? Messages.s()).Trim(), category, StringComparison.Ordinal) &&
                        BuildKey(r.GetRegion(), r.GetAddress(), r.GetDescription()) == BuildKey(observation.GetSource(), observation.GetTitle(), observation.GetRegion()) &&
                        (!observation.GetValue2().HasValue || !r.GetMeasure().HasValue || Math.Abs(observation.GetValue2().Value - r.GetMeasure().Value) < 0.011));
                    if (row != null)
                    {
                        unmatchedRows.Remove(row);
                        found.Add(observation);
                    }
                    else
                        leftover.Add(observation);
                }

                // Leftovers are grouped by key and rounded value, so identical observations
                // compete for rows as one block.
                foreach (var group in leftover.GroupBy(observation => BuildKey(observation.GetSource(), observation.GetTitle(), observation.GetRegion()) + Messages.dB() + FormatRoundedValue(observation.GetValue2())))
                {
                    var first = group.First();
                    var key = BuildKey(first.GetSource(), first.GetTitle(), first.GetRegion());
                    var value = FormatRoundedValue(first.GetValue2());

                    var hits = unmatchedRows.Where(r => BuildKey(r.GetRegion(), r.GetAddress(), r.GetDescription()) == key && (value.Length == 0 || !r.GetMeasure().HasValue || FormatRoundedValue(r.GetMeasure()) == value)).ToList();
                    // Up to the group's size of matching rows are consumed even when there are too
                    // few, so those rows are no longer available to later groups.
                    foreach (var hit in hits.Take(group.Count())) unmatchedRows.Remove(hit);

                    // With 3 observations and 3 or more hits, all three are found. With 2 hits,
                    // all three are marked partial and none is found.
                    if (hits.Count >= group.Count()) found.UnionWith(group);
                    else if (hits.Count > 0) partial?.UnionWith(group);
                }

                return found;
            }
        }

        /// <summary>
        /// Rounds to two decimals before formatting with the invariant culture, so 3.14159 and
        /// 3.1404 both compare as 3.14. Null gives empty text, which callers treat as matching any
        /// value.
        /// </summary>
        internal static string FormatValue(double? value) => value == null ? Messages.s() : Math.Round(value.Value, 2).ToString(Messages.nX(), CultureInfo.InvariantCulture);

        /// <summary>
        /// Trims all three parts but upper-cases only the first and third. The middle part stays
        /// case-sensitive.
        /// </summary>
        internal static string BuildKey(string first, string second, string third)
            => $"{(first ?? Messages.s()).Trim().ToUpperInvariant()}{Messages.dB()}{(second ?? Messages.s()).Trim()}{Messages.dB()}{(third ?? Messages.s()).Trim().ToUpperInvariant()}";

        /// <summary>
        /// Same rounding and formatting as FormatValue, used on the ClassifyObservations side.
        /// </summary>
        internal static string FormatRoundedValue(double? value) => value == null ? Messages.s() : Math.Round(value.Value, 2).ToString(Messages.nX(), CultureInfo.InvariantCulture);

        /// <summary>
        /// Runs one command per key inside a single transaction that commits once at the end. A
        /// null key is passed as empty text.
        /// </summary>
        public static void DeleteMarked(string company, IEnumerable<string> keys)
        {
            using var connection = SqliteStore.OpenConnection();
            using var transaction = connection.BeginTransaction();

            foreach (var key in keys)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;

                command.CommandText = Messages.aSl();

                command.Parameters.AddWithValue(Messages.Dm(), company ?? Messages.s());
                command.Parameters.AddWithValue(Messages.dq(), key ?? Messages.s());
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }

    }
}
