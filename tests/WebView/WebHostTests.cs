extern alias webview;

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using webview::App.Billing;
using webview::Bridge;
using webview::WebHost;
using Xunit;

namespace Tests.WebView
{
    /// <summary>
    /// The main window's services whose rules run without a hidden string: the connection poll's
    /// reachability probe, dialog replies, progress slices, date reading and the batch id list of
    /// the purchase view.
    /// </summary>
    [Collection("PageFetcher.BaseUrl")]
    public class WebHostTests
    {
        private sealed class Sink : IProgress<TaskModels.ProgressReport>
        {
            public readonly List<TaskModels.ProgressReport> Reports = new List<TaskModels.ProgressReport>();
            public void Report(TaskModels.ProgressReport value) => Reports.Add(value);
        }

        [Fact]
        public void PollFindsTheServerOnlyWhileItListens()
        {
            string saved = PageFetcher.BaseUrl;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                PageFetcher.BaseUrl = "http://127.0.0.1:" + port;
                Assert.True(PageFetcher.IsServerReachable(TimeSpan.FromSeconds(2)));
                listener.Stop();
                Assert.False(PageFetcher.IsServerReachable(TimeSpan.FromSeconds(2)));
            }
            finally
            {
                listener.Stop();
                PageFetcher.BaseUrl = saved;
            }
        }

        [Fact]
        public void DialogRepliesReadOnlyWhatTheirKeysHold()
        {
            var reply = new BridgeControl.ResponseReader(JsonDocument.Parse(
                "{\"name\":\"Acme\",\"on\":true,\"off\":\"true\",\"picked\":[\"a\",1,\"b\"],\"count\":3}").RootElement.Clone());
            Assert.Equal("Acme", reply.GetString("name"));
            Assert.Equal("", reply.GetString("count"));
            Assert.Equal("", reply.GetString("missing"));
            Assert.True(reply.GetBool("on"));
            Assert.False(reply.GetBool("off"));
            Assert.Equal(new[] { "a", "b" }, reply.GetList("picked"));
            Assert.Empty(reply.GetList("name"));
        }

        [Fact]
        public void PrefixedProgressShiftsStepsIntoItsSlice()
        {
            var sink = new Sink();
            var slice = new PrefixedProgress(sink, 2, 4);
            slice.Report(new TaskModels.ProgressReport { Current = 1, Total = 9, Message = "reading", Detail = "x" });
            slice.Report(null);
            var report = Assert.Single(sink.Reports);
            Assert.Equal(3, report.Current);
            Assert.Equal(4, report.Total);
            Assert.Equal("reading", report.Message);
            Assert.Equal("x", report.Detail);
        }

        [Fact]
        public void DatesAreReadAsUtcAndShownInLocalTime()
        {
            var expected = DateTime.SpecifyKind(new DateTime(2024, 3, 5, 12, 0, 0), DateTimeKind.Utc).ToLocalTime();
            Assert.Equal(expected, DateParser.ParseDate(" 2024-03-05 12:00:00 "));
            Assert.Null(DateParser.ParseDate("soon"));
            Assert.Null(DateParser.ParseDate("  "));
            Assert.Equal("soon", DateParser.FormatDate("soon"));
            Assert.Equal(expected.ToString("yyyy-MM-dd HH:mm"), DateParser.FormatDate("2024-03-05 12:00:00", "yyyy-MM-dd HH:mm"));
        }

        [Fact]
        public void BatchIdsAreTrimmedDistinctStringsAtMostAHundred()
        {
            Assert.Equal(new[] { "a", "A", "b" }, PurchaseReportForm.ParseStringList("[\"a\", \" a \", \"A\", \"b\", 3, \"\", null]"));
            Assert.Empty(PurchaseReportForm.ParseStringList("{\"a\": 1}"));
            Assert.Empty(PurchaseReportForm.ParseStringList("[broken"));
            var many = new List<string>();
            for (int i = 0; i < 150; i++) many.Add("\"id" + i + "\"");
            var ids = PurchaseReportForm.ParseStringList("[" + string.Join(",", many) + "]");
            Assert.Equal(100, ids.Count);
            Assert.Equal("id99", ids[99]);
        }
    }
}
