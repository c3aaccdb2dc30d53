/*
 * Pulls reference codes out of entry text, stores them per company in the local SQLite store, and
 * later uses them to recognise new ledger entries and fill in their ledger names. It also carries
 * stored settings over when ledgers or groups are renamed, and holds small helper classes and
 * structs used by BillAllocator's matching and paging code. GetPageSet is the only parser:
 * SavePages and SaveAliases write its codes to the database, and LoadPageNames and ResolvePages
 * read them back. GetCachedPages supplies the known ledger names that gate SavePages. Every
 * database method calls EnsureSchema first, so the table exists before it is queried. PageRenamer
 * works only through SqliteStore key/value pairs.
 */
using Microsoft.Data.Sqlite;
using Reconciliation;
using WebHost;
using Resources;

namespace Reporting2
{
    public static partial class BillAllocator
    {
        private sealed partial class GroupKeyBuilder
        {
            /// <summary>
            /// Reads only the bill in Item2 and passes it to Amount; the nullable double in Item1
            /// plays no part in the result.
            /// </summary>
            internal global::System.Double AmountOf(global::System.ValueTuple<global::System.Double?, Bill> entry) => this.Amount(entry.Item2);
        }

        private sealed class PageUpdater
        {
            public global::WebHost.BillOutcome outcome;
            /// <summary>
            /// Maps a bill to its override text. When this is null, Apply always takes the status
            /// branch.
            /// </summary>
            public global::System.Collections.Generic.IReadOnlyDictionary<Bill, global::System.String> overrides;
            public global::System.Collections.Generic.HashSet<Bill> excluded;
            /// <summary>
            /// Position of each cart line. Lines missing from it get index -1 in ToObservation.
            /// </summary>
            public global::System.Collections.Generic.Dictionary<CartLine, global::System.Int32> indexes;
            public global::System.Func<Bill, global::System.Boolean> includeFilter;

            /// <summary>
            /// Takes one of two paths. When outcome.E() holds and the bill has an entry in
            /// overrides, the override text goes to bill.g, or Messages.Bw() when the text is
            /// blank. bill.H then receives Messages.s(), unless RecordStore.IsErrorValue reports
            /// bill.o() as an error value, in which case nothing more happens. Every other bill,
            /// including every bill when overrides is null, is marked MatchStatus.Processed.
            /// </summary>
            internal void Apply(Bill bill)
            {
                if (this.outcome.IsPartial && this.overrides != null && this.overrides.TryGetValue(bill, out var value))
                {
                    bill.Status = global::System.String.IsNullOrWhiteSpace(value) ? Messages.Bw() : value;
                    if (!global::Reporting2.RecordStore.IsErrorValue(bill.StatusText()))
                    {
                        bill.StatusNote = Messages.s();
                        return;
                    }
                }
                else
                {
                    global::Reporting2.RecordStore.ApplyStatus(bill, global::Reporting2.RecordStore.MatchStatus.Processed);
                    return;
                }
            }

            /// <summary>
            /// Membership uses the excluded set's own comparer, so whether two bills count as the
            /// same depends on how that set was built.
            /// </summary>
            internal global::System.Boolean IsIncluded(Bill bill) => !this.excluded.Contains(bill);

