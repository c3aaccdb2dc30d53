/*
 * Runs a modal licence-activation dialog. It shows this machine's code, asks the licence server
 * for a trial or renewal licence, and polls until the request is granted, denied or its grace time
 * runs out; the user can also paste an activation code instead. ShowState, ShowPending and
 * ShowActivated switch between the start, waiting and finished views by toggling panels on one
 * top-down layout. RequestAsync stores the server's token, reference and deadline, then starts the
 * timer whose ticks call RefreshLicenseAsync. A granted check or a valid pasted code both end in
 * ShowActivated, which sets Activated for ShowActivationDialog to return, and the shared busy flag
 * keeps a request and a poll from running at once.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Allocation;
using App.Accounting;
using App.Strings;
using LicenseClient = App.Accounting.LicenseClient;

namespace Ledger;

/// <summary>
/// Activation dialog: shows the machine code, requests a trial or renewal licence from the
/// licence server, polls until the request is approved (within a grace period), and accepts
/// a manually entered activation code.
/// </summary>
public sealed class ActivationForm : Form
{
    /// <summary>
    /// Width in pixels of every full-width row and the wrap limit for labels; the fixed child
    /// positions below are laid out inside it.
    /// </summary>
    private const int ContentWidth = 470;
    /// <summary>
    /// While a request is pending, the server is checked every 5 seconds.
    /// </summary>
    private const int PollIntervalMs = 5000;
    private readonly string machineCode;
    /// <summary>
    /// Read once in the constructor from the stored licence key; it selects trial or renewal
    /// wording and request kind, and this dialog never updates it after activation.
    /// </summary>
    private readonly bool hasLicense;
    private readonly Label headingLabel;
    private readonly Label descriptionLabel;
    private readonly FlowLayoutPanel buttonPanel;
    private readonly Button primaryButton;
    private readonly Button secondaryButton;
    private readonly Label hintLabel;
    private readonly Panel codePanel;
    private readonly TextBox codeBox;
    private readonly FlowLayoutPanel pendingPanel;
    private readonly Label pendingTitle;
    private readonly Label pendingText;
    private readonly Panel referencePanel;
    private readonly TextBox referenceBox;
    private readonly Label statusLabel;
    private readonly LinkLabel enterCodeLink;
    private readonly Button closeButton;
    /// <summary>
    /// UTC moment after which polling gives up; set by RequestAsync and compared against
    /// DateTime.UtcNow.
    /// </summary>
    private DateTime graceDeadline;
    /// <summary>
    /// Guards against overlapping work: RequestAsync and RefreshLicenseAsync both return at once
    /// while it is set, since clicks and timer ticks can arrive during an await.
    /// </summary>
    private bool busy;

    /// <summary>
    /// Set to true only in ShowActivated; ShowActivationDialog returns it to its caller.
    /// </summary>
    public bool Activated { get; private set; }

    /// <summary>
    /// Shows the dialog modally without starting a request and without reporting the outcome; the
    /// message feeds the renewal description in ShowState.
    /// </summary>
    public static void ShowActivation(string code, string message)
    {
        using (ActivationForm form = new ActivationForm(code, message))
        {
            form.ShowDialog();
        }
    }

    /// <summary>
    /// Opens the dialog for this machine's code, starts a request automatically and returns whether
    /// a licence was applied before it closed.
    /// </summary>
    public static bool ShowActivationDialog(IWin32Window owner)
    {
        using (ActivationForm form = new ActivationForm(LicenseInfo.GetMachineCode(), null))
        {
            // As soon as the dialog appears, requests a renewal when a key is stored, otherwise a
            // trial, with the trial flag true only in the trial case.
            form.Shown += async (s, e) => await form.RequestAsync(form.hasLicense ? StringTable.RenewalKind() : StringTable.TrialKind(), !form.hasLicense);
            form.ShowDialog(owner);
            return form.Activated;
        }
    }

    /// <summary>
    /// A Windows Forms timer, so ticks run on the UI thread and can touch controls directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = PollIntervalMs };
    /// <summary>
    /// Server token for the pending request; RefreshLicenseAsync polls only while it is non-empty,
    /// and it is reset whenever a request ends without activation.
    /// </summary>
    private string token = StringTable.DecodedString35();
    private string reference = StringTable.DecodedString35();
    /// <summary>
    /// Kind of the last request; ShowPending and ShowActivated compare it with the renewal kind to
    /// pick their wording.
    /// </summary>
    private string requestKind = StringTable.DecodedString35();

    private ActivationForm(string code, string message)
    {
        // A blank code from the caller falls back to this machine's own code.
        machineCode = string.IsNullOrWhiteSpace(code) ? LicenseInfo.GetMachineCode() : code;
        hasLicense = !string.IsNullOrEmpty(LicenseInfo.GetLicenseKey());
        Text = StringTable.ActivationTitle();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = FormStyler.GridBackground;
        Font = FormStyler.BodyFont;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(26, 22, 26, 18);
        FormStyler.ConfigureContainer(this);
        // A missing or unreadable icon is ignored so the dialog still opens.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        FlowLayoutPanel layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = FormStyler.GridBackground, Margin = new Padding(0) };
        Controls.Add(layout);
        headingLabel = new Label { AutoSize = true, MaximumSize = new Size(ContentWidth, 0), Font = FormStyler.TitleFont, ForeColor = FormStyler.TextColor, Margin = new Padding(0, 0, 0, 6) };
        descriptionLabel = new Label { AutoSize = true, MaximumSize = new Size(ContentWidth, 0), ForeColor = FormStyler.MutedTextColor, Margin = new Padding(0, 0, 0, 14) };
        layout.Controls.Add(headingLabel);
        layout.Controls.Add(descriptionLabel);
        layout.Controls.Add(new Label { Text = StringTable.MachineCodeCaption(), AutoSize = true, Font = FormStyler.CaptionFont, ForeColor = FormStyler.SubtextColor, Margin = new Padding(0, 0, 0, 3) });

        Panel codeHost = new Panel { Width = ContentWidth, Height = 32, BackColor = FormStyler.WhiteColor, Margin = new Padding(0, 0, 0, 16) };
        // Redraws a one-pixel border around the machine-code box on each paint.
        codeHost.Paint += (s, e) => ControlPaint.DrawBorder(e.Graphics, codeHost.ClientRectangle, FormStyler.BorderColor, ButtonBorderStyle.Solid);
        // The code label spans x 10 to 400 and the copy link 400 to 460, both inside the 470-pixel
        // box.
        Label codeLabel = new Label { Text = machineCode, Font = FormStyler.SmallFont, ForeColor = FormStyler.TextColor, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Location = new Point(10, 1), Size = new Size(390, 30), BackColor = FormStyler.WhiteColor };
        LinkLabel copyLink = new LinkLabel { Text = StringTable.CopyText(), AutoSize = false, TextAlign = ContentAlignment.MiddleRight, Location = new Point(400, 1), Size = new Size(60, 30), LinkColor = FormStyler.ButtonColor, ActiveLinkColor = FormStyler.ButtonHoverColor, LinkBehavior = LinkBehavior.HoverUnderline, BackColor = FormStyler.WhiteColor };
        copyLink.LinkClicked += (s, e) =>
        {
            // Clipboard failures are swallowed; the link text changes to the copied caption only
            // when SetText succeeded.
            try { Clipboard.SetText(machineCode); copyLink.Text = StringTable.CopiedText(); } catch { }
        };
        codeHost.Controls.Add(codeLabel);
        codeHost.Controls.Add(copyLink);
        layout.Controls.Add(codeHost);

        buttonPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = FormStyler.GridBackground, Margin = new Padding(0) };
        // Button captions are placeholders here; ShowState fills them in at the end of the
        // constructor.
        primaryButton = StretchButton(FormStyler.CreatePrimaryButton(StringTable.DecodedString35(), OnPrimaryClick), 40);
        secondaryButton = StretchButton(FormStyler.CreateOutlineButton(StringTable.DecodedString35(), OnSecondaryClick), 36);
        buttonPanel.Controls.Add(primaryButton);
        buttonPanel.Controls.Add(secondaryButton);
        layout.Controls.Add(buttonPanel);
        hintLabel = new Label { AutoSize = true, MaximumSize = new Size(ContentWidth, 0), Font = FormStyler.CaptionFont, ForeColor = FormStyler.SubtextColor, Text = StringTable.ActivationHint(), Margin = new Padding(0, 2, 0, 10) };
        layout.Controls.Add(hintLabel);

        pendingPanel = new FlowLayoutPanel { Width = ContentWidth, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = FormStyler.PanelTint, Visible = false, Padding = new Padding(12, 10, 12, 10), Margin = new Padding(0, 0, 0, 10) };
        pendingTitle = new Label { AutoSize = true, Font = FormStyler.ButtonFont, ForeColor = FormStyler.TextColor, BackColor = FormStyler.PanelTint, Margin = new Padding(0, 0, 0, 3) };
        // Fixed at 446 so the text wraps inside the panel: 470 minus the 12-pixel left and right
        // padding.
        pendingText = new Label { AutoSize = true, MaximumSize = new Size(446, 0), MinimumSize = new Size(446, 0), ForeColor = FormStyler.MutedTextColor, BackColor = FormStyler.PanelTint, Margin = new Padding(0) };
        pendingPanel.Controls.Add(pendingTitle);
        pendingPanel.Controls.Add(pendingText);
        layout.Controls.Add(pendingPanel);

        referencePanel = new Panel { Width = ContentWidth, Height = 58, Visible = false, BackColor = FormStyler.GridBackground, Margin = new Padding(0, 0, 0, 10) };
        referencePanel.Controls.Add(new Label { Text = StringTable.ReferenceCaption(), AutoSize = true, Font = FormStyler.CaptionFont, ForeColor = FormStyler.SubtextColor, Location = new Point(0, 0) });
        referenceBox = new TextBox { ReadOnly = true, Location = new Point(0, 22), Width = 400, Font = FormStyler.CaptionFont };
        Button copyReferenceButton = FormStyler.CreateOutlineButton(StringTable.CopyText(), OnCopyReferenceClick);
        copyReferenceButton.AutoSize = false;
        copyReferenceButton.Size = new Size(62, 28);
        copyReferenceButton.Location = new Point(406, 19);
        referencePanel.Controls.Add(referenceBox);
        referencePanel.Controls.Add(copyReferenceButton);
        layout.Controls.Add(referencePanel);

        codePanel = new Panel { Width = ContentWidth, Height = 64, Visible = false, BackColor = FormStyler.GridBackground, Margin = new Padding(0, 0, 0, 10) };
        codePanel.Controls.Add(new Label { Text = StringTable.ActivationCodeCaption(), AutoSize = true, Font = FormStyler.CaptionFont, ForeColor = FormStyler.SubtextColor, Location = new Point(0, 0) });
        // Typed text is forced to upper case before TryApplyLicense receives it.
        codeBox = new TextBox { Location = new Point(0, 22), Width = 358, Font = FormStyler.SmallFont, CharacterCasing = CharacterCasing.Upper };
        Button applyButton = FormStyler.CreatePrimaryButton(StringTable.ApplyText(), OnApplyCodeClick);
        applyButton.AutoSize = false;
        applyButton.Size = new Size(104, 32);
        applyButton.Location = new Point(366, 19);
        codePanel.Controls.Add(codeBox);
        codePanel.Controls.Add(applyButton);
        layout.Controls.Add(codePanel);

        statusLabel = new Label { AutoSize = true, MaximumSize = new Size(ContentWidth, 0), Visible = false, Margin = new Padding(0, 0, 0, 10) };
        layout.Controls.Add(statusLabel);

        Panel footer = new Panel { Width = ContentWidth, Height = 50, BackColor = FormStyler.GridBackground, Margin = new Padding(0, 4, 0, 0) };
        footer.Paint += (s, e) =>
        {
            using (Pen pen = new Pen(FormStyler.BorderColor)) { e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0); }
        };
        enterCodeLink = new LinkLabel { Text = StringTable.EnterCodeLink(), AutoSize = true, LinkColor = FormStyler.ButtonColor, ActiveLinkColor = FormStyler.ButtonHoverColor, LinkBehavior = LinkBehavior.HoverUnderline, BackColor = FormStyler.GridBackground };
        enterCodeLink.LinkClicked += OnEnterCodeClicked;
        closeButton = FormStyler.CreateOutlineButton(StringTable.CloseText(), OnCloseClick);
        closeButton.AutoSize = false;
        closeButton.Size = new Size(84, 36);
        // Centres both footer controls vertically and pins Close to the right edge. With the
        // 50-pixel footer, middle is 26, so the 36-pixel Close button lands at y 8 and x 470 - 84
        // - 1 = 385.
        footer.Layout += (s, e) =>
        {
            int middle = footer.ClientSize.Height / 2 + 1;
            closeButton.Location = new Point(footer.ClientSize.Width - closeButton.Width - 1, middle - closeButton.Height / 2);
            enterCodeLink.Location = new Point(0, middle - enterCodeLink.Height / 2);
        };
        footer.Controls.Add(enterCodeLink);
        footer.Controls.Add(closeButton);
        layout.Controls.Add(footer);

        // Escape closes the dialog through the Close button.
        CancelButton = closeButton;
        timer.Tick += OnTimerTick;
        FormClosed += OnFormClosed;
        // Sets the initial texts; it must run after every control exists because ShowState writes
        // to them.
        ShowState(message);
    }

    /// <summary>
    /// Sizes a button to the full content width at the given height with an 8-pixel gap below,
    /// returning the same instance.
    /// </summary>
    private static Button StretchButton(Button button, int height)
    {
        button.AutoSize = false;
        button.Size = new Size(ContentWidth, height);
        button.Margin = new Padding(0, 0, 0, 8);
        return button;
    }

    /// <summary>
    /// Resets to the start view and stops polling. The trial branch returns early with the
    /// secondary button shown; the renewal branch hides it.
    /// </summary>
    private void ShowState(string message)
    {
        timer.Stop();
        pendingPanel.Visible = false;
        buttonPanel.Visible = true;
        hintLabel.Visible = true;
        if (!hasLicense) { headingLabel.Text = StringTable.TrialHeading(); descriptionLabel.Text = StringTable.TrialDescription(); primaryButton.Text = StringTable.StartTrialText(); secondaryButton.Text = StringTable.SecondaryTrialText(); secondaryButton.Visible = true; return; }
        DateTime? expiry = LicenseInfo.GetExpiryDate();
        headingLabel.Text = StringTable.RenewHeading();
        // A message starting with the notice prefix, compared case-insensitively, is not
        // displayed; the expiry sentence is built instead.
        bool isNotice = message != null && message.StartsWith(StringTable.NoticePrefix(), StringComparison.OrdinalIgnoreCase);
        // In the expiry branch, an expiry ten days after today gives daysLeft 10, so the days-left
        // phrase is inserted with one of the two day-word endings; at 45 days the CachedString362
        // text replaces it. Days count whole days, and a past expiry gives a negative number that
        // still takes the days-left branch.
        if (!string.IsNullOrWhiteSpace(message) && !isNotice) { descriptionLabel.Text = message; }
        else if (expiry.HasValue) { int daysLeft = (expiry.Value - DateTime.Today).Days; descriptionLabel.Text = StringTable.ExpiresOnText() + expiry.Value.ToString(StringTable.GetString917()) + (daysLeft > 30 ? StringTable.CachedString362() : StringTable.DaysLeftPrefix() + daysLeft + StringTable.DayWord() + (daysLeft == 1 ? StringTable.DecodedString35() : StringTable.DecodedString50()) + StringTable.DaysLeftSuffix()) + StringTable.RenewSentenceEnd(); }
        else { descriptionLabel.Text = StringTable.RenewDescription(); }
        primaryButton.Text = StringTable.RenewButtonText();
        secondaryButton.Text = StringTable.RenewSecondaryText();
        secondaryButton.Visible = false;
    }

    /// <summary>
    /// Swaps the buttons and hint for the waiting panel and relabels the footer link; RequestAsync
    /// starts the timer, not this method.
    /// </summary>
    private void ShowPending()
    {
        buttonPanel.Visible = false; hintLabel.Visible = false; pendingPanel.Visible = true;
        pendingTitle.Text = requestKind == StringTable.RenewalKind() ? StringTable.PendingRenewalHeading() : StringTable.PendingTrialHeading();
        pendingText.Text = requestKind == StringTable.RenewalKind() ? StringTable.PendingRenewalDescription() : StringTable.PendingTrialDescription();
        enterCodeLink.Text = StringTable.HaveCodeLink();
    }

    /// <summary>
    /// Final view: stops polling, records success and hides everything except heading, description,
    /// status and Close, which becomes the Enter button.
    /// </summary>
    private void ShowActivated(DateTime expiry)
    {
        timer.Stop();
        Activated = true;
        pendingPanel.Visible = false; referencePanel.Visible = false; codePanel.Visible = false; buttonPanel.Visible = false; hintLabel.Visible = false; enterCodeLink.Visible = false;
        headingLabel.Text = requestKind == StringTable.RenewalKind() ? StringTable.RenewedHeading() : StringTable.ActivatedHeading();
        descriptionLabel.Text = StringTable.ActivatedUntilPrefix() + expiry.ToString(StringTable.GetString917()) + StringTable.ActivatedUntilSuffix();
        ShowStatus(StringTable.DecodedString35(), false);
        closeButton.Text = StringTable.DoneText();
        AcceptButton = closeButton;
    }

    /// <summary>
    /// The label is hidden whenever the message is null or empty.
    /// </summary>
    private void ShowStatus(string message, bool isError)
    {
        statusLabel.Text = message; statusLabel.ForeColor = isError ? FormStyler.DangerColor : FormStyler.ButtonColor; statusLabel.Visible = !string.IsNullOrEmpty(message);
    }

    /// <summary>
    /// Both branches pass false as the trial flag; only the kind differs.
    /// </summary>
    private Task RequestPrimaryAsync() { return !hasLicense ? RequestAsync(StringTable.TrialKind(), false) : RequestAsync(StringTable.RenewalKind(), false); }

    /// <summary>
    /// Used by the secondary button: asks for a trial with the trial flag set.
    /// </summary>
    private Task RequestSecondaryAsync() { return RequestAsync(StringTable.TrialKind(), true); }

    /// <summary>
    /// Ignored while busy. The primary caption is saved and restored in finally, so the buttons are
    /// re-enabled whether the call succeeds, fails or throws.
    /// </summary>
    private async Task RequestAsync(string kind, bool trial)
    {
        if (busy) return;
        busy = true; requestKind = kind; ShowStatus(StringTable.DecodedString35(), false);
        string caption = primaryButton.Text;
        primaryButton.Enabled = secondaryButton.Enabled = false;
        primaryButton.Text = StringTable.ContactingServerText();
        try
        {
            LicenseClient.ActivationResult result = await LicenseClient.RequestActivationAsync(kind, trial);
            // On failure the error is shown and, for a renewal, the secondary trial option
            // appears; the finally block still runs.
            if (!result.Success) { ShowStatus(result.Message, true); if (kind == StringTable.RenewalKind()) secondaryButton.Visible = true; return; }
            // Grace time is at least 60 seconds: GraceSeconds 30 gives 60, 300 gives 300. The
            // reference and pending views are shown before the timer starts.
            token = result.Token; reference = result.Reference; graceDeadline = DateTime.UtcNow.AddSeconds(Math.Max(60, result.GraceSeconds)); ShowReference(); ShowPending(); timer.Start();
        }
        finally { primaryButton.Text = caption; primaryButton.Enabled = secondaryButton.Enabled = true; busy = false; }
    }

    /// <summary>
    /// Hides the reference row when the client reports the reference as blank, but the box receives
    /// the value either way.
    /// </summary>
    private void ShowReference()
    {
        bool hidden = LicenseClient.IsBlankReference(reference);
        referencePanel.Visible = !hidden; referenceBox.Text = reference;
    }

    /// <summary>Periodic check whether the pending request has been granted.</summary>
    private async Task RefreshLicenseAsync()
    {
        // No token means nothing is pending; while a request or poll is busy, the tick is skipped.
        if (string.IsNullOrEmpty(token) || busy) return;
        // The deadline is checked before any server call, so an expired request is abandoned
        // without one last check.
        if (DateTime.UtcNow > graceDeadline)
        {
            // Grace period over: back to the start state with the code entry shown.
            token = StringTable.DecodedString35(); ShowState(null);
            ShowStatus(StringTable.GraceExpiredMessage(), true);
            codePanel.Visible = true;
            return;
        }
        // Set before the await so ticks arriving during the network call are skipped.
        busy = true;
        try
        {
            LicenseClient.LicenseCheckResult result = await LicenseClient.CheckLicenseAsync(token);
            // A denial ends the request: the token is cleared and the start view returns with an
            // error.
            if (result.Denied) { token = StringTable.DecodedString35(); ShowState(null); ShowStatus(StringTable.LicenseDeniedMessage(), true); return; }
            // Any other unsuccessful check stays silent; the timer keeps running and the next tick
            // retries.
            if (!result.Success) return;
            // A granted code that fails to apply resets like an expiry and opens manual code entry
            // with the error.
            if (LicenseInfo.TryApplyLicense(result.LicenseCode, out string error, out DateTime expiry)) { ShowActivated(expiry); }
            else { token = StringTable.DecodedString35(); ShowState(null); ShowStatus(error, true); codePanel.Visible = true; }
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Applies the typed code without contacting the server; on failure only the error is shown and
    /// any pending poll continues.
    /// </summary>
    private void ApplyCode()
    {
        if (LicenseInfo.TryApplyLicense(codeBox.Text, out string error, out DateTime expiry))
        {
            // When no request kind was recorded, it is derived from hasLicense so ShowActivated
            // picks the matching heading.
            if (string.IsNullOrEmpty(requestKind)) requestKind = hasLicense ? StringTable.RenewalKind() : StringTable.TrialKind();
            ShowActivated(expiry);
            return;
        }
        ShowStatus(error, true);
    }

    /// <summary>
    /// Async void handlers await the task so exceptions are raised on the UI thread.
    /// </summary>
    private async void OnPrimaryClick(object sender, EventArgs e) { await RequestPrimaryAsync(); }

    private async void OnSecondaryClick(object sender, EventArgs e) { await RequestSecondaryAsync(); }

    private void OnCopyReferenceClick(object sender, EventArgs e)
    {
        // Clipboard errors are ignored.
        try { Clipboard.SetText(referenceBox.Text); } catch { }
    }

    private void OnApplyCodeClick(object sender, EventArgs e) { ApplyCode(); }

    /// <summary>
    /// Reveals and focuses the code entry; only ShowActivated hides it again.
    /// </summary>
    private void OnEnterCodeClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        codePanel.Visible = true;
        codeBox.Focus();
    }

    private void OnCloseClick(object sender, EventArgs e) { Close(); }

    private async void OnTimerTick(object sender, EventArgs e) { await RefreshLicenseAsync(); }

    /// <summary>
    /// Stops and disposes the timer so no further ticks fire once the dialog has closed.
    /// </summary>
    private void OnFormClosed(object sender, FormClosedEventArgs e)
    {
        timer.Stop();
        timer.Dispose();
    }
}
