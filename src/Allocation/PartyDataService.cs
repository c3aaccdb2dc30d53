using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using App.Accounting;
using App.Strings;
using Ledger;
using Microsoft.Data.Sqlite;

namespace Allocation
{
    /// <summary>
    /// Loads ledger voucher lines (with balances) and party outstandings from
    /// Tally via XML requests, persists them, and tracks when each company's
    /// party data was last fetched.
    /// </summary>
    public static class PartyDataService
    {
        public const int TotalSteps  = 4;    // steps of the party download
        private const string FetchedAtKeyPrefix = "PartyDataFetchedAt:";

        // ==========================================================
        // PUBLIC ENTRY POINTS
        // ==========================================================

        /// <summary>Fetch everything for one company and store it. The
        /// optional cancellation token stops a run between sub-steps so
        /// the user can abort a slow fetch without waiting it out.</summary>
        public static bool FetchParty(string? aa, IProgress<ProgressDialog.ProgressReport>? ab = null, System.Threading.CancellationToken ac = default)
            => TryFetchParty(aa, out _, ab, ac);

        public static bool TryFetchParty(string? aa, out string? ab, IProgress<ProgressDialog.ProgressReport>? ac = null, System.Threading.CancellationToken ad = default)
        {
            ab = null;
            if (string.IsNullOrWhiteSpace(aa)) { ab = StringTable.MissingCompanyMessage(); return false; }

            try
            {
                ac?.Report(new ProgressDialog.ProgressReport { Completed = 1, Total = TotalSteps, StatusText = StringTable.FetchStep1Message() });
                ad.ThrowIfCancellationRequested();
                var aliases = MappingLoader.LoadMappings(aa);

                // Report names may be mapped to other names for this company.
                string ResolveAlias(string name)
                {
                    if (!aliases.TryGetValue(name, out string? v)) return name;
                    return v;
                }

                var gst = LoadGstMap(aa);

                ac?.Report(new ProgressDialog.ProgressReport { Completed = 2, Total = TotalSteps, StatusText = StringTable.FetchStep2Message() });
                ad.ThrowIfCancellationRequested();
                var lines = FetchVoucherLines(aa, StringTable.CachedString604(), ResolveAlias(StringTable.CachedString604()), gst);

                ac?.Report(new ProgressDialog.ProgressReport { Completed = 3, Total = TotalSteps, StatusText = StringTable.FetchStep3Message() });
                ad.ThrowIfCancellationRequested();
                lines.AddRange(FetchVoucherLines(aa, StringTable.SecondReportName(), ResolveAlias(StringTable.SecondReportName()), gst));

                ac?.Report(new ProgressDialog.ProgressReport { Completed = 4, Total = TotalSteps, StatusText = StringTable.FetchStep4Message(), DetailText = StringTable.FetchStep4Detail() });
                ad.ThrowIfCancellationRequested();
                var heads = FetchOutstandings(aa, lines, ac, ad);

                ad.ThrowIfCancellationRequested();
                SaveRows(aa, lines, heads);

                MarkFetched(aa);
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ae)
            {
                ServiceGateway.LogError(StringTable.FetchFailedLog(), ae);
                ab = ae.Message;
                return false;
            }
        }

        // ==========================================================
        // SAVE
        // ==========================================================

