/*
 * Splits a payment amount over a party's open bills and returns the bill-wise lines to post with
 * it. Both allocators use one candidate list: the party's bills with a name, not excluded, above
 * tolerance and not after the cutoff, sorted by date and then name. A caller-owned dictionary,
 * keyed per bill, holds how much of each bill earlier calls have already used. Each allocator
 * subtracts that figure to find what is left, then adds its own use back. Any amount that no bill
 * absorbs becomes one trailing on-account or new-reference line.
 */
using System.Globalization;
using Reporting2;
using TaldeTor.Models;

namespace Reconciliation;

public static class BillAllocator
{
    /// <summary>
    /// Bills on the payment's own side, chosen by isCredit, absorb the amount. Bills on the
    /// opposite side are only used to offset, and each offset adds back to what own-side bills may
    /// take. Returns an empty list when the rounded amount is within tolerance or the party is
    /// blank.
    /// </summary>
    public static List<BillAllocation> Allocate(string partyLedger,
                                                double amount,
                                                bool isCredit,
                                                IEnumerable<Transaction>? pendingBills,
                                                Dictionary<string, double> availableBalances,
                                                DateTime? cutoffDate = null,
                                                string? onAccountName = null,
                                                int decimalPlaces = 2)
    {
        double R(double value) => DecimalSettings.RoundAmount(value, decimalPlaces);
        List<BillAllocation> result = [];
        double tolerance = DecimalSettings.RoundingTolerance(decimalPlaces);
        // The sign is dropped and direction comes only from isCredit, so -100 and 100 allocate
        // alike.
        amount = R(Math.Abs(amount));
        if (amount <= tolerance || string.IsNullOrWhiteSpace(partyLedger)) return result;
        // With null, a local dictionary is used, so usage is tracked only inside this call and the
        // caller sees none of it.
        availableBalances ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        string billTypeName = isCredit ? Resources.Messages.CreditBillType() : Resources.Messages.DebitBillType();
        double remaining = amount;
        List<Transaction> candidates = [.. CandidateBills(partyLedger, pendingBills, cutoffDate, tolerance)];
        // Opposite-side bills come first, so their offsets raise remaining before own-side bills
        // are consumed. Each group keeps the date-then-name order.
        IEnumerable<Transaction> orderedCandidates = candidates.Where(b => !IsNewReferenceBill(b, billTypeName)).Concat(candidates.Where(b => IsNewReferenceBill(b, billTypeName)));

        double existingReferenceBalance = 0d;
        foreach (Transaction bill in candidates.Where(b => IsNewReferenceBill(b, billTypeName)))
        {
            double existingAllocated = availableBalances.TryGetValue(BillKey(partyLedger, bill), out double allocated) ? allocated : 0d;
            double billAvailable = R(bill.Amount - existingAllocated);
            if (billAvailable > tolerance) existingReferenceBalance = R(existingReferenceBalance + billAvailable);
        }
        // Offsetting is capped at how far the open own-side balance exceeds the payment. Example:
        // a payment of 100, own-side bills with 150 open and an opposite bill of 80 give a cap of
        // 50. The opposite bill takes 50 and remaining rises to 150, which clears the own-side
        // bills, so the lines net 150 - 50 = 100. When the payment covers the whole own-side
        // balance, the cap is 0.
        double pendingNewReferenceAmount = R(Math.Max(0d, existingReferenceBalance - amount));

        foreach (Transaction bill in orderedCandidates)
        {
            string key = BillKey(partyLedger, bill);
            double allocated = availableBalances.TryGetValue(key, out double existing) ? existing : 0d;
            double available = R(bill.Amount - allocated);
            if (available <= tolerance) continue;

            // Any BillType other than the credit marker counts as debit, the same mapping
            // IsNewReferenceBill uses.
            string allocationType = string.Equals(bill.BillType, Resources.Messages.CreditMarker(), StringComparison.OrdinalIgnoreCase)
                ? Resources.Messages.CreditBillType()
                : Resources.Messages.DebitBillType();
            double use;
            if (string.Equals(allocationType, billTypeName, StringComparison.OrdinalIgnoreCase))
            {
                if (remaining <= tolerance) continue;
                use = R(Math.Min(available, remaining));
                if (use <= tolerance) continue;
                remaining = R(remaining - use);
            }
            else
            {
                if (pendingNewReferenceAmount <= tolerance) continue;
                use = R(Math.Min(available, pendingNewReferenceAmount));
                if (use <= tolerance) continue;
                pendingNewReferenceAmount = R(pendingNewReferenceAmount - use);
                // The offset widens what own-side bills may absorb, which keeps the net of the
                // posted lines equal to the payment.
                remaining = R(remaining + use);
            }

            // This is the running used total, so a later call for another voucher sees this bill's
            // use.
            availableBalances[key] = allocated + use;
            result.Add(new BillAllocation
            {
                BillType = IsOnAccount(bill) ? Resources.Messages.OnAccountBillType() : Resources.Messages.AgainstReferenceBillType(),
                Name = IsOnAccount(bill) ? Resources.Messages.EmptyValue() : bill.Name,
                Amount = use,
                Side = allocationType
            });
        }

        // Leftover goes to one line on the payment's side. It is a new reference under the trimmed
        // onAccountName when one is given, otherwise an on-account line with an empty name.
        if (remaining > tolerance)
        {
            bool usesResidualName = !string.IsNullOrWhiteSpace(onAccountName);
            result.Add(new BillAllocation
            {
                BillType = usesResidualName ? Resources.Messages.NewReferenceBillType() : Resources.Messages.OnAccountBillType(),
                Name = usesResidualName ? onAccountName!.Trim() : Resources.Messages.EmptyValue(),
                Amount = remaining,
                Side = billTypeName
            });
        }

        return result;
    }

