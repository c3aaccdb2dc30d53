/*
 * Drives a licence panel hosted in a BridgeControl: each change of state rebuilds the whole panel
 * through Render and resubscribes it under one id, and OnAction receives the panel's button and
 * copy callbacks. Restart resets all state, then either starts an activation at once or loads the
 * status text on a worker thread. ActivateAsync asks AiGateway for a pending code and starts a
 * five-second WinForms timer, and each tick calls CheckPendingAsync until the code is approved,
 * rejected or past its expiry. Success from polling or from a typed key goes through OnActivated,
 * which raises the static IsSuspended flag until a background server check in OnServerChecked
 * clears it and raises StateChanged. All state is touched on the UI thread, because continuations
 * use the captured synchronization context and ConfigureAwait(true).
 */
using Bridge;
using Reporting2;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WebHost
{
    /// <summary>
    /// Per-panel activation state lives in instance fields, while the static IsSuspended and
    /// StateChanged are shared by every instance.
    /// </summary>
    public sealed class LicenseNotifier
    {
        /// <summary>
        /// Returns the completed flag, which only OnActivated sets to true and Restart resets.
        /// </summary>
        public bool IsExpired
        {
            get
            {
                return this.completed;
            }
        }

        /// <summary>
        /// True from OnActivated until OnServerChecked runs.
        /// </summary>
        public static bool IsSuspended { get; private set; }

        /// <summary>
        /// Raised only at the end of OnServerChecked, after the server note has been chosen.
        /// </summary>
        public static event Action StateChanged;

        /// <summary>
        /// Checks whether the panel still holds a subscription under the Resources.Messages.BdU()
        /// id that Render uses. Async completions check it before rendering, so they don't draw
        /// into a panel that has moved on.
        /// </summary>
        public bool CanShow
        {
            get
            {
                return this.panel.IsSubscribed(Resources.Messages.BdU());
            }
        }

        /// <summary>
        /// Both callbacks are optional. The timer is wired here but is started only by a successful
        /// ActivateAsync. Destroying the panel's handle stops the timer, so ticks don't continue
        /// after the panel is gone.
        /// </summary>
        public LicenseNotifier(BridgeControl panel, Action onSuccess = null, Action cancelCallback = null)
        {
            this.panel = panel;
            this.onSuccess = onSuccess;
            this.onCancel = cancelCallback;
            this.pollTimer.Tick += this.OnPollTick;
            panel.HandleDestroyed += this.OnPanelDestroyed;
        }

        /// <summary>
        /// The constructor doesn't render, so this must be called to show the panel. The chained
        /// assignment clears all five flags, and showRetry is true only when no key is stored. With
        /// startPollingImmediately, activation starts with the stored-key marker, or with
        /// Resources.Messages.Bdu() and trial allowed when no key is stored; the returned task
        /// isn't awaited. A non-null statusOverride skips the background status lookup, so the
        /// supplied text stays.
        /// </summary>
        public void Restart(bool startPollingImmediately, string statusOverride = null)
        {
            this.fingerprint = LicenseManager.GetMachineFingerprint();
            this.hasStoredKey = !string.IsNullOrEmpty(LicenseManager.GetStoredKey());
            this.statusOverride = statusOverride;
            this.awaitingApproval = (this.completed = (this.busy = (this.showLink = (this.showKeyEntry = false))));
            this.showRetry = !this.hasStoredKey;
            this.activationMethod = Resources.Messages.s();
            this.pendingCode = Resources.Messages.s();
            this.message = Resources.Messages.s();
            this.Render();
            bool flag = startPollingImmediately;
            if (flag)
            {
                this.ActivateAsync(this.hasStoredKey ? Resources.Messages.aZP() : Resources.Messages.Bdu(), !this.hasStoredKey);
                return;
            }
            if (statusOverride != null)
            {
                return;
            }
            // GetStatusText runs off the UI thread. The continuation is scheduled on the current
            // synchronization context so OnStatusLoaded can touch fields and the panel, and it
            // runs even if the task faulted.
            Task.Run(() => { string text; return LicenseManager.GetStatusText(out text); }).ContinueWith(new Action<Task<string>>(this.OnStatusLoaded), TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void StopPolling()
        {
            this.pollTimer.Stop();
        }

        /// <summary>
        /// Rebuilds the panel from scratch on every call from the current fields, then replaces the
        /// subscription under the same id with OnAction as the handler. Title and body come from
        /// one of three states: completed, no stored key, or stored key with expiry detail.
        /// </summary>
        private void Render()
        {
            string text;
            string text2;
            if (this.completed)
            {
                text = ((this.activationMethod == Resources.Messages.aZP()) ? Resources.Messages.Bdv() : Resources.Messages.BdV());
                text2 = Resources.Messages.BdW() + this.activatedUntil.ToString(Resources.Messages.NZ()) + Resources.Messages.Bdw();
            }
            else if (!this.hasStoredKey)
            {
                text = Resources.Messages.BdX();
                text2 = Resources.Messages.Bdx();
            }
            else
            {
                text = Resources.Messages.BdY();
                DateTime? num = LicenseManager.GetKeyExpiryDate();
                // An override that starts with Resources.Messages.Bdy(), ignoring case, is treated
                // as no override, so the expiry-date text is shown instead.
                bool flag = this.statusOverride != null && this.statusOverride.StartsWith(Resources.Messages.Bdy(), StringComparison.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(this.statusOverride) && !flag)
                {
                    text2 = this.statusOverride;
                }
                else if (num != null)
                {
                    // Days counts whole days from today's midnight. An expiry ten days ahead gives
                    // 10 and takes the countdown wording, and the Resources.Messages.BY() suffix
                    // is dropped only when days is 1. Above 30, the Resources.Messages.Bz() text
                    // replaces the countdown. A past date gives a negative count and still takes
                    // the countdown branch.
                    int days = (num.Value - DateTime.Today).Days;
                    text2 = Resources.Messages.BdZ() + num.Value.ToString(Resources.Messages.NZ())
                           + ((days > 30) ? Resources.Messages.Bz() : Resources.Messages.aPG() + days + Resources.Messages.BcG() + ((days == 1) ? Resources.Messages.s() : Resources.Messages.BY()) + Resources.Messages.Bdz())
                           + Resources.Messages.BEA();
                }
                else
                {
                    text2 = Resources.Messages.BEa();
                }
            }
            // The first row carries the fingerprint with three true options and the copy action id
            // Resources.Messages.BEe(), which OnAction matches to copy the fingerprint.
            BridgeControl.MessageBuilder builder = new BridgeControl.MessageBuilder(text, text2, false).Options(Resources.Messages.Ps(), Resources.Messages.BEB(),
                new ValueTuple<string, object>(Resources.Messages.BG(), Resources.Messages.BEb()),
                new ValueTuple<string, object>(Resources.Messages.BEC(), this.fingerprint),
                new ValueTuple<string, object>(Resources.Messages.BEc(), true),
                new ValueTuple<string, object>(Resources.Messages.BED(), true),
                new ValueTuple<string, object>(Resources.Messages.BEd(), true),
                new ValueTuple<string, object>(Resources.Messages.BEE(), Resources.Messages.BEe()),
                new ValueTuple<string, object>(Resources.Messages.BEF(), Resources.Messages.BEf())
            );
            // Added only in the idle state, before any request is pending or done.
            if (!this.completed && !this.awaitingApproval)
            {
                builder.Paragraph(Resources.Messages.BEG());
            }
            if (this.awaitingApproval)
            {
                // The wording depends on whether the stored-key marker started the request.
                builder.Emphasis((string)((this.activationMethod == Resources.Messages.aZP()) ? Resources.Messages.BEH() : Resources.Messages.BEg()) + ((this.activationMethod == Resources.Messages.aZP()) ? Resources.Messages.BEI() : Resources.Messages.BEh()), Resources.Messages.ar());
            }
            // The link row uses the copy action Resources.Messages.BEJ(), which OnAction handles
            // by copying activationLink.
            if (this.showLink && !this.completed)
            {
                builder.Options(Resources.Messages.Ps(), Resources.Messages.ag(), new ValueTuple<string, object>(Resources.Messages.BG(), Resources.Messages.BEi()),
                    new ValueTuple<string, object>(Resources.Messages.BEC(), this.activationLink),
                    new ValueTuple<string, object>(Resources.Messages.BEc(), true),
                    new ValueTuple<string, object>(Resources.Messages.BEd(), true),
                    new ValueTuple<string, object>(Resources.Messages.BEE(), Resources.Messages.BEJ()),
                    new ValueTuple<string, object>(Resources.Messages.BEF(), Resources.Messages.BEf())
                );
            }
            if (this.showKeyEntry && !this.completed)
            {
                // The input id Resources.Messages.BEj() is the same id OnAction reads the typed
                // key from when the submit action arrives.
                builder.Options(Resources.Messages.Ps(), Resources.Messages.BEj(), new ValueTuple<string, object>(Resources.Messages.BG(), Resources.Messages.BEK()),
                    new ValueTuple<string, object>(Resources.Messages.BED(), true));
            }
            builder.Emphasis(this.message, this.messageIsError ? Resources.Messages.BEk() : Resources.Messages.ar());
            if (this.completed && this.serverNote.Length > 0)
            {
                builder.Emphasis(this.serverNote, this.serverNoteIsWarning ? Resources.Messages.BdP() : Resources.Messages.ar());
            }
            // Until completion, the panel shows either the key submit button or the toggle button
            // labelled by awaitingApproval. The retry and main activate buttons appear only when
            // no request is pending, and they are disabled while busy.
            if (!this.completed)
            {
                if (this.showKeyEntry)
                {
                    builder.Action(Resources.Messages.Bdu(), Resources.Messages.BEL(), Resources.Messages.Bds(), false, false, false, Resources.Messages.BEj(), null, null);
                }
                else
                {
                    builder.Action(Resources.Messages.BEl(), this.awaitingApproval ? Resources.Messages.BEm() : Resources.Messages.BEM(), Resources.Messages.BEN(), false, false, false, null, null, null);
                }
                if (!this.awaitingApproval)
                {
                    if (this.showRetry)
                    {
                        builder.Action(Resources.Messages.BEn(), this.hasStoredKey ? Resources.Messages.BEo() : Resources.Messages.BEO(), Resources.Messages.BEN(), false, this.busy, false, null, null, null);
                    }
                    builder.Action(Resources.Messages.BAC(), this.busy ? Resources.Messages.BEQ() : (this.hasStoredKey ? Resources.Messages.BEp() : Resources.Messages.BEP()), this.showKeyEntry ? Resources.Messages.BEN() : Resources.Messages.Bds(), false, this.busy, false, null, null, null);
                }
            }
            // Always added last; its id Resources.Messages.aEA() is matched by the cancel branch
            // in OnAction.
            builder.Action(Resources.Messages.aEA(), this.completed ? Resources.Messages.BER() : Resources.Messages.BEq(), this.completed ? Resources.Messages.Bds() : Resources.Messages.BEN(), true, false, false, null, null, null);
            this.panel.Subscribe(Resources.Messages.BdU(), builder, new Action<string, BridgeControl.ResponseReader>(this.OnAction), null);
        }

        /// <summary>
        /// The busy flag makes an overlapping call return at once without sending a request.
        /// licenceKey is stored as activationMethod before the call, and Render uses it to tell a
        /// stored-key activation apart. On failure the server's text becomes an error message, and
        /// the retry button is re-enabled for the stored-key marker. The finally block clears busy
        /// and re-renders only if the panel still shows this subscription, even when the call
        /// throws.
        /// </summary>
        private async Task ActivateAsync(string licenceKey, bool allowTrial)
        {
            if (!this.busy)
            {
                this.busy = true;
                this.activationMethod = licenceKey;
                this.message = Resources.Messages.s();
                this.Render();
                try
                {
                    AiGateway.LicenseActivationResult result = await AiGateway.A(licenceKey, allowTrial).ConfigureAwait(true);
                    if (!result.A)
                    {
                        this.message = result.B;
                        this.messageIsError = true;
                        if (licenceKey == Resources.Messages.aZP())
                        {
                            this.showRetry = true;
                        }
                    }
                    else
                    {
                        this.pendingCode = result.fhb;
                        this.activationLink = result.a;
                        // The expiry is at least 60 seconds from now: a server value of 20 gives
                        // 60, and 300 gives 300.
                        this.pendingExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, result.fhc));
                        // The link row is shown only when AiGateway.B returns false for the link.
                        this.showLink = !AiGateway.B(this.activationLink);
                        this.awaitingApproval = true;
                        this.pollTimer.Start();
                    }
                }
                finally
                {
                    this.busy = false;
                    if (this.CanShow)
                    {
                        this.Render();
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing without a pending code, while another request is in flight, or when the
        /// panel no longer shows this subscription. Expiry is checked locally before any network
        /// call, so a lapsed code ends polling and opens manual key entry. Otherwise one check
        /// runs: check.a ends polling with an error, check.A passes check.fhd to TryActivateKey,
        /// and when neither is set the code stays pending for the next tick.
        /// </summary>
        private async Task CheckPendingAsync()
        {
            if (!string.IsNullOrEmpty(this.pendingCode) && !this.busy)
            {
                if (this.CanShow)
                {
                    if (DateTime.UtcNow > this.pendingExpiresUtc)
                    {
                        this.pendingCode = Resources.Messages.s();
                        this.awaitingApproval = false;
                        this.pollTimer.Stop();
                        this.message = Resources.Messages.BjD();
                        this.messageIsError = true;
                        this.showKeyEntry = true;
                        this.Render();
                        return;
                    }
                    // Setting busy before the await makes a tick that arrives during the request
                    // return early, and it also blocks ActivateAsync.
                    this.busy = true;
                    try
                    {
                        AiGateway.LicenseCheckResult check = await AiGateway.A(this.pendingCode).ConfigureAwait(true);
                        if (check.a)
                        {
                            this.pendingCode = Resources.Messages.s();
                            this.awaitingApproval = false;
                            this.pollTimer.Stop();
                            this.message = Resources.Messages.Bjd();
                            this.messageIsError = true;
                            this.Render();
                        }
                        else if (check.A)
                        {
                            string activationKey;
                            DateTime dt;
                            // On failure, TryActivateKey's first out value is shown as the error
                            // text.
                            if (LicenseManager.TryActivateKey(check.fhd, out activationKey, out dt))
                            {
                                this.OnActivated(dt);
                            }
                            else
                            {
                                this.pendingCode = Resources.Messages.s();
                                this.awaitingApproval = false;
                                this.pollTimer.Stop();
                                this.message = activationKey;
                                this.messageIsError = true;
                                this.showKeyEntry = true;
                                this.Render();
                            }
                        }
                    }
                    finally
                    {
                        // Cleared even when the check throws, so later ticks can run again.
                        this.busy = false;
                    }
                }
            }
        }

        /// <summary>
        /// Polled approval and typed keys both end here. It stops polling, marks the panel
        /// completed and sets IsSuspended before rendering. The note set here is later replaced by
        /// OnServerChecked, and onSuccess runs now and again after the server check.
        /// </summary>
        private void OnActivated(DateTime validUntil)
        {
            this.pollTimer.Stop();
            this.completed = true;
            this.awaitingApproval = false;
            this.activatedUntil = validUntil;
            this.message = Resources.Messages.s();
            this.serverNote = Resources.Messages.BEr();
            this.serverNoteIsWarning = false;
            bool flag = true;
            LicenseNotifier.IsSuspended = flag;
            this.Render();
            Action action = this.onSuccess;
            if (action != null)
            {
                action();
            }
            this.VerifyWithServer();
        }

        /// <summary>
        /// CheckServerStatus runs on a worker thread, and OnServerChecked receives the task on the
        /// UI context whether it faulted or not.
        /// </summary>
        private void VerifyWithServer()
        {
            Task.Run(() => { return LicenseManager.CheckServerStatus(); }).ContinueWith(new Action<Task<ValueTuple<bool, string>>>(this.OnServerChecked), TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Each tick awaits one check, and a tick that fires during a check returns early through
        /// the busy flag.
        /// </summary>
        private async void OnPollTick(object s, EventArgs e)
        {
            await this.CheckPendingAsync();
        }

        private void OnPanelDestroyed(object s, EventArgs e)
        {
            this.pollTimer.Stop();
        }

        /// <summary>
        /// A faulted lookup leaves statusOverride unchanged. Render is skipped once a request is
        /// pending or activation is done, so a late status result can't overwrite those views.
        /// </summary>
        private void OnStatusLoaded(Task<string> t)
        {
            if (t.Status == TaskStatus.RanToCompletion)
            {
                this.statusOverride = t.Result;
            }
            if (this.CanShow && !this.awaitingApproval && !this.completed)
            {
                this.Render();
            }
        }

        /// <summary>
        /// Dispatches on the action id that the panel sends back. Clipboard failures are swallowed,
        /// so a copy attempt while the clipboard is unavailable does nothing. The main activate
        /// button never allows a trial, while retry always uses Resources.Messages.Bdu() with trial
        /// allowed.
        /// </summary>
        private async void OnAction(string method, BridgeControl.ResponseReader outcome)
        {
            if (method == Resources.Messages.aEA())
            {
                this.pollTimer.Stop();
                Action action = this.onCancel;
                if (action != null)
                {
                    action();
                }
            }
            else if (method == Resources.Messages.BEe())
            {
                try
                {
                    Clipboard.SetText(this.fingerprint);
                }
                catch
                {
                }
            }
            else if (method == Resources.Messages.BEJ())
            {
                try
                {
                    Clipboard.SetText(this.activationLink);
                }
                catch
                {
                }
            }
            else if (method == Resources.Messages.BEl())
            {
                this.showKeyEntry = true;
                this.Render();
            }
            else if (method == Resources.Messages.BAC())
            {
                await this.ActivateAsync((this.hasStoredKey ? Resources.Messages.aZP() : Resources.Messages.Bdu()), false);
            }
            else if (method == Resources.Messages.BEn())
            {
                await this.ActivateAsync(Resources.Messages.Bdu(), true);
            }
            else if (method == Resources.Messages.Bdu())
            {
                string error;
                DateTime validUntil;
                // The key is read from the field with id Resources.Messages.BEj().
                // activationMethod is filled only when empty, so a method set by an earlier
                // ActivateAsync is kept for the title Render shows after completion.
                if (LicenseManager.TryActivateKey(outcome.GetString(Resources.Messages.BEj()), out error, out validUntil))
                {
                    if (string.IsNullOrEmpty(this.activationMethod))
                    {
                        this.activationMethod = (this.hasStoredKey ? Resources.Messages.aZP() : Resources.Messages.Bdu());
                    }
                    this.OnActivated(validUntil);
                }
                else
                {
                    this.message = error;
                    this.messageIsError = true;
                    this.Render();
                }
            }
        }

        /// <summary>
        /// Clears IsSuspended whatever the outcome. The note is chosen in order. A completed task
        /// with Item1 true, plus a DescribeLicenseStatus text starting with
        /// Resources.Messages.BES(), gives the normal note. Otherwise, a non-empty server text not
        /// starting with Resources.Messages.BET() is shown as a warning. Anything else, a faulted
        /// task included, gives the fixed warning Resources.Messages.BEt(). Render runs only for a
        /// completed panel still on show, but onSuccess and StateChanged are raised either way.
        /// </summary>
        private void OnServerChecked(Task<ValueTuple<bool, string>> t)
        {
            LicenseNotifier.IsSuspended = false;
            bool flag = t.Status == TaskStatus.RanToCompletion && t.Result.Item1 && LicenseManager.DescribeLicenseStatus().StartsWith(Resources.Messages.BES(), StringComparison.Ordinal);
            string note;
            if (t.Status != TaskStatus.RanToCompletion)
            {
                note = Resources.Messages.s();
            }
            else
            {
                note = (t.Result.Item2 ?? Resources.Messages.s());
            }
            string str = note;
            if (flag)
            {
                this.serverNote = Resources.Messages.BEs();
                this.serverNoteIsWarning = false;
            }
            else if (str.Length > 0 && !str.StartsWith(Resources.Messages.BET(), StringComparison.OrdinalIgnoreCase))
            {
                this.serverNote = str;
                this.serverNoteIsWarning = true;
            }
            else
            {
                this.serverNote = Resources.Messages.BEt();
                this.serverNoteIsWarning = true;
            }
            if (this.CanShow)
            {
                if (this.completed)
                {
                    this.Render();
                }
            }
            Action onSuccess = this.onSuccess;
            if (onSuccess != null)
            {
                onSuccess();
            }
            Action action = LicenseNotifier.StateChanged;
            if (action != null)
            {
                action();
            }
        }

        private const string LicencePanelId = "licence";

        private readonly BridgeControl panel;

        private readonly Action onSuccess;

        private readonly Action onCancel;

        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread, 5000 ms apart.
        /// </summary>
        private readonly System.Windows.Forms.Timer pollTimer = new System.Windows.Forms.Timer
        {
            Interval = 5000
        };

        private string statusOverride;

        private bool hasStoredKey;

        /// <summary>
        /// True from a successful ActivateAsync until the poll that ends the request.
        /// </summary>
        private bool awaitingApproval;

        private bool completed;

        /// <summary>
        /// Shared by ActivateAsync and CheckPendingAsync so only one request runs at a time.
        /// </summary>
        private bool busy;

        private bool messageIsError;

        private bool showLink;

        private bool showKeyEntry;

        private bool showRetry;

        private string fingerprint = Resources.Messages.s();

        private string activationMethod = Resources.Messages.s();

        /// <summary>
        /// Empty means there is nothing to poll.
        /// </summary>
        private string pendingCode = Resources.Messages.s();

        private string activationLink = Resources.Messages.s();

        private bool serverNoteIsWarning;

        private string message = Resources.Messages.s();

        private string serverNote = Resources.Messages.s();

        /// <summary>
        /// Held in UTC and compared with DateTime.UtcNow on each poll.
        /// </summary>
        private DateTime pendingExpiresUtc;

        /// <summary>
        /// Shown, formatted, in the completed-state body.
        /// </summary>
        private DateTime activatedUntil;
    }
}
