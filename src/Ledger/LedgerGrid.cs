/*
 * Loads account summaries and their operations from the source file path stored in LocalDatabase.
 * For each account it compares the summary Total with the signed sum of its operations and shows
 * the results in a read-only DataGridView. Reload fetches the data, rebuilds the differences map
 * and the set of accounts that have operations, then hands off to RenderRows. RenderRows rebuilds
 * every row from entries, the filter text, differences and expandedKeys. Row clicks, the
 * accept-all button and the clear button only change expandedKeys and re-render. Header clicks
 * change the sort state and re-sort entries in place before rendering.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Allocation;
using App.Accounting;
using App.Strings;

namespace Ledger
{
    // Таблица сводок по счетам: итог счёта сверяется с суммой его операций,
    // отмеченные счета раскрываются строками операций, расхождения и итога.
    public class LedgerGrid : UserControl
    {
        /// <summary>
        /// Column indexes for summary rows; they match the order columns are added in the
        /// constructor and are what sortColumn is compared against.
        /// </summary>
        private const int MarkColumn = 0;
        private const int LabelColumn = 1;
        private const int KeyColumn = 2;
        private const int QuantityColumn = 3;
        private const int PriceColumn = 4;
        private const int NoteColumn = 5;
        /// <summary>
        /// Detail rows reuse the same six grid columns with other meanings: indexes 2 to 5 hold the
        /// operation text, date, amount and sign label.
        /// </summary>
        private const int DetailTextColumn = 2;
        private const int DetailDateColumn = 3;
        private const int DetailAmountColumn = 4;
        private const int DetailSignColumn = 5;

        private readonly DataGridView grid;
        private readonly TextBox filterBox;
        private readonly Label statusLabel;
        // Ключи счетов, отмеченных для раскрытия операций
        private readonly HashSet<string> expandedKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // Ключ счёта -> разница между итогом счёта и суммой его операций с учётом знака
        private System.Collections.Generic.Dictionary<string, double> differences = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Replaced on every Reload and sorted in place by SortEntries, so RenderRows always draws
        /// it in the current sort order.
        /// </summary>
        private System.Collections.Generic.List<LedgerSummary> entries = new System.Collections.Generic.List<LedgerSummary>();
        // Операции по счетам
        private System.Collections.Generic.List<AccountRecord> records = new System.Collections.Generic.List<AccountRecord>();
        // Ключи счетов, по которым есть операции
        private readonly HashSet<string> recordKeys = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // Сортировка таблицы
        private int sortColumn = -1;
        /// <summary>
        /// Paired with sortColumn; while sortColumn is -1, no sort is applied and entries keep the
        /// order returned by the query.
        /// </summary>
        private bool sortAscending = true;
        /// <summary>
        /// Bold font for the key cell of highlighted rows and rows with a difference; shared by all
        /// instances because it is static.
        /// </summary>
        private static readonly System.Drawing.Font boldFont = new System.Drawing.Font(StringTable.FontFamilyName(), 9.5f, System.Drawing.FontStyle.Bold);
        // Мелкий жирный шрифт для заголовка раскрытых операций
        private static readonly System.Drawing.Font headerFont = new System.Drawing.Font(StringTable.FontFamilyName(), 8f, System.Drawing.FontStyle.Bold);
        // Жирный шрифт для итоговой строки
        private static readonly System.Drawing.Font totalFont = new System.Drawing.Font(StringTable.FontFamilyName(), 9.5f, System.Drawing.FontStyle.Bold);
        // Жирный шрифт для колонки знака
        private static readonly System.Drawing.Font signFont = new System.Drawing.Font(StringTable.FontFamilyName(), 9f, System.Drawing.FontStyle.Bold);

        /// <summary>
        /// Builds the header, a toolbar with the filter box and three buttons, and the grid, then
        /// loads data so the control is populated as soon as it is created.
        /// </summary>
        public LedgerGrid()
        {
            FormStyler.ConfigureContainer(this);
            Dock = System.Windows.Forms.DockStyle.Fill;
            BackColor = FormStyler.GridBackground;

            var headerPanel = FormStyler.CreateHeaderPanel(StringTable.TitleText(), StringTable.SubtitleText(), null);
            var toolbar = FormStyler.CreateToolbarPanel();
            toolbar.Controls.Add(new Label
            {
                Text = StringTable.FilterLabelText(),
                AutoSize = true,
                Padding = new System.Windows.Forms.Padding(0, 8, 4, 0),
                ForeColor = FormStyler.SubtextColor,
                Font = FormStyler.CaptionFont
            });
            // Every change to this text re-renders the grid, so filtering is live.
            filterBox = new TextBox { Width = 240, Height = 28, Font = FormStyler.BodyFont };
            filterBox.TextChanged += OnFilterChanged;
            toolbar.Controls.Add(filterBox);
            toolbar.Controls.Add(FormStyler.CreatePrimaryButton(StringTable.FetchButtonText(), OnFetchClick));
            toolbar.Controls.Add(FormStyler.CreateOutlineButton(StringTable.AcceptAllButtonText(), OnAcceptAllClick));
            toolbar.Controls.Add(FormStyler.CreateOutlineButton(StringTable.ClearButtonText(), OnClearClick));

            grid = new DataGridView
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                EditMode = DataGridViewEditMode.EditProgrammatically,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ScrollBars = System.Windows.Forms.ScrollBars.Vertical
            };
            FormStyler.StyleDataGrid(grid);
            // Columns are added in the same order as the index constants; their StringTable names
            // are later used as keys to reach cells by name.
            grid.Columns.Add(StringTable.MarkColumnName(), StringTable.DecodedString35());
            grid.Columns.Add(StringTable.LabelColumnName(), StringTable.LabelColumnName());
            grid.Columns.Add(StringTable.KeyColumnName(), StringTable.KeyColumnHeader());
            grid.Columns.Add(StringTable.QuantityColumnName(), StringTable.QuantityColumnHeader());
            grid.Columns.Add(StringTable.PriceColumnName(), StringTable.PriceColumnHeader());
            grid.Columns.Add(StringTable.NoteColumnName(), StringTable.NoteColumnHeader());
            ApplyColumnWidths();
            grid.Columns[StringTable.MarkColumnName()].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.Columns[StringTable.MarkColumnName()].DefaultCellStyle.Font = new Font(StringTable.FontFamilyName(), 9f, System.Drawing.FontStyle.Bold);
            grid.Columns[StringTable.QuantityColumnName()].DefaultCellStyle.Format = StringTable.AmountFormat();
            grid.Columns[StringTable.PriceColumnName()].DefaultCellStyle.Format = StringTable.AmountFormat();
            grid.Columns[StringTable.QuantityColumnName()].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns[StringTable.PriceColumnName()].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns[StringTable.QuantityColumnName()].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns[StringTable.PriceColumnName()].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            // RowPrePaint hides the focus frame; CellClick toggles expansion; header clicks sort.
            grid.RowPrePaint += OnRowPrePaint;
            grid.CellClick += OnCellClick;
            grid.ColumnHeaderMouseClick += OnColumnHeaderMouseClick;
            grid.Cursor = System.Windows.Forms.Cursors.Default;

            statusLabel = FormStyler.CreateFooterLabel();

            // WinForms docks controls from the last added to the first, so the Fill grid added
            // first receives whatever space the panels and footer leave.
            Controls.Add(grid);
            Controls.Add(statusLabel);
            Controls.Add(toolbar);
            Controls.Add(headerPanel);
            // Must run after filterBox and statusLabel exist, because RenderRows reads the filter
            // text and writes the status text.
            Reload();
        }

        /// <summary>
        /// Imports data from the stored source path under a progress dialog, reloads, then reports
        /// either the failure or how many accounts have a difference.
        /// </summary>
        private void FetchParty()
        {
            var filePath = LocalDatabase.ReadValue(StringTable.DecodedString16());
            // No source path means nothing to fetch; the user is told and nothing is reloaded.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                MessageBox.Show(StringTable.MissingSourceMessage());
                return;
            }
            string errorText = null;
            // errorText is captured by the lambda and filled through the out parameter when the
            // fetch runs, so it is only meaningful after the dialog returns.
            var outcome = ProgressDialog.ShowProgress(this, StringTable.FetchProgressText(), 4, (progress, token) => PartyDataService.TryFetchParty(filePath, out errorText, progress, token));
            // A cancelled fetch returns before Reload, leaving the current rows untouched.
            if (outcome.Cancelled) return;
            // Reload runs before the failure check, so whatever the fetch managed to write is
            // shown even when it reports failure.
            Reload();
            // Failure means a fault or any result other than boolean true; the message prefers the
            // service's errorText, then the dialog's error, then a default text.
            if (outcome.IsFaulted || !(outcome.Result is bool fetched && fetched)) { FormStyler.ShowMessageDialog(StringTable.FetchFailedTitle(), (errorText ?? outcome.ErrorMessage ?? StringTable.FetchFailedDefault()) + StringTable.FetchFailedSuffix(), false, false); return; }
            // Read after Reload, so it counts differences in the freshly loaded data across all
            // accounts, ignoring the filter.
            var differenceCount = differences.Count;
            FormStyler.ShowMessageDialog(StringTable.FetchDoneTitle(), StringTable.FetchDonePrefix() + (differenceCount > 0 ? differenceCount.ToString(StringTable.DecodedString23()) + StringTable.DifferenceCountSuffix() : StringTable.NoDifferencesText()), true, false);
        }

        /// <summary>
        /// Replaces entries and records from the source file, re-applies the chosen sort, then
        /// recomputes the per-account differences and the set of accounts that have operations.
        /// </summary>
        public void Reload()
        {
            var filePath = LocalDatabase.ReadValue(StringTable.DecodedString16());
            entries = LedgerQueries.GetStockRecords(filePath);
            records = LedgerQueries.GetClosingRecords(filePath);
            // Re-sorting here keeps the user's chosen column order after new data arrives.
            if (sortColumn >= 0) SortEntries();

            // Сумма операций по каждому счёту с учётом знака
            var recordTotals = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);
            // Builds each account's signed operation total; records with a blank account name are
            // skipped entirely.
            foreach (var record in records)
            {
                if (string.IsNullOrWhiteSpace(record.PartyName)) continue;
                // A record counts as positive only when Notes equals the fixed marker
                // case-insensitively; any other value, including null, counts as negative.
                // Example: 100 with the marker plus 30 without gives 70.
                var isPositive = System.String.Equals(record.Notes, StringTable.CachedString354(), System.StringComparison.OrdinalIgnoreCase);
                // For the first record of an account TryGetValue leaves signed at 0, so no
                // separate initialisation is needed.
                recordTotals.TryGetValue(record.PartyName, out var signed);
                recordTotals[record.PartyName] = signed + (isPositive ? record.Amount : -record.Amount);
            }

            // Rebuilt from scratch each time; an account is stored only when Total minus its
            // signed operation sum exceeds 0.005 in magnitude. Example: Total 100 against 70
            // stores 30, and Total 70.004 against 70 stores nothing.
            differences = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                // An account with no operations has recorded 0, so any Total above 0.005 in
                // magnitude becomes a difference.
                recordTotals.TryGetValue(entry.PartyName, out var recorded);
                var delta = entry.Total - recorded;
                if (System.Math.Abs(delta) > 0.005) differences[entry.PartyName] = delta;
            }

            // expandedKeys is not cleared here, so expanded accounts stay expanded across reloads;
            // keys that no longer have operations are ignored at render time.
            recordKeys.Clear();
            foreach (var record in records)
                if (!string.IsNullOrWhiteSpace(record.PartyName)) recordKeys.Add(record.PartyName);

            RenderRows();
        }

        /// <summary>
        /// Expands every account that has operations, across all entries rather than only the rows
        /// the filter shows.
        /// </summary>
        private void AcceptAll()
        {
            foreach (var entry in entries.Where(HasRecords))
                expandedKeys.Add(entry.PartyName);
            RenderRows();
        }

        /// <summary>
        /// Collapses every account.
        /// </summary>
        private void ClearAccepted()
        {
            expandedKeys.Clear();
            RenderRows();
        }

        // Строку можно отметить, только если по её счёту есть операции
        private bool HasRecords(LedgerSummary entry) => entry != null && recordKeys.Contains(entry.PartyName ?? StringTable.DecodedString35());

        /// <summary>
        /// Compares Status case-insensitively with the highlight status; entry must not be null.
        /// </summary>
        private static bool IsHighlighted(LedgerSummary entry)
            => System.String.Equals(entry.Status, StringTable.HighlightStatus(), System.StringComparison.OrdinalIgnoreCase);

        // Задать веса колонок заранее, без автоподбора ширины по строкам
        private void ApplyColumnWidths()
        {
            // Weights add up to 1000, so in Fill mode each is a share of the width; for example,
            // the key column gets 380/1000, or 38 percent.
            grid.Columns[StringTable.MarkColumnName()].FillWeight = 30;
            grid.Columns[StringTable.LabelColumnName()].FillWeight = 160;
            grid.Columns[StringTable.KeyColumnName()].FillWeight = 380;
            grid.Columns[StringTable.QuantityColumnName()].FillWeight = 120;
            grid.Columns[StringTable.PriceColumnName()].FillWeight = 120;
            grid.Columns[StringTable.NoteColumnName()].FillWeight = 190;
            // Fill mode makes the weights act as proportions; this method also runs after every
            // render.
            foreach (System.Windows.Forms.DataGridViewColumn column in grid.Columns)
                column.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
        }

        // Сортировать по колонке: повторный клик по той же колонке переключает направление
        private void OnColumnHeaderMouseClick(object sender, System.Windows.Forms.DataGridViewCellMouseEventArgs e)
        {
            // The mark column and negative indexes are not sortable. Clicking the same column
            // twice goes ascending then descending, while a new column always starts ascending.
            if (e.ColumnIndex < 0 || e.ColumnIndex == MarkColumn) return;
            if (sortColumn == e.ColumnIndex) sortAscending = !sortAscending;
            else { sortColumn = e.ColumnIndex; sortAscending = true; }
            SortEntries();
            RenderRows();
            UpdateSortGlyphs();
        }

        private void SortEntries()
        {
            // Picks a comparer for the sorted column; null strings are replaced with the same
            // StringTable value so they compare equal to each other, and an unknown column
            // compares everything as equal.
            System.Comparison<LedgerSummary> comparison = sortColumn switch
            {
                LabelColumn => (x, y) => string.Compare(x.Source ?? StringTable.DecodedString35(), y.Source ?? StringTable.DecodedString35(), System.StringComparison.OrdinalIgnoreCase),
                KeyColumn => (x, y) => string.Compare(x.PartyName ?? StringTable.DecodedString35(), y.PartyName ?? StringTable.DecodedString35(), System.StringComparison.OrdinalIgnoreCase),
                QuantityColumn => (x, y) => x.Quantity.CompareTo(y.Quantity),
                PriceColumn => (x, y) => x.UnitPrice.CompareTo(y.UnitPrice),
                NoteColumn => (x, y) => string.Compare(x.Status ?? StringTable.DecodedString35(), y.Status ?? StringTable.DecodedString35(), System.StringComparison.OrdinalIgnoreCase),
                _ => (x, y) => 0
            };
            // Descending order negates the comparer; List.Sort is not stable, so rows with equal
            // keys may change relative order between sorts.
            entries.Sort((x, y) => sortAscending ? comparison(x, y) : -comparison(x, y));
        }

        // Перерисовать заголовки со значком направления сортировки
        private void UpdateSortGlyphs()
        {
            foreach (System.Windows.Forms.DataGridViewColumn column in grid.Columns)
            {
                // Trimming spaces and triangles from the end strips a glyph added earlier, so
                // repeated clicks do not stack glyphs, as long as the glyph strings consist only
                // of those characters.
                var header = column.HeaderText.TrimEnd(' ', '▲', '▼');
                column.HeaderText = column.Index == sortColumn ? header + (sortAscending ? StringTable.AscendingGlyph() : StringTable.DescendingGlyph()) : header;
            }
        }

        private static bool Matches(string value, string filter)
            => TextNormalizer.ContainsNormalized(value, filter);

        // Отрисовать таблицу с учётом фильтра по ключу, наименованию или примечанию
        private void RenderRows()
        {
            // Rebuilds the whole grid inside the FormStyler scope and then updates the footer
            // counts of shown, markable, differing and highlighted accounts.
            using (FormStyler.SuspendGridLayout(grid))
            {
                // All rows are recreated, so row indexes change on every render; only the RowTag
                // identifies what a row is.
                grid.Rows.Clear();
                int highlightedCount = 0, markableCount = 0;
                // The filter is trimmed and matched against the account key, the label (Source) or
                // the Status.
                var filter = filterBox?.Text?.Trim() ?? StringTable.DecodedString35();
                // With no filter, visible is the entries list itself rather than a copy.
                var visible = string.IsNullOrEmpty(filter) ? entries : entries.Where(m => Matches(m.PartyName, filter) || Matches(m.Source, filter) || Matches(m.Status, filter)).ToList();
                foreach (var entry in visible)
                {
                    bool markable = HasRecords(entry), highlighted = IsHighlighted(entry), hasDelta = differences.TryGetValue(entry.PartyName, out var delta);
                    // Requiring markable means stale keys left in expandedKeys never expand
                    // anything.
                    bool expanded = markable && expandedKeys.Contains(entry.PartyName);
                    // The mark cell shows the accepted or pending mark only for accounts with
                    // operations. Quantity and UnitPrice at or below 0.005 in magnitude are
                    // replaced by a StringTable string instead of a number.
                    int index = grid.Rows.Add(new object[] { markable ? (expanded ? StringTable.AcceptedMark() : StringTable.PendingMark()) : StringTable.DecodedString35(), entry.Source, entry.PartyName, System.Math.Abs(entry.Quantity) > 0.005 ? (object)entry.Quantity : StringTable.DecodedString35(), System.Math.Abs(entry.UnitPrice) > 0.005 ? (object)entry.UnitPrice : StringTable.DecodedString35(), entry.Status ?? StringTable.EmptyNoteText() });
                    var row = grid.Rows[index];
                    row.Tag = new RowTag { Kind = RowKind.Item, Key = entry.PartyName, Entry = entry };
                    // Non-highlighted rows alternate colours by grid row index, which also counts
                    // detail rows, so the stripes after an expanded block follow absolute
                    // position.
                    if (highlighted) { highlightedCount++; row.DefaultCellStyle.BackColor = FormStyler.GridBackground; row.DefaultCellStyle.ForeColor = FormStyler.TextColor; row.Cells[StringTable.KeyColumnName()].Style.Font = boldFont; row.Cells[StringTable.KeyColumnName()].Style.ForeColor = FormStyler.TextColor; }
                    else { row.DefaultCellStyle.BackColor = index % 2 == 0 ? FormStyler.AlternateRowColor : FormStyler.WhiteColor; row.DefaultCellStyle.ForeColor = FormStyler.TextColor; }
                    // A difference overrides the background with the warning tint. The tooltip
                    // shows the absolute difference with the positive label when Total is larger;
                    // for example, a delta of -30 shows 30 with the negative label.
                    if (hasDelta) { row.DefaultCellStyle.BackColor = FormStyler.WarningTint; row.Cells[StringTable.KeyColumnName()].Style.ForeColor = FormStyler.TextColor; row.Cells[StringTable.KeyColumnName()].Style.Font = boldFont; row.Cells[StringTable.KeyColumnName()].ToolTipText = $"{StringTable.DifferenceTooltipPrefix()}{System.Math.Abs(delta).ToString(StringTable.AmountFormat())}{StringTable.DecodedString37()}{(delta > 0 ? StringTable.GetString945() : StringTable.GetString944())}{StringTable.DifferenceTooltipSuffix()}"; }
                    // Must come after the highlight and difference styling, because the mark cell
                    // copies whatever background the row ended up with.
                    if (markable) { markableCount++; row.Cells[StringTable.MarkColumnName()].Style.ForeColor = FormStyler.ButtonColor; row.Cells[StringTable.MarkColumnName()].Style.Font = signFont; row.Cells[StringTable.MarkColumnName()].Style.BackColor = row.DefaultCellStyle.BackColor; }
                    // Detail rows are added right after their account row, so they appear directly
                    // beneath it.
                    if (expanded) AddDetailRows(entry);
                }
                var summary = string.IsNullOrEmpty(filter)
                    ? $"{entries.Count}{StringTable.TotalSummarySuffix()}"
                    : $"{visible.Count}{StringTable.CachedString384()}{entries.Count}{StringTable.FilterSummaryMiddle()}{filter}{StringTable.FilterSummarySuffix()}";
                // Counts only visible accounts, so unlike FetchParty's message this number follows
                // the filter.
                var differenceCount = visible.Count(HasDifference);
                statusLabel.Text = $"{StringTable.DecodedString19()}{summary}{StringTable.StatusMarkableLabel()}{markableCount}{StringTable.StatusDifferenceLabel()}{differenceCount}{StringTable.StatusHighlightLabel()}{highlightedCount}{StringTable.StatusSuffix()}";
            }
            ApplyColumnWidths();
        }

        // Под отмеченным счётом: его операции, строка расхождения (если есть) и итог счёта
        private void AddDetailRows(LedgerSummary entry)
        {
            // Adds a header, one row per operation with its sign label, a difference row if the
            // signed sum misses Total by more than 0.005, and a closing total row.
            var total = entry.Total;
            // Operations are matched to the account case-insensitively, the same way the
            // dictionaries in Reload group them.
            var entryRecords = records.Where(m => System.String.Equals(m.PartyName, entry.PartyName, System.StringComparison.OrdinalIgnoreCase)).ToList();

            double recordedSum = 0;
            var added = false;
            // The header is added before checking whether any rows follow.
            AddDetailHeader(entry.PartyName);
            foreach (var record in entryRecords)
            {
                var amount = record.Amount;
                // Uses the same Notes marker rule as Reload to decide the sign.
                var sign = System.String.Equals(record.Notes, StringTable.CachedString354(), System.StringComparison.OrdinalIgnoreCase) ? StringTable.GetString945() : StringTable.GetString944();
                recordedSum += sign == StringTable.GetString945() ? amount : -amount;
                // GroupName is passed through FormatDate, so eight-digit values are shown as dates
                // and anything else appears unchanged.
                int index = grid.Rows.Add(new object[] { StringTable.DecodedString35(), StringTable.DecodedString35(), record.LedgerName, FormatDate(record.GroupName), amount, sign });
                var row = grid.Rows[index];
                row.Tag = new RowTag { Kind = RowKind.Detail, Key = entry.PartyName };
                StyleDetailRow(row, StringTable.DetailRowStyle(), sign);
                added = true;
            }

            // Расхождение: итог счёта против суммы его операций с учётом знака
            var difference = total - recordedSum;
            if (System.Math.Abs(difference) > 0.005)
            {
                var sign = difference > 0 ? StringTable.GetString945() : StringTable.GetString944();
                int index = grid.Rows.Add(new object[] { StringTable.DecodedString35(), StringTable.DecodedString35(), StringTable.GetString947(), StringTable.DecodedString35(), System.Math.Abs(difference), sign });
                var row = grid.Rows[index];
                row.Tag = new RowTag { Kind = RowKind.Detail, Key = entry.PartyName };
                StyleDetailRow(row, StringTable.DifferenceRowStyle(), sign);
                added = true;
            }
            // The total row appears whenever an operation or difference row was added.
            if (added)
            {
                // The total row shows the magnitude of Total with a sign label. Zero gets its own
                // label; for example, Total -50 shows 50 with the negative label.
                var sign = total > 0 ? StringTable.GetString945() : total < 0 ? StringTable.GetString944() : StringTable.ZeroSign();
                int index = grid.Rows.Add(new object[] { StringTable.DecodedString35(), StringTable.DecodedString35(), StringTable.TotalRowText(), StringTable.DecodedString35(), System.Math.Abs(total), sign });
                var row = grid.Rows[index];
                row.Tag = new RowTag { Kind = RowKind.Total, Key = entry.PartyName };
                StyleDetailRow(row, StringTable.TotalRowStyle(), sign);
            }
        }

        // Заголовок раскрытого блока операций
        private void AddDetailHeader(string key)
        {
            // The header labels the reused columns for the operation rows below it and uses a
            // smaller bold font with a fixed height of 26.
            int index = grid.Rows.Add(new object[] { StringTable.DecodedString35(), StringTable.DecodedString35(), StringTable.DetailHeaderText(), StringTable.DetailHeaderDate(), StringTable.DecodedString62(), StringTable.DetailHeaderSign() });
            var row = grid.Rows[index];
            row.Tag = new RowTag { Kind = RowKind.Header, Key = key };
            row.DefaultCellStyle.BackColor = FormStyler.SandColor;
            row.DefaultCellStyle.ForeColor = FormStyler.SubtextColor;
            row.DefaultCellStyle.Font = headerFont;
            row.Height = 26;
        }

        // Оформление строк операций, расхождения и итога; колонка знака выделяется цветом
        private void StyleDetailRow(System.Windows.Forms.DataGridViewRow row, string style, string sign)
        {
            // The mark cell and a 24-pixel indent on the text cell set detail rows apart from
            // account rows.
            row.Cells[StringTable.MarkColumnName()].Style.BackColor = FormStyler.AlternateRowColor;
            row.Cells[DetailTextColumn].Style.Padding = new Padding(24, 0, 0, 0);
            // Style strings are compared by value. The total row gets the panel tint and bold
            // font, the difference row gets the warning tint, and operation rows get the alternate
            // colour.
            if (style == StringTable.TotalRowStyle()) { row.DefaultCellStyle.BackColor = FormStyler.PanelTint; row.DefaultCellStyle.ForeColor = FormStyler.TextColor; row.DefaultCellStyle.Font = totalFont; row.Cells[DetailTextColumn].Style.Padding = new Padding(24, 0, 0, 0); }
            else if (style == StringTable.DifferenceRowStyle()) { row.DefaultCellStyle.BackColor = FormStyler.WarningTint; row.DefaultCellStyle.ForeColor = FormStyler.TextColor; }
            else { row.DefaultCellStyle.BackColor = FormStyler.AlternateRowColor; row.DefaultCellStyle.ForeColor = FormStyler.TextColor; }
            // Only the positive and negative labels colour the sign cell; the zero label keeps the
            // row's own style.
            if (sign == StringTable.GetString944()) { row.Cells[DetailSignColumn].Style.BackColor = FormStyler.LinenColor; row.Cells[DetailSignColumn].Style.ForeColor = FormStyler.TextColor; row.Cells[DetailSignColumn].Style.Font = signFont; }
            else if (sign == StringTable.GetString945()) { row.Cells[DetailSignColumn].Style.BackColor = FormStyler.PanelTint; row.Cells[DetailSignColumn].Style.ForeColor = FormStyler.ButtonColor; row.Cells[DetailSignColumn].Style.Font = signFont; }
            // The amount column gets the same format and right alignment as the summary number
            // columns.
            row.Cells[DetailAmountColumn].Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            row.Cells[DetailAmountColumn].Style.Format = StringTable.AmountFormat();
        }

        /// <summary>
        /// Lets click handling tell account rows from header, detail and total rows after every
        /// rebuild; Entry is set only on account rows.
        /// </summary>
        private sealed class RowTag
        {
            public RowKind Kind { get; set; }
            public string Key { get; set; }
            public LedgerSummary Entry { get; set; }
        }

        private enum RowKind { Item, Header, Detail, Total }

        // Клик по строке счёта с операциями раскрывает или сворачивает его операции
        private void OnCellClick(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
        {
            // Header-row clicks and out-of-range indexes are ignored.
            if (e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count) return;
            if (!(grid.Rows[e.RowIndex].Tag is RowTag tag)) return;
            // Only account rows toggle; detail, header and total rows carry a Key but clicking
            // them does nothing.
            if (tag.Kind != RowKind.Item) return;
            // Accounts without operations cannot be expanded, which matches the mark column left
            // empty for them.
            if (!HasRecords(tag.Entry)) return;
            if (expandedKeys.Contains(tag.Key))
                expandedKeys.Remove(tag.Key);
            else
                expandedKeys.Add(tag.Key);
            RenderRows();
        }

        // Не рисовать рамку фокуса в ячейках
        private void OnRowPrePaint(object sender, System.Windows.Forms.DataGridViewRowPrePaintEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count) return;
            // Removing the Focus part means no focus rectangle is drawn in any row.
            e.PaintParts &= ~System.Windows.Forms.DataGridViewPaintParts.Focus;
        }

        // Привести дату вида «ГГГГММДД» к отображаемому формату; прочие значения оставить как есть.
        private static string FormatDate(string value)
        {
            // Null, blank or shorter-than-eight values are returned as they are, with null
            // replaced by a StringTable value.
            if (string.IsNullOrWhiteSpace(value) || value.Length < 8) return value ?? StringTable.DecodedString35();
            try
            {
                // The first eight characters are read as year, month and day, and anything after
                // them is ignored. Invalid input such as 12345678, whose month would be 56, throws
                // and is returned unchanged by the catch.
                var date = new System.DateTime(int.Parse(value.Substring(0, 4)), int.Parse(value.Substring(4, 2)), int.Parse(value.Substring(6, 2)));
                return date.ToString(StringTable.DecodedString55());
            }
            catch
            {
                return value;
            }
        }

        private void OnFilterChanged(object sender, System.EventArgs e)
        {
            // Every keystroke rebuilds all rows, including the detail rows of expanded accounts.
            RenderRows();
        }

        private void OnFetchClick(object sender, System.EventArgs e)
        {
            FetchParty();
        }

        private void OnAcceptAllClick(object sender, System.EventArgs e)
        {
            AcceptAll();
        }

        private void OnClearClick(object sender, System.EventArgs e)
        {
            ClearAccepted();
        }

        /// <summary>
        /// True only for accounts whose difference exceeded 0.005 at the last Reload; RenderRows
        /// uses it for the footer count.
        /// </summary>
        private bool HasDifference(LedgerSummary entry)
        {
            return differences.ContainsKey(entry.PartyName);
        }
    }
}
