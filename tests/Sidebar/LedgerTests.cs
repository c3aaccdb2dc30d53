extern alias sidebar;

using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using sidebar::App.Accounting;
using sidebar::Ledger;
using ReportBuilder = sidebar::Ledger.ReportBuilder;
using Xunit;

namespace Tests.Sidebar
{
    /// <summary>
    /// Rules of the sidebar window's jobs that decide without a hidden string: the already-posted
    /// warning before posting, the trial banner's durations, the bills panel's order, the export check and the update offer.
    /// </summary>
    public class LedgerTests
    {
        [Fact]
        public void PostingWarnsOnlyWhenBillsArePostedUpToThePeriodEnd()
        {
            var end = new DateTime(2024, 3, 31);
            Assert.NotNull(ReportBuilder.FormatOverdueNotice(end, end));
            Assert.NotNull(ReportBuilder.FormatOverdueNotice(end.AddDays(3), end));
            Assert.Null(ReportBuilder.FormatOverdueNotice(end.AddDays(-1), end));
            Assert.Null(ReportBuilder.FormatOverdueNotice(null, end));
        }

        [Fact]
        public void TrialBannerDurations()
        {
            Assert.Equal("2 days 3 hours", LicenseInfo.FormatDuration(new TimeSpan(2, 3, 40, 0)));
            Assert.Equal("1 hour 5 minutes", LicenseInfo.FormatDuration(new TimeSpan(1, 5, 0)));
            Assert.Equal("0 minutes", LicenseInfo.FormatDuration(TimeSpan.FromMinutes(-5)));
        }

        [Fact]
        public void BillsAreListedByDateThenNarrationInNaturalOrder()
        {
            var bills = new[]
            {
                new BillSummary { Date = "20240302", Unit = "10" },
                new BillSummary { Date = "20240301", Unit = "9" },
                new BillSummary { Date = "20240302", Unit = "2" }
            };
            var sorted = ScheduleStore.SortByKeys(bills, bill => bill.Date, bill => bill.Unit);
            Assert.Equal(new[] { "9", "2", "10" }, sorted.Select(bill => bill.Unit));
        }

        [Fact]
        public void ExportCheckReadsTheArchiveBack()
        {
            using var buffer = new MemoryStream();
            using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("logs/error.log").Open()))
                writer.Write("line");
            Assert.True(ExportService.Verify(new ExportService.ExportResult { Content = buffer.ToArray() }).Item1);
            Assert.False(ExportService.Verify(new ExportService.ExportResult { Content = new byte[] { 1, 2, 3 } }).Item1);
        }

        [Fact]
        public void UpdateIsOfferedOnlyForANewerVersionWithAValidInstallerHash()
        {
            string hash = new string('a', 64);
            var (version, parsedHash, notes) = UpdateChecker.ParseManifest("{\"version\":\"2.1.0\",\"sha256\":\"" + hash.ToUpperInvariant() + "\",\"notes\":[\"Faster\",3]}");
            Assert.Equal("2.1.0", version);
            Assert.Equal(hash, parsedHash);
            Assert.Equal(new[] { "Faster" }, notes);
            Assert.Null(UpdateChecker.ParseManifest("{\"version\":\"2.1.0\",\"sha256\":\"xyz\"}").Item2);
            Assert.True(UpdateChecker.IsNewer("2.1.0", "2.0.9"));
            Assert.False(UpdateChecker.IsNewer("2.0.9", "2.1.0"));
            Assert.False(UpdateChecker.IsNewer("latest", "2.1.0"));
        }
    }
}
