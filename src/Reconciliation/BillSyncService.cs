/*
 * The exchange with the account service. Voucher requests come in as records; each is posted to
 * the accounting package by the builder for its voucher type, and its result goes back. Requests
 * the package could not take are retried with a growing delay. The service also hears which
 * companies the package holds and which voucher dates still wait for a sync. Its address is a
 * local setting, and with none set nothing is exchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Reporting2;
using WebHost;

namespace Reconciliation
{
    public static class BillSyncService
    {
        private const string BaseUrlKey = "sync.service_url";
        private const string DueDatesPrefix = "sync.due_dates.";
        private static readonly HttpClient Http = HttpFactory.Create(TimeSpan.FromSeconds(30));
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, SortedSet<DateTime>> DueDates = new Dictionary<string, SortedSet<DateTime>>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<VoucherRecord> RetryQueue = new List<VoucherRecord>();
        private static int retryRound;
        private static DateTime nextRetryAt = DateTime.MinValue;
        private static string lastIssueReport;

        public static DateTime lastRunAt = DateTime.MinValue;
        public static string lastRunLabel;
        public static bool hasPendingItems;

        // While set, builders keep the request text in PreviewReport instead of sending it.
        public static bool PreviewMode { get; set; }
        public static string PreviewReport { get; set; }

        public sealed class VoucherRecord
        {
            public string VoucherNumber { get; set; }
            public string PartyName { get; set; }
            public string VoucherType { get; set; }
            public string ReferenceText { get; set; }
            public string Narration { get; set; }
            public string DueDateText { get; set; }
            public string LedgerName { get; set; }
            public string BillName { get; set; }
            public string Status { get; set; }
            public double Amount { get; set; }
            public bool IsFlagged { get; set; }
            public JsonArray Allocations { get; set; }
            public JsonObject Source { get; set; }
        }

        public sealed class BillResult
        {
            public string VoucherNumber { get; set; }
            public string PartyName { get; set; }
            public string VoucherType { get; set; }
            public string ReferenceText { get; set; }
            public double Amount { get; set; }
            public string BillName { get; set; }
            public string LedgerName { get; set; }
            public string DueDateText { get; set; }
            public string Status { get; set; }
            public string Comment { get; set; }
            public string Remarks { get; set; }
            public string ShortNote { get; set; }
            public string ErrorNote { get; set; }
            public string FailureReason { get; set; }
            public bool IsSynced { get; set; }
            public bool IsSkipped { get; set; }
            public bool IsRemovedBill { get; set; }
            public int PendingCount { get; set; }
            public int ReceivedCount { get; set; }
            public int CancelledCount { get; set; }
            public List<string> MessageLines { get; set; }
            public List<int> AgeDays { get; set; }
            public List<int> DueDays { get; set; }
            public List<int> OverdueDays { get; set; }
            public List<AllocationError> Items { get; set; }
        }

        public static string GetBaseUrl() => (SqliteStore.GetValue(BaseUrlKey) ?? string.Empty).Trim().TrimEnd('/');

        public static string GetCompanyName() => (SqliteStore.GetValue(Resources.Messages.J()) ?? string.Empty).Trim();

        public static BillResult MarkRejected(BillResult result, string reason)
        {
            result.IsSynced = false;
            result.FailureReason = string.IsNullOrEmpty(reason) ? "Rejected" : reason;
            return result;
        }

        // The package could not be reached; the request is tried again later.
        public static BillResult MarkSkipped(BillResult result)
        {
            result.IsSynced = false;
            result.IsSkipped = true;
            return result;
        }

        public static void LogPhase(string phase) => System.Diagnostics.Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + phase);

        // A request as the service sends it; null without a voucher type.
        public static VoucherRecord ParseRecord(JsonObject row)
        {
            string type = Text(row, "voucherType");
            if (row == null || type.Length == 0) return null;
            return new VoucherRecord
            {
                VoucherNumber = Text(row, "voucherNumber"),
                PartyName = Text(row, "partyName"),
                VoucherType = type,
                ReferenceText = Text(row, "reference"),
                Narration = Text(row, "narration"),
                DueDateText = Text(row, "date"),
                LedgerName = Text(row, "ledgerName"),
                BillName = Text(row, "billName"),
                Status = Text(row, "status"),
                Amount = double.TryParse(Text(row, "amount"), NumberStyles.Any, CultureInfo.InvariantCulture, out double amount) ? amount : 0,
                IsFlagged = string.Equals(Text(row, "flagged"), "true", StringComparison.OrdinalIgnoreCase),
                Allocations = row["allocations"] as JsonArray,
                Source = row
            };
        }

        private static string Text(JsonObject row, string key)
        {
            JsonNode node = row?[key];
            return node is JsonValue value ? (value.ToString() ?? string.Empty).Trim() : string.Empty;
        }

        // The posting path for requests that are neither invoices, notices nor report rows.
        public static BillResult BuildResult(VoucherRecord record, Dictionary<string, double> amounts)
            => record.VoucherType == Resources.Messages.gX() ? ReportBuilder.BuildReport(record) : BillStatementBuilder.BuildBillReport(record, amounts);

        private static BillResult Post(VoucherRecord record, Dictionary<string, double> amounts)
        {
            string type = record.VoucherType;
            if (type == Resources.Messages.qr()) return ReportBuilder2.BuildInvoice(record, out _);
            if (type == Resources.Messages.gx()) return record.Source == null ? TaxNoticeBuilder.BuildNoticeSimple(record) : TaxNoticeBuilder.BuildNotice(record);
            if (type == Resources.Messages.qS() || type == Resources.Messages.qs()) return ReportBuilder3.GenerateReport(record);
            // Statement requests carry their rows, or an uploaded file, in the source.
            if (record.Source?["transactions"] is JsonArray) return SubtitleCache.LookupSubtitles(record);
            if (record.Source?["data"] is JsonObject) return SubtitleCache.DownloadSubtitles(record);
            return BuildResult(record, amounts);
        }

        public static string GetVoucherNumber(VoucherRecord record) => (record?.VoucherNumber ?? string.Empty).Trim();

        // The voucher type name the record asks for, checked against the company's types; an
        // unknown name rejects the result and gives null.
        public static string ResolveVoucherType(VoucherRecord record, string voucherType, string company, BillResult result, bool remember)
        {
            string name = VoucherLookup.TryResolveAccount(GetVoucherNumber(record), voucherType, company, out string error, out List<string> choices, remember);
            if (error == null) return name;
            MarkRejected(result, choices == null || choices.Count == 0 ? error : error + " (" + string.Join(", ", choices) + ")");
            return null;
        }

        // The next number the voucher type's numbering gives for the date.
        public static string ResolveVoucherNumber(string company, string voucherTypeName, DateTime date, bool keepCurrent)
            => RecordCodec.CreateNumbering(company, voucherTypeName, null).NextNumber(date);

        public static bool HasMatchingRecord(string company, string key) => RecordCodec.LoadRecord(company, key) != null;

        // The company's open bills, with every ledger balance they leave unsettled, after a fresh
        // import when the stored ones are old.
        public static List<Transaction> LoadOutstandingItems(string company, Dictionary<string, double> amounts)
        {
            PartyImporter.ImportIfStale(company, TimeSpan.FromMinutes(15), null, default);
            return LedgerStore.ReconcileBills(LedgerStore.LoadPendingBills(company), LedgerStore.LoadOpeningBalances(company));
        }

        // Voucher dates that still wait for a sync, per company.
        public static void StoreVoucherBills(string company, DateTime date)
        {
            if (string.IsNullOrWhiteSpace(company)) return;
            lock (Gate)
            {
                if (!DueDates.TryGetValue(company, out var dates)) DueDates[company] = dates = new SortedSet<DateTime>();
                dates.Add(date.Date);
                SaveDueDates(company, dates);
                hasPendingItems = true;
            }
        }

        public static List<DateTime> LoadDueDates(string company)
        {
            lock (Gate)
            {
                if (!DueDates.TryGetValue(company ?? string.Empty, out var dates)) DueDates[company ?? string.Empty] = dates = ReadDueDates(company);
                return dates.ToList();
            }
        }

        private static SortedSet<DateTime> ReadDueDates(string company)
        {
            var dates = new SortedSet<DateTime>();
            foreach (string text in (SqliteStore.GetValue(DueDatesPrefix + company) ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)) dates.Add(date);
            return dates;
        }

        private static void SaveDueDates(string company, SortedSet<DateTime> dates)
            => SqliteStore.SetValue(DueDatesPrefix + company, string.Join(",", dates.Select(d => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture))));

        public static void LoadPendingDates()
        {
            lock (Gate)
            {
                foreach (string company in CompanyCatalog.CachedNames)
                    DueDates[company] = ReadDueDates(company);
                hasPendingItems = DueDates.Values.Any(d => d.Count > 0) || RetryQueue.Count > 0;
            }
        }

        // Reports each company's waiting dates to the service; the dates it accepts are done.
        public static void ProcessPendingDates(Func<bool> stop)
        {
            List<KeyValuePair<string, SortedSet<DateTime>>> pending;
            lock (Gate) pending = DueDates.Where(pair => pair.Value.Count > 0).ToList();
            foreach (var pair in pending)
            {
                if (stop()) return;
                var dates = new JsonArray(pair.Value.Select(d => (JsonNode)d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).ToArray());
                if (Send("dates", new JsonObject { ["company"] = pair.Key, ["dates"] = dates }) == null) continue;
                lock (Gate)
                {
                    pair.Value.Clear();
                    SaveDueDates(pair.Key, pair.Value);
                }
            }
            lock (Gate) hasPendingItems = DueDates.Values.Any(d => d.Count > 0) || RetryQueue.Count > 0;
        }

        // Fetches the service's waiting requests for the current company, posts each one and
        // sends back the results.
        public static void SyncBooksReport(bool fullSync, string label)
        {
            lastRunAt = DateTime.UtcNow;
            if (label != null) lastRunLabel = label;
            string company = GetCompanyName();
            if (company.Length == 0) return;
            JsonNode answer = Send("requests", new JsonObject { ["company"] = company, ["full"] = fullSync });
            var records = (answer?["requests"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(ParseRecord).Where(r => r != null).ToList();
            ProcessRecords(records);
        }

        private static void ProcessRecords(List<VoucherRecord> records)
        {
            if (records.Count == 0) return;
            var amounts = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var results = new JsonArray();
            foreach (VoucherRecord record in records)
            {
                BillResult result;
                try
                {
                    result = Post(record, amounts);
                }
                catch (Exception ex)
                {
                    PageFetcher.LogError("Posting a requested voucher failed", ex);
                    result = MarkRejected(new BillResult { VoucherNumber = record.VoucherNumber, VoucherType = record.VoucherType, PartyName = record.PartyName }, ex.Message);
                }
                lock (Gate)
                {
                    RetryQueue.Remove(record);
                    if (result.IsSkipped) RetryQueue.Add(record);
                }
                if (!result.IsSkipped) results.Add(ToJson(result));
            }
            if (results.Count > 0) Send("results", new JsonObject { ["results"] = results });
            lock (Gate) hasPendingItems = RetryQueue.Count > 0 || DueDates.Values.Any(d => d.Count > 0);
        }

        private static JsonObject ToJson(BillResult result) => new JsonObject
        {
            ["voucherNumber"] = result.VoucherNumber,
            ["voucherType"] = result.VoucherType,
            ["partyName"] = result.PartyName,
            ["synced"] = result.IsSynced,
            ["billName"] = result.BillName,
            ["ledgerName"] = result.LedgerName,
            ["date"] = result.DueDateText,
            ["amount"] = result.Amount,
            ["status"] = result.Status,
            ["reason"] = result.FailureReason,
            ["comment"] = result.Comment,
            ["remarks"] = result.Remarks
        };

        // Skipped requests wait 1, 2, 4 ... up to 30 minutes between tries; none wait while a
        // refresh is pending.
        public static TimeSpan? GetNextRetryDelay(Func<bool> refreshPending)
        {
            lock (Gate)
            {
                if (RetryQueue.Count == 0 || refreshPending()) return null;
                TimeSpan wait = nextRetryAt - DateTime.UtcNow;
                return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
            }
        }

        public static void DrainRetryQueue()
        {
            List<VoucherRecord> due;
            lock (Gate)
            {
                if (RetryQueue.Count == 0 || DateTime.UtcNow < nextRetryAt) return;
                due = RetryQueue.ToList();
                retryRound++;
                nextRetryAt = DateTime.UtcNow.AddMinutes(Math.Min(30, Math.Pow(2, retryRound - 1)));
            }
            ProcessRecords(due);
            lock (Gate)
                if (RetryQueue.Count == 0) retryRound = 0;
        }

        // After a reconnect the next retry runs at once.
        public static void ResetRetryWindow()
        {
            lock (Gate)
            {
                retryRound = 0;
                nextRetryAt = DateTime.MinValue;
            }
        }

        // The companies the package lists now, or null when it cannot be reached; sent when it
        // changes.
        public static void SendIssueReport(List<string> companies)
        {
            string report = companies == null ? "unreachable" : string.Join("\n", companies);
            if (report == lastIssueReport) return;
            var body = new JsonObject { ["reachable"] = companies != null, ["companies"] = companies == null ? null : new JsonArray(companies.Select(c => (JsonNode)c).ToArray()) };
            if (Send("status", body) != null) lastIssueReport = report;
        }

        // A statement document the service holds: its bytes, name, password and HTTP status.
        public static (byte[], string, string, int) DownloadDocument(string number)
        {
            string baseUrl = GetBaseUrl();
            if (baseUrl.Length == 0) return (null, null, null, 0);
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/documents/" + Uri.EscapeDataString(number ?? string.Empty)))
                {
                    Authorize(request);
                    using (HttpResponseMessage response = Http.SendAsync(request).GetAwaiter().GetResult())
                    {
                        int status = (int)response.StatusCode;
                        if (!response.IsSuccessStatusCode) return (null, null, null, status);
                        string name = response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
                        string password = response.Headers.TryGetValues("X-Document-Password", out var values) ? values.FirstOrDefault() : null;
                        return (response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult(), name, password, status);
                    }
                }
            }
            catch (Exception ex)
            {
                PageFetcher.LogError("Downloading a document failed", ex);
                return (null, null, null, 0);
            }
        }

        private static void Authorize(HttpRequestMessage request)
        {
            string token = ActivationStore.GetToken();
            if (!string.IsNullOrWhiteSpace(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        // Posts JSON to the service; null when no service is set or no usable answer comes back.
        private static JsonNode Send(string path, JsonObject body)
        {
            string baseUrl = GetBaseUrl();
            if (baseUrl.Length == 0) return null;
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/" + path) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") })
                {
                    Authorize(request);
                    using (HttpResponseMessage response = Http.SendAsync(request).GetAwaiter().GetResult())
                    {
                        if (!response.IsSuccessStatusCode) return null;
                        string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text);
                    }
                }
            }
            catch (Exception ex)
            {
                PageFetcher.LogError("Account service request failed", ex);
                return null;
            }
        }
    }
}
