/*
 * Shows a floating suggestion list under the DataGridView cell being edited as text.
 * Editing-control events bind the cell's TextBox, and each text change filters the values the
 * provider gives for the current column and row. Show then places a ListBox on the parent form. A
 * click, or Enter routed through ProcessKey, writes the pick into the cell. Ending the edit,
 * scrolling, Escape or focus moving elsewhere hides the list, which is kept and reused like the
 * bound TextBox.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Ledger;

internal sealed class CellSuggestionHelper
{
    private readonly DataGridView grid;
    /// <summary>
    /// Called with (column, row). A null result means the cell gets no suggestions and its TextBox
    /// autocomplete settings are left untouched.
    /// </summary>
    private readonly Func<int, int, IReadOnlyList<string>?> valueProvider;
    private ListBox? dropdown;
    private TextBox? editor;

    public CellSuggestionHelper(DataGridView grid, Func<int, int, IReadOnlyList<string>?> valueProvider)
    {
        this.grid = grid;
        this.valueProvider = valueProvider;
        grid.EditingControlShowing += Grid_EditingControlShowing;
        grid.CellEndEdit += (_, _) => HideDropdown();
        grid.Scroll += (_, _) => HideDropdown();
    }

    public bool IsDropdownVisible => dropdown is not null && dropdown.Visible;

    private IReadOnlyList<string>? VisibleValues()
    {
        var cell = grid.CurrentCell;
        return cell is null ? null : valueProvider(cell.ColumnIndex, cell.RowIndex);
    }

    private void Attach(TextBox? text)
    {
        if (text is null)
        {
            return;
        }

        // Handlers move only when a different TextBox arrives, so a TextBox seen again isn't
        // subscribed twice and the previous one stops feeding this helper.
        if (!ReferenceEquals(text, editor))
        {
            if (editor is not null)
            {
                editor.TextChanged -= EditorOnTextChanged;
                editor.LostFocus -= EditorOnLostFocus;
            }

            editor = text;
            text.TextChanged += EditorOnTextChanged;
            text.LostFocus += EditorOnLostFocus;
        }

        // Built-in autocomplete is switched off for cells that have a list, so its own popup
        // doesn't compete with the dropdown.
        if (VisibleValues() is not null)
        {
            text.AutoCompleteMode = AutoCompleteMode.None;
            text.AutoCompleteSource = AutoCompleteSource.None;
        }
    }

    private void EditorOnTextChanged(object? sender, EventArgs? e)
    {
        if (!grid.IsCurrentCellInEditMode || sender is not TextBox text)
        {
            HideDropdown();
            return;
        }

        var values = VisibleValues();
        var current = text.Text.Trim();
        if (values is null || current.Length == 0)
        {
            HideDropdown();
            return;
        }

        // Keeps non-blank values that contain the typed text, puts those starting with it first,
        // sorts each group case-insensitively and caps at 30. If the normalizer finds "ban" in
        // Urban, Banana and banner but counts only the last two as prefixes, the order is Banana,
        // banner, Urban.
        var matches = values
            .Where(v => !string.IsNullOrWhiteSpace(v) && TextNormalizer.ContainsNormalized(v, current))
            .OrderBy(v => TextNormalizer.StartsWithNormalized(v, current) ? 0 : 1)
            .ThenBy(v => v, StringComparer.OrdinalIgnoreCase)
            .Take(30)
            .ToList();

        // A single match equal to the typed text, ignoring case, offers nothing new, so the list
        // is hidden.
        if (matches.Count == 0 || (matches.Count == 1 && string.Equals(matches[0], current, StringComparison.OrdinalIgnoreCase)))
        {
            HideDropdown();
            return;
        }

        Show(matches);
    }

    private void EditorOnLostFocus(object? sender, EventArgs e)
    {
        if (!grid.IsHandleCreated)
        {
            HideDropdown();
            return;
        }

        // A click on the list takes focus from the editor before Click runs, so checking right
        // away would hide the list too early. BeginInvoke needs a window handle, hence the direct
        // hide above.
        _ = grid.BeginInvoke(new Action(HideIfFocusMoved));
    }

    private ListBox EnsureDropdown()
    {
        if (dropdown is not null)
        {
            return dropdown;
        }

        dropdown = new ListBox
        {
            Visible = false,
            BorderStyle = BorderStyle.FixedSingle,
            IntegralHeight = false,
            BackColor = FormStyler.WhiteColor,
            ForeColor = FormStyler.TextColor,
            Font = grid.Font
        };
        dropdown.Click += ChooseSelected;
        return dropdown;
    }

    private void Show(List<string> values)
    {
        var form = grid.FindForm();
        var cell = grid.CurrentCell;
        if (form is null || cell is null)
        {
            return;
        }

        var list = EnsureDropdown();
        // Parenting to the form rather than the grid lets the list extend past the grid's edges.
        if (!ReferenceEquals(list.Parent, form))
        {
            form.Controls.Add(list);
        }

        list.BeginUpdate();
        list.Items.Clear();
        list.Items.AddRange(values.Cast<object>().ToArray());
        list.EndUpdate();

        var bounds = grid.GetCellDisplayRectangle(cell.ColumnIndex, cell.RowIndex, false);
        // Wanted height is one row per item plus 4 pixels, capped at 240. For example, 5 items of
        // 15 pixels give 79. Width is at least 320.
        var itemHeight = list.ItemHeight > 0 ? list.ItemHeight : 18;
        var width = Math.Max(bounds.Width, 320);
        var height = Math.Min(values.Count * itemHeight + 4, 240);
        var gridTopLeft = form.PointToClient(grid.PointToScreen(new Point(bounds.Left, bounds.Bottom)));
        var cellTopLeft = form.PointToClient(grid.PointToScreen(new Point(bounds.Left, bounds.Top)));
        var spaceBelow = form.ClientSize.Height - gridTopLeft.Y - 4;
        var spaceAbove = cellTopLeft.Y - 4;

        int actualHeight;
        int y;
        // Opens below when it fits there or when below has at least as much room as above. With 60
        // pixels below, 300 above and 79 wanted, it opens above at 79, its bottom on the cell's
        // top. It never shrinks under one row.
        if (height <= spaceBelow || spaceBelow >= spaceAbove)
        {
            actualHeight = Math.Min(height, Math.Max(itemHeight + 4, spaceBelow));
            y = gridTopLeft.Y;
        }
        else
        {
            actualHeight = Math.Min(height, Math.Max(itemHeight + 4, spaceAbove));
            y = cellTopLeft.Y - actualHeight;
        }

        // Shifted left so the right edge stays 2 pixels inside the form, but never past x = 0.
        var x = Math.Max(0, Math.Min(gridTopLeft.X, form.ClientSize.Width - width - 2));
        list.Bounds = new Rectangle(x, y, width, actualHeight);
        list.Visible = true;
        list.BringToFront();
    }

    private void HideIfFocusMoved()
    {
        if (dropdown is not null && !dropdown.Focused)
        {
            HideDropdown();
        }
    }

    private void ChooseSelected(object? sender, EventArgs e)
    {
        if (!IsDropdownVisible)
        {
            return;
        }

        var selected = dropdown!.SelectedItem as string;
        HideDropdown();
        if (string.IsNullOrEmpty(selected) || grid.CurrentCell is null)
        {
            return;
        }

        // During an edit, the text goes through the editing TextBox, with the caret at the end,
        // and is committed before the edit ends. Otherwise the cell value is set directly. Focus
        // then returns to the grid.
        if (grid.IsCurrentCellInEditMode && grid.EditingControl is TextBox text)
        {
            text.Text = selected;
            text.SelectionStart = selected.Length;
            _ = grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            grid.EndEdit();
        }
        else
        {
            grid.CurrentCell.Value = selected;
        }
        grid.Focus();
    }

    public void HideDropdown()
    {
        if (dropdown is not null)
        {
            dropdown.Visible = false;
        }
    }

    /// <summary>
    /// Returns true when the open list used the key, so the caller can stop further handling. Up
    /// and Down wrap; with nothing selected, Down picks the first item and Up the last. Enter with
    /// no selection hides the list and returns false, so the grid handles it normally.
    /// </summary>
    public bool ProcessKey(Keys keyData)
    {
        if (!IsDropdownVisible)
        {
            return false;
        }

        var list = dropdown!;
        switch (keyData)
        {
            case Keys.Down:
                list.SelectedIndex = list.SelectedIndex < list.Items.Count - 1 ? list.SelectedIndex + 1 : 0;
                return true;
            case Keys.Up:
                list.SelectedIndex = list.SelectedIndex > 0 ? list.SelectedIndex - 1 : list.Items.Count - 1;
                return true;
            case Keys.Enter:
                if (list.SelectedIndex < 0)
                {
                    HideDropdown();
                    return false;
                }

                ChooseSelected(this, EventArgs.Empty);
                return true;
            case Keys.Escape:
                HideDropdown();
                return true;
            default:
                return false;
        }
    }

    private void Grid_EditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
    {
        Attach(e.Control as TextBox);
    }
}
