extern alias webview;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using webview::Reconciliation;
using webview::Reporting;
using webview::WebHost;
using Xunit;
using Messages = webview::Resources.Messages;

namespace Tests.WebView
{
    /// <summary>
    /// The rules under the report panels' jobs that run without the local store, the accounting
    /// server or a hidden string: search by amount, sorting the statement rows, the balance
    /// report's rows, the journal amounts and the overview's profit-and-loss figures.
    /// </summary>
    public class ReportingTests
    {
        private static object Call(Type type, string name, params object[] args) =>
            type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

        private static LedgerEntry Row(double debit, double credit, double balance = 0, string reference = null) =>
            new LedgerEntry { Debit = debit, Credit = credit, Balance = balance, Reference = reference };

        [Fact]
        public void AmountSearchComparesWholeUnitsUnlessExact()
        {
            Assert.True(ImportPanel.AmountsMatch(250.75, 250, false));
            Assert.True(ImportPanel.AmountsMatch(249.9999999, 250, false));
            Assert.False(ImportPanel.AmountsMatch(251, 250, false));
            Assert.True(ImportPanel.AmountsMatch(250.749, 250.75, true));
            Assert.False(ImportPanel.AmountsMatch(250.76, 250.75, true));
            Assert.False(ImportPanel.AmountsMatch(0, 0, false));
        }

        [Fact]
        public void SortingRowsWorksOnACopyAndDescendingReverses()
        {
            var rows = new List<LedgerEntry> { Row(30, 0), Row(10, 0), Row(20, 0) };
            var up = (List<LedgerEntry>)Call(typeof(ImportPanel), "SortItems", rows, 4, true);
            var down = (List<LedgerEntry>)Call(typeof(ImportPanel), "SortItems", rows, 4, false);
            Assert.Equal(new double[] { 10, 20, 30 }, up.Select(r => r.Debit));
            Assert.Equal(new double[] { 30, 20, 10 }, down.Select(r => r.Debit));
            Assert.Equal(30, rows[0].Debit);

            // The first column orders by balance and breaks ties on the reference, ignoring case.
            var tied = new List<LedgerEntry> { Row(0, 0, 5, "b"), Row(0, 0, 5, "A"), Row(0, 0, 1, "z") };
            var byBalance = (List<LedgerEntry>)Call(typeof(ImportPanel), "SortItems", tied, 0, true);
            Assert.Equal(new[] { "z", "A", "b" }, byBalance.Select(r => r.Reference));
        }

        [Fact]
        public void BalanceReportRunsFromOpeningThroughMovementsToClosing()
        {
            var ledger = new Reconciler.Ledger
            {
                OpeningBalance = 1000,
                ClosingBalance = 1225,
                Total = 0.004,
                Lines =
                {
                    new Reconciler.LedgerLine { Credit = 100 },
                    new Reconciler.LedgerLine { Credit = 50 },
                    new Reconciler.LedgerLine { Debit = 40 },
                },
                Transactions = { Row(0, 300), Row(75, 0) },
            };
            var rows = (List<(string line, double value)>)Call(typeof(ImportPanel), "BuildLines", ledger, null);
            // Opening, excepted credits, violating debits (negative), the transactions' credits and
            // debits (negative), no total under half a cent, and the closing balance last.
            Assert.Equal(new double[] { 1000, 150, -40, 300, -75, 1225 }, rows.Select(r => r.value));

            ledger.Total = 12.5;
            rows = (List<(string line, double value)>)Call(typeof(ImportPanel), "BuildLines", ledger, null);
            Assert.Equal(12.5, rows[rows.Count - 2].value);
        }

        [Fact]
        public void JournalAmountIsRatedAndRoundedToTens()
        {
            var extras = new Dictionary<string, double> { ["OT"] = 4, ["NIGHT"] = 2 };
            var rates = new Dictionary<string, double> { ["OT"] = 2.5 };
            Assert.Equal(22, JournalExport.ComputeAmount(2, 1, 0, extras, 3, 6, 1, rates));
            Assert.Equal(10, JournalExport.RoundToTen(12));
            Assert.Equal(1240, JournalExport.RoundToTen(1235));
            Assert.Equal(-20, JournalExport.RoundToTen(-15));
        }

        [Fact]
        public void SharingKeyMustBeLongAndNotAPattern()
        {
            string Check(string key) => (string)Call(typeof(ListenerForm), "CheckKeyStrength", key);
            Assert.NotNull(Check("Xq7#pL2!"));
            Assert.NotNull(Check("aaaaaaaaaaaaaa"));
            Assert.NotNull(Check("90210468135790"));
            Assert.NotNull(Check("Kq9#abcdefZ!x2"));
            Assert.Null(Check("Kq9#abcdeZ!x2w"));
        }

        [Fact]
        public void ProfitAndLossTotalsSplitBySignAndKeepTheFirstOfEachName()
        {
            var result = new ReportService2.ReportResult
            {
                Status = Messages.azp(),
                GeneratedAt = DateTime.Now,
                Revenues = { new ReportService2.ReportLine { Name = "Sales", Amount = -100.5 }, new ReportService2.ReportLine { Name = "Fees", Amount = 0 } },
                Expenses = { new ReportService2.ReportLine { Name = "Rent", Amount = 40 }, new ReportService2.ReportLine { Name = "SALES", Amount = 99 } },
                Assets = { new ReportService2.ReportLine { Name = "Bank", Amount = 500 } },
                Liabilities = { new ReportService2.ReportLine { Name = "Loan", Amount = -200 } },
            };
            string json = (string)Call(typeof(UsagePanel), "BuildReportJson", "Acme", result);
            // Kind, company, status, message and time come first; then income, spending, their
            // counts and the balance lines, sorted by amount and written with the sign turned.
            var values = JsonDocument.Parse(json).RootElement.EnumerateObject().Select(p => p.Value).ToList();
            Assert.Equal("Acme", values[1].GetString());
            Assert.Equal(100.5, values[5].GetDouble());
            Assert.Equal(40, values[6].GetDouble());
            Assert.Equal(1, values[7].GetInt32());
            Assert.Equal(1, values[8].GetInt32());
            Assert.Equal(new double[] { 200, -500 }, values[9].EnumerateArray().Select(line => line.EnumerateObject().Last().Value.GetDouble()));
        }
    }
}
