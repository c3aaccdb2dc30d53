extern alias webview;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using webview::Reconciliation;
using webview::Reporting2;
using webview::WebHost;
using Xunit;

namespace Tests.WebView
{
    /// <summary>
    /// The shared types and services of the web-view program: the bank-entry amounts, the
    /// package's XML replies and requests, the licence gate without a server, loose numbers, the
    /// exact-name cache, the GST rate schedule, existing vouchers, service requests and the
    /// receipt loader's skip rule.
    /// </summary>
    public class SharedTypesTests
    {
        [Fact]
        public void ABankEntryNetsCreditAgainstDebitAndIsSplitOnlyWithAllocations()
        {
            var entry = new LedgerEntry();
            entry.A(250d);
            entry.hbz(100d);
            Assert.Equal(-150d, entry.a());
            Assert.False(entry.l());
            entry.A(new List<Author>());
            Assert.False(entry.IsSplit);
            entry.Allocations.Add(new Author { Name = "Rent", Amount = 250 });
            Assert.True(entry.l());
        }

        [Fact]
        public void RepliesAreReadByPathNameAndTag()
        {
            var document = ColumnFormatter.b("<ENVELOPE><BODY>&#4; <LEDGER NAME=\"Cash\"><PARENT>Cash-in-Hand</PARENT></LEDGER><LEDGER><NAME>x</NAME></LEDGER></BODY></ENVELOPE>");
            List<System.Xml.XmlElement> ledgers = ColumnFormatter.A(document, "LEDGER").ToList();
            Assert.Equal(2, ledgers.Count);
            Assert.Equal("Cash", ColumnFormatter.A(ledgers[0]));
            Assert.Equal("x", ColumnFormatter.A(ledgers[1]));
            Assert.Equal("Cash-in-Hand", ColumnFormatter.A(ledgers[0], "PARENT"));
            Assert.Null(ColumnFormatter.A(ledgers[0], "MISSING"));
            Assert.Empty(ColumnFormatter.A(ColumnFormatter.b(""), "LEDGER"));
            Assert.Equal("A & B", ColumnFormatter.A("<R><LINEERROR>A &amp; B</LINEERROR></R>", "LINEERROR"));
            Assert.Equal("ab", ColumnFormatter.c("a\u0004b"));
        }

        [Fact]
        public void AnImportCarriesTheCompanyAndItsReplyGivesTheCounts()
        {
            string request = ColumnFormatter.B("A & B Ltd", "<VOUCHER/>");
            Assert.Contains("<SVCURRENTCOMPANY>A &amp; B Ltd</SVCURRENTCOMPANY>", request);
            Assert.Contains("<REQUESTDATA><VOUCHER/></REQUESTDATA>", request);
            Assert.NotNull(ColumnFormatter.b(request).DocumentElement);
            Assert.Equal((2, 1, 3, 0), ColumnFormatter.e("<RESPONSE><CREATED>2</CREATED><ALTERED>1</ALTERED><ERRORS>3</ERRORS></RESPONSE>"));
        }

        [Fact]
        public void PackageDatesAndReferencesAreRead()
        {
            Assert.Equal(new DateTime(2024, 4, 1), ColumnFormatter.E("20240401"));
            Assert.Equal(new DateTime(2024, 4, 1), ColumnFormatter.E("1-Apr-2024"));
            Assert.Null(ColumnFormatter.E("April"));
            Assert.Equal("20240401", ColumnFormatter.A(new DateTime(2024, 4, 1)));
            Assert.Equal((2, "INV-1"), ColumnFormatter.InspectReference("INV-1, INV-2"));
        }

        [Fact]
        public void TheLicenceGateRefusesWithoutAKeyOrAServer()
        {
            Assert.False(LicenseManager.TryActivateKey("  ", out string error, out DateTime until));
            Assert.False(string.IsNullOrEmpty(error));
            Assert.Equal(default(DateTime), until);
            Assert.False(AiGateway.B("file:///etc/passwd"));
            Assert.Equal("2d 3h", LicenseManager.FormatDuration(new TimeSpan(2, 3, 10, 0)));
            Assert.Equal("45m", LicenseManager.FormatDuration(TimeSpan.FromMinutes(45)));
        }

        [Fact]
        public void LooseNumbersAndTheirTextForms()
        {
            Assert.True(NumberConverter.TryParseLoose("(1,234.50)", out double value));
            Assert.Equal(-1234.5, value);
            Assert.Equal(0, NumberConverter.ParseLoose("n/a"));
            Assert.Equal(0.3, DateFormatter.DropNoise(0.1 + 0.2));
            Assert.Equal("1234.5", DateFormatter.FormatInvariant(1234.5));
            Assert.Equal(3d, DateFormatter.Round(2.5, 0));
            Assert.Equal("1.5 KB", SizeFormat.Format(1536));
            Assert.Equal("512 B", SizeFormat.Format(512));
        }

