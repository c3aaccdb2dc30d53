extern alias webview;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using webview::Reconciliation;
using webview::Reporting2;
using Xunit;
using BillAllocator = webview::Reconciliation.BillAllocator;
using LedgerEntry = webview::WebHost.LedgerEntry;

namespace Tests.WebView
{
    /// <summary>
    /// The allocation, lot and rule code of src/Reconciliation that decides without a hidden
    /// string or the SQLite store: bill allocation, the lot split, weight solving, name resolution
    /// and amount rounding.
    /// </summary>
    public class ReconciliationTests
    {
        private static Transaction Bill(string party, string name, string date, double amount)
        {
            var bill = new Transaction();
            bill.SetLedgerName(party);
            bill.SetBillName(name);
            bill.SetDate(date);
            bill.SetAmount(amount);
            return bill;
        }

        private static readonly List<Transaction> Bills = new List<Transaction>
        {
            Bill("Acme", "B2", "2024-04-02", 50),
            Bill("Acme", "B1", "2024-04-01", 100),
            Bill("Other", "X1", "2024-03-01", 500),
        };

        [Fact]
        public void PaymentTakesThePartysOpenBillsOldestFirst()
        {
            var used = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var lines = BillAllocator.Allocate("acme", 120, false, Bills, used);

            Assert.Equal(new[] { "B1", "B2" }, lines.Select(line => line.Name));
            Assert.Equal(new[] { 100d, 20d }, lines.Select(line => line.Amount));

            // The tracked use carries over: B2 has 30 left, and the rest of a second payment goes
            // to one line under the given name.
            var second = BillAllocator.Allocate("Acme", 45, false, Bills, used, null, " Advance ");
            Assert.Equal(new[] { "B2", "Advance" }, second.Select(line => line.Name));
            Assert.Equal(new[] { 30d, 15d }, second.Select(line => line.Amount));
        }

        [Fact]
        public void AllocationLeavesOutLaterBillsAndIgnoresTinyPayments()
        {
            var lines = BillAllocator.Allocate("Acme", 150, false, Bills, null, new DateTime(2024, 4, 1));
            Assert.Equal(new[] { "B1", "" }, lines.Select(line => line.Name));
            Assert.Equal(new[] { 100d, 50d }, lines.Select(line => line.Amount));

            Assert.Empty(BillAllocator.Allocate("Acme", 0.004, false, Bills, null));
            Assert.Empty(BillAllocator.Allocate(" ", 100, false, Bills, null));
        }

        [Fact]
        public void LotSplitLeavesTheRequestUnallocatedWithoutLots()
        {
            var settings = new FileRecord { Name = "Rice", ClosingQuantity = 12 };
            var result = LotCalculator.BuildLots("Rice", 5, new List<FileRecord> { settings });
            Assert.Equal(12, result.Total());
            Assert.Equal(5, result.Unallocated());
            Assert.Empty(result.Allocations());

            // The key is matched case-sensitively: another spelling matches nothing.
            var unmatched = LotCalculator.BuildLots("rice", 5, new List<FileRecord> { settings });
            Assert.Equal(0, unmatched.Total());
            Assert.Equal(5, unmatched.Unallocated());
            Assert.Throws<ArgumentException>(() => LotCalculator.BuildLots(" ", 5, new List<FileRecord>()));
        }

        [Fact]
        public void WeightsAreSolvedOnlyForOneFittingSetOfAdjustments()
        {
            var lines = new List<ReportBuilder2.ChargeLine> { new ReportBuilder2.ChargeLine { ItemWeight = 1000, ItemDiscount = 18 } };
            var adjustments = new List<ReportBuilder2.Adjustment> { new ReportBuilder2.Adjustment { Amount = 100 }, new ReportBuilder2.Adjustment { Amount = -50 } };
            Assert.True(ReportBuilder2.TrySolveWeights(adjustments, lines, 198));
            Assert.Equal(new[] { false, true }, adjustments.Select(adjustment => adjustment.IsPercent));

            // Two subsets fit 198, so nothing is decided and the defaults (Amount < 0) stay.
            var twice = new List<ReportBuilder2.Adjustment> { new ReportBuilder2.Adjustment { Amount = 100 }, new ReportBuilder2.Adjustment { Amount = 100 } };
            Assert.False(ReportBuilder2.TrySolveWeights(twice, lines, 198));
            Assert.All(twice, adjustment => Assert.False(adjustment.IsPercent));

            var unrated = new List<ReportBuilder2.ChargeLine> { new ReportBuilder2.ChargeLine { ItemWeight = 1000 } };
            Assert.False(ReportBuilder2.TrySolveWeights(adjustments, unrated, 198));
        }

