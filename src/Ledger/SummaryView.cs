using System.Drawing;
using Allocation;
using App.Accounting;
using App.Strings;

namespace Ledger;

/// <summary>
/// Weekly summary view — stat tiles, highlights derived from the weekly counts,
/// and the six most recent records.
/// </summary>
public class SummaryView : UserControl
{
    private readonly Panel contentPanel;
    private readonly Label headerLabel;

    public SummaryView()
    {
        FormStyler.ConfigureContainer(this);
        DoubleBuffered = true;
        BackColor = FormStyler.GridBackground;
        Dock      = DockStyle.Fill;
        FormStyler.EnableDoubleBuffering(this);

        Panel top = FormStyler.CreateHeaderPanel(StringTable.ahm(), StringTable.ahN(), null);

        headerLabel = new Label
        {
            Dock      = DockStyle.Top,
            Height    = 36,
            BackColor = FormStyler.GridBackground,
            ForeColor = FormStyler.SubtextColor,
            Font      = FormStyler.CaptionFont,
            Padding   = new Padding(30, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft,
        };
        headerLabel.Paint += DrawHeaderRule;

        contentPanel = new Panel
        {
            Dock       = DockStyle.Fill,
            Padding    = new Padding(30, 22, 30, 24),
            AutoScroll = true,
            BackColor  = FormStyler.GridBackground,
        };
        FormStyler.EnableDoubleBuffering(contentPanel);

        base.Controls.Add(contentPanel);
        base.Controls.Add(headerLabel);
        base.Controls.Add(top);

        RebuildContent();
    }

    /// <summary>Reloads data from the database and rebuilds the summary view.</summary>
    public void RebuildContent()
    {
        contentPanel.Controls.Clear();

        string source = LocalDatabase.ReadValue(StringTable.DecodedString16());
        string companyName = string.IsNullOrWhiteSpace(source) ? StringTable.ahn() : source;

        System.Collections.Generic.List<LedgerEntry> upload = LedgerQueries.GetBillReferences(source);
        System.Collections.Generic.List<LedgerSummary> backups = LedgerQueries.GetStockRecords(source);
        System.Collections.Generic.List<VoucherDetail> sync = LedgerQueries.GetVouchers(source);
        System.Collections.Generic.List<BillSummary> recent = LedgerQueries.GetVoucherItems(source);
        System.Collections.Generic.List<DataRecord> reports = LedgerQueries.GetSettingsList();
        var week = ReportPeriods.GetSavedPeriod();

        int syncW = upload
            .Where(u => !string.IsNullOrWhiteSpace(u.LedgerName))
            .Select(u => u.LedgerName.Trim())
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .Count();

        int backupW = backups.Count(b => string.Equals(b.Status, StringTable.ajy(), System.StringComparison.OrdinalIgnoreCase));

        int failW = sync
            .Where(s => !string.IsNullOrWhiteSpace(s.VoucherType))
            .Select(s =>
                string.IsNullOrWhiteSpace(s.Tag)
                    ? string.Join(StringTable.DecodedString222(), [s.Unit ?? StringTable.DecodedString35(), s.Date ?? StringTable.DecodedString35(), s.VoucherType ?? StringTable.DecodedString35(), s.VoucherNumber ?? StringTable.DecodedString35()])
                    : s.Tag)
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .Count();

        headerLabel.Text = week.Item1.ToString(StringTable.GetString917()) + StringTable.ahO()
            + week.Item2.ToString(StringTable.GetString917()) + StringTable.aho() + companyName;

        contentPanel.Controls.Add(BuildInfoRow(reports, backupW, syncW, backups.Count));
        contentPanel.Controls.Add(CreateDivider(20));
        contentPanel.Controls.Add(BuildStatsGrid(failW, recent.Count, backupW, syncW));
        FormStyler.ScaleForDpi(contentPanel);
    }

    // ── Weekly summary grid ────────────────────────────────

    private Control BuildStatsGrid(int sw, int ss, int bw, int bs)
    {
        TableLayoutPanel grid = new()
        {
            Dock        = DockStyle.Top,
            Height      = 92,
            ColumnCount = 4,
            RowCount    = 1,
            BackColor   = FormStyler.GridBackground,
            Margin      = new Padding(0),
        };
        for (int i = 0; i < 4; i++)
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));

