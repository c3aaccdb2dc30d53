/*
 * Routes messages from the embedded web page to ledger-assignment, sorting and settings handlers,
 * and applies ledger names to entries in the shared entries list. OnMessage splits each payload on
 * its first colon and dispatches, and most handlers return early while IsAnyActive() is true. An
 * assignment goes through UpdateItem, which calls TryAssign to set the ledger and possibly save
 * bill links, then ApplyLinks, PropagateToSiblings and PropagateValue to spread the result to
 * other entries. ApplyResponse and ApplyToItems set the bulkUpdating field around their loops.
 * That suppresses per-entry propagation, reporting and status, so those callers reload and report
 * once at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Bridge;
using Reconciliation;
using Reporting2;
using WebHost;

namespace Reporting;

public sealed partial class ImportPanel : BridgeControl
{
    protected override void OnMessage(string type, string payload)
    {
        // The ledger check runs only when nothing is active and the message type is not one of
        // three exempt types (Blh, Blj, BlI). Those three only store a value or re-sort, so they
        // pass through even when Current() is true.
        bool checkLedger = !IsAnyActive();
        if (checkLedger)
        {
            checkLedger = !(type == Resources.Messages.Blh() || type == Resources.Messages.Blj() || type == Resources.Messages.BlI());
        }

        if (checkLedger)
        {
            string ledger = activeLedger;
            if (Current() != null)
            {
                // Falls back to the BLh text when activeLedger is empty. This shows the user which
                // ledger the page is bound to before the message is refused.
                string text = $"{Resources.Messages.BMg()}{(string.IsNullOrEmpty(ledger) ? Resources.Messages.BLh() : ledger)}{Resources.Messages.Gm()}{Resources.Messages.BMH()}{activeLedger}{Resources.Messages.BMh()}";
                Notify(Resources.Messages.BLI(), text + Resources.Messages.BMI(), Resources.Messages.BdP());
                return;
            }
        }

        if (type == Resources.Messages.BMi())
        {
            OpenPaths(payload);
        }
        else if (type == Resources.Messages.Bdo())
        {
            if (IsAnyActive())
            {
                return;
            }

            // The payload is split on its first colon only. For "x:a:b" the action is "x" and the
            // argument is "a:b". Without a colon, the whole payload is the action and the argument
            // is the Messages.s() value.
            int separator = payload.IndexOf(':');
            string action = separator < 0 ? payload : payload[..separator];
            string argument = separator < 0 ? Resources.Messages.s() : payload[(separator + 1)..];
            if (action == Resources.Messages.BMk())
            {
                BrowseFiles();
            }
            else if (action == Resources.Messages.Blg())
            {
                RunAsync(ReloadAsync);
            }
            else if (action == Resources.Messages.BML())
            {
                RunAsync(ReloadAllAsync);
            }
            else if (action == Resources.Messages.BMl())
            {
                RunAsync(RunSummaryAsync);
            }
            else if (action == Resources.Messages.BMM())
            {
                OpenAsync(argument);
            }
            else if (action == Resources.Messages.Blf())
            {
                RunAsync(OpenBankFileAsync);
            }
            else if (action == Resources.Messages.dJ())
            {
                RunAsync(ProcessEntries);
            }
            else if (action == Resources.Messages.BlH())
            {
                RunAsync(CommitAsync);
            }
            else if (action == Resources.Messages.BMm())
            {
                RunAsync(BuildBalanceReportAsync);
            }
            else if (action == Resources.Messages.BMN())
            {
                LoadListAsync(argument);
            }
            else if (action == Resources.Messages.BMn())
            {
                ReloadItems();
            }
        }
        else if (type == Resources.Messages.BMj())
        {
            if (IsAnyActive())
            {
                return;
            }

            // Here the colon is required. The text after it is a key list resolved by
            // FindTransactionsByKeys, and an empty result drops the message.
            int separator = payload.IndexOf(':');
            if (separator < 0)
            {
                return;
            }

            string action = payload[..separator];
            List<LedgerEntry> selected = FindTransactionsByKeys(payload[(separator + 1)..]);
            if (selected.Count == 0)
            {
                return;
            }

            if (action == Resources.Messages.BMO())
            {
                ClearLinks(selected);
            }
            else if (action == Resources.Messages.BMo())
            {
                MarkInvalidEntries(selected);
            }
            else if (action == Resources.Messages.rS())
            {
                ConfirmPending(selected);
            }
            else if (action == Resources.Messages.dM())
            {
                RemoveAsync(selected);
            }
            else if (action == Resources.Messages.BMM())
            {
                ApplyToItems(selected);
            }
            else if (action == Resources.Messages.Bli())
            {
                ProcessSelection(selected);
            }
            else if (action == Resources.Messages.Blq())
            {
                // SelectBest works on a single entry, so a selection of any other size is ignored.
                if (selected.Count != 1)
                {
                    return;
                }

                SelectBest(selected[0]);
            }
        }
        else if (type == Resources.Messages.Blm())
        {
            if (IsAnyActive())
            {
                return;
            }

            int separator = payload.IndexOf(':');
            if (separator < 0)
            {
                return;
            }

            // Payload form is "key:ledger". The message is ignored if the entry is missing, its
            // l() is true, its K() is excluded, or the trimmed ledger equals the current F().
            LedgerEntry? entry = FindTransaction(payload[..separator]);
            if (entry == null || entry.l() || IsExcludedKey(entry.K() ?? Resources.Messages.s()))
            {
                return;
            }

            string ledgerName = payload[(separator + 1)..].Trim();
            if ((entry.F() ?? Resources.Messages.s()) == ledgerName)
            {
                return;
            }

            UpdateItem(entry, ledgerName);
        }
        else if (type == Resources.Messages.BMJ())
        {
            if (IsAnyActive())
            {
                return;
            }

            ApplyResponse(payload);
        }
        else if (type == Resources.Messages.QD())
        {
            defaultPartyName = payload;
        }
        else if (type == Resources.Messages.Blh())
        {
            lastSource = payload;
        }
        else if (type == Resources.Messages.BlI())
        {
            // Only the nt value turns the flag on. Any other payload turns it off and is persisted
            // as nU, so the setting survives a restart.
            includeHidden = payload == Resources.Messages.nt();
            SqliteStore.SetValue(Resources.Messages.BLg(), includeHidden ? Resources.Messages.nt() : Resources.Messages.nU());
        }
        else if (type == Resources.Messages.Bli())
        {
            if (IsAnyActive())
            {
                return;
            }

            SetAutoMatch(payload == Resources.Messages.nt());
        }
        else if (type == Resources.Messages.Blj())
        {
            // Column indexes 0 to 8 match the cases in SortItems. Anything else, including
            // non-numeric text, is dropped.
            if (!int.TryParse(payload, out int column) || column < 0 || column > 8)
            {
                return;
            }

            // autoSaveEnabled is passed to SortItems as the ascending flag. Clicking column 3
            // twice first sets index 3 ascending, then flips to descending. Clicking another
            // column resets to ascending.
            if (selectedRowIndex == column)
            {
                autoSaveEnabled = !autoSaveEnabled;
            }
            else
            {
                selectedRowIndex = column;
                autoSaveEnabled = true;
            }

            entries = SortItems(entries, selectedRowIndex, autoSaveEnabled);
        }
        else if (type == Resources.Messages.Blq())
        {
            ProcessJsonMessage(payload);
        }
        else if (type == Resources.Messages.BMK())
        {
            HandleCommand(payload);
        }
        else if (type == Resources.Messages.BlZ())
        {
            if (!IsAnyActive())
            {
                HandleMarker(payload);
            }
        }
    }

    private void RefreshNames()
    {
        try
        {
            // Stops when there are no recent files. Otherwise a refresh is requested only if a
            // recent file name matches, ignoring case, the E() of an entry whose d() is not zero.
            List<(string Name, string Version)> recent = SubtitleCache.GetRecentFiles(activeLedger);
            if (recent.Count == 0)
            {
                return;
            }

            List<string> names = entries.Where(DelegateCache2.Instance.HasAmount).Select(entry => entry.E())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (recent.Any(item => names.Contains(item.Name, StringComparer.OrdinalIgnoreCase)))
            {
                RefreshScheduler.RequestRefresh();
            }
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.BMP(), ex);
        }
    }

    private static List<LedgerEntry> SortItems(List<LedgerEntry> items, int column, bool ascending)
    {
        // Column 0 orders by d() first and breaks ties by E() ignoring case. Columns 1 to 8
        // compare one field each through Comparer.Default, and unknown columns fall back to d().
        Comparison<LedgerEntry> comparison = column switch
        {
            0 => (x, y) => x.d() == y.d()
                ? string.Compare(x.E(), y.E(), StringComparison.OrdinalIgnoreCase)
                : x.d().CompareTo(y.d()),
            1 => (x, y) => Comparer.Default.Compare(x.H(), y.H()),
            2 => (x, y) => Comparer.Default.Compare(x.D(), y.D()),
            3 => (x, y) => Comparer.Default.Compare(x.j(), y.j()),
            4 => (x, y) => Comparer.Default.Compare(x.c(), y.c()),
            5 => (x, y) => Comparer.Default.Compare(x.C(), y.C()),
            6 => (x, y) => Comparer.Default.Compare(x.k(), y.k()),
            7 => (x, y) => Comparer.Default.Compare(x.F(), y.F()),
            8 => (x, y) => Comparer.Default.Compare(x.e(), y.e()),
            _ => (x, y) => Comparer.Default.Compare(x.d(), y.d())
        };
        // Sorts a copy, so the caller's list is untouched until the result is assigned back.
        // Descending order negates each comparison.
        List<LedgerEntry> sorted = items.ToList();
        sorted.Sort((x, y) =>
        {
            int result = comparison(x, y);
            return ascending ? result : -result;
        });
        return sorted;
    }

    private void ApplyResponse(string json)
    {
        string ledgerName;
        List<LedgerEntry> found, assignable;
        int skipped;
        try
        {
            // Any parse or lookup failure in this block makes the whole message a silent no-op.
            // Missing properties yield an empty name or an empty key list rather than an error.
            using var document = JsonDocument.Parse(json ?? Resources.Messages.Dc());
            JsonElement root = document.RootElement;
            ledgerName = root.TryGetProperty(Resources.Messages.vG(), out JsonElement nameElement)
                ? (nameElement.GetString() ?? Resources.Messages.s()).Trim()
                : Resources.Messages.s();
            IEnumerable<string> keys = root.TryGetProperty(Resources.Messages.BMp(), out JsonElement keysElement)
                                       && keysElement.ValueKind == JsonValueKind.Array
                ? keysElement.EnumerateArray().Select(element => element.GetString() ?? Resources.Messages.s())
                : Enumerable.Empty<string>();
            // The keys are joined with the Eg separator because FindTransactionsByKeys takes one
            // string, the same form the BMj message carries.
            found = FindTransactionsByKeys(string.Join(Resources.Messages.Eg(), keys));
        }
        catch
        {
            return;
        }

        if (ledgerName.Length == 0 || found.Count == 0)
            return;
        // Assigning the default party name is refused with a posted message, matching the same
        // guard in UpdateItem.
        if (Reconciler.SameTextIgnoreCase(ledgerName, defaultPartyName.Trim()))
        {
            Post(Resources.Messages.BMQ(), ledgerName + Resources.Messages.BMq(), false);
            return;
        }
        // Entries whose l() is true are left alone and counted. With 5 found and 2 such entries, 3
        // are assignable and the status reports 3 assigned and 2 skipped.
        assignable = found.Where(entry => !entry.l()).ToList();
        skipped = found.Count - assignable.Count;
        // While bulkUpdating is true, UpdateItem skips sibling propagation and status, and
        // TryAssign skips ReportAsync. The finally resets the flag even if an update throws, so
        // later single edits still propagate.
        bulkUpdating = true;
        try
        {
            foreach (LedgerEntry entry in assignable)
            {
                if ((entry.F() ?? Resources.Messages.s()) != ledgerName)
                {
                    UpdateItem(entry, ledgerName);
                }
            }
        }
        finally
        {
            bulkUpdating = false;
        }

        // One reload after the loop replaces the per-entry refresh work suppressed by
        // bulkUpdating.
        LoadTransactions(SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s(), entries);
        var summary = $"{ledgerName}{Resources.Messages.@in()}{assignable.Count}{Resources.Messages.BMR()}";
        var skippedText = skipped <= 0 ? Resources.Messages.s() : $"{Resources.Messages.t()}{skipped}{Resources.Messages.BMr()}";
        statusText = summary + skippedText;
        base.Refresh();
    }

    private void UpdateItem(LedgerEntry entry, string ledgerName)
    {
        ledgerName ??= Resources.Messages.s();
        if (Reconciler.SameTextIgnoreCase(ledgerName, defaultPartyName.Trim()))
        {
            Post(Resources.Messages.BMQ(), ledgerName.Trim() + Resources.Messages.BMS(), false);
            return;
        }

        string company = SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s();
        // This must be computed before TryAssign, because TryAssign clears H() when the ledger
        // name is not blank. It is true only when the chosen ledger equals H() ignoring case and
        // k() starts with the BlS prefix.
        bool acceptsSuggestion = string.Equals(ledgerName.Trim(), entry.H() ?? Resources.Messages.s(), StringComparison.OrdinalIgnoreCase)
                                 && (entry.k() ?? Resources.Messages.s()).StartsWith(Resources.Messages.BlS(), StringComparison.Ordinal);
        bool learned = TryAssign(entry, ledgerName, company, null, null);
        if (acceptsSuggestion)
        {
            ApplyLinks(entry, company);
        }
        string? status = null;
        // Siblings are updated only when TryAssign reports that it saved bill links. During bulk
        // loops they are skipped.
        if (learned && !bulkUpdating)
        {
            int updated = PropagateToSiblings(entry);
            if (updated > 0)
            {
                status = $"{updated}{Resources.Messages.BMs()}{entry.F().Trim()}{Resources.Messages.fW()}";
            }
        }

        // PropagateValue is evaluated before the bulkUpdating test, so matched pairs are still
        // updated during bulk loops. Only the status text is suppressed then.
        if (!string.IsNullOrWhiteSpace(entry.F()) && PropagateValue(entry, company) > 0 && !bulkUpdating)
        {
            // When both propagations changed entries, the second message is appended after the t()
            // separator instead of replacing the first.
            status = (status == null ? Resources.Messages.s() : status + Resources.Messages.t()) + Resources.Messages.BMT() + entry.F().Trim() + Resources.Messages.fW();
        }

        if (status != null)
        {
            statusText = status;
        }

        base.Refresh();
    }

    private void ApplyLinks(LedgerEntry entry, string company)
    {
        try
        {
            int decimals = DecimalSettings.GetDecimals(company);
            // A null result from BuildSplitLines leaves the entry unchanged.
            List<Author> lines = Reconciler.BuildSplitLines(entry, BuildReport(company, defaultPartyName.Trim()), decimals);
            if (lines == null)
            {
                return;
            }

            entry.A(lines);
            entry.D(Reconciler.BuildFields(lines).Name);
            entry.b(1d);
            // Allocations are saved only under a non-blank simplified C() text, keyed together
            // with j().
            string key = Reconciler.SimplifyText(entry.C());
            if (!string.IsNullOrWhiteSpace(key))
            {
                LedgerStore.SaveAllocations(company, key, entry.j(), lines);
            }

            // Runs after the entry's lines and D() are set, so related entries are searched
            // against the updated values.
            Reconciler.FindRelatedEntries(entry, entries, decimals, LedgerStore.LoadLedgerMasters(company));
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.BMt(), ex);
        }
    }

    private int PropagateValue(LedgerEntry source, string company)
    {
        var updated = 0;
        string contraName = VoucherLookup.ContraAccountName(company);
        foreach (KeyValuePair<LedgerEntry, LedgerEntry> pair in Reconciler.MatchPairs(entries))
        {
            LedgerEntry target = pair.Key;
            // Only pairs whose value is this exact source object are used, and targets whose G()
            // is already true are skipped.
            if (!ReferenceEquals(pair.Value, source) || target.G())
            {
                continue;
            }

            if (IsExcludedKey(target.K() ?? Resources.Messages.s()))
            {
                continue;
            }

            Reconciler.CopyMatchInfo(target, source);
            // Same voucher rule as TryAssign: the contra name if the company has a page for F().
            // Otherwise, when j() equals the contra name or Qq, the type is chosen by the sign of
            // D(), BW if positive and Bv if zero or negative.
            if (PageStore.ContainsPage(company, target.F()))
            {
                target.G(contraName);
            }
            else if (string.Equals(target.j(), contraName, StringComparison.OrdinalIgnoreCase)
                     || string.Equals(target.j(), Resources.Messages.Qq(), StringComparison.OrdinalIgnoreCase))
            {
                target.G(target.D() > 0 ? Resources.Messages.BW() : Resources.Messages.Bv());
            }

            updated++;
        }

        return updated;
    }

    private bool TryAssign(LedgerEntry entry, string ledgerName, string company, List<Account>? accounts, HashSet<string>? seenKeys = null)
    {
        // The ledger is written before any check, so even a blank name overwrites D(). The d() and
        // H() values are cleared only for a non-blank name.
        entry.D(ledgerName);
        entry.A(true);
        if (!string.IsNullOrWhiteSpace(ledgerName))
        {
            entry.d(null);
            entry.H(null);
        }

        if (!string.IsNullOrWhiteSpace(entry.F()))
        {
            if (PageStore.ContainsPage(company, entry.F()))
            {
                entry.G(VoucherLookup.ContraAccountName(company));
            }
            else if (string.Equals(entry.j(), VoucherLookup.ContraAccountName(company), StringComparison.OrdinalIgnoreCase)
                     || string.Equals(entry.j(), Resources.Messages.Qq(), StringComparison.OrdinalIgnoreCase))
            {
                entry.G(entry.D() > 0 ? Resources.Messages.BW() : Resources.Messages.Bv());
            }

            // A derived key means the assignment is reported (except during bulk loops) and
            // nothing is learned, so the method returns false.
            string? derivedKey = Reconciler.DeriveKey(entry);
            if (derivedKey != null)
            {
                if (!bulkUpdating)
                {
                    ConfirmLedgerRename(entry, derivedKey, entry.F(), company);
                }
            }
            else if (!Reconciler.HasMatchingCandidate(entry.C(), accounts ?? LedgerStore.LoadLedgerMasters(company)))
            {
                // Links are saved under the simplified C() text plus one contra name per extracted
                // name part. Returning true here is the only case that triggers sibling
                // propagation in UpdateItem.
                var keys = new List<string> { Reconciler.SimplifyText(entry.C()) };
                keys.AddRange(Reconciler.ExtractNameParts(entry.C()).Select(part => VoucherLookup.ContraAccountName(part)));
                foreach (string key in keys)
                {
                    // When a seenKeys set is supplied, the composite key of key, F() and j() is
                    // saved only the first time it is added. Without a set, every key is saved.
                    if (seenKeys == null || seenKeys.Add(key + Resources.Messages.dC() + entry.F() + Resources.Messages.dC() + entry.j()))
                    {
                        LedgerStore.SaveBillLink(company, key, entry.F(), entry.j(), true, false, false);
                    }
                }

                return true;
            }
        }

        return false;
    }

    private int PropagateToSiblings(LedgerEntry source)
    {
        // Company, ledger masters and contra name are loaded once here instead of per sibling.
        string company = SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s();
        List<Account> accounts = LedgerStore.LoadLedgerMasters(company);
        string contraName = VoucherLookup.ContraAccountName(company);
        bool sourceMatches = MatchesKey(source.j());
        int updated = 0;
        foreach (LedgerEntry sibling in Reconciler.FindSimilarEntries(source, entries))
        {
            // Siblings that already have a matching candidate among the masters are left
            // unchanged. The rest take the source's F() with b() set to 0.95 and are counted.
            if (!Reconciler.HasMatchingCandidate(sibling.C(), accounts))
            {
                sibling.D(source.F());
                sibling.b(0.95);
                sibling.d(null);
                sibling.H(null);
                // When the source's j() is the contra name or Qq, that type is copied to the
                // sibling. Otherwise only siblings with such a type get BW or Bv by the sign of
                // D().
                if (sourceMatches)
                {
                    sibling.G(source.j());
                }
                else if (MatchesKey(sibling.j()))
                {
                    sibling.G(sibling.D() > 0 ? Resources.Messages.BW() : Resources.Messages.Bv());
                }

                updated++;
            }
        }

        return updated;

        bool MatchesKey(string voucherType) =>
            string.Equals(voucherType, contraName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(voucherType, Resources.Messages.Qq(), StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyToItems(IEnumerable<LedgerEntry> items)
    {
        int applied = 0;
        bulkUpdating = true;
        try
        {
            // Iterates a snapshot, so the loop walks a fixed list even if UpdateItem changes the
            // collection passed in.
            foreach (LedgerEntry item in items.ToList())
            {
                if (!NeedsAssignment(item))
                {
                    continue;
                }

                // Assigns each entry its own H() value. Only entries whose G() is true and whose
                // F() is not blank afterwards get b() set to 1 and are counted.
                UpdateItem(item, item.H());
                if (!item.G() || string.IsNullOrWhiteSpace(item.F()))
                {
                    continue;
                }

                item.b(1d);
                applied++;
            }
        }
        finally
        {
            bulkUpdating = false;
        }

        // Nothing is reloaded when no entry was counted.
        if (applied == 0)
        {
            return;
        }

        LoadTransactions(SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s(), entries);
        base.Refresh();
    }

    private string FormatNumber(double value, int decimals)
    {
        // The format is the bI text followed by the decimal count, rendered in the culture named
        // by fE. A value of 2 produces a format string ending in "2".
        return value.ToString(Resources.Messages.bI() + decimals.ToString(), CultureInfo.GetCultureInfo(Resources.Messages.fE()));
    }

    private static string FormatInvariant(double value, int decimals)
    {
        // Uses the invariant culture and removes every occurrence of the Eg text from the result.
        return value.ToString(Resources.Messages.bI() + decimals.ToString(), CultureInfo.InvariantCulture).Replace(Resources.Messages.Eg(), Resources.Messages.s());
    }
}
