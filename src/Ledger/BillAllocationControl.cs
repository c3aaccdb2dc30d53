/*
 * Shows bill vouchers in a read-only grid, builds new ones from the selected database and sends
 * chosen rows to a save step that runs behind a progress dialog. Each row keeps the BillSummary it
 * came from in its Tag, and the amount cell keeps its first displayed text in its own Tag.
 * GetRowsWithRefs rebuilds fresh BillSummary objects from the cell values. Saving, status
 * colouring, totals and the footer count all read from those rebuilt objects. The status column
 * drives the split into posted, failed and pending rows, and it is written back after the save
 * runs.
 */
using Allocation;
using App.Accounting;
using App.Strings;
using TaldeTor.Models;

namespace Ledger
{
    public class BillAllocationControl : UserControl
    {
        /// <summary>
        /// Rows are added only in code, and each row's Tag holds the BillSummary it was built from.
        /// </summary>
        private readonly DataGridView grid;
        private readonly Label lblCount;
        private readonly CellSuggestionHelper allocationEditor;
        /// <summary>
        /// Suggestion list for the party column, refreshed from the current database by
        /// LoadPartyNames.
        /// </summary>
        private List<string> _partyNames = new();

        public BillAllocationControl()
        {
            FormStyler.ConfigureContainer(this);
            Dock = DockStyle.Fill;
            BackColor = FormStyler.GridBackground;

            var filterBar = FormStyler.CreateHeaderPanel(StringTable.FilterBar(), StringTable.SalesTitle(), null);
            var actions = FormStyler.CreateToolbarPanel();
            actions.Controls.Add(FormStyler.CreateOutlineButton(StringTable.AddRow(), (_, __) => AddEmptyRow()));
            actions.Controls.Add(FormStyler.CreateTertiaryButton(StringTable.RemoveSelected(), (_, __) => RemoveSelectedRows()));
            actions.Controls.Add(FormStyler.CreateOutlineButton(StringTable.ClearList(), ClearList));
            actions.Controls.Add(FormStyler.CreatePrimaryButton(StringTable.GenerateEntries(), (_, __) => GenerateEntries()));
            actions.Controls.Add(FormStyler.CreateSecondaryButton(StringTable.SaveTally(), (_, __) => SaveToTally()));

            // Users cannot edit cells directly because the grid is read-only and edits can only
            // start from code.
            grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, EditMode = DataGridViewEditMode.EditProgrammatically };
            FormStyler.StyleDataGrid(grid);
            grid.Columns.Add(StringTable.DecodedString53(), StringTable.DecodedString53());
            grid.Columns.Add(StringTable.DecodedString56(), StringTable.ColPartyCustomer());
            grid.Columns.Add(StringTable.DecodedString108(), StringTable.ColBillNoHeader());
            // The ledger-name column is read-only and greyed, even when the rest of the grid is
            // made editable.
            grid.Columns[StringTable.DecodedString108()].ReadOnly = true;
            grid.Columns[StringTable.DecodedString108()].DefaultCellStyle.BackColor = FormStyler.LinenColor;
            grid.Columns[StringTable.DecodedString108()].DefaultCellStyle.ForeColor = FormStyler.SubtextColor;
            grid.Columns.Add(StringTable.DecodedString62(), StringTable.DecodedString62());
            grid.Columns.Add(StringTable.DecodedString69(), StringTable.ColNarrationHeader());
            grid.Columns.Add(StringTable.DecodedString68(), StringTable.DecodedString68());
            grid.Columns.Add(StringTable.DecodedString109(), StringTable.ColReferenceHeader());
            grid.Columns.Add(StringTable.DecodedString77(), StringTable.DecodedString77());
            // Any cell change or row removal recomputes the footer count and total.
            grid.CellValueChanged += (_, __) => UpdateCount();
            grid.RowsRemoved += (_, __) => UpdateCount();
            grid.CellDoubleClick += ShowBillAllocationDetails;
            // The helper gets this grid and AllocationLookup, which offers suggestions only for
            // the party column.
            allocationEditor = new(grid, AllocationLookup);

