using System.Drawing;
using System.Windows.Forms;
using Allocation;

namespace Ledger;

/// <summary>A read-only list of the entries stored for a company.</summary>
public static class EntryBrowserDialog
{
    public static void ShowFor(Control owner, string company)
    {
        using var form = new Form { Text = "Entries of " + company, Size = new Size(900, 560), StartPosition = FormStartPosition.CenterParent, BackColor = FormStyler.GridBackground, Font = FormStyler.BodyFont };
        FormStyler.ConfigureContainer(form);
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false };
        FormStyler.StyleDataGrid(grid);
        foreach (string header in new[] { "Date", "Type", "Number", "Ledger", "Item", "Amount", "Status" })
            grid.Columns.Add(header, header);
        foreach (var entry in LedgerQueries.GetVouchers(company))
            grid.Rows.Add(entry.DisplayDate ?? entry.Date, entry.VoucherType, entry.VoucherNumber, entry.LedgerName, entry.ItemName, entry.Amount, entry.LookupKey);
        form.Controls.Add(grid);
        form.ShowDialog(owner?.FindForm());
    }
}
