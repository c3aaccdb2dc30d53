/*
 * Loads the ledger entries for a stored work folder, groups them by group name and shows each
 * group as a header row whose detail rows can be expanded and collapsed. ApplyFilter rebuilds the
 * group list from LedgerQueries, narrows it by the search text and calls RenderRows, which
 * rebuilds the grid from that list and the two expansion sets. A group shows its children when its
 * key is in either expandedGroups (set by the user) or filterExpandedGroups (set by the search).
 * The toolbar buttons and grid clicks change these sets and redraw, and the sync button imports
 * the feed before re-running ApplyFilter.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Allocation;
using App.Accounting;
using App.Strings;

namespace Ledger;

public class GroupedSelectionPanel : UserControl
{
    private readonly DataGridView grid;
    private readonly TextBox searchBox;
    private readonly Label summaryLabel;
    /// <summary>
    /// Keys the user expanded. Case-insensitive to match the grouping comparer, and never cleared
    /// by ApplyFilter, so these expansions last across searches and syncs.
    /// </summary>
    private readonly HashSet<string> expandedGroups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys opened only because a child region matched the search. Cleared at the start of every
    /// ApplyFilter, so they close again when the search text changes.
    /// </summary>
    private readonly HashSet<string> filterExpandedGroups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The current groups, already filtered and sorted by key. RenderRows draws only this list.
    /// </summary>
    private List<GroupItem> groups = [];

    /// <summary>
    /// Builds the header, toolbar, grid and footer, then calls ApplyFilter so the grid is filled as
    /// soon as the control exists.
    /// </summary>
    public GroupedSelectionPanel()
    {
        FormStyler.ConfigureContainer(this);
        Dock = DockStyle.Fill;
        BackColor = FormStyler.GridBackground;

        var styleStrip = FormStyler.CreateHeaderPanel(StringTable.HeaderTitle(), StringTable.HeaderSubtitle(), null);

        var toolBar = FormStyler.CreateToolbarPanel();

        toolBar.Controls.Add(new Label { Text = StringTable.SearchLabel(), AutoSize = true, Padding = new Padding(0, 8, 4, 0), ForeColor = FormStyler.SubtextColor, Font = FormStyler.CaptionFont });

        searchBox = new TextBox { Width = 240, Height = 28, Font = FormStyler.BodyFont };
        // Every change to the text re-queries the database and redraws the grid through
        // ApplyFilter.
        searchBox.TextChanged += OnSearch;
        toolBar.Controls.Add(searchBox);

        toolBar.Controls.Add(FormStyler.CreatePrimaryButton(StringTable.SyncButtonText(), OnSync));
        toolBar.Controls.Add(FormStyler.CreateOutlineButton(StringTable.ExpandAllText(), OnSelectAll));
        toolBar.Controls.Add(FormStyler.CreateOutlineButton(StringTable.CollapseAllText(), OnClear));

        grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AutoGenerateColumns = false,
            EditMode = DataGridViewEditMode.EditProgrammatically,
            ScrollBars = ScrollBars.Both,
        };
        FormStyler.StyleDataGrid(grid);
        // RenderRows and AddDetailRow add rows as eleven values in this column order and style
        // cells 0 and 1 by index. Any added or reordered column must be matched in both methods.
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = StringTable.ToggleColumnName(), HeaderText = StringTable.DecodedString35() });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = StringTable.NameColumnName(), HeaderText = StringTable.NameColumnHeader() });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = StringTable.CategoryColumnName(), HeaderText = StringTable.CategoryColumnName() });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = StringTable.SectionColumnName(), HeaderText = StringTable.SectionColumnName() });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = StringTable.AddressColumnName(), HeaderText = StringTable.AddressColumnName() });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = StringTable.DecodedString120(), HeaderText = StringTable.DecodedString120() });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = StringTable.AmountColumnName(), HeaderText = StringTable.AmountColumnName() });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = StringTable.DecodedString61(), HeaderText = StringTable.DecodedString61() });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = StringTable.BalanceColumnName(), HeaderText = StringTable.BalanceColumnName() });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = StringTable.EmailColumnName(), HeaderText = StringTable.EmailColumnName() });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = StringTable.DateColumnName(), HeaderText = StringTable.DateColumnName() });
        ApplyColumnLayout();
        grid.Columns[StringTable.ToggleColumnName()].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.Columns[StringTable.ToggleColumnName()].DefaultCellStyle.Padding = new Padding(0);
        grid.Columns[StringTable.ToggleColumnName()].DefaultCellStyle.Font = ToggleFont;
        // These three numeric columns are right-aligned in both the cells and the headers.
        foreach (var col in new[] { StringTable.AmountColumnName(), StringTable.DecodedString61(), StringTable.BalanceColumnName() })
        {
            grid.Columns[col].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns[col].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        }

        grid.RowPrePaint += OnRowPrePaint;
        grid.CellClick += OnCellClick;

        summaryLabel = FormStyler.CreateFooterLabel();

        // The Fill grid is added first so the controls added after it take their docked space
        // before the grid fills what is left.
        Controls.Add(grid);
        Controls.Add(summaryLabel);
        Controls.Add(toolBar);
        Controls.Add(styleStrip);

        ApplyFilter();
    }

    /// <summary>
    /// FillWeight values are relative. They sum to 1311, so the name column gets 300/1311, about
    /// 23% of the width, and the toggle column about 3.5%. The method runs again after each
    /// RenderRows.
    /// </summary>
    private void ApplyColumnLayout()
    {
        grid.Columns[StringTable.ToggleColumnName()].FillWeight = 46;
        grid.Columns[StringTable.NameColumnName()].FillWeight = 300;
        grid.Columns[StringTable.CategoryColumnName()].FillWeight = 130;
        grid.Columns[StringTable.SectionColumnName()].FillWeight = 168;
        grid.Columns[StringTable.AddressColumnName()].FillWeight = 168;
        grid.Columns[StringTable.DecodedString120()].FillWeight = 62;
        grid.Columns[StringTable.AmountColumnName()].FillWeight = 92;
        grid.Columns[StringTable.DecodedString61()].FillWeight = 85;
        grid.Columns[StringTable.BalanceColumnName()].FillWeight = 120;
        grid.Columns[StringTable.EmailColumnName()].FillWeight = 55;
        grid.Columns[StringTable.DateColumnName()].FillWeight = 85;
        foreach (DataGridViewColumn col in grid.Columns)
        {
            col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }
    }

    /// <summary>
    /// If the stored work folder is blank, a message is shown and the method returns before
    /// ApplyFilter, so nothing is imported or refreshed.
    /// </summary>
    private void OnSync()
    {
        string workFolderRaw = LocalDatabase.ReadValue(StringTable.DecodedString16());
        if (string.IsNullOrWhiteSpace(workFolderRaw))
        {
            MessageBox.Show(StringTable.MissingFolderMessage());
            return;
        }
        ProgressDialog.ProgressOutcome syncResult = ProgressDialog.ShowProgress(this, StringTable.SyncProgressTitle(), 3, (pr, ct) =>
        {
            List<LedgerEntry> entries = App.Accounting.FeedImporter.ImportFeed(workFolderRaw, pr, ct);
            // Entries with a blank Region count as main and the rest as child. For example, 10
            // entries with 4 blank regions give (4, 6).
            int mainCount = entries.Count(e => string.IsNullOrWhiteSpace(e.Region));
            int childCount = entries.Count - mainCount;
            return (mainCount, childCount);
        });
        // Cancelling returns here, before ApplyFilter, so the grid keeps its old rows.
        if (syncResult.Cancelled)
        {
            return;
        }
        if (syncResult.IsFaulted)
        {
            FormStyler.ShowMessageDialog(StringTable.SyncFailedTitle(), syncResult.ErrorMessage, false, false);
        }
        else
        {
            (int mainCount, int childCount) s3;
            // Result arrives as object. Anything other than an (int, int) tuple is reported as
            // zero main and zero child entries.
            object res = syncResult.Result;
            if (res is ValueTuple<int, int> pair)
            {
                s3 = pair;
            }
            else
            {
                s3 = (0, 0);
            }

            var (mainCount, childCount) = s3;
            string afu = StringTable.SyncDoneTitle();
            FormStyler.ShowMessageDialog(afu, StringTable.SyncSummaryPrefix() + mainCount + StringTable.SyncSummaryMiddle() + childCount + StringTable.SyncSummarySuffix(), true, false);
        }

        // Both the failure and the success paths reach this line, so the grid reloads from the
        // database after either one.
        ApplyFilter();
    }

    public void ApplyFilter()
    {
        // The search text is trimmed. DecodedString35 is used when the box or its text is null.
        string filterText = searchBox?.Text?.Trim() ?? StringTable.DecodedString35();
        var allEntries = LedgerQueries.GetBillReferences(LocalDatabase.ReadValue(StringTable.DecodedString16()));

        // Entries with a null GroupName share the DecodedString35 key. The representative is the
        // first entry with a blank Region, otherwise the group's first entry. Only entries with a
        // non-blank Region become Items, so a representative chosen by the fallback also appears
        // as a detail row.
        groups = allEntries
            .GroupBy(e => e.GroupName ?? StringTable.DecodedString35(), StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var rep = g.FirstOrDefault(e => string.IsNullOrWhiteSpace(e.Region)) ?? g.First();
                var grp = new GroupItem { Key = g.Key, Representative = rep };
                grp.Items.AddRange(g.Where(e => !string.IsNullOrWhiteSpace(e.Region)));
                return grp;
            })
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        filterExpandedGroups.Clear();

        // A group is kept if its key, alias or section matches, or if any child region matches. If
        // only a child matched, for example a search hitting one region but not the group name,
        // the group is auto-expanded so the match is visible.
        if (!string.IsNullOrWhiteSpace(filterText))
        {
            groups = groups.Where(grp =>
            {
                bool fMatch = Contains(grp.Key, filterText)
                           || Contains(grp.Representative.Alias, filterText)
                           || Contains(grp.Representative.Section, filterText);
                var ofChildren = grp.Items.Any(c => Contains(c.Region, filterText));
                if (ofChildren && !fMatch)
                {
                    filterExpandedGroups.Add(grp.Key);
                }

                return fMatch || ofChildren;
            }).ToList();
        }

        RenderRows();
    }

    /// <summary>
    /// Matching is done by TextNormalizer.ContainsNormalized.
    /// </summary>
    private static bool Contains(string? source, string term) =>
        TextNormalizer.ContainsNormalized(source, term);

    private bool IsExpanded(string folder) =>
        expandedGroups.Contains(folder) || filterExpandedGroups.Contains(folder);

    /// <summary>
    /// Only groups that have children and are in the current filtered list are added. Groups hidden
    /// by the search stay collapsed when the search is cleared.
    /// </summary>
    private void OnSelectAll()
    {
        foreach (GroupItem grp in groups.Where(g => g.Items.Count > 0))
        {
            expandedGroups.Add(grp.Key);
        }
        RenderRows();
    }

    /// <summary>
    /// Clears the search-driven expansions as well, so groups opened by a match collapse until the
    /// next ApplyFilter.
    /// </summary>
    private void OnClear()
    {
        expandedGroups.Clear();
        filterExpandedGroups.Clear();
        RenderRows();
    }

    /// <summary>
    /// Clears and rebuilds every row with grid layout suspended. The footer counts the listed
    /// groups and all their child items, collapsed or not.
    /// </summary>
    private void RenderRows()
    {
        using (FormStyler.SuspendGridLayout(grid))
        {
            grid.Rows.Clear();
            int childTotal = 0;

            foreach (GroupItem grp in groups)
            {
                bool hasChildren = grp.Items.Count > 0;
                // A group without children is never treated as expanded and gets DecodedString35
                // instead of a glyph.
                bool expanded = hasChildren && IsExpanded(grp.Key);
                var rep = grp.Representative;

                // Balance is shown as an absolute value, so -125.5 and 125.5 look the same. Amount
                // is formatted with the entry's own decimal count.
                int rowIdx = grid.Rows.Add(hasChildren ? (expanded ? StringTable.ExpandedGlyph() : StringTable.CollapsedGlyph()) : StringTable.DecodedString35(),
                    grp.Key, rep.Category, rep.Section,
                    rep.Address, rep.State, DecimalRounding.FormatAmount(rep.Amount, rep.AmountDecimals),
                    StringTable.DecodedString35(), Math.Abs(rep.Balance).ToString(StringTable.AmountFormat()), rep.Email, StringTable.DecodedString35());

                DataGridViewRow groupRow = grid.Rows[rowIdx];
                // The tag carries the group key and child flag that OnCellClick reads to toggle
                // expansion.
                groupRow.Tag = new RowTag
                {
                    Kind = RowKind.Group,
                    Key = grp.Key,
                    HasChildren = hasChildren,
                };
                StyleGroupRow(groupRow, hasChildren);

                // Children are counted even when the group is collapsed.
                childTotal += grp.Items.Count;

                if (expanded)
                {
                    foreach (LedgerEntry child in grp.Items)
                    {
                        AddDetailRow(grp.Key, child);
                    }
                }
            }

            summaryLabel.Text = StringTable.DecodedString19() + groups.Count + StringTable.FooterMiddle() + childTotal + StringTable.FooterSuffix();
        }

        ApplyColumnLayout();
    }

    /// <summary>
    /// Adds one indented child row under its group. The region goes in the name column, credit is
    /// shown, and the start date is formatted only when present, otherwise the cell is null.
    /// </summary>
    private void AddDetailRow(string folderName, LedgerEntry b)
    {
        int index = grid.Rows.Add(StringTable.DecodedString35(),
            b.Region, StringTable.DecodedString35(), StringTable.DecodedString35(), StringTable.DecodedString35(),
            b.State, DecimalRounding.FormatAmount(b.Amount, b.AmountDecimals),
            b.Credit.ToString(StringTable.AmountFormat()),
            Math.Abs(b.Balance).ToString(StringTable.AmountFormat()),
            StringTable.DecodedString35(),
            b.StartDate?.ToString(StringTable.DecodedString55()));

        DataGridViewRow detailRow = grid.Rows[index];
        detailRow.Tag = new RowTag
        {
            Kind = RowKind.Child,
            Key = folderName,
        };

        detailRow.DefaultCellStyle.BackColor = FormStyler.AlternateRowColor;
        detailRow.DefaultCellStyle.ForeColor = FormStyler.MutedTextColor;
        detailRow.DefaultCellStyle.Font = DetailRowFont;

        // Cell 1 is the name column. The left padding indents the region under its group name.
        detailRow.Cells[1].Style.Padding = new Padding(28, 0, 0, 0);
        detailRow.Cells[1].Style.ForeColor = FormStyler.SubtextColor;
        detailRow.Cells[0].Style.BackColor = FormStyler.AlternateRowColor;
    }

    private void StyleGroupRow(DataGridViewRow row, bool hasChildren)
    {
        row.DefaultCellStyle.BackColor = FormStyler.SandColor;
        row.DefaultCellStyle.ForeColor = FormStyler.TextColor;
        row.DefaultCellStyle.Font = GroupRowFont;
        if (hasChildren)
        {
            row.Cells[0].Style.ForeColor = FormStyler.ButtonColor;
            row.Cells[0].Style.BackColor = FormStyler.SandColor;
        }
    }

    /// <summary>
    /// A click on any cell of a group row with children toggles it. Header clicks (row -1), detail
    /// rows and childless groups are ignored.
    /// </summary>
    private void OnCellClick(object? sender, DataGridViewCellEventArgs rowSelect)
    {
        if (rowSelect.RowIndex < 0 || rowSelect.RowIndex >= grid.Rows.Count)
        {
            return;
        }

        if (grid.Rows[rowSelect.RowIndex].Tag is not RowTag hpTag || hpTag.Kind != RowKind.Group || !hpTag.HasChildren)
        {
            return;
        }

        // Collapsing removes the key from both sets so a search-opened group closes too. Expanding
        // adds the key only to the user set, so the group stays open when the search changes.
        if (IsExpanded(hpTag.Key))
        {
            expandedGroups.Remove(hpTag.Key);
            filterExpandedGroups.Remove(hpTag.Key);
        }
        else
        {
            expandedGroups.Add(hpTag.Key);
        }
        RenderRows();
    }

    private void OnRowPrePaint(object? sender, DataGridViewRowPrePaintEventArgs e)
    {
        // Removes the focus rectangle from every row's painting.
        e.PaintParts &= ~DataGridViewPaintParts.Focus;
    }

    /// <summary>
    /// Shared across instances and read from FormStyler once, when the type initializes.
    /// </summary>
    private static readonly Font GroupRowFont = FormStyler.BodyAltFont;
    private static readonly Font ToggleFont = FormStyler.BodyAltFont;
    private static readonly Font DetailRowFont = FormStyler.BodyFont;

    /// <summary>
    /// These adapters fit the parameterless actions to the event handler signature.
    /// </summary>
    private void OnSearch(object? s, EventArgs e) => ApplyFilter();
    private void OnSync(object? s, EventArgs e) => OnSync();
    private void OnSelectAll(object? s, EventArgs e) => OnSelectAll();
    private void OnClear(object? s, EventArgs e) => OnClear();

    //inner classes

    private enum RowKind { Group = 0, Child = 1 }

    /// <summary>
    /// Stored in DataGridViewRow.Tag to tell group rows from detail rows and to link both back to
    /// their group key.
    /// </summary>
    private sealed class RowTag
    {
        public RowKind Kind { get; set; }
        public string Key { get; set; } = null!;
        public bool HasChildren { get; set; }
    }

    /// <summary>
    /// One group, holding its header entry and the detail entries, which are those with a non-blank
    /// Region.
    /// </summary>
    private sealed class GroupItem
    {
        public string Key { get; set; } = null!;
        public LedgerEntry Representative { get; set; } = null!;
        public List<LedgerEntry> Items { get; set; } = [];
    }
}
