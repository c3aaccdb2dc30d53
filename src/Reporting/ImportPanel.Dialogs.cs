/*
 * Handles the import panel's user dialogs. These ask which party name to record for an imported
 * document, offer to apply pending assignments in bulk, drop entries from the loaded list, and
 * replace ledger links for chosen entries. Each async handler builds a prompt and awaits the
 * user's button, and it goes on only when the reply equals Resources.Messages.ar(); any other
 * reply returns without changes. Party names are saved through SqliteStore under a company key
 * read from the J() setting, both as a company default and, when the file yields an account key,
 * under the company-and-account pair. Small closure classes carry state into LINQ predicates and
 * deferred callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Bridge;
using Reconciliation;
using WebHost;

namespace Reporting;

public sealed partial class ImportPanel : BridgeControl
{
    private sealed partial class ContextHolder
    {
        /// <summary>
        /// Deferred refresh that does nothing when the panel is disposed, when any bridge operation
        /// is active, or when the active ledger is no longer Key, so a late callback never repaints
        /// a ledger the user has left.
        /// </summary>
        internal void Run()
        {
            if (Owner.IsDisposed || BridgeControl.IsAnyActive() || !string.Equals(Key, Owner.activeLedger, StringComparison.Ordinal))
            {
                return;
            }

            Owner.RefreshLedgerView();
        }
    }

    /// <summary>
    /// Predicate state that passes an entry only when its id is above owner.maxSequence and is not
    /// in knownIds; with maxSequence 10 and knownIds {12}, ids 11 and 13 pass while 10 and 12 fail.
    /// </summary>
    private sealed class IdFilter
    {
        public ImportPanel owner = null!;

        public HashSet<int> knownIds = null!;

        internal bool Matches(LedgerEntry entry)
        {
            return entry.Id > owner.maxSequence && !knownIds.Contains(entry.Id);
        }
    }

    private sealed class ActivateGuard
    {
        public string name = null!;

        public ImportPanel owner = null!;

        /// <summary>
        /// Checks first that name is still the active ledger, so callbacks queued for a ledger the
        /// user has left are ignored.
        /// </summary>
        internal void Run()
        {
            if (!string.Equals(name, owner.activeLedger, StringComparison.Ordinal))
            {
                return;
            }

            // The ledger is reloaded only when no bridge operation is running and the party for
            // name has changed; the summary is shown in either case.
            if (!BridgeControl.IsAnyActive() && owner.IsPartyChanged(name))
            {
                owner.LoadLedger();
                owner.Refresh();
            }

            owner.ShowLedgerSummary();
        }
    }

    private sealed class ExcludeNamesFilter
    {
        public HashSet<string> excludedNames = null!;

        /// <summary>
        /// Keeps only entries that LedgerStore.IsAlreadyRecorded reports as not yet recorded
        /// against excludedNames.
        /// </summary>
        internal bool Matches(LedgerEntry entry)
        {
            return !LedgerStore.IsAlreadyRecorded(excludedNames, entry, null);
        }
    }

    private sealed class FindClosure
    {
        public ImportPanel owner = null!;

        public string expectedValue = null!;

        /// <summary>
        /// An entry with no cached display text never matches; otherwise the text must equal
        /// expectedValue exactly.
        /// </summary>
        internal bool Matches(LedgerEntry entry)
        {
            return owner.displayTextCache.TryGetValue(entry, out string? text) && text == expectedValue;
        }
    }

    private sealed class AllowedValueMatcher
    {
        public ImportPanel owner = null!;

        public HashSet<string> allowedValues = null!;

        internal bool Matches(LedgerEntry entry)
        {
            // Set membership follows the comparer of the HashSet passed in, so case handling
            // depends on how allowedValues was built.
            return owner.displayTextCache.TryGetValue(entry, out string? text) && allowedValues.Contains(text);
        }
    }

    private sealed class ColumnClosure
    {
        public string name = null!;

        /// <summary>
        /// True when value differs from name under Reconciler.SameTextIgnoreCase, for use as a
        /// Where predicate.
        /// </summary>
        internal bool IsDifferentName(string value)
        {
            return !Reconciler.SameTextIgnoreCase(value, name);
        }
    }

    /// <summary>
    /// Offers to apply assignments in bulk. A search with more than one hit, at least one of which
    /// still needs assignment, narrows the set to those hits; otherwise every loaded entry that
    /// needs assignment is used. For example, 3 hits with 2 pending give those 2, while a single
    /// hit falls back to all pending entries.
    /// </summary>
    private async void OpenAsync(string query)
    {
        List<LedgerEntry> found = FindTransactionsByKeys(query);
        List<LedgerEntry> pending = found.Where(NeedsAssignment).ToList();
        bool fromSearch = found.Count > 1 && pending.Count > 0;
        List<LedgerEntry> matches = fromSearch ? pending : entries.Where(NeedsAssignment).ToList();
        if (matches.Count == 0)
        {
            return;
        }

        // Groups are ordered largest first so the 12 shown in the preview cover the most entries;
        // the rest are summarised as a count, so 15 groups show 12 and report 3 more.
        List<IGrouping<string, LedgerEntry>> groups = matches
            .GroupBy(DelegateCache2.Instance.GetGroupKey, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(DelegateCache2.Instance.CountGroup)
            .ToList();
        string preview = string.Join(Resources.Messages.FQ(), groups.Take(12).Select(DescribeGroup));
        string more = groups.Count <= 12 ? Resources.Messages.s() : Resources.Messages.Bup() + (groups.Count - 12) + Resources.Messages.JH();
        string message = preview + more;
        // The title carries the entry count, adds the Buq() text only for a search-narrowed set,
        // and uses a different ending when the count is one.
        string title = Resources.Messages.BuQ() + matches.Count + (fromSearch ? Resources.Messages.Buq() : Resources.Messages.s()) + Resources.Messages.BZ() + (matches.Count == 1 ? Resources.Messages.s() : Resources.Messages.BY()) + Resources.Messages.aUQ();
        string answer = await PromptAsync(title, message + Resources.Messages.BuR(), Resources.Messages.Bur() + matches.Count, null, Resources.Messages.BFs(), false);
        if (answer != Resources.Messages.ar())
        {
            return;
        }

        ApplyToItems(matches);
    }

    private async Task<bool> CheckPathAsync(string filePath)
    {
        SettingsBag settings = new();
        string companyKey = SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s();
        // Image files skip text extraction, so the page text and the account key both take the s()
        // message and no per-account name is read or saved.
        bool isImage = DocumentService.IsImageFile(filePath);
        string pageText = isImage ? Resources.Messages.s() : Reconciler.ExtractFirstPageText(filePath, null);
        string accountKey = isImage ? Resources.Messages.s() : Reconciler.ExtractTextFromFileOrPdf(filePath, pageText);
        string savedName = string.IsNullOrEmpty(accountKey)
            ? Resources.Messages.s()
            : SqliteStore.GetValue(BuildPairKey(companyKey, accountKey)) ?? Resources.Messages.s();
        bool hasSavedName = !string.IsNullOrWhiteSpace(savedName);
        FileInfoResult? match = null;
        // A failure to resolve a match is logged and treated as no match, so the name dialog still
        // opens.
        try
        {
            match = Reconciler.ResolveVoucherMatch(companyKey, accountKey, Reconciler.ExtractPayerName(pageText), LedgerStore.LoadCodedNames(), LedgerStore.LoadSubgroupNames(accountKey));
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.BuS(), ex);
        }

        // A matched name must be accepted first; IsConfirmed picks the prompt title and is also
        // passed as the prompt's last argument.
        if (match?.MatchedName() is not null)
        {
            string answer = await PromptAsync(
                match.IsConfirmed() ? Resources.Messages.BuT() : Resources.Messages.Bus(),
                string.Concat(match.MatchedName(), Resources.Messages.But(), companyKey, Resources.Messages.BuU()),
                Resources.Messages.Buu(),
                null,
                Resources.Messages.BFs(),
                match.IsConfirmed());
            if (answer != Resources.Messages.ar())
            {
                return false;
            }
        }

        string currentName = defaultPartyName.Trim();
        // Name precedence is the match's party name, then the name saved for this company and
        // account, then the panel's current default, then ReadDefaultPartyName for the company.
        settings.Text = match?.PartyName() ?? (hasSavedName
            ? savedName
            : string.IsNullOrWhiteSpace(currentName)
                ? ReadDefaultPartyName(companyKey)
                : currentName);
        // A matched name that differs from the saved one (ignoring case) means the saved pairing
        // no longer applies, so the file label stops citing the account key.
        if (match?.PartyName() is not null && !string.Equals(match.PartyName(), savedName, StringComparison.OrdinalIgnoreCase))
        {
            hasSavedName = false;
        }

        string fileName = Path.GetFileName(filePath);
        string fileLabel = hasSavedName
            ? string.Concat(fileName, Resources.Messages.Buv(), accountKey, Resources.Messages.BuW())
            : string.Concat(fileName, Resources.Messages.BuV());
        // A prefill equal to a tag filter (ignoring case) preselects that filter and leaves the
        // custom box empty. A blank prefill preselects the first filter, and any other prefill
        // goes into the custom box.
        bool isKnownName = tagFilters.Contains(settings.Text ?? Resources.Messages.s(), StringComparer.OrdinalIgnoreCase);
        string selectedOption = isKnownName
            ? tagFilters.First(settings.TextEquals)
            : tagFilters.Count > 0 && string.IsNullOrWhiteSpace(settings.Text)
                ? tagFilters[0]
                : Resources.Messages.s();
        string customName = isKnownName ? Resources.Messages.s() : settings.Text ?? Resources.Messages.s();
        string? warning = null;
        // Repeats until the user cancels or supplies a name; a blank choice shows the dialog again
        // with the BuZ() warning added.
        while (true)
        {
            List<object> options = tagFilters.Select(DelegateCache2.Instance.BuildMessage).ToList();
            MessageBuilder request = new MessageBuilder(Resources.Messages.Buw(), fileLabel, false)
                .Options(
                    Resources.Messages.BKm(),
                    Resources.Messages.QD(),
                    new (string, object)[]
                    {
                        (Resources.Messages.vH(), options),
                        (Resources.Messages.BEC(), selectedOption),
                        (Resources.Messages.BHj(), Resources.Messages.BuX()),
                    })
                .Options(
                    Resources.Messages.Ps(),
                    Resources.Messages.aWE(),
                    new (string, object)[]
                    {
                        (Resources.Messages.BG(), Resources.Messages.Bux()),
                        (Resources.Messages.BEC(), customName),
                        (Resources.Messages.BnB(), Resources.Messages.BuY()),
                    });
            if (warning != null)
            {
                request.Emphasis(warning, Resources.Messages.BEk());
            }

            request.Action(Resources.Messages.aEA(), Resources.Messages.BFs(), Resources.Messages.BEN(), true, false, false, null, null, null)
                .Action(Resources.Messages.ar(), Resources.Messages.BFT(), Resources.Messages.Bds(), true, false, false, null, null, null);
            (string button, ResponseReader response) = await CallAsync(Resources.Messages.Buy(), request);
            if (button != Resources.Messages.ar())
            {
                return false;
            }

            selectedOption = response.GetString(Resources.Messages.QD());
            customName = response.GetString(Resources.Messages.aWE()).Trim();
            // A non-empty custom name overrides the option picked from the list.
            string chosenName = customName.Length > 0 ? customName : selectedOption;
            if (string.IsNullOrWhiteSpace(chosenName))
            {
                warning = Resources.Messages.BuZ();
                continue;
            }

            defaultPartyName = chosenName;
            // The name is stored as the company default and, when an account key exists, also
            // under the company-and-account pair, which is the key read back by the savedName
            // lookup above on a later import.
            SqliteStore.SetValue(BuildLedgerSettingKey(companyKey), chosenName);
            if (!string.IsNullOrEmpty(accountKey))
            {
                SqliteStore.SetValue(BuildPairKey(companyKey, accountKey), chosenName);
            }

            pendingFilter = filePath;
            Refresh();
            return true;
        }
    }

    /// <summary>
    /// Prompts for text for fileName and returns it only when the user pressed the ar() button with
    /// a non-empty entry; otherwise it returns null. includeHeader adds the BVb() message to the
    /// dialog.
    /// </summary>
    private async Task<string?> LoadTextAsync(string fileName, bool includeHeader)
    {
        MessageBuilder request = new MessageBuilder(Resources.Messages.Buz(), fileName + Resources.Messages.BVA(), false)
            .Options(
                Resources.Messages.Ps(),
                Resources.Messages.BVa(),
                new (string, object)[]
                {
                    (Resources.Messages.BG(), Resources.Messages.BVB()),
                    (Resources.Messages.aoT(), true),
                });
        if (includeHeader)
        {
            request.Emphasis(Resources.Messages.BVb(), Resources.Messages.BEk());
        }

        request.Action(Resources.Messages.aEA(), Resources.Messages.BFs(), Resources.Messages.BEN(), true, false, false, null, null, null)
            .Action(Resources.Messages.ar(), Resources.Messages.BVC(), Resources.Messages.Bds(), true, false, false, Resources.Messages.BVa(), null, null);
        (string button, ResponseReader response) = await CallAsync(Resources.Messages.BVc(), request);
        return button == Resources.Messages.ar() && response.GetString(Resources.Messages.BVa()).Length > 0
            ? response.GetString(Resources.Messages.BVa())
            : null;
    }

    /// <summary>
    /// Removes entries from the loaded list after confirmation. Entries matched by the query are
    /// dropped, and a query that matches nothing clears the whole list. Nothing happens when the
    /// list is already empty.
    /// </summary>
    private async void LoadListAsync(string query)
    {
        if (entries.Count == 0)
        {
            return;
        }

        List<LedgerEntry> matches = FindTransactionsByKeys(query);
        bool isEmpty = matches.Count == 0;
        string title = isEmpty
            ? Resources.Messages.BVE()
            : Resources.Messages.BVD() + matches.Count + Resources.Messages.BVd();
        string answer = await PromptAsync(title, (isEmpty ? Resources.Messages.BVF() : Resources.Messages.BVe()) + Resources.Messages.BVf(), Resources.Messages.BVG(), null, Resources.Messages.BFs(), true);
        if (answer != Resources.Messages.ar())
        {
            return;
        }

        string companyKey = SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s();
        if (isEmpty)
        {
            entries = new List<LedgerEntry>();
        }
        else
        {
            // Putting the matches in a set makes the exclusion test a hash lookup for each entry
            // rather than a scan of the list.
            ExcludeSetFilter filter = new()
            {
                ExcludedItems = matches.ToHashSet(),
            };
            entries = entries.Where(filter.IsNotExcluded).ToList();
        }

        // The reduced list is passed to LoadTransactions for the current company before the view
        // refreshes.
        LoadTransactions(companyKey, entries);
        Refresh();
    }

    /// <summary>
    /// Brackets an operation with SetActive(true) and SetActive(false). The finally block always
    /// undoes the flag and refreshes the view, even on failure. Errors are logged and shown to the
    /// user rather than rethrown, because an async void method gives its caller nothing to await.
    /// </summary>
    private async void RunAsync(Func<Task> operation)
    {
        SetActive(true);
        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.BVg(), ex);
            Notify(Resources.Messages.BVH(), ex.Message, Resources.Messages.BEk());
        }
        finally
        {
            SetActive(false);
            Refresh();
            InvokeWhenReady(ShowLedgerSummary);
            RefreshNames();
        }
    }

    /// <summary>
    /// Collects distinct usable entry names, compared ordinally so names that differ only in case
    /// stay separate, and asks for confirmation. It then calls ReplaceLedgerLinks once for each
    /// name against the J() setting value. With no usable names it posts a notice and stops.
    /// </summary>
    private async void RemoveAsync(List<LedgerEntry> items)
    {
        string targetPath = SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s();
        List<string> names = items
            .Select(DelegateCache2.Instance.GetSimplifiedDescription)
            .Where(DelegateCache2.Instance.IsLongEnough)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (names.Count == 0)
        {
            Post(Resources.Messages.BVh(), Resources.Messages.BVI(), false);
            return;
        }

        string answer = await PromptAsync(Resources.Messages.BVi() + names.Count + Resources.Messages.BVJ(), Resources.Messages.BVj(), Resources.Messages.BVK(), null, Resources.Messages.BFs(), false);
        if (answer != Resources.Messages.ar())
        {
            return;
        }

        foreach (string name in names)
        {
            LedgerStore.ReplaceLedgerLinks(targetPath, name);
        }

        Notify(Resources.Messages.BER(), names.Count + Resources.Messages.BVk(), Resources.Messages.ar());
    }

    [StructLayout(LayoutKind.Auto)]
    private partial struct FileImportStateMachine
    {
        public int State;

        public AsyncTaskMethodBuilder Builder;

        public ImportPanel Owner;

        private ExportFilter Request;

        public string SavedPath;

        public bool SkipSearch;

        private ExportTaskRunner Context;

        private bool IsSamePath;

        /// <summary>
        /// There is one awaiter field for each awaited result type, so a pending await in the file
        /// import keeps its operation here while the import is suspended.
        /// </summary>
        private TaskAwaiter<bool> ExistsAwaiter;

        private TaskAwaiter<string> StringAwaiter;

        private TaskAwaiter<ImportResult> ResultAwaiter;

        private TaskAwaiter VoidAwaiter;

        private TaskAwaiter<TaskModels.TaskResult> SearchAwaiter;
    }
}
