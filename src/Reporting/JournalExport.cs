/*
 * Turns ledger summaries into pairs of journal rows that net to zero. Build reads three base rates
 * plus one rate per extra key found in any record. It then computes two amounts per record as
 * rate-weighted sums rounded to tens. Each positive amount adds one row posting it to one account
 * and one row posting its negative to another, both carrying a reason text that lists the inputs.
 * WriteState writes the stored rows with their index, and messages either call Tick or clear the
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Reconciliation;
using Reporting2;
using WebHost;
using Bridge;

namespace Reporting
{
    public sealed class JournalExport : BridgeControl
    {
        /// <summary>
        /// Each row holds six strings: a(), Bv(), account, formatted amount, side marker and
        /// reason.
        /// </summary>
        private readonly List<string[]> journalRows = new();

        public JournalExport() : base(Resources.Messages.BRA()) { Tick(); }

        protected override void Build()
        {
            string path = SqliteStore.GetValue(Resources.Messages.J());
            var records = LedgerStore.LoadLedgerSummaries(path);
            string lRaw = WageAccounts.ResolveWageAccount(Resources.Messages.avB(), Resources.Messages.s(), null), lSrc = WageAccounts.GetDefaultWageAccount(path), bRaw = WageAccounts.ResolveWageAccount(Resources.Messages.avC(), Resources.Messages.s(), null), bSrc = WageAccounts.GetDefaultWageAccount(path);
            // Unset or unparsable settings fall back to 3, 6 and 1.
            double firstRate = ReadRate(Resources.Messages.BRa(), 3), secondRate = ReadRate(Resources.Messages.BRB(), 6), thirdRate = ReadRate(Resources.Messages.BRb(), 1);
            Dictionary<string, double> extraRates = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Every extra key from either dictionary of every record gets one rate, read once per
            // key ignoring case; an unset key rates 0, so its quantities add nothing.
            foreach (ForecastRecord item in records)
                foreach (string key in item.PrimaryExtras.Keys.Concat(item.SecondaryExtras.Keys))
                    if (!extraRates.ContainsKey(key)) extraRates[key] = ReadRate(Resources.Messages.BbK() + key.ToUpper(), 0);
            journalRows.Clear();
            foreach (ForecastRecord item in records)
            {
                // With rates 3, 6 and 1, inputs of 2, 1 and 0 give 12, which rounds to 10; a
                // result that rounds to 0 or below adds no rows.
                double num = RoundToTen(ComputeAmount(item.PrimaryA, item.PrimaryB, item.PrimaryC, item.PrimaryExtras, firstRate, secondRate, thirdRate, extraRates));
                double num2 = RoundToTen(ComputeAmount(item.SecondaryA, item.SecondaryB, item.SecondaryC, item.SecondaryExtras, firstRate, secondRate, thirdRate, extraRates));
                if (num > 0)
                {
                    var reason = BuildReason(Resources.Messages.BbU(), item.PrimaryA, item.PrimaryB, item.PrimaryC, item.PrimaryExtras);
                    // The two rows of a pair carry opposite amounts and opposite side markers.
                    journalRows.Add(new[] { item.Name, Resources.Messages.Bv(), lRaw, DecimalSettings.FormatAmount(num, null), Resources.Messages.nV(), reason });
                    journalRows.Add(new[] { item.Name, Resources.Messages.Bv(), lSrc, DecimalSettings.FormatAmount(-num, null), Resources.Messages.nv(), reason });
                }
                if (num2 > 0)
                {
                    var reason = BuildReason(Resources.Messages.Bbu(), item.SecondaryA, item.SecondaryB, item.SecondaryC, item.SecondaryExtras);
                    journalRows.Add(new[] { item.Name, Resources.Messages.Bv(), bRaw, DecimalSettings.FormatAmount(num2, null), Resources.Messages.nV(), reason });
                    journalRows.Add(new[] { item.Name, Resources.Messages.Bv(), bSrc, DecimalSettings.FormatAmount(-num2, null), Resources.Messages.nv(), reason });
                }
            }
        }

        protected override void WriteState(Utf8JsonWriter writer)
        {
            writer.WriteStartObject(Resources.Messages.Bno());
            writer.WriteStartArray(Resources.Messages.acW());
            for (int i = 0; i < journalRows.Count; i++)
            {
                writer.WriteStartObject();
                writer.WriteNumber(Resources.Messages.aoZ(), i);
                writer.WriteStartArray(Resources.Messages.aoz());
                // Null cells are written as s(), so every row array keeps all its positions.
                foreach (string s in journalRows[i]) writer.WriteStringValue(s ?? Resources.Messages.s());
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        protected override void OnMessage(string topic, string state)
        {
            if (topic != Resources.Messages.Bdo()) return;
            // Bmj() only calls Tick, while BMN() empties the rows before Refresh, so the next
            // written state has no rows unless Build runs again.
            if (state == Resources.Messages.Bmj()) Tick();
            if (state == Resources.Messages.BMN()) { journalRows.Clear(); Refresh(); }
        }

        internal static string BuildReason(string prefix, double first, double second, double third, Dictionary<string, double> extras = null)
        {
            List<string> list = new();
            // Only positive inputs are listed; each gets its own suffix, and interpolation formats
            // it with the current culture.
            if (first > 0) list.Add($"{first}{Resources.Messages.Bbx()}");
            if (second > 0) list.Add($"{second}{Resources.Messages.BbY()}");
            if (third > 0) list.Add($"{third}{Resources.Messages.Bby()}");
            if (extras != null)
            {
                foreach (var kvp in extras.OrderBy(x => x.Key))
                {
                    if (kvp.Value > 0) list.Add($"{kvp.Value}{Resources.Messages.t()}{kvp.Key}");
                }
            }
            // With no positive input, the reason is the bare prefix.
            return list.Count > 0 ? prefix + Resources.Messages.By() + string.Join(Resources.Messages.fp(), list) : prefix;
        }

        internal static double ComputeAmount(double first, double second, double third, Dictionary<string, double> extras, double firstRate, double secondRate, double thirdRate, Dictionary<string, double> extraRates)
        {
            double total = first * firstRate + second * secondRate + third * thirdRate;
            if (extras != null)
            {
                foreach (var kvp in extras)
                {
                    // Extra quantities whose key has no rate are skipped rather than treated as
                    // errors.
                    if (extraRates != null && extraRates.TryGetValue(kvp.Key, out double rate)) total += kvp.Value * rate;
                }
            }
            return total;
        }

        /// <summary>
        /// Rounds to the nearest ten, with halves away from zero: 1234 gives 1230, 1235 gives 1240
        /// and -15 gives -20.
        /// </summary>
        internal static double RoundToTen(double amount) => Math.Round(amount / 10.0, MidpointRounding.AwayFromZero) * 10.0;
        /// <summary>
        /// Parses with the invariant culture and any number style, so a missing or malformed
        /// setting yields the fallback.
        /// </summary>
        private static double ReadRate(string key, double fallback) => double.TryParse(SettingStore.GetSetting(key, Resources.Messages.s(), null), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : fallback;
    }
}
