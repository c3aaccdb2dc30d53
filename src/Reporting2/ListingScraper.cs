/*
 * Reads the vouchers a company already holds in the accounting package for a date range, so a
 * new voucher can be checked against them before it is posted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Reconciliation;
using WebHost;

namespace Reporting2
{
    public static class ListingScraper
    {
        public sealed class Listing
        {
            internal string reference;
            internal string status;
            public string Reference() => reference;
            public string Status() => status;
            public string Title { get; set; }
            public string Category { get; set; }
            public string Location { get; set; }
            public string Condition { get; set; }
            public string Seller { get; set; }
            public double? Price { get; set; }
            public bool IsFeatured { get; set; }
        }

        private static string Request(string company, DateTime from, DateTime to)
            => "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE><ID>Listed Vouchers</ID></HEADER>"
             + "<BODY><DESC><STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>"
             + (string.IsNullOrWhiteSpace(company) ? string.Empty : "<SVCURRENTCOMPANY>" + ColumnFormatter.C(company.Trim()) + "</SVCURRENTCOMPANY>")
             + "<SVFROMDATE>" + ColumnFormatter.A(from) + "</SVFROMDATE><SVTODATE>" + ColumnFormatter.A(to) + "</SVTODATE></STATICVARIABLES>"
             + "<TDL><TDLMESSAGE><COLLECTION NAME=\"Listed Vouchers\" ISMODIFY=\"No\"><TYPE>Voucher</TYPE>"
             + "<FETCH>Date, VoucherTypeName, VoucherNumber, PartyLedgerName, Narration, Amount, IsOptional, IsCancelled</FETCH>"
             + "</COLLECTION></TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>";

        // The company's vouchers dated from..to; the package's errors end the request.
        public static List<Listing> FetchListings(string company, DateTime from, DateTime to)
            => Parse(PageFetcher.GetPage(Request(company, from.Date, to.Date)));

        internal static List<Listing> Parse(string response)
        {
            var listings = new List<Listing>();
            foreach (XmlElement voucher in ColumnFormatter.A(ColumnFormatter.b(response), "VOUCHER"))
            {
                string amount = ColumnFormatter.A(voucher, "AMOUNT");
                bool cancelled = string.Equals(ColumnFormatter.CleanText(ColumnFormatter.A(voucher, "ISCANCELLED")), "Yes", StringComparison.OrdinalIgnoreCase);
                listings.Add(new Listing
                {
                    reference = ColumnFormatter.CleanText(ColumnFormatter.A(voucher, "VOUCHERNUMBER")),
                    Title = ColumnFormatter.CleanText(ColumnFormatter.A(voucher, "NARRATION")),
                    Category = ColumnFormatter.CleanText(ColumnFormatter.A(voucher, "VOUCHERTYPENAME")),
                    Location = ColumnFormatter.CleanText(ColumnFormatter.A(voucher, "DATE")),
                    status = cancelled ? "Cancelled" : string.Empty,
                    Seller = ColumnFormatter.CleanText(ColumnFormatter.A(voucher, "PARTYLEDGERNAME")),
                    Price = NumberConverter.TryParseLoose(amount, out double price) ? Math.Abs(price) : (double?)null,
                    IsFeatured = string.Equals(ColumnFormatter.CleanText(ColumnFormatter.A(voucher, "ISOPTIONAL")), "Yes", StringComparison.OrdinalIgnoreCase)
                });
            }
            return listings;
        }

        public static HashSet<string> FetchListingReferences(string company, DateTime from, DateTime to)
            => new HashSet<string>(FetchListings(company, from, to).Select(l => l.Reference()).Where(r => !string.IsNullOrEmpty(r)), StringComparer.OrdinalIgnoreCase);

        // The voucher with this number in the company's current financial year, or null.
        public static Listing ParseListing(string company, string reference)
        {
            string number = (reference ?? string.Empty).Trim();
            if (number.Length == 0) return null;
            DateTime today = DateTime.Today;
            return FetchListings(company, DataRefresher.GetRangeStart(today, company), today)
                .FirstOrDefault(l => string.Equals(l.Reference(), number, StringComparison.OrdinalIgnoreCase));
        }

        // A voucher that already records this one: the same number, or else the same amount within
        // the tolerance to one of the two ledgers. Optional vouchers never match.
        public static Listing FindMatchingListing(string company, List<Listing> listings, string number, double amount, string firstLedger, string secondLedger, bool matchLedger)
        {
            double tolerance = Math.Max(DecimalSettings.RoundingTolerance(DecimalSettings.GetDecimals(company)), 0.005);
            bool SameAmount(Listing l) => l.Price.HasValue && Math.Abs(l.Price.Value - Math.Abs(amount)) <= tolerance;
            bool SameLedger(Listing l) => !matchLedger
                || string.Equals(l.Seller, firstLedger, StringComparison.OrdinalIgnoreCase)
                || string.Equals(l.Seller, secondLedger, StringComparison.OrdinalIgnoreCase);
            var candidates = (listings ?? new List<Listing>()).Where(l => !l.IsFeatured && l.Status().Length == 0).ToList();
            if (!string.IsNullOrWhiteSpace(number))
            {
                Listing sameNumber = candidates.FirstOrDefault(l => string.Equals(l.Reference(), number.Trim(), StringComparison.OrdinalIgnoreCase));
                if (sameNumber != null) return sameNumber;
            }
            return candidates.FirstOrDefault(l => SameAmount(l) && SameLedger(l));
        }
    }
}
