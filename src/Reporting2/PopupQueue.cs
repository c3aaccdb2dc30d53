/*
 * Keeps a queue of announcement entries for a licensed installation and records what happens to
 * each one. Refresh posts the stored license key, the machine fingerprint and the queued event log
 * to a server, then rebuilds the in-memory list from the reply. Entries already recorded in the
 * persisted per-key state are filtered out. MarkSeen, Dismiss and RecordFailure append events
 * under the shared Sync lock, and MarkSeen and Dismiss then call Refresh so the new events are
 * sent at once. SanitizeUrl and ParseSections are standalone helpers for links and message text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Reporting2;

public static class PopupQueue {
    private const string SeenKey = "Popup.Seen";
    private const string PendingKey = "Popup.Pending";
    private const int MaxRepeats = 3;
    /// <summary>
    /// Hosts are compared case-insensitively, and SanitizeUrl only accepts links whose host is in
    /// this set.
    /// </summary>
    private static readonly HashSet<string> AllowedHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        Resources.Messages.aC(),
        Resources.Messages.ac(),
        Resources.Messages.arM(),
        Resources.Messages.arm(),
    };
    /// <summary>
    /// Guards the entries list and every read-modify-write of the persisted seen state and event
    /// log, so concurrent callers do not overwrite each other's updates.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly HttpClient Http = WebHost.HttpFactory.Create(TimeSpan.FromSeconds(20));
    private static List<PopupEntry> entries = new();
    /// <summary>
    /// Set to 1 while a Refresh is running and 0 otherwise, and changed only through Interlocked.
    /// </summary>
    private static int refreshing;
    /// <summary>
    /// Counts events dropped from the front of the log by the cap since the last Refresh loaded
    /// it, and is read and changed only under Sync.
    /// </summary>
    private static int trimmedEvents;
    public sealed class PopupEntry {
        public long Key;
        public string Url = Resources.Messages.s(), Title = Resources.Messages.s(), Label = Resources.Messages.s(), Campaign = Resources.Messages.s();
        public bool Repeatable;
    }
    public static bool HasPending() {
        lock (Sync) {
            return entries.Count > 0;
        }
    }
    public static void Refresh() {
        // A second caller that arrives during a refresh returns at once instead of waiting, so its
        // events wait for the next refresh.
        if (Interlocked.Exchange(ref refreshing, 1) == 1) {
            return;
        }
        try {
            string storedKey = WebHost.LicenseManager.GetStoredKey();
            if (string.IsNullOrWhiteSpace(storedKey)) {
                return;
            }
            string fingerprint = WebHost.LicenseManager.GetMachineFingerprint();
            JsonArray events;
            lock (Sync) {
                events = LoadEvents();
                trimmedEvents = 0;
            }
            // Records how many events were sent, so that only those are dropped afterwards and
            // events appended during the request are kept.
            int reported = events.Count;
            using var content = new StringContent(new JsonObject {
                [Resources.Messages.ard()] = WebHost.ServerResponseParser.GetProductName(),
                [Resources.Messages.aHa()] = fingerprint,
                [Resources.Messages.arE()] = storedKey,
                [Resources.Messages.are()] = WebHost.AppInfo.A,
                [Resources.Messages.arF()] = events,
            }.ToJsonString(), Encoding.UTF8, Resources.Messages.aG());
            // Blocks the calling thread until the response arrives, and every public mutator
            // reaches this through Refresh.
            using var response = Http.PostAsync(Resources.Messages.arf(), content).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode) {
                return;
            }
            var result = JsonNode.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()) as JsonObject;
            // Unless the reply carries a literal true in this field, the method returns with
            // entries unchanged and the event log still queued for another attempt.
            if (result?[Resources.Messages.ar()]?.GetValue<bool>() != true) {
                return;
            }
            List<PopupEntry> fresh = new();
            if (result[Resources.Messages.PM()] is JsonArray items) {
                foreach (JsonNode? item in items) {
                    if (item is not JsonObject obj) {
                        continue;
                    }
                    // Anything other than a JSON boolean true, such as a string or a number,
                    // leaves the entry non-repeatable.
                    bool repeatable = obj[Resources.Messages.arG()] is JsonValue flag && flag.TryGetValue<bool>(out bool flagValue) && flagValue;
                    PopupEntry entry = new() {
                        Key = ReadLong(obj[Resources.Messages.am()]),
                        Url = ReadString(obj[Resources.Messages.arg()]),
                        Title = ReadString(obj[Resources.Messages.ajz()]),
                        Label = ReadString(obj[Resources.Messages.arH()]),
                        Campaign = SanitizeUrl(ReadString(obj[Resources.Messages.arh()])),
                        Repeatable = repeatable,
                    };
                    // Entries with a key of zero or less, or with an empty Url, are dropped. The
                    // Label is cleared when the campaign link failed SanitizeUrl.
                    if (entry.Key > 0 && entry.Url.Length > 0) {
                        if (entry.Campaign.Length == 0) {
                            entry.Label = Resources.Messages.s();
                        }
                        fresh.Add(entry);
                    }
                }
            }
            lock (Sync) {
                JsonObject seen = LoadSeenState();
                JsonArray current = LoadEvents();
                JsonArray remaining = new();
                // If 5 events were sent and 2 were appended while waiting, current holds 7 and
                // indices 5 and 6 are kept.
                for (int index = Math.Max(0, reported - trimmedEvents); index < current.Count; index++) {
                    remaining.Add(current[index]?.DeepClone());
                }
                WebHost.SqliteStore.SetValue(Resources.Messages.arI(), remaining.ToJsonString());
                // The seen state is read again under the lock, so marks made during the request
                // still hide entries in the new list.
                entries = fresh.Where(entry => IsVisible(entry, seen)).ToList();
            }
        } catch {
        } finally {
            // Runs even after an exception, so a failed refresh does not block all later ones.
            Interlocked.Exchange(ref refreshing, 0);
        }
    }
    public static PopupEntry? NextPopup() {
        lock (Sync) {
            JsonObject seen = LoadSeenState();
            // Pruning again on each call hides entries that were marked seen or failed since the
            // last refresh.
            entries = entries.Where(entry => IsVisible(entry, seen)).ToList();
            return entries.FirstOrDefault();
        }
    }
    public static void RecordFailure(PopupEntry target) {
        lock (Sync) {
            JsonObject state = LoadSeenState();
            // The stamp is reset to the current Stamp and the count is incremented, starting from
            // 0 when no record exists.
            var record = state[KeyOf(target)] as JsonObject ?? new JsonObject();
            record[Resources.Messages.ari()] = Stamp();
            record[Resources.Messages.aIp()] = (int)ReadLong(record[Resources.Messages.aIp()]) + 1;
            // DeepClone is needed because System.Text.Json rejects assigning a node that already
            // belongs to another object.
            state[KeyOf(target)] = record.DeepClone();
            WebHost.SqliteStore.SetValue(Resources.Messages.arJ(), state.ToJsonString());
            AppendEvent(target, Resources.Messages.arj());
            // Removes the entry from memory right away, while the persisted count also keeps it
            // hidden after the next refresh.
            entries.RemoveAll(entry => entry.Key == target.Key);
        }
    }
    public static void MarkSeen(PopupEntry entry) {
        lock (Sync) {
            JsonObject state = LoadSeenState();
            // A first-time mark also creates the stamp and sets the count to 1. An existing record
            // keeps its own values and only gains the flag.
            if (state[KeyOf(entry)] is not JsonObject existing) {
                existing = new JsonObject();
                existing[Resources.Messages.ari()] = Stamp();
                existing[Resources.Messages.aIp()] = 1;
            }
            JsonObject record = existing;
            record[Resources.Messages.arK()] = true;
            state[KeyOf(entry)] = record.DeepClone();
            WebHost.SqliteStore.SetValue(Resources.Messages.arJ(), state.ToJsonString());
            AppendEvent(entry, Resources.Messages.arK());
        }
        // Called after the lock is released, so the blocking HTTP call does not hold Sync.
        Refresh();
    }
    public static void Dismiss(PopupEntry entry) {
        lock (Sync) {
            AppendEvent(entry, Resources.Messages.rF());
        }
        Refresh();
    }
    /// <summary>
    /// Accepts only absolute https links with no user info, the default port and a listed host, and
    /// otherwise returns the empty result. An accepted link is returned in normalized AbsoluteUri
    /// form.
    /// </summary>
    public static string SanitizeUrl(string? url) {
        if (string.IsNullOrWhiteSpace(url)) {
            return Resources.Messages.s();
        }
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri)) {
            return Resources.Messages.s();
        }
        if (uri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !uri.IsDefaultPort
            || !AllowedHosts.Contains(uri.Host)) {
            return Resources.Messages.s();
        }
        return uri.AbsoluteUri;
    }
    /// <summary>
    /// Lines are grouped into runs of plain or bullet lines, and a blank line or a switch of kind
    /// closes the run. For example, "A", "B", blank, then two marker lines yields (false, [A, B])
    /// followed by (true, [item, item]).
    /// </summary>
    public static List<(bool InBulletSection, string[] Lines)> ParseSections(string? text) {
        var sections = new List<(bool InBulletSection, string[] Lines)>();
        var lines = new List<string>();
        bool inBulletSection = false;
        foreach (string raw in (text ?? Resources.Messages.s()).Replace(Resources.Messages.aRd(), Resources.Messages.FQ()).Split('\n')) {
            string line = raw.TrimEnd();
            if (line.Trim().Length == 0) {
                FlushSection(ref sections, ref lines, ref inBulletSection);
                continue;
            }
            string trimmed = line.TrimStart();
            bool bullet = trimmed.StartsWith(Resources.Messages.ark()) || trimmed.StartsWith(Resources.Messages.arL()) || trimmed.StartsWith(Resources.Messages.arl());
            if (bullet != inBulletSection) {
                FlushSection(ref sections, ref lines, ref inBulletSection);
                inBulletSection = bullet;
            }
            // A bullet line loses its first two characters after leading whitespace and is then
            // trimmed. Plain lines keep their leading indentation.
            lines.Add(bullet ? trimmed.Substring(2).Trim() : line);
        }
        FlushSection(ref sections, ref lines, ref inBulletSection);
        return sections;
    }
    private static bool IsVisible(PopupEntry entry, JsonObject state) {
        if (state[KeyOf(entry)] is not JsonObject record) {
            return true;
        }
        if (record[Resources.Messages.arK()] is JsonValue seenValue && seenValue.TryGetValue(out bool seen) && seen) {
            return false;
        }
        long shown = ReadLong(record[Resources.Messages.aIp()]);
        // A repeatable entry stays visible while it has been counted fewer than 3 times and its
        // stamp differs from the current one. A non-repeatable entry is visible only while its
        // count is 0 or less.
        return entry.Repeatable ? shown < MaxRepeats && ReadString(record[Resources.Messages.ari()]) != Stamp() : shown <= 0;
    }
    private static void AppendEvent(PopupEntry entry, string action) {
        JsonArray events = LoadEvents();
        // Caps the log at 40 events by dropping the oldest one before appending.
        if (events.Count >= 40) {
            events.RemoveAt(0);
            trimmedEvents++;
        }
        events.Add(new JsonObject {
            [Resources.Messages.am()] = entry.Key,
            [Resources.Messages.w()] = action,
            [Resources.Messages.ari()] = Stamp(),
        });
        WebHost.SqliteStore.SetValue(Resources.Messages.arI(), events.ToJsonString());
    }
    private static JsonObject LoadSeenState() {
        try {
            return JsonNode.Parse(WebHost.SqliteStore.GetValue(Resources.Messages.arJ()) ?? Resources.Messages.s()) as JsonObject ?? new JsonObject();
        } catch {
            return new JsonObject();
        }
    }
    private static JsonArray LoadEvents() {
        try {
            return JsonNode.Parse(WebHost.SqliteStore.GetValue(Resources.Messages.arI()) ?? Resources.Messages.s()) as JsonArray ?? new JsonArray();
        } catch {
            return new JsonArray();
        }
    }
    private static string KeyOf(PopupEntry entry) {
        return entry.Key.ToString(CultureInfo.InvariantCulture);
    }
    private static string Stamp() {
        return DateTime.Now.ToString(Resources.Messages.Bs(), CultureInfo.InvariantCulture);
    }
    private static string ReadString(JsonNode? node) {
        try {
            return node is JsonValue value && value.TryGetValue(out string? text) ? text ?? Resources.Messages.s() : Resources.Messages.s();
        } catch {
            return Resources.Messages.s();
        }
    }
    /// <summary>
    /// Accepts long, then int, then double, and truncates a double, so 2.9 gives 2. A missing
    /// value, a non-number or a failed conversion gives 0.
    /// </summary>
    private static long ReadLong(JsonNode? node) {
        try {
            if (node is not JsonValue value) {
                return 0;
            }
            if (value.TryGetValue(out long longValue)) {
                return longValue;
            }
            if (value.TryGetValue(out int intValue)) {
                return intValue;
            }
            if (value.TryGetValue(out double doubleValue)) {
                return (long)doubleValue;
            }
            return 0;
        } catch {
            return 0;
        }
    }
    /// <summary>
    /// Empty runs are never added, and lines is cleared either way so the next run starts fresh.
    /// </summary>
    private static void FlushSection(ref List<(bool InBulletSection, string[] Lines)> sections, ref List<string> lines, ref bool inBulletSection) {
        if (lines.Count > 0) {
            sections.Add((inBulletSection, lines.ToArray()));
        }
        lines.Clear();
    }
}
