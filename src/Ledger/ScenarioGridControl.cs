/*
 * Shows one scenario's records for a month in an editable grid, where the user can rebuild them
 * for a chosen month, save them, clear the grid or run a reconciliation against two sources, with
 * a footer showing the totals check. The constructor builds the layout and calls RefreshGrid,
 * which loads the stored records and passes them to BuildRows. BuildRows fits the currency columns
 * to the data and computes each record's two totals with SumWithRates and RoundToTens. Rates are
 * read fresh from the settings by ReadRates on every calculation. ReadRows turns the grid back
 * into records, so the grid is the working copy between loading and SaveValuations.
 */
using Allocation;

using App.Accounting;
using App.Strings;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace Ledger
{
    /// <summary>Monatsübersicht der Sätze eines Szenarios mit Abgleich und Summenprobe.</summary>
    public class ScenarioGridControl : UserControl
    {
        /// <summary>Datenraster mit einer Zeile pro Satz.</summary>
        private readonly DataGridView grid;

        /// <summary>Monat der Abfrage.</summary>
        private readonly ComboBox monthBox;

        /// <summary>Jahr der Abfrage.</summary>
        private readonly NumericUpDown yearBox;

        /// <summary>Zeigt die Summenprobe.</summary>
        private readonly Label summaryLabel;

        /// <summary>Baut Kopf, Leiste, Aktionen und Raster auf und lädt den gespeicherten Satz.</summary>
        public ScenarioGridControl()
        {
            // Shared container styling comes first, and Dock and BackColor are set after it, so
            // these two values replace whatever the styler assigned.
            FormStyler.ConfigureContainer(this);
            Dock = DockStyle.Fill;
            BackColor = FormStyler.GridBackground;

            Panel kopf = FormStyler.CreateHeaderPanel(StringTable.tj(), StringTable.aOK(), null);

            // Filter bar for the month and year pickers. Its children use fixed pixel positions,
            // not a layout panel.
            Panel leiste = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = FormStyler.WhiteColor,
                Padding = new Padding(16, 8, 16, 8)
            };
            leiste.Controls.Add(new Label
            {
                Text = StringTable.aOk(),
                Location = new Point(0, 14),
                Width = 54,
                ForeColor = FormStyler.SubtextColor,
                Font = FormStyler.CaptionFont
            });
            // DropDownList allows no free text, so the selection is always one of the twelve
            // entries and SelectedIndex + 1 is the month number BuildMonth uses.
            monthBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(56, 9),
                Width = 100,
                Font = FormStyler.BodyFont
            };
            for (int monat = 1; monat <= 12; monat++)
            {
                // Month names come from the invariant culture, so they don't change with the
                // user's culture. BuildMonth uses the same source for its messages.
                monthBox.Items.Add(CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(monat));
            }
            // Preselects the current month. Index 0 is the first month, so a date in March gives
            // index 2.
            monthBox.SelectedIndex = DateTime.Today.Month - 1;
            leiste.Controls.Add(monthBox);
            leiste.Controls.Add(new Label
            {
                Text = StringTable.aOL(),
                Location = new Point(172, 14),
                Width = 40,
                ForeColor = FormStyler.SubtextColor,
                Font = FormStyler.CaptionFont
            });
            // The year is limited to 2020 through 2040 and starts at the current year. BuildMonth
            // casts the decimal Value to int.
            yearBox = new NumericUpDown
            {
                Minimum = 2020,
                Maximum = 2040,
                Value = DateTime.Today.Year,
                Location = new Point(214, 9),
                Width = 70,
                Font = FormStyler.BodyFont
            };
            leiste.Controls.Add(yearBox);

            // Each button is wired to one handler, and each handler only forwards to BuildMonth,
            // SaveMonth, the clear confirmation or RunImport.
            Panel aktionen = FormStyler.CreateToolbarPanel();
            aktionen.Controls.Add(FormStyler.CreatePrimaryButton(StringTable.aOl(), OnBuildClick));
            aktionen.Controls.Add(FormStyler.CreateOutlineButton(StringTable.adO(), OnSaveClick));
            aktionen.Controls.Add(FormStyler.CreateTertiaryButton(StringTable.aKI(), OnClearClick));
            aktionen.Controls.Add(FormStyler.CreateSecondaryButton(StringTable.aOM(), OnImportClick));

            // AllowUserToAddRows is off, so the grid holds only rows added in code and the
            // IsNewRow checks further down find no row to skip.
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false
            };
            FormStyler.StyleDataGrid(grid);
            // This starting layout has no currency columns and no tags. BuildRows keeps it only
            // while the loaded data has no currency keys; otherwise it replaces every column.
            AddColumn(StringTable.DecodedString53(), StringTable.DecodedString53(), 80, false);
            AddColumn(StringTable.DecodedString148(), StringTable.aOm(), 70, true);
            AddColumn(StringTable.DecodedString149(), StringTable.aON(), 70, true);
            AddColumn(StringTable.DecodedString150(), StringTable.aOn(), 70, true);
            AddColumn(StringTable.aOO(), StringTable.aOo(), 80, false);
            AddColumn(StringTable.DecodedString151(), StringTable.aOP(), 70, true);
            AddColumn(StringTable.DecodedString152(), StringTable.aOp(), 70, true);
            AddColumn(StringTable.DecodedString153(), StringTable.aOQ(), 70, true);
            AddColumn(StringTable.aOq(), StringTable.aOR(), 80, false);
            AddColumn(StringTable.DecodedString77(), StringTable.DecodedString77(), 80, false);
            // The two total columns are styled here directly. After a column rebuild,
            // HighlightColumn applies the same style again.
            grid.Columns[StringTable.aOO()].DefaultCellStyle.BackColor = FormStyler.MintTint;
            grid.Columns[StringTable.aOq()].DefaultCellStyle.BackColor = FormStyler.MintTint;
            grid.Columns[StringTable.aOO()].DefaultCellStyle.Font = boldFont;
            grid.Columns[StringTable.aOq()].DefaultCellStyle.Font = boldFont;
            // Every finished cell edit recomputes that row's totals and the footer.
            grid.CellEndEdit += OnCellEndEdit;

            summaryLabel = FormStyler.CreateFooterLabel();

            // Docking lays out controls from the last added to the first. The header therefore
            // ends up outermost at the top, followed by the filter bar and the actions, and the
            // grid, added first with Fill, takes the space that is left.
            Controls.Add(grid);
            Controls.Add(summaryLabel);
            Controls.Add(aktionen);
            Controls.Add(leiste);
            Controls.Add(kopf);

            // Loads the stored records straight away, so the grid is filled when the control first
            // appears.
            RefreshGrid();
        }

        /// <summary>Schriftart für die Zellen mit Summen.</summary>
        private static readonly Font boldFont = new Font(StringTable.aDI(), 9.75f, FontStyle.Bold);

        /// <summary>Fügt dem Raster eine Spalte zu.</summary>
        /// <param name="name">Interner Name der Spalte.</param>
        /// <param name="header">Anzeigename.</param>
        /// <param name="width">Breite in Pixeln.</param>
        /// <param name="editable">Ob der Benutzer Werte verändern darf.</param>
        /// <returns>Die neue Spalte.</returns>
        private DataGridViewTextBoxColumn AddColumn(string name, string header, int width, bool editable)
        {
            // Sorting is off for every column. ReadOnly is the inverse of the editable flag, so
            // only the part columns accept input while the name, total and status columns stay
            // fixed.
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Width = width,
                ReadOnly = !editable,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            // Columns are appended in call order, and AddRow fills cells by that same position, so
            // the order of the AddColumn calls defines the row layout.
            grid.Columns.Add(column);
            return column;
        }

        /// <summary>Fügt dem Raster eine Spalte mit Marke zu.</summary>
        /// <param name="name">Interner Name der Spalte.</param>
        /// <param name="header">Anzeigename.</param>
        /// <param name="width">Breite in Pixeln.</param>
        /// <param name="editable">Ob der Benutzer Werte verändern darf.</param>
        /// <param name="tag">Marke am Spaltenkopf, hier die Art der Spalte.</param>
        /// <returns>Die neue Spalte.</returns>
        private DataGridViewTextBoxColumn AddColumn(string name, string header, int width, bool editable, string tag)
        {
            // The tag marks currency columns. BuildRows, RecalculateRow, ReadRows and ReadRates
            // find them by comparing the tag with StringTable.aOs().
            DataGridViewTextBoxColumn column = AddColumn(name, header, width, editable);
            column.Tag = tag;
            return column;
        }

        /// <summary>Lädt den gespeicherten Satz ins Raster.</summary>
        public void RefreshGrid()
        {
            // The scenario comes from the same LocalDatabase key that BuildMonth, SaveMonth and
            // RunImport read.
            var zeilen = LedgerQueries.GetValuations(LocalDatabase.ReadValue(StringTable.DecodedString16()));
            // ReadRates includes currency rates only for the currency columns the grid has at this
            // moment, which is before BuildRows may rebuild the columns.
            var kurse = ReadRates();
            BuildRows(zeilen, kurse);
            // UpdateSummary reads the total cells, so the footer is refreshed after the rows
            // exist.
            UpdateSummary();
        }

        /// <summary>Baut aus allen Sätzen die Zeilen des Rasters.</summary>
        /// <param name="rows">Anzusehende Sätze.</param>
        /// <param name="rates">Kurse zum Umrechnen der Beträge.</param>
        private void BuildRows(List<TrialBalance> rows, Dictionary<string, double> rates)
        {
            // Währungsspalten nach dem Inhalt anlegen
            SortedSet<string> currencies = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Collects every currency key from both the Balances and the Totals of all records.
            // The sorted set ignores case, so keys x1 and X1 make one column pair.
            foreach (TrialBalance row in rows)
            {
                foreach (string key in row.Balances.Keys)
                {
                    currencies.Add(key);
                }
                foreach (string key in row.Totals.Keys)
                {
                    currencies.Add(key);
                }
            }
            // Existing currency columns are found by their tag. Both name prefixes are replaced
            // with the value of StringTable.DecodedString35() before the names are compared with
            // the collected keys, and the two columns of each currency collapse into one entry.
            HashSet<string> existing = grid.Columns.Cast<DataGridViewColumn>()
                .Where(column => column.Tag?.ToString() == StringTable.aOs())
                .Select(column => column.Name.Replace(StringTable.aOr(), StringTable.DecodedString35()).Replace(StringTable.aOT(), StringTable.DecodedString35()))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Columns are rebuilt only when the currency set differs, and rebuilding clears all
            // columns. For currencies a and b the new order is: name, three first parts, a, b,
            // first total, three second parts, a, b, second total, status. AddRow fills cells in
            // exactly this order.
            if (!currencies.SetEquals(existing))
            {
                grid.Columns.Clear();
                AddColumn(StringTable.DecodedString53(), StringTable.DecodedString53(), 80, false);
                AddColumn(StringTable.DecodedString148(), StringTable.aOm(), 70, true);
                AddColumn(StringTable.DecodedString149(), StringTable.aON(), 70, true);
                AddColumn(StringTable.DecodedString150(), StringTable.aOn(), 70, true);
                foreach (string currency in currencies)
                {
                    // Currency columns get the tag and a cream background. Their name is a prefix
                    // plus the currency key, and the other methods cut the prefix off again by a
                    // fixed length.
                    AddColumn(StringTable.aOr() + currency, StringTable.aOS() + currency, 70, true, StringTable.aOs()).DefaultCellStyle.BackColor = FormStyler.CreamColor;
                }
                AddColumn(StringTable.aOO(), StringTable.aOo(), 80, false);
                AddColumn(StringTable.DecodedString151(), StringTable.aOP(), 70, true);
                AddColumn(StringTable.DecodedString152(), StringTable.aOp(), 70, true);
                AddColumn(StringTable.DecodedString153(), StringTable.aOQ(), 70, true);
                foreach (string currency in currencies)
                {
                    AddColumn(StringTable.aOT() + currency, StringTable.ane() + currency, 70, true, StringTable.aOs()).DefaultCellStyle.BackColor = FormStyler.CreamColor;
                }
                AddColumn(StringTable.aOq(), StringTable.aOR(), 80, false);
                AddColumn(StringTable.DecodedString77(), StringTable.DecodedString77(), 80, false);
                // Clearing the columns dropped the styling the constructor gave the total columns,
                // so it is applied again here.
                HighlightColumn(StringTable.aOO());
                HighlightColumn(StringTable.aOq());
            }
            // All old rows are removed before refilling inside the FormStyler.SuspendGridLayout
            // scope, so each load fully replaces the grid's contents.
            using (FormStyler.SuspendGridLayout(grid))
            {
                grid.Rows.Clear();
                foreach (TrialBalance row in rows)
                {
                    // Both totals are written onto the records before display. Rate comes from the
                    // opening, inward and outward parts plus Balances; Tax comes from the closing
                    // and the two quantity parts plus Totals. Each total is rounded to tens.
                    row.Rate = RoundToTens(SumWithRates(row.OpeningValue, row.InwardValue, row.OutwardValue, row.Balances, rates));
                    row.Tax = RoundToTens(SumWithRates(row.ClosingValue, row.OpeningQuantity, row.ClosingQuantity, row.Totals, rates));
                    // AddRow receives the same currency set that built the columns, which keeps
                    // its positional cell index aligned with them.
                    AddRow(row, currencies);
                }
            }
        }

        /// <summary>Markiert Summenspalten durch Schriftart und Hintergrund.</summary>
        /// <param name="name">Name der Spalte.</param>
        private void HighlightColumn(string name)
        {
            // A name that isn't in the grid returns without change, so the column indexer below
            // never gets an unknown name.
            if (!grid.Columns.Contains(name))
            {
                return;
            }
            grid.Columns[name].DefaultCellStyle.BackColor = FormStyler.MintTint;
            grid.Columns[name].DefaultCellStyle.Font = boldFont;
        }

        /// <summary>Baut die Anzeigezeile eines Satzes.</summary>
        /// <param name="row">Darzustellender Satz.</param>
        /// <param name="currencies">Währungen, für die Spalten vorhanden sind.</param>
        private void AddRow(TrialBalance row, SortedSet<string> currencies)
        {
            // CreateCells makes one cell per current column, so the row matches the layout before
            // any values are filled in.
            DataGridViewRow gridRow = new DataGridViewRow();
            gridRow.CreateCells(grid);
            // index walks the cells in column order. Each write below must match one AddColumn
            // call in BuildRows, or values land in the wrong columns or the index runs past the
            // last cell.
            int index = 0;
            gridRow.Cells[index++].Value = row.ItemName;
            gridRow.Cells[index++].Value = FormatCell(row.OpeningValue);
            gridRow.Cells[index++].Value = FormatCell(row.InwardValue);
            gridRow.Cells[index++].Value = FormatCell(row.OutwardValue);
            foreach (string currency in currencies)
            {
                // A currency the record doesn't hold gets the text of
                // StringTable.DecodedString35(). FormatCell gives the same text for amounts of
                // zero or less.
                gridRow.Cells[index++].Value = row.Balances.TryGetValue(currency, out double amount) ? FormatCell(amount) : StringTable.DecodedString35();
            }
            // The stored Rate is shown as it is, not recomputed. FormatTotal shows only positive
            // values.
            gridRow.Cells[index++].Value = FormatTotal(row.Rate);
            gridRow.Cells[index++].Value = FormatCell(row.ClosingValue);
            gridRow.Cells[index++].Value = FormatCell(row.OpeningQuantity);
            gridRow.Cells[index++].Value = FormatCell(row.ClosingQuantity);
            foreach (string currency in currencies)
            {
                gridRow.Cells[index++].Value = row.Totals.TryGetValue(currency, out double amount) ? FormatCell(amount) : StringTable.DecodedString35();
            }
            gridRow.Cells[index++].Value = FormatTotal(row.Tax);
            // The last cell holds the record's Currency value, which RunImport treats as the
            // processing status.
            gridRow.Cells[index++].Value = row.Currency;
            grid.Rows.Add(gridRow);
            // A record whose status equals StringTable.CachedString497() gets the accent colour.
            // The row is styled through grid.Rows as the last row, after it has been added.
            if (row.Currency == StringTable.CachedString497())
            {
                grid.Rows[grid.Rows.Count - 1].Cells[StringTable.DecodedString77()].Style.ForeColor = FormStyler.AccentColor;
            }
        }

        /// <summary>Baut die Sätze für den gewählten Monat neu auf.</summary>
        private void BuildMonth()
        {
            // Without a stored scenario nothing is built. SaveMonth and RunImport open with the
            // same check.
            string scenario = LocalDatabase.ReadValue(StringTable.DecodedString16());
            if (string.IsNullOrWhiteSpace(scenario))
            {
                MessageBox.Show(StringTable.SA());
                return;
            }
            // SelectedIndex 0 to 11 becomes month 1 to 12, so index 4 gives month 5.
            int month = monthBox.SelectedIndex + 1;
            int year = (int)yearBox.Value;
            string monthName = CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(month);
            // The user must confirm; any answer other than Yes ends without change.
            if (MessageBox.Show($"{StringTable.aOt()}{monthName}{StringTable.DecodedString37()}{year}{StringTable.aOU()}{scenario}", StringTable.aEM(),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            // The rates are read once and passed both to the report builder and to BuildRows, so
            // the build and the displayed totals use the same values.
            var weights = ReadRates();
            // The build runs behind an indeterminate progress dialog. The lambda ignores its
            // progress and token parameters.
            var outcome = ProgressDialog.ShowIndeterminateProgress(this, $"{StringTable.aOu()}{monthName}{StringTable.DecodedString37()}{year}",
                (progress, token) => App.Accounting.ReportBuilder.BuildMonthReport(scenario, month, year, weights));
            if (outcome.Cancelled)
            {
                return;
            }
            if (outcome.IsFaulted)
            {
                FormStyler.ShowMessageDialog(StringTable.aOV(), outcome.ErrorMessage, false, false);
                return;
            }
            // A result that isn't a list of records ends quietly, with no message and the grid
            // unchanged.
            if (outcome.Result is not List<TrialBalance> rows)
            {
                return;
            }
            // The new rows only replace the grid's contents; nothing is stored until SaveMonth
            // runs.
            BuildRows(rows, weights);
            UpdateSummary();
            FormStyler.ShowMessageDialog(StringTable.aOv(), $"{StringTable.aOW()}{monthName}{StringTable.DecodedString37()}{year}{StringTable.aOw()}{rows.Count}", true, false);
        }

        /// <summary>Speichert die Sätze aus dem Raster.</summary>
        private void SaveMonth()
        {
            string scenario = LocalDatabase.ReadValue(StringTable.DecodedString16());
            if (string.IsNullOrWhiteSpace(scenario))
            {
                MessageBox.Show(StringTable.SA());
                return;
            }
            // Saves the grid as it is now, edits included, as new records from ReadRows. The
            // dialog reports the grid's row count.
            LedgerQueries.SaveValuations(scenario, ReadRows());
            FormStyler.ShowMessageDialog(StringTable.aMK(), $"{StringTable.aOX()}{grid.Rows.Count}{StringTable.aOx()}", true, false);
        }

        /// <summary>Gleicht die Sätze mit beiden Quellen ab und trägt das Ergebnis ins Raster ein.</summary>
        private void RunImport()
        {
            // The flow checks the scenario, the account prompt and both sources, splits the rows
            // by status and asks the user. It then runs the build, writes the new statuses into
            // the grid and saves.
            var scenario = LocalDatabase.ReadValue(StringTable.DecodedString16());
            if (string.IsNullOrWhiteSpace(scenario))
            {
                MessageBox.Show(StringTable.SA());
                return;
            }
            // The import ends here when the account prompt returns false.
            if (!VoucherDialog.ShowAccountPrompt(this, scenario, new[] { StringTable.CachedString430() }))
            {
                return;
            }
            string sourceOne = WageAccounts.FindWageName(StringTable.XI(), StringTable.DecodedString35(), null);
            string sourceOneKey = WageAccounts.ResolveWageAccount(scenario);
            string sourceTwo = WageAccounts.FindWageName(StringTable.XJ(), StringTable.DecodedString35(), null);
            string sourceTwoKey = WageAccounts.ResolveWageAccount(scenario);
            // Both sources need a name and a key. If any of the four values is blank or null, a
            // warning appears and nothing runs.
            if (string.IsNullOrWhiteSpace(sourceOne) || string.IsNullOrWhiteSpace(sourceOneKey)
                || string.IsNullOrWhiteSpace(sourceTwo) || string.IsNullOrWhiteSpace(sourceTwoKey))
            {
                MessageBox.Show(StringTable.aOY(), StringTable.aOy(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The records come from the grid, so unsaved edits take part in the import.
            var rows = ReadRows();
            if (rows.Count == 0)
            {
                MessageBox.Show(StringTable.aOZ());
                return;
            }
            // Rows are split by status: posted ones are only counted, failed ones are held back
            // and the rest are active. For example, 5 rows with 2 posted, 1 failed and 2 others
            // give skippedCount 2, flagged 1 and activeItems 2.
            int skippedCount = rows.Count(row => AccountClassifier.IsPosted(row.Currency));
            var flagged = rows.Where(row => AccountClassifier.IsFailed(row.Currency)).ToList();
            var activeItems = rows.Where(row => !AccountClassifier.IsPosted(row.Currency) && !AccountClassifier.IsFailed(row.Currency)).ToList();
            // When there are failed rows and active rows remain, Yes adds the failed rows, No
            // continues without them and Cancel ends the import. With no active rows only Yes and
            // No appear, and No leads to the nothing-to-do message below. Button2, the No button,
            // is the default.
            if (flagged.Count > 0)
            {
                DialogResult answer = MessageBox.Show(this,
                    $"{flagged.Count}{StringTable.aOz()}{StringTable.aoA()}{(activeItems.Count > 0 ? StringTable.aFi() : StringTable.aFI())}", StringTable.aoa(),
                    activeItems.Count > 0 ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (answer == DialogResult.Cancel)
                {
                    return;
                }
                if (answer == DialogResult.Yes)
                {
                    activeItems.AddRange(flagged);
                }
            }
            // With nothing to process, the message includes the skipped count when there is one.
            if (activeItems.Count == 0)
            {
                FormStyler.ShowMessageDialog(StringTable.aFj(),
                    skippedCount > 0 ? $"{StringTable.CachedString414()}{skippedCount}{StringTable.aob()}" : StringTable.aoB(), true, false);
                return;
            }
            var weights = ReadRates();
            // The final confirmation lists the scenario, both sources with their keys, the active
            // count and, when above zero, the skipped count.
            if (MessageBox.Show($"{StringTable.aoC()}{scenario}{StringTable.CachedString489()}{StringTable.aoc()}{sourceOne}{StringTable.aoD()}{sourceOneKey}{StringTable.CachedString489()}{StringTable.aod()}{sourceTwo}{StringTable.aoD()}{sourceTwoKey}{StringTable.vn()}{StringTable.aoE()}{activeItems.Count}{(skippedCount > 0 ? $"{StringTable.aoe()}{skippedCount}{StringTable.aoF()}" : StringTable.DecodedString35())}",
                    StringTable.aEM(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            var outcome = ProgressDialog.ShowIndeterminateProgress(this, StringTable.aof(),
                (progress, token) => App.Accounting.ReportBuilder.CreateMonthResult(scenario, sourceOne, sourceOneKey, sourceTwo, sourceTwoKey, activeItems, weights));
            if (outcome.Cancelled)
            {
                return;
            }
            if (outcome.IsFaulted)
            {
                FormStyler.ShowMessageDialog(StringTable.aFU(), outcome.ErrorMessage, false, false);
                return;
            }
            // A result that isn't a VoucherHeader ends without touching the grid.
            if (outcome.Result is not VoucherHeader header)
            {
                return;
            }
            // Statuses are read from the active items after the run, so any status the build set
            // on those objects reaches the grid. When names repeat, the first item's status
            // applies.
            var statusByName = activeItems.GroupBy(item => item.ItemName ?? StringTable.DecodedString35())
                .ToDictionary(g => g.Key, g => g.First().Currency, StringComparer.Ordinal);
            // Grid rows are matched by the name cell with ordinal, case-sensitive comparison. Rows
            // whose name has no active item keep their status.
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }
                string name = row.Cells[StringTable.DecodedString53()].Value?.ToString() ?? StringTable.DecodedString35();
                if (statusByName.TryGetValue(name, out string status))
                {
                    row.Cells[StringTable.DecodedString77()].Value = status;
                    // The colour follows the status: accent for the value of CachedString497,
                    // warning for a failed status and muted for any other.
                    row.Cells[StringTable.DecodedString77()].Style.ForeColor = status == StringTable.CachedString497() ? FormStyler.AccentColor
                        : AccountClassifier.IsFailed(status) ? FormStyler.WarningColor : FormStyler.MutedTextColor;
                }
            }

            // The grid is saved again after the statuses are written, so the stored records carry
            // them.
            LedgerQueries.SaveValuations(scenario, ReadRows());

            // The result counts as clean only with zero errors and zero exceptions. The dialog
            // title and its third argument follow that flag, and the exception sentence appears
            // only when the exception count is above zero.
            bool clean = header.ErrorCount == 0 && header.ExceptionCount == 0;
            FormStyler.ShowMessageDialog(clean ? StringTable.akQ() : StringTable.aFq(),
                $"{StringTable.akr()}{header.CreatedCount}{StringTable.akS()}{header.AlteredCount}{StringTable.aks()}{header.ErrorCount}"
                + (header.ExceptionCount > 0
                    ? $"{StringTable.vn()}{header.ExceptionCount}{StringTable.aoG()}{StringTable.aku()}" : StringTable.DecodedString35()),
                clean, false);
        }

        /// <summary>Rechnet die Summen einer Zeile neu.</summary>
        /// <param name="rowIndex">Index der Zeile.</param>
        private void RecalculateRow(int rowIndex)
        {
            // An index outside the grid's rows returns without change.
            if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
            {
                return;
            }
            // Rates are read fresh, so a changed setting takes effect on the next edit.
            var rates = ReadRates();
            DataGridViewRow row = grid.Rows[rowIndex];
            // Parts are read as absolute values, so a typed -50 counts as 50 in the total.
            double first1 = ReadAbsolute(row.Cells[StringTable.DecodedString148()].Value);
            double first2 = ReadAbsolute(row.Cells[StringTable.DecodedString149()].Value);
            double first3 = ReadAbsolute(row.Cells[StringTable.DecodedString150()].Value);
            double second1 = ReadAbsolute(row.Cells[StringTable.DecodedString151()].Value);
            double second2 = ReadAbsolute(row.Cells[StringTable.DecodedString152()].Value);
            double second3 = ReadAbsolute(row.Cells[StringTable.DecodedString153()].Value);
            var firstExtra = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var secondExtra = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Currency cells are gathered by their tag and name prefix. The key is the column name
            // with a fixed number of leading characters cut off.
            foreach (DataGridViewColumn column in grid.Columns)
            {
                if (column.Tag?.ToString() != StringTable.aOs())
                {
                    continue;
                }
                if (column.Name.StartsWith(StringTable.aOr()))
                {
                    firstExtra[column.Name.Substring(5)] = ReadAbsolute(row.Cells[column.Name].Value);
                }
                else if (column.Name.StartsWith(StringTable.aOT()))
                {
                    secondExtra[column.Name.Substring(4)] = ReadAbsolute(row.Cells[column.Name].Value);
                }
            }
            // Only the two total cells change; the values go straight into the grid, rounded to
            // tens as in BuildRows, and no record object is updated.
            row.Cells[StringTable.aOO()].Value = FormatTotal(RoundToTens(SumWithRates(first1, first2, first3, firstExtra, rates)));
            row.Cells[StringTable.aOq()].Value = FormatTotal(RoundToTens(SumWithRates(second1, second2, second3, secondExtra, rates)));
            // The footer sums the total cells, so it is refreshed after they change.
            UpdateSummary();
        }

        /// <summary>Liest die Sätze aus dem Raster.</summary>
        /// <returns>Die Sätze des Rasters.</returns>
        private List<TrialBalance> ReadRows()
        {
            // Builds new records from the cell texts. Only the parts, the currency amounts, the
            // name and the status are read; the two total columns are not.
            var result = new List<TrialBalance>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }
                TrialBalance balance = new TrialBalance();
                // A null name becomes the text of StringTable.DecodedString35(), and a null status
                // becomes the text of StringTable.DecodedString78().
                balance.ItemName = row.Cells[StringTable.DecodedString53()].Value?.ToString() ?? StringTable.DecodedString35();
                balance.OpeningValue = ReadAbsolute(row.Cells[StringTable.DecodedString148()].Value);
                balance.InwardValue = ReadAbsolute(row.Cells[StringTable.DecodedString149()].Value);
                balance.OutwardValue = ReadAbsolute(row.Cells[StringTable.DecodedString150()].Value);
                balance.ClosingValue = ReadAbsolute(row.Cells[StringTable.DecodedString151()].Value);
                balance.OpeningQuantity = ReadAbsolute(row.Cells[StringTable.DecodedString152()].Value);
                balance.ClosingQuantity = ReadAbsolute(row.Cells[StringTable.DecodedString153()].Value);
                balance.Currency = row.Cells[StringTable.DecodedString77()].Value?.ToString() ?? StringTable.DecodedString78();
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    if (column.Tag?.ToString() != StringTable.aOs())
                    {
                        continue;
                    }
                    // Currency amounts of zero or less are left out of the dictionaries, so a cell
                    // that reads as 0 adds no key.
                    double amount = ReadAbsolute(row.Cells[column.Name].Value);
                    if (amount <= 0)
                    {
                        continue;
                    }
                    // The name prefix decides whether the amount goes to Balances, the first
                    // group, or to Totals, the second group.
                    if (column.Name.StartsWith(StringTable.aOr()))
                    {
                        balance.Balances[column.Name.Substring(5)] = amount;
                    }
                    else if (column.Name.StartsWith(StringTable.aOT()))
                    {
                        balance.Totals[column.Name.Substring(4)] = amount;
                    }
                }
                result.Add(balance);
            }
            return result;
        }

        /// <summary>Liest die Kurse aus den Einstellungen.</summary>
        /// <returns>Währung zu Kurs.</returns>
        private Dictionary<string, double> ReadRates()
        {
            // Keys are compared ignoring case, like the currency sets in BuildRows and
            // RecalculateRow.
            Dictionary<string, double> rates = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // The three base rates are always present, each with its own fallback when the setting
            // is missing or unreadable. UpdateSummary relies on this when it indexes them
            // directly.
            rates[StringTable.abc()] = ReadRate(StringTable.aKJ(), 3);
            rates[StringTable.abD()] = ReadRate(StringTable.aKj(), 6);
            rates[StringTable.WQ()] = ReadRate(StringTable.aKK(), 1);
            // Each currency column adds a rate read from the setting named StringTable.aBr() plus
            // the upper-case key, falling back to 0. A key that is already present, including a
            // base key, keeps its rate, which also skips the second column of each pair.
            foreach (DataGridViewColumn column in grid.Columns)
            {
                if (column.Tag?.ToString() != StringTable.aOs())
                {
                    continue;
                }
                string currency = column.Name.StartsWith(StringTable.aOr())
                    ? column.Name.Substring(5)
                    : column.Name.StartsWith(StringTable.aOT()) ? column.Name.Substring(4) : null;
                if (currency != null && !rates.ContainsKey(currency))
                {
                    rates[currency] = ReadRate(StringTable.aBr() + currency.ToUpper(), 0);
                }
            }
            return rates;
        }

        /// <summary>Rechnet die Anteile mit den Kursen in eine Summe um.</summary>
        /// <param name="first">Anteil in der ersten Grundwährung.</param>
        /// <param name="second">Anteil in der zweiten Grundwährung.</param>
        /// <param name="third">Anteil in der dritten Grundwährung.</param>
        /// <param name="extra">Anteile in anderen Währungen.</param>
        /// <param name="rates">Kurse je Währung.</param>
        /// <returns>Die umgerechnete Summe.</returns>
        private static double SumWithRates(double first, double second, double third, Dictionary<string, double> extra, Dictionary<string, double> rates)
        {
            // A missing rate counts as 0, so that part drops out of the sum. With first 2, second
            // 1, third 0 and rates 3, 6 and 1, the sum is 2*3 + 1*6 + 0*1 = 12.
            double firstRate = rates != null && rates.TryGetValue(StringTable.abc(), out double r1) ? r1 : 0;
            double secondRate = rates != null && rates.TryGetValue(StringTable.abD(), out double r2) ? r2 : 0;
            double thirdRate = rates != null && rates.TryGetValue(StringTable.WQ(), out double r3) ? r3 : 0;
            double sum = first * firstRate + second * secondRate + third * thirdRate;
            if (extra != null && rates != null)
            {
                // An extra amount counts only when its currency has a rate; keys without one add
                // nothing.
                foreach (var entry in extra)
                {
                    if (rates.TryGetValue(entry.Key, out double rate))
                    {
                        sum += entry.Value * rate;
                    }
                }
            }
            return sum;
        }

        /// <summary>Liest einen Kurs und nimmt bei Fehlern den Vorgabewert.</summary>
        /// <param name="key">Schlüssel der Einstellung.</param>
        /// <param name="fallback">Vorgabewert.</param>
        /// <returns>Der gelesene Kurs.</returns>
        private double ReadRate(string key, double fallback)
        {
            // Parsing uses the invariant culture with NumberStyles.Any, so "1.5" reads as 1.5
            // whatever the user's culture. Text that fails to parse gives the fallback.
            return double.TryParse(SettingsStore.GetSetting(key, StringTable.DecodedString35(), null), NumberStyles.Any, CultureInfo.InvariantCulture, out double value)
                ? value : fallback;
        }

        /// <summary>Schreibt die Summenprobe fürs Raster.</summary>
        private void UpdateSummary()
        {
            // The rates are only displayed here; the totals themselves come from the cells.
            var rates = ReadRates();
            double firstTotal = 0;
            double secondTotal = 0;
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }
                // The total cells are read with their sign, unlike the parts.
                firstTotal += ReadSigned(row.Cells[StringTable.aOO()].Value);
                secondTotal += ReadSigned(row.Cells[StringTable.aOq()].Value);
            }
            // The footer shows the row count, both column sums and their combined sum, each
            // formatted with the StringTable.aeQ() pattern, followed by the three base rates.
            summaryLabel.Text = $"{StringTable.DecodedString19()}{grid.Rows.Count}{StringTable.aog()}{StringTable.aoH()}{firstTotal.ToString(StringTable.aeQ())}{StringTable.alL()}{StringTable.aoh()}{secondTotal.ToString(StringTable.aeQ())}{StringTable.alL()}{StringTable.aoI()}{(firstTotal + secondTotal).ToString(StringTable.aeQ())}{StringTable.DecodedString19()}{StringTable.aoi()}{rates[StringTable.abc()]}{StringTable.aoJ()}{rates[StringTable.abD()]}{StringTable.aoj()}{rates[StringTable.WQ()]}{StringTable.aoK()}";
        }

        /// <summary>Rundet Beträge auf volle Zehn, kaufmännisch.</summary>
        /// <param name="value">Betrag vor dem Runden.</param>
        /// <returns>Betrag in Zehnerschritten, Vorzeichen bleibt erhalten.</returns>
        private static double RoundToTens(double value)
        {
            // Divides by ten, rounds halves away from zero and multiplies back. 1234 gives 1230,
            // 1235 gives 1240 and -15 gives -20.
            return Math.Round(value / 10d, MidpointRounding.AwayFromZero) * 10d;
        }

        /// <summary>Liest ein Rasterfeld als Zahl.</summary>
        private static double ReadAbsolute(object value)
        {
            // Negative entries become positive, so BuildRows and RecalculateRow never add a
            // negative part.
            return Math.Abs(NumberParser.ToDouble(value));
        }

        /// <summary>
        /// Reads a cell with its sign; only UpdateSummary uses it, for the total cells.
        /// </summary>
        private static double ReadSigned(object value)
        {
            return NumberParser.ToDouble(value);
        }

        /// <summary>Schreibt einen Feldbetrag fürs Raster.</summary>
        /// <param name="value">Betrag.</param>
        /// <returns>Anzeigetext.</returns>
        private static string FormatCell(double value)
        {
            // Only positive amounts get text; zero and negative values show the text of
            // StringTable.DecodedString35().
            return value > 0 ? DecimalRounding.FormatAmount(value, null) : StringTable.DecodedString35();
        }

        /// <summary>Schreibt einen Summenbetrag fürs Raster.</summary>
        private static string FormatTotal(double value)
        {
            // Totals use the StringTable.DecodedString23() format pattern and, like the parts,
            // appear only when positive.
            return value > 0 ? value.ToString(StringTable.DecodedString23()) : StringTable.DecodedString35();
        }

        /// <summary>
        /// Build button: forwards to BuildMonth.
        /// </summary>
        private void OnBuildClick(object sender, EventArgs e)
        {
            BuildMonth();
        }

        /// <summary>
        /// Save button: forwards to SaveMonth.
        /// </summary>
        private void OnSaveClick(object sender, EventArgs e)
        {
            SaveMonth();
        }

        /// <summary>
        /// After confirmation, only the displayed rows are cleared; the stored records aren't
        /// touched here. The footer is then reset from the empty grid.
        /// </summary>
        private void OnClearClick(object sender, EventArgs e)
        {
            if (MessageBox.Show(StringTable.aok(), StringTable.aEM(), MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                grid.Rows.Clear();
                UpdateSummary();
            }
        }

        /// <summary>
        /// Import button: forwards to RunImport.
        /// </summary>
        private void OnImportClick(object sender, EventArgs e)
        {
            RunImport();
        }

        /// <summary>
        /// e.RowIndex is the edited row, and RecalculateRow checks that it is in range.
        /// </summary>
        private void OnCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            RecalculateRow(e.RowIndex);
        }
    }
}
