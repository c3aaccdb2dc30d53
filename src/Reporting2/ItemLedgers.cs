/*
 * The ledger remembered for each item or category, and the voucher type a tax rate calls for.
 * A ledger chosen for an item is kept in the local store; an item without one falls back to its
 * category's ledger.
 */
using System;
using System.Collections.Generic;
using WebHost;

namespace Reporting2
{
    public static class ItemLedgers
    {
        private const string KeyPrefix = "item_ledger.";
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public sealed class Match
        {
            private readonly string ledger;
            private readonly bool viaCategory;
            private readonly string category;

            internal Match(string ledger, bool viaCategory, string category)
            {
                this.ledger = ledger ?? string.Empty;
                this.viaCategory = viaCategory;
                this.category = category ?? string.Empty;
            }

            public string Ledger() => ledger;
            public bool ViaCategory() => viaCategory;
            public string Category() => category;
        }

        private static string Key(string company, string name)
            => KeyPrefix + (string.IsNullOrWhiteSpace(company) ? SqliteStore.GetValue(Resources.Messages.J()) ?? string.Empty : company).Trim() + "." + (name ?? string.Empty).Trim();

        private static string Stored(string company, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string key = Key(company, name);
            lock (Cache)
            {
                if (!Cache.TryGetValue(key, out string ledger)) Cache[key] = ledger = SqliteStore.GetValue(key);
                return string.IsNullOrWhiteSpace(ledger) ? null : ledger;
            }
        }

        public static void Remember(string item, string ledger, string company)
        {
            if (string.IsNullOrWhiteSpace(item) || string.IsNullOrWhiteSpace(ledger)) return;
            string key = Key(company, item);
            SqliteStore.SetValue(key, ledger.Trim());
            lock (Cache) Cache[key] = ledger.Trim();
        }

        // The item's own ledger, else its category's; an empty match when neither is known.
        public static Match Find(string voucherType, string item, string category, string company)
        {
            string ledger = Stored(company, item);
            if (ledger != null) return new Match(ledger, false, null);
            ledger = Stored(company, category);
            return ledger != null ? new Match(ledger, true, category) : new Match(null, false, null);
        }

        // A taxed rate takes the first voucher type, an untaxed one the second.
        public static string VoucherTypeForRate(double ratePercent, string company)
        {
            string name = string.IsNullOrWhiteSpace(company) ? SqliteStore.GetValue(Resources.Messages.J()) ?? string.Empty : company;
            return ratePercent > 0 ? ItemLookup.ResolveVoucherTypeName(name, Resources.Messages.agH(), Resources.Messages.aeV()) : ItemLookup.ResolveVoucherTypeName(name, Resources.Messages.agh(), Resources.Messages.aeu());
        }

        // Forgets what was read, so edits made elsewhere are seen.
        public static void ClearCache()
        {
            lock (Cache) Cache.Clear();
        }
    }
}
