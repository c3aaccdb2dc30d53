/*
 * Builds receipt request text and plans the bills that clear party balances. AllocateBills splits
 * each party's rounded balance into daily bills no larger than a limit, starting the day after a
 * given last-posted date such as GetLastReportDate returns. GenerateReport hands those bills to
 * BillAllocator2.PostVouchers, whose callbacks render a group's first bill through BuildReport
 * with only the balance ledger set and store the returned status in LookupKey. FormatOverdueNotice
 * warns when posting already reaches the period end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Allocation;
using App.Accounting;
using App.Strings;

namespace Ledger
{
    public static class ReportBuilder
    {
        public static string BuildReport(string date, string partyLedger, string voucherType, string reference, double totalAmount, string firstLedger, string secondLedger, string thirdLedger, string balanceLedger, double firstAmount, double secondAmount, double thirdAmount)
        {
            // Every name is passed through TextHelper.EncodePlaceholders before being spliced into
            // the template; the date and the amounts are inserted as they are.
            var party = TextHelper.EncodePlaceholders(partyLedger); var type = TextHelper.EncodePlaceholders(voucherType); var refText = TextHelper.EncodePlaceholders(reference); var first = TextHelper.EncodePlaceholders(firstLedger); var second = TextHelper.EncodePlaceholders(secondLedger); var third = TextHelper.EncodePlaceholders(thirdLedger); var balance = TextHelper.EncodePlaceholders(balanceLedger);
            // The balance ledger gets whatever the three fixed amounts leave over: a total of 1000
            // with 300, 200 and 0 gives 500. When all three are zero, as GenerateReport passes
            // them, the whole total lands on the balance ledger.
            var remainder = totalAmount - firstAmount - secondAmount - thirdAmount;
            var builder = new StringBuilder();
            builder.AppendLine(StringTable.Vo());
            builder.AppendLine(StringTable.aQD());
            builder.AppendLine(StringTable.aQd());
            builder.AppendLine(StringTable.aQE());
            builder.AppendLine(StringTable.aQe());
            builder.AppendLine(StringTable.aQF());
            builder.AppendLine(StringTable.aQf());
            builder.AppendLine(StringTable.aQG());
            builder.AppendLine(StringTable.aQg());
            builder.AppendLine(StringTable.aQH());
            builder.AppendLine(StringTable.aQh());
            builder.AppendLine(StringTable.aQI() + type + StringTable.uc());
            builder.AppendLine(StringTable.aQi() + date + StringTable.ud());
            builder.AppendLine(StringTable.aQJ() + refText + StringTable.aQj());
            builder.AppendLine(StringTable.aQK() + type + StringTable.CachedString556());
            builder.AppendLine(StringTable.aQk() + party + StringTable.uf());
            builder.AppendLine(StringTable.aQL());
            builder.AppendLine(StringTable.aQl() + party + StringTable.uH());
            builder.AppendLine(StringTable.aQM());
            // Amounts use the DecodedString223 pattern with the current culture, not the invariant
            // one used for dates, so the decimal separator follows the machine's settings.
            builder.AppendLine(StringTable.aQm() + totalAmount.ToString(StringTable.DecodedString223()) + StringTable.uj());
            builder.AppendLine(StringTable.aQN());
            builder.AppendLine(StringTable.aQL());
            // The balance entry and the three ledger entries after it share the same five template
            // lines, in the order balance, first, second, third.
            builder.AppendLine(StringTable.aQl() + balance + StringTable.uH());
            builder.AppendLine(StringTable.aQn());
            builder.AppendLine(StringTable.aQO() + remainder.ToString(StringTable.DecodedString223()) + StringTable.uj());
            builder.AppendLine(StringTable.aQN());
            builder.AppendLine(StringTable.aQL());
            builder.AppendLine(StringTable.aQl() + first + StringTable.uH());
            builder.AppendLine(StringTable.aQn());
            builder.AppendLine(StringTable.aQO() + firstAmount.ToString(StringTable.DecodedString223()) + StringTable.uj());
            builder.AppendLine(StringTable.aQN());
            builder.AppendLine(StringTable.aQL());
            builder.AppendLine(StringTable.aQl() + second + StringTable.uH());
            builder.AppendLine(StringTable.aQn());
            builder.AppendLine(StringTable.aQO() + secondAmount.ToString(StringTable.DecodedString223()) + StringTable.uj());
            builder.AppendLine(StringTable.aQN());
            builder.AppendLine(StringTable.aQL());
            builder.AppendLine(StringTable.aQl() + third + StringTable.uH());
            builder.AppendLine(StringTable.aQn());
            builder.AppendLine(StringTable.aQO() + thirdAmount.ToString(StringTable.DecodedString223()) + StringTable.uj());
            builder.AppendLine(StringTable.aQN());
            builder.AppendLine(StringTable.aQo());
            builder.AppendLine(StringTable.aQP());
            builder.AppendLine(StringTable.aQp());
            builder.AppendLine(StringTable.aQQ());
            builder.AppendLine(StringTable.aQq());
            builder.AppendLine(StringTable.Vx());
            return builder.ToString();
        }

        /// <summary>The date of the latest bill of the company that Tally confirmed, or null.</summary>
        public static DateTime? GetLastReportDate(string company) =>
            LedgerQueries.GetVoucherItems(company).Where(bill => AccountClassifier.IsPosted(bill.LookupKey))
                .Select(bill => TextHelper.ParseDate(bill.Date)).Where(date => date.HasValue).Max();

        /// <summary>A warning when bills are already posted up to the end of the period, else null.</summary>
        public static string FormatOverdueNotice(DateTime? lastPosted, DateTime periodEnd) =>
            lastPosted.HasValue && periodEnd != default && lastPosted.Value.Date >= periodEnd.Date
                ? $"Bills are already posted up to {lastPosted.Value:dd-MM-yyyy}, the end of this period. Posting them again may create duplicates. Continue?"
                : null;

        /// <summary>
        /// Makes the bills that settle each party's open balance: one per day from the day after the
        /// last posted bill (or the period start), each at most <paramref name="billLimit"/>, received
        /// into the primary cash ledger and allocated against the party's outstanding bills.
        /// </summary>
        public static List<BillSummary> AllocateBills(string company, DateTime from, DateTime to, double billLimit, List<LedgerSummary> parties,
            List<AccountRecord> outstanding, List<string> warnings, DateTime? lastPosted)
        {
            var bills = new List<BillSummary>();
            // Billing starts the day after the last posted bill when that bill lies on or after
            // the period start. A last bill on the fifth day of the period starts billing on the
            // sixth, while a last bill before the period is ignored and billing starts at from.
            DateTime day = lastPosted.HasValue && lastPosted.Value.Date >= from.Date ? lastPosted.Value.Date.AddDays(1) : from.Date;
            // If that start is already past the period end, a warning is added and an empty list
            // is returned.
            if (day > to.Date)
            {
                warnings?.Add($"No days are left in the period after {day.AddDays(-1):dd-MM-yyyy}.");
                return bills;
            }
            int decimals = AmountRounding.GetDecimals(company);
            string cashLedger = CashLedger.GetPrimaryLedger(company);
            // One dictionary is shared by every BuildAllocations call across all parties and days,
            // so whatever it holds carries from one bill to the next; its keys compare ignoring
            // case.
            var allocated = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // A null party list counts as empty, and parties with a blank name are skipped.
            foreach (LedgerSummary party in (parties ?? new List<LedgerSummary>()).Where(party => !string.IsNullOrWhiteSpace(party.PartyName)))
            {
                double open = AmountRounding.RoundAmount(party.Total, decimals);
                // Balances not above the half unit for the company's decimals, including zero and
                // negative totals, produce no bill.
                if (open <= AmountRounding.HalfUnitFor(decimals))
                    continue;
                // A non-positive limit becomes the first such party's whole balance, so that party
                // is settled in one bill. Because the parameter itself is reassigned, later
                // parties keep that same limit.
                if (billLimit <= 0)
                    billLimit = open;
                while (open > AmountRounding.HalfUnitFor(decimals))
                {
                    // The day counter is not reset per party, so once the period is used up this
                    // party's remainder is reported and the loop moves on. Every later party with
                    // a balance then gets its own leftover warning at once.
                    if (day > to.Date)
                    {
                        warnings?.Add($"{party.PartyName}: {open.ToString("0.00", CultureInfo.InvariantCulture)} is left over at the end of the period.");
                        break;
                    }
                    // With an open balance of 2500 and a limit of 1000, this makes bills of 1000,
                    // 1000 and 500 on three consecutive days.
                    double amount = Math.Min(open, billLimit);
                    bills.Add(new BillSummary
                    {
                        Date = TextHelper.FormatDate(day),
                        DisplayDate = day.ToString(StringTable.DecodedString55(), CultureInfo.InvariantCulture),
                        Party = party.PartyName,
                        LedgerName = cashLedger,
                        BillType = StringTable.DecodedString112(),
                        Amount = amount,
                        Allocations = BillAllocator.BuildAllocations(party.PartyName, amount, false, outstanding, allocated, day, null, decimals),
                        LookupKey = StringTable.DecodedString78()
                    });
                    // Rounding after each subtraction keeps the remaining balance on the company's
                    // decimal grid, so the half-unit test compares clean values.
                    open = AmountRounding.RoundAmount(open - amount, decimals);
                    day = day.AddDays(1);
                }
            }
            return bills;
        }

        /// <summary>Posts each bill as a receipt of its amount from the party into its ledger, with its bill-wise allocations.</summary>
        public static VoucherHeader GenerateReport(string company, List<BillSummary> bills, IProgress<ProgressDialog.ProgressReport> progress,
            CancellationToken cancellationToken, Dictionary<BillSummary, string> originalKeys) =>
            BillAllocator2.PostVouchers(company, bills, bill => bill.Date + "|" + bill.Party + "|" + bill.Reference + "|" + bills.IndexOf(bill),
                invoice => BuildReport(invoice[0].Date, invoice[0].Party, VoucherLookup.DefaultReceiptName(company), invoice[0].Reference ?? invoice[0].VoucherNumber,
                    invoice[0].Amount, "", "", "", invoice[0].LedgerName, 0, 0, 0),
                (bill, status) => bill.LookupKey = status, originalKeys, progress, cancellationToken);
    }
}
