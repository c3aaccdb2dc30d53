extern alias webview;

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using OfficeOpenXml;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using webview::Reconciliation;
using webview::WebHost;
using Xunit;

namespace Tests.WebView
{
    /// <summary>
    /// The statement-import pipeline of the web-view program, on statements the tests write: file
    /// kind and encoding sniffing, the table readers, PDF text, the balance and sign checks, splits,
    /// payer matching, chaining and the bank-against-books net. Rules that need a hidden string to
    /// decide are left out.
    /// </summary>
    public class ReconcilerTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "reconciler-tests-" + Guid.NewGuid().ToString("N"));

        public ReconcilerTests() => Directory.CreateDirectory(folder);

        public void Dispose() => Directory.Delete(folder, true);

        private string Write(string name, byte[] bytes)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private string WritePdf(string name, params (string Text, double X, double Y)[] words)
        {
            var builder = new PdfDocumentBuilder();
            PdfPageBuilder page = builder.AddPage(PageSize.A4);
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (var word in words)
            {
                page.AddText(word.Text, 10, new PdfPoint(word.X, word.Y), font);
            }
            return Write(name, builder.Build());
        }

        private static LedgerEntry Row(double debit, double credit, double balance) =>
            new LedgerEntry { Debit = debit, Credit = credit, Balance = balance };

        [Fact]
        public void FileKindsAreToldFromLeadingBytes()
        {
            Assert.Equal("zip", Reconciler.GetFileKindName(Write("a.xlsx", new byte[] { 0x50, 0x4B, 0x03, 0x04, 0x14, 0 })));
            Assert.Equal("compounddocument", Reconciler.GetFileKindName(Write("a.xls", new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 })));
            Assert.Equal("pdf", Reconciler.GetFileKindName(Write("a.bin", Encoding.ASCII.GetBytes("%PDF-1.4\n"))));
            Assert.Equal("markup", Reconciler.GetFileKindName(Write("a.xls2", new byte[] { 0xEF, 0xBB, 0xBF, 0x20, 0x0A, 0x3C, 0x68 })));
            Assert.Equal("plaintext", Reconciler.GetFileKindName(Write("a.csv", Encoding.ASCII.GetBytes("Date,Amount\n"))));
            Assert.Equal("plaintext", Reconciler.GetFileKindName(Write("empty.txt", new byte[0])));
        }

        [Fact]
        public void EncodingIsSniffedFromTheBytes()
        {
            byte[] text = Encoding.ASCII.GetBytes("Date,Narration,Amount\n01/04/2024,Opening,1000\n");
            Assert.Equal(1200, Reconciler.DetectEncoding(Encoding.Unicode.GetBytes("Date,Narration,Amount\n")).Encoding.CodePage);
            Assert.Equal(1201, Reconciler.DetectEncoding(Encoding.BigEndianUnicode.GetBytes("Date,Narration,Amount\n")).Encoding.CodePage);
            Assert.True(Reconciler.DetectEncoding(Enumerable.Range(0, 200).Select(i => (byte)(i % 8)).ToArray()).HasHeader);
            Assert.Null(Reconciler.DetectEncoding(text).Encoding);

            byte[] latin = Encoding.ASCII.GetBytes("Caf? opening\n");
            latin[3] = 0xE9;
            Assert.NotNull(Reconciler.DetectEncoding(latin).Encoding);
            // A sample cut off at 16 MB is not judged as UTF-8.
            Assert.Null(Reconciler.DetectEncoding(latin, false).Encoding);
        }

        [Fact]
        public void DelimitedStatementIsReadIntoATable()
        {
            string path = Write("statement.csv", Encoding.UTF8.GetBytes("Date;Narration;Amount\n01/04/2024;Opening, cash;1000\n02/04/2024;Rent;-200\n"));

            var (table, kind, isText, delimiter) = Reconciler.ReadTableWithFormat(path, null);

            Assert.Equal(("plaintext", true, ';'), (kind, isText, delimiter));
            Assert.Equal(3, table.Rows.Count);
            Assert.Equal("Opening, cash", table.Rows[1][1]);
            Assert.Equal("-200", table.Rows[2][2]);
        }

        [Fact]
        public void WorkbookStatementIsReadCellByCell()
        {
            string path = Path.Combine(folder, "statement.xlsx");
            using (var package = new ExcelPackage())
            {
                var sheet = package.Workbook.Worksheets.Add("Statement");
                sheet.Cells[1, 1].Value = "Date";
                sheet.Cells[1, 2].Value = "Narration";
                sheet.Cells[1, 3].Value = "Amount";
                sheet.Cells[2, 1].Value = "01/04/2024";
                sheet.Cells[2, 2].Value = "Opening";
                sheet.Cells[2, 3].Value = 1000.5;
                package.SaveAs(new FileInfo(path));
            }

            var (table, kind, isText, delimiter) = Reconciler.ReadTableWithFormat(path, null);

            Assert.Equal(("zip", false, '\0'), (kind, isText, delimiter));
            Assert.Equal("Opening", table.Rows[1][1]);
            Assert.Equal(1000.5, Convert.ToDouble(table.Rows[1][2]));
        }

        [Fact]
        public void MarkupStatementKeepsCellTextAndSpans()
        {
            string path = Write("statement.html", Encoding.UTF8.GetBytes(
                "<html><table><tr><th>Date</th><th colspan=\"2\">Amount</th><th>Note</th></tr>" +
                "<tr><td>01/04/2024</td><td><b>1,000.00</b></td><td>Cr</td><td>A &amp; B</td></tr></table></html>"));

            var (table, kind, _, _) = Reconciler.ReadTableWithFormat(path, null);

            Assert.Equal("markup", kind);
            Assert.Equal(new object[] { "Date", "Amount", "", "Note" }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { "01/04/2024", "1,000.00", "Cr", "A & B" }, table.Rows[1].ItemArray);
        }

        [Fact]
        public void PdfTextKeepsRowsAndColumnGaps()
        {
            string path = WritePdf("statement.pdf", ("Date", 50, 700), ("Amount", 300, 700), ("Total", 50, 680), ("balance", 80, 680));

            List<string> lines = Reconciler.ExtractPdfText(path).Split('\n').Select(line => line.Trim('\r')).ToList();

            int header = lines.IndexOf("Date\tAmount");
            Assert.True(header >= 0);
            Assert.True(lines.IndexOf("Total balance") > header);
        }

        [Fact]
        public void PdfWordsOfOneLineStayLeftToRightOnSlightlyDifferentBaselines()
        {
            string path = WritePdf("baselines.pdf", ("Date", 50, 700), ("Amount", 300, 700.3));

            List<string> lines = Reconciler.ExtractPdfText(path).Split('\n').Select(line => line.Trim('\r')).ToList();

            Assert.Contains("Date\tAmount", lines);
        }

        [Fact]
        public void PdfWithoutTextIsFlaggedForStrictRetry()
        {
            Reconciler.ReadPages(WritePdf("text.pdf", ("Date", 50, 700)));
            Assert.False(Reconciler.StrictParsing);

            Reconciler.ReadPages(WritePdf("scan.pdf"));
            Assert.True(Reconciler.StrictParsing);
        }

        [Fact]
        public void RunningBalancesAreCheckedInEitherOrder()
        {
            List<LedgerEntry> Statement() => new List<LedgerEntry>
            {
                Row(0, 1000, 1000), Row(200, 0, 800), Row(0, 50, 850), Row(100, 0, 750), Row(0, 300, 1050), Row(50, 0, 1000)
            };

            Assert.Equal(0, Reconciler.BuildIndex(Statement(), null));
            List<LedgerEntry> newestFirst = Statement();
            newestFirst.Reverse();
            Assert.Equal(0, Reconciler.BuildIndex(newestFirst, null));

            // A wrong balance breaks the pair before and the pair after it.
            List<LedgerEntry> broken = Statement();
            broken[2].Balance = 860;
            var notes = new List<string>();
            Assert.Equal(2, Reconciler.BuildIndex(broken, notes));
            Assert.Single(notes);

            // Too few rows, or too few balances, leave the statement unchecked.
            Assert.Equal(-1, Reconciler.BuildIndex(Statement().Take(2).ToList(), null));
            List<LedgerEntry> sparse = Statement();
            sparse[1].Balance = 0;
            sparse[3].Balance = 0;
            Assert.Equal(-1, Reconciler.BuildIndex(sparse, null));
        }

        [Fact]
        public void OverdrawnStatementWithSwappedColumnsIsTurnedRound()
        {
            // Debits raise these balances: the columns are the other way round, and a balance is
            // below zero, so debit and credit are swapped on every row.
            var entries = new List<LedgerEntry> { Row(0, 100, -500), Row(200, 0, -300), Row(0, 50, -350), Row(400, 0, 50) };

            Assert.Equal(0, Reconciler.BuildIndex(entries, null));
            Assert.Equal((0d, 200d), (entries[1].Debit, entries[1].Credit));
        }

        [Fact]
        public void AmountInTheMinorityColumnIsSwapped()
        {
            var entries = new List<LedgerEntry>
            {
                Row(0, 1000, 1000), Row(200, 0, 800), Row(0, 50, 850), Row(0, 100, 750), Row(0, 300, 1050), Row(50, 0, 1000)
            };
            var notes = new List<string>();

            Assert.Equal(1, Reconciler.CorrectAmountSigns(entries, notes));
            Assert.Equal((100d, 0d), (entries[3].Debit, entries[3].Credit));
            Assert.Single(notes);
        }

        [Fact]
        public void SplitSharesTheRestInProportionAndChecksTheTotal()
        {
            Author Share(string name, double amount, bool isFixed = false) => new Author { Name = name, Amount = amount, IsFixed = isFixed };

            List<Author> split = Reconciler.SplitAmountAcrossPostings(new List<Author> { Share("Rent", 40, true), Share("Fuel", 1), Share("Food", 2) }, 100, 2);
            Assert.Equal(new[] { 40d, 20d, 40d }, split.Select(a => a.Amount));

            List<Author> thirds = Reconciler.SplitAmountAcrossPostings(new List<Author> { Share("A", 1), Share("B", 1), Share("C", 1) }, 100, 2);
            Assert.Equal(new[] { 33.33, 33.33, 33.34 }, thirds.Select(a => a.Amount));

            Assert.Null(Reconciler.SplitAmountAcrossPostings(new List<Author> { Share("Rent", 120, true), Share("Fuel", 1) }, 100, 2));

            var entry = new LedgerEntry { Deposit = 100, Allocations = new List<Author> { Share("Rent", 60), Share("rent", 40) } };
            Assert.NotNull(Reconciler.DescribeMismatch(entry, 2));
            entry.Allocations[1].Name = "Fuel";
            Assert.Null(Reconciler.DescribeMismatch(entry, 2));
            entry.Allocations[1].Amount = 30;
            Assert.NotNull(Reconciler.DescribeMismatch(entry, 2));
        }

        [Fact]
        public void TaxIsSplitOutOfTheGrossAmount()
        {
            var entry = new LedgerEntry { Credit = 118 };

            List<Author> single = Reconciler.BuildSplitLines(entry, new Reconciler.ImportRow { Date = "Bank charges", RawBalance = "IGST" }, 2);
            Assert.Equal(new[] { ("Bank charges", 100d), ("IGST", 18d) }, single.Select(a => (a.Name, a.Amount)));

            List<Author> halves = Reconciler.BuildSplitLines(entry, new Reconciler.ImportRow { Date = "Bank charges", RawReference = "CGST", Balance = "SGST" }, 2);
            Assert.Equal(new[] { 100d, 9d, 9d }, halves.Select(a => a.Amount));

            Assert.Null(Reconciler.BuildSplitLines(entry, new Reconciler.ImportRow { RawBalance = "IGST" }, 2));
        }

        [Fact]
        public void PayerIsMatchedByTheAccountEnding()
        {
            Keyed Ledger(string party, string name, string number)
            {
                var ledger = new Keyed();
                ledger.A(party);
                ledger.a(name);
                ledger.B(number);
                return ledger;
            }

            // One ledger of that name ends in the digits: its stored spelling is used; the party's
            // own ledger keeps the name as given.
            Assert.Equal(("HDFC Bank", (string)null), Reconciler.MatchTallyLedger("Beta", "hdfc bank ", "7890", new List<Keyed> { Ledger("Acme", "HDFC Bank ", "50100012347890") }));
            Assert.Equal(("hdfc bank", (string)null), Reconciler.MatchTallyLedger("Acme", "hdfc bank", "7890", new List<Keyed> { Ledger("Acme", "HDFC Bank", "50100012347890") }));

            // Two ledgers with that ending keep the name and give a note naming them.
            (string name, string note) = Reconciler.MatchTallyLedger("Beta", "HDFC Bank", "7890", new List<Keyed> { Ledger("Acme", "HDFC Bank", "1117890"), Ledger("Core", "HDFC Bank", "2227890") });
            Assert.Equal("HDFC Bank", name);
            Assert.Contains("HDFC Bank", note);

            var contacts = new List<Keyed> { Ledger("Acme Ltd", "ACME HDFC", "50100012347890"), Ledger("Core Ltd", "CORE HDFC", "99") };
            Assert.Equal("ACME HDFC", Reconciler.ResolveVoucherMatch("Acme Ltd", "7890", "", contacts, null).PartyName());
        }

        [Fact]
        public void EntriesAreChainedByTheirBalances()
        {
            LedgerEntry first = Row(0, 50, 150), second = Row(30, 0, 120), third = Row(0, 80, 200);

            Assert.Equal(new[] { first, second, third }, Reconciler.GroupAndChain(new[] { third, first, second }));

            // A row without a balance cannot be chained, so the order stays as given.
            third.Balance = 0;
            Assert.Equal(new[] { third, first, second }, Reconciler.GroupAndChain(new[] { third, first, second }));
        }

        [Fact]
        public void BookLinesNetAgainstTheBankRowsOfTheDay()
        {
            DateTime day = new DateTime(2024, 4, 1);
            string dayText = day.ToString(webview::Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture);
            var bank = new List<LedgerEntry> { new LedgerEntry { Date = dayText, Credit = 50 } };
            var record = new CacheStore.RecordDetails { Street = dayText };
            record.Sections.Add(new CacheStore.SectionInfo { Title = "HDFC Bank", Weight = 50, IsVisible = true });
            record.Sections.Add(new CacheStore.SectionInfo { Title = "HDFC Bank", Weight = 50, IsVisible = true });
            record.Sections.Add(new CacheStore.SectionInfo { Title = "hdfc bank", Weight = 20, IsVisible = false });
            record.Sections.Add(new CacheStore.SectionInfo { Title = "Cash", Weight = 70, IsVisible = true });

            // One 50.00 is met by the bank row; the other 50.00 and the hidden 20.00 are left.
            Assert.Equal(30d, Reconciler.ReconcileBalance(bank, "HDFC Bank", new[] { record }, day));
        }

        [Fact]
        public void LanguageModelFailureLeavesAStatusInsteadOfRows()
        {
            List<LedgerEntry> rows = Reconciler.MatchInBatches("Date Narration Amount\n01/04/2024 Rent 100", "model", "Acme", "Bank", out string status);

            Assert.Empty(rows);
            Assert.StartsWith("2 lines across 1 chunks, but no transactions extracted. Last error:", status);
        }
    }
}
