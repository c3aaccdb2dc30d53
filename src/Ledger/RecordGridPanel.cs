/*
 * Read-only panel listing the records from LedgerQueries.GetSettingsList, one row per record
 * across nine text columns. The toolbar can reload the rows or open RecordBrowserForm. After a Yes
 * confirmation, it clears the query cache and reloads. A row whose seventh column holds a positive
 * integer is painted with the danger tint, and other rows alternate two backgrounds.
 */
using App.Accounting;
using System;
using System.Windows.Forms;
using Allocation;
using App.Strings;

namespace Ledger;

public class RecordGridPanel : UserControl
{
    private readonly DataGridView grid;

    public RecordGridPanel()
    {
        FormStyler.ConfigureContainer(this);
        Dock = DockStyle.Fill;
        BackColor = FormStyler.GridBackground;

        var topPanel = FormStyler.CreateHeaderPanel(StringTable.DecodedString3502(), StringTable.DecodedString3503(), null);

        var bottomPanel = FormStyler.CreateToolbarPanel();
        bottomPanel.Controls.Add(FormStyler.CreatePrimaryButton(StringTable.DecodedString3149(), OnRefreshClick));
        bottomPanel.Controls.Add(FormStyler.CreateOutlineButton(StringTable.DecodedString3504(), OnBrowseClick));
        bottomPanel.Controls.Add(FormStyler.CreateTertiaryButton(StringTable.DecodedString3505(), OnClearAllClick));

        grid = new DataGridView();
        grid.Dock = DockStyle.Fill;
        grid.AllowUserToAddRows = false;
        grid.ReadOnly = true;
        grid.AutoGenerateColumns = false;

        FormStyler.StyleDataGrid(grid);

        _ = grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.DecodedString3506(), FillWeight = 14 });
        _ = grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.DecodedString173(), FillWeight = 18 });
        _ = grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.DecodedString3186(), FillWeight = 12 });
        _ = grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.DecodedString3507(), FillWeight = 6, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _ = grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.DecodedString175(), FillWeight = 7, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _ = grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.DecodedString176(), FillWeight = 7, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _ = grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.DecodedString177(), FillWeight = 7, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _ = grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.DecodedString178(), FillWeight = 8, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _ = grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.DecodedString179(), FillWeight = 22 });

        grid.RowPrePaint += Grid_RowPrePaint;

        // WinForms docks controls in reverse order of addition, so the grid added first is laid
        // out after the two panels.
        Controls.Add(grid);
        Controls.Add(bottomPanel);
        Controls.Add(topPanel);

        ReloadRows();
    }

    public void ReloadRows()
    {
        // Every row is rebuilt from a fresh query. The cell order must match the nine columns
        // added above, because Grid_RowPrePaint reads the seventh one by index.
        grid.Rows.Clear();

        foreach (var record in LedgerQueries.GetSettingsList())
        {
            // The Notes field is shown as a date, using a pattern from the string table.
            _ = grid.Rows.Add(
                DateFormatter.FormatDate(record.Notes, StringTable.DecodedString257()),
                record.Title,
                record.Category,
                record.Quantity,
                record.Rank,
                record.Year,
                record.Offset,
                record.Total,
                record.Author);
        }
    }

    private void Grid_RowPrePaint(object? sender, DataGridViewRowPrePaintEventArgs e)
    {
        // Guards the row lookup below against indexes outside the current rows.
        if (e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count)
        {
            return;
        }

        // Index 6 is the column filled from record.Offset. Its text must parse as an int above
        // zero to tint the row: 3 tints it, while 0 or non-numeric text gives white on even rows
        // and the alternate colour on odd ones.
        var preservedCell = grid.Rows[e.RowIndex].Cells[6];
        var preservedCount = 0;
        var hasPreservedCount = preservedCell?.Value is not null
            && int.TryParse(preservedCell.Value.ToString(), out preservedCount);

        grid.Rows[e.RowIndex].DefaultCellStyle.BackColor = hasPreservedCount && preservedCount > 0
            ? FormStyler.DangerTint
            : e.RowIndex % 2 == 0 ? FormStyler.WhiteColor : FormStyler.AlternateRowColor;
    }

    private void OnRefreshClick(object? sender, EventArgs e)
    {
        ReloadRows();
    }

    private void OnBrowseClick(object? sender, EventArgs e)
    {
        // The value passed to the browser is read from LocalDatabase, falling back to the
        // DecodedString35 entry when the read returns null.
        RecordBrowserForm.ShowBrowser(this, LocalDatabase.ReadValue(StringTable.DecodedString16()) ?? StringTable.DecodedString35());
    }

    private void OnClearAllClick(object? sender, EventArgs e)
    {
        // Nothing is cleared unless the answer is Yes. The cache is cleared before ReloadRows, so
        // the reloaded rows come from the cleared cache.
        if (MessageBox.Show(StringTable.DecodedString3508(), StringTable.DecodedString3144(), MessageBoxButtons.YesNo) == DialogResult.Yes)
        {
            LedgerQueries.ClearCache();
            ReloadRows();
        }
    }
}
