/*
 * Builds two Windows Forms pieces for the ledger screens. The first is a read-only grid that turns
 * each voucher's values and per-key quantities into rate-weighted expense and income amounts, each
 * posted as a pair of rows. The second is a modal password prompt. The grid's constructor lays out
 * the header, toolbar and columns, then calls LoadRows, which reads the database path and rates
 * from settings, computes each leg with ComputeAmount, rounds it with RoundToTen and labels it
 * with BuildDescription. The prompt is reached only through its static Prompt method, which reads
 * the private confirmed flag that the OK button sets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Allocation;
using App.Accounting;
using App.Strings;

namespace Ledger
{
    // ════════════════════════════════════════════════════════════════════
    //  Valuation register — for each voucher, computes the expense and
    //  income legs from the configured rates, rounds them to the nearest
    //  ten and lists both sides of each posting.
    // ════════════════════════════════════════════════════════════════════
    public class ValuationGrid : UserControl
    {
        /// <summary>
        /// LoadRows fills the six text columns by position: item, a fixed type text, account,
        /// signed amount, a side label and a description, so every Rows.Add call must keep that
        /// order.
        /// </summary>
        private readonly DataGridView grid;

        public ValuationGrid()
        {
            FormStyler.ConfigureContainer(this);
            Dock = DockStyle.Fill;
            BackColor = FormStyler.GridBackground;

            // ── Header bar ──
            Panel header = FormStyler.CreateHeaderPanel(StringTable.aiG(), StringTable.aKh(), null);

            // ── Toolbar ──
            Panel toolbar = FormStyler.CreateToolbarPanel();
            toolbar.Controls.Add(FormStyler.CreateTertiaryButton(StringTable.aKI(), OnClearClick));

            // ── Grid ──
            grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.AutoGenerateColumns = false;
            // Together with ReadOnly, this keeps the user from editing any cell, so rows change
            // only through LoadRows and the clear button.
            grid.EditMode = DataGridViewEditMode.EditProgrammatically;
            FormStyler.StyleDataGrid(grid);
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.DecodedString53(), FillWeight = 12 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.aKi(), FillWeight = 14 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.nC(), FillWeight = 30 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.DecodedString62(), FillWeight = 12, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.aGA(), FillWeight = 8 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = StringTable.DecodedString68(), FillWeight = 30 });

            // The grid is added before the toolbar and header so that WinForms docking, which
            // works from the last-added control, leaves the fill-docked grid only the space the
            // other panels do not take.
            Controls.Add(grid);
            Controls.Add(toolbar);
            Controls.Add(header);

            // Rows are filled at construction time, so the grid shows data as soon as it appears.
            LoadRows();
        }

        /// <summary>
        /// Because it is public, this can be called again to refresh the grid. It rebuilds every
        /// row from the database, which also restores rows removed by the clear button.
        /// </summary>
        public void LoadRows()
        {
            string dbPath = LocalDatabase.ReadValue(StringTable.DecodedString16());
            var vouchers = LedgerQueries.GetValuations(dbPath);

            // The opposite leg of each entry is the exact negative of the
            // leg above it, so every posting nets to zero across the two.
            string schExp = WageAccounts.FindWageName(StringTable.XI(), StringTable.DecodedString35(), null);
            string payable = WageAccounts.ResolveWageAccount(dbPath);
            string schInc = WageAccounts.FindWageName(StringTable.XJ(), StringTable.DecodedString35(), null);
            string receivable = WageAccounts.ResolveWageAccount(dbPath);

            // Each rate comes from settings and falls back to the given number when the setting is
            // missing or cannot be parsed.
            double simRate = ParseDouble(StringTable.aKJ(), 3);
            double salesRate = ParseDouble(StringTable.aKj(), 6);
            double defectRate = ParseDouble(StringTable.aKK(), 1);

            // Per-key rates for every key that appears on any voucher.
            var patterns = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Keys from both dictionaries of every voucher are gathered once. Because the comparer
            // ignores case, "kg" and "KG" share one rate, read from the upper-cased setting key. A
            // key with no setting gets rate 0 and so adds nothing to any amount.
            foreach (var v in vouchers)
            {
                var merged = v.Balances.Keys.Concat(v.Totals.Keys);
                foreach (string key in merged)
                {
                    if (!patterns.ContainsKey(key))
                        patterns[key] = ParseDouble(StringTable.aBr() + key.ToUpper(), 0);
                }
            }

            // The grid is cleared here, after all rates are read, so each call replaces the rows
            // rather than appending to them.
            grid.Rows.Clear();

            foreach (var v in vouchers)
            {
                // Expense uses the opening, inward and outward values with Balances. Income uses
                // the closing value and the two quantities with Totals. Both are weighted by the
                // same three rates and the same per-key map.
                double exp = RoundToTen(ComputeAmount(v.OpeningValue, v.InwardValue, v.OutwardValue, v.Balances, simRate, salesRate, defectRate, patterns));
                double inc = RoundToTen(ComputeAmount(v.ClosingValue, v.OpeningQuantity, v.ClosingQuantity, v.Totals, simRate, salesRate, defectRate, patterns));

                // A leg is only listed when its amount is positive.
                if (exp > 0)
                {
                    string highlightStr = BuildDescription(StringTable.abE(), v.OpeningValue, v.InwardValue, v.OutwardValue, v.Balances);
                    // The first row holds the rounded amount and the second posts its negative to
                    // the counter account under the other side label; both rows share one
                    // description.
                    grid.Rows.Add(v.ItemName, StringTable.CachedString430(), schExp, exp.ToString(StringTable.aeQ()), StringTable.GetString944(), highlightStr);
                    grid.Rows.Add(v.ItemName, StringTable.CachedString430(), payable, (-exp).ToString(StringTable.aeQ()), StringTable.GetString945(), highlightStr);
                }
                if (inc > 0)
                {
                    string highlightStr = BuildDescription(StringTable.abe(), v.ClosingValue, v.OpeningQuantity, v.ClosingQuantity, v.Totals);
                    grid.Rows.Add(v.ItemName, StringTable.CachedString430(), schInc, inc.ToString(StringTable.aeQ()), StringTable.GetString944(), highlightStr);
                    grid.Rows.Add(v.ItemName, StringTable.CachedString430(), receivable, (-inc).ToString(StringTable.aeQ()), StringTable.GetString945(), highlightStr);
                }
            }
        }

        /// <summary>
        /// Returns the label x, a separator, and then each positive value with its suffix, followed
        /// by each positive per-key quantity with its key in key order. Values of zero or less are
        /// skipped, and if nothing is left the bare label is returned. For example, hr=2 with
        /// everything else zero gives the label, the separator, and "2" with the first suffix.
        /// </summary>
        private static string BuildDescription(string x, double hr, double st, double se, Dictionary<string, double> patterns = null)
        {
            var parts = new List<string>();
            if (hr > 0) parts.Add(hr + StringTable.abh());
            if (st > 0) parts.Add(st + StringTable.abI());
            if (se > 0) parts.Add(se + StringTable.abi());

            if (patterns != null)
            {
                foreach (var kv in patterns.OrderBy(k => k.Key))
                {
                    if (kv.Value > 0)
                        parts.Add(kv.Value + StringTable.DecodedString37() + kv.Key);
                }
            }

            return parts.Count > 0 ? x + StringTable.CachedString583() + string.Join(StringTable.CachedString433(), parts) : x;
        }

        /// <summary>
        /// Sums the three values multiplied by their rates. It then goes through the voucher
        /// dictionary passed as patterns and, for each key that map also holds, adds that key's
        /// quantity multiplied by its rate; keys absent from map add nothing. Example: hr=10,
        /// simRate=3, the other values 0, plus one key with quantity 4 and rate 2.5 gives 30 + 10 =
        /// 40.
        /// </summary>
        private static double ComputeAmount(double hr, double st, double se, Dictionary<string, double> patterns, double simRate, double salesRate, double defectRate, Dictionary<string,double> map = null)
        {
            double factory = (hr * simRate) + (st * salesRate) + (se * defectRate);
            if (patterns != null && map != null)
            {
                foreach (var kv in patterns)
                {
                    if (map.TryGetValue(kv.Key, out double quantity))
                        factory += kv.Value * quantity;
                }
            }
            return factory;
        }

        /// <summary>
        /// Rounds to the nearest multiple of ten, with halves going away from zero. For example,
        /// 1234 becomes 1230, 1235 becomes 1240, -15 becomes -20 and 4 becomes 0, so a leg of 4 is
        /// not listed.
        /// </summary>
        private static double RoundToTen(double value)
        {
            return Math.Round(value / 10d, MidpointRounding.AwayFromZero) * 10d;
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Any, so a comma counts as a thousands
        /// separator and "1,5" reads as 15. A setting that is empty or cannot be parsed yields the
        /// fallback.
        /// </summary>
        private double ParseDouble(string key, double fallback)
        {
            string raw = SettingsStore.GetSetting(key, StringTable.DecodedString35(), null);
            if (!double.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double value))
                return fallback;
            return value;
        }

        // ── Clears the listed rows after confirmation. ──
        private void OnClearClick(object sender, System.EventArgs e)
        {
            // Only the displayed rows are removed; nothing is written back, and a later LoadRows
            // brings them back.
            if (MessageBox.Show(StringTable.aKk(), StringTable.aEM(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                grid.Rows.Clear();
            }
        }
    }

    // ════════════════════════════════════════════════════════════════════
    //  Password prompt.
    // ════════════════════════════════════════════════════════════════════
    public class PasswordDialog : Form
    {
        private readonly TextBox passwordBox;
        /// <summary>
        /// Only the OK handler sets this, and only after a non-empty entry. Any other way of
        /// closing leaves it false, and Prompt then returns null.
        /// </summary>
        private bool confirmed;

        /// <summary>
        /// Shows the prompt modally, parented to the form that owns the calling
        /// control and centred on it, and returns the typed password — or
        /// <c>null</c> if cancelled.
        /// </summary>
        public static string Prompt(Control owner, string message, bool showWarning)
        {
            using (var dialog = new PasswordDialog(message, showWarning))
            {
                // A Form owner is used as it is, and any other control is walked up to its form.
                // With a null owner, ownerForm is null and the dialog is shown without a parent.
                Form ownerForm = (owner as Form) ?? owner?.FindForm();
                dialog.ShowDialog(ownerForm);
                // The text is read here, inside the using block, before the dialog is disposed.
                return dialog.confirmed ? dialog.passwordBox.Text : null;
            }
        }

        private PasswordDialog(string message, bool showWarning)
        {
            FormStyler.ConfigureContainer(this);
            FormStyler.ClampFormToScreen(this);
            Text = StringTable.aKL();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Size = new Size(470, 262);
            BackColor = FormStyler.GridBackground;
            Font = FormStyler.BodyFont;
            Paint += DrawAccentLine;

            var lblHeading = new Label
            {
                Text = StringTable.aKl(),
                Font = FormStyler.SubheadingFont,
                ForeColor = FormStyler.TextColor,
                Bounds = new Rectangle(24, 18, 422, 26)
            };
            var lblBody = new Label
            {
                Text = message + StringTable.aKM(),
                Font = FormStyler.BodyFont,
                ForeColor = FormStyler.SubtextColor,
                Bounds = new Rectangle(24, 46, 422, 48)
            };
            passwordBox = new TextBox
            {
                UseSystemPasswordChar = true,
                Bounds = new Rectangle(24, 102, 330, 26),
                Font = FormStyler.BodyFont
            };
            var chkShow = new CheckBox
            {
                Text = StringTable.aKm(),
                Bounds = new Rectangle(366, 104, 80, 24),
                Font = FormStyler.CaptionFont,
                ForeColor = FormStyler.SubtextColor
            };
            // Checking the box shows the typed characters and unchecking it masks them again.
            chkShow.CheckedChanged += (s, ev) => passwordBox.UseSystemPasswordChar = !chkShow.Checked;

            // The red caption line carries the warning text only when showWarning is set.
            var lblMsg = new Label
            {
                Text = showWarning ? StringTable.aKN() : StringTable.DecodedString35(),
                Font = FormStyler.CaptionFont,
                ForeColor = FormStyler.DangerColor,
                Bounds = new Rectangle(24, 134, 422, 20)
            };

            var ok = new Button
            {
                Text = StringTable.aKn(),
                Bounds = new Rectangle(264, 172, 90, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = FormStyler.ButtonColor,
                ForeColor = Color.White,
                Font = FormStyler.ButtonFont,
                Cursor = Cursors.Hand
            };
            ok.FlatAppearance.BorderSize = 0;
            ok.MouseEnter += (s, ev) => ok.BackColor = FormStyler.ButtonHoverColor;
            ok.MouseLeave += (s, ev) => ok.BackColor = FormStyler.ButtonColor;
            // An empty entry keeps the dialog open and returns focus to the box, so Prompt never
            // returns an empty string.
            ok.Click += delegate
            {
                if (passwordBox.Text.Length == 0) { passwordBox.Focus(); return; }
                confirmed = true;
                Close();
            };

            var cancel = new Button
            {
                Text = StringTable.aBU(),
                Bounds = new Rectangle(368, 172, 78, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = FormStyler.SandColor,
                ForeColor = FormStyler.SubtextColor,
                Font = FormStyler.ButtonFont,
                Cursor = Cursors.Hand
            };
            cancel.FlatAppearance.BorderColor = FormStyler.BorderColor;
            cancel.FlatAppearance.BorderSize = 1;
            cancel.Click += delegate { Close(); };

            // Pressing Enter runs the same OK handler, including its empty check, and pressing
            // Escape clicks cancel.
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { lblHeading, lblBody, passwordBox, chkShow, lblMsg, ok, cancel });
            // Focus is set once the form is displayed, so typing goes straight into the password
            // box.
            Shown += delegate { passwordBox.Focus(); };
        }

        private void DrawAccentLine(object sender, PaintEventArgs e)
        {
            // Draws a three-pixel strip in the button colour across the top edge on every repaint,
            // disposing the brush afterwards.
            using (var brush = new SolidBrush(FormStyler.ButtonColor)) e.Graphics.FillRectangle(brush, 0, 0, Width, 3);
        }
    }
}
