extern alias sidebar;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using sidebar::Allocation;
using sidebar::App.Accounting;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using LicenseClient = sidebar::Allocation.LicenseClient;

namespace Tests.Sidebar
{
    /// <summary>
    /// The allocation, rounding, parsing and period rules of src/Allocation that decide without a
    /// hidden string, on inputs the tests make. Host calls, the local database and rules that a
    /// hidden string decides are left out.
    /// </summary>
    public class AllocationTests
    {
        private static AccountRecord Bill(string party, string name, string date, double amount) =>
            new AccountRecord { PartyName = party, LedgerName = name, GroupName = date, Amount = amount, Category = "New Ref", Notes = "Dr" };

        // Bill-wise allocation: oldest bill first, then what is left goes on account.

        [Fact]
        public void BillAllocationSettlesOldestBillsFirstAndPutsTheRestOnAccount()
        {
            var bills = new List<AccountRecord>
            {
                Bill("Acme", "INV-2", "2024-01-10", 100),
                Bill("Acme", "INV-1", "2024-01-05", 50),
                Bill("Other", "INV-9", "2024-01-01", 500)
            };
            var allocated = new Dictionary<string, double>();

            var first = BillAllocator.BuildAllocations("Acme", 120, false, bills, allocated);
            Assert.Equal(new[] { ("INV-1", 50d), ("INV-2", 70d) }, first.Select(a => (a.Name, a.Amount)));

            var second = BillAllocator.BuildAllocations("Acme", 60, false, bills, allocated, null, "ADV-1");
            Assert.Equal(new[] { ("INV-2", 30d), ("ADV-1", 30d) }, second.Select(a => (a.Name, a.Amount)));
        }

        [Fact]
        public void BillAllocationSkipsBillsAfterTheCutoffAndIgnoresAmountsBelowHalfAUnit()
        {
            var bills = new List<AccountRecord> { Bill("Acme", "INV-1", "2024-01-05", 50), Bill("Acme", "INV-2", "2024-02-10", 100) };

            var allocations = BillAllocator.BuildAllocations("Acme", 80.004, false, bills, null, new DateTime(2024, 1, 31), "ADV");

            Assert.Equal(new[] { ("INV-1", 50d), ("ADV", 30d) }, allocations.Select(a => (a.Name, a.Amount)));
            Assert.Empty(BillAllocator.BuildAllocations("Acme", 0.004, false, bills, null));
            Assert.Empty(BillAllocator.BuildAllocations(" ", 80, false, bills, null));
        }

        // Rounding.

        [Theory]
        [InlineData(12.34, 12.3)]
        [InlineData(23.3, 23.5)]
        [InlineData(123.4, 123)]
        [InlineData(1233, 1235)]
        public void PriceRoundingUsesAStepThatGrowsWithTheAmount(double price, double expected)
        {
            Assert.Equal(expected, OrderAllocator.RoundPrice(price));
        }

        [Fact]
        public void SummaryRoundingRoundsToTheDecimalsOrToTheRuleStep()
        {
            Assert.Equal(12.35, RoundingHelper.ApplyRounding(12.345, new RoundingHelper.RoundingRule("nearest", 0, true), 2));
            Assert.Equal(15, RoundingHelper.ApplyRounding(12.6, new RoundingHelper.RoundingRule("nearest", 5, true), 2));
            Assert.Equal(10, RoundingHelper.ApplyRounding(12.4, new RoundingHelper.RoundingRule("nearest", 5, true), 2));
        }

        [Fact]
        public void MergedDetailRowsCarryTheAmountsOfEveryRow()
        {
            var rows = new List<VoucherDetail>
            {
                new VoucherDetail { Tag = "K1", LedgerName = "Sales", LineQuantity = 2, LineAmount = 20, CentralTax = 1, StateTax = 1, Tax = 22 },
                new VoucherDetail { Tag = "K1", LedgerName = "Sales", LineQuantity = 3, LineAmount = 30, CentralTax = 1.5, StateTax = 1.5, Tax = 33 }
            };

            var merged = (List<VoucherDetail>)typeof(OrderAllocator).GetMethod("MergeByKey", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object[] { rows });

            VoucherDetail row = Assert.Single(merged);
            Assert.Equal((5d, 50d, 2.5, 2.5, 55d), (row.LineQuantity, row.LineAmount, row.CentralTax, row.StateTax, row.Tax));
        }

        // GST ledger candidates.

        [Fact]
        public void AddingAPaddedNameThatIsAlreadyListedKeepsOneCopy()
        {
            Assert.Equal(new[] { "CGST Payable", "SGST Payable" }, GstCandidates.AddCandidate(new List<string> { "CGST Payable", "SGST Payable" }, " cgst payable "));
        }

        // Periods.

        [Fact]
        public void PeriodStartIsTheLastBoundaryOnOrBeforeTheDate()
        {
            Assert.Equal(new DateTime(2023, 4, 1), FiscalYearService.GetPeriodStart(new DateTime(2024, 3, 31), 4, 1));
            Assert.Equal(new DateTime(2024, 4, 1), FiscalYearService.GetPeriodStart(new DateTime(2024, 4, 1, 15, 0, 0), 4, 1));
            Assert.Equal(new DateTime(2024, 2, 29), FiscalYearService.GetPeriodStart(new DateTime(2024, 3, 1), 2, 31));
        }

