/*
 * Resolves and stores which ledger plays each GST role for a client, and turns rate strings or tax
 * amounts into GST rates. Ledger names live in a key-value store under a role key, optionally
 * suffixed with the client name. Lookups prefer that client-scoped value and otherwise accept the
 * shared value only if it is among the client's candidate ledgers. Rate entries, each a key, a
 * rate and a ledger name, are stored as JSON string rows in the client's settings and read back by
 * GstRateTable. When GstRateTable is built, it also resolves fallback CGST and SGST ledgers
 * through GstLedgers.
 */
namespace Reconciliation {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.Json;
    using System.Text.RegularExpressions;
    using WebHost;
    using Messages = Resources.Messages;

    /// <summary>
    /// Per-client GST ledger names (CGST, SGST, round-off and cess), kept in the local settings store.
    /// </summary>
    public static class GstLedgers
    {
        public const string CgstLedgerName = "Gst.CgstLedger";

        public const string SgstLedgerName = "Gst.SgstLedger";

        public const string RoundOffLedgerName = "Gst.RoundOffLedger";

        public const string CessLedgerName = "Gst.CessLedger";

        /// <summary>
        /// The setting key for one client: the role key suffixed with the client's name.
        /// </summary>
        private static string ScopedKey(string key, string client)
        {
            // For key "k" and client " A1 " the result is "k.A1"; a null client gives "k.".
            return key + "." + (client ?? "").Trim();
        }

        /// <summary>
        /// The client currently being worked on, as recorded in the local store.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        private static string GetCurrentClient()
        {
            // A missing value becomes an empty string, which the lookup and save methods treat as
            // having no current client.
            return (SqliteStore.GetValue(Messages.J()) ?? "").Trim();
        }

        /// <summary>
        /// The trimmed ledger name assigned to a role. <paramref name="client"/> defaults to the
        /// current client. The client-scoped value wins; otherwise the unscoped value is used when
        /// it is among the client's candidate ledgers.
        /// </summary>
        public static string FindLedgerName(string key, string client = null)
        {
            client = string.IsNullOrWhiteSpace(client) ? GetCurrentClient() : client.Trim();
            // A blank client-scoped value falls back to the unscoped key.
            if (client.Length > 0) {
                string scoped = StripNilIndicator(SqliteStore.GetValue(ScopedKey(key, client)));
                if (scoped.Length > 0)
                    return scoped;
            }
            // This is the shared, unscoped value; with no client it is returned unchecked, because
            // there is no candidate list to test it against.
            string ledgerName = StripNilIndicator(SqliteStore.GetValue(key));
            if (ledgerName.Length == 0 || client.Length == 0)
                return ledgerName;

            List<string> candidates;
            // The candidate list follows the role key; any key other than the three compared here,
            // including the one FindRoundOffLedgerName passes, gets the round-off candidates.
            if (GstCandidateStore.HasCandidates(client))
                candidates = key == Messages.aOt() ? GstCandidateStore.GetCgstCandidates(client) : key == Messages.aOU() ? GstCandidateStore.GetSgstCandidates(client) : key == Messages.aOu() ? GstCandidateStore.GetCessCandidates(client) : GstCandidateStore.GetRoundOffCandidates(client);
            else
            {
                // Without stored GST candidates, the client's secondary ledger names serve as the
                // check; an empty list means the shared value is returned unverified.
                candidates = LedgerStore.LoadSecondaryNames(client);
                if (candidates.Count == 0)
                    return ledgerName;
            }
            // Candidates are trimmed and compared ignoring case, and the stored spelling is
            // returned: a shared value "Output CGST" passes against the candidate " output cgst ",
            // while a name absent from the list yields an empty string.
            return candidates.Exists(c => string.Equals((c ?? "").Trim(), ledgerName, StringComparison.OrdinalIgnoreCase)) ? ledgerName : "";
        }

        /// <summary>
        /// The not-applicable indicator counts as no ledger.
        /// </summary>
        private static string StripNilIndicator(string name)
        {
            name = (name ?? "").Trim();
            // A null or blank name also ends up as an empty string, so this helper always returns
            // a trimmed string and never null.
            return name.Equals(Messages.aNi(), StringComparison.OrdinalIgnoreCase) ? "" : name;
        }

        public static string FindCgstLedgerName(string client = null) => FindLedgerName(Messages.aOt(), client);

        public static string FindSgstLedgerName(string client = null) => FindLedgerName(Messages.aOU(), client);

        public static string FindRoundOffLedgerName(string client = null) => FindLedgerName(Messages.aOV(), client);

        public static string FindCessLedgerName(string client = null)
        {
            // Only a single candidate is taken as the ledger; none or several leave it empty.
            string assigned = FindLedgerName(Messages.aOu(), client);
            if (assigned.Length > 0)
                return assigned;
            List<string> candidates = GstCandidateStore.GetCessCandidates(client);
            return candidates.Count == 1 ? candidates[0] : "";
        }

