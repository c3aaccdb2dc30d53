using System.Collections.Generic;
using System.Linq;
using Allocation;
using App.Accounting;

namespace Ledger;

/// <summary>
/// Finds postings of the last company that a previous session left unfinished: records still
/// marked as being posted, whose outcome in the accounting host is unknown.
/// </summary>
public static class Reconciler
{
    public class ReconcileResult
    {
        public string Message { get; set; }
        public bool Succeeded { get; set; }
    }

    public static List<ReconcileResult> LoadAll()
    {
        var results = new List<ReconcileResult>();
        string company = LocalDatabase.ReadValue("LastCompany");
        if (string.IsNullOrWhiteSpace(company))
            return results;
        int entries = LedgerQueries.GetVouchers(company).Count(entry => AccountClassifier.IsFailed(entry.LookupKey));
        int bills = LedgerQueries.GetVoucherItems(company).Count(bill => AccountClassifier.IsFailed(bill.LookupKey));
        if (entries > 0)
            results.Add(new ReconcileResult { Message = $"{company}: {entries} entries were not confirmed as posted. Check them in Tally before posting again.", Succeeded = false });
        if (bills > 0)
            results.Add(new ReconcileResult { Message = $"{company}: {bills} bills were not confirmed as posted. Check them in Tally before posting again.", Succeeded = false });
        return results;
    }
}
