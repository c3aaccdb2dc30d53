/*
 * Hosts an embedded web page inside a WinForms panel and routes traffic both ways: outbound JSON
 * for status, progress, prompts and dialogs, and inbound messages that HandleMessage sorts into
 * cancel requests, dialog replies keyed by subscription kind, prompt answers keyed by numeric id,
 * and everything else for the subclass. Dialogs are built with MessageBuilder, registered in
 * _requests by Subscribe and read back through ResponseReader, and awaitable wrappers turn those
 * callbacks into tasks. Background work goes through StartJob, which allows one job at a time
 * across all instances through the static _taskOwner, streams progress and returns the result on
 * the UI thread. A second static, _activeGate, marks the instance holding an open dialog, and
 * ActiveChanged fires when either changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Reconciliation;
using Reporting2;
using WebHost;
using Messages = Resources.Messages;

namespace Bridge
{
    /// <summary>
    /// Subclasses supply page state (WriteState), handle ordinary page messages (OnMessage) and
    /// rebuild their data (Build); the base class keeps all host, job and dialog bookkeeping.
    /// </summary>
    public abstract class BridgeControl : UserControl, IWebPanel, IRefreshableView
    {
        /// <summary>
        /// Null when the host could not be created; every method that posts checks this first and
        /// does nothing when it is null.
        /// </summary>
        private readonly WebViewHost _host;
        /// <summary>
        /// Set once by ShowUnavailable; after that Tick skips Build and IsReady reports false.
        /// </summary>
        private bool _faulted;
        /// <summary>
        /// Non-null exactly while this instance runs a job; HandleMessage uses it to cancel and to
        /// drop ordinary page messages during the job.
        /// </summary>
        private CancellationTokenSource _cancelSource;
        private string _activeTask;
        /// <summary>
        /// Static, so only one job runs across all panels; StartJob refuses to start while it is
        /// set.
        /// </summary>
        private static BridgeControl _taskOwner;
        /// <summary>
        /// The single panel, across all instances, that currently holds an open dialog or request.
        /// </summary>
        private static BridgeControl _activeGate;
        /// <summary>
        /// Run-once action from BeginWork; Complete and OnDialogClosed clear it before invoking it,
        /// so it runs at most once.
        /// </summary>
        private Action _dialogAction;
        private DateTime _dialogShownAt;
        /// <summary>
        /// Incremented per prompt so each id is unique within this instance; the page echoes the id
        /// back to find the callback.
        /// </summary>
        private int _dialogSeq;
        private readonly Dictionary<int, Action<string>> _textDialogCallbacks = new Dictionary<int, Action<string>>();
        /// <summary>
        /// Keyed by subscription kind; holds the reply handler, the push handler for event
        /// messages, and the action keys that end the subscription when chosen.
        /// </summary>
        private readonly Dictionary<string, (Action<string, ResponseReader> Reply, Action<string, ResponseReader> Push, HashSet<string> Retained)> _requests =
            new Dictionary<string, (Action<string, ResponseReader> Reply, Action<string, ResponseReader> Push, HashSet<string> Retained)>();

        public static event Action ActiveChanged;
        public static void AddActiveChanged(Action handler) => ActiveChanged += handler;
        public static void RemoveActiveChanged(Action handler) => ActiveChanged -= handler;

        protected abstract void WriteState(Utf8JsonWriter json);
        protected abstract void OnMessage(string msg, string para);
        protected abstract void Build();

        protected BridgeControl(string id)
        {
            Dock = DockStyle.Fill;
            BackColor = FormHelper.Background;
            // Create may return null, in which case the placeholder is shown at once and no ready
            // handler is attached; ShowUnavailable is also passed so the host can trigger it
            // later.
            _host = WebViewHost.Create(this, id, HandleStateRequest, HandleMessage, ShowUnavailable);
            if (_host == null)
            {
                ShowUnavailable();
                return;
            }
            _host.AddReadyHandler(OnConnected);
        }

        protected virtual void OnConnected() { }

        private void ShowUnavailable()
        {
            // Reachable from both the constructor and the host callback; the flag makes any second
            // call do nothing.
            if (_faulted || IsDisposed) return;
            _faulted = true;
            var pad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(40), BackColor = FormHelper.Background };
            // Placeholder shown when the UI bridge is gone.
            var msg = new Label { Dock = DockStyle.Top, Height = 120, Font = FormHelper.BodyFont, ForeColor = FormHelper.TextColor, Text = Messages.UnavailableText() };
            // Opening help goes through the shell, and any failure is logged instead of escaping
            // the click handler.
            var b = FormHelper.CreateButton(Messages.HelpButtonText(),
                (_, __) => { try { Process.Start(new ProcessStartInfo(Messages.HelpUrl()) { UseShellExecute = true }); }
                            catch(Exception ex){ PageFetcher.LogError(Messages.HelpOpenFailed(),ex); } });
            b.Dock = DockStyle.Top;
            // Both children dock Top and the later-added label is docked first, so the message
            // sits above the button.
            pad.Controls.Add(b);
            pad.Controls.Add(msg);
            Controls.Add(pad);
        }

        /// <summary>
        /// Checks run in a fixed order: cancel, then subscription replies and events, then prompt
        /// answers, and only then the subclass handler.
        /// </summary>
        private void HandleMessage(string msg,string para)
        {
            if (msg == Messages.KindKey() && para == Messages.CancelKey())
            {
                // Only the running job's token is signalled; with no job the null check makes this
                // a no-op.
                _cancelSource?.Cancel();
                return;
            }
            if (msg == Messages.KindKey())
            {
                // Both forms carry kind:key:json after the prefix; the event form goes to the push
                // handler and the reply form to the reply handler.
                if (para.StartsWith(Messages.ReplyPrefix(), StringComparison.Ordinal) || para.StartsWith(Messages.EventPrefix(), StringComparison.Ordinal))
                {
                    bool error=para.StartsWith(Messages.EventPrefix(), StringComparison.Ordinal);
                    // Strips a fixed count of leading characters, 11 for the event form and 5 for
                    // the reply form, before searching for separators.
                    var rest = para.Substring(error ? 11 : 5);
                    // Only the first two colons separate, so the JSON part may contain colons;
                    // with fewer than two colons the message is dropped.
                    int e1 = rest.IndexOf(':');
                    int e2 = e1 < 0 ? -1 : rest.IndexOf(':', e1 + 1);
                    if (e2 < 0) return;
                    var kind = rest.Substring(0, e1);
                    var key = rest.Substring(e1 + 1, e2 - e1 - 1);
                    // Replies for a kind with no registration, for example after Unsubscribe or
                    // after a retained action ended it, are ignored.
                    if (!_requests.TryGetValue(kind, out var reg)) return;
                    // A reply whose action key was added with retain ends the subscription before
                    // the handler runs, so a handler that subscribes again under the same kind
                    // keeps its new registration. Example: a notice whose only button is a
                    // retained close leaves _requests when that reply arrives, while non-retained
                    // actions leave it registered for more replies.
                    if (!error && reg.Retained.Contains(key)) _requests.Remove(kind);
                    try
                    {
                        using var doc = JsonDocument.Parse(rest.Substring(e2 + 1));
                        // Clone yields an element that outlives the JsonDocument disposed at the
                        // end of this block, so handlers may keep the reader.
                        var reply = new ResponseReader(doc.RootElement.Clone());
                        if (error) reg.Push?.Invoke(key, reply);
                        else reg.Reply?.Invoke(key, reply);
                    }
                    catch(Exception ex) { PageFetcher.LogError(GetType().Name+Messages.ReplyFailed()+kind,ex); }
                    // Handler failures are logged above, and the panel refreshes either way.
                    Refresh();
                    return;
                }
            }
            if (msg == Messages.KindKey()
                && para.StartsWith(Messages.PromptPrefix(), StringComparison.Ordinal))
            {
                // Only the first two colons separate, so the answer itself may contain colons.
                var parts = para.Split(new[] { ':' }, 3);
                // Remove takes the callback out, so a repeated answer for the same id finds
                // nothing and is ignored.
                if (parts.Length == 3 && int.TryParse(parts[1], out int id)
                    && _textDialogCallbacks.Remove(id, out var cb))
                {
                    try { cb(parts[2]); }
                    catch(Exception ex) { PageFetcher.LogError(GetType().Name+Messages.PromptFailed(),ex); }
                    Refresh();
                }
                return;
            }
            // While a job runs, every other page message is dropped instead of reaching OnMessage.
            if (_cancelSource != null) return;

            OnMessage(msg,para);
            OnRefresh();
        }

        public static bool IsAnyActive() => _taskOwner != null || _activeGate != null;

        protected void SetActive(bool active)
        {
            // Releasing only clears the gate when this instance holds it; a release from another
            // instance returns without raising ActiveChanged.
            if (active) _activeGate = this;
            else if (ReferenceEquals(_activeGate, this)) _activeGate = null;
            else return;
            ActiveChanged?.Invoke();
        }

        /// <summary>
        /// A running job takes precedence over an open dialog.
        /// </summary>
        public static BridgeControl Current() => _taskOwner ?? _activeGate;

        public static void ReportStatus()
        {
            // Posts a cancelled status to the job owner when there is one, otherwise to the gate
            // holder; with neither it does nothing.
            if (_taskOwner != null)
            {
                _taskOwner.Post(_taskOwner._activeTask, Messages.JobCancelledText(), false);
                return;
            }
            _activeGate?.Post(Messages.WorkTitle(), Messages.WorkCancelledText(), false);
        }

        public bool IsReady() => _host != null && !_faulted;

        public void BeginWork(string title, string subject, Action onLeave)
        {
            // The start time feeds the elapsed note in SendMessage.
            _dialogAction = onLeave;
            _dialogShownAt = DateTime.Now;
            SetActive(true);
        }

        public void Acknowledge(string title)
        {
        }

        public void RunJob(string title, int total, Func<IProgress<TaskModels.ProgressReport>, CancellationToken, object> job,
            Action<TaskModels.TaskResult> cb)
        {
            // Goes straight to StartJob, so when a job is already running or there is no host the
            // callback is never called.
            StartJob(title, total, job, cb);
        }

        public void SendMessage(string title, string message, string ok)
        {
            SetActive(false);
            var timing = FormatElapsed(_dialogShownAt);
            var dialog = new MessageBuilder(title, null, false).Instruction(ok).Paragraph(message);
            // Under five seconds FormatElapsed returns empty and the elapsed note is left out.
            if(timing.Length>0) dialog.Emphasis(Messages.ElapsedPrefix()+timing,Messages.ElapsedNote());
            dialog.Action(Messages.CancelKey(),Messages.CloseLabel(),Messages.PrimaryTone(),true,false,false,null,null,null);
            // Answering the notice runs the BeginWork action through OnDialogClosed; its close
            // action is retained, so that reply also ends the subscription.
            Subscribe(Messages.NoticeKey(), dialog, OnDialogClosed, null);
        }

        public void Complete()
        {
            // Same release and run-once action as closing the SendMessage notice, without showing
            // anything.
            SetActive(false);
            var fn = _dialogAction;
            _dialogAction = null;
            fn?.Invoke();
        }

        protected static string FormatElapsed(DateTime since)
        {
            var span = DateTime.Now - since;
            if (span.TotalSeconds < 5) return Messages.Empty();
            // Whole units lead and the remainder follows. Example: 75 seconds is past a minute and
            // under an hour, giving 1 with the minutes suffix then 15 with the seconds suffix; 2
            // hours 5 minutes gives 2 and 5.
            if (span.TotalMinutes < 1) return (int)span.TotalSeconds + Messages.SecondsSuffix();
            if (span.TotalHours < 1) return (int)span.TotalMinutes + Messages.MinutesSuffix() + span.Seconds + Messages.SecondsAfterMinutesSuffix();
            return (int)span.TotalHours + Messages.HoursSuffix() + span.Minutes + Messages.MinutesAfterHoursSuffix();
        }

        public Task<string> PromptAsync(string title, string subject, string prefill, string placeholder = null,
            string cancel = "Cancel", bool monospace = false)
        {
            // RunContinuationsAsynchronously keeps awaiting code from running inline inside
            // HandleMessage; the task stays pending until the page answers.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            PostWithReply(title, subject, prefill, placeholder, cancel, monospace, value => tcs.TrySetResult(value));
            return tcs.Task;
        }

        public async Task<(string Action, ResponseReader Reply)> RequestAsync(string kind, MessageBuilder body)
        {
            // Holds the dialog gate for the whole await and releases it even when the call throws.
            SetActive(true);
            try
            {
                return await CallAsync(kind, body);
            }
            finally
            {
                SetActive(false);
            }
        }

        public Task<(string Action, ResponseReader Reply)> CallAsync(string key, MessageBuilder body)
        {
            var tcs = new TaskCompletionSource<(string, ResponseReader)>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult keeps only the first reply; later replies to non-retained actions reach
            // the handler but change nothing.
            Subscribe(key, body, (action, reply) => tcs.TrySetResult((action, reply)), null);
            return tcs.Task;
        }

        public async Task<bool> ConnectAsync(string company)
        {
            // Returns true without asking when HasNoMatchingAccount is false.
            if (!CashAccounts.HasNoMatchingAccount(company)) return true;
            var accounts = CashAccounts.ListAccounts(company);
            var selected = CashAccounts.SelectAccount(company);
            var options = new List<object>();
            foreach (var account in accounts)
                options.Add(MessageBuilder.Columns(account, null, null, false));
            // Preselects the stored account when it is in the list, otherwise the first account,
            // otherwise empty text; any answer other than the OK action returns false.
            var (action, reply) = await CallAsync(Messages.AccountChoiceKey(),
                new MessageBuilder(Messages.AccountTitle(), Messages.AccountSubtitle(), false)
                    .Options(Messages.SelectType(), Messages.AccountKey(),
                        (Messages.OptionsKey(), options),
                        (Messages.SelectedKey(), accounts.Contains(selected) ? selected : accounts.Count > 0 ? accounts[0] : Messages.Empty()))
                    .Action(Messages.CancelKey(), Messages.CancelLabel(), Messages.SecondaryTone(), true, false, false, null, null, null)
                    .Action(Messages.OkKey(), Messages.SaveLabel(), Messages.PrimaryTone(), true, false, false, Messages.AccountKey(), null, null));
            if (action != Messages.OkKey()) return false;
            var chosen = reply.GetString(Messages.AccountKey());
            // A blank choice saves nothing but still returns true.
            if (!string.IsNullOrWhiteSpace(chosen))
                CashAccounts.SaveDefaultAccount(chosen, company);
            return true;
        }

        public async Task<bool> ApplyClassesAsync(string company, params string[] classes)
        {
            var missing = new List<string>();
            foreach (var name in classes)
            {
                // Classes already known or repeated are skipped, so with nothing missing it
                // returns true without a dialog.
                if (VoucherLookup.IsNameMissing(VoucherTypes.ResolveCode(name), name, company) && !missing.Contains(name))
                    missing.Add(name);
            }
            if (missing.Count == 0) return true;
            var dialog = new MessageBuilder(missing.Count == 1 ? Messages.ClassTitlePrefix() + missing[0] + Messages.ClassTitleSuffix() : Messages.ClassesTitle(),
                Messages.ClassesSubtitle(), false);
            foreach (var name in missing)
            {
                // Each missing class gets one select field whose id is the class name, which is
                // also the key its answer is read back by below.
                dialog.Options(Messages.ClassSelectType(), name,
                    (Messages.LabelKey(), name == Messages.FirstClassName() ? Messages.FirstClassLabel() : name == Messages.SecondClassName() ? Messages.SecondClassLabel() : Messages.OtherClassLabel()),
                    (Messages.ChoicesKey(), VoucherLookup.LoadNamesByPair(company, name)),
                    (Messages.SelectedKey(), VoucherLookup.ResolveAccountName(VoucherTypes.ResolveCode(name), name, company)));
            }
            dialog.Action(Messages.CancelKey(), Messages.CancelLabel(), Messages.SecondaryTone(), true, false, false, null, null, null)
                .Action(Messages.OkKey(), missing.Count == 1 ? Messages.SaveOneLabel() : Messages.SaveAllLabel(), Messages.PrimaryTone(), true, false, false, null, null, null);
            var (action, reply) = await CallAsync(Messages.ClassChoiceKey(), dialog);
            if (action != Messages.OkKey()) return false;
            foreach (var name in missing)
            {
                var value = reply.GetString(name);
                // Each non-blank answer is stored under its class's resolved code; blank answers
                // leave the setting unchanged.
                if (!string.IsNullOrWhiteSpace(value))
                    SettingStore.SetSetting(VoucherTypes.ResolveCode(name), value, company);
            }
            return true;
        }

        protected void Notify(string title, string message, string ok = "ok")
        {
            // Every notice uses the same kind, so a newer one replaces the registration of an
            // older one still open.
            Subscribe(Messages.NotifyKey(),
                new MessageBuilder(title, null, false).Instruction(ok).Paragraph(message)
                    .Action(Messages.CancelKey(), Messages.CloseLabel(), Messages.PrimaryTone(), true, false, false, null, null, null),
                (_, __) => { }, null);
        }

        protected async Task<bool> ConfirmAsync(string path)
        {
            string resolvedName = null;
            // resolvedName is written on the job thread through the out argument and read after
            // the await.
            var result = await StartJobAsync(Messages.ImportJobTitle(), 4,
                (progress, ct) => PartyImporter.TryImport(path, out resolvedName, progress, ct));
            // A cancelled or unstarted import returns false; a true value returns true; anything
            // else shows the retry prompt and returns true only when it is answered with the OK
            // key.
            if (result.IsCancelled) return false;
            if (result.Value is bool imported && imported) return true;
            // Zero or fewer pending opening balances switch the prompt to the no-pending text.
            var pending = LedgerStore.LoadOpeningBalances(path).Count;
            var answer = await PromptAsync(Messages.ImportFailedTitle(),
                Messages.ImportFailedPrefix() + (resolvedName ?? result.ErrorMessage ?? Messages.UnknownError()) + Messages.ImportFailedSeparator() +
                (pending <= 0 ? Messages.NoPendingText() : Messages.PendingPrefix() + pending + Messages.PendingSuffix() + Messages.PendingNote()),
                Messages.RetryLabel(), null, Messages.CancelLabel(), true);
            return answer == Messages.OkKey();
        }

        protected async Task<(PortfolioReportBuilder.ValuationReport Report, bool Ok)> ResolveAsync(ProfileDetails profile, List<Bill> bills)
        {
            // A total of zero makes progress show the working text or the job's own counts; each
            // text line from the builder becomes a progress message.
            var result = await StartJobAsync(Messages.ReportJobTitle(), 0,
                (progress, ct) => PortfolioReportBuilder.BuildFromRequest(profile, bills,
                    text => progress?.Report(new TaskModels.ProgressReport { Message = text }), ct));
            // Report is non-null only on success; on failure Ok tells whether the retry prompt was
            // answered with the OK key.
            if (result.IsCancelled) return (null, false);
            if (result.Value is PortfolioReportBuilder.ValuationReport report) return (report, true);
            var answer = await PromptAsync(Messages.ReportFailedTitle(),
                Messages.ReportFailedPrefix() + (result.ErrorMessage ?? Messages.UnknownError()) + Messages.ReportFailedSuffix(),
                Messages.RetryLabel(), null, Messages.CancelLabel(), true);
            return (null, answer == Messages.OkKey());
        }

        protected Task<TaskModels.TaskResult> StartJobAsync(string title, int total,
            Func<IProgress<TaskModels.ProgressReport>, CancellationToken, object> job)
        {
            var tcs = new TaskCompletionSource<TaskModels.TaskResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // When any job is running or there is no host, the task completes at once with a
            // cancelled result, so callers handle it like a user cancel.
            if (_taskOwner != null || _host == null)
            {
                var skipped = new TaskModels.TaskResult();
                skipped.IsCancelled = true;
                tcs.TrySetResult(skipped);
                return tcs.Task;
            }
            StartJob(title, total, job, r => tcs.TrySetResult(r));
            return tcs.Task;
        }

        protected Task RequestTextAsync(string title, string message)
        {
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            PostWithReply(title, message, Messages.OkLabel(), null, null, false, value => tcs.TrySetResult(value));
            return tcs.Task;
        }

        public (string Action, ResponseReader Reply) SendAndWait(string key, MessageBuilder body)
        {
            string replyKey = null;
            ResponseReader replyPayload = null;
            // Blocks the calling thread, polling every 250 ms, until the reply arrives, the panel
            // is disposed or the current job is cancelled; the latter two return (null, null). The
            // subscription is queued to the UI thread with BeginInvoke, so this must run off the
            // UI thread for the reply to arrive.
            var signal = new ManualResetEventSlim(false);
            try
            {
                BeginInvoke(new Action(() => Subscribe(key, body, (action, reply) =>
                {
                    replyKey = action;
                    replyPayload = reply;
                    signal.Set();
                }, null)));
            }
            catch
            {
                // BeginInvoke throws when the control has no handle, which yields an empty result
                // here.
                return (null, null);
            }
            // Captured now because StartJob's continuation clears the field when the job ends.
            var cancel = _cancelSource;
            while (!signal.Wait(250))
            {
                if (IsDisposed || cancel != null && cancel.IsCancellationRequested)
                {
                    // Unsubscribe is queued to the UI thread, where _requests is otherwise
                    // touched.
                    try { BeginInvoke(new Action(() => Unsubscribe(key))); }
                    catch { }
                    return (null, null);
                }
            }
            return (replyKey, replyPayload);
        }

        protected void StartJob(string title, int total,
            Func<IProgress<TaskModels.ProgressReport>, CancellationToken, object> job, Action<TaskModels.TaskResult> onDone)
        {
            // Must be called on the UI thread, since Progress and the continuation both capture
            // its synchronization context. Returns silently, never calling onDone, when a job is
            // running or there is no host.
            if (_taskOwner != null || _host == null) return;
            // A fresh source per job; its identity tells late progress reports of an earlier job
            // apart.
            var cancelSource = _cancelSource = new CancellationTokenSource();
            _activeTask = title;
            _taskOwner = this;
            ActiveChanged?.Invoke();
            // Unix milliseconds, sent with every progress message and used for the reported
            // duration.
            var startedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            void ReportProgress(TaskModels.ProgressReport report)
            {
                // Progress delivers reports asynchronously, so one can arrive after the job ended;
                // reports for any source but the live one are dropped.
                if (!ReferenceEquals(_cancelSource, cancelSource)) return;
                string text;
                double percent;
                // The caller's step total wins over the report's counts, with the step capped at
                // total. Example: total 4 and Current 6 give step 4 of 4 and 100; total 3 and
                // Current 1 give 33.3 after rounding.
                if (total > 0 && report.Current > 0)
                {
                    int step = Math.Min(report.Current, total);
                    text = Messages.StepPrefix() + step + Messages.OfSeparator() + total;
                    percent = 100d * step / total;
                }
                else if (report.Total > 0 && report.Current > 0)
                {
                    text = report.Current + Messages.OfSeparator() + report.Total;
                    // Used when the caller gave no total: Current 50 of Total 200 gives 25, and
                    // overshoot is capped at 100.
                    percent = Math.Min(100d, 100d * report.Current / report.Total);
                }
                else
                {
                    text = total <= 0 ? Messages.WorkingText() : Messages.StepsPrefix() + total;
                    // With no counts, the percent is 0 when a step total exists and -1 when none
                    // does.
                    percent = total > 0 ? 0 : -1;
                }
                _host.PostMessage(JsonRoot(json =>
                {
                    json.WriteString(Messages.KindKey(), Messages.ProgressKind());
                    json.WriteString(Messages.TitleKey(), title);
                    json.WriteString(Messages.LabelKey(), text);
                    json.WriteNumber(Messages.PercentKey(), Math.Round(percent, 1));
                    json.WriteString(Messages.MessageKey(), report.Message ?? Messages.Empty());
                    json.WriteString(Messages.SubtitleKey(), report.Detail ?? Messages.Empty());
                    json.WriteNumber(Messages.StartedKey(), startedMs);
                }));
            }

            // Sent directly rather than through Progress, so the starting message reaches the page
            // before the job thread begins.
            ReportProgress(new TaskModels.ProgressReport { Message = Messages.StartingText() });
            var progress = new Progress<TaskModels.ProgressReport>(ReportProgress);
            Task.Run(() =>
            {
                var result = new TaskModels.TaskResult();
                // Set on the job's own thread and cleared in finally, so the scope covers only the
                // job's work.
                UsageReporter.CurrentScope = title;
                try
                {
                    result.Value = job(progress, cancelSource.Token);
                    result.IsCompleted = true;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation leaves IsCompleted false and ErrorMessage null; other
                    // exceptions are logged and their message kept, so the task never faults and
                    // t.Result below does not throw.
                    result.IsCancelled = true;
                }
                catch (Exception ex)
                {
                    result.ErrorMessage = ex.Message;
                    PageFetcher.LogError(Messages.JobPrefix() + title + Messages.JobFailedSuffix(), ex);
                }
                finally
                {
                    UsageReporter.CurrentScope = null;
                }
                return result;
            }).ContinueWith(t =>
            {
                // Job state is cleared before onDone runs, so the callback may start another job.
                _cancelSource = null;
                _taskOwner = null;
                cancelSource.Dispose();
                _host.PostMessage(JsonRoot(json =>
                {
                    json.WriteString(Messages.KindKey(), Messages.ProgressKind());
                    // Tells the page progress is finished, whatever the outcome.
                    json.WriteBoolean(Messages.DoneKey(), true);
                }));
                ActiveChanged?.Invoke();
                UsageReporter.ReportOutcome(title, t.Result.IsCompleted, t.Result.IsCancelled,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startedMs);
                try
                {
                    // A failing callback is logged so the refresh below still runs.
                    onDone?.Invoke(t.Result);
                }
                catch (Exception ex)
                {
                    PageFetcher.LogError(Messages.JobPrefix() + title + Messages.JobCallbackFailedSuffix(), ex);
                }
                Refresh();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void Tick()
        {
            // Does nothing once faulted; a failing Build is logged and the panel still refreshes.
            if (_faulted) return;
            try { Build(); }
            catch(Exception ex){ PageFetcher.LogError(GetType().Name+Messages.BuildFailed(),ex); }
            Refresh();
        }

        // The main window refreshes its views through IRefreshableView.
        void IRefreshableView.RefreshView() => Tick();

        /// <summary>
        /// Hides Control.Refresh, so calls made through this type run OnRefresh and queue a host
        /// refresh without calling the base method; calls through a Control reference still reach
        /// the base.
        /// </summary>
        protected new void Refresh()
        {
            OnRefresh();
            _host?.ScheduleRefresh();
        }

        protected virtual void OnRefresh() { }

        protected void Post(string name, string detail, bool flag = false)
        {
            if (_host == null) return;
            _host.PostMessage(JsonRoot(json =>
            {
                json.WriteString(Messages.KindKey(), Messages.StatusKind());
                // Null name or detail is sent as empty text.
                json.WriteString(Messages.TitleKey(), name ?? Messages.Empty());
                json.WriteString(Messages.BodyKey(), detail ?? Messages.Empty());
                json.WriteBoolean(Messages.FlagKey(), flag);
            }));
        }

        protected void PostWithReply(string title, string subject, string prefill, string placeholder, string cancel, bool monospace, Action<string> cb)
        {
            if (_host == null) return;
            // The callback is registered under the new id before posting, so the answer always
            // finds it; with no host nothing is registered and the callback never runs.
            var id = ++_dialogSeq;
            _textDialogCallbacks[id] = cb;
            _host.PostMessage(JsonRoot(json =>
            {
                json.WriteString(Messages.KindKey(), Messages.PromptKind());
                json.WriteNumber(Messages.IdKey(), id);
                json.WriteString(Messages.TitleKey(), title ?? Messages.Empty());
                json.WriteString(Messages.BodyKey(), subject ?? Messages.Empty());
                // prefill goes under the OK key, falling back to the OK label; a null cancel sends
                // false in place of a label.
                json.WriteString(Messages.OkKey(), prefill ?? Messages.OkLabel());
                if (placeholder != null) json.WriteString(Messages.PlaceholderKey(), placeholder);
                if (cancel != null) json.WriteString(Messages.CancelKey(), cancel);
                else json.WriteBoolean(Messages.CancelKey(), false);
                json.WriteBoolean(Messages.MonospaceFlagKey(), monospace);
            }));
        }

        public void Subscribe(string kind, MessageBuilder body, Action<string, ResponseReader> reply, Action<string, ResponseReader> push = null)
        {
            if (_host == null) return;
            // Registering under an existing kind replaces the earlier handlers. The kind and id
            // are written into the builder's own values before serializing, so the builder is
            // changed by this call.
            _requests[kind] = (reply, push, body.RetainedKeys);
            body.Values[Messages.KindKey()] = Messages.SubscribeKind();
            body.Values[Messages.IdKey()] = kind;
            _host.PostMessage(JsonSerializer.Serialize(body.Values));
        }

        public void Unsubscribe(string kind)
        {
            // Removed locally first, so a reply already in flight is ignored, then the page is
            // told to clear that dialog.
            _requests.Remove(kind);
            _host?.PostMessage(JsonRoot(json =>
            {
                json.WriteString(Messages.KindKey(), Messages.SubscribeKind());
                json.WriteString(Messages.IdKey(), kind);
                json.WriteBoolean(Messages.ClearKey(), true);
            }));
        }

        public bool IsSubscribed(string kind) => _requests.ContainsKey(kind);

        /// <summary>
        /// True while any dialog or prompt still waits for an answer.
        /// </summary>
        public bool HasPending() => _requests.Count > 0 || _textDialogCallbacks.Count > 0;

        /// <summary>
        /// Takes ownership of the bitmap: it is disposed in every case, even when saving fails, so
        /// callers must not use it afterwards.
        /// </summary>
        protected static string EncodeImage(Bitmap img)
        {
            if (img == null) return null;
            try
            {
                using var ms = new MemoryStream();
                img.Save(ms, ImageFormat.Png);
                return Messages.PngDataPrefix() + Convert.ToBase64String(ms.ToArray());
            }
            finally
            {
                img.Dispose();
            }
        }

        protected static string FormatTimestamp(DateTime v)
        {
            // Same format and culture as ResponseReader.GetDate, so a value written here parses
            // back there.
            return v.ToString(Messages.TimestampFormat(), System.Globalization.CultureInfo.InvariantCulture);
        }

        protected static string JsonRoot(Action<Utf8JsonWriter> cb)
        {
            using var stream = new MemoryStream();
            // The writer is disposed, which flushes it, before the stream is read; reading inside
            // this block could miss buffered bytes.
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                cb(writer);
                writer.WriteEndObject();
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        private void HandleStateRequest(Utf8JsonWriter json)
        {
            // Forwards the host's state request to the subclass.
            WriteState(json);
        }

        private void OnDialogClosed(string msg, ResponseReader para)
        {
            // Clears the action before invoking it, as Complete does, so a second close does not
            // run it again.
            var fn = _dialogAction;
            _dialogAction = null;
            fn?.Invoke();
        }

        public sealed class MessageBuilder
        {
            /// <summary>
            /// Keeps live references to the field and action lists, so items added after
            /// construction are still serialized.
            /// </summary>
            internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
            /// <summary>
            /// Action keys marked retain; HandleMessage ends the subscription when a reply carries
            /// one.
            /// </summary>
            internal readonly HashSet<string> RetainedKeys = new HashSet<string>(StringComparer.Ordinal);
            private readonly List<object> _fields = new List<object>();
            private readonly List<object> _actions = new List<object>();

            /// <summary>
            /// key becomes the title and title the subtitle; the subtitle is written only when
            /// non-empty, and payload adds the monospace flag.
            /// </summary>
            public MessageBuilder(string key,string title=null,bool payload = false)
            {
                Values[Messages.TitleKey()] = (key ?? Messages.Empty());
                if (!string.IsNullOrEmpty(title)) Values[Messages.SubtitleKey()] = title;
                if (payload) Values[Messages.MonospaceKey()] = true;
                Values[Messages.FieldsKey()] = _fields;
                Values[Messages.ActionsKey()] = _actions;
            }

            /// <summary>
            /// Adds one field of type key in call order; label, when given, becomes the field id,
            /// and properties with null values are left out.
            /// </summary>
            public MessageBuilder Options(string key,string label=null, params (string Prop, object Value)[] props)
            {
                var d=new Dictionary<string,object> { [Messages.FieldTypeKey()]=key };
                if (label != null) d[Messages.IdKey()] = label;
                foreach (var (Prop,Value) in props)
                {
                    var val = Value;
                    if (val != null) d[Prop] = val;
                }
                _fields.Add(d);
                return this;
            }

            public MessageBuilder Emphasis(string key,string title="")
            {
                // The note defaults to empty text, which is still written because only nulls are
                // skipped.
                return Options(Messages.EmphasisType(),null,(Messages.BodyKey(),key),(Messages.NoteKey(),title));
            }

            public MessageBuilder Instruction(string key)
            {
                Values[Messages.DefaultActionKey()] = key ?? Messages.OkKey();
                return this;
            }

            public MessageBuilder Paragraph(string key)
            {
                return Options(Messages.TextType(),null,(Messages.BodyKey(),key));
            }

            /// <summary>
            /// retain both marks the action for the page and records its key so its reply ends the
            /// subscription; other flags are written only when set.
            /// </summary>
            public MessageBuilder Action(string key,string label,string tone="ghost",bool retain=false,bool confirm=false,bool busy=false,string busyLabel=null,string title=null,string render=null)
            {
                var d=new Dictionary<string,object> { [Messages.IdKey()]=key, [Messages.LabelKey()]=label, [Messages.ToneKey()]=tone };
                if(retain) { d[Messages.RetainKey()]=true; RetainedKeys.Add(key); }
                if(confirm) d[Messages.ConfirmFlagKey()]=true;
                if(busy) d[Messages.BusyFlagKey()]=true;
                if(busyLabel!=null) d[Messages.BusyLabelKey()]=busyLabel;
                // title and render go as a two-item array, with render defaulting to empty text.
                if(title!=null) d[Messages.LinkKey()]=new[]{title, render??Messages.Empty()};
                _actions.Add(d);
                return this;
            }

            public static Dictionary<string,object> Columns(string nm, string title=null, string subtitle=null, bool disabled=false)
            {
                // nm is the option value, null becoming empty text; the other entries are written
                // only when given.
                var d=new Dictionary<string,object> { [Messages.ValueKey()]=(nm??Messages.Empty()) };
                if(title!=null) d[Messages.LabelKey()]=title;
                if(subtitle!=null) d[Messages.SubtitleKey()]=subtitle;
                if(disabled) d[Messages.DisabledKey()]=true;
                return d;
            }
        }

        // Typed view of an inbound reply body; the raw JsonElement stays
        // inside this dialog response wrapper.
        public sealed class ResponseReader
        {
            /// <summary>
            /// Cloned root of the reply, still valid after its document is disposed.
            /// </summary>
            private readonly JsonElement v;

            internal ResponseReader(JsonElement v)
            {
                this.v = v;
            }

            public string GetString(string k)
            {
                // Returns empty text, never null, when the reply is not an object or the property
                // is missing or not a string.
                return v.ValueKind == JsonValueKind.Object && v.TryGetProperty(k, out var c) &&
                                                c.ValueKind == JsonValueKind.String ? c.GetString()??Messages.Empty() : Messages.Empty();
            }

            public bool GetBool(string k)
            {
                // Only a JSON true counts; false, the string "true", numbers and missing keys all
                // give false.
                return v.ValueKind == JsonValueKind.Object && v.TryGetProperty(k, out var c) &&
                                                c.ValueKind == JsonValueKind.True;
            }

            public List<string> GetList(string k)
            {
                var result = new List<string>();
                // A missing or non-array property gives an empty list; non-string items are
                // skipped, so ["a", 1, "b"] gives a and b.
                if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty(k, out var arr) &&
                    arr.ValueKind == JsonValueKind.Array)
                    foreach (var e in arr.EnumerateArray())
                        if (e.ValueKind == JsonValueKind.String) result.Add(e.GetString());
                return result;
            }

            public DateTime? GetDate(string key)
            {
                // Exact format match only; empty or malformed text gives null.
                return DateTime.TryParseExact(GetString(key), Messages.TimestampFormat(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var value) ? (DateTime?)value : null;
            }
        }
    }
}
