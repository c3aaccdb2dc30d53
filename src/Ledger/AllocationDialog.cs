/*
 * A modal WinForms dialog that splits a target quantity across stock items, with one grid row per
 * item showing its available amount and an editable allocated amount. Every committed edit
 * rewrites the cell in normalised form and calls UpdateSummary, which totals the rows, runs
 * Validate and enables OK only when no error comes back. The fill button tops up the current row
 * with the unallocated remainder. Show is the only entry point: Confirm fills _result and
 * _remaining, and Show reads them after ShowDialog returns OK.
 */
namespace Ledger;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App.Strings;

/// <summary>
/// 分配弹窗：把目标数量分配到各个库存项上（每项不超过可用数量，合计不超过目标数量）。
/// </summary>
public sealed class AllocationDialog : Form
{
    /// <summary>
    /// These indices must match the order in which the constructor adds the three columns.
    /// </summary>
    private const int ItemColumn = 0;
    private const int AvailableColumn = 1;
    private const int AllocatedColumn = 2;

    private readonly string _itemTitle;
    private readonly string _unit;
    private readonly int? _decimalPlaces;
    /// <summary>
    /// Rounded once in the constructor. A target of zero or less means no upper limit: the total
    /// check is skipped, the fill button is hidden, and at least one positive allocation is
    /// required instead.
    /// </summary>
    private readonly double _target;
    private readonly DataGridView _grid;
    private readonly Label _summaryLabel;
    private readonly Label _statusLabel;
    private readonly Button _okButton;
    /// <summary>
    /// Stays null unless Confirm passes validation, so Show treats a null result as a cancel.
    /// </summary>
    private List<(string, double)>? _result;
    private double _remaining;

    /// <summary>显示分配弹窗；确认时返回（分配结果，剩余未分配数量），取消时返回 <c>null</c>。</summary>
    public static (List<(string, double)>, double)? Show(IWin32Window owner, string title, string? unit, int? decimalPlaces,
        double target, List<(string, double)> stock, IDictionary<string, double>? existing)
    {
        using var dialog = new AllocationDialog(title, unit, decimalPlaces, target, stock, existing);
        // Both the dialog result and the stored result are checked, so closing through any path
        // other than Confirm returns null.
        if (dialog.ShowDialog(owner) != DialogResult.OK || dialog._result == null)
            return null;
        return (dialog._result, dialog._remaining);
    }

    private AllocationDialog(string title, string? unit, int? decimalPlaces, double target,
        List<(string, double)> stock, IDictionary<string, double>? existing)
    {
        FormStyler.ConfigureContainer(this);
        FormStyler.ClampFormToScreen(this);

        _itemTitle = title;
        _unit = unit ?? StringTable.DecodedString35();
        _decimalPlaces = decimalPlaces;
        _target = DecimalRounding.Round(target);

        Text = StringTable.Li();
        Width = 620;
        Height = 460;
        MinimumSize = new Size(480, 360);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = FormStyler.GridBackground;
        Font = FormStyler.BodyFont;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;

        // 顶部 banner。
        Panel banner = FormStyler.CreateHeaderPanel(
            StringTable.aHv() + title + StringTable.aHW(),
            _target > 0d ? FormatQuantity(_target) + StringTable.aHX() : StringTable.aHw(),
            null);

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
        };
        FormStyler.StyleDataGrid(_grid);
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        // EditOnEnter lets the allocated cell start editing as soon as it gets focus, which
        // OnShown relies on.
        _grid.EditMode = DataGridViewEditMode.EditOnEnter;

        var itemColumn = new DataGridViewTextBoxColumn
        {
            HeaderText = StringTable.DecodedString72(),
            FillWeight = 240f,
            ReadOnly = true,
        };
        _grid.Columns.Add(itemColumn);

        var availableColumn = new DataGridViewTextBoxColumn
        {
            HeaderText = StringTable.aHx(),
            FillWeight = 110f,
            ReadOnly = true,
        };
        availableColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        availableColumn.DefaultCellStyle.ForeColor = FormStyler.SubtextColor;
        _grid.Columns.Add(availableColumn);

        var allocatedColumn = new DataGridViewTextBoxColumn
        {
            HeaderText = StringTable.aHY(),
            FillWeight = 110f,
        };
        allocatedColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        allocatedColumn.DefaultCellStyle.BackColor = FormStyler.CreamColor;
        _grid.Columns.Add(allocatedColumn);

        _grid.Columns[AvailableColumn].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        _grid.Columns[AllocatedColumn].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;

