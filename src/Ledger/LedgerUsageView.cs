/*
 * Shows per-ledger usage figures in a read-only grid, with a warning strip above it and a status
 * bar below it. The constructor builds the header, a toolbar with a refresh button, both labels
 * and the grid, then calls RefreshData, which the refresh button also calls. RefreshData loads a
 * usage snapshot, works out remaining, overage and percentage for each ledger, sorts the rows,
 * rebuilds the grid with a totals row, and updates both labels. Each grid row's Tag holds either
 * its summary object or the total-row marker, and OnRowPrePaint reads that Tag whenever a row
 * paints to pick its background tint.
 */
using System.Runtime.CompilerServices;
using Allocation;
using App.Strings;
using TaldeTor.Models;

namespace Ledger;

/// <summary>
/// Ledger usage view listing allotted, capacity, used, remaining, overage and
/// usage percentage per ledger, with a totals row. Highlights ledgers that are
/// near their limit or over their allotment.
/// </summary>
public class LedgerUsageView : System.Windows.Forms.UserControl
{
    /// <summary>
    /// Static, so one bold font is shared by the totals row of every instance of this view.
    /// </summary>
    static readonly System.Drawing.Font TotalRowFont = new System.Drawing.Font(StringTable.FontFamilyName(), 9.75f, System.Drawing.FontStyle.Bold);

    readonly System.Windows.Forms.DataGridView grid;

    readonly System.Windows.Forms.Label warningLabel;

    readonly System.Windows.Forms.Label statusLabel;