        private static void SaveRows(string aa, List<LedgerSummary> ab, List<AccountRecord> ac)
        {
            using (SqliteConnection ad = LocalDatabase.OpenConnection())
            using (SqliteTransaction ae = ad.BeginTransaction())
            using (SqliteCommand af = ad.CreateCommand())
            {
                af.Transaction = ae;

                af.CommandText = StringTable.DeleteCompanyRowsSql();
                af.Parameters.AddWithValue(StringTable.DecodedString44(), aa);
                af.ExecuteNonQuery();

                af.CommandText = StringTable.CleanupRowsSql();
                af.ExecuteNonQuery();

                af.CommandText = StringTable.InsertLineSql();
                foreach (LedgerSummary ag in ab)
                {
                    af.Parameters.Clear();
                    af.Parameters.AddWithValue(StringTable.DecodedString44(), aa);
                    af.Parameters.AddWithValue(StringTable.PartyParam(), ag.PartyName ?? StringTable.DecodedString35());
                    af.Parameters.AddWithValue(StringTable.SourceParam(),  ag.Source ?? StringTable.DecodedString35());
                    af.Parameters.AddWithValue(StringTable.StateParam(),  ag.State ?? StringTable.DecodedString35());
                    af.Parameters.AddWithValue(StringTable.DecodedString305(),  ag.Gstin ?? StringTable.DecodedString35());
                    af.Parameters.AddWithValue(StringTable.QuantityParam(),  ag.Quantity);
                    af.Parameters.AddWithValue(StringTable.UnitPriceParam(),       ag.UnitPrice);
                    af.Parameters.AddWithValue(StringTable.DecodedString306(),  ag.Total);
                    af.ExecuteNonQuery();
                }

                af.CommandText = StringTable.InsertOutstandingSql();
                foreach (AccountRecord ah in ac)
                {
                    af.Parameters.Clear();
                    af.Parameters.AddWithValue(StringTable.DecodedString44(), aa);
                    af.Parameters.AddWithValue(StringTable.DecodedString83(),  ah.PartyName ?? StringTable.DecodedString35());
                    af.Parameters.AddWithValue(StringTable.LedgerNameParam(),         ah.LedgerName ?? StringTable.DecodedString35());
                    af.Parameters.AddWithValue(StringTable.DecodedString82(),        ah.GroupName ?? StringTable.DecodedString35());
                    af.Parameters.AddWithValue(StringTable.AmountParam(),       ah.Amount);
                    af.Parameters.AddWithValue(StringTable.DecodedString46(),       ah.Category ?? StringTable.DecodedString35());
                    af.Parameters.AddWithValue(StringTable.NotesParam(),  ah.Notes ?? StringTable.DecodedString35());
                    af.ExecuteNonQuery();
                }

                ae.Commit();
            }
        }

