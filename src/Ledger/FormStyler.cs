/*
 * Sets the look of the desktop forms: fixed colors, fonts chosen from the installed families when
 * the type first loads, and factories that return buttons, panels, labels, cards and a message
 * dialog already styled. Each factory attaches its own Paint, hover and Disposed handlers, so
 * callers only add the result to a parent. High DPI is handled by hand. ConfigureContainer turns
 * off WinForms autoscaling and scales a container's tree once its handle exists, and ScaleForDpi
 * scales a root's children. Both record finished controls in one weak table, so no control is
 * enlarged twice.
 */
using App.Strings;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Ledger
{
    // Shared palette, fonts, metrics and control factories used by every native form.
    public static class FormStyler
    {
        // ------------------------------------------------------------------
        // Palette.
        // ------------------------------------------------------------------

        public static readonly Color PrimaryColor = Color.FromArgb(29, 92, 82);
        /// <summary>
        /// Several names share the same value: PrimaryColor, ButtonColor, AccentColor and
        /// BrandColor are all 29,92,82, and SurfaceTint, PanelTint and InfoTint are all
        /// 234,241,238. Each field is separate, so changing one leaves the others as they are.
        /// </summary>
        public static readonly Color SurfaceTint = Color.FromArgb(234, 241, 238);
        public static readonly Color ButtonColor = Color.FromArgb(29, 92, 82);
        public static readonly Color ButtonHoverColor = Color.FromArgb(22, 71, 64);
        public static readonly Color PanelTint = Color.FromArgb(234, 241, 238);
        public static readonly Color AccentColor = Color.FromArgb(29, 92, 82);
        public static readonly Color AccentHoverColor = Color.FromArgb(22, 71, 64);
        public static readonly Color WarningColor = Color.FromArgb(180, 83, 9);
        public static readonly Color WarningDarkColor = Color.FromArgb(146, 64, 14);
        public static readonly Color DangerColor = Color.FromArgb(160, 45, 45);
        public static readonly Color DangerHoverColor = Color.FromArgb(127, 35, 35);
        public static readonly Color InfoTint = Color.FromArgb(234, 241, 238);
        public static readonly Color DangerTint = Color.FromArgb(251, 240, 240);
        public static readonly Color WarningTint = Color.FromArgb(251, 243, 230);

        /// <summary>
        /// Neutral colors for backgrounds, borders and text. Grid, header and selection colors
        /// reuse the same values: GridBackground and HeaderColor are both 251,249,245.
        /// </summary>
        public static readonly Color GridBackground = Color.FromArgb(251, 249, 245);
        public static readonly Color WhiteColor = Color.White;
        public static readonly Color SandColor = Color.FromArgb(242, 237, 227);
        public static readonly Color BorderColor = Color.FromArgb(229, 223, 211);
        public static readonly Color MutedSandColor = Color.FromArgb(236, 231, 220);
        public static readonly Color SeparatorColor = Color.FromArgb(236, 231, 220);
        public static readonly Color DarkInkColor = Color.FromArgb(44, 49, 46);
        public static readonly Color CreamColor = Color.FromArgb(250, 244, 230);
        public static readonly Color MintTint = Color.FromArgb(238, 244, 241);
        public static readonly Color LinenColor = Color.FromArgb(244, 240, 232);
        public static readonly Color TextColor = Color.FromArgb(26, 29, 26);
        public static readonly Color MutedTextColor = Color.FromArgb(74, 79, 75);
        public static readonly Color SubtextColor = Color.FromArgb(110, 106, 99);
        public static readonly Color DisabledTextColor = Color.FromArgb(138, 131, 120);
        public static readonly Color ButtonTextColor = Color.FromArgb(246, 242, 234);
        public static readonly Color LightTextColor = Color.FromArgb(246, 242, 234);
        public static readonly Color StoneColor = Color.FromArgb(240, 234, 224);
        public static readonly Color CaptionColor = Color.FromArgb(110, 106, 99);
        public static readonly Color InkColor = Color.FromArgb(26, 29, 26);
        public static readonly Color PaperColor = Color.FromArgb(236, 230, 218);
        public static readonly Color ShadowTint = Color.FromArgb(240, 234, 224);
        public static readonly Color BrandColor = Color.FromArgb(29, 92, 82);
        public static readonly Color HeaderColor = Color.FromArgb(251, 249, 245);
        public static readonly Color HeaderTextColor = Color.FromArgb(110, 106, 99);
        public static readonly Color AlternateRowColor = Color.FromArgb(253, 251, 247);
        public static readonly Color SelectionColor = Color.FromArgb(242, 237, 227);
        public static readonly Color SelectionTextColor = Color.FromArgb(26, 29, 26);
        public static readonly Color GridLineColor = Color.FromArgb(236, 231, 220);

        // ------------------------------------------------------------------
        // Fonts. Each family is resolved at startup from what is installed, falling back
        // to the generic sans-serif face.
        // ------------------------------------------------------------------

        private static readonly HashSet<string> InstalledFamilies = LoadInstalledFamilies();

        /// <summary>
        /// The candidate names come from StringTable calls and are tried in the order given. Static
        /// initializers run in textual order, so InstalledFamilies must stay above every PickFamily
        /// field; if it were declared below them, PickFamily would read a null set.
        /// </summary>
        private static readonly string DisplayFamily = PickFamily(StringTable.apK(), StringTable.apk(), StringTable.apL());

        /// <summary>
        /// Falls back to the generic sans-serif family when neither name is installed.
        /// </summary>
        private static readonly string UiFamily = PickFamily("Inter", "Segoe UI");

        /// <summary>
        /// The same fallback applies here. Because candidates are tried in order, "Inter" is used
        /// only when the first name is missing.
        /// </summary>
        private static readonly string LocalScriptFamily = PickFamily("Hind Siliguri", "Inter", "Segoe UI");

        /// <summary>
        /// Monospace face used by SmallFont and TinyFont.
        /// </summary>
        private static readonly string MonoFamily = PickFamily("SF Mono", "Cascadia Code", "Consolas");

        /// <summary>
        /// These fonts are static, shared by every control that uses them, and never disposed here.
        /// A caller must not dispose one, or every other control using it loses its font.
        /// </summary>
        public static readonly Font TitleFont = new Font(DisplayFamily, 22.5f);

        public static readonly Font HeadingFont = new Font(DisplayFamily, 16f);

        public static readonly Font SubheadingFont = new Font(DisplayFamily, 12.75f);

        public static readonly Font BodyFont = new Font(UiFamily, 9.75f);

        public static readonly Font BodyAltFont = new Font(LocalScriptFamily, 9.75f);

        public static readonly Font CaptionFont = new Font(UiFamily, 9f);

        public static readonly Font SmallFont = new Font(MonoFamily, 9f);

        public static readonly Font TinyFont = new Font(MonoFamily, 8.6f);

        public static readonly Font LabelFont = new Font(UiFamily, 9.5f);

        public static readonly Font LabelAltFont = new Font(LocalScriptFamily, 9.5f);

        public static readonly Font HeroFont = new Font(DisplayFamily, 28.5f);

        public static readonly Font NoteFont = new Font(LocalScriptFamily, 8.25f);

        public static readonly Font ButtonFont = new Font(LocalScriptFamily, 9f);

        public static readonly Font OverlineFont = new Font(LocalScriptFamily, 8f);

        /// <summary>
        /// The family name is used directly here rather than going through PickFamily, so
        /// installing or removing that family changes only this grid header font.
        /// </summary>
        private static readonly Font HeaderFont = new Font("Inter", 8.75f, FontStyle.Bold);

        /// <summary>
        /// ConditionalWeakTable holds its keys weakly, so a control that has been collected drops
        /// out of the table. Only the presence of a key matters; the stored value is always null.
        /// Both scaling paths look up and add to this table.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, object?> ScaledControls = new ConditionalWeakTable<Control, object?>();

        /// <summary>
        /// Builds a case-insensitive set, so PickFamily("inter") would also match an installed
        /// "Inter".
        /// </summary>
        private static HashSet<string> LoadInstalledFamilies()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If enumerating installed fonts throws, the set stays empty or partly filled. An
            // empty set makes every PickFamily call fall through to the generic sans-serif name.
            try
            {
                using InstalledFontCollection instance = new InstalledFontCollection();
                foreach (FontFamily family in instance.Families)
                {
                    names.Add(family.Name);
                }
            }
            catch
            {
            }

            return names;
        }

        /// <summary>
        /// Returns the first candidate found in InstalledFamilies. With no candidates, or none
        /// installed, it returns the platform's generic sans-serif family name.
        /// </summary>
        private static string PickFamily(params string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                if (InstalledFamilies.Contains(candidate))
                {
                    return candidate;
                }
            }

            return FontFamily.GenericSansSerif.Name;
        }

        /// <summary>
        /// Joins the three resolved family names, display then UI then mono, with the separator
        /// string from StringTable.Rx(). The result reports which fonts were actually picked on
        /// this machine.
        /// </summary>
        public static string BuildBrandLine()
        {
            return $"{DisplayFamily}{StringTable.Rx()}{UiFamily}{StringTable.Rx()}{MonoFamily}";
        }

        // ------------------------------------------------------------------
        // Control factories.
        // ------------------------------------------------------------------

        /// <summary>
        /// Primary call-to-action button: dark teal fill, pale text, darker hover.
        /// </summary>
        public static Button CreatePrimaryButton(string text, EventHandler onClick)
        {
            // AutoSize lets the width grow with the text, while MinimumSize keeps it at least 90
            // by 36. UseMnemonic false keeps a "&" in the text literal, and the rounded painter
            // follows the same setting.
            Button button = new Button
            {
                Text = text,
                UseMnemonic = false,
                AutoSize = true,
                MinimumSize = new Size(90, 36),
                Height = 36,
                FlatStyle = FlatStyle.Flat,
                BackColor = ButtonColor,
                ForeColor = ButtonTextColor,
                Font = ButtonFont,
                Cursor = Cursors.Hand,
                Margin = new Padding(4, 0, 4, 0),
                Padding = new Padding(12, 0, 12, 0)
            };
            // The hover color handlers are added before ApplyRoundedButton adds its Invalidate
            // handlers. The color is therefore already changed when the repaint is queued.
            button.Click += onClick;
            button.MouseEnter += delegate { button.BackColor = ButtonHoverColor; };
            button.MouseLeave += delegate { button.BackColor = ButtonColor; };
            // Radius 6 on the minimum 90 by 36 button gives four 12 by 12 corner arcs.
            return ApplyRoundedButton(button, 6);
        }

        /// <summary>
        /// Accent action button built on the primary button with the accent fill and hover.
        /// </summary>
        public static Button CreateSecondaryButton(string text, EventHandler onClick)
        {
            // The primary hover handlers stay attached. Handlers run in the order they were added,
            // so on MouseEnter the primary handler sets ButtonHoverColor first and this one then
            // sets AccentHoverColor, which is the color that gets painted.
            Button button = CreatePrimaryButton(text, onClick);
            button.BackColor = AccentColor;
            button.MouseEnter += delegate { button.BackColor = AccentHoverColor; };
            button.MouseLeave += delegate { button.BackColor = AccentColor; };
            return button;
        }

        /// <summary>
        /// Destructive action button on the brick-red danger fill with a deeper hover.
        /// </summary>
        public static Button CreateTertiaryButton(string text, EventHandler onClick)
        {
            // The same layering as the secondary button applies: the danger handlers run last and
            // decide the fill on hover and leave.
            Button button = CreatePrimaryButton(text, onClick);
            button.BackColor = DangerColor;
            button.MouseEnter += delegate { button.BackColor = DangerHoverColor; };
            button.MouseLeave += delegate { button.BackColor = DangerColor; };
            return button;
        }

        /// <summary>
        /// Outline button: a white button with a soft border and a hover that tints the surface.
        /// </summary>
        public static Button CreateOutlineButton(string text, EventHandler onClick)
        {
            // Outline buttons have a slightly smaller minimum width, 80 instead of 90. Apart from
            // that they are laid out like the primary button.
            Button button = new Button
            {
                Text = text,
                UseMnemonic = false,
                AutoSize = true,
                MinimumSize = new Size(80, 36),
                Height = 36,
                FlatStyle = FlatStyle.Flat,
                BackColor = WhiteColor,
                ForeColor = TextColor,
                Font = ButtonFont,
                Cursor = Cursors.Hand,
                Margin = new Padding(4, 0, 4, 0),
                Padding = new Padding(12, 0, 12, 0)
            };
            // ApplyRoundedButton sets BorderSize to 0, so this BorderColor is never drawn by the
            // flat style. The rounded painter reads it and draws the outline itself.
            button.FlatAppearance.BorderColor = BorderColor;
            // The rounded painter checks for this exact Tag string to decide whether to draw the
            // border. Replacing Tag on an outline button removes its outline.
            button.Tag = "secondary";
            button.Click += onClick;
            button.MouseEnter += delegate
            {
                button.BackColor = SandColor;
                // The hover border changes to a fixed color that is not in the palette. Leaving
                // the button restores BorderColor.
                button.FlatAppearance.BorderColor = Color.FromArgb(180, 184, 210);
            };
            button.MouseLeave += delegate
            {
                button.BackColor = WhiteColor;
                button.FlatAppearance.BorderColor = BorderColor;
            };
            return ApplyRoundedButton(button, 6);
        }

        /// <summary>
        /// Applies the shared grid treatment to a <see cref="DataGridView"/>:
        /// hairline row dividers, a tinted header with a bottom rule, full-row selection
        /// and non-sortable string columns.
        /// </summary>
        public static void StyleDataGrid(DataGridView grid)
        {
            // Double buffering goes first, so the custom header rule painted below is drawn
            // without flicker.
            EnableDoubleBuffering(grid);

            grid.BackgroundColor = GridBackground;
            grid.BorderStyle = BorderStyle.None;
            grid.GridColor = GridLineColor;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            // Turning off header visual styles is needed for the header BackColor, ForeColor and
            // Font set below to take effect instead of the system theme.
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            // DisableResizing together with a fixed height keeps the header at 28 px. The Paint
            // handler below draws its rule at that height minus one, y = 27.
            grid.ColumnHeadersHeight = 28;
            grid.RowTemplate.Height = 31;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;

            grid.ColumnHeadersDefaultCellStyle.BackColor = HeaderColor;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = HeaderTextColor;
            grid.ColumnHeadersDefaultCellStyle.Font = HeaderFont;
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            // Header selection colors match the normal header colors, so selecting a cell does not
            // tint the column headers.
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = HeaderColor;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = HeaderTextColor;

            grid.DefaultCellStyle.BackColor = GridBackground;
            grid.DefaultCellStyle.Font = BodyFont;
            grid.DefaultCellStyle.ForeColor = TextColor;
            grid.DefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
            grid.DefaultCellStyle.SelectionBackColor = SelectionColor;
            grid.DefaultCellStyle.SelectionForeColor = SelectionTextColor;
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.False;

            grid.AlternatingRowsDefaultCellStyle.BackColor = AlternateRowColor;

            // One pen is created per styled grid, and the Disposed handler releases it. Calling
            // StyleDataGrid twice on the same grid adds a second Paint handler and a second pen.
            Pen headerPen = new Pen(DarkInkColor, 2f);
            // The rule sits along the bottom edge of the column header row.
            grid.Paint += delegate(object? sender, PaintEventArgs e)
            {
                // The value is read at paint time, so the line follows any later change to
                // ColumnHeadersHeight, including DPI scaling.
                int y = grid.ColumnHeadersHeight - 1;
                e.Graphics.DrawLine(headerPen, 0, y, grid.Width, y);
            };
            grid.Disposed += delegate { headerPen.Dispose(); };
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

            // Data errors are swallowed so the grid never raises the default error dialog.
            grid.DataError += delegate { };

            // Clears the arrow glyph from every column header after any sort, whether started by
            // code or by the user.
            grid.Sorted += delegate { ResetSortGlyphs(grid); };
            // Columns added after styling are made non-sortable, given string as their value type
            // when they have none, and set to Fill. The loop below handles columns that already
            // exist but does not change their AutoSizeMode; the grid-wide Fill mode still applies
            // to them.
            grid.ColumnAdded += delegate(object? sender, DataGridViewColumnEventArgs e)
            {
                e.Column.SortMode = DataGridViewColumnSortMode.NotSortable;
                if (e.Column.ValueType == null)
                {
                    e.Column.ValueType = typeof(string);
                }
                e.Column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            };
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
                if (column.ValueType == null)
                {
                    column.ValueType = typeof(string);
                }
            }
        }

        /// <summary>
        /// Sets the protected <c>DoubleBuffered</c> property via reflection to reduce flicker.
        /// </summary>
        public static void EnableDoubleBuffering(Control control)
        {
            try
            {
                // DoubleBuffered is protected on Control, so it can only be reached through
                // reflection with NonPublic and Instance flags. If the property is not found, the
                // null-conditional call skips the set.
                PropertyInfo? property = typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
                property?.SetValue(control, true, null);
            }
            catch
            {
                // Best-effort only; never let a reflection miss break the caller.
            }
        }

        /// <summary>
        /// Sets every column's glyph to None. Only the StyleDataGrid Sorted handler calls it.
        /// </summary>
        private static void ResetSortGlyphs(DataGridView grid)
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.HeaderCell.SortGlyphDirection = SortOrder.None;
            }
        }

        /// <summary>
        /// Turns off automatic scaling and instead rescales the container and its children
        /// once for the device DPI when its handle is created.
        /// </summary>
        public static void ConfigureContainer(ContainerControl container)
        {
            // With AutoScaleMode None, WinForms does not scale the layout from font or DPI.
            // ScaleOnHandleCreated does all of the scaling instead.
            container.AutoScaleMode = AutoScaleMode.None;
            // HandleCreated can fire again if the handle is recreated. The ScaledControls check in
            // the handler keeps the container from being scaled a second time.
            container.HandleCreated += ScaleOnHandleCreated;
        }

        private static void ScaleOnHandleCreated(object? sender, EventArgs e)
        {
            Control control = (Control)sender!;
            // A scale of 1 is 96 DPI. For example, 144 DPI gives 1.5 and 120 DPI gives 1.25.
            float scale = control.DeviceDpi / 96f;
            // At 96 DPI or below nothing is scaled or recorded, so a later handle on a higher-DPI
            // screen can still scale the container. The 0.001 margin absorbs float error around
            // 1.0.
            if (scale <= 1.001f)
            {
                return;
            }
            if (ScaledControls.TryGetValue(control, out _))
            {
                return;
            }
            // The container is marked before its children are visited, so a ScaleForDpi call on
            // the same container or its children cannot scale them again.
            ScaledControls.Add(control, null);
            // Size limits are scaled before the size itself. WinForms clamps a new size to
            // MinimumSize and MaximumSize, so stale limits could cut the enlarged size down.
            ScaleSizeLimits(control, scale);
            // Only a form in the Normal state is resized. Its client area at scale 1.5 goes, for
            // example, from 800 by 600 to 1200 by 900.
            if (control is Form form && form.WindowState == FormWindowState.Normal)
            {
                form.ClientSize = new Size(ToPixels(form.ClientSize.Width * scale), ToPixels(form.ClientSize.Height * scale));
            }
            // The container's own Padding and Margin are scaled here. Its children are handled by
            // ScaleControl, which scales their own spacing.
            ScaleSpacing(control, scale);
            foreach (Control child in control.Controls)
            {
                ScaleControl(child, scale);
            }
            control.PerformLayout();
        }

        /// <summary>
        /// Unlike the HandleCreated path, this scales only the children and neither resizes nor
        /// records the root itself. Children that are already recorded in ScaledControls are
        /// skipped.
        /// </summary>
        public static void ScaleForDpi(Control? root)
        {
            if (root == null)
            {
                return;
            }
            float scale = root.DeviceDpi / 96f;
            if (scale <= 1.001f)
            {
                return;
            }
            foreach (Control child in root.Controls)
            {
                ScaleControl(child, scale);
            }
            root.PerformLayout();
        }

        private static void ScaleControl(Control control, float scale)
        {
            // A UserControl and everything inside it are skipped, because this return comes before
            // the recursion into children.
            if (control is UserControl)
            {
                return;
            }
            if (ScaledControls.TryGetValue(control, out _))
            {
                return;
            }
            // The control is recorded before its fields change, so the recursion and later passes
            // never scale it again.
            ScaledControls.Add(control, null);
            ScaleSizeLimits(control, scale);
            // Docked controls get their docked dimension scaled, and their other dimension comes
            // from the parent during layout. Fill docking has no case, so a filled control keeps
            // its size, though its spacing is still scaled below. AutoSize controls keep whatever
            // size they compute for themselves.
            switch (control.Dock)
            {
                case DockStyle.None:
                    // The location is scaled too, so undocked controls keep their relative
                    // placement. A control at (10, 20) at scale 1.5 moves to (15, 30).
                    control.Location = new Point(ToPixels(control.Left * scale), ToPixels(control.Top * scale));
                    if (!control.AutoSize)
                    {
                        control.Size = new Size(ToPixels(control.Width * scale), ToPixels(control.Height * scale));
                    }
                    break;
                case DockStyle.Top:
                case DockStyle.Bottom:
                    if (!control.AutoSize)
                    {
                        control.Height = ToPixels(control.Height * scale);
                    }
                    break;
                case DockStyle.Left:
                case DockStyle.Right:
                    if (!control.AutoSize)
                    {
                        control.Width = ToPixels(control.Width * scale);
                    }
                    break;
            }
            ScaleSpacing(control, scale);

            // Grids also get their header height, row template, existing row heights and
            // fixed-width columns scaled. The StyleDataGrid values of 28 and 31 at scale 1.25
            // become 35 and 39 (38.75 rounded).
            if (control is DataGridView grid)
            {
                if (grid.ColumnHeadersHeight > 0)
                {
                    grid.ColumnHeadersHeight = ToPixels(grid.ColumnHeadersHeight * scale);
                }
                if (grid.RowTemplate.Height > 0)
                {
                    grid.RowTemplate.Height = ToPixels(grid.RowTemplate.Height * scale);
                }
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row.Height > 0)
                    {
                        row.Height = ToPixels(row.Height * scale);
                    }
                }
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    // Only columns with AutoSizeMode None get a new width. Fill and other
                    // auto-sized columns are recalculated by the grid's own layout.
                    if (column.AutoSizeMode == DataGridViewAutoSizeColumnMode.None && column.Width > 0)
                    {
                        column.Width = ToPixels(column.Width * scale);
                    }
                }
            }
            else if (control is TableLayoutPanel table)
            {
                foreach (RowStyle rowStyle in table.RowStyles)
                {
                    // Only Absolute rows and columns are scaled. Percent and AutoSize styles
                    // already adapt to the scaled controls and panel.
                    if (rowStyle.SizeType == SizeType.Absolute)
                    {
                        rowStyle.Height = (float)Math.Round(rowStyle.Height * scale);
                    }
                }
                foreach (ColumnStyle columnStyle in table.ColumnStyles)
                {
                    if (columnStyle.SizeType == SizeType.Absolute)
                    {
                        columnStyle.Width = (float)Math.Round(columnStyle.Width * scale);
                    }
                }
            }
            else if (control is SplitContainer split)
            {
                if (split.SplitterWidth > 0)
                {
                    split.SplitterWidth = ToPixels(split.SplitterWidth * scale);
                }
                try
                {
                    // If the SplitterDistance setter throws, the exception is ignored and the
                    // previous distance stays.
                    split.SplitterDistance = ToPixels(split.SplitterDistance * scale);
                }
                catch
                {
                }
            }

            // Children are scaled after their parent. A child nested at any depth goes through
            // this same method unless it sits inside a UserControl.
            foreach (Control child in control.Controls)
            {
                ScaleControl(child, scale);
            }
            // An AutoScroll control is laid out again so its scroll area reflects the enlarged
            // children.
            if (control is ScrollableControl scrollable && scrollable.AutoScroll)
            {
                scrollable.PerformLayout();
            }
        }

        private static void ScaleSizeLimits(Control control, float scale)
        {
            // Size.Empty means "no limit", so an unset MinimumSize or MaximumSize stays unset
            // instead of being scaled.
            if (control.MinimumSize != Size.Empty)
            {
                control.MinimumSize = new Size(ToPixels(control.MinimumSize.Width * scale), ToPixels(control.MinimumSize.Height * scale));
            }
            if (control.MaximumSize != Size.Empty)
            {
                control.MaximumSize = new Size(ToPixels(control.MaximumSize.Width * scale), ToPixels(control.MaximumSize.Height * scale));
            }
        }

        private static void ScaleSpacing(Control control, float scale)
        {
            // Each side is scaled and rounded on its own. Padding 12 at scale 1.25 gives 15.
            control.Padding = new Padding(ToPixels(control.Padding.Left * scale), ToPixels(control.Padding.Top * scale), ToPixels(control.Padding.Right * scale), ToPixels(control.Padding.Bottom * scale));
            control.Margin = new Padding(ToPixels(control.Margin.Left * scale), ToPixels(control.Margin.Top * scale), ToPixels(control.Margin.Right * scale), ToPixels(control.Margin.Bottom * scale));
        }

        private static int ToPixels(float value)
        {
            // Math.Round uses round-half-to-even by default, so 12.5 becomes 12 and 13.5 becomes
            // 14.
            return (int)Math.Round(value);
        }

        /// <summary>
        /// Shrinks a form to the screen's working area when shown and centres it there.
        /// </summary>
        public static void ClampFormToScreen(Form form)
        {
            // The check runs at Shown, when the form has a handle and Screen.FromHandle can tell
            // which monitor it is on. If the form already fits the working area, its size and
            // position stay as they are.
            form.Shown += delegate
            {
                Rectangle area = Screen.FromHandle(form.Handle).WorkingArea;
                // For example, a 1400 by 900 form in a 1366 by 728 working area becomes 1366 by
                // 728.
                int width = Math.Min(form.Width, area.Width);
                int height = Math.Min(form.Height, area.Height);
                if (width != form.Width || height != form.Height)
                {
                    // MinimumSize is lowered first because WinForms would otherwise enlarge the
                    // new size back up to the old minimum.
                    if (form.MinimumSize.Width > width)
                    {
                        form.MinimumSize = new Size(width, form.MinimumSize.Height);
                    }
                    if (form.MinimumSize.Height > height)
                    {
                        form.MinimumSize = new Size(form.MinimumSize.Width, height);
                    }
                    form.Size = new Size(width, height);
                    // The form is centred in the working area. Adding area.X and area.Y keeps it
                    // on the correct monitor when that screen does not start at zero.
                    form.Location = new Point(area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2);
                }
            };
        }

        /// <summary>
        /// Sets a minimum size and, when shown, maximizes the form if it does not fit the
        /// working area or centres it otherwise.
        /// </summary>
        public static void ClampFormWithMinimum(Form form, Size minimumSize)
        {
            // This first MinimumSize applies before the form is shown. The Shown handler then
            // lowers it to the working area if it is larger.
            form.MinimumSize = minimumSize;
            form.Shown += delegate
            {
                Rectangle area = Screen.FromHandle(form.Handle).WorkingArea;
                // Each dimension is clamped on its own. A 1200 by 900 minimum in a 1366 by 728
                // area becomes 1200 by 728.
                form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, area.Width), Math.Min(form.MinimumSize.Height, area.Height));
                // A form as large as or larger than the working area in either dimension is
                // maximized instead of resized. Otherwise it keeps its size and is centred.
                if (form.Width >= area.Width || form.Height >= area.Height)
                {
                    form.WindowState = FormWindowState.Maximized;
                    return;
                }
                form.Location = new Point(area.X + (area.Width - form.Width) / 2, area.Y + (area.Height - form.Height) / 2);
            };
        }

        /// <summary>
        /// Meant to be used in a using statement. Layout and column auto-sizing come back when the
        /// returned object is disposed.
        /// </summary>
        public static IDisposable SuspendGridLayout(DataGridView grid)
        {
            return new GridLayoutSuspender(grid);
        }

        public static Panel CreateHeaderPanel(string title, string subtitle, Color? accent = default)
        {
            // One pen per header panel, released by the panel's Disposed handler.
            Pen separatorPen = new Pen(BorderColor);
            Panel panel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 82,
                BackColor = GridBackground,
                Padding = new Padding(30, 20, 30, 0)
            };
            panel.Paint += delegate(object? sender, PaintEventArgs e)
            {
                // Draws a one-pixel separator on the panel's last row of pixels. It is redrawn on
                // each paint, so it follows resizes.
                e.Graphics.DrawLine(separatorPen, 0, panel.Height - 1, panel.Width, panel.Height - 1);
            };
            panel.Disposed += delegate { separatorPen.Dispose(); };
            Label titleLabel = new Label
            {
                Text = title,
                Font = TitleFont,
                ForeColor = TextColor,
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 40,
                TextAlign = ContentAlignment.BottomLeft,
                BackColor = Color.Transparent,
                UseMnemonic = false
            };
            Label subtitleLabel = new Label
            {
                Text = subtitle,
                Font = CaptionFont,
                ForeColor = DisabledTextColor,
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 22,
                TextAlign = ContentAlignment.TopLeft,
                BackColor = Color.Transparent,
                UseMnemonic = false
            };
            // Controls docked to Top are placed starting with the one added last, so adding the
            // subtitle before the title puts the title above it. Title 40 px and subtitle 22 px
            // fit inside the 82 px panel after its 20 px top padding.
            panel.Controls.Add(subtitleLabel);
            panel.Controls.Add(titleLabel);
            return panel;
        }

        public static Panel CreateToolbarPanel()
        {
            // WrapContents false keeps every toolbar item on one row. With AutoScroll on, items
            // that do not fit make the toolbar scroll sideways instead of wrapping.
            FlowLayoutPanel toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 54,
                Padding = new Padding(20, 9, 20, 9),
                BackColor = WhiteColor,
                WrapContents = false,
                AutoScroll = true
            };
            // The toolbar's bottom separator pen is released when the toolbar is disposed, as with
            // the header panel.
            Pen separatorPen = new Pen(SeparatorColor);
            toolbar.Paint += delegate(object? sender, PaintEventArgs e)
            {
                e.Graphics.DrawLine(separatorPen, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1);
            };
            toolbar.Disposed += delegate { separatorPen.Dispose(); };
            return toolbar;
        }

        public static Label CreateFooterLabel()
        {
            // Returned with no text; the caller fills it in. Docked to Bottom, it takes the bottom
            // 32 px of its parent.
            return new Label
            {
                Dock = DockStyle.Bottom,
                Height = 32,
                Padding = new Padding(20, 0, 20, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = SandColor,
                ForeColor = SubtextColor,
                Font = CaptionFont
            };
        }

        /// <summary>
        /// A white rounded card with a soft drop shadow and an optional title.
        /// </summary>
        public static Panel CreateCardPanel(string title, int width = 960, int height = 240)
        {
            // BackColor is Transparent so the parent shows through outside the rounded corners.
            // The Padding keeps docked children, such as the title, inside the painted card.
            Panel card = new Panel
            {
                Width = width,
                Height = height,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 0, 0, 16),
                Padding = new Padding(24, 16, 24, 16)
            };
            card.Paint += delegate(object? sender, PaintEventArgs e)
            {
                Graphics graphics = e.Graphics;
                // Pens, brushes and paths are created and disposed on every paint, so the card
                // holds no GDI objects between paints.
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using GraphicsPath cardPath = CreateRoundedPath(new Rectangle(1, 2, card.Width - 3, card.Height - 4), 10);
                using SolidBrush cardBrush = new SolidBrush(WhiteColor);
                using SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(10, 60, 80, 140));
                using GraphicsPath shadowPath = CreateRoundedPath(new Rectangle(2, 4, card.Width - 4, card.Height - 4), 10);
                // The shadow is filled first and sits 1 px right and 2 px down from the card. Its
                // alpha of 10 makes only a faint edge show below and to the right.
                graphics.FillPath(shadowBrush, shadowPath);
                graphics.FillPath(cardBrush, cardPath);
                using Pen borderPen = new Pen(BorderColor);
                graphics.DrawPath(borderPen, cardPath);
            };
            // A null, empty or whitespace title adds no label, so the card has no heading row.
            if (!string.IsNullOrWhiteSpace(title))
            {
                Label titleLabel = new Label
                {
                    Text = title,
                    Dock = DockStyle.Top,
                    Height = 32,
                    Font = SubheadingFont,
                    ForeColor = TextColor
                };
                card.Controls.Add(titleLabel);
            }
            return card;
        }

        /// <summary>
        /// Hand-paints a flat button as a rounded rectangle over its parent's background,
        /// with a border for outline buttons, and repaints it on hover, enable and text changes.
        /// </summary>
        public static Button ApplyRoundedButton(Button button, int cornerRadius = 6)
        {
            // Zero border width stops the flat style from drawing its square border under the
            // painted rounded shape.
            button.FlatAppearance.BorderSize = 0;
            button.Paint += delegate(object? sender, PaintEventArgs e)
            {
                Button self = (Button)sender!;
                Graphics graphics = e.Graphics;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;

                // Filling the whole client rectangle with the parent's color hides the square
                // corners outside the rounded path. A missing or Transparent parent color falls
                // back to GridBackground.
                Color backdrop = self.Parent?.BackColor ?? GridBackground;
                if (backdrop == Color.Transparent)
                {
                    backdrop = GridBackground;
                }
                using (SolidBrush backdropBrush = new SolidBrush(backdrop))
                {
                    graphics.FillRectangle(backdropBrush, self.ClientRectangle);
                }

                using GraphicsPath path = CreateRoundedPath(new Rectangle(0, 0, self.Width - 1, self.Height - 1), cornerRadius);
                using (SolidBrush brush = new SolidBrush(self.BackColor))
                {
                    graphics.FillPath(brush, path);
                }
                // Only buttons tagged "secondary", which CreateOutlineButton sets, get a border
                // drawn. It uses FlatAppearance.BorderColor, so the outline button's hover border
                // change shows.
                if (self.Tag as string == "secondary")
                {
                    using Pen borderPen = new Pen(self.FlatAppearance.BorderColor);
                    graphics.DrawPath(borderPen, path);
                }

                // A disabled button keeps its fill color but draws its text in DisabledTextColor.
                Color foreColor = self.Enabled ? self.ForeColor : DisabledTextColor;
                // NoPrefix is added when UseMnemonic is false, so a "&" in the label is drawn
                // literally instead of underlining the next letter.
                TextRenderer.DrawText(graphics, self.Text, self.Font, self.ClientRectangle, foreColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
                    | (self.UseMnemonic ? TextFormatFlags.Default : TextFormatFlags.NoPrefix));
            };
            // Hover, enable and text changes all queue a full repaint, because the fill and text
            // are drawn only in the Paint handler above.
            button.MouseEnter += delegate { button.Invalidate(); };
            button.MouseLeave += delegate { button.Invalidate(); };
            button.EnabledChanged += delegate { button.Invalidate(); };
            button.TextChanged += delegate { button.Invalidate(); };
            return button;
        }

        /// <summary>
        /// Traces the outline clockwise from the top-left corner, with each corner drawn as a
        /// 90-degree arc of a 2×radius square. Radius 10 on a 200 by 100 rectangle gives 20 by 20
        /// corner squares. The caller owns the returned path and must dispose it.
        /// </summary>
        public static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
        {
            int diameter = radius * 2;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// text must not be null, because ToUpperInvariant is called on it. Uppercasing uses the
        /// invariant culture, so the result does not depend on the user's locale.
        /// </summary>
        public static Label CreateSectionLabel(string text)
        {
            return new Label
            {
                Text = text.ToUpperInvariant(),
                Font = OverlineFont,
                ForeColor = CaptionColor,
                Dock = DockStyle.Top,
                Height = 28,
                Padding = new Padding(20, 10, 0, 0),
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// Shows a modal success, warning or error message with an icon band, title,
        /// message text and a single confirm button, scaled for the active form's DPI.
        /// </summary>
        public static void ShowMessageDialog(string title, string message, bool isSuccess = true, bool isWarning = false)
        {
            // The scale comes from the active form's DPI, or 96 (scale 1) when no form is active.
            // The layout below is computed directly in scaled pixels, not through
            // ConfigureContainer.
            float scale = (Form.ActiveForm?.DeviceDpi ?? 96) / 96f;
            int Scaled(int value) => ToPixels(value * scale);

            int width = Scaled(460);
            int textWidth = width - Scaled(80);
            // The message is measured at the label's text width with word wrapping and an
            // effectively unlimited height of 9999, so measured.Height is its wrapped height.
            Size measured = TextRenderer.MeasureText(message, BodyFont, new Size(textWidth, 9999), TextFormatFlags.WordBreak);
            int messageHeight = Math.Max(measured.Height + Scaled(24), Scaled(60));
            // The height adds the icon band 90, title 34, message area, footer 60 and 40 for the
            // window frame. At scale 1 with a 40 px message this gives 90+34+64+60+40 = 288.
            int height = Scaled(90) + Scaled(34) + messageHeight + Scaled(60) + Scaled(40);
            height = Math.Max(height, Scaled(260));

            Form dialog = new Form
            {
                Text = title,
                Width = width,
                Height = height,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = WhiteColor,
                Font = BodyFont
            };
            // The Shown handler added here shrinks and centres the dialog if it is taller or wider
            // than the screen's working area.
            ClampFormToScreen(dialog);

            // isWarning is checked before isSuccess, so a warning is shown even when isSuccess is
            // true. Neither flag set gives the danger styling.
            Color iconColor = isWarning ? WarningColor : isSuccess ? AccentColor : DangerColor;
            string iconText = isWarning ? StringTable.apj() : isSuccess ? StringTable.apJ() : StringTable.api();
            Panel iconPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = Scaled(90),
                BackColor = isWarning ? WarningTint : isSuccess ? Color.FromArgb(240, 253, 247) : Color.FromArgb(254, 242, 242)
            };
            Label iconLabel = new Label
            {
                Text = iconText,
                Font = new Font("Inter", 34f, FontStyle.Bold),
                ForeColor = iconColor,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent
            };
            iconPanel.Controls.Add(iconLabel);

            Label titleLabel = new Label
            {
                Text = title,
                Font = SubheadingFont,
                ForeColor = TextColor,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = Scaled(34),
                Padding = new Padding(0, Scaled(6), 0, 0)
            };
            Label messageLabel = new Label
            {
                Text = message,
                Font = BodyFont,
                ForeColor = SubtextColor,
                TextAlign = ContentAlignment.TopCenter,
                Dock = DockStyle.Fill,
                Padding = new Padding(Scaled(24), Scaled(8), Scaled(24), Scaled(8))
            };

            Button confirmButton = new Button
            {
                Text = StringTable.sW(),
                Width = Scaled(110),
                Height = Scaled(38),
                FlatStyle = FlatStyle.Flat,
                BackColor = isSuccess ? AccentColor : ButtonColor,
                ForeColor = ButtonTextColor,
                Font = ButtonFont,
                DialogResult = DialogResult.OK,
                Cursor = Cursors.Hand
            };
            confirmButton.FlatAppearance.BorderSize = 0;
            confirmButton.MouseEnter += delegate { confirmButton.BackColor = isSuccess ? AccentHoverColor : ButtonHoverColor; };
            confirmButton.MouseLeave += delegate { confirmButton.BackColor = isSuccess ? AccentColor : ButtonColor; };

            Panel footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = Scaled(60),
                Padding = new Padding(0, Scaled(10), 0, Scaled(10))
            };
            confirmButton.Dock = DockStyle.None;
            confirmButton.Anchor = AnchorStyles.None;
            footer.Controls.Add(confirmButton);
            // The button is re-centred horizontally whenever the footer resizes. Its top stays at
            // the footer's scaled 10 px offset.
            footer.Resize += delegate
            {
                confirmButton.Location = new Point((footer.Width - confirmButton.Width) / 2, Scaled(10));
            };

            // Docking is laid out starting with the last added control. The footer takes the
            // bottom, the icon band the top, the title goes under it, and the Fill message label
            // gets the rest.
            dialog.Controls.Add(messageLabel);
            dialog.Controls.Add(titleLabel);
            dialog.Controls.Add(iconPanel);
            dialog.Controls.Add(footer);
            // Enter presses the confirm button, and its DialogResult OK closes the modal dialog.
            dialog.AcceptButton = confirmButton;

            // Prefers the active form as owner and falls back to the first open form. With no open
            // forms, the dialog is shown without an owner.
            Form? owner = Form.ActiveForm;
            if (owner == null || owner.IsDisposed)
            {
                if (Application.OpenForms.Count > 0)
                {
                    owner = Application.OpenForms[0];
                }
            }
            dialog.Shown += delegate
            {
                // Activating and raising the dialog when it is shown brings it to the front, even
                // if the owner was not in focus.
                dialog.Activate();
                dialog.BringToFront();
            };
            if (owner != null && !owner.IsDisposed)
            {
                dialog.ShowDialog(owner);
            }
            else
            {
                dialog.ShowDialog();
            }
            // ShowDialog does not dispose the form, so it is disposed here. The icon font is
            // disposed afterward because the Font objects outside this label are shared.
            dialog.Dispose();
            iconLabel.Font.Dispose();
        }

        /// <summary>
        /// Suspends layout and column auto-sizing of a grid until disposed.
        /// </summary>
        private sealed class GridLayoutSuspender : IDisposable
        {
            /// <summary>
            /// The grid whose layout this instance suspends and later resumes.
            /// </summary>
            private readonly DataGridView grid;

            public GridLayoutSuspender(DataGridView grid)
            {
                this.grid = grid;
                this.grid.SuspendLayout();
                // Turning off column auto-sizing stops the grid from resizing every column as rows
                // are added or changed while suspended.
                this.grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            }

            public void Dispose()
            {
                // The mode is always set back to Fill, not to whatever it was before the suspender
                // was created. ResumeLayout(false) does not run a layout pass right away; one
                // happens on the grid's next layout.
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                grid.ResumeLayout(false);
            }
        }
    }
}
