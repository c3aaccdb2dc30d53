/*
 * Hosts local pages in WebView2 controls that all share one browser environment, created lazily.
 * AttachWebViewAsync covers the view with a placeholder panel and awaits the shared environment.
 * It then locks down the browser settings, maps a virtual host to the browser folder, wires
 * per-view handlers kept in a WebViewSession, and navigates. Each session cancels navigation
 * outside the mapped prefix and forwards page messages with any dropped file paths appended. It
 * reloads after render-process failures or silent loads, and reports other failures through a
 * callback. A weak list of attached views lets RegisterHostControl show or hide them and set their
 * memory target, while AppendLog records timings to a file.
 */
namespace WebHost
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Microsoft.Web.WebView2.Core;
    using Microsoft.Web.WebView2.WinForms;

    internal static class WebViewManager
    {
        public const string AppHostName = "setu.example";
        /// <summary>
        /// Created on first request and reused by every later caller; it is never reset.
        /// </summary>
        private static Task<CoreWebView2Environment> environmentTask = null;
        /// <summary>
        /// Set by RegisterHostControl; while it is null, every attached view is treated as visible.
        /// </summary>
        private static Control hostControl = null;
        public const string WebView2DownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";
        /// <summary>
        /// Lets each log line carry the milliseconds elapsed since the process started.
        /// </summary>
        private static readonly DateTime processStartTime = Process.GetCurrentProcess().StartTime;
        private static readonly object logLock = new object();
        /// <summary>
        /// Weak references, so this list never keeps a closed view alive; RegisterHostControl
        /// prunes dead entries.
        /// </summary>
        private static readonly List<WeakReference<WebView2>> webViews = new List<WeakReference<WebView2>>();

        /// <summary>
        /// Folder beside the executable, used both by the runtime check and by the virtual host
        /// mapping.
        /// </summary>
        public static string GetBrowserFolder() => Path.Combine(AppContext.BaseDirectory, Resources.Messages.BFY());

        /// <summary>
        /// Starts creating the environment early, but only when the runtime is present. The task is
        /// discarded, so any creation error surfaces only when a later attach awaits it.
        /// </summary>
        public static void TryInitialize()
        {
            try
            {
                if (!IsRuntimeAvailable(Resources.Messages.BFy()))
                    return;
                AppendLog(Resources.Messages.BFZ());
                _ = GetEnvironmentAsync();
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Resources.Messages.BFz(), ex);
            }
        }

        public static void AppendLog(string message)
        {
            try
            {
                // Log directory under local application data; CreateDirectory does nothing when it
                // already exists.
                string directoryName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.Messages.e());
                Directory.CreateDirectory(directoryName);
                // The line is timestamp, separator, elapsed milliseconds right-aligned to at least
                // six characters, separator, message. For example, 1500 ms after start the number
                // is padded to width six.
                string str = $"{DateTime.Now.ToString(Resources.Messages.dU())}{Resources.Messages.BfA()}{(DateTime.Now - processStartTime).TotalMilliseconds.ToString(Resources.Messages.nU()),6}{Resources.Messages.Bfa()}{message}{Environment.NewLine}";
                // Serializes appends from concurrent threads so lines do not interleave.
                lock (logLock)
                    File.AppendAllText(Path.Combine(directoryName, Resources.Messages.BfB()), str);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Covers the view with a panel of the same dock, bounds and parent colour while it
        /// initializes. With no parent it returns null, which RemovePlaceholder accepts.
        /// </summary>
        private static Control CreatePlaceholder(WebView2 webView)
        {
            Control parent = webView.Parent;
            if (parent == null)
                return null;
            Panel panel = new Panel()
            {
                Dock = webView.Dock,
                Bounds = webView.Bounds,
                BackColor = parent.BackColor
            };
            parent.Controls.Add(panel);
            panel.BringToFront();
            return panel;
        }

        private static void RemovePlaceholder(Control control)
        {
            Control w = control;
            if (w == null || w.IsDisposed)
                return;
            try
            {
                // Handlers may run off the UI thread, so removal is re-posted to the control's
                // thread. Null or disposed controls are ignored, so a second call is harmless.
                if (w.InvokeRequired)
                    w.BeginInvoke((Action)(() => RemovePlaceholder(w)));
                else
                {
                    w.Parent?.Controls.Remove(w);
                    w.Dispose();
                }
            }
            catch
            {
            }
        }

        public static void RegisterHostControl(Control control)
        {
            hostControl = control;
            lock (webViews)
            {
                // Drops entries whose view was collected or disposed before the remaining views
                // are updated.
                webViews.RemoveAll(reference => !reference.TryGetTarget(out WebView2 target) || target.IsDisposed);
                foreach (WeakReference<WebView2> weakReference in webViews)
                {
                    WebView2 webView;
                    if (weakReference.TryGetTarget(out webView))
                        UpdateWebViewState(webView);
                }
            }
        }

        private static void UpdateWebViewState(WebView2 webView)
        {
            if (webView?.CoreWebView2 == null)
                return;
            // A view counts as shown if it sits directly in either panel type, if no host control
            // is registered, or if the host contains it. Otherwise it is hidden and set to low
            // memory.
            bool flag = webView.Parent is WebViewPanel || webView.Parent is WebPanel || hostControl == null || hostControl.Contains(webView);
            try
            {
                webView.CoreWebView2.MemoryUsageTargetLevel = flag ? CoreWebView2MemoryUsageTargetLevel.Normal : CoreWebView2MemoryUsageTargetLevel.Low;
            }
            catch
            {
            }
            try
            {
                // Avoids setting Visible when it already matches.
                if (webView.Visible == flag)
                    return;
                webView.Visible = flag;
            }
            catch
            {
            }
        }

        public static bool IsRuntimeInstalled() => IsRuntimeAvailable(Resources.Messages.BFy());

        /// <summary>
        /// Returns true only when the named file exists in the browser folder and a runtime version
        /// string is reported. Any exception is logged and yields false.
        /// </summary>
        public static bool IsRuntimeAvailable(string path1)
        {
            try
            {
                if (!File.Exists(Path.Combine(GetBrowserFolder(), path1)))
                    return false;
                return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString((string)null, (CoreWebView2EnvironmentOptions)null));
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Resources.Messages.Bfb(), ex);
                return false;
            }
        }

        private static Task<CoreWebView2Environment> GetEnvironmentAsync()
        {
            Task<CoreWebView2Environment> task = environmentTask;
            // Uses a user data folder under the same app data directory as the log, with extra
            // browser arguments taken from resources.
            if (task == null)
                task = environmentTask = CoreWebView2Environment.CreateAsync((string)null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.Messages.e(), Resources.Messages.BfC()), new CoreWebView2EnvironmentOptions((string)null, (string)null, (string)null, false, (List<CoreWebView2CustomSchemeRegistration>)null)
                {
                    AdditionalBrowserArguments = Resources.Messages.Bfc()
                });
            return task;
        }

        public static async Task AttachWebViewAsync(WebView2 webView, string path, Action<string> onMessage, Action onFailed)
        {
            WebViewSession session = new WebViewSession();
            session.Path = path;
            session.OnMessage = onMessage;
            session.OnFailed = onFailed;
            session.WebView = webView;
            // Created before the first await so the view is covered during startup.
            session.Placeholder = CreatePlaceholder(session.WebView);
            AppendLog(session.Path + Resources.Messages.BkR());
            try
            {
                CoreWebView2Environment environment = await GetEnvironmentAsync();
                AppendLog(session.Path + Resources.Messages.Bkr());
                await session.WebView.EnsureCoreWebView2Async(environment);
                AppendLog(session.Path + Resources.Messages.BkS());
            }
            catch
            {
                // If initialization fails, the placeholder is removed and the exception goes to
                // the caller; onFailed is not called in this path.
                RemovePlaceholder(session.Placeholder);
                throw;
            }
            session.CoreWebView = session.WebView.CoreWebView2;
            lock (webViews)
                webViews.Add(new WeakReference<WebView2>(session.WebView));
            // Applies the current host visibility and memory level immediately.
            UpdateWebViewState(session.WebView);
            CoreWebView2Settings settings = session.CoreWebView.Settings;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsWebMessageEnabled = true;
            settings.AreDevToolsEnabled = false;
            // Deny blocks pages of other origins from loading the folder's files.
            session.CoreWebView.SetVirtualHostNameToFolderMapping(Resources.Messages.Bks(), GetBrowserFolder(), CoreWebView2HostResourceAccessKind.Deny);
            // Counters are reset and handlers attached before Navigate, so the first navigation's
            // events are seen.
            session.MessagesReceived = 0;
            session.CoreWebView.NavigationStarting += new EventHandler<CoreWebView2NavigationStartingEventArgs>(session.OnNavigationStarting);
            // Marking the request handled without supplying a window suppresses popups.
            session.CoreWebView.NewWindowRequested += (sender, args) => args.Handled = true;
            session.CoreWebView.WebMessageReceived += new EventHandler<CoreWebView2WebMessageReceivedEventArgs>(session.OnWebMessageReceived);
            session.FailureCount = 0;
            session.LastFailureTime = DateTime.MinValue;
            session.CoreWebView.ProcessFailed += new EventHandler<CoreWebView2ProcessFailedEventArgs>(session.OnProcessFailed);
            session.ReloadCount = 0;
            session.CoreWebView.NavigationCompleted += new EventHandler<CoreWebView2NavigationCompletedEventArgs>(session.OnNavigationCompleted);
            // Navigates to the same prefix that OnNavigationStarting permits.
            session.CoreWebView.Navigate(Resources.Messages.Bkm() + session.Path);
        }

        /// <summary>
        /// One instance per attached view; its methods are that view's event handlers, so counters
        /// persist for the view's lifetime.
        /// </summary>
        private sealed class WebViewSession
        {
            /// <summary>
            /// Messages since the last permitted navigation; zero tells the retry timer the page
            /// never spoke.
            /// </summary>
            public int MessagesReceived;
            public string Path;
            public Action<string> OnMessage;
            public DateTime LastFailureTime;
            public int FailureCount;
            public CoreWebView2 CoreWebView;
            public Control Placeholder;
            public Action OnFailed;
            public WebView2 WebView;
            public int ReloadCount;

            public void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
            {
                // Case-insensitive prefix test; any other target is cancelled.
                if (!args.Uri.StartsWith(Resources.Messages.Bkm(), StringComparison.OrdinalIgnoreCase))
                {
                    args.Cancel = true;
                }
                else
                {
                    // Reset on every permitted navigation, reloads included.
                    this.MessagesReceived = 0;
                }
            }

            public void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
            {
                // Counted before parsing, so even a non-string message prevents the blank-load
                // reload.
                this.MessagesReceived++;
                string s;
                try
                {
                    // TryGetWebMessageAsString throws for non-string messages, and those are
                    // dropped.
                    s = args.TryGetWebMessageAsString();
                }
                catch
                {
                    return;
                }
                if (s == null)
                    return;
                try
                {
                    // Dropped files arrive as CoreWebView2File objects. With two files the result
                    // is message, separator, first path, joiner, second path. If collection fails,
                    // the plain message is still delivered.
                    List<string> filePaths = new List<string>();
                    IReadOnlyList<object> additionalObjects = args.AdditionalObjects;
                    if (additionalObjects != null)
                    {
                        foreach (object obj in additionalObjects)
                        {
                            CoreWebView2File file = obj as CoreWebView2File;
                            if (file != null && !string.IsNullOrEmpty(file.Path))
                                filePaths.Add(file.Path);
                        }
                    }
                    if (filePaths.Count > 0)
                        s = $"{s}{Resources.Messages.agZ()}{string.Join(Resources.Messages.dB(), (IEnumerable<string>)filePaths)}";
                }
                catch (Exception ex)
                {
                    PageFetcher.LogError(Resources.Messages.BkN() + this.Path, ex);
                }
                try
                {
                    // Callback exceptions are logged so they do not escape into the browser event.
                    this.OnMessage(s);
                }
                catch (Exception ex)
                {
                    PageFetcher.LogError(Resources.Messages.Bkn() + this.Path, ex);
                }
            }

            public void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs args)
            {
                // Only a render process that exited or hung is retried.
                bool flag = args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited || args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive;
                // Opens a new one-minute window and resets the count. Because LastFailureTime
                // starts at MinValue, the first crash always opens one. Crashes at 0 s and 30 s
                // reload, a third at 45 s gives up, and one at 90 s starts over.
                if (flag && (DateTime.UtcNow - this.LastFailureTime).TotalMinutes > 1.0)
                {
                    this.LastFailureTime = DateTime.UtcNow;
                    this.FailureCount = 0;
                }
                if (flag && ++this.FailureCount <= 2)
                {
                    WebViewManager.AppendLog(this.Path + Resources.Messages.BkO() + args.ProcessFailedKind.ToString() + Resources.Messages.Bko());
                    try
                    {
                        // A successful reload returns; if Reload throws, control falls through to
                        // the failure path.
                        this.CoreWebView.Reload();
                        return;
                    }
                    catch
                    {
                    }
                }
                // Other failure kinds, exhausted retries or a failed reload all end here.
                WebViewManager.RemovePlaceholder(this.Placeholder);
                this.OnFailed();
            }

            public void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
            {
                string message = this.Path + Resources.Messages.BkP() + (args.IsSuccess ? Resources.Messages.s() : Resources.Messages.Bkp() + args.WebErrorStatus.ToString() + Resources.Messages.Go());
                WebViewManager.AppendLog(message);
                // The placeholder is removed after any completed navigation, whether or not it
                // succeeded.
                WebViewManager.RemovePlaceholder(this.Placeholder);
                if (!args.IsSuccess)
                    return;

                // A Windows Forms timer, so Tick runs on the UI thread. Every successful
                // navigation, including those caused by reloads, starts a new one.
                Timer retryTimer = new Timer()
                {
                    Interval = 4000
                };

                retryTimer.Tick += (EventHandler)((s, e) =>
                {
                    retryTimer.Stop();
                    retryTimer.Dispose();
                    // Gives up if a message arrived, the view is gone, or two reloads are spent.
                    // ReloadCount is never reset, so a silent page is reloaded at most twice per
                    // session.
                    if (this.MessagesReceived > 0 || this.WebView.IsDisposed || this.ReloadCount >= 2)
                        return;
                    int num = this.ReloadCount;
                    this.ReloadCount = num + 1;
                    WebViewManager.AppendLog(this.Path + Resources.Messages.BkQ() + this.ReloadCount.ToString() + Resources.Messages.Go());
                    try
                    {
                        this.CoreWebView.Reload();
                    }
                    catch (Exception ex)
                    {
                        // Reload errors are only logged; no failure callback follows.
                        PageFetcher.LogError(Resources.Messages.Bkq() + this.Path, ex);
                    }
                });
                retryTimer.Start();
            }
        }
    }
}
