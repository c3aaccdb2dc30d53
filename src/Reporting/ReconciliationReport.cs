/*
 * Compares each loaded account balance with the net of its recorded transactions and writes
 * balances, transactions and the differences out as JSON state. Build fills three collections that
 * WriteState then reads: the balance list, transactions grouped by a(), and adjustments keyed the
 * same way, all matched case-insensitively. Acknowledge stores one key from a fixed set and bumps
 * a revision that is written with the state. A matching message starts an import job, and its
 * completion posts a result built from the adjustment count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Reconciliation;
using Reporting2;
using WebHost;
using Bridge;

namespace Reporting
{
    public sealed class ReconciliationReport : BridgeControl
    {
        /// <summary>
        /// Acknowledge ignores any key outside this set, and the ordinal comparer means case must
        /// match exactly.
        /// </summary>
        private static readonly HashSet<string> AcknowledgeableKeys = new(StringComparer.Ordinal)
        {
           Resources.Messages.aqn(), Resources.Messages.UQ(), Resources.Messages.Uq(), Resources.Messages.qD(), Resources.Messages.Bqw(), Resources.Messages.BqW()
        };

        private List<AccountBalance> balances = new();
        private Dictionary<string, List<Transaction>> transactionsByKey = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, double> adjustments = new(StringComparer.OrdinalIgnoreCase);
        private string acknowledgedKey = Resources.Messages.s();
        /// <summary>
        /// Incremented on every accepted acknowledgment, even a repeat of the same key, so each one
        /// yields a new state value.
        /// </summary>
        private int revision;

        public ReconciliationReport() : base(Resources.Messages.Bqt())
        {
            Tick();
        }

        public void Acknowledge(string key)
        {
            // A null key is replaced by s() before the lookup, so it is accepted only if s() is
            // itself in the set.
            if (!AcknowledgeableKeys.Contains(key ?? Resources.Messages.s()))
                return;

            acknowledgedKey = key;
            revision++;
            Refresh();
        }

        protected override void Build()
        {
            string asm = SqliteStore.GetValue(Resources.Messages.J());
            balances = LedgerStore.LoadOpeningBalances(asm);
            // Transactions with a blank a() are dropped because they cannot match a balance;
            // grouping and the dictionary use the same case-insensitive comparer as the lookups
            // below.
            transactionsByKey = LedgerStore.LoadPendingBills(asm).Where(x => !string.IsNullOrWhiteSpace(x.GetLedgerName())).GroupBy(x => x.GetLedgerName(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            // Rebuilt from scratch on each Build, so differences from an earlier build do not
            // linger.
            adjustments = new(StringComparer.OrdinalIgnoreCase);
            foreach (AccountBalance balance in balances)
            {
                double posted = 0;
                if (transactionsByKey.TryGetValue(balance.Name ?? Resources.Messages.s(), out List<Transaction> entries))
                {
                    foreach (Transaction entry in entries)
                    {
                        // Entries that IsDebit accepts add C(); all others subtract it.
                        posted += IsDebit(entry) ? entry.GetAmount() : -entry.GetAmount();
                    }
                }
                // With d() 100, one accepted entry of 60 and one other entry of 10, posted is 50
                // and the difference of 50 is stored; a difference within 0.005 of zero counts as
                // none.
                double num = balance.DueAmount - posted;
                if (Math.Abs(num) > 0.005)
                    adjustments[balance.Name ?? Resources.Messages.s()] = num;
            }
        }

        private static bool IsDebit(Transaction entry)
        {
            // This case-insensitive match is the only rule that sets an entry's sign, both in
            // Build and in WriteState.
            return string.Equals(entry.GetSide(), Resources.Messages.cF(), StringComparison.OrdinalIgnoreCase);
        }

        protected override void WriteState(Utf8JsonWriter writer)
        {
            writer.WriteNumber(Resources.Messages.BqU(), DecimalSettings.GetDecimals(null));
            writer.WriteString(Resources.Messages.Bqu(), acknowledgedKey);
            writer.WriteNumber(Resources.Messages.BqV(), revision);
            writer.WriteStartArray(Resources.Messages.BFI());
            foreach (AccountBalance balance in balances)
            {
                writer.WriteStartObject();
                writer.WriteString(Resources.Messages.aIp(), balance.Name ?? Resources.Messages.s());
                writer.WriteString(Resources.Messages.Bqv(), balance.Group() ?? Resources.Messages.s());
                // Amounts within 0.005 of zero are written as exactly 0 here and as s() in the
                // text fields below, so tiny residues never show as values.
                writer.WriteNumber(Resources.Messages.BlL(), Math.Abs(balance.Debit()) > 0.005 ? balance.Debit() : 0);
                writer.WriteNumber(Resources.Messages.Bll(), Math.Abs(balance.Credit()) > 0.005 ? balance.Credit() : 0);
                writer.WriteString(Resources.Messages.UQ(), Math.Abs(balance.Debit()) > 0.005 ? FormatAmount(balance.Debit()) : Resources.Messages.s());
                writer.WriteString(Resources.Messages.Uq(), Math.Abs(balance.Credit()) > 0.005 ? FormatAmount(balance.Credit()) : Resources.Messages.s());
                writer.WriteString(Resources.Messages.BlX(), balance.StockItem() ?? Resources.Messages.aBO());
                writer.WriteBoolean(Resources.Messages.BqW(), string.Equals(balance.StockItem(), Resources.Messages.Va(), StringComparison.OrdinalIgnoreCase));
                writer.WriteStartArray(Resources.Messages.qD());
                // A balance with no transactions still gets an empty array.
                if (transactionsByKey.TryGetValue(balance.Name ?? Resources.Messages.s(), out List<Transaction> listAjs))
                {
                    foreach (Transaction entry in listAjs)
                    {
                        writer.WriteStartObject();
                        writer.WriteString(Resources.Messages.aIQ(), entry.GetBillName() ?? Resources.Messages.s());
                        writer.WriteString(Resources.Messages.aWX(), FormatDate(entry.Date));
                        writer.WriteString(Resources.Messages.aJn(), FormatAmount(entry.GetAmount()));
                        writer.WriteString(Resources.Messages.BY(), IsDebit(entry) ? Resources.Messages.nv() : Resources.Messages.nV());
                        writer.WriteEndObject();
                    }
                }
                writer.WriteEndArray();
                bool applied = adjustments.TryGetValue(balance.Name ?? Resources.Messages.s(), out var adjustment);
                // The adjustment is written as a magnitude, and the next field carries its side:
                // nv() when positive, otherwise nV().
                writer.WriteString(Resources.Messages.Bqw(), applied ? FormatAmount(Math.Abs(adjustment)) : Resources.Messages.s());
                writer.WriteString(Resources.Messages.BqX(), adjustment > 0 ? Resources.Messages.nv() : Resources.Messages.nV());

                writer.WriteString(Resources.Messages.sg(), FormatAmount(Math.Abs(balance.DueAmount)));
                // The balance side has three cases, and an exact zero gets BqY().
                writer.WriteString(Resources.Messages.Bqx(), balance.DueAmount > 0 ? Resources.Messages.nv() : (balance.DueAmount < 0 ? Resources.Messages.nV() : Resources.Messages.BqY()));
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

        protected override void OnMessage(string topic, string state)
        {
            if (topic == Resources.Messages.Bdo() && state == Resources.Messages.BOW())
                StartLoad();
        }

        private void StartLoad()
        {
            string sourcePath = SqliteStore.GetValue(Resources.Messages.J());
            // When no source is configured, the import is not attempted and a message is posted
            // with false as its last argument.
            if (string.IsNullOrWhiteSpace(sourcePath)) { Post(Resources.Messages.Bqy(), Resources.Messages.BqZ(), false); return; }

            // The out parameter of TryImport fills this inside the job, and the completion
            // callback reads it, so it must live outside both lambdas.
            string resultText = null;

            StartJob(Resources.Messages.Bqz(), 4, (p, ct) => PartyImporter.TryImport(sourcePath, out resultText, p, ct), t =>
            {
                Tick();
                // Tick runs before the cancellation check, so it happens whether the job finished,
                // failed or was cancelled.
                if (t.IsCancelled) return;

                // A null or false result counts as failure; the text prefers the importer's own
                // message, then the job error, then BUp().
                if (t.HasFailed || t.Value is not true)
                {
                    Post(Resources.Messages.BKA(), (resultText ?? t.ErrorMessage ?? Resources.Messages.BUp()) + Resources.Messages.BYR(), true);
                }
                else
                {
                    int count = adjustments.Count;
                    // Zero and one adjustments get fixed texts, while larger counts use the m()
                    // format followed by BYs(); BYt() is appended in both non-zero cases.
                    string adjMsg = count == 0
                        ? Resources.Messages.BYU()
                        : (count == 1 ? Resources.Messages.BYT() : count.ToString(Resources.Messages.m()) + Resources.Messages.BYs()) + Resources.Messages.BYt();
                    Post(Resources.Messages.BYr(), Resources.Messages.BYS() + adjMsg, false);
                }
            });
        }

        private static string FormatDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length < 8) return text ?? Resources.Messages.s();
            try
            {
                // Text shorter than eight characters is returned unchanged, with null becoming
                // s(). Otherwise the first eight characters are read as a four-digit year, a
                // two-digit month and a two-digit day; a non-numeric part or an impossible date
                // throws, and the original text is returned.
                var dt = new DateTime(int.Parse(text[..4]), int.Parse(text.Substring(4, 2)), int.Parse(text.Substring(6, 2)));
                return dt.ToString(Resources.Messages.BB());
            }
            catch
            {
                return text;
            }
        }

        internal static string FormatAmount(double amount) => DecimalSettings.FormatAmount(amount, null);
    }
}