            /// <summary>
            /// Fills one RecordStore.Observation from a cart line: index, source, category, title,
            /// region and value, in that order, on the same instance.
            /// </summary>
            internal global::Reporting2.RecordStore.Observation ToObservation(CartLine line)
            {
                var observation = new global::Reporting2.RecordStore.Observation();
                // -1 marks a line with no recorded position; TryGetValue avoids a
                // KeyNotFoundException for such lines.
                observation.SetIndex(this.indexes.TryGetValue(line, out var index) ? index : -1);
                observation.SetSource(line.Narration);
                // Excluded lines get Messages.s() as their category instead of their ledger name.
                observation.SetCategory(line.IsExcluded ? Messages.s() : line.LedgerName);
                var titled = observation;
                var title = line.GroupName;
                // Only a null group name triggers the fallback; an empty or blank group name is
                // kept as the title. The fallback is today's local date formatted with
                // Messages.BU() under the invariant culture, so the text does not vary with the
                // user's regional settings.
                if (title == null)
                {
                    title = global::System.DateTime.Today.ToString(Messages.BU(), global::System.Globalization.CultureInfo.InvariantCulture);
                }

                titled.SetTitle(title);
                observation.SetRegion(line.ItemName);
                var valued = observation;
                global::System.Double? value;
                // Only the first voucher counts, and its sign is dropped: a first voucher whose
                // J() gives -250.5 yields 250.5. A line with no vouchers gets a null value rather
                // than zero.
                if (line.Vouchers.Count > 0)
                {
                    value = new global::System.Double?(global::System.Math.Abs(line.Vouchers[0].BillTotal));
                }
                else
                {
                    global::System.Double? none;
                    none = default;
                    value = none;
                }

                valued.SetValue(value);
                return observation;
            }
        }

        private sealed class TransactionMatcher
        {
            public global::System.String name;
            public global::System.Func<Transaction, global::System.Boolean> filter;

            /// <summary>
            /// OrdinalIgnoreCase treats 'Rent' and 'RENT' as equal. Two nulls are also equal, so a
            /// null a() matches when name is null too.
            /// </summary>
            internal global::System.Boolean Matches(Transaction transaction) => global::System.String.Equals(transaction.GetLedgerName(), this.name, global::System.StringComparison.OrdinalIgnoreCase);
        }

        private sealed class PageRenderer
        {
            public global::System.String column;
            public global::System.Func<AllocationEntry, global::System.String> formatter;
            public global::System.Func<AllocationEntry, global::System.Double> selector;

            /// <summary>
            /// Scales the item's quantity by 100 before formatting, so a quantity of 0.125 reaches
            /// FormatLine as 12.5. The column is passed along to the shared cachedRuleSet.
            /// </summary>
            internal global::System.String Format(AllocationEntry entry) => BillAllocator.cachedRuleSet.FormatLine(this.column, ((global::System.Double?)(entry.Item.Quantity * 100.0)));

            /// <summary>
            /// An ordinal, case-sensitive test: only a column exactly equal to Messages.lv() reads
            /// Adjustment. Every other column, null included, reads Total.
            /// </summary>
            internal global::System.Double Select(AllocationEntry entry) => string.Equals(this.column, Messages.lv(), global::System.StringComparison.Ordinal) ? entry.Adjustment : entry.Total;
        }

        private struct PageRecord
        {
            public CartLine line;
            public global::System.Double amount;
            public global::System.Text.StringBuilder builder;
        }

        /// <summary>
        /// Carries the same five fields as PageSnapshot. Being a struct, each copy holds its own
        /// values.
        /// </summary>
        private struct PageState
        {
            public global::System.Double amount;
            public global::System.Boolean roundUp;
            public global::System.Double minimum;
            public global::Reconciliation.FeeSchedule schedule;
            public global::System.Double maximum;
        }

        private struct PageInfo
        {
            public ValueFormatter formatter;
            public global::System.DateTime date;
            public global::System.Collections.Generic.List<global::System.DateTime> dates;
        }

        private struct PageMetrics
        {
            public global::System.Double value;
        }

        private sealed class PageMatcher
        {
            public global::Reporting2.RecordStore.ReportRow row;

            /// <summary>
            /// All three fields must agree. Narration and ItemName are compared ignoring case, but
            /// GroupName must equal the row's address exactly, so 'Main' and 'MAIN' count as
            /// different groups.
            /// </summary>
            internal global::System.Boolean Matches(CartLine line) => string.Equals(line.Narration, this.row.GetRegion(), global::System.StringComparison.OrdinalIgnoreCase) && string.Equals(line.GroupName, this.row.GetAddress(), global::System.StringComparison.Ordinal) && string.Equals(line.ItemName, this.row.GetDescription(), global::System.StringComparison.OrdinalIgnoreCase);
        }