        private static void MarkFetched(string aa)
        {
            try
            {
                LocalDatabase.SaveValue(StringTable.FetchedAtKey() + aa,
                    DateTime.UtcNow.ToString(StringTable.TimestampFormat(), System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ab)
            {
                ServiceGateway.LogError(StringTable.MarkFetchedFailedLog(), ab);
            }
        }

        // ==========================================================
        // PER-COMPANY FRESHNESS
        // ----------------------------------------------------------
        // Data is kept for a TTL and fetched again only when it is
        // missing or older than that.
        // ==========================================================

        /// <summary>Clears the company's fetch timestamp so the next
        /// request fetches again.</summary>
        public static void ResetFetchedAt(string? aa)
        {
            if (string.IsNullOrWhiteSpace(aa)) return;
            try { LocalDatabase.SaveValue(StringTable.FetchedAtKey() + aa, StringTable.DecodedString35()); }
            catch (Exception ab)
            { ServiceGateway.LogError(StringTable.ResetFetchedFailedLog(), ab); }
        }

        /// <summary>When the company's party data was last downloaded
        /// (UTC), or null if unknown.</summary>
        public static DateTime? GetFetchedAt(string? aa)
        {
            if (string.IsNullOrWhiteSpace(aa)) return null;
            try
            {
                string ab = LocalDatabase.ReadValue(StringTable.FetchedAtKey() + aa);
                if (string.IsNullOrWhiteSpace(ab)) return null;
                return DateTime.TryParse(ab, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var ac)
                    ? ac.ToUniversalTime() : null;
            }
            catch (Exception ad)
            {
                ServiceGateway.LogError(StringTable.ReadFetchedFailedLog(), ad);
                return null;
            }
        }

        /// <summary>Fetch now, but only if the company's data is missing
        /// or older than the TTL. True when data is available afterwards.</summary>
        public static bool FetchIfStale(string? aa, TimeSpan ab, IProgress<ProgressDialog.ProgressReport>? ac = null, System.Threading.CancellationToken ad = default)
        {
            if (string.IsNullOrWhiteSpace(aa)) return true;
            var ae = GetFetchedAt(aa);
            if (ae.HasValue && DateTime.UtcNow - ae.Value < ab)
                return true;
            return FetchParty(aa, ac, ad);
        }

        // ==========================================================
        // GSTIN MAP
        // ==========================================================

        /// <summary>
        /// Builds a map of party ledger name → (state, GSTIN) from the
        /// ledger masters.
        /// </summary>
        private static Dictionary<string, (string state, string gstin)> LoadGstMap(string? aa)
        {
            var gst = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);

            string req = ServiceGateway.SendWithDefaultTimeout(StringTable.GstRequestStart()
                         + TextHelper.EncodePlaceholders(aa)
                         + StringTable.GstRequestEnd());

            try
            {
                if (string.IsNullOrWhiteSpace(req) || req.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0) return gst;

                XmlDocument doc = TextHelper.ParseXml(req);
                foreach (XmlElement node in TextHelper.SelectAttributedElements(doc, StringTable.GstLedgerPath()))
                {
                    string name = node.GetAttribute(StringTable.DecodedString258()).Trim();
                    if (name.Length == 0) continue;

                    string gstin = CleanState(TextHelper.GetChildText(node, StringTable.DecodedString272()));
                    string state2 = CleanState(TextHelper.GetChildText(node, StringTable.DecodedString273()));
                    gst[name] = (state2,
                                gstin == StringTable.BlankSentinel() ? StringTable.DecodedString35() : gstin);
                }
            }
            catch (Exception ae)
            {
                ServiceGateway.LogError(StringTable.GstMapFailedLog(), ae);
            }
            return gst;
        }

        // ==========================================================
        // STEP 2 / 3 — VOUCHER LINES
        // ==========================================================

        private static List<LedgerSummary> FetchVoucherLines(
            string aa,
            string ab,
            string? ac,
            Dictionary<string, (string state, string gstin)> gst)
        {
            string rep = ServiceGateway.SendWithDefaultTimeout(
                StringTable.VoucherRequestStart()
                + TextHelper.EncodePlaceholders(aa)
                + StringTable.VoucherRequestMiddle()
                + TextHelper.EncodePlaceholders(ac)
                + StringTable.VoucherRequestEnd());

            // Defensive: if Tally returned an XML error envelope instead of data,
            // detect it and surface the message rather than silently saving 0 rows.
            string? earlyError = TextHelper.ExtractBetween(rep ?? StringTable.DecodedString35(), StringTable.ErrorTag());
            if (earlyError != null)
                throw new Exception(StringTable.TallyErrorPrefix() + ac + StringTable.TallyErrorSeparator() + earlyError.Trim());

            rep = rep ?? StringTable.DecodedString35();

            string[] lines = rep.Split('\n');

            string party = StringTable.DecodedString35();
            string refNo  = StringTable.DecodedString35();
            string bal     = StringTable.DecodedString35();
            string state   = StringTable.DecodedString35();
            string gstin   = StringTable.DecodedString35();

            bool added     = false;

            var out1 = new List<LedgerSummary>();

            foreach (string raw in lines)
            {
                string l = raw.Trim();

                if (l.Contains(StringTable.PartyTag()))
                {
                    party = ExtractTagValue(l);
                    added = false;
                }
                if (l.Contains(StringTable.StateTag())) state    = CleanState(ExtractTagValue(l));
                if (l.Contains(StringTable.GstinTag())) gstin    = CleanState(ExtractTagValue(l));
                if (l.Contains(StringTable.DebitTag())) refNo     = ExtractTagValue(l);

                if (l.Contains(StringTable.BalanceTag()))
                {
                    bal = ExtractTagValue(l);

                    if (!added)
                    {
                        if (gst != null && gst.TryGetValue(party, out var g))
                        {
                            if (!string.IsNullOrEmpty(g.state) && g.state != StringTable.BlankSentinel()) state = g.state;
                            if (!string.IsNullOrEmpty(g.gstin))   gstin  = g.gstin;
                        }
                        if (string.IsNullOrEmpty(state)) state = StringTable.BlankSentinel();

                        double dr = Math.Abs(ParseAmount(refNo));
                        double cr = Math.Abs(ParseAmount(bal));
                        double diff = cr - dr;

                        out1.Add(new LedgerSummary { PartyName = party, Source = ab, State = state, Gstin = gstin, Quantity = dr, UnitPrice = cr, Total = diff });
                        added = true;
                        refNo=bal = party = gstin = state = StringTable.DecodedString35();
                    }
                }
            }
            return out1;
        }

        // ----------------------------------------------------------
        // Step 4 — party outstandings.
        //
        // One combined request for the company's outstanding ledgers,
        // filtered to the parties seen in steps 2 and 3. If that request
        // fails or yields nothing, each party is requested on its own.
        // ----------------------------------------------------------
        private static List<AccountRecord> FetchOutstandings(
            string aa, List<LedgerSummary> ab,
            IProgress<ProgressDialog.ProgressReport>? ac = null,
            System.Threading.CancellationToken ad = default)
        {
            var ae = new HashSet<string>(
                ab.Select(ai => ai.PartyName)
                  .Where(bv => !string.IsNullOrWhiteSpace(bv)),
                StringComparer.OrdinalIgnoreCase);
            if (ae.Count == 0) return new List<AccountRecord>();

            ad.ThrowIfCancellationRequested();
            string req = StringTable.OutstandingRequestStart()
                         + TextHelper.EncodePlaceholders(aa)
                         + StringTable.OutstandingRequestEnd();

            string rep;
            try
            {
                rep = ServiceGateway.SendWithDefaultTimeout(req);
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.OutstandingRequestFailedLog(), ex);
                // Fall back to per-party requests below on total failure
                return FetchOutstandingsPerParty(aa, ae, ac, ad);
            }

            ac?.Report(new ProgressDialog.ProgressReport
            {
                Completed = TotalSteps, Total = TotalSteps,
                StatusText = StringTable.FetchStep4Message(),
                DetailText  = StringTable.PartyCountPrefix() + ae.Count + StringTable.PartyCountSuffix()
            });

            var parsed = ParseOutstandings(rep, ae, ad);
            return parsed.Count > 0
                ? parsed
                : FetchOutstandingsPerParty(aa, ae, ac, ad);
        }

