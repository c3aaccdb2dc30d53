extern alias webview;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using webview::Reporting2;
using webview::WebHost;
using Xunit;
using Messages = webview::Resources.Messages;

namespace Tests.WebView
{
    /// <summary>
    /// The Reporting2 rules that decide without the accounting package or a hidden string: the
    /// licence gate that sync runs behind, the sync back-off, rounding to an increment, the
    /// numbering codec's sequence reading, and how listings are classed by their limits.
    /// </summary>
    [Collection("PageFetcher.BaseUrl")]
    public class Reporting2Tests
    {
        [Fact]
        public void StockRequestDatesDoNotFollowTheMachinesCulture()
        {
            var culture = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
            culture.DateTimeFormat.DateSeparator = ".";
            culture.DateTimeFormat.TimeSeparator = ".";
            var saved = System.Threading.Thread.CurrentThread.CurrentCulture;
            var from = new DateTime(2024, 4, 1);
            var to = new DateTime(2024, 4, 30);
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                string request = (string)typeof(PortfolioReportBuilder).GetMethod("BuildStockSummaryRequest", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
                    .Invoke(null, new object[] { "Acme", from, to });
                Assert.Contains(from.ToString(Messages.BU(), System.Globalization.CultureInfo.InvariantCulture), request);
                Assert.Contains(to.ToString(Messages.BU(), System.Globalization.CultureInfo.InvariantCulture), request);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = saved;
            }
        }

        [Fact]
        public void LicenceProbeReportsAnUnreachedPackageWithoutASerial()
        {
            string saved = PageFetcher.BaseUrl;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            try
            {
                PageFetcher.BaseUrl = "http://127.0.0.1:" + port;
                LicenseCheck.LicenseInfo info = LicenseCheck.CheckLicense();
                Assert.False(info.HasSerial);
                Assert.NotEmpty(info.ErrorMessage);
            }
            finally
            {
                PageFetcher.BaseUrl = saved;
            }
        }

        [Fact]
        public void SerialMustBePlainDigitsWithinInt64AndTwentyCharacters()
        {
            Assert.True(LicenseCheck.IsValidSerial("12345"));
            Assert.False(LicenseCheck.IsValidSerial("12a"));
            Assert.False(LicenseCheck.IsValidSerial("-1"));
            Assert.False(LicenseCheck.IsValidSerial("99999999999999999999"));
            Assert.False(LicenseCheck.IsValidSerial(" "));
        }

        [Fact]
        public void SyncBackOffDoublesFromTwoMinutesUpToSixHours()
        {
            Assert.Equal(2, AutoSync.ComputeBackoffMinutes(0));
            Assert.Equal(4, AutoSync.ComputeBackoffMinutes(1));
            Assert.Equal(16, AutoSync.ComputeBackoffMinutes(3));
            Assert.Equal(360, AutoSync.ComputeBackoffMinutes(8));
            Assert.Equal(360, AutoSync.ComputeBackoffMinutes(40));
        }

        [Fact]
        public void RuleSnapsUpToItsIncrementAndNoRuleRoundsPlainly()
        {
            var up = new RoundingRules.RoundingRule(Messages.aoi(), 0.5, true);
            Assert.Equal(12.5, RoundingRules.RoundWithRule(12.1, up, 2));
            Assert.Equal(12.0, RoundingRules.RoundWithRule(12.0, up, 2));
            Assert.Equal(12.35, RoundingRules.RoundWithRule(12.345, RoundingRules.NoRule, 2));
        }

        [Fact]
        public void SequenceIsReadFromTheTrailingDigits()
        {
            var registration = new RecordCodec.Registration();
            Assert.Equal(42, RecordCodec.ParseSequenceNumber(registration, " INV/0042 ", null));
            Assert.Null(RecordCodec.ParseSequenceNumber(registration, "INV/", null));
            Assert.Null(RecordCodec.ParseSequenceNumber(null, "7", null));
        }

        [Fact]
        public void ListingsAreClassedByTheirLimitBeforeAnyMatching()
        {
            RecordStore.Threshold Limit(bool hasLimit, int limit, int count, bool extra = false)
            {
                var threshold = new RecordStore.Threshold();
                threshold.SetHasLimit(hasLimit);
                threshold.SetLimit(limit);
                threshold.SetCount(count);
                threshold.SetAllowExtra(extra);
                return threshold;
            }
            var thresholds = new List<RecordStore.Threshold> { Limit(true, 3, 2), Limit(true, 0, 1), Limit(false, 0, 5), Limit(true, 1, 3), Limit(false, 0, 9, true) };
            var observations = Enumerable.Range(-1, 6).Select(index =>
            {
                var observation = new RecordStore.Observation();
                observation.SetIndex(index);
                return observation;
            }).ToList();
            RecordStore.ClassifyObservations(observations, thresholds, null);
            Assert.Equal(new[]
            {
                RecordStore.MatchStatus.Processed, RecordStore.MatchStatus.Pushed, RecordStore.MatchStatus.Processed,
                RecordStore.MatchStatus.Pending, RecordStore.MatchStatus.Pending, RecordStore.MatchStatus.Processed
            }, observations.Select(o => o.GetStatus()).ToArray());
        }
    }
}
