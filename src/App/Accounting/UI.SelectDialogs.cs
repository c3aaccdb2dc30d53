/*
 * Provides two modal pickers and a helper that turns a ComboBox into a type-to-filter list.
 * MultiSelectDialog and SingleSelectDialog are each used through their static Show, which builds
 * the private form, shows it modally over the owner's form and reads the result back after it
 * closes. The accepted flag, set only by OK, separates a confirmation from Cancel or closing the
 * window, which give null. OK refuses an empty choice with a warning. ComboBoxAutoComplete.Attach
 * wires event handlers that share a captured last-valid value and a suppress flag; they refill the
 * items from the source delegate on each edit and resolve the typed text on validation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using App.Strings;
using Ledger;

namespace App.Accounting;

/// <summary>
/// A modal checklist dialog that returns the checked strings; it can only be created through Show,
/// because the constructor is private and the result is read from its fields after ShowDialog
/// returns.
/// </summary>
public class MultiSelectDialog : Form
{
    private readonly CheckedListBox checkedList;
    /// <summary>
    /// Set only by Ok_Click after it confirms at least one item is checked; Cancel, Escape or the
    /// title bar close button leave it false.
    /// </summary>
    private bool accepted;

    /// <summary>
    /// Returns null unless the user confirmed with OK, otherwise the checked items converted to
    /// strings. The owner may be a form or any control inside one, and a null owner shows the
    /// dialog without a parent form. The dialog is disposed when Show returns, after its checked
    /// items have been copied out.
    /// </summary>
    public static List<string>? Show(Control owner, List<string> items, IEnumerable<string>? preChecked = null, string? title = null, string? label = null)
    {
        using var dialog = new MultiSelectDialog(items, preChecked, title, label);
        var parentForm = owner as Form ?? owner?.FindForm();
        dialog.ShowDialog(parentForm);

        if (!dialog.accepted) return null;

        var selected = new List<string>();
        foreach (var item in dialog.checkedList.CheckedItems) selected.Add(item?.ToString() ?? StringTable.DecodedString35());

        return selected;
    }

    private MultiSelectDialog(List<string> items, IEnumerable<string>? preChecked, string? title, string? label)
    {
        FormStyler.ConfigureContainer(this);
        FormStyler.ClampFormToScreen(this);
        Text = string.IsNullOrWhiteSpace(title) ? StringTable.MultiSelectTitle() : title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        BackColor = FormStyler.GridBackground;
        Font = FormStyler.BodyFont;

        // Shows between 3 and 10 rows of 22 pixels plus 8 for the border, whatever the item count:
        // 0 items gives 3*22+8 = 74, 5 gives 118, and 25 gives 10*22+8 = 228, beyond which the
        // list scrolls.
        int listHeight = Math.Max(3, Math.Min(items?.Count ?? 0, 10)) * 22 + 8;
        // The form grows with the list so the controls placed at 82, 86 and 120 plus listHeight
        // stay below it; with 5 items the height is 150+118+70 = 338.
        Size = new Size(460, 150 + listHeight + 70);

        // Paints a 3-pixel accent band along the top edge on every repaint, disposing the brush
        // after each paint.
        Paint += (_, pe) =>
        {
            using var accent = new LinearGradientBrush(new Point(0, 0), new Point(Width, 0), FormStyler.ButtonColor, FormStyler.ButtonColor);
            pe.Graphics.FillRectangle(accent, 0, 0, Width, 3);
        };

        var heading = new Label
        {
            Text = StringTable.MultiSelectHeading(),
            Font = FormStyler.SubheadingFont,
            ForeColor = FormStyler.TextColor,
            Bounds = new Rectangle(24, 18, 412, 26),
            AutoSize = false
        };

        var prompt = new Label
        {
            Text = string.IsNullOrWhiteSpace(label) ? StringTable.MultiSelectPrompt() : label,
            Font = FormStyler.BodyFont,
            ForeColor = FormStyler.SubtextColor,
            Bounds = new Rectangle(24, 46, 412, 22),
            AutoSize = false
        };

        // IntegralHeight is off so the list keeps exactly the computed height instead of snapping
        // to whole rows, and CheckOnClick toggles an item with a single click.
        checkedList = new CheckedListBox
        {
            Bounds = new Rectangle(24, 78, 412, listHeight),
            Font = FormStyler.BodyFont,
            BackColor = FormStyler.WhiteColor,
            ForeColor = FormStyler.TextColor,
            BorderStyle = BorderStyle.FixedSingle,
            IntegralHeight = false,
            CheckOnClick = true
        };

        // A null items list yields an empty checklist rather than an exception.
        foreach (var item in items ?? []) checkedList.Items.Add(item);

        // Pre-checking ignores case, so "Rent" in preChecked checks an item shown as "rent"; names
        // not present in items have no effect.
        var preCheckedSet = new HashSet<string>(preChecked ?? [], StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < checkedList.Items.Count; i++)
        {
            if (preCheckedSet.Contains(checkedList.Items[i]?.ToString() ?? StringTable.DecodedString35()))
                checkedList.SetItemChecked(i, true);
        }

        // When nothing was pre-checked the first item starts checked, so an unchanged OK still
        // returns one item; an empty list stays empty.
        if (checkedList.CheckedItems.Count == 0 && checkedList.Items.Count > 0) checkedList.SetItemChecked(0, true);

        var selectAllButton = new Button
        {
            Text = StringTable.SelectAllText(),
            Bounds = new Rectangle(24, 82 + listHeight, 96, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = FormStyler.SandColor,
            ForeColor = FormStyler.SubtextColor,
            Font = FormStyler.CaptionFont,
            Cursor = Cursors.Hand
        };
        selectAllButton.FlatAppearance.BorderColor = FormStyler.BorderColor;
        selectAllButton.FlatAppearance.BorderSize = 1;
        selectAllButton.Click += (_, _) =>
        {
            // Toggle: select all unless every item is already checked.
            bool anyUnchecked = false;
            for (int i = 0; i < checkedList.Items.Count; i++)
            {
                if (!checkedList.GetItemChecked(i))
                {
                    anyUnchecked = true;
                    break;
                }
            }
            // With A checked and B unchecked, the first loop finds B and every item becomes
            // checked; pressing again with all checked finds none and clears them all.
            for (int i = 0; i < checkedList.Items.Count; i++)
                checkedList.SetItemChecked(i, anyUnchecked);
        };

        var countLabel = new Label
        {
            Font = FormStyler.CaptionFont,
            ForeColor = FormStyler.SubtextColor,
            Bounds = new Rectangle(130, 86 + listHeight, 300, 22),
            AutoSize = false
        };

        // Builds the count text from three cases: exactly one, none, or the number followed by the
        // plural suffix, so 4 checked gives "4" plus the suffix.
        void UpdateCount()
        {
            int n = checkedList.CheckedItems.Count;
            countLabel.Text = n == 1 ? StringTable.OneItemSelectedText() : n == 0 ? StringTable.NoItemsSelectedText() : $"{n}{StringTable.ItemsSelectedSuffix()}";
        }

        // ItemCheck fires before the new check state is stored, so counting immediately would show
        // the old total; BeginInvoke defers UpdateCount until the change has been applied.
        checkedList.ItemCheck += (_, _) => BeginInvoke(new Action(UpdateCount));
        // Sets the initial text, which already reflects the pre-checked items and the first-item
        // default.
        UpdateCount();

        var ok = new Button
        {
            Text = StringTable.OkText(),
            Bounds = new Rectangle(250, 120 + listHeight, 90, 36),
            FlatStyle = FlatStyle.Flat,
            BackColor = FormStyler.ButtonColor,
            ForeColor = Color.White,
            Font = FormStyler.ButtonFont,
            Cursor = Cursors.Hand
        };
        ok.FlatAppearance.BorderSize = 0;
        ok.MouseEnter += (_, _) => ok.BackColor = FormStyler.ButtonHoverColor;
        ok.MouseLeave += (_, _) => ok.BackColor = FormStyler.ButtonColor;
        ok.Click += Ok_Click;

        var cancel = new Button
        {
            Text = StringTable.CancelText(),
            Bounds = new Rectangle(354, 120 + listHeight, 82, 36),
            FlatStyle = FlatStyle.Flat,
            BackColor = FormStyler.SandColor,
            ForeColor = FormStyler.SubtextColor,
            Font = FormStyler.ButtonFont,
            Cursor = Cursors.Hand
        };
        cancel.FlatAppearance.BorderColor = FormStyler.BorderColor;
        cancel.FlatAppearance.BorderSize = 1;
        cancel.Click += Cancel_Click;

        // Enter runs OK's click, including its empty-selection check, and Escape runs Cancel's.
        AcceptButton = ok;
        CancelButton = cancel;

        Controls.AddRange([heading, prompt, checkedList, selectAllButton, countLabel, ok, cancel]);
    }

    /// <summary>
    /// Keeps the dialog open with a warning when nothing is checked, so accepted is never true with
    /// an empty selection.
    /// </summary>
    private void Ok_Click(object? sender, EventArgs e)
    {
        if (checkedList.CheckedItems.Count == 0)
        {
            MessageBox.Show(StringTable.NoItemsCheckedMessage(), StringTable.NoItemsCheckedCaption(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        accepted = true;
        Close();
    }

    private void Cancel_Click(object? sender, EventArgs e) => Close();
}

/// <summary>
/// A modal drop-down picker that returns one string from the given items, used through Show in the
/// same way as MultiSelectDialog.
/// </summary>
public class SingleSelectDialog : Form
{
    private readonly ComboBox comboBox;
    private bool accepted;

    /// <summary>
    /// Falls back to the StringTable value when nothing is selected, so it never returns null.
    /// </summary>
    public string SelectedText => comboBox.SelectedItem?.ToString() ?? StringTable.DecodedString35();

    /// <summary>
    /// Returns the selected item's text after OK, or null after Cancel or closing the window;
    /// unlike the multi-select version, items must not be null here because the constructor
    /// enumerates it directly.
    /// </summary>
    public static string? Show(Control owner, List<string> items, string? selected = null, string? title = null, string? label = null)
    {
        using var dialog = new SingleSelectDialog(items, selected, title, label);
        var parentForm = owner as Form ?? owner?.FindForm();
        dialog.ShowDialog(parentForm);

        return dialog.accepted ? dialog.SelectedText : null;
    }

    private SingleSelectDialog(List<string> items, string? selected, string? title = null, string? label = null)
    {
        FormStyler.ConfigureContainer(this);
        FormStyler.ClampFormToScreen(this);
        Text = string.IsNullOrWhiteSpace(title) ? StringTable.SingleSelectTitle() : title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        Size = new Size(440, 240);
        BackColor = FormStyler.GridBackground;
        Font = FormStyler.BodyFont;

        Paint += (_, pe) =>
        {
            using var accent = new LinearGradientBrush(new Point(0, 0), new Point(Width, 0), FormStyler.ButtonColor, FormStyler.ButtonColor);
            pe.Graphics.FillRectangle(accent, 0, 0, Width, 3);
        };

        var heading = new Label
        {
            Text = StringTable.SingleSelectHeading(),
            Font = FormStyler.SubheadingFont,
            ForeColor = FormStyler.TextColor,
            Bounds = new Rectangle(24, 18, 392, 26),
            AutoSize = false
        };

        var prompt = new Label
        {
            Text = string.IsNullOrWhiteSpace(label) ? StringTable.SingleSelectPrompt() : label,
            Font = FormStyler.BodyFont,
            ForeColor = FormStyler.SubtextColor,
            Bounds = new Rectangle(24, 46, 392, 22),
            AutoSize = false
        };

        var nameLabel = new Label
        {
            Text = StringTable.DecodedString173(),
            Font = FormStyler.CaptionFont,
            ForeColor = FormStyler.SubtextColor,
            Bounds = new Rectangle(24, 90, 100, 20),
            AutoSize = false
        };

        // DropDownList limits the choice to the listed items; the user cannot type free text.
        comboBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Bounds = new Rectangle(130, 86, 286, 26),
            Font = FormStyler.BodyFont
        };
        foreach (var item in items) comboBox.Items.Add(item);

        // Size the drop-down to the longest item so no name has to be clipped or truncated.
        int widest = comboBox.Width;
        // Each item's rendered width in the combo font plus 24 pixels of padding is measured, and
        // the widest one wins, never less than the box's own width.
        foreach (var item in items)
        {
            int needed = TextRenderer.MeasureText(item ?? StringTable.DecodedString35(), comboBox.Font).Width + 24;
            if (needed > widest) widest = needed;
        }
        // Caps the drop-down at the primary screen's working width minus 80, using 1024 when no
        // primary screen is reported, but never below the box width: a 424-pixel longest entry on
        // a 1920-wide screen gives min(424, max(286, 1840)) = 424.
        int maxDropWidth = (Screen.PrimaryScreen?.WorkingArea.Width ?? 1024) - 80;
        comboBox.DropDownWidth = Math.Min(widest, Math.Max(comboBox.Width, maxDropWidth));

        // A blank or unmatched preselection falls back to the first item, and an empty list leaves
        // nothing selected (-1).
        int index = string.IsNullOrWhiteSpace(selected) ? -1 : comboBox.Items.IndexOf(selected);
        comboBox.SelectedIndex = index >= 0 ? index : (comboBox.Items.Count > 0 ? 0 : -1);

        var ok = new Button
        {
            Text = StringTable.OkText(),
            Bounds = new Rectangle(234, 162, 90, 36),
            FlatStyle = FlatStyle.Flat,
            BackColor = FormStyler.ButtonColor,
            ForeColor = Color.White,
            Font = FormStyler.ButtonFont,
            Cursor = Cursors.Hand
        };
        ok.FlatAppearance.BorderSize = 0;
        ok.MouseEnter += (_, _) => ok.BackColor = FormStyler.ButtonHoverColor;
        ok.MouseLeave += (_, _) => ok.BackColor = FormStyler.ButtonColor;
        ok.Click += Ok_Click;

        var cancel = new Button
        {
            Text = StringTable.CancelText(),
            Bounds = new Rectangle(338, 162, 78, 36),
            FlatStyle = FlatStyle.Flat,
            BackColor = FormStyler.SandColor,
            ForeColor = FormStyler.SubtextColor,
            Font = FormStyler.ButtonFont,
            Cursor = Cursors.Hand
        };
        cancel.FlatAppearance.BorderColor = FormStyler.BorderColor;
        cancel.FlatAppearance.BorderSize = 1;
        cancel.Click += Cancel_Click;

        AcceptButton = ok;

        Controls.AddRange([heading, prompt, nameLabel, comboBox, ok, cancel]);
    }

    /// <summary>
    /// Refuses a blank selection with a warning and keeps the dialog open; only this path sets
    /// accepted.
    /// </summary>
    private void Ok_Click(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(SelectedText))
        {
            MessageBox.Show(StringTable.NoItemSelectedMessage(), StringTable.NoItemSelectedCaption(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        accepted = true;
        Close();
    }

    private void Cancel_Click(object? sender, EventArgs e) => Close();
}

/// <summary>
/// Keeps no fields; all per-box state lives in closures that Attach captures for each combo box, so
/// several boxes can be attached independently.
/// </summary>
internal static class ComboBoxAutoComplete
{
    // Makes a ComboBox behave like a filterable list: keeps its built-in arrow
    // button, but the text inside is a type-to-filter box. Typing narrows the
    // dropdown to matching entries; committing a value must match one of them,
    // otherwise the box either snaps back to the last good value or (if what was
    // typed matches a single entry uniquely) is corrected to that entry.
    public static void Attach(ComboBox comboBox, Func<IEnumerable<string>> source)
    {
        // Does nothing for a null box or source. The source is called again on every edit and on
        // validation, so it should return the current entries each time.
        if (comboBox is null || source is null) return;

        comboBox.DropDownStyle = ComboBoxStyle.DropDown;
        comboBox.AutoCompleteMode = AutoCompleteMode.None; // we do the filtering ourselves
        comboBox.AutoCompleteSource = AutoCompleteSource.None;

        // The box's text at attach time seeds lastValid, which selections and validation later
        // update; it is the fallback when typed text resolves to nothing.
        string lastValid = comboBox.Text ?? StringTable.DecodedString35();
        // Guards the handlers against re-entry while they themselves clear items, set text or
        // change the selection.
        bool suppress = false;

        void ApplyFilter()
        {
            if (suppress) return;
            suppress = true;
            try
            {
                string typed = comboBox.Text ?? StringTable.DecodedString35();
                // The caret is saved because refilling the items and resetting the text move it;
                // it is restored below, clamped to the new text length.
                int caret = comboBox.SelectionStart;

                // Blank entries from the source are dropped before matching, and an empty typed
                // text keeps every entry.
                var all = source().Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
                var matches = typed.Length == 0
                    ? all
                    : all.Where(s => TextNormalizer.ContainsNormalized(s, typed)).ToList();
                if (matches.Count == 0) matches = all; // nothing matches -> show everything

                comboBox.BeginUpdate();
                comboBox.Items.Clear();
                foreach (var m in matches) comboBox.Items.Add(m);
                comboBox.EndUpdate();

                // Cap the list at 15 rows; close it when its height changed so it reopens at the new size.
                if (FitDropDownHeight(comboBox, matches.Count) && comboBox.DroppedDown) { comboBox.DroppedDown = false; }

                // Refilling the items can rewrite the text.
                if (comboBox.Text != typed) comboBox.Text = typed;

                // Reopens the list after the height check may have closed it, so it appears at the
                // new size.
                if (!comboBox.DroppedDown) comboBox.DroppedDown = true;
                comboBox.SelectionStart = Math.Min(caret, (comboBox.Text ?? StringTable.DecodedString35()).Length);
                comboBox.SelectionLength = 0;
                Cursor.Current = Cursors.Default;
            }
            finally
            {
                suppress = false;
            }
        }

        comboBox.TextUpdate += (_, _) => ApplyFilter();

        // Only a non-blank selected item is remembered, so clearing the selection does not erase
        // the fallback.
        comboBox.SelectedIndexChanged += (_, _) =>
        {
            string? sel = comboBox.SelectedItem?.ToString();
            if (!string.IsNullOrWhiteSpace(sel)) lastValid = sel;
        };

        // Resolves the text when focus leaves: first an exact match ignoring case, then, if none,
        // a single entry accepted by ContainsNormalized. Validation is never cancelled, so focus
        // always moves on with a resolved or restored value.
        comboBox.Validating += (_, e) =>
        {
            string text = (comboBox.Text ?? StringTable.DecodedString35()).Trim();
            var all = source().Where(s => !string.IsNullOrWhiteSpace(s)).ToList();

            string? resolved = all.FirstOrDefault(s => string.Equals(s, text, StringComparison.OrdinalIgnoreCase));
            // With entries "Rent", "Rental income" and "Travel", typing "rent" resolves to "Rent"
            // by the exact test; "trav" resolves to "Travel" only if that is the sole entry
            // ContainsNormalized accepts, and text accepted by none or by several keeps lastValid.
            if (resolved is null && text.Length > 0)
            {
                var prefixHits = all.Where(s => TextNormalizer.ContainsNormalized(s, text)).ToList();
                if (prefixHits.Count == 1) resolved = prefixHits[0];
            }

            suppress = true;
            try
            {
                // The full list replaces any filtered subset left by typing, and the drop-down
                // height is refit to it.
                comboBox.Items.Clear();
                foreach (var item in all) comboBox.Items.Add(item);
                FitDropDownHeight(comboBox, all.Count);
                // Preference order is the resolved text, then the last valid value, then the first
                // entry when that is blank too.
                string? want = resolved ?? lastValid;
                if (string.IsNullOrWhiteSpace(want) && all.Count > 0) want = all[0];
                comboBox.SelectedIndex = comboBox.Items.IndexOf(want ?? StringTable.DecodedString35());
                // If the wanted value is not among the current entries, such as a lastValid the
                // source no longer returns, it is written back as plain text with no item
                // selected.
                if (comboBox.SelectedIndex < 0) comboBox.Text = want ?? StringTable.DecodedString35();
                lastValid = want ?? StringTable.DecodedString35();
            }
            finally
            {
                suppress = false;
            }
        };

        // Refit whenever the dropdown opens.
        comboBox.DropDown += (_, _) => FitDropDownHeight(comboBox, comboBox.Items.Count);

        // Fit once against the current items.
        FitDropDownHeight(comboBox, comboBox.Items.Count);
    }

    // Caps the drop-down list at 15 rows; returns true when DropDownHeight actually changed.
    private static bool FitDropDownHeight(ComboBox comboBox, int itemCount)
    {
        // With IntegralHeight off the list uses DropDownHeight exactly instead of rounding to
        // whole rows.
        comboBox.IntegralHeight = false;

        // Allows 1 to 15 rows plus 2 pixels for the border: with an ItemHeight of 15, 40 entries
        // give 15*15+2 = 227, and no entries still give one row, 17.
        int rows = Math.Max(1, Math.Min(itemCount, 15));
        int wanted = rows * comboBox.ItemHeight + 2;

        // Returning false on no change lets ApplyFilter skip closing and reopening a list that
        // already has the right height.
        if (comboBox.DropDownHeight == wanted) return false;

        comboBox.DropDownHeight = wanted;
        return true;
    }
}