        [Fact]
        public void PullPeriodsAreCalendarMonthsCutToTheRange()
        {
            var periods = ArticleIndex.SplitIntoMonths(new DateTime(2024, 1, 15), new DateTime(2024, 3, 10));

            Assert.Equal(new[]
            {
                (new DateTime(2024, 1, 15), new DateTime(2024, 1, 31)),
                (new DateTime(2024, 2, 1), new DateTime(2024, 2, 29)),
                (new DateTime(2024, 3, 1), new DateTime(2024, 3, 10))
            }, periods);
            Assert.Single(ArticleIndex.SplitIntoMonths(new DateTime(2024, 5, 31), new DateTime(2024, 5, 31)));
        }

        // Parsing and matching of statement text.

        [Fact]
        public void ModelReplyArrayIsCutOutOfTheSurroundingText()
        {
            Assert.Equal("[{\"a\":[1,2]}]", JsonRepair.ExtractJsonArray("Here you are:\n```json\n[{\"a\":[1,2]}]\n```"));
            Assert.Equal("[]", JsonRepair.ExtractJsonArray("no transactions found"));
        }

        [Fact]
        public void MatchRatioCountsCandidateWordsFoundInTheText()
        {
            Assert.Equal(1.0, StatementParser.MatchRatio("NEFT/ACME TRADING PVT LTD/INV 42", "Acme Trading"));
            Assert.Equal(0.5, StatementParser.MatchRatio("NEFT/ACME STORES", "Acme Trading"));
            Assert.Equal(0.0, StatementParser.MatchRatio("", "Acme Trading"));
        }

        [Fact]
        public void TokenSetHoldsEachWordAndTheLetterRunsInsideIt()
        {
            var tokens = StatementParser.BuildTokenSet("acme-2024 paid INV12");

            Assert.Contains("ACME2024", tokens);
            Assert.Contains("ACME", tokens);
            Assert.Contains("INV12", tokens);
            Assert.Contains("INV", tokens);
            Assert.Contains("PAID", tokens);
            Assert.DoesNotContain("2024", tokens);
        }

        [Fact]
        public void StatementYearComesFromTheFileNameOrTheTaxNumberLine()
        {
            Assert.Equal("5678", StatementParser.ExtractYear("/tmp/ekstre-12345678.pdf", ""));
            Assert.Equal("4321", StatementParser.ExtractYear("/tmp/ekstre.pdf", "Müşteri\nVKN: 987654321\nTarih 01.02.2024"));
        }

        [Fact]
        public void PdfTextKeepsLinesTopDownAndTabsWideGaps()
        {
            var builder = new PdfDocumentBuilder();
            PdfPageBuilder page = builder.AddPage(PageSize.A4);
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
            page.AddText("Balance", 10, new PdfPoint(400, 700), font);
            page.AddText("Date", 10, new PdfPoint(50, 700), font);
            page.AddText("Opening", 10, new PdfPoint(50, 680), font);
            page.AddText("1,000.00", 10, new PdfPoint(400, 680), font);
            string path = Path.Combine(Path.GetTempPath(), "allocation-" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(path, builder.Build());
            try
            {
                Assert.True(StatementParser.IsPdfFile(path));
                string[] lines = StatementParser.ExtractPdfText(path).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(new[] { "--- Page 1 ---", "Date\tBalance", "Opening\t1,000.00" }, lines);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void PdfWordsOfOneLineWithSlightlyDifferentBaselinesReadLeftToRight()
        {
            var builder = new PdfDocumentBuilder();
            PdfPageBuilder page = builder.AddPage(PageSize.A4);
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
            page.AddText("Amount", 10, new PdfPoint(400, 700.3), font);
            page.AddText("Date", 10, new PdfPoint(50, 699.8), font);
            string path = Path.Combine(Path.GetTempPath(), "allocation-" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(path, builder.Build());
            try
            {
                string[] lines = StatementParser.ExtractPdfText(path).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(new[] { "--- Page 1 ---", "Date\tAmount" }, lines);
            }
            finally
            {
                File.Delete(path);
            }
        }

        // Licence: nothing is granted without the server.

        [Fact]
        public void LicenceRedemptionRefusesMalformedInputBeforeAnyRequest()
        {
            Assert.Equal("ProductName must be 8 characters.", LicenseClient.RedeemCode("SHORT", "12345", "pc").Message);
            Assert.Equal("ProductName may only contain uppercase letters and digits.", LicenseClient.RedeemCode("ABC-1234", "12345", "pc").Message);
            Assert.Equal("Invalid licence key format.", LicenseClient.RedeemCode("ABCD1234", "12a", "pc").Message);
            Assert.Equal("Invalid licence key format.", LicenseClient.Activate("12AB", "pc").ErrorMessage);
        }
    }
}