        private sealed class ExclusionMatcher
        {
            public global::System.Collections.Generic.HashSet<global::System.String> regions;
            public global::System.Collections.Generic.HashSet<global::System.String> rowKeys;
            public global::System.Collections.Generic.HashSet<global::System.String> lineKeys;

            /// <summary>
            /// Rows that have a reference never match, whatever their region. For other rows, a
            /// null region is looked up as Messages.s() using the regions set's own comparer.
            /// </summary>
            internal global::System.Boolean MatchesRegion(global::Reporting2.RecordStore.ReportRow row)
            {
                if (row.HasReference())
                {
                    return false;
                }

                return this.regions.Contains(row.GetRegion() ?? Messages.s());
            }

            /// <summary>
            /// Rows and lines are both keyed through BillAllocator.JoinKey: rows by address and
            /// locality, lines by group and ledger name. A key absent from its set marks the row or
            /// line as new.
            /// </summary>
            internal global::System.Boolean IsNewRow(global::Reporting2.RecordStore.ReportRow row) => !this.rowKeys.Contains(BillAllocator.JoinKey(row.GetAddress(), row.GetLocality()));

            internal global::System.Boolean IsNewLine(CartLine line) => !this.lineKeys.Contains(BillAllocator.JoinKey(line.GroupName, line.LedgerName));
        }

        private sealed class ProductMatcher
        {
            public global::System.String name;

            /// <summary>
            /// The record's a() value is null-guarded and trimmed before the case-insensitive
            /// compare. name is used as given, so a name with leading or trailing whitespace never
            /// matches.
            /// </summary>
            internal global::System.Boolean Matches(FileRecord record) => global::System.String.Equals((record.Name ?? Messages.s()).Trim(), this.name, global::System.StringComparison.OrdinalIgnoreCase);
        }

        private struct PageSnapshot
        {
            public global::System.Double amount;
            public global::System.Boolean roundUp;
            public global::System.Double minimum;
            public global::Reconciliation.FeeSchedule schedule;
            public global::System.Double maximum;
        }
    }