    /// <summary>
    /// Takes only own-side bills that are not on-account, oldest first, with no offsetting, and
    /// stops once the amount is spent. The guards, dictionary handling and trailing line match
    /// Allocate.
    /// </summary>
    public static List<BillAllocation> AllocateAgainstSelectedReference(string partyLedger,
                                                                        double amount,
                                                                        string billTypeName,
                                                                        IEnumerable<Transaction>? pendingBills,
                                                                        Dictionary<string, double> availableBalances,
                                                                        DateTime? cutoffDate,
                                                                        string? onAccountName,
                                                                        int decimalPlaces = 2)
    {
        double R(double value) => DecimalSettings.RoundAmount(value, decimalPlaces);
        List<BillAllocation> result = [];
        double tolerance = DecimalSettings.RoundingTolerance(decimalPlaces);
        amount = R(Math.Abs(amount));
        if (amount <= tolerance || string.IsNullOrWhiteSpace(partyLedger)) return result;
        availableBalances ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        double remaining = amount;
        foreach (Transaction bill in CandidateBills(partyLedger, pendingBills, cutoffDate, tolerance)
                     .Where(b => !IsOnAccount(b) && IsNewReferenceBill(b, billTypeName)))
        {
            if (remaining <= tolerance) break;
            string key = BillKey(partyLedger, bill);
            double allocated = availableBalances.TryGetValue(key, out double existing) ? existing : 0d;
            double available = R(bill.Amount - allocated);
            if (available <= tolerance) continue;

            double use = R(Math.Min(available, remaining));
            if (use <= tolerance) continue;
            availableBalances[key] = allocated + use;
            remaining = R(remaining - use);
            result.Add(new BillAllocation { BillType = Resources.Messages.AgainstReferenceBillType(), Name = bill.Name, Amount = use, Side = billTypeName });
        }

        if (remaining > tolerance)
        {
            bool usesResidualName = !string.IsNullOrWhiteSpace(onAccountName);
            result.Add(new BillAllocation
            {
                BillType = usesResidualName ? Resources.Messages.NewReferenceBillType() : Resources.Messages.OnAccountBillType(),
                Name = usesResidualName ? onAccountName!.Trim() : Resources.Messages.EmptyValue(),
                Amount = remaining,
                Side = billTypeName
            });
        }

        return result;
    }

