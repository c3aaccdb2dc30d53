/*
 * Runs one reconciliation pass for a party over the loaded ledger entries, from party and path
 * checks through posting and the final notice. A ReconciliationState carries the path, party name,
 * items, first-entry range and candidate list through every step, and DateRangeContext,
 * EntryCallbackState and AccountLookupState borrow it. A statement report is loaded for the date
 * span, then unmatched, doubtful and already-recorded entries are each put to the user before the
 * balance checks. Each prompt can end the pass early, and the remaining candidates are posted by a
 * background job whose counters are written back into the state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Bridge;
using Reconciliation;
using Reporting2;
using WebHost;
using Messages = Resources.Messages;

namespace Reporting;

public sealed partial class ImportPanel : BridgeControl
{
    private async Task ProcessEntries()
    {
        ReconciliationState state = new ReconciliationState();
        state.Host = this;
        // The store value wins, and Messages.s() is used only when it returns null.
        state.Path = SqliteStore.GetValue(Messages.J()) ?? Messages.s();
        if (!ShowPartyMismatch(state.Path))
        {
            return;
        }
        // The party name is trimmed first, so a name of only spaces counts as blank and stops the
        // pass.
        state.Name = defaultPartyName.Trim();
        if (string.IsNullOrWhiteSpace(state.Name))
        {
            Notify(Messages.BvJ(), Messages.Bvj(), Messages.BdP());
            return;
        }
        state.Items = entries;
        // Every entry is stamped with the party name before transactions load, so later matching
        // and persisted rows all refer to one party.
        foreach (LedgerEntry entry in state.Items)
        {
            entry.PartyName = state.Name;
        }
        LoadTransactions(state.Path, state.Items);
        // Range is a (value, date) pair taken from the first entry; Item1 feeds the balance
        // arithmetic and Item2 the date comparisons.
        state.Range = Reconciler.GetFirstEntryValue(state.Items);
        (double, DateTime)? cachedAt = !state.Items.Any(DelegateCache2.Instance.IsOutOfRange) ? state.Range : null;
        List<LedgerEntry> pending = Reconciler.FilterEligible(state.Items);
        List<LedgerEntry> selected = state.Items.Where(DelegateCache2.Instance.IsCandidate).ToList();
        // Date keys of selected and pending entries are sorted ordinally, so the first and last
        // give the span to load; this matches date order only when keys share one fixed-width
        // layout.
        List<string> names = selected.Concat(pending)
            .Select(DelegateCache2.Instance.GetReferenceOrEmpty)
            .Where(DelegateCache2.Instance.MatchesReferencePattern)
            .OrderBy(DelegateCache2.Instance.Same, StringComparer.Ordinal)
            .ToList();
        ProgressReport report = null;
        string label = null;
        if (names.Count > 0)
        {
            DateRangeContext rangeContext = new DateRangeContext();
            rangeContext.Loader = state;
            rangeContext.From = DateTime.ParseExact(names[0], Messages.BU(), CultureInfo.InvariantCulture);
            // If the first entry's date falls before the earliest key, the span is widened back to
            // it so the report also covers that date.
            if (rangeContext.Loader.Range.HasValue && rangeContext.Loader.Range.Value.Item2 < rangeContext.From)
            {
                rangeContext.From = rangeContext.Loader.Range.Value.Item2;
            }
            rangeContext.To = DateTime.ParseExact(names[names.Count - 1], Messages.BU(), CultureInfo.InvariantCulture);
            rangeContext.TimeText = rangeContext.Loader.Items
                .Select(DelegateCache2.Instance.GetReferenceText)
                .Where(DelegateCache2.Instance.IsReferenceMatch)
                .DefaultIfEmpty(Messages.s())
                .Max(StringComparer.Ordinal);
            // Time filtering applies only when no entry is selected.
            rangeContext.HasTime = selected.Count == 0;
            TaskModels.TaskResult loadResult = await StartJobAsync(Messages.BvK(), 0, rangeContext.RunRangeLoad);
            // A cancelled load ends the whole pass, while a failure keeps going with report null
            // and the error kept in label for a later prompt.
            if (loadResult.IsCancelled)
            {
                return;
            }
            if (!loadResult.HasFailed && loadResult.Value is ProgressReport loaded)
            {
                report = loaded;
            }
            else
            {
                label = loadResult.ErrorMessage ?? Messages.s();
            }
        }

        if (report != null && pending.Count > 0)
        {
            // Unmatched entries are looked up only when a report loaded and there are pending
            // entries to compare.
            List<LedgerEntry> skipped = Reconciler.FindUnmatched(state.Items, state.Name, report.Records);
            if (skipped.Count > 0)
            {
                string preview = string.Join(Messages.FQ(), skipped.Take(8).Select(DelegateCache2.Instance.FormatEntryRow));
                // At most eight labels are listed plus a count of the rest; with 11 skipped
                // entries, 8 are shown and 3 is appended.
                string more = skipped.Count <= 8 ? Messages.s() : $"{Messages.Bup()}{skipped.Count - 8}{Messages.JH()}";
                string shown = preview + more;
                string answer = await PromptAsync(Messages.Bvk(), $"{skipped.Count}{Messages.BvL()}{state.Name}{Messages.Bvl()}{shown}{Messages.atw()}" + Messages.BvM(), Messages.Bvm(), Messages.BvN(), Messages.BFs(), false);
                // The Messages.aEA() answer stops the pass, the Messages.ar() answer rewrites the
                // entries, and any other answer only annotates them.
                if (answer == Messages.aEA())
                {
                    return;
                }
                if (answer == Messages.ar())
                {
                    // Each entry gets the new status, which is saved by id; bill identities and
                    // aliases are then stored for the whole group.
                    foreach (LedgerEntry entry in skipped)
                    {
                        entry.Status = Messages.Bw();
                        entry.Note = Messages.s();
                        LedgerStore.SaveIndexedSetting(entry.Id, Messages.Bw(), Messages.s());
                    }
                    LedgerStore.SaveBillIdentities(state.Path, skipped);
                    PageStore.SaveAliases(state.Path, skipped);
                }
                else
                {
                    foreach (LedgerEntry entry in skipped)
                    {
                        // Status is left unchanged and only the note is replaced and saved.
                        entry.Note = Messages.BIE();
                        LedgerStore.SaveIndexedSetting(entry.Id, entry.Status, entry.Note);
                    }
                }
                Refresh();
            }
        }

        // Doubtful candidates are taken out and put to the user as one group.
        state.Candidates = Reconciler.GroupAndChain(state.Items).Where(DelegateCache2.Instance.IsCandidate).ToList();
        List<LedgerEntry> items = state.Candidates.Where(DelegateCache2.Instance.IsErrorStatus).ToList();
        if (items.Count > 0)
        {
            state.Candidates = state.Candidates.Except(items).ToList();
            // The second button is offered only when non-doubtful candidates remain, since
            // otherwise there would be nothing to proceed with.
            string choice = await PromptAsync(Messages.Bvn(), $"{items.Count}{Messages.BvO()}" + Messages.Bvo(), Messages.BvP(), state.Candidates.Count > 0 ? Messages.Bvp() : null, Messages.BvQ(), true);
            if (choice == Messages.aEA())
            {
                return;
            }
            if (choice == Messages.ar())
            {
                // Accepting puts the doubtful entries back and regroups the full set, so chaining
                // sees all of them together.
                state.Candidates = Reconciler.GroupAndChain(state.Candidates.Concat(items)).ToList();
            }
            else if (state.Candidates.Count == 0)
            {
                return;
            }
        }

        if (state.Candidates.Count == 0)
        {
            // An empty candidate list reports success only when every item is settled; otherwise a
            // different notice is shown.
            if (state.Items.Count > 0 && state.Items.All(DelegateCache2.Instance.IsPrimaryOrSecondaryKind))
            {
                StringBuilder message = new StringBuilder(Messages.Bvq());
                bool warn = false;
                double? closing = report?.ClosingBalance;
                // A known closing balance takes precedence and checks the whole statement; without
                // it, only the opening balance is compared with the first entry.
                if (closing.HasValue)
                {
                    (string note, bool mismatch) = Reconciler.BuildStatementCheck(state.Items, state.Name, closing.GetValueOrDefault(), state.Range, report.OpeningBalance);
                    if (note != null)
                    {
                        message.Append(Messages.atw() + note);
                    }
                    warn = mismatch;
                }
                else if (state.Range.HasValue)
                {
                    double? opening = report?.OpeningBalance;
                    if (opening.HasValue)
                    {
                        string difference = Reconciler.DescribeDifference(state.Range.Value.Item1, state.Range.Value.Item2, state.Name, opening.GetValueOrDefault());
                        if (difference != null)
                        {
                            message.Append(Messages.atw() + difference);
                            warn = true;
                        }
                    }
                }
                // The notice kind follows warn, so any reported mismatch raises the Messages.BdP()
                // kind.
                Notify(Messages.BvR(), message.ToString(), warn ? Messages.BdP() : Messages.ar());
            }
            else
            {
                Notify(Messages.BvR(), Messages.Bvr(), Messages.BdP());
            }
            return;
        }

        List<LedgerEntry> exportable = state.Items.Where(DelegateCache2.Instance.HasNoLedger).ToList();
        // When exportable entries exist, the pass subscribes a message whose callback is bound to
        // the state and the first exportable entry, and then returns without posting.
        if (exportable.Count > 0)
        {
            EntryCallbackState callback = new EntryCallbackState();
            callback.Loader = state;
            callback.Item = exportable[0];
            MessageBuilder builder = new MessageBuilder(Messages.BvS(), null, false).Instruction(Messages.BdP());
            Subscribe(Messages.BLC(), builder.Paragraph($"{exportable.Count}{Messages.Bvs()}" + Messages.BvT()).Action(Messages.aEA(), Messages.BER(), Messages.Bds(), true, false, false, null, null, null), callback.OnRefresh, null);
            return;
        }

        // Each distinct status text among the candidates is passed once; a false result stops the
        // pass.
        string[] ledgerNames = state.Candidates.Select(state.GetStatusText).Distinct().ToArray();
        if (!await ApplyClassesAsync(state.Path, ledgerNames))
        {
            return;
        }

        if (names.Count > 0)
        {
            // When the report failed to load, the stored error is shown in the prompt, and any
            // answer other than Messages.ar() stops the pass.
            if (report == null)
            {
                string reply = await PromptAsync(Messages.Bvt(), Messages.BvU() + (string.IsNullOrWhiteSpace(label) ? Messages.s() : Messages.Gg() + label + Messages.Go()) + Messages.Bvu(), Messages.BvV(), null, Messages.BFs(), false);
                if (reply != Messages.ar())
                {
                    return;
                }
            }
            else
            {
                AccountLookupState lookup = new AccountLookupState();
                List<CacheStore.RecordDetails> records = report.Records;
                lookup.Values = PageStore.GetCachedPages(state.Path);
                // Candidates are matched against report records, and cached pages are consulted
                // through lookup.IsInSet.
                List<(LedgerEntry, string)> pairs = Reconciler.MatchTransactions(state.Candidates, state.Items, state.Name, records, lookup.IsInSet);
                if (pairs.Count > 0)
                {
                    string preview = string.Join(Messages.FQ(), pairs.Take(8).Select(DelegateCache2.Instance.FormatNameValue));
                    string more = pairs.Count <= 8 ? Messages.s() : $"{Messages.Bup()}{pairs.Count - 8}{Messages.JH()}";
                    string shown = preview + more;
                    string reply = await PromptAsync(Messages.Bvv(), $"{pairs.Count}{Messages.BvW()}{state.Name}{Messages.Bvw()}{shown}{Messages.atw()}" + Messages.BvX(), $"{Messages.Bvx()}{pairs.Count}", Messages.BvY(), Messages.BFs(), false);
                    if (reply == Messages.aEA())
                    {
                        return;
                    }
                    if (reply == Messages.ar())
                    {
                        // Accepted matches are exported, marked with the match text in their note,
                        // saved, and then removed from the candidates through the exclusion set.
                        ExcludedItemFilter filter = new ExcludedItemFilter();
                        SaveExports(state.Path, pairs.Select(DelegateCache2.Instance.GetTupleName), state.Items, state.Name, records);
                        foreach ((LedgerEntry entry, string match) in pairs)
                        {
                            entry.Status = Messages.dc();
                            entry.Note = Messages.Bvy() + match;
                            LedgerStore.SaveIndexedSetting(entry.Id, entry.Status, entry.Note);
                        }
                        LedgerStore.SaveBillKeys(state.Path, pairs.Select(DelegateCache2.Instance.GetTupleName).ToList());
                        filter.Excluded = new HashSet<LedgerEntry>(pairs.Select(DelegateCache2.Instance.GetTupleName));
                        state.Candidates = state.Candidates.Where(filter.IsNotExcludedItem).ToList();
                        // If nothing is left to post, the status line reports the matched count
                        // and the pass ends.
                        if (state.Candidates.Count == 0)
                        {
                            statusText = $"{pairs.Count}{Messages.BvZ()}";
                            Refresh();
                            return;
                        }
                    }
                }
                // The mismatch note is built only when cachedAt and an opening balance both exist;
                // if it is produced, the user must answer Messages.ar() to go on.
                string mismatchNote = cachedAt.HasValue && report.OpeningBalance.HasValue
                    ? Reconciler.BuildMismatchNote(cachedAt.Value.Item1, cachedAt.Value.Item2, state.Name, report.OpeningBalance.Value)
                    : null;
                bool stop = mismatchNote != null;
                if (stop)
                {
                    stop = await PromptAsync(Messages.Bvz(), mismatchNote + Messages.BWA(), Messages.BvV(), null, Messages.BFs(), false) != Messages.ar();
                }
                if (stop)
                {
                    return;
                }
            }
        }

        string balanceNote = null;
        if (state.Range.HasValue)
        {
            double? opening = report?.OpeningBalance;
            if (opening.HasValue)
            {
                // The balance matches when the opening balance equals minus the first entry's
                // value. With an opening of 100 and a value of -90.5, the difference is -100 +
                // 90.5 = -9.5, and 9.50 is reported.
                double difference = Math.Round(-opening.GetValueOrDefault() - state.Range.Value.Item1, 2);
                // The comparison is negated, so a NaN difference also produces the mismatch text.
                if (!(Math.Abs(difference) < 0.005))
                {
                    balanceNote = $"{Messages.BWa()}{Math.Abs(difference).ToString(Messages.bD(), CultureInfo.GetCultureInfo(Messages.fE()))}{Messages.BWB()}{Messages.BWb()}{state.Range.Value.Item2.ToString(Messages.BB())}{Messages.ik()}";
                }
                else
                {
                    balanceNote = Messages.BWC();
                }
            }
        }

        string confirm = await PromptAsync(Messages.BWc(), BuildSummary(state.Path, state.Name, state.Candidates, balanceNote), $"{Messages.BWD()}{state.Candidates.Count}{Messages.BWd()}", null, Messages.BFs(), false);
        if (confirm != Messages.ar())
        {
            return;
        }
        // The party check runs again after the confirmation, just before posting.
        if (!ShowPartyMismatch(state.Path))
        {
            return;
        }
        UsageReporter.CountUsage(Messages.BWE(), state.Candidates.Count(DelegateCache2.Instance.IsPrimaryKind));
        UsageReporter.CountUsage(Messages.BWe(), state.Candidates.Count(DelegateCache2.Instance.IsPendingAndMatched));
        UsageReporter.CountUsage(Messages.BWF(), state.Candidates.Count(DelegateCache2.Instance.IsPendingAndFlagged));
        UsageReporter.CountUsage(Messages.BWf(), state.Candidates.Count(DelegateCache2.Instance.IsPendingUnmatched));
        try
        {
            // Column names compare case-insensitively, and any exception is swallowed so this
            // count never blocks posting.
            HashSet<string> columns = new HashSet<string>(availableColumns ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            UsageReporter.CountUsage(Messages.BWG(), Reconciler.FindDuplicateDescriptions(state.Candidates, columns).Count);
        }
        catch
        {
        }

        string latest = state.Items
            .Select(DelegateCache2.Instance.GetReferenceValue)
            .Where(DelegateCache2.Instance.ReferenceMatches)
            .DefaultIfEmpty(Messages.s())
            .Max(StringComparer.Ordinal);
        // A date is parsed only from an eight-character name; any other length leaves Date null.
        state.Date = latest.Length != 8 ? (DateTime?)null : DateTime.ParseExact(latest, Messages.BU(), CultureInfo.InvariantCulture);
        // These fields are cleared before the job and read afterwards to build the outcome text.
        state.Value = null;
        state.FallbackNames = availableColumns;
        state.Count = 0;
        state.Total = 0;
        state.Sum = 0;
        state.ErrorMessage = null;

        TaskModels.TaskResult result = await StartJobAsync(Messages.BWg(), 0, state.RunReportLoad);
        try
        {
            // Secondary names and the ledger are reloaded whether the job finished, failed or was
            // cancelled.
            availableColumns = LedgerStore.LoadSecondaryNames(state.Path);
        }
        catch
        {
        }
        LoadLedger();
        if (result.IsCancelled)
        {
            return;
        }
        if (result.Value is BillOutcome outcome)
        {
            string progress = Messages.s();
            // An error message takes precedence over the counts, and the sum is appended only when
            // it is positive.
            if (state.ErrorMessage != null)
            {
                progress = $"{Messages.BWH()}{state.Count}{Messages.BWh()}{state.ErrorMessage}";
            }
            else if (state.Count > 0)
            {
                string counts = $"{Messages.BWI()}{state.Total}{Messages.Fs()}{state.Count}";
                string extra = state.Sum <= 0 ? Messages.s() : $"{Messages.BWi()}{state.Sum}";
                progress = counts + extra;
            }
            string check = null;
            if (state.Value.HasValue)
            {
                // The statement check uses the value produced by the job, run over the entries
                // field with the same range and opening balance.
                check = Reconciler.BuildStatementCheck(entries, state.Name, state.Value.Value, state.Range, report?.OpeningBalance).Item1;
            }
            (string title, string text, string kind) = BuildSummary(outcome, progress, check, state.Sum > 0 || state.ErrorMessage != null);
            Notify(title, text, kind);
        }
        else if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            Notify(Messages.BWJ(), result.ErrorMessage, Messages.BEk());
        }
    }
}
