/*
 * Asks whether an entry's ledger change from oldTitle to newTitle should be remembered for its
 * category, and applies it if confirmed. ConfirmLedgerRename returns silently at each failed check
 * and prompts only when the category's stored link differs from newTitle. On confirmation it saves
 * the link, rewrites the matching entries, then reloads and refreshes.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Bridge;
using Reconciliation;
using Reporting2;
using WebHost;

namespace Reporting
{
    public sealed partial class ImportPanel : BridgeControl
    {
        private async void ConfirmLedgerRename(LedgerEntry target, string oldTitle, string newTitle, string folderId)
        {
            // boe holds the entry, the old title as category and later the key, and supplies both
            // lookup predicates.
            ItemMatcher boe = new ItemMatcher();
            boe.ExcludedItem = target;
            boe.Category = oldTitle;
            if (!string.IsNullOrWhiteSpace(newTitle))
            {
                if (boe.ExcludedItem.F() == newTitle && !boe.ExcludedItem.l())
                {
                    // A newTitle already naming a descendant, compared case-insensitively, goes on
                    // only if Reconciler.MatchesKey ties it to the category.
                    if (LedgerStore.GetDescendantNames(folderId, null).Contains(newTitle, StringComparer.OrdinalIgnoreCase))
                    {
                        if (!Reconciler.MatchesKey(newTitle, boe.Category))
                            return;
                    }
                    boe.Key = Reconciler.ToPrefixedKey(boe.Category);
                    // text2 is null when no master matches the key; null selects the other wording
                    // in the prompt.
                    string? text2 = LedgerStore.LoadLedgerMasters(folderId).FirstOrDefault(new Func<Account, bool>(boe.MatchesKey))?.LedgerName;
                    // A stored link already equal to newTitle, ignoring case, means there is
                    // nothing to ask.
                    if (!string.Equals(text2, newTitle, StringComparison.OrdinalIgnoreCase))
                    {
                        List<LedgerEntry> list = entries.Where(new Func<LedgerEntry, bool>(boe.MatchesCategory)).ToList();
                        string prefix = text2 == null
                            ? Resources.Messages.s()
                            : string.Concat(boe.Category, Resources.Messages.Bvc(), text2, Resources.Messages.io());
                        string question = $"{Resources.Messages.BvD()}{newTitle}{Resources.Messages.Bvd()}{boe.Category}{Resources.Messages.Bmg()}{(text2 == null ? Resources.Messages.Bve() : Resources.Messages.BvE())}{Resources.Messages.BvF()}";
                        // The note carries the count, so three matching entries put 3 between its
                        // two message parts.
                        string note = list.Count <= 0
                            ? Resources.Messages.Bvf()
                            : $"{Resources.Messages.BvG()}{list.Count}{Resources.Messages.Bvg()}";
                        string str1 = string.Concat(prefix, question, note, Resources.Messages.BvH());
                        string answer = await PromptAsync(string.Concat(boe.Category, Resources.Messages.Bvh()), str1, Resources.Messages.BvI(), null, Resources.Messages.Bvi(), false);
                        if (answer == Resources.Messages.ar())
                        {
                            // F() is read again after the awaited prompt before anything is
                            // written.
                            if (boe.ExcludedItem.F() == newTitle)
                            {
                                LedgerStore.ReplaceBillLink(folderId, boe.Key, newTitle, boe.ExcludedItem.j());
                                bool hasPage = PageStore.ContainsPage(folderId, newTitle);
                                // Only entries collected before the prompt change; G runs only
                                // when the folder has a page named newTitle.
                                foreach (LedgerEntry entry in list)
                                {
                                    entry.D(newTitle);
                                    entry.b(0.95);
                                    entry.d(null);
                                    entry.H(null);
                                    if (hasPage)
                                        entry.G(VoucherLookup.ContraAccountName(folderId));
                                }
                                LoadTransactions(folderId, entries);
                                Refresh();
                            }
                        }
                    }
                }
            }
        }
    }
}