    public static class PageStore
    {
        /// <summary>
        /// MarkerPattern gates the whole parse: text without a match yields no codes. It ignores
        /// case, although GetPageSet already upper-cases its input.
        /// </summary>
        private static readonly global::System.Text.RegularExpressions.Regex MarkerPattern = new global::System.Text.RegularExpressions.Regex(Messages.aVZ(), global::System.Text.RegularExpressions.RegexOptions.IgnoreCase | global::System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// CodePattern and FallbackPattern are case-sensitive but are only run on upper-cased text.
        /// GetPageSet reads the first capture group of each match.
        /// </summary>
        private static readonly global::System.Text.RegularExpressions.Regex CodePattern = new global::System.Text.RegularExpressions.Regex(Messages.aVz(), global::System.Text.RegularExpressions.RegexOptions.Compiled);
        private static readonly global::System.Text.RegularExpressions.Regex FallbackPattern = new global::System.Text.RegularExpressions.Regex(Messages.avA(), global::System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Cached known names stay valid for ten seconds. A repeat call for the same company within
        /// that window skips the LedgerStore queries.
        /// </summary>
        private static readonly global::System.TimeSpan CacheLifetime = global::System.TimeSpan.FromSeconds(10.0);
        /// <summary>
        /// A single-entry cache: these three fields describe one company at a time, so asking for
        /// another company replaces them. They are read and written only under cacheLock.
        /// </summary>
        private static global::System.String cachedCompany;
        private static global::System.Collections.Generic.HashSet<global::System.String> cachedNames;
        private static global::System.DateTime cachedAt;
        private static readonly global::System.Object cacheLock = new global::System.Object();

        /// <summary>
        /// Returns the reference codes found in text, compared ignoring case. For example, when the
        /// marker is present, a 15-character capture holding 9 digits is kept. A 10-character
        /// capture, or a 14-character one with only 5 digits, is dropped.
        /// </summary>
        public static global::System.Collections.Generic.HashSet<global::System.String> GetPageSet(global::System.String text)
        {
            var pages = new global::System.Collections.Generic.HashSet<global::System.String>(global::System.StringComparer.OrdinalIgnoreCase);
            // Null text is treated as Messages.s(). Upper-casing with the invariant culture makes
            // the result independent of the user's locale.
            var upper = (text ?? Messages.s()).ToUpperInvariant();
            if (upper.Length == 0 || !MarkerPattern.IsMatch(upper))
            {
                return pages;
            }

            foreach (global::System.Text.RegularExpressions.Match match in CodePattern.Matches(upper))
            {
                var code = match.Groups[1].Value;
                // A code must be 12 to 30 characters long, inclusive, with at least eight digits.
                // The digit predicate is created once and kept in DigitCheck.Predicate for later
                // calls.
                if (code.Length >= 12 && code.Length <= 30 && global::System.Linq.Enumerable.Count<global::System.Char>(code, PageStore.DigitCheck.Predicate ??= new global::System.Func<global::System.Char, global::System.Boolean>(global::System.Char.IsDigit)) >= 8)
                {
                    pages.Add(code);
                }
            }

            // The fallback runs only when the main pattern found nothing. Its result is accepted
            // only when it gives exactly one distinct capture; two different captures are
            // ambiguous and leave the set empty.
            if (pages.Count == 0)
            {
                var fallback = new global::System.Collections.Generic.HashSet<global::System.String>();
                foreach (global::System.Text.RegularExpressions.Match match in FallbackPattern.Matches(upper))
                {
                    fallback.Add(match.Groups[1].Value);
                }

                if (fallback.Count == 1)
                {
                    pages.Add(global::System.Linq.Enumerable.First<global::System.String>(fallback));
                }
            }

            return pages;
        }

        /// <summary>
        /// Blank names never match. Other names are trimmed and looked up, ignoring case, in the
        /// cached names for the company.
        /// </summary>
        public static global::System.Boolean ContainsPage(global::System.String company, global::System.String name)
        {
            if (global::System.String.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            return PageStore.GetCachedPages(company).Contains(name.Trim());
        }

        /// <summary>
        /// Returns a fresh copy every time, so callers may change it without touching the cache. A
        /// null company is keyed as Messages.s() in the cache but passed to LedgerStore as null.
        /// </summary>
        public static global::System.Collections.Generic.HashSet<global::System.String> GetCachedPages(global::System.String company)
        {
            var key = company ?? Messages.s();
            lock (cacheLock)
            {
                if (cachedCompany == key && cachedNames != null && global::System.DateTime.UtcNow - cachedAt < CacheLifetime)
                {
                    return new global::System.Collections.Generic.HashSet<global::System.String>(cachedNames, global::System.StringComparer.OrdinalIgnoreCase);
                }
            }

            // The lock is released while loading, so two threads can load at the same time;
            // whichever finishes last overwrites the cache.
            var names = new global::System.Collections.Generic.HashSet<global::System.String>(global::System.StringComparer.OrdinalIgnoreCase);
            try
            {
                // Alternate names and the names in the CashAccounts.AccountSources groups merge
                // into one case-insensitive set, and duplicates collapse.
                foreach (var alternate in global::Reconciliation.LedgerStore.LoadAlternateNames(company))
                {
                    names.Add(alternate);
                }

                foreach (var grouped in global::Reconciliation.LedgerStore.LoadNamesInGroups(company, global::Reconciliation.CashAccounts.AccountSources))
                {
                    names.Add(grouped);
                }
            }
            catch
            {
                return new global::System.Collections.Generic.HashSet<global::System.String>(names, global::System.StringComparer.OrdinalIgnoreCase);
            }

            // Any exception from LedgerStore is swallowed. Whatever names were gathered before it,
            // possibly none, are then returned without being cached.
            lock (cacheLock)
            {
                cachedCompany = key;
                cachedNames = names;
                cachedAt = global::System.DateTime.UtcNow;
            }

            return new global::System.Collections.Generic.HashSet<global::System.String>(names, global::System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs the creation statement and then a count query; the third statement runs only when
        /// the count is zero. Each call opens its own connection. Every other database method here
        /// calls it first, so the creation statement runs on every such call.
        /// </summary>
        public static void EnsureSchema()
        {
            using (var connection = global::WebHost.SqliteStore.OpenConnection())
            {
                using (var create = connection.CreateCommand())
                {
                    create.CommandText = Messages.aVu();
                    create.ExecuteNonQuery();
                    using (var count = connection.CreateCommand())
                    {
                        count.CommandText = Messages.aVV();
                        // Convert.ToInt64 accepts the boxed integer that SQLite returns. A null
                        // result converts to zero and so triggers the third statement.
                        if (global::System.Convert.ToInt64(count.ExecuteScalar()) == 0)
                        {
                            using (var migrate = connection.CreateCommand())
                            {
                                migrate.CommandText = Messages.aVv();
                                migrate.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one row for each code found in an entry's C() text, along with the company,
        /// entry.F() and entry.e(). Everything runs inside one transaction committed at the end; if
        /// a command throws, disposing the uncommitted transaction rolls the whole batch back.
        /// </summary>
        public static void SavePages(global::System.String company, global::System.Collections.Generic.IEnumerable<global::WebHost.LedgerEntry> entries)
        {
            PageStore.EnsureSchema();
            using (var connection = global::WebHost.SqliteStore.OpenConnection())
            {
                using (var transaction = connection.BeginTransaction())
                {
                    // Fetched once, before the loop, and possibly served from the ten-second
                    // cache.
                    var knownNames = PageStore.GetCachedPages(company);
                    // A null entries argument is treated as an empty sequence, which commits an
                    // empty transaction.
                    foreach (var entry in entries ?? global::System.Linq.Enumerable.Empty<global::WebHost.LedgerEntry>())
                    {
                        // An entry is kept only when F() is non-blank and its trimmed value is
                        // among the company's known names. Codes from all other entries are not
                        // saved.
                        if (global::System.String.IsNullOrWhiteSpace(entry.F()) || !knownNames.Contains(entry.F().Trim()))
                        {
                            continue;
                        }

                        foreach (var page in PageStore.GetPageSet(entry.C()))
                        {
                            using (var command = connection.CreateCommand())
                            {
                                command.CommandText = Messages.aVW();
                                _ = command.Parameters.AddWithValue(Messages.cv(), company ?? Messages.s());
                                _ = command.Parameters.AddWithValue(Messages.aVw(), page);
                                // F() is stored untrimmed, even though the name check used the
                                // trimmed value.
                                _ = command.Parameters.AddWithValue(Messages.dg(), entry.F() ?? Messages.s());
                                _ = command.Parameters.AddWithValue(Messages.aMY(), entry.e() ?? Messages.s());
                                _ = command.ExecuteNonQuery();
                            }
                        }
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Reads the first column of every row for the company into a case-insensitive set, so
        /// codes that differ only in case collapse into one. Returns an empty set when nothing is
        /// stored.
        /// </summary>
        public static global::System.Collections.Generic.HashSet<global::System.String> LoadPageNames(global::System.String company)
        {
            PageStore.EnsureSchema();
            var pages = new global::System.Collections.Generic.HashSet<global::System.String>(global::System.StringComparer.OrdinalIgnoreCase);
            using (var connection = global::WebHost.SqliteStore.OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = Messages.aVX();
                    _ = command.Parameters.AddWithValue(Messages.cv(), company ?? Messages.s());
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            _ = pages.Add(reader.GetString(0));
                        }

                        return pages;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike SavePages, this applies no known-name filter. Every code in every entry's C()
        /// text is written with just the company and the code, all in one transaction.
        /// </summary>
        public static void SaveAliases(global::System.String company, global::System.Collections.Generic.IEnumerable<global::WebHost.LedgerEntry> entries)
        {
            PageStore.EnsureSchema();
            using (var connection = global::WebHost.SqliteStore.OpenConnection())
            {
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var entry in entries ?? global::System.Linq.Enumerable.Empty<global::WebHost.LedgerEntry>())
                    {
                        foreach (var page in PageStore.GetPageSet(entry.C()))
                        {
                            using (var command = connection.CreateCommand())
                            {
                                command.CommandText = Messages.aVx();
                                _ = command.Parameters.AddWithValue(Messages.cv(), company ?? Messages.s());
                                _ = command.Parameters.AddWithValue(Messages.aVw(), page);
                                _ = command.ExecuteNonQuery();
                            }
                        }
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Resolve gives the stored name for a code, or Messages.s() when the code has no entry.
        /// selector keeps the Resolve delegate so it is built once per ResolvePages call.
        /// </summary>
        private sealed class AliasResolver
        {
            public global::System.Collections.Generic.Dictionary<global::System.String, global::System.String> aliases;
            public global::System.Func<global::System.String, global::System.String> selector;

            internal global::System.String Resolve(global::System.String page) => this.aliases.TryGetValue(page, out var alias) ? alias : Messages.s();
        }

        /// <summary>
        /// Counts and marks the entries whose text carries a code already stored for the company.
        /// Returns 0 at once when entries is null or empty, or when no codes are stored. Each
        /// counted entry is passed Messages.dc() through g. When its F() is blank, it also gets,
        /// through D, the first stored name among its codes that is non-empty and differs from
        /// entry.e(); if there is none, it joins the unresolved list.
        /// </summary>
        public static global::System.Int32 ResolvePages(global::System.String company, global::System.Collections.Generic.List<global::WebHost.LedgerEntry> entries)
        {
            var resolver = new PageStore.AliasResolver();
            if (entries == null || entries.Count == 0)
            {
                return 0;
            }

            var knownPages = PageStore.LoadPageNames(company);
            if (knownPages.Count == 0)
            {
                return 0;
            }

            // Maps each code to a name, ignoring case. When a code appears in several rows, the
            // last row read wins.
            resolver.aliases = new global::System.Collections.Generic.Dictionary<global::System.String, global::System.String>(global::System.StringComparer.OrdinalIgnoreCase);
            using (var connection = global::WebHost.SqliteStore.OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = Messages.aVY();
                    _ = command.Parameters.AddWithValue(Messages.cv(), company ?? Messages.s());
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            resolver.aliases[reader.GetString(0)] = reader.GetString(1);
                        }
                    }
                }
            }

            global::System.Int32 resolved = 0;
            var unresolved = new global::System.Collections.Generic.List<global::WebHost.LedgerEntry>();
            foreach (var entry in entries)
            {
                var item = new PageStore.PageItem();
                item.entry = entry;
                // Entries whose K() already equals Messages.gu() or Messages.dc() are skipped and
                // not counted.
                if (item.entry.K() == Messages.gu() || item.entry.K() == Messages.dc())
                {
                    continue;
                }

                var pages = PageStore.GetPageSet(item.entry.C());
                // At least one of the entry's codes must be in knownPages. An entry whose codes
                // are all unknown is left untouched.
                if (pages.Count == 0 || !global::System.Linq.Enumerable.Any(pages, new global::System.Func<global::System.String, global::System.Boolean>(knownPages.Contains)))
                {
                    continue;
                }

                item.entry.g(Messages.dc());
                if (global::System.String.IsNullOrWhiteSpace(item.entry.F()))
                {
                    // Codes are taken in the set's enumeration order, so when two codes both give
                    // usable names, that order decides which is picked. For example, with one code
                    // mapping to the entry's own e() value and another mapping to a different
                    // name, the different name is chosen.
                    var alias = global::System.Linq.Enumerable.FirstOrDefault(global::System.Linq.Enumerable.Select(pages, resolver.selector ??= new global::System.Func<global::System.String, global::System.String>(resolver.Resolve)), new global::System.Func<global::System.String, global::System.Boolean>(item.IsOtherAlias));
                    if (alias != null)
                    {
                        item.entry.D(alias);
                    }
                    else
                    {
                        unresolved.Add(item.entry);
                    }
                }

                // Counted whether or not a name was found, and also when F() was already filled.
                resolved++;
            }

            // The unresolved entries go to LedgerStore.UpdateBillAllocations first. Any of them
            // whose F() is still blank afterwards gets Messages.aVy() through D.
            global::Reconciliation.LedgerStore.UpdateBillAllocations(company, unresolved);
            foreach (var pending in unresolved)
            {
                if (global::System.String.IsNullOrWhiteSpace(pending.F()))
                {
                    pending.D(Messages.aVy());
                }
            }

            return resolved;
        }

        private sealed class PageItem
        {
            public global::WebHost.LedgerEntry entry;

            /// <summary>
            /// Accepts a name only when it is non-empty and differs, ignoring case, from the
            /// entry's e() value.
            /// </summary>
            internal global::System.Boolean IsOtherAlias(global::System.String alias) => alias.Length > 0 && !global::System.String.Equals(alias, this.entry.e(), global::System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds the Char.IsDigit delegate, created on first use and shared by all GetPageSet
        /// calls. The ??= assignment is not locked, so concurrent first calls may each create a
        /// delegate; either one gives the same answers.
        /// </summary>
        private static class DigitCheck
        {
            public static global::System.Func<global::System.Char, global::System.Boolean> Predicate;
        }
    }

    public static class PageRenamer
    {
        /// <summary>
        /// Each pair names a settings key and the prefix used in the change strings that
        /// RenamePages returns. PrimaryFields serve one rename category and SecondaryFields
        /// another.
        /// </summary>
        private static readonly (global::System.String FieldKey, global::System.String SyncKeyPrefix)[] PrimaryFields = [
                (Messages.avB(), Messages.avb()),
                (Messages.avC(), Messages.avc()),
                (Messages.avD(), Messages.avd()),
                (Messages.avE(), Messages.ave()),
                (Messages.avF(), Messages.avf()),
                (Messages.aOt(), Messages.avG()),
                (Messages.aOU(), Messages.avg()),
                (Messages.aOV(), Messages.avH()),
                (Messages.avh(), Messages.avI())];
        private static readonly (global::System.String FieldKey, global::System.String SyncKeyPrefix)[] SecondaryFields = [
                (Messages.agH(), Messages.avi()),
                (Messages.agh(), Messages.avJ()),
                (Messages.avj(), Messages.avK()),
                (Messages.avk(), Messages.avL()),
                (Messages.avl(), Messages.avM())];
        /// <summary>
        /// Key prefixes under which per-company mappings are stored by name. Only renames in the
        /// secondary category move them.
        /// </summary>
        private static readonly global::System.String[] MappingPrefixes = [Messages.aoc(), Messages.agI()];

        /// <summary>
        /// Applies the renames in order and returns one description string for each settings value
        /// changed. The company is trimmed first; an empty company or a null list gives an empty
        /// result. Each rename reads the values left by the one before, so A→B followed by B→C
        /// leaves C.
        /// </summary>
        public static global::System.Collections.Generic.List<global::System.String> RenamePages(global::System.String company, global::System.Collections.Generic.IEnumerable<(global::System.String category, global::System.String oldText, global::System.String newText)> renames)
        {
            var changes = new global::System.Collections.Generic.List<global::System.String>();
            company = (company ?? Messages.s()).Trim();
            if (company.Length == 0 || renames == null)
            {
                return changes;
            }

            try
            {
                foreach (var rename in renames)
                {
                    var category = rename.category;
                    var oldText = rename.oldText;
                    var newText = rename.newText;
                    // Renames with a blank name, and renames whose names are ordinally equal, are
                    // skipped. A case-only change such as 'cash' to 'Cash' still runs.
                    if (global::System.String.IsNullOrWhiteSpace(oldText) || global::System.String.IsNullOrWhiteSpace(newText) || global::System.String.Equals(oldText, newText, global::System.StringComparison.Ordinal))
                    {
                        continue;
                    }

                    (global::System.String FieldKey, global::System.String SyncKeyPrefix)[] fields = category == Messages.aJf() ? PageRenamer.PrimaryFields : (category == Messages.bo() ? PageRenamer.SecondaryFields : null);
                    // The category picks the field list by ordinal equality: Messages.aJf() gives
                    // PrimaryFields, Messages.bo() gives SecondaryFields, and any other category
                    // changes nothing.
                    if (fields != null)
                    {
                        foreach (var field in fields)
                        {
                            var fieldKey = field.FieldKey;
                            var syncPrefix = field.SyncKeyPrefix;
                            // The company-scoped key joins fieldKey, Messages.cu() and the
                            // company. When its value is blank, the global fieldKey value is read
                            // instead.
                            var companyKey = fieldKey + Messages.cu() + company;
                            var current = (global::WebHost.SqliteStore.GetValue(companyKey) ?? Messages.s()).Trim();
                            if (current.Length == 0)
                            {
                                current = (global::WebHost.SqliteStore.GetValue(fieldKey) ?? Messages.s()).Trim();
                            }

                            // Both sides are trimmed and then compared ignoring case, so a stored
                            // 'Sales' matches a rename from ' sales '.
                            if (!global::System.String.Equals(current, oldText.Trim(), global::System.StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            // The new name is always written to the company-scoped key, even when
                            // the old value came from the global key, so the global default stays
                            // unchanged.
                            global::WebHost.SqliteStore.SetValue(companyKey, newText.Trim());
                            // Each change string is the sync prefix, Messages.By(), the trimmed
                            // old name, Messages.oR() and the trimmed new name.
                            changes.Add($"{syncPrefix}{Messages.By()}{oldText.Trim()}{Messages.oR()}{newText.Trim()}");
                        }

                        // Primary renames stop here; only the secondary category goes on to move
                        // mappings.
                        if (category != Messages.bo())
                        {
                            continue;
                        }

                        foreach (var prefix in PageRenamer.MappingPrefixes)
                        {
                            var oldKey = prefix + company + Messages.cu() + oldText.Trim();
                            var newKey = prefix + company + Messages.cu() + newText.Trim();
                            var mapped = global::WebHost.SqliteStore.GetValue(oldKey);
                            // A blank old mapping leaves both keys alone. Otherwise the value is
                            // copied only when the new key is blank, so a mapping already stored
                            // under the new name wins. The old key is then set to Messages.s() in
                            // either case.
                            if (!global::System.String.IsNullOrWhiteSpace(mapped))
                            {
                                if (global::System.String.IsNullOrWhiteSpace(global::WebHost.SqliteStore.GetValue(newKey)))
                                {
                                    global::WebHost.SqliteStore.SetValue(newKey, mapped);
                                }

                                global::WebHost.SqliteStore.SetValue(oldKey, Messages.s());
                            }
                        }
                    }
                }
            }
            catch (global::System.Exception error)
            {
                // Any exception ends the whole loop. Writes already made stay in place, because
                // each SetValue stands alone, and the changes gathered so far are still returned
                // after logging.
                global::WebHost.PageFetcher.LogError(Messages.ava(), error);
            }

            return changes;
        }
    }
}
