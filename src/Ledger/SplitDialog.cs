/*
 * Lets the user split one document total across several code lines in a grid and returns the lines
 * plus a checkbox state, or null on cancel. The constructor fixes the total, decimal count and
 * allowed codes, then builds the grid and footer and prefills rows while the _loading flag blocks
 * the edit handler. Each cell edit goes through OnCellValueChanged, which keeps the amount and
 * percent cells in step and then calls Refresh. Refresh rebuilds the entries, redraws the summary
 * and enables Confirm only when ValidateSet finds no error. OnOk repeats that check before storing
 * ChosenEntries, which Prompt reads after ShowDialog returns.
 */
using Allocation;
using App.Accounting;
using App.Strings;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Ledger;

/// <summary>
/// 分摊明细弹窗:将单据总额按编码拆分到多行(DataGridView,金额与百分比录入即时联动),
/// 摘要条实时显示总额/已分配/剩余,校验不通过时禁用确认,可勾选「必填」开关。
/// 结果:(明细列表, 开关是否勾选) — 用户取消返回 null。
/// </summary>
public sealed class SplitDialog : Form
{
    // ── 结果与可用入口 ────────────────────────────────────────
    public static (List<UsageLine> Entries, bool NeedInv)? Prompt(
        IWin32Window owner, UsageReport hdr, IEnumerable<string> allowedCodes, bool allowManual)
    {
        // The using disposes the dialog only after the return expression runs, so ChosenEntries
        // and the checkbox state can still be read after ShowDialog returns.
        using var dlg = new SplitDialog(hdr, allowedCodes, allowManual);
        // Only the OK path sets ChosenEntries, so Cancel, Esc or closing the window all end in
        // DialogResult other than OK and yield null.
        return dlg.ShowDialog(owner) == DialogResult.OK && dlg.ChosenEntries is { } entries
            ? (entries, dlg._chkNeed.Checked)
            : null;
    }

    /// <summary>
    /// These indices must match the order in which the four columns are added below. Every cell
    /// lookup in the class depends on them.
    /// </summary>
    private const int ColCode = 0, ColAmt = 1, ColPct = 2, ColManual = 3;

    /// <summary>
    /// Holds the trimmed codes in first-seen order for the suggestion dropdown. _allowedSet holds
    /// the same codes with case-insensitive keys.
    /// </summary>
    private readonly List<string> _allowedList = new();

    private SplitDialog(UsageReport hdr, IEnumerable<string> allowedCodes, bool allowManual)
    {
        FormStyler.ConfigureContainer(this);
        FormStyler.ClampFormToScreen(this);
        // This value sets the decimal count and is also passed to CodeExtractor when excluded
        // codes are checked.
        _currency = LocalDatabase.ReadValue(StringTable.DecodedString16()) ?? StringTable.DecodedString35();
        _decimals = AmountRounding.GetDecimals(_currency);
        // A positive Tax takes priority as the amount to split. For example, Tax 12.5 with Total
        // 100 gives a target of 12.5, and Tax 0 gives 100.
        _totalAmt = AmountRounding.RoundAmount(hdr.Tax > 0 ? hdr.Tax : hdr.Total, _decimals);
        _tarji = hdr.Reference ?? StringTable.DecodedString35();
        _allowedSet = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in allowedCodes ?? Enumerable.Empty<string>())
        {
            // TryAdd fails for a code that differs only in case from an earlier one, so "ab"
            // followed by "AB" keeps only "ab" in both collections.
            if (!string.IsNullOrWhiteSpace(raw) && _allowedSet.TryAdd(raw.Trim(), raw.Trim()))
                _allowedList.Add(raw.Trim());
        }

        Text = StringTable.SplitDialogTitle();
        Width = 760; Height = 500;
        MinimumSize = new Size(560, 400);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = FormStyler.GridBackground;
        Font = FormStyler.BodyFont;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;

