/*
 * Stores and reads each company's accounting data in SQLite, using SqliteStore for connections and
 * for key-value settings, and pairs incoming bills with the ones already recorded. Most public
 * methods come in load/save pairs. A load maps the rows for one company id into model objects. A
 * save deletes that company's rows and reinserts the whole list inside one transaction. Bill
 * import, linking and matching share one key scheme built by FormatBillLabel and BuildBillLabel:
 * LoadRecordedKeys supplies the keys, and the nested BillMatcher pairs bills with them.
 * ImportBills and MarkChanged raise a per-company change count and call the registered listeners.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using Reporting2;
using WebHost;
using Messages = Resources.Messages;

namespace Reconciliation
{
    /// <summary>
    /// Provides data access methods for retrieving and storing Tally data in the local database.
    /// </summary>
    public static class LedgerStore
    {
        /// <summary>
        /// Multicast delegate that holds every handler added through AddChangeListener.
        /// NotifyChanged invokes it with the company id. It stays null until the first handler is
        /// added.
        /// </summary>
        private static System.Action<string>? _onLocalCompanyDataChanged;

        // UNIT SEPARATOR (U+001F) — never occurs in normal text, so it's a safe internal
        // delimiter between a party prefix and a bill key.
        private const char KeySep = '\x1F';

        // Effective-group SQL: the built-in group name when present, else the parent group.
        private const string EffectiveGroupExpr = "LOWER(COALESCE(NULLIF(BuiltInGroup,''), ParentGroup))";
        /// <summary>
        /// SQL fragment that tests debtor membership. When BuiltInGroup is non-empty, it must equal
        /// 'sundry debtors' after lowercasing. Otherwise ParentGroup only has to contain 'debtor',
        /// so a parent such as 'Export Debtors' also qualifies.
        /// </summary>
        private const string DebtorGroupExpr = "(CASE WHEN COALESCE(BuiltInGroup,'') <> '' THEN LOWER(BuiltInGroup) = 'sundry debtors' ELSE LOWER(ParentGroup) LIKE '%debtor%' END)";
        /// <summary>
        /// Same two-branch test for creditors: an exact built-in group match, or a parent group
        /// that contains 'creditor'.
        /// </summary>
        private const string CreditorGroupExpr = "(CASE WHEN COALESCE(BuiltInGroup,'') <> '' THEN LOWER(BuiltInGroup) = 'sundry creditors' ELSE LOWER(ParentGroup) LIKE '%creditor%' END)";

        /// <summary>
        /// Values that count as no setting at all. ResolveLedgerName and NormalizeGroupValue
        /// lowercase and trim a candidate, compare it to these with exact matching, and return
        /// Messages.s() on a hit.
        /// </summary>
        private static readonly string[] PlaceholderValues = new string[] { Messages.eF(), Messages.ef(), Messages.eG(), Messages.eg(), Messages.Bd() };
        /// <summary>
        /// Setting-key prefixes that ResolveGroupName tries in this order, first scoped to a
        /// company and then unscoped. The first one that yields a real value wins, so reordering
        /// them changes which setting takes priority.
        /// </summary>
        private static readonly string[] GroupSettingKeys = new string[] { Messages.cX(), Messages.cw(), Messages.eH() };
        /// <summary>
        /// Per-company counts of change notifications, read by GetChangeCount and held only in
        /// memory for the life of the process. Keys compare ordinally, so company ids that differ
        /// only in case are counted apart. ConcurrentDictionary lets several threads raise a count
        /// without extra locking.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> ChangeCounts = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Registers a subscriber to local-company-data-changed events.
        /// </summary>
        public static void AddChangeListener(System.Action<string> handler)
            => _onLocalCompanyDataChanged += handler;

        /// <summary>Removes a previously-registered subscriber (no-op if
        /// it isn't registered).</summary>
        public static void RemoveChangeListener(System.Action<string> handler)
            => _onLocalCompanyDataChanged -= handler;

        /// <summary>
        /// Returns the first column of every row that the Messages.bi() query yields for the
        /// company, in the query's order. A blank id returns an empty list without opening a
        /// connection.
        /// </summary>
        public static List<string> GetLedgerNames(string companyId)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            // Every method here opens its own connection from SqliteStore and disposes it when the
            // method ends; no connection is kept between calls.
            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.bi();
            cmd.Parameters.AddWithValue(Messages.bJ(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(r.GetString(0));
            return result;
        }

        /// <summary>
        /// Same read as GetLedgerNames, with a second bound parameter for the parent. The parent is
        /// passed exactly as given, with no trimming.
        /// </summary>
        public static List<string> GetLedgerNamesByParent(string companyId, string parent)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.bj();
            cmd.Parameters.AddWithValue(Messages.bJ(), companyId);
            cmd.Parameters.AddWithValue(Messages.bK(), parent);
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(r.GetString(0));
            return result;
        }

        /// <summary>
        /// Runs the Messages.bk() query first. Only when that returns no rows does it fall back to
        /// GetLedgerNamesByGroup, which opens a second connection while this one is still held. An
        /// empty result from both gives an empty list.
        /// </summary>
        public static List<string> GetLedgerNamesWithFallback(string companyId)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.bk();
            cmd.Parameters.AddWithValue(Messages.bJ(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(r.GetString(0));
            // Because of this fallback, callers cannot tell which of the two queries produced the
            // names.
            return result.Count > 0 ? result : GetLedgerNamesByGroup(companyId);
        }

        /// <summary>
        /// Group-based name lookup, used directly or as the fallback of GetLedgerNamesWithFallback.
        /// A blank id returns an empty list.
        /// </summary>
        public static List<string> GetLedgerNamesByGroup(string companyId)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.bL();
            cmd.Parameters.AddWithValue(Messages.bJ(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(r.GetString(0));
            return result;
        }

        /// <summary>
        /// Writes the snapshot by hand as one JSON object and stores it as a single settings value
        /// under UsageKey. The object has one property holding an array of four-element arrays (one
        /// text, then three numbers) per row, plus two numeric properties. A null snapshot is saved
        /// as a fresh empty one, and a null row list writes an empty array.
        /// </summary>
        public static void SaveLedgerUsage(string companyId, TaldeTor.Models.LedgerUsageSnapshot snapshot)
        {
            if (string.IsNullOrWhiteSpace(companyId)) return;
            if (snapshot == null) snapshot = new TaldeTor.Models.LedgerUsageSnapshot();

            using var stream = new MemoryStream();
            using var writer = new Utf8JsonWriter(stream);
            writer.WriteStartObject();
            writer.WritePropertyName(Messages.bl());
            writer.WriteStartArray();
            // Positional arrays are used instead of named properties. LoadLedgerUsage reads them
            // back by index, so the order of the four values written here must match its indices 0
            // to 3.
            foreach (var row in snapshot.Rows ?? new List<TaldeTor.Models.LedgerUsageRow>())
            {
                writer.WriteStartArray();
                writer.WriteStringValue(row.LedgerName ?? Messages.s());
                writer.WriteNumberValue(row.DebitUsage);
                writer.WriteNumberValue(row.CreditUsage);
                writer.WriteNumberValue(row.TotalVch);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
            writer.WriteNumber(Messages.BY(), snapshot.TotalCount);
            writer.WriteNumber(Messages.bM(), snapshot.MaxUsage);
            writer.WriteEndObject();
            // The writer must be flushed before the stream is read; otherwise bytes still buffered
            // in Utf8JsonWriter would be missing from the stored text.
            writer.Flush();
            SqliteStore.SetValue(UsageKey(companyId), Encoding.UTF8.GetString(stream.ToArray()));
        }

        /// <summary>
        /// Reverses SaveLedgerUsage. A blank id, a missing value, or any parse or type error
        /// returns a fresh empty snapshot instead of throwing. A damaged stored value therefore
        /// resets the usage statistics to empty without notice.
        /// </summary>
        public static TaldeTor.Models.LedgerUsageSnapshot LoadLedgerUsage(string companyId)
        {
            if (string.IsNullOrWhiteSpace(companyId)) return new TaldeTor.Models.LedgerUsageSnapshot();
            string json = SqliteStore.GetValue(UsageKey(companyId));
            if (string.IsNullOrWhiteSpace(json)) return new TaldeTor.Models.LedgerUsageSnapshot();

            try
            {
                var snapshot = new TaldeTor.Models.LedgerUsageSnapshot();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.TryGetProperty(Messages.bl(), out var rows))
                {
                    foreach (var item in rows.EnumerateArray())
                    {
                        // Short rows are tolerated, because missing positions default to
                        // Messages.s() or 0. For example, ["Cash", 4] gives a row whose first
                        // number is 4 and whose other two are 0. A non-numeric value in a number
                        // position throws, and the whole snapshot falls back to empty.
                        var values = item.EnumerateArray().ToList();
                        var row = new TaldeTor.Models.LedgerUsageRow();
                        row.LedgerName = values.Count <= 0 ? Messages.s() : values[0].GetString() ?? Messages.s();
                        row.DebitUsage = values.Count > 1 ? values[1].GetDouble() : 0d;
                        row.CreditUsage = values.Count > 2 ? values[2].GetDouble() : 0d;
                        row.TotalVch = values.Count > 3 ? values[3].GetDouble() : 0d;
                        snapshot.Rows.Add(row);
                    }
                }
                // GetInt32 throws on a fractional or out-of-range number. That also lands in the
                // catch and discards every row read so far.
                if (root.TryGetProperty(Messages.BY(), out var first)) snapshot.TotalCount = first.GetInt32();
                if (root.TryGetProperty(Messages.bM(), out var second)) snapshot.MaxUsage = second.GetInt32();
                return snapshot;
            }
            catch
            {
                return new TaldeTor.Models.LedgerUsageSnapshot();
            }
        }

        public static List<Bill> LoadLedgers(string companyId)
        {
            var result = new List<Bill>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.bm();
            cmd.Parameters.AddWithValue(Messages.bJ(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // The raw date text is kept as read and also passed to ColumnFormatter.E. When E
                // yields null, the formatted field gets Messages.s() instead of failing.
                string date = r[Messages.bN()]?.ToString();
                var bill = new Bill();
                bill.SetId(Convert.ToInt32(r[Messages.bn()]));
                bill.DateText = date;
                bill.PeriodText = ColumnFormatter.E(date)?.ToString(Messages.BB()) ?? Messages.s();
                bill.VoucherNumber = r[Messages.bO()]?.ToString();
                bill.Party = r[Messages.bo()]?.ToString();
                bill.SetClassification(r[Messages.bP()]?.ToString());
                bill.ItemName = r[Messages.bp()]?.ToString();
                bill.EntryValue = Convert.ToDouble(r[Messages.bQ()]);
                bill.UnitAmount = Convert.ToDouble(r[Messages.bq()]);
                bill.Share = Convert.ToDouble(r[Messages.bR()]);
                bill.SetCentralTax(Convert.ToDouble(r[Messages.br()]));
                bill.SetStateTax(Convert.ToDouble(r[Messages.bS()]));
                bill.SetCess(Convert.ToDouble(r[Messages.bs()]));
                bill.SetTaxAmount(Convert.ToDouble(r[Messages.bT()]));
                bill.Paid = Convert.ToDouble(r[Messages.bt()]);
                bill.BillTotal = Convert.ToDouble(r[Messages.bU()]);
                bill.SetPartyCode(r[Messages.bu()]?.ToString());
                bill.d(r[Messages.bV()]?.ToString());
                bill.Group = r[Messages.bv()]?.ToString();
                bill.SetRateText(r[Messages.bW()]?.ToString());
                bill.Narration = r[Messages.bw()]?.ToString();
                // The stored timestamp is accepted in any of the three formats TryParseStoredDate
                // knows. Text in any other format, or NULL, leaves the value null rather than
                // throwing.
                bill.ItemDate = TryParseStoredDate(r[Messages.bX()]?.ToString(), out var stored) ? stored : (DateTime?)null;
                bill.SetGroupKey(r[Messages.bx()]?.ToString());
                bill.LineValue = Convert.ToDouble(r[Messages.bY()]);
                // Allocations are stored as JSON. ParseAllocations turns bad or empty text into an
                // empty list, so a damaged column does not stop the load.
                bill.Allocations = ParseAllocations(r[Messages.by()]?.ToString());
                bill.Status = r[Messages.bZ()]?.ToString() ?? Messages.Bw();
                bill.StatusNote = r[Messages.bz()]?.ToString();
                result.Add(bill);
            }
            return result;
        }

        /// <summary>
        /// Replaces the company's ledger rows wholesale. The delete and every insert run in one
        /// transaction, so if an insert throws, the uncommitted transaction is rolled back on
        /// dispose and the old rows survive. Unlike the loaders, this method has no blank-id check,
        /// and an empty list commits a delete with nothing inserted.
        /// </summary>
        public static void SaveLedgers(string companyId, List<Bill> bills)
        {
            using var conn = SqliteStore.OpenConnection();
            using var tx = conn.BeginTransaction();
            using (var delete = conn.CreateCommand())
            {
                delete.CommandText = Messages.CA();
                delete.Parameters.AddWithValue(Messages.bJ(), companyId);
                delete.ExecuteNonQuery();
            }
            foreach (var bill in bills)
            {
                using var insert = conn.CreateCommand();
                insert.CommandText = Messages.Ca();
                insert.Parameters.AddWithValue(Messages.bJ(), companyId);
                insert.Parameters.AddWithValue(Messages.CB(), bill.DateText ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.Cb(), bill.Alias() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.CC(), bill.PartyName() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.Cc(), bill.Code() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.CD(), bill.Name() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.Cd(), bill.EntryValue);
                insert.Parameters.AddWithValue(Messages.CE(), bill.UnitAmount);
                insert.Parameters.AddWithValue(Messages.Ce(), bill.Amount());
                insert.Parameters.AddWithValue(Messages.CF(), bill.CentralTax());
                insert.Parameters.AddWithValue(Messages.Cf(), bill.StateTax());
                insert.Parameters.AddWithValue(Messages.CG(), bill.Cess());
                insert.Parameters.AddWithValue(Messages.Cg(), bill.TaxAmount());
                insert.Parameters.AddWithValue(Messages.CH(), bill.Paid);
                insert.Parameters.AddWithValue(Messages.Ch(), bill.BillTotal);
                insert.Parameters.AddWithValue(Messages.CI(), bill.PartyCode() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.Ci(), bill.K() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.CJ(), bill.Group ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.Cj(), bill.RateText() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.CK(), bill.GroupKey() ?? Messages.s());
                // Falls back to d() when n() is zero or negative. For example, n() = 0 and d() =
                // 250 stores 250.
                insert.Parameters.AddWithValue(Messages.Ck(), bill.LineValue > 0d ? bill.LineValue : bill.EntryValue);
                // SerializeAllocations writes Messages.s() for a null or empty list.
                // ParseAllocations reads back anything that is not a non-empty JSON array of rows
                // with at least two entries as an empty list.
                insert.Parameters.AddWithValue(Messages.CL(), SerializeAllocations(bill.Allocations));
                insert.Parameters.AddWithValue(Messages.Cl(), bill.StatusText() ?? Messages.Bw());
                insert.Parameters.AddWithValue(Messages.CM(), bill.StatusNote ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.Cm(), bill.Narration ?? Messages.s());
                // The nullable timestamp is written in the Messages.Bs() format with invariant
                // culture, one of the formats TryParseStoredDate accepts on load. A missing value
                // is stored as SQL NULL rather than as text.
                insert.Parameters.AddWithValue(Messages.CN(),
                    (object)bill.Date()?.ToString(Messages.Bs(), CultureInfo.InvariantCulture) ?? DBNull.Value);
                insert.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Reads bill item rows by column name, the same way as LoadLedgers. The same rule holds:
        /// the integer and double columns must not be NULL.
        /// </summary>
        public static List<BillItem> LoadBillRecords(string companyId)
        {
            var result = new List<BillItem>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.Cn();
            cmd.Parameters.AddWithValue(Messages.bJ(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string date = r[Messages.bN()]?.ToString();
                var item = new BillItem();
                item.SetId(Convert.ToInt32(r[Messages.bn()]));
                item.SetDate(date);
                item.SetDisplayDate(ColumnFormatter.E(date)?.ToString(Messages.BB()) ?? Messages.s());
                item.SetCreditName(r[Messages.bO()]?.ToString());
                item.SetVoucherType(r[Messages.bo()]?.ToString());
                item.SetDebitName(r[Messages.CO()]?.ToString());
                item.SetAmount(Convert.ToDouble(r[Messages.bR()]));
                item.SetNarration(r[Messages.bV()]?.ToString());
                item.D(r[Messages.bu()]?.ToString());
                item.d(r[Messages.Co()]?.ToString());
                item.SetAllocations(ParseAllocations(r[Messages.by()]?.ToString()));
                item.Status = r[Messages.bZ()]?.ToString() ?? Messages.Bw();
                item.StatusNote = r[Messages.bz()]?.ToString();
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Deletes and reinserts a company's bill items in one transaction, so a failed insert
        /// rolls back the delete as well.
        /// </summary>
        public static void SaveBillItems(string companyId, List<BillItem> items)
        {
            using var conn = SqliteStore.OpenConnection();
            using var tx = conn.BeginTransaction();
            using (var delete = conn.CreateCommand())
            {
                delete.CommandText = Messages.CP();
                delete.Parameters.AddWithValue(Messages.bJ(), companyId);
                delete.ExecuteNonQuery();
            }
            foreach (var item in items)
            {
                using var insert = conn.CreateCommand();
                insert.CommandText = Messages.Cp();
                insert.Parameters.AddWithValue(Messages.bJ(), companyId);
                insert.Parameters.AddWithValue(Messages.CB(), item.Date() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.Cb(), item.CreditName() ?? Messages.s());
                // This column defaults to Messages.BW(), not the Messages.s() used for the other
                // missing strings.
                insert.Parameters.AddWithValue(Messages.CC(), item.VoucherType() ?? Messages.BW());
                // A blank account is replaced by whatever CashAccounts.SelectAccount(null)
                // returns. A given account is trimmed first, so ' Cash ' is stored as 'Cash'.
                insert.Parameters.AddWithValue(Messages.CQ(),
                    string.IsNullOrWhiteSpace(item.DebitName()) ? CashAccounts.SelectAccount(null) : item.DebitName().Trim());
                insert.Parameters.AddWithValue(Messages.Ce(), item.Amount());
                insert.Parameters.AddWithValue(Messages.Ci(), item.Narration() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.CI(), item.E() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.Cq(), item.e() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.CL(), SerializeAllocations(item.Allocations()));
                insert.Parameters.AddWithValue(Messages.Cl(), item.Status ?? Messages.Bw());
                insert.Parameters.AddWithValue(Messages.CM(), item.StatusNote ?? Messages.s());
                insert.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Reads columns by position. Column 0 must be non-NULL because GetString throws on NULL,
        /// while columns 1 to 7 map NULL to Messages.s(). Reordering the query's select list
        /// changes which field each value lands in.
        /// </summary>
        public static List<FileRecord> LoadGroupRecords(string companyId)
        {
            var result = new List<FileRecord>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.CR();
            cmd.Parameters.AddWithValue(Messages.bJ(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var record = new FileRecord();
                record.Name = r.GetString(0);
                record.Parent = r.IsDBNull(1) ? Messages.s() : r.GetString(1);
                record.Alias = r.IsDBNull(2) ? Messages.s() : r.GetString(2);
                record.BaseUnitSymbol = r.IsDBNull(3) ? Messages.s() : r.GetString(3);
                record.GstApplicable = r.IsDBNull(4) ? Messages.s() : r.GetString(4);
                record.GstTaxability = r.IsDBNull(5) ? Messages.s() : r.GetString(5);
                record.HsnCode = r.IsDBNull(6) ? Messages.s() : r.GetString(6);
                record.CategoryName = r.IsDBNull(7) ? Messages.s() : r.GetString(7);
                result.Add(record);
            }
            return result;
        }

        /// <summary>
        /// Maps voucher rows by column name. Two columns may be NULL: Messages.Cu() becomes an
        /// int?, and Messages.CX() becomes a bool? that is true for any non-zero value. NULL stays
        /// null rather than becoming 0 or false.
        /// </summary>
        public static List<FileRecord> LoadVoucherRecords(string companyId)
        {
            var result = new List<FileRecord>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.Cr();
            cmd.Parameters.AddWithValue(Messages.bJ(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var record = new FileRecord();
                record.SetId(Convert.ToInt32(r[Messages.bn()]));
                record.Name = r[Messages.bp()]?.ToString();
                record.Parent = r[Messages.CS()]?.ToString();
                record.Alias = r[Messages.Cs()]?.ToString();
                record.BaseUnitSymbol = r[Messages.CT()]?.ToString();
                record.GstApplicable = r[Messages.bP()]?.ToString();
                record.GstTaxability = r[Messages.Ct()]?.ToString();
                record.HsnCode = r[Messages.CU()]?.ToString();
                record.ReorderLevel = !(r[Messages.Cu()] is DBNull) ? Convert.ToInt32(r[Messages.Cu()]) : (int?)null;
                record.ClosingQuantity = Convert.ToDouble(r[Messages.CV()]);
                record.ClosingRate = Convert.ToDouble(r[Messages.Cv()]);
                record.ClosingValue = Convert.ToDouble(r[Messages.CW()]);
                record.CategoryName = r[Messages.Cw()]?.ToString();
                record.DiscardMaintainInventory = !(r[Messages.CX()] is DBNull) ? Convert.ToInt32(r[Messages.CX()]) != 0 : (bool?)null;
                record.FeePercent = Convert.ToDouble(r[Messages.Cx()]);
                record.FeeFixed = Convert.ToDouble(r[Messages.CY()]);
                record.InventoryValuesAffected = r[Messages.bv()]?.ToString();
                record.IsBatchWiseOn = r[Messages.bW()]?.ToString();
                // Both timestamps go through TryParseStoredDate, so text that is not in one of its
                // three formats becomes null.
                record.BatchDate = TryParseStoredDate(r[Messages.bX()]?.ToString(), out var first) ? first : (DateTime?)null;
                record.SetSyncedAt(TryParseStoredDate(r[Messages.Cy()]?.ToString(), out var second) ? second : (DateTime?)null);
                result.Add(record);
            }
            return result;
        }

        /// <summary>
        /// Reads opening-balance rows. The integer flag column reads as true for any non-zero
        /// value, and the numeric columns must not be NULL.
        /// </summary>
        public static List<AccountBalance> LoadOpeningBalances(string companyId)
        {
            var result = new List<AccountBalance>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.CZ();
            cmd.Parameters.AddWithValue(Messages.bJ(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var balance = new AccountBalance();
                balance.SetId(Convert.ToInt32(r[Messages.bn()]));
                balance.SetName(r[Messages.Cz()]?.ToString());
                balance.SetGroup(r[Messages.Cs()]?.ToString());
                balance.SetStockItem(r[Messages.cA()]?.ToString());
                balance.SetUnit(r[Messages.ca()]?.ToString());
                balance.SetDebit(Convert.ToDouble(r[Messages.cB()]));
                balance.SetCredit(Convert.ToDouble(r[Messages.cb()]));
                balance.SetDueAmount(Convert.ToDouble(r[Messages.CV()]));
                balance.SetNote(r[Messages.cC()]?.ToString());
                balance.SetInternal(Convert.ToInt32(r[Messages.cc()]) != 0);
                result.Add(balance);
            }
            return result;
        }

        /// <summary>
        /// Maps pending-bill rows by column name with no filtering or totalling; ReconcileBills
        /// does the arithmetic on the result.
        /// </summary>
        public static List<Transaction> LoadPendingBills(string companyId)
        {
            var result = new List<Transaction>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.cD();
            cmd.Parameters.AddWithValue(Messages.bJ(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var transaction = new Transaction();
                transaction.SetId(Convert.ToInt32(r[Messages.bn()]));
                transaction.SetLedgerName(r[Messages.bO()]?.ToString());
                transaction.SetBillName(r[Messages.bV()]?.ToString());
                transaction.SetDate(r[Messages.cd()]?.ToString());
                transaction.SetAmount(Convert.ToDouble(r[Messages.bR()]));
                transaction.SetRefType(r[Messages.cE()]?.ToString());
                transaction.SetSide(r[Messages.ce()]?.ToString());
                result.Add(transaction);
            }
            return result;
        }

        /// <summary>
        /// Appends one extra transaction for each balance that the given transactions have not
        /// fully settled. Totals are kept per a() key, compared case-insensitively: a transaction
        /// whose D() equals Messages.cF() adds C(), and any other subtracts it. The remainder is
        /// balance.d() minus that total, rounded to 2 places. Example: a balance of 1000 with one
        /// cF transaction of 300 and one other of 100 gives a total of 200, so an entry of 800 is
        /// appended.
        /// </summary>
        public static List<Transaction> ReconcileBills(List<Transaction> transactions, List<AccountBalance> balances)
        {
            // Builds a new list holding the same transaction objects, so appending never changes
            // the caller's list. A null transaction list counts as empty, and a null balance list
            // returns just the copy.
            var result = new List<Transaction>(transactions ?? new List<Transaction>());
            if (balances == null) return result;

            var totals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var transaction in result)
            {
                // Transactions without a key cannot be tied to a balance and are left out of every
                // total.
                if (string.IsNullOrWhiteSpace(transaction.GetLedgerName())) continue;
                bool isCredit = string.Equals(transaction.GetSide(), Messages.cF(), StringComparison.OrdinalIgnoreCase);
                totals[transaction.GetLedgerName()] = (totals.TryGetValue(transaction.GetLedgerName(), out var total) ? total : 0d)
                    + (isCredit ? transaction.GetAmount() : -transaction.GetAmount());
            }

            foreach (var balance in balances)
            {
                if (string.IsNullOrWhiteSpace(balance.Name)) continue;
                // A balance with no matching transactions uses a total of 0, so its whole amount
                // becomes the remainder.
                double remaining = Math.Round(balance.DueAmount - (totals.TryGetValue(balance.Name, out var settled) ? settled : 0d), 2);
                // Remainders of 0.005 or less add nothing, including negative ones. For example, a
                // balance of 100 with 99.996 settled rounds to 0.00 and is skipped.
                if (remaining <= 0.005) continue;

                // The appended entry takes the balance's a() and the rounded remainder, with
                // Messages.s(), Messages.cf() and Messages.cF() in its other fields.
                var opening = new Transaction();
                opening.SetLedgerName(balance.Name);
                opening.SetBillName(Messages.cf());
                opening.SetDate(Messages.s());
                opening.SetAmount(remaining);
                opening.SetRefType(Messages.cf());
                opening.SetSide(Messages.cF());
                result.Add(opening);
            }
            return result;
        }

        /// <summary>
        /// Runs a fixed list of eight schema statements before reading. Each runs in its own try,
        /// so one failing statement stops neither the rest nor the read, and its error is lost. The
        /// read then maps rows by column name and parses two JSON columns into amount maps that
        /// ignore key case.
        /// </summary>
        public static List<ForecastRecord> LoadLedgerSummaries(string companyId)
        {
            var result = new List<ForecastRecord>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using (var migrate = conn.CreateCommand())
            {
                foreach (var statement in new[]
                {
                    Messages.cG(), Messages.cg(), Messages.cH(), Messages.ch(),
                    Messages.cI(), Messages.ci(), Messages.cJ(), Messages.cj()
                })
                {
                    // The same command object is reused; only its text changes between statements.
                    migrate.CommandText = statement;
                    try
                    {
                        migrate.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                }
            }

            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.cK();
            cmd.Parameters.AddWithValue(Messages.bJ(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var summary = new ForecastRecord();
                summary.SetId(Convert.ToInt32(r[Messages.bn()]));
                summary.Name = r[Messages.ck()]?.ToString();
                summary.PrimaryA = Convert.ToDouble(r[Messages.cL()]);
                summary.PrimaryB = Convert.ToDouble(r[Messages.cl()]);
                summary.PrimaryC = Convert.ToDouble(r[Messages.cM()]);
                summary.SecondaryA = Convert.ToDouble(r[Messages.cm()]);
                summary.SecondaryB = Convert.ToDouble(r[Messages.cN()]);
                summary.SecondaryC = Convert.ToDouble(r[Messages.cn()]);
                // ParseAmounts returns an empty map for blank text, the Messages.Dc() marker or
                // invalid JSON, so these columns never fail the load.
                summary.SetPrimaryExtras(ParseAmounts(r[Messages.cO()]?.ToString()));
                summary.SetSecondaryExtras(ParseAmounts(r[Messages.co()]?.ToString()));
                summary.Status = r[Messages.bZ()]?.ToString() ?? Messages.Bw();
                result.Add(summary);
            }
            return result;
        }

        /// <summary>
        /// Deletes and reinserts the summaries in one transaction. The two amount maps are stored
        /// through SerializeAmounts, which writes the Messages.Dc() marker for an empty map.
        /// </summary>
        public static void SaveLedgerSummaries(string companyId, List<ForecastRecord> summaries)
        {
            using var conn = SqliteStore.OpenConnection();
            using var tx = conn.BeginTransaction();
            using (var delete = conn.CreateCommand())
            {
                delete.CommandText = Messages.cP();
                delete.Parameters.AddWithValue(Messages.bJ(), companyId);
                delete.ExecuteNonQuery();
            }
            foreach (var summary in summaries)
            {
                using var insert = conn.CreateCommand();
                insert.CommandText = Messages.cp();
                insert.Parameters.AddWithValue(Messages.bJ(), companyId);
                insert.Parameters.AddWithValue(Messages.cQ(), summary.Name ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.cq(), summary.PrimaryA);
                insert.Parameters.AddWithValue(Messages.cR(), summary.PrimaryB);
                insert.Parameters.AddWithValue(Messages.cr(), summary.PrimaryC);
                insert.Parameters.AddWithValue(Messages.cS(), summary.SecondaryA);
                insert.Parameters.AddWithValue(Messages.cs(), summary.SecondaryB);
                insert.Parameters.AddWithValue(Messages.cT(), summary.SecondaryC);
                insert.Parameters.AddWithValue(Messages.ct(), SerializeAmounts(summary.PrimaryExtras));
                insert.Parameters.AddWithValue(Messages.cU(), SerializeAmounts(summary.SecondaryExtras));
                insert.Parameters.AddWithValue(Messages.Cl(), summary.Status ?? Messages.Bw());
                insert.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Accepts exactly the Messages.Bs(), Messages.BU() and Messages.BB() patterns with
        /// invariant culture and no extra whitespace. Null text is replaced by Messages.s() before
        /// parsing.
        /// </summary>
        private static bool TryParseStoredDate(string text, out DateTime value)
        {
            return DateTime.TryParseExact(text ?? Messages.s(),
                new string[] { Messages.Bs(), Messages.BU(), Messages.BB() },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
        }

        /// <summary>
        /// Builds a per-company settings key from the prefix, the Messages.cu() separator and the
        /// trimmed company id. LoadSubgroupNames cuts names out of keys of this shape.
        /// </summary>
        private static string ScopedKey(string prefix, string companyId)
        {
            return prefix + Messages.cu() + (companyId ?? Messages.s()).Trim();
        }

        /// <summary>
        /// Id of the currently selected company. It is read from settings and trimmed on every use,
        /// so a change takes effect at once, and it is Messages.s() when unset.
        /// </summary>
        private static string CurrentCompanyKey => (SqliteStore.GetValue(Messages.J()) ?? Messages.s()).Trim();

        /// <summary>
        /// Resolves a group name through a fixed chain. For the given or current company: the
        /// scoped GroupSettingKeys in order, then the stored value from LookupGroupName. Then the
        /// same keys unscoped, and finally Messages.s(). Placeholder values are skipped at every
        /// step, so a scoped key holding a placeholder falls through to the next source.
        /// </summary>
        public static string ResolveGroupName(string companyId = null)
        {
            companyId = string.IsNullOrWhiteSpace(companyId) ? CurrentCompanyKey : companyId.Trim();
            if (companyId.Length > 0)
            {
                foreach (var key in GroupSettingKeys)
                {
                    string value = ResolveLedgerName(ScopedKey(key, companyId));
                    if (value.Length > 0) return value;
                }
                string stored = LookupGroupName(companyId);
                if (stored.Length > 0) return stored;
            }
            foreach (var key in GroupSettingKeys)
            {
                string value = ResolveLedgerName(key);
                if (value.Length > 0) return value;
            }
            return Messages.s();
        }

        /// <summary>
        /// Reads one scalar for the company and normalizes it. A missing or non-text result becomes
        /// null through the as cast before NormalizeGroupValue handles it. Any database error is
        /// logged and treated as no value, so ResolveGroupName moves on to the unscoped keys.
        /// </summary>
        private static string LookupGroupName(string companyId)
        {
            try
            {
                using var conn = SqliteStore.OpenConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = Messages.cV();
                cmd.Parameters.AddWithValue(Messages.cv(), companyId);
                return NormalizeGroupValue(cmd.ExecuteScalar() as string);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.cW(), ex);
                return Messages.s();
            }
        }

        /// <summary>
        /// Passes the text through ColumnFormatter.c and trims it. It then rejects the result when
        /// it is empty or, after lowercasing, equals one of PlaceholderValues. An accepted value
        /// keeps its original casing.
        /// </summary>
        public static string NormalizeGroupValue(string text)
        {
            string value = ColumnFormatter.c(text ?? Messages.s()).Trim();
            if (value.Length != 0 && !PlaceholderValues.Contains(value.ToLowerInvariant())) return value;
            return Messages.s();
        }

        /// <summary>
        /// Stores the trimmed value under the Messages.cw() key scoped to the given or current
        /// company. With no company at all, nothing is written.
        /// </summary>
        public static void SaveActiveSetting(string value, string companyId = null)
        {
            companyId = string.IsNullOrWhiteSpace(companyId) ? CurrentCompanyKey : companyId.Trim();
            if (companyId.Length == 0) return;
            SqliteStore.SetValue(ScopedKey(Messages.cw(), companyId), (value ?? Messages.s()).Trim());
        }

        /// <summary>
        /// Tries the scoped value first, then the unscoped Messages.cX() key; both are passed
        /// through ColumnFormatter.c and trimmed.
        /// </summary>
        public static string ReadSetting(string companyId = null)
        {
            companyId = string.IsNullOrWhiteSpace(companyId) ? CurrentCompanyKey : companyId.Trim();
            string value = ColumnFormatter.c(SqliteStore.GetValue(ScopedKey(Messages.cX(), companyId)) ?? Messages.s()).Trim();
            if (value.Length > 0) return value;
            return ColumnFormatter.c(SqliteStore.GetValue(Messages.cX()) ?? Messages.s()).Trim();
        }

        /// <summary>
        /// Writes the trimmed value to the scoped key when a company is known. The unscoped key is
        /// written only when the value is empty, and then it is reset to Messages.s(). A non-empty
        /// value never reaches the unscoped key, so the fallback that ReadSetting uses for other
        /// companies stays as it was.
        /// </summary>
        public static void SaveSetting(string value, string companyId = null)
        {
            companyId = string.IsNullOrWhiteSpace(companyId) ? CurrentCompanyKey : companyId.Trim();
            value = (value ?? Messages.s()).Trim();
            if (companyId.Length > 0) SqliteStore.SetValue(ScopedKey(Messages.cX(), companyId), value);
            if (value.Length == 0) SqliteStore.SetValue(Messages.cX(), Messages.s());
        }

        /// <summary>
        /// Runs the Messages.cx() statement with no parameters, so its effect is not limited to one
        /// company.
        /// </summary>
        public static void ClearLedgerCache()
        {
            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.cx();
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// A null company id is bound as SQL NULL rather than skipped, leaving it to the
        /// Messages.cY() query how NULL is treated. The five integer columns go through
        /// Convert.ToInt32 and must not be NULL.
        /// </summary>
        public static List<Record> LoadGroupMasters(string companyId = null)
        {
            var result = new List<Record>();
            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.cY();
            cmd.Parameters.AddWithValue(Messages.cv(), (object)companyId ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var record = new Record();
                record.SetName(r[Messages.cy()]?.ToString());
                record.SetTitle(r[Messages.bo()]?.ToString());
                record.SetIndex(Convert.ToInt32(r[Messages.cZ()]));
                record.SetSize(Convert.ToInt32(r[Messages.cz()]));
                record.SetOffset(Convert.ToInt32(r[Messages.DA()]));
                record.SetLimit(Convert.ToInt32(r[Messages.Da()]));
                record.SetPriority(Convert.ToInt32(r[Messages.DB()]));
                record.SetTag(r[Messages.Db()]?.ToString());
                record.SetDescription(r[Messages.DC()]?.ToString());
                result.Add(record);
            }
            return result;
        }

        /// <summary>
        /// Expects a JSON array of string arrays, read by position as two texts, an
        /// invariant-culture number and a fourth text. The list is accepted only when it is
        /// non-empty and its first row has at least two entries; otherwise, or on any JSON error,
        /// an empty list is returned. A row ["A","B","12.5"] gives 12.5 and Messages.s() for the
        /// fourth entry, and a number that does not parse becomes 0.
        /// </summary>
        private static List<TaldeTor.Models.BillAllocation> ParseAllocations(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new List<TaldeTor.Models.BillAllocation>();
            try
            {
                var rows = JsonSerializer.Deserialize<List<string[]>>(json);
                if (rows != null && rows.Count > 0 && rows[0].Length >= 2)
                {
                    return rows.ConvertAll(row =>
                    {
                        var allocation = new TaldeTor.Models.BillAllocation();
                        allocation.SetKind(row.Length != 0 ? row[0] : Messages.s());
                        allocation.SetName(row.Length > 1 ? row[1] : Messages.s());
                        allocation.SetAmount(row.Length > 2 && double.TryParse(row[2], NumberStyles.Any, CultureInfo.InvariantCulture, out var amount) ? amount : 0d);
                        allocation.SetSide(row.Length > 3 ? row[3] : Messages.s());
                        return allocation;
                    });
                }
                return new List<TaldeTor.Models.BillAllocation>();
            }
            catch
            {
                return new List<TaldeTor.Models.BillAllocation>();
            }
        }

        /// <summary>
        /// Inverse of ParseAllocations. Each allocation becomes a four-string array with the amount
        /// in invariant culture, so 12.5 is stored as "12.5" whatever the user's locale.
        /// </summary>
        private static string SerializeAllocations(List<TaldeTor.Models.BillAllocation> allocations)
        {
            if (allocations == null || allocations.Count == 0) return Messages.s();
            return JsonSerializer.Serialize(allocations.ConvertAll(a => new string[]
            {
                a.GetKind() ?? Messages.s(),
                a.GetName() ?? Messages.s(),
                a.GetAmount().ToString(CultureInfo.InvariantCulture),
                a.GetSide() ?? Messages.s()
            }));
        }

        /// <summary>
        /// Parses a JSON object of numbers into a map that ignores key case. Keys that differ only
        /// in case collapse into one, and the later one wins. Blank text, the Messages.Dc() marker,
        /// JSON null or any parse error give an empty map.
        /// </summary>
        private static Dictionary<string, double> ParseAmounts(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || json == Messages.Dc())
                return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var parsed = JsonSerializer.Deserialize<Dictionary<string, double>>(json);
                var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                if (parsed != null)
                {
                    foreach (var kv in parsed) result[kv.Key] = kv.Value;
                }
                return result;
            }
            catch
            {
                return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Writes the Messages.Dc() marker for a null or empty map, which ParseAmounts recognizes
        /// when reading it back.
        /// </summary>
        private static string SerializeAmounts(Dictionary<string, double> amounts)
        {
            if (amounts == null || amounts.Count == 0) return Messages.Dc();
            return JsonSerializer.Serialize(amounts);
        }

        /// <summary>
        /// Reads ledgers stored under the company id with the Messages.DD() suffix appended. This
        /// keeps that set apart from the plain LoadLedgers rows of the same company.
        /// </summary>
        public static List<Bill> LoadLedgersForCompany(string companyId)
        {
            return LoadLedgers(companyId + Messages.DD());
        }

        /// <summary>
        /// Writes through SaveLedgers under the same suffixed id that LoadLedgersForCompany reads.
        /// </summary>
        public static void SaveLedgersForCompany(string companyId, List<Bill> bills)
        {
            SaveLedgers(companyId + Messages.DD(), bills);
        }

        /// <summary>
        /// Settings key for ledger usage: Messages.Dd() followed by the company id, untrimmed. Ids
        /// that differ only in surrounding spaces therefore get separate entries.
        /// </summary>
        private static string UsageKey(string companyId)
        {
            return Messages.Dd() + companyId;
        }

        /// <summary>
        /// Reads bills without a blank-id check, binding a null id as Messages.s(). The date column
        /// is parsed with Messages.BU() only.
        /// </summary>
        public static List<LedgerEntry> LoadBills(string companyId)
        {
            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.DE();
            cmd.Parameters.AddWithValue(Messages.cv(), companyId ?? Messages.s());
            using var r = cmd.ExecuteReader();
            var result = new List<LedgerEntry>();
            while (r.Read())
            {
                string date = r[Messages.bN()]?.ToString() ?? Messages.s();
                DateTime.TryParseExact(date, Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed);
                var bill = new LedgerEntry();
                bill.A(Convert.ToInt32(r[Messages.bn()]));
                bill.A(companyId);
                bill.hbz(date);
                // When parsing fails, parsed stays default(DateTime), and this check then shows
                // the raw text. Text in another format is therefore shown unchanged.
                bill.B(parsed != default(DateTime) ? parsed.ToString(Messages.BB()) : date);
                bill.b(r[Messages.bu()]?.ToString() ?? Messages.s());
                bill.A(Convert.ToDouble(r[Messages.De()]));
                bill.hbz(Convert.ToDouble(r[Messages.DF()]));
                bill.B(Convert.ToDouble(r[Messages.Df()]));
                bill.C(r[Messages.DG()]?.ToString() ?? Messages.s());
                bill.c(r[Messages.CO()]?.ToString() ?? Messages.s());
                bill.D(r[Messages.Dg()]?.ToString() ?? Messages.s());
                bill.b(Convert.ToDouble(r[Messages.DH()]));
                // The flag columns read as true only when they hold exactly 1; any other number
                // reads as false.
                bill.A(Convert.ToInt32(r[Messages.Dh()]) == 1);
                bill.hbz(Convert.ToInt32(r[Messages.DI()]) == 1);
                bill.G(r[Messages.bo()]?.ToString() ?? Messages.s());
                bill.g(r[Messages.bZ()]?.ToString() ?? Messages.Bw());
                bill.H(r[Messages.bz()]?.ToString() ?? Messages.s());
                // The as cast turns NULL or non-text values into null before the call to
                // WebHost.AuthorListJson.Parse.
                bill.A(WebHost.AuthorListJson.Parse(r[Messages.Di()] as string));
                bill.d(r[Messages.DJ()] as string);
                bill.E(r[Messages.Dj()] as string);
                bill.e(r[Messages.DK()] as string);
                bill.F(r[Messages.Dk()] as string);
                bill.f(r[Messages.DL()] as string);
                result.Add(bill);
            }
            return result;
        }

        /// <summary>
        /// Replaces the company's bills in one transaction. After each insert, it writes the scalar
        /// from Messages.DV() back into the bill through A, so the caller's objects carry that
        /// value once saving finishes. Boolean getters are stored as 1 or 0, which LoadBills reads
        /// back by testing for 1.
        /// </summary>
        public static void SaveBills(string companyId, List<LedgerEntry> bills)
        {
            using var conn = SqliteStore.OpenConnection();
            using var tx = conn.BeginTransaction();
            using (var delete = conn.CreateCommand())
            {
                delete.CommandText = Messages.Dl();
                delete.Parameters.AddWithValue(Messages.cv(), companyId ?? Messages.s());
                delete.ExecuteNonQuery();
            }
            foreach (var bill in bills)
            {
                using var insert = conn.CreateCommand();
                insert.CommandText = Messages.DM();
                insert.Parameters.AddWithValue(Messages.Dm(), companyId ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.DN(), bill.B() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.Dn(), bill.C() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.DO(), bill.c());
                insert.Parameters.AddWithValue(Messages.Do(), bill.D());
                insert.Parameters.AddWithValue(Messages.DP(), bill.d());
                insert.Parameters.AddWithValue(Messages.Dp(), bill.E() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.DQ(), bill.e() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.Dq(), bill.F() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.DR(), bill.f());
                insert.Parameters.AddWithValue(Messages.Dr(), bill.G() ? 1 : 0);
                insert.Parameters.AddWithValue(Messages.DS(), bill.g() ? 1 : 0);
                insert.Parameters.AddWithValue(Messages.Ds(), bill.j() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.DT(), bill.K() ?? Messages.Bw());
                insert.Parameters.AddWithValue(Messages.Dt(), bill.k() ?? Messages.s());
                // A null result from WebHost.AuthorListJson.Serialize is stored as SQL NULL, and so is a blank H(). The
                // four texts added by AddOptionalParameters follow the same blank-to-NULL rule.
                insert.Parameters.AddWithValue(Messages.DU(), (object)WebHost.AuthorListJson.Serialize(bill.L()) ?? DBNull.Value);
                insert.Parameters.AddWithValue(Messages.Du(), !string.IsNullOrWhiteSpace(bill.H()) ? bill.H() : DBNull.Value);
                AddOptionalParameters(insert, bill);
                insert.ExecuteNonQuery();

                using var idCmd = conn.CreateCommand();
                idCmd.CommandText = Messages.DV();
                bill.A(Convert.ToInt32(idCmd.ExecuteScalar()));
            }
            tx.Commit();
        }

        /// <summary>
        /// Imports incoming bills and returns (inserted, duplicates, skipped). A bill is skipped if
        /// the matcher pairs it with a recorded key, if IsAlreadyRecorded finds it, or if it ends
        /// up with K() equal to Messages.dc(). It is a duplicate if its label already appeared
        /// earlier in this call, or if a row exists with the same party, amounts and first 50
        /// characters of text. Listeners are notified after commit, and only when at least one row
        /// was inserted.
        /// </summary>
        public static (int, int, int) ImportBills(string companyId, List<LedgerEntry> bills)
        {
            companyId = companyId ?? Messages.s();
            if (bills == null || bills.Count == 0) return (0, 0, 0);

            // Recorded keys and the group filter are loaded once, before the transaction opens, so
            // rows written during this call are not among them.
            var recordedKeys = LoadRecordedKeys(companyId);
            var groupFilter = BuildGroupFilter(companyId);
            // Bills whose K() is Messages.gu() or Messages.dc() go neither to the matcher nor to
            // ResolvePages. They still enter the insert loop below and are skipped there only if
            // IsAlreadyRecorded finds them.
            var regularBills = bills.Where(b => b.K() != Messages.gu() && b.K() != Messages.dc()).ToList();
            // The set holds the bill instances that the matcher returned. Lookups in the loop test
            // the instances from bills against it.
            var excludedBills = new HashSet<LedgerEntry>(new BillMatcher(recordedKeys, groupFilter, false).FilterMatchedBills(regularBills));
            var pendingBills = regularBills.Where(b => !excludedBills.Contains(b)).ToList();
            // ResolvePages is given only the still-pending bills. Afterwards, any of them whose
            // K() equals Messages.dc() joins the excluded set.
            PageStore.ResolvePages(companyId, pendingBills);
            excludedBills.UnionWith(pendingBills.Where(b => b.K() == Messages.dc()));

            int inserted = 0;
            int duplicates = 0;
            int skipped = 0;
            using var conn = SqliteStore.OpenConnection();
            using var tx = conn.BeginTransaction();
            // FormatBillLabel labels, compared ignoring case, catch repeats within this batch. For
            // example, two bills with the same party and amounts whose text differs only in case
            // give one insert and one duplicate.
            var seenLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var bill in bills)
            {
                string label = FormatBillLabel(bill.B(), bill.c(), bill.D(), bill.C());
                // The skip test runs before the batch duplicate test, so a skipped bill never
                // reserves its label.
                if (excludedBills.Contains(bill) || IsAlreadyRecorded(recordedKeys, bill, groupFilter))
                {
                    skipped++;
                    continue;
                }
                if (!seenLabels.Add(label))
                {
                    duplicates++;
                    continue;
                }

                // The database check trims the text and cuts it to 50 characters, the same cut
                // FormatBillLabel makes. A bill whose first 50 characters match an existing row
                // counts as a duplicate even if the rest differs.
                using (var check = conn.CreateCommand())
                {
                    check.Transaction = tx;
                    check.CommandText = Messages.Dv();
                    check.Parameters.AddWithValue(Messages.cv(), companyId);
                    check.Parameters.AddWithValue(Messages.DN(), bill.B() ?? Messages.s());
                    check.Parameters.AddWithValue(Messages.DO(), bill.c());
                    check.Parameters.AddWithValue(Messages.Do(), bill.D());
                    // The check runs on the same transaction, so rows inserted earlier in this
                    // loop are found as well.
                    string name = (bill.C() ?? Messages.s()).Trim();
                    check.Parameters.AddWithValue(Messages.Dn(), name.Length > 50 ? name.Substring(0, 50) : name);
                    if (Convert.ToInt32(check.ExecuteScalar()) > 0)
                    {
                        duplicates++;
                        continue;
                    }
                }

                using var insert = conn.CreateCommand();
                insert.Transaction = tx;
                insert.CommandText = Messages.DW();
                insert.Parameters.AddWithValue(Messages.Dm(), companyId);
                insert.Parameters.AddWithValue(Messages.DN(), bill.B() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.Dn(), bill.C() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.DO(), bill.c());
                insert.Parameters.AddWithValue(Messages.Do(), bill.D());
                insert.Parameters.AddWithValue(Messages.DP(), bill.d());
                insert.Parameters.AddWithValue(Messages.Dp(), bill.E() ?? Messages.s());
                insert.Parameters.AddWithValue(Messages.DQ(), bill.e() ?? Messages.s());
                // New rows start with Messages.s(), 0 and Messages.Bw() in these columns, whatever
                // values the bill carries for them.
                insert.Parameters.AddWithValue(Messages.Dq(), Messages.s());
                insert.Parameters.AddWithValue(Messages.DR(), 0d);
                insert.Parameters.AddWithValue(Messages.Dr(), 0);
                // A non-blank i() marks the row: the flag column gets 1 and the trimmed i() goes
                // to Messages.Du(). Messages.Dt() then gets Messages.Dw(), followed by
                // Messages.By() and the trimmed J() when J() is set.
                bool hasReference = !string.IsNullOrWhiteSpace(bill.i());
                insert.Parameters.AddWithValue(Messages.DS(), hasReference ? 1 : 0);
                insert.Parameters.AddWithValue(Messages.Du(), hasReference ? bill.i().Trim() : DBNull.Value);
                insert.Parameters.AddWithValue(Messages.Ds(), Messages.s());
                insert.Parameters.AddWithValue(Messages.DT(), Messages.Bw());
                insert.Parameters.AddWithValue(Messages.Dt(), hasReference
                    ? Messages.Dw() + (string.IsNullOrWhiteSpace(bill.J()) ? Messages.s() : Messages.By() + bill.J().Trim())
                    : Messages.s());
                AddOptionalParameters(insert, bill);
                insert.ExecuteNonQuery();
                inserted++;
            }
            // Commit happens before notifying, so a listener that reloads the company sees the new
            // rows.
            tx.Commit();
            if (inserted > 0) NotifyChanged(companyId);
            return (inserted, duplicates, skipped);
        }

        /// <summary>
        /// Number of NotifyChanged calls for the company in this process, or 0 if none. A null id
        /// maps to the same key that NotifyChanged uses for null.
        /// </summary>
        public static int GetChangeCount(string companyId)
        {
            return ChangeCounts.TryGetValue(companyId ?? Messages.s(), out var count) ? count : 0;
        }

        /// <summary>
        /// Raises the company's count first (starting at 1), then calls every listener. Exceptions
        /// from listeners are swallowed so the caller does not fail. Because a multicast delegate
        /// stops at the first exception, handlers after a throwing one are not called for that
        /// change.
        /// </summary>
        private static void NotifyChanged(string companyId)
        {
            ChangeCounts.AddOrUpdate(companyId ?? Messages.s(), 1, (_, count) => count + 1);
            try
            {
                _onLocalCompanyDataChanged?.Invoke(companyId);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Entry point for code that changes company data outside ImportBills. It gives the same
        /// count increase and listener call.
        /// </summary>
        public static void MarkChanged(string companyId)
        {
            NotifyChanged(companyId);
        }

        /// <summary>
        /// Adds four optional text parameters, and ToDbValue turns blank ones into SQL NULL.
        /// SaveBills and ImportBills both call this, so both of their insert statements must
        /// declare these parameter names.
        /// </summary>
        private static void AddOptionalParameters(SqliteCommand cmd, LedgerEntry bill)
        {
            cmd.Parameters.AddWithValue(Messages.DX(), ToDbValue(bill.h()));
            cmd.Parameters.AddWithValue(Messages.Dx(), ToDbValue(bill.I()));
            cmd.Parameters.AddWithValue(Messages.DY(), ToDbValue(bill.i()));
            cmd.Parameters.AddWithValue(Messages.Dy(), ToDbValue(bill.J()));
        }

        /// <summary>
        /// Updates one row by id. A null value becomes Messages.Bw() and a null note becomes
        /// Messages.s(); an unknown id changes nothing.
        /// </summary>
        public static void SaveIndexedSetting(int id, string value, string note = "")
        {
            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.DZ();
            cmd.Parameters.AddWithValue(Messages.Dz(), value ?? Messages.Bw());
            cmd.Parameters.AddWithValue(Messages.dA(), note ?? Messages.s());
            cmd.Parameters.AddWithValue(Messages.da(), id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds the plain bill key from the party, the debit and credit formatted with
        /// Messages.db(), and the trimmed text cut to 50 characters, joined with Messages.dB(). A
        /// 60-character text keeps only its first 50, so two bills that differ after character 50
        /// get the same label. A null party adds nothing, because string concatenation treats null
        /// as empty.
        /// </summary>
        public static string FormatBillLabel(string party, double debit, double credit, string text)
        {
            string name = (text ?? Messages.s()).Trim();
            if (name.Length > 50) name = name.Substring(0, 50);
            return party + Messages.dB() + debit.ToString(Messages.db()) + Messages.dB()
                + credit.ToString(Messages.db()) + Messages.dB() + name;
        }

        /// <summary>
        /// Puts the normalized e() value and Messages.dC() in front of the plain label when e() is
        /// non-blank; otherwise it returns the plain label unchanged.
        /// </summary>
        public static string BuildBillLabel(LedgerEntry bill)
        {
            string label = FormatBillLabel(bill.B(), bill.c(), bill.D(), bill.C());
            string party = NormalizeKey(bill.e());
            if (party.Length != 0) return party + Messages.dC() + label;
            return label;
        }

        /// <summary>
        /// Trims and uppercases with the invariant culture, so comparing party keys ignores case
        /// and surrounding spaces. Null becomes Messages.s().
        /// </summary>
        private static string NormalizeKey(string value)
        {
            return (value ?? Messages.s()).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Splits at the first KeySep: the text before it is the group part and the text after it
        /// is the bill key. A key without KeySep gives Messages.s() as the group and the whole key
        /// as the bill key.
        /// </summary>
        private static (string, string) SplitKey(string key)
        {
            int index = (key ?? Messages.s()).IndexOf(KeySep);
            if (index >= 0) return (key.Substring(0, index), key.Substring(index + 1));
            return (Messages.s(), key ?? Messages.s());
        }

        /// <summary>
        /// True when the plain or party-prefixed label is among the keys. With a group filter, it
        /// also scans every key. A key counts as recorded when its group part is non-empty, differs
        /// from the bill's normalized e(), carries the same plain label, and is rejected by the
        /// filter. This scan is linear in the number of keys for each bill.
        /// </summary>
        public static bool IsAlreadyRecorded(HashSet<string> keys, LedgerEntry bill, Func<string, bool> groupFilter = null)
        {
            string label = FormatBillLabel(bill.B(), bill.c(), bill.D(), bill.C());
            if (keys.Contains(label) || keys.Contains(BuildBillLabel(bill))) return true;
            if (groupFilter == null) return false;

            string party = NormalizeKey(bill.e());
            foreach (var key in keys)
            {
                var (group, billKey) = SplitKey(key);
                if (group.Length > 0 && group != party && billKey == label && !groupFilter(group)) return true;
            }
            return false;
        }

        /// <summary>
        /// The filter accepts exactly the normalized names of the pages PageStore has cached for
        /// the company, compared ordinally. IsAlreadyRecorded and BillMatcher act on its rejection:
        /// a key from another group may count only when its group is not among those names.
        /// </summary>
        private static Func<string, bool> BuildGroupFilter(string companyId)
        {
            var allowedNames = new HashSet<string>(PageStore.GetCachedPages(companyId).Select(NormalizeKey), StringComparer.Ordinal);
            return allowedNames.Contains;
        }

        /// <summary>
        /// Matches regular bills against the recorded keys and marks each matched bill through
        /// g(Messages.dc()). For matched bills whose F() is blank, it copies the target and
        /// allocations of a stored link. Returns the number of matched bills, whether or not a link
        /// was found.
        /// </summary>
        public static int LinkBillsToGroups(string companyId, List<LedgerEntry> bills)
        {
            var regularBills = bills.Where(b => b.K() != Messages.gu() && b.K() != Messages.dc()).ToList();
            var matched = new BillMatcher(LoadRecordedKeys(companyId), BuildGroupFilter(companyId), false).MatchBillsWithKeys(regularBills);
            var links = LoadBillLinks(companyId);
            foreach (var (bill, key) in matched)
            {
                bill.g(Messages.dc());
                // A link applies only when its first value is non-blank. Its allocations are
                // copied only when WebHost.AuthorListJson.Parse returns more than one entry, so a single allocation
                // leaves the bill's own list as it was.
                if (string.IsNullOrWhiteSpace(bill.F()) && links.TryGetValue(key, out var link) && !string.IsNullOrWhiteSpace(link.Item1))
                {
                    bill.D(link.Item1);
                    var allocations = WebHost.AuthorListJson.Parse(link.Item2);
                    if (allocations != null && allocations.Count > 1) bill.A(allocations);
                }
            }
            // Only matched bills whose F() is still blank at this point go on to name-and-amount
            // inference.
            UpdateBillAllocations(companyId, matched.Select(m => m.bill).Where(b => string.IsNullOrWhiteSpace(b.F())).ToList());
            return matched.Count;
        }

        /// <summary>
        /// Maps each key from the Messages.dD() query to its two text columns. A later row with the
        /// same key replaces an earlier one, and a NULL in any of the three columns makes GetString
        /// throw.
        /// </summary>
        private static Dictionary<string, (string, string)> LoadBillLinks(string companyId)
        {
            var result = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.dD();
            cmd.Parameters.AddWithValue(Messages.cv(), companyId ?? Messages.s());
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                result[r.GetString(0)] = (r.GetString(1), r.GetString(2));
            }
            return result;
        }

        /// <summary>
        /// Uppercases and keeps only letters, digits and '@', so 'Acme Ltd. #12' becomes
        /// 'ACMELTD12'. UpdateBillAllocations compares names in this form.
        /// </summary>
        private static string CompactName(string text)
        {
            var sb = new StringBuilder((text ?? Messages.s()).Length);
            foreach (char c in (text ?? Messages.s()).ToUpperInvariant())
            {
                if (char.IsLetterOrDigit(c) || c == '@') sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Infers counterpart parties for bills from stored allocation rows. Bills are grouped by
        /// B(), and one query per group loads rows of key, party, amount and name. A bill takes a
        /// key's other parties only when every candidate key agrees on them. Any exception is
        /// logged, and changes already made to bill objects are kept.
        /// </summary>
        public static void UpdateBillAllocations(string companyId, List<LedgerEntry> bills)
        {
            if (bills == null || bills.Count == 0) return;
            try
            {
                using var conn = SqliteStore.OpenConnection();
                // Null B() values are grouped under Messages.s(), and that same text is bound as
                // the group parameter.
                foreach (var group in bills.GroupBy(b => b.B() ?? Messages.s()))
                {
                    var allocationsByKey = new Dictionary<string, List<(string party, double amount)>>(StringComparer.OrdinalIgnoreCase);
                    var nameByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = Messages.dd();
                        cmd.Parameters.AddWithValue(Messages.cv(), companyId ?? Messages.s());
                        cmd.Parameters.AddWithValue(Messages.dE(), group.Key);
                        using var r = cmd.ExecuteReader();
                        while (r.Read())
                        {
                            string key = r.GetString(0);
                            if (!allocationsByKey.TryGetValue(key, out var list))
                                allocationsByKey[key] = list = new List<(string party, double amount)>();
                            // Amounts are stored as absolute values, so a row of -500 compares
                            // equal to a bill of 500. NULL parties become Messages.s() and NULL
                            // amounts become 0. The name is overwritten on each row, so the last
                            // row of a key supplies its name.
                            list.Add((r.IsDBNull(1) ? Messages.s() : r.GetString(1), r.IsDBNull(2) ? 0d : Math.Abs(r.GetDouble(2))));
                            nameByKey[key] = r.GetString(3);
                        }
                    }

                    // A key used by one bill is not offered to later bills in the same group, so
                    // two identical bills cannot both take it.
                    var touchedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var bill in group)
                    {
                        // A key's other parties are its rows whose party is not empty and differs
                        // from the bill's e(), compared trimmed and ignoring case.
                        List<(string party, double amount)> OtherParties(List<(string party, double amount)> list) =>
                            list.Where(x => !EqualsIgnoreCase(x.party, bill.e()) && x.party.Length > 0).ToList();

                        // The amount to match is D() when positive, otherwise c(). For example,
                        // D() = 0 and c() = 1200 matches rows of 1200 within 0.005.
                        double billAmount = bill.D() > 0d ? bill.D() : bill.c();
                        var matches = allocationsByKey
                            .Where(kv => !touchedKeys.Contains(kv.Key)
                                && kv.Value.Any(x => EqualsIgnoreCase(x.party, bill.e()) && Math.Abs(x.amount - billAmount) < 0.005))
                            .ToList();
                        string billName = CompactName(bill.C());
                        // Bills whose compacted text is shorter than 12 characters get no
                        // inference at all.
                        if (billName.Length < 12) continue;

                        // A candidate survives only if its stored name, compacted, has at least 12
                        // characters and one of the two compacted names starts with the other. For
                        // example, 'ACMETRADERSNORTH' matches 'ACMETRADERSNOR', but 'ACMETRADERS'
                        // (11 characters) matches nothing.
                        matches = matches.Where(kv =>
                        {
                            if (nameByKey.TryGetValue(kv.Key, out var storedName))
                            {
                                string compact = CompactName(storedName);
                                if (compact.Length >= 12)
                                    return compact.StartsWith(billName, StringComparison.Ordinal) || billName.StartsWith(compact, StringComparison.Ordinal);
                            }
                            return false;
                        }).ToList();

                        // All surviving keys must give the same FormatAllocationKey signature for
                        // their other parties. If they disagree, the bill is left unchanged rather
                        // than one being picked.
                        if (matches.Count == 0 || matches.Select(kv => FormatAllocationKey(OtherParties(kv.Value))).Distinct().Count() != 1) continue;

                        var others = OtherParties(matches[0].Value);
                        // A key whose rows name only this bill's party has nothing to copy.
                        if (others.Count == 0) continue;

                        // Every agreeing key is marked as used, not just the first, because they
                        // all carry the same split.
                        foreach (var kv in matches) touchedKeys.Add(kv.Key);
                        // One other party sets D() directly. Several parties set the allocation
                        // list and make D() the party with the largest amount: shares of 700 and
                        // 300 make the 700 party the main one. On a tie, the stable sort keeps the
                        // earlier one.
                        if (others.Count == 1)
                        {
                            bill.D(others[0].party);
                        }
                        else
                        {
                            bill.A(others.Select(x =>
                            {
                                var allocation = new Author();
                                allocation.Name = x.party;
                                allocation.Amount = x.amount;
                                return allocation;
                            }).ToList());
                            bill.D(others.OrderByDescending(x => x.amount).First().party);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.de(), ex);
            }
        }

        /// <summary>
        /// For each group in the Messages.dF() rows, counts how many of the given bills match that
        /// group's keys, with group checks turned off. Each group gets its own BillMatcher, so one
        /// bill can be counted under several groups. Groups with no match are dropped, and the rest
        /// are sorted by count, highest first.
        /// </summary>
        public static List<(string, int)> CountMatchesByGroup(string companyId, List<LedgerEntry> bills)
        {
            var keysByGroup = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            using (var conn = SqliteStore.OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = Messages.dF();
                cmd.Parameters.AddWithValue(Messages.cv(), companyId ?? Messages.s());
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    string group = r.GetString(0);
                    if (!keysByGroup.TryGetValue(group, out var keys))
                        keysByGroup[group] = keys = new List<string>();
                    keys.Add(r.GetString(1));
                }
            }

            var counts = new List<(string, int)>();
            foreach (var (group, keys) in keysByGroup)
            {
                // The third argument true makes IsGroupAllowed accept every key, so only labels
                // and names decide a match here.
                int count = new BillMatcher(keys, null, true).FilterMatchedBills(bills).Count;
                if (count > 0) counts.Add((group, count));
            }
            return counts.OrderByDescending(c => c.Item2).ToList();
        }

        /// <summary>
        /// Runs the Messages.df() statement once per bill in a single transaction. It binds the
        /// party-prefixed label from BuildBillLabel, F(), and, only when l() is true, the
        /// WebHost.AuthorListJson.Serialize result for L(); otherwise it binds Messages.s().
        /// </summary>
        public static void SaveBillKeys(string companyId, IEnumerable<LedgerEntry> bills)
        {
            using var conn = SqliteStore.OpenConnection();
            using var tx = conn.BeginTransaction();
            foreach (var bill in bills)
            {
                string key = BuildBillLabel(bill);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = Messages.df();
                cmd.Parameters.AddWithValue(Messages.cv(), companyId ?? Messages.s());
                cmd.Parameters.AddWithValue(Messages.dG(), key);
                cmd.Parameters.AddWithValue(Messages.dg(), bill.F() ?? Messages.s());
                cmd.Parameters.AddWithValue(Messages.Dz(), bill.l() ? WebHost.AuthorListJson.Serialize(bill.L()) : Messages.s());
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Inserts a link only when no row exists yet for the company and key, so the first link
        /// for a key wins and later calls are ignored. The status follows a fixed precedence:
        /// confirmed, then ignored, then alternate, then Messages.dJ(). Passing both isIgnored and
        /// isAlternate stores the ignored status, and a null reference is stored as SQL NULL.
        /// </summary>
        public static void SaveBillLink(string companyId, string key, string ledgerName, string reference,
            bool isConfirmed, bool isAlternate = false, bool isIgnored = false)
        {
            if (string.IsNullOrWhiteSpace(companyId) || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(ledgerName)) return;

            using var conn = SqliteStore.OpenConnection();
            using (var check = conn.CreateCommand())
            {
                check.CommandText = Messages.dH();
                check.Parameters.AddWithValue(Messages.cv(), companyId);
                check.Parameters.AddWithValue(Messages.dh(), key);
                if (check.ExecuteScalar() != null) return;
            }

            using var insert = conn.CreateCommand();
            insert.CommandText = Messages.dI();
            insert.Parameters.AddWithValue(Messages.cv(), companyId);
            insert.Parameters.AddWithValue(Messages.dh(), key);
            insert.Parameters.AddWithValue(Messages.dg(), ledgerName);
            insert.Parameters.AddWithValue(Messages.Ds(), (object)reference ?? DBNull.Value);
            insert.Parameters.AddWithValue(Messages.di(),
                isConfirmed ? Messages.dk() : isIgnored ? Messages.dK() : isAlternate ? Messages.dj() : Messages.dJ());
            insert.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs the Messages.dL() statement for the key and ledger name, then calls SaveBillLink
        /// with the confirmed status. SaveBillLink still skips its insert if a row for the key
        /// remains after that statement. The two steps use separate connections and share no
        /// transaction.
        /// </summary>
        public static void ReplaceBillLink(string companyId, string key, string ledgerName, string reference)
        {
            if (string.IsNullOrWhiteSpace(companyId) || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(ledgerName)) return;

            using (var conn = SqliteStore.OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = Messages.dL();
                cmd.Parameters.AddWithValue(Messages.cv(), companyId);
                cmd.Parameters.AddWithValue(Messages.dh(), key);
                cmd.Parameters.AddWithValue(Messages.dg(), ledgerName);
                cmd.ExecuteNonQuery();
            }
            SaveBillLink(companyId, key, ledgerName, reference, true, false, false);
        }

        /// <summary>
        /// Reads ledger masters and turns the status column into four flags, each a
        /// case-insensitive equality with one status text. A NULL status leaves all four false, and
        /// columns 0 to 2 must be non-NULL.
        /// </summary>
        public static List<Account> LoadLedgerMasters(string companyId)
        {
            var result = new List<Account>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.dl();
            cmd.Parameters.AddWithValue(Messages.cv(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // This local function captures the reader, so it always reads the current row.
                bool HasStatus(string status) =>
                    !r.IsDBNull(4) && string.Equals(r.GetString(4), status, StringComparison.OrdinalIgnoreCase);

                var account = new Account();
                account.SetId(r.GetInt32(0));
                account.SetKey(r.GetString(1));
                account.SetLedgerName(r.GetString(2));
                account.Alias = r.IsDBNull(3) ? Messages.s() : r.GetString(3);
                account.SetLocked(HasStatus(Messages.dk()));
                account.SetConfirmed(HasStatus(Messages.dM()));
                account.IsEdited = HasStatus(Messages.dj());
                account.IsSuggested = HasStatus(Messages.dK());
                account.SetUsageCount(r.IsDBNull(5) ? 0 : r.GetInt32(5));
                account.SetLastUsed(r.IsDBNull(6) ? Messages.s() : r.GetString(6));
                result.Add(account);
            }
            return result;
        }

        /// <summary>
        /// Serializes the allocations first through WebHost.AuthorListJson.Serialize, and writes nothing when the id or
        /// key is blank or that result is null. Here a null reference is stored as Messages.s(),
        /// whereas SaveBillLink stores it as SQL NULL.
        /// </summary>
        public static void SaveAllocations(string companyId, string key, string reference, List<Author> allocations)
        {
            string serialized = WebHost.AuthorListJson.Serialize(allocations);
            if (string.IsNullOrWhiteSpace(companyId) || string.IsNullOrWhiteSpace(key) || serialized == null) return;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.dm();
            cmd.Parameters.AddWithValue(Messages.cv(), companyId);
            cmd.Parameters.AddWithValue(Messages.dh(), key);
            cmd.Parameters.AddWithValue(Messages.Ds(), reference ?? Messages.s());
            cmd.Parameters.AddWithValue(Messages.dg(), serialized);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs the Messages.dN() statement for the company, key and reference, binding a null
        /// reference as Messages.s(), the same form SaveAllocations stores.
        /// </summary>
        public static void DeleteBillLinks(string companyId, string key, string reference)
        {
            if (string.IsNullOrWhiteSpace(companyId) || string.IsNullOrWhiteSpace(key)) return;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.dN();
            cmd.Parameters.AddWithValue(Messages.cv(), companyId);
            cmd.Parameters.AddWithValue(Messages.dh(), key);
            cmd.Parameters.AddWithValue(Messages.Ds(), reference ?? Messages.s());
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Rows whose column 2 is NULL, or gives null from WebHost.AuthorListJson.Parse, are skipped, so such
        /// entries never appear in the result.
        /// </summary>
        public static List<CatalogEntry> LoadLedgerAllocations(string companyId)
        {
            var result = new List<CatalogEntry>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.dn();
            cmd.Parameters.AddWithValue(Messages.cv(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var allocations = WebHost.AuthorListJson.Parse(r.IsDBNull(2) ? null : r.GetString(2));
                if (allocations == null) continue;

                var entry = new CatalogEntry();
                entry.SetKeywords(r.GetString(0));
                entry.SetAccountName(r.IsDBNull(1) ? Messages.s() : r.GetString(1));
                entry.SetSplits(allocations);
                entry.SetExtra(r.IsDBNull(3) ? Messages.s() : r.GetString(3));
                result.Add(entry);
            }
            return result;
        }

        /// <summary>
        /// Blank values are ignored rather than written; others are trimmed before the update by
        /// id.
        /// </summary>
        public static void UpdateGroupOrder(int id, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.dO();
            cmd.Parameters.AddWithValue(Messages.dg(), value.Trim());
            cmd.Parameters.AddWithValue(Messages.da(), id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs two statements for the same company and key in one transaction, so either both take
        /// effect or neither does.
        /// </summary>
        public static void ReplaceLedgerLinks(string companyId, string key)
        {
            if (string.IsNullOrWhiteSpace(companyId) || string.IsNullOrWhiteSpace(key)) return;

            using var conn = SqliteStore.OpenConnection();
            using var tx = conn.BeginTransaction();
            using (var first = conn.CreateCommand())
            {
                first.CommandText = Messages.@do();
                first.Parameters.AddWithValue(Messages.cv(), companyId);
                first.Parameters.AddWithValue(Messages.dh(), key);
                first.ExecuteNonQuery();
            }
            using (var second = conn.CreateCommand())
            {
                second.CommandText = Messages.dP();
                second.Parameters.AddWithValue(Messages.cv(), companyId);
                second.Parameters.AddWithValue(Messages.dh(), key);
                second.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Deletes by row id alone, with no company check.
        /// </summary>
        public static void DeleteLinkById(int id)
        {
            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.dp();
            cmd.Parameters.AddWithValue(Messages.da(), id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Writes, in one transaction, the party-prefixed and the plain label for each bill: the
        /// two label forms that IsAlreadyRecorded compares against.
        /// </summary>
        public static void SaveBillIdentities(string companyId, IEnumerable<LedgerEntry> bills)
        {
            using var conn = SqliteStore.OpenConnection();
            using var tx = conn.BeginTransaction();
            foreach (var bill in bills)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = Messages.dQ();
                cmd.Parameters.AddWithValue(Messages.cv(), companyId ?? Messages.s());
                cmd.Parameters.AddWithValue(Messages.dG(), BuildBillLabel(bill));
                cmd.Parameters.AddWithValue(Messages.dq(), FormatBillLabel(bill.B(), bill.c(), bill.D(), bill.C()));
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Loads the first column of every Messages.dR() row into an ordinal set, so duplicate keys
        /// collapse and case matters. This matches the exact label comparisons in IsAlreadyRecorded
        /// and BillMatcher.
        /// </summary>
        public static HashSet<string> LoadRecordedKeys(string companyId)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.dR();
            cmd.Parameters.AddWithValue(Messages.cv(), companyId ?? Messages.s());
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(r.GetString(0));
            return result;
        }

        /// <summary>
        /// Fetches the ledger XML for the company through PageFetcher.GetPage and parses it. Only
        /// when at least one ledger was found does it replace the stored details and load the
        /// collected name translations. A response containing the Messages.ds() marker is logged
        /// and dropped, and an empty or unreadable response also returns 0 without deleting
        /// anything. The count returned is the number parsed, which can exceed the rows saved
        /// because SaveLedgerDetails skips details with a blank Name().
        /// </summary>
        public static int ImportLedgerXml(string companyId)
        {
            if (string.IsNullOrWhiteSpace(companyId)) return 0;

            string xml = PageFetcher.GetPage(Messages.dr() + ColumnFormatter.C(companyId) + Messages.dS());
            if (!string.IsNullOrWhiteSpace(xml) && xml.IndexOf(Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                PageFetcher.LogError(Messages.dT(), new Exception(Messages.dt()));
                return 0;
            }

            var translations = new List<(string, string)>();
            var details = ParseLedgerXml(companyId, xml, translations);
            if (details.Count == 0) return 0;

            SaveLedgerDetails(companyId, details);
            TranslationCache.LoadTranslations(companyId, translations);
            return details.Count;
        }

        /// <summary>
        /// Drops characters that XML 1.0 does not allow: controls other than tab, line feed and
        /// carriage return, lone surrogate code units, and U+FFFE and U+FFFF. A whole surrogate
        /// pair is kept, so characters outside the Basic Multilingual Plane, such as emoji, stay.
        /// </summary>
        private static string StripInvalidXmlChars(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\t' || c == '\n' || c == '\r'
                    || (c >= ' ' && c <= '\uD7FF') || (c >= '\uE000' && c <= '\uFFFD'))
                {
                    sb.Append(c);
                }
                else if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    sb.Append(c).Append(text[i + 1]);
                    i++;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds one ColumnDefinition per element whose local name matches Messages.IK(), ignoring
        /// namespace and case. The name comes from a three-level child path, falling back to a
        /// Messages.du() attribute, and elements without a name are skipped. Errors are logged and
        /// the details collected so far are returned, so a failure partway through yields a partial
        /// list.
        /// </summary>
        private static List<ColumnDefinition> ParseLedgerXml(string companyId, string xml, List<(string, string)> exact = null)
        {
            var result = new List<ColumnDefinition>();
            if (string.IsNullOrWhiteSpace(xml)) return result;

            try
            {
                string cleaned = StripInvalidXmlChars(xml);
                // Characters are already stripped from the raw text. With CheckCharacters = false,
                // the reader also accepts character references such as &#1;, which stripping
                // cannot see.
                var settings = new XmlReaderSettings { CheckCharacters = false };
                XDocument doc;
                using (var stringReader = new StringReader(cleaned))
                using (var reader = XmlReader.Create(stringReader, settings))
                {
                    doc = XDocument.Load(reader);
                }

                // One timestamp is taken for the whole import, so every detail saved together
                // carries the same value.
                string stamp = DateTime.Now.ToString(Messages.dU());
                foreach (var element in doc.Descendants().Where(e => e.Name.LocalName.Equals(Messages.IK(), StringComparison.OrdinalIgnoreCase)))
                {
                    string name = element.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(Messages.BhO(), StringComparison.OrdinalIgnoreCase))
                        ?.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(Messages.Bho(), StringComparison.OrdinalIgnoreCase))
                        ?.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(Messages.du(), StringComparison.OrdinalIgnoreCase))
                        ?.Value ?? Messages.s();
                    if (string.IsNullOrWhiteSpace(name))
                        name = (string)element.Attribute(Messages.du()) ?? Messages.s();

                    string trimmed = name.Trim();
                    if (string.IsNullOrWhiteSpace(trimmed)) continue;

                    var detail = new ColumnDefinition();
                    detail.SetCompany(companyId);
                    detail.SetName(ColumnFormatter.c(trimmed));
                    detail.SetText2(ChildValue(element, Messages.dV()));
                    detail.SetText3(ColumnFormatter.c(ChildValue(element, Messages.dv())));
                    detail.SetNote(ColumnFormatter.c(ChildValue(element, Messages.dW())));
                    detail.SetText5(ChildValue(element, Messages.dw()));
                    detail.SetText6(ChildValue(element, Messages.dX()));
                    detail.SetText13(ChildValue(element, Messages.dx()));
                    detail.SetGroup(ChildValue(element, Messages.dY()));
                    detail.SetText14(ChildValue(element, Messages.dy()));
                    detail.SetText8(ChildValue(element, Messages.dZ()));
                    detail.SetText16(ChildValue(element, Messages.dz()));
                    detail.SetText17(ChildValue(element, Messages.EA()));
                    detail.SetText15(ChildValue(element, Messages.Ea()));
                    detail.SetText9(ChildValue(element, Messages.EB()));
                    detail.SetText11(ChildValue(element, Messages.Eb()));
                    detail.SetText10(ColumnFormatter.c(ChildValue(element, Messages.EC())));
                    detail.SetText18(ChildValue(element, Messages.Ec()));
                    detail.SetText19(ChildValue(element, Messages.ED()));
                    detail.SetText20(ChildValue(element, Messages.Ed()));
                    detail.SetText21(ChildValue(element, Messages.EE()));
                    detail.SetText22(ChildValue(element, Messages.Ee()));
                    // The flag is a trimmed, case-insensitive equality with Messages.Ef(); a
                    // missing child compares as Messages.s().
                    detail.SetExcluded(ChildValue(element, Messages.EF()).Equals(Messages.Ef(), StringComparison.OrdinalIgnoreCase));
                    detail.SetFormat(stamp);
                    // Every Messages.Eg() occurrence is removed before the invariant-culture
                    // parse. When parsing fails, the amount is not set and keeps the object's
                    // default.
                    if (double.TryParse(ChildValue(element, Messages.EG()).Replace(Messages.Eg(), Messages.s()),
                            NumberStyles.Any, CultureInfo.InvariantCulture, out var amount))
                    {
                        detail.SetAmount(amount);
                    }
                    result.Add(detail);
                    // The translation pair is keyed by Name() and uses the untrimmed name passed
                    // through ColumnFormatter.D.
                    exact?.Add((detail.Name(), ColumnFormatter.D(name)));
                }
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.EH(), ex);
            }
            return result;
        }

        /// <summary>
        /// Returns the trimmed text of the first direct child whose local name matches, ignoring
        /// case and namespace; deeper descendants are not searched. A missing child gives
        /// Messages.s().
        /// </summary>
        private static string ChildValue(XElement element, string name)
        {
            var child = element.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (child != null) return (child.Value ?? Messages.s()).Trim();
            return Messages.s();
        }

        /// <summary>
        /// Replaces the company's details in one transaction with a single prepared insert. Its
        /// parameters are created once, and only their values change for each detail.
        /// </summary>
        private static void SaveLedgerDetails(string companyId, List<ColumnDefinition> details)
        {
            using var conn = SqliteStore.OpenConnection();
            using var tx = conn.BeginTransaction();
            using (var delete = conn.CreateCommand())
            {
                delete.Transaction = tx;
                delete.CommandText = Messages.Eh();
                delete.Parameters.AddWithValue(Messages.cv(), companyId);
                delete.ExecuteNonQuery();
            }

            using var insert = conn.CreateCommand();
            insert.Transaction = tx;
            insert.CommandText = Messages.EI();
            SqliteParameter Text(string name) => insert.Parameters.Add(name, SqliteType.Text);

            var companyParam = Text(Messages.bJ());
            var keyParam = Text(Messages.Ei());
            // This order must match the values array below index by index. The loop indexes values
            // up to textParams.Length, so both arrays must hold the same number of entries
            // (nineteen each); otherwise a column gets the wrong field or an index error follows.
            var textParams = new[]
            {
                Text(Messages.EJ()), Text(Messages.Ej()), Text(Messages.EK()), Text(Messages.Ek()),
                Text(Messages.EL()), Text(Messages.El()), Text(Messages.EM()), Text(Messages.Em()),
                Text(Messages.EN()), Text(Messages.En()), Text(Messages.EO()), Text(Messages.Eo()),
                Text(Messages.EP()), Text(Messages.Ep()), Text(Messages.EQ()), Text(Messages.Eq()),
                Text(Messages.ER()), Text(Messages.Er()), Text(Messages.ES())
            };
            var amountParam = insert.Parameters.Add(Messages.Es(), SqliteType.Real);
            var flagParam = insert.Parameters.Add(Messages.ET(), SqliteType.Integer);
            var markerParam = Text(Messages.Et());
            var noteParam = Text(Messages.EU());

            foreach (var detail in details)
            {
                // Details with a blank Name() are skipped, since Name() is bound as the key parameter.
                if (string.IsNullOrWhiteSpace(detail.Name())) continue;

                companyParam.Value = companyId;
                keyParam.Value = detail.Name();
                var values = new[]
                {
                    detail.Text2(), detail.Text3(), detail.Text5(), detail.Text6(),
                    detail.Text13(), detail.Group(), detail.Text14(), detail.Text8(),
                    detail.Text16(), detail.Text17(), detail.Text15(), detail.Text18(),
                    detail.Text19(), detail.Text20(), detail.Text21(), detail.Text22(),
                    detail.Text9(), detail.Text10(), detail.Text11()
                };
                for (int i = 0; i < textParams.Length; i++)
                {
                    textParams[i].Value = values[i] ?? Messages.s();
                }
                amountParam.Value = detail.Amount();
                flagParam.Value = detail.IsExcluded() ? 1 : 0;
                markerParam.Value = detail.Format();
                noteParam.Value = detail.Note() ?? Messages.s();
                insert.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Returns column 0 of the Messages.Eu() rows for a non-blank company id.
        /// </summary>
        public static List<string> LoadSecondaryNames(string companyId)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.Eu();
            cmd.Parameters.AddWithValue(Messages.cv(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(r.GetString(0));
            return result;
        }

        /// <summary>
        /// Returns column 0 of the Messages.EV() rows for a non-blank company id.
        /// </summary>
        public static List<string> LoadReferenceNames(string companyId)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.EV();
            cmd.Parameters.AddWithValue(Messages.cv(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(r.GetString(0));
            return result;
        }

        /// <summary>
        /// Returns column 0 of the Messages.Ev() rows for a non-blank company id.
        /// </summary>
        public static List<string> LoadAlternateNames(string companyId)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.Ev();
            cmd.Parameters.AddWithValue(Messages.cv(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(r.GetString(0));
            return result;
        }

        /// <summary>
        /// Reads the Messages.EW() rows with no company filter. Column 2 keeps only its digits, so
        /// 'AB-12 34' becomes '1234', and column 3 is trimmed. Columns 0 to 3 must be non-NULL.
        /// </summary>
        public static List<Keyed> LoadCodedNames()
        {
            var result = new List<Keyed>();
            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.EW();
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var item = new Keyed();
                item.A(r.GetString(0));
                item.a(r.GetString(1));
                item.B(new string(r.GetString(2).Where(char.IsDigit).ToArray()));
                item.b(r.GetString(3).Trim());
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Cuts names out of keys made of the Messages.Ex() prefix, the name, Messages.cu() and the
        /// company id, the same shape ScopedKey builds. The name is what remains after removing
        /// Ex()'s length from the front and cu() plus the id from the back. A returned key shorter
        /// than that would make Substring throw, and an empty name is skipped.
        /// </summary>
        public static List<string> LoadSubgroupNames(string companyId)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.Ew();
            cmd.Parameters.AddWithValue(Messages.dh(), Messages.EX() + companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string full = r.GetString(0);
                string name = full.Substring(Messages.Ex().Length,
                    full.Length - Messages.Ex().Length - (Messages.cu() + companyId).Length);
                if (name.Length > 0) result.Add(name);
            }
            return result;
        }

        /// <summary>
        /// Creates one parameter per group, named Messages.dq() plus its index, so three groups use
        /// indexes 0, 1 and 2. Only these parameter names are spliced into the command text; the
        /// group values are bound, never inlined. A null group entry is bound as Messages.s(), and
        /// a blank id or no groups returns an empty list without a query.
        /// </summary>
        public static List<string> LoadNamesInGroups(string companyId, params string[] groups)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(companyId) || groups == null || groups.Length == 0) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            var parameterNames = new List<string>();
            for (int i = 0; i < groups.Length; i++)
            {
                string parameterName = Messages.dq() + i;
                parameterNames.Add(parameterName);
                cmd.Parameters.AddWithValue(parameterName, groups[i] ?? Messages.s());
            }
            cmd.CommandText = Messages.EY() + Messages.Ey() + Messages.EZ()
                + string.Join(Messages.Eg(), parameterNames.Select(n => Messages.Bhs() + n + Messages.Go()))
                + Messages.Ez();
            cmd.Parameters.AddWithValue(Messages.cv(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(r.GetString(0));
            return result;
        }

        /// <summary>
        /// Maps the Messages.eA() rows by position. Columns 0 and 1 must be non-NULL, column 11
        /// defaults to 0, and column 12 is true only when it is non-NULL and non-zero.
        /// </summary>
        public static List<ColumnDefinition> LoadLedgerDetails(string companyId)
        {
            var result = new List<ColumnDefinition>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.eA();
            cmd.Parameters.AddWithValue(Messages.cv(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var detail = new ColumnDefinition();
                detail.SetId(r.GetInt32(0));
                detail.SetCompany(companyId);
                detail.SetName(r.GetString(1));
                detail.SetText2(r[2]?.ToString());
                detail.SetText3(r[3]?.ToString());
                detail.SetText5(r[4]?.ToString());
                detail.SetText6(r[5]?.ToString());
                detail.SetGroup(r[6]?.ToString());
                detail.SetText8(r[7]?.ToString());
                detail.SetText9(r[8]?.ToString());
                detail.SetText10(r[9]?.ToString());
                detail.SetText11(r[10]?.ToString());
                detail.SetAmount(r.IsDBNull(11) ? 0d : r.GetDouble(11));
                detail.SetExcluded(!r.IsDBNull(12) && r.GetInt32(12) != 0);
                detail.SetFormat(r[13]?.ToString());
                detail.SetNote(r[14]?.ToString());
                result.Add(detail);
            }
            return result;
        }

        /// <summary>
        /// Adds the Messages.eB() filter only for a non-blank group. When the filtered query finds
        /// nothing, the method retries once without the filter, so an unknown group returns every
        /// member instead of an empty list.
        /// </summary>
        public static List<string> GetGroupMembers(string companyId, string group = null)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            group = (group ?? Messages.s()).Trim();
            bool filtered = group.Length > 0;
            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.ea() + (filtered ? Messages.eB() : Messages.s()) + Messages.eb();
            cmd.Parameters.AddWithValue(Messages.cv(), companyId);
            if (filtered) cmd.Parameters.AddWithValue(Messages.DT(), group);
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(r.GetString(0));
            if (result.Count == 0 && filtered) return GetGroupMembers(companyId, null);
            return result;
        }

        /// <summary>
        /// Follows the same filter-then-widen rule as GetGroupMembers, using the Messages.eC() and
        /// Messages.ec() text around the optional filter.
        /// </summary>
        public static List<string> GetDescendantNames(string companyId, string group = null)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            group = (group ?? Messages.s()).Trim();
            bool filtered = group.Length > 0;
            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.eC() + (filtered ? Messages.eB() : Messages.s()) + Messages.ec();
            cmd.Parameters.AddWithValue(Messages.cv(), companyId);
            if (filtered) cmd.Parameters.AddWithValue(Messages.DT(), group);
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(r.GetString(0));
            if (result.Count == 0 && filtered) return GetDescendantNames(companyId, null);
            return result;
        }

        /// <summary>
        /// Flag A is true when column 3 has non-blank text, or when the lowercased column 2
        /// contains Messages.ed() or Messages.eE(). The other two flags test columns 4 and 5 for
        /// non-zero, and columns 0 to 3 must be non-NULL.
        /// </summary>
        public static List<Identified> LoadLedgerInfos(string companyId)
        {
            var result = new List<Identified>();
            if (string.IsNullOrWhiteSpace(companyId)) return result;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.eD();
            cmd.Parameters.AddWithValue(Messages.cv(), companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string kind = r.GetString(2).ToLowerInvariant();
                var info = new Identified();
                info.SetName(r.GetString(0));
                info.SetAlias(r.GetString(1));
                info.A(r.GetString(3).Trim().Length > 0 || kind.Contains(Messages.ed()) || kind.Contains(Messages.eE()));
                info.a(Convert.ToInt32(r[4]) != 0);
                info.B(Convert.ToInt32(r[5]) != 0);
                result.Add(info);
            }
            return result;
        }

        /// <summary>
        /// Returns null for a blank id, when no row is found, and for a scalar that is not text,
        /// since the as cast gives null in those cases.
        /// </summary>
        public static string GetLedgerGroup(string companyId)
        {
            if (string.IsNullOrWhiteSpace(companyId)) return null;

            using var conn = SqliteStore.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.ee();
            cmd.Parameters.AddWithValue(Messages.cv(), companyId);
            return cmd.ExecuteScalar() as string;
        }

        /// <summary>
        /// Reads one settings value and passes it through ColumnFormatter.c. Returns it trimmed
        /// unless it is blank or a placeholder, in which case Messages.s() is returned.
        /// </summary>
        internal static string ResolveLedgerName(string key)
        {
            string value = ColumnFormatter.c(SqliteStore.GetValue(key) ?? Messages.s());
            if (!string.IsNullOrWhiteSpace(value) && !PlaceholderValues.Contains(value.Trim().ToLowerInvariant()))
                return value.Trim();
            return Messages.s();
        }

        /// <summary>
        /// Maps null, empty or whitespace-only text to SQL NULL, so optional columns hold NULL
        /// rather than blank strings.
        /// </summary>
        internal static object ToDbValue(string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value;
            return DBNull.Value;
        }

        /// <summary>
        /// Null counts as Messages.s() and both sides are trimmed, so ' acme ' equals 'ACME'.
        /// </summary>
        internal static bool EqualsIgnoreCase(string left, string right)
        {
            return string.Equals((left ?? Messages.s()).Trim(), (right ?? Messages.s()).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a signature of a party split that does not depend on order. Each entry becomes
        /// the trimmed, uppercased party, then Messages.agZ(), then the amount formatted with
        /// Messages.nX(). The entries are sorted ordinally and joined with Messages.dB(), so [(b,
        /// 20), (a, 10)] and [(a, 10), (b, 20)] give the same text.
        /// </summary>
        internal static string FormatAllocationKey(List<(string party, double amount)> allocations)
        {
            return string.Join(Messages.dB(), allocations
                .Select(x => x.party.Trim().ToUpperInvariant() + Messages.agZ() + x.amount.ToString(Messages.nX()))
                .OrderBy(s => s, StringComparer.Ordinal));
        }

        /// <summary>
        /// Indexes a set of recorded keys two ways and pairs bills with keys in three passes, each
        /// less strict than the last. In the two name-based passes, a key already claimed by an
        /// earlier match is not offered again.
        /// </summary>
        private sealed class BillMatcher
        {
            /// <summary>
            /// The group filter and the ignore flag feed IsGroupAllowed. With _ignoreGroups true,
            /// every key is allowed whatever its group.
            /// </summary>
            private readonly Func<string, bool> _groupFilter;
            private readonly bool _ignoreGroups;
            /// <summary>
            /// Maps each plain bill key to every recorded full key that carries it, along with its
            /// group part; used for exact matching.
            /// </summary>
            private readonly Dictionary<string, List<(string key, string group)>> _byKey =
                new Dictionary<string, List<(string key, string group)>>(StringComparer.Ordinal);
            /// <summary>
            /// Maps the first three '|'-separated parts of a bill key, rejoined with Messages.dB(),
            /// to the entries that share them. Each entry keeps its compacted fourth part, for the
            /// name-based passes.
            /// </summary>
            private readonly Dictionary<string, List<(string key, string name, string group)>> _byPrefix =
                new Dictionary<string, List<(string key, string name, string group)>>(StringComparer.Ordinal);

            /// <summary>
            /// Duplicate keys are removed first with an ordinal set, so each entry list holds
            /// distinct full keys.
            /// </summary>
            public BillMatcher(IEnumerable<string> keys, Func<string, bool> groupFilter = null, bool ignoreGroups = false)
            {
                _groupFilter = groupFilter;
                _ignoreGroups = ignoreGroups;
                foreach (var key in new HashSet<string>(keys, StringComparer.Ordinal))
                {
                    var (group, billKey) = SplitKey(key);
                    if (!_byKey.TryGetValue(billKey, out var entries))
                        _byKey[billKey] = entries = new List<(string key, string group)>();
                    entries.Add((key, group));

                    // The split is capped at four parts, so any '|' inside the name stays in the
                    // fourth part. Keys with fewer than four parts get no prefix entry and can
                    // only match exactly.
                    string[] parts = billKey.Split('|', 4, StringSplitOptions.None);
                    if (parts.Length >= 4)
                    {
                        string prefix = parts[0] + Messages.dB() + parts[1] + Messages.dB() + parts[2];
                        if (!_byPrefix.TryGetValue(prefix, out var named))
                            _byPrefix[prefix] = named = new List<(string key, string name, string group)>();
                        named.Add((key, Compact(parts[3]), group));
                    }
                }
            }

            /// <summary>
            /// A key may match a bill when groups are ignored, the key has no group, its group
            /// equals the bill's normalized e(), or a filter exists and rejects the key's group.
            /// With no filter, a key from a different named group is never allowed.
            /// </summary>
            private bool IsGroupAllowed(string group, string target)
            {
                return _ignoreGroups || group.Length == 0 || group == target || (_groupFilter != null && !_groupFilter(group));
            }

            /// <summary>
            /// Returns the bills that found a key, in match order, without the keys.
            /// </summary>
            public List<LedgerEntry> FilterMatchedBills(List<LedgerEntry> bills)
            {
                return MatchBillsWithKeys(bills).Select(m => m.bill).ToList();
            }

            /// <summary>
            /// Pass one looks up each bill's exact label and prefers a key in the bill's own group.
            /// Pass two takes the remaining bills and requires the same party-and-amount prefix
            /// plus compacted names of at least 20 characters, one starting with the other. Pass
            /// three retries the bills that had a prefix entry but no hit, comparing letters only
            /// with a 12-character minimum.
            /// </summary>
            public List<(LedgerEntry bill, string key)> MatchBillsWithKeys(List<LedgerEntry> bills)
            {
                var claimedKeys = new HashSet<string>(StringComparer.Ordinal);
                var matches = new List<(LedgerEntry bill, string key)>();
                var unmatched = new List<LedgerEntry>();

                foreach (var bill in bills)
                {
                    string label = FormatBillLabel(bill.B(), bill.c(), bill.D(), bill.C());
                    string targetGroup = NormalizeKey(bill.e());
                    // OrderBy is stable, so among keys of equal preference the earlier entry in
                    // the list wins.
                    string key = _byKey.TryGetValue(label, out var entries)
                        ? entries.Where(x => IsGroupAllowed(x.group, targetGroup))
                            .OrderBy(x => x.group == targetGroup ? 0 : 1)
                            .Select(x => x.key)
                            .FirstOrDefault()
                        : null;
                    if (key != null)
                    {
                        matches.Add((bill, key));
                        claimedKeys.Add(key);
                    }
                    else
                    {
                        unmatched.Add(bill);
                    }
                }

                var shortNameCandidates = new List<LedgerEntry>();
                foreach (var bill in unmatched)
                {
                    if (!_byPrefix.TryGetValue(PrefixOf(bill), out var named)) continue;

                    string targetName = Compact(bill.C());
                    // Bills whose compacted text is under 20 characters are not tried in this
                    // pass.
                    if (targetName.Length < 20) { shortNameCandidates.Add(bill); continue; }

                    string partyKey = NormalizeKey(bill.e());
                    // FirstOrDefault on a tuple list returns a default tuple when nothing fits, so
                    // a null key means no hit. The first fitting entry in list order wins.
                    var hit = named.FirstOrDefault(x => !claimedKeys.Contains(x.key)
                        && x.name.Length >= 20
                        && IsGroupAllowed(x.group, partyKey)
                        && (targetName.StartsWith(x.name, StringComparison.Ordinal) || x.name.StartsWith(targetName, StringComparison.Ordinal)));
                    if (hit.key == null)
                    {
                        shortNameCandidates.Add(bill);
                    }
                    else
                    {
                        claimedKeys.Add(hit.key);
                        matches.Add((bill, hit.key));
                    }
                }

                // Every bill collected above was added only after its prefix lookup succeeded, so
                // the indexer on _byPrefix finds an entry here.
                foreach (var bill in shortNameCandidates)
                {
                    var named = _byPrefix[PrefixOf(bill)];
                    // Keeps letters only, so digits and '@', which Compact keeps, no longer count.
                    // 'INV 4471 BLUE RIVER TRADERS' and 'INV 4472 BLUE RIVER TRADERS' both reduce
                    // to 'INVBLUERIVERTRADERS' and can match the same key.
                    string targetName = LettersOnly(bill.C());
                    if (targetName.Length < 12) continue;

                    string targetKey = NormalizeKey(bill.e());
                    var hit = named.FirstOrDefault(x =>
                    {
                        if (!claimedKeys.Contains(x.key) && IsGroupAllowed(x.group, targetKey))
                        {
                            string letters = LettersOnly(x.name);
                            if (letters.Length >= 12)
                                return targetName.StartsWith(letters, StringComparison.Ordinal) || letters.StartsWith(targetName, StringComparison.Ordinal);
                        }
                        return false;
                    });
                    if (hit.key != null)
                    {
                        claimedKeys.Add(hit.key);
                        matches.Add((bill, hit.key));
                    }
                }
                return matches;
            }

            /// <summary>
            /// Builds the lookup prefix from the party and the two amounts formatted with
            /// Messages.db(), joined with Messages.dB(). This is the same separator the constructor
            /// uses when it rejoins the first three key parts.
            /// </summary>
            private static string PrefixOf(LedgerEntry bill)
            {
                return bill.B() + Messages.dB() + bill.c().ToString(Messages.db()) + Messages.dB() + bill.D().ToString(Messages.db());
            }

            /// <summary>
            /// Uppercases and keeps letters only; null becomes Messages.s().
            /// </summary>
            private static string LettersOnly(string text)
            {
                var sb = new StringBuilder((text ?? Messages.s()).Length);
                foreach (char c in (text ?? Messages.s()).ToUpperInvariant())
                {
                    if (char.IsLetter(c)) sb.Append(c);
                }
                return sb.ToString();
            }

            /// <summary>
            /// Same rule as CompactName: uppercase, keeping letters, digits and '@', so the
            /// constructor and pass two compare names in one form.
            /// </summary>
            private static string Compact(string text)
            {
                var sb = new StringBuilder((text ?? Messages.s()).Length);
                foreach (char c in (text ?? Messages.s()).ToUpperInvariant())
                {
                    if (char.IsLetterOrDigit(c) || c == '@') sb.Append(c);
                }
                return sb.ToString();
            }
        }
    }
}
