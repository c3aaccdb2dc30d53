/*
 * The main window's notice list: entries keyed by id, each with a title, texts, progress and
 * action buttons, shown by a web page that sends back "id:action" when a button is pressed. The
 * panel hides itself while it has no entries.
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
    public sealed class WebPanel : UserControl
    {
        private const string Page = "notices.html";
        private readonly Dictionary<string, PanelEntry> entries = new Dictionary<string, PanelEntry>();
        private readonly List<string> order = new List<string>();
        private readonly WebView2 view;
        private bool ready;

        public sealed class PanelEntry
        {
            public string title;
            public string subtitle;
            public string detail;
            public string tooltip;
            public bool isActive;
            public double progress;
            public long duration;
            public List<(string, string, bool)> actions = new List<(string, string, bool)>();
        }

        public WebPanel(Action<string, string> onAction)
        {
            Dock = DockStyle.Right;
            Width = 340;
            Visible = false;
            BackColor = FormHelper.Background;
            view = WebViewHost.AddView(this);
            if (view == null) return;
            WebViewHost.Attach(view, Page, message =>
            {
                if (message == WebViewHost.ReadyMessage)
                {
                    ready = true;
                    Push();
                    return;
                }
                (string id, string action) = WebViewHost.Split(message);
                onAction(id, action);
            }, null);
        }

        public void SetEntry(string id, PanelEntry entry)
        {
            if (!entries.ContainsKey(id)) order.Add(id);
            entries[id] = entry;
            Push();
        }

        public void RemoveEntry(string id)
        {
            if (!entries.Remove(id)) return;
            order.Remove(id);
            Push();
        }

        // The whole list as JSON, in the order the entries were first set.
        internal string ToJson()
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    writer.WriteString("kind", "notices");
                    writer.WriteStartArray("entries");
                    foreach (string id in order)
                    {
                        PanelEntry entry = entries[id];
                        writer.WriteStartObject();
                        writer.WriteString("id", id);
                        writer.WriteString("title", entry.title ?? string.Empty);
                        writer.WriteString("subtitle", entry.subtitle ?? string.Empty);
                        writer.WriteString("detail", entry.detail ?? string.Empty);
                        writer.WriteString("tooltip", entry.tooltip ?? string.Empty);
                        writer.WriteBoolean("active", entry.isActive);
                        writer.WriteNumber("progress", entry.progress);
                        writer.WriteNumber("duration", entry.duration);
                        writer.WriteStartArray("actions");
                        foreach ((string actionId, string label, bool primary) in entry.actions ?? new List<(string, string, bool)>())
                        {
                            writer.WriteStartObject();
                            writer.WriteString("id", actionId);
                            writer.WriteString("label", label ?? string.Empty);
                            writer.WriteBoolean("primary", primary);
                            writer.WriteEndObject();
                        }
                        writer.WriteEndArray();
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private void Push()
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)Push);
                return;
            }
            Visible = view != null && entries.Count > 0;
            if (ready && !view.IsDisposed && view.CoreWebView2 != null) view.CoreWebView2.PostWebMessageAsJson(ToJson());
        }
    }
}
