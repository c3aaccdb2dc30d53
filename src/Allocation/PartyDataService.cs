/*
 * Downloads one company's party data through ServiceGateway and replaces the stored copy in the
 * local SQLite database. TryFetchParty runs four reported steps. It loads name aliases and a
 * ledger-to-(state, GSTIN) map, then scans two voucher reports line by line into LedgerSummary
 * rows. Next it gathers outstanding ledgers for the parties those rows name, first with one
 * combined request and then per party if that fails or finds nothing. SaveRows writes both row
 * sets in one transaction, and only after that does MarkFetched record a UTC timestamp under a
 * per-company key, which GetFetchedAt, FetchIfStale and ResetFetchedAt read or clear.
 */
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
        /// <summary>
        /// Used as Total in every progress report. Step 4 reports Completed equal to this value for
        /// its whole run, including each per-party update, so the bar sits at full while DetailText
        /// changes.
        /// </summary>
        public const int TotalSteps  = 4;    // steps of the party download
        private const string FetchedAtKeyPrefix = "PartyDataFetchedAt:";

        // ==========================================================
        // PUBLIC ENTRY POINTS
        // ==========================================================

        /// <summary>Fetch everything for one company and store it. The
        /// optional cancellation token stops a run between sub-steps so
        /// the user can abort a slow fetch without waiting it out.</summary>
        public static bool FetchParty(string? company, IProgress<ProgressDialog.ProgressReport>? progress = null, System.Threading.CancellationToken cancellationToken = default)
            => TryFetchParty(company, out _, progress, cancellationToken);

        /// <summary>
        /// Returns true only after the rows are committed. A cancelled run rethrows
        /// OperationCanceledException instead of returning false, so callers must catch it. Any
        /// other failure is logged and returns false with its message in error.
        /// </summary>
        public static bool TryFetchParty(string? company, out string? error, IProgress<ProgressDialog.ProgressReport>? progress = null, System.Threading.CancellationToken cancellationToken = default)
        {
            error = null;
            // A blank company fails before any request is sent or any progress is reported.
            if (string.IsNullOrWhiteSpace(company)) { error = StringTable.MissingCompanyMessage(); return false; }

            try
            {
                progress?.Report(new ProgressDialog.ProgressReport { Completed = 1, Total = TotalSteps, StatusText = StringTable.FetchStep1Message() });
                cancellationToken.ThrowIfCancellationRequested();
                // Loaded inside the try, so a failure here is reported through error like any
                // later step.
                var aliases = MappingLoader.LoadMappings(company);

                // Report names may be mapped to other names for this company.
                string ResolveAlias(string name)
                {
                    // A report name with no alias entry is requested under its own name.
                    if (!aliases.TryGetValue(name, out string? v)) return name;
                    return v;
                }

                // A failed gateway call here propagates to the catch below. A bad reply only
                // leaves the map empty, because LoadGstMap catches its own parse errors.
                var gst = LoadGstMap(company);

                progress?.Report(new ProgressDialog.ProgressReport { Completed = 2, Total = TotalSteps, StatusText = StringTable.FetchStep2Message() });
                cancellationToken.ThrowIfCancellationRequested();
                // The unaliased name is kept as the rows' Source, while the alias-resolved name is
                // what is requested from the server.
                var lines = FetchVoucherLines(company, StringTable.CachedString604(), ResolveAlias(StringTable.CachedString604()), gst);

                progress?.Report(new ProgressDialog.ProgressReport { Completed = 3, Total = TotalSteps, StatusText = StringTable.FetchStep3Message() });
                cancellationToken.ThrowIfCancellationRequested();
                // Rows of the second report are appended to the first list, so step 4 sees the
                // parties of both reports.
                lines.AddRange(FetchVoucherLines(company, StringTable.SecondReportName(), ResolveAlias(StringTable.SecondReportName()), gst));

                progress?.Report(new ProgressDialog.ProgressReport { Completed = 4, Total = TotalSteps, StatusText = StringTable.FetchStep4Message(), DetailText = StringTable.FetchStep4Detail() });
                cancellationToken.ThrowIfCancellationRequested();
                // Takes the combined voucher rows to find which parties to request. It may report
                // its own per-party progress after the step 4 report above.
                var heads = FetchOutstandings(company, lines, progress, cancellationToken);

                // Last cancellation point. Once SaveRows starts, a cancel no longer stops the run,
                // and a run cancelled earlier leaves the stored rows untouched.
                cancellationToken.ThrowIfCancellationRequested();
                SaveRows(company, lines, heads);

                // Runs only after a successful commit, so a failed or cancelled fetch leaves the
                // previous timestamp in place.
                MarkFetched(company);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellation is not turned into an ordinary failure by the
                // general catch below.
                throw;
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.FetchFailedLog(), ex);
                // Only the message reaches the caller. The full exception goes to the log.
                error = ex.Message;
                return false;
            }
        }

        // ==========================================================
        // SAVE
        // ==========================================================

        private static void SaveRows(string company, List<LedgerSummary> lines, List<AccountRecord> outstandings)
        {
            // Every delete and insert below shares one transaction. If any statement throws, the
            // transaction is disposed without Commit and rolled back, so the old rows survive a
            // failed save.
            using (SqliteConnection connection = LocalDatabase.OpenConnection())
            using (SqliteTransaction transaction = connection.BeginTransaction())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                // Removes the company's earlier rows before the new ones are inserted, so each
                // fetch replaces rather than adds.
                command.CommandText = StringTable.DeleteCompanyRowsSql();
                command.Parameters.AddWithValue(StringTable.DecodedString44(), company);
                command.ExecuteNonQuery();

                // Runs without parameters, so it is not limited to this company.
                command.CommandText = StringTable.CleanupRowsSql();
                command.ExecuteNonQuery();

                command.CommandText = StringTable.InsertLineSql();
                foreach (LedgerSummary line in lines)
                {
                    // The same command object is reused for every row, so the parameters are
                    // cleared and re-added each time to avoid adding a duplicate name.
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue(StringTable.DecodedString44(), company);
                    // Null text fields are stored as StringTable.DecodedString35, and the numeric
                    // fields are passed as they are.
                    command.Parameters.AddWithValue(StringTable.PartyParam(), line.PartyName ?? StringTable.DecodedString35());
                    command.Parameters.AddWithValue(StringTable.SourceParam(),  line.Source ?? StringTable.DecodedString35());
                    command.Parameters.AddWithValue(StringTable.StateParam(),  line.State ?? StringTable.DecodedString35());
                    command.Parameters.AddWithValue(StringTable.DecodedString305(),  line.Gstin ?? StringTable.DecodedString35());
                    command.Parameters.AddWithValue(StringTable.QuantityParam(),  line.Quantity);
                    command.Parameters.AddWithValue(StringTable.UnitPriceParam(),       line.UnitPrice);
                    command.Parameters.AddWithValue(StringTable.DecodedString306(),  line.Total);
                    command.ExecuteNonQuery();
                }

                command.CommandText = StringTable.InsertOutstandingSql();
                foreach (AccountRecord outstanding in outstandings)
                {
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue(StringTable.DecodedString44(), company);
                    command.Parameters.AddWithValue(StringTable.DecodedString83(),  outstanding.PartyName ?? StringTable.DecodedString35());
                    command.Parameters.AddWithValue(StringTable.LedgerNameParam(),         outstanding.LedgerName ?? StringTable.DecodedString35());
                    command.Parameters.AddWithValue(StringTable.DecodedString82(),        outstanding.GroupName ?? StringTable.DecodedString35());
                    command.Parameters.AddWithValue(StringTable.AmountParam(),       outstanding.Amount);
                    command.Parameters.AddWithValue(StringTable.DecodedString46(),       outstanding.Category ?? StringTable.DecodedString35());
                    command.Parameters.AddWithValue(StringTable.NotesParam(),  outstanding.Notes ?? StringTable.DecodedString35());
                    command.ExecuteNonQuery();
                }

                // Nothing is visible to other connections until this commit succeeds.
                transaction.Commit();
            }
        }

        private static void MarkFetched(string company)
        {
            try
            {
                // Written with the invariant culture so that GetFetchedAt can parse it back with
                // RoundtripKind.
                LocalDatabase.SaveValue(StringTable.FetchedAtKey() + company,
                    DateTime.UtcNow.ToString(StringTable.TimestampFormat(), System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                // A failed write is only logged. The fetch still counts as successful, and because
                // no timestamp was recorded, the next FetchIfStale call fetches again.
                ServiceGateway.LogError(StringTable.MarkFetchedFailedLog(), ex);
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
        public static void ResetFetchedAt(string? company)
        {
            if (string.IsNullOrWhiteSpace(company)) return;
            // Overwrites the stored timestamp instead of deleting the key. GetFetchedAt treats any
            // blank or unparseable stored value as unknown, which makes FetchIfStale fetch.
            try { LocalDatabase.SaveValue(StringTable.FetchedAtKey() + company, StringTable.DecodedString35()); }
            catch (Exception ex)
            { ServiceGateway.LogError(StringTable.ResetFetchedFailedLog(), ex); }
        }

        /// <summary>When the company's party data was last downloaded
        /// (UTC), or null if unknown.</summary>
        public static DateTime? GetFetchedAt(string? company)
        {
            if (string.IsNullOrWhiteSpace(company)) return null;
            try
            {
                string stored = LocalDatabase.ReadValue(StringTable.FetchedAtKey() + company);
                if (string.IsNullOrWhiteSpace(stored)) return null;
                // A value that does not parse gives null rather than an exception, so corrupt
                // stored text just means "unknown".
                return DateTime.TryParse(stored, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var fetchedAt)
                    ? fetchedAt.ToUniversalTime() : null;
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.ReadFetchedFailedLog(), ex);
                return null;
            }
        }

        /// <summary>Fetch now, but only if the company's data is missing
        /// or older than the TTL. True when data is available afterwards.</summary>
        public static bool FetchIfStale(string? company, TimeSpan maxAge, IProgress<ProgressDialog.ProgressReport>? progress = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // A blank company reports data as available without fetching, even though
            // TryFetchParty would reject it.
            if (string.IsNullOrWhiteSpace(company)) return true;
            var fetchedAt = GetFetchedAt(company);
            // For example, with maxAge of 30 minutes, data fetched 10 minutes ago is kept and
            // returns true, while data 45 minutes old, or with no usable timestamp, triggers
            // FetchParty.
            if (fetchedAt.HasValue && DateTime.UtcNow - fetchedAt.Value < maxAge)
                return true;
            return FetchParty(company, progress, cancellationToken);
        }

        // ==========================================================
        // GSTIN MAP
        // ==========================================================

        /// <summary>
        /// Builds a map of party ledger name → (state, GSTIN) from the
        /// ledger masters.
        /// </summary>
        private static Dictionary<string, (string state, string gstin)> LoadGstMap(string? company)
        {
            // Keys ignore case, so the lookup in FetchVoucherLines matches party names that differ
            // only in case.
            var gst = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);

            // The send happens outside the try, so a gateway failure propagates to TryFetchParty,
            // while a bad reply only gives an empty map.
            string req = ServiceGateway.SendWithDefaultTimeout(StringTable.GstRequestStart()
                         + TextHelper.EncodePlaceholders(company)
                         + StringTable.GstRequestEnd());

            try
            {
                // A blank reply, or one containing the StringTable.DecodedString254 marker, gives
                // an empty map and no row gets overridden state or GSTIN data.
                if (string.IsNullOrWhiteSpace(req) || req.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0) return gst;

                XmlDocument doc = TextHelper.ParseXml(req);
                foreach (XmlElement node in TextHelper.SelectAttributedElements(doc, StringTable.GstLedgerPath()))
                {
                    // Ledger elements without a name attribute cannot be matched to a party and
                    // are skipped.
                    string name = node.GetAttribute(StringTable.DecodedString258()).Trim();
                    if (name.Length == 0) continue;

                    string gstin = CleanState(TextHelper.GetChildText(node, StringTable.DecodedString272()));
                    string state2 = CleanState(TextHelper.GetChildText(node, StringTable.DecodedString273()));
                    // A later ledger with the same name overwrites the earlier entry. A GSTIN
                    // equal to the blank sentinel is stored as StringTable.DecodedString35, so the
                    // non-empty check in FetchVoucherLines does not apply it, while a sentinel
                    // state is kept and filtered there.
                    gst[name] = (state2,
                                gstin == StringTable.BlankSentinel() ? StringTable.DecodedString35() : gstin);
                }
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.GstMapFailedLog(), ex);
            }
            return gst;
        }

        // ==========================================================
        // STEP 2 / 3 — VOUCHER LINES
        // ==========================================================

        private static List<LedgerSummary> FetchVoucherLines(
            string company,
            string source,
            string? reportName,
            Dictionary<string, (string state, string gstin)> gst)
        {
            // Sends the company and the report name, each passed through EncodePlaceholders, and
            // keeps the raw reply text for line-based scanning.
            string rep = ServiceGateway.SendWithDefaultTimeout(
                StringTable.VoucherRequestStart()
                + TextHelper.EncodePlaceholders(company)
                + StringTable.VoucherRequestMiddle()
                + TextHelper.EncodePlaceholders(reportName)
                + StringTable.VoucherRequestEnd());

            // Defensive: if Tally returned an XML error envelope instead of data,
            // detect it and surface the message rather than silently saving 0 rows.
            string? earlyError = TextHelper.ExtractBetween(rep ?? StringTable.DecodedString35(), StringTable.ErrorTag());
            // The thrown message names the requested report. TryFetchParty catches it, so the
            // whole fetch fails instead of saving an empty list.
            if (earlyError != null)
                throw new Exception(StringTable.TallyErrorPrefix() + reportName + StringTable.TallyErrorSeparator() + earlyError.Trim());

            // A null reply becomes StringTable.DecodedString35 so that Split below cannot fail.
            rep = rep ?? StringTable.DecodedString35();

            // The reply is scanned as text, one tag per line, and is never parsed as XML. A value
            // that spans several lines, or two tags on one line, is not read as intended.
            string[] lines = rep.Split('\n');

            string party = StringTable.DecodedString35();
            string refNo  = StringTable.DecodedString35();
            string bal     = StringTable.DecodedString35();
            string state   = StringTable.DecodedString35();
            string gstin   = StringTable.DecodedString35();

            // Set once a row has been emitted for the current party, so that further balance tags
            // before the next party tag add nothing.
            bool added     = false;

            var out1 = new List<LedgerSummary>();

            foreach (string raw in lines)
            {
                string l = raw.Trim();

                // A party tag starts a new record. It is checked first, so the other tags on the
                // same line count toward the new party.
                if (l.Contains(StringTable.PartyTag()))
                {
                    party = ExtractTagValue(l);
                    added = false;
                }
                if (l.Contains(StringTable.StateTag())) state    = CleanState(ExtractTagValue(l));
                if (l.Contains(StringTable.GstinTag())) gstin    = CleanState(ExtractTagValue(l));
                if (l.Contains(StringTable.DebitTag())) refNo     = ExtractTagValue(l);

                // The balance tag closes a record. The row is built from the most recent debit,
                // state and GSTIN values seen since the previous row.
                if (l.Contains(StringTable.BalanceTag()))
                {
                    bal = ExtractTagValue(l);

                    if (!added)
                    {
                        // Map values from the ledger masters take precedence over the report's
                        // own. The state is replaced only when the map state is non-empty and not
                        // the sentinel, and the GSTIN only when the map GSTIN is non-empty.
                        if (gst != null && gst.TryGetValue(party, out var g))
                        {
                            if (!string.IsNullOrEmpty(g.state) && g.state != StringTable.BlankSentinel()) state = g.state;
                            if (!string.IsNullOrEmpty(g.gstin))   gstin  = g.gstin;
                        }
                        // Covers a record whose state tag never appeared and that had no usable
                        // map state.
                        if (string.IsNullOrEmpty(state)) state = StringTable.BlankSentinel();

                        // Both amounts are made positive, so Total is the balance minus the debit
                        // whatever signs the report used. If ParseAmount gives -1200 and 1500, the
                        // row holds Quantity 1200, UnitPrice 1500 and Total 300.
                        double dr = Math.Abs(ParseAmount(refNo));
                        double cr = Math.Abs(ParseAmount(bal));
                        double diff = cr - dr;

                        out1.Add(new LedgerSummary { PartyName = party, Source = source, State = state, Gstin = gstin, Quantity = dr, UnitPrice = cr, Total = diff });
                        added = true;
                        // Clearing party as well means a balance line that arrives before the next
                        // party tag would find no party. That line is ignored anyway, because
                        // added stays true.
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
            string company, List<LedgerSummary> lines,
            IProgress<ProgressDialog.ProgressReport>? progress = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Names are deduplicated without regard to case, and blank names are dropped, so each
            // party is requested or matched only once.
            var parties = new HashSet<string>(
                lines.Select(line => line.PartyName)
                  .Where(name => !string.IsNullOrWhiteSpace(name)),
                StringComparer.OrdinalIgnoreCase);
            // With no parties there is nothing to filter on, so no request is sent.
            if (parties.Count == 0) return new List<AccountRecord>();

            cancellationToken.ThrowIfCancellationRequested();
            string req = StringTable.OutstandingRequestStart()
                         + TextHelper.EncodePlaceholders(company)
                         + StringTable.OutstandingRequestEnd();

            string rep;
            try
            {
                rep = ServiceGateway.SendWithDefaultTimeout(req);
            }
            catch (Exception ex)
            {
                // If the fallback itself throws, the exception reaches TryFetchParty and fails the
                // whole fetch.
                ServiceGateway.LogError(StringTable.OutstandingRequestFailedLog(), ex);
                // Fall back to per-party requests below on total failure
                return FetchOutstandingsPerParty(company, parties, progress, cancellationToken);
            }

            // DetailText shows the number of distinct parties being matched against the combined
            // reply.
            progress?.Report(new ProgressDialog.ProgressReport
            {
                Completed = TotalSteps, Total = TotalSteps,
                StatusText = StringTable.FetchStep4Message(),
                DetailText  = StringTable.PartyCountPrefix() + parties.Count + StringTable.PartyCountSuffix()
            });

            var parsed = ParseOutstandings(rep, parties, cancellationToken);
            // An empty result covers a malformed reply and a reply with no matching or non-zero
            // ledgers, and both fall back to one request per party.
            return parsed.Count > 0
                ? parsed
                : FetchOutstandingsPerParty(company, parties, progress, cancellationToken);
        }

        /// <summary>One request per party, used when the combined request
        /// fails or yields nothing.</summary>
        private static List<AccountRecord> FetchOutstandingsPerParty(
            string company, HashSet<string> parties,
            IProgress<ProgressDialog.ProgressReport>? progress,
            System.Threading.CancellationToken cancellationToken)
        {
            var out1 = new List<AccountRecord>();
            // Copied to a list so that progress can show a position and a total, for example party
            // 3 of 12.
            var v = parties.ToList();
            for (int i = 0; i < v.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new ProgressDialog.ProgressReport
                {
                    Completed = TotalSteps,
                    Total = TotalSteps,
                    StatusText = StringTable.FetchStep4Message(),
                    DetailText = StringTable.DecodedString19() + v[i] + StringTable.PartyProgressSeparator() + (i + 1) + StringTable.CachedString384() + v.Count + StringTable.CachedString593()
                });
                // FetchPartyOutstandings rethrows its errors, so one failing party aborts the loop
                // and the whole fetch.
                out1.AddRange(FetchPartyOutstandings(company, v[i]));
            }
            return out1;
        }

        private static List<AccountRecord> ParseOutstandings(
            string xml, HashSet<string> parties,
            System.Threading.CancellationToken cancellationToken)
        {
            var out1 = new List<AccountRecord>();

            // With XmlResolver set to null, external resources referenced by the reply are not
            // loaded while parsing.
            var doc = new XmlDocument { XmlResolver = null };
            try { doc.LoadXml(xml); }
            catch (XmlException ex)
            {
                ServiceGateway.LogError(StringTable.OutstandingParseFailedLog(), ex);
                return out1;
            }

            var ledgerNodes = doc.GetElementsByTagName(StringTable.CachedString702());

            foreach (XmlNode ledger in ledgerNodes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string name     = StringTable.DecodedString35();
                string parent   = StringTable.DecodedString35();
                string amount   = StringTable.DecodedString35();
                string partyName = StringTable.DecodedString35();

                foreach (XmlNode child in ledger.ChildNodes)
                {
                    // Only element children count. Text and comment nodes between them are
                    // skipped.
                    if (child.NodeType != XmlNodeType.Element) continue;
                    string childName = child.Name;
                    if      (childName == StringTable.DecodedString258())      name     = (child.InnerText ?? StringTable.DecodedString35()).Trim();
                    else if (childName == StringTable.ParentTag())     parent   = (child.InnerText ?? StringTable.DecodedString35()).Trim();
                    else if (childName == StringTable.AmountTag())     amount   = (child.InnerText ?? StringTable.DecodedString35()).Trim();
                    else if (childName == StringTable.DecodedString260()) partyName = (child.InnerText ?? StringTable.DecodedString35()).Trim();
                }

                // Ledgers with no party child, or for a party outside the set from steps 2 and 3,
                // are dropped. The match ignores case through the set's comparer.
                if (partyName.Length == 0 || !parties.Contains(partyName)) continue;

                if (string.IsNullOrEmpty(name)) name = StringTable.GetString947();

                double amtSigned = ParseAmount(amount);
                // Amounts within 0.005 of zero are treated as settled and skipped. For example,
                // 0.004 is dropped and 0.01 is kept.
                if (Math.Abs(amtSigned) <= 0.005) continue;

                // Compared after lowercasing, so the match ignores the case of the ledger name.
                string t = name.ToLower() == StringTable.SpecialLedgerName() ? StringTable.GetString947() : StringTable.GetString946();
                // Amount is stored unsigned, so this side value in Notes is the only record of the
                // sign, and a zero amount never reaches here.
                string side = amtSigned > 0 ? StringTable.CachedString354() : StringTable.DecodedString350();

                out1.Add(new AccountRecord
                {
                    PartyName  = partyName,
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
        private static List<AccountRecord> FetchPartyOutstandings(string company, string party)
        {
            // Unlike ParseOutstandings, there is no party filter here. Every ledger in this reply
            // is attributed to the requested party.
            var out1 = new List<AccountRecord>();
            string req = StringTable.OutstandingRequestStart()
                         + TextHelper.EncodePlaceholders(company)
                         + StringTable.PartyRequestMiddle()
                         + TextHelper.EncodePlaceholders(party)
                         + StringTable.PartyRequestEnd();
            string rep = ServiceGateway.SendWithDefaultTimeout(req);

            try
            {
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(rep);
                // The same element name as the combined request is read. The per-ledger steps
                // match ParseOutstandings except that no party child is read.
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
                        PartyName = party, LedgerName = name, GroupName = parent,
                        Amount = Math.Abs(amtSigned),
                        Category = t, Notes = side
                    });
                }
            }
            catch (Exception ex)
            {
                // The error is logged with the party name and then rethrown, unlike
                // ParseOutstandings, which swallows a malformed reply and returns nothing.
                ServiceGateway.LogError(StringTable.PartyOutstandingFailedLog() + party + StringTable.CachedString593(), ex);
                throw;
            }
            return out1;
        }

        // ---------- small general helpers ----------

        private static string ExtractTagValue(string line) {
            // The value is taken between the first '>' and the last '<'. For "<X>abc</X>" this
            // gives "abc".
            int openIdx  = line.IndexOf('>');
            int closeIdx = line.LastIndexOf('<');
            // A line without a closing tag, or a self-closing tag such as "<X/>", has its last '<'
            // before its first '>' and yields StringTable.DecodedString35.
            if (openIdx < 0 || closeIdx <= openIdx) return StringTable.DecodedString35();
            // The five escape replacements run in this order, each on the result of the one
            // before.
            return line.Substring(openIdx + 1, closeIdx - openIdx - 1).Trim()
                .Replace(StringTable.EscapedText1(), StringTable.PlainText1()).Replace(StringTable.EscapedText2(), StringTable.PlainText2())
                .Replace(StringTable.EscapedText3(), StringTable.PlainText3()).Replace(StringTable.EscapedText4(), StringTable.CachedString370())
                .Replace(StringTable.EscapedText5(), StringTable.GetString1014());
        }

        /// <summary>Strips control characters from a state or GSTIN value.
        /// An empty result, or one containing the address marker, falls
        /// back to the blank sentinel the rest of the importer expects.</summary>
        private static string CleanState(string value)
        {
            if (string.IsNullOrEmpty(value)) return StringTable.BlankSentinel();
            var builder = new System.Text.StringBuilder();
            foreach (char ch in value)
                if (ch >= 0x20) builder.Append(ch);
            string v = builder.ToString().Trim();
            if (string.IsNullOrEmpty(v)) return StringTable.BlankSentinel();
            // Lowercased before the check, so the marker is found whatever its case.
            if (v.ToLower().Contains(StringTable.DecodedString332())) return StringTable.BlankSentinel();
            return v;
        }

        /// <summary>
        /// All amount text in this class passes through here, so the formats accepted by
        /// NumberParser decide what each amount becomes.
        /// </summary>
        private static double ParseAmount(string text) {
            return NumberParser.ParseDouble(text);
        }

    }
}