            lblCount = FormStyler.CreateFooterLabel();
            // The grid is added first so it is docked last, which lets any bars added after it
            // claim their edges before it fills the rest.
            Controls.Add(grid);
            Controls.Add(lblCount);
            Controls.Add(actions);
            Controls.Add(filterBar);

            LoadPartyNames();
            ReloadEntries();
        }

        /// <summary>
        /// The suggestion helper sees each command key first, and a true result from it stops the
        /// key from reaching the base handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) => allocationEditor.ProcessKey(keyData) || base.ProcessCmdKey(ref msg, keyData);

        private void LoadPartyNames()
        {
            var db = LocalDatabase.ReadValue(StringTable.DecodedString16());
            // Keeps each non-blank party name once, in first-seen order, from the stock records of
            // the database named in local settings.
            _partyNames = LedgerQueries.GetStockRecords(db).Where(l => !string.IsNullOrWhiteSpace(l.PartyName)).Select(l => l.PartyName).Distinct().ToList();
        }

        /// <summary>
        /// Appends one row for the given voucher, or for a blank voucher dated today on the primary
        /// ledger with the default status key when none is given.
        /// </summary>
        private void AddEmptyRow(BillSummary? v = null)
        {
            if (v == null)
            {
                v = new BillSummary { Date = TextHelper.FormatDate(DateTime.Today), DisplayDate = DateTime.Today.ToString(StringTable.DecodedString55()), LedgerName = CashLedger.GetPrimaryLedger(null), BillType = StringTable.DecodedString112(), LookupKey = StringTable.DecodedString78() };
            }

            var amount = FormatAmount(v.Amount);
            // The values follow column order: date, party, ledger, amount, unit, currency,
            // reference, status.
            int idx = grid.Rows.Add(v.DisplayDate, v.Party, v.LedgerName, amount, v.Unit, v.Currency, v.Reference, v.LookupKey);
            grid.Rows[idx].Tag = v;
            // The formatted amount text is stored so GetRowsWithRefs can tell whether the user has
            // since changed the cell.
            grid.Rows[idx].Cells[StringTable.DecodedString62()].Tag = amount;
            StyleStatusCell(grid.Rows[idx]);
            UpdateCount();
        }

        /// <summary>
        /// Zero is shown as StringTable.DecodedString35() rather than as a number, and other values
        /// use the configured decimal count in the current culture.
        /// </summary>
        private static string FormatAmount(double value) => value == 0 ? StringTable.DecodedString35() : value.ToString(StringTable.CachedString545() + AmountRounding.GetDecimals(null).ToString(), System.Globalization.CultureInfo.CurrentCulture);

        private static void StyleStatusCell(DataGridViewRow row)
        {
            var status = row.Cells[StringTable.DecodedString77()].Value?.ToString();
            // Posted is checked before failed, and then the StringTable.CachedString582() match,
            // compared without case. Any other status gets Color.Empty so the cell keeps the
            // grid's default colour.
            row.Cells[StringTable.DecodedString77()].Style.ForeColor = AccountClassifier.IsPosted(status) ? FormStyler.AccentColor : AccountClassifier.IsFailed(status) ? FormStyler.WarningColor : string.Equals(status, StringTable.CachedString582(), StringComparison.OrdinalIgnoreCase) ? FormStyler.DangerColor : Color.Empty;
        }

        private void RemoveSelectedRows()
        {
            foreach (DataGridViewRow r in grid.SelectedRows)
            {
                if (!r.IsNewRow)
                {
                    grid.Rows.Remove(r);
                }
            }
            UpdateCount();
        }

