/*
 * Keeps one company's bank statement transactions in step with the SQLite-backed stores and the
 * company currently selected in settings. Store, cache and BridgeControl callbacks, plus a
 * two-second timer, are routed onto the UI thread with BeginInvoke, and each handler first checks
 * disposal, handle state and visibility. Build loads columns and then the ledger. ReloadIfChanged
 * and RefreshLedgerView compare the stored company and the version counters captured at the last
 * load, and use them to choose between a full reload and merging new bills. ShowLedgerSummary
 * reports the latest import from the cache entry, while the search helpers match entries by text
 * or by amount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Bridge;
using Microsoft.Data.Sqlite;
using Reconciliation;
using Reporting2;
using WebHost;
using Messages = global::Resources.Messages;

namespace Reporting
{
    public sealed partial class ImportPanel : BridgeControl
    {
        private const int Slot0 = 0;
        private const int Slot1 = 1;
        private const int Slot2 = 2;
        private const int Slot3 = 3;
        private const int Slot4 = 4;
        private const int Slot5 = 5;
        private const int Slot6 = 6;
        private const int Slot7 = 7;
        private const int Slot8 = 8;

        private List<string> orderedKeys;
        private bool bankLedgerMissing;
        private bool bulkUpdating;
        private string pendingNotice;
        private int rowCounter;
        private ExtraSectionWriter activeJob;
        private int ledgerCount;
        private List<Account> extraItems;
        private bool inCollectingSection;
        private int sectionCount;
        private int lastCount;
        private int ledgerVersion;
        private int partyVersion;
        private int maxSequence;
        private bool isReady;
        private string previousSourcePath;
        private string previousDisplayName;
        private string contactInfo;
        private string reference;
        private const string LastBankLedgerSettingKey = "BankStatement_LastBankLedger";
        private const string RandomPartySettingKey = "BankStatement_RandomParty";
        private string lastCheckedKey;
        private bool cachedResult;
        private string lastPath;
        private bool hasPendingChanges;
        /// <summary>
        /// Transactions shown for activeLedger. LoadLedger replaces this list, while
        /// LoadTransactions appends to it in place; several methods compare a list with this field
        /// by reference to tell the panel's own list from another one.
        /// </summary>
        private List<LedgerEntry> entries = new List<LedgerEntry>();
        private List<string> availableColumns = new List<string>();
        private readonly List<string> tagFilters = new List<string>();
        /// <summary>
        /// Keyed case-insensitively by column name and filled by LoadColumns with normalized format
        /// strings; IsSignedColumn reads it.
        /// </summary>
        private readonly Dictionary<string, string> columnFormats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> excludedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string bankFilePath = Messages.Empty();
        private string defaultPartyName = Messages.Empty();
        private string ledgerCaption = Messages.Empty();
        private string statusText = Messages.Empty();
        private string lastSource = Messages.Empty();
        /// <summary>
        /// Read once when the panel is built, from the setting the BlI message writes. A missing
        /// setting counts as off, because only a value equal to nt makes this true.
        /// </summary>
        private bool includeHidden = (SqliteStore.GetValue(Messages.BLg()) ?? Messages.nU()) == Messages.nt();
        private int selectedRowIndex = -1;
        private bool autoSaveEnabled = true;
        private string pendingFilter = Messages.Empty();
        /// <summary>
        /// Company whose entries are loaded. It stays empty until the first LoadLedger, and
        /// ReloadIfChanged and ShowLedgerSummary do nothing while it is empty.
        /// </summary>
        private string activeLedger = Messages.Empty();
        private string lastSignature = Messages.Empty();
        /// <summary>
        /// Keyed by entry identity, so each LedgerEntry gets its text computed once, and the cached
        /// value goes away with the entry.
        /// </summary>
        private readonly ConditionalWeakTable<LedgerEntry, string> displayTextCache = new ConditionalWeakTable<LedgerEntry, string>();
        private List<(string, string)> columnPairs = new List<(string, string)>();
        private readonly Dictionary<string, string> keyCache = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// A Windows Forms timer, so its Tick runs on the UI thread every 2000 ms; the constructor
        /// starts it.
        /// </summary>
        private readonly Timer refreshTimer = new Timer { Interval = 2000 };

        public ImportPanel() : base(Messages.PanelTitle())
        {
            // Tick runs before any subscription is made, and the timer is started only after all
            // the handlers are attached.
            Tick();
            VisibleChanged += OnTimerTick;
            LedgerStore.AddChangeListener(PostUpdateRequest);
            Disposed += OnRefreshRequested;
            SubtitleCache.SubscribeFileReady(PostStatusMessage);
            Disposed += OnConnected;
            SubtitleCache.SubscribeEntryStored(ScheduleLedgerLoad);
            Disposed += OnDisconnected;
            BridgeControl.AddActiveChanged(OnRefreshTick);
            Disposed += OnSettingsChanged;
            refreshTimer.Tick += OnPeriodicCheck;
            refreshTimer.Start();
            Disposed += OnFormClosed;
        }

        /// <summary>
        /// Periodic check for outside changes. It returns early while the panel is disposed,
        /// detached, hidden, blocked by an active BridgeControl, or has nothing loaded. A non-empty
        /// stored company that differs from activeLedger hands off to ReloadIfNameChanged, which
        /// calls Tick. An empty stored company falls through to the version checks instead. A bill
        /// view refresh happens only when the party count or the store's change count moved. The
        /// summary is shown on every pass that gets this far, and errors are logged, not rethrown.
        /// </summary>
        private void ReloadIfChanged()
        {
            if (IsDisposed || BridgeControl.IsAnyActive() || Parent == null || !Visible || string.IsNullOrEmpty(activeLedger))
                return;

            try
            {
                string company = SqliteStore.GetValue(Messages.J()) ?? Messages.Empty();
                if (company.Length > 0 && !string.Equals(company, activeLedger, StringComparison.Ordinal))
                {
                    ReloadIfNameChanged();
                    return;
                }
                if (IsPartyChanged(company) || LedgerStore.GetChangeCount(company) != ledgerVersion)
                    RefreshLedgerView();
                ShowLedgerSummary();
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.ReloadErrorLog(), ex);
            }
        }

        /// <summary>
        /// The same checks are repeated in InvokeWhenReady; RefreshIfNeeded is queued, not run
        /// inline.
        /// </summary>
        private void OnRefreshTick()
        {
            if (BridgeControl.IsAnyActive() || IsDisposed || !IsHandleCreated)
                return;
            InvokeWhenReady(RefreshIfNeeded);
        }

        /// <summary>
        /// The FormRefresher carries this panel and the key into the queued call. The empty catch
        /// drops a failed BeginInvoke, for example when the handle goes away between the check and
        /// the call.
        /// </summary>
        private void PostStatusMessage(string key)
        {
            var refresher = new FormRefresher();
            refresher.Owner = this;
            refresher.Key = key;
            try
            {
                if (IsDisposed || !IsHandleCreated)
                    return;
                BeginInvoke(new Action(refresher.RefreshIfChanged));
            }
            catch
            {
            }
        }

        /// <summary>
        /// True only for the loaded company when the cache count differs from partyVersion taken in
        /// LoadLedger. For example, partyVersion 3 and a cached count of 4 give true, and any other
        /// company gives false.
        /// </summary>
        private bool IsPartyChanged(string company)
        {
            return string.Equals(company, activeLedger, StringComparison.Ordinal)
                && SubtitleCache.GetCachedCount(company) != partyVersion;
        }

        /// <summary>
        /// Compares ordinally, with a missing setting read as empty. It returns true after calling
        /// Tick when the stored company differs.
        /// </summary>
        private bool ReloadIfNameChanged()
        {
            if (string.Equals(SqliteStore.GetValue(Messages.J()) ?? Messages.Empty(), activeLedger, StringComparison.Ordinal))
                return false;
            Tick();
            return true;
        }

        /// <summary>
        /// Returns true only when the given ledger, activeLedger and the stored company are all the
        /// same. Otherwise the previous name is read before Tick runs, and an empty activeLedger is
        /// shown as the unnamed-company text. A warning is raised and false is returned.
        /// </summary>
        private bool ShowPartyMismatch(string ledger)
        {
            string company = SqliteStore.GetValue(Messages.J()) ?? Messages.Empty();
            if (string.Equals(ledger, activeLedger, StringComparison.Ordinal) && string.Equals(ledger, company, StringComparison.Ordinal))
                return true;

            string previous = string.IsNullOrEmpty(activeLedger) ? Messages.UnnamedCompany() : activeLedger;
            Tick();
            string title = Messages.CompanyMismatchTitle();
            string message = Messages.CompanyMismatchIntro() + previous
                + Messages.CompanyMismatchSelected() + company
                + Messages.CompanyMismatchLineEnd()
                + Messages.CompanyMismatchAdvice() + company
                + Messages.CompanyMismatchClose();
            Notify(title, message, Messages.WarningKind());
            return false;
        }

        /// <summary>
        /// Does nothing once the stored company differs from activeLedger, because ReloadIfChanged
        /// deals with that case. A party change forces a full LoadLedger. Otherwise the change
        /// count is read before the bills are loaded, so a change made during the load leaves
        /// ledgerVersion behind and is seen on the next pass. New bills are merged only when some
        /// bill passes IsAboveThreshold, but ledgerVersion is updated either way.
        /// </summary>
        private void RefreshLedgerView()
        {
            try
            {
                string company = SqliteStore.GetValue(Messages.J()) ?? Messages.Empty();
                if (company != activeLedger)
                    return;
                if (IsPartyChanged(company))
                {
                    LoadLedger();
                    base.Refresh();
                    return;
                }
                int version = LedgerStore.GetChangeCount(company);
                if (LedgerStore.LoadBills(company).Any(IsAboveThreshold))
                {
                    LoadTransactions(company, entries);
                    base.Refresh();
                }
                ledgerVersion = version;
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.RefreshErrorLog(), ex);
            }
        }

        /// <summary>
        /// Same marshalling pattern as PostStatusMessage. ContextHolder carries the ledger name
        /// into the queued Run, and a failed BeginInvoke is ignored.
        /// </summary>
        private void PostUpdateRequest(string ledger)
        {
            var holder = new ContextHolder();
            holder.Owner = this;
            holder.Key = ledger;
            try
            {
                if (IsDisposed || !IsHandleCreated)
                    return;
                BeginInvoke(new Action(holder.Run));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resets to 0 first, so an empty list leaves maxSequence at 0. Sequences 4, 9 and 2 give
        /// 9.
        /// </summary>
        private void JoinPreview(IEnumerable<LedgerEntry> items)
        {
            maxSequence = 0;
            foreach (LedgerEntry item in items)
            {
                if (item.Sequence() > maxSequence)
                    maxSequence = item.Sequence();
            }
        }

        /// <summary>
        /// Merges bills from the store into target. After a party change it skips the merge and
        /// does a full reload, but only when target is the panel's own list and the ledger is still
        /// the current company. Otherwise the ids already in target go into filter.knownIds, and
        /// only bills that pass filter.Matches are appended. SaveEntries and JoinPreview run even
        /// if loading failed. The default party name is refreshed only when new rows reached the
        /// panel's own list.
        /// </summary>
        private void LoadTransactions(string ledger, List<LedgerEntry> target)
        {
            var filter = new IdFilter();
            filter.owner = this;
            if (IsPartyChanged(ledger))
            {
                if (target == entries
                    && string.Equals(ledger, SqliteStore.GetValue(Messages.J()) ?? Messages.Empty(), StringComparison.Ordinal))
                {
                    LoadLedger();
                    base.Refresh();
                }
                return;
            }

            int added = 0;
            try
            {
                filter.knownIds = new HashSet<int>(target.Select(DelegateCache2.Instance.GetSequence));
                List<LedgerEntry> fresh = LedgerStore.LoadBills(ledger).Where(filter.Matches).ToList();
                target.AddRange(fresh);
                added = fresh.Count;
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.LoadTransactionsErrorLog(), ex);
            }
            LedgerStore.SaveBills(ledger, target);
            JoinPreview(target);
            if (added > 0 && target == entries)
                SavePartyName(ledger);
        }

        /// <summary>
        /// ShowLedgerSummary returns early until isReady is set here. The summary is queued, not
        /// shown inline.
        /// </summary>
        protected override void OnConnected()
        {
            lastSignature = Messages.Empty();
            isReady = true;
            InvokeWhenReady(ShowLedgerSummary);
        }

        /// <summary>
        /// Queues the action to run later on the UI thread. When the panel is disposed or has no
        /// handle, the action is dropped without notice, and so is any exception from BeginInvoke.
        /// </summary>
        private void InvokeWhenReady(Action action)
        {
            try
            {
                if (!IsDisposed && IsHandleCreated)
                    BeginInvoke(action);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reports the import result from the cache entry taken for activeLedger; with no entry
        /// nothing is shown. bankFilePath is updated only when the entry's Title names an existing
        /// file. The header joins Language with Edition only when Edition is not blank. Three cases
        /// are checked in order: a persistent entry with an existing file gives the summary, a
        /// complete entry gives a failure report, and otherwise only non-empty Messages give a
        /// warnings report.
        /// </summary>
        private void ShowLedgerSummary()
        {
            if (IsDisposed || !isReady || BridgeControl.IsAnyActive() || string.IsNullOrEmpty(activeLedger))
                return;

            SubtitleCache.CacheEntry entry = SubtitleCache.TakeCacheEntry(activeLedger);
            if (entry == null)
                return;

            bool fileExists = !string.IsNullOrEmpty(entry.Title) && File.Exists(entry.Title);
            if (fileExists)
            {
                bankFilePath = entry.Title;
                base.Refresh();
            }

            string header = Messages.SummaryHeaderPrefix() + entry.Language
                + (string.IsNullOrWhiteSpace(entry.Edition) ? Messages.Empty() : Messages.SummaryEditionSeparator() + entry.Edition)
                + Messages.SummaryHeaderSuffix();

            if (entry.IsPersistent && fileExists)
            {
                List<SubtitleCache.CacheEntry> all = SubtitleCache.GetEntries(activeLedger);
                // The first of all cached entries is applied, and the taken entry is used only
                // when the list is empty. With more than one file, the count and the first file's
                // language are added to the header.
                ApplyAndRefresh(all.FirstOrDefault() ?? entry);
                if (all.Count > 1)
                    header += all.Count + Messages.MultipleFilesPrefix() + all[0].Language + Messages.MultipleFilesSuffix();

                int pending = entries.Count(DelegateCache2.Instance.IsValidPending);
                string pendingText = pending <= 0
                    ? Messages.Empty()
                    : Messages.PendingCountPrefix() + pending + Messages.PendingCountSuffix() + Messages.PendingHint();
                // Notes are shown only when Messages is non-empty, so Notes by themselves never
                // appear. Pending rows or notes switch the kind to attention. For example, 2
                // pending rows and no messages give the pending title with the attention kind.
                string notes = entry.Messages.Count > 0
                    ? Messages.LineBreak() + string.Join(Messages.LineBreak(), entry.Messages.Concat(entry.Notes))
                    : Messages.Empty();
                Notify(pendingText.Length > 0 ? Messages.SummaryPendingTitle() : Messages.SummaryReadyTitle(),
                    header + (pendingText.Length > 0 ? Messages.SummaryPendingNote() : Messages.Empty())
                        + Messages.SummaryBodySeparator() + pendingText + notes,
                    pendingText.Length > 0 || notes.Length > 0 ? Messages.AttentionKind() : Messages.SuccessKind());
                return;
            }

            if (entry.IsComplete)
            {
                // A non-blank Error is used as it is. Otherwise the generic failure text is used,
                // with a PDF hint when Title is a PDF file. A whitespace-only Error still counts
                // as non-null in the kind label below, where origin is passed as null and the flag
                // as true.
                string error = !string.IsNullOrWhiteSpace(entry.Error)
                    ? entry.Error
                    : Messages.LoadFailedText() + (Reconciler.IsPdfFile(entry.Title ?? Messages.Empty()) ? Messages.PdfFailureHint() : Messages.Empty());
                if (entry.HasFile && fileExists)
                {
                    RunOperation(Messages.LoadFailedTitle(), header + error, false, entry.Title, entry.LanguageName,
                        TableCache.GetKindLabel(entry.Error != null ? null : entry.Origin, entry.Error != null), true);
                    return;
                }
                Notify(Messages.LoadFailedTitle(), header + error, Messages.WarningKind());
                return;
            }

            if (entry.Messages.Count > 0)
            {
                // Unlike the summary, no separator is placed between the header and the joined
                // messages. The operation path is used only when Origin is set and the file
                // exists.
                string text = header + string.Join(Messages.LineBreak(), entry.Messages.Concat(entry.Notes));
                if (entry.Origin != null && entry.HasFile && fileExists)
                {
                    RunOperation(Messages.LoadWarningsTitle(), text, true, entry.Title, entry.LanguageName,
                        TableCache.GetKindLabel(entry.Origin, false), false);
                    return;
                }
                Notify(Messages.LoadWarningsTitle(), text, Messages.AttentionKind());
            }
        }

        private void ApplyAndRefresh(SubtitleCache.CacheEntry entry)
        {
            ApplyLedgerInfo(entry);
            base.Refresh();
        }

        /// <summary>
        /// The stored path is trimmed before its existence is checked. When no file is found, the
        /// first cache entry for activeLedger is applied; a null activeLedger is read as empty.
        /// </summary>
        private void LoadBankFileIfMissing()
        {
            if (!string.IsNullOrWhiteSpace(bankFilePath) && File.Exists(bankFilePath.Trim()))
                return;
            SubtitleCache.CacheEntry entry = SubtitleCache.GetFirstEntry(activeLedger ?? Messages.Empty());
            if (entry != null)
                ApplyLedgerInfo(entry);
        }

        /// <summary>
        /// previousDisplayName keeps its old value only when the entry has no LanguageName and its
        /// Title matches the previous path, ignoring case. For example, previous path a.csv with
        /// name X and a new entry titled A.CSV without a name keeps X, while a different title
        /// clears it to null. A blank Edition gives a null contactInfo.
        /// </summary>
        private void ApplyLedgerInfo(SubtitleCache.CacheEntry entry)
        {
            bankFilePath = entry.Title;
            previousDisplayName = entry.LanguageName
                ?? (string.Equals(entry.Title, previousSourcePath, StringComparison.OrdinalIgnoreCase) ? previousDisplayName : null);
            previousSourcePath = entry.Title;
            contactInfo = string.IsNullOrWhiteSpace(entry.Edition) ? null : entry.Edition.Trim();
            reference = entry.Id;
        }

        /// <summary>
        /// ActivateGuard carries the name and this panel into the queued Run.
        /// </summary>
        private void ScheduleLedgerLoad(string name)
        {
            var guard = new ActivateGuard();
            guard.name = name;
            guard.owner = this;
            InvokeWhenReady(guard.Run);
        }

        /// <summary>
        /// When the selected company has changed, the old company's entries are merged and saved
        /// first, because LoadTransactions always ends with SaveEntries for the ledger it was
        /// given. Failures are only logged so the switch still goes ahead. LoadColumns must run
        /// before LoadLedger, because it sets defaultPartyName, which SavePartyName compares
        /// against. The summary and config sync are queued so they run after Build returns.
        /// </summary>
        protected override void Build()
        {
            string company = SqliteStore.GetValue(Messages.J()) ?? Messages.Empty();
            if (!string.IsNullOrEmpty(activeLedger) && activeLedger != company)
            {
                try
                {
                    if (entries.Count > 0)
                        LoadTransactions(activeLedger, entries);
                }
                catch (Exception ex)
                {
                    PageFetcher.LogError(Messages.SaveBeforeSwitchErrorLog(), ex);
                }
            }
            pendingFilter = Messages.Empty();
            activeJob = null;
            extraItems = null;
            inCollectingSection = false;
            keyCache.Clear();
            LoadColumns();
            LoadLedger();
            InvokeWhenReady(ShowLedgerSummary);
            InvokeWhenReady(SyncConfigSelection);
        }

        private void LoadColumns()
        {
            string company = SqliteStore.GetValue(Messages.J()) ?? Messages.Empty();
            availableColumns = LedgerStore.LoadSecondaryNames(company);
            List<string> tags = LedgerStore.LoadAlternateNames(company);
            columnFormats.Clear();
            excludedNames.Clear();
            // A later column with the same name, ignoring case, overwrites the earlier format.
            // Columns with blank names are skipped entirely.
            foreach (ColumnDefinition column in LedgerStore.LoadLedgerDetails(company))
            {
                if (!string.IsNullOrWhiteSpace(column.Name()))
                {
                    columnFormats[column.Name()] = ColumnFormatter.Normalize(column.Format() ?? Messages.Empty());
                    if (column.IsExcluded())
                        excludedNames.Add(column.Name());
                }
            }

            // Fallback read straight from SQLite when the store returns no secondary names. The
            // company is passed as a parameter, and any failure is swallowed, leaving the list
            // empty.
            if (availableColumns.Count == 0)
            {
                try
                {
                    using (SqliteConnection connection = SqliteStore.OpenConnection())
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = Messages.ColumnNamesQuery();
                        command.Parameters.AddWithValue(Messages.CompanyParameter(), company);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string name = reader[Messages.ColumnNameField()]?.ToString() ?? Messages.Empty();
                                if (!string.IsNullOrWhiteSpace(name))
                                    availableColumns.Add(name);
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // Stored alternate names take priority, and only when there are none are columns
            // passing IsTagColumn used as tag filters.
            tagFilters.Clear();
            if (tags.Count > 0)
                tagFilters.AddRange(tags);
            else
                tagFilters.AddRange(availableColumns.Where(DelegateCache2.Instance.ContainsKeyword));

            string group = LedgerStore.GetLedgerGroup(company);
            // A blank ledger group marks the bank ledger as missing and picks the no-ledger
            // caption.
            bankLedgerMissing = string.IsNullOrWhiteSpace(group);
            ledgerCaption = bankLedgerMissing ? Messages.NoBankLedgerCaption() : Messages.BankLedgerCaptionPrefix() + group;
            defaultPartyName = ReadDefaultPartyName(company);
        }

        private void LoadLedger()
        {
            // The party count and change count are read before the bills are loaded, so anything
            // that changes during the load no longer equals the captured versions and is picked up
            // on the next check. New bills are persisted before the list becomes the panel's
            // entries. In the shown code this is the only place activeLedger is set.
            string company = SqliteStore.GetValue(Messages.J()) ?? Messages.Empty();
            int partyCount = SubtitleCache.GetCachedCount(company);
            int changes = LedgerStore.GetChangeCount(company);
            List<LedgerEntry> loaded = LedgerStore.LoadBills(company);
            PersistTransactions(company, loaded);
            entries = loaded;
            activeLedger = company;
            partyVersion = partyCount;
            ledgerVersion = changes;
            JoinPreview(loaded);
            SavePartyName(company);
        }

        /// <summary>
        /// Only the panel's entries are read; company serves only to build the setting key. The
        /// default changes only when exactly one distinct name exists, ignoring case, and it
        /// differs from the current default. For example, X and x count as one name and are stored,
        /// while two different names change nothing. The in-memory default is updated even if the
        /// setting write fails.
        /// </summary>
        private void SavePartyName(string company)
        {
            List<string> names = entries
                .Where(DelegateCache2.Instance.HasTextAndIncluded)
                .Select(DelegateCache2.Instance.GetTrimmedText)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (names.Count != 1 || string.Equals(names[0], defaultPartyName.Trim(), StringComparison.OrdinalIgnoreCase))
                return;

            defaultPartyName = names[0];
            try
            {
                SqliteStore.SetValue(BuildLedgerSettingKey(company), defaultPartyName);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only savable entries that pass the recorded-key filter are written, keys before pages.
        /// Empty sets stop early, and every failure is logged instead of thrown.
        /// </summary>
        private static void PersistTransactions(string company, List<LedgerEntry> items)
        {
            try
            {
                var filter = new ExcludeNamesFilter();
                List<LedgerEntry> candidates = items.Where(DelegateCache2.Instance.IsAssignable).ToList();
                if (candidates.Count == 0)
                    return;

                filter.excludedNames = LedgerStore.LoadRecordedKeys(company);
                List<LedgerEntry> fresh = candidates.Where(filter.Matches).ToList();
                if (fresh.Count == 0)
                    return;

                LedgerStore.SaveBillKeys(company, fresh);
                PageStore.SavePages(company, fresh);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.PersistErrorLog(), ex);
            }
        }

        private static string BuildLedgerSettingKey(string company)
        {
            return Messages.LedgerSettingKeyPrefix() + company;
        }

        private static string BuildPairKey(string first, string second)
        {
            return Messages.PairKeyPrefix() + first + Messages.PairKeySeparator() + second;
        }

        private static string BuildPartySettingKey(string company)
        {
            return Messages.PartySettingKeyPrefix() + company;
        }

        /// <summary>
        /// Single-entry cache keyed by company, with null read as empty. A stored on or off value
        /// decides the result. Any other value, including a missing one, falls back to checking
        /// whether any ledger master has rules, and an exception there leaves false. The computed
        /// result stays cached until the company changes or SetAutoMatch runs.
        /// </summary>
        private bool HasMatchingRules(string company)
        {
            if (company == null)
                company = Messages.Empty();
            if (lastCheckedKey == company)
                return cachedResult;

            string stored = SqliteStore.GetValue(BuildPartySettingKey(company));
            bool result = stored == Messages.SettingOn();
            if (stored != Messages.SettingOn() && stored != Messages.SettingOff())
            {
                try
                {
                    result = LedgerStore.LoadLedgerMasters(company).Any(DelegateCache2.Instance.IsAccountFlagged);
                }
                catch (Exception ex)
                {
                    PageFetcher.LogError(Messages.RulesCheckErrorLog(), ex);
                }
            }
            lastCheckedKey = company;
            return cachedResult = result;
        }

        /// <summary>
        /// Stores the flag and updates the cache, so HasMatchingRules does not read the setting
        /// again. Turning it off clears weak matches on entries that are not split and have no
        /// excluded marker, then saves them through LoadTransactions. For example, 3 cleared
        /// entries give the cleared status with 3.
        /// </summary>
        private void SetAutoMatch(bool enabled)
        {
            string company = SqliteStore.GetValue(Messages.J()) ?? Messages.Empty();
            SqliteStore.SetValue(BuildPartySettingKey(company), enabled ? Messages.SettingOn() : Messages.SettingOff());
            lastCheckedKey = company;
            cachedResult = enabled;
            if (enabled)
            {
                statusText = Messages.AutoMatchOnStatus();
                return;
            }

            int cleared = 0;
            foreach (LedgerEntry entry in entries)
            {
                if (!entry.IsSplit
                    && !IsExcludedKey(entry.Marker() ?? Messages.Empty())
                    && Reconciler.IsWeakMatch(entry))
                {
                    entry.SetMatchedLedger(Messages.Empty());
                    entry.SetMatchScore(0d);
                    cleared++;
                }
            }
            if (cleared > 0)
                LoadTransactions(company, entries);

            statusText = cleared <= 0
                ? Messages.AutoMatchOffStatus()
                : Messages.ClearedMatchesPrefix() + cleared + Messages.ClearedMatchesSuffix();
        }

        /// <summary>
        /// The per-company value wins when it is not blank, then the global default, then empty.
        /// </summary>
        private static string ReadDefaultPartyName(string company)
        {
            string stored = SqliteStore.GetValue(BuildLedgerSettingKey(company));
            if (!string.IsNullOrWhiteSpace(stored))
                return stored;
            return SqliteStore.GetValue(Messages.DefaultPartyKey()) ?? Messages.Empty();
        }

        private string GetDisplayText(LedgerEntry entry)
        {
            // NextRowNumber runs only the first time an entry is seen, so an entry's text stays
            // the same for its lifetime.
            return displayTextCache.GetValue(entry, NextRowNumber);
        }

        /// <summary>
        /// Returns the first entry that FindClosure accepts for the value, or null when none does.
        /// </summary>
        private LedgerEntry FindTransaction(string value)
        {
            var finder = new FindClosure();
            finder.owner = this;
            finder.expectedValue = value;
            return entries.FirstOrDefault(finder.Matches);
        }

        private List<LedgerEntry> FindTransactionsByKeys(string keys)
        {
            var matcher = new AllowedValueMatcher();
            matcher.owner = this;
            // Pieces are split on commas with empty pieces dropped but not trimmed, so an input of
            // a, b holds the item with its leading space. A null input gives an empty set.
            matcher.allowedValues = new HashSet<string>((keys ?? Messages.Empty()).Split(',', StringSplitOptions.RemoveEmptyEntries));
            return entries.Where(matcher.Matches).ToList();
        }

        private static bool IsExcludedKey(string key)
        {
            return key == Messages.HistorySignature() || key == Messages.NonBankSignature();
        }

        /// <summary>
        /// A split entry shows the first two allocation names plus the count of the rest. For
        /// example, 5 allocations give two names and a count of 3. A non-split entry with no ledger
        /// name gives an empty label.
        /// </summary>
        private static string GetTransactionLabel(LedgerEntry entry)
        {
            string label;
            if (!entry.IsSplit)
            {
                label = entry.LedgerName();
                if (label == null)
                    return Messages.Empty();
            }
            else
            {
                string prefix = Messages.SplitLabelPrefix();
                string names = string.Join(Messages.ListSeparator(), entry.Allocations.Take(2).Select(DelegateCache2.Instance.GetAuthorName));
                string more = entry.Allocations.Count <= 2
                    ? Messages.Empty()
                    : Messages.MoreCountPrefix() + (entry.Allocations.Count - 2);
                label = prefix + names + more;
            }
            return label;
        }

        /// <summary>
        /// While includeHidden is false, entries with an excluded marker never match. A blank search
        /// matches everything else. Otherwise the description or the label is checked by text, and
        /// then, if the search parses as an amount, the debit or credit is checked.
        /// </summary>
        private bool MatchesSearch(LedgerEntry entry)
        {
            string marker = entry.Marker() ?? Messages.Empty();
            if (!includeHidden && IsExcludedKey(marker))
                return false;

            string search = lastSource.Trim();
            if (search.Length == 0)
                return true;

            double amount;
            bool exact;
            return TextMatcher.IsMatch(entry.Description ?? Messages.Empty(), search)
                || TextMatcher.IsMatch(GetTransactionLabel(entry), search)
                || TryParseAmount(search, out amount, out exact)
                    && (AmountsMatch(entry.DebitAmount, amount, exact) || AmountsMatch(entry.CreditAmount, amount, exact));
        }

        /// <summary>
        /// Currency text, trailing text, separators and spacers are removed before the pattern
        /// check. The whole cleaned text, not just the match, is parsed with the invariant culture.
        /// exact follows whether group 2 took part in the match. Zero and negative amounts return
        /// false.
        /// </summary>
        internal static bool TryParseAmount(string input, out double amount, out bool exact)
        {
            amount = 0d;
            exact = false;
            string text = (input ?? Messages.Empty()).Trim();
            text = Regex.Replace(text, Messages.CurrencyPattern(), Messages.Empty(), RegexOptions.IgnoreCase);
            text = Regex.Replace(text, Messages.TrailingTextPattern(), Messages.Empty());
            text = text.Replace(Messages.AmountSeparator(), Messages.Empty()).Replace(Messages.AmountSpacer(), Messages.Empty());
            Match match = Regex.Match(text, Messages.AmountPattern());
            if (!match.Success)
                return false;
            exact = match.Groups[2].Success;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out amount) && amount > 0d;
        }

        /// <summary>
        /// Non-positive values never match. Without exact, only the whole-number parts are
        /// compared, and the tiny offset lifts values a hair below an integer. For example, 250.75
        /// matches 250. With exact, the difference must be under 0.005, so 250.749 matches 250.75.
        /// </summary>
        internal static bool AmountsMatch(double value, double target, bool exact)
        {
            if (value <= 0d)
                return false;
            if (!exact)
                return Math.Floor(value + 1e-06) == Math.Floor(target);
            return Math.Abs(value - target) < 0.005;
        }

        /// <summary>
        /// True only for an entry that has a suggestion but no ledger, is not split, and has no
        /// excluded marker.
        /// </summary>
        private static bool NeedsAssignment(LedgerEntry entry)
        {
            if (!string.IsNullOrWhiteSpace(entry.SuggestedLedger()) && !entry.IsSplit && string.IsNullOrWhiteSpace(entry.LedgerName()))
                return !IsExcludedKey(entry.Marker() ?? Messages.Empty());
            return false;
        }

        /// <summary>
        /// A null entry or reference is treated as empty; the comparison is ordinal, so case
        /// matters.
        /// </summary>
        private static bool HasFirstPrefix(LedgerEntry entry)
        {
            return (entry?.Reference ?? Messages.Empty()).StartsWith(Messages.FirstPrefix(), StringComparison.Ordinal);
        }

        private static bool HasSecondPrefix(LedgerEntry entry)
        {
            return (entry?.Reference ?? Messages.Empty()).StartsWith(Messages.SecondPrefix(), StringComparison.Ordinal);
        }

        private static bool HasThirdPrefix(LedgerEntry entry)
        {
            return (entry?.Reference ?? Messages.Empty()).StartsWith(Messages.ThirdPrefix(), StringComparison.Ordinal);
        }

        private static bool HasFourthPrefix(LedgerEntry entry)
        {
            return (entry?.Reference ?? Messages.Empty()).StartsWith(Messages.FourthPrefix(), StringComparison.Ordinal);
        }

        /// <summary>
        /// An unknown or blank column is never signed. The stored format is lowercased before
        /// either marker is looked for.
        /// </summary>
        private bool IsSignedColumn(string column)
        {
            string format;
            if (string.IsNullOrWhiteSpace(column) || !columnFormats.TryGetValue(column, out format))
                return false;
            format = (format ?? Messages.Empty()).ToLowerInvariant();
            return format.Contains(Messages.SignedMarkerA()) || format.Contains(Messages.SignedMarkerB());
        }

        /// <summary>
        /// With a blank default party name every column is returned. Otherwise the filter is lazy
        /// but uses the name trimmed at call time.
        /// </summary>
        private IEnumerable<string> GetFilteredColumns()
        {
            var closure = new ColumnClosure();
            closure.name = defaultPartyName.Trim();
            if (closure.name.Length != 0)
                return availableColumns.Where(closure.IsDifferentName);
            return availableColumns;
        }
    }
}