        string summary = hdr.Tax > 0 ? StringTable.BasisWithTax() : StringTable.BasisTotal();
        string infoText = (hdr.Owner ?? StringTable.DecodedString35()).Replace('\n', ' ');
        // Long text is cut to its first 77 characters plus a suffix string, so a 100-character
        // owner text shows 77 characters and the suffix.
        if (infoText.Length > 80) infoText = infoText[..77] + StringTable.CachedString488();
        var accent = FormStyler.CreateHeaderPanel(StringTable.SplitDialogTitle(),
            $"{hdr.Period}{StringTable.FieldSeparator()}{summary}{StringTable.DecodedString37()}{FmtAmtDisplay(_totalAmt)}{StringTable.FieldSeparator()}{infoText}",
            null);
        var noteLabel = new Label
        {
            Dock = DockStyle.Top, Height = 34,
            Padding = new Padding(30, 8, 30, 0),
            Font = FormStyler.CaptionFont, ForeColor = FormStyler.SubtextColor, BackColor = FormStyler.GridBackground,
            Text = StringTable.SplitNoteText(),
        };

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = true,
            AllowUserToDeleteRows = true,
        };
        FormStyler.StyleDataGrid(_grid);
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.EditMode = DataGridViewEditMode.EditOnEnter;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.CodeHeader(), FillWeight = 320f });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.DecodedString62(), FillWeight = 110f, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.PercentHeader(), FillWeight = 70f, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = StringTable.ManualHeader(), FillWeight = 60f, ToolTipText = StringTable.ManualTooltip() });
        _grid.Columns[ColAmt].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        _grid.Columns[ColPct].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        // 编码列提供可用编码下拉提示。
        _gridAdapter = new CellSuggestionHelper(_grid, SuggestionsFor);
        // Amount and percent cells stay linked through this handler. The _loading flag stops its
        // own cell writes from re-entering it.
        _grid.CellValueChanged += OnCellValueChanged;
        // Keeps the summary current when the user deletes rows with the keyboard as well as with
        // the Delete button.
        _grid.RowsRemoved += (_, _) => Refresh();
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // Committing at once makes a checkbox tick raise CellValueChanged straight away,
            // instead of waiting until the cell loses focus.
            if (_grid.CurrentCell is DataGridViewCheckBoxCell) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.DataError += (_, e) => e.Cancel = true;   // 非法输入静默忽略,不弹异常窗

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(26, 10, 26, 14), BackColor = FormStyler.GridBackground,
        };
        _lblDiff = new Label { AutoSize = true, Font = FormStyler.BodyAltFont, ForeColor = FormStyler.TextColor, Margin = new Padding(0, 0, 0, 2) };
        _lblStatus = new Label { AutoSize = true, Font = FormStyler.CaptionFont, ForeColor = FormStyler.WarningColor, Margin = new Padding(0, 0, 0, 8) };
        // The checkbox starts ticked for a document without multiple lines, or whenever
        // allowManual is true.
        _chkNeed = new CheckBox
        {
            AutoSize = true,
            Checked = !hdr.HasMultipleLines || allowManual,
            Text = StringTable.RequireFlagText(),
            ForeColor = FormStyler.MutedTextColor,
            Margin = new Padding(0, 0, 0, 10),
        };
        // 带派生键的单据禁用开关,强制关闭。
        if (StatementParser.HasDerivedKey(hdr))
        {
            _chkNeed.Checked = false;
            _chkNeed.Enabled = false;
            _chkNeed.Text = StringTable.RequireFlagLockedText();
        }
        var btnRow = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, FlowDirection = FlowDirection.LeftToRight, BackColor = FormStyler.GridBackground,
            Margin = new Padding(0),
        };
        _btnOk = FormStyler.CreatePrimaryButton(StringTable.ConfirmText(), (_, _) => OnOk());
        var btnAdd = FormStyler.CreateOutlineButton(StringTable.AddRowText(), (_, _) => AddRow());
        var btnDel = FormStyler.CreateOutlineButton(StringTable.DeleteRowText(), (_, _) => DeleteRow());
        var btnCancel = FormStyler.CreateOutlineButton(StringTable.CancelText(), (_, _) => Cancel());
        _btnOk.Margin = new Padding(0, 0, 8, 0);
        btnRow.Controls.Add(_btnOk);
        btnRow.Controls.Add(btnAdd);
        btnRow.Controls.Add(btnDel);
        btnRow.Controls.Add(btnCancel);
        footer.Controls.Add(_lblDiff);
        footer.Controls.Add(_lblStatus);
        footer.Controls.Add(_chkNeed);
        footer.Controls.Add(btnRow);

        // Pressing Esc clicks this button, which runs Cancel.
        CancelButton = btnCancel;
        // Fill 先加、Top/Bottom 带区后加:Fill 取剩余矩形,顺序反了 DataGridView 会盖住 footer 与摘要条。
        Controls.Add(_grid);
        Controls.Add(footer);
        Controls.Add(noteLabel);
        Controls.Add(accent);

        // 预填已有明细
        _loading = true;
        // _loading is true here, so the rows added below do not run the edit handler. A single
        // Refresh after the flag is cleared updates the summary.
        if (hdr.HasMultipleLines)
        {
            // Each line's approval flag is carried into the manual checkbox column.
            foreach (var p in hdr.Lines) AddPrefill(p.Name, p.Amount, p.IsApproved);
        }
        else if (!string.IsNullOrWhiteSpace(hdr.Description)
                 && !CodeExtractor.ContainsCode(_currency, hdr.Description))
        {
            // 默认预填单据原编码,金额 = 全额。
            AddPrefill(hdr.Description, _totalAmt, false);
        }
        _loading = false;
        // Runs after the footer labels exist, so the initial summary and button state reflect the
        // prefilled rows.
        Refresh();
        Shown += OnShown;
    }

    /// <summary>
    /// Values go in column order: code, formatted amount, percent of the total, and the manual
    /// flag.
    /// </summary>
    private void AddPrefill(string refCode, double amt, bool manual = false)
        => _grid.Rows.Add(refCode, FmtAmt(amt), Pct(amt), manual);

    /// <summary>
    /// Formats with the invariant culture and removes the same sequence that Parse strips, so a
    /// value written back to a cell parses to the same number.
    /// </summary>
    private string FmtAmt(double v) => v.ToString(StringTable.CachedString545() + _decimals, CultureInfo.InvariantCulture)
        .Replace(StringTable.DecodedString282(), StringTable.DecodedString35());

    /// <summary>显示用金额串(按指定区域性格式化)。</summary>
    private string FmtAmtDisplay(double v) => v.ToString(StringTable.CachedString545() + _decimals,
        new CultureInfo(StringTable.CachedString397()));

    /// <summary>
    /// A total of zero or less gives the placeholder value and so avoids dividing by zero. With
    /// amount 25 and total 100, the result is 25 formatted with PercentFormat.
    /// </summary>
    private string Pct(double amt) => _totalAmt > 0
        ? (amt / _totalAmt * 100).ToString(StringTable.PercentFormat(), CultureInfo.InvariantCulture)
        : StringTable.DecodedString35();

    /// <summary>去除分隔符等字符后按不变区域性解析,失败为 0。</summary>
    private static double Parse(object? v)
    {
        // A null cell is read as the placeholder string. Input that fails to parse after the
        // listed sequences are removed returns 0, not an exception.
        string s = v?.ToString() ?? StringTable.DecodedString35();
        return double.TryParse(s.Replace(StringTable.DecodedString282(), StringTable.DecodedString35()).Replace(StringTable.PercentHeader(), StringTable.DecodedString35()).Replace(StringTable.AmountNoiseText(), StringTable.DecodedString35()).Trim(),
            System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
    }

    /// <summary>
    /// Leaves out the grid's trailing new-row placeholder so that it never counts as an entry.
    /// </summary>
    private IEnumerable<DataGridViewRow> Rows() => _grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow);

    // ── 网格编辑:编码规范化 / 金额·百分比即时联动 ──
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        => _gridAdapter.ProcessKey(keyData) || base.ProcessCmdKey(ref msg, keyData);

    /// <summary>下拉提示来源:仅编码列提供可用编码列表。</summary>
    private IReadOnlyList<string>? SuggestionsFor(int column, int row)
        => column != ColCode ? null : _allowedList;

    /// <summary>
    /// Only the code, amount and percent columns get special handling. A change in the manual
    /// column just falls through to Refresh.
    /// </summary>
    private void OnCellValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        // A negative RowIndex means a header cell. Calls made during _loading come from this
        // method's own writes or from prefill.
        if (_loading || e.RowIndex < 0) return;
        var row = _grid.Rows[e.RowIndex];
        _loading = true;
        try
        {
            switch (e.ColumnIndex)
            {
                case ColCode:
                {
                    string raw = (row.Cells[ColCode].Value as string ?? StringTable.DecodedString35()).Trim();
                    // Replaces what the user typed with the list's spelling, so "AB" becomes "ab"
                    // when "ab" was the first spelling registered.
                    if (_allowedSet.TryGetValue(raw, out string? canonical))
                        row.Cells[ColCode].Value = canonical;
                    break;
                }
                case ColAmt:
                {
                    double a = AmountRounding.RoundAmount(Parse(row.Cells[ColAmt].Value), _decimals);
                    // A zero, negative or unparsable amount resets both the amount cell and the
                    // percent cell to the placeholder.
                    row.Cells[ColAmt].Value = a > 0 ? FmtAmt(a) : StringTable.DecodedString35();
                    row.Cells[ColPct].Value = a > 0 ? Pct(a) : StringTable.DecodedString35();
                    break;
                }
                case ColPct:
                {
                    double pct = Parse(row.Cells[ColPct].Value);
                    // The amount is derived from the percent and the percent cell is not
                    // reformatted. With a total of 200 and 12.5 entered, the amount becomes 25.
                    double a = AmountRounding.RoundAmount(_totalAmt * pct / 100, _decimals);
                    row.Cells[ColAmt].Value = a > 0 ? FmtAmt(a) : StringTable.DecodedString35();
                    break;
                }
            }
        }
        finally { _loading = false; }
        // Runs after _loading is cleared, so the summary sees the values just written.
        Refresh();
    }

    private double Sum(DataGridViewRow r) => AmountRounding.RoundAmount(Parse(r.Cells[ColAmt].Value), _decimals);

    /// <summary>
    /// Each row is rounded first and the total is rounded again, which matches how ToEntry and
    /// Refresh compute amounts.
    /// </summary>
    private double AllocatedSum() => AmountRounding.RoundAmount(Rows().Sum(Sum), _decimals);

    /// <summary>加行:当前行为空或为新行时先新增一行,再把未分配余额补入当前行。</summary>
    private void AddRow()
    {
        // Commits any pending cell edit so that AllocatedSum includes the value being typed.
        _grid.EndEdit();
        var cur = _grid.CurrentRow;
        if (cur == null || cur.IsNewRow)
        {
            int ri = _grid.Rows.Add(StringTable.DecodedString35(), StringTable.DecodedString35(), StringTable.DecodedString35(), false);
            cur = _grid.Rows[ri];
        }
        // With a total of 100 and 70 allocated, remain is 30, so a current row holding 10 becomes
        // 40. When over-allocated, remain is negative and lowers the current row.
        double remain = AmountRounding.RoundAmount(_totalAmt - AllocatedSum(), _decimals);
        double cell = AmountRounding.RoundAmount(Parse(cur.Cells[ColAmt].Value) + remain, _decimals);
        // With _loading false, this write raises CellValueChanged, which fills in the percent and
        // refreshes the summary.
        cur.Cells[ColAmt].Value = cell > 0 ? FmtAmt(cell) : StringTable.DecodedString35();
        // Moves focus to the code cell when the row has no code yet, otherwise to the amount cell.
        _grid.CurrentCell = cur.Cells[string.IsNullOrWhiteSpace(cur.Cells[ColCode].Value as string) ? ColCode : ColAmt];
    }

    /// <summary>删除当前选中行。</summary>
    private void DeleteRow()
    {
        // Commits the pending edit before the row is removed, so the value being typed is not left
        // uncommitted.
        _grid.EndEdit();
        var cur = _grid.CurrentRow;
        if (cur != null && !cur.IsNewRow)
            _grid.Rows.Remove(cur);
        Refresh();
    }

    /// <summary>组装明细(跳过编码与金额皆空的行)。</summary>
    private List<UsageLine> BuildEntries()
        => Rows().Where(r => !string.IsNullOrWhiteSpace(r.Cells[ColCode].Value as string)
                             || Parse(r.Cells[ColAmt].Value) != 0)
            .Select(ToEntry).ToList();

    /// <summary>
    /// A row becomes an entry if it has a code or an amount other than zero. Unparsable amounts
    /// count as 0, so such a row without a code is skipped.
    /// </summary>
    private UsageLine ToEntry(DataGridViewRow r)
    {
        var entry = new UsageLine();
        entry.Name = (r.Cells[ColCode].Value as string ?? StringTable.DecodedString35()).Trim();
        entry.Amount = AmountRounding.RoundAmount(Parse(r.Cells[ColAmt].Value), _decimals);
        // Only a cell holding boolean true counts as approved. A null value from an untouched
        // checkbox counts as false.
        entry.IsApproved = r.Cells[ColManual].Value is bool manual && manual;
        return entry;
    }

    /// <summary>
    /// Returns the first error message, or null when the split is valid. Checks run in this order:
    /// at least two rows, then per-row checks, then duplicates, then the balance.
    /// </summary>
    private string? ValidateSet(List<UsageLine> entries)
    {
        if (entries.Count < 2) return StringTable.TooFewRowsMessage();
        foreach (var e in entries)
        {
            if (e.Name.Length == 0) return StringTable.EmptyCodeMessage();
            // The allowed-code check applies only when a list was supplied, and it ignores case
            // because of the dictionary's comparer.
            if (_allowedSet.Count > 0 && !_allowedSet.ContainsKey(e.Name))
                return StringTable.CachedString370() + e.Name + StringTable.CodeNotListedMiddle() + _currency + StringTable.CodeNotListedSuffix();
            double v = e.Amount;
            if (string.Equals(e.Name, _tarji, StringComparison.OrdinalIgnoreCase))
                return e.Name + StringTable.SameAsSourceSuffix();
            if (CodeExtractor.ContainsCode(_currency, e.Name))
                return e.Name + StringTable.ExcludedCodeSuffix();
            // An amount at or below the HalfUnitFor tolerance is rejected, which covers zero and
            // negative values.
            if (v <= AmountRounding.HalfUnitFor(_decimals)) return e.Name + StringTable.NonPositiveSuffix(); // 0 或负
        }
        // 编码不得重复
        var dup = entries.GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dup != null) return dup.Key + StringTable.DuplicateCodeSuffix();

        // With a total of 100, entries of 60 and 30 leave 10 unallocated, while entries of 60 and
        // 50 report an over-allocation of 10.
        double diff = AmountRounding.RoundAmount(_totalAmt - entries.Sum(e => e.Amount), _decimals);
        if (diff > AmountRounding.HalfUnitFor(_decimals)) return FmtAmtDisplay(diff) + StringTable.UnallocatedSuffix();
        if (diff < -AmountRounding.HalfUnitFor(_decimals)) return StringTable.OverAllocatedPrefix() + FmtAmtDisplay(-diff) + StringTable.OverAllocatedSuffix();
        return null; // 为零
    }

    private void Refresh()
    {
        // Grid events are wired before the footer labels are created, so a call that comes before
        // the labels exist must return early.
        if (_lblDiff == null) return;
        var entries = BuildEntries();
        double sum = AmountRounding.RoundAmount(entries.Sum(r => r.Amount), _decimals);
        double diff = AmountRounding.RoundAmount(_totalAmt - sum, _decimals);
        _lblDiff.Text = StringTable.TotalPrefix() + FmtAmtDisplay(_totalAmt) + StringTable.AllocatedPrefix() + FmtAmtDisplay(sum)
            + StringTable.RemainingPrefix() + FmtAmtDisplay(diff);
        // The label uses the accent color when the remainder is within tolerance, the danger color
        // when over-allocated, and the plain text color when some amount is still unallocated.
        _lblDiff.ForeColor = Math.Abs(diff) <= AmountRounding.HalfUnitFor(_decimals)
            ? FormStyler.AccentColor : diff < 0 ? FormStyler.DangerColor : FormStyler.TextColor;
        string? err = ValidateSet(entries);
        _lblStatus.Text = err ?? StringTable.ReadyMessage();
        _lblStatus.ForeColor = err == null ? FormStyler.AccentColor : FormStyler.WarningColor;
        // Confirm is enabled only when the same validation that OnOk repeats passes.
        _btnOk.Enabled = err == null;
    }

    private void OnOk()
    {
        // Commits the pending edit and validates again, so a value typed since the last Refresh
        // cannot slip past the check.
        _grid.EndEdit();
        var entries = BuildEntries();
        if (ValidateSet(entries) != null) { Refresh(); return; }
        foreach (var e in entries)
            if (_allowedSet.TryGetValue(e.Name, out string? canonical)) e.Name = canonical; // 统一为列表中的写法
        // Prompt reads this field after the dialog closes.
        ChosenEntries = entries;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Cancel() { DialogResult = DialogResult.Cancel; Close(); }

    /// <summary>
    /// Rows are not filtered here, so when every prefilled row has a code, the empty new row gets
    /// focus.
    /// </summary>
    private void OnShown(object? sender, EventArgs e)
    {
        var firstEmpty = _grid.Rows.Cast<DataGridViewRow>()
            .FirstOrDefault(r => string.IsNullOrWhiteSpace(r.Cells[0].Value as string));
        if (firstEmpty != null)
        {
            _grid.CurrentCell = firstEmpty.Cells[0];
            // Opening the editor at once lets the user start typing a code without clicking first.
            _grid.BeginEdit(true);     // 直接进入编码单元格编辑
        }
    }

    // ── 控件 ──────────────────────────────────────────────────
    private readonly double _totalAmt;
    private readonly int _decimals;
    private readonly string _currency;
    private readonly string _tarji;
    private readonly Dictionary<string, string> _allowedSet;
    private readonly CellSuggestionHelper _gridAdapter;
    private readonly DataGridView _grid;
    private readonly Label _lblDiff;
    private readonly Label _lblStatus;
    private readonly CheckBox _chkNeed;
    private readonly Button _btnOk;
    /// <summary>
    /// True while prefilling or while the edit handler writes cells. Either way, it suppresses
    /// OnCellValueChanged.
    /// </summary>
    private bool _loading;

    private List<UsageLine>? ChosenEntries;
}
