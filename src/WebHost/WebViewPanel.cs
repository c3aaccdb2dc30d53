/*
 * The main window's header page: it posts the header state to the page and hands each message
 * from the page to the window.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace WebHost
{
    public sealed class WebViewPanel : UserControl
    {
        private const string Page = "header.html";
        private readonly WebView2 view;
        private readonly List<string> pending = new List<string>();
        private bool ready;

        public WebViewPanel(Action<string> onMessage, Action onUnavailable)
        {
            Dock = DockStyle.Top;
            Height = 56;
            BackColor = FormHelper.Background;
            view = WebViewHost.AddView(this);
            if (view == null)
            {
                onUnavailable?.Invoke();
                return;
            }
            WebViewHost.Attach(view, Page, message =>
            {
                if (message != WebViewHost.ReadyMessage)
                {
                    onMessage(message);
                    return;
                }
                ready = true;
                foreach (string json in pending) Send(json);
                pending.Clear();
            }, onUnavailable);
        }

        // Posts before the page is ready wait; only the latest state matters then.
        public void PostJson(string json)
        {
            if (view == null) return;
            if (!ready)
            {
                pending.Clear();
                pending.Add(json);
                return;
            }
            Send(json);
        }

        private void Send(string json)
        {
            if (view.IsDisposed || view.CoreWebView2 == null) return;
            if (InvokeRequired) BeginInvoke((Action)(() => Send(json)));
            else view.CoreWebView2.PostWebMessageAsJson(json);
        }
    }
}
