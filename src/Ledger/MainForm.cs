/*
 * Builds the main window: a left sidebar with the logo, company selector, action buttons,
 * navigation list and connection status, beside a content area that shows one cached panel at a
 * time. Nav buttons keep their panel key in Tag and go through CanLeaveOptions and then ShowPanel.
 * ShowPanel only allows the settings panel until InitializeState sets isInitialized. Changing
 * company saves it and tells each cached panel to reload. The sidebar buttons run the load and
 * posting workflows in progress dialogs. Trial, expiry and update banners are built on first need;
 * the update path downloads, hash-checks and launches an installer, then exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Allocation;
using App.Accounting;

namespace Ledger
{
    /// <summary>
    /// Owns the only references to the cached panels and the banners, so every reload, banner
    /// change and navigation step for the main window goes through this class.
    /// </summary>
    public class MainForm : Form
    {
        private const string AppTitle           = "TaldeTor";
        private const string DownloadPageUrl    = "https://www.taldetor.example/download";
        private const string InstallerUrl       = "https://downloads.taldetor.example/setup/TaldeTorSetup.exe";
        /// <summary>
        /// Key under LocalDatabase that stores the company name last applied by
        /// ApplySelectedProfile; LoadCompanies reads it to restore the selection, and
        /// OnCompanyChanged reads it to undo a change that was refused.
        /// </summary>
        private const string KeyLastCompany     = "LastCompany";
        /// <summary>
        /// Stores the date the expiry banner was dismissed, written in DayFormat. UpdateExpiryBar
        /// compares it as a string with today's date, so a dismissal only holds for the rest of
        /// that calendar day.
        /// </summary>
        private const string KeyExpirySnoozed   = "ExpiryBarSnoozedOn";
        private const string DayFormat          = "yyyy-MM-dd";
        private const string DisplayDateFormat  = "dd MMM yyyy";
        private const string FontFamilyName     = "Segoe UI";
        private const string SemiboldFontFamily = "Segoe UI Semibold";
        /// <summary>
        /// Returned by DescribeSetting for a blank value that KeyValueStore does not report as an
        /// empty override.
        /// </summary>
        private const string NotSetText         = "(not set)";

        // ── Panel keys ─────────────────────────────────────────────────────
        private const string PanelHome        = "home";
        /// <summary>
        /// Each key is used twice: as the Tag of its nav button and as the case-insensitive key in
        /// _panelCache. BuildPanel maps every key to one view type, and any unknown key gives an
        /// empty Panel.
        /// </summary>
        private const string PanelBudget      = "budget";
        private const string PanelEntries     = "entries";
        private const string PanelBills       = "bills";
        private const string PanelGroups      = "groups";
        private const string PanelSync        = "sync";
        private const string PanelScenarios   = "scenarios";
        private const string PanelLedgers     = "ledgers";
        private const string PanelRecords     = "records";
        /// <summary>
        /// PanelUsage is the only panel that InitializeState builds ahead of time, so a refresh can
        /// reach it before the user has opened it.
        /// </summary>
        private const string PanelUsage       = "ledger-usage";
        private const string PanelValuation   = "valuation";
        private const string PanelSettings    = "settings";
        private const string PanelLedgerMatch = "ledger-match";

        /// <summary>
        /// Static, so the form shares one client with a 100-second timeout made by
        /// ServiceEndpoints.CreateHttpClient. In this class it is used only to download the
        /// installer.
        /// </summary>
        private static readonly HttpClient _httpClient = ServiceEndpoints.CreateHttpClient(TimeSpan.FromSeconds(100));

        // ── Outer layout ───────────────────────────────────────────────────
        private readonly Panel contentPanel;        // content area (right of sidebar)
        /// <summary>
        /// Holds company names as plain strings. The selected string is what gets saved under
        /// KeyLastCompany and passed to the loading and posting workflows.
        /// </summary>
        private readonly ComboBox cbCompanies;      // company selector in the sidebar
        /// <summary>
        /// Each nav button's Paint handler compares itself with this field to decide whether to
        /// draw the highlight and accent bar. Change it only through SetActiveButton so that both
        /// buttons repaint.
        /// </summary>
        private Button activeButton;                // highlighted nav button
        /// <summary>
        /// Docked Top inside an AutoScroll panel, so its height is not automatic.
        /// UpdateWagesNavVisibility sets it to the total height of the visible children so the
        /// scroll range is correct.
        /// </summary>
        private Panel navInner;
        private Button homeButton;
        private Button scenarioButton;
        private Button valuationButton;

        // ── Panel cache ────────────────────────────────────────────────────
        private readonly Dictionary<string, Control> _panelCache = new(StringComparer.OrdinalIgnoreCase);

        // ── Connection label in sidebar status dot ─────────────────────────
        private Label   _lblConnText;
        /// <summary>
        /// Its BackColor serves as the status colour. LoadCompanies sets it to the accent colour on
        /// success or the danger colour on failure, and the Paint handler fills a circle with it.
        /// </summary>
        private Panel   _connDot;
        /// <summary>
        /// Gates ShowPanel: while false, every panel except settings shows the startup blocker
        /// instead. InitializeState sets it and ShowStatusPage clears it.
        /// </summary>
        private bool isInitialized = false;
        /// <summary>
        /// Trial banner, created on the first call to UpdateTrialBanner that finds an active trial
        /// and added to contentPanel; later calls only restyle and show or hide it.
        /// </summary>
        private Label lblLicenseBanner;
        /// <summary>
        /// Makes sure the trial dialog appears once per form instance, while the banner text is
        /// refreshed on every call.
        /// </summary>
        private bool _trialNoticeShown = false;
        /// <summary>
        /// Expiry banner, created on first need and added to the form itself rather than to
        /// contentPanel, docked at the top.
        /// </summary>
        private Panel _licBanner;
        private Label _lblLicBanner;
        private Panel _updateBanner;
        private Label _updateTextLabel;
        private Button _updateButton;
        /// <summary>
        /// Version passed to ShowUpdateBanner, kept so StartUpdateAsync can quote it in the
        /// download failure messages.
        /// </summary>
        private string _updateVersion;
        /// <summary>
        /// Built once by ShowStartupBlocker and reused. ShowPanel hides it, and ShowStatusPage
        /// disposes it and sets it to null so it is rebuilt later.
        /// </summary>
        private Panel _startupBlocker;
        private readonly ToolTip _tooltipCombo = new ToolTip();
        /// <summary>
        /// Key of the panel last shown, recorded after the wages redirect. CanLeaveOptions uses it
        /// to know whether the user is leaving settings, and UpdateWagesNavVisibility uses it to
        /// move off a hidden panel.
        /// </summary>
        private string _lastPanelName;
        /// <summary>
        /// Starts at -1 so the first size change always reaches AdjustCompanyBarHeight; after that,
        /// only a real width change does.
        /// </summary>
        private int _lastComboWidth = -1;

        /// <summary>
        /// Builds the whole layout, connects the event handlers and static hooks, loads the company
        /// list, and then asks for Home. Because isInitialized is still false at that point, the
        /// user sees the startup blocker until InitializeState runs.
        /// </summary>
        public MainForm()
        {
            FormStyler.ConfigureContainer(this);

            // ── Form setup ─────────────────────────────────────────────────
            Text              = AppTitle + " v" + AppVersion.ShortVersion;
            Width             = 1380;
            Height            = 880;
            StartPosition     = FormStartPosition.CenterScreen;
            Font              = FormStyler.BodyFont;
            BackColor         = FormStyler.GridBackground;
            DoubleBuffered    = true;
            // The form cannot be made smaller than 940 by 560, which keeps the 214-pixel sidebar
            // and a usable content area on screen.
            FormStyler.ClampFormWithMinimum(this, new Size(940, 560));

            // Loading the icon is best effort. A missing file is skipped, and any exception while
            // reading it is swallowed, so the default icon stays.
            try
            {
                string iconPath = Path.Combine(
                    Path.GetDirectoryName(Application.ExecutablePath) ?? "",
                    "Assets", "icon.ico");

                if (File.Exists(iconPath))
                    this.Icon = new Icon(iconPath);
            }
            catch { }

            // ── Left sidebar ───────────────────────────────────────────────
            var sidebar = new Panel
            {
                Dock      = DockStyle.Left,
                Width     = 214,
                BackColor = FormStyler.LightTextColor
            };
            FormStyler.EnableDoubleBuffering(sidebar);
            // These pens and the brush are created once for the sidebar's paint handlers, not on
            // every paint, and are released when the sidebar is disposed.
            var dividerPen   = new Pen(FormStyler.BorderColor);
            var separatorPen = new Pen(FormStyler.BorderColor);
            var sidebarBrush = new SolidBrush(FormStyler.ButtonColor);
            sidebar.Disposed += (_, _) =>
            {
                dividerPen.Dispose();
                separatorPen.Dispose();
                sidebarBrush.Dispose();
            };
            sidebar.Paint += (_, e) =>
            {
                // The divider is drawn at Width - 1 so it falls on the last pixel column inside
                // the client area, on the side that touches the content.
                e.Graphics.DrawLine(dividerPen,
                    sidebar.Width - 1, 0,
                    sidebar.Width - 1, sidebar.Height);
            };

            // Brand line at the bottom of the sidebar
            var sidebarLogoArea = new Panel
            {
                Dock      = DockStyle.Bottom,
                Height    = 40,
                BackColor = FormStyler.LightTextColor,
                Padding   = new Padding(16, 0, 16, 0)
            };
            sidebarLogoArea.Paint += (_, e) =>
            {
                using var sepPen = new Pen(FormStyler.BorderColor, 1f);
                e.Graphics.DrawLine(sepPen, 0, 0,
                    sidebarLogoArea.Width, 0);
            };

            var lblSidebarBrand = new Label
            {
                Dock      = DockStyle.Fill,
                Text      = "",
                BackColor = Color.Transparent,
                Padding = new Padding(0, 0, 12, 0)
            };
            // Draws two strings side by side, aligned right, instead of using Label.Text. Both
            // widths are measured and added, then the start is placed that far left of the right
            // padding. For example, a 182-wide label with strings 30 and 60 wide gives startX =
            // 182 - 90 - 12 = 80.
            lblSidebarBrand.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                string trial = "ltr.";
                string suffix = AppTitle;

                using var fontReg = new Font(FontFamilyName, 8f, FontStyle.Regular);
                using var fontBold = new Font(FontFamilyName, 8.5f, FontStyle.Bold);

                using var brushNormal = new SolidBrush(FormStyler.DisabledTextColor);
                using var brushAccent = new SolidBrush(FormStyler.ButtonColor);

                var szTrial  = g.MeasureString(trial,  fontReg);
                var szSuffix = g.MeasureString(suffix, fontBold);

                float totalW = szTrial.Width + szSuffix.Width;
                float startX = lblSidebarBrand.Width - totalW - lblSidebarBrand.Padding.Right;

                // Both strings use the first string's height for vertical centring, so they share
                // one top edge even though their font sizes differ.
                float y = (lblSidebarBrand.Height - szTrial.Height) / 2f;

                g.DrawString(trial, fontReg, brushNormal, startX, y);
                g.DrawString(suffix, fontBold, brushAccent, startX + szTrial.Width, y);
            };

            sidebarLogoArea.Controls.Add(lblSidebarBrand);

            // Connection status
            var connPanel = new Panel
            {
                Dock      = DockStyle.Bottom,
                Height    = 40,
                BackColor = FormStyler.LightTextColor,
                Padding   = new Padding(18, 0, 16, 0)
            };
            connPanel.Paint += (_, e) =>
            {
                using var sepPen = new Pen(FormStyler.BorderColor, 1f);
                e.Graphics.DrawLine(sepPen, 0, 0, connPanel.Width, 0);
            };
            _connDot = new Panel { Width = 8, Height = 8, BackColor = FormStyler.DangerColor, Dock = DockStyle.Left, Margin = new Padding(0, 18, 10, 18) };
            // The dot is an 8 by 8 panel painted as a filled circle in its own BackColor, so
            // changing BackColor changes the status colour.
            _connDot.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using var b = new SolidBrush(((Panel)s).BackColor);
                e.Graphics.FillEllipse(b, 0, 0, 8, 8);
            };
            // Repaint the dot when the status colour changes
            _connDot.BackColorChanged += (_, _) => _connDot.Invalidate();
            _lblConnText = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = FormStyler.DangerColor,
                Font = FormStyler.CaptionFont,
                Text = "No active company"
            };
            connPanel.Controls.Add(_lblConnText);
            // Docking is laid out in reverse order of addition, so the dot, added last, takes the
            // left edge first and the label fills the rest.
            connPanel.Controls.Add(_connDot);

            sidebar.Controls.Add(sidebarLogoArea);
            // By the same rule, connPanel, added after the logo strip, takes the bottom edge, and
            // the brand strip sits just above it.
            sidebar.Controls.Add(connPanel);

            // Nav buttons container
            var navScroll = new Panel
            {
                Dock       = DockStyle.Fill,
                AutoScroll = true,
                BackColor  = FormStyler.LightTextColor
            };
            FormStyler.EnableDoubleBuffering(navScroll);

            navInner = new Panel
            {
                Dock      = DockStyle.Top,
                BackColor = FormStyler.LightTextColor
            };

            // Docked to the top: the last button added appears first.
            navInner.Controls.Add(MakeNavSeparator());
            navInner.Controls.Add(CreateNavButton("Settings", PanelSettings));
            navInner.Controls.Add(valuationButton = CreateNavButton("Valuation", PanelValuation));
            navInner.Controls.Add(scenarioButton = CreateNavButton("Scenarios", PanelScenarios));
            navInner.Controls.Add(CreateNavButton("Ledger Usage", PanelUsage));
            navInner.Controls.Add(CreateNavButton("Records", PanelRecords));
            navInner.Controls.Add(MakeNavSeparator());
            navInner.Controls.Add(CreateNavButton("Ledgers", PanelLedgers));
            // The Sync button is added only when PlatformInfo.AlwaysTrue() returns true. It is the
            // only button created with the badge and bold flags set.
            if (PlatformInfo.AlwaysTrue())
            {
                navInner.Controls.Add(CreateNavButton("Sync", PanelSync, true, true));
            }
            navInner.Controls.Add(CreateNavButton("Groups", PanelGroups));
            navInner.Controls.Add(CreateNavButton("Ledger Match", PanelLedgerMatch));
            navInner.Controls.Add(CreateNavButton("Bill Allocation", PanelBills));
            navInner.Controls.Add(CreateNavButton("Entries", PanelEntries));
            navInner.Controls.Add(CreateNavButton("Budget", PanelBudget));
            navInner.Controls.Add(homeButton = CreateNavButton("Home", PanelHome));
            // Runs only after every button exists and navInner is assigned, because it hides
            // buttons and adds up their heights. _lastPanelName is still null here, so it cannot
            // navigate.
            UpdateWagesNavVisibility();
            // A static event holds a reference to this form. OnFormClosed removes the handler so a
            // closed form no longer receives wage changes.
            WageSettings.WagesChanged += OnWagesChanged;
            FormClosed += OnFormClosed;
            navScroll.Controls.Add(navInner);
            sidebar.Controls.Add(navScroll);

            // Action buttons
            var footerPanel = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 86,
                BackColor = FormStyler.StoneColor,
                Padding   = new Padding(16, 8, 16, 8)
            };
            // Draws one line at the top and one at the bottom of the footer, using the shared pen
            // created with the sidebar.
            footerPanel.Paint += (_, e) =>
            {
                e.Graphics.DrawLine(separatorPen, 0, 0, footerPanel.Width, 0);
                e.Graphics.DrawLine(separatorPen, 0, footerPanel.Height - 1,
                    footerPanel.Width, footerPanel.Height - 1);
            };

            var btnPrimary = new Button
            {
                Text      = "Post to Tally",
                Dock      = DockStyle.Top,
                Height    = 36,
                FlatStyle = FlatStyle.Flat,
                BackColor = FormStyler.ButtonColor,
                ForeColor = FormStyler.ButtonTextColor,
                Font      = new Font(SemiboldFontFamily, 10f),
                Cursor    = Cursors.Hand
            };
            btnPrimary.FlatAppearance.BorderSize = 0;
            FormStyler.ApplyRoundedButton(btnPrimary, 6);
            btnPrimary.Click      += OnPrimaryClick;
            // Hover only swaps BackColor, and MouseLeave puts back the base colour. Any other code
            // that changes the button's colour would be overwritten on the next mouse leave.
            btnPrimary.MouseEnter += (_, _) => btnPrimary.BackColor = FormStyler.ButtonHoverColor;
            btnPrimary.MouseLeave += (_, _) => btnPrimary.BackColor = FormStyler.ButtonColor;

            var btnSecondary = new Button
            {
                Text      = "Load Company Data",
                Dock      = DockStyle.Bottom,
                Height    = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = FormStyler.LightTextColor,
                ForeColor = FormStyler.SubtextColor,
                Font      = FormStyler.ButtonFont,
                Cursor    = Cursors.Hand
            };
            btnSecondary.FlatAppearance.BorderColor = FormStyler.BorderColor;
            btnSecondary.Tag = "load";
            FormStyler.ApplyRoundedButton(btnSecondary, 6);
            btnSecondary.Click      += OnSecondaryClick;
            btnSecondary.MouseEnter += (_, _) =>
            {
                btnSecondary.BackColor = FormStyler.ShadowTint;
                btnSecondary.ForeColor = FormStyler.TextColor;
            };
            btnSecondary.MouseLeave += (_, _) =>
            {
                btnSecondary.BackColor = FormStyler.LightTextColor;
                btnSecondary.ForeColor = FormStyler.SubtextColor;
            };

            footerPanel.Controls.Add(btnSecondary);
            // The footer is 86 high with 8 pixels of padding above and below, leaving 70. The
            // 36-pixel primary button docks at the top and the 30-pixel secondary at the bottom,
            // so there is a 4-pixel gap between them.
            footerPanel.Controls.Add(btnPrimary);
            sidebar.Controls.Add(footerPanel);

            // Company selector
            var companyBar = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 66,
                BackColor = FormStyler.StoneColor,
                Padding   = new Padding(16, 8, 16, 8)
            };
            companyBar.Paint += (_, e) =>
            {
                e.Graphics.DrawLine(separatorPen, 0, companyBar.Height - 1,
                    companyBar.Width, companyBar.Height - 1);
            };

            var lblActiveLabel = new Label
            {
                Text      = "Active Company",
                Dock      = DockStyle.Top,
                Height    = 20,
                ForeColor = FormStyler.DisabledTextColor,
                Font      = FormStyler.OverlineFont,
                BackColor = Color.Transparent
            };

            // With OwnerDrawVariable, OnCboMeasureItem sets the height of each list item, and
            // cbCompanies_DrawItem paints both the list and the closed edit area.
            cbCompanies = new ComboBox
            {
                Dock          = DockStyle.Bottom,
                Height        = 28,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font          = FormStyler.BodyFont,
                FlatStyle     = FlatStyle.Flat,
                BackColor     = FormStyler.WhiteColor,
                ForeColor     = FormStyler.TextColor,
                DrawMode      = DrawMode.OwnerDrawVariable
            };
            // The starting height of the edit area is the font height plus 8.
            // AdjustCompanyBarHeight may raise it to two lines when the selected name is too wide.
            cbCompanies.ItemHeight = CalcComboItemHeight();
            cbCompanies.MeasureItem  += OnCboMeasureItem;
            cbCompanies.DrawItem     += cbCompanies_DrawItem;
            // Two SelectedIndexChanged handlers run in the order they were added: this one updates
            // the tooltip and bar height, and OnCompanyChanged below checks with the settings
            // panel and then applies the company.
            cbCompanies.SelectedIndexChanged += cbCompanies_SelectedIndexChanged;
            cbCompanies.SizeChanged += OnCbCompanySizeChanged;

            // AdjustCompanyBarHeight returns early until a handle exists, so the form runs it once
            // when the handle is created to size the bar for the selection chosen in the
            // constructor.
            HandleCreated += OnFormHandleCreated;
            cbCompanies.SelectedIndexChanged += OnCompanyChanged;

            companyBar.Controls.Add(cbCompanies);
            companyBar.Controls.Add(lblActiveLabel);
            sidebar.Controls.Add(companyBar);

            // Logo and version
            var sidebarTopPanel = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 76,
                BackColor = Color.Transparent,
                Padding   = new Padding(20, 0, 20, 0)
            };
            var versionBgBrush = new SolidBrush(FormStyler.LightTextColor);
            var versionSepPen = new Pen(FormStyler.BorderColor);
            sidebarTopPanel.Disposed += (_, _) => { versionBgBrush.Dispose(); versionSepPen.Dispose(); };

            var lblVersion = new Label
            {
                Text      = "V: " + AppVersion.ShortVersion,
                Font      = new Font(FontFamilyName, 8f),
                ForeColor = FormStyler.DisabledTextColor,
                BackColor = Color.Transparent,
                Dock      = DockStyle.Bottom,
                Height    = 18,
                Padding   = new Padding(10, 0, 0, 0)
            };

            sidebarTopPanel.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.FillRectangle(versionBgBrush, 0, 0, sidebarTopPanel.Width, sidebarTopPanel.Height);
                g.DrawLine(versionSepPen, 0, sidebarTopPanel.Height - 1, sidebarTopPanel.Width, sidebarTopPanel.Height - 1);

                // The logo height comes from the heading font's size: points times DpiY over 72
                // gives pixels, which is then scaled by 0.667 / 0.7544. For a 12 pt font at 96 DPI
                // that is 16 × 0.884, about 14.1 pixels.
                float logoH = FormStyler.HeadingFont.SizeInPoints * g.DpiY / 72f * 0.667f / 0.7544f;
                // Centres the logo vertically in the space above the version label rather than in
                // the whole panel.
                float topY = (lblVersion.Top - logoH) / 2f;

                LogoPainter.DrawLogo(g, sidebarTopPanel.Padding.Left, topY, logoH, FormStyler.TextColor, FormStyler.ButtonColor);
            };

            sidebarTopPanel.Controls.Add(lblVersion);
            sidebar.Controls.Add(sidebarTopPanel);
            // Moving the Fill-docked nav list to index 0 makes it dock last, so it takes whatever
            // space the top and bottom strips leave.
            sidebar.Controls.SetChildIndex(navScroll, 0);

            // --- Content Panel (Utama) ---
            contentPanel = new Panel
            {
                Dock      = DockStyle.Fill,
                Padding   = new Padding(0),
                BackColor = FormStyler.GridBackground
            };

            // --- Assemble Layout ---
            Controls.Add(contentPanel);
            // The sidebar is added after the content panel, so it docks to the left first and the
            // content panel fills the rest.
            Controls.Add(sidebar);

            // These static hooks let the data loader and the feed importer ask this form for
            // choices. Both callbacks marshal onto the UI thread with Invoke and block until the
            // dialog closes.
            DataLoader.SymbolPicker = PickPair;
            Allocation.FeedImporter.NameResolver = PickTriple;
            FormClosing += OnFormClosing;

            LoadCompanies();
            ShowPanel(PanelHome);
        }

        /// <summary>
        /// The text gets a two-space prefix, and the Paint handler draws the whole button, covering
        /// the default flat drawing. The Click handler asks CanLeaveOptions first, so a settings
        /// panel with unsaved changes can stop the move.
        /// </summary>
        private Button CreateNavButton(string text, string panelName, bool showBadge = false, bool bold = false)
        {
            var btn = new Button
            {
                Text      = "  " + text,
                Tag       = panelName,   // panel name kept in Tag
                Dock      = DockStyle.Top,
                Height    = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = FormStyler.LightTextColor,
                ForeColor = FormStyler.CaptionColor,
                Font      = FormStyler.LabelFont,
                TextAlign = ContentAlignment.MiddleLeft,
                Cursor    = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize             = 0;
            btn.FlatAppearance.MouseOverBackColor     = FormStyler.ShadowTint;
            btn.Paint += (s, e) => {
                var b = (Button)s!;
                bool isActive = (b == activeButton);

                var g = e.Graphics;
                using var bg = new SolidBrush(isActive ? FormStyler.ShadowTint : FormStyler.LightTextColor);
                g.FillRectangle(bg, b.ClientRectangle);

                if (isActive)
                {
                    var max = new Size(int.MaxValue, int.MaxValue);
                    // The indent is the width of the padded text minus the width of the trimmed
                    // text, which is the gap the two spaces make. An indent of 12 puts the accent
                    // bar at (12 - 3) / 2 = 4; a very small indent is held at x = 2.
                    int indent = TextRenderer.MeasureText(g, b.Text, b.Font, max, TextFormatFlags.NoPadding).Width
                               - TextRenderer.MeasureText(g, b.Text.TrimStart(), b.Font, max, TextFormatFlags.NoPadding).Width;
                    int barX = Math.Max(2, (indent - 3) / 2);
                    using var accentBrush = new SolidBrush(FormStyler.BrandColor);
                    g.FillRectangle(accentBrush, barX, 6, 3, b.Height - 12);
                }

                // A fresh Font is made and disposed on each paint. Bold buttons always use
                // PrimaryColor for their text, whether active or not; other buttons switch between
                // ink and caption colour.
                using var font = bold ? new Font(b.Font, FontStyle.Bold) : new Font(b.Font, b.Font.Style);
                var textColor = bold ? FormStyler.PrimaryColor : (isActive ? FormStyler.InkColor : FormStyler.CaptionColor);
                TextRenderer.DrawText(g, b.Text, font, b.ClientRectangle, textColor, TextFormatFlags.VerticalCenter);

                if (showBadge)
                {
                    const string badgeText = "NEW";
                    var textSize = TextRenderer.MeasureText(g, b.Text, font);
                    using var badgeFont = new Font(FontFamilyName, 7f, FontStyle.Bold);
                    var badgeSize = TextRenderer.MeasureText(g, badgeText, badgeFont);
                    int padX = 6;
                    int padY = 3;
                    // The badge starts 4 pixels after the measured button text and is centred
                    // vertically. It is padded 6 pixels across and 3 down, so a 20 by 12 badge
                    // text gives a 32 by 18 pill.
                    var badgeRect = new Rectangle(
                        textSize.Width + 4,
                        (b.Height - (badgeSize.Height + padY * 2)) / 2,
                        badgeSize.Width + padX * 2,
                        badgeSize.Height + padY * 2);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var badgeBrush = new SolidBrush(FormStyler.WarningColor))
                    using (var path = FormStyler.CreateRoundedPath(badgeRect, 6))
                    {
                        g.FillPath(badgeBrush, path);
                    }
                    TextRenderer.DrawText(g, badgeText, badgeFont, badgeRect, FormStyler.ButtonTextColor,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            };

            btn.Click += (_, _) =>
            {
                // When the move is refused, neither the highlight nor the panel changes, so the
                // button that was active stays active.
                if (!CanLeaveOptions(panelName)) return;
                SetActiveButton(btn);
                ShowPanel(panelName);
            };

            return btn;
        }

        private Panel MakeNavSeparator()
        {
            var sep = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = FormStyler.SandColor };
            return sep;
        }

        /// <summary>
        /// The previous button is invalidated before the field changes and the new one after, so
        /// the old one repaints without the accent bar and the new one with it. btn must not be
        /// null.
        /// </summary>
        private void SetActiveButton(Button btn)
        {
            activeButton?.Invalidate();
            activeButton = btn;
            activeButton.Invalidate();
        }

        /// <summary>
        /// Shows or hides the Scenarios and Valuation buttons according to WageSettings, then sets
        /// navInner's height by hand. If one of those panels is currently shown while wages are
        /// off, it moves to Home.
        /// </summary>
        private void UpdateWagesNavVisibility()
        {
            if (navInner == null) return;

            bool wagesEnabled = WageSettings.IsWagesEnabled(null);
            scenarioButton.Visible  = wagesEnabled;
            valuationButton.Visible = wagesEnabled;

            int height = 0;
            // Adds up heights from the wages flag rather than from ctrl.Visible, because Visible
            // reads false for every child while the form is not shown yet. With 13 buttons of 32
            // and two 1-pixel separators the total is 418 + 8 = 426; without the two wage buttons
            // it is 362.
            foreach (Control ctrl in navInner.Controls)
            {
                if (wagesEnabled || (ctrl != scenarioButton && ctrl != valuationButton))
                    height += ctrl.Height;
            }
            navInner.Height = height + 8;

            if (!wagesEnabled && (_lastPanelName == PanelScenarios || _lastPanelName == PanelValuation))
            {
                SetActiveButton(homeButton);
                ShowPanel(PanelHome);
            }
        }

        /// <summary>
        /// The wages event may fire on another thread, so the update is posted to the UI thread
        /// with BeginInvoke. Nothing is done once the form is disposed.
        /// </summary>
        private void OnWagesChanged()
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(UpdateWagesNavVisibility));
                return;
            }
            UpdateWagesNavVisibility();
        }

        /// <summary>
        /// Until isInitialized is set, only settings can open, so setup can still be completed. A
        /// request for a wage panel while wages are off falls back to Home, and that fallback key
        /// is what gets recorded.
        /// </summary>
        private void ShowPanel(string panelName)
        {
            if (!isInitialized && panelName != PanelSettings)
            {
                ShowStartupBlocker();
                return;
            }

            _startupBlocker?.Hide();

            if ((panelName == PanelScenarios || panelName == PanelValuation) && !WageSettings.IsWagesEnabled(null))
                panelName = PanelHome;

            _lastPanelName = panelName;

            if (!_panelCache.TryGetValue(panelName, out var panel))
            {
                panel = BuildPanel(panelName);
                _panelCache[panelName] = panel;
            }

            // Controls.Clear removes the controls without disposing them, so the cached panel and
            // the blocker can be added again later.
            contentPanel.Controls.Clear();
            panel.Dock = DockStyle.Fill;
            contentPanel.Controls.Add(panel);

            // These three view types refresh each time they are shown. All other panels keep their
            // content until ApplySelectedProfile or RefreshPages tells them to reload.
            if (panel is LedgerUsageView usageView) usageView.RefreshData();
            if (panel is BudgetPlanner planner) planner.RecalculateDirtyRows();
            if (panel is SummaryView summaryView) summaryView.RebuildContent();
        }

        /// <summary>
        /// Builds the blocker once, then puts it into the content area. Its Resize handler keeps
        /// the message centred, 20 pixels above the middle; for an 800 by 600 area and a 300 by 100
        /// message that gives left 250 and top 230.
        /// </summary>
        private void ShowStartupBlocker()
        {
            if (_startupBlocker == null)
            {
                _startupBlocker = new Panel { Dock = DockStyle.Fill, BackColor = FormStyler.GridBackground };

                var lblIcon = new Label { Text = "⚠", Font = new Font(FontFamilyName, 32f), ForeColor = FormStyler.SubtextColor, AutoSize = true, Location = new Point(0, 0) };
                var lblTitle = new Label { Text = "Setup not finished", Font = new Font(SemiboldFontFamily, 14f), ForeColor = FormStyler.TextColor, AutoSize = true, Location = new Point(0, 0) };
                var lblHint = new Label { Text = "Complete the settings to start using the utility.", Font = FormStyler.BodyFont, ForeColor = FormStyler.SubtextColor, AutoSize = true, Location = new Point(0, 0) };

                var messageLayout = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.TopDown,
                    AutoSize      = true,
                    WrapContents  = false,
                    BackColor     = Color.Transparent,
                    Padding       = new Padding(0)
                };
                messageLayout.Controls.Add(lblIcon);
                messageLayout.Controls.Add(lblTitle);
                messageLayout.Controls.Add(lblHint);
                _startupBlocker.Controls.Add(messageLayout);
                _startupBlocker.Resize += (_, _) =>
                {
                    messageLayout.Left = (_startupBlocker.Width - messageLayout.Width) / 2;
                    messageLayout.Top  = (_startupBlocker.Height - messageLayout.Height) / 2 - 20;
                };
            }

            contentPanel.Controls.Clear();
            _startupBlocker.Dock = DockStyle.Fill;
            contentPanel.Controls.Add(_startupBlocker);
            _startupBlocker.Show();
            _startupBlocker.PerformLayout();

            // The centring is repeated here because Resize does not fire if the blocker already
            // has the size it is docked to. Controls[0] is the message layout added when it was
            // built.
            if (_startupBlocker.Controls.Count > 0)
            {
                var layout = _startupBlocker.Controls[0];
                layout.Left = (_startupBlocker.Width - layout.Width) / 2;
                layout.Top  = (_startupBlocker.Height - layout.Height) / 2 - 20;
            }
        }

        /// <summary>
        /// Any exception from the licence lookup or the UI is swallowed, leaving the banner as it
        /// was. With no active trial the banner is hidden, and it is created only once a trial is
        /// active.
        /// </summary>
        public void UpdateTrialBanner()
        {
            try
            {
                var trial = LicenseInfo.GetTrialStatus();
                if (!trial.IsActive)
                {
                    if (lblLicenseBanner != null)
                        lblLicenseBanner.Visible = false;
                    return;
                }

                if (lblLicenseBanner == null)
                {
                    lblLicenseBanner = new Label
                    {
                        Dock      = DockStyle.Top,
                        Height    = 34,
                        TextAlign = ContentAlignment.MiddleLeft,
                        Padding   = new Padding(16, 0, 16, 0),
                        Font      = FormStyler.CaptionFont,
                        BackColor = FormStyler.WarningTint,
                        ForeColor = FormStyler.WarningColor
                    };
                    contentPanel.Controls.Add(lblLicenseBanner);
                    lblLicenseBanner.BringToFront();
                }

                // "Urgent" means one day or less is left: 20 hours remaining gives the danger
                // colours, 2 days gives the warning colours.
                bool urgent = trial.Remaining <= TimeSpan.FromDays(1);
                lblLicenseBanner.BackColor = urgent ? FormStyler.DangerTint : FormStyler.WarningTint;
                lblLicenseBanner.ForeColor = urgent ? FormStyler.DangerColor : FormStyler.WarningColor;
                lblLicenseBanner.Text =
                    $"Trial version: {LicenseInfo.FormatDuration(trial.Used)} used · {AppTitle} · " +
                    $"{LicenseInfo.FormatDuration(trial.Remaining)} remaining. Activate a licence to keep using it.";
                lblLicenseBanner.Visible = true;
                lblLicenseBanner.BringToFront();

                if (!_trialNoticeShown)
                {
                    _trialNoticeShown = true;
                    string used = LicenseInfo.FormatDuration(trial.Used);
                    string remaining = LicenseInfo.FormatDuration(trial.Remaining);
                    // The end time shown in the dialog is worked out as now plus the remaining
                    // time, so it is only as exact as trial.Remaining.
                    string endsAt = DateTime.Now.Add(trial.Remaining).ToString("dd MMM yyyy HH:mm");
                    FormStyler.ShowMessageDialog("Trial version",
                        "You have used the trial for " + used + ".\n" + remaining + " remaining, until " + endsAt +
                        ".\n\nActivate a licence to keep using the utility.", false, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows the banner only when an expiry date exists, it is 30 days or fewer away (past
        /// dates included), and it was not dismissed today. A missing date gives int.MaxValue so
        /// the 30-day test hides the banner. Exceptions are swallowed.
        /// </summary>
        public void UpdateExpiryBar()
        {
            try
            {
                DateTime? expiry = LicenseInfo.GetExpiryDate();
                int daysLeft = expiry.HasValue ? (expiry.Value - DateTime.Today).Days : int.MaxValue;
                bool snoozedToday = LocalDatabase.ReadValue(KeyExpirySnoozed) == DateTime.Today.ToString(DayFormat);

                if (!expiry.HasValue || daysLeft > 30 || snoozedToday)
                {
                    if (_licBanner != null)
                        _licBanner.Visible = false;
                    return;
                }

                if (_licBanner == null)
                {
                    _licBanner = new Panel
                    {
                        Dock      = DockStyle.Top,
                        Height    = 42,
                        BackColor = FormStyler.WarningTint,
                        Padding   = new Padding(16, 5, 10, 5)
                    };

                    _lblLicBanner = new Label
                    {
                        Dock      = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleLeft,
                        ForeColor = FormStyler.WarningDarkColor,
                        Font      = FormStyler.CaptionFont,
                        AutoSize  = false
                    };

                    var btnRenew = new Button
                    {
                        Text      = "Renew",
                        Dock      = DockStyle.Right,
                        Width     = 96,
                        FlatStyle = FlatStyle.Flat,
                        BackColor = FormStyler.WarningColor,
                        ForeColor = Color.White,
                        Font      = FormStyler.ButtonFont,
                        Cursor    = Cursors.Hand
                    };
                    btnRenew.FlatAppearance.BorderSize = 0;
                    btnRenew.Click += OnRenewClick;

                    var btnClose = new Button
                    {
                        Text      = "✕",
                        Dock      = DockStyle.Right,
                        Width     = 34,
                        FlatStyle = FlatStyle.Flat,
                        BackColor = FormStyler.WarningTint,
                        ForeColor = FormStyler.DisabledTextColor,
                        Font      = new Font(FontFamilyName, 9f),
                        Cursor    = Cursors.Hand
                    };
                    btnClose.FlatAppearance.BorderSize = 0;
                    btnClose.Click += OnExpirySnoozeClick;

                    _licBanner.Controls.Add(_lblLicBanner);
                    _licBanner.Controls.Add(btnRenew);
                    _licBanner.Controls.Add(btnClose);
                    Controls.Add(_licBanner);
                }

                // A negative day count gives the expired message. Otherwise the count is used with
                // a plural s: 10 gives "10 days", 1 gives "1 day", and 0 gives "0 days".
                _lblLicBanner.Text = daysLeft < 0
                    ? $"Your licence expired on {expiry:dd MMM yyyy}. Renew it to keep using all features."
                    : $"Your licence expires in {daysLeft} day{(daysLeft == 1 ? "" : "s")} ({expiry:dd MMM yyyy}). Renew now to avoid interruption.";
                _licBanner.Visible = true;
            }
            catch { }
        }

        /// <summary>
        /// The trial and expiry banners are refreshed on every call. Only the first call unlocks
        /// ShowPanel, moves from the blocker to Home and prebuilds the usage panel; later calls
        /// stop after the banners.
        /// </summary>
        public void InitializeState()
        {
            UpdateTrialBanner();
            UpdateExpiryBar();
            if (isInitialized) return;

            isInitialized = true;
            ShowPanel(PanelHome);
            if (!_panelCache.ContainsKey(PanelUsage))
                _panelCache[PanelUsage] = BuildPanel(PanelUsage);
        }

        // ══════════════════════════════════════════════════════════════════
        // UPDATE BANNER
        // ══════════════════════════════════════════════════════════════════

        public void ShowUpdateBanner(string newVersion)
        {
            // Only the first call builds a banner. While one exists, later versions are ignored,
            // even if it has been hidden with its close button.
            if (_updateBanner != null) return;

            _updateVersion = newVersion;
            // The scale is DeviceDpi / 96 but never below 1. At 144 DPI it is 1.5, so the banner
            // is round(44 × 1.5) = 66 pixels high.
            var banner = BuildUpdateBanner(newVersion, LicenseInfo.GetCurrentVersion(), Math.Max(1f, DeviceDpi / 96f),
                out var label, out var btnUpdate, out var btnClose);
            btnUpdate.Click += OnUpdateNowClick;
            btnClose.Click  += OnUpdateBannerClose;
            Controls.Add(banner);
            _updateBanner    = banner;
            _updateTextLabel = label;
            _updateButton    = btnUpdate;
        }

        /// <summary>
        /// Static so the same banner can be built without a MainForm. The label and buttons are
        /// returned through out parameters so the caller attaches its own click handlers.
        /// </summary>
        internal static Panel BuildUpdateBanner(string newVersion, string currentVersion, float scale,
            out Label label, out Button btnUpdate, out Button btnClose)
        {
            var banner = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = (int)Math.Round(44f * scale),
                BackColor = FormStyler.SandColor,
                Padding   = new Padding((int)(16f * scale), (int)(6f * scale), (int)(10f * scale), (int)(6f * scale))
            };
            banner.Paint += (_, e) =>
            {
                using var pen = new Pen(FormStyler.ButtonColor, 2f);
                e.Graphics.DrawLine(pen, 0, 0, banner.Width, 0);
            };

            // UseMnemonic is off so an ampersand in a version string is shown as written and not
            // treated as an access key.
            label = new Label
            {
                Text        = $"Version {newVersion} is available. You are using {currentVersion}.",
                Dock        = DockStyle.Fill,
                TextAlign   = ContentAlignment.MiddleLeft,
                ForeColor   = FormStyler.TextColor,
                Font        = FormStyler.BodyFont,
                AutoSize    = false,
                UseMnemonic = false
            };

            btnUpdate = new Button
            {
                Text      = "Update now",
                Dock      = DockStyle.Right,
                Width     = 120,
                FlatStyle = FlatStyle.Flat,
                ForeColor = FormStyler.ButtonTextColor,
                BackColor = FormStyler.ButtonColor,
                Font      = FormStyler.ButtonFont,
                Cursor    = Cursors.Hand
            };
            btnUpdate.FlatAppearance.BorderSize = 0;

            btnClose = new Button
            {
                Text      = "✕",
                Dock      = DockStyle.Right,
                Width     = 34,
                FlatStyle = FlatStyle.Flat,
                ForeColor = FormStyler.DisabledTextColor,
                BackColor = FormStyler.SandColor,
                Font      = new Font(FontFamilyName, 9f),
                Cursor    = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;

            banner.Controls.Add(label);
            banner.Controls.Add(btnUpdate);
            // The close button is added last, so it docks to the far right, with the update button
            // just to its left and the label filling the rest.
            banner.Controls.Add(btnClose);
            FormStyler.ScaleForDpi(banner);
            return banner;
        }

        /// <summary>
        /// Does nothing while the form is hidden, disposed, or while any other form is visible, so
        /// the prompt never appears on top of another dialog. Declining calls
        /// UpdateChecker.SnoozePrompt for that version.
        /// </summary>
        public void ShowAlert(string newVersion, string[] notes)
        {
            if (IsDisposed || !Visible) return;

            foreach (Form form in Application.OpenForms)
            {
                if (form != this && form.Visible) return;
            }

            string currentVersion = LicenseInfo.GetCurrentVersion();
            if (ConfirmListDialog.ShowConfirmList(this, newVersion, currentVersion, notes))
            {
                // The task is not awaited. StartUpdateAsync only proceeds if ShowUpdateBanner has
                // already created the banner and its button is enabled.
                _ = StartUpdateAsync();
                return;
            }
            UpdateChecker.SnoozePrompt(newVersion);
        }

        /// <summary>
        /// Turning off the button makes a second click or prompt return early while a download is
        /// running. The button is turned back on only if the download returns, which happens on
        /// failure; on success the application exits.
        /// </summary>
        private async Task StartUpdateAsync()
        {
            if (_updateBanner == null || !_updateButton.Enabled) return;

            _updateBanner.Visible = true;
            _updateButton.Enabled = false;
            _updateButton.Text = "Updating…";
            _updateTextLabel.Text = "Preparing the download…";

            await DownloadAndInstallAsync(_updateVersion, _updateTextLabel, _updateBanner);

            if (!IsDisposed)
            {
                _updateButton.Enabled = true;
                _updateButton.Text = "Update now";
            }
        }

        /// <summary>
        /// Needs an expected installer hash before it downloads anything. It downloads into a new
        /// temporary folder, hashes the whole file with SHA-256, starts the installer and exits.
        /// Every failure leads to a message and the folder being deleted.
        /// </summary>
        private async Task DownloadAndInstallAsync(string newVersion, Label statusLabel, Panel banner)
        {
            string expectedHash = LicenseInfo.GetInstallerHash();
            if (expectedHash == null)
            {
                Invoke(new Action(() =>
                {
                    statusLabel.Text = "Update unavailable";
                    MessageBox.Show("The update cannot be verified right now." +
                        $"\n\nPlease download version {newVersion} manually from {DownloadPageUrl}.",
                        "Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
                return;
            }

            // A new GUID folder keeps downloads apart, so the FileMode.CreateNew below does not
            // run into a file left from an earlier attempt.
            string tempDir = Path.Combine(Path.GetTempPath(), "TaldeTorUpdate_" + Guid.NewGuid().ToString("N"));
            string installerPath = Path.Combine(tempDir, "TaldeTorSetup.exe");
            bool launched = false;

            try
            {
                try
                {
                    Directory.CreateDirectory(tempDir);

                    using (var response = await _httpClient.GetAsync(InstallerUrl, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();
                        long? totalBytes = response.Content.Headers.ContentLength;

                        using (var source = await response.Content.ReadAsStreamAsync())
                        using (var target = new FileStream(installerPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            var buffer = new byte[81920];
                            long bytesRead = 0L;
                            int read;
                            // Copies in 80 KB chunks. Progress is shown only when the server sent
                            // a Content-Length. For example, 52,428,800 of 104,857,600 bytes gives
                            // 50% and 50 MB, both rounded down.
                            while ((read = await source.ReadAsync(buffer)) > 0)
                            {
                                await target.WriteAsync(buffer.AsMemory(0, read));
                                bytesRead += read;
                                if (totalBytes.HasValue)
                                {
                                    int percent = (int)(bytesRead * 100L / totalBytes.Value);
                                    long megabytes = bytesRead / 1024L / 1024L;
                                    Invoke(new Action(() => statusLabel.Text = $"Downloading… {percent}% ({megabytes:0} MB)"));
                                }
                            }
                        }
                    }

                    Invoke(new Action(() => statusLabel.Text = "Verifying the download…"));

                    // The hash is computed only after the write stream is closed, so it covers the
                    // complete file on disk. FixedTimeEquals also returns false when the lengths
                    // differ.
                    using (var installer = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        byte[] actualHash = SHA256.HashData(installer);
                        // An expected hash that is not valid hex makes FromHexString throw, which
                        // the catch below reports as a failed update.
                        byte[] expected = Convert.FromHexString(expectedHash);
                        if (!CryptographicOperations.FixedTimeEquals(actualHash, expected))
                        {
                            ServiceGateway.LogError("Update checksum mismatch",
                                new Exception("Expected " + expectedHash + ", got " + Convert.ToHexString(actualHash).ToLowerInvariant()));
                            Invoke(new Action(() =>
                            {
                                statusLabel.Text = "Update rejected";
                                MessageBox.Show("The downloaded file did not pass verification and was discarded.",
                                    "Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }));
                            return;
                        }

                        Invoke(new Action(() => statusLabel.Text = "Starting the installer…"));
                        await Task.Delay(500);
                        // launched is set only after Process.Start returns, so a failed launch
                        // still deletes the folder, while a successful one leaves the installer
                        // file in place for the running installer.
                        Process.Start(new ProcessStartInfo { FileName = installerPath, UseShellExecute = true });
                        launched = true;
                    }

                    // Called after the read stream is disposed, so the application no longer holds
                    // the installer file when it exits.
                    Application.Exit();
                }
                catch (Exception ex)
                {
                    Invoke(new Action(() =>
                    {
                        statusLabel.Text = "Update failed";
                        MessageBox.Show($"The update could not be downloaded: {ex.Message}\n" +
                            $"Please download it from {DownloadPageUrl} (version {newVersion}).",
                            "Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }));
                }
            }
            finally
            {
                if (!launched)
                {
                    try { Directory.Delete(tempDir, true); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Turns the window into a full error page: every cached panel is disposed, the blocker is
        /// dropped, and isInitialized is cleared so the next ShowPanel call shows the blocker again
        /// until InitializeState runs.
        /// </summary>
        public void ShowStatusPage(string message)
        {
            isInitialized = false;
            foreach (var cached in _panelCache.Values)
                cached.Dispose();
            _panelCache.Clear();
            if (_startupBlocker != null)
            {
                contentPanel.Controls.Remove(_startupBlocker);
                _startupBlocker.Dispose();
                _startupBlocker = null;
            }

            var host = new Panel { Dock = DockStyle.Fill, BackColor = FormStyler.GridBackground };
            var messageLayout = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize      = true,
                WrapContents  = false,
                BackColor     = Color.Transparent,
                Padding       = new Padding(0)
            };
            messageLayout.Controls.Add(new Label { Text = "⚠", Font = new Font(FontFamilyName, 32f), ForeColor = FormStyler.DangerColor, AutoSize = true });
            messageLayout.Controls.Add(new Label { Text = "The utility cannot continue", Font = new Font(SemiboldFontFamily, 14f), ForeColor = FormStyler.TextColor, AutoSize = true });
            messageLayout.Controls.Add(new Label { Text = message, Font = FormStyler.BodyFont, ForeColor = FormStyler.SubtextColor, AutoSize = true });
            messageLayout.Controls.Add(new Label { Text = "Restart the application once the problem is solved.", Font = FormStyler.CaptionFont, ForeColor = FormStyler.SubtextColor, AutoSize = true });
            host.Controls.Add(messageLayout);
            // The host starts at its default size and gets docked when added to contentPanel, so
            // this handler centres the message at least once.
            host.Resize += (_, _) =>
            {
                messageLayout.Left = (host.Width - messageLayout.Width) / 2;
                messageLayout.Top  = (host.Height - messageLayout.Height) / 2 - 20;
            };

            contentPanel.Controls.Clear();
            contentPanel.Controls.Add(host);
        }

        /// <summary>
        /// Builds a new view for a panel key. The Sync case repeats the PlatformInfo.AlwaysTrue
        /// check and gives an empty Panel when it is false; unknown keys also give an empty Panel.
        /// </summary>
        private Control BuildPanel(string panelId)
        {
            switch (panelId)
            {
                case PanelHome:        return new SummaryView();
                case PanelBudget:      return new BudgetPlanner();
                case PanelEntries:     return new EntryListControl();
                case PanelBills:       return new BillAllocationControl();
                case PanelGroups:      return new GroupedSelectionPanel();
                case PanelSync:        return PlatformInfo.AlwaysTrue() ? new SyncPanel() : new Panel();
                case PanelScenarios:   return new ScenarioGridControl();
                case PanelLedgers:     return new LedgerGrid();
                case PanelRecords:     return new RecordGridPanel();
                case PanelUsage:       return new LedgerUsageView();
                case PanelValuation:   return new ValuationGrid();
                case PanelSettings:    return new OptionsPanel();
                case PanelLedgerMatch: return new LedgerMatchControl();
                default:               return new Panel();
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // COMPANY SELECTOR
        // ══════════════════════════════════════════════════════════════════

        private void cbCompanies_DrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index < 0 || e.Index >= cbCompanies.Items.Count) return;

            string text = cbCompanies.Items[e.Index]?.ToString() ?? "";
            Font font = cbCompanies.Font;
            Rectangle bounds = Rectangle.Inflate(e.Bounds, -4, 0);
            if ((e.State & DrawItemState.ComboBoxEdit) == 0)
            {
                TextRenderer.DrawText(e.Graphics, text, font, bounds, e.ForeColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                return;
            }

            const TextFormatFlags wrapFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
            // The wrapped height is capped at the item height. In a 40-pixel area, a 36-pixel
            // measure sits 2 pixels down, and a taller measure fills the area and ends with an
            // ellipsis.
            int h = Math.Min(bounds.Height, TextRenderer.MeasureText(e.Graphics, text, font, new Size(bounds.Width, int.MaxValue), wrapFlags).Height);
            Rectangle br = new Rectangle(bounds.X, bounds.Y + (bounds.Height - h) / 2, bounds.Width, h);
            TextRenderer.DrawText(e.Graphics, text, font, br, e.ForeColor, wrapFlags);
        }

        private int CalcComboItemHeight() => cbCompanies.Font.Height + 8;

        /// <summary>
        /// Switches the edit area between one and two lines to fit the selected name, then sets the
        /// company bar's height to match. Setting _lastComboWidth first keeps the resize this
        /// causes from running the method again for the same width.
        /// </summary>
        private void AdjustCompanyBarHeight()
        {
            if (!IsHandleCreated || cbCompanies.Parent is not Panel bar) return;

            _lastComboWidth = cbCompanies.Width;
            string text = cbCompanies.SelectedItem?.ToString() ?? "";
            int available = cbCompanies.Width - SystemInformation.VerticalScrollBarWidth - 10;
            int itemHeight = TextRenderer.MeasureText(text, cbCompanies.Font).Width > available
                ? 2 * cbCompanies.Font.Height + 4
                : CalcComboItemHeight();
            // The chrome is the control height beyond its item height, read before ItemHeight
            // changes. For example, padding 16, label 20, item 23 and chrome 6 give a bar of 16 +
            // 20 + 23 + 6 + 2 = 67.
            int chrome = cbCompanies.Height - cbCompanies.ItemHeight;
            if (cbCompanies.ItemHeight != itemHeight)
                cbCompanies.ItemHeight = itemHeight;

            int labelsHeight = 0;
            foreach (Control ctrl in bar.Controls)
            {
                if (ctrl is Label) labelsHeight += ctrl.Height;
            }

            int barHeight = bar.Padding.Vertical + labelsHeight + itemHeight + chrome + 2;
            if (bar.Height != barHeight)
                bar.Height = barHeight;
        }

        /// <summary>
        /// The drop-down is at least as wide as the combo, widens to the longest name plus 20, and
        /// is capped at 700 pixels.
        /// </summary>
        private void UpdateComboDropDownWidth()
        {
            int width = cbCompanies.Width;
            foreach (object item in cbCompanies.Items)
            {
                string text = item?.ToString() ?? "";
                width = Math.Max(width, TextRenderer.MeasureText(text, cbCompanies.Font).Width + 20);
            }
            cbCompanies.DropDownWidth = Math.Min(width, 700);
        }

        /// <summary>
        /// Joins all pending results into one dialog, which counts as successful only if every
        /// result succeeded. When called before the form is visible, as it is from the constructor,
        /// it waits for Shown.
        /// </summary>
        private void ShowPendingNotices(List<Reconciler.ReconcileResult> results)
        {
            var messages = new List<string>();
            bool allSucceeded = true;
            foreach (var result in results)
            {
                messages.Add(result.Message);
                allSucceeded &= result.Succeeded;
            }

            void Show() => FormStyler.ShowMessageDialog("Pending changes", string.Join("\n", messages), allSucceeded, false);

            if (Visible)
            {
                Show();
                return;
            }

            EventHandler shownHandler = null;
            shownHandler = (_, _) =>
            {
                // The handler removes itself so the notice appears only once. BeginInvoke lets the
                // Shown event finish before the dialog opens.
                Shown -= shownHandler;
                BeginInvoke(new Action(Show));
            };
            Shown += shownHandler;
        }

        /// <summary>
        /// Any failure, including the reachability check that throws on purpose, ends in the "Not
        /// Detected" status, so one catch handles every path. Setting SelectedIndex here fires
        /// OnCompanyChanged, which applies the company.
        /// </summary>
        private void LoadCompanies()
        {
            try
            {
                if (!ServiceGateway.IsEndpointReachable(ServiceGateway.ReachabilityTimeout))
                    throw new ServiceGateway.ServiceUnavailableException("Tally is not reachable.");

                var pending = Reconciler.LoadAll();
                if (pending.Count > 0)
                    ShowPendingNotices(pending);

                var items = CompanyImporter.LoadCachedItems();
                cbCompanies.Items.Clear();
                foreach (var item in items)
                    cbCompanies.Items.Add(item.Name);
                UpdateComboDropDownWidth();

                if (cbCompanies.Items.Count > 0)
                {
                    string lastCo = LocalDatabase.ReadValue(KeyLastCompany);
                    // The saved company is restored when it is still in the list. Otherwise, with
                    // several companies the user is asked, and a cancelled or unknown choice falls
                    // back to index 0; with exactly one company it is selected directly.
                    int idx = string.IsNullOrWhiteSpace(lastCo) ? -1 : cbCompanies.Items.IndexOf(lastCo);
                    if (idx >= 0) cbCompanies.SelectedIndex = idx;
                    else if (cbCompanies.Items.Count > 1)
                    {
                        var coList = new List<string>();
                        foreach (var item in cbCompanies.Items) coList.Add(item.ToString());
                        string selected = SingleSelectDialog.Show(this, coList, null, null, null);
                        int sIdx = selected != null ? cbCompanies.Items.IndexOf(selected) : 0;
                        cbCompanies.SelectedIndex = sIdx >= 0 ? sIdx : 0;
                    }
                    else
                        cbCompanies.SelectedIndex = 0;
                }

                _lblConnText.Text      = "Detected";
                _lblConnText.ForeColor = FormStyler.AccentColor;
                _connDot.BackColor     = FormStyler.AccentColor;
            }
            catch
            {
                _lblConnText.Text      = "Not Detected";
                _lblConnText.ForeColor = FormStyler.DangerColor;
                _connDot.BackColor     = FormStyler.DangerColor;
            }
        }

        /// <summary>
        /// If the settings panel refuses the change, the selection goes back to the saved company
        /// with this handler detached, so the revert does not ask again or apply anything.
        /// </summary>
        private void OnCompanyChanged(object sender, EventArgs e)
        {
            if (!CanLeaveOptions(null))
            {
                cbCompanies.SelectedIndexChanged -= OnCompanyChanged;
                cbCompanies.SelectedItem = LocalDatabase.ReadValue(KeyLastCompany);
                cbCompanies.SelectedIndexChanged += OnCompanyChanged;
                return;
            }
            ApplySelectedProfile();
        }

        /// <summary>
        /// Returns true unless the settings panel is current and the target is not settings. A null
        /// target stands for non-navigation actions such as changing company, loading, posting or
        /// closing. If settings was never built there is nothing to confirm.
        /// </summary>
        private bool CanLeaveOptions(string targetPanel)
        {
            if (_lastPanelName != PanelSettings || targetPanel == PanelSettings) return true;

            if (_panelCache.TryGetValue(PanelSettings, out var ctrl) && ctrl is OptionsPanel options)
                return options.ConfirmClose(this);

            return true;
        }

        /// <summary>
        /// Saves the selected company and gives each cached panel one type-specific reload call.
        /// Panels not yet built are skipped and will be built with the new company when first
        /// shown. The wage buttons are then checked again.
        /// </summary>
        public void ApplySelectedProfile()
        {
            string selected = cbCompanies.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(selected)) return;

            LocalDatabase.SaveValue(KeyLastCompany, selected);
            // The else-if chain means each panel gets exactly one call, chosen by the first type
            // it matches.
            foreach (var ctrl in _panelCache.Values)
            {
                if (ctrl is SummaryView summaryView) summaryView.RebuildContent();
                else if (ctrl is BudgetPlanner planner) planner.SwitchScenario();
                else if (ctrl is EntryListControl entryList) entryList.RefreshView();
                else if (ctrl is BillAllocationControl bills) bills.ReloadEntries();
                else if (ctrl is GroupedSelectionPanel groups) groups.ApplyFilter();
                else if (ctrl is LedgerGrid ledgers) ledgers.Reload();
                else if (ctrl is ScenarioGridControl scenarios) scenarios.RefreshGrid();
                else if (ctrl is RecordGridPanel records) records.ReloadRows();
                else if (ctrl is LedgerUsageView usage) usage.RefreshData();
                else if (ctrl is ValuationGrid valuation) valuation.LoadRows();
                else if (ctrl is LedgerMatchControl ledgerMatch) ledgerMatch.SwitchLedger();
                else if (ctrl is OptionsPanel options) options.ReloadSettings();
            }
            UpdateWagesNavVisibility();
        }

        /// <summary>
        /// A lighter version of ApplySelectedProfile: scenario and ledger-match panels are not
        /// touched, and the budget planner only restores from settings when restoreBudget is true.
        /// </summary>
        public void RefreshPages(bool restoreBudget = false)
        {
            foreach (var ctrl in _panelCache.Values)
            {
                if (ctrl is SummaryView summaryView) summaryView.RebuildContent();
                else if (ctrl is EntryListControl entryList) entryList.RefreshView();
                else if (ctrl is BillAllocationControl bills) bills.ReloadEntries();
                else if (ctrl is GroupedSelectionPanel groups) groups.ApplyFilter();
                else if (ctrl is LedgerGrid ledgers) ledgers.Reload();
                else if (ctrl is RecordGridPanel records) records.ReloadRows();
                else if (ctrl is LedgerUsageView usage) usage.RefreshData();
                else if (ctrl is ValuationGrid valuation) valuation.LoadRows();
                else if (ctrl is BudgetPlanner planner)
                {
                    if (restoreBudget) planner.RestoreFromSettings();
                }
                else if (ctrl is OptionsPanel options) options.ReloadSettings();
            }
        }

        /// <summary>
        /// Returns an empty list when the budget panel has never been opened or produced no items,
        /// so callers can simply test Count.
        /// </summary>
        public List<VoucherDetail> GetPageEntries()
        {
            var planner = _panelCache.TryGetValue(PanelBudget, out var ctrl) ? ctrl as BudgetPlanner : null;
            return planner?.GetAllocationItems() ?? new List<VoucherDetail>();
        }

        // ══════════════════════════════════════════════════════════════════
        // LOAD COMPANY DATA
        // ══════════════════════════════════════════════════════════════════

        private void RunLoadCompanyData()
        {
            // Order matters: check settings, fill an empty company list, pick a company, run the
            // loader, then replace the list if the loader sent names, and finally apply the
            // profile once.
            if (!CanLeaveOptions(null)) return;

            if (cbCompanies.Items.Count == 0)
                LoadCompanies();

            string companyName = cbCompanies.SelectedItem?.ToString();
            // The picker appears only when nothing is selected and there is more than one company;
            // cancelling it stops the load.
            if (string.IsNullOrWhiteSpace(companyName) && cbCompanies.Items.Count > 1)
            {
                var coList = new List<string>();
                foreach (object item in cbCompanies.Items) coList.Add(item.ToString());
                string picked = SingleSelectDialog.Show(this, coList, null, null, null);
                if (picked == null) return;

                companyName = picked;
                int idx = cbCompanies.Items.IndexOf(companyName);
                if (idx >= 0) cbCompanies.SelectedIndex = idx;
            }

            if (string.IsNullOrWhiteSpace(companyName))
            {
                MessageBox.Show("No company is open in Tally.\n\n" + ServiceGateway.DescribeEndpoint(), AppTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var outcome = ProgressDialog.ShowProgress(this, "Loading company data…", 7,
                (progress, token) => DataLoader.LoadSymbolData(companyName, progress, token));
            if (outcome.Cancelled) return;

            var sync = outcome.Result as SyncItem;
            // A cancelled load ends quietly. A fault, a missing result or a result whose IsEnabled
            // is false shows the result's Summary if there is one, otherwise the error message.
            if (outcome.IsFaulted || sync == null || !sync.IsEnabled)
            {
                FormStyler.ShowMessageDialog("Loading failed", sync?.Summary ?? outcome.ErrorMessage ?? "Unknown error.", false, false);
                return;
            }

            if (!string.IsNullOrWhiteSpace(sync.Title))
                companyName = sync.Title;

            if (sync.Tags?.Count > 0)
            {
                // The list is rebuilt with OnCompanyChanged detached, so filling and reselecting
                // do not apply the profile here; ApplySelectedProfile runs once below.
                cbCompanies.SelectedIndexChanged -= OnCompanyChanged;
                cbCompanies.Items.Clear();
                foreach (string name in sync.Tags)
                    cbCompanies.Items.Add(name);
                UpdateComboDropDownWidth();
                int idx = cbCompanies.Items.IndexOf(companyName);
                cbCompanies.SelectedIndex = idx >= 0 ? idx : 0;
                cbCompanies.SelectedIndexChanged += OnCompanyChanged;
            }

            if (sync.IsCached)
            {
                string prompt =
                    $"Tally reports \"{sync.Source}\".\n\n" +
                    $"The saved setting is \"{sync.Etag}\".\n\n" +
                    $"Keep \"{sync.Etag}\"?\n\n" +
                    $"Choose No to use \"{sync.Source}\" instead.";
                // Answering No saves an empty preferred group for the company; Yes leaves the
                // saved setting as it is.
                if (MessageBox.Show(prompt, "Different setting found", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    LedgerQueries.SavePreferredGroup("", companyName);
            }

            ApplySelectedProfile();

            bool hasWarnings = sync.Warnings.Count > 0;
            string details = hasWarnings ? "Warnings:\n" + string.Join("\n", sync.Warnings) + "\n" : "";
            if (sync.Errors.Count > 0)
                details = details + "Errors:\n" + string.Join("\n", sync.Errors) + "\n";

            string title = hasWarnings ? "Loaded with warnings" : "Company data loaded";
            // Warnings and then errors come first, followed by the counts from the result and a
            // configured line in which blank values are shown through DescribeSetting.
            string summary = string.Concat(new[]
            {
                details,
                $"Ledgers: {sync.Revision}\n",
                $"Groups: {sync.Size}\n",
                $"Vouchers: {sync.Offset}\n",
                $"Items: {sync.Total}\n",
                $"Cost centres: {sync.Limit}\n",
                $"Godowns: {sync.Position}\n",
                $"Tax ledgers: {sync.Path} / {sync.Locale}\n",
                "Configured: ",
                DescribeSetting(sync.Checksum, sync.Path),
                " / ",
                DescribeSetting(sync.Hash, sync.Locale),
                "\nDefault group: ",
                LedgerQueries.ResolveDefaultGroup(null)
            });
            FormStyler.ShowMessageDialog(title, summary, true, hasWarnings);
        }

        /// <summary>
        /// A non-blank value is returned as is. A blank one reads "(none)" when KeyValueStore marks
        /// the key as an empty override, and NotSetText otherwise.
        /// </summary>
        private static string DescribeSetting(string value, string key)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                if (!KeyValueStore.IsEmptyOverride(key, null))
                    return NotSetText;
                return "(none)";
            }
            return value;
        }

        // ══════════════════════════════════════════════════════════════════
        // POST TO TALLY
        // ══════════════════════════════════════════════════════════════════

        private void RunPostToTally()
        {
            // Every check adds its problem to one list, so the user sees all problems in a single
            // message before any confirmation or progress dialog.
            if (!CanLeaveOptions(null)) return;

            string companyName = cbCompanies.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(companyName))
            {
                MessageBox.Show("Please select a company first.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var planner = _panelCache.TryGetValue(PanelBudget, out var ctrl) ? ctrl as BudgetPlanner : null;
            // Pending grid edits are committed before HasResults and CalculatedItems are checked,
            // so an edit still open counts.
            planner?.CommitEdits();
            if (planner == null || !planner.HasResults || planner.CalculatedItems == null || planner.CalculatedItems.Count == 0)
            {
                MessageBox.Show("Calculate the budget before posting it.", "Nothing to post", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Changed rows are recalculated before GetPageEntries reads the allocation items that
            // will be checked and posted.
            planner.RecalculateDirtyRows();
            var entries = GetPageEntries();
            var entry = EntryBuilder.Build(companyName);
            var problems = new StringBuilder();
            planner.CountRowWarnings();

            if (entries.Count == 0)
            {
                problems.AppendLine("• No entries to post.");
            }
            else
            {
                var rowProblems = new StringBuilder();
                for (int i = 0; i < entries.Count; i++)
                {
                    var item = entries[i];
                    // Labels rows from 1: the third entry named Rent is "#3 (Rent)". A missing
                    // name shows "?" in the label, and the missing-name line uses just the number.
                    string row = $"#{i + 1} ({item.Name ?? "?"})";
                    if (string.IsNullOrWhiteSpace(item.Name))
                        rowProblems.AppendLine($"  Row #{i + 1}: the name is missing.");
                    if (item.Amount <= 0d)
                        rowProblems.AppendLine($"  Row {row}: the amount must be greater than zero.");
                    if (item.Rate <= 0d)
                        rowProblems.AppendLine($"  Row {row}: the rate must be above zero.");
                    if (string.IsNullOrWhiteSpace(item.LedgerName))
                        rowProblems.AppendLine($"  Row {row}: the ledger is missing.");
                }
                if (rowProblems.Length > 0)
                    problems.AppendLine("• Entry problems:\n" + rowProblems.ToString().TrimEnd());
            }

            if (entry.Senses.Count == 0)
                problems.AppendLine("• No ledgers are mapped.");
            // The CGST and SGST problems are added when KeyValueStore.IsDifferentFrom returns
            // false for the pair it is given.
            if (!KeyValueStore.IsDifferentFrom(entry.Domain, entry.Pronunciation, "CGST", companyName))
                problems.AppendLine("• The CGST ledger is not set up.");
            if (!KeyValueStore.IsDifferentFrom(entry.Level, entry.PartOfSpeech, "SGST", companyName))
                problems.AppendLine("• The SGST ledger is not set up.");

            // The party ledger and bill reference are required only when BillAllocator2 reports an
            // outstanding bill for these entries.
            bool outstanding = BillAllocator2.AnyBillOutstanding(entries, entry.Senses);
            if (outstanding && string.IsNullOrWhiteSpace(entry.Reading))
                problems.AppendLine("• The party ledger is missing.");
            if (outstanding && string.IsNullOrWhiteSpace(entry.Kana))
                problems.AppendLine("• The bill reference is missing.");
            if (string.IsNullOrWhiteSpace(entry.Romanization))
                problems.AppendLine("• The voucher type is missing.");
            if (string.IsNullOrWhiteSpace(entry.Pronunciation))
                problems.AppendLine("• The first tax ledger is missing.");
            if (string.IsNullOrWhiteSpace(entry.PartOfSpeech))
                problems.AppendLine("• The second tax ledger is missing.");

            // A default DateTime counts as unset. When both dates are set, a start after the end
            // is reported with both dates as dd-MM-yyyy.
            if (entry.CreatedOn == default(DateTime) || entry.UpdatedOn == default(DateTime))
            {
                problems.AppendLine("• The period dates are missing.");
            }
            else if (entry.CreatedOn > entry.UpdatedOn)
            {
                problems.AppendLine($"• The period start {entry.CreatedOn:dd-MM-yyyy} is after its end {entry.UpdatedOn:dd-MM-yyyy}.");
            }

            if (entry.ExpiresOn != default(DateTime) && entry.CheckedOn != default(DateTime) && entry.ExpiresOn > entry.CheckedOn)
            {
                problems.AppendLine($"• The posting date {entry.ExpiresOn:dd-MM-yyyy} is after its end {entry.CheckedOn:dd-MM-yyyy}.");
            }

            if (problems.Length > 0)
            {
                MessageBox.Show("Please fix the following before posting:\n\n" + problems.ToString().TrimEnd(), "Cannot post",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            bool forceOverwrite = false;
            // A non-null notice means a report already covers this period. The dialog defaults to
            // No, and only Yes continues, with forceOverwrite passed to the report builder.
            string overdueNotice = ReportBuilder.FormatOverdueNotice(ReportBuilder.GetLastReportDate(companyName), entry.UpdatedOn);
            if (overdueNotice != null)
            {
                if (MessageBox.Show(this, overdueNotice, "Already posted", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
                forceOverwrite = true;
            }

            if (MessageBox.Show("Post the entries to Tally now?", "Confirm posting", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Two more dialogs must be completed before posting; cancelling either one stops
            // without changes.
            if (ComboChoiceDialog.ChooseValue(this, companyName) == null) return;
            if (!VoucherDialog.ShowAccountPrompt(this, companyName, new[] { "Journal" })) return;

            var outcome = ProgressDialog.ShowProgress(this, "Posting to Tally…", 7,
                (progress, token) => TaxReportBuilder.BuildReport(companyName, entries, planner.CalculatedItems, progress, token, forceOverwrite));
            if (outcome.Cancelled) return;

            var report = outcome.Result as TaxReportBuilder.ReportResult;
            if (outcome.IsFaulted || report == null || !report.Succeeded)
            {
                // Pages are refreshed whenever a report came back, even a failed one; only a fault
                // with no report skips the refresh.
                if (report != null)
                    RefreshPages(false);
                FormStyler.ShowMessageDialog("Posting failed", report?.ToReportText() ?? outcome.ErrorMessage ?? "Unknown error.", false, false);
                return;
            }

            // The entry is built again after posting to read the updated period dates, which go
            // into the planner together with the processed entries.
            var refreshed = EntryBuilder.Build(companyName);
            planner.ApplyAllocationStatus(report.ProcessedEntries, refreshed.UpdatedOn, refreshed.CheckedOn);
            RefreshPages(false);
            FormStyler.ShowMessageDialog("Posting complete", report.ToReportText(), true, false);
        }

        // ══════════════════════════════════════════════════════════════════
        // EVENT HANDLERS
        // ══════════════════════════════════════════════════════════════════

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            WageSettings.WagesChanged -= OnWagesChanged;
        }

        private void OnPrimaryClick(object sender, EventArgs e)
        {
            RunPostToTally();
        }

        private void OnSecondaryClick(object sender, EventArgs e)
        {
            RunLoadCompanyData();
        }

        /// <summary>
        /// List rows are the font height plus 6, a little shorter than the edit area's height from
        /// CalcComboItemHeight.
        /// </summary>
        private void OnCboMeasureItem(object sender, MeasureItemEventArgs e)
        {
            e.ItemHeight = cbCompanies.Font.Height + 6;
        }

        private void cbCompanies_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The tooltip shows the full name, because the edit area may cut it off with an
            // ellipsis.
            _tooltipCombo.SetToolTip(cbCompanies, cbCompanies.SelectedItem?.ToString() ?? "");
            AdjustCompanyBarHeight();
        }

        private void OnCbCompanySizeChanged(object sender, EventArgs e)
        {
            // Only a real width change reruns the layout. A height change, including one caused by
            // AdjustCompanyBarHeight, is ignored.
            if (cbCompanies.Width != _lastComboWidth)
                AdjustCompanyBarHeight();
        }

        private void OnFormHandleCreated(object sender, EventArgs e)
        {
            AdjustCompanyBarHeight();
        }

        /// <summary>
        /// May be called off the UI thread. Invoke runs the dialog on the UI thread and blocks
        /// until it closes, and the result is passed back through the captured variable. The last
        /// saved pair is offered as the default.
        /// </summary>
        private (string, string) PickPair(List<string> firstOptions, List<string> secondOptions)
        {
            (string, string) result = ("", "");
            Invoke(new Action(() =>
            {
                string first = SettingsStore.GetSetting("LastPairFirst", "", null);
                string second = SettingsStore.GetSetting("LastPairSecond", "", null);
                result = PairSelectionDialog.SelectPair(this, firstOptions, secondOptions, first, second);
            }));
            return result;
        }

        /// <summary>
        /// Works like PickPair, with the current CGST, SGST and round-off ledgers offered as
        /// defaults.
        /// </summary>
        private (string, string, string) PickTriple(List<string> firstOptions, List<string> secondOptions, List<string> thirdOptions)
        {
            (string, string, string) result = ("", "", "");
            Invoke(new Action(() =>
            {
                string cgst = GstLedgerHelper.GetCgstLedger(null);
                string sgst = GstLedgerHelper.GetSgstLedger(null);
                string roundOff = GstLedgerHelper.GetRoundOffLedger(null);
                result = SelectionDialog.Show(this, firstOptions, secondOptions, thirdOptions, cgst, sgst, roundOff);
            }));
            return result;
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a close started by the user can be stopped by the settings panel; closes for
            // other reasons, such as system shutdown, go ahead.
            if (e.CloseReason == CloseReason.UserClosing && !CanLeaveOptions(null))
                e.Cancel = true;
        }

        private void OnRenewClick(object sender, EventArgs e)
        {
            // The banner is checked again only when activation returns true, so it disappears once
            // the new expiry is more than 30 days away.
            if (ActivationForm.ShowActivationDialog(this))
                UpdateExpiryBar();
        }

        private void OnExpirySnoozeClick(object sender, EventArgs e)
        {
            // Dismissal is stored with today's date, so UpdateExpiryBar hides the banner for the
            // rest of the day only.
            LocalDatabase.SaveValue(KeyExpirySnoozed, DateTime.Today.ToString(DayFormat));
            _licBanner.Visible = false;
        }

        /// <summary>
        /// async void is used because it is an event handler; exceptions are handled inside
        /// DownloadAndInstallAsync.
        /// </summary>
        private async void OnUpdateNowClick(object sender, EventArgs e)
        {
            await StartUpdateAsync();
        }

        private void OnUpdateBannerClose(object sender, EventArgs e)
        {
            // Closing only hides the banner. The field stays set, so ShowUpdateBanner will not
            // build a new one, and a later accepted prompt shows it again through
            // StartUpdateAsync.
            if (_updateBanner != null)
                _updateBanner.Visible = false;
        }
    }
}
