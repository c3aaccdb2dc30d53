/*
 * Lists the ledger rows loaded for one source key in a grid, and lets the user filter, rename or
 * delete them. Reload fetches the rows into the records list and then calls ApplyFilter.
 * ApplyFilter rebuilds every grid row from that list, and each row's Tag holds its record. Editing
 * the alias column saves the new text by the record's Version and updates the cached record in
 * place. Deleting saves first and then reloads, so the grid always reflects the stored data.
 */
using Allocation;
using App.Strings;
using Ledger;

namespace App.Accounting;

public class RecordBrowserForm : Form
{
    public static void ShowBrowser(Control owner, string sourceKey)
    {
        using var form = new RecordBrowserForm(sourceKey);
        form.ShowDialog(owner as Form ?? owner?.FindForm());
    }

    private readonly string sourceKey;
    /// <summary>
    /// In-memory cache of the loaded rows; filtering reads only this list and never queries again.
    /// </summary>
    private List<ExportOptions> records = new List<ExportOptions>();
    private readonly DataGridView grid;
    private readonly TextBox searchBox;
    private readonly Label statusLabel;

    private RecordBrowserForm(string key)
    {
        FormStyler.ConfigureContainer(this);
        FormStyler.ClampFormToScreen(this);
        sourceKey = key ?? StringTable.DecodedString35();
        Text = StringTable.aEn();
        Width = 820; Height = 560;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = FormStyler.GridBackground; Font = FormStyler.BodyFont;
        MinimizeBox = false;

        var header = FormStyler.CreateHeaderPanel(StringTable.aEn(), StringTable.aEO());
        var toolbar = FormStyler.CreateToolbarPanel();
        var reloadButton = FormStyler.CreateOutlineButton(StringTable.aEo(), (s, e) => Reload());
        var resetButton = FormStyler.CreateTertiaryButton(StringTable.aEP(), (s, e) => ResetSelected());
        var searchLabel = new Label { Text = StringTable.aEp(), AutoSize = true,
                             Padding = new Padding(12, 8, 4, 0),
                             ForeColor = FormStyler.SubtextColor, Font = FormStyler.CaptionFont };
        searchBox = new TextBox { Width = 220, BorderStyle = BorderStyle.FixedSingle,
                                    BackColor = FormStyler.WhiteColor, ForeColor = FormStyler.TextColor, Font = FormStyler.BodyFont };
        // Refilters on every keystroke against the cached records.
        searchBox.TextChanged += (s, e) => ApplyFilter();

        toolbar.Controls.Add(reloadButton); toolbar.Controls.Add(resetButton); toolbar.Controls.Add(searchLabel); toolbar.Controls.Add(searchBox);

        grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false };
        FormStyler.StyleDataGrid(grid);
        grid.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Column indexes matter: 0 source, 1 editable alias, 2 status, 3 precision, 4 formatted
        // date. OnCellEndEdit and ApplyFilter use indexes 1 and 2 directly.
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.aEQ(), FillWeight = 220, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.nC(), FillWeight = 240 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.aEq(), FillWeight = 70, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.aER(), FillWeight = 50, ReadOnly = true,
                                                        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.aEr(), FillWeight = 130, ReadOnly = true });
        grid.CellEndEdit += OnCellEndEdit;
        // Handling the event and cancelling it stops the grid from showing its default error
        // dialog for a bad cell value.
        grid.DataError += (s, e) => e.Cancel = true;

        statusLabel = FormStyler.CreateFooterLabel();
        // The filling grid is added first so it sits at the front of the z-order and is laid out
        // last, taking whatever space the docked header, toolbar and footer leave.
        Controls.Add(grid); Controls.Add(statusLabel); Controls.Add(toolbar); Controls.Add(header);
        // Must come after grid, searchBox and statusLabel are created, because ApplyFilter uses
        // all three.
        Reload();
    }

    private void Reload()
    {
        records = LedgerQueries.GetLedgerFlags(sourceKey);
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        grid.Rows.Clear();
        string filter = searchBox.Text.Trim();
        // Matches if either the path or the name contains the filter, using TextNormalizer's
        // comparison.
        var visible = string.IsNullOrEmpty(filter) ? records :
            records.Where(r => TextNormalizer.ContainsNormalized(r.FilePath, filter) || TextNormalizer.ContainsNormalized(r.FileName, filter)).ToList();
        foreach (var record in visible)
        {
            // Status follows a fixed priority: IncludeTotals, then IncludeHeader, then
            // IncludeEmpty, then a default.
            string status = record.IncludeTotals ? StringTable.aEt() : record.IncludeHeader ? StringTable.aET()
                      : record.IncludeEmpty ? StringTable.aEs() : StringTable.aES();
            string alias = record.IncludeTotals ? StringTable.aEU() : record.FileName;
            string key = StatementParser.StripKeyPrefix(record.FilePath);
            // If StripKeyPrefix finds a key, the key is shown wrapped. Otherwise a path with the
            // cached prefix has that prefix replaced by a label, and any other path is shown as
            // is.
            string source = key != null
                ? StringTable.aEV() + key + StringTable.aEv()
                : (record.FilePath ?? StringTable.DecodedString35()).StartsWith(StringTable.CachedString500(), StringComparison.Ordinal)
                    ? StringTable.aEu() + record.FilePath.Substring(StringTable.CachedString500().Length) : record.FilePath;
            int index = grid.Rows.Add(source, alias, status, record.Precision, DateFormatter.FormatDate(record.Encoding, StringTable.DecodedString257()));
            // Totals rows show a fixed alias, so their alias cell is locked and greyed out and
            // never reaches OnCellEndEdit through editing.
            if (record.IncludeTotals) { grid.Rows[index].Cells[1].ReadOnly = true; grid.Rows[index].DefaultCellStyle.ForeColor = FormStyler.DisabledTextColor; }
            grid.Rows[index].Tag = record;
        }
        // Footer shows the visible count against the total, plus the source key when one is set.
        statusLabel.Text = StringTable.DecodedString19() + visible.Count + StringTable.CachedString384() + records.Count + StringTable.aEW()
                 + (string.IsNullOrEmpty(sourceKey) ? StringTable.DecodedString35() : StringTable.aEw() + sourceKey);
    }

    private void OnCellEndEdit(object sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex != 1) return;
        if (grid.Rows[e.RowIndex].Tag is not ExportOptions record) return;
        string text = grid.Rows[e.RowIndex].Cells[1].Value?.ToString()?.Trim() ?? StringTable.DecodedString35();
        // A cleared cell restores the previous alias without saving anything.
        if (string.IsNullOrEmpty(text)) { grid.Rows[e.RowIndex].Cells[1].Value = record.FileName; return; }
        if (string.Equals(text, record.FileName, StringComparison.Ordinal)) return;
        LedgerQueries.UpdateLedgerNote(record.Version, text);
        record.FileName = text;
        // Keeps the cached record in line with the saved rename, so a later refilter shows the
        // same status as the one written into column 2 here.
        record.IncludeHeader = true; record.IncludeEmpty = false;
        grid.Rows[e.RowIndex].Cells[2].Value = StringTable.aET();
    }

    private void ResetSelected()
    {
        // Only rows tagged with a record count; an empty selection does nothing.
        var selected = grid.SelectedRows.Cast<DataGridViewRow>()
            .Where(row => !row.IsNewRow && row.Tag is ExportOptions).Select(row => (ExportOptions)row.Tag).ToList();
        if (selected.Count == 0) return;
        if (MessageBox.Show(StringTable.aEX() + selected.Count + StringTable.aEx(),
            StringTable.aEY(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        foreach (var record in selected) LedgerQueries.DeleteLedgerRow(record.Version);
        // Reloading drops the deleted rows from the cache, and the current search text is applied
        // again.
        Reload();
    }
}