    /// <summary>
    /// Gives the net open balance: credit bills count positive and all others negative, so credit
    /// 500 with debit 200 gives 300. The tracking dictionary is not consulted.
    /// </summary>
    public static double PendingAmount(string partyLedger, IEnumerable<Transaction>? pendingBills, DateTime? cutoffDate, int decimalPlaces = 2)
    {
        double tolerance = DecimalSettings.RoundingTolerance(decimalPlaces);
        return DecimalSettings.RoundAmount(CandidateBills(partyLedger, pendingBills, cutoffDate, tolerance).Sum(SignedAmount), decimalPlaces);
    }

    /// <summary>
    /// ToList makes the sequence concrete, so repeated enumeration in Allocate does not filter and
    /// sort again. Bills with an unreadable date sort last because ParseDate yields
    /// DateTime.MaxValue.
    /// </summary>
    private static IEnumerable<Transaction> CandidateBills(string partyLedger,
                                                            IEnumerable<Transaction>? pendingBills,
                                                            DateTime? cutoffDate,
                                                            double tolerance)
        => (pendingBills ?? Enumerable.Empty<Transaction>())
            .Where(bill => bill != null
                           && string.Equals(bill.PartyLedger, partyLedger, StringComparison.OrdinalIgnoreCase)
                           && !string.IsNullOrWhiteSpace(bill.Name)
                           && !string.Equals(bill.Name, Resources.Messages.ExcludedBillName(), StringComparison.OrdinalIgnoreCase)
                           && bill.Amount > tolerance
                           && !IsAfterCutoff(bill, cutoffDate))
            .OrderBy(b => ParseDate(b.BillDate))
            .ThenBy(b => b.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static double SignedAmount(Transaction bill)
        => string.Equals(bill.BillType, Resources.Messages.CreditMarker(), StringComparison.OrdinalIgnoreCase) ? bill.Amount : -bill.Amount;

    private static bool IsNewReferenceBill(Transaction b, string billTypeName)
        => string.Equals(
               string.Equals(b.BillType, Resources.Messages.CreditMarker(), StringComparison.OrdinalIgnoreCase) ? Resources.Messages.CreditBillType() : Resources.Messages.DebitBillType(),
               billTypeName,
               StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whole days are compared, so a bill dated on the cutoff day is kept. A bill with an
    /// unparsable date is never excluded.
    /// </summary>
    private static bool IsAfterCutoff(Transaction bill, DateTime? cutoffDate)
        => cutoffDate.HasValue && TryParseDate(bill.BillDate, out DateTime dt) && dt.Date > cutoffDate.Value.Date;

    private static bool IsOnAccount(Transaction bill)
        => string.Equals(bill.RefType, Resources.Messages.OnAccountBillType(), StringComparison.OrdinalIgnoreCase)
           || string.Equals(bill.Name, Resources.Messages.OnAccountBillType(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// All identifying fields and the invariant-formatted amount form the key. Bills differing in
    /// any of them are tracked apart, while two identical bills share one used total.
    /// </summary>
    private static string BillKey(string party, Transaction bill)
        => string.Join(Resources.Messages.BillKeySeparator(),
                       party ?? Resources.Messages.EmptyValue(),
                       bill.Name ?? Resources.Messages.EmptyValue(),
                       bill.RefType ?? Resources.Messages.EmptyValue(),
                       bill.BillType ?? Resources.Messages.EmptyValue(),
                       bill.BillDate ?? Resources.Messages.EmptyValue(),
                       bill.Amount.ToString(Resources.Messages.AmountKeyFormat(), CultureInfo.InvariantCulture));

    private static DateTime ParseDate(string? value)
        => TryParseDate(value, out DateTime parsed) ? parsed : DateTime.MaxValue;

    /// <summary>
    /// Tries the accounting date format exactly with the invariant culture, then falls back to a
    /// general parse in the current culture.
    /// </summary>
    private static bool TryParseDate(string? value, out DateTime parsed)
        => DateTime.TryParseExact(value ?? Resources.Messages.EmptyValue(), Resources.Messages.TallyDateFormat(), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) || DateTime.TryParse(value, out parsed);
}
