using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Allocation;
using App.Accounting;
using App.Strings;

namespace Ledger;

/// <summary>
/// "Load Company Data": pulls a company's companies list, ledgers, masters, parties and tax rules
/// from Tally into the local store and reports what it holds afterwards.
/// </summary>
public static class DataLoader
{
    private const int Steps = 7;

    /// <summary>Asks the user for the two amount ledgers out of the company's ledgers; set by the main window.</summary>
    public static Func<List<string>, List<string>, (string, string)> SymbolPicker { get; set; }

    public static SyncItem LoadSymbolData(string company, IProgress<ProgressDialog.ProgressReport> progress, CancellationToken cancellationToken)
    {
        var item = new SyncItem { Title = company, StartedAt = DateTime.Now };
        void Run(int step, string name, Action action)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new ProgressDialog.ProgressReport { Completed = step, Total = Steps, StatusText = name });
            try { action(); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                item.Errors.Add(name + ": " + ex.Message);
                ServiceGateway.LogError(name, ex);
            }
        }

        Run(1, "Companies", () =>
        {
            item.Tags = CompanyImporter.LoadCachedItems().Select(group => group.Name).ToList();
            item.Title = item.Tags.FirstOrDefault(name => string.Equals(name, company, StringComparison.OrdinalIgnoreCase)) ?? company;
        });
        Run(2, "Ledgers", () => item.Revision = LedgerQueries.ImportLedgerXml(item.Title));
        Run(3, "Masters", () => Warn(item, ArticleIndex.RefreshAll(item.Title)));
        Run(4, "Parties", () => { if (!PartyDataService.TryFetchParty(item.Title, out string error, progress, cancellationToken)) Warn(item, error); });
        Run(5, "Tax rules", () => Allocation.FeedImporter.Import(item.Title));
        Run(6, "Amount ledgers", () => PickAmountLedgers(item.Title));
        Run(7, "Summary", () =>
        {
            item.Size = LedgerQueries.GetGroupNames(item.Title).Count;
            List<VoucherDetail> vouchers = LedgerQueries.GetVouchers(item.Title);
            item.Offset = vouchers.Count;
            // Cost centres: the names the vouchers' bill allocations carry in the field the store reads as
            // their cost centre (Side, the first commit's CostCentreName); godowns: the vouchers' own.
            item.Limit = CountNames(vouchers.SelectMany(voucher => voucher.Allocations ?? new List<TaldeTor.Models.BillAllocation>()).Select(allocation => allocation.Side));
            item.Position = CountNames(vouchers.Select(voucher => voucher.Godown));
            item.Total = LedgerQueries.GetStockRecords(item.Title).Count;
            item.Path = GstLedgerHelper.GetCgstLedger(null) ?? string.Empty;
            item.Locale = GstLedgerHelper.GetSgstLedger(null) ?? string.Empty;
            item.Checksum = KeyValueStore.GetSetting(item.Path, item.Title);
            item.Hash = KeyValueStore.GetSetting(item.Locale, item.Title);
            item.Source = LedgerQueries.ResolveDefaultGroup(item.Title);
            item.Etag = LedgerQueries.GetPreferredGroup(item.Title);
            item.IsCached = !string.IsNullOrWhiteSpace(item.Source) && !string.IsNullOrWhiteSpace(item.Etag)
                && !string.Equals(item.Source, item.Etag, StringComparison.OrdinalIgnoreCase);
        });
        item.FinishedAt = DateTime.Now;
        item.IsEnabled = item.Errors.Count == 0;
        item.Summary = string.Join("\n", item.Errors);
        return item;
    }

    /// <summary>When neither amount ledger is chosen yet and there is a choice, lets the user pick both.</summary>
    private static void PickAmountLedgers(string company)
    {
        List<string> ledgers = LedgerQueries.GetLedgerNamesOrFallback(company);
        if (SymbolPicker == null || ledgers.Count < 2
            || !string.IsNullOrWhiteSpace(SettingsStore.GetSetting(StringTable.PositiveAmountKey(), "", company))
            || !string.IsNullOrWhiteSpace(SettingsStore.GetSetting(StringTable.OtherAmountKey(), "", company)))
            return;
        var (first, second) = SymbolPicker(ledgers, ledgers);
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return;
        SettingsStore.SetSetting(StringTable.PositiveAmountKey(), first, company);
        SettingsStore.SetSetting(StringTable.OtherAmountKey(), second, company);
        SettingsStore.SetSetting("LastPairFirst", first, null);
        SettingsStore.SetSetting("LastPairSecond", second, null);
    }

    private static int CountNames(IEnumerable<string> names) =>
        names.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count();

    private static void Warn(SyncItem item, string message)
    {
        if (!string.IsNullOrWhiteSpace(message))
            item.Warnings.Add(message);
    }
}
