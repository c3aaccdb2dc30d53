/*
 * Runs the add-on's main window: a header web view that mirrors window state as JSON, a content
 * panel that swaps named views built on first use and then cached, and a notice panel for licence,
 * trial and update entries. Until CompleteStartup sets startupCompleted, content requests fall
 * through to a pairing panel, and the later prompts (access code, phone link, queued popups,
 * update offers) wait for a ready, idle bridge view. A two-second timer and the Activated event
 * poll the server and company list on a worker thread, then post the results back through
 * BeginInvoke into ApplyCompanyList and SetConnectionState, which re-push the header state. Header
 * messages drive navigation, company choice, sync and bill allocation, and allocation collects
 * every profile and bill problem before it will start a report job. Updates are streamed into a
 * fresh temp folder, hashed against the validated SHA-256, launched, and then the application
 * exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Billing;
using Bridge;
using Reconciliation;
using Reporting;
using Reporting2;
using BillAllocator = Reporting2.BillAllocator;

namespace WebHost;

public class MainForm : Form
{
    /// <summary>
    /// Used only by DownloadAndRunInstallerAsync; being static, one client serves every download in
    /// the process.
    /// </summary>
    static readonly HttpClient http = HttpFactory.Create(TimeSpan.FromSeconds(100));

    /// <summary>
    /// Names shown in the header; header company messages carry an index into this list.
    /// ApplyCompanyList may keep the selected company here even after the server stops listing it.
    /// </summary>
    readonly List<string> companies = new();
    /// <summary>
    /// A blank or whitespace value counts as no selection in SelectCompany, RefreshAllViews,
    /// PromptCompanySelection and ApplyCompanyList.
    /// </summary>
    string selectedCompany = Resources.Messages.s();
    bool isServerConnected;
    string? statusText = Resources.Messages.BEu();
    System.Windows.Forms.Timer? statusTimer;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can claim it; 1 while a poll worker runs,
    /// reset in that worker's finally.
    /// </summary>
    int pollInProgress;
    readonly Panel contentPanel;
    /// <summary>
    /// Views cache keyed case-insensitively. Entries are created on first ShowView or PreloadViews
    /// and reused afterwards; RestartPairing empties it.
    /// </summary>
    readonly Dictionary<string, Control> views = new(StringComparer.OrdinalIgnoreCase);
    readonly WebViewPanel headerPanel;
    string? currentView;
    /// <summary>
    /// While false, ShowView replaces every view except BEY with the pairing panel, and the
    /// deferred prompts keep waiting.
    /// </summary>
    bool startupCompleted;
    PairingPanel? pairingPanel;
    readonly WebPanel noticePanel;
    bool trialNoticeShown;
    /// <summary>
    /// Set in OnShown; ShowPairingPanel does nothing before then, so the constructor's ShowView
    /// call shows nothing until the form appears.
    /// </summary>
    bool isShown;
    LicenseNotifier? pairingNotifier;
    /// <summary>
    /// Gives each ShowNotice subscription a distinct key, so one notice does not replace the one
    /// before it.
    /// </summary>
    int noticeCounter;
    LicenseNotifier? renewalNotifier;
    bool aiCheckStarted;
    bool submittingCode;
    bool phonePromptStarted;
    /// <summary>
    /// Set by SetUserNameOnce or SendFilesRequest and never cleared in this class;
    /// InstallUpdateAsync does nothing while it is null.
    /// </summary>
    string? availableUpdate;
    /// <summary>
    /// True for the whole install attempt. It blocks a second concurrent install and stops the
    /// dismiss action from removing the progress entry.
    /// </summary>
    bool isDownloading;
    bool choosingCompany;
    /// <summary>
    /// Written by the poll worker and reset to MinValue on activation, so the next poll counts as
    /// due.
    /// </summary>
    DateTime lastPoll;
    DateTime lastScheduledRefresh;
    /// <summary>
    /// The previous poll's names; null until the first poll finishes, so the first poll has nothing
    /// to compare against.
    /// </summary>
    List<string>? knownCompanies;
    /// <summary>
    /// True when the selected company was absent from the last polled list; ApplyServerStatus then
    /// ignores Available so the missing-company status stays visible.
    /// </summary>
    bool companyMissing;

    public MainForm()
    {
        // FormHelper.ApplyStyle is called here and SetMinimumSize below; the order of these
        // settings is kept as written.
        FormHelper.ApplyStyle(this);
        Text = Resources.Messages.BEV() + AppInfo.A;
        Width = 1380;
        Height = 880;
        StartPosition = FormStartPosition.CenterScreen;
        Font = FormHelper.BodyFont;
        BackColor = FormHelper.Background;
        DoubleBuffered = true;
        FormHelper.SetMinimumSize(this, new Size(940, 560));
        try
        {
            // The icon path is built from the executable's folder. Any failure to find or load it
            // is swallowed, so the window simply keeps its default icon.
            var path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath) ?? Resources.Messages.s(), Resources.Messages.BEv(), Resources.Messages.BEW());
            if (File.Exists(path)) Icon = new Icon(path);
        }
        catch
        {
        }
        // Header messages go to OnHeaderMessage. The second callback only logs an error through
        // PageFetcher.
        headerPanel = new WebViewPanel(OnHeaderMessage, () => PageFetcher.LogError(Resources.Messages.BjG(), new Exception(Resources.Messages.Bjg())));
        WagesToggle.AddEnabledListener(OnWagesChanged);
        // Unsubscribes the wages listener when the form closes, so a later toggle cannot call into
        // a closed form.
        FormClosed += OnFormClosedUnsubscribe;
        contentPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0), BackColor = FormHelper.Background };
        noticePanel = new WebPanel(OnNoticeAction);
        var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0), BackColor = FormHelper.Background };
        host.Controls.Add(contentPanel);
        // contentPanel and noticePanel share the host panel; contentPanel is the one ShowView and
        // ShowPairingPanel clear and refill.
        host.Controls.Add(noticePanel);
        Controls.Add(host);
        Controls.Add(headerPanel);
        Shown += OnShown;
        // The delegate is kept in a local so the very same instance is removed on Dispose; a fresh
        // method-group conversion would be a different delegate and would not be removed.
        Action licenseChanged = OnLicenseStateChanged;
        LicenseNotifier.StateChanged += licenseChanged;
        Disposed += (_, _) => LicenseNotifier.StateChanged -= licenseChanged;
        // Both callbacks are called from report or import work and reach the UI only through
        // GetBridgeFromWorker, which returns null on the UI thread.
        ReportService.PickerCallback = SelectLedgerPair;
        GstImporter.RateSelector = SelectRateLedgers;
        FormClosing += OnFormClosing;
        // Each change in bridge activity re-pushes the header, so its busy flag follows
        // BridgeControl.IsAnyActive.
        BridgeControl.AddActiveChanged(PushHeaderState);
        // Loads companies synchronously while the form is built. Any company prompt it needs is
        // deferred until Shown because the form is not yet visible.
        LoadCompanies(true);
        StartStatusMonitoring();
        // Before startup completes this routes to ShowPairingPanel, which returns early because
        // isShown is still false. OnShown is what puts content in the panel.
        ShowView(Resources.Messages.BEw());
    }

    /// <summary>
    /// Moves off the two wages views when wages are disabled, then refreshes the header so its menu
    /// matches. RefreshAllViews also ends here.
    /// </summary>
    void OnWagesToggled()
    {
        if (!WagesToggle.IsWagesEnabled(null))
        {
            if (currentView == Resources.Messages.BEX() || currentView == Resources.Messages.BEx()) ShowView(Resources.Messages.BEw());
        }
        PushHeaderState();
    }

    void OnWagesChanged()
    {
        // The listener can fire on any thread. BeginInvoke posts to the UI thread, and the
        // IsDisposed check avoids posting to a dead handle.
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(OnWagesToggled));
            return;
        }
        OnWagesToggled();
    }

    void ShowView(string view)
    {
        // While any bridge operation runs, switching views is refused and the header is re-pushed
        // so it drops the click and shows the current view again.
        if (BridgeControl.IsAnyActive() && view != currentView)
        {
            PushHeaderState();
            return;
        }
        // Before startup only BEY may be shown; every other request shows the pairing panel, which
        // also leaves currentView unchanged.
        if (!startupCompleted && view != Resources.Messages.BEY())
        {
            ShowPairingPanel();
            return;
        }
        // A wages view requested while wages are off silently becomes BEw instead.
        if (view == Resources.Messages.BEX() || view == Resources.Messages.BEx())
        {
            if (!WagesToggle.IsWagesEnabled(null)) view = Resources.Messages.BEw();
        }
        currentView = view;
        UsageReporter.ReportEvent(view);
        // Views are built once and then reused, so a view keeps its state between visits.
        // CreateView's fallback Panel for an unknown name is cached the same way.
        if (!views.TryGetValue(view, out Control? control))
        {
            control = CreateView(view);
            views[view] = control;
        }
        // Clear only detaches the old view; it stays in the views cache and comes back the next
        // time it is shown.
        contentPanel.Controls.Clear();
        control.Dock = DockStyle.Fill;
        control.Visible = true;
        contentPanel.Controls.Add(control);
        // These three view types are refreshed each time they are shown, so their data reflects
        // changes made in other views.
        if (control is LedgerUsageReport usageReport) usageReport.Tick();
        if (control is VoucherInputForm vouchers) vouchers.RecalculateAll();
        if (control is UsagePanel usagePanel) usagePanel.Tick();
        PushHeaderState();
        WebViewHost.Activate(control);
        // Registration follows activation, so the web view host knows which control now owns the
        // visible area.
        WebViewManager.RegisterHostControl(control);
    }

    void ShowPairingPanel()
    {
        // Does nothing before the form is first shown; OnShown calls this again once isShown is
        // set.
        if (!isShown) return;
        // Created at most once per pairing round; CompleteStartup clears and disposes it, and
        // RestartPairing makes a new one if needed.
        pairingPanel ??= new PairingPanel(StartPairing);
        contentPanel.Controls.Clear();
        pairingPanel.Dock = DockStyle.Fill;
        pairingPanel.Visible = true;
        contentPanel.Controls.Add(pairingPanel);
        PushHeaderState();
        WebViewManager.RegisterHostControl(pairingPanel);
    }

    void StartPairing()
    {
        // Retry is ignored when the panel is gone or another bridge operation is running.
        if (pairingPanel is null || BridgeControl.IsAnyActive()) return;
        // Stops the previous notifier's polling before replacing it, so two notifiers never poll
        // for one panel.
        if (pairingNotifier is not null && pairingNotifier.CanShow) pairingNotifier.StopPolling();
        pairingNotifier = new LicenseNotifier(pairingPanel, OnPairingCompleted, null);
        pairingNotifier.Restart(false, null);
    }

    /// <summary>
    /// Keeps the BdT notice entry in step with the licence grace period; called at startup and on
    /// each licence state change.
    /// </summary>
    public void NotifySubscriptionStatus()
    {
        try
        {
            var info = LicenseManager.GetGracePeriodInfo();
            if (!info.IsLicensed)
            {
                // No entry is kept when the grace info reports not licensed.
                noticePanel.RemoveEntry(Resources.Messages.BdT());
                return;
            }
            var elapsed = LicenseManager.FormatDuration(info.ElapsedSinceCheck);
            var remaining = LicenseManager.FormatDuration(info.RemainingTrial);
            // Urgent once one day or less remains. For example, 20 hours left gives urgent = true
            // and the BEk title; 3 days left gives BdP.
            var urgent = info.RemainingTrial <= TimeSpan.FromDays(1);
            noticePanel.SetEntry(Resources.Messages.BdT(), new WebPanel.PanelEntry
            {
                title = urgent ? Resources.Messages.BEk() : Resources.Messages.BdP(),
                subtitle = Resources.Messages.BdP(),
                detail = Resources.Messages.BEy(),
                tooltip = Resources.Messages.BEZ() + elapsed + Resources.Messages.Gm() + Resources.Messages.e() + Resources.Messages.BEz() + remaining + Resources.Messages.t() + Resources.Messages.BeA()
            });
            // Shown at most once per window. For example, 13 hours since the last check with 3
            // days left is not urgent, but 13 hours is at least 12, so the notice appears once and
            // trialNoticeShown stops any repeat.
            if (!trialNoticeShown && (urgent || info.ElapsedSinceCheck >= TimeSpan.FromHours(12)))
            {
                trialNoticeShown = true;
                // until is the local clock plus the remaining grace period, formatted with the Bea
                // pattern.
                var until = DateTime.Now.Add(info.RemainingTrial).ToString(Resources.Messages.Bea());
                ShowNotice(Resources.Messages.BeB(), Resources.Messages.Beb() + elapsed + Resources.Messages.BeC() + remaining + Resources.Messages.Bec() + until + Resources.Messages.BeD(), urgent ? Resources.Messages.BEk() : Resources.Messages.BdP());
            }
        }
        catch
        {
        }
    }

    BridgeControl? GetActiveBridge()
    {
        // Only the current view counts, and only if it is a BridgeControl that is actually in
        // contentPanel and ready. Otherwise the pairing panel is used under the same two
        // conditions, and null means no bridge can show anything.
        if (views.TryGetValue(currentView ?? Resources.Messages.s(), out Control? view) && view is BridgeControl bridge && contentPanel.Controls.Contains(bridge) && bridge.IsReady()) return bridge;
        if (pairingPanel is not null && contentPanel.Controls.Contains(pairingPanel) && pairingPanel.IsReady()) return pairingPanel;
        return null;
    }

    void ShowNotice(string title, string message, string kind = "warn")
    {
        // Without a ready bridge the notice goes to FormHelper.ShowMessage, with two flags taken from
        // comparing kind with ar and BdP.
        void Show()
        {
            BridgeControl? bridge = GetActiveBridge();
            if (bridge is null)
            {
                FormHelper.ShowMessage(title, message, kind == Resources.Messages.ar(), kind == Resources.Messages.BdP());
                return;
            }
            noticeCounter++;
            // Each notice gets the key BjH plus the counter, for example BjH3 for the third one;
            // the response handler ignores every answer.
            bridge.Subscribe(Resources.Messages.BjH() + noticeCounter.ToString(), new BridgeControl.MessageBuilder(title, null, false).Instruction(kind).Paragraph(message).Action(Resources.Messages.aEA(), Resources.Messages.aRG(), Resources.Messages.Bds(), true, false, false, null, null, null), (_, _) => { }, null);
        }
        // On a visible form the display is posted, so it runs after the current message. Before
        // that, it waits for Shown and unhooks itself so it fires only once.
        if (Visible && IsHandleCreated)
        {
            BeginInvoke(new Action(Show));
            return;
        }
        EventHandler? onShown = null;
        onShown = (_, _) =>
        {
            Shown -= onShown;
            BeginInvoke(new Action(Show));
        };
        Shown += onShown;
    }

    public void NotifyTrialStatus()
    {
        try
        {
            DateTime? expiry = LicenseManager.GetKeyExpiryDate();
            // Whole days until expiry: an expiry 10 days ahead gives 10, today gives 0, three days
            // past gives -3. With no expiry date, days is int.MaxValue.
            int days = expiry.HasValue ? (expiry.Value - DateTime.Today).Days : int.MaxValue;
            bool dismissedToday = SqliteStore.GetValue(Resources.Messages.Bed()) == DateTime.Today.ToString(Resources.Messages.Bs());
            // Hidden when there is no expiry, more than 30 days remain, or the stored Bed date
            // equals today's date string. A dismissal therefore lasts until the date changes. Both
            // operands of | are always evaluated.
            if ((!expiry.HasValue || days > 30) | dismissedToday)
            {
                noticePanel.RemoveEntry(Resources.Messages.aZP());
                return;
            }
            var entry = new WebPanel.PanelEntry
            {
                title = days >= 0 ? Resources.Messages.BdP() : Resources.Messages.BEk(),
                subtitle = Resources.Messages.BeE(),
                isActive = true
            };
            if (days >= 0)
            {
                // Zero days uses the BeF wording. Otherwise the count is shown, with the s or BY
                // suffix picked by whether days is exactly 1.
                entry.detail = days != 0
                    ? Resources.Messages.Bee() + days + Resources.Messages.BcG() + (days == 1 ? Resources.Messages.s() : Resources.Messages.BY()) + Resources.Messages.Gg() + expiry.Value.ToString(Resources.Messages.NZ()) + Resources.Messages.oh()
                    : Resources.Messages.BeF() + expiry.Value.ToString(Resources.Messages.NZ()) + Resources.Messages.oh();
                entry.tooltip = Resources.Messages.Bef();
            }
            else
            {
                entry.detail = Resources.Messages.BeG() + expiry.Value.ToString(Resources.Messages.NZ()) + Resources.Messages.Bz();
                entry.tooltip = Resources.Messages.Beg();
            }
            // The action is registered under id aZP; OnNoticeAction joins the id and the action
            // name to recognise it.
            entry.actions.Add((Resources.Messages.aZP(), Resources.Messages.BeH(), true));
            noticePanel.SetEntry(Resources.Messages.aZP(), entry);
        }
        catch
        {
        }
    }

    void OnNoticeAction(string id, string action)
    {
        // The key is the entry id, then agZ, then the action name, and is matched against fixed
        // keys. An action with no matching key is ignored.
        var key = id + Resources.Messages.agZ() + action;
        if (key == Resources.Messages.Beh())
        {
            StartRenewal();
            // Re-run right away so the expiry entry reflects any change the renewal start made.
            NotifyTrialStatus();
            return;
        }
        if (key == Resources.Messages.BeI())
        {
            // Stores today's date under the key NotifyTrialStatus compares against, which hides
            // the expiry entry for the rest of the day.
            SqliteStore.SetValue(Resources.Messages.Bed(), DateTime.Today.ToString(Resources.Messages.Bs()));
            noticePanel.RemoveEntry(Resources.Messages.aZP());
            return;
        }
        if (key == Resources.Messages.Bei())
        {
            UsageReporter.CountUsage(Resources.Messages.Bej(), 1);
            // Fire and forget; InstallUpdateAsync does its own error reporting and guards against
            // a second run.
            _ = InstallUpdateAsync();
            return;
        }
        if (key == Resources.Messages.BeJ())
        {
            // Dismissal is ignored during a download so the progress entry stays visible.
            if (!isDownloading) noticePanel.RemoveEntry(Resources.Messages.Bdt());
        }
    }

    void StartRenewal()
    {
        // Renewal needs a bridge of its own, so nothing starts while another bridge operation
        // runs.
        if (BridgeControl.IsAnyActive()) return;
        BridgeControl? bridge = GetActiveBridge();
        if (bridge is null)
        {
            // With no ready bridge, switches to BEY (allowed even before startup) and takes that
            // view from the cache. It is not checked for readiness here.
            ShowView(Resources.Messages.BEY());
            bridge = views.TryGetValue(Resources.Messages.BEY(), out Control? view) ? view as BridgeControl : null;
        }
        if (bridge is null) return;
        // Stops any earlier renewal notifier that can still show, so two renewals never poll at
        // once. NotifyTrialStatus is the new notifier's completion callback, so the expiry entry
        // refreshes when renewal ends.
        if (renewalNotifier is not null && renewalNotifier.CanShow) renewalNotifier.StopPolling();
        renewalNotifier = new LicenseNotifier(bridge, NotifyTrialStatus, null);
        renewalNotifier.Restart(true, null);
    }

    public void CompleteStartup()
    {
        // The four notices and checks run on every call, including repeats. Only the part below
        // runs once, on the first call.
        NotifySubscriptionStatus();
        NotifyTrialStatus();
        CheckAiAccess();
        PromptPhoneLink();
        if (startupCompleted) return;
        startupCompleted = true;
        ShowView(Resources.Messages.BEw());
        // Fields are cleared first so nothing else reaches the panel. Disposal is posted because
        // this can be reached from OnPairingCompleted, the pairing notifier's callback, while the
        // panel is still in use.
        if (pairingPanel is not null && IsHandleCreated)
        {
            var panel = pairingPanel;
            var notifier = pairingNotifier;
            pairingPanel = null;
            pairingNotifier = null;
            BeginInvoke(new Action(() =>
            {
                notifier?.StopPolling();
                panel.Dispose();
            }));
        }
        // Creates the BeK view ahead of time without showing it, so it exists in the cache for
        // RefreshAllViews and later navigation.
        if (!views.ContainsKey(Resources.Messages.BeK())) views[Resources.Messages.BeK()] = CreateView(Resources.Messages.BeK());
    }

    async void CheckAiAccess()
    {
        // Runs once per window and not at all when the stored Bjs flag already equals BjT.
        if (aiCheckStarted || SqliteStore.GetValue(Resources.Messages.Bjs()) == Resources.Messages.BjT()) return;
        aiCheckStarted = true;
        try
        {
            bool? allowed = await AiGateway.a();
            // A null answer means the gateway gave no verdict. The method stops without storing
            // anything, so the check runs again next launch.
            if (!allowed.HasValue || IsDisposed) return;
            if (allowed.GetValueOrDefault())
            {
                SqliteStore.SetValue(Resources.Messages.Bjs(), Resources.Messages.BjT());
                return;
            }
            // Waits up to 40 rounds, 15 seconds apart (about ten minutes), for a visible, started
            // window with a ready, idle bridge. The first round checks immediately, and if none
            // qualifies no prompt is shown this run.
            for (int attempt = 0; attempt < 40 && !IsDisposed; attempt++)
            {
                var bridge = GetActiveBridge();
                if (Visible && startupCompleted && bridge is not null && !BridgeControl.IsAnyActive() && !bridge.HasPending())
                {
                    PromptAccessCode(bridge, null, Resources.Messages.s());
                    return;
                }
                await Task.Delay(TimeSpan.FromSeconds(15));
            }
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.Bjt(), ex);
        }
    }

    /// <summary>
    /// Re-shows itself with an error and the entered code until a code is accepted. Each call
    /// subscribes under the same Bep key, so the new form replaces the old one.
    /// </summary>
    void PromptAccessCode(BridgeControl bridge, string? error, string? code)
    {
        var builder = new BridgeControl.MessageBuilder(Resources.Messages.Bek(), null, false);
        builder.Paragraph(Resources.Messages.BeL());
        builder.Options(Resources.Messages.Ps(), Resources.Messages.Bel(), (Resources.Messages.BG(), Resources.Messages.BeM()), (Resources.Messages.Bem(), Resources.Messages.BeN()), (Resources.Messages.Ben(), 20), (Resources.Messages.BEC(), code ?? Resources.Messages.s()));
        if (!string.IsNullOrEmpty(error)) builder.Emphasis(error, Resources.Messages.BEk());
        builder.Action(Resources.Messages.aEA(), Resources.Messages.BeO(), Resources.Messages.BEN(), true, false, false, null, null, null).Action(Resources.Messages.Beo(), Resources.Messages.BeP(), Resources.Messages.Bds(), false, false, false, null, null, null);
        bridge.Subscribe(Resources.Messages.Bep(), builder, async (action, response) =>
        {
            // The aEA action just closes the form. Other actions are ignored while a submission is
            // in flight, so a second click cannot send the code twice.
            if (action == Resources.Messages.aEA()) return;
            if (action != Resources.Messages.Beo() || submittingCode) return;
            // Input is trimmed. An empty result re-prompts with the BoB error instead of calling
            // the gateway.
            string entered = (response.GetString(Resources.Messages.Bel()) ?? Resources.Messages.s()).Trim();
            if (entered.Length == 0)
            {
                PromptAccessCode(bridge, Resources.Messages.BoB(), Resources.Messages.s());
                return;
            }
            submittingCode = true;
            try
            {
                (bool ok, string message) = await AiGateway.a(entered);
                if (!ok)
                {
                    // A rejected code re-prompts with the gateway's message and keeps the entered
                    // text in the field.
                    PromptAccessCode(bridge, message, entered);
                    return;
                }
                // The flag is stored before unsubscribing, so CheckAiAccess skips the whole flow
                // on later launches.
                SqliteStore.SetValue(Resources.Messages.Bjs(), Resources.Messages.BjT());
                bridge.Unsubscribe(Resources.Messages.Bep());
                ShowNotice(Resources.Messages.Bob(), Resources.Messages.BoC(), Resources.Messages.ar());
            }
            finally
            {
                // Cleared even when the gateway call throws. Otherwise every later submit would be
                // ignored.
                submittingCode = false;
            }
        }, null);
    }

    async void PromptPhoneLink()
    {
        // Skipped when the BkI timestamp has ever been stored, so the phone prompt appears at most
        // once per installation.
        if (phonePromptStarted || !string.IsNullOrEmpty(SqliteStore.GetValue(Resources.Messages.BkI()))) return;
        phonePromptStarted = true;
        try
        {
            for (int attempt = 0; attempt < 40 && !IsDisposed; attempt++)
            {
                // The first wait is 4 seconds and later ones 15, so the 40 rounds cover about ten
                // minutes.
                await Task.Delay(TimeSpan.FromSeconds(attempt == 0 ? 4 : 15));
                var bridge = GetActiveBridge();
                if (Visible && startupCompleted && bridge is not null && !BridgeControl.IsAnyActive() && !bridge.HasPending())
                {
                    // The timestamp is saved before the prompt is shown, so the prompt is not
                    // offered again even if the user closes it.
                    SqliteStore.SetValue(Resources.Messages.BkI(), DateTime.UtcNow.ToString(Resources.Messages.Bs()));
                    var builder = new BridgeControl.MessageBuilder(Resources.Messages.Bki(), null, false)
                        .Options(Resources.Messages.BeU(), null, (Resources.Messages.vH(), new string[] { Resources.Messages.BkJ(), Resources.Messages.Bkj() }))
                        .Emphasis(Resources.Messages.BkK(), Resources.Messages.ar())
                        .Action(Resources.Messages.aEA(), Resources.Messages.Bkk(), Resources.Messages.BEN(), true, false, false, null, null, null)
                        .Action(Resources.Messages.BFx(), Resources.Messages.BkL(), Resources.Messages.Bds(), true, false, false, null, null, null);
                    bridge.Subscribe(Resources.Messages.Bkl(), builder, OnPhonePromptResult, null);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.BkM(), ex);
        }
    }

    public void SetUserNameOnce(string version)
    {
        // Keeps only the first version reported; later calls are ignored because nothing here
        // clears availableUpdate.
        if (availableUpdate is not null) return;
        availableUpdate = version;
        ShowUpdateNotice(null);
    }

    /// <summary>
    /// Writes the Bdt notice entry: an install offer when error is null, otherwise a failure entry
    /// whose tooltip holds the error text. Both replace the same entry.
    /// </summary>
    void ShowUpdateNotice(string? error)
    {
        var entry = new WebPanel.PanelEntry
        {
            title = error is null ? Resources.Messages.aWO() : Resources.Messages.BEk(),
            subtitle = Resources.Messages.BeQ(),
            isActive = true
        };
        if (error is null)
        {
            entry.detail = Resources.Messages.BEV() + availableUpdate + Resources.Messages.Beq();
            entry.tooltip = Resources.Messages.BeR() + LicenseManager.GetAppVersion() + Resources.Messages.Ber();
            entry.actions.Add((Resources.Messages.Bdt(), Resources.Messages.BeS(), true));
        }
        else
        {
            entry.detail = Resources.Messages.Bes();
            entry.tooltip = error;
            entry.actions.Add((Resources.Messages.Bdt(), Resources.Messages.BeT(), true));
        }
        noticePanel.SetEntry(Resources.Messages.Bdt(), entry);
    }

    public void SendFilesRequest(string version, string[] notes)
    {
        // The offer appears only when this window is the only visible form and its bridge is ready
        // and idle. Otherwise the call returns without showing anything.
        if (IsDisposed || !Visible || isDownloading) return;
        foreach (Form form in Application.OpenForms)
            if (form != this && form.Visible) return;
        BridgeControl? bridge = GetActiveBridge();
        if (bridge is null || BridgeControl.IsAnyActive() || bridge.HasPending()) return;
        // An earlier recorded version is kept; the prompt text still uses the version passed in.
        if (availableUpdate is null)
        {
            availableUpdate = version;
        }
        var current = LicenseManager.GetAppVersion();
        var builder = new BridgeControl.MessageBuilder(Resources.Messages.BEV() + version + Resources.Messages.Bet(), Resources.Messages.BeR() + current + Resources.Messages.Bz(), false);
        if (notes != null && notes.Length != 0) builder.Options(Resources.Messages.BeU(), null, (Resources.Messages.BG(), Resources.Messages.Beu()), (Resources.Messages.vH(), notes));
        builder.Paragraph(Resources.Messages.BeV()).Action(Resources.Messages.aEA(), Resources.Messages.Bev(), Resources.Messages.BEN(), true, false, false, null, null, null).Action(Resources.Messages.Bdt(), Resources.Messages.BeS(), Resources.Messages.Bds(), true, false, false, null, null, null);
        bridge.Subscribe(Resources.Messages.Bdt(), builder, (action, reply) =>
        {
            // The Bdt action starts the install. Any other answer, including closing the prompt,
            // passes version to LinkLauncher.OpenDownloadPage.
            if (action == Resources.Messages.Bdt()) _ = InstallUpdateAsync();
            else LinkLauncher.OpenDownloadPage(version);
        }, null);
    }

    async Task InstallUpdateAsync()
    {
        if (availableUpdate is null || isDownloading) return;
        isDownloading = true;
        // Starts at -2 so the first ReportPercent(-1) is not discarded as a repeat.
        int lastPercent = -2;
        long startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        void ReportPercent(int percent)
        {
            // Repeated values are dropped, so during an 81,920-byte chunked download the panel
            // changes only when the whole percent moves.
            if (percent == lastPercent || IsDisposed) return;
            lastPercent = percent;
            noticePanel.SetEntry(Resources.Messages.Bdt(), new WebPanel.PanelEntry
            {
                title = Resources.Messages.aWO(),
                subtitle = Resources.Messages.BeQ(),
                detail = Resources.Messages.Bjh() + availableUpdate,
                progress = percent,
                duration = startedAt
            });
        }
        void ReportCompleted()
        {
            noticePanel.SetEntry(Resources.Messages.Bdt(), new WebPanel.PanelEntry
            {
                title = Resources.Messages.aWO(),
                subtitle = Resources.Messages.BeQ(),
                detail = Resources.Messages.BjI(),
                tooltip = Resources.Messages.Bji(),
                progress = 100d,
                duration = startedAt
            });
        }
        // -1 is posted before any bytes arrive, because the download only reports once it knows a
        // Content-Length.
        ReportPercent(-1);
        string? error = await DownloadAndRunInstallerAsync(availableUpdate, ReportPercent, ReportCompleted);
        // On success the installer has already called Application.Exit. A returned error switches
        // the entry back to a retry notice.
        isDownloading = false;
        if (!IsDisposed && error is not null) ShowUpdateNotice(error);
    }

    /// <summary>
    /// Uses synchronous Invoke, so a worker calling this waits until the UI has applied the change.
    /// Nothing runs once the form is disposed.
    /// </summary>
    void RunOnUiThread(Action action)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            Invoke(action);
            return;
        }
        action();
    }

    /// <summary>
    /// Returns null after a successful launch and exit, or the error text that InstallUpdateAsync
    /// shows in the notice entry.
    /// </summary>
    async Task<string?> DownloadAndRunInstallerAsync(string version, Action<int> onPercent, Action onDone)
    {
        // Without a validated hash nothing is downloaded; the user is told the version and the
        // result is an error text.
        string? expectedHash = LicenseManager.GetValidatedSha256();
        if (expectedHash is null)
        {
            RunOnUiThread(() => ShowNotice(Resources.Messages.BjJ(), Resources.Messages.Bjj() + Resources.Messages.BjK() + version + Resources.Messages.WA() + Resources.Messages.aC() + Resources.Messages.Bjk(), Resources.Messages.BdP()));
            return Resources.Messages.BjU() + version + Resources.Messages.WA() + Resources.Messages.aC() + Resources.Messages.Bjk();
        }
        // A new GUID-named folder per attempt, so the CreateNew below never meets an older
        // installer file.
        string folder = Path.Combine(Path.GetTempPath(), Resources.Messages.Bju() + Guid.NewGuid().ToString(Resources.Messages.bI()));
        string installer = Path.Combine(folder, Resources.Messages.BjV());
        bool launched = false;
        try
        {
            Directory.CreateDirectory(folder);
            // ResponseHeadersRead starts streaming as soon as headers arrive instead of buffering
            // the whole installer in memory.
            using (HttpResponseMessage response = await http.GetAsync(Resources.Messages.Bjv(), HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                long? total = response.Content.Headers.ContentLength;
                using (Stream source = await response.Content.ReadAsStreamAsync())
                using (var target = new FileStream(installer, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[81920];
                    long written = 0L;
                    int read;
                    while ((read = await source.ReadAsync(buffer.AsMemory())) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read));
                        written += read;
                        // Progress is reported only when the server gave a positive
                        // Content-Length. For example, with 200,000 bytes, 81,920 written gives 40
                        // (integer division of 8,192,000 by 200,000), 163,840 gives 81 and the
                        // last chunk gives 100.
                        if (total.HasValue && total.Value > 0)
                        {
                            int percent = (int)(written * 100 / total.Value);
                            RunOnUiThread(() => onPercent(percent));
                        }
                    }
                }
            }
            // The file is re-opened for reading only after the write stream's using block has
            // closed and flushed it.
            using (var file = new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] actual = SHA256.HashData(file);
                // A malformed expected hash makes FromHexString throw, and that ends in the
                // general failure notice below.
                byte[] expected = Convert.FromHexString(expectedHash);
                // FixedTimeEquals compares every byte whatever the first mismatch, and returns
                // false when the lengths differ.
                if (!CryptographicOperations.FixedTimeEquals(actual, expected))
                {
                    PageFetcher.LogError(Resources.Messages.BjW(), new Exception(Resources.Messages.Bjw() + expectedHash + Resources.Messages.BjX() + Convert.ToHexString(actual).ToLowerInvariant()));
                    RunOnUiThread(() => ShowNotice(Resources.Messages.BjL(), Resources.Messages.Bjl(), Resources.Messages.BEk()));
                    return Resources.Messages.Bjx();
                }
                RunOnUiThread(onDone);
                // Gives the UI a moment to show the completed entry before the installer starts.
                await Task.Delay(500);
                Process.Start(new ProcessStartInfo
                {
                    FileName = installer,
                    UseShellExecute = true
                });
                // Set only after Process.Start returns, so the finally block keeps the folder for
                // the running installer. A failed start still deletes it.
                launched = true;
            }
            // Exit raises FormClosing with ApplicationExitCall, which OnFormClosing does not
            // cancel.
            Application.Exit();
            return null;
        }
        catch (Exception ex)
        {
            RunOnUiThread(() => ShowNotice(Resources.Messages.BjM(), Resources.Messages.Bjm() + ex.Message + Resources.Messages.atw() + Resources.Messages.BjN() + version + Resources.Messages.WA() + Resources.Messages.aC() + Resources.Messages.Bz(), Resources.Messages.BdP()));
            return Resources.Messages.BjY() + version + Resources.Messages.WA() + Resources.Messages.aC() + Resources.Messages.Bz();
        }
        finally
        {
            // Every unlaunched outcome, including a hash mismatch or a thrown error, removes the
            // temp folder. A failed delete is ignored.
            if (!launched)
            {
                try
                {
                    Directory.Delete(folder, true);
                }
                catch
                {
                }
            }
        }
    }

    public void RestartPairing(string message)
    {
        // Puts the window back into pre-startup mode: ShowView again routes to pairing, and the
        // emptied cache makes later views get built again.
        startupCompleted = false;
        foreach (Control control in views.Values) control.Dispose();
        views.Clear();
        pairingPanel ??= new PairingPanel(StartPairing);
        // Puts the panel into its error state with the given message before it is shown.
        pairingPanel.Acknowledge(message);
        ShowPairingPanel();
    }

    void OpenViewFromLink(string link)
    {
        // A link is a view name with an optional argument after the first colon. For example
        // "abc:42" navigates to "abc" with argument "42", and "abc" alone has no argument.
        int separator = (link ?? Resources.Messages.s()).IndexOf(':');
        string? argument = separator < 0 ? null : link!.Substring(separator + 1);
        if (separator >= 0) link = link!.Substring(0, separator);
        NavigateTo(link!);
        // The argument is delivered only if navigation actually reached that view. A refused or
        // deferred navigation leaves currentView unchanged, so it is dropped.
        if (argument is not null && currentView == link && views.TryGetValue(link!, out Control? view) && view is ReconciliationReport report) report.Acknowledge(argument);
        if (argument == Resources.Messages.BeW() && currentView == link && views.TryGetValue(link!, out Control? other) && other is ListenerForm listener) listener.HasPending();
    }

    void OnHeaderMessage(string message)
    {
        // While a bridge operation runs, every header action is refused and the header is reset to
        // the real state.
        if (BridgeControl.IsAnyActive())
        {
            PushHeaderState();
            return;
        }
        if (message.StartsWith(Resources.Messages.Bew(), StringComparison.Ordinal))
        {
            // The text after the first three characters is passed to NavigateTo as the view name.
            NavigateTo(message.Substring(3));
            return;
        }
        if (message.StartsWith(Resources.Messages.BeX(), StringComparison.Ordinal))
        {
            // The text after the first eight characters must parse to an in-range index into
            // companies. Anything else just re-syncs the header.
            if (int.TryParse(message.Substring(8), out int index) && index >= 0 && index < companies.Count)
            {
                // confirm is true here, so a header click can still be refused by an active bridge
                // or by the BEY view.
                SelectCompany(companies[index], true);
                return;
            }
            PushHeaderState();
            return;
        }
        if (message == Resources.Messages.Bex())
        {
            StartAllocation();
            return;
        }
        if (message == Resources.Messages.BeY()) StartSync();
    }

    void NavigateTo(string view)
    {
        // Wages views are refused while wages are off, and the header is re-pushed so its
        // selection snaps back.
        if (string.IsNullOrEmpty(view)) return;
        if (view == Resources.Messages.BEX() || view == Resources.Messages.BEx())
        {
            if (!WagesToggle.IsWagesEnabled(null))
            {
                PushHeaderState();
                return;
            }
        }
        // The BEY panel may ask to confirm leaving. The callback re-runs this navigation after
        // confirmation, and for now the header is reset.
        if (!CanLeaveCurrentView(view, () => NavigateTo(view)))
        {
            PushHeaderState();
            return;
        }
        ShowView(view);
    }

    void StartAccountRefreshTimer()
    {
        // Runs on the thread pool. The header is re-pushed only when the unavailable state
        // actually flips across the refresh.
        void RefreshInBackground() => Task.Run(() =>
        {
            AccountSession.SyncAccountState();
            bool wasUnavailable = RemoteApi.IsUnavailable();
            RemoteApi.RefreshBlockedState();
            if (wasUnavailable != RemoteApi.IsUnavailable())
            {
                try
                {
                    // The try covers the handle being destroyed between the IsDisposed check and
                    // BeginInvoke.
                    if (!IsDisposed) BeginInvoke(new Action(PushHeaderState));
                }
                catch
                {
                }
            }
        });
        // One refresh right away, then every 15 minutes (900,000 ms). The timer is disposed with
        // the form.
        RefreshInBackground();
        var timer = new System.Windows.Forms.Timer { Interval = 900000 };
        timer.Tick += (_, _) => RefreshInBackground();
        timer.Start();
        Disposed += (_, _) => timer.Dispose();
    }

    void StartPopupTimers()
    {
        var refreshTimer = new System.Windows.Forms.Timer { Interval = 120000 };
        // The first refresh comes 2 minutes after showing, then the interval is raised to 15
        // minutes on that first tick.
        refreshTimer.Tick += (_, _) =>
        {
            refreshTimer.Interval = 900000;
            RunUpdateInBackground();
        };
        refreshTimer.Start();
        // Every 20 seconds at most one queued popup is offered; ShowNextPopup decides whether it
        // may appear.
        var popupTimer = new System.Windows.Forms.Timer { Interval = 20000 };
        popupTimer.Tick += (_, _) => ShowNextPopup();
        popupTimer.Start();
        Disposed += (_, _) =>
        {
            refreshTimer.Dispose();
            popupTimer.Dispose();
        };
    }

    void ShowNextPopup()
    {
        try
        {
            // Popups wait until the window is started, visible, not minimized, the only visible
            // form, and has a ready, idle bridge.
            if (IsDisposed || !Visible || WindowState == FormWindowState.Minimized || !startupCompleted) return;
            if (!PopupQueue.HasPending()) return;
            foreach (Form form in Application.OpenForms)
                if (form != this && form.Visible) return;
            BridgeControl? bridge = GetActiveBridge();
            if (bridge is null || BridgeControl.IsAnyActive() || bridge.HasPending()) return;
            PopupQueue.PopupEntry? popup = PopupQueue.NextPopup();
            if (popup is null) return;
            var builder = new BridgeControl.MessageBuilder(popup.Url, null, false);
            // These two builder settings are fixed for every popup.
            builder.Values[Resources.Messages.Bey()] = Resources.Messages.BeZ();
            builder.Values[Resources.Messages.Bez()] = Resources.Messages.BFA();
            // Each parsed section of the popup's text becomes either a list element or a paragraph
            // joined with FQ.
            foreach ((bool isList, string[] lines) in PopupQueue.ParseSections(popup.Title))
            {
                if (isList) builder.Options(Resources.Messages.BeU(), null, (Resources.Messages.vH(), lines));
                else builder.Paragraph(string.Join(Resources.Messages.FQ(), lines));
            }
            builder.Action(Resources.Messages.aEA(), Resources.Messages.BEq(), Resources.Messages.BEN(), true, false, false, null, null, null);
            // A second button is added only when the popup carries a label.
            if (popup.Label.Length > 0) builder.Action(Resources.Messages.BFa(), popup.Label, Resources.Messages.Bds(), true, false, false, null, null, null);
            // Recorded before the popup is subscribed, so it is counted whatever the user later
            // does.
            PopupQueue.RecordFailure(popup);
            bridge.Subscribe(Resources.Messages.BFB() + popup.Key.ToString(), builder, (action, _) =>
            {
                if (action == Resources.Messages.BFa())
                {
                    // For the BFa button: a trusted endpoint sends the device auth token to
                    // AiGateway.B on a worker, while any other non-empty URL is passed to
                    // AiGateway.B directly. Either way the popup is marked seen.
                    string url = PopupQueue.SanitizeUrl(popup.Campaign);
                    if (DeviceRegistry.IsTrustedEndpoint(url)) Task.Run(() => AiGateway.B(DeviceRegistry.GetAuthToken()));
                    else if (url.Length > 0) AiGateway.B(url);
                    Task.Run(() => PopupQueue.MarkSeen(popup));
                    return;
                }
                // Every other answer, including closing, dismisses the popup on a worker thread.
                Task.Run(() => PopupQueue.Dismiss(popup));
            }, null);
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.BFb(), ex);
        }
    }

    void PushHeaderState()
    {
        if (headerPanel is null) return;
        try
        {
            // The whole header state is rebuilt and posted on every call, not as a diff, so the
            // header can always redraw from the latest message.
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    writer.WriteString(Resources.Messages.aWM(), AppInfo.A);
                    writer.WriteStartArray(Resources.Messages.Rr());
                    foreach (string company in companies)
                    {
                        writer.WriteStringValue(company ?? Resources.Messages.s());
                    }
                    writer.WriteEndArray();
                    // -1 when selectedCompany is not in the list, for example before any company
                    // is chosen.
                    writer.WriteNumber(Resources.Messages.BFC(), companies.IndexOf(selectedCompany));
                    writer.WriteString(Resources.Messages.BFc(), currentView ?? Resources.Messages.BEw());
                    writer.WriteString(Resources.Messages.ahr(), statusText ?? Resources.Messages.s());
                    writer.WriteBoolean(Resources.Messages.ar(), isServerConnected);
                    writer.WriteBoolean(Resources.Messages.BEX(), WagesToggle.IsWagesEnabled(null));
                    writer.WriteBoolean(Resources.Messages.qT(), FeatureFlags.IsListenerEnabled());
                    writer.WriteBoolean(Resources.Messages.BFD(), RemoteApi.IsUnavailable());
                    // The busy flag lets the header disable its controls while a bridge operation
                    // runs.
                    writer.WriteBoolean(Resources.Messages.azM(), BridgeControl.IsAnyActive());
                    writer.WriteEndObject();
                }
                headerPanel.PostJson(Encoding.UTF8.GetString(stream.ToArray()));
            }
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.BFd(), ex);
        }
    }

    void PreloadViews()
    {
        // Two views are built in the background after showing, one per 1.2-second tick, so their
        // first visit is quicker.
        var pending = new Queue<(string, string)>(new[]
        {
            (Resources.Messages.BFE(), Resources.Messages.BFe()),
            (Resources.Messages.BFF(), Resources.Messages.BFf()),
        });
        var timer = new System.Windows.Forms.Timer { Interval = 1200 };
        timer.Tick += (_, _) =>
        {
            // The timer stops and disposes itself once the queue is empty or the form is gone.
            if (pending.Count == 0 || IsDisposed)
            {
                timer.Stop();
                timer.Dispose();
                return;
            }
            var (name, requirement) = pending.Dequeue();
            // An entry whose view already exists, or whose WebView runtime requirement is unmet,
            // is dequeued and skipped without a retry.
            if (views.ContainsKey(name) || !WebViewManager.IsRuntimeAvailable(requirement)) return;
            try
            {
                WebViewManager.AppendLog(Resources.Messages.Bjn() + name);
                Control control = CreateView(name);
                views[name] = control;
                control.Visible = false;
                control.Dock = DockStyle.Fill;
                // Added hidden to contentPanel so the control initialises now. The next ShowView
                // clears contentPanel and re-adds whichever view is chosen.
                contentPanel.Controls.Add(control);
            }
            catch (Exception exception)
            {
                PageFetcher.LogError(Resources.Messages.BjO(), exception);
            }
        };
        timer.Start();
    }

    Control CreateView(string view)
    {
        // Null and unknown names both give an empty Panel; ShowView caches it like any other view.
        if (view is null) return new Panel();
        if (view == Resources.Messages.BFE()) return new VoucherInputForm();
        if (view == Resources.Messages.BEw()) return new UsagePanel(OpenViewFromLink);
        if (view == Resources.Messages.BFG()) return new BillExporter();
        if (view == Resources.Messages.BFH()) return new BillReport();
        if (view == Resources.Messages.BFg()) return new SnapshotReport();
        // When the feature flag is off this view is an empty Panel, and that choice stays in the
        // cache.
        if (view == Resources.Messages.BFh()) return FeatureFlags.IsListenerEnabled() ? new ListenerForm() : new Panel();
        if (view == Resources.Messages.BEX()) return new ForecastModel();
        if (view == Resources.Messages.BFI()) return new ReconciliationReport();
        if (view == Resources.Messages.aa()) return new ResultsPanel();
        if (view == Resources.Messages.BeK()) return new LedgerUsageReport();
        if (view == Resources.Messages.BEx()) return new JournalExport();
        if (view == Resources.Messages.BEY()) return new PaymentTermsPanel();
        if (view == Resources.Messages.BFF()) return new ImportPanel();
        if (view == Resources.Messages.BFi()) return new PurchaseReportForm(OpenViewFromLink);
        return new Panel();
    }

    void ShowReminders(List<ReminderRegistry.ReminderEntry> reminders)
    {
        var lines = new List<string>();
        // The notice kind is ar only when every reminder's B() is true, and BdP otherwise.
        var allDone = true;
        foreach (var entry in reminders)
        {
            lines.Add(entry.GetText());
            allDone &= entry.IsOpen();
        }
        ShowNotice(Resources.Messages.BFJ(), string.Join(Resources.Messages.atw(), lines), allDone ? Resources.Messages.ar() : Resources.Messages.BdP());
    }

    void LoadCompanies(bool promptIfMany = true)
    {
        try
        {
            // An unreachable server is turned into an exception so the catch marks the connection
            // down with BFk and BFL.
            if (!PageFetcher.IsServerReachable(PageFetcher.ProbeTimeout)) throw new PageFetcher.RetryExhaustedException(Resources.Messages.BFj());
            var reminders = ReminderRegistry.GetOpenReminders();
            if (reminders.Count > 0)
            {
                ShowReminders(reminders);
            }
            companies.Clear();
            // Rebuilds the list from the catalog. A null name becomes Resources.Messages.s().
            foreach (ProfileInfo profile in CompanyCatalog.LoadCompanyList()) companies.Add(profile.Name ?? Resources.Messages.s());
            if (companies.Count > 0)
            {
                var saved = SqliteStore.GetValue(Resources.Messages.J());
                // A saved company still in the list is reselected without confirmation. With
                // several names and no usable saved one the user is prompted, and a single name is
                // selected automatically.
                var index = string.IsNullOrWhiteSpace(saved) ? -1 : companies.IndexOf(saved);
                if (index >= 0) SelectCompany(companies[index], false);
                else if (companies.Count > 1)
                {
                    if (promptIfMany) PromptCompanySelection();
                }
                else SelectCompany(companies[0], false);
            }
            // The connection is marked up even when the catalog returned no companies.
            SetConnectionState(true, Resources.Messages.BFK(), null);
        }
        catch
        {
            SetConnectionState(false, Resources.Messages.BFk(), Resources.Messages.BFL());
        }
        PushHeaderState();
    }

    async void PromptCompanySelection()
    {
        // Skipped while a prompt is already open, when fewer than two companies exist, or after
        // disposal.
        if (choosingCompany || companies.Count < 2 || IsDisposed) return;
        if (!Visible)
        {
            // Before the form is visible, the prompt is posted to run once from Shown and then
            // unhooks itself.
            EventHandler? onShown = null;
            onShown = (_, _) =>
            {
                Shown -= onShown;
                BeginInvoke(new Action(PromptCompanySelection));
            };
            Shown += onShown;
            return;
        }
        // A company chosen meanwhile, by saved setting, reminder or user, makes the prompt
        // unnecessary.
        if (!string.IsNullOrWhiteSpace(selectedCompany)) return;
        BridgeControl? bridge = null;
        if (views.TryGetValue(currentView ?? Resources.Messages.s(), out Control? view) && view is BridgeControl current && current.IsReady()) bridge = current;
        if (bridge is null)
        {
            ShowView(Resources.Messages.BEw());
            bridge = views.TryGetValue(Resources.Messages.BEw(), out Control? home) ? home as BridgeControl : null;
        }
        if (bridge is null)
        {
            // With no bridge to ask, the first company is selected so the window is never left
            // without a choice.
            SelectCompany(companies[0], false);
            return;
        }
        choosingCompany = true;
        try
        {
            var options = new List<string>(companies);
            var (_, response) = await bridge.RequestAsync(Resources.Messages.Qz(), new BridgeControl.MessageBuilder(Resources.Messages.BjR(), Resources.Messages.Bjr(), false).Options(Resources.Messages.BFq(), Resources.Messages.Qz(), (Resources.Messages.BG(), Resources.Messages.cy()), (Resources.Messages.rV(), options), (Resources.Messages.BEC(), options[0])).Action(Resources.Messages.ar(), Resources.Messages.BjS(), Resources.Messages.Bds(), true, false, false, null, null, null));
            string? chosen = response?.GetString(Resources.Messages.Qz());
            // A blank answer or a name no longer in the list falls back to the first company.
            if (string.IsNullOrWhiteSpace(chosen) || !companies.Contains(chosen)) chosen = companies[0];
            // Checked again after the await, because a poll or reminder may have selected a
            // company while the prompt was open.
            if (string.IsNullOrWhiteSpace(selectedCompany)) SelectCompany(chosen, false);
        }
        finally
        {
            choosingCompany = false;
        }
    }

    void StartStatusMonitoring()
    {
        // Server status events are bridged into the header state. The matching unsubscribe and
        // timer stop run on FormClosed.
        PageFetcher.StatusChanged += OnServerStatusChanged;
        FormClosed += OnFormClosedStopMonitoring;
        statusTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        statusTimer.Tick += OnStatusTick;
        statusTimer.Start();
        Activated += OnActivated;
    }

    void OnServerStatusChanged(PageFetcher.ServerStatus status)
    {
        // Can be called from the poll worker, so the update is posted to the UI thread.
        // InvalidOperationException covers a handle torn down after the check.
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(new Action(() => ApplyServerStatus(status)));
        }
        catch (InvalidOperationException)
        {
        }
    }

    void ApplyServerStatus(PageFetcher.ServerStatus status)
    {
        bool available = status == PageFetcher.ServerStatus.Available;
        // While the selected company is missing, Available is ignored so the missing-company
        // status from ApplyCompanyList is not overwritten.
        if (available && companyMissing) return;
        // Degraded gives the BFk text with the BFL detail; any other unavailable status gives BFl
        // with BFM.
        SetConnectionState(available, available ? Resources.Messages.BFK() : (status == PageFetcher.ServerStatus.Degraded ? Resources.Messages.BFk() : Resources.Messages.BFl()), status == PageFetcher.ServerStatus.Degraded ? Resources.Messages.BFL() : Resources.Messages.BFM());
    }

    void SetConnectionState(bool connected, string text, string? detail = null)
    {
        // Nothing is done when both the connection flag and the text are unchanged, which avoids
        // pushing the header every poll.
        if (isServerConnected == connected && statusText == text) return;
        bool changed = isServerConnected != connected;
        isServerConnected = connected;
        statusText = text;
        PushHeaderState();
        // The home usage panel is updated when the connection flips and on every disconnected
        // update, with azo as the default detail.
        if (changed || !connected)
        {
            if (views.TryGetValue(Resources.Messages.BEw(), out Control? view) && view is UsagePanel usage) usage.Apply(connected, detail ?? Resources.Messages.azo());
        }
    }

    void PollCompanies()
    {
        // Skips the tick while a previous poll is still running; the worker releases the flag in
        // its finally.
        if (Interlocked.Exchange(ref pollInProgress, 1) == 1) return;
        var settled = isServerConnected || companyMissing;
        // The active window polls on every 2-second tick, a minimized one every 30 seconds, and
        // any other every 15.
        var interval = Form.ActiveForm == this ? TimeSpan.Zero : (WindowState == FormWindowState.Minimized ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(15));
        var due = DateTime.UtcNow - lastPoll >= interval;
        Task.Run(() =>
        {
            try
            {
                // A one-second reachability probe. On failure the status becomes Degraded and an
                // issue report with a null list is sent.
                if (!PageFetcher.IsServerReachable(TimeSpan.FromSeconds(1)))
                {
                    OnServerStatusChanged(PageFetcher.ServerStatus.Degraded);
                    BillSyncService.SendIssueReport(null);
                    return;
                }
                if (PageFetcher.IsBusy || PageFetcher.IsRecentlyActive(TimeSpan.FromSeconds(5))) return;
                // Only a settled window (connected, or known to be missing its company) can skip a
                // poll that is not due. For example, an inactive window polled 8 seconds ago and
                // connected returns here, while an unconnected one refreshes on every tick.
                if (!due & settled) return;
                lastPoll = DateTime.UtcNow;
                // Fetches names with a 10-second limit. The result becomes the baseline for the
                // next poll's comparison.
                var current = CompanyCatalog.RefreshCompanyNames(TimeSpan.FromSeconds(10));
                BillSyncService.SendIssueReport(current);
                var previous = knownCompanies;
                knownCompanies = current;
                var reminders = new List<ReminderRegistry.ReminderEntry>();
                if (previous != null)
                {
                    var removed = previous.Where(name => !current.Contains(name)).ToList();
                    var added = current.Where(name => !previous.Contains(name)).ToList();
                    // Reminders are loaded only when names were both removed and added in the same
                    // poll, as a rename would produce.
                    if (removed.Count > 0 && added.Count > 0) reminders = ReminderRegistry.GetOpenReminders();
                    if (added.Count > 0)
                    {
                        try { DataRefresher.Reset(); } catch { }
                    }
                }
                // A refresh is requested while unsettled or when any new name appears, at most
                // once per 30 seconds.
                if (!settled || (previous != null && current.Any(name => !previous.Contains(name))))
                {
                    if (DateTime.UtcNow - lastScheduledRefresh > TimeSpan.FromSeconds(30))
                    {
                        lastScheduledRefresh = DateTime.UtcNow;
                        RefreshScheduler.RequestRefresh();
                    }
                }
                if (IsHandleCreated)
                {
                    // The result is applied on the UI thread. If the handle does not exist, the
                    // fetched list is dropped but knownCompanies still keeps it.
                    BeginInvoke(new Action(() => ApplyCompanyList(current, reminders)));
                }
            }
            catch { }
            finally { Interlocked.Exchange(ref pollInProgress, 0); }
        });
    }

    void ApplyCompanyList(List<string> names, List<ReminderRegistry.ReminderEntry> reminders)
    {
        if (IsDisposed) return;
        if (reminders.Count > 0)
        {
            ShowReminders(reminders);
            // IsSelectedReminder matches an entry whose B() is true and whose A() equals the
            // selected company; that entry's a() is then selected.
            var match = reminders.FirstOrDefault(IsSelectedReminder);
            if (match != null) SelectCompany(match.GetCompanyToSelect(), false);
        }
        // With nothing selected, a saved company in the new list is restored, or the only name is
        // taken.
        if (string.IsNullOrWhiteSpace(selectedCompany) && names.Count > 0)
        {
            var saved = SqliteStore.GetValue(Resources.Messages.J());
            if (!string.IsNullOrWhiteSpace(saved) && names.Contains(saved)) SelectCompany(saved, false);
            else if (names.Count == 1) SelectCompany(names[0], false);
        }
        var merged = new List<string>(names);
        // A selected company the server no longer lists is appended to the header list, so the
        // header still shows what is selected.
        var present = string.IsNullOrWhiteSpace(selectedCompany) || names.Contains(selectedCompany);
        if (!present) merged.Add(selectedCompany);
        // The list is replaced and the header pushed only when the order or content actually
        // changed.
        if (!merged.SequenceEqual(companies))
        {
            companies.Clear();
            companies.AddRange(merged);
            PushHeaderState();
        }
        companyMissing = !present;
        // A missing company shows as disconnected, with its name built into both the status text
        // and the detail.
        SetConnectionState(present, present ? Resources.Messages.BFK() : Resources.Messages.pF() + selectedCompany + Resources.Messages.BFm(), Resources.Messages.azN() + selectedCompany + Resources.Messages.azn());
        if (string.IsNullOrWhiteSpace(selectedCompany) && names.Count > 1) PromptCompanySelection();
    }

    void SelectCompany(string company, bool confirm = true)
    {
        // A blank name or the current company only re-syncs the header, so a header that showed a
        // different pick snaps back.
        if (string.IsNullOrWhiteSpace(company) || company == selectedCompany) { PushHeaderState(); return; }
        // With confirm, an active bridge or an objecting BEY view blocks the switch. The callback
        // re-runs the switch with confirm true once leaving is confirmed.
        if (confirm && (BridgeControl.IsAnyActive() || !CanLeaveCurrentView(null, () => SelectCompany(company, true))))
        { PushHeaderState(); return; }
        selectedCompany = company;
        // Every view is refreshed for the new company; RefreshAllViews also saves it as the
        // default for the next launch.
        RefreshAllViews();
        PushHeaderState();
    }

    bool CanLeaveCurrentView(string? target, Action? onConfirmed = null)
    {
        // Only leaving the BEY view can be blocked; moving to BEY itself is always allowed.
        if (currentView != Resources.Messages.BEY() || target == Resources.Messages.BEY()) return true;
        if (!views.TryGetValue(Resources.Messages.BEY(), out Control? view)) return true;
        // If the cached BEY view is a PaymentTermsPanel, its AddActiveChanged result decides, and
        // it is handed the callback to run once leaving is confirmed. Any other control allows
        // leaving.
        return view is not PaymentTermsPanel panel || panel.AddActiveChanged(onConfirmed);
    }

    public void RefreshAllViews()
    {
        var company = selectedCompany;
        // Nothing is refreshed or saved while no company is selected.
        if (string.IsNullOrWhiteSpace(company)) return;
        SqliteStore.SetValue(Resources.Messages.J(), company);
        foreach (Control control in views.Values)
        {
            // Each view is refreshed in its own try, so one failing view is logged by type name
            // without stopping the rest.
            try
            {
                if (control is VoucherInputForm vouchers) vouchers.SwitchVoucher();
                else if (control is IRefreshableView view) view.RefreshView();
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Resources.Messages.BFN() + control.GetType().Name, ex);
            }
        }
        // Finishes by leaving any wages view that is now disabled and re-pushing the header.
        OnWagesToggled();
    }

    public void RefreshOpenViews(bool includeVouchers = false)
    {
        foreach (Control control in views.Values)
        {
            try
            {
                // Forecast and import views are never refreshed here, and the voucher view only
                // when includeVouchers is true.
                if (control is ForecastModel) continue;
                if (control is ImportPanel) continue;
                if (control is VoucherInputForm vouchers)
                {
                    if (includeVouchers) vouchers.HasPending();
                    continue;
                }
                if (control is IRefreshableView view) view.RefreshView();
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Resources.Messages.BFn() + control.GetType().Name, ex);
            }
        }
    }

    public List<Bill> GetContactList()
    {
        var vouchers = views.TryGetValue(Resources.Messages.BFE(), out Control? view) ? view as VoucherInputForm : null;
        // Empty when the voucher view has not been created yet.
        return vouchers?.GetVoucherList() ?? new List<Bill>();
    }

    BridgeControl? BeginBridgeWork(string title, string detail)
    {
        BridgeControl? bridge = null;
        // Uses the current view only if it is a ready bridge attached to contentPanel. Otherwise
        // it switches to BEw and uses that view whether or not it is ready, and null means no work
        // could start.
        if (views.TryGetValue(currentView ?? Resources.Messages.s(), out Control? view) && view is BridgeControl current && contentPanel.Controls.Contains(current) && current.IsReady()) bridge = current;
        if (bridge is null)
        {
            ShowView(Resources.Messages.BEw());
            bridge = views.TryGetValue(Resources.Messages.BEw(), out Control? home) ? home as BridgeControl : null;
        }
        bridge?.BeginWork(title, detail, null);
        return bridge;
    }

    async void StartSync()
    {
        if (BridgeControl.IsAnyActive()) return;
        // Passes itself as the callback, so a sync refused by the BEY view starts again after the
        // user confirms leaving.
        if (!CanLeaveCurrentView(null, StartSync)) return;
        BridgeControl? bridge = BeginBridgeWork(Resources.Messages.Bjy(), Resources.Messages.BjZ());
        if (bridge is null) return;
        try
        {
            await SyncCompanyAsync(bridge);
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.Bjz(), ex);
            bridge.SendMessage(Resources.Messages.BKA(), ex.Message, Resources.Messages.BEk());
        }
    }

    async Task SyncCompanyAsync(BridgeControl bridge)
    {
        string? company = selectedCompany;
        // The user is asked only when nothing is selected and there are several companies. With
        // exactly one unselected company the sync stops at the error below.
        if (string.IsNullOrWhiteSpace(company) && companies.Count > 1)
        {
            var options = new List<object>();
            foreach (string name in companies)
            {
                options.Add(BridgeControl.MessageBuilder.Columns(name, null, null, false));
            }
            var (action, response) = await bridge.CallAsync(Resources.Messages.Qz(), new BridgeControl.MessageBuilder(Resources.Messages.BjR(), Resources.Messages.BKM(), false).Options(Resources.Messages.BKm(), Resources.Messages.Qz(), (Resources.Messages.vH(), options), (Resources.Messages.BEC(), companies[0])).Action(Resources.Messages.aEA(), Resources.Messages.BFs(), Resources.Messages.BEN(), true, false, false, null, null, null).Action(Resources.Messages.ar(), Resources.Messages.BKN(), Resources.Messages.Bds(), true, false, false, Resources.Messages.Qz(), null, null));
            // Any answer other than ar ends the work without syncing.
            if (action != Resources.Messages.ar())
            {
                bridge.Complete();
                return;
            }
            company = response.GetString(Resources.Messages.Qz());
            // The chosen name becomes the selection only if it is in the list. The sync below
            // still uses the name returned.
            if (companies.Contains(company)) SelectCompany(company, false);
        }
        if (string.IsNullOrWhiteSpace(company))
        {
            bridge.SendMessage(Resources.Messages.BKn(), PageFetcher.DescribeBaseUrl(), Resources.Messages.BEk());
            return;
        }
        // The report runs as a bridge job. Its result handler catches its own failures because no
        // caller is awaiting it.
        bridge.RunJob(Resources.Messages.BKO(), 7, (progress, token) => ReportService.BuildReport(company, progress, token), async result =>
        {
            try
            {
                await ApplySyncResultAsync(bridge, company, result);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Resources.Messages.Boc(), ex);
                bridge.SendMessage(Resources.Messages.BKA(), ex.Message, Resources.Messages.BEk());
            }
        });
    }

    async Task ApplySyncResultAsync(BridgeControl bridge, string company, TaskModels.TaskResult result)
    {
        // Cancellation is reported as BdP rather than as an error.
        if (result.IsCancelled)
        {
            bridge.SendMessage(Resources.Messages.BKa(), Resources.Messages.BKB(), Resources.Messages.BdP());
            return;
        }
        var snapshot = result.Value as SyncSnapshot;
        if (result.HasFailed || snapshot is null || !snapshot.Success)
        {
            // The snapshot's own message is preferred, then the job's error, then the generic BjQ.
            bridge.SendMessage(Resources.Messages.BKA(), snapshot?.ErrorMessage ?? result.ErrorMessage ?? Resources.Messages.BjQ(), Resources.Messages.BEk());
            return;
        }
        // The name the snapshot reports replaces the requested one for everything that follows.
        if (!string.IsNullOrWhiteSpace(snapshot.CompanyName)) company = snapshot.CompanyName;
        if (snapshot.CompanyNames?.Count > 0)
        {
            companies.Clear();
            companies.AddRange(snapshot.CompanyNames);
            // Assigned directly rather than through SelectCompany; the RefreshAllViews call below
            // refreshes the views and saves the choice. A name not in the new list falls back to
            // the first.
            selectedCompany = companies.Contains(company) ? company : companies[0];
            PushHeaderState();
        }
        if (snapshot.BLetterheadColourFromDisk)
        {
            string answer = await bridge.PromptAsync(Resources.Messages.BKb(), Resources.Messages.BKC() + snapshot.SCompanyHighlightColour + Resources.Messages.BKc() + snapshot.SSavedCompanyColourHex + Resources.Messages.BKD(), Resources.Messages.BKd() + snapshot.SSavedCompanyColourHex + Resources.Messages.bg(), Resources.Messages.BKE() + snapshot.SCompanyHighlightColour + Resources.Messages.BKe(), null, false);
            // Only the vm answer stores the setting; every other answer leaves it unchanged.
            if (answer == Resources.Messages.vm()) LedgerStore.SaveSetting(Resources.Messages.s(), company);
        }
        RefreshAllViews();
        bool hasErrors = snapshot.ListlAlertMessages.Count > 0;
        // Both lists are joined with BKf, and the summary becomes a warning (BdP) when the J()
        // list is non-empty.
        string text = hasErrors ? Resources.Messages.BKF() + string.Join(Resources.Messages.BKf(), snapshot.ListlAlertMessages) + Resources.Messages.atw() : Resources.Messages.s();
        if (snapshot.ListlDiagnosticLines.Count > 0) text += Resources.Messages.BKG() + string.Join(Resources.Messages.BKf(), snapshot.ListlDiagnosticLines) + Resources.Messages.atw();
        bridge.SendMessage(hasErrors ? Resources.Messages.BKH() : Resources.Messages.BKg(), string.Concat(new string[]
        {
            text,
            Resources.Messages.BKh() + snapshot.ILedgerImportCount + Resources.Messages.FQ(),
            Resources.Messages.BKI() + snapshot.NInputRowCount + Resources.Messages.FQ(),
            Resources.Messages.BKi() + snapshot.NSaleRowCount + Resources.Messages.FQ(),
            Resources.Messages.BKJ() + snapshot.ILateEntryCount + Resources.Messages.FQ(),
            Resources.Messages.BKj() + snapshot.NPurchaseRowCount + Resources.Messages.FQ(),
            Resources.Messages.BKK() + snapshot.OnlyPageCount + Resources.Messages.FQ(),
            Resources.Messages.BKk() + snapshot.SCoutDisplay + Resources.Messages.ez() + snapshot.STranslInDisplay + Resources.Messages.FQ(),
            Resources.Messages.BKL(),
            DescribeValue(snapshot.SRevenueBalanceOut, snapshot.SCoutDisplay),
            Resources.Messages.ez(),
            DescribeValue(snapshot.SRevenueBalanceIn, snapshot.STranslInDisplay),
            Resources.Messages.BKl(),
            LedgerStore.ResolveGroupName(null)
        }), hasErrors ? Resources.Messages.BdP() : Resources.Messages.ar());
    }

    static string DescribeValue(string value, string setting)
    {
        // A blank value is replaced with one of two texts, chosen by whether the related setting
        // is itself blank.
        if (string.IsNullOrWhiteSpace(value))
        {
            return SettingsResolver.IsSettingBlank(setting, null) ? Resources.Messages.BFo() : Resources.Messages.BFO();
        }
        return value;
    }

    async void StartAllocation()
    {
        if (BridgeControl.IsAnyActive()) return;
        // Passes itself as the callback, so an allocation refused by the BEY view starts again
        // after confirmation.
        if (!CanLeaveCurrentView(null, StartAllocation)) return;
        BridgeControl? bridge = BeginBridgeWork(Resources.Messages.BKo(), Resources.Messages.BKP());
        if (bridge is null) return;
        try
        {
            await AllocateAsync(bridge);
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.BKp(), ex);
            bridge.SendMessage(Resources.Messages.Bjp(), ex.Message, Resources.Messages.BEk());
        }
    }

    async Task AllocateAsync(BridgeControl bridge)
    {
        string company = selectedCompany;
        if (string.IsNullOrWhiteSpace(company))
        {
            bridge.SendMessage(Resources.Messages.BKQ(), Resources.Messages.BKq(), Resources.Messages.BEk());
            return;
        }
        bridge.Acknowledge(Resources.Messages.BKR());
        VoucherInputForm? vouchers = views.TryGetValue(Resources.Messages.BFE(), out Control? view) ? view as VoucherInputForm : null;
        // Pending allocation edits are applied first, so the checks below see them.
        vouchers?.ApplyAllocationsNow();
        // Needs a loaded voucher view with a non-empty IsAnyActive selection; otherwise allocation
        // stops with BKr.
        if (vouchers is null || !vouchers.IsVoucherLoaded() || vouchers.IsAnyActive() is null || vouchers.IsAnyActive().Count == 0)
        {
            bridge.SendMessage(Resources.Messages.BKr(), Resources.Messages.BKS(), Resources.Messages.BEk());
            return;
        }
        vouchers.RecalculateAll();
        List<Bill> bills = GetContactList();
        ProfileDetails profile = ItemLookup.LoadProfile(company);
        // Every problem found is collected, so the user sees the full list in one message instead
        // of fixing issues one at a time.
        var issues = new StringBuilder();
        vouchers.ApplyAutoFills();
        if (bills.Count == 0) issues.AppendLine(Resources.Messages.BKs());
        else
        {
            var billIssues = new StringBuilder();
            for (int index = 0; index < bills.Count; index++)
            {
                Bill bill = bills[index];
                // Labels are numbered from one: the third bill, at index 2, is labelled 3 together
                // with its D() text, or ef when that is null.
                string label = Resources.Messages.BKT() + (index + 1) + Resources.Messages.Gg() + (bill.Name() ?? Resources.Messages.ef()) + Resources.Messages.Go();
                if (string.IsNullOrWhiteSpace(bill.Name())) billIssues.AppendLine(Resources.Messages.BKt() + (index + 1) + Resources.Messages.BKU());
                // Zero or negative values of d() or E() are each reported for that bill.
                if (bill.EntryValue <= 0.0) billIssues.AppendLine(Resources.Messages.BKu() + label + Resources.Messages.BKV());
                if (bill.UnitAmount <= 0.0) billIssues.AppendLine(Resources.Messages.BKu() + label + Resources.Messages.BKv());
                if (string.IsNullOrWhiteSpace(bill.Code())) billIssues.AppendLine(Resources.Messages.BKu() + label + Resources.Messages.BKW());
            }
            if (billIssues.Length > 0) issues.AppendLine(Resources.Messages.BKw() + billIssues.ToString().TrimEnd());
        }
        if (profile.Parties().Count == 0) issues.AppendLine(Resources.Messages.BKX());
        if (!SettingsResolver.HasChanged(profile.FirstAccountSetting(), profile.FirstAccount(), Resources.Messages.ati(), company)) issues.AppendLine(Resources.Messages.BKx());
        if (!SettingsResolver.HasChanged(profile.SecondAccountSetting(), profile.SecondAccount(), Resources.Messages.atJ(), company)) issues.AppendLine(Resources.Messages.BKY());
        // The ledger, warning and invalid-item checks below apply only when some bill has an
        // eligible item.
        bool eligible = BillAllocator.HasEligibleItem(bills, profile.Parties(), profile.CompanyName());
        RateCalculator.GstRateTable rates = RateCalculator.CreateRateTable(profile.CompanyName(), profile.FirstLedger(), profile.SecondLedger());
        // A blank ledger name in the profile is fine as long as the rate table already holds that
        // ledger.
        if (eligible && string.IsNullOrWhiteSpace(profile.FirstLedger()) && !rates.ContainsLedger(Resources.Messages.ix())) issues.AppendLine(Resources.Messages.BKy());
        if (eligible && string.IsNullOrWhiteSpace(profile.SecondLedger()) && !rates.ContainsLedger(Resources.Messages.lv())) issues.AppendLine(Resources.Messages.BKZ());
        if (eligible)
        {
            string warnings = BillAllocator.BuildWarningReport(bills, profile.Parties(), profile.CompanyName());
            if (warnings.Length > 0) issues.AppendLine(Resources.Messages.arL() + warnings.Replace(Resources.Messages.atw(), Resources.Messages.If()));
        }
        if (string.IsNullOrWhiteSpace(profile.ThirdLedger()) && GstCandidateStore.IsCandidateSetValid(profile.CompanyName())) issues.AppendLine(Resources.Messages.BKz());
        if (eligible && GstLedgers.FindCessLedgerName(profile.CompanyName()).Length == 0)
        {
            List<string> invalid = BillAllocator.FindInvalidItems(bills, profile.Parties(), profile.CompanyName());
            if (invalid.Count > 0) issues.AppendLine(Resources.Messages.arL() + BillAllocator.DescribeList(invalid, profile.CompanyName()).Replace(Resources.Messages.atw(), Resources.Messages.If()));
        }
        if (string.IsNullOrWhiteSpace(profile.FirstAccount())) issues.AppendLine(Resources.Messages.BkA());
        if (string.IsNullOrWhiteSpace(profile.SecondAccount())) issues.AppendLine(Resources.Messages.Bka());
        // A missing start or end date is one issue, and a start after the end is another. The
        // second pair is checked only when both dates are set.
        if (profile.StartDate() == default(DateTime) || profile.EndDate() == default(DateTime)) issues.AppendLine(Resources.Messages.BkB());
        else if (profile.StartDate() > profile.EndDate())
        {
            issues.AppendLine(Resources.Messages.Bkb() + profile.StartDate().ToString(Resources.Messages.BB()) + Resources.Messages.BkC() + profile.EndDate().ToString(Resources.Messages.BB()) + Resources.Messages.oh());
        }
        if (profile.CompareStartDate() != default(DateTime) && profile.CompareEndDate() != default(DateTime) && profile.CompareStartDate() > profile.CompareEndDate())
        {
            issues.AppendLine(Resources.Messages.Bkc() + profile.CompareStartDate().ToString(Resources.Messages.BB()) + Resources.Messages.BkC() + profile.CompareEndDate().ToString(Resources.Messages.BB()) + Resources.Messages.oh());
        }
        // The range spans both date pairs. For example, D = 1 April and E = 15 March give from =
        // 15 March; an unset e is the default date, so to stays at d.
        DateTime from = (profile.CompareStartDate() != default(DateTime) && profile.CompareStartDate() < profile.StartDate()) ? profile.CompareStartDate() : profile.StartDate();
        DateTime to = (profile.CompareEndDate() > profile.EndDate()) ? profile.CompareEndDate() : profile.EndDate();
        foreach (string issue in BillAllocator.CollectIssues(bills, profile.Parties(), profile.CompanyName(), from, to))
        {
            issues.AppendLine(Resources.Messages.arL() + issue);
        }
        // Any collected issue stops allocation before the user is asked anything.
        if (issues.Length > 0)
        {
            bridge.SendMessage(Resources.Messages.BkD(), Resources.Messages.Bkd() + issues.ToString().TrimEnd(), Resources.Messages.BEk());
            return;
        }
        string? fiscalYear = BillAllocator.FormatFiscalYear(from);
        // A non-null fiscal year must be confirmed; any other answer ends the work.
        if (fiscalYear != null)
        {
            if (await bridge.PromptAsync(Resources.Messages.BkE(), fiscalYear, Resources.Messages.Bke(), null, Resources.Messages.BFs(), true) != Resources.Messages.ar())
            {
                bridge.Complete();
                return;
            }
        }
        bool useFallback = false;
        string? overlap = BillRepository.GetSkipReason(BillRepository.GetLastSyncedAt(company), profile.EndDate());
        // An overlap the user accepts switches the report to its fallback mode instead of
        // stopping.
        if (overlap != null)
        {
            if (await bridge.PromptAsync(Resources.Messages.BkF(), overlap, Resources.Messages.Bkf(), null, Resources.Messages.BkG(), true) != Resources.Messages.ar())
            {
                bridge.Complete();
                return;
            }
            useFallback = true;
        }
        // Final confirmation, company connection and class setup run in order. The first that
        // fails ends the work with Complete and skips the rest.
        if (await bridge.PromptAsync(Resources.Messages.Bkg(), Resources.Messages.BkH(), Resources.Messages.BKo(), null, Resources.Messages.BFs(), false) != Resources.Messages.ar()) bridge.Complete();
        else if (!await bridge.ConnectAsync(company)) bridge.Complete();
        else if (!await bridge.ApplyClassesAsync(company, new string[] { Resources.Messages.BW() })) bridge.Complete();
        else
        {
            // The selection is captured before the job starts, so the job works on what was
            // selected at launch.
            var selected = vouchers.IsAnyActive();
            bridge.RunJob(Resources.Messages.Bkh(), 7, (progress, token) => Reporting2.ReportBuilder.BuildReport(company, bills, selected, progress, token, useFallback), result =>
            {
                var report = result.Value as Reporting2.ReportBuilder.ReportResult;
                if (result.IsCancelled)
                {
                    // Open views are refreshed after a cancel, and after a failure that still
                    // produced a report, because part of the allocation may already be applied.
                    RefreshOpenViews(false);
                    bridge.SendMessage(Resources.Messages.Bjo(), Resources.Messages.BjP(), Resources.Messages.BdP());
                    return;
                }
                if (result.HasFailed || report == null || !report.Succeeded)
                {
                    if (report != null)
                    {
                        RefreshOpenViews(false);
                    }
                    bridge.SendMessage(Resources.Messages.Bjp(), report?.Summarize() ?? result.ErrorMessage ?? Resources.Messages.BjQ(), Resources.Messages.BEk());
                    return;
                }
                // The profile is read again so settlement uses the current dates, not the ones
                // checked before the prompts.
                ProfileDetails details = ItemLookup.LoadProfile(company);
                vouchers.UpdateVoucherSettlement(report.Vouchers, details.EndDate(), details.CompareEndDate());
                RefreshOpenViews(false);
                bridge.SendMessage(Resources.Messages.Bjq(), report.Summarize(), Resources.Messages.ar());
            });
        }
    }

    BridgeControl? GetBridgeFromWorker()
    {
        // Returns null on the UI thread, so the prompt helpers that block below only ever run from
        // worker threads.
        if (IsDisposed || !InvokeRequired) return null;
        BridgeControl? current = BridgeControl.Current();
        if (current != null) return current;
        try
        {
            // Otherwise the active bridge is looked up on the UI thread with a synchronous Invoke;
            // a failure is logged and gives null.
            return (BridgeControl?)Invoke(new Func<BridgeControl?>(GetActiveBridge));
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.BFP(), ex);
            return null;
        }
    }

    /// <summary>
    /// A saved value is matched exactly, ignoring case, then the first option containing the hint,
    /// then the first option. For example ["Cash", "Bank A/c"] with no saved value and a hint of
    /// "bank" gives "Bank A/c".
    /// </summary>
    static string PickDefault(List<string> options, string saved, string hint)
    {
        if (options == null || options.Count == 0) return Resources.Messages.s();
        if (!string.IsNullOrWhiteSpace(saved))
        {
            foreach (string option in options)
            {
                if (option.Equals(saved, StringComparison.OrdinalIgnoreCase)) return option;
            }
        }
        foreach (string option in options)
        {
            if (option.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0) return option;
        }
        return options[0];
    }

    static (string, string) PromptLedgerPair(BridgeControl bridge, List<string> first, List<string> second, string savedFirst, string savedSecond)
    {
        string firstChoice = PickDefault(first, savedFirst, Resources.Messages.aeV());
        string secondChoice = PickDefault(second, savedSecond, Resources.Messages.aeu());
        string? error = null;
        // Blocks the worker on SendAndWait, re-showing the form with an error until both choices
        // are non-blank and different ignoring case.
        while (true)
        {
            var builder = new BridgeControl.MessageBuilder(Resources.Messages.BFp(), Resources.Messages.BFQ(), false)
                .Options(Resources.Messages.BFq(), Resources.Messages.SZ(), (Resources.Messages.BG(), Resources.Messages.BFR()), (Resources.Messages.rV(), first), (Resources.Messages.BEC(), firstChoice), (Resources.Messages.BEd(), true))
                .Options(Resources.Messages.BFq(), Resources.Messages.BFr(), (Resources.Messages.BG(), Resources.Messages.BFS()), (Resources.Messages.rV(), second), (Resources.Messages.BEC(), secondChoice), (Resources.Messages.BEd(), true));
            if (error != null) builder.Emphasis(error, Resources.Messages.BEk());
            builder.Action(Resources.Messages.aEA(), Resources.Messages.BFs(), Resources.Messages.BEN(), true, false, false, null, null, null).Action(Resources.Messages.ar(), Resources.Messages.BFT(), Resources.Messages.Bds(), true, false, false, null, null, null);
            var (action, response) = bridge.SendAndWait(Resources.Messages.BFt(), builder);
            // Any answer but ar cancels and returns two Resources.Messages.s() values.
            if (action != Resources.Messages.ar()) return (Resources.Messages.s(), Resources.Messages.s());
            firstChoice = response.GetString(Resources.Messages.SZ());
            secondChoice = response.GetString(Resources.Messages.BFr());
            if (string.IsNullOrWhiteSpace(firstChoice) || string.IsNullOrWhiteSpace(secondChoice))
            {
                error = Resources.Messages.BFU();
            }
            else
            {
                if (!string.Equals(firstChoice, secondChoice, StringComparison.OrdinalIgnoreCase)) break;
                error = Resources.Messages.BFu();
            }
        }
        return (firstChoice, secondChoice);
    }

    static (string, string, string) PromptRateLedgers(BridgeControl bridge, List<string> cgst, List<string> sgst, List<string> roundOff, string savedCgst, string savedSgst, string savedRoundOff)
    {
        string cgstChoice = PickDefault(cgst, savedCgst, Resources.Messages.HC());
        string sgstChoice = PickDefault(sgst, savedSgst, Resources.Messages.Hc());
        string roundOffChoice = PickDefault(roundOff, savedRoundOff, Resources.Messages.aBT());
        string? error = null;
        // Same loop as PromptLedgerPair, but all three choices are required and they may repeat
        // one another.
        while (true)
        {
            var builder = new BridgeControl.MessageBuilder(Resources.Messages.BFV(), Resources.Messages.BFv(), false)
                .Options(Resources.Messages.BFq(), Resources.Messages.HC(), (Resources.Messages.BG(), Resources.Messages.avG()), (Resources.Messages.rV(), cgst), (Resources.Messages.BEC(), cgstChoice), (Resources.Messages.BEd(), true))
                .Options(Resources.Messages.BFq(), Resources.Messages.Hc(), (Resources.Messages.BG(), Resources.Messages.BFW()), (Resources.Messages.rV(), sgst), (Resources.Messages.BEC(), sgstChoice), (Resources.Messages.BEd(), true))
                .Options(Resources.Messages.BFq(), Resources.Messages.aBT(), (Resources.Messages.BG(), Resources.Messages.avH()), (Resources.Messages.rV(), roundOff), (Resources.Messages.BEC(), roundOffChoice), (Resources.Messages.BEd(), true));
            if (error != null) builder.Emphasis(error, Resources.Messages.BEk());
            builder.Action(Resources.Messages.aEA(), Resources.Messages.BFs(), Resources.Messages.BEN(), true, false, false, null, null, null).Action(Resources.Messages.ar(), Resources.Messages.BFT(), Resources.Messages.Bds(), true, false, false, null, null, null);
            var (action, response) = bridge.SendAndWait(Resources.Messages.BFw(), builder);
            if (action != Resources.Messages.ar()) return (Resources.Messages.s(), Resources.Messages.s(), Resources.Messages.s());
            cgstChoice = response.GetString(Resources.Messages.HC());
            sgstChoice = response.GetString(Resources.Messages.Hc());
            roundOffChoice = response.GetString(Resources.Messages.aBT());
            if (!string.IsNullOrWhiteSpace(cgstChoice) && !string.IsNullOrWhiteSpace(sgstChoice) && !string.IsNullOrWhiteSpace(roundOffChoice)) break;
            error = Resources.Messages.BFX();
        }
        return (cgstChoice, sgstChoice, roundOffChoice);
    }

    void OnFormClosedUnsubscribe(object? sender, FormClosedEventArgs e)
    {
        WagesToggle.RemoveEnabledListener(OnWagesChanged);
    }

    void OnShown(object? sender, EventArgs e)
    {
        isShown = true;
        if (!startupCompleted) ShowPairingPanel();
        // Preloading and all the timers start only once the window is shown.
        PreloadViews();
        StartAccountRefreshTimer();
        StartPopupTimers();
    }

    void OnLicenseStateChanged()
    {
        // Licence events can arrive after the form is disposed; those are ignored.
        if (IsDisposed) return;
        NotifySubscriptionStatus();
        NotifyTrialStatus();
    }

    (string, string) SelectLedgerPair(List<string> first, List<string> second)
    {
        // Called by ReportService through PickerCallback. The saved agH and agh settings seed the
        // defaults, and no reachable bridge gives two Resources.Messages.s() values.
        BridgeControl? bridge = GetBridgeFromWorker();
        if (bridge is null) return (Resources.Messages.s(), Resources.Messages.s());
        return PromptLedgerPair(bridge, first, second, SettingStore.GetSetting(Resources.Messages.agH(), Resources.Messages.s(), null), SettingStore.GetSetting(Resources.Messages.agh(), Resources.Messages.s(), null));
    }

    (string, string, string) SelectRateLedgers(List<string> cgst, List<string> sgst, List<string> roundOff)
    {
        // Called by GstImporter through RateSelector. The currently found CGST, SGST and round-off
        // ledger names seed the defaults.
        BridgeControl? bridge = GetBridgeFromWorker();
        if (bridge is null) return (Resources.Messages.s(), Resources.Messages.s(), Resources.Messages.s());
        return PromptRateLedgers(bridge, cgst, sgst, roundOff, GstLedgers.FindCgstLedgerName(null), GstLedgers.FindSgstLedgerName(null), GstLedgers.FindRoundOffLedgerName(null));
    }

    void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // A user close during a bridge operation is refused and BridgeControl.ReportStatus is
        // called. Closes for other reasons, such as Application.Exit after an update, are not
        // blocked.
        if (e.CloseReason == CloseReason.UserClosing && BridgeControl.IsAnyActive())
        {
            e.Cancel = true;
            BridgeControl.ReportStatus();
            return;
        }
        // If the BEY view objects to leaving, closing is cancelled and CloseLater runs once the
        // user confirms.
        if (e.CloseReason == CloseReason.UserClosing && !CanLeaveCurrentView(null, CloseLater))
        {
            e.Cancel = true;
        }
    }

    void CloseLater()
    {
        // Close is posted so it runs outside the confirmation callback that requested it.
        BeginInvoke(new Action(Close));
    }

    void OnPairingCompleted()
    {
        // Startup completes only when local activation verifies. Otherwise the expiry notice is
        // refreshed and the pairing panel stays.
        if (LicenseManager.VerifyLocalActivation())
        {
            CompleteStartup();
            return;
        }
        NotifyTrialStatus();
    }

    void OnPhonePromptResult(string action, BridgeControl.ResponseReader response)
    {
        if (action == Resources.Messages.BFx())
        {
            // Navigation is posted so it runs after the prompt's callback returns.
            BeginInvoke(new Action(OpenPhoneView));
        }
    }

    void OpenPhoneView()
    {
        NavigateTo(Resources.Messages.BFF());
    }

    internal static void RunUpdateInBackground()
    {
        // PopupQueue.Refresh runs on the thread pool so the UI timer tick does not block.
        Task.Run(new Action(PopupQueue.Refresh));
    }

    void OnFormClosedStopMonitoring(object? sender, FormClosedEventArgs e)
    {
        PageFetcher.StatusChanged -= OnServerStatusChanged;
        statusTimer?.Stop();
    }

    void OnStatusTick(object? sender, EventArgs e)
    {
        PollCompanies();
    }

    void OnActivated(object? sender, EventArgs e)
    {
        // Resetting lastPoll makes the poll due at once whenever the window is activated.
        lastPoll = DateTime.MinValue;
        PollCompanies();
        if (views.TryGetValue(Resources.Messages.BEw(), out Control? view) && view is UsagePanel usage) usage.RefreshIfVisible();
    }

    bool IsSelectedReminder(ReminderRegistry.ReminderEntry entry)
    {
        // An entry matches when its B() is true and its A() equals the currently selected company.
        return entry.IsOpen() && entry.GetCompany() == selectedCompany;
    }

    /// <summary>
    /// The pairing screen as a bridge view: four text fields are written into its state,
    /// Acknowledge switches them to the error set and redraws, and only a BdU action in that error
    /// state calls the retry callback.
    /// </summary>
    sealed class PairingPanel : BridgeControl
    {
        readonly Action onRetry;

        string state = Resources.Messages.rQ();
        string heading = Resources.Messages.BOX();
        string message = Resources.Messages.BOx();
        string hint = Resources.Messages.BOY();

        public PairingPanel(Action onRetry) : base(Resources.Messages.BOy())
        {
            this.onRetry = onRetry;
        }

        public new void Acknowledge(string error)
        {
            state = Resources.Messages.BOZ();
            heading = Resources.Messages.BOz();
            // A blank error uses the BoA text; otherwise the trimmed error is shown.
            message = string.IsNullOrWhiteSpace(error) ? Resources.Messages.BoA() : error.Trim();
            hint = Resources.Messages.Boa();
            Refresh();
        }

        protected override void Build() { }

        protected override void WriteState(Utf8JsonWriter writer)
        {
            writer.WriteString(Resources.Messages.qa(), state);
            writer.WriteString(Resources.Messages.arg(), heading);
            writer.WriteString(Resources.Messages.Ps(), message);
            writer.WriteString(Resources.Messages.X(), hint);
        }

        protected override void OnMessage(string action, string value)
        {
            // Retry is honoured only after Acknowledge has moved the panel into the BOZ state.
            if (action == Resources.Messages.BdU() && state == Resources.Messages.BOZ()) onRetry?.Invoke();
        }
    }
}