    public LedgerUsageView()
    {
        FormStyler.ConfigureContainer(this);
        base.Dock = System.Windows.Forms.DockStyle.Fill;
        this.BackColor = FormStyler.GridBackground;
        System.Windows.Forms.Panel header = FormStyler.CreateHeaderPanel(StringTable.UsageTitle(), StringTable.UsageSubtitle(), (System.Drawing.Color?)null);
        System.Windows.Forms.Control toolbar = FormStyler.CreateToolbarPanel();
        toolbar.Controls.Add(FormStyler.CreatePrimaryButton(StringTable.RefreshText(), OnRefreshClick));
        // Starts hidden with zero height so it takes no space until RefreshData finds ledgers at
        // or above 90% usage.
        warningLabel = new System.Windows.Forms.Label
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            Height = 0,
            BackColor = FormStyler.DangerTint,
            ForeColor = FormStyler.DangerColor,
            Font = new System.Drawing.Font(StringTable.FontFamilyName(), 9.5f, System.Drawing.FontStyle.Bold),
            Padding = new System.Windows.Forms.Padding(20, 6, 20, 6),
            Visible = false
        };
        statusLabel = new System.Windows.Forms.Label
        {
            Dock = System.Windows.Forms.DockStyle.Bottom,
            Height = 36,
            BackColor = FormStyler.WhiteColor,
            ForeColor = FormStyler.SubtextColor,
            Font = FormStyler.BodyFont,
            Padding = new System.Windows.Forms.Padding(20, 8, 20, 0),
            Text = StringTable.DecodedString35()
        };
        // Read-only with no user add, delete or row resize, so rows change only through
        // RefreshData.
        System.Windows.Forms.DataGridView dataGridView = new System.Windows.Forms.DataGridView();
        dataGridView.Dock = System.Windows.Forms.DockStyle.Fill;
        dataGridView.ReadOnly = true;
        dataGridView.AllowUserToAddRows = false;
        dataGridView.AllowUserToDeleteRows = false;
        dataGridView.AllowUserToResizeRows = false;
        dataGridView.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
        grid = dataGridView;
        FormStyler.StyleDataGrid(grid);
        // The first argument of each Add is the column name, and the lookups below find columns by
        // these same keys. The Used column and the column at the next line use one string for both
        // name and header.
        grid.Columns.Add(StringTable.DecodedString128(), StringTable.NameHeader());
        grid.Columns.Add(StringTable.AllottedColumn(), StringTable.AllottedHeader());
        grid.Columns.Add(StringTable.CapacityColumn(), StringTable.CapacityHeader());
        grid.Columns.Add(StringTable.UsedColumn(), StringTable.UsedColumn());
        grid.Columns.Add(StringTable.DecodedString188(), StringTable.DecodedString188());
        grid.Columns.Add(StringTable.OverageColumn(), StringTable.OverageHeader());
        grid.Columns.Add(StringTable.UsagePercentColumn(), StringTable.UsagePercentHeader());
        // The five amount columns share one number format and right alignment. The percentage
        // column is set up on its own below because it uses the percent format.
        string[] array = new string[5] { StringTable.AllottedColumn(), StringTable.CapacityColumn(), StringTable.UsedColumn(), StringTable.DecodedString188(), StringTable.OverageColumn() };
        foreach (string key in array)
        {
            grid.Columns[key].DefaultCellStyle.Format = StringTable.AmountFormat();
            grid.Columns[key].DefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            grid.Columns[key].HeaderCell.Style.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
        }
        grid.Columns[StringTable.UsagePercentColumn()].DefaultCellStyle.Format = StringTable.PercentFormat();
        grid.Columns[StringTable.UsagePercentColumn()].DefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
        grid.Columns[StringTable.UsagePercentColumn()].HeaderCell.Style.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
        grid.RowPrePaint += OnRowPrePaint;
        // Controls added later are docked first, so the header ends up outermost at the top, then
        // the toolbar, then the warning strip, with the status bar at the bottom and the grid
        // filling what is left.
        base.Controls.Add(grid);
        base.Controls.Add(statusLabel);
        base.Controls.Add(warningLabel);
        base.Controls.Add(toolbar);
        base.Controls.Add(header);
        // Fills the grid at construction, so the view never shows empty columns before the first
        // refresh.
        RefreshData();
    }

    public void RefreshData()
    {
        // Usage percentage is measured against capacity, while remaining and overage are measured
        // against the allotment. For example, allotted 100, capacity 200 and used 150 gives
        // remaining 0, overage 50 and 75%. A capacity of zero or less gives 0% instead of
        // dividing.
        LedgerUsageSnapshot ledgerUsageSnapshot = LedgerQueries.LoadUsageSnapshot(LocalDatabase.ReadValue(StringTable.DecodedString16()));
        // Sorted with the largest overage first, then by the smallest remaining, so over-allotment
        // ledgers lead the list.
        List<UsageSummaryRow> list = ((from row in ledgerUsageSnapshot.Rows
            select new UsageSummaryRow
            {
                Name = (row.LedgerName ?? StringTable.DecodedString35()),
                Allotted = row.DebitUsage,
                Capacity = row.CreditUsage,
                Used = row.TotalVch,
                Remaining = System.Math.Max(row.DebitUsage - row.TotalVch, 0.0),
                Overage = ((row.TotalVch > row.DebitUsage) ? (row.TotalVch - row.DebitUsage) : 0.0),
                UsagePercent = ((row.CreditUsage <= 0.0) ? 0.0 : System.Math.Round(row.TotalVch / row.CreditUsage * 100.0, 2))
            }).OrderByDescending((UsageSummaryRow row) => row.Overage).ThenBy((UsageSummaryRow row) => row.Remaining)).ToList();
        // Rows are rebuilt inside the scope returned by SuspendGridLayout, and the using block
        // disposes it even if adding a row throws.
        using (FormStyler.SuspendGridLayout(grid))
        {
            grid.Rows.Clear();
            foreach (UsageSummaryRow summaryRow in list)
            {
                int rowIndex = grid.Rows.Add(new object[]
                {
                    summaryRow.Name,
                    summaryRow.Allotted,
                    summaryRow.Capacity,
                    summaryRow.Used,
                    summaryRow.Remaining,
                    summaryRow.Overage,
                    summaryRow.UsagePercent
                });
                // Storing the summary object lets OnRowPrePaint test typed values instead of
                // parsing formatted cell text.
                grid.Rows[rowIndex].Tag = summaryRow;
            }
            // The totals row is added only when there is at least one ledger. It sums the five
            // amount columns and puts a string, not a sum, in the percentage cell.
            if (list.Count > 0)
            {
                int totalIndex = grid.Rows.Add(new object[7]
                {
                    StringTable.CachedString669(),
                    list.Sum((UsageSummaryRow row) => row.Allotted),
                    list.Sum((UsageSummaryRow row) => row.Capacity),
                    list.Sum((UsageSummaryRow row) => row.Used),
                    list.Sum((UsageSummaryRow row) => row.Remaining),
                    list.Sum((UsageSummaryRow row) => row.Overage),
                    StringTable.DecodedString35()
                });
                // The marker tag tells OnRowPrePaint to leave this row's own bold sand styling
                // alone.
                grid.Rows[totalIndex].Tag = StringTable.TotalRowTag();
                grid.Rows[totalIndex].DefaultCellStyle.Font = TotalRowFont;
                grid.Rows[totalIndex].DefaultCellStyle.BackColor = FormStyler.SandColor;
            }
        }
        // Uses the same 90% threshold as the danger tint in OnRowPrePaint, so the count matches
        // the red rows that come from that rule.
        int nearLimitCount = list.Count(row => row.UsagePercent >= 90.0);
        if (nearLimitCount > 0)
        {
            warningLabel.Text = string.Format("{0}{1}{2}", StringTable.NearLimitPrefix(), nearLimitCount, StringTable.NearLimitSuffix());
            warningLabel.Height = 36;
            warningLabel.Visible = true;
        }
        else
        {
            // Collapsing the height as well as hiding the label removes the gap it would leave
            // above the grid.
            warningLabel.Height = 0;
            warningLabel.Visible = false;
        }
        // The status line shows the snapshot's TotalCount and MaxUsage followed by their sum.
        int totalCount = ledgerUsageSnapshot.TotalCount + ledgerUsageSnapshot.MaxUsage;
        statusLabel.Text = string.Format("{0}{1}{2}{3}{4}{5}", StringTable.SummaryPrefix(), ledgerUsageSnapshot.TotalCount, StringTable.SummaryMiddle(), ledgerUsageSnapshot.MaxUsage, StringTable.SummarySuffix(), totalCount);
    }

    void OnRowPrePaint(object? sender, System.Windows.Forms.DataGridViewRowPrePaintEventArgs e)
    {
        // Guards against paint events for indexes outside the current row collection.
        if (e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count)
        {
            return;
        }
        System.Windows.Forms.DataGridViewRow dataGridViewRow = grid.Rows[e.RowIndex];
        if (object.Equals(dataGridViewRow.Tag, StringTable.TotalRowTag()))
        {
            return;
        }
        // Rows whose Tag is not a summary object keep their current style.
        if (!(dataGridViewRow.Tag is UsageSummaryRow summaryRow))
        {
            return;
        }
        // Checks run in order and the first match wins. A name match (ignoring case) gets the mint
        // tint, then 90% usage or more gets danger, then any overage gets warning, then remaining
        // below 10 gets danger. A row matching none keeps its existing back colour.
        if (string.Equals(summaryRow.Name, StringTable.GetString964(), StringComparison.OrdinalIgnoreCase))
        {
            dataGridViewRow.DefaultCellStyle.BackColor = FormStyler.MintTint;
        }
        else if (summaryRow.UsagePercent >= 90.0)
        {
            dataGridViewRow.DefaultCellStyle.BackColor = FormStyler.DangerTint;
        }
        else if (summaryRow.Overage > 0.0)
        {
            dataGridViewRow.DefaultCellStyle.BackColor = FormStyler.WarningTint;
        }
        else if (summaryRow.Remaining < 10.0)
        {
            dataGridViewRow.DefaultCellStyle.BackColor = FormStyler.DangerTint;
        }
    }

    void OnRefreshClick(object? sender, System.EventArgs e)
    {
        RefreshData();
    }

    /// <summary>
    /// Holds the derived values for one ledger. RefreshData fills it, and it is kept as the row Tag
    /// for painting.
    /// </summary>
    private sealed class UsageSummaryRow
    {
        public string Name { get; set; }

        public double Allotted { get; set; }

        public double Capacity { get; set; }

        public double Used { get; set; }

        public double Remaining { get; set; }

        public double Overage { get; set; }

        public double UsagePercent { get; set; }
    }
}
