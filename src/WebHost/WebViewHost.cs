/*
 * Connects one control to its page in a WebView2 view: the page's messages come back split into
 * a name and a value at the first colon, the control's state is sent when the page says it is
 * ready and again on each requested refresh, and posts made before the page is ready wait for it.
 * Without the WebView2 runtime nothing is attached and the owner shows its own placeholder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace WebHost
{
    internal sealed class WebViewHost
    {
        internal const string ReadyMessage = "ready";
        private readonly WebView2 view;
        private readonly Action<Utf8JsonWriter> writeState;
        private readonly Action<string, string> onMessage;
        private readonly List<Action> readyHandlers = new List<Action>();
        private readonly List<string> pending = new List<string>();
        private readonly Timer refreshTimer = new Timer { Interval = 50 };
        private bool ready;

        private WebViewHost(WebView2 view, Action<Utf8JsonWriter> writeState, Action<string, string> onMessage)
        {
            this.view = view;
            this.writeState = writeState;
            this.onMessage = onMessage;
            refreshTimer.Tick += (s, e) =>
            {
                refreshTimer.Stop();
                PostState();
            };
        }

        public static WebViewHost Create(Control owner, string pageId, Action<Utf8JsonWriter> writeState, Action<string, string> onMessage, Action onUnavailable)
        {
            WebView2 view = AddView(owner);
            if (view == null) return null;
            var host = new WebViewHost(view, writeState, onMessage);
            Attach(view, pageId, host.Receive, onUnavailable);
            return host;
        }

        // A view filling the owner, or null when the runtime is missing.
        internal static WebView2 AddView(Control owner)
        {
            if (!WebViewManager.IsRuntimeInstalled()) return null;
            var view = new WebView2 { Dock = DockStyle.Fill };
            owner.Controls.Add(view);
            return view;
        }

        internal static async void Attach(WebView2 view, string page, Action<string> onMessage, Action onUnavailable)
        {
            try
            {
                await WebViewManager.AttachWebViewAsync(view, page, onMessage, onUnavailable);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError("Web view for " + page + " failed to start", ex);
                onUnavailable?.Invoke();
            }
        }

        // The control whose web views count as shown.
        public static void Activate(Control control) => WebViewManager.RegisterHostControl(control);

        public void AddReadyHandler(Action handler)
        {
            if (ready) handler();
            else readyHandlers.Add(handler);
        }

        private void Receive(string message)
        {
            if (message == ReadyMessage)
            {
                ready = true;
                PostState();
                foreach (string json in pending) Send(json);
                pending.Clear();
                foreach (Action handler in readyHandlers.ToArray()) handler();
                readyHandlers.Clear();
                return;
            }
            (string name, string value) = Split(message);
            onMessage(name, value);
        }

        internal static (string, string) Split(string message)
        {
            int colon = message.IndexOf(':');
            return colon < 0 ? (message, string.Empty) : (message.Substring(0, colon), message.Substring(colon + 1));
        }

        public void PostMessage(string json)
        {
            if (!ready) pending.Add(json);
            else Send(json);
        }

        private void Send(string json)
        {
            if (view.IsDisposed || view.CoreWebView2 == null) return;
            if (view.InvokeRequired) view.BeginInvoke((Action)(() => Send(json)));
            else view.CoreWebView2.PostWebMessageAsJson(json);
        }

        // Several refresh requests in a row send the state once.
        public void ScheduleRefresh()
        {
            if (!ready || view.IsDisposed) return;
            if (view.InvokeRequired) view.BeginInvoke((Action)ScheduleRefresh);
            else
            {
                refreshTimer.Stop();
                refreshTimer.Start();
            }
        }

        private void PostState()
        {
            if (writeState == null) return;
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    writer.WriteString("kind", "state");
                    writeState(writer);
                    writer.WriteEndObject();
                }
                Send(Encoding.UTF8.GetString(stream.ToArray()));
            }
        }
    }
}
