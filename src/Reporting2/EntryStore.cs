/*
 * The companies the phone listener keeps in step: for each, the date its vouchers are sent from
 * (or the start of its books), whether it is switched on, and its last transfer. Kept as JSON in
 * the local store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Reconciliation;
using WebHost;

namespace Reporting2
{
    public static class EntryStore
    {
        private const string Key = "listener.companies";

        public sealed class WatchedEntry
        {
            public string Name { get; set; }
            public DateTime From { get; set; }
            public bool FromBooks { get; set; }
            public bool Enabled { get; set; }
            public DateTime? LastSync { get; set; }
            public long Bytes { get; set; }

            public string A() => Name;
            public DateTime b() => From;
            public bool C() => FromBooks;
            public bool B() => Enabled;
            public bool c() => LastSync.HasValue;
            public DateTime a() => LastSync?.ToLocalTime() ?? DateTime.MinValue;
        }

        public static List<WatchedEntry> a()
        {
            string json = SqliteStore.GetValue(Key);
            if (string.IsNullOrWhiteSpace(json)) return new List<WatchedEntry>();
            try
            {
                return JsonSerializer.Deserialize<List<WatchedEntry>>(json) ?? new List<WatchedEntry>();
            }
            catch (JsonException ex)
            {
                PageFetcher.LogError("Reading the listener companies failed", ex);
                return new List<WatchedEntry>();
            }
        }

        private static void Save(List<WatchedEntry> entries) => SqliteStore.SetValue(Key, JsonSerializer.Serialize(entries));

        private static void Update(string name, Action<WatchedEntry> change, bool add = false)
        {
            List<WatchedEntry> entries = a();
            WatchedEntry entry = entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                if (!add) return;
                entries.Add(entry = new WatchedEntry { Name = name, Enabled = true });
            }
            change(entry);
            Save(entries);
        }

        // Adds the company, or changes its start.
        public static void A(string name, DateTime from, bool fromBooks) => Update(name, e => { e.From = from; e.FromBooks = fromBooks; }, true);
        public static void A(string name, DateTime from) => Update(name, e => e.From = from);
        public static void A(string name, bool fromBooks) => Update(name, e => e.FromBooks = fromBooks);
        public static void a(string name, bool enabled) => Update(name, e => e.Enabled = enabled);

        internal static void Record(string name, DateTime sentAt, long bytes) => Update(name, e => { e.LastSync = sentAt; e.Bytes = bytes; });

        // The date vouchers are sent from: the books' start when chosen and known, else the stored
        // start, else the start of this financial year.
        public static DateTime c(string name)
        {
            WatchedEntry entry = a().FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            if (entry != null && entry.FromBooks && DataRefresher.getMinVoucherDate(name).HasValue) return DataRefresher.getMinVoucherDate(name).Value;
            return entry != null && entry.From != DateTime.MinValue ? entry.From : DataRefresher.GetRangeStart(DateTime.Today, name);
        }

        public static bool d(string name) => a().Any(e => e.Enabled && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        public static bool IsCompanyOpen(string name) => d(name);

        public static (DateTime?, long) E(string name)
        {
            WatchedEntry entry = a().FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            return (entry?.LastSync, entry?.Bytes ?? 0);
        }

        public static void F(string name)
        {
            List<WatchedEntry> entries = a();
            entries.RemoveAll(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            Save(entries);
        }
    }
}
