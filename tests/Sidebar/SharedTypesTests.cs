extern alias sidebar;

using System;
using System.Collections.Generic;
using System.Linq;
using sidebar::Allocation;
using sidebar::App.Accounting;
using Xunit;

namespace Tests.Sidebar
{
    /// <summary>
    /// The shared services of the sidebar program that decide without a hidden string: amount
    /// rounding, the posting classifier, the installation serial and invoice grouping.
    /// </summary>
    public class SharedTypesTests
    {
        [Fact]
        public void AmountRoundingRoundsHalfAwayAndTreatsHalfAUnitAsZero()
        {
            Assert.Equal(2.35, AmountRounding.RoundAmount(2.345, 2));
            Assert.Equal(-2.35, AmountRounding.RoundAmount(-2.345, 2));
            Assert.Equal(0.005, AmountRounding.HalfUnitFor(2), 10);
            Assert.Equal(0.5, AmountRounding.HalfUnitFor(0), 10);
        }

        [Fact]
        public void DateRangeSpansTheGivenDaysOrTodayWhenNone()
        {
            var (from, to) = AccountClassifier.GetDateRange(new[] { "05/03/2024", "01/02/2024", "28/02/2024" });
            Assert.Equal(new DateTime(2024, 2, 1), from);
            Assert.Equal(new DateTime(2024, 3, 5), to);
            Assert.Equal((DateTime.Today, DateTime.Today), AccountClassifier.GetDateRange(new string[0]));
        }

        [Fact]
        public void ClassifyConfirmsLoggedOrFullyAcceptedRowsAndFailsRefusedBatches()
        {
            var batches = new List<AccountClassifier.BatchResult>
            {
                new AccountClassifier.BatchResult { Size = 2, SuccessCount = 2 },
                new AccountClassifier.BatchResult { Size = 2, SuccessCount = 1 },
                new AccountClassifier.BatchResult { Size = 1, Unavailable = true }
            };
            var rows = new List<AccountClassifier.RowResult>
            {
                new AccountClassifier.RowResult { Batch = 0, Key = "A" },
                new AccountClassifier.RowResult { Batch = 1, Key = "B" },
                new AccountClassifier.RowResult { Batch = 2, Key = "C" }
            };
            AccountClassifier.Classify(rows, batches, null);
            Assert.Equal(new[] { AccountClassifier.LedgerKind.Confirmed, AccountClassifier.LedgerKind.Ambiguous, AccountClassifier.LedgerKind.Failed }, rows.Select(row => row.Kind).ToArray());

            var logged = new AccountClassifier.Snapshot();
            logged.Name("B");
            AccountClassifier.Classify(rows, batches, new List<AccountClassifier.Snapshot> { logged });
            Assert.Equal(new[] { AccountClassifier.LedgerKind.Ambiguous, AccountClassifier.LedgerKind.Confirmed, AccountClassifier.LedgerKind.Failed }, rows.Select(row => row.Kind).ToArray());
        }

        [Fact]
        public void InstallationSerialMustBePlainDigits()
        {
            Assert.True(LicenseService.IsNumericSerial(" 712345678 "));
            Assert.False(LicenseService.IsNumericSerial("12a4"));
            Assert.False(LicenseService.IsNumericSerial("  "));
        }

        [Fact]
        public void InvoiceKeyGroupsLinesOfOneVoucherAndOutstandingNeedsABalance()
        {
            var a = new VoucherDetail { VoucherType = "Purchase", VoucherNumber = "7", Date = "20240301", LedgerName = "Steel" };
            var b = new VoucherDetail { VoucherType = "Purchase", VoucherNumber = "7", Date = "20240301", LedgerName = "Iron" };
            var c = new VoucherDetail { VoucherType = "Purchase", VoucherNumber = "8", Date = "20240301", LedgerName = "Steel" };
            Assert.Equal(BillAllocator2.BuildInvoiceKey(a), BillAllocator2.BuildInvoiceKey(b));
            Assert.NotEqual(BillAllocator2.BuildInvoiceKey(a), BillAllocator2.BuildInvoiceKey(c));

            var ledgers = new List<LedgerEntry> { new LedgerEntry { LedgerName = "Steel", Balance = 0 }, new LedgerEntry { LedgerName = "Iron", Balance = -120 } };
            Assert.False(BillAllocator2.AnyBillOutstanding(new List<VoucherDetail> { a, c }, ledgers));
            Assert.True(BillAllocator2.AnyBillOutstanding(new List<VoucherDetail> { a, b }, ledgers));
        }
    }
}
