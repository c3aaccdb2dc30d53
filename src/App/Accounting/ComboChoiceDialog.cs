/*
 * Lets the user pick one of several ledger names for a key and stores the choice through
 * CashLedger. ChooseValue skips the dialog when there is no real choice. Otherwise it shows
 * ComboChoiceDialog modally and reads the dialog's private ok flag and combo after it closes. It
 * returns the stored primary ledger, or null when the user backs out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Allocation;
using Ledger;

namespace App.Accounting {
    public class ComboChoiceDialog : Form {
        /// <summary>
        /// Returns "" when no primary ledger is stored, and null only when the dialog closes
        /// without OK, so callers can tell the two apart.
        /// </summary>
        public static string ChooseValue(Control owner, string key) {
            if (!CashLedger.HasMultipleLedgers(key)) { return CashLedger.GetPrimaryLedger(key) ?? ""; }
            using (var form = new ComboChoiceDialog(CashLedger.GetLedgerNames(key), CashLedger.GetPrimaryLedger(key))) {
                // Uses the owner's containing form when owner is a child control, so the dialog
                // centers on that window.
                form.ShowDialog(owner as Form ?? owner?.FindForm());
                if (!form.ok) { return null; }
                string choice = form.choices.SelectedItem?.ToString() ?? "";
                if (!string.IsNullOrWhiteSpace(choice)) { CashLedger.SetLedger(choice, key); }
                // Reads the ledger again after SetLedger, so the result is whatever CashLedger now
                // holds for key.
                return CashLedger.GetPrimaryLedger(key) ?? "";
            }
        }
        private readonly ComboBox choices = new ComboBox();
        /// <summary>
        /// Set only by the OK button's handler; Cancel, Escape or the title-bar close button leave
        /// it false.
        /// </summary>
        private bool ok;
        private ComboChoiceDialog(List<string> names, string selected) {
            FormStyler.ConfigureContainer(this); Text = "Voucher Type"; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; BackColor = FormStyler.GridBackground; Font = FormStyler.BodyFont; Size = new Size(520, 250);
            var heading = new Label() { Text = "Choose the Voucher Type for this workbook", Font = FormStyler.SubheadingFont, ForeColor = FormStyler.TextColor, Bounds = new Rectangle(24, 20, 460, 26), AutoSize = false };
            var hint = new Label() { Text = "Select from the Voucher Types already present in your books, or type a new one to create it in Tally.", Font = FormStyler.CaptionFont, ForeColor = FormStyler.SubtextColor, Bounds = new Rectangle(24, 48, 466, 38), AutoSize = false };
            choices.DropDownStyle = ComboBoxStyle.DropDownList; choices.Font = FormStyler.BodyFont; choices.Bounds = new Rectangle(24, 96, 466, 28);
            foreach (string name in names) { choices.Items.Add(name); }
            // Example: names "Cash" and "Bank" with selected "Bank" give 1; a blank or unknown
            // selected gives -1, which falls back to the first item, "Cash".
            int index = string.IsNullOrWhiteSpace(selected) ? -1 : choices.Items.IndexOf(selected);
            choices.SelectedIndex = index >= 0 ? index : 0;
            var okButton = FormStyler.CreatePrimaryButton("Use this Voucher Type", (sender, e) => { ok = true; Close(); });
            okButton.Bounds = new Rectangle(320, 148, 170, 34);
            var cancelButton = FormStyler.CreateOutlineButton("Cancel", (sender, e) => Close());
            cancelButton.Bounds = new Rectangle(238, 148, 74, 34);
            // Makes Escape press the Cancel button, which closes the dialog without setting ok.
            CancelButton = cancelButton;
            Controls.AddRange(new Control[] { heading, hint, choices, okButton, cancelButton });
        }
    }
}
