using System.Windows.Forms;
using Allocation;
using App.Strings;

namespace Ledger;

internal static class BatchActionConfirmation
{
    public static bool Confirm(Control owner, string name)
    {
        string detail = null;
        ProgressDialog.ProgressOutcome outcome = ProgressDialog.ShowProgress(owner, StringTable.FetchingPartyTitle(), 4, delegate(System.IProgress<ProgressDialog.ProgressReport> progress, System.Threading.CancellationToken token)
        {
            return PartyDataService.TryFetchParty(name, out detail, progress, token);
        });
        if (outcome.Cancelled)
        {
            return false;
        }
        if (outcome.Result is bool && (bool)outcome.Result)
        {
            return true;
        }
        int count = LedgerQueries.GetStockRecords(name).Count;
        return MessageBox.Show(owner, StringTable.FetchFailedPrefix() + (detail ?? outcome.ErrorMessage ?? StringTable.UnknownError()) + StringTable.FetchFailedSeparator() + ((count > 0) ? (StringTable.StockCountPrefix() + count + StringTable.StockCountSuffix() + StringTable.ContinueQuestion()) : StringTable.NoStockMessage()), StringTable.FetchFailedCaption(), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }
}
