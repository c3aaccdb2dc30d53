/*
 * Shows a modal prompt where the user picks an entry from a list or types a new one, and returns
 * the trimmed text. Prompt builds the dialog and shows it against the owner's form. It returns the
 * text only if the OK handler set the confirmed flag, so closing by Cancel, Escape or the title
 * bar yields null. The OK handler rejects blank input with a warning and keeps the dialog open.
 */
using App.Strings;
using Ledger;

namespace App.Accounting;

public class ComboPromptDialog : Form
{
    private readonly ComboBox choiceBox;

    /// <summary>
    /// Trimmed text, shared by the OK validation and Prompt's result, so both judge the same value.
    /// </summary>
    public string GetEnteredText => choiceBox.Text.Trim();

    public static string Prompt(Control owner, List<string> items, string selected = null, string sourceName = null, string targetName = null)
    {
        using var dialog = new ComboPromptDialog(items, selected, sourceName, targetName);
        // Uses the owner directly when it is a Form, otherwise the form that contains it, so the
        // dialog centres on that window.
        dialog.ShowDialog(owner as Form ?? owner?.FindForm());
        return dialog.confirmed ? dialog.GetEnteredText : null;
    }

    /// <summary>
    /// Set only by the OK click after validation passes, and read by Prompt after ShowDialog
    /// returns.
    /// </summary>
    private bool confirmed;

    private ComboPromptDialog(List<string> items, string selected, string sourceName, string targetName)
    {
        FormStyler.ConfigureContainer(this);
        FormStyler.ClampFormToScreen(this);
        Text = StringTable.aEi();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
        Size = new Size(470, 250);
        BackColor = FormStyler.GridBackground; Font = FormStyler.BodyFont;
        Paint += OnPaintAccent;

        var titleLabel = new Label { Text = StringTable.aEJ(), Font = FormStyler.SubheadingFont, ForeColor = FormStyler.TextColor,
                             Bounds = new Rectangle(24, 18, 422, 26), AutoSize = false };
        // Three cases: with a target the message names both source and target; with only a source
        // it names the source; with neither it uses a fixed message.
        string message = string.IsNullOrWhiteSpace(targetName)
            ? (string.IsNullOrWhiteSpace(sourceName) ? StringTable.aEL() : sourceName + StringTable.aEk())
            : sourceName + StringTable.aEj() + targetName + StringTable.aEK();
        var messageLabel = new Label { Text = message, Font = FormStyler.BodyFont, ForeColor = FormStyler.SubtextColor,
                             Bounds = new Rectangle(24, 46, 422, 44), AutoSize = false };
        var choiceLabel = new Label { Text = StringTable.aEl(), Font = FormStyler.CaptionFont, ForeColor = FormStyler.SubtextColor,
                             Bounds = new Rectangle(24, 100, 100, 20), AutoSize = false };
        choiceBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown,
                                     AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                                     AutoCompleteSource = AutoCompleteSource.ListItems,
                                     Bounds = new Rectangle(130, 96, 316, 26), Font = FormStyler.BodyFont };
        foreach (var item in items) choiceBox.Items.Add(item);
        // A preset value found in the list selects that item; one not found is still shown as
        // typed text. With no preset the first item is selected, and an empty list leaves the box
        // blank.
        if (!string.IsNullOrWhiteSpace(selected))
        {
            int index = choiceBox.Items.IndexOf(selected);
            if (index >= 0) choiceBox.SelectedIndex = index; else choiceBox.Text = selected;
        }
        else if (choiceBox.Items.Count > 0) choiceBox.SelectedIndex = 0;

        var okButton = new Button { Text = StringTable.aEM(), Bounds = new Rectangle(264, 172, 90, 36),
                                    FlatStyle = FlatStyle.Flat, BackColor = FormStyler.ButtonColor, ForeColor = Color.White,
                                    Font = FormStyler.ButtonFont, Cursor = Cursors.Hand };
        okButton.FlatAppearance.BorderSize = 0;
        okButton.MouseEnter += (s, e) => okButton.BackColor = FormStyler.ButtonHoverColor;
        okButton.MouseLeave += (s, e) => okButton.BackColor = FormStyler.ButtonColor;
        // The button has no DialogResult, so a blank entry can return early here and the dialog
        // stays open.
        okButton.Click += (s, e) =>
        {
            if (string.IsNullOrWhiteSpace(GetEnteredText))
            { MessageBox.Show(StringTable.aEm(), StringTable.aEN(), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            confirmed = true; Close();
        };
        var cancelButton = new Button { Text = StringTable.aBU(), Bounds = new Rectangle(368, 172, 78, 36),
                                        FlatStyle = FlatStyle.Flat, BackColor = FormStyler.SandColor, ForeColor = FormStyler.SubtextColor,
                                        Font = FormStyler.ButtonFont, Cursor = Cursors.Hand };
        cancelButton.FlatAppearance.BorderColor = FormStyler.BorderColor;
        cancelButton.FlatAppearance.BorderSize = 1;
        cancelButton.Click += (s, e) => Close();

        // Enter runs the OK click with its validation; Escape runs the Cancel click, which closes
        // without setting confirmed.
        AcceptButton = okButton; CancelButton = cancelButton;
        Controls.AddRange(new Control[] { titleLabel, messageLabel, choiceLabel, choiceBox, okButton, cancelButton });
    }

    /// <summary>
    /// Draws a 3-pixel strip in the button colour across the top edge.
    /// </summary>
    private void OnPaintAccent(object sender, PaintEventArgs e)
    {
        using var brush = new SolidBrush(FormStyler.ButtonColor);
        e.Graphics.FillRectangle(brush, 0, 0, Width, 3);
    }
}