        /// <summary>One request per party, used when the combined request
        /// fails or yields nothing.</summary>
        private static List<AccountRecord> FetchOutstandingsPerParty(
            string aa, HashSet<string> ab,
            IProgress<ProgressDialog.ProgressReport>? ac,
            System.Threading.CancellationToken ad)
        {
            var out1 = new List<AccountRecord>();
            var v = ab.ToList();
            for (int i = 0; i < v.Count; i++)
            {
                ad.ThrowIfCancellationRequested();
                ac?.Report(new ProgressDialog.ProgressReport
                {
                    Completed = TotalSteps,
                    Total = TotalSteps,
                    StatusText = StringTable.FetchStep4Message(),
                    DetailText = StringTable.DecodedString19() + v[i] + StringTable.PartyProgressSeparator() + (i + 1) + StringTable.CachedString384() + v.Count + StringTable.CachedString593()
                });
                out1.AddRange(FetchPartyOutstandings(aa, v[i]));
            }
            return out1;
        }

        private static List<AccountRecord> ParseOutstandings(
            string aa, HashSet<string> ab,
            System.Threading.CancellationToken ac)
        {
            var out1 = new List<AccountRecord>();

            var doc = new XmlDocument { XmlResolver = null };
            try { doc.LoadXml(aa); }
            catch (XmlException ex)
            {
                ServiceGateway.LogError(StringTable.OutstandingParseFailedLog(), ex);
                return out1;
            }

            var ledgerNodes = doc.GetElementsByTagName(StringTable.CachedString702());

            foreach (XmlNode ledger in ledgerNodes)
            {
                ac.ThrowIfCancellationRequested();
                string name     = StringTable.DecodedString35();
                string parent   = StringTable.DecodedString35();
                string amount   = StringTable.DecodedString35();
                string gstNumber = StringTable.DecodedString35();

                foreach (XmlNode child in ledger.ChildNodes)
                {
                    if (child.NodeType != XmlNodeType.Element) continue;
                    string childName = child.Name;
                    if      (childName == StringTable.DecodedString258())      name     = (child.InnerText ?? StringTable.DecodedString35()).Trim();
                    else if (childName == StringTable.ParentTag())     parent   = (child.InnerText ?? StringTable.DecodedString35()).Trim();
                    else if (childName == StringTable.AmountTag())     amount   = (child.InnerText ?? StringTable.DecodedString35()).Trim();
                    else if (childName == StringTable.DecodedString260()) gstNumber = (child.InnerText ?? StringTable.DecodedString35()).Trim();
                }

                if (gstNumber.Length == 0 || !ab.Contains(gstNumber)) continue;

                if (string.IsNullOrEmpty(name)) name = StringTable.GetString947();

                double amtSigned = ParseAmount(amount);
                if (Math.Abs(amtSigned) <= 0.005) continue;

                string t = name.ToLower() == StringTable.SpecialLedgerName() ? StringTable.GetString947() : StringTable.GetString946();
                string side = amtSigned > 0 ? StringTable.CachedString354() : StringTable.DecodedString350();

                out1.Add(new AccountRecord
                {
                    PartyName  = gstNumber,
                    LedgerName  = name,
                    GroupName   = parent,
                    Amount  = Math.Abs(amtSigned),
                    Category  = t,
                    Notes  = side
                });
            }
            return out1;
        }

