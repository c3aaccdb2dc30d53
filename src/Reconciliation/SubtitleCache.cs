/*
 * Imports bank statement rows into a company's stored bills along two paths: a JSON transaction
 * array (LookupSubtitles) or a downloaded statement file parsed into tables (DownloadSubtitles).
 * Both paths first call ResolveLedger to settle the target ledger name. They then choose between
 * LedgerStore.ImportBills and the direct StoreNewBills, based on whether stored bills already
 * exist, come from the same import id, or overlap the same statement. Kept uploads sit in one
 * folder per upload id under StorageRoot, and SaveUpload prunes folders older than seven days.
 * Imports blocked by another ledger are held in pendingImports for three minutes and announced
 * through FileReady; each processed file is recorded as a CacheEntry in memory and, when held back
 * as duplicates, in the SQLite key/value store.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Reporting2;
using WebHost;
using Messages = Resources.Messages;

namespace Reconciliation;

/// <summary>
/// All state is static and shared by every caller. The dictionaries are concurrent, and storeLock
/// serialises the load-modify-save cycles on the SQLite-held entry list.
/// </summary>
public static class SubtitleCache
{
    /// <summary>
    /// Holds the latest CacheEntry per company key. Each RecordEntry overwrites it and
    /// TakeCacheEntry removes it, so a reader sees at most the most recent one.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CacheEntry> lastEntries    = new(StringComparer.Ordinal);
    /// <summary>
    /// Upload folders whose last write is older than this are deleted the next time SaveUpload
    /// runs.
    /// </summary>
    private static readonly TimeSpan                                 UploadRetention = TimeSpan.FromDays(7);
    /// <summary>
    /// Counts StoreNewBills calls per company; the ImportBills path never increments it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int>        importCounts   = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by stored file path, it holds the LanguageName given to PersistEntry; callers here
    /// pass the document password. It lives only in memory: SaveStoredEntries does not write it, so
    /// entries reloaded after a restart come back without it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string>     languageNames  = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object                                   storeLock      = new();
    /// <summary>
    /// Keyed by upload id, it holds the ledger matched from the statement's account number. A later
    /// DownloadSubtitles call for the same upload starts from it, and it is removed once that
    /// upload finishes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string>     ledgerOverrides = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by upload id, each value holds company, trimmed ledger, mode or file name, and the UTC
    /// time it was last recorded by TrackPending.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string, string, string, DateTime)> pendingImports = new(StringComparer.Ordinal);
    private static readonly TimeSpan                                 PendingWindow  = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Raised with the company key after every RecordEntry; handler exceptions are swallowed there.
    /// </summary>
    private static event Action<string>? EntryStored;

    /// <summary>
    /// Raised with the company when a pending import is added, changed or refreshed after the
    /// window, or cleared.
    /// </summary>
    private static event Action<string>? FileReady;

    /// <summary>
    /// Returns null when the ledger is usable and gives its stored casing through the ledger out
    /// value; otherwise it returns the result marked rejected or skipped. Callers detect a ledger
    /// conflict by comparing ShortNote with Messages.LedgerInUse.
    /// </summary>
    private static BillSyncService.BillResult? ResolveLedger(BillSyncService.VoucherRecord request, BillSyncService.BillResult result,
        out string ledger, out HashSet<string>? knownLedgers, string? ledgerOverride = null, bool checkExisting = true)
    {
        string company = request.PartyName;
        // An override passed by the caller wins over the requested BillName.
        ledger = (ledgerOverride ?? request.BillName ?? string.Empty).Trim();
        knownLedgers = null;
        if (ledger.Length == 0)
            return BillSyncService.MarkRejected(result, "Account ledger name is missing.");
        knownLedgers = new(LedgerStore.LoadSecondaryNames(company) ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        // An unknown name triggers a single reload of the ledger list before the request is
        // rejected.
        if (!knownLedgers.Contains(ledger))
        {
            try
            {
                LedgerStore.ImportLedgerXml(company);
            }
            catch (PageFetcher.RetryExhaustedException)
            {
                // Exhausted retries mark the request skipped rather than rejected, so it can be
                // tried again.
                return BillSyncService.MarkSkipped(result);
            }

            knownLedgers = new(LedgerStore.LoadSecondaryNames(company) ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        }

        string requestedName = ledger;
        if (!knownLedgers.Contains(ledger))
        {
            return BillSyncService.MarkRejected(result, "The ledger “" + ledger + "” is not loaded in Tally. Bank import needs a simple ledger name here.");
        }

        // The set matched case-insensitively, so this always finds an entry; for example, a
        // request for "hdfc bank" becomes the stored "HDFC Bank".
        ledger = knownLedgers.First(x =>
            string.Equals(x, requestedName, StringComparison.OrdinalIgnoreCase));
        // DownloadSubtitles passes false here, so only the name is checked and stored bills on
        // other ledgers do not block it.
        if (!checkExisting)
            return null;
        string selectedName = ledger;
        // A conflict is any non-summary stored bill with a non-blank ledger other than the
        // selected one.
        List<LedgerEntry> conflicts = LedgerStore.LoadBills(company).Where(x =>
            !IsSummaryKind(x.GetKind()) &&
            !string.IsNullOrWhiteSpace(x.GetLedger()) &&
            !string.Equals(x.GetLedger().Trim(), selectedName, StringComparison.OrdinalIgnoreCase)).ToList();
        if (conflicts.Count > 0)
        {
            // Names the most common conflicting ledger. For example, three bills on "A" and one on
            // "B" name "A"; on a tie, the group seen first wins because ordering is stable.
            string usedLedger = (from g in conflicts.GroupBy(x => x.GetLedger().Trim())
                orderby g.Count() descending
                select g).First().Key;
            result.IsSkipped = true;
            result.ShortNote = Messages.LedgerInUse();
            result.Comment = "Import failed. " + conflicts.Count + " existing voucher(s) already use ledger " + usedLedger + ". Reuse that exact ledger name or import into a tally first.";
            return result;
        }

        return null;
    }

    /// <summary>
    /// Imports the JSON rows under request.Source["transactions"] for the company in PartyName,
    /// recording the import id as VoucherNumber on every row.
    /// </summary>
    public static BillSyncService.BillResult LookupSubtitles(BillSyncService.VoucherRecord request)
    {
        BillSyncService.BillResult result = new() {
                VoucherNumber = request.VoucherNumber,
                PartyName = request.PartyName,
                VoucherType = request.VoucherType,
                ReferenceText = request.LedgerName,
                Amount = request.Amount
            };
        // Stays false unless TrackPending ran, so the finally block clears any pending entry for
        // this upload on success, rejection and exceptions alike.
        bool tracked = false;
        try
        {
            string company = request.PartyName;
            BillSyncService.BillResult? rejected = ResolveLedger(request, result, out string ledger, out HashSet<string>? knownLedgers, null, true);
            if (rejected is not null)
            {
                // Only a ledger conflict is tracked as pending; other rejections just return.
                if (rejected.ShortNote == Messages.LedgerInUse())
                    tracked = TrackPending(request, ledger, Messages.TransactionsMode());
                return rejected;
            }

            List<LedgerEntry> entries = new();
            int mismatches = 0;
            // A missing source or transactions key yields no rows and the rejection below. A
            // non-array value makes AsArray throw, which the general catch turns into a rejection.
            foreach (JsonNode? node in request.Source?["transactions"]?.AsArray() ?? new JsonArray())
            {
                // Rows without a date in exact dd-MM-yyyy form are dropped without notice.
                if (node is null || !DateTime.TryParseExact(ReadText(node["date"]), "dd-MM-yyyy",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                    continue;
                string account = ReadText(node["account"]);
                // An account is matched only when it names a loaded ledger, and it is then stored
                // with that ledger's casing.
                string? matched = account.Length > 0 && knownLedgers!.Contains(account)
                    ? knownLedgers.First(x => string.Equals(x, account, StringComparison.OrdinalIgnoreCase))
                    : null;
                // This counter counts rows whose account did not match a known ledger; the total is
                // reported in the result comment.
                if (account.Length > 0 && matched is null)
                    mismatches++;
                LedgerEntry entry = new();
                entry.SetCompany(company);
                // Dates are rewritten in Messages.DateFormat. ParseReleaseDate reads them back in
                // that format, and MatchesExistingStatement only considers dates shaped as two
                // digits, two digits, four digits.
                entry.SetDate(date.ToString(Messages.DateFormat(), CultureInfo.InvariantCulture));
                entry.SetDisplayDate(date.ToString(Messages.DisplayDateFormat(), CultureInfo.InvariantCulture));
                entry.SetDescription(ReadText(node["description"]));
                entry.SetDebit(ReadNumber(node["dramt"]));
                entry.SetCredit(ReadNumber(node["cramt"]));
                entry.SetBalance(ReadNumber(node[Messages.BalanceField()]));
                entry.SetReference(ReadText(node["reference"]));
                entry.SetLedger(ledger);
                entry.SetSource(Messages.BankSource());
                entry.SetOrigin(Messages.AiImportOrigin());
                entry.SetImportId(request.VoucherNumber);
                entry.SetMatchedAccount(matched);
                // resolvedAccount is kept only for rows whose account matched.
                entry.SetResolvedAccount(matched is not null ? ReadText(node["resolvedAccount"]) : null);
                entries.Add(entry);
            }

            if (entries.Count == 0)
                return BillSyncService.MarkRejected(result, "No transactions were parsed from the AI response.");
            List<LedgerEntry> existing = LedgerStore.LoadBills(company);
            // Foreign bills are non-summary, non-excluded stored bills written by a different
            // import id.
            List<LedgerEntry> foreign = existing.Where(x =>
                !IsSummaryKind(x.GetKind()) &&
                x.GetKind() != Messages.ExcludedKind() &&
                !string.Equals(x.GetImportId(), request.VoucherNumber, StringComparison.Ordinal)).ToList();
            int imported;
            int skipped;
            int localDuplicates;
            // Re-running the same import id, or a company with no stored bills, goes through
            // ImportBills. Stored bills that are all summary or excluded go to StoreNewBills. Any
            // foreign bill requires MatchesExistingStatement to confirm the rows belong to the
            // same statement.
            if (existing.Any(x =>
                    string.Equals(x.GetImportId(), request.VoucherNumber, StringComparison.Ordinal)) || existing.Count == 0)
                (imported, skipped, localDuplicates) = LedgerStore.ImportBills(company, entries);
            else if (foreign.Count == 0)
                (imported, skipped, localDuplicates) = StoreNewBills(company, entries);
            else
            {
                // An upload that neither overlaps nor continues the saved statement is held back
                // as a ledger conflict and tracked as pending.
                if (!MatchesExistingStatement(existing, entries, ledger))
                {
                    result.IsSkipped = true;
                    result.ShortNote = Messages.LedgerInUse();
                    result.Comment = "Import failed. " + foreign.Count + " existing voucher(s) already use this ledger, but they do not match the uploaded transactions. Reuse that exact ledger name or import into a tally first.";
                    tracked = TrackPending(request, ledger, Messages.TransactionsMode());
                    return result;
                }

                (imported, skipped, localDuplicates) = LedgerStore.ImportBills(company, entries);
            }

            // ReceivedCount carries imported rows, PendingCount duplicates skipped by the store,
            // and CancelledCount local duplicates.
            result.IsSynced = true;
            result.IsRemovedBill = true;
            result.ReceivedCount = imported;
            result.PendingCount = skipped;
            result.CancelledCount = localDuplicates;
            // For example, 12 imported and 3 skipped give "12 voucher(s) imported, 3 vouchers
            // skipped as duplicates."
            result.Comment = imported + " voucher(s) imported"
                             + (skipped > 0 ? ", " + skipped + " vouchers skipped as duplicates" : string.Empty)
                             + (localDuplicates > 0 ? ", " + localDuplicates + " local duplicates skipped" : string.Empty)
                             + (mismatches > 0 ? ", account mismatches logged: " + mismatches : string.Empty)
                             + ".";
            return result;
        }
        catch (PageFetcher.RetryExhaustedException)
        {
            // This catch comes before the general one, so exhausted retries end as skipped, not
            // rejected.
            return BillSyncService.MarkSkipped(result);
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.AiImportFailed(), ex);
            return BillSyncService.MarkRejected(result, ex.Message);
        }
        finally
        {
            if (!tracked)
                ClearPending(request);
        }
    }

    /// <summary>
    /// Writes bills directly, without the duplicate screening ImportBills applies, and marks the
    /// company changed. Summary-kind bills are reported as the third count: ten bills with two
    /// summaries return (8, 0, 2), and the skipped count is always zero.
    /// </summary>
    private static (int Imported, int Skipped, int LocalDuplicates) StoreNewBills(string company, List<LedgerEntry> bills)
    {
        LedgerStore.LinkBillsToGroups(company, bills);
        PageStore.ResolvePages(company, bills);
        LedgerStore.SaveBillKeys(company, bills);
        importCounts.AddOrUpdate(company ?? string.Empty, 1, (string _, int n) => n + 1);
        LedgerStore.MarkChanged(company);
        int summaries = bills.Count(x =>
            IsSummaryKind(x.GetKind()));
        return (bills.Count - summaries, 0, summaries);
    }

    /// <summary>
    /// Decides whether uploaded rows belong to the same statement as the saved rows of this ledger.
    /// It tries, in order: a shared row key, then balance continuity, then date ranges that touch
    /// or overlap. The checks take element 0 and the last element of each grouped list as the
    /// statement's start and end.
    /// </summary>
    private static bool MatchesExistingStatement(List<LedgerEntry> saved, List<LedgerEntry> incoming, string ledger)
    {
        var existing = Reconciler.GroupAndChain(saved.Where(x => Reconciler.SameTextIgnoreCase(x.GetLedger() ?? string.Empty, ledger) &&
                                                                  Regex.IsMatch(x.GetDate() ?? string.Empty,
                                                                      """^\d{2}-\d{2}-\d{4}$""")));
        var uploaded = Reconciler.GroupAndChain(incoming.Where(x =>
            Regex.IsMatch(x.GetDate() ?? string.Empty, """^\d{2}-\d{2}-\d{4}$""")));
        // With no saved or no uploaded rows of the expected date shape, nothing can be confirmed.
        if (existing.Count == 0 || uploaded.Count == 0)
            return false;
        // Any live saved bill on a different ledger rules out a match.
        if (saved.Any(x =>
                !IsSummaryKind(x.GetKind()) && x.GetKind() != Messages.ExcludedKind() &&
                !Reconciler.SameTextIgnoreCase(x.GetLedger() ?? string.Empty, ledger)))
            return false;
        // A single uploaded row whose date, amounts and description prefix equal a saved row's is
        // enough.
        HashSet<string> keys = new(existing.Select(BuildRecordKey), StringComparer.Ordinal);
        if (uploaded.Any(x =>
                keys.Contains(BuildRecordKey(x))))
            return true;
        // The balance test applies only when both sides carry some non-zero balance, and it then
        // decides alone. If only the saved side has balances, the date test below runs instead.
        if (existing.Any(x =>
                x.GetBalance() != 0.0))
        {
            if (uploaded.Any(x =>
                    x.GetBalance() != 0.0))
            {
                // Opening balance is balance minus credit plus debit, and the two must agree
                // within half a cent. For example, saved rows closing at 5000.00 and an upload
                // whose first row shows balance 5200, credit 200 and debit 0 give an opening of
                // 5000.00, so the upload is treated as a continuation. The second test covers an
                // upload that ends where the saved rows begin.
                return Math.Abs(ComputeScore(uploaded[0]) - existing[existing.Count - 1].GetBalance()) < 0.005 ||
                       Math.Abs(uploaded[uploaded.Count - 1].GetBalance() - ComputeScore(existing[0])) < 0.005;
            }
        }

        DateTime uploadedFirst = ParseReleaseDate(uploaded[0]);
        DateTime uploadedLast  = ParseReleaseDate(uploaded[uploaded.Count - 1]);
        DateTime existingFirst = ParseReleaseDate(existing[0]);
        DateTime existingLast  = ParseReleaseDate(existing[existing.Count - 1]);
        // Ranges may touch with one day's slack. For example, saved rows 01-03 to 31-03 and an
        // upload starting 01-04 pass, while an upload starting 03-04 fails.
        if (uploadedFirst <= existingLast.AddDays(1.0))
            return uploadedLast >= existingFirst.AddDays(-1.0);
        return false;
    }

    /// <summary>
    /// Downloads an uploaded statement file, parses it into bills, checks the statement's account
    /// against loaded ledgers, then imports the bills or holds them back when other bills or kept
    /// uploads already exist for the company.
    /// </summary>
    public static BillSyncService.BillResult DownloadSubtitles(BillSyncService.VoucherRecord request)
    {
        BillSyncService.BillResult result = new() { VoucherNumber = request.VoucherNumber, PartyName = request.PartyName, VoucherType = request.VoucherType };
        string? tempPath = null;
        string requestedLedger = (request.BillName ?? string.Empty).Trim();
        string mode = ReadText(request.Source?["data"]?["mode"]);
        bool tracked = false;
        try
        {
            // An earlier pass for the same upload may have stored the ledger matched from the
            // statement, and this call starts from it.
            ledgerOverrides.TryGetValue(request.VoucherNumber ?? string.Empty, out string? savedOverride);
            BillSyncService.BillResult? rejected = ResolveLedger(request, result, out string ledger, out _, savedOverride, false);
            if (rejected is not null)
            {
                if (rejected.ShortNote == Messages.LedgerInUse())
                    tracked = TrackPending(request, ledger, mode);
                if (savedOverride is not null && rejected.ShortNote == Messages.LedgerInUse())
                    rejected.Comment = DescribeLedgerOverride(savedOverride, requestedLedger, null) + "  " + rejected.Comment;
                return rejected;
            }

            (byte[]? content, string? downloadedName, string? password, int status) = BillSyncService.DownloadDocument(request.VoucherNumber);
            // Status 410 or 404 means the file is gone and the upload must be repeated; any other
            // failure is marked skipped so it can be retried.
            if (content is null)
                return status is 410 or 404
                    ? BillSyncService.MarkRejected(result, "Temporary import file is no longer available. Re-upload the PDF.")
                    : BillSyncService.MarkSkipped(result);

            string fileName = string.IsNullOrWhiteSpace(downloadedName) ? "statement.pdf" : downloadedName.Trim();
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            string[] supported =
            [
                Messages.FirstKindExtension(), Messages.SecondKindExtension(), Messages.ThirdKindExtension(),
                Messages.DefaultExtension(), Messages.ExtraExtension1(), Messages.ExtraExtension2(),
                Messages.ExtraExtension3(), Messages.ExtraExtension4(), Messages.ExtraExtension5()
            ];
            // An unrecognised extension is replaced by one derived from data.kind, falling back to
            // the default extension, so parsing and the stored file name use a known type.
            if (!supported.Contains(extension))
            {
                string kind = ReadText(request.Source?["data"]?["kind"]);
                string kindExtension = kind switch
                {
                    _ when kind == Messages.FirstKind() => Messages.FirstKindExtension(),
                    _ when kind == Messages.SecondKind() => Messages.SecondKindExtension(),
                    _ when kind == Messages.ThirdKind() => Messages.ThirdKindExtension(),
                    _ => Messages.DefaultExtension()
                };
                extension = kindExtension;
            }

            string? storedPath = SaveUpload(request.VoucherNumber, fileName, extension, content);
            // If the upload could not be kept, the content goes to a temp file named with the
            // prefix, upload id and extension, and the finally block deletes it.
            tempPath = storedPath ?? Path.Combine(Path.GetTempPath(), Messages.TempFilePrefix() + request.VoucherNumber + extension);
            if (storedPath is null)
                File.WriteAllBytes(tempPath, content);
            // An empty password is passed as null.
            string? documentPassword = string.IsNullOrEmpty(password)
                ? null
                : password;
            List<string> messages = new();
            List<string> notes = new();
            List<LedgerEntry> parsed;
            try
            {
                parsed = Reconciler.ImportTables(tempPath, request.PartyName, ledger, documentPassword, messages, notes);
            }
            catch (Reconciler.ImportException ex)
            {
                // Parse failures of this type discard the kept upload and report only whether a
                // retry may help.
                DeleteUploadFolder(storedPath);
                return BillSyncService.MarkRejected(result, ex.IsRetryable()
                    ? Messages.ImportRetryLater()
                    : Messages.ImportFailed());
            }
            catch (Exception ex) when (ex is not PageFetcher.RetryExhaustedException)
            {
                bool isPdf = Reconciler.IsPdfFile(tempPath);
                // The entry keeps the file for the user. For a PDF, hasFile is false only when the
                // message starts with the unreadable prefix; other files are probed with
                // TableCache.IsLoadable.
                RecordEntry(request.PartyName, storedPath, fileName, ledger, messages, notes, null, ex.Message, true,
                    isPdf ? !ex.Message.StartsWith(Messages.UnreadableErrorPrefix(), StringComparison.Ordinal) : TableCache.IsLoadable(tempPath, documentPassword), documentPassword);
                return BillSyncService.MarkRejected(result, fileName + Messages.ReadErrorSeparator() + ex.Message + StorageNote(storedPath));
            }

            // An empty parse is recorded with the reader's status and rejected, keeping the
            // upload.
            if (parsed.Count == 0)
            {
                string? status2 = Reconciler.GetStatusMessage();
                RecordEntry(request.PartyName, storedPath, fileName, ledger, messages, notes, status2 ?? Messages.NoTransactionsStatus(), null, true, true, documentPassword);
                return BillSyncService.MarkRejected(result, Messages.NoTransactionsIn() + fileName + (string.IsNullOrWhiteSpace(status2) ? string.Empty : Messages.DetailOpen() + status2 + Messages.DetailClose()) + Messages.CheckStatementHint() + StorageNote(storedPath));
            }

            string? statusMessage = Reconciler.GetStatusMessage();
            string account = Reconciler.ExtractAccountNumber(Reconciler.GetColumnSummary());
            // The account number is taken from the parsed column summary and matched against coded
            // ledger names; a match error discards the upload.
            var (matchedLedger, matchError) = Reconciler.MatchTallyLedger(request.PartyName, ledger, account, LedgerStore.LoadCodedNames());
            if (matchError is not null)
            {
                DeleteUploadFolder(storedPath);
                return BillSyncService.MarkRejected(result, matchError);
            }

            if (!string.Equals(matchedLedger, ledger, StringComparison.OrdinalIgnoreCase))
            {
                // The matched ledger is remembered before re-resolving, so a retry of this upload
                // starts from it even if the check below fails.
                ledgerOverrides[request.VoucherNumber ?? string.Empty] = matchedLedger;
                rejected = ResolveLedger(request, result, out ledger, out _, matchedLedger, false);
                if (rejected is not null)
                {
                    if (rejected.ShortNote == Messages.LedgerInUse())
                    {
                        // The file name is stored as the mode, so GetRecentFiles reports it beside
                        // the ledger.
                        tracked = TrackPending(request, ledger, fileName);
                        rejected.Comment = DescribeLedgerOverride(matchedLedger, requestedLedger, account) + "  " + rejected.Comment;
                    }

                    return rejected;
                }
            }

            // The note appears whenever the final ledger differs from the requested one, including
            // when a saved override was used.
            string? overrideNote = string.Equals(ledger, requestedLedger, StringComparison.OrdinalIgnoreCase)
                ? null
                : DescribeLedgerOverride(ledger, requestedLedger, account);
            foreach (LedgerEntry entry in parsed)
            {
                entry.SetCompany(request.PartyName);
                entry.SetLedger(ledger);
                entry.SetSource(Messages.BankSource());
                entry.SetOrigin(Messages.PdfImportOrigin());
                entry.SetImportId(request.VoucherNumber);
            }

            List<LedgerEntry> existing = LedgerStore.LoadBills(request.PartyName);
            // Counts live stored bills from other imports; any such bill, or any kept upload with
            // a different id, holds this upload back.
            int savedDuplicates = existing.Count(x =>
                !IsSummaryKind(x.GetKind()) && x.GetKind() != Messages.ExcludedKind() && !string.Equals(x.GetImportId(), request.VoucherNumber, StringComparison.Ordinal));
            int cachedDuplicates = GetEntries(request.PartyName).Count(x =>
                !string.Equals(x.Id, request.VoucherNumber, StringComparison.Ordinal));
            if (savedDuplicates > 0 || cachedDuplicates > 0)
            {
                // Holding back needs the kept file. Without one, the rows fall through to the
                // import below.
                if (storedPath is not null)
                {
                    // Persisted with the upload id and the saved count as MatchCount, so the entry
                    // survives in the store until its file is gone or it is removed.
                    RecordEntry(request.PartyName, storedPath, fileName, ledger, messages, notes, statusMessage, null, false, true, documentPassword, true, savedDuplicates, request.VoucherNumber);
                    result.IsSynced = true;
                    result.IsRemovedBill = true;
                    string duplicateNote;
                    if (savedDuplicates <= 0)
                        duplicateNote = cachedDuplicates + " local duplicate(s) skipped. Use overwrite to replace cached or saved duplicates.";
                    else
                        duplicateNote = " Saved " + savedDuplicates + " duplicate voucher(s) in this company were skipped. Use overwrite to replace them.";

                    result.Comment = (overrideNote is not null ? overrideNote + "  " : string.Empty) + fileName + Messages.DuplicatesHeldBack() + duplicateNote;
                    // The upload is settled, so its override is dropped.
                    ledgerOverrides.TryRemove(request.VoucherNumber ?? string.Empty, out _);
                    return result;
                }
            }

            int imported;
            int skipped;
            int localDuplicates;
            (imported, skipped, localDuplicates) = existing.Count > 0 && !existing.Any(x =>
                    string.Equals(x.GetImportId(), request.VoucherNumber, StringComparison.Ordinal))
                ? StoreNewBills(request.PartyName, parsed)
                : LedgerStore.ImportBills(request.PartyName, parsed);
            result.IsSynced = true;
            result.IsRemovedBill = true;
            result.ReceivedCount = imported;
            result.PendingCount = skipped;
            result.CancelledCount = localDuplicates;
            string firstMessage = messages.Count > 0
                ? messages[0].Trim()
                : string.Empty;
            // Caps the first parser message at 160 characters: 157 characters of text plus "...".
            if (firstMessage.Length > 160)
                firstMessage = firstMessage.Substring(0, 157).TrimEnd() + "...";
            result.Comment = (overrideNote is not null ? overrideNote + "  " : string.Empty)
                             + imported + " voucher(s) imported into ledger " + ledger + " from " + fileName
                             + (skipped > 0 ? ", " + skipped + " vouchers skipped as duplicates" : string.Empty)
                             + (localDuplicates > 0 ? ", " + localDuplicates + " local duplicates skipped" : string.Empty)
                             + "."
                             + (firstMessage.Length > 0 ? " " + firstMessage : string.Empty);
            ledgerOverrides.TryRemove(request.VoucherNumber ?? string.Empty, out _);
            RecordEntry(request.PartyName, storedPath, fileName, ledger, messages, notes, statusMessage, null, false, true, documentPassword);
            return result;
        }
        catch (PageFetcher.RetryExhaustedException)
        {
            return BillSyncService.MarkSkipped(result);
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.PdfImportFailed(), ex);
            return BillSyncService.MarkRejected(result, ex.Message);
        }
        finally
        {
            // Only temp files outside the storage root are deleted; kept uploads stay for later
            // review and pruning, and delete failures are ignored.
            if (tempPath is not null && !IsInStorage(tempPath))
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch
                {
                }
            }

            if (!tracked)
                ClearPending(request);
        }
    }

    public static void SubscribeEntryStored(Action<string> handler)
    {
        EntryStored += handler;
    }

    public static void UnsubscribeEntryStored(Action<string> handler)
    {
        EntryStored -= handler;
    }

    /// <summary>
    /// Returns 0 for a company that never reached StoreNewBills.
    /// </summary>
    public static int GetCachedCount(string company)
    {
        if (!importCounts.TryGetValue(company ?? string.Empty, out int n))
            return 0;
        return n;
    }

    /// <summary>
    /// Removes the entry as it returns it, so each recorded entry is handed out at most once.
    /// </summary>
    public static CacheEntry? TakeCacheEntry(string company)
    {
        if (!lastEntries.TryRemove(company ?? string.Empty, out var n))
            return null;
        return n;
    }

    /// <summary>
    /// Title holds the stored path, Language the file name, Edition the ledger, and LanguageName
    /// the value passed in, which callers here set to the document password. HasFile is forced
    /// false when nothing was kept.
    /// </summary>
    private static void RecordEntry(string company, string? storedPath, string fileName, string ledger, List<string> messages, List<string> notes, string? origin,
        string? error, bool isComplete, bool hasFile, string? languageName, bool persistent = false, int matchCount = 0, string? id = null)
    {
        CacheEntry entry = new() {
                Key = company ?? string.Empty,
                Title = storedPath,
                Language = fileName,
                Edition = ledger,
                Origin = origin,
                Error = error,
                IsComplete = isComplete,
                HasFile = hasFile && storedPath is not null,
                LanguageName = languageName,
                Messages = messages ?? new(),
                Notes = notes ?? new(),
                IsPersistent = persistent,
                MatchCount = matchCount,
                Id = id
            };
        lastEntries[entry.Key] = entry;
        // Only persistent entries reach the SQLite store; the others live in lastEntries until
        // taken or overwritten.
        if (persistent)
            PersistEntry(entry);
        try
        {
            // Subscriber exceptions are swallowed so they cannot fail the import that recorded the
            // entry.
            EntryStored?.Invoke(entry.Key);
        }
        catch
        {
        }
    }

    private static string GetStoreKey(string company)
    {
        return Messages.EntryStoreKeyPrefix() + company;
    }

    /// <summary>
    /// Reads the company's JSON value, accepting either an array or a single object. Entries
    /// without a title are skipped, and Language is filled from the "mode" field. Any read or parse
    /// error yields an empty list, so the next save replaces the stored value.
    /// </summary>
    private static List<CacheEntry> LoadStoredEntries(string company)
    {
        List<CacheEntry> entries = new();
        try
        {
            string json = SqliteStore.GetValue(GetStoreKey(company));
            if (string.IsNullOrWhiteSpace(json))
                return entries;
            JsonNode? root = JsonNode.Parse(json);
            var array = root as JsonArray;
            List<JsonNode?> nodes = array is null
                ? new() { root }
                : array.ToList();
            foreach (JsonNode? node in nodes)
            {
                string title = ReadText(node?[Messages.TitleField()]);
                if (title.Length == 0)
                    continue;
                entries.Add(new() {
                        Key = company ?? string.Empty,
                        Title = title,
                        Language = ReadText(node?["mode"]),
                        Edition = ReadText(node?[Messages.EditionField()]),
                        IsPersistent = true,
                        HasFile = true,
                        Id = ReadText(node?[Messages.IdField()]),
                        LanguageName = languageNames.TryGetValue(title, out string? name)
                            ? name
                            : null
                    });
            }
        }
        catch
        {
        }

        return entries;
    }

    /// <summary>
    /// Only title, mode, edition and id are written; an empty list stores an empty string, which
    /// the loader reads as no entries. Failures are logged, not thrown.
    /// </summary>
    private static void SaveStoredEntries(string company, List<CacheEntry> entries)
    {
        try
        {
            JsonArray array = new();
            foreach (CacheEntry entry in entries)
            {
                array.Add(new JsonObject {
                        [Messages.TitleField()] = entry.Title,
                        ["mode"] = entry.Language,
                        [Messages.EditionField()] = entry.Edition,
                        [Messages.IdField()] = entry.Id
                    });
            }

            SqliteStore.SetValue(GetStoreKey(company), entries.Count == 0
                ? string.Empty
                : array.ToJsonString());
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.SaveEntriesFailed(), ex);
        }
    }

    /// <summary>
    /// Replaces any stored entry with the same path (ignoring case) or the same non-empty id, then
    /// appends the new one. This keeps one entry per file and per upload, with the newest last.
    /// </summary>
    private static void PersistEntry(CacheEntry entry)
    {
        lock (storeLock)
        {
            var entries = LoadStoredEntries(entry.Key);
            entries.RemoveAll(x =>
                string.Equals(x.Title, entry.Title, StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrEmpty(entry.Id) && string.Equals(x.Id, entry.Id, StringComparison.Ordinal));
            entries.Add(entry);
            if (!string.IsNullOrEmpty(entry.LanguageName))
                languageNames[entry.Title] = entry.LanguageName;
            SaveStoredEntries(entry.Key, entries);
        }
    }

    /// <summary>
    /// Entries whose file no longer exists, such as folders pruned after seven days, are dropped
    /// and the trimmed list is saved back.
    /// </summary>
    public static List<CacheEntry> GetEntries(string company)
    {
        lock (storeLock)
        {
            List<CacheEntry> stored = LoadStoredEntries(company);
            var present = stored.Where(x =>
                File.Exists(x.Title)).ToList();
            if (present.Count != stored.Count)
                SaveStoredEntries(company, present);
            return present;
        }
    }

    /// <summary>
    /// Returns the oldest surviving entry, because PersistEntry appends new ones at the end.
    /// </summary>
    public static CacheEntry? GetFirstEntry(string company)
    {
        return GetEntries(company).FirstOrDefault();
    }

    public static bool HasEntry(string company, string id)
    {
        // An empty id never matches, even if stored entries have empty ids.
        if (string.IsNullOrEmpty(id))
            return false;
        return GetEntries(company).Any(x =>
            string.Equals(x.Id, id, StringComparison.Ordinal));
    }

    /// <summary>
    /// Removes the stored record and its remembered LanguageName; the file itself is left in place.
    /// </summary>
    public static void RemoveEntry(string company, string title)
    {
        lock (storeLock)
        {
            List<CacheEntry> entries = LoadStoredEntries(company);
            entries.RemoveAll(x =>
                string.Equals(x.Title, title, StringComparison.OrdinalIgnoreCase));
            SaveStoredEntries(company, entries);
            languageNames.TryRemove(title ?? string.Empty, out _);
        }
    }

    /// <summary>
    /// Sits beside the SQLite database. When the database path has no folder, it falls back to an
    /// application folder under the user's roaming application data.
    /// </summary>
    private static string StorageRoot
    {
        get
        {
            string? folder = Path.GetDirectoryName(SqliteStore.GetDatabasePath() ?? string.Empty);
            return Path.Combine(folder is { Length: > 0 }
                ? folder
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Messages.AppFolderName()), Messages.UploadFolderName());
        }
    }

    private static bool IsInStorage(string path)
    {
        // The separator is appended so a sibling folder whose name merely starts with the root is
        // not treated as storage.
        return path.StartsWith(StorageRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string? SaveUpload(string uploadId, string fileName, string extension, byte[] content)
    {
        try
        {
            // Prunes expired upload folders before saving; a folder that cannot be deleted is
            // skipped.
            string root = StorageRoot;
            Directory.CreateDirectory(root);
            foreach (string folder in Directory.GetDirectories(root))
            {
                try
                {
                    if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(folder) > UploadRetention)
                        Directory.Delete(folder, true);
                }
                catch
                {
                }
            }

            // Keeps only letters, digits, '_' and '-' from the upload id, so "ab/12:x" becomes
            // "ab12x". An id with nothing left uses "unknown-company".
            string folderName = string.Concat((uploadId ?? "unknown-company").Where(x =>
                char.IsLetterOrDigit(x) || x == '_' || x == '-'));
            char[] invalidChars = Path.GetInvalidFileNameChars();
            // Invalid file-name characters become '_', and the original extension is dropped in
            // favour of the one passed in. The result is capped at 80 characters and defaults to
            // "statement"; the same upload and name overwrite the earlier file.
            string baseName = Path.GetFileNameWithoutExtension(string.Concat((fileName ?? string.Empty).Select(x => !invalidChars.Contains(x)
                ? x
                : '_'))).Trim();
            if (baseName.Length == 0)
                baseName = "statement";
            if (baseName.Length > 80)
                baseName = baseName.Substring(0, 80);
            string uploadFolder = Path.Combine(root, folderName.Length > 0
                ? folderName
                : "unknown-company");
            Directory.CreateDirectory(uploadFolder);
            string path = Path.Combine(uploadFolder, baseName + extension);
            File.WriteAllBytes(path, content);
            return path;
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.SaveUploadFailed(), ex);
            return null;
        }
    }

    /// <summary>
    /// Deletes the whole per-upload folder that holds the file; errors are ignored.
    /// </summary>
    private static void DeleteUploadFolder(string? storedPath)
    {
        if (storedPath is null)
            return;
        try
        {
            Directory.Delete(Path.GetDirectoryName(storedPath)!, true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Adds a notice only when the upload was not kept.
    /// </summary>
    private static string StorageNote(string? storedPath)
    {
        if (storedPath is null)
            return Messages.UploadNotKept();
        return "";
    }

    public static void SubscribeFileReady(Action<string> handler)
    {
        FileReady += handler;
    }

    public static void UnsubscribeFileReady(Action<string> handler)
    {
        FileReady -= handler;
    }

    /// <summary>
    /// Always refreshes the entry's timestamp and always returns true, which callers use to keep
    /// the finally block from clearing it. FileReady fires only for a new upload id, a changed
    /// ledger, or an entry older than the window; a repeat with the same ledger within three
    /// minutes stays silent.
    /// </summary>
    private static bool TrackPending(BillSyncService.VoucherRecord request, string ledger, string mode)
    {
        string key = request.VoucherNumber ?? string.Empty;
        (string, string, string, DateTime) current = (request.PartyName ?? string.Empty,
                      (ledger ?? string.Empty).Trim(),
                      string.IsNullOrWhiteSpace(mode)
                          ? Messages.DefaultMode()
                          : mode.Trim(),
                      DateTime.UtcNow);
        bool changed = !pendingImports.TryGetValue(key, out var previous) || previous.Item2 != current.Item2 ||
                       DateTime.UtcNow - previous.Item4 > PendingWindow;
        pendingImports[key] = current;
        if (changed)
            NotifyFileReady(current.Item1);
        return true;
    }

    /// <summary>
    /// Notifies only when an entry actually existed.
    /// </summary>
    private static void ClearPending(BillSyncService.VoucherRecord request)
    {
        if (pendingImports.TryRemove(request.VoucherNumber ?? string.Empty, out (string, string, string, DateTime) removed))
            NotifyFileReady(removed.Item1);
    }

    private static void NotifyFileReady(string company)
    {
        try
        {
            FileReady?.Invoke(company);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns (ledger, mode) pairs for the company recorded within the last three minutes, oldest
    /// first. The company comparison is case-sensitive.
    /// </summary>
    public static List<(string, string)> GetRecentFiles(string company)
    {
        var cutoff = DateTime.UtcNow - PendingWindow;
        return pendingImports.Values
            .Where(x =>
                x.Item4 >= cutoff && string.Equals(x.Item1, company ?? string.Empty, StringComparison.Ordinal))
            .OrderBy(x => x.Item4)
            .Select(x => (x.Item2, x.Item3))
            .ToList();
    }

    /// <summary>
    /// Combines the kept-upload override list with the recent pending pairs, and returns an empty
    /// string when there are neither.
    /// </summary>
    public static string BuildSummary(string company)
    {
        var entries = GetEntries(company);
        string overrides =
            entries.Count != 0
                ? (entries.Count != 1
                    ? entries.Count + " reusable import ledger override(s): " + string.Join(", ", entries.Select(DescribeEntry)) +
                      ". Match one of these saved ledgers or refresh ledgers so the correct one is available."
                    : "Reusable import ledger override: " + DescribeEntry(entries[0]) +
                      ". Match this saved ledger or refresh ledgers so it is available.")
                : string.Empty;
        var recent = GetRecentFiles(company);
        if (recent.Count == 0)
            return overrides;
        // Groups pending pairs by ledger, ignoring case, with a count per group. For example,
        // ("Bank A", x), ("bank a", y) and ("Bank B", z) list "Bank A" with 2 and "Bank B" with 1;
        // the key is the first spelling seen.
        string pairs = string.Join(", ",
            recent.GroupBy(x =>
                    x.Item1, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                    g.Key + Messages.DetailOpen() + g.Count() + Messages.DetailClose()));
        string checkedPairs = recent.Count != 1
            ? recent.Count + " column/account pair(s) were checked the last time this company saw no account match for this statement"
            : Messages.OnePairChecked();
        return (overrides.Length > 0 ? overrides + "  " : string.Empty)
               + checkedPairs
               + Messages.PairListOpen()
               + pairs
               + "].";
    }

    /// <summary>
    /// A blank requested ledger is shown as "(blank)", and the account is appended only when one
    /// was extracted.
    /// </summary>
    private static string DescribeLedgerOverride(string ledger, string requestedLedger, string? account)
    {
        return "Updated the cached import ledger to " + ledger + Messages.PreviousLedgerSeparator()
               + (requestedLedger.Length > 0 ? requestedLedger : "(blank)")
               + " after this successful synced import."
               + (string.IsNullOrEmpty(account)
                   ? string.Empty
                   : Messages.AccountOpen() + account + Messages.DetailClose())
               + Messages.LedgerReminder()
               + ledger
               + ".";
    }

    /// <summary>
    /// A null kind matches neither value, so it counts as a normal bill.
    /// </summary>
    private static bool IsSummaryKind(string kind)
    {
        return string.Equals(kind, Messages.SummaryKind(), StringComparison.OrdinalIgnoreCase) ||
               string.Equals(kind, Messages.AlternateSummaryKind(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// GetValue&lt;string&gt; throws for numbers and other non-string values, so the fallback uses
    /// their JSON text with quotes trimmed; for example, the number 1250.5 becomes "1250.5".
    /// </summary>
    private static string ReadText(JsonNode? node)
    {
        if (node is null)
            return string.Empty;
        try
        {
            return (node.GetValue<string>() ?? string.Empty).Trim();
        }
        catch
        {
            return node.ToJsonString().Trim('"').Trim();
        }
    }

    /// <summary>
    /// Numeric JSON is read directly, and strings are parsed in invariant culture: "1250.50" gives
    /// 1250.5. Because Float style has no thousands separator, "1,250.50" and any other unparseable
    /// value give 0.
    /// </summary>
    private static double ReadNumber(JsonNode? node)
    {
        if (node is null)
            return 0.0;
        try
        {
            return node.GetValue<double>();
        }
        catch
        {
            double value;
            return double.TryParse(ReadText(node), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                ? value
                : 0.0;
        }
    }

    /// <summary>
    /// The key is the date, debit and credit rounded to two places, and the first 40 characters of
    /// the uppercased description after stripping the key pattern. The rounded amounts are
    /// concatenated using the current culture's number format.
    /// </summary>
    internal static string BuildRecordKey(LedgerEntry entry)
    {
        string description = Regex.Replace((entry.GetDescription() ?? string.Empty).ToUpperInvariant(), Messages.KeyStripPattern(), string.Empty);
        return entry.GetDate() + Messages.KeySeparator() + Math.Round(entry.GetDebit(), 2) + Messages.KeySeparator() + Math.Round(entry.GetCredit(), 2) + Messages.KeySeparator() + (description.Length > 40
                   ? description.Substring(0, 40)
                   : description);
    }

    /// <summary>
    /// Gives the balance before the row: a row with balance 1000, credit 200 and debit 0 gives 800.
    /// </summary>
    internal static double ComputeScore(LedgerEntry entry)
    {
        return Math.Round(entry.GetBalance() - entry.GetCredit() + entry.GetDebit(), 2);
    }

    /// <summary>
    /// Throws FormatException when the stored date is not in Messages.DateFormat.
    /// </summary>
    internal static DateTime ParseReleaseDate(LedgerEntry entry)
    {
        return DateTime.ParseExact(entry.GetDate(), Messages.DateFormat(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shows the file name, followed by the ledger in brackets when one is set.
    /// </summary>
    internal static string DescribeEntry(CacheEntry entry)
    {
        return entry.Language + (string.IsNullOrWhiteSpace(entry.Edition)
                   ? string.Empty
                   : Messages.DetailOpen() + entry.Edition + Messages.DetailClose());
    }

    /// <summary>
    /// Holds one recorded file; only Title, Language, Edition and Id survive a round trip through
    /// the SQLite store.
    /// </summary>
    public sealed class CacheEntry
    {
        /// <summary>
        /// Company the entry belongs to; also its key in lastEntries.
        /// </summary>
        public string Key;

        /// <summary>
        /// Stored file path; GetEntries checks it still exists, and PersistEntry uses it to find
        /// duplicates.
        /// </summary>
        public string Title;

        /// <summary>
        /// Original file name, saved under "mode" in the store.
        /// </summary>
        public string Language;

        /// <summary>
        /// Ledger the rows were imported into or held for.
        /// </summary>
        public string Edition;
        public string Origin;

        public string Error;
        public string LanguageName;

        public bool IsComplete;

        public bool HasFile;

        public bool IsPersistent;

        /// <summary>
        /// Count of stored bills from other imports when the upload was held back.
        /// </summary>
        public int MatchCount;

        public List<string> Messages = new();

        public List<string> Notes = new();
        /// <summary>
        /// Upload id; PersistEntry uses it to replace earlier entries of the same upload.
        /// </summary>
        public string Id;
    }
}
