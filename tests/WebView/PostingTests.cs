extern alias webview;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using webview::Reporting2;
using Xunit;
using BillAllocator = webview::Reporting2.BillAllocator;

namespace Tests.WebView
{
    /// <summary>
    /// The bill rows that Reporting2.BillAllocator posts from, as its first-commit BuildRows makes
    /// them from the imported bills and the company's stock records.
    /// </summary>
    public class PostingTests
    {
        private static Bill Line(string item, string rateText, double amount, string narration)
        {
            var bill = new Bill { ItemName = item, Narration = narration };
            // A code of its own keeps the row off the code lookup.
            bill.SetClassification("1006");
            bill.SetRateText(rateText);
            bill.Share = amount;
            return bill;
        }

        [Fact]
        public void BillRowTakesQuantityPriceAndNarrationFromTheStockRecordWhereTheBillHasNone()
        {
            var rice = new FileRecord { Name = "Rice", ClosingQuantity = 12, ClosingRate = 45.5, ClosingValue = 546 };
            var bills = new List<Bill> { Line("rice", "", 0, " "), Line("Rice", "3", 50, "Own note"), Line("Wheat", "", 0, "") };

            var rows = ((IEnumerable)typeof(BillAllocator).GetMethod("BuildRows", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object[] { bills, new List<FileRecord> { rice }, "Acme", "Taxable", "Exempt", null })).Cast<object>().ToList();
            object Read(object row, string name) => row.GetType().GetProperty(name)!.GetValue(row);

            // Wheat has neither a rate of its own nor a stock record, so it makes no row.
            Assert.Equal(2, rows.Count);
            // The first bill has no rate, amount or narration: the record's closing quantity and
            // closing rate fill them, and the narration is the default one (hidden, so "").
            Assert.Equal(new object[] { 12d, 45.5, "" }, new[] { Read(rows[0], "Rate"), Read(rows[0], "Amount"), Read(rows[0], "Narration") });
            Assert.Equal(new object[] { 3d, 50d, "Own note" }, new[] { Read(rows[1], "Rate"), Read(rows[1], "Amount"), Read(rows[1], "Narration") });
        }
    }
}