        /// <summary>
        /// Replaces every row with the stored vouchers, sorted by date and then by unit, and fills
        /// in the primary ledger for rows that still carry the default status key.
        /// </summary>
        public void ReloadEntries()
        {
            LoadPartyNames();
            string db = LocalDatabase.ReadValue(StringTable.DecodedString16());
            var vouchers = ScheduleStore.SortByKeys(LedgerQueries.GetVoucherItems(db), v => v.Date, v => v.Unit);
            // Layout is suspended while rows are rebuilt, because each AddEmptyRow would otherwise
            // trigger a relayout and an UpdateCount.
            using (FormStyler.SuspendGridLayout(grid))
            {
                grid.Rows.Clear();
                string ledger = CashLedger.GetPrimaryLedger(db);
                foreach (var v in vouchers)
                {
                    if (string.Equals(v.LookupKey, StringTable.DecodedString78(), StringComparison.OrdinalIgnoreCase))
                    {
                        v.LedgerName = ledger;
                    }

                    AddEmptyRow(v);
                }
            }
            UpdateCount();
        }

        /// <summary>
        /// Saves the pending rows after three gates pass: a database name must be set, a value must
        /// be chosen, and the account prompt must be accepted. Blank-party rows never take part
        /// because GetRowsWithRefs drops them.
        /// </summary>
        private void SaveToTally()
        {
            string billName = LocalDatabase.ReadValue(StringTable.DecodedString16());
            if (string.IsNullOrWhiteSpace(billName))
            {
                MessageBox.Show(StringTable.NoCompanySelected());
                return;
            }

            // Only a null result stops the save here, and the chosen value itself is not used
            // afterwards.
            if (ComboChoiceDialog.ChooseValue(this, billName) == null)
            {
                return;
            }

            if (!VoucherDialog.ShowAccountPrompt(this, billName, new[] { StringTable.DecodedString112() }))
            {
                return;
            }

            var rows = GetRowsWithRefs();
            if (rows.Count == 0)
            {
                MessageBox.Show(StringTable.NoValidRows());
                return;
            }

            int alreadyPosted;
            List<BillSummary> failedVouchers;
            // Sorts the rows into three groups: already-posted rows, which are only counted;
            // failed rows, which need the user's consent to retry; and everything else, which is
            // saved.
            var selectedEntries = SplitValid(rows.Select(x => x.Voucher).ToList(), out alreadyPosted, out failedVouchers);

            bool skippedFailed = false;

            if (failedVouchers.Count > 0)
            {
                // No is the default button. Cancel is offered only when there are other entries to
                // save. With plain Yes/No, for example 3 failed rows and nothing else, No skips
                // the failed rows and leads to the "no vouchers" message below.
                var result = MessageBox.Show(this,
                    $"{failedVouchers.Count}{StringTable.FailedRowsPrompt()}" + StringTable.RetryFailedQuestion() + (selectedEntries.Count > 0 ? StringTable.RetryFailedWithOthers() : StringTable.RetryFailedOnly()),
                    StringTable.FailedRowsTitle(),
                    selectedEntries.Count > 0 ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (result == DialogResult.Cancel)
                {
                    return;
                }

                if (result == DialogResult.Yes)
                {
                    selectedEntries.AddRange(failedVouchers);
                }
                else
                {
                    skippedFailed = true;
                }
            }

            // Nothing is left to send, so the message explains whether every row was empty or
            // already posted, and how many failed rows were skipped.
            if (selectedEntries.Count == 0)
            {
                string title = StringTable.NoVouchersToSave();
                string msg;
                if (alreadyPosted <= 0)
                {
                    msg = StringTable.AllRowsEmpty();
                }
                else
                {
                    msg = $"{alreadyPosted}{StringTable.AllRowsPosted()}";
                }

                string skip = skippedFailed ? $"{StringTable.SkippedFailedPrefix()}{failedVouchers.Count}{StringTable.SkippedFailedSuffix()}" : StringTable.DecodedString35();
                FormStyler.ShowMessageDialog(title, msg + skip + StringTable.SaveHint(), true, false);
                return;
            }

            // Keeps the grid row paired with each chosen voucher so that status text can be
            // written back to the right cells.
            var selectedRows = rows.Where(x => selectedEntries.Contains(x.Voucher)).ToList();
            var allocatedEntries = selectedRows.Select(x => x.Voucher).ToList();
            // Records each voucher's status before it is overwritten with InProgress and passes
            // those saved values to the report step.
            var allocationNotes = allocatedEntries.ToDictionary(v => v, v => v.LookupKey);
            foreach (var voucher in allocatedEntries)
            {
                AccountClassifier.SetStatus(voucher, AccountClassifier.StatusKind.InProgress);
            }

            // Writes each chosen voucher's current status key into its row, restyles the cell,
            // then saves every row's voucher for this database.
            void ApplyAllocation()
            {
                foreach (var (row, voucher) in selectedRows)
                {
                    row.Cells[StringTable.DecodedString77()].Value = voucher.LookupKey;
                    StyleStatusCell(row);
                }
                LedgerQueries.SaveVoucherItems(billName, GetVouchers());
            }

            // The first call shows and stores the in-progress marker before the long-running step.
            // The second call writes back whatever status each voucher holds once the step
            // returns, even if it was cancelled or failed.
            ApplyAllocation();
            var op = ProgressDialog.ShowIndeterminateProgress(this, StringTable.SavingSales(), (progress, token) => ReportBuilder.GenerateReport(billName, allocatedEntries, progress, token, allocationNotes));
            ApplyAllocation();

            if (op.Cancelled)
            {
                return;
            }

            if (op.IsFaulted)
            {
                FormStyler.ShowMessageDialog(StringTable.SaveFailedTitle(), op.ErrorMessage, false, false);
                return;
            }

            // Any result other than a VoucherHeader ends the save without a summary.
            if (op.Result is not VoucherHeader summary)
            {
                return;
            }

            // A run counts as fully saved only with no failures, no duplicates and no lock. A lock
            // takes priority for the heading, ahead of both success and issues.
            bool allSaved = summary.FailedCount == 0 && summary.DuplicateCount == 0 && !summary.Locked;
            string heading = summary.Locked ? StringTable.LockedTitle() : allSaved ? StringTable.SaveCompletedTitle() : StringTable.SaveIssuesTitle();
            string lockedMsg = !summary.Locked
                ? StringTable.DecodedString35()
                : $"{StringTable.LockedPrefix()}{summary.Weight}{StringTable.CachedString384()}{summary.Position}{StringTable.LockedSuffix()}" + StringTable.LockedHint();
            string savedMsg = $"{StringTable.SavedPrefix()}{summary.SavedCount}{StringTable.SkippedLabel()}{summary.SkippedCount}{StringTable.FailedLabel()}{summary.FailedCount}";
            string postedMsg = alreadyPosted <= 0
                ? StringTable.DecodedString35()
                : $"{StringTable.AlreadyPostedPrefix()}{alreadyPosted}{StringTable.AlreadyPostedSuffix()}";
            string dupMsg = summary.DuplicateCount <= 0
                ? StringTable.DecodedString35()
                : $"{StringTable.DuplicatesPrefix()}{summary.DuplicateCount}{StringTable.DuplicatesSuffix()}" + StringTable.DuplicatesHint();
            string failedMsg = summary.FailedCount > 0 ? StringTable.FailedHint() : StringTable.DecodedString35();
            FormStyler.ShowMessageDialog(heading, string.Concat(lockedMsg, savedMsg, postedMsg, dupMsg, failedMsg), allSaved, false);
        }

        /// <summary>
        /// Rebuilds the grid from entries allocated for the selected database, after the same gates
        /// as saving plus a batch confirmation.
        /// </summary>
        private void GenerateEntries()
        {
            string db = LocalDatabase.ReadValue(StringTable.DecodedString16());
            if (string.IsNullOrWhiteSpace(db))
            {
                MessageBox.Show(StringTable.NoCompanySelected());
                return;
            }

            if (ComboChoiceDialog.ChooseValue(this, db) == null)
            {
                return;
            }

            if (!VoucherDialog.ShowAccountPrompt(this, db, new[] { StringTable.DecodedString112() }))
            {
                return;
            }

            if (!BatchActionConfirmation.Confirm(this, db))
            {
                return;
            }

            Cursor = Cursors.WaitCursor;
            WordEntry entry = EntryBuilder.Build(db);
            DateTime? lastReport = ReportBuilder.GetLastReportDate(db);
            // A non-null notice asks the user first. Declining leaves the grid untouched.
            string? notice = ReportBuilder.FormatOverdueNotice(lastReport, entry.UpdatedOn);
            if (notice != null)
            {
                Cursor = Cursors.Default;
                if (MessageBox.Show(this, notice, StringTable.OverdueTitle(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }

                // Accepting the notice passes null to AllocateBills in place of the last report
                // date.
                lastReport = null;
                Cursor = Cursors.WaitCursor;
            }

            var warnings = new List<string>();
            // AllocateBills adds any warnings it produces to this list, and they are shown with
            // the totals afterwards.
            var bills = ReportBuilder.AllocateBills(db, entry.CreatedOn, entry.UpdatedOn, entry.Score, entry.Examples, entry.Links, warnings, lastReport);
            using (FormStyler.SuspendGridLayout(grid))
            {
                grid.Rows.Clear();
                foreach (var bill in bills)
                {
                    AddEmptyRow(bill);
                }
            }
            UpdateCount();
            Cursor = Cursors.Default;

            // The total covers every generated bill, including bills with a blank party that later
            // drop out of the footer total.
            double total = bills.Sum(b => b.Amount);
            FormStyler.ShowMessageDialog(StringTable.GenerationTitle(),
                $"{StringTable.GeneratedPrefix()}{bills.Count}{StringTable.GeneratedTotalLabel()}{total.ToString(StringTable.CachedString545() + AmountRounding.GetDecimals(null).ToString())}"
                    + (warnings.Count > 0 ? StringTable.WarningsHeader() + string.Join(StringTable.LineSeparator(), warnings) : StringTable.DecodedString35()),
                warnings.Count == 0,
                false);
        }

        /// <summary>
        /// A double-click on the header row gives index -1, and that is ignored by the range check.
        /// </summary>
        private void ShowBillAllocationDetails(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count)
            {
                return;
            }

            var voucher = grid.Rows[e.RowIndex].Tag as BillSummary;
            // Rows with no stored voucher, or a voucher with no allocations, show a message
            // instead of the details window.
            if (voucher?.Allocations == null || voucher.Allocations.Count == 0)
            {
                MessageBox.Show(StringTable.AllocationNotLoaded());
                return;
            }

            using var popup = new AllocationReportForm(StringTable.BillDetailsTitle(), voucher.Allocations);
            popup.ShowDialog(this);
        }

        private void ClearList(object? sender, EventArgs e)
        {
            // An empty grid returns without asking for confirmation.
            if (grid.Rows.Count == 0)
            {
                return;
            }

            var result = MessageBox.Show(StringTable.SalesClearPrompt(), StringTable.ClearSalesList(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result == DialogResult.Yes)
            {
                grid.Rows.Clear();
            }
        }

        /// <summary>
        /// Suggestions are offered only in the party column, and null tells the helper there are
        /// none for other columns.
        /// </summary>
        private IReadOnlyList<string>? AllocationLookup(int column, int row) => grid.Columns[column].Name == StringTable.DecodedString56() ? _partyNames : null;

        private List<BillSummary> GetVouchers() => GetRowsWithRefs().Select(x => x.Voucher).ToList();

        /// <summary>
        /// Rebuilds a BillSummary from each row's current cell values. Blank or unreadable dates
        /// become today's date. Rows whose party is blank are dropped.
        /// </summary>
        private List<(DataGridViewRow Row, BillSummary Voucher)> GetRowsWithRefs()
        {
            var rows = new List<(DataGridViewRow Row, BillSummary Voucher)>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }

                string? dateText = row.Cells[StringTable.DecodedString53()].Value?.ToString();
                DateTime parsed;
                // The fixed formats are tried first in the invariant culture, then a
                // current-culture parse, and today's date is used as a last resort.
                DateTime date = DateTime.TryParseExact(
                    (dateText ?? StringTable.DecodedString35()).Trim(),
                    new[] { StringTable.DecodedString55(), StringTable.GetString923(), StringTable.GetString913(), StringTable.GetString922(), StringTable.DateFormatAlt(), StringTable.DecodedString167() },
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out parsed)
                    ? parsed
                    : DateTime.TryParse(dateText, out parsed) ? parsed : DateTime.Today;

                var original = row.Tag as BillSummary;
                var amountCell = row.Cells[StringTable.DecodedString62()];
                // The amount counts as edited when the row has no source voucher or its text
                // differs from the text stored when the row was added. An unedited cell keeps the
                // full stored value, so a stored 10.456 shown rounded stays 10.456 rather than
                // being re-parsed from the display.
                bool amountEdited = original == null || !string.Equals(amountCell.Value?.ToString() ?? StringTable.DecodedString35(), amountCell.Tag as string ?? StringTable.DecodedString35(), StringComparison.Ordinal);

                var voucher = new BillSummary
                {
                    Date = TextHelper.FormatDate(date),
                    DisplayDate = date.ToString(StringTable.DecodedString55()),
                    Party = row.Cells[StringTable.DecodedString56()].Value?.ToString(),
                    BillType = StringTable.DecodedString112(),
                    LedgerName = row.Cells[StringTable.DecodedString108()].Value?.ToString(),
                    Amount = amountEdited ? ParseAmount(amountCell.Value) : original!.Amount,
                    Unit = row.Cells[StringTable.DecodedString69()].Value?.ToString(),
                    Currency = row.Cells[StringTable.DecodedString68()].Value?.ToString(),
                    Reference = row.Cells[StringTable.DecodedString109()].Value?.ToString(),
                    Allocations = original?.Allocations ?? new List<BillAllocation>(),
                    LookupKey = row.Cells[StringTable.DecodedString77()].Value?.ToString() ?? StringTable.DecodedString78()
                };

                if (!string.IsNullOrWhiteSpace(voucher.Party))
                {
                    rows.Add((row, voucher));
                }
            }
            return rows;
        }

        /// <summary>
        /// A voucher that counts as both posted and failed is counted in alreadyPosted and also
        /// placed in failed, but it is left out of the returned list.
        /// </summary>
        private static List<BillSummary> SplitValid(List<BillSummary> all, out int alreadyPosted, out List<BillSummary> failed)
        {
            alreadyPosted = all.Count(v => AccountClassifier.IsPosted(v.LookupKey));
            failed = all.Where(v => AccountClassifier.IsFailed(v.LookupKey)).ToList();
            return all.Where(v => !AccountClassifier.IsPosted(v.LookupKey) && !AccountClassifier.IsFailed(v.LookupKey)).ToList();
        }

        private void UpdateCount()
        {
            // The count covers every grid row, while the total sums only the rows that
            // GetRowsWithRefs keeps, which are those with a party.
            var totalAmount = GetVouchers().Sum(v => v.Amount);

            lblCount.Text = $"{StringTable.DecodedString19()}{grid.Rows.Count}{StringTable.EntriesTotalLabel()}{totalAmount.ToString(StringTable.CachedString545() + AmountRounding.GetDecimals(null).ToString())}";
        }

        private double ParseAmount(object? value)
        {
            return NumberParser.ToDouble(value);
        }

        /// <summary>
        /// Reads a setting as an invariant-culture number and falls back to the given value when
        /// the setting cannot be parsed.
        /// </summary>
        private double ReadDoubleSetting(string key, double fallback)
        {
            if (!double.TryParse(SettingsStore.GetSetting(key, StringTable.DecodedString35(), null), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double v))
            {
                return fallback;
            }

            return v;
        }
    }
}
