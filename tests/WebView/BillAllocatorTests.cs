extern alias webview;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using webview::Reconciliation;
using webview::Reporting2;
using webview::TaldeTor.Models;
using Xunit;
using BillAllocator = webview::Reporting2.BillAllocator;

namespace Tests.WebView
{
    /// <summary>
    /// The rules of Reporting2.BillAllocator's bill generation that decide without the local
    /// store, the accounting server or a hidden string: how many units fit a budget after rounding,
    /// tax and fee, how a voucher settles a party's open bills, and which period is an old one.
    /// </summary>
    public class BillAllocatorTests
    {
        private static object Call(string name, params object[] args) =>
            typeof(BillAllocator).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

        private static int UnitsWithin(double price, bool exempt, double limit, double rate, FeeSchedule fee = default) =>
            (int)Call("PickUnitCount", price, exempt, limit, rate, fee);

        private static double UnitsToward(double quantity, double price, double rate, double target, double limit, bool useCeiling) =>
            (double)Call("ComputeCappedAmount", quantity, price, rate, false, target, limit, useCeiling, default(FeeSchedule));

        [Fact]
        public void UnitCountKeepsCostTaxAndFeeWithinTheLimitPlusOneCent()
        {
            // 3 at 30 cost 90 and tax 9: within 100.
            Assert.Equal(3, UnitsWithin(30, false, 100, 0.1));
            // 3 at 10 with 10% tax come to 33: one cent over 32.99 still fits, two cents do not.
            Assert.Equal(3, UnitsWithin(10, false, 32.99, 0.1));
            Assert.Equal(2, UnitsWithin(10, false, 32.98, 0.1));
            // A fee of 5 a unit leaves room for 2; an exempt item pays neither tax nor fee.
            Assert.Equal(2, UnitsWithin(30, false, 100, 0.1, new FeeSchedule(0, 5)));
            Assert.Equal(3, UnitsWithin(30, true, 100, 0.1, new FeeSchedule(0, 5)));
            Assert.Equal(0, UnitsWithin(30, false, 0, 0));
        }

        [Fact]
        public void UnitsTowardATargetRoundDownOrUpAndStayUnderTheLimit()
        {
            Assert.Equal(2d, UnitsToward(10, 10, 0, 25, 1000, false));
            Assert.Equal(3d, UnitsToward(10, 10, 0, 25, 1000, true));
            // Tax counts toward the target: 10 at 10 with 18% cost 11.80 each.
            Assert.Equal(3d, UnitsToward(10, 10, 0.18, 30, 1000, true));
            // The limit wins over the target, and no more units are taken than there are.
            Assert.Equal(2d, UnitsToward(10, 10, 0, 25, 25, true));
            Assert.Equal(4d, UnitsToward(4, 10, 0, 100, 1000, false));
            // The fraction joins only when every whole unit is used.
            Assert.Equal(2.5, UnitsToward(2.5, 10, 0, 100, 1000, false));
            Assert.Equal(0.5, UnitsToward(0.5, 10, 0, 100, 1000, false));
            Assert.Equal(0d, UnitsToward(10, 10, 0, 5, 1000, false));
        }

        private static Transaction Bill(string party, string name, double amount)
        {
            var bill = new Transaction();
            bill.SetLedgerName(party);
            bill.SetBillName(name);
            bill.SetAmount(amount);
            bill.SetRefType("Agst Ref");
            bill.SetSide("Dr");
            return bill;
        }

        private static List<BillAllocation> Settle(string party, double amount, List<Transaction> bills, Dictionary<string, double> settled) =>
            (List<BillAllocation>)Call("BuildBillAllocations", party, amount, bills, settled, new DateTime(2024, 4, 30), null);

        [Fact]
        public void VoucherSettlesThePartysOpenBillsByNameAndCarriesTheRest()
        {
            var bills = new List<Transaction> { Bill("Acme", "B2", 50), Bill("Acme", "B1", 100), Bill("Other", "X1", 500), Bill("Acme", "B0", 0) };
            var settled = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            var first = Settle("acme", 120, bills, settled);
            Assert.Equal(new[] { "B1", "B2" }, first.Select(line => line.Name));
            Assert.Equal(new[] { 100d, 20d }, first.Select(line => line.Amount));

            // What the first voucher settled stays settled: B2 has 30 left and the rest of the
            // second voucher becomes one new reference.
            var second = Settle("Acme", 45, bills, settled);
            Assert.Equal(new[] { 30d, 15d }, second.Select(line => line.Amount));
            Assert.Equal("B2", second[0].Name);

            // A party with no open bill gets the whole amount as a new reference.
            var none = Settle("Nobody", 80, bills, settled);
            Assert.Equal(new[] { 80d }, none.Select(line => line.Amount));
        }

        [Fact]
        public void VoucherWithNoFreeDayLeavesTheBillCounterAsItWas()
        {
            // One day's window, and the party already has a bill on that day: with unique dates
            // the voucher finds no free day and is refused.
            var day = new DateTime(2024, 4, 10);
            Type itemType = typeof(BillAllocator).GetNestedType("BillItem", BindingFlags.NonPublic)!;
            Type recordType = typeof(BillAllocator).GetNestedType("BillRecord", BindingFlags.NonPublic)!;
            object item = Activator.CreateInstance(itemType)!;
            itemType.GetProperty("Name")!.SetValue(item, "Tea");
            itemType.GetProperty("Amount")!.SetValue(item, 10d);
            var lines = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType))!;
            lines.Add(item);
            object booked = Activator.CreateInstance(recordType)!;
            recordType.GetProperty("Date")!.SetValue(booked, day);
            recordType.GetProperty("Party")!.SetValue(booked, "Acme");
            var records = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(recordType))!;
            records.Add(booked);
            object[] args =
            {
                false, false, false, "Acme", 100d, day, 1, day, 1, "first", "second", "INR", lines, new int[0], new[] { 0 }, new double[0], new[] { 5d },
                new List<Transaction>(), new Dictionary<string, double>(), records, true, false, 0, 0d, 0d, null
            };
            Assert.False((bool)Call("TryAllocate", args));
            Assert.Equal(0, args[22]);
            Assert.Single(records);
        }

        [Fact]
        public void ImportDocumentEscapesTheGroupNameLikeOtherText()
        {
            Type lineType = typeof(BillAllocator).GetNestedType("CartLine", BindingFlags.NonPublic)!;
            object line = Activator.CreateInstance(lineType)!;
            lineType.GetProperty("GroupName")!.SetValue(line, "R&D");
            lineType.GetProperty("Narration")!.SetValue(line, "Sales");
            lineType.GetProperty("Vouchers")!.SetValue(line, new List<webview::Reporting2.Bill> { new webview::Reporting2.Bill { BillTotal = 10 } });
            string document = (string)Call("BuildReport", line);
            Assert.Contains("R&amp;D", document);
            Assert.DoesNotContain("R&D", document);
        }

        [Fact]
        public void OnlyPeriodsBeforeLastFiscalYearAreFlaggedAsOld()
        {
            Assert.Null(BillAllocator.FormatFiscalYear(default));
            Assert.Null(BillAllocator.FormatFiscalYear(DateTime.Today));
            // February 2020 lies in the year that started in April 2019.
            Assert.Contains("2019", BillAllocator.FormatFiscalYear(new DateTime(2020, 2, 1)));
        }
    }
}