        grid.Controls.Add(CreateStatTile(StringTable.ahP(),  sw.ToString(StringTable.DecodedString23(), System.Globalization.CultureInfo.InvariantCulture),
             StringTable.ahp(), FormStyler.TextColor, true),  0, 0);
        grid.Controls.Add(CreateStatTile(StringTable.ahQ(),   ss.ToString(StringTable.DecodedString23(), System.Globalization.CultureInfo.InvariantCulture),
             StringTable.ahp(), FormStyler.TextColor),        1, 0);
        grid.Controls.Add(CreateStatTile(StringTable.ahq(),       bs.ToString(StringTable.DecodedString23(), System.Globalization.CultureInfo.InvariantCulture),
             bs > 0 ? StringTable.ahr() : StringTable.ahR(), bs > 0 ? FormStyler.WarningColor : FormStyler.TextColor), 2, 0);
        grid.Controls.Add(CreateStatTile(StringTable.ahS(),      bw.ToString(StringTable.DecodedString23(), System.Globalization.CultureInfo.InvariantCulture),
             bw > 0 ? StringTable.ahT() : StringTable.ahs(), bw > 0 ? FormStyler.TextColor : FormStyler.WarningColor), 3, 0);

        return grid;
    }

    /// <summary>Creates a single weekly stat tile (label above, value below).</summary>
    private Panel CreateStatTile(string label, string value, string subLabel, Color valueColor, bool noLeftBorder = false)
    {
        Panel tile = new()
        {
            Dock      = DockStyle.Fill,
            BackColor = FormStyler.GridBackground,
            Padding   = new Padding(noLeftBorder ? 0 : 24, 0, 24, 0),
            Margin    = new Padding(0),
        };
        if (!noLeftBorder)
            tile.Paint += (_, e) =>
            {
                using System.Drawing.Pen p = new(FormStyler.BorderColor);
                e.Graphics.DrawLine(p, 0, 2, 0, tile.Height - 6);
            };

        Label lbl = new()
        {
            Text      = subLabel,
            Dock      = DockStyle.Top,
            Height    = 18,
            Font      = FormStyler.CaptionFont,
            ForeColor = FormStyler.DisabledTextColor,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.TopLeft,
        };
        Label val = new()
        {
            Text      = value,
            Dock      = DockStyle.Top,
            Height    = 46,
            Font      = FormStyler.HeroFont,
            ForeColor = valueColor,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.BottomLeft,
            AutoEllipsis = true,
        };
        Label top = new()
        {
            Text      = label,
            Dock      = DockStyle.Top,
            Height    = 16,
            Font      = FormStyler.NoteFont,
            ForeColor = FormStyler.DisabledTextColor,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.TopLeft,
        };

        tile.Controls.Add(lbl);
        tile.Controls.Add(val);
        tile.Controls.Add(top);
        return tile;
    }

    // ── Two-panel info row ─────────────────────────────────

    private Control BuildInfoRow(System.Collections.Generic.List<DataRecord> reports, int wSyncCount, int wBackupCount, int totalBackups)
    {
        TableLayoutPanel grid = new()
        {
            Dock        = DockStyle.Fill,
            ColumnCount = 2,
            RowCount    = 1,
            BackColor   = FormStyler.GridBackground,
            Margin      = new Padding(0),
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43f));

        grid.Controls.Add(BuildHighlightsPanel(reports, wSyncCount, wBackupCount), 0, 0);
        grid.Controls.Add(BuildRecentPanel(reports), 1, 0);
        return grid;
    }

    /// <summary>Left panel — activity highlights based on weekly stats.</summary>
    private Panel BuildHighlightsPanel(System.Collections.Generic.List<DataRecord> reports, int wSyncCount, int wBackupCount)
    {
        Panel panel = CreateColumnPanel(new Padding(0, 0, 34, 0));

        var items = new System.Collections.Generic.List<(string text, string detail, Color bullet)>();

        if (wSyncCount > 0)
            items.Add(($"{wSyncCount}{StringTable.aht()}", StringTable.ahU(), FormStyler.WarningColor));

        if (wBackupCount == 0)
            items.Add((StringTable.ahu(), StringTable.ahV(), FormStyler.WarningColor));

        DataRecord? latestSync = reports.FirstOrDefault();
        if (latestSync != null
                && (latestSync.Offset > 0 || latestSync.Total > 0))
            items.Add(($"{StringTable.ahv()}{latestSync.Offset + latestSync.Total}{StringTable.ahW()}",
                StringTable.ahw() + latestSync.Category, FormStyler.DangerColor));

        if (items.Count == 0)
        {
            panel.Controls.Add(new Label
            {
                Text      = StringTable.ahX(),
                Dock      = DockStyle.Top,
                Height    = 34,
                Font      = FormStyler.BodyFont,
                ForeColor = FormStyler.DisabledTextColor,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
            });
        }
        else
        {
            foreach ((string text, string detail, Color bullet) in items.Reverse<(string, string, Color)>())
                panel.Controls.Add(CreateHighlightItem(text, detail, bullet));
        }

        AddColumnHeader(panel, StringTable.ahx());
        return panel;
    }

    /// <summary>Creates a single wrapping activity item row.</summary>
    private Panel CreateHighlightItem(string text, string detail, Color bulletColor)
    {
        Panel p = new()
        {
            Dock      = DockStyle.Top,
            Height    = 50,
            BackColor = FormStyler.GridBackground,
            Padding   = new Padding(13, 0, 0, 0),
        };
        p.Paint += (_, e) =>
        {
            using (System.Drawing.SolidBrush dot = new(bulletColor))
                e.Graphics.FillRectangle(dot, 0, 12, 3, p.Height - 25);
            using System.Drawing.Pen pen = new(FormStyler.MutedSandColor);
            e.Graphics.DrawLine(pen, 0, p.Height - 1, p.Width, p.Height - 1);
        };

        p.Controls.Add(new Label
        {
            Text      = detail,
            Dock      = DockStyle.Top,
            Height    = 18,
            Font      = FormStyler.CaptionFont,
            ForeColor = FormStyler.DisabledTextColor,
            BackColor = Color.Transparent,
        });
        p.Controls.Add(new Label
        {
            Text      = text,
            Dock      = DockStyle.Top,
            Height    = 22,
            Font      = FormStyler.BodyFont,
            ForeColor = FormStyler.TextColor,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.BottomLeft,
        });
        return p;
    }

    /// <summary>Right panel — the six most recent records.</summary>
    private Panel BuildRecentPanel(System.Collections.Generic.List<DataRecord> reports)
    {
        Panel panel = CreateColumnPanel(new Padding(0));

        var recentSync = reports.Take(6).ToList();

        if (recentSync.Count == 0)
        {
            panel.Controls.Add(new Label
            {
                Text      = StringTable.ahY(),
                Dock      = DockStyle.Top,
                Height    = 34,
                Font      = FormStyler.BodyFont,
                ForeColor = FormStyler.DisabledTextColor,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
            });
        }
        else
        {
            foreach (DataRecord row in recentSync.Reverse<DataRecord>())
                panel.Controls.Add(CreateRecentItem(row));
        }

        AddColumnHeader(panel, StringTable.ahy());
        return panel;
    }

    /// <summary>Creates one wrapping timestamp + report label item.</summary>
    private Panel CreateRecentItem(DataRecord row)
    {
        Panel item = new()
        {
            Dock      = DockStyle.Top,
            Height    = 30,
            BackColor = FormStyler.GridBackground,
        };
        bool hasFix = row.Offset > 0 || row.Total > 0;
        item.Paint += (_, e) =>
        {
            using System.Drawing.Pen pen = new(FormStyler.MutedSandColor);
            e.Graphics.DrawLine(pen, 0, item.Height - 1, item.Width, item.Height - 1);
        };

        item.Controls.Add(new Label
        {
            Text      = string.IsNullOrWhiteSpace(row.Category) ? StringTable.ahZ() : row.Category,
            Dock      = DockStyle.Fill,
            Font      = FormStyler.BodyFont,
            ForeColor = FormStyler.TextColor,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding   = new Padding(10, 0, 6, 0),
            AutoEllipsis = true,
        });
        item.Controls.Add(new Label
        {
            Text      = !hasFix ? row.Rank.ToString(StringTable.DecodedString23(), System.Globalization.CultureInfo.InvariantCulture)
                        : $"{row.Offset + row.Total}{StringTable.ahz()}",
            Dock      = DockStyle.Right,
            Width     = 76,
            Font      = FormStyler.SmallFont,
            ForeColor = hasFix ? FormStyler.DangerColor : FormStyler.ButtonColor,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleRight,
        });
        item.Controls.Add(new Label
        {
            Text      = FormatTimestamp(row.Notes),
            Dock      = DockStyle.Left,
            Width     = 66,
            Font      = FormStyler.TinyFont,
            ForeColor = FormStyler.DisabledTextColor,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
        });

        return item;
    }

    // ── Shared helpers ─────────────────────────────────────

    /// <summary>Creates a plain Dock.Fill panel with the given padding.</summary>
    private Panel CreateColumnPanel(Padding padding)
    {
        return new Panel
        {
            Dock      = DockStyle.Fill,
            BackColor = FormStyler.GridBackground,
            Padding   = padding,
            Margin    = new Padding(0),
        };
    }

    /// <summary>Adds a column header row above content.</summary>
    private static void AddColumnHeader(Panel panel, string title)
    {
        panel.Controls.Add(new Label
        {
            Text      = title,
            Dock      = DockStyle.Top,
            Height    = 32,
            Font      = FormStyler.SubheadingFont,
            ForeColor = FormStyler.TextColor,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
        });
    }

    /// <summary>
    /// Creates a spacer panel of the given height with a horizontal rule
    /// drawn through its middle.
    /// </summary>
    private static Panel CreateDivider(int height)
    {
        Panel divider = new()
        {
            Dock      = DockStyle.Top,
            Height    = height,
            BackColor = FormStyler.GridBackground,
        };
        divider.Paint += (_, e) =>
        {
            using System.Drawing.Pen pen = new(FormStyler.BorderColor);
            e.Graphics.DrawLine(pen, 0, divider.Height / 2, divider.Width, divider.Height / 2);
        };
        return divider;
    }

    private static string FormatTimestamp(string at)
    {
        if (string.IsNullOrWhiteSpace(at))
            return StringTable.ahn();

        System.DateTime? date = DateFormatter.ParseDate(at);

        if (!date.HasValue)
            return at.Length > 10 ? at[..10] : at;

        System.DateTime d = date.Value;
        System.DateTime today = System.DateTime.Now.Date;

        if (d.Date == today)
            return d.ToString(StringTable.aIA());

        if (d.Date == today.AddDays(-1))
            return StringTable.aIa();

        return d.ToString(StringTable.aIB());
    }

    private void DrawHeaderRule(object? sender, PaintEventArgs e)
    {
        using System.Drawing.Pen pen = new(FormStyler.BorderColor);
        e.Graphics.DrawLine(pen, 0, headerLabel.Height - 1, headerLabel.Width, headerLabel.Height - 1);
    }
}
