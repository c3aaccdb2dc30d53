/*
 * The models and helpers of ReportBuilder2 that its other parts use and no file held.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Text.Json.Nodes;
using Reporting2;
using WebHost;

namespace Reconciliation
{
    public static partial class ReportBuilder2
    {
        /// <summary>A stored voucher row: Timestamp its date, LastName its type, Salutation its number, FirstName its party, MiddleName its kind.</summary>
        public sealed class InvoiceRecord
        {
            public DateTime Timestamp { get; set; }
            public string FirstName { get; set; } = "";
            public string MiddleName { get; set; } = "";
            public string LastName { get; set; } = "";
            public string Salutation { get; set; } = "";
        }

        /// <summary>A ledger of the company with its tax classification: Name the kind, Label the tax head, Rate the rate, Detail the type of supply.</summary>
        public sealed class ChargeCode
        {
            public string Code { get; set; } = "";
            public string Name { get; set; } = "";
            public string Label { get; set; } = "";
            public double Rate { get; set; }
            public string Detail { get; set; } = "";
        }

        /// <summary>An extra ledger row of the voucher; IsPercent marks a deduction spread over the lines.</summary>
        public sealed class Adjustment
        {
            public string Code { get; set; } = "";
            public string Label { get; set; } = "";
            public double Amount { get; set; }
            public bool IsPercent { get; set; }
        }

        /// <summary>A deduction nature read from the company: its rate periods in Entries.</summary>
        public sealed class Adjustment2
        {
            public string Source { get; set; } = "";
            public bool IsLoaded { get; set; }
            public bool IsCurrent { get; set; }
            public List<PeriodRate> Entries { get; } = new();

            /// <summary>The last period dated on or before the given day.</summary>
            public PeriodRate FindLatestEntry(DateTime date) => Entries.Where(entry => entry.Date <= date).OrderBy(entry => entry.Date).LastOrDefault();
        }

        /// <summary>One dated rate of a deduction nature: rates with and without registration, and the two limits.</summary>
        public sealed class PeriodRate
        {
            public DateTime Date { get; set; }
            public string Note { get; set; } = "";
            public double Opening { get; set; }
            public double Closing { get; set; }
            public double High { get; set; }
            public double Low { get; set; }
            public double Average { get; set; }
            public double Median { get; set; }
            public bool IsHoliday { get; set; }
            public bool IsWeekend { get; set; }
            public bool IsAdjusted { get; set; }
        }

        /// <summary>One line of the built voucher: Brand its ledger, ItemWeight its value, Price its quantity, Cost its rate.</summary>
        public sealed class ChargeLine
        {
            public string Sku { get; set; }
            public string Name { get; set; } = "";
            public double Price { get; set; }
            public double Cost { get; set; }
            public double ItemWeight { get; set; }
            public double? ItemDiscount { get; set; }
            public string Unit { get; set; } = "";
            public string Category { get; set; } = "";
            public string Brand { get; set; } = "";
            public string Color { get; set; } = "";
        }

        /// <summary>What an earlier voucher of the party says about its ledgers, read by Parse.</summary>
        public sealed class InvoiceTotals
        {
            public InvoiceRecord Author { get; set; }
            public DateTime CreatedAt { get; set; }
            public string DocumentTitle { get; set; } = "";
            public string DocumentSubtitle { get; set; } = "";
            public string Encoding { get; set; } = "";
            public string Culture { get; set; } = "";
            public string Locale { get; set; } = "";
            public XmlElement Root { get; set; }
            public List<string> Headers { get; } = new();
            public List<string> Footers { get; } = new();
            public List<string> Sections { get; } = new();
            public List<(string, double)> Margins { get; } = new();
            public Dictionary<string, string> Overrides { get; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Variables { get; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Mappings { get; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Tokens { get; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Lookup { get; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> CategoryMap => Mappings;
            public string Phone { get; set; } = "";
            public double Width { get; set; }
            public double Height { get; set; }
            public bool IsLandscape { get; set; }
            public bool IsCompact { get; set; }
            public bool IsVisible { get; set; }
            public bool IsEnabled { get; set; }
            public string Layout { get; set; } = "";
            public string Language { get; set; } = "";
            public string Theme { get; set; } = "";
            public string Header { get; set; } = "";
            public string Footer { get; set; } = "";
            public string Watermark { get; set; } = "";
        }

        /// <summary>A stock item of the company: Code its name, Name its unit, Description its second unit with the Percent:Threshold ratio.</summary>
        public sealed class ResolvedAccount
        {
            public string Code { get; set; } = "";
            public string Name { get; set; } = "";
            public string Description { get; set; } = "";
            public string Group { get; set; } = "";
            public string Country { get; set; } = "";
            public string Region { get; set; } = "";
            public string Type { get; set; } = "";
            public double Percent { get; set; }
            public double Threshold { get; set; }
            public bool IsDefault { get; set; }
        }

        /// <summary>A rate note: Name the tax head, Weight the rate, Details the ledger.</summary>
        public sealed class NoteEntry
        {
            public string Name { get; set; } = "";
            public double? Weight { get; set; }
            public string Details { get; set; } = "";
        }

        /// <summary>An item line created for a new stock item: Primary the template, Fallback the new item.</summary>
        public sealed class LineAllocation
        {
            public LineSummary Summary { get; set; }
            public ResolvedAccount Primary { get; set; }
            public ResolvedAccount Fallback { get; set; }
            public bool IsApplied { get; set; }
            public double Amount { get; set; }
            public string Reason { get; set; } = "";
        }

        /// <summary>The details of a new stock item given on a line: Title its name, Subtitle the template, Kind and Label its units.</summary>
        public sealed class LineSummary
        {
            public string Title { get; set; } = "";
            public string Subtitle { get; set; } = "";
            public string Kind { get; set; } = "";
            public string Label { get; set; } = "";
            public double Value { get; set; }
            public double? Limit { get; set; }
            public string Footer { get; set; } = "";
        }

        /// <summary>One item line of the record.</summary>
        public sealed class InvoiceItem
        {
            public string Code { get; set; } = "";
            public string Description { get; set; } = "";
            public string Unit { get; set; } = "";
            public string Reference { get; set; } = "";
            public string Status { get; set; } = "";
            public string Note { get; set; } = "";
            public double Amount { get; set; }
            public double Rate { get; set; }
            public double Total { get; set; }
            public double? Discount { get; set; }
            public LineSummary Summary { get; set; }
        }

        /// <summary>The party as the record gives it.</summary>
        public sealed class PartyInfo
        {
            public string Name { get; set; } = "";
            public string Street { get; set; } = "";
            public string City { get; set; } = "";
            public string Province { get; set; } = "";
            public string Zip { get; set; } = "";
            public bool IsActive { get; set; }
        }

        /// <summary>The record parsed by ParseListing: party, lines, taxes and adjustments.</summary>
        public sealed class InvoiceHeader
        {
            public string Number { get; set; } = "";
            public string Title { get; set; } = "";
            public string Address { get; set; } = "";
            public string Country { get; set; } = "";
            public string PostalCode { get; set; } = "";
            public string City { get; set; } = "";
            public string Region { get; set; } = "";
            public string Email { get; set; } = "";
            public string Phone { get; set; } = "";
            public string Currency { get; set; } = "";
            public string Remarks { get; set; } = "";
            public string Reference { get; set; } = "";
            public string Terms { get; set; } = "";
            public double BalanceDue { get; set; }
            public double PaidAmount { get; set; }
            public double Subtotal { get; set; }
            public double TaxAmount { get; set; }
            public double ShippingCost { get; set; }
            public double GrandTotal { get; set; }
            public bool IsPaid { get; set; }
            public bool IsDraft { get; set; }
            public PartyInfo Header { get; set; }
            public List<InvoiceItem> Lines { get; } = new();
            public List<(string Code, double Value)> Rates { get; } = new();
            public List<(string Name, double Amount, double? Discount)> Adjustments { get; } = new();
            public List<NoteEntry> Memos { get; } = new();
        }

        /// <summary>A share of the voucher posted to one ledger.</summary>
        public sealed class Allocation
        {
            public string Account { get; set; } = "";
            public double Share { get; set; }
            public double Ratio { get; set; }
        }

        /// <summary>Everything BuildReport writes into the import document.</summary>
        public sealed class InvoiceDocument2
        {
            public string Number { get; set; } = "";
            public string Format { get; set; } = "";
            public string Reference { get; set; } = "";
            public string Owner { get; set; } = "";
            public string Currency { get; set; }
            public string Heading { get; set; }
            public string Subject { get; set; }
            public string Status { get; set; }
            public string Notes { get; set; }
            public string Terms { get; set; }
            public bool IsReviewed { get; set; }
            public bool IsLocked { get; set; }
            public DateTime IssueDate { get; set; }
            public DateTime DueDate { get; set; }
            public DateTime ClosedDate { get; set; }
            public double Subtotal { get; set; }
            public double Balance { get; set; }
            public double Total { get; set; }
            public int Version { get; set; }
            public InvoiceHeader Report { get; set; }
            public InvoiceTotals Primary { get; set; }
            public InvoiceTotals Secondary { get; set; }
            public XmlElement Source { get; set; }
            public List<string> Labels { get; set; }
            public List<ChargeLine> Items { get; set; } = new();
            public List<Adjustment> Adjustments { get; set; } = new();
            public List<(string, double)> Taxes { get; set; } = new();
            public List<(string, double)> Surcharges { get; set; } = new();
            public List<Allocation> Allocations { get; set; } = new();
        }

        /// <summary>A collection-at-source setting of a ledger: its rate windows and excluded ledgers.</summary>
        public sealed class TaxRate
        {
            public string Name { get; set; } = "";
            public string Description { get; set; } = "";
            public string Kind { get; set; } = "";
            public bool IsExcluded { get; set; }
            public bool MatchAll { get; set; }
            public List<string> Keys { get; set; } = new();
            public List<string> Exclusions { get; } = new();
            public List<ActivePeriod> Windows { get; } = new();

            /// <summary>True when the setting covers every category or excludes this one.</summary>
            public bool MatchesExclusion(string category) => MatchAll || Exclusions.Any(exclusion => TextEquals(exclusion, category));
        }

        /// <summary>One dated rate window: Weight the rate, Limit the threshold.</summary>
        public sealed class ActivePeriod
        {
            public string Code { get; set; } = "";
            public string Name { get; set; } = "";
            public string Tag { get; set; } = "";
            public DateTime Start { get; set; }
            public DateTime End { get; set; }
            public double Weight { get; set; }
            public double Limit { get; set; }

            /// <summary>A window that charges nothing.</summary>
            public bool IsBlank() => Weight <= 0d;
        }

        private sealed partial class LineMatch
        {
            public string Account;
            public ResolvedAccount EntryRecord;
            public LineSummary LinkedSchema;
        }

        /// <summary>What BuildInvoice carries from step to step.</summary>
        private sealed class BuildState
        {
            public InvoiceHeader Schema;
            public DateTime ReportDate;
            public HashSet<string> SeenKeys;
            public InvoiceTotals Config;
            public Dictionary<string, ResolvedAccount> FieldsByName;
            public List<ChargeCode> Fields = new();
            public List<Adjustment2> Entries;
            public Dictionary<string, TaxRate> ReferencesByCode;
            public string PrimaryKey;
            public string SecondaryKey;
            /// <summary>The voucher's net amount.</summary>
            public double Tolerance;

            internal bool IsNotSeen(string name) => !SeenKeys.Contains(name);

            internal string ColumnLabel(int row) => (row + 1).ToString(CultureInfo.InvariantCulture);

            internal string ColumnSourceText(int row) => Schema.Lines[row].Code;

            internal string ColumnValue(int row) => (row + 1).ToString(CultureInfo.InvariantCulture) + " " + Schema.Lines[row].Code;

            private bool IsField(string code) => Fields.Any(field => TextEquals(field.Code, code));

            internal bool HasMatchingField(Adjustment adjustment) => IsField(adjustment.Code);

            internal bool HasPositiveMatchingField((string, double) margin) => margin.Item2 > 0d && IsField(margin.Item1);

            internal bool HasNegativeUnmatched((string, double) margin) => margin.Item2 < 0d && !IsField(margin.Item1);

            internal string FieldSeenKey(ChargeCode field) => FindFirstKey(SeenKeys, field.Code);

            internal bool IsEntryOnPrimaryKey(Adjustment2 entry) => TextEquals(entry.Source, Schema.Remarks);

            internal bool IsEntryOnSchemaKey(Adjustment2 entry) => TextEquals(entry.Source, Schema.Remarks);

            internal bool IsEntryActiveInReport(Adjustment2 entry) => entry.FindLatestEntry(ReportDate) != null;

            internal bool LineNeedsEntry(ChargeLine line) => string.IsNullOrWhiteSpace(line.Color);

            /// <summary>A category on a line that none of the company's entries carries.</summary>
            internal bool IsValidNewKey(string key) => !string.IsNullOrWhiteSpace(key) && !IsPlaceholder(key) && !Entries.Any(entry => TextEquals(entry.Source, key));

            internal TaxRate ReferenceForLine(ChargeLine line) => ReferencesByCode?.GetValueOrDefault(line.Brand);

            internal bool MatchesPrimaryKey(string name) => TextEquals(name, PrimaryKey);

            internal bool MatchesSecondaryKey(string name) => TextEquals(name, PrimaryKey);

            /// <summary>A listing of the same day that carries this bill's reference.</summary>
            internal bool IsRecordWithinTolerance(Reporting2.ListingScraper.Listing listing) => TextEquals(listing.Reference(), Schema.Title);
        }

        private sealed class ValuePredicateHolder
        {
            public HashSet<string> KnownValues;

            internal bool IsAcceptedPair((string Name, double Value) pair) => pair.Name != null && KnownValues.Contains(pair.Name);
        }

        private sealed class TargetTextFieldMatcher
        {
            public string TargetText;

            internal bool FieldMatchesTarget(ChargeCode field) => TextEquals(field.Detail, TargetText);
        }

        private sealed class SearchTextMatcher
        {
            public string SearchText;

            internal bool MatchesSearchText((string Name, double Value) item) => TextEquals(item.Name, SearchText);
        }

        private sealed class SearchTermMatcher
        {
            public string SearchTerm;

            internal bool ContainsSearchTerm(string value) => TextEquals(value, SearchTerm);
        }

        private sealed class ExpectedPercentMatcher
        {
            public ContextHolder Source;
            public double ExpectedPercent;

            /// <summary>A rate whose tax on the base lands within half a unit of the expected amount.</summary>
            internal bool MatchesExpectedPercent(double rate) => Math.Abs(Source.Multiplier * rate / 100d - ExpectedPercent) <= 0.5;
        }

        private sealed class DateRangeFilter
        {
            public (string, string, DateTime)? DateRange;

            internal bool IsInDateRange(Reporting2.ListingScraper.Listing listing) => DateRange.HasValue && TextEquals(listing.Reference(), DateRange.Value.Item2);
        }

        private sealed class ContextHolder
        {
            public BuildState Context;
            public string Label;
            public double Multiplier;

            internal bool HasLabel(Adjustment2 entry) => TextEquals(entry.Source, Label);

            internal bool HasLabelOnDate(ActivePeriod window) => TextEquals(window.Code, Label) && window.Start <= Context.ReportDate && (window.End == default || window.End >= Context.ReportDate);
        }

        private sealed class ActiveFieldMatcher
        {
            public string FieldFilter;

            internal bool IsActiveFieldMatch(ChargeCode field) => field.Name == Resources.Messages.lV() && (FieldFilter == null || TextEquals(field.Label, FieldFilter));
        }

        private static readonly CultureInfo NumberCulture = CultureInfo.InvariantCulture;

        /// <summary>Units that only count pieces, singularized.</summary>
        private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal) { "no", "nos", "pc", "pcs", "piece", "unit", "each", "ea", "item", "qty" };

        private static readonly HashSet<string> UnitNames = new(StringComparer.Ordinal) { "kg", "gm", "gram", "ltr", "litre", "liter", "ml", "mtr", "meter", "metre", "box", "pkt", "packet", "bag", "set", "pair", "doz", "dozen", "bottle", "can", "carton", "ctn", "roll", "sheet", "ft", "sqft", "ton", "quintal" };

        /// <summary>Party detail elements of an earlier voucher that a new voucher copies.</summary>
        private static readonly HashSet<string> defaultKeys = new(StringComparer.OrdinalIgnoreCase) { "ADDRESS.LIST", "BASICBUYERADDRESS.LIST", "BASICBUYERNAME", "PARTYGSTIN", "PARTYPINCODE", "STATENAME", "COUNTRYOFRESIDENCE", "PLACEOFSUPPLY", "GSTREGISTRATIONTYPE", "CONSIGNEEGSTIN", "CONSIGNEESTATENAME", "CONSIGNEEPINCODE", "CONSIGNEECOUNTRYNAME" };

        /// <summary>Dispatch detail elements of an earlier voucher that a new voucher copies.</summary>
        private static readonly HashSet<string> detailElementNames = new(StringComparer.OrdinalIgnoreCase) { "BASICSHIPPEDBY", "BASICFINALDESTINATION", "BASICDUEDATEOFPYMT", "BASICORDERREF", "BASICSHIPVESSELNO", "BILLOFLADINGNO" };

        private static readonly Dictionary<string, (DateTime, List<Adjustment2>)> cachedEntries = new(StringComparer.OrdinalIgnoreCase);

        private static string CurrentKey;
        private static HashSet<string> SeenKeys;
        private static List<XmlElement> PendingElements;

        /// <summary>Text made safe for the import XML.</summary>
        internal static string CleanText(string value) => System.Security.SecurityElement.Escape(value ?? "");
        internal static string CleanLabel(string value) => CleanText(value);
        internal static string CleanKey(string value) => CleanText(value);
        internal static string CleanSegment(string value) => CleanText(value);
        internal static string CleanTitle(string value) => CleanText(value);
        internal static string CleanName(string value) => CleanText(value);
        internal static string CleanCode(string value) => CleanText(value);
        internal static string CleanValue(string value) => CleanText(value);

        internal static string FormatAmount(double value) => Math.Round(value, 4).ToString("0.00##", CultureInfo.InvariantCulture);

        internal static bool TextEquals(string left, string right) => string.Equals((left ?? "").Trim(), (right ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        internal static double ParseNumber(string text) => CacheStore.ParseNumber(text);

        internal static DateTime? ParseDate(string text)
        {
            string[] formats = { "yyyyMMdd", "d-MMM-yyyy", "d-MMM-yy", "dd-MM-yyyy", "yyyy-MM-dd", "dd/MM/yyyy" };
            return DateTime.TryParseExact((text ?? "").Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? date : null;
        }

        internal static bool IsReservedName(string word) => StopWords.Contains(word) || UnitNames.Contains(word);

        internal static bool IsNonIntegral(double value) => Math.Abs(value - Math.Round(value)) > 0.001;

        internal static string TrimmedText(string value) => (value ?? "").Trim();

        internal static bool HasVisibleText(string value) => FilterVisibleText(value).Length > 0;

        internal static string FilterVisibleText(string value) => new string((value ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();

        internal static string ComposeFullName(InvoiceRecord record) => (record.FirstName + " " + record.LastName).Trim();

        /// <summary>A filter that selects one stored voucher by type, number and date.</summary>
        internal static string BuildRecordLabel(InvoiceRecord record) =>
            "$VoucherTypeName = \"" + record.LastName.Replace("\"", "") + "\" AND $VoucherNumber = \"" + record.Salutation.Replace("\"", "") + "\" AND $Date = $$Date:\"" + record.Timestamp.ToString("d-MMM-yyyy", CultureInfo.InvariantCulture) + "\"";

        private static string ReadColumnText(int ordinal, ref ReaderHolder reader) =>
            reader.Reader.IsDBNull(ordinal) ? "" : Convert.ToString(reader.Reader.GetValue(ordinal), CultureInfo.InvariantCulture).Trim();

        /// <summary>Takes the first tag element out of the held text and returns its content.</summary>
        private static string ExtractBetween(string tag, ref TextHolder holder)
        {
            Match match = Regex.Match(holder.Text ?? "", "<" + Regex.Escape(tag) + @"(?:\s[^>]*)?>(.*?)</" + Regex.Escape(tag) + ">", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (!match.Success) return "";
            holder.Text = holder.Text.Remove(match.Index, match.Length);
            return match.Groups[1].Value.Trim();
        }

        /// <summary>One rate row of an item's tax details.</summary>
        private static string BuildSummaryLine(string head, string valuation, double rate) =>
            "<RATEDETAILS.LIST><GSTRATEDUTYHEAD>" + CleanText(head) + "</GSTRATEDUTYHEAD><GSTRATEVALUATIONTYPE>" + CleanText(valuation) + "</GSTRATEVALUATIONTYPE><GSTRATE>"
            + rate.ToString("0.####", CultureInfo.InvariantCulture) + "</GSTRATE></RATEDETAILS.LIST>";

        private static bool HasFlagValue(XmlElement element, string tag) => CacheStore.HasXmlFlag(element, tag);

        private static DateTime ReadDateAttribute(XmlElement element, string tag) => ParseDate(element[tag]?.InnerText ?? element.GetAttribute(tag)) ?? default;

        private static void SetChildElementText(string name, string value, ref ElementHolder holder)
        {
            XmlElement child = holder.Element[name];
            if (child == null)
            {
                child = holder.Element.OwnerDocument.CreateElement(name);
                holder.Element.AppendChild(child);
            }
            child.InnerText = value ?? "";
        }

        /// <summary>Adds the text to the draft's comment after what is there.</summary>
        private static string BuildPath(string text, ref ReportDraft draft) =>
            (string.IsNullOrEmpty(draft.Source.Comment) ? Resources.Messages.s() : draft.Source.Comment + Resources.Messages.t()) + text;

        private static bool RecordExists(string company, string party) => QueryPageRecords(company, party, null, true, 1).Count > 0;

        /// <summary>The godown named in an item's master, or null.</summary>
        private static string GetSourceText(string company, string code)
        {
            string section = ExtractField(company, code);
            string godown = section == null ? "" : CacheStore.DecodeEntities(CacheStore.ExtractTagContent(section, "GODOWNNAME")).Trim();
            return godown.Length > 0 ? godown : null;
        }

        /// <summary>The company's godown names.</summary>
        private static HashSet<string> LoadNameSet(string company)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string response = PageFetcher.GetPage(BuildRequest(company, "Godown", "<NATIVEMETHOD>Name</NATIVEMETHOD>"));
            foreach (Match match in Regex.Matches(response ?? "", @"<GODOWN\b[^>]*\bNAME=""([^""]*)""", RegexOptions.IgnoreCase))
            {
                string name = CacheStore.DecodeEntities(match.Groups[1].Value).Trim();
                if (name.Length > 0) names.Add(name);
            }
            return names;
        }

        /// <summary>The decimal places of a unit, or null when the unit is not found.</summary>
        private static int? FindRecordId(string company, string unit)
        {
            if (string.IsNullOrWhiteSpace(unit) || unit.Contains('"')) return null;
            string response = PageFetcher.GetPage(BuildRequest(company, "Unit", "<FILTERS>UnitName</FILTERS><SYSTEM TYPE=\"Formulae\" NAME=\"UnitName\">$Name = \"" + CleanText(unit) + "\"</SYSTEM><NATIVEMETHOD>DecimalPlaces</NATIVEMETHOD>"));
            string places = CacheStore.ExtractTagContent(response ?? "", "DECIMALPLACES").Trim();
            return int.TryParse(places, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;
        }

        /// <summary>Reads the record's Source: party, item lines ("AL"), tax rows ("tx"), adjustments and totals.</summary>
        private static InvoiceHeader ParseListing(BillSyncService.VoucherRecord record)
        {
            var source = record.Source;
            string Text(JsonNode node) => node == null ? "" : (node is JsonValue value && value.TryGetValue(out string text) ? text : node.ToJsonString().Trim('"')).Trim();
            double Number(JsonNode node) => node is JsonValue value && value.TryGetValue(out double number) ? number : ParseNumber(Text(node));
            double? Optional(JsonNode node) => node == null ? null : Number(node);
            var header = new InvoiceHeader
            {
                Number = Text(source?["party"]),
                Title = Text(source?["billNo"]),
                Address = Text(source?["billDate"]),
                Country = Text(source?["closedDate"]),
                PostalCode = Text(source?["ewayBillNo"]),
                City = Text(source?["narration"]),
                Region = Text(source?["transporter"]),
                Email = Text(source?["vehicleNo"]),
                Phone = Text(source?["transportDate"]),
                Currency = Text(source?["partyPan"]),
                Remarks = Text(source?["taxCategory"]),
                Reference = Text(source?["taxLedger"]),
                Terms = Text(source?["roundOffLedger"]),
                BalanceDue = Number(source?["total"]),
                PaidAmount = Number(source?["roundOff"]),
                Subtotal = Number(source?["cgst"]),
                TaxAmount = Number(source?["igst"]),
                ShippingCost = Number(source?["sgst"]),
                GrandTotal = Number(source?["cess"]),
                IsPaid = Number(source?["noPan"]) != 0,
                IsDraft = Number(source?["settle"]) != 0,
            };
            if (source?["partyDetails"] is JsonObject party)
            {
                header.Header = new PartyInfo { Name = Text(party["gstin"]), Street = Text(party["address"]), City = Text(party["city"]), Province = Text(party["state"]), Zip = Text(party["pincode"]), IsActive = Number(party["active"]) != 0 };
                header.Header.Name = header.Header.Name.Length > 0 ? header.Header.Name : Text(party["name"]);
            }
            foreach (JsonNode line in source?["AL"] as JsonArray ?? new JsonArray())
            {
                if (line == null) continue;
                var item = new InvoiceItem
                {
                    Code = Text(line["item"]),
                    Description = Text(line["description"]),
                    Unit = Text(line["unit"]),
                    Reference = Text(line["godown"]),
                    Status = Text(line["ledger"]),
                    Note = Text(line["note"]),
                    Amount = Number(line["qty"]),
                    Rate = Number(line["rate"]),
                    Total = Number(line["amt"]),
                    Discount = Optional(line["gstRate"]),
                };
                if (line["newItem"] is JsonObject created)
                {
                    item.Summary = new LineSummary { Title = Text(created["name"]), Subtitle = Text(created["template"]), Kind = Text(created["unit"]), Label = Text(created["altUnit"]), Value = Number(created["conversion"]), Limit = Optional(created["gstRate"]), Footer = Text(created["hsn"]) };
                }
                header.Lines.Add(item);
            }
            foreach (JsonNode row in source?["tx"] as JsonArray ?? new JsonArray())
            {
                if (row != null) header.Rates.Add((Text(row["u"]), Number(row["amt"])));
            }
            foreach (JsonNode row in source?["adj"] as JsonArray ?? new JsonArray())
            {
                if (row != null) header.Adjustments.Add((Text(row["u"]), Number(row["amt"]), Optional(row["rate"])));
            }
            foreach (JsonNode row in source?["rates"] as JsonArray ?? new JsonArray())
            {
                if (row != null) header.Memos.Add(new NoteEntry { Name = Text(row["head"]), Weight = Optional(row["rate"]), Details = Text(row["ledger"]) });
            }
            return header;
        }

        /// <summary>The delegates ReportBuilder2 hands to LINQ, one per projection or test.</summary>
        private sealed class Predicates
        {
            public static readonly Predicates Shared = new();
            public static Func<ChargeLine, double> LineBalanceSelector;
            public static Func<ChargeLine, double> LineCreditSelector;

            private static bool Named(XmlElement element, string name) => string.Equals(element.Name, name, StringComparison.OrdinalIgnoreCase);

            internal bool IsNull(string value) => value == null;
            internal bool IsNotNull(string value) => value != null;
            internal bool IsNotBlank(string value) => !string.IsNullOrWhiteSpace(value);
            internal bool IsNotBlankText(string value) => !string.IsNullOrWhiteSpace(value);
            internal bool IsNonEmptyText(string value) => !string.IsNullOrEmpty(value);
            internal bool IsTextFilled(string value) => !string.IsNullOrWhiteSpace(value);
            internal bool HasLength(string value) => !string.IsNullOrEmpty(value);
            internal bool IsEightChar(string value) => value != null && value.Length == 8;
            internal bool IsTextClean(string value) => !string.IsNullOrWhiteSpace(value) && !value.Contains('"');
            internal bool IsSafeQuotedText(string value) => IsTextClean(value);
            internal bool MatchesPattern(string value) => ReportBuilder2.MatchesPattern(value);
            internal bool IsPositive(double value) => value > 0d;
            internal string TextPassThrough(string value) => value;
            internal string TextIdentity(string value) => value;
            internal string WrapAsQuotedValue(string value) => "<NAME>" + CleanText(value) + "</NAME>";
            internal string WrapAsSearchTerm(string value) => "$Name = \"" + value + "\"";
            internal string WrapTrimmed(string value) => "$Name = \"" + value.Trim() + "\"";
            internal string IndexedLabelText(string value, int index) => Resources.Messages.zf() + index.ToString(CultureInfo.InvariantCulture);
            internal string ExtractFirstGroup(string line) => Regex.Match(line ?? "", ">([^<]*)<").Groups[1].Value.Trim();
            internal bool MatchHasContent(Match match) => match.Groups[1].Value.Trim().Length > 0;
            internal string MatchText(Match match) => match.Groups[1].Value.Trim();

            internal bool LineIsNonZero(ChargeLine line) => Math.Abs(line.ItemWeight) > 0.005;
            internal bool LineHasNoLimit(ChargeLine line) => !line.ItemDiscount.HasValue;
            internal bool LineHasPositiveLimit(ChargeLine line) => line.ItemDiscount > 0d;
            internal double LineLimit(ChargeLine line) => line.ItemDiscount ?? 0d;
            internal double LinePercentOfLimit(ChargeLine line) => line.ItemWeight * (line.ItemDiscount ?? 0d) / 100d;
            internal double LineRawValue(ChargeLine line) => line.ItemWeight;
            internal double LineRawAmount(ChargeLine line) => line.ItemWeight;
            internal double LineDisplayAmount(ChargeLine line) => line.ItemWeight;
            internal double LineBaseValue(ChargeLine line) => line.ItemWeight;
            internal double LineAmountBase(ChargeLine line) => line.ItemWeight;
            internal double LineAmount(ChargeLine line) => line.ItemWeight;
            internal double LineValue(ChargeLine line) => line.ItemWeight;
            internal double LineTotal(ChargeLine line) => line.ItemWeight;
            internal double LineSubtotal(ChargeLine line) => line.ItemWeight;
            internal string LineIdentifier(ChargeLine line) => line.Brand;
            internal string LineCode(ChargeLine line) => line.Brand;
            internal string LineName(ChargeLine line) => line.Color;
            internal string LineTitle(ChargeLine line) => line.Color;
            internal bool LineHasText(ChargeLine line) => line.Sku != null;
            internal bool LineHasNoText(ChargeLine line) => line.Sku == null;

            internal bool ItemIsLocked(Adjustment item) => item.IsPercent;
            internal bool ItemIsNotLocked(Adjustment item) => !item.IsPercent;
            internal bool ItemMatchesIndexedFilter((Adjustment Item, int Index) pair) => !pair.Item.IsPercent;
            internal bool ItemHasValue(Adjustment item) => !item.IsPercent;
            internal string ItemCode(Adjustment item) => item.Code;
            internal double ItemValue(Adjustment item) => item.Amount;
            internal double ItemTotal(Adjustment item) => item.Amount;
            internal double ItemSubtotal(Adjustment item) => item.Amount;

            internal string ItemMatchesIndexedFilter((string Code, double Value) rate) => rate.Code;
            internal string ItemMatchesIndexedFilter((string Name, double Amount, double? Discount) adjustment) => adjustment.Name;
            internal bool PairIsPositiveValue((string Code, double Value) rate) => rate.Value > 0d;
            internal bool PairHasPositiveValue((string Code, double Value) rate) => rate.Value > 0d;
            internal string PairIsPositiveValue((string Name, double Amount, double? Discount) adjustment) => adjustment.Amount > 0d ? adjustment.Name : null;
            internal string PairHasPositiveValue((string Name, double Amount, double? Discount) adjustment) => adjustment.Amount > 0d ? adjustment.Name : null;
            internal string PairLabel((string Code, double Value) pair) => pair.Code;
            internal string PairKey((string Code, double Value) pair) => pair.Code;
            internal string PairDisplayName((string Code, double Value) pair) => pair.Code;
            internal double PairValue((string Code, double Value) pair) => pair.Value;
            internal double PairAmount((string Code, double Value) pair) => pair.Value;
            internal double PairSubtotal((string Code, double Value) pair) => pair.Value;
            internal double PairRate((string Name, double Value) pair) => pair.Value;
            internal double PairNegatedValue((string Code, double Value) pair) => -pair.Value;
            internal double PairMagnitude((string Code, double Value) pair) => Math.Abs(pair.Value);

            internal int GroupSize<T>(IGrouping<string, T> group) => group.Count();
            internal (string, double) GroupSize(IGrouping<string, (string, double)> group) => (group.Key, group.Sum(pair => pair.Item2));
            internal string GroupKey<T>(IGrouping<string, T> group) => group.Key;
            internal double GroupAmount(Allocation allocation) => allocation.Share;
            internal double GroupBalance(Allocation allocation) => Math.Round(allocation.Share * allocation.Ratio / 100d, 2);
            internal double GroupValue(Allocation allocation) => Math.Round(allocation.Share * allocation.Ratio / 100d, 2);

            internal bool IsRecordPresent(InvoiceRecord record) => record != null;
            internal bool IsRecordNotNull(InvoiceRecord record) => record != null;
            internal InvoiceRecord FirstRecordOfGroup(IGrouping<string, InvoiceRecord> group) => group.First();
            internal bool IsRecordInSet(InvoiceRecord record) => SeenKeys.Contains(BuildCacheKey(record));
            internal bool HasNoEmptyFields(InvoiceRecord record) => record.LastName.Length > 0 && record.Salutation.Length > 0;
            internal string RecordWrapped(InvoiceRecord record) => "(" + BuildRecordLabel(record) + ")";
            internal DateTime? RecordStamp(InvoiceRecord record) => record.Timestamp;
            internal DateTime? RecordTimestamp(InvoiceRecord record) => record.Timestamp;
            internal string RecordText(Reporting2.ListingScraper.Listing listing) => listing.Reference();

            internal string SourceCitation(InvoiceItem line) => line.Status + "=" + (line.Total > 0 ? line.Total : Math.Round(line.Amount * line.Rate, 2)).ToString("0.00", CultureInfo.InvariantCulture);
            internal bool HasUnnamedSourceRef(InvoiceItem line) => line.Code.Length == 0 && line.Summary != null;
            internal DateTime ParseDateOrMax(Transaction transaction) => ParseDate(transaction.Date) ?? DateTime.MaxValue;
            internal string XText(Transaction transaction) => transaction.GetBillName() ?? "";

            internal bool FieldIsPresent(ChargeCode field) => field != null;
            internal bool IsFieldLabelled(ChargeCode field) => !string.IsNullOrWhiteSpace(field.Detail);
            internal bool IsFieldUnlinked(ChargeCode field) => field.Rate <= 0d;
            internal bool IsFieldMatch(ChargeCode field) => field.Name == Resources.Messages.lV();
            internal bool IsFieldMatchingPattern(ChargeCode field) => ReportBuilder2.MatchesPattern(field.Code);
            internal string FieldRawValue(ChargeCode field) => field.Code;
            internal string FieldRawText(ChargeCode field) => field.Code;
            internal string FieldText(ChargeCode field) => field.Code;
            internal string FieldValue(ChargeCode field) => field.Code;
            internal string FieldDisplayText(ChargeCode field) => field.Code + " (" + field.Rate.ToString("0.##", CultureInfo.InvariantCulture) + ")";

            internal bool IsEntryUnhidden(Adjustment2 entry) => entry.IsCurrent;
            internal string EntryText(Adjustment2 entry) => entry.Source;
            internal string EntryTitle(Adjustment2 entry) => entry.Source;
            internal bool IsReferenceResolved(TaxRate reference) => reference != null;
            internal string ReferenceText(TaxRate reference) => reference.Keys.FirstOrDefault();
            internal DateTime EventDate(ActivePeriod window) => window.Start;
            internal string ElementMappedValue(XmlElement element) => element.InnerText.Trim();
            internal bool HasIdentifierAttribute(XmlElement element) => element.HasAttribute("REMOTEID");

            internal bool IsCreditElement(XmlElement element) => Named(element, "EWAYBILLDETAILS.LIST");
            internal bool IsFirstNameElement(XmlElement element) => Named(element, "TRANSPORTDETAILS.LIST");
            internal bool IsCopyrightElement(XmlElement element) => Named(element, "ALLINVENTORYENTRIES.LIST");
            internal bool IsLicenseElement(XmlElement element) => Named(element, "BATCHALLOCATIONS.LIST");
            internal bool IsRightsElement(XmlElement element) => Named(element, "ACCOUNTINGALLOCATIONS.LIST");
            internal bool IsOwnerElement(XmlElement element) => Named(element, "TAXCLASSIFICATIONDETAILS.LIST");
            internal bool IsAudienceElement(XmlElement element) => Named(element, "LEDGERENTRIES.LIST");
            internal bool IsRoleElement(XmlElement element) => Named(element, "ALLLEDGERENTRIES.LIST");
            internal bool IsLocaleElement(XmlElement element) => element["ISPARTYLEDGER"] != null;
            internal bool IsClassificationElement(XmlElement element) => Named(element, "TAXOBJECTALLOCATIONS.LIST");
            internal bool IsStatusElement(XmlElement element) => Named(element, "RATEDETAILS.LIST");
            internal bool IsGenreElement(XmlElement element) => Named(element, "BILLALLOCATIONS.LIST");
            internal bool IsFormatElement(XmlElement element) => Named(element, "TAXCLASSIFICATIONDETAILS.LIST");
            internal bool IsSubtitleElement(XmlElement element) => Named(element, "LEDGERGSTREGDETAILS.LIST");
            internal bool IsIdentifierElement(XmlElement element) => Named(element, "ALLLEDGERENTRIES.LIST");
            internal bool IsTypeElement(XmlElement element) => Named(element, "BILLALLOCATIONS.LIST");
            internal bool IsLabelElement(XmlElement element) => Named(element, "ALLLEDGERENTRIES.LIST");
            internal bool IsCategoryElement(XmlElement element) => Named(element, "TAXOBJECTALLOCATIONS.LIST");
            internal bool IsTagElement(XmlElement element) => Named(element, "SUBCATEGORYALLOCATION.LIST");
            internal bool IsDescriptionElement(XmlElement element) => Named(element, "TDSCATEGORYDETAILS.LIST");
            internal bool IsHeadingElement(XmlElement element) => Named(element, "TCSCATEGORYDETAILS.LIST");
            internal bool IsNoteTypeElement(XmlElement element) => Named(element, "TCSNATUREOFGOODS.LIST");
            internal bool IsKindElement(XmlElement element) => Named(element, "TCSRATEDETAILS.LIST");
            internal bool IsFlagElement(XmlElement element) => Named(element, "EXCLUDEDLEDGERS.LIST");
        }
    }

    /// <summary>Why a tax could not be spread over the lines; BillResult.Items carries it to the screen.</summary>
    public sealed class AllocationError
    {
        public string Group { get; set; } = "";
        public double Score { get; set; }
        public List<string> Tags { get; set; } = new();
    }
}
