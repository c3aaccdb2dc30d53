using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Ledger;

/// <summary>Lets the user choose one value from each of two lists.</summary>
public class PairSelectionDialog : Form
{
    private readonly ComboBox firstCombo, secondCombo;

    public static (string, string) SelectPair(IWin32Window owner, List<string> firstOptions, List<string> secondOptions, string first, string second)
    {
        using var dialog = new PairSelectionDialog(firstOptions, secondOptions, first, second);
        return dialog.ShowDialog(owner) == DialogResult.OK
            ? (dialog.firstCombo.SelectedItem?.ToString() ?? "", dialog.secondCombo.SelectedItem?.ToString() ?? "")
            : ("", "");
    }

    private PairSelectionDialog(List<string> firstOptions, List<string> secondOptions, string first, string second)
    {
        FormStyler.ConfigureContainer(this);
        Text = "Choose the ledgers";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        ClientSize = new Size(460, 170);
        BackColor = FormStyler.GridBackground;
        Font = FormStyler.BodyFont;
        firstCombo = AddCombo("First ledger", firstOptions, first, 20);
        secondCombo = AddCombo("Second ledger", secondOptions, second, 60);
        var ok = FormStyler.CreatePrimaryButton("OK", (s, e) => DialogResult = DialogResult.OK);
        ok.Location = new Point(250, 115);
        var cancel = FormStyler.CreateOutlineButton("Cancel", (s, e) => DialogResult = DialogResult.Cancel);
        cancel.Location = new Point(350, 115);
        Controls.AddRange(new Control[] { ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
    }

    private ComboBox AddCombo(string caption, List<string> options, string selected, int top)
    {
        Controls.Add(new Label { Text = caption, Location = new Point(20, top + 4), Width = 130, ForeColor = FormStyler.SubtextColor, Font = FormStyler.CaptionFont });
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(160, top), Width = 280 };
        combo.Items.AddRange((options ?? new List<string>()).ToArray());
        int index = string.IsNullOrWhiteSpace(selected) ? -1 : combo.Items.IndexOf(selected);
        combo.SelectedIndex = index >= 0 ? index : combo.Items.Count > 0 ? 0 : -1;
        Controls.Add(combo);
        return combo;
    }
}
