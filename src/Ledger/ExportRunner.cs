using System.Collections.Generic;
using System.Windows.Forms;
using Allocation;
using App.Accounting;
using App.Strings;

namespace Ledger;

internal static class ExportRunner
{
    public static PositionHistory.HistoryResult RunExport(Control owner, WordEntry request, List<VoucherDetail> details, out bool proceed)
    {
        proceed = true;
        ProgressDialog.ProgressOutcome outcome = ProgressDialog.ShowIndeterminateProgress(owner, StringTable.BuildingHistoryTitle(), (System.IProgress<ProgressDialog.ProgressReport> progress, System.Threading.CancellationToken token) => PositionHistory.BuildFromRequest(request, details, delegate(string s)
        {
            System.IProgress<ProgressDialog.ProgressReport> reporter = progress;
            if (reporter != null)
            {
                ProgressDialog.ProgressReport report = new ProgressDialog.ProgressReport();
                report.StatusText = s;
                reporter.Report(report);
            }
        }, token));
        if (outcome.Cancelled)
        {
            proceed = false;
            return null;
        }
        if (outcome.Result is PositionHistory.HistoryResult result)
        {
            return result;
        }
        DialogResult dialogResult = MessageBox.Show(owner, StringTable.HistoryFailedPrefix() + (outcome.ErrorMessage ?? StringTable.UnknownError()) + StringTable.HistoryFailedSuffix(), StringTable.HistoryFailedCaption(), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
        proceed = dialogResult == DialogResult.Yes;
        return null;
    }
}
