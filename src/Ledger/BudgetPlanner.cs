using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Allocation;
using App.Accounting;
using App.Strings;

namespace Ledger;

/// <summary>
/// "Budget": the lines to buy (item, stock ledger, quantity, rate). Calculate spreads them over
/// the stock lots of each ledger; the result is what "Post to Tally" posts. Lines are kept per company.
/// </summary>
public class BudgetPlanner : UserControl
{
    private const string RowsKey = "BudgetRows";
    private readonly DataGridView grid;
    private readonly Label footer;
    private readonly HashSet<int> dirtyRows = new HashSet<int>();

    public bool HasResults { get; private set; }

    public List<VoucherDetail> CalculatedItems { get; private set; } = new List<VoucherDetail>();

    public BudgetPlanner()
    {
        FormStyler.ConfigureContainer(this);
        Dock = DockStyle.Fill;
        BackColor = FormStyler.GridBackground;
        var header = FormStyler.CreateHeaderPanel("Budget", "Lines to buy; Calculate spreads them over the stock lots", null);
        var toolbar = FormStyler.CreateToolbarPanel();
        toolbar.Controls.Add(FormStyler.CreatePrimaryButton("Calculate", (s, e) => Calculate()));
        grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = true, AutoGenerateColumns = false };
        FormStyler.StyleDataGrid(grid);
        foreach (string column in new[] { "Item", "Ledger", "Quantity", "Rate", "Amount", "Status" })
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = column, HeaderText = column, ReadOnly = column == "Amount" || column == "Status" });
        grid.CellValueChanged += (s, e) => { if (e.RowIndex >= 0 && e.ColumnIndex <= 3) { dirtyRows.Add(e.RowIndex); HasResults = false; } };
        footer = FormStyler.CreateFooterLabel();
        Controls.Add(grid);
        Controls.Add(footer);
        Controls.Add(toolbar);
        Controls.Add(header);
        RestoreFromSettings();
    }

    /// <summary>Ends the edit in progress and keeps the lines.</summary>
    public void CommitEdits()
    {
        grid.EndEdit();
        SettingsStore.SetSetting(RowsKey, JsonSerializer.Serialize(Lines().Select(row => new[] { row.Item, row.Ledger, Text(row.Quantity), Text(row.Rate), row.Status }).ToList()), null);
    }

    /// <summary>Works out the amount of every line edited since the last time.</summary>
    public void RecalculateDirtyRows()
    {
        foreach (int index in dirtyRows.Where(index => index < grid.Rows.Count && !grid.Rows[index].IsNewRow))
        {
            DataGridViewRow row = grid.Rows[index];
            row.Cells["Amount"].Value = Text(Number(row.Cells["Quantity"].Value) * Number(row.Cells["Rate"].Value));
        }
        dirtyRows.Clear();
    }

    /// <summary>Counts the lines that cannot be posted and shows the count.</summary>
    public int CountRowWarnings()
    {
        int warnings = Lines().Count(row => RowProblem(row.Item, row.Ledger, row.Quantity, row.Rate) != null);
        footer.Text = $"{Lines().Count} lines" + (warnings > 0 ? $", {warnings} need attention" : "");
        return warnings;
    }

    public List<VoucherDetail> GetAllocationItems() =>
        Lines().Select(row => new VoucherDetail
        {
            Name = row.Item, ItemName = row.Item, LedgerName = row.Ledger, LineQuantity = row.Quantity, Quantity = row.Quantity,
            Rate = row.Rate, Amount = row.Quantity * row.Rate, LookupKey = string.IsNullOrWhiteSpace(row.Status) ? StringTable.DecodedString78() : row.Status
        }).ToList();

    /// <summary>Another company was chosen: its lines replace these, and earlier results are dropped.</summary>
    public void SwitchScenario()
    {
        HasResults = false;
        CalculatedItems = new List<VoucherDetail>();
        RestoreFromSettings();
    }

    public void RestoreFromSettings()
    {
        grid.Rows.Clear();
        List<string[]> saved;
        try { saved = JsonSerializer.Deserialize<List<string[]>>(SettingsStore.GetSetting(RowsKey, "[]", null)) ?? new List<string[]>(); }
        catch (JsonException) { saved = new List<string[]>(); }
        foreach (string[] line in saved.Where(line => line.Length >= 5))
            grid.Rows.Add(line[0], line[1], line[2], line[3], Text(Number(line[2]) * Number(line[3])), line[4]);
        dirtyRows.Clear();
        CountRowWarnings();
    }

    /// <summary>Marks each line with the status its posted lines got: posted only when all of them were.</summary>
    public void ApplyAllocationStatus(List<VoucherDetail> processed, DateTime periodEnd, DateTime postingEnd)
    {
        var byItem = (processed ?? new List<VoucherDetail>()).GroupBy(line => line.ItemName ?? "", StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.IsNewRow || !byItem.TryGetValue(row.Cells["Item"].Value?.ToString() ?? "", out var lines)) continue;
            row.Cells["Status"].Value = lines.All(line => AccountClassifier.IsPosted(line.LookupKey)) ? StringTable.CachedString497() : StringTable.CachedString590();
        }
        CommitEdits();
        footer.Text += $" · posted for the period to {(postingEnd != default ? postingEnd : periodEnd):dd-MM-yyyy}";
    }

    /// <summary>Why a line cannot be posted, or null.</summary>
    internal static string RowProblem(string item, string ledger, double quantity, double rate) =>
        string.IsNullOrWhiteSpace(item) ? "The item is missing."
        : string.IsNullOrWhiteSpace(ledger) ? "The ledger is missing."
        : quantity <= 0 ? "The quantity must be above zero."
        : rate <= 0 ? "The rate must be above zero."
        : null;

    private void Calculate()
    {
        CommitEdits();
        RecalculateDirtyRows();
        string company = LocalDatabase.ReadValue("LastCompany");
        CalculatedItems = OrderAllocator.Allocate(GetAllocationItems(), EntryBuilder.Build(company).Senses);
        HasResults = CalculatedItems.Count > 0;
        CountRowWarnings();
        footer.Text += $" · {CalculatedItems.Count} lines allocated";
    }

    private List<(string Item, string Ledger, double Quantity, double Rate, string Status)> Lines() =>
        grid.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow)
            .Select(row => (row.Cells["Item"].Value?.ToString()?.Trim(), row.Cells["Ledger"].Value?.ToString()?.Trim(),
                Number(row.Cells["Quantity"].Value), Number(row.Cells["Rate"].Value), row.Cells["Status"].Value?.ToString())).ToList();

    private static double Number(object value) =>
        double.TryParse(value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : 0d;

    private static string Text(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);
}
