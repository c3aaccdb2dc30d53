/*
 * Sends one or more statement files to a cloud parse service and turns the returned transactions
 * into ledger entries. UploadForAnalysis hashes the files into a content id and posts them as
 * multipart form data with a bearer token. It then polls the job every 3 seconds until the job is
 * done or failed, the caller cancels, or 600 seconds pass. A finished result is mapped by
 * TryApply, saved to a local cache under the content id, and the server job is deleted.
 * TryLoadCachedResult runs the same TryApply on a cached response, so both paths give the same
 * entries and messages.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using WebHost;

namespace Reconciliation;

internal static class DocumentService
{
    internal const int PollingLimit = 30;

    // Statements are big PDFs/images; 2 min covers upload + parse of a typical one.
    private static readonly HttpClient sharedHttp = new() { Timeout = TimeSpan.FromSeconds(120) };

    // Original path -> locally resolved copy to upload instead (case-insensitive).
    private static readonly ConcurrentDictionary<string, string> resolvedUploadPaths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Outcome of one load or upload. Each flag marks the early exit that was taken, and
    /// ErrorMessage is set on any failure. Errors collects reconciliation problems and Messages
    /// collects informational lines.
    /// </summary>
    internal sealed class ProcessingResult
    {
        public bool IsLicenseInvalid;
        public bool IsUnauthorized;
        public bool IsDuplicate;
        public bool NeedsPayment;
        public bool WasCancelled;
        public bool HasPendingErrors;
        public string ErrorMessage;
        /// <summary>
        /// Page balance the server reported in its balance field, or null when that field is
        /// missing or not an integer.
        /// </summary>
        public int? ResultPages;
        public int PageTotal;
        public List<LedgerEntry> Items = [];
        public readonly List<string> Errors = [];
        public readonly List<string> Messages = [];
    }

    /// <summary>
    /// Detects JPEG, PNG, WebP and GIF by their leading bytes rather than by extension. A file
    /// shorter than 4 bytes is never an image.
    /// </summary>
    internal static bool IsImageFile(string path)
    {
        try
        {
            byte[] head = new byte[12];
            using FileStream fs = File.OpenRead(path);
            if (fs.Read(head, 0, head.Length) < 4) return false;

            return (head is [0xFF, 0xD8, 0xFF, ..]) ||
                   (head is [0x89, 0x50, 0x4E, 0x47, ..]) ||
                   (head is [0x52, 0x49, 0x46, 0x46, _, _, _, _, 0x57, 0x45, 0x42, 0x50, ..]) || // RIFF....WEBP
                   (head is [0x47, 0x49, 0x46, ..]);                                            // GIF
        }
        catch
        {
            // A missing or unreadable file counts as not an image instead of throwing.
            return false;
        }
    }

    internal static bool IsSupportedExtension(string path) =>
        path.EndsWith(Resources.Messages.PdfExtension(), StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(Resources.Messages.SpreadsheetExtension(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An empty resolvedPath removes the mapping, so callers can undo a redirect by passing null or
    /// an empty string.
    /// </summary>
    internal static void SetCacheEntry(string path, string resolvedPath)
    {
        if (string.IsNullOrEmpty(path)) return;
        if (string.IsNullOrEmpty(resolvedPath)) resolvedUploadPaths.TryRemove(path, out string _);
        else resolvedUploadPaths[path] = resolvedPath;
    }

    /// <summary>
    /// Uses the mapped copy only while that file still exists. Otherwise, or when there is no
    /// mapping, the original path is returned unchanged.
    /// </summary>
    private static string ResolveUploadPath(string path) =>
        resolvedUploadPaths.TryGetValue(path ?? Resources.Messages.Empty(), out string resolved) && File.Exists(resolved)
            ? resolved
            : path;

    // Images and multi-file uploads count one page per file; a single PDF counts its pages.
    // A corrupt/unreadable PDF folds to 1 rather than throwing.
    internal static int CountPages(IList<string> paths)
    {
        // An empty list returns 0 here, because a count other than 1 short-circuits.
        if (paths.Count != 1 || IsImageFile(paths[0])) return paths.Count;
        try
        {
            using UglyToad.PdfPig.PdfDocument doc = UglyToad.PdfPig.PdfDocument.Open(ResolveUploadPath(paths[0]));
            return Math.Max(1, doc.NumberOfPages);
        }
        catch
        {
            return 1;
        }
    }

    // A content id for the set of files: the SHA-256 of every file's bytes, in upload order.
    private static string GetContentId(IList<string> paths)
    {
        using SHA256 sha = SHA256.Create();
        // Feeds the files' bytes in order into one hash, so the same files in a different order
        // give a different id.
        foreach (string p in paths)
        {
            byte[] bytes = File.ReadAllBytes(p);
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
        }
        sha.TransformFinalBlock([], 0, 0);
        // Keeps the first 40 hex characters of the 64-character digest, in lower case.
        return Convert.ToHexString(sha.Hash)[..40].ToLowerInvariant();
    }

    /// <summary>
    /// Places the cache in a subfolder beside the database. When the database path has no
    /// directory, it uses an app folder under the user's roaming application data instead.
    /// </summary>
    private static string CacheDirectory
        => Path.Combine(Path.GetDirectoryName(SqliteStore.GetDatabasePath() ?? Resources.Messages.Empty()) is { Length: > 0 } folder
                            ? folder
                            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Messages.AppFolderName()),
                        Resources.Messages.TempFolderName());

    /// <summary>
    /// Returns null when no cached response exists, when the cached JSON has no transactions array,
    /// or on any read or parse error, which is logged. Callers can treat null as "upload instead".
    /// </summary>
    internal static ProcessingResult TryLoadCachedResult(IList<string> paths, string entity, string fy)
    {
        try
        {
            string cachePath = Path.Combine(CacheDirectory, GetContentId(paths) + Resources.Messages.CacheFileSuffix());
            if (!File.Exists(cachePath)) return null;

            ProcessingResult result = new() { PageTotal = CountPages(paths) };
            if (!TryApply(result, JsonNode.Parse(File.ReadAllText(cachePath)), entity, fy)) return null;
            // Puts the cache notice first, ahead of the summary lines that TryApply added, and
            // shows the cache file's last write time.
            result.Messages.Insert(0, $"{Resources.Messages.CacheNoticePrefix()}{File.GetLastWriteTime(cachePath).ToString(Resources.Messages.MonthFormat())}{Resources.Messages.CacheNoticeSuffix()}");
            return result;
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.CacheReadLogTag(), ex);
            return null;
        }
    }

    /// <summary>
    /// Failures are only logged, so a cache problem never fails an upload that has already
    /// succeeded.
    /// </summary>
    private static void WriteCache(string contentId, JsonNode response)
    {
        try
        {
            Directory.CreateDirectory(CacheDirectory);
            File.WriteAllText(Path.Combine(CacheDirectory, contentId + Resources.Messages.CacheFileSuffix()), response.ToJsonString());
            // After each write, any cache file older than one year is deleted.
            foreach (string f in Directory.GetFiles(CacheDirectory, Resources.Messages.CacheFilePattern()))
                if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddYears(-1)) File.Delete(f);
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.CacheWriteLogTag(), ex);
        }
    }

    // Blocking - run it on a background thread.
    // onProgress is reported 0..100 from an estimated wall-clock ramp while the job is polled.
    // clearSession adds a per-call nonce to the cache id sent with the upload.
    internal static ProcessingResult UploadForAnalysis(IList<string> paths, string entity, string fy, Action<int> onProgress, CancellationToken cancellationToken, bool clearSession = false)
    {
        ProcessingResult result = new() { PageTotal = CountPages(paths) };
        // Returns before any progress is reported or any file is read when no session token is
        // stored.
        if (!AccountSession.HasToken())
        {
            result.IsUnauthorized = true;
            return result;
        }

        string token = AccountSession.ReadToken();
        ReportProgress(2);

        string contentId = GetContentId(paths);
        // A nonce of current UTC ticks makes the server see a new id each time. The local cache
        // still uses the plain contentId below.
        string jobCacheId = clearSession ? contentId + Resources.Messages.CacheIdSeparator() + DateTime.UtcNow.Ticks.ToString(Resources.Messages.TicksFormat()) : contentId;

        string jobId;
        try
        {
            using MultipartFormDataContent form = new();
            foreach (string path in paths)
            {
                ByteArrayContent fileContent = new(File.ReadAllBytes(ResolveUploadPath(path)));
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(IsImageFile(path) ? Resources.Messages.ImageMimeType() : Resources.Messages.PdfMimeType());
                AddFormField(form, fileContent, Resources.Messages.FileFieldName(), Path.GetFileName(path));
            }
            // One file sends its own name. Three files send "3" followed by FilesSuffix. An empty
            // list throws on paths[0], which the generic catch turns into UploadFailedMessage.
            AddFormField(form, new StringContent(paths.Count <= 1 ? Path.GetFileName(paths[0]) : paths.Count + Resources.Messages.FilesSuffix()), Resources.Messages.FilenameFieldName());
            AddFormField(form, new StringContent(jobCacheId), Resources.Messages.CacheIdFieldName());

            using HttpRequestMessage request = new(HttpMethod.Post, BillSyncService.GetBaseUrl() + Resources.Messages.ParseStartPath()) { Content = form };
            request.Headers.Authorization = new AuthenticationHeaderValue(Resources.Messages.BearerScheme(), token);
            using HttpResponseMessage response = sharedHttp.SendAsync(request, cancellationToken).GetAwaiter().GetResult();
            JsonNode json = ReadJson(response);

            // The order of checks matters: 401, then the duplicate flag, then payment (flag or
            // 402), then a generic rejection. Only a response that passes all of them yields a job
            // id.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                result.IsUnauthorized = true;
                return result;
            }
            if (json?[Resources.Messages.DuplicateFieldName()]?.GetValue<bool>() == true)
            {
                result.IsDuplicate = true;
                return result;
            }
            // The remaining page balance is still reported when payment is needed, so the caller
            // can show how many pages are left.
            if (json?[Resources.Messages.PaymentRequiredFieldName()]?.GetValue<bool>() == true || response.StatusCode == HttpStatusCode.PaymentRequired)
            {
                result.NeedsPayment = true;
                result.ResultPages = json?[Resources.Messages.BalanceFieldName()] is JsonValue remaining && remaining.TryGetValue(out int left) ? left : null;
                result.ErrorMessage = GetJsonError(json, Resources.Messages.PaymentRequiredMessage(), Resources.Messages.MessageFieldName());
                return result;
            }

            jobId = json?[Resources.Messages.JobIdFieldName()]?.GetValue<string>();
            // Any non-success status, a missing or false ok flag, or a blank job id rejects the
            // upload. The server's message field is used when present.
            if (!response.IsSuccessStatusCode || json?[Resources.Messages.OkFieldName()]?.GetValue<bool>() != true || string.IsNullOrWhiteSpace(jobId))
            {
                result.ErrorMessage = GetJsonError(json, Resources.Messages.UploadRejectedMessage(), Resources.Messages.MessageFieldName());
                return result;
            }
            if (json?[Resources.Messages.BalanceFieldName()] is JsonValue balance && balance.TryGetValue(out int count)) result.ResultPages = count;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            result.WasCancelled = true;
            return result;
        }
        catch (Exception ex)
        {
            // Covers network errors, file read errors, HTTP timeouts, and JSON values of the wrong
            // type, which make GetValue throw.
            PageFetcher.LogError(Resources.Messages.UploadLogTag(), ex);
            result.ErrorMessage = Resources.Messages.UploadFailedMessage();
            return result;
        }

        DateTime startedUtc = DateTime.UtcNow;
        // 15 s lead + ~8 s per page estimate
        double expectedSeconds = 15 + 8 * result.PageTotal;
        JsonNode body = null;
        while (true)
        {
            if (cancellationToken.IsCancellationRequested) { result.WasCancelled = true; return result; }
            double elapsed = (DateTime.UtcNow - startedUtc).TotalSeconds;
            // Maps elapsed time onto 5 to 95 percent. Example with 2 pages: the estimate is 31 s,
            // so at 15.5 s progress reads 50. Past 31 s it holds at 5 + (int)(90 × 0.98) = 93
            // until the job finishes.
            ReportProgress(5 + (int)(90 * Math.Min(1.0, elapsed / expectedSeconds) * (elapsed > expectedSeconds ? 0.98 : 1.0)));
            // This is a hard 10-minute ceiling for the whole polling phase, whatever the page
            // count.
            if (elapsed > 600) { result.ErrorMessage = Resources.Messages.ProcessingTimeoutMessage(); return result; }

            try
            {
                using HttpRequestMessage request = new(HttpMethod.Get, BillSyncService.GetBaseUrl() + Resources.Messages.JobStatusPath() + Uri.EscapeDataString(jobId));
                request.Headers.Authorization = new AuthenticationHeaderValue(Resources.Messages.BearerScheme(), token);
                using HttpResponseMessage response = sharedHttp.SendAsync(request, cancellationToken).GetAwaiter().GetResult();
                JsonNode json = ReadJson(response);
                string status = json?[Resources.Messages.StatusFieldName()]?.GetValue<string>() ?? Resources.Messages.Empty();
                // Any status other than done or failed, including a blank one from a non-JSON
                // reply, keeps polling.
                if (status == Resources.Messages.DoneStatus()) { body = json; break; }
                if (status == Resources.Messages.FailedStatus())
                {
                    result.ErrorMessage = GetJsonError(json, Resources.Messages.ProcessingFailedMessage(), Resources.Messages.DetailFieldName())
                        + (json?[Resources.Messages.RefundedFieldName()]?.GetValue<bool>() == true ? Resources.Messages.RefundedNote() : Resources.Messages.Empty());
                    return result;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                result.WasCancelled = true;
                return result;
            }
            catch (Exception ex)
            {
                // Transient poll errors are logged and retried, so only the 600-second limit or
                // cancellation ends a run of failures.
                PageFetcher.LogError(Resources.Messages.PollLogTag(), ex);
            }
            // Waits 3 seconds between polls but wakes at once on cancellation, and the next pass
            // then reports WasCancelled.
            cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(3));
        }

        JsonNode resultBody = body?[Resources.Messages.ResultFieldName()];
        if (resultBody?[Resources.Messages.TransactionsFieldName()] is not JsonArray)
        {
            // The pending flag is read from the job body, not from the result object, and it picks
            // the message shown.
            result.HasPendingErrors = body?[Resources.Messages.PendingFieldName()]?.GetValue<bool>() == true;
            result.ErrorMessage = result.HasPendingErrors ? Resources.Messages.PendingMessage() : Resources.Messages.NoTransactionsMessage();
            return result;
        }

        // The return value is ignored because the transactions array was checked just above. Only
        // responses with that array are cached.
        TryApply(result, resultBody, entity, fy);
        WriteCache(contentId, resultBody);

        // Deletes the finished job on the server. No cancellation token is passed, and a failure
        // is only logged.
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Delete, BillSyncService.GetBaseUrl() + Resources.Messages.JobStatusPath() + Uri.EscapeDataString(jobId));
            request.Headers.Authorization = new AuthenticationHeaderValue(Resources.Messages.BearerScheme(), token);
            using HttpResponseMessage _ = sharedHttp.SendAsync(request).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.ReleaseLogTag(), ex);
        }

        ReportProgress(100);
        return result;

        // Clamps to 0 to 100 so the caller never receives an out-of-range value.
        void ReportProgress(int percent) => onProgress?.Invoke(Math.Clamp(percent, 0, 100));
    }

    // The single parse-response -> result mapping, shared by the cloud path and the local cache.
    private static bool TryApply(ProcessingResult result, JsonNode body, string entity, string fy)
    {
        // Returns false only when there is no transactions array. An empty array is still applied
        // and reports 0 entries.
        if (body?[Resources.Messages.TransactionsFieldName()] is not JsonArray transactions) return false;

        foreach (JsonNode node in transactions)
        {
            if (node == null) continue;
            // Rows are skipped when they are null, when their date does not match the source
            // format exactly, or when both amounts are zero.
            if (!DateTime.TryParseExact(Txt(node[Resources.Messages.DateFieldName()]), Resources.Messages.SourceDateFormat(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)) continue;

            // Signs are dropped here so debit and credit are both non-negative. The items and the
            // Errors list are then passed to Reconciler.CorrectAmountSigns.
            double debit = Math.Abs(Num(node[Resources.Messages.DebitFieldName()]));
            double credit = Math.Abs(Num(node[Resources.Messages.CreditFieldName()]));
            if (debit == 0 && credit == 0) continue;

            result.Items.Add(new LedgerEntry
            {
                Entity = entity,
                FinancialYear = fy,
                TransactionDate = date.ToString(Resources.Messages.DateFormat(), CultureInfo.InvariantCulture),
                TransactionMonth = date.ToString(Resources.Messages.MonthFormat(), CultureInfo.InvariantCulture),
                Narration = Txt(node[Resources.Messages.NarrationFieldName()]),
                DebitAmount = debit,
                CreditAmount = credit,
                Balance = Num(node[Resources.Messages.BalanceFieldName()]),
                TransactionType = Txt(node[Resources.Messages.TypeFieldName()]),
                Source = Resources.Messages.SourceLabel(),
                VoucherType = credit > 0 ? Resources.Messages.ReceiptLabel() : Resources.Messages.PaymentLabel()
            });
        }

        if (result.Items.Count > 0) Reconciler.CorrectAmountSigns(result.Items, result.Errors);

        // When no running balance could be checked (BuildIndex gives -1), a separate message
        // reports that none of the entries were checked.
        int mismatches = result.Items.Count > 0 ? Reconciler.BuildIndex(result.Items, result.Errors) : 0;

        result.Messages.Add($"{Resources.Messages.PagesSummaryPrefix()}{result.PageTotal}{Resources.Messages.PageWord()}{(result.PageTotal == 1 ? Resources.Messages.Empty() : Resources.Messages.PluralSuffix())}{Resources.Messages.EntriesSummaryInfix()}{result.Items.Count}{Resources.Messages.EntryWord()}{(result.Items.Count == 1 ? Resources.Messages.Empty() : Resources.Messages.PluralSuffix())}{Resources.Messages.SentenceEnd()}" + Resources.Messages.SummaryNote());
        if (result.Items.Count > 0 && mismatches < 0)
            result.Messages.Add($"{Resources.Messages.UncheckedBalancesPrefix()}{result.Items.Count}{Resources.Messages.UncheckedBalancesSuffix()}");

        double? opening = NumNullable(body[Resources.Messages.OpeningBalanceFieldName()]);
        double? closing = NumNullable(body[Resources.Messages.ClosingBalanceFieldName()]);
        if (opening.HasValue && closing.HasValue && result.Items.Count > 0)
        {
            // Net movement is credits minus debits. Example: opening 1000, credits 500, debits 200
            // give 1300. A closing of 1300.3 matches because the gap is under 0.5. A closing of
            // 1301 is recorded as a mismatch in Errors.
            double net = result.Items.Sum(entry => entry.CreditAmount - entry.DebitAmount);
            string amountFormat = Resources.Messages.AmountFormat();
            if (Math.Abs(opening.Value + net - closing.Value) < 0.5)
                result.Messages.Add($"{Resources.Messages.BalanceMatchPrefix()}{opening.Value.ToString(amountFormat)}{Resources.Messages.BalanceMatchInfix()}{closing.Value.ToString(amountFormat)}{Resources.Messages.SentenceEnd()}");
            else
                result.Errors.Add($"{Resources.Messages.BalanceMismatchPrefix()}{opening.Value.ToString(amountFormat)}{Resources.Messages.BalanceMismatchComputed()}{(opening.Value + net).ToString(amountFormat)}{Resources.Messages.BalanceMismatchClosing()}{closing.Value.ToString(amountFormat)}{Resources.Messages.BalanceMismatchSuffix()}");
        }

        result.IsLicenseInvalid = true;
        return true;
    }

    /// <summary>
    /// Quotes the field name and, for file parts, the file name.
    /// </summary>
    private static void AddFormField(MultipartFormDataContent form, HttpContent content, string fieldName, string fileName = null)
    {
        ContentDispositionHeaderValue disposition = new(Resources.Messages.FormDataDisposition()) { Name = Resources.Messages.Quote() + fieldName + Resources.Messages.Quote() };
        if (fileName != null)
        {
            // Control characters, non-ASCII characters, double quotes and backslashes become
            // underscores. For example, Stmt "Jan".pdf becomes Stmt _Jan_.pdf. A name that is
            // blank after trimming falls back to a fixed name.
            string safe = new(fileName.Select(c => c is < (char)32 or >= (char)127 or '"' or '\\' ? '_' : c).ToArray());
            disposition.FileName = Resources.Messages.Quote() + (safe.Trim().Length > 0 ? safe : Resources.Messages.ResultFieldName()) + Resources.Messages.Quote();
        }
        content.Headers.ContentDisposition = disposition;
        form.Add(content);
    }

    /// <summary>
    /// A body that is not valid JSON yields null, which is why callers read fields through the
    /// null-conditional operator.
    /// </summary>
    private static JsonNode ReadJson(HttpResponseMessage response)
    {
        try { return JsonNode.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns the fallback when the field is missing, blank or not a string.
    /// </summary>
    private static string GetJsonError(JsonNode json, string fallback, string fieldName = "error")
    {
        try
        {
            string msg = json?[fieldName]?.GetValue<string>();
            return string.IsNullOrWhiteSpace(msg) ? fallback : msg;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// A non-string value such as a JSON number makes GetValue throw, so it becomes an empty string
    /// instead.
    /// </summary>
    private static string Txt(JsonNode v)
    {
        try { return v?.GetValue<string>() ?? Resources.Messages.Empty(); }
        catch { return Resources.Messages.Empty(); }
    }

    private static double Num(JsonNode v) => NumNullable(v) ?? 0;

    /// <summary>
    /// Accepts JSON numbers or numeric strings parsed with the invariant culture. A string with a
    /// thousands separator, such as "1,234.50", gives null, and Num then treats it as 0.
    /// </summary>
    private static double? NumNullable(JsonNode v)
    {
        if (v is JsonValue jv)
        {
            if (jv.TryGetValue(out double d)) return d;
            if (jv.TryGetValue(out string s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double p)) return p;
        }
        return null;
    }
}