        // Rows follow the order of stock. Preset amounts are looked up by item name, and only
        // values above zero are shown.
        foreach ((string name, double available) in stock)
        {
            double current = existing != null && existing.TryGetValue(name, out double value) ? value : 0d;
            int rowIndex = _grid.Rows.Add(name, FormatQuantity(available),
                current > 0d ? DecimalRounding.FormatAmount(current, _decimalPlaces) : StringTable.DecodedString35());
            // The raw available amount is kept in Tag so ReadRow never has to parse the formatted
            // text, which includes the unit.
            _grid.Rows[rowIndex].Tag = available;
        }

        // The handler is attached after the rows are added, so filling the grid here does not
        // trigger normalisation.
        _grid.CellValueChanged += OnCellValueChanged;
        // Cancelling every DataError suppresses the grid's own error handling for cell values.
        _grid.DataError += (_, e) => e.Cancel = true;

        // 底部栏：汇总 + 状态提示 + 按钮行
        var bottomBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(26, 10, 26, 14),
            BackColor = FormStyler.GridBackground,
        };

        _summaryLabel = new Label
        {
            AutoSize = true,
            Font = FormStyler.BodyAltFont,
            ForeColor = FormStyler.TextColor,
            Margin = new Padding(0, 0, 0, 2),
        };
        _statusLabel = new Label
        {
            AutoSize = true,
            Font = FormStyler.CaptionFont,
            ForeColor = FormStyler.WarningColor,
            Margin = new Padding(0, 0, 0, 10),
        };

        var btnRow = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = FormStyler.GridBackground,
            Margin = new Padding(0),
        };

        _okButton = FormStyler.CreatePrimaryButton(StringTable.aHy(), OnOkClick);
        Button fillButton = FormStyler.CreateOutlineButton(StringTable.aHZ(), OnFillClick);
        Button cancelButton = FormStyler.CreateOutlineButton(StringTable.aBU(), OnCancelClick);
        _okButton.Margin = new Padding(0, 0, 8, 0);
        fillButton.Visible = _target > 0d;

        btnRow.Controls.Add(_okButton);
        btnRow.Controls.Add(fillButton);
        btnRow.Controls.Add(cancelButton);
        bottomBar.Controls.Add(_summaryLabel);
        bottomBar.Controls.Add(_statusLabel);
        bottomBar.Controls.Add(btnRow);

        // Setting this maps the Esc key to the cancel button.
        CancelButton = cancelButton;
        // WinForms docks controls in reverse order of addition, so the grid is added first and
        // fills only the space the banner and bottom bar leave.
        Controls.Add(_grid);
        Controls.Add(bottomBar);
        Controls.Add(banner);

        // Sets the labels and the OK button state to match the preset allocations before the
        // dialog appears.
        UpdateSummary();
        Shown += OnShown;
    }

    private string FormatQuantity(double value)
    {
        // Trim removes any leading or trailing whitespace from the joined amount, separator and
        // unit.
        return (DecimalRounding.FormatAmount(value, _decimalPlaces) + StringTable.DecodedString37() + _unit).Trim();
    }

    private static double ToNumber(object? value)
    {
        return NumberParser.ToDouble(value);
    }

    /// <summary>
    /// Each call reads the grid again, so callers that enumerate twice see the current cell values
    /// each time.
    /// </summary>
    private IEnumerable<(DataGridViewRow Row, string Name, double Available, double Allocated)> EnumerateRows()
    {
        return _grid.Rows.Cast<DataGridViewRow>().Select(ReadRow);
    }

    /// <summary>把剩余未分配数量填进当前行（不超过该行可用数量）。</summary>
    private void FillCurrentRow()
    {
        // Commits any in-progress edit first so the row values include what was just typed.
        _grid.EndEdit();
        DataGridViewRow? currentRow = _grid.CurrentRow;
        if (currentRow is null)
            return;

        var current = EnumerateRows().First(r => r.Row == currentRow);
        // Example: target 10 with 6 already allocated leaves 4. If the current row has 3 available
        // and 1 allocated, its room is 2, so amount = min(4, 2) = 2 and the cell becomes 3.
        double remaining = Math.Max(DecimalRounding.Round(_target - EnumerateRows().Sum(r => r.Allocated)), 0d);
        double amount = DecimalRounding.Round(Math.Min(remaining, Math.Max(current.Available - current.Allocated, 0d)));
        // Nothing is added when the target is met, the row is full, or there is no target, because
        // remaining is then clamped to 0.
        if (amount <= 0d)
        {
            UpdateSummary();
            return;
        }

        double newValue = DecimalRounding.RoundTo(current.Allocated + amount, _decimalPlaces);
        currentRow.Cells[AllocatedColumn].Value = DecimalRounding.FormatAmount(newValue, _decimalPlaces);
        UpdateSummary();
    }

    /// <summary>校验当前分配；无错误时返回 <c>null</c>。</summary>
    private string? Validate()
    {
        // The rows are read once so that every check works on the same snapshot.
        var rows = EnumerateRows().ToList();
        foreach (var row in rows)
        {
            // The 1e-09 tolerance keeps floating-point noise from flagging an allocation that
            // equals the available amount.
            if (row.Allocated > row.Available + 1e-09)
                return $"{StringTable.aHz()}{FormatQuantity(row.Available)}{StringTable.lJ()}{row.Name}{StringTable.CachedString362()}";
        }

        double total = DecimalRounding.Round(rows.Sum(r => r.Allocated));
        // Example: target 10 and total 10.5 produce an error that reports an excess of 0.5.
        if (_target > 0d && total > _target + 1e-09)
            return $"{StringTable.ahA()}{FormatQuantity(DecimalRounding.Round(total - _target))}{StringTable.aha()}{FormatQuantity(_target)}{StringTable.ahB()}";

        // Without a target, an empty allocation is the only invalid total.
        if (_target <= 0d && total <= 0d)
            return StringTable.ahb();

        return null;
    }

    private void UpdateSummary()
    {
        // Returns early if the summary label has not been created yet.
        if (_summaryLabel is null)
            return;

        double allocated = DecimalRounding.Round(EnumerateRows().Sum(r => r.Allocated));
        _summaryLabel.Text = !(_target > 0d)
            ? StringTable.ahC() + FormatQuantity(allocated)
            : $"{StringTable.ahc()}{FormatQuantity(_target)}{StringTable.ahD()}{FormatQuantity(allocated)}{StringTable.ahd()}{FormatQuantity(Math.Max(DecimalRounding.Round(_target - allocated), 0d))}";

        string? error = Validate();
        // Shows the error if there is one. Otherwise it shows one message while part of a positive
        // target is still unallocated and another message when none is.
        _statusLabel.Text = error ?? (_target > 0d && allocated < _target ? StringTable.ahE() : StringTable.agh());
        _statusLabel.ForeColor = error == null ? FormStyler.AccentColor : FormStyler.WarningColor;
        _okButton.Enabled = error == null;
    }

    private void Confirm()
    {
        _grid.EndEdit();
        // Validates again after EndEdit, because committing can change values. On failure it
        // refreshes the labels and keeps the dialog open.
        if (Validate() != null)
        {
            UpdateSummary();
            return;
        }

        // Rows with nothing allocated are left out. The result keeps grid order.
        var allocatedRows = EnumerateRows().Where(r => r.Allocated > 0d).ToList();
        _result = allocatedRows.Select(r => (r.Name, r.Allocated)).ToList();
        // The remainder is clamped at zero and is always 0 when there is no target.
        _remaining = _target > 0d
            ? Math.Max(DecimalRounding.Round(_target - allocatedRows.Sum(r => r.Allocated)), 0d)
            : 0d;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void OnCellValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        // Ignores header-row events and edits to the read-only columns.
        if (e.RowIndex < 0 || e.ColumnIndex != AllocatedColumn)
            return;

        DataGridViewCell cell = _grid.Rows[e.RowIndex].Cells[AllocatedColumn];
        double value = ToNumber(cell.Value);
        // Values of zero or less are replaced with the blank text. Positive values are rounded and
        // reformatted to the configured decimal places.
        string text = value > 0d
            ? DecimalRounding.FormatAmount(DecimalRounding.RoundTo(value, _decimalPlaces), _decimalPlaces)
            : StringTable.DecodedString35();
        // Writing Value raises CellValueChanged again. The second pass finds the text already
        // equal and stops, so the write is skipped when nothing would change.
        if (!Equals(cell.Value as string ?? StringTable.DecodedString35(), text))
            cell.Value = text;
        UpdateSummary();
    }

    private void OnOkClick(object? sender, EventArgs e)
    {
        Confirm();
    }

    private void OnFillClick(object? sender, EventArgs e)
    {
        FillCurrentRow();
    }

    private void OnCancelClick(object? sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void OnShown(object? sender, EventArgs e)
    {
        // Puts the first row's allocated cell into edit mode so typing can start right away.
        if (_grid.Rows.Count > 0)
        {
            _grid.CurrentCell = _grid.Rows[0].Cells[AllocatedColumn];
            _grid.BeginEdit(true);
        }
    }

    private (DataGridViewRow Row, string Name, double Available, double Allocated) ReadRow(DataGridViewRow row)
    {
        string name = row.Cells[ItemColumn].Value as string ?? StringTable.DecodedString35();
        // A row whose Tag is not a double counts as having nothing available.
        double available = row.Tag is double tagValue ? tagValue : 0d;
        // Allocated amounts are rounded the same way they are displayed, so totals and checks
        // match what the user sees.
        return (row, name, available, DecimalRounding.RoundTo(ToNumber(row.Cells[AllocatedColumn].Value), _decimalPlaces));
    }
}
