using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Allocation;
using App.Accounting;

namespace Ledger;

/// <summary>
/// "Ledger Match": the imported statement lines of the company with the ledger each is posted to;
/// matches lines to ledgers from earlier postings, keeps manual choices and posts the lines to Tally.
/// </summary>
public class LedgerMatchControl : UserControl
{
    private readonly DataGridView grid;
    private readonly Label footer;
    private List<UsageReport> rows = new List<UsageReport>();

    public LedgerMatchControl()
    {
        FormStyler.ConfigureContainer(this);
        Dock = DockStyle.Fill;
        BackColor = FormStyler.GridBackground;
        var header = FormStyler.CreateHeaderPanel("Ledger Match", "Statement lines and the ledgers they post to", null);
        var toolbar = FormStyler.CreateToolbarPanel();
        toolbar.Controls.Add(FormStyler.CreatePrimaryButton("Post to Tally", (s, e) => Post()));
        toolbar.Controls.Add(FormStyler.CreateOutlineButton("Match ledgers", (s, e) => Match()));
        toolbar.Controls.Add(FormStyler.CreateOutlineButton("Save", (s, e) => Save()));
        grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AutoGenerateColumns = false };
        FormStyler.StyleDataGrid(grid);
        foreach (string column in new[] { "Date", "Narration", "Withdrawal", "Deposit", "Ledger", "Status" })
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = column, HeaderText = column, ReadOnly = column != "Ledger" });
        footer = FormStyler.CreateFooterLabel();
        Controls.Add(grid);
        Controls.Add(footer);
        Controls.Add(toolbar);
        Controls.Add(header);
        SwitchLedger();
    }

    private static string Company => LocalDatabase.ReadValue("LastCompany") ?? "";

    /// <summary>Loads the lines of the selected company.</summary>
    public void SwitchLedger()
    {
        try { rows = LedgerQueries.GetBillRows(Company); }
        catch (Exception ex) { rows = new List<UsageReport>(); ServiceGateway.LogError("Ledger match", ex); }
        grid.Rows.Clear();
        foreach (UsageReport row in rows)
            grid.Rows[grid.Rows.Add(row.Period, row.Owner, row.Total, row.Tax, row.Description, row.Token)].Tag = row;
        footer.Text = $"{rows.Count} lines, {rows.Count(row => string.IsNullOrWhiteSpace(row.Description))} without a ledger";
    }

    private void ReadLedgers()
    {
        grid.EndEdit();
        foreach (DataGridViewRow gridRow in grid.Rows)
            if (gridRow.Tag is UsageReport row)
                row.Description = gridRow.Cells["Ledger"].Value?.ToString();
    }

    private void Save()
    {
        ReadLedgers();
        LedgerQueries.SaveBillRows(Company, rows);
        SwitchLedger();
    }

    private void Match()
    {
        ReadLedgers();
        int matched = LedgerQueries.ApplyLedgerGroups(Company, rows);
        LedgerQueries.SaveBillRows(Company, rows);
        SwitchLedger();
        FormStyler.ShowMessageDialog("Ledger match", $"{matched} lines matched.", true, false);
    }

    private void Post()
    {
        ReadLedgers();
        List<UsageReport> ready = rows.Where(row => !string.IsNullOrWhiteSpace(row.Description) && !AccountClassifier.IsPosted(row.Token)).ToList();
        if (ready.Count == 0)
        {
            FormStyler.ShowMessageDialog("Nothing to post", "No line has a ledger and is still unposted.", false, true);
            return;
        }
        var outcome = ProgressDialog.ShowProgress(this, "Posting to Tally…", 1, (progress, token) => StatementParser.ImportBatch(Company, ready, progress, token));
        if (outcome.Cancelled) return;
        LedgerQueries.SaveBillRows(Company, rows);
        SwitchLedger();
        var result = outcome.Result as VoucherHeader;
        FormStyler.ShowMessageDialog(result != null && result.SkippedCount == 0 ? "Posting complete" : "Posting finished with problems",
            result == null ? outcome.ErrorMessage : $"Created {result.CreatedCount}, altered {result.AlteredCount}, skipped {result.SkippedCount}.\n" + string.Join("\n", result.Tags),
            result != null && result.SkippedCount == 0, false);
    }
}