        [Fact]
        public void ExactNamesReplaceShownNamesForTheirCompanyOnly()
        {
            TranslationCache.LoadTranslations("Acme", new List<(string, string)> { ("Sales", "Sales  A/c"), ("R&D", "R&D ") });
            Assert.Equal("Sales  A/c", TranslationCache.TranslateDecoded("Acme", "Sales"));
            Assert.Equal("R&amp;D ", TranslationCache.TranslateDecoded("Acme", "R&D"));
            Assert.Equal("Sales", TranslationCache.TranslateDecoded("Other", "Sales"));
            Assert.Equal("<L>Sales  A/c</L><N>Salesman</N>", TranslationCache.ReplaceTranslations("<L>Sales</L><N>Salesman</N>"));
        }

        [Fact]
        public void TheRateScheduleGivesEachItemItsRateInForce()
        {
            var engine = new ValueFormatter(false, new List<(string, double, DateTime)>
            {
                ("Tea", 5, new DateTime(2017, 7, 1)),
                ("Tea", 12, new DateTime(2023, 1, 1)),
                ("Salt", 0, new DateTime(2017, 7, 1))
            });
            Assert.Equal(5d, engine.Evaluate(new DateTime(2022, 12, 31), "Tea", "Tea", null, FeeSchedule.Zero, null, null).RatePercent());
            LedgerFlags flags = engine.Evaluate(new DateTime(2023, 1, 1), "Tea", "Tea", null, new FeeSchedule(1, 0), null, null);
            Assert.Equal(12d, flags.RatePercent());
            Assert.True(flags.FlagTwo());
            Assert.True(engine.Evaluate(DateTime.Today, "Salt", "Salt", null, new FeeSchedule(1, 0), null, null).FlagOne());
            Assert.Null(engine.Evaluate(DateTime.Today, "Sugar", "Sugar", null, FeeSchedule.Zero, null, null).RatePercent());
            Assert.Equal(new List<DateTime> { new DateTime(2023, 1, 1) }, engine.ChangeDates(new DateTime(2022, 1, 1), new DateTime(2023, 6, 30)));
            Assert.Equal(18d, engine.ffx("18%", true, null, null));
            Assert.Equal(0d, engine.ffx("18%", false, null, null));
            Assert.Equal(0d, new ValueFormatter(true, new List<(string, double, DateTime)>()).ffx("18", true, null, null));
            Assert.Equal("18.5", ValueFormatter.FromNumber(ValueFormatter.ToNumber("18.5%")));
        }

        [Fact]
        public void ExistingVouchersAreReadFromTheDayBookReply()
        {
            List<ListingScraper.Listing> listings = ListingScraper.Parse("<ENVELOPE><VOUCHER><DATE>20240402</DATE><VOUCHERTYPENAME>Receipt</VOUCHERTYPENAME><VOUCHERNUMBER>12</VOUCHERNUMBER>"
                + "<PARTYLEDGERNAME>Acme</PARTYLEDGERNAME><AMOUNT>-1,500.00</AMOUNT><ISOPTIONAL>No</ISOPTIONAL><ISCANCELLED>Yes</ISCANCELLED></VOUCHER></ENVELOPE>");
            ListingScraper.Listing listing = Assert.Single(listings);
            Assert.Equal("12", listing.Reference());
            Assert.Equal("Acme", listing.Seller);
            Assert.Equal(1500d, listing.Price);
            Assert.Equal("Cancelled", listing.Status());
            Assert.False(listing.IsFeatured);
        }

        [Fact]
        public void AServiceRequestNeedsAVoucherTypeAndKeepsItsSource()
        {
            Assert.Null(BillSyncService.ParseRecord(new JsonObject { ["voucherNumber"] = "1" }));
            var row = new JsonObject { ["voucherType"] = "Receipt", ["voucherNumber"] = " 7 ", ["amount"] = "12.5", ["flagged"] = true };
            BillSyncService.VoucherRecord record = BillSyncService.ParseRecord(row);
            Assert.Equal("7", record.VoucherNumber);
            Assert.Equal(12.5, record.Amount);
            Assert.True(record.IsFlagged);
            Assert.Same(row, record.Source);
            BillSyncService.BillResult result = BillSyncService.MarkSkipped(new BillSyncService.BillResult { IsSynced = true });
            Assert.True(result.IsSkipped);
            Assert.False(result.IsSynced);
        }

        [Fact]
        public void ReceiptsAreNotLoadedAgainForAPeriodAlreadyCovered()
        {
            Assert.NotNull(BillRepository.GetSkipReason(new DateTime(2024, 3, 31), new DateTime(2024, 3, 31)));
            Assert.Null(BillRepository.GetSkipReason(new DateTime(2024, 3, 30), new DateTime(2024, 3, 31)));
            Assert.Null(BillRepository.GetSkipReason(null, new DateTime(2024, 3, 31)));
            Assert.True(FileSender.a("AB12C-3DE45-FG6H7"));
            Assert.False(FileSender.a("AB12C3DE45FG6H7"));
        }
    }
}