        [Fact]
        public void NamesResolveToTheOneStoredSpellingUnlessTwoCollide()
        {
            var resolver = new CacheStore.NameResolver(new[]
            {
                ("ledger", "Purchase (Local)"),
                ("ledger", "A.B"),
                ("ledger", "AB"),
                ("party", "Sales Account"),
            });
            Assert.Equal("Purchase (Local)", resolver.Resolve("ledger", "purchase local"));
            Assert.Equal("a b", resolver.Resolve("ledger", "a b"));
            Assert.Equal("sales account", resolver.Resolve("ledger", "sales account"));
            Assert.Equal("Sales Account", resolver.Resolve("party", "SALES  account."));
        }

        [Fact]
        public void ExpectedNameWithSpacesIsNotAddedTwice()
        {
            var names = new List<string> { "Output CGST", "Output SGST" };
            Assert.Equal(names, GstCandidateStore.AddUniqueFirst(names, " output sgst "));
            Assert.Equal(new[] { "IGST", "Output CGST", "Output SGST" }, GstCandidateStore.AddUniqueFirst(names, " IGST "));
        }

        [Fact]
        public void BillWithAShortNameIsMatchedByItsLetters()
        {
            // The recorded key's name and the bill's text differ only in a digit; both compact to
            // under 20 characters, so only the letters-only pass can pair them.
            var bill = new LedgerEntry();
            bill.hbz("Acme");
            bill.A(100d);
            bill.b("Blue River Trade 7");
            var matcher = typeof(LedgerStore).GetNestedType("BillMatcher", BindingFlags.NonPublic)!;
            object instance = Activator.CreateInstance(matcher, new object[] { new[] { "Acme|100|0|Blue River Trade" }, null, true })!;
            var matched = (List<LedgerEntry>)matcher.GetMethod("FilterMatchedBills")!.Invoke(instance, new object[] { new List<LedgerEntry> { bill } })!;
            Assert.Equal(new[] { bill }, matched);
        }

        [Fact]
        public void MergedBillsKeepEveryBillsAmounts()
        {
            Bill Line(double quantity, double amount, double tax, double total)
            {
                var bill = new Bill();
                bill.ItemName = "Rice";
                bill.EntryValue = quantity;
                bill.Share = amount;
                bill.SetCentralTax(tax);
                bill.SetStateTax(tax);
                bill.BillTotal = total;
                return bill;
            }

            var merged = (List<Bill>)typeof(OrderAllocator).GetMethod("MergeBills", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object[] { new List<Bill> { Line(2, 100, 5, 110), Line(3, 150, 7.5, 165) } })!;
            var one = Assert.Single(merged);
            Assert.Equal(5, one.EntryValue);
            Assert.Equal(new[] { 250d, 12.5, 12.5, 275 }, new[] { one.Amount(), one.CentralTax(), one.StateTax(), one.BillTotal });
        }

        [Fact]
        public void AmountsRoundHalfAwayFromZeroWithinFourPlaces()
        {
            Assert.Equal(2.35, DecimalSettings.RoundAmount(2.345, 2));
            Assert.Equal(-2.35, DecimalSettings.RoundAmount(-2.345, 2));
            Assert.Equal(1.2346, DecimalSettings.RoundAmount(1.234567, 9));
            Assert.Equal(3, DecimalSettings.RoundAmount(2.5, -1));
            Assert.Equal(0.005, DecimalSettings.RoundingTolerance(2), 10);
        }

        private static string UnderDottedCulture(Func<string> build)
        {
            var culture = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
            culture.DateTimeFormat.DateSeparator = ".";
            culture.DateTimeFormat.TimeSeparator = ".";
            var saved = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                return build();
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = saved;
            }
        }

        [Fact]
        public void JournalImportTextWritesItsDateInTheInvariantCulture()
        {
            var date = new DateTime(2024, 4, 1);
            string text = UnderDottedCulture(() => webview::Reconciliation.ReportBuilder.BuildReportText("J1", date, "", "Cash", "Bank", 100, "Journal"));
            Assert.Contains(date.ToString(webview::Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture), text);
        }

        [Fact]
        public void VoucherXmlWritesItsDatesInTheInvariantCulture()
        {
            var voucherDate = new DateTime(2024, 4, 1);
            var referenceDate = new DateTime(2024, 3, 28);
            string xml = UnderDottedCulture(() => BillStatementBuilder.BuildVoucherXml("Payment", voucherDate, "P1", "Rent", "Bank", 100, "April rent", null, null, "", "R1", referenceDate));
            Assert.Contains(voucherDate.ToString(webview::Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture), xml);
            Assert.Contains(referenceDate.ToString(webview::Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture), xml);
        }
    }
}
