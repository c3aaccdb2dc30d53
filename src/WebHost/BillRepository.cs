/*
 * The receipts to collect against a company's open bills. Loading turns each open bill dated in
 * the period into a receipt item for its party; posting sends each item to the accounting package
 * as a receipt settled against its bills and records how each one went. The date up to which
 * items were last loaded is kept, so a period already covered is not loaded twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Reconciliation;
using Reporting2;
using TaldeTor.Models;

namespace WebHost
{
    public static class BillRepository
    {
        private const string FetchedKey = "bill_items.fetched.";

        public static DateTime? GetLastSyncedAt(string company)
            => DateTime.TryParseExact(SqliteStore.GetValue(FetchedKey + company), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? date : (DateTime?)null;

        // Why loading up to periodEnd would repeat work, or null when it would not.
        public static string GetSkipReason(DateTime? lastSync, DateTime periodEnd)
            => lastSync.HasValue && lastSync.Value.Date >= periodEnd.Date
                ? "Items were already loaded up to " + lastSync.Value.ToString("d MMM yyyy", CultureInfo.InvariantCulture) + "."
                : null;

        // One receipt item per open debit bill dated from the later of from and the day after the
        // last load, up to to. A positive limit caps each item's amount. Bills whose date cannot be
        // read are named in warnings.
        public static List<BillItem> LoadItems(string company, DateTime from, DateTime to, double limit, List<AccountBalance> balances, List<Transaction> pending, List<string> warnings, DateTime? lastSync)
        {
            DateTime start = lastSync.HasValue && lastSync.Value.Date >= from.Date ? lastSync.Value.Date.AddDays(1) : from.Date;
            var parties = new HashSet<string>((balances ?? new List<AccountBalance>()).Select(b => b.Name).Where(n => !string.IsNullOrWhiteSpace(n)), StringComparer.OrdinalIgnoreCase);
            string receiptType = VoucherLookup.ReceiptAccountName(company);
            string account = CashAccounts.SelectAccount(company);
            var items = new List<BillItem>();
            foreach (Transaction bill in LedgerStore.ReconcileBills(pending, balances))
            {
                if (bill.GetSide() != Resources.Messages.eO() || !parties.Contains(bill.GetLedgerName() ?? string.Empty) || bill.GetAmount() <= 0) continue;
                DateTime? date = ColumnFormatter.E(bill.Date);
                if (!date.HasValue)
                {
                    warnings?.Add((bill.GetLedgerName() ?? string.Empty) + ": " + (bill.GetBillName() ?? string.Empty));
                    continue;
                }
                if (date.Value < start || date.Value > to.Date) continue;
                double amount = limit > 0 ? Math.Min(bill.GetAmount(), limit) : bill.GetAmount();
                var item = new BillItem();
                item.SetDate(ColumnFormatter.A(date.Value));
                item.SetDisplayDate(date.Value.ToString(Resources.Messages.BB(), CultureInfo.InvariantCulture));
                item.SetCreditName(bill.GetLedgerName());
                item.SetVoucherType(receiptType);
                item.SetDebitName(account);
                item.SetAmount(amount);
                item.SetNarration(bill.GetBillName());
                var allocation = new BillAllocation();
                allocation.SetKind(Resources.Messages.nW());
                allocation.SetName(bill.GetBillName());
                allocation.SetAmount(amount);
                item.SetAllocations(new List<BillAllocation> { allocation });
                RecordStore.ApplyStatus(item, RecordStore.MatchStatus.Pending);
                items.Add(item);
            }
            SqliteStore.SetValue(FetchedKey + company, to.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            return items;
        }

        // Posts each item not yet pushed as a receipt; a cancel stops between items and marks the
        // outcome partial.
        public static BillOutcome AllocateItems(string company, List<BillItem> items, IProgress<TaskModels.ProgressReport> progress, CancellationToken cancellation, Dictionary<BillItem, string> previousStatus)
        {
            var outcome = new BillOutcome();
            outcome.SetStarted(DateTime.Now);
            outcome.SetLabel(company);
            List<BillItem> toPost = (items ?? new List<BillItem>()).Where(i => !RecordStore.IsPushedValue(i.Status)).ToList();
            outcome.Total = toPost.Count;
            for (int index = 0; index < toPost.Count; index++)
            {
                if (cancellation.IsCancellationRequested)
                {
                    outcome.IsPartial = true;
                    break;
                }
                BillItem item = toPost[index];
                progress?.Report(new TaskModels.ProgressReport { Current = index + 1, Total = toPost.Count, Message = item.CreditName() });
                outcome.Created = outcome.Created + 1;
                try
                {
                    DateTime date = ColumnFormatter.E(item.Date()) ?? DateTime.Today;
                    string xml = BillStatementBuilder.BuildVoucherXml(item.VoucherType(), date, string.Empty, item.DebitName(), item.CreditName(), item.Amount(), item.Narration() ?? string.Empty, new List<BillAllocation>(), item.Allocations() ?? new List<BillAllocation>());
                    (int created, int altered, int errors, int exceptions) = ColumnFormatter.e(PageFetcher.GetPage(ColumnFormatter.B(company, xml)));
                    outcome.Added = outcome.Added + created;
                    outcome.Updated = outcome.Updated + altered;
                    outcome.Failed = outcome.Failed + errors;
                    outcome.Rejected = outcome.Rejected + exceptions;
                    bool posted = created + altered > 0 && errors == 0;
                    RecordStore.ApplyStatus(item, posted ? RecordStore.MatchStatus.Pushed : RecordStore.MatchStatus.Processed);
                    if (!posted) outcome.FailedNames.Add(item.CreditName());
                }
                catch (PageFetcher.RetryExhaustedException)
                {
                    if (previousStatus != null && previousStatus.TryGetValue(item, out string status)) item.Status = status;
                    outcome.Skipped = outcome.Skipped + 1;
                }
                catch (Exception ex)
                {
                    PageFetcher.LogError("Posting a receipt item failed", ex);
                    RecordStore.ApplyStatus(item, RecordStore.MatchStatus.Processed);
                    outcome.Failed = outcome.Failed + 1;
                    outcome.Problems().Add(item.CreditName() + ": " + ex.Message);
                }
                outcome.Processed = index + 1;
            }
            LedgerStore.SaveBillItems(company, items ?? new List<BillItem>());
            return outcome;
        }

    }
}
