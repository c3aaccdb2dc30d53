/*
 * Turns a point-of-sale bill whose tax rows were not matched directly into a voucher: each tax
 * line is resolved to a known ledger, the voucher's source JSON is rewritten with those ledgers,
 * and the result goes through BuildInvoice. The other helpers look up ledger aliases in the local
 * SQLite store and query the accounting system over XML for stock item tax rates. They also decide
 * by subset search which adjustments a bill total already includes, split an adjustment across
 * lines, and spread an amount over earlier postings in date order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Reporting2;
using WebHost;

namespace Reconciliation
{
    public static partial class ReportBuilder2
    {
        /// <summary>
        /// The match is case-sensitive, so "SGST" and "CGST" count only in upper case, while
        /// "sgst@", "cgst@" and "cess" count only in lower case; a null name is tested as an empty
        /// string and never matches.
        /// </summary>
        private static bool MatchesPattern(string ae) => Regex.IsMatch(ae ?? "", @"(?:\bSGST\b|\bCGST\b|sgst@|cgst@|X\s*Y\s*Z\s*L\s*S\s*G\s*S\s*T|X\s*Y\s*Z\s*L\s*C\s*G\s*S\s*T|\bcess\b)");
        public static string FormatPair(string ae, string af) => $"safe({CleanText(ae)}, {CleanText(af)})";
        /// <summary>
        /// Ok is true only when the alias maps to exactly one name. With several rows the first
        /// name is still returned but Ok is false, so callers that check Ok ignore ambiguous
        /// aliases. A failed query is logged and reported as (null, false).
        /// </summary>
        private static (string? Name, bool Ok) QueryFirstValue(string ae)
        {
            try
            {
                using var z = SqliteStore.OpenConnection(); using var aa = z.CreateCommand();
                aa.CommandText = "SELECT Core_Name FROM tbl_Master_Alias WHERE Core_Alias=@a";
                aa.Parameters.AddWithValue("@a", ae);
                using var r = aa.ExecuteReader(); var rows = new List<string>(); while (r.Read()) rows.Add(r.GetString(0));
                return (rows.FirstOrDefault(), rows.Count == 1);
            }
            catch (Exception nie) { PageFetcher.LogError("Excel POS tax alias lookup failed", nie); return (null, false); }
        }
        private static BillSyncService.BillResult BuildNutritionRequest(BillSyncService.VoucherRecord ae, InvoiceHeader af, string ag, HashSet<string> ah, BillSyncService.BillResult ai, out InvoiceDocument aj)
        {
            // The fallback ledger is the alias result when it is unambiguous; otherwise it is the
            // single ledger in the listed groups. Both are re-read through FindFirstKey so the
            // spelling stored in the known-code set is used. If neither applies, the fallback
            // stays null.
            CodeResolver ak = new CodeResolver() { Codes = ah }; aj = null;
            var (dO, ay) = QueryFirstValue(ag);
            string? al = ay ? FindFirstKey(ak.Codes, dO!) : null;
            var an = LedgerStore.LoadNamesInGroups(ag, new[] { "TQUASH;TEA;TAX;THAQUAH" }) ?? new List<string>();
            ak.Fallback = al ?? (an.Count == 1 ? FindFirstKey(ak.Codes, an[0]) : null);

            var ao = af.Lines.Select(ak.ResolveCode).ToList();
            // If even one line has no ledger, the whole bill is rejected instead of posting it
            // with some tax rows missing.
            if (ao.Any(Predicates.Shared.IsNull)) { ai.ErrorNote = "Excel POS GST fallback: no safe exact tax/CESS ledger match found"; ai.Remarks = FindFirstKey(ak.Codes, dO) ?? ""; return BillSyncService.MarkRejected(ai, "Exc-GST-NoMst"); }
            var ap = ae.Source?.DeepClone() as System.Text.Json.Nodes.JsonObject ?? new();
            var aq = new System.Text.Json.Nodes.JsonArray();
            for (int av = 0; av < af.Lines.Count; av++)
            {
                var aw = af.Lines[av];
                // A positive Total is used as given. Otherwise the amount is rebuilt from Amount
                // times Rate, for example 1000 × 0.09 = 90.00.
                var ax = new System.Text.Json.Nodes.JsonObject { ["u"] = ao[av], ["amt"] = aw.Total > 0 ? aw.Total : Math.Round(aw.Amount * aw.Rate, 2) };
                if (aw.Discount.HasValue) ax["rate"] = aw.Discount.Value;
                aq.Add(ax);
            }
            // The rebuilt "tx" array replaces the source's tax rows, and "AL" is dropped, so
            // BuildInvoice only sees the resolved ledgers.
            ap.Remove("AL"); ap["tx"] = aq;
            var ar = string.Join(" | ", af.Lines.Select(Predicates.Shared.SourceCitation));
            var @as = ((ae.Status ?? "").Trim() + (" | " + ar)).Trim();
            // The status with the source citations appended is cut to 500 characters. All other
            // fields are copied unchanged from the incoming record.
            var br = new BillSyncService.VoucherRecord() { VoucherNumber = ae.VoucherNumber, PartyName = ae.PartyName, VoucherType = ae.VoucherType, ReferenceText = ae.ReferenceText, Narration = ae.Narration, DueDateText = ae.DueDateText, LedgerName = ae.LedgerName, BillName = ae.BillName, Status = @as.Length > 500 ? @as[..500] : @as, Amount = ae.Amount, IsFlagged = ae.IsFlagged, Allocations = ae.Allocations, Source = ap };
            var at = BuildInvoice(br, out aj);
            if (at.FailureReason == null) at.Comment = (string.IsNullOrEmpty(at.Comment) ? "" : at.Comment + " | ") + "Excel POS GST fallback: resolved tax ledger master: " + string.Join(", ", ao.Distinct(StringComparer.OrdinalIgnoreCase));
            return at;
        }
        /// <summary>
        /// Returns the set's stored element rather than the option text, so the result carries the
        /// set's own spelling. Blank options are skipped, and whether the match ignores case
        /// depends on the set's comparer.
        /// </summary>
        private static string? FindFirstKey(HashSet<string> ae, params string[] options) { foreach (var ah in options) if (!string.IsNullOrWhiteSpace(ah) && ae.TryGetValue(ah.Trim(), out var ai)) return ai; return null; }
        private static HashSet<string> LoadIgnoreCaseSet(string ae) => new(LedgerStore.LoadSecondaryNames(ae) ?? new(), StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Example: "Taxes!" becomes "taxes" and then "taxe". Words of two characters or fewer keep
        /// a trailing "s".
        /// </summary>
        internal static string Singularize(string ae) { string af = Regex.Replace((ae ?? "").ToLowerInvariant(), "[^a-z0-9]+", ""); return af.Length > 2 && af.EndsWith("s") ? af[..^1] : af; }
        internal static bool AreRelatedWords(string ae, string af) { string ag = Singularize(ae), ah = Singularize(af); return ag.Length > 0 && ah.Length > 0 && IsReservedName(ag) && IsReservedName(ah) && (StopWords.Contains(ag) || StopWords.Contains(ah)); }
        internal static bool TrySolveWeights(List<Adjustment> ae, List<ChargeLine> af, double ag)
        {
            // Every adjustment first gets IsPercent = Amount < 0. This default is kept whenever
            // the method returns false.
            foreach (var ar in ae) ar.IsPercent = ar.Amount < 0;
            if (ae.Count == 0 || ae.Count > 6 || ag <= .005) return false;
            var ah = af.Where(Predicates.Shared.LineIsNonZero).ToList(); if (ah.Count == 0 || ah.Any(Predicates.Shared.LineHasNoLimit)) return false;
            double ai = ah.Sum(Predicates.Shared.LineRawValue), aj = ah.Sum(Predicates.Shared.LinePercentOfLimit);
            if (ai <= 0 || aj <= .005) return false;
            int ak = 0, al = 0;
            // Tries all 2^n subsets of adjustments, at most 64 because of the six-adjustment cap.
            // For each subset it predicts the total as aj × (1 + subset sum / ai) and counts the
            // subsets that land within 1.0 of ag. Example: ai = 1000, aj = 180, adjustments [100,
            // -50], ag = 198; only {100} gives 198, since the others give 180, 171 and 189.
            for (int an = 0; an < 1 << ae.Count; an++) { double ao = 0; for (int ap = 0; ap < ae.Count; ap++) if ((an & 1 << ap) != 0) ao += ae[ap].Amount; if (Math.Abs(aj * (1.0 + ao / ai) - ag) <= 1.0) { ++ak; al = an; } }
            // Only a unique fit is accepted. Adjustments inside the winning subset get IsPercent
            // false and all the others get true.
            if (ak != 1) return false; for (int aq = 0; aq < ae.Count; aq++) ae[aq].IsPercent = (al & 1 << aq) == 0; return true;
        }
        /// <summary>
        /// Only two cases are listed: a non-percent adjustment whose code has no matching rate,
        /// shown with →, and a percent adjustment whose code does match, shown with ⇆. All others
        /// are left out. A null lookup gives an empty string.
        /// </summary>
        internal static string DescribeAdjustments(string ae, List<Adjustment> af) { var ag = FindMatchingKeys(ae, af.Select(v => v.Code)); if (ag == null) return ""; var ah = new List<string>(); foreach (var aj in af) { bool ak = !aj.IsPercent, al = ag.Contains(aj.Code); string am = Math.Abs(aj.Amount).ToString("0.##", NumberCulture); if (ak && !al) ah.Add($"{aj.Code}→{am}"); else if (!ak & al) ah.Add($"{aj.Code}⇆{am}"); } return string.Join(", ", ah); }
        /// <summary>
        /// Only codes that parse as invariant-culture numbers are sent. If none do, the method
        /// returns null without making a request.
        /// </summary>
        private static HashSet<string>? FindMatchingKeys(string ae, IEnumerable<string> af) { var ag = af.Where(v => !string.IsNullOrWhiteSpace(v) && float.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); if (ag.Count == 0) return null; string ah = string.Join("', '", ag.Select(v => v.Trim())); string ai = BuildRequest(ae, "/ENVELOPE", "<!--List HSN GST Rate-->" + "<TYPE>DATA</TYPE><ID></ID><SUBID></SUBID><FILTERS>gst_rate_unique</FILTERS><ACTION>Export</ACTION><DESC></DESC>" + "<FETCHLIST><FETCH>Name</FETCH>" + ColumnFormatter.C(ah) + "</FETCHLIST>" + "<TABLE COLLECTION=\"List of Stock Items Custom\" OBJECTTYPE=\"StockItem\"><COMPUTE>gst_rate_unique : $$String:@@gst_rate</COMPUTE><FILTER>gst_rate_unique</FILTER><FILTER>not_cgst</FILTER><FILTER>not_sgst</FILTER><FILTER>not_igst</FILTER></TABLE>" + "<!--Formula to find unique values-->" + "<SYSTEM TYPE=\"Formulae\" NAME=\"not_cgst\">Not $$InString:$PersonalIncomeProfessionalLoanSalaryCGST:$Name</SYSTEM><SYSTEM TYPE=\"Formulae\" NAME=\"not_sgst\">Not $$InString:$PersonalIncomeProfessionalLoanSalarySGST:$Name</SYSTEM><SYSTEM TYPE=\"Formulae\" NAME=\"not_igst\">Not $$InString:$PersonalIncomeProfessionalLoanSalaryIGST:$Name</SYSTEM>");
            // Keeps only collection elements whose FILTER text is "No", ignoring case. An empty
            // response or a failed request gives null, so callers cannot tell either one from "no
            // numeric codes".
            try { var gat = ColumnFormatter.A(ColumnFormatter.b(PageFetcher.GetPage(ai)), "//COLLECTION[contains(@NAME,'List of Stock Items')]").ToList(); if (gat.Count == 0) return null; var iat = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (XmlElement kat in gat) { if (!string.Equals(ColumnFormatter.c(ColumnFormatter.A(kat, "FILTER") ?? "").Trim(), "No", StringComparison.OrdinalIgnoreCase)) continue; iat.Add(ColumnFormatter.A(kat)); } return iat; }
            catch (Exception ex) { PageFetcher.LogError("Excel POS GST rate lookup failed", ex); return null; }
        }

        internal static HashSet<string>? LoadKeywordSet(string ae)
        {
            string af = BuildRequest(ae, "/ENVELOPE", "<!--List Stock Items-->" + "<TYPE>DATA</TYPE><ID></ID><SUBID></SUBID><FILTERS></FILTERS><ACTION>Export</ACTION><DESC></DESC>" + "<FETCHLIST><FETCH>Name</FETCH><FETCH>GST_Rate</FETCH></FETCHLIST>" + "<COLLECTION NAME=\"List of Stock Items\" TYPE=\"StockItem\"></COLLECTION>");
            // Unlike FindMatchingKeys, an empty collection here gives an empty set; null means
            // only that the request or parsing failed.
            try { var aj = ColumnFormatter.b(PageFetcher.GetPage(af)); var al = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (XmlElement an in ColumnFormatter.A(aj, "//COLLECTION[contains(@NAME,'List of Stock Items')]")) { if (!string.Equals(ColumnFormatter.c(ColumnFormatter.A(an, "FILTER") ?? "").Trim(), "No", StringComparison.OrdinalIgnoreCase)) continue; al.Add(ColumnFormatter.A(an)); } return al; }
            catch (Exception ex) { PageFetcher.LogError("Excel POS GST rate lookup failed", ex); return null; }
        }
        internal static List<(string Ledger, double Amount)> AllocateAmounts(IEnumerable<Transaction> postings, string name, DateTime cutoff, double amount, int decimals)
        {
            var eligibility = new PostingEligibility() { Name = name, Cutoff = cutoff };
            var allocations = new List<(string, double)>(); double remaining = amount;
            // A null source counts as empty. Eligibility is decided by PostingEligibility with the
            // given name and cutoff.
            var ordered = (postings ?? Enumerable.Empty<Transaction>()).Where(eligibility.IsEligible).OrderBy(Predicates.Shared.ParseDateOrMax).ThenBy(Predicates.Shared.XText, StringComparer.OrdinalIgnoreCase);
            // Greedy fill: each posting takes the smaller of its absolute value and what remains,
            // rounded to the given decimals. The loop stops once 0.004 or less remains. Example: 150 over
            // postings of 100 and 80 gives 100 and 50. If the postings fall short, the rest stays
            // unallocated.
            foreach (var posting in ordered) { if (remaining <= .004) break; var share = DecimalSettings.RoundAmount(Math.Min(Math.Abs(posting.GetAmount()), remaining), decimals); allocations.Add((posting.GetBillName().Trim(), share)); remaining = DecimalSettings.RoundAmount(remaining - share, decimals); }
            return allocations;
        }
        private static List<(string Ledger, double Amount)> SumGroupedTotals(List<ChargeLine> ae, List<Adjustment> af)
        { var ag = new GroupTotaler() { Rate = ae.Sum(Predicates.Shared.LineBaseValue), Base = af.Where(v => v.IsPercent).Sum(v => v.Amount) }; return ae.GroupBy(Predicates.Shared.LineIdentifier, StringComparer.OrdinalIgnoreCase).Select(ag.SumGroup).ToList(); }
        private static double[] DistributeAmounts(Adjustment ae, List<ChargeLine> af, int ag)
        {
            // The "Dis" test already covers any label containing "Discount". A null label throws
            // here.
            var ah = new AmountSelector() { UseAlternate = ae.Label.IndexOf("Dis", StringComparison.OrdinalIgnoreCase) >= 0 || ae.Label.IndexOf("Discount", StringComparison.OrdinalIgnoreCase) >= 0 };
            var ai = af.Select(ah.SelectAmount).ToArray();
            double aj = ai.Sum(); var ak = new double[af.Count]; double al = 0;
            // The last line takes whatever is left, so the shares always add up to the adjustment
            // exactly. Example: 10 over equal weights at 2 decimals gives 3.33, 3.33 and 3.34. If
            // the weights sum to 0, the last line takes the whole amount.
            for (int am = 0; am < af.Count; am++) { ak[am] = am == af.Count - 1 ? DecimalSettings.RoundAmount(ae.Amount - al, ag) : DecimalSettings.RoundAmount(aj > 0 ? ae.Amount * ai[am] / aj : 0, ag); al += ak[am]; }
            return ak;
        }

    }
}