        /// <summary>
        /// Requests the outstanding ledgers of one party and turns each
        /// non-zero ledger into a row.
        /// </summary>
        private static List<AccountRecord> FetchPartyOutstandings(string aa, string ab)
        {
            var out1 = new List<AccountRecord>();
            string req = StringTable.OutstandingRequestStart()
                         + TextHelper.EncodePlaceholders(aa)
                         + StringTable.PartyRequestMiddle()
                         + TextHelper.EncodePlaceholders(ab)
                         + StringTable.PartyRequestEnd();
            string rep = ServiceGateway.SendWithDefaultTimeout(req);

            try
            {
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(rep);
                foreach (XmlNode ledger in doc.GetElementsByTagName(StringTable.CachedString702()))
                {
                    string name   = StringTable.DecodedString35();
                    string parent = StringTable.DecodedString35();
                    string amount = StringTable.DecodedString35();
                    foreach (XmlNode child in ledger.ChildNodes)
                    {
                        if (child.NodeType != XmlNodeType.Element) continue;
                        string childName = child.Name;
                        if      (childName == StringTable.DecodedString258())  name   = (child.InnerText ?? StringTable.DecodedString35()).Trim();
                        else if (childName == StringTable.ParentTag()) parent = (child.InnerText ?? StringTable.DecodedString35()).Trim();
                        else if (childName == StringTable.AmountTag()) amount = (child.InnerText ?? StringTable.DecodedString35()).Trim();
                    }
                    if (string.IsNullOrEmpty(name)) name = StringTable.GetString947();
                    double amtSigned = ParseAmount(amount);
                    if (Math.Abs(amtSigned) <= 0.005) continue;

                    string t    = name.ToLower() == StringTable.SpecialLedgerName() ? StringTable.GetString947() : StringTable.GetString946();
                    string side = amtSigned > 0 ? StringTable.CachedString354() : StringTable.DecodedString350();
                    out1.Add(new AccountRecord
                    {
                        PartyName = ab, LedgerName = name, GroupName = parent,
                        Amount = Math.Abs(amtSigned),
                        Category = t, Notes = side
                    });
                }
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.PartyOutstandingFailedLog() + ab + StringTable.CachedString593(), ex);
                throw;
            }
            return out1;
        }

        // ---------- small general helpers ----------

        private static string ExtractTagValue(string aa) {
            int openIdx  = aa.IndexOf('>');
            int closeIdx = aa.LastIndexOf('<');
            if (openIdx < 0 || closeIdx <= openIdx) return StringTable.DecodedString35();
            return aa.Substring(openIdx + 1, closeIdx - openIdx - 1).Trim()
                .Replace(StringTable.EscapedText1(), StringTable.PlainText1()).Replace(StringTable.EscapedText2(), StringTable.PlainText2())
                .Replace(StringTable.EscapedText3(), StringTable.PlainText3()).Replace(StringTable.EscapedText4(), StringTable.CachedString370())
                .Replace(StringTable.EscapedText5(), StringTable.GetString1014());
        }

        /// <summary>Strips control characters from a state or GSTIN value.
        /// An empty result, or one containing the address marker, falls
        /// back to the blank sentinel the rest of the importer expects.</summary>
        private static string CleanState(string aa)
        {
            if (string.IsNullOrEmpty(aa)) return StringTable.BlankSentinel();
            var cb = new System.Text.StringBuilder();
            foreach (char ch in aa)
                if (ch >= 0x20) cb.Append(ch);
            string v = cb.ToString().Trim();
            if (string.IsNullOrEmpty(v)) return StringTable.BlankSentinel();
            if (v.ToLower().Contains(StringTable.DecodedString332())) return StringTable.BlankSentinel();
            return v;
        }

        private static double ParseAmount(string aa) {
            return NumberParser.ParseDouble(aa);
        }

    }
}
