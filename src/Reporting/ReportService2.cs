/*
 * The profit-and-loss and balance lines of one company for the overview panel, built from what the
 * local store holds: every imported bank row that has a ledger adds its debit and takes off its
 * credit on that ledger, so income comes out negative and spending positive. Ledgers whose master
 * carries the revenue flag form the profit-and-loss lines; the others are balance lines, assets
 * when positive and liabilities when negative.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Reconciliation;
using WebHost;
using Messages = Resources.Messages;

namespace Reporting
{
    public static class ReportService2
    {
        public sealed class ReportLine
        {
            public string Name;
            public double Amount;
        }

        public sealed class ReportResult
        {
            public string Status;
            public string ErrorMessage;
            public DateTime GeneratedAt;
            public List<ReportLine> Revenues = new List<ReportLine>();
            public List<ReportLine> Expenses = new List<ReportLine>();
            public List<ReportLine> Assets = new List<ReportLine>();
            public List<ReportLine> Liabilities = new List<ReportLine>();
            public List<ReportLine> Equity = new List<ReportLine>();
        }

        /// <summary>
        /// Status is Messages.azp() when the company has ledger masters, else Messages.rF() with no
        /// lines. Amounts are rounded to two places, and ledgers that net to zero are left out.
        /// </summary>
        public static ReportResult BuildReport(string company)
        {
            var result = new ReportResult { GeneratedAt = DateTime.Now, Status = Messages.rF() };
            List<ColumnDefinition> ledgers = LedgerStore.LoadLedgerDetails(company);
            if (ledgers.Count == 0)
                return result;
            var revenueLedgers = new HashSet<string>(ledgers.Where(c => c.IsExcluded()).Select(c => c.Name()), StringComparer.OrdinalIgnoreCase);
            foreach (var ledger in LedgerStore.LoadBills(company)
                         .Where(e => !string.IsNullOrWhiteSpace(e.F()))
                         .GroupBy(e => e.F().Trim(), StringComparer.OrdinalIgnoreCase))
            {
                double amount = Math.Round(ledger.Sum(e => e.c() - e.D()), 2);
                if (amount == 0d)
                    continue;
                var line = new ReportLine { Name = ledger.Key, Amount = amount };
                if (revenueLedgers.Contains(ledger.Key))
                    (amount < 0d ? result.Revenues : result.Expenses).Add(line);
                else
                    (amount > 0d ? result.Assets : result.Liabilities).Add(line);
            }
            result.Status = Messages.azp();
            return result;
        }
    }
}
