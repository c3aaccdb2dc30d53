/*
 * Loads a statement file into the import panel and later posts the reviewed entries back.
 * SendCommandAsync checks the file, asks before replacing entries already held for the party, then
 * picks a route: a file list or single image, a PDF-only pass, or a background extraction that is
 * repeated with a new key while a password prompt comes back. Every route that succeeds ends in
 * ApplyResultAsync. That method checks for earlier imports, links the entries to ledger records,
 * replaces the panel's entries and active ledger, fetches records for the entries' date range and
 * reports problems. The two methods share panel state: entries, defaultPartyName,
 * previousSourcePath, contactInfo, reference, pendingFilter and statusText. CommitAsync posts
 * a snapshot of the entries in a background job and then puts that snapshot back in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Bridge;
using Reconciliation;
using Reporting2;
using WebHost;
using Resources;

namespace Reporting
{
    public sealed partial class ImportPanel : BridgeControl
    {
        /// <summary>
        /// Reads the file from bankFilePath, not from a parameter. savedPath is the key passed to
        /// extraction and may be replaced inside the password loop, and skipSearch forces the
        /// PDF-only route. Every failure or cancel returns without throwing, usually after a
        /// notice.
        /// </summary>
        private async Task SendCommandAsync(string savedPath, bool skipSearch)
        {
            var label = bankFilePath.Trim();
            // The company setting value, or empty, is passed as the ledger title to every
            // processing call and to ApplyResultAsync.
            var source = SqliteStore.GetValue(Messages.J()) ?? Messages.Empty();
            if (string.IsNullOrWhiteSpace(label))
            {
                Notify(Messages.MissingFileTitle(), Messages.MissingFileText(), Messages.WarningKind());
                return;
            }

            if (!System.IO.File.Exists(label))
            {
                Notify(Messages.FileNotFoundTitle(), Messages.FileNotFoundText(), Messages.ErrorKind());
                return;
            }

            // The edited context is kept only when contactInfo is set and this file matches
            // previousSourcePath, ignoring case. In that case contactInfo becomes the owner and
            // the path check is skipped.
            var preserveEditedContext =
                !string.IsNullOrWhiteSpace(contactInfo) &&
                string.Equals(label, previousSourcePath, StringComparison.OrdinalIgnoreCase);

            // CheckPathAsync is also skipped when the file equals pendingFilter, which
            // ApplyResultAsync sets after a same-source import with a party name, so reloading
            // that file goes straight through.
            if (!preserveEditedContext &&
                !string.Equals(pendingFilter, label, StringComparison.OrdinalIgnoreCase) &&
                !await CheckPathAsync(label))
            {
                return;
            }

            var owner = preserveEditedContext ? contactInfo : defaultPartyName.Trim();
            RefreshLedgerView();
            var matchedEntries = entries.Where(entry => string.Equals(entry.PartyName, owner, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matchedEntries.Count > 0)
            {
                // The group holding most of the party's existing entries names the prompt. With 5
                // entries in A and 2 in B, the prompt reads 7 with group A. OrderByDescending is
                // stable, so a tie keeps the first group met, and a null group becomes empty and
                // shows the unknown-group text.
                var topGroup = matchedEntries
                    .GroupBy(entry => entry.GroupName ?? Messages.Empty())
                    .OrderByDescending(group => group.Count())
                    .First()
                    .Key;
                var answer = await PromptAsync(
                    Messages.ExistingEntriesTitle(),
                    string.Concat($"{matchedEntries.Count}{Messages.ExistingEntriesCount()}{(topGroup.Length > 0 ? topGroup : Messages.UnknownGroup())}{Messages.ExistingEntriesEnd()}", Messages.ReplaceQuestion()),
                    Messages.ConfirmButton(),
                    null,
                    Messages.CancelButton(),
                    true);
                // Any answer other than Ok aborts before the file is read.
                if (answer != Messages.ar())
                {
                    return;
                }
            }

            // orderedKeys is used only when its first key is this file, and a lone image is
            // wrapped in a one-item list. Otherwise the value is null and the single-file routes
            // below are used.
            var importTargets = orderedKeys != null && orderedKeys.Count > 0 && string.Equals(orderedKeys[0], label, StringComparison.OrdinalIgnoreCase)
                ? orderedKeys
                : DocumentService.IsImageFile(label) ? new List<string> { label } : null;
            if (importTargets != null)
            {
                var listResult = await ProcessFileListAsync(importTargets, source, owner, false, false, false);
                if (listResult == null)
                {
                    return;
                }

                await ApplyResultAsync(listResult, source, owner, label, savedPath);
                return;
            }

            // This route accepts only PDFs, and its result is applied with a null key instead of
            // savedPath.
            if (skipSearch)
            {
                if (!Reconciler.IsPdfFile(label))
                {
                    Notify(Messages.NotPdfTitle(), Messages.NotPdfText(), Messages.WarningKind());
                    return;
                }

                var pdfResult = await ProcessFileAsync(label, savedPath, source, owner, false, true);
                if (pdfResult == null)
                {
                    return;
                }

                await ApplyResultAsync(pdfResult, source, owner, label, null);
                return;
            }

            ImportResult fresults;
            // Extraction runs as a cancellable job. If the result carries a password error, the
            // password asked for replaces savedPath and extraction runs again. A null answer ends the
            // import, so the loop only leaves with a result that has no prompt.
            while (true)
            {
                var result = await StartJobAsync(Messages.ReadingStatementProgress(), 0, (progress, cancellationToken) =>
                {
                    return AnalyzeFile(label, source, owner, savedPath);
                });

                if (result.IsCancelled)
                {
                    return;
                }

                // A failed job, or a value that is not an ImportResult, shows the job's error
                // text, or empty text when there is none.
                if (result.HasFailed || result.Value is not ImportResult loaded)
                {
                    Notify(Messages.ReadFailedTitle(), result.ErrorMessage ?? Messages.Empty(), Messages.ErrorKind());
                    return;
                }

                fresults = loaded;
                if (fresults.Error == null)
                {
                    break;
                }

                savedPath = await LoadTextAsync(System.IO.Path.GetFileName(label), fresults.Error.IsRetryable());
                if (savedPath == null)
                {
                    return;
                }
            }

            // Usage is reported once per extracted file, before the outcome is judged, so empty
            // and unsupported results are counted too.
            UsageReporter.ReportFileOpen(Reconciler.DetectSource(fresults.ColumnSummary, label), label, fresults.Entries.Count, fresults.ErrorKind, fresults.Message, fresults.ErrorKind == Messages.UnsupportedFormat(), fresults.ErrorMessage);

            // The checks run in order. An empty result whose message starts with the retry prefix
            // is processed again with both flags false. NeedsRetry processes it again with the
            // fourth flag true, and only that route sets the no-transactions status when it yields
            // null.
            if (fresults.Entries.Count == 0 && (fresults.Message ?? Messages.Empty()).StartsWith(Messages.RetryPrefix(), StringComparison.Ordinal))
            {
                var retryResult = await ProcessFileAsync(label, savedPath, source, owner, false, false);
                if (retryResult == null)
                {
                    return;
                }

                await ApplyResultAsync(retryResult, source, owner, label, savedPath);
                return;
            }

            if (fresults.NeedsRetry)
            {
                var ssResults = await ProcessFileAsync(label, savedPath, source, owner, true, false);
                if (ssResults == null)
                {
                    statusText = Messages.NoTransactionsStatus();
                    Refresh();
                    return;
                }

                await ApplyResultAsync(ssResults, source, owner, label, savedPath);
                return;
            }

            // For results that are still empty, a message takes priority over the
            // unsupported-format and generic texts. Succeeded sends the file path and key to
            // RunOperation instead of showing a plain notice.
            if (fresults.Entries.Count == 0 && !string.IsNullOrWhiteSpace(fresults.Message))
            {
                if (fresults.Succeeded)
                {
                    RunOperation(Messages.ReadFailedTitle(), fresults.Message, false, label, savedPath, TableCache.GetKindLabel(null, true), true);
                }
                else
                {
                    Notify(Messages.ReadFailedTitle(), fresults.Message, Messages.ErrorKind());
                }
                return;
            }

            if (fresults.Entries.Count == 0 && fresults.ErrorKind == Messages.UnsupportedFormat())
            {
                Notify(Messages.UnsupportedFormatTitle(), string.Join(Messages.ListSeparator(), fresults.Warnings), Messages.WarningKind());
                return;
            }

            if (fresults.Entries.Count == 0)
            {
                // The hint text is appended only for a PDF.
                var fallbackMessage = string.Concat(Messages.NoTransactionsText(), fresults.IsPdf ? Messages.NoTransactionsHint() : Messages.Empty());
                if (fresults.Succeeded)
                {
                    RunOperation(Messages.NoTransactionsTitle(), fallbackMessage, false, label, savedPath, TableCache.GetKindLabel(fresults.ErrorKind ?? Messages.DefaultFormat(), false), true);
                }
                else
                {
                    Notify(Messages.NoTransactionsTitle(), fallbackMessage, Messages.ErrorKind());
                }
                return;
            }

            await ApplyResultAsync(fresults, source, owner, label, savedPath);
        }

        /// <summary>
        /// title is the company ledger, location is the party name, path is the file and key is the
        /// saved key, which is forwarded only to reporting.
        /// </summary>
        private async Task ApplyResultAsync(ImportResult result, string title, string location, string path, string key)
        {
            try
            {
                // Only the first group returned is checked, and the prompt appears only at 3 or
                // more matches. With 2 matches the import goes ahead silently. Errors during the
                // check are logged and the import continues.
                var busiestGroup = LedgerStore.CountMatchesByGroup(title, result.Entries).FirstOrDefault();
                if (busiestGroup.Item1 != null && busiestGroup.Item2 >= 3)
                {
                    var answer = await PromptAsync(
                        Messages.DuplicateImportTitle(),
                        $"{busiestGroup.Item2}{Messages.DuplicateImportMatches()}{result.Entries.Count}{Messages.DuplicateImportEntries()}{busiestGroup.Item1}{Messages.SentenceEnd()}{Messages.DuplicateImportLedger()}{title}{Messages.DuplicateImportLedgerAgain()}{title}{Messages.DuplicateImportQuestion()}",
                        Messages.ConfirmButton(),
                        null,
                        Messages.CancelButton(),
                        true);
                    if (answer != Messages.ar())
                    {
                        // The status is set but Refresh is not called, so the change shows on the
                        // next redraw.
                        statusText = Messages.ImportCancelledStatus();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.DuplicateCheckFailed(), ex);
            }

            // Both counts are taken before the same-source overwrite below and are added together
            // in the status note.
            var linkedCount = LedgerStore.LinkBillsToGroups(title, result.Entries);
            var resolvedCount = PageStore.ResolvePages(title, result.Entries);
            var sameSource = !string.IsNullOrEmpty(previousSourcePath) && string.Equals(path, previousSourcePath, StringComparison.OrdinalIgnoreCase);
            // Re-importing the previous file while a reference is pending marks every entry as
            // matched with that reference, whatever linking found.
            if (sameSource && !string.IsNullOrEmpty(reference))
            {
                foreach (var entry in result.Entries)
                {
                    entry.SetStatus(Messages.MatchedStatus());
                    entry.SetReference(reference);
                }
            }

            // Bill keys are saved after the status overwrite, so they include the forced
            // reference.
            LedgerStore.SaveBillKeys(title, result.Entries);
            // The party is stored both in memory and in the ledger setting. pendingFilter lets the
            // next load of this path skip CheckPathAsync.
            if (sameSource && !string.IsNullOrWhiteSpace(location))
            {
                defaultPartyName = location;
                SqliteStore.SetValue(BuildLedgerSettingKey(title), location);
                pendingFilter = path;
            }

            // The same-source context is cleared once it has been used, so later imports do not
            // reuse it.
            if (sameSource)
            {
                SubtitleCache.RemoveEntry(title, path);
                reference = null;
                previousSourcePath = previousDisplayName = contactInfo = null;
            }

            var cachedEntry = SubtitleCache.GetFirstEntry(title);
            if (cachedEntry != null)
            {
                ApplyAndRefresh(cachedEntry);
            }

            // These lines replace the panel's data and ledger, clear the selection with -1 and
            // turn autosave on.
            entries = result.Entries;
            activeLedger = title;
            JoinPreview(result.Entries);
            selectedRowIndex = -1;
            autoSaveEnabled = true;

            // The note appears only when something was linked. For example, 2 linked and 1
            // resolved gives a total of 3, followed by a resolved part of 1.
            var linkNote = linkedCount + resolvedCount <= 0
                ? Messages.Empty()
                : string.Concat(
                    $"{Messages.LinkedPrefix()}{linkedCount + resolvedCount}{Messages.LinkedSuffix()}",
                    resolvedCount <= 0 ? Messages.Empty() : $"{Messages.ResolvedPrefix()}{resolvedCount}{Messages.ResolvedSuffix()}",
                    Messages.LinkedEnd());
            statusText = $"{result.Entries.Count}{Messages.LoadedEntriesText()}{linkNote}{Messages.LoadedEntriesEnd()}";
            Refresh();

            // The earliest and latest dates are picked by ordinal string order and then parsed
            // with Messages.DateFormat(). The fetch runs only when a party name is set.
            var dates = result.Entries.Select(entry => entry.Date).Where(date => !string.IsNullOrWhiteSpace(date)).ToList();
            if (dates.Count > 0 && !string.IsNullOrWhiteSpace(location))
            {
                var start = DateTime.ParseExact(dates.Min(StringComparer.Ordinal), Messages.DateFormat(), CultureInfo.InvariantCulture);
                var end = DateTime.ParseExact(dates.Max(StringComparer.Ordinal), Messages.DateFormat(), CultureInfo.InvariantCulture);
                var fetchResult = await StartJobAsync(Messages.FetchingRecordsProgress(), 0, (progress, cancellationToken) => FetchRecords(title, location, start, end, cancellationToken));
                if (!fetchResult.IsCancelled && !fetchResult.HasFailed &&
                    fetchResult.Value is List<CacheStore.RecordDetails> sourceBlocks && sourceBlocks.Count > 0)
                {
                    var loadedEntries = result.Entries;
                    // SaveExports receives the unmatched entries, all entries and the fetched
                    // records. A positive count is appended to the status line.
                    var updatedCount = SaveExports(title, loadedEntries.Where(entry => !entry.IsMatched), loadedEntries, location, sourceBlocks);
                    if (updatedCount > 0)
                    {
                        statusText = statusText + $"{Messages.StatusSeparator()}{updatedCount}{Messages.UpdatedRecordsSuffix()}";
                        Refresh();
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(result.Message))
            {
                Post(Messages.ImportNoticeTitle(), result.Message, false);
            }

            // Warnings with a known error kind and Succeeded go to RunOperation together with the notes.
            // Other issues produce a warning that includes the notes, and notes alone produce an
            // Ok-kind notice.
            if (result.Warnings.Count > 0 && result.ErrorKind != null && result.Succeeded)
            {
                RunOperation(Messages.SkippedEntriesTitle(), string.Join(Messages.ListSeparator(), result.Warnings.Concat(result.Notes)), true, path, key, TableCache.GetKindLabel(result.ErrorKind, false), false);
            }
            else if (result.Warnings.Count > 0)
            {
                Notify(Messages.SkippedEntriesTitle(), string.Join(Messages.ListSeparator(), result.Warnings.Concat(result.Notes)), Messages.WarningKind());
            }
            else if (result.Notes.Count > 0)
            {
                Notify(Messages.ImportNotesTitle(), string.Join(Messages.ListSeparator(), result.Notes), Messages.Ok());
            }
        }

        /// <summary>
        /// Works on a snapshot of entries and returns early when it is empty or when
        /// ShowPartyMismatch returns false.
        /// </summary>
        private async Task CommitAsync()
        {
            var items = entries.ToList();
            if (items.Count == 0)
            {
                return;
            }

            var path = SqliteStore.GetValue(Messages.J()) ?? Messages.Empty();
            if (!ShowPartyMismatch(path))
            {
                return;
            }

            var filter = defaultPartyName.Trim();
            // excludedNames is copied into a case-insensitive set before the job starts, so the
            // job works on a fixed copy.
            var keys = new HashSet<string>(excludedNames, StringComparer.OrdinalIgnoreCase);
            var flag = HasMatchingRules(path);
            string error = null;

            var result = await StartJobAsync(Messages.PostingProgress(), 0, (progress, cancellationToken) =>
            {
                ApplyChanges(items, path, filter, keys, flag, new CallbackProgress<(int, int)>(step => progress.Report(new TaskModels.ProgressReport { Current = step.Item1, Total = step.Item2 })), cancellationToken);
                return items;
            });

            // defaultPartyName is restored after LoadColumns, so reloading columns cannot change
            // the party.
            var preservedPartyName = defaultPartyName;
            LoadColumns();
            defaultPartyName = preservedPartyName;

            if (result.HasFailed)
            {
                Notify(Messages.PostingFailedTitle(), result.ErrorMessage, Messages.ErrorKind());
            }
            else if (!result.IsCancelled && error != null)
            {
                Notify(Messages.PostingErrorTitle(), error, Messages.WarningKind());
            }

            // entries is set back to the snapshot taken before posting, whether the job failed,
            // was cancelled or finished.
            entries = items;
        }
    }
}