        /// <summary>
        /// Assign a ledger to a role for <paramref name="client"/>, defaulting to the current client.
        /// Without a known client the unscoped key is written.
        /// </summary>
        public static void SaveLedger(string key, string ledgerName, string client = null)
        {
            // The not-applicable indicator is not an assignment; nothing is saved for it.
            ledgerName = StripNilIndicator(ledgerName).Length == 0 ? "" : (ledgerName ?? "").Trim();
            // An empty name returns before any write, so this method cannot clear an existing
            // assignment.
            if (ledgerName.Length == 0)
                return;
            client = string.IsNullOrWhiteSpace(client) ? GetCurrentClient() : client.Trim();
            // A known client gets its own scoped entry; the unscoped write becomes the shared
            // value that every client falls back to in FindLedgerName.
            if (client.Length > 0)
                SqliteStore.SetValue(ScopedKey(key, client), ledgerName);
            else
                SqliteStore.SetValue(key, ledgerName);
        }
    }

    /// <summary>
    /// Per-client GST rate configuration: each entry pairs a tax ledger key and a rate with a ledger
    /// name, and is stored in the client's settings.
    /// </summary>
    public static class RateCalculator
    {
        public const string RateLedgersName = "Gst.RateLedgers";

        /// <summary>
        /// The total GST rate for a ledger. A positive rate is used directly; otherwise the single
        /// rate found in <paramref name="schedule"/> is used. CGST and SGST component rates are doubled.
        /// </summary>
        public static double? CalculateRate(string key, double rate, string schedule)
        {
            // Component rates are those under the two keys compared here; for such a key a
            // positive rate of 9 returns 18, while any other key returns 9 unchanged.
            bool isComponent = key == Messages.ix() || key == Messages.lv();
            if (rate > 0)
                return isComponent ? rate * 2 : rate;
            // The schedule must give exactly one match whose first group parses, in the invariant
            // culture, as a positive number; no match, several matches or an unparseable group all
            // give null.
            MatchCollection matches = Regex.Matches(schedule ?? "", Messages.aOv());
            if (matches.Count != 1 || !double.TryParse(matches[0].Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double targetRate) || targetRate <= 0)
                return null;
            if (!isComponent)
                return targetRate;
            // A component rate found in the half list is doubled, so 9 gives 18; one already in
            // the full list is kept, so 18 stays 18; a rate in neither list, such as 7, gives
            // null.
            if (HalfRates.Any(r => Math.Abs(r - targetRate) < 1e-9))
                return targetRate * 2;
            if (FullRates.Any(r => Math.Abs(r - targetRate) < 1e-9))
                return targetRate;
            return null;
        }

        /// <summary>
        /// Save the client's rate entries.
        /// </summary>
        public static void SaveRateLedgers(string client, IEnumerable<ValueTuple<string, double, string>> ledgers)
        {
            // Rates are written in the invariant culture to match the invariant parse in
            // LoadRateLedgers, so 2.5 round-trips as "2.5"; a null sequence saves an empty JSON
            // array.
            List<string[]> rows = (ledgers ?? Enumerable.Empty<ValueTuple<string, double, string>>()).Select(l => new[] { l.Item1, l.Item2.ToString(CultureInfo.InvariantCulture), l.Item3 }).ToList();
            SettingStore.SetSetting(Messages.aOW(), JsonSerializer.Serialize(rows), client);
        }

