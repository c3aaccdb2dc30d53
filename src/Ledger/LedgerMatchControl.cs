using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Allocation;
using App.Accounting;

namespace Ledger;

/// <summary>
/// "Ledger Match": the imported statement lines of the company with the ledger each is posted to;
/// imports a statement file, matches lines to ledgers from earlier postings, splits a line over
/// several ledgers, keeps manual choices and posts the lines to Tally.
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
        toolbar.Controls.Add(FormStyler.CreateOutlineButton("Split line", (s, e) => Split()));
        toolbar.Controls.Add(FormStyler.CreateOutlineButton("Import statement", (s, e) => Import()));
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

    /// <summary>
    /// Reads a statement file into lines of the company and its bank ledger, asking for the file's
    /// password for as long as it does not open (flagged once a given password was wrong), tags the
    /// lines from the company's rules and merges them into the panel's rows. Returns the counts of
    /// added, repeated and already listed lines; null when the password prompt was cancelled.
    /// </summary>
    internal static (int, int, int)? ImportStatement(string path, string company, string bankLedger, Func<bool, string> askPassword)
    {
        List<UsageReport> records = null;
        string password = null;
        while (records == null)
        {
            try { records = StatementParser.LoadFileRecords(path, company, bankLedger, password); }
            catch (StatementParser.ValidationException ex)
            {
                password = askPassword(ex.IsFlagged);
                if (password == null) return null;
            }
        }
        StatementParser.AssignTags(records, null, bankLedger, false, mappings: LedgerQueries.GetLedgerFlags(company), sections: LedgerQueries.GetLedgerAllocations(company),
            filters: LedgerQueries.GetLedgerProfiles(company), accounts: LedgerQueries.GetClosingRecords(company));
        return LedgerQueries.MergeBillRows(company, records);
    }

    private void Import()
    {
        using var dialog = new OpenFileDialog { Title = "Choose a statement file", Filter = "Statements|*.pdf;*.xls;*.xlsx;*.ods;*.csv;*.txt;*.htm;*.html|All files|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            Save();
            var merged = ImportStatement(dialog.FileName, Company, CashLedger.GetPrimaryLedger(Company),
                flagged => PasswordDialog.Prompt(this, Path.GetFileName(dialog.FileName), flagged));
            if (merged == null) return;
            SwitchLedger();
            FormStyler.ShowMessageDialog("Statement imported", $"{merged.Value.Item1} lines added, {merged.Value.Item2} repeated in the file, {merged.Value.Item3} already listed.", true, false);
        }
        catch (Exception ex)
        {
            ServiceGateway.LogError("Statement import", ex);
            FormStyler.ShowMessageDialog("Statement import failed", ex.Message, false, true);
        }
    }

    /// <summary>Splits the selected line over several ledgers; the largest share's ledger becomes the line's ledger.</summary>
    private void Split()
    {
        ReadLedgers();
        if (grid.CurrentRow?.Tag is not UsageReport row) return;
        var split = SplitDialog.Prompt(this, row, LedgerQueries.GetLedgerNamesOrFallback(Company), false);
        if (split == null) return;
        row.Lines = split.Value.Entries;
        row.Description = split.Value.Entries.OrderByDescending(line => line.Amount).First().Name;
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
