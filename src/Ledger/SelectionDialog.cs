/*
 * Modal dialog that asks for one item from each of three lists and returns the picks as a tuple.
 * The static Show builds the dialog, runs it over the owner's form and reads the combo selections
 * only if Proceed was accepted. Any other close returns three DecodedString35 entries. Each combo
 * starts on a preferred item, else one containing a hint, else the first, and Proceed won't close
 * while any selection is blank.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using App.Strings;

namespace Ledger;

public class SelectionDialog : Form
{
    public static ValueTuple<string, string, string> Show(Control owner, List<string> firstItems, List<string> secondItems, List<string> thirdItems, string? preferredFirst = null, string? preferredSecond = null, string? preferredThird = null)
    {
        using var window = new SelectionDialog(firstItems, secondItems, thirdItems, preferredFirst, preferredSecond, preferredThird);
        // The owner may be a form itself or a control inside one. When neither yields a form, null
        // is passed to ShowDialog.
        var form = owner as Form ?? owner?.FindForm();
        _ = window.ShowDialog(form);
        // The close box and Cancel both leave confirmed false, so they end up here.
        if (!window.confirmed)
        {
            return (StringTable.DecodedString35(), StringTable.DecodedString35(), StringTable.DecodedString35());
        }

        return (window.FirstSelection, window.SecondSelection, window.ThirdSelection);
    }

    private readonly ComboBox firstCombo;
    private readonly ComboBox secondCombo;
    private readonly ComboBox thirdCombo;
    /// <summary>
    /// Set only in OnProceedClick after validation passes. Show reads it once the modal loop ends
    /// to tell acceptance from cancel.
    /// </summary>
    private bool confirmed;

    /// <summary>
    /// There is no selected item only when the combo's list is empty, since SelectInitialItem
    /// selects something otherwise. In that case the DecodedString35 entry is returned.
    /// </summary>
    public string FirstSelection => firstCombo.SelectedItem?.ToString() ?? StringTable.DecodedString35();

    public string SecondSelection => secondCombo.SelectedItem?.ToString() ?? StringTable.DecodedString35();

    public string ThirdSelection => thirdCombo.SelectedItem?.ToString() ?? StringTable.DecodedString35();

    private SelectionDialog(List<string> firstItems, List<string> secondItems, List<string> thirdItems, string? preferredFirst, string? preferredSecond, string? preferredThird)
    {
        FormStyler.ConfigureContainer(this);
        FormStyler.ClampFormToScreen(this);
        Text = StringTable.DecodedString3493();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        // The controls below use fixed pixel bounds laid out for this non-resizable 480 by 340
        // window.
        Size = new Size(480, 340);
        BackColor = FormStyler.GridBackground;
        Font = FormStyler.BodyFont;
        Paint += OnPaint;

        var headerLabel = new Label { Text = StringTable.DecodedString3494(), Font = FormStyler.SubheadingFont, ForeColor = FormStyler.TextColor, Bounds = new Rectangle(24, 18, 432, 26), AutoSize = false };
        var subLabel = new Label { Text = StringTable.DecodedString3495(), Font = FormStyler.BodyFont, ForeColor = FormStyler.SubtextColor, Bounds = new Rectangle(24, 46, 432, 22), AutoSize = false };

        var firstLabel = new Label { Text = StringTable.DecodedString2418(), Font = FormStyler.CaptionFont, ForeColor = FormStyler.SubtextColor, Bounds = new Rectangle(24, 84, 160, 20), AutoSize = false };
        firstCombo = CreateComboBox(firstItems, new Rectangle(192, 80, 264, 26));
        SelectInitialItem(firstCombo, firstItems, preferredFirst, StringTable.DecodedString3496());

        var secondLabel = new Label { Text = StringTable.DecodedString3497(), Font = FormStyler.CaptionFont, ForeColor = FormStyler.SubtextColor, Bounds = new Rectangle(24, 124, 160, 20), AutoSize = false };
        secondCombo = CreateComboBox(secondItems, new Rectangle(192, 120, 264, 26));
        SelectInitialItem(secondCombo, secondItems, preferredSecond, StringTable.DecodedString3498());

        var thirdLabel = new Label { Text = StringTable.DecodedString2420(), Font = FormStyler.CaptionFont, ForeColor = FormStyler.SubtextColor, Bounds = new Rectangle(24, 164, 160, 20), AutoSize = false };
        thirdCombo = CreateComboBox(thirdItems, new Rectangle(192, 160, 264, 26));
        SelectInitialItem(thirdCombo, thirdItems, preferredThird, StringTable.DecodedString3499());

        var hintLabel = new Label { Text = StringTable.DecodedString3500(), Font = FormStyler.CaptionFont, ForeColor = FormStyler.SubtextColor, Bounds = new Rectangle(24, 200, 432, 36), AutoSize = false };

        var proceedButton = new Button
        {
            Text = StringTable.DecodedString3144(),
            Bounds = new Rectangle(270, 260, 90, 36),
            FlatStyle = FlatStyle.Flat,
            BackColor = FormStyler.ButtonColor,
            ForeColor = Color.White,
            Font = FormStyler.ButtonFont,
            Cursor = System.Windows.Forms.Cursors.Hand
        };
        proceedButton.FlatAppearance.BorderSize = 0;

        var cancelButton = new Button
        {
            Text = StringTable.DecodedString2848(),
            Bounds = new Rectangle(374, 260, 82, 36),
            FlatStyle = FlatStyle.Flat,
            BackColor = FormStyler.SandColor,
            ForeColor = FormStyler.SubtextColor,
            Font = FormStyler.ButtonFont,
            Cursor = System.Windows.Forms.Cursors.Hand
        };
        cancelButton.FlatAppearance.BorderColor = FormStyler.BorderColor;
        cancelButton.FlatAppearance.BorderSize = 1;

        proceedButton.MouseEnter += (s, e) => proceedButton.BackColor = FormStyler.ButtonHoverColor;
        proceedButton.MouseLeave += (s, e) => proceedButton.BackColor = FormStyler.ButtonColor;
        proceedButton.Click += OnProceedClick;
        cancelButton.Click += OnCancelClick;

        // Pressing Enter triggers Proceed, which runs the same validation as a click.
        AcceptButton = proceedButton;

        Controls.AddRange([
            headerLabel, subLabel,
            firstLabel, firstCombo, secondLabel, secondCombo, thirdLabel, thirdCombo,
            hintLabel, proceedButton, cancelButton]);
    }

    private ComboBox CreateComboBox(List<string> items, Rectangle bounds)
    {
        // DropDownList allows only listed items, never typed free text.
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = bounds, Font = FormStyler.BodyFont };
        foreach (var item in items)
        {
            _ = combo.Items.Add(item);
        }

        return combo;
    }

    /// <summary>
    /// Picks the first item equal to preferred, ignoring case. Failing that, it picks the first
    /// item containing hint, ignoring case, and failing that, item 0. For items Alpha and Beta
    /// Main, preferred "beta" matches nothing exactly and hint "main" selects index 1. An empty
    /// combo is left without a selection.
    /// </summary>
    private static void SelectInitialItem(ComboBox combo, List<string> items, string? preferred, string hint)
    {
        if (combo.Items.Count == 0)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(preferred))
        {
            for (var index = 0; index < combo.Items.Count; index++)
            {
                if (combo.Items[index].ToString()!.Equals(preferred, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = index;
                    return;
                }
            }
        }

        for (var index = 0; index < combo.Items.Count; index++)
        {
            if (combo.Items[index].ToString()!.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                combo.SelectedIndex = index;
                return;
            }
        }

        combo.SelectedIndex = 0;
    }

    private void OnPaint(object? sender, PaintEventArgs e)
    {
        Point start = new(0, 0);
        Point end = new(Width, 0);
        // Both gradient ends use ButtonColor, so the 3-pixel strip along the top edge comes out in
        // one colour.
        using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(start, end, FormStyler.ButtonColor, FormStyler.ButtonColor);
        e.Graphics.FillRectangle(brush, 0, 0, Width, 3);
    }

    private void OnProceedClick(object? sender, EventArgs e)
    {
        // A blank selection, such as an item that is only whitespace, shows a warning and keeps
        // the dialog open with confirmed still false.
        if (string.IsNullOrWhiteSpace(FirstSelection) || string.IsNullOrWhiteSpace(SecondSelection) || string.IsNullOrWhiteSpace(ThirdSelection))
        {
            _ = MessageBox.Show(StringTable.DecodedString3501(), StringTable.DecodedString3146(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        confirmed = true;
        Close();
    }

    private void OnCancelClick(object? sender, EventArgs e)
    {
        // Closing without setting confirmed makes Show return the fallback triple.
        Close();
    }
}