        /// <summary>
        /// Read the saved rate entries back. Parse errors are logged and yield an empty list.
        /// </summary>
        public static List<ValueTuple<string, double, string>> LoadRateLedgers(string client = null)
        {
            List<ValueTuple<string, double, string>> entries = new List<ValueTuple<string, double, string>>();
            try
            {
                string json = SettingStore.GetSetting(Messages.aOW(), Messages.s(), client);
                if (json.Length == 0)
                    return entries;
                // Rows that are not exactly three strings, or whose rate does not parse, are
                // skipped without logging; a JSON null document yields no rows.
                foreach (string[] row in JsonSerializer.Deserialize<List<string[]>>(json) ?? new List<string[]>())
                    if (row != null && row.Length == 3 && double.TryParse(row[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double rate))
                        entries.Add(new ValueTuple<string, double, string>(row[0], rate, row[2]));
            }
            catch (Exception ex) { PageFetcher.LogError(Messages.aOw(), ex); }
            return entries;
        }

        public static GstRateTable CreateRateTable(string client, string cgstFallback, string sgstFallback) => new GstRateTable(client, cgstFallback, sgstFallback);

        // Component rates that are half of a GST total, rates that are already totals, and all known totals.
        private static readonly double[] HalfRates = { 0.05, 0.125, 0.75, 1.5, 2.5, 6.0, 9.0, 14.0, 20.0 };
        private static readonly double[] FullRates = { 0.1, 0.25, 3.0, 5.0, 12.0, 18.0, 28.0, 40.0 };
        /// <summary>
        /// Because KnownRates is never empty, ComputeRatePercent always has a candidate to compare
        /// against, even when the client has no stored entries.
        /// </summary>
        private static readonly double[] KnownRates = { 0.1, 0.25, 1, 1.5, 3, 5, 6, 7.5, 12, 18, 28, 40 };

        /// <summary>Per-client GST rate configuration.</summary>
        public sealed class GstRateTable
        {
            private readonly List<ValueTuple<string, double, string>> entries;
            private readonly Dictionary<string, string> fallbackLedgers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            internal GstRateTable(string client, string cgstFallback, string sgstFallback)
            {
                // Entries must be loaded before the fallbacks are resolved, because
                // ResolveLedgerName reads them through ContainsLedger and HasEntry.
                entries = RateCalculator.LoadRateLedgers(client);
                fallbackLedgers[Messages.ix()] = ResolveLedgerName(Messages.ix(), cgstFallback, GstLedgers.FindCgstLedgerName(client), GstCandidateStore.GetCgstCandidates(client));
                fallbackLedgers[Messages.lv()] = ResolveLedgerName(Messages.lv(), sgstFallback, GstLedgers.FindSgstLedgerName(client), GstCandidateStore.GetSgstCandidates(client));
            }

            private string ResolveLedgerName(string key, string fallback, string assigned, List<string> candidates)
            {
                // With no entries for the key, the caller's fallback is used as given. Otherwise
                // the assigned ledger wins unless an entry already binds it, and then the one
                // remaining unbound candidate is taken. For example, candidates A and B with an
                // entry binding A give B, while two or zero unbound candidates give an empty
                // string.
                if (!ContainsLedger(key))
                    return fallback ?? "";
                if (!string.IsNullOrWhiteSpace(assigned) && !HasEntry(key, assigned))
                    return assigned.Trim();
                List<string> unused = (candidates ?? new List<string>()).Where(c => !string.IsNullOrWhiteSpace(c) && !HasEntry(key, c)).ToList();
                return unused.Count == 1 ? unused[0].Trim() : "";
            }

            private bool HasEntry(string key, string ledgerName) => entries.Exists(r => r.Item1 == key && r.Item3.Equals((ledgerName ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

            public bool ContainsLedger(string key) => entries.Exists(r => r.Item1 == key);

            public IEnumerable<(double Rate, string Bindings)> GetEntriesFor(string key) => entries.Where(r => r.Item1 == key).OrderBy(r => r.Item2).Select(r => (r.Item2, r.Item3));

            public string FindLedgerNameByRate(string key, double? rate)
            {
                // The first stored entry for the key within 0.001 of the rate wins. A null rate or
                // no match falls back to the fallback ledger, which exists only for the two
                // component keys, so any other key gets an empty string.
                if (rate != null)
                    foreach (ValueTuple<string, double, string> entry in entries)
                        if (entry.Item1 == key && Math.Abs(entry.Item2 - rate.Value) < 1e-3)
                            return entry.Item3;
                return fallbackLedgers.TryGetValue(key, out string ledgerName) ? ledgerName : "";
            }

            /// <summary>
            /// The stored or known GST rate closest to the actual tax percentage when it lies within
            /// the rounding tolerance; otherwise the actual percentage rounded to three places.
            /// </summary>
            public double? ComputeRatePercent(double taxable, double tax, int decimals = 2)
            {
                if (taxable <= 0 || tax <= 0)
                    return null;
                // The tolerance allows two units in the last decimal place, relative to the
                // taxable amount, plus 0.001. For example, taxable 1000 with tax 180 at two
                // decimals gives a target of 18 and a tolerance of 0.002 + 0.001 = 0.003.
                double targetPercent = tax / taxable * 100.0, tolerance = 2.0 * Math.Pow(10, -decimals) / taxable * 100.0 + 1e-3;
                // Stored rates come before known ones and OrderBy is stable, so at an equal
                // distance the stored rate is chosen; tax 180 on 1000 picks 18.
                double closest = entries.Select(r => r.Item2).Concat(KnownRates).OrderBy(r => Math.Abs(r - targetPercent)).First();
                // Outside the tolerance the raw percentage is kept: tax 179.5 on 1000 gives 17.95,
                // which is 0.05 from 18, so 17.95 is returned.
                return Math.Abs(closest - targetPercent) <= tolerance ? closest : Math.Round(targetPercent, 3);
            }
        }
    }
}
