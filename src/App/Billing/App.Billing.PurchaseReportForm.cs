/*
 * Shows purchase entries waiting to be posted by combining three sources: local SQLite data, the
 * pending list from RemoteApi, and per-supplier details. LoadLocal reads item batches, unit costs,
 * bank details, paid flags, price histories and party lists on a background task. StartPriceLoad
 * and StartSignatureLoad then fill in richer item rows and a keyword set, using static caches
 * stamped by company marks. StartRemoteLoad fetches the pending rows, and StartDetailFill later
 * adds supplier bills and prices to them. Every background continuation returns to the UI thread
 * through RunOnUi and is dropped when a generation counter or the current company no longer
 * matches. WriteState sends all of this to the front end, which answers through OnMessage with
 * reloads, bill lookups, previews, submissions and batch sends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Bridge;
using Microsoft.Data.Sqlite;
using Reconciliation;
using Reporting2;
using WebHost;
using Messages = global::Resources.Messages;
using BillResult = Reconciliation.BillSyncService.BillResult;
using VoucherRecord = Reconciliation.BillSyncService.VoucherRecord;

namespace App.Billing
{
    public sealed class PurchaseReportForm : BridgeControl
    {
        /// <summary>
        /// Pending rows from the last successful RemoteApi.FetchList. It is null before the first
        /// success, after a company change and when there are no credentials. StartDetailFill may
        /// add detail objects to these rows in place.
        /// </summary>
        private JsonArray _rows;
        /// <summary>
        /// Message from the last failed remote fetch. A successful fetch or a company change clears
        /// it, but a failure leaves the previous _rows in place.
        /// </summary>
        private string _loadError;
        /// <summary>
        /// True while a remote fetch is running. OnTimerTick and ReloadIfIdle do not start another
        /// fetch until it is false.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// True while Submit or SendBatch is waiting for the service. OnMessage ignores submit
        /// actions while it is set, and the timer does not poll.
        /// </summary>
        private bool _busy;
        private readonly Action<string> _navigate;
        /// <summary>
        /// Raised by every StartRemoteLoad. Fetch and detail-fill continuations compare their
        /// captured value with it and give up when a newer fetch has started.
        /// </summary>
        private int _loadGeneration;
        /// <summary>
        /// Set when a status change arrives while a fetch could not start at once; the next timer
        /// tick then fetches even before 30 seconds have passed.
        /// </summary>
        private bool _refreshPending;
        /// <summary>
        /// Result of the last ResolveVoucher preview. While _resolving is true it holds only the
        /// row id, so the front end can tell which row is being previewed.
        /// </summary>
        private JsonObject _resolveResult;
        private bool _resolving;
        /// <summary>
        /// True when more than half of the items' first batch names match BatchPattern; LoadLocal
        /// computes it.
        /// </summary>
        private bool _majorityPriced;

        /// <summary>
        /// Selects inventory lines of purchase vouchers that are not cancelled, optional or
        /// deleted, using BaseType and falling back to VoucherType when BaseType is blank. Its
        /// column order (amount 2, billed quantity 3, quantity 4, date 5, party 6, rate unit 7) is
        /// the layout that UnitRate and LoadLocal read by index.
        /// </summary>
        private const string PurchaseQuery = @"
            SELECT i.ItemName, COALESCE(i.BatchName,''), i.Amount, i.BilledQty, i.Quantity, v.VoucherDate, COALESCE(v.PartyName,''), COALESCE(i.RateUnit,'')
              FROM SyncVouchers v CROSS JOIN SyncVoucherInventory i ON i.Company = v.Company AND i.Guid = v.Guid
             WHERE v.Company = $c AND LOWER(COALESCE(NULLIF(v.BaseType,''), v.VoucherType)) = 'purchase'
               AND COALESCE(v.IsCancelled,0) = 0 AND COALESCE(v.IsOptional,0) = 0 AND COALESCE(v.IsDeleted,0) = 0";

        /// <summary>
        /// Generation counter for StartLocalLoad; a continuation whose captured value is older does
        /// nothing.
        /// </summary>
        private int _localGeneration;
        /// <summary>
        /// Keyword set from ReportBuilder2.LoadKeywordSet. It is null when the company has no
        /// marks, and WriteState then omits the property.
        /// </summary>
        private HashSet<string> _signatures;
        /// <summary>
        /// Generation counter for StartPriceLoad, checked the same way as _localGeneration.
        /// </summary>
        private int _priceGeneration;

        /// <summary>Unit rate of a row: amount divided by billed quantity, or by quantity when nothing was billed.</summary>
        private static double UnitRate(SqliteDataReader reader)
        {
            // Signs are dropped, so credit and debit lines both give a positive rate. Example:
            // amount -1250, billed quantity null and quantity 8 gives 1250 / 8 = 156.25. If the
            // amount is zero or both quantities are zero or null, the result is 0, and callers
            // treat 0 as no rate.
            double amount = reader.IsDBNull(2) ? 0 : Math.Abs(reader.GetDouble(2));
            double quantity = reader.IsDBNull(3) ? 0 : Math.Abs(reader.GetDouble(3));
            if (quantity <= 0 && !reader.IsDBNull(4)) quantity = Math.Abs(reader.GetDouble(4));
            return quantity > 0 && amount > 0 ? Math.Round(amount / quantity, 2) : 0;
        }

        /// <summary>
        /// Company currently shown. Every continuation compares its captured company with this
        /// field using an ordinal comparison before applying results.
        /// </summary>
        private string _company = Messages.s();
        /// <summary>
        /// Fingerprint of the local data last sent by WriteState. While it is unchanged, the large
        /// local section is left out of the state.
        /// </summary>
        private string _stateKey = Messages.s();
        /// <summary>
        /// Whether RemoteApi reported credentials at the last Build. When false, OnMessage handles
        /// only navigation and the timer waits for credentials.
        /// </summary>
        private bool _available = true;
        /// <summary>
        /// UTC time the last remote fetch finished. MinValue makes the first eligible timer tick
        /// fetch at once.
        /// </summary>
        private DateTime _lastFetch = DateTime.MinValue;
        private List<PurchaseRow> _purchases = new List<PurchaseRow>();
        private List<string> _itemNames = new List<string>();
        private List<string> _vouchers = new List<string>();
        private List<string> _parties = new List<string>();
        /// <summary>
        /// For each of five voucher types, the available names and the default name from
        /// VoucherLookup. It is copied from LoadResult.PriceTables.
        /// </summary>
        private Dictionary<string, (List<string>, string)> _accountNames = new Dictionary<string, (List<string>, string)>(StringComparer.OrdinalIgnoreCase);
        private List<string> _partyList = new List<string>();
        private List<string> _stockGroupList = new List<string>();
        /// <summary>
        /// Pending bills per party, fetched only when the front end asks. Keys are trimmed party
        /// names compared case-insensitively, and each request replaces that party's entry.
        /// </summary>
        private readonly Dictionary<string, JsonArray> _partyBills = new Dictionary<string, JsonArray>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Bank details by name as (first value upper-cased, second value, group value normalized
        /// by LedgerStore).
        /// </summary>
        private Dictionary<string, (string, string, string)> _bankByName = new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase);
        private string _companyTag = Messages.s();
        /// <summary>
        /// Item name to flag from one query; a nonzero second column means true.
        /// </summary>
        private Dictionary<string, bool> _paidFlags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Item name to (batch name, unit rate, date, party). The rate, date and party come from
        /// the first row read with a positive rate; the batch name is the first qualifying batch.
        /// </summary>
        private Dictionary<string, (string, double, string, string)> _costByItem = new Dictionary<string, (string, double, string, string)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-item batch-rate history, used by WriteState to append matches, a rating and a unit
        /// to purchase rows.
        /// </summary>
        private Dictionary<string, ItemPriceHistory> _priceHistories = new Dictionary<string, ItemPriceHistory>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Polls every four seconds; OnTimerTick decides whether a tick actually starts a fetch.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer
        {
            Interval = 4000
        };

        /// <summary>
        /// A batch name that matches carries a rate after its first underscore. LoadLocal parses
        /// that rate and also counts matches for _majorityPriced.
        /// </summary>
        private static readonly Regex BatchPattern = new Regex(Messages.BsN());
        /// <summary>
        /// Shared by all instances and keyed by company. Each entry's stamp is the second company
        /// mark, so a changed mark forces a reload; access is locked.
        /// </summary>
        private static readonly Dictionary<string, (long, HashSet<string>)> SignatureCache = new Dictionary<string, (long, HashSet<string>)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stamp is nullable because an entry can be stored while company marks are unavailable.
        /// Such an entry is reused only while marks stay unavailable, since null never equals a
        /// real mark.
        /// </summary>
        private static readonly Dictionary<string, (long?, List<PurchaseRow>)> PriceCache = new Dictionary<string, (long?, List<PurchaseRow>)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Detail objects keyed by company, party and reference and stamped with
        /// CacheStore.GetUpdateCount. AttachDetails writes to it from background tasks, so all
        /// access is locked, and only clones go in or come out.
        /// </summary>
        private static readonly Dictionary<string, (long, JsonObject)> DetailCache = new Dictionary<string, (long, JsonObject)>();

        public PurchaseReportForm(Action<string> navigate = null) : base(Messages.BSd())
        {
            // Null is allowed; navigation messages then do nothing.
            _navigate = navigate;
            _timer.Tick += OnTimerTick;
            _timer.Start();
            // The delegate is kept in a local so the Disposed handler removes the same instance
            // that was added; a new delegate from the method group would not match.
            Action statusChanged = OnStatusChanged;
            LiveConnection.AddStatusListener(statusChanged);
            Disposed += (s, e) => { _timer.Dispose(); LiveConnection.RemoveStatusListener(statusChanged); };
            Tick();
        }

        protected override void OnConnected()
        {
            // Clearing the key makes the next WriteState include the full local section for the
            // newly connected front end.
            _stateKey = Messages.s();
        }

        protected override void Build()
        {
            // A missing setting falls back to Messages.s().
            string company = SqliteStore.GetValue(Messages.J()) ?? Messages.s();
            // Rows from another company are dropped so its list is never shown under the new
            // company while the new fetch runs.
            if (!string.Equals(company, _company, StringComparison.Ordinal)) { _rows = null; _loadError = null; _partyBills.Clear(); }
            _company = company;
            _available = RemoteApi.HasCredentials();
            // Without credentials nothing is loaded; the page only refreshes, and OnTimerTick
            // calls Build again once credentials appear.
            if (!_available)
            {
                _rows = null;
                _loadError = null;
                _loading = false;
                Refresh();
            }
            else
            {
                // Both loads run at the same time and are independent; each applies its results on
                // the UI thread when it finishes.
                StartLocalLoad(company);
                StartRemoteLoad();
            }
        }

        private void StartLocalLoad(string company)
        {
            int generation = ++_localGeneration;
            // LoadLocal runs on the thread pool. Its fields are assigned only inside the RunOnUi
            // continuation, so the UI thread never sees a half-applied result.
            Task.Run(() => LoadLocal(company)).ContinueWith(t => RunOnUi(() =>
            {
                // A newer StartLocalLoad or a company switch makes this result stale.
                if (generation != _localGeneration || !string.Equals(company, _company, StringComparison.Ordinal)) return;
                // If the task faulted, the previous local data stays in place, but the price and
                // signature loads below still run.
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    LoadResult result = t.Result;
                    _purchases = result.Purchases;
                    _itemNames = result.ItemNames;
                    _parties = result.Parties;
                    _vouchers = result.Vouchers;
                    _partyList = result.PartyList;
                    _stockGroupList = result.StockGroupList;
                    _bankByName = result.BankByName;
                    _companyTag = result.CompanyTag;
                    _paidFlags = result.PaidFlags;
                    _costByItem = result.CostByItem;
                    _majorityPriced = result.hasMajorityPriced;
                    _priceHistories = result.PriceHistories;
                    _accountNames = result.PriceTables;
                }
                // Must run after _purchases is assigned: a PriceCache hit replaces _purchases
                // synchronously with the richer price rows, and doing it first would let the plain
                // local rows overwrite them.
                StartPriceLoad(company);
                StartSignatureLoad(company);
                // Refreshes once here because StartPriceLoad and StartSignatureLoad do not refresh
                // on a cache hit.
                Refresh();
            }));
        }

        private void StartSignatureLoad(string company)
        {
            (long, long)? marks = CompanyCatalog.GetCompanyMarks(company);
            lock (SignatureCache)
            {
                // A cached set is reused when its stamp equals the current second mark, or when
                // marks cannot be read at all.
                if (SignatureCache.TryGetValue(company, out var cached) && (!marks.HasValue || cached.Item1 == marks.Value.Item2))
                {
                    _signatures = cached.Item2;
                    return;
                }
            }
            // No marks and no cache means there is nothing to stamp a load with, so the keyword
            // set is cleared.
            if (!marks.HasValue)
            {
                _signatures = null;
                return;
            }
            long stamp = marks.Value.Item2;
            Task.Run(() => ReportBuilder2.LoadKeywordSet(company)).ContinueWith(t => RunOnUi(() =>
            {
                // Reading Exception marks the fault as observed; the current keyword set is kept.
                if (t.IsFaulted) { _ = t.Exception; return; }
                if (t.Result == null) return;
                // The result is cached before the company check, so a load that finishes after a
                // switch still helps when that company is opened again.
                lock (SignatureCache) SignatureCache[company] = (stamp, t.Result);
                if (!string.Equals(company, _company, StringComparison.Ordinal)) return;
                _signatures = t.Result;
                Refresh();
            }));
        }

        private static LoadResult LoadLocal(string company)
        {
            var result = new LoadResult();
            // Three independent try blocks: a failure in one is logged and leaves that part of
            // LoadResult at its empty defaults while the other parts still load. For example, if
            // the bank query throws, BankByName stays empty but costs and histories are still
            // filled.
            try
            {
                // Voucher records come before group records in the concatenation, so when both
                // have the same item name DistinctByItem keeps the voucher record. The result is
                // sorted by item name.
                result.Purchases = DistinctByItem((LedgerStore.LoadVoucherRecords(company) ?? new List<FileRecord>())
                    .Concat(LedgerStore.LoadGroupRecords(company) ?? new List<FileRecord>())
                    .Where(r => !string.IsNullOrWhiteSpace(r.Name))
                    .Select(r => new PurchaseRow(r.Name.Trim(), (r.HsnCode ?? Messages.s()).Trim(), Messages.s(), (r.GstTaxability ?? Messages.s()).Trim(), (r.CategoryName ?? Messages.s()).Trim())));
                result.ItemNames = (LedgerStore.LoadSecondaryNames(company) ?? new List<string>()).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                result.Parties = LedgerStore.LoadReferenceNames(company) ?? new List<string>();
                // Each voucher type is looked up separately; a failure for one is logged and
                // leaves only that key missing.
                foreach (string voucherType in new[] { Messages.BW(), Messages.Bv(), Messages.Qq(), Messages.US(), Messages.wv() })
                {
                    try { result.PriceTables[voucherType] = (VoucherLookup.FindAvailableNames(company, voucherType), VoucherLookup.ResolveDefaultName(voucherType, company)); }
                    catch (Exception ex) { PageFetcher.LogError(Messages.BSE(), ex); }
                }
                var (partyList, stockGroupList) = LoadPartyLists(company);
                result.PartyList = partyList;
                result.StockGroupList = stockGroupList;
                // The set starts with one fixed entry, and names read from the query are added
                // with case-insensitive de-duplication and sorting.
                var vouchers = new SortedSet<string>(StringComparer.OrdinalIgnoreCase) { Messages.Wp() };
                using (var conn = SqliteStore.OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = Messages.aav();
                    cmd.Parameters.AddWithValue(Messages.RF(), company);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read()) vouchers.Add(reader.GetString(0));
                        result.Vouchers = vouchers.ToList();
                    }
                }
            }
            catch (Exception ex) { PageFetcher.LogError(Messages.BSe(), ex); }

            try
            {
                // Keyed by the first column; a later row with the same name overwrites an earlier
                // one.
                var banks = new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase);
                using (var conn = SqliteStore.OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = Messages.BSF();
                    cmd.Parameters.AddWithValue(Messages.RF(), company);
                    using (var reader = cmd.ExecuteReader())
                    {
                        // A null column becomes Messages.s() before ColumnFormatter.c, and the
                        // result is trimmed.
                        string Read(int column) => ColumnFormatter.c(reader.IsDBNull(column) ? Messages.s() : reader.GetString(column)).Trim();
                        while (reader.Read())
                            banks[Read(0)] = (Read(1).ToUpperInvariant(), Read(2), LedgerStore.NormalizeGroupValue(Read(3)));
                        result.BankByName = banks;
                        result.CompanyTag = LedgerStore.ResolveGroupName(company) ?? Messages.s();
                    }
                }
            }
            catch (Exception ex) { PageFetcher.LogError(Messages.BSf(), ex); }

            try
            {
                var paid = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                var costs = new Dictionary<string, (string, double, string, string)>(StringComparer.OrdinalIgnoreCase);
                var batches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var histories = new Dictionary<string, ItemPriceHistory>(StringComparer.OrdinalIgnoreCase);
                // Paid flags, costs, batches and histories are all read over one connection.
                using (var conn = SqliteStore.OpenConnection())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = Messages.BSG();
                        cmd.Parameters.AddWithValue(Messages.RF(), company);
                        using (var reader = cmd.ExecuteReader())
                        {
                            // Rows with a null name are skipped; for a repeated name the last row
                            // wins.
                            while (reader.Read())
                                if (!reader.IsDBNull(0)) paid[reader.GetString(0).Trim()] = reader.GetInt64(1) != 0;
                        }
                    }
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = Messages.BSg();
                        cmd.Parameters.AddWithValue(Messages.RF(), company);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Null or blank item names are skipped.
                                if (reader.IsDBNull(0)) continue;
                                string item = reader.GetString(0).Trim();
                                string batch = reader.GetString(1).Trim();
                                if (item.Length == 0) continue;
                                // Only the first nonblank batch per item is kept, and batches
                                // equal to Messages.WP() (ignoring case) never count.
                                if (!batches.ContainsKey(item) && batch.Length > 0 && !batch.Equals(Messages.WP(), StringComparison.OrdinalIgnoreCase))
                                    batches[item] = batch;
                                double rate = UnitRate(reader);
                                if (!costs.ContainsKey(item) && rate > 0) costs[item] = (Messages.s(), rate, reader.GetString(5), reader.GetString(6));
                                // For a matching batch, the text after the first underscore is
                                // parsed as the batch rate using the invariant culture. If that
                                // text is 120, batchRate is 120. Rows whose own rate is 0 never
                                // add history.
                                if (rate > 0 && BatchPattern.IsMatch(batch) && double.TryParse(batch.Substring(batch.IndexOf('_') + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double batchRate))
                                {
                                    // The history is created by the first qualifying row for the
                                    // item, and its unit comes from that row's column 7.
                                    if (!histories.TryGetValue(item, out var history))
                                        histories[item] = history = new ItemPriceHistory { Unit = reader.GetString(7).Trim() };
                                    // At most five batch rates are kept; ItemPriceHistory.Rating
                                    // reads them.
                                    if (history.Ratios.Count < 5) history.Ratios.Add(batchRate);
                                    double difference = Math.Round(batchRate - rate, 2);
                                    string party = reader.GetString(6).Trim();
                                    // A match is recorded when the batch rate is within 10% of the
                                    // unit rate, at most eight per item, one per party. With rate
                                    // 100, a batch rate of 108 gives difference 8 and is kept; 115
                                    // gives 15 and is not.
                                    if (Math.Abs(difference) < rate * 0.1 && history.Matches.Count < 8 && !history.Matches.Any(x => string.Equals(x.Item1, party, StringComparison.OrdinalIgnoreCase)))
                                        history.Matches.Add((party, difference, reader.GetString(5)));
                                }
                            }
                        }
                    }
                    result.PriceHistories = histories;
                    // Batch names are merged into the cost tuples. An item that has a batch but no
                    // positive rate gets rate 0 and Messages.s() for date and party.
                    foreach (var (item, batch) in batches)
                        costs[item] = costs.TryGetValue(item, out var cost) ? (batch, cost.Item2, cost.Item3, cost.Item4) : (batch, 0d, Messages.s(), Messages.s());
                    result.PaidFlags = paid;
                    result.CostByItem = costs;
                    List<string> batchNames = batches.Values.ToList();
                    // Requires a strict majority: 3 of 5 matching gives 6 > 5, true; 2 of 4 gives
                    // 4 > 4, false. With no batches the result is false.
                    result.hasMajorityPriced = batchNames.Count > 0 && batchNames.Count(b => BatchPattern.IsMatch(b)) * 2 > batchNames.Count;
                }
            }
            catch (Exception ex) { PageFetcher.LogError(Messages.BSH(), ex); }
            return result;
        }

        private static List<PurchaseRow> DistinctByItem(IEnumerable<PurchaseRow> rows)
        {
            // Groups ignore case. The first row of each group in input order is kept, so input
            // order decides which duplicate survives.
            return rows.GroupBy(r => r.ItemName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(r => r.ItemName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void StartPriceLoad(string company)
        {
            // The counter is raised even on a cache hit, so any load still running for an older
            // request is ignored when it finishes.
            int generation = ++_priceGeneration;
            (long, long)? marks = CompanyCatalog.GetCompanyMarks(company);
            lock (PriceCache)
            {
                // The same stamp rule as SignatureCache. A hit replaces _purchases without
                // Refresh; StartLocalLoad refreshes right after.
                if (PriceCache.TryGetValue(company, out var cached) && (!marks.HasValue || cached.Item1 == marks.Value.Item2))
                {
                    _purchases = cached.Item2;
                    return;
                }
            }
            Task.Run(() => ReportBuilder2.LoadRecords(company, true)).ContinueWith(t => RunOnUi(() =>
            {
                if (t.IsFaulted) { _ = t.Exception; return; }
                // An empty or missing result keeps the current rows, which are usually the local
                // ones.
                if (t.Result == null || t.Result.Count == 0) return;
                // Record fields fill PurchaseRow positions: Code, Name, Description and Group
                // become the first four. Type, with two substrings removed (or Messages.aHM() when
                // blank), becomes the fifth, and IsDefault becomes IsOptional. Amount is Percent /
                // Threshold when both are positive, so 18 and 100 give 0.18; otherwise it is 0.
                List<PurchaseRow> rows = DistinctByItem(t.Result.Values
                    .Where(a => !string.IsNullOrWhiteSpace(a.Code))
                    .Select(a => new PurchaseRow(
                        a.Code.Trim(),
                        (a.Name ?? Messages.s()).Trim(),
                        (a.Description ?? Messages.s()).Trim(),
                        (a.Group ?? Messages.s()).Trim(),
                        string.IsNullOrWhiteSpace(a.Type) ? Messages.aHM() : a.Type.Replace(Messages.aHk(), Messages.s()).Replace(Messages.Go(), Messages.s()).Trim(),
                        a.IsDefault,
                        a.Percent > 0 && a.Threshold > 0 ? a.Percent / a.Threshold : 0)));
                // Cached before the staleness check, so work done for an old request is not lost.
                lock (PriceCache) PriceCache[company] = (marks?.Item2, rows);
                if (generation != _priceGeneration || !string.Equals(company, _company, StringComparison.Ordinal)) return;
                _purchases = rows;
                Refresh();
            }));
        }

        private void StartRemoteLoad()
        {
            // The company is captured now, because the fetch runs against whichever company was
            // current when it began.
            string company = _company;
            int generation = ++_loadGeneration;
            // Refreshing before the task starts lets the front end show loading at once when no
            // rows exist yet.
            _loading = true;
            _refreshPending = false;
            Refresh();
            Task.Run(() =>
            {
                JsonArray rows = RemoteApi.FetchList(company, out string error);
                // cachedOnly is true, so this pass attaches only details already in DetailCache
                // and does not delay the list with queries.
                if (rows != null) AttachDetails(company, rows, true);
                return (rows, error);
            }).ContinueWith(t => RunOnUi(() =>
            {
                // An older fetch is ignored entirely, including its _loading reset, because the
                // newer fetch owns that flag.
                if (generation != _loadGeneration) return;
                _loading = false;
                _lastFetch = DateTime.UtcNow;
                if (t.Status == TaskStatus.RanToCompletion && t.Result.Item1 != null)
                {
                    _rows = t.Result.Item1;
                    _loadError = null;
                }
                else
                {
                    // On failure the previous _rows stay, so the last good list is shown together
                    // with the error.
                    _loadError = t.Status == TaskStatus.RanToCompletion ? t.Result.Item2 : Messages.aL();
                }
                Refresh();
                // Details are filled only when _rows is the array this fetch returned.
                if (_rows != null && t.Status == TaskStatus.RanToCompletion && ReferenceEquals(_rows, t.Result.Item1)) StartDetailFill(company, generation, _rows);
            }));
        }

        private void StartDetailFill(string company, int generation, JsonArray rows)
        {
            // Nothing to fill when every row already has details or does not qualify.
            if (!rows.Any(NeedsDetails)) return;
            // The background task works on a deep clone, so it never writes into nodes the UI
            // thread may be reading or serializing.
            JsonArray copy = rows.DeepClone().AsArray();
            Task.Run(() =>
            {
                AttachDetails(company, copy, false);
                return copy;
            }).ContinueWith(t => RunOnUi(() =>
            {
                // Skipped when a newer fetch started or _rows was replaced, because the ids would
                // belong to a different list.
                if (generation != _loadGeneration || t.Status != TaskStatus.RanToCompletion || !ReferenceEquals(_rows, rows)) return;
                var details = new Dictionary<string, JsonNode>();
                // Details from the copy are indexed by row id; rows without an id cannot be
                // matched.
                foreach (JsonNode row in t.Result)
                {
                    JsonNode detail = row?[Messages.BnB()];
                    if (detail == null) continue;
                    string id = row[Messages.am()]?.GetValue<string>();
                    if (id != null) details[id] = detail;
                }
                bool changed = false;
                foreach (JsonNode row in rows)
                {
                    // Rows that already gained details are left alone.
                    if (row?[Messages.BnB()] != null) continue;
                    string id = row?[Messages.am()]?.GetValue<string>();
                    if (id != null && details.TryGetValue(id, out var detail))
                    {
                        // The clone is needed because a JsonNode that already has a parent cannot
                        // be added to a second one.
                        row[Messages.BnB()] = detail.DeepClone();
                        changed = true;
                    }
                }
                if (changed) Refresh();
            }));
        }

        private static bool NeedsDetails(JsonNode row)
        {
            // Same type and status filter as AttachDetails, and only rows that have no detail
            // object yet.
            if (row?[Messages.qa()]?.GetValue<string>() != Messages.qr() || row[Messages.BnB()] != null) return false;
            string status = StatusOf(row);
            return status == Messages.BSh() || status == Messages.BM() || status == Messages.SI();
        }

        /// <summary>Adds the supplier's latest bill and item prices to each open row; with <paramref name="cachedOnly"/> only cached details are used.</summary>
        private static void AttachDetails(string company, JsonArray rows, bool cachedOnly = false)
        {
            foreach (JsonNode row in rows)
            {
                // Each row has its own try block, so one failing row is logged and the rest are
                // still processed.
                try
                {
                    if (row?[Messages.qa()]?.GetValue<string>() != Messages.qr()) continue;
                    string status = StatusOf(row);
                    if (status != Messages.BSh() && status != Messages.BM() && status != Messages.SI()) continue;
                    JsonNode data = row[Messages.aN()];
                    string party = data?[Messages.pi()]?.GetValue<string>()?.Trim() ?? Messages.s();
                    string reference = data?[Messages.VY()]?.ToString().Trim() ?? Messages.s();
                    // Rows without a party are skipped, since both the cache key and the price
                    // query depend on it.
                    if (party.Length == 0) continue;
                    // The key joins company, party and reference with Messages.FQ(). The same
                    // party with a different reference gets its own entry.
                    string key = string.Concat(company, Messages.FQ(), party, Messages.FQ(), reference);
                    // A cached detail counts only while the company's update count is unchanged;
                    // any new update makes it stale.
                    long stamp = CacheStore.GetUpdateCount(company);
                    lock (DetailCache)
                    {
                        if (DetailCache.TryGetValue(key, out var cached) && cached.Item1 == stamp)
                        {
                            row[Messages.BnB()] = cached.Item2.DeepClone();
                            continue;
                        }
                    }
                    // In cached-only mode, a cache miss leaves the row without details for
                    // StartDetailFill to handle later.
                    if (cachedOnly) continue;
                    var detail = new JsonObject { [Messages.pi()] = party, [Messages.qd()] = reference };
                    (string, string, DateTime)? latest = reference.Length > 0 ? ReportBuilder2.ReadLatestStamp(company, party, reference) : null;
                    if (latest.HasValue)
                    {
                        string text = latest.Value.Item1 + Messages.t() + latest.Value.Item2 + Messages.Fs() + latest.Value.Item3.ToString(Messages.vZ());
                        detail[Messages.BSI()] = text.Replace(Messages.k(), Messages.t());
                    }
                    var prices = new JsonObject();
                    using (var conn = SqliteStore.OpenConnection())
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = Messages.BSi();
                        cmd.Parameters.AddWithValue(Messages.RF(), company);
                        // The party is passed through ReportBuilder2.ResolveAlias before it is
                        // used as a query parameter.
                        cmd.Parameters.AddWithValue(Messages.Sb(), ReportBuilder2.ResolveAlias(conn, company, party));
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                if (reader.IsDBNull(0)) continue;
                                // Item keys are lower-cased, so items that differ only in case
                                // share one entry.
                                string item = reader.GetString(0).Trim().ToLowerInvariant();
                                double rate = UnitRate(reader);
                                // The first row with a positive rate wins; the value is a
                                // two-element array of rate and date.
                                if (item.Length != 0 && rate > 0 && !prices.ContainsKey(item))
                                    prices[item] = new JsonArray(rate, reader.GetString(5));
                            }
                        }
                    }
                    detail[Messages.BSJ()] = prices;
                    row[Messages.BnB()] = detail;
                    // A clone is cached so later changes to the row's detail cannot alter the
                    // cached copy.
                    lock (DetailCache) DetailCache[key] = (stamp, (JsonObject)detail.DeepClone());
                }
                catch (Exception ex) { PageFetcher.LogError(Messages.BSj(), ex); }
            }
        }

        private void RunOnUi(Action action)
        {
            try
            {
                // BeginInvoke queues the action on the UI thread. The catch covers the form being
                // disposed between the check and the call, so late continuations are simply
                // dropped.
                if (!IsDisposed && IsHandleCreated) BeginInvoke(action);
            }
            catch
            {
            }
        }

        private static string StatusOf(JsonNode row)
        {
            // Missing or null status falls back to Messages.s().
            return row?[Messages.ahr()]?.GetValue<string>() ?? Messages.s();
        }

        private bool HasPendingRows()
        {
            // Reads the field once so the check works on one array even if _rows is replaced
            // during it.
            JsonArray rows = _rows;
            if (rows == null) return false;
            // Rows in either of two statuses make OnTimerTick fetch on every four-second tick
            // instead of waiting 30 seconds.
            return rows.Any(r =>
            {
                string status = StatusOf(r);
                return status == Messages.at() || status == Messages.BsL();
            });
        }

        protected override void WriteState(Utf8JsonWriter writer)
        {
            writer.WriteString(Messages.Qz(), _company);
            writer.WriteBoolean(Messages.BoI(), _available);
            // Loading is reported only until a first list exists; later fetches run without the
            // front end showing a loading state.
            writer.WriteBoolean(Messages.BSK(), _loading && _rows == null);
            writer.WriteBoolean(Messages.BSk(), _busy);
            writer.WriteString(Messages.ah(), _loadError ?? Messages.s());
            var rows = new JsonArray();
            // Rows are deep-cloned into a new array because each row already belongs to _rows and
            // cannot have a second parent.
            foreach (JsonNode row in _rows ?? new JsonArray())
                if (row != null) rows.Add(row.DeepClone());
            writer.WritePropertyName(Messages.ak());
            writer.WriteRawValue(rows.ToJsonString());
            var bills = new JsonObject();
            foreach (var (party, list) in _partyBills) bills[party] = list.DeepClone();
            writer.WritePropertyName(Messages.qD());
            writer.WriteRawValue(bills.ToJsonString());
            writer.WriteBoolean(Messages.BSL(), _resolving);
            // The preview property appears only after a preview has been requested.
            if (_resolveResult != null)
            {
                writer.WritePropertyName(Messages.BSl());
                writer.WriteRawValue(_resolveResult.ToJsonString());
            }

            // The key combines counts, joined lists and hash codes of the purchase rows and price
            // histories. string.GetHashCode is stable only within one process, which is enough
            // because the key is compared only with the last key written by this instance.
            string key = string.Join(Messages.dB(), new[]
            {
                _company,
                _purchases.Count.ToString(),
                string.Join(Messages.FQ(), _purchases.Select(r => string.Join(Messages.eq(), r.ItemName, r.BatchName, r.PartyName, r.RateUnit, r.VoucherDate, r.Amount.ToString()))).GetHashCode().ToString(),
                _itemNames.Count.ToString(),
                _vouchers.Count.ToString(),
                _bankByName.Count.ToString(),
                _companyTag,
                _paidFlags.Count.ToString(),
                _costByItem.Count.ToString(),
                _majorityPriced.ToString(),
                string.Join(Messages.FQ(), _parties),
                string.Join(Messages.FQ(), _partyList),
                string.Join(Messages.FQ(), _stockGroupList),
                _signatures == null ? Messages.aUQ() : string.Join(Messages.FQ(), _signatures.OrderBy(s => s, StringComparer.OrdinalIgnoreCase)),
                string.Join(Messages.FQ(), _accountNames.Select(kv => kv.Key + Messages.eq() + kv.Value.Item2 + Messages.eq() + string.Join(Messages.Eg(), kv.Value.Item1))),
                string.Join(Messages.FQ(), _priceHistories.Select(kv => kv.Key + Messages.eq() + string.Join(Messages.Eg(), kv.Value.Matches.Select(x => x.Item1 + Messages.agZ() + x.Item2.ToString())))).GetHashCode().ToString(),
            });
            // When nothing local changed, this state carries only the remote part, the bills and
            // the preview.
            if (key == _stateKey) return;
            _stateKey = key;

            writer.WriteStartObject(Messages.BSM());
            writer.WriteStartArray(Messages.vH());
            foreach (PurchaseRow row in _purchases)
            {
                writer.WriteStartArray();
                writer.WriteStringValue(row.ItemName);
                writer.WriteStringValue(row.BatchName);
                writer.WriteStringValue(row.PartyName);
                writer.WriteStringValue(row.RateUnit);
                writer.WriteStringValue(row.VoucherDate);
                // The flag is 1 when the row is optional or its item has a true paid flag.
                writer.WriteNumberValue(row.IsOptional || (_paidFlags.TryGetValue(row.ItemName, out bool paid) && paid) ? 1 : 0);
                // Items without a cost entry write Messages.s() texts and rate 0.
                var cost = _costByItem.TryGetValue(row.ItemName, out var found) ? found : (Messages.s(), 0d, Messages.s(), Messages.s());
                writer.WriteStringValue(cost.Item1);
                writer.WriteNumberValue(cost.Item2);
                writer.WriteStringValue(cost.Item3);
                writer.WriteStringValue(cost.Item4);
                writer.WriteNumberValue(Math.Round(row.Amount, 6));
                // Rows whose item has matches get three more elements (match list, rating, unit),
                // so a row has either 11 or 14 elements.
                if (_priceHistories.TryGetValue(row.ItemName, out var history) && history.Matches.Count > 0)
                {
                    writer.WriteStartArray();
                    foreach (var (party, difference, date) in history.Matches)
                    {
                        writer.WriteStartArray();
                        writer.WriteStringValue(party);
                        writer.WriteNumberValue(difference);
                        writer.WriteStringValue(date);
                        writer.WriteEndArray();
                    }
                    writer.WriteEndArray();
                    writer.WriteNumberValue(history.Rating);
                    writer.WriteStringValue(history.Unit);
                }
                writer.WriteEndArray();
            }
            writer.WriteEndArray();

            writer.WriteStartArray(Messages.qu());
            foreach (string name in _itemNames) writer.WriteStringValue(name);
            writer.WriteEndArray();

            writer.WriteStartArray(Messages.BSm());
            foreach (string voucher in _vouchers) writer.WriteStringValue(voucher);
            writer.WriteEndArray();

            // Each bank name maps to a three-element array in the order stored by LoadLocal.
            writer.WriteStartObject(Messages.BFI());
            foreach (var (name, bank) in _bankByName)
            {
                writer.WriteStartArray(name);
                writer.WriteStringValue(bank.Item1);
                writer.WriteStringValue(bank.Item2);
                writer.WriteStringValue(bank.Item3);
                writer.WriteEndArray();
            }
            writer.WriteEndObject();

            writer.WriteString(Messages.BSN(), _companyTag);
            // The property is omitted, rather than written empty, when no keyword set is loaded.
            if (_signatures != null)
            {
                writer.WriteStartArray(Messages.BSn());
                foreach (string signature in _signatures) writer.WriteStringValue(signature);
                writer.WriteEndArray();
            }
            writer.WriteBoolean(Messages.BSO(), _majorityPriced);

            writer.WriteStartArray(Messages.BlF());
            foreach (string party in _parties) writer.WriteStringValue(party);
            writer.WriteEndArray();

            // One object per voucher type, with the name list and the default name; a null default
            // is written as Messages.s().
            writer.WriteStartObject(Messages.BFt());
            foreach (var entry in _accountNames)
            {
                writer.WriteStartObject(entry.Key);
                writer.WriteStartArray(Messages.BSo());
                foreach (string name in entry.Value.Item1) writer.WriteStringValue(name);
                writer.WriteEndArray();
                writer.WriteString(Messages.BSP(), entry.Value.Item2 ?? Messages.s());
                writer.WriteEndObject();
            }
            writer.WriteEndObject();

            // Both lists start with their default name, because LoadPartyLists puts it first.
            writer.WriteStartObject(Messages.BSp());
            writer.WriteStartArray(Messages.uU());
            foreach (string name in _partyList) writer.WriteStringValue(name);
            writer.WriteEndArray();
            writer.WriteStartArray(Messages.ut());
            foreach (string name in _stockGroupList) writer.WriteStringValue(name);
            writer.WriteEndArray();
            writer.WriteEndObject();

            writer.WriteEndObject();
        }

        protected override void OnMessage(string action, string payload)
        {
            // Navigation to either of two pages is allowed even without credentials or while busy.
            // It is queued so it runs after this handler returns.
            if (action == Messages.BFa() && (payload == Messages.BSQ() || payload == Messages.BFF()))
            {
                BeginInvoke(new Action(() => _navigate?.Invoke(payload)));
                return;
            }
            // Everything below needs credentials.
            if (!_available) return;
            // A manual reload restarts both the local and the remote load.
            if (action == Messages.Bdo() && payload == Messages.BOW())
            {
                StartLocalLoad(_company);
                StartRemoteLoad();
                return;
            }
            if (action == Messages.qD())
            {
                LoadPartyBills(payload);
                return;
            }
            if (action == Messages.BSl())
            {
                ResolveRow(payload);
                return;
            }
            // Reloads, bill lookups and previews above still work while busy; only submissions are
            // blocked.
            if (_busy) return;

            // Each action maps to Submit with a different action name or flag, or to SendBatch
            // with a mode. Reject batches use Messages.aP(), which OnMessage also accepts as a
            // single action.
            if (action == Messages.Beo()) Submit(payload, null, false);
            else if (action == Messages.BSq()) Submit(payload, Messages.BSq(), false);
            else if (action == Messages.BSR()) SendBatch(payload, Messages.BSq());
            else if (action == Messages.BSr()) SendBatch(payload, Messages.aP());
            else if (action == Messages.qc()) Submit(payload, null, true);
            else if (action == Messages.Blq() || action == Messages.aP() || action == Messages.aEA())
                Submit(new JsonObject { [Messages.am()] = payload }.ToJsonString(), action, false);
        }

        private static (List<string>, List<string>) LoadPartyLists(string company)
        {
            // Rows are split by whether the first column equals Messages.BSs(). Each list keeps
            // first-seen order and ignores case when removing duplicates.
            var first = new List<string>();
            var second = new List<string>();
            string firstDefault = Messages.Jh();
            string secondDefault = Messages.uW();
            try
            {
                using (var conn = SqliteStore.OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = Messages.BSS();
                    cmd.Parameters.AddWithValue(Messages.RF(), company);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            bool isFirst = reader.GetString(0) == Messages.BSs();
                            string name = reader.GetString(1).Trim();
                            string preferred = reader.GetString(2).Trim();
                            // The last nonblank preferred value of each kind replaces the built-in
                            // default name.
                            if (preferred.Length > 0)
                            {
                                if (isFirst) firstDefault = preferred;
                                else secondDefault = preferred;
                            }
                            List<string> list = isFirst ? first : second;
                            if (name.Length > 0 && !list.Contains(name, StringComparer.OrdinalIgnoreCase)) list.Add(name);
                        }
                    }
                }
            }
            catch (Exception ex) { PageFetcher.LogError(Messages.BST(), ex); }
            // If the query fails, each list holds only its default. Example: default X with names
            // A and x gives X, A, because x equals X when case is ignored.
            return (PrependCompany(firstDefault, first), PrependCompany(secondDefault, second));
        }

        private void LoadPartyBills(string party)
        {
            // Blank party names are ignored, so nothing is fetched for them.
            party = (party ?? Messages.s()).Trim();
            if (party.Length == 0) return;
            string company = _company;
            Task.Run(() => FetchPartyBills(company, party)).ContinueWith(t => RunOnUi(() =>
            {
                if (!string.Equals(company, _company, StringComparison.Ordinal)) return;
                // A failed fetch stores an empty array, so the front end still gets an answer for
                // that party. With several requests in flight, the last to finish wins.
                _partyBills[party] = t.Status == TaskStatus.RanToCompletion ? t.Result : new JsonArray();
                Refresh();
            }));
        }

        private static JsonArray FetchPartyBills(string company, string party)
        {
            try
            {
                // The party import runs first when its data is older than 15 minutes. A failed
                // import is logged and the bills already stored are used.
                PartyImporter.ImportIfStale(company, TimeSpan.FromMinutes(15), (IProgress<TaskModels.ProgressReport>)null, default(CancellationToken));
            }
            catch (Exception ex) { PageFetcher.LogError(Messages.BZH(), ex); }
            var bills = new JsonArray();
            // Bills are filtered to this party ignoring case, bills whose B() is blank are
            // dropped, and the rest are sorted by b().
            var pending = (LedgerStore.LoadPendingBills(company) ?? new List<Transaction>())
                .Where(b => string.Equals(b.GetLedgerName(), party, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(b.GetBillName()))
                .OrderBy(b => b.Date ?? Messages.s());
            foreach (Transaction bill in pending)
            {
                // D() matching one of two values picks one of two side labels; anything else gets
                // Messages.s().
                string side = string.Equals(bill.GetSide(), Messages.eO(), StringComparison.OrdinalIgnoreCase) ? Messages.nV()
                    : string.Equals(bill.GetSide(), Messages.cF(), StringComparison.OrdinalIgnoreCase) ? Messages.nv()
                    : Messages.s();
                // The amount is made positive and rounded to two places, so -1234.567 becomes
                // 1234.57.
                bills.Add(new JsonArray(bill.GetBillName().Trim(), bill.Date ?? Messages.s(), Math.Round(Math.Abs(bill.GetAmount()), 2), side));
            }
            return bills;
        }

        private void ResolveRow(string payload)
        {
            // Only one preview runs at a time; further requests are ignored until it finishes.
            if (_resolving) return;
            JsonNode request;
            try
            {
                request = JsonNode.Parse(payload ?? Messages.Dc());
            }
            catch
            {
                return;
            }
            string id = request?[Messages.am()]?.GetValue<string>() ?? Messages.s();
            // An id that is not in the current list is ignored without any reply.
            JsonNode match = (_rows ?? new JsonArray()).FirstOrDefault(r => r?[Messages.am()]?.GetValue<string>() == id);
            if (match == null) return;
            // The row is cloned so that request data and the company field change only the copy
            // sent to ResolveVoucher, never the displayed list.
            JsonObject row = match.DeepClone().AsObject();
            JsonNode data = request[Messages.aN()];
            if (data != null) row[Messages.aN()] = data.DeepClone();
            row[Messages.Qz()] = _company;
            _resolving = true;
            // The placeholder carries the id so the front end knows which row is waiting.
            _resolveResult = new JsonObject { [Messages.am()] = id };
            Refresh();
            Task.Run(() => ResolveVoucher(row)).ContinueWith(t => RunOnUi(() =>
            {
                _resolving = false;
                // A faulted task becomes an error reply for the same id, and the exception is
                // logged below.
                _resolveResult = t.Status == TaskStatus.RanToCompletion
                    ? t.Result
                    : new JsonObject { [Messages.am()] = id, [Messages.ah()] = Messages.BZh() };
                if (t.Status != TaskStatus.RanToCompletion) PageFetcher.LogError(Messages.BZI(), t.Exception);
                Refresh();
            }));
        }

        /// <summary>
        /// The builder runs in preview mode and leaves its output in the static PreviewReport. The
        /// finally block resets both, so an exception cannot leave preview mode switched on for
        /// later real postings.
        /// </summary>
        private static BillResult Preview(Func<BillResult> build, out string xml)
        {
            BillSyncService.PreviewMode = true;
            BillSyncService.PreviewReport = null;
            try
            {
                BillResult result = build();
                xml = BillSyncService.PreviewReport;
                return result;
            }
            finally
            {
                BillSyncService.PreviewMode = false;
                BillSyncService.PreviewReport = null;
            }
        }

        /// <summary>Builds the voucher for one row without posting it and returns its preview or the reason it failed.</summary>
        private static JsonObject ResolveVoucher(JsonObject row)
        {
            string id = row[Messages.am()]?.GetValue<string>() ?? Messages.s();
            // A row that cannot be parsed into a record ends with an error and no preview.
            VoucherRecord record = BillSyncService.ParseRecord(row);
            if (record == null)
                return new JsonObject { [Messages.am()] = id, [Messages.ah()] = Messages.BSt() };

            BillResult result = null;
            string xml = null;
            var notes = new List<string>();
            string type = record.VoucherType;

            // Each branch returns a BillResult and sets xml to the text that ParseVoucherXml reads
            // later; notes collect remarks shown with the preview.
            if (type == Messages.qr())
            {
                result = ReportBuilder2.BuildInvoice(record, out InvoiceDocument invoice);
                xml = invoice?.Heading;
                // Notes are added only when the invoice exists and the checked property is set.
                if (invoice != null && !string.IsNullOrEmpty(invoice.Location))
                    notes.Add(Messages.RA() + record.LedgerName + Messages.ey());
                if (invoice != null && !string.IsNullOrEmpty(invoice.Code))
                    notes.Add(Messages.BSU() + invoice.Comment + Messages.BSu());
                foreach (var slot in invoice?.Slots ?? new List<(string, string)>())
                    notes.Add(Messages.BSV() + slot.Item1 + Messages.BSv());
            }
            else if (type == Messages.qQ())
            {
                result = Preview(() => BillStatementBuilder.BuildBillReport(record, new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)), out xml);
                // The builder notes in Comment a ledger that posting would create.
                if (!string.IsNullOrEmpty(result?.Comment))
                    notes.Add(Messages.BSW() + result.Comment + Messages.aCg());
            }
            else if (type == Messages.gX())
            {
                result = Preview(() => Reconciliation.ReportBuilder.BuildReport(record), out xml);
            }
            else if (type == Messages.gx())
            {
                result = TaxNoticeBuilder.BuildNoticeResult(record, out TaxNoticeBuilder.ComputationResult notice);
                xml = notice?.HtmlBody;
            }
            else if (type == Messages.qS() || type == Messages.qs())
            {
                // This branch builds its own reply and returns directly, bypassing the checks
                // below.
                BillResult rowsResult = ReportBuilder3.BuildRows(record, out List<ReportBuilder3.ReportRow> reportRows);
                var reply = new JsonObject { [Messages.am()] = id };
                if (reportRows == null)
                {
                    // With no rows, a skipped result has a fixed message; otherwise the failure
                    // reason or a generic message is used.
                    reply[Messages.ah()] = rowsResult.IsSkipped ? Messages.BSX() : rowsResult.FailureReason ?? Messages.BSw();
                    return reply;
                }
                var items = new JsonArray();
                foreach (ReportBuilder3.ReportRow reportRow in reportRows)
                {
                    items.Add(new JsonObject
                    {
                        [Messages.rn()] = reportRow.Number,
                        [Messages.BS()] = reportRow.Source.Text,
                        [Messages.pi()] = reportRow.Label,
                        [Messages.BSx()] = string.Join(Messages.fp(), reportRow.Changes),
                        [Messages.ah()] = reportRow.Error
                    });
                }
                reply[Messages.BIQ()] = items;
                // The summary counts rows with errors. With 2 failed out of 5, it takes the
                // failure form using the plural text; with none failed, it reports all 5 rows.
                int failed = reportRows.Count(r => r.Error != null);
                string kind = record.VoucherType == Messages.qs() ? Messages.SI() : Messages.aEW();
                reply[Messages.X()] = failed != 0
                    ? failed + Messages.Fs() + reportRows.Count + Messages.BSY() + kind + Messages.BSy() + (failed > 1 ? Messages.fV() : Messages.fv()) + Messages.Bz()
                    : Messages.ba() + reportRows.Count + Messages.BSZ() + kind + Messages.BSz();
                return reply;
            }
            else if (type == Messages.qp() || type == Messages.hc() || type == Messages.hC() || type == Messages.qP())
            {
                result = Preview(() => BillSyncService.BuildResult(record, new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)), out xml);
            }
            else
            {
                // Unsupported voucher types get a fixed error reply.
                return new JsonObject { [Messages.am()] = id, [Messages.ah()] = Messages.BsA() };
            }

            var response = new JsonObject { [Messages.am()] = id };
            // Checks run in order: no result, skipped, failure reason, and then the preview text.
            // The first that applies ends the reply.
            if (result == null)
            {
                response[Messages.ah()] = Messages.BSt();
                return response;
            }
            if (result.IsSkipped)
            {
                response[Messages.ah()] = string.IsNullOrEmpty(result.Comment) ? Messages.Bsa() : result.Comment;
                return response;
            }
            if (!string.IsNullOrEmpty(result.FailureReason))
            {
                response[Messages.ah()] = result.FailureReason;
                if (!string.IsNullOrEmpty(result.ErrorNote)) response[Messages.rt()] = result.ErrorNote;
                return response;
            }
            // Comment and notes are kept even if parsing the preview fails below.
            if (!string.IsNullOrEmpty(result.Comment)) response[Messages.X()] = result.Comment;
            if (notes.Count > 0) response[Messages.BsB()] = new JsonArray(notes.Select(n => (JsonNode)n).ToArray());
            if (string.IsNullOrEmpty(xml))
            {
                response[Messages.ah()] = Messages.Bsb();
                return response;
            }
            try
            {
                // A parse failure is logged and replaced by a generic error, while the comment and
                // notes already added stay in the reply.
                response[Messages.rN()] = ParseVoucherXml(xml, record.VoucherType);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.BsC(), ex);
                response[Messages.ah()] = Messages.Bsc();
            }
            return response;
        }

        private static JsonObject ParseVoucherXml(string xml, string voucherType)
        {
            var document = new XmlDocument();
            // CheckCharacters is off so invalid characters do not stop the load; ReadXmlText
            // strips control characters later. DTDs are prohibited.
            var settings = new XmlReaderSettings
            {
                CheckCharacters = false,
                DtdProcessing = DtdProcessing.Prohibit
            };
            using (var reader = XmlReader.Create(new StringReader(xml), settings))
            {
                document.Load(reader);
            }
            // The root is the first element with this tag anywhere in the document; without one,
            // the exception is turned into an error reply by ResolveVoucher.
            XmlElement root = document.GetElementsByTagName(Messages.TW()).OfType<XmlElement>().FirstOrDefault()
                ?? throw new InvalidOperationException(Messages.BsD());

            var header = new JsonObject
            {
                [Messages.Pk()] = ReadXmlText(root, Messages.sT()),
                [Messages.rn()] = ReadXmlText(root, Messages.st()),
                [Messages.BS()] = ReadXmlText(root, Messages.eK()),
                [Messages.Bu()] = ReadXmlText(root, Messages.aeB()),
                [Messages.pi()] = ReadXmlText(root, Messages.zk())
            };

            var fields = new JsonArray();
            // Only fields with a value are added, so blank XML elements never appear as empty
            // rows.
            void AddField(string label, string value)
            {
                if (!string.IsNullOrEmpty(value)) fields.Add(new JsonArray(label, value));
            }
            // Finds the first element with the tag at any depth under root and reads it through
            // its parent, which reaches values nested inside child elements.
            string ParentText(string tag) =>
                root.GetElementsByTagName(tag).OfType<XmlElement>().FirstOrDefault()?.ParentNode is XmlElement parent
                    ? ReadXmlText(parent, tag)
                    : Messages.s();

            AddField(Messages.Bsd(), ReadXmlText(root, Messages.aDb()));
            // The two parts are joined only when the first part is present.
            if (ReadXmlText(root, Messages.sz()).Length > 0)
                AddField(Messages.BsE(), ReadXmlText(root, Messages.sz()) + Messages.Bd() + ReadXmlText(root, Messages.TA()));
            AddField(Messages.Bse(), ReadXmlText(root, Messages.Ta()));
            AddField(Messages.Tn(), ReadXmlText(root, Messages.BIX()));
            AddField(Messages.TN(), ReadXmlText(root, Messages.BIw()));
            AddField(Messages.aXn(), ReadXmlText(root, Messages.BsF()));
            AddField(Messages.Bsf(), ReadXmlText(root, Messages.BsG()));
            AddField(Messages.Bsg(), ReadXmlText(root, Messages.tt()));
            AddField(Messages.BsH(), ParentText(Messages.BiL()));
            AddField(Messages.aDv(), ParentText(Messages.aDx()));
            AddField(Messages.Bsh(), ParentText(Messages.BsI()));
            AddField(Messages.Bsg(), ParentText(Messages.adc()));
            // The label depends on whether the voucher type is the invoice type.
            AddField(voucherType == Messages.qr() ? Messages.BsJ() : Messages.Bsi(), ReadXmlText(root, Messages.acl()));
            AddField(Messages.Bsj(), ReadXmlText(root, Messages.BsK()));
            if (fields.Count > 0) header[Messages.BRM()] = fields;

            var entries = new JsonArray();
            // Only direct children of root with either tag count as entries, and entries without a
            // ledger name are skipped.
            foreach (XmlElement entry in ChildElements(root, Messages.TB(), Messages.act()))
            {
                string ledger = ReadXmlText(entry, Messages.aAN());
                if (ledger.Length == 0) continue;
                // The amount is stored unsigned, with a boolean that is true when it was negative.
                double amount = ReadXmlNumber(entry, Messages.GT());
                var item = new JsonObject
                {
                    [Messages.vG()] = ledger,
                    [Messages.qC()] = Math.Round(Math.Abs(amount), 2),
                    [Messages.UQ()] = amount < 0
                };
                var bills = new JsonArray();
                foreach (XmlElement bill in ChildElements(entry, Messages.aed()))
                {
                    // Bills without a name are skipped.
                    if (ReadXmlText(bill, Messages.aeM()).Length > 0)
                        bills.Add(new JsonArray(ReadXmlText(bill, Messages.aeM()), ReadXmlText(bill, Messages.du()), Math.Round(Math.Abs(ReadXmlNumber(bill, Messages.GT())), 2)));
                }
                if (bills.Count > 0) item[Messages.qD()] = bills;
                var allocations = new JsonArray();
                // Allocations are flattened from category and centre levels into rows of category
                // name, centre name and unsigned amount.
                foreach (XmlElement category in ChildElements(entry, Messages.BIv()))
                {
                    foreach (XmlElement centre in ChildElements(category, Messages.TE()))
                        allocations.Add(new JsonArray(ReadXmlText(category, Messages.Te()), ReadXmlText(centre, Messages.aev()), Math.Round(Math.Abs(ReadXmlNumber(centre, Messages.GT())), 2)));
                }
                if (allocations.Count > 0) item[Messages.Bsk()] = allocations;
                // Only the count of these child elements is kept, and only when it is above zero.
                int count = ChildElements(entry, Messages.aDc()).Count();
                if (count > 0) item[Messages.gX()] = count;
                entries.Add(item);
            }
            header[Messages.Bp()] = entries;

            var inventory = new JsonArray();
            foreach (XmlElement stock in ChildElements(root, Messages.tb(), Messages.aCt()))
            {
                string name = ReadXmlText(stock, Messages.aAL());
                if (name.Length == 0) continue;
                XmlElement account = ChildElements(stock, Messages.ahk()).FirstOrDefault();
                XmlElement batch = ChildElements(stock, Messages.aId()).FirstOrDefault();
                inventory.Add(new JsonObject
                {
                    [Messages.vh()] = name,
                    [Messages.vk()] = ReadXmlText(stock, Messages.ahj()).Length > 0 ? ReadXmlText(stock, Messages.ahj()) : ReadXmlText(stock, Messages.aHx()),
                    [Messages.vg()] = ReadXmlText(stock, Messages.ahK()),
                    [Messages.qC()] = Math.Round(Math.Abs(ReadXmlNumber(stock, Messages.GT())), 2),
                    [Messages.UQ()] = ReadXmlNumber(stock, Messages.GT()) < 0,
                    [Messages.vG()] = account == null ? Messages.s() : ReadXmlText(account, Messages.aAN()),
                    [Messages.vJ()] = batch == null ? Messages.s() : ReadXmlText(batch, Messages.aAl()),
                    [Messages.vi()] = batch == null ? Messages.s() : ReadXmlText(batch, Messages.aAM())
                });
            }
            if (inventory.Count > 0) header[Messages.vH()] = inventory;
            return header;
        }

        private void SendBatch(string payload, string mode)
        {
            // At most 100 distinct ids are sent; an empty or invalid list does nothing.
            List<string> ids = ParseStringList(payload);
            if (ids.Count == 0) return;
            bool isReject = mode == Messages.aP();
            string label = isReject ? Messages.aU() : Messages.at();
            _busy = true;
            Refresh();
            Task.Run<(int, List<string>)>(() =>
            {
                (int, List<string>)? batch = RemoteApi.SubmitBatch(ids, mode, out string error, out bool sendEachInstead);
                if (batch.HasValue) return batch.Value;
                if (!sendEachInstead) return (0, new List<string> { error ?? Messages.Bsl() });
                // Rejections count as done only with the one rejected status; other modes use
                // ProcessBatch's default statuses.
                return ProcessBatch(ids, id => (RemoteApi.SendPair(id, mode, out string itemError), itemError), isReject ? new[] { Messages.aU() } : null);
            }).ContinueWith(t => RunOnUi(() =>
            {
                _busy = false;
                int done;
                List<string> failures;
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    (done, failures) = t.Result;
                }
                else
                {
                    done = 0;
                    failures = new List<string> { Messages.Bsl() };
                }
                // Refreshing after any successful submission keeps other views in step; rejections
                // do not trigger it.
                if (done > 0 && !isReject) RefreshScheduler.RequestRefresh();
                if (failures.Count > 0)
                {
                    // The title reports successes and failures, or only failure when nothing
                    // succeeded; the detail uses a different text for exactly one failure.
                    string title = done > 0
                        ? done + Messages.t() + label + Messages.fp() + failures.Count + Messages.BZJ()
                        : string.Concat(Messages.BZi(), label);
                    string detail = failures.Count != 1
                        ? failures.Count + Messages.BZj() + label + Messages.BZK()
                        : string.Concat(Messages.BZk(), label, Messages.By());
                    // Only the first failure message is shown.
                    Post(title, string.Concat(detail, failures[0]), true);
                }
                // Always reloads, so rows show their new statuses whether or not the batch
                // succeeded.
                StartRemoteLoad();
            }));
        }

        internal static List<string> ParseStringList(string json)
        {
            var list = new List<string>();
            try
            {
                // Blank input parses Messages.aoP() instead; a JSON value that is not an array
                // makes AsArray throw, and the catch returns an empty list.
                JsonArray items = JsonNode.Parse(string.IsNullOrWhiteSpace(json) ? Messages.aoP() : json)?.AsArray() ?? new JsonArray();
                foreach (JsonNode node in items)
                {
                    if (node is JsonValue value && value.TryGetValue(out string text))
                    {
                        text = text.Trim();
                        // Non-string items are skipped, texts are trimmed, and duplicates are
                        // dropped by exact case. After 100 entries, the rest are ignored. Example:
                        // "a", " a ", "b", 3 and "" give a, b.
                        if (text.Length > 0 && !list.Contains(text) && list.Count < 100) list.Add(text);
                    }
                }
            }
            catch
            {
                return new List<string>();
            }
            return list;
        }

        internal static (int, List<string>) ProcessBatch(IEnumerable<string> ids, Func<string, (JsonNode, string)> decide, string[] acceptedStatuses = null)
        {
            int succeeded = 0;
            var failures = new List<string>();
            // These are the statuses that count as success when none are given.
            acceptedStatuses ??= new[] { Messages.at(), Messages.BsL(), Messages.rz() };
            // Ids are processed one after another; an exception from decide is logged and counted
            // as a failure with a generic message, and the loop continues.
            foreach (string id in ids)
            {
                JsonNode reply = null;
                string error = null;
                try
                {
                    (reply, error) = decide(id);
                }
                catch (Exception ex)
                {
                    error = Messages.Bsl();
                    PageFetcher.LogError(Messages.BsM(), ex);
                }
                // Success needs both no error and a status in the accepted list. With three ids
                // where one throws and one returns another status, the result is 1 and two failure
                // texts.
                if (error == null && Array.IndexOf(acceptedStatuses, StatusOf(reply)) >= 0) succeeded++;
                else failures.Add(error ?? Messages.Bsm());
            }
            return (succeeded, failures);
        }

        private void Submit(string payload, string action, bool flag)
        {
            JsonNode request;
            try
            {
                request = JsonNode.Parse(payload ?? Messages.Dc());
            }
            catch
            {
                return;
            }
            string id = request?[Messages.am()]?.GetValue<string>() ?? Messages.s();
            // Requests without an id are ignored.
            if (id.Length == 0) return;
            JsonNode data = request[Messages.aN()];
            // The flag is written into the data object, so it is sent with the payload; non-object
            // data is sent unchanged.
            if (flag && data is JsonObject dataObject) dataObject[Messages.qc()] = true;
            _busy = true;
            Refresh();
            Task.Run(() =>
            {
                string error = null;
                JsonNode reply = null;
                // The data is sent first, when present. An error there skips the action call.
                if (data != null) reply = RemoteApi.SendPayload(id, data, out error);
                // Messages.Blq() uses SendValue; any other non-null action uses SendPair, and a
                // null action sends only the data.
                if (error == null && action == Messages.Blq()) reply = RemoteApi.SendValue(id, out error);
                else if (error == null && action != null) reply = RemoteApi.SendPair(id, action, out error);
                return (reply, error);
            }).ContinueWith(t => RunOnUi(() =>
            {
                _busy = false;
                JsonNode reply;
                string error;
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    (reply, error) = t.Result;
                }
                else
                {
                    reply = null;
                    error = Messages.Bsl();
                }
                // Only errors are posted. A success whose reply has the listed status triggers the
                // shared refresh, and every outcome reloads the list.
                if (error != null) Post(Messages.Bmr(), error, true);
                else if (StatusOf(reply) == Messages.at()) RefreshScheduler.RequestRefresh();
                StartRemoteLoad();
            }));
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            // Nothing happens while hidden, fetching or submitting.
            if (!Visible || _loading || _busy) return;
            if (!_available)
            {
                // Without credentials, the timer waits for them and then runs the full Build.
                if (RemoteApi.HasCredentials()) Build();
                return;
            }
            // Without pending rows or a deferred refresh, the list refetches on the first tick
            // more than 30 seconds after the last fetch finished, which is between 30 and 34
            // seconds.
            if (HasPendingRows() || _refreshPending || DateTime.UtcNow - _lastFetch > TimeSpan.FromSeconds(30))
                StartRemoteLoad();
        }

        private void OnStatusChanged()
        {
            // The status change is moved to the UI thread before any field is read.
            RunOnUi(ReloadIfIdle);
        }

        private void ReloadIfIdle()
        {
            // When a fetch cannot start now, the flag lets the next eligible timer tick do it.
            if (Visible && _available && !_loading && !_busy)
            {
                StartRemoteLoad();
                return;
            }
            _refreshPending = true;
        }

        internal static List<string> PrependCompany(string company, List<string> names)
        {
            // The given name always comes first, and its duplicates in any case are removed.
            // Example: X with A, x and B gives X, A, B.
            return new[] { company }.Concat(names.Where(n => !string.Equals(n, company, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        internal static string ReadXmlText(XmlElement element, string tag)
        {
            // The XmlElement indexer returns the first direct child with that name; a null element
            // or missing child gives Messages.s().
            string text = element?[tag]?.InnerText ?? Messages.s();
            var builder = new StringBuilder(text.Length);
            foreach (char ch in text)
                if (ch >= ' ') builder.Append(ch);
            return builder.ToString().Trim();
        }

        internal static double ReadXmlNumber(XmlElement element, string tag)
        {
            // Parses with the invariant culture and no thousands separators, so "1,234.50" or any
            // unparsable text gives 0.
            return double.TryParse(ReadXmlText(element, tag), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0;
        }

        internal static IEnumerable<XmlElement> ChildElements(XmlElement element, params string[] tags)
        {
            // Only direct child elements are matched, ignoring case. The sequence is evaluated
            // lazily each time it is enumerated.
            return element.ChildNodes.OfType<XmlElement>().Where(child => tags.Contains(child.Name, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Local records leave IsOptional false and Amount 0; StartPriceLoad fills all seven
        /// positions.
        /// </summary>
        private readonly record struct PurchaseRow(string ItemName, string BatchName, string PartyName, string RateUnit, string VoucherDate, bool IsOptional = false, double Amount = 0);

        /// <summary>
        /// Every member starts empty, so a section of LoadLocal that fails still hands back usable
        /// empty collections.
        /// </summary>
        private sealed class LoadResult
        {
            /// <summary>
            /// Set by the majority check in LoadLocal.
            /// </summary>
            public bool hasMajorityPriced;
            public List<PurchaseRow> Purchases = new List<PurchaseRow>();
            public List<string> ItemNames = new List<string>();
            public List<string> Parties = new List<string>();
            public List<string> Vouchers = new List<string>();
            public List<string> PartyList = new List<string>();
            public List<string> StockGroupList = new List<string>();
            public Dictionary<string, (string, string, string)> BankByName = new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase);
            public string CompanyTag = Messages.s();
            public Dictionary<string, bool> PaidFlags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, (string, double, string, string)> CostByItem = new Dictionary<string, (string, double, string, string)>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, ItemPriceHistory> PriceHistories = new Dictionary<string, ItemPriceHistory>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, (List<string>, string)> PriceTables = new Dictionary<string, (List<string>, string)>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class ItemPriceHistory
        {
            /// <summary>5 when every batch rate is a multiple of five, otherwise 1.</summary>
            public int Rating => Ratios.Count > 0 && Ratios.All(r => Math.Abs(r / 5d - Math.Round(r / 5d)) < 1e-9) ? 5 : 1;
            /// <summary>
            /// Up to eight entries of (party, rounded rate difference, date), one per party, all
            /// within 10% of the item's unit rate.
            /// </summary>
            public List<(string, double, string)> Matches = new List<(string, double, string)>();
            /// <summary>
            /// Up to five batch rates. Example: 10 and 25 give rating 5, 10 and 12 give 1, and no
            /// rates give 1.
            /// </summary>
            public List<double> Ratios = new List<double>();
            /// <summary>
            /// Taken from the first row that created the history.
            /// </summary>
            public string Unit = Messages.s();
        }
    }
}
