/*
 * Reads ledger, stock item and company documents from the accounting system through
 * PageFetcher.GetPage. It sorts the ledgers into tax, cess, round-off and flagged lists and stores
 * them, along with rate rows, tax status settings and per-item records, in SQLite, SettingStore
 * and RecordCodec. ImportGstData is the main path: its three fetches must all succeed, and then
 * classification, rule saving, party and item imports and history lookups run in a fixed order
 * before it picks default ledgers and packs everything into an ExportOptions. The RecordCodec item
 * records are shared state: ApplyRateDates writes the Title and Date that UpdateReferences and
 * UpdateOccurrences read later, so it must run before them. Rate info is cached per company in
 * memory for ten minutes. Apart from a blank company name, failures are logged through
 * PageFetcher.LogError and are not thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Microsoft.Data.Sqlite;
using Reporting2;
using WebHost;

namespace Reconciliation
{
    public static class GstImporter
    {
        /// <summary>
        /// Optional callback that ImportGstData calls when more than one candidate remains and
        /// saved choices do not settle the matter. It receives the cgst, sgst and round-off
        /// candidate lists and returns one pick for each. The caller reads the tuple by position as
        /// cgst, sgst, round-off, whatever the element names say. When it is null, no prompt
        /// happens and the first unrated candidates are kept.
        /// </summary>
        public static Func<List<string>, List<string>, List<string>, (string GstIn, string Pan, string State)> RateSelector
        {
            get => rateSelector;
            set => rateSelector = value;
        }

        private static Func<List<string>, List<string>, List<string>, (string GstIn, string Pan, string State)>? rateSelector;
        public const string RateSourceKey = "Gst.RateSource";
        public const string RateSourceDatesKey = "Gst.RateSourceDates";
        public const string CompanyCessKey = "Gst.CompanyCess";
        public const string StockGroupsReadKey = "Gst.StockGroupsRead";
        public const string RegistrationKey = "Gst.Registration";

        /// <summary>
        /// Returns an ExportOptions whose SetEnabled flag reports success. On failure the error
        /// text goes into SetReportTitle. Only a blank company throws. Every other failure,
        /// including one thrown by a helper, ends as a disabled result.
        /// </summary>
        public static ExportOptions ImportGstData(string company)
        {
            // This check sits before the try, so the exception reaches the caller and is not
            // turned into a disabled result like the other failures.
            if (string.IsNullOrWhiteSpace(company)) throw new ArgumentException(Resources.Messages.aNG());

            var result = new ExportOptions();

            try
            {
                // The three fetches run in order: ledgers, items, company. The first one that
                // fails stops the import through Fail, and the fetches after it are never sent.
                // The same error variable is reused for each fetch.
                var ledgers = FetchDocument(BuildLedgerQuery(company), Resources.Messages.aNg(), out var error);
                if (ledgers == null) return Fail(result, error);

                var items = FetchDocument(BuildItemQuery(company), Resources.Messages.aNH(), out error);
                if (items == null) return Fail(result, error);

                var companyDoc = FetchDocument(BuildCompanyQuery(company), Resources.Messages.aNh(), out error);
                if (companyDoc == null) return Fail(result, error);

                var cgstLedgers = new List<string>();
                var sgstLedgers = new List<string>();
                var roundOffLedgers = new List<string>();
                var flaggedLedgers = new List<string>();
                // The case-insensitive comparer makes ledger names that differ only in case share
                // one rule, which matches the ContainsKey test in the clearing loop below.
                var roundRules = new Dictionary<string, (string PricingRule, double Basis)>(StringComparer.OrdinalIgnoreCase);
                var cessLedgers = new List<string>();

                var ratedLedgers = new List<(string TaxType, double GstRate, string LedgerName)>();
                // One pass over the ledger document fills every list. Duplicates are rejected
                // inside CollectLedgers: by ordinal Contains for the plain lists and
                // case-insensitively for the rated list.
                CollectLedgers(ledgers, cgstLedgers, sgstLedgers, roundOffLedgers, flaggedLedgers, roundRules, cessLedgers, ratedLedgers);

                // Rated ledgers are saved before the unrated lists are built. Only ledgers that
                // got no rate stay eligible as the default cgst or sgst ledger.
                RateCalculator.SaveRateLedgers(company, ratedLedgers);

                // Example: with cgstLedgers holding A and B and ratedLedgers holding B,
                // unratedCgst becomes just A, so only A can be the default cgst ledger.
                var unratedCgst = cgstLedgers.Where(ledger => !ratedLedgers.Exists(r => r.LedgerName.Equals(ledger, StringComparison.OrdinalIgnoreCase))).ToList();
                var unratedSgst = sgstLedgers.Where(ledger => !ratedLedgers.Exists(r => r.LedgerName.Equals(ledger, StringComparison.OrdinalIgnoreCase))).ToList();

                // New rules are saved first. Then every cgst, sgst and cess ledger without a rule
                // in this import is cleared. Round-off ledgers are not part of the clearing loop,
                // so any rule they already have stays unless roundRules replaces it.
                foreach (var rule in roundRules)
                    RoundingRules.SaveRoundingRule(company, rule.Key, rule.Value.PricingRule, rule.Value.Basis);
                foreach (var ledger in cgstLedgers.Concat(sgstLedgers).Concat(cessLedgers))
                    if (!roundRules.ContainsKey(ledger))
                        RoundingRules.ClearRoundingRule(company, ledger);

                // ReadItems keeps the first element for each item name, compared
                // case-insensitively. Every later per-item step and the alias maps below depend on
                // that uniqueness.
                var itemRows = ReadItems(items);
                var companyCode = ReadCompanyCode(companyDoc);
                var decimals = ReadDecimals(companyDoc);
                // Decimals are written only when the first company element holds a non-negative
                // integer. Otherwise the stored setting is left as it was.
                if (decimals.HasValue) DecimalSettings.SetDecimals(company, decimals.Value);

                // The loop body ends with break, so only the first element returned by
                // ColumnFormatter.A is passed to DataRefresher.StoreDates.
                foreach (var element in ColumnFormatter.A(companyDoc, Resources.Messages.jC()))
                {
                    DataRefresher.StoreDates(company, ColumnFormatter.A(element, Resources.Messages.aHO()), ColumnFormatter.A(element, Resources.Messages.aHo()));
                    break;
                }

                // Each list is stored under its own group resource. The round-off group uses the
                // same aNI text that CollectLedgers requires at the end of a tax ledger's pricing
                // rule.
                SaveLedgerGroup(company, cgstLedgers, Resources.Messages.ix());
                SaveLedgerGroup(company, sgstLedgers, Resources.Messages.lv());
                SaveLedgerGroup(company, roundOffLedgers, Resources.Messages.aNI());
                SaveFlaggedLedgers(company, flaggedLedgers);

                // The order matters. Parties and tax status come from documents already fetched.
                // SaveItemReferences replaces the stored item rows. ImportItemDetails and
                // ApplyRateDates then write the record fields that the two update passes below
                // read.
                ImportParties(company, ledgers, companyDoc);
                ImportTaxStatus(company, companyDoc);
                SaveItemReferences(company, itemRows);
                SaveItemFlags(company, items);
                ImportItemDetails(company);
                ApplyRateDates(company, items);

                // Both passes run once per item name, and each logs its own failures per item, so
                // one bad item does not stop the rest or the outer import.
                UpdateReferences(company, itemRows.Select(r => r.ItemName));
                UpdateOccurrences(company, itemRows.Select(r => r.ItemName));

                // The default is the first unrated ledger. The second branch applies only when
                // nothing was rated at all, and then unratedCgst already equals cgstLedgers. So
                // the result is null exactly when every cgst ledger got a rate or there are none.
                // Example: cgst A and B both rated gives null.
                var cgstLedger = unratedCgst.Count > 0 ? unratedCgst[0] : ratedLedgers.Count == 0 && cgstLedgers.Count > 0 ? cgstLedgers[0] : null;
                var sgstLedger = unratedSgst.Count > 0 ? unratedSgst[0] : ratedLedgers.Count == 0 && sgstLedgers.Count > 0 ? sgstLedgers[0] : null;
                // The round-off default is simply the first ledger CollectLedgers found with the
                // round-off flag, or null if there is none.
                var roundOffLedger = roundOffLedgers.Count > 0 ? roundOffLedgers[0] : null;

                // The selection step runs only if some list offers more than one candidate and a
                // callback is registered. Otherwise the defaults above stand.
                if ((unratedCgst.Count > 1 || unratedSgst.Count > 1 || roundOffLedgers.Count > 1) && RateSelector != null)
                {
                    // Choices saved earlier are read with a null argument and matched
                    // case-insensitively against the current candidate lists.
                    var savedCgst = GstLedgers.FindCgstLedgerName(null);
                    var savedSgst = GstLedgers.FindSgstLedgerName(null);
                    var savedRoundOff = GstLedgers.FindRoundOffLedgerName(null);

                    var cgstListed = !string.IsNullOrWhiteSpace(savedCgst) && unratedCgst.Any(ledger => ledger.Equals(savedCgst, StringComparison.OrdinalIgnoreCase));
                    var sgstListed = !string.IsNullOrWhiteSpace(savedSgst) && unratedSgst.Any(ledger => ledger.Equals(savedSgst, StringComparison.OrdinalIgnoreCase));
                    // A list counts as settled when its saved name is still a candidate or it has
                    // at most one candidate. Example: one unrated sgst ledger and no saved name
                    // gives sgstSettled true and sgstListed false.
                    var cgstSettled = cgstListed || !(unratedCgst.Count > 1);
                    var sgstSettled = sgstListed || !(unratedSgst.Count > 1);
                    var roundOffListed = !string.IsNullOrWhiteSpace(savedRoundOff) && roundOffLedgers.Any(ledger => ledger.Equals(savedRoundOff, StringComparison.OrdinalIgnoreCase));

                    // The prompt is skipped only when both tax lists are settled and the saved
                    // round-off name is still a round-off ledger. A single round-off ledger with
                    // no saved choice still leads to the prompt.
                    if (cgstSettled && sgstSettled && roundOffListed)
                    {
                        // A saved name replaces the default only when it was found among the
                        // candidates. A list settled only because it has one entry keeps the
                        // default taken from the unrated list.
                        if (cgstListed) cgstLedger = savedCgst;
                        if (sgstListed) sgstLedger = savedSgst;
                        roundOffLedger = savedRoundOff;
                    }
                    else
                    {
                        // Settled lists send either the saved name alone or their candidates, so
                        // the callback sees a one-entry list where no real choice is left.
                        var cgstChoices = ChooseRateCodes(cgstSettled, cgstListed, savedCgst, unratedCgst);
                        var sgstChoices = ChooseRateCodes(sgstSettled, sgstListed, savedSgst, unratedSgst);
                        // When there is no round-off ledger at all, the callback gets a one-entry
                        // list holding the aNi resource in place of a name.
                        var roundOffChoices = roundOffListed
                            ? new List<string> { savedRoundOff! }
                            : roundOffLedgers.Count > 0 ? roundOffLedgers : new List<string> { Resources.Messages.aNi() };

                        // This call can block on whatever the callback does. Its result is
                        // accepted only through the ContainsCode checks below.
                        var (chosenCgst, chosenSgst, chosenRoundOff) = RateSelector(cgstChoices, sgstChoices, roundOffChoices);

                        // A pick replaces the default only if it is non-blank and appears in the
                        // matching list, case-insensitively. A placeholder pick such as aNi, or
                        // any unknown name, keeps the earlier default.
                        if (ContainsCode(unratedCgst, chosenCgst)) cgstLedger = chosenCgst;
                        if (ContainsCode(unratedSgst, chosenSgst)) sgstLedger = chosenSgst;
                        if (ContainsCode(roundOffLedgers, chosenRoundOff)) roundOffLedger = chosenRoundOff;
                    }
                }

                // The chosen names travel in ExportOptions through these setters: cgst in
                // SetExportFolder, sgst in SetFileNamePattern and round-off in SetDateFormat.
                // Callers must read them back from the same properties.
                result.SetExportFolder(cgstLedger);
                result.SetFileNamePattern(sgstLedger);
                result.SetDateFormat(roundOffLedger);

                // The full candidate lists go along with the chosen ledgers, so a caller can show
                // every option and not just the default.
                result.SetIncludedTaxes(cgstLedgers);
                result.SetCategoryNames(sgstLedgers);
                result.SetLedgerNames(roundOffLedgers);
                result.SetHiddenColumns(flaggedLedgers);

                // companyCode is the tA field of the first company element, the same field
                // ImportTaxStatus reads as state.
                result.SetCurrency(companyCode);

                // Candidates are also stored per company so later code can offer them without
                // fetching again.
                GstCandidateStore.SaveCandidates(company, cgstLedgers, sgstLedgers, roundOffLedgers);
                GstCandidateStore.SaveCessCandidates(company, cessLedgers);

                result.SetExcludedTaxes(cessLedgers);
                result.SetSortColumns(itemRows.Select(r => r.ItemName).ToList());
                // ReadFlaggedItems does not remove duplicate names, unlike the item list passed to
                // SetSortColumns.
                result.SetGroupColumns(ReadFlaggedItems(items));
                // Both maps are keyed by item name, case-insensitively. ToDictionary throws on
                // duplicate keys, but ReadItems already keeps only one row per name under the same
                // comparison. Items with a blank name, or with no date or no key, are left out of
                // the first and second map respectively.
                result.SetLastRunTimes(itemRows
                    .Where(r => !string.IsNullOrWhiteSpace(r.ItemName) && r.EffectiveFrom.HasValue)
                    .ToDictionary(r => r.ItemName, r => r.EffectiveFrom!.Value, StringComparer.OrdinalIgnoreCase));
                result.SetAliasMap(itemRows
                    .Where(r => !string.IsNullOrWhiteSpace(r.ItemName) && !string.IsNullOrWhiteSpace(r.EffectiveKey))
                    .ToDictionary(r => r.ItemName, r => r.EffectiveKey, StringComparer.OrdinalIgnoreCase));
                // Reached only if nothing above threw. Helpers that catch and log their own errors
                // do not stop this from being set.
                result.SetEnabled(true);
            }
            catch (Exception ex)
            {
                // Any exception from the unguarded steps, such as the SQLite writes, is logged,
                // and its message becomes the report title of the disabled result.
                PageFetcher.LogError(Resources.Messages.aNJ(), ex);
                result.SetEnabled(false);
                result.SetReportTitle(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Refreshes only the rate fields of item records from a fresh item fetch and returns the
        /// rows as ReadItems builds them. Returns null after logging when the fetch fails. Unlike
        /// ImportGstData, it does not run the reference or occurrence passes.
        /// </summary>
        public static List<(string ItemName, string GstRate, DateTime? EffectiveFrom, string EffectiveKey)>? ImportRateDates(string company)
        {
            var items = FetchDocument(BuildItemQuery(company), Resources.Messages.aNH(), out var error);
            if (items == null)
            {
                PageFetcher.LogError(Resources.Messages.aNj(), new InvalidOperationException(error));
                return null;
            }

            ApplyRateDates(company, items);
            return ReadItems(items);
        }

        /// <summary>
        /// For each item in the detail document, this loads or creates the record, replaces its
        /// occurrences with the registrations read from the XML, sets the author from aNL and saves
        /// it. Failures are logged and swallowed, so ImportGstData carries on without details.
        /// </summary>
        private static void ImportItemDetails(string company)
        {
            try
            {
                var details = FetchDocument(BuildItemDetailQuery(company), Resources.Messages.aNK(), out var error);
                if (details == null)
                {
                    PageFetcher.LogError(Resources.Messages.aNk(), new InvalidOperationException(error));
                    return;
                }

                foreach (var element in ColumnFormatter.A(details, Resources.Messages.aAQ()))
                {
                    var name = ColumnFormatter.A(element);
                    // A missing record is replaced by a new Document, so every item in the
                    // response ends up with a saved record.
                    var record = RecordCodec.LoadRecord(company, name) ?? new RecordCodec.Document();
                    // UpdateOccurrences runs later in ImportGstData and replaces or clears this
                    // list, so what is stored in the end comes from that pass.
                    record.Registrations = RecordCodec.ReadXmlRegistrations(element);
                    record.Author = ColumnFormatter.A(element, Resources.Messages.aNL());
                    RecordCodec.SaveRecord(company, name, record);
                }
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Resources.Messages.aNk(), ex);
            }
        }

        /// <summary>
        /// Refreshes one item the way ImportItemDetails and ApplyRateDates together do, then reruns
        /// the reference and occurrence passes for that name only.
        /// </summary>
        public static void ImportRateByName(string company, string itemName)
        {
            // Blank names and names containing a double quote return at once, with no request sent
            // and nothing logged.
            if (string.IsNullOrWhiteSpace(itemName) || itemName.Contains('"')) return;

            // The trimmed name is placed between the ZX and bg resources and the whole text goes
            // through ColumnFormatter.C before it is put into the request body.
            var filter = ColumnFormatter.C(Resources.Messages.ZX() + itemName.Trim() + Resources.Messages.bg());

            var doc = FetchDocument(BuildRequest(company, Resources.Messages.aNl(), Resources.Messages.aNM() + filter + Resources.Messages.aNm()), Resources.Messages.aNN() + itemName, out var error);
            if (doc == null)
            {
                PageFetcher.LogError(Resources.Messages.aNn(), new InvalidOperationException(error));
                return;
            }

            foreach (var element in ColumnFormatter.A(doc, Resources.Messages.aAQ()))
            {
                var name = ColumnFormatter.A(element);
                // The response may hold other elements. Only elements whose name equals the
                // trimmed argument, ignoring case, are written.
                if (!name.Equals(itemName.Trim(), StringComparison.OrdinalIgnoreCase)) continue;

                // The Eg resource is removed from the count text before parsing. Example: text
                // that parses to 0 gives parsed true and count 0, so the record is locked and has
                // no title or date. Text that does not parse leaves count 0 but parsed false, so
                // the record is not locked.
                var parsed = int.TryParse(ColumnFormatter.A(element, Resources.Messages.aNO()).Replace(Resources.Messages.Eg(), Resources.Messages.s()).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count);
                var record = RecordCodec.LoadRecord(company, name) ?? new RecordCodec.Document();
                record.Registrations = RecordCodec.ReadXmlRegistrations(element);
                record.Author = ColumnFormatter.A(element, Resources.Messages.aNL());
                record.Title = count > 0 ? ColumnFormatter.A(element, Resources.Messages.aNo()) : Resources.Messages.s();
                record.IsLocked = parsed && count == 0;
                // The date is set only when the count is positive and TryParseDate succeeds. In
                // every other case the stored date becomes null.
                record.Date = count > 0 && RecordCodec.TryParseDate(ColumnFormatter.A(element, Resources.Messages.aNP()), out var date) ? date : (DateTime?)null;

                RecordCodec.SaveRecord(company, name, record);

                // The passes run after SaveRecord because they load the record again from
                // RecordCodec, not from this local copy.
                UpdateReferences(company, new[] { name });
                UpdateOccurrences(company, new[] { name });
            }
        }

        /// <summary>
        /// Asks the accounting system for one item's rate as of the given date. It returns the aNo
        /// code and the aNP date of the first element whose name matches. The result is null for a
        /// blank or quoted name, a failed fetch, no matching element, a count that is not positive,
        /// a blank code or a date that does not parse.
        /// </summary>
        public static (string GSTIN, DateTime EffectiveFrom)? FindLatestRateDate(string company, string itemName, DateTime date)
        {
            if (string.IsNullOrWhiteSpace(itemName) || itemName.Contains('"')) return null;

            var filter = ColumnFormatter.C(Resources.Messages.ZX() + itemName.Trim() + Resources.Messages.bg());
            // asOf is formatted with BB in the invariant culture and appears both in the request
            // and in the error context, so logs show the date that was queried.
            var asOf = date.ToString(Resources.Messages.BB(), CultureInfo.InvariantCulture);

            var doc = FetchDocument(BuildRequest(company, Resources.Messages.aNp(), Resources.Messages.aNQ() + filter + Resources.Messages.aNq() + asOf + Resources.Messages.aNR()), Resources.Messages.aNr() + itemName + Resources.Messages.aDi() + asOf, out var error);
            if (doc == null)
            {
                PageFetcher.LogError(Resources.Messages.aNS(), new InvalidOperationException(error));
                return null;
            }

            foreach (var element in ColumnFormatter.A(doc, Resources.Messages.aAQ()))
            {
                if (!ColumnFormatter.A(element).Equals(itemName.Trim(), StringComparison.OrdinalIgnoreCase)) continue;

                // Only the first matching element is looked at. If it fails any test, the method
                // returns null without checking later matches.
                if (!int.TryParse(ColumnFormatter.A(element, Resources.Messages.aNO()).Replace(Resources.Messages.Eg(), Resources.Messages.s()).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) || count <= 0)
                    return null;

                var code = ColumnFormatter.A(element, Resources.Messages.aNo()).Trim();
                return code.Length > 0 && RecordCodec.TryParseDate(ColumnFormatter.A(element, Resources.Messages.aNP()), out var effective)
                    ? (code, effective)
                    : ((string GSTIN, DateTime EffectiveFrom)?)null;
            }

            return null;
        }

        /// <summary>
        /// For each name, picks one of two ways to find the latest voucher reference in the item's
        /// history and stores it with its date as Reference and Modified. An exception for one name
        /// is logged and the loop moves on to the next name.
        /// </summary>
        private static void UpdateReferences(string company, IEnumerable<string> names)
        {
            foreach (var name in names ?? Enumerable.Empty<string>())
                try
                {
                    var record = RecordCodec.LoadRecord(company, name);
                    var registration = RecordCodec.FirstRegistration(record);

                    // A name with no stored record is skipped. Nothing is created here.
                    if (record == null) continue;

                    // The pattern route is taken when there is no current registration, the record
                    // has a date, the name has no double quote and the title contains at least one
                    // digit. Example: a title with a digit and an expired registration goes to
                    // UpdateReferenceFromPattern.
                    if ((registration == null || !registration.IsCurrent) && record.Date != null && !name.Contains('"') && record.Title.Any(char.IsDigit))
                    {
                        UpdateReferenceFromPattern(company, name, record);
                        continue;
                    }

                    // The registration route needs HasMarker on the registration and a record
                    // date. Otherwise Reference and Modified are cleared, and the record is saved
                    // only if one of them actually held something, which avoids writing records
                    // that do not change.
                    if (!(RecordCodec.HasMarker(registration) && record.Date != null && !name.Contains('"')))
                    {
                        if (record.Reference.Length > 0 || record.Modified != null)
                        {
                            record.Reference = Resources.Messages.s();
                            record.Modified = null;
                            RecordCodec.SaveRecord(company, name, record);
                        }

                        continue;
                    }

                    // The search window ends on the record's date and starts where ResolveDate
                    // says, but never more than one year back. Example: a resolved start eighteen
                    // months before the end becomes exactly one year before it.
                    var end = record.Date!.Value.Date;
                    var start = RecordCodec.ResolveDate(registration, end);
                    if (start < end.AddYears(-1))
                        start = end.AddYears(-1);

                    // A failed history fetch leaves the stored reference untouched and moves on to
                    // the next name.
                    var history = FetchDocument(BuildHistoryQuery(company, name, start, end), Resources.Messages.aNs(), out var error);
                    if (history == null)
                    {
                        PageFetcher.LogError(Resources.Messages.aNT(), new InvalidOperationException(error));
                        continue;
                    }

                    {
                        var reference = Resources.Messages.s();
                        DateTime? modified = null;
                        // best starts at -1, so any non-negative sequence number can win. A later
                        // node with an equal number does not replace the first one.
                        var best = -1;
                        foreach (XmlNode node in history.SelectNodes(Resources.Messages.aNt())!)
                        {
                            // Nodes that are not elements, or whose eK date does not parse, are
                            // ignored.
                            if (node is not XmlElement element || !RecordCodec.TryParseDate(ColumnFormatter.A(element, Resources.Messages.eK()), out var date))
                                continue;

                            var value = ColumnFormatter.A(element, Resources.Messages.st());
                            // ParseSequenceNumber gets the registration and the node's date along
                            // with the value. A null result drops the node.
                            var sequence = RecordCodec.ParseSequenceNumber(registration, value, date);
                            if (!sequence.HasValue || sequence.Value <= best)
                                continue;

                            best = sequence.Value;
                            reference = value;
                            modified = date;
                        }

                        // If no node qualified, the stored Reference and Modified are replaced
                        // with the initial values, so an earlier reference is overwritten.
                        record.Reference = reference;
                        record.Modified = modified;
                        RecordCodec.SaveRecord(company, name, record);
                    }
                }
                catch (Exception ex)
                {
                    PageFetcher.LogError(Resources.Messages.aNT(), ex);
                }
        }

        /// <summary>
        /// Finds the history entry with the highest number that fits the record's title pattern and
        /// stores it as the reference. The window runs from the date DataRefresher.GetRangeStart returns for the
        /// record's date up to that date.
        /// </summary>
        private static void UpdateReferenceFromPattern(string company, string name, RecordCodec.Document record)
        {
            var end = record.Date!.Value.Date;
            var start = DataRefresher.GetRangeStart(end, company);
            var history = FetchDocument(BuildHistoryQuery(company, name, start, end), Resources.Messages.aNs(), out var error);

            if (history == null)
            {
                PageFetcher.LogError(Resources.Messages.aNU(), new InvalidOperationException(error));
                return;
            }

            // Title is non-null here because UpdateReferences only calls this method after
            // checking that the title contains a digit.
            RecordCodec.NumberPattern pattern = RecordCodec.NumberPattern.Parse(record.Title!);
            string reference = Resources.Messages.s();
            DateTime? modified = null;
            // Starting from the title's own number means only history values with a higher number
            // of the same pattern count. Example: title number 41 and history values 40, 42 and 45
            // of the same pattern give 45.
            int best = pattern.Number;

            foreach (XmlNode node in history.SelectNodes(Resources.Messages.aNt())!)
            {
                if (node is not XmlElement element || !RecordCodec.TryParseDate(ColumnFormatter.A(element, Resources.Messages.eK()), out var date))
                    continue;

                var value = ColumnFormatter.A(element, Resources.Messages.st());
                RecordCodec.NumberPattern candidate = RecordCodec.NumberPattern.Parse(value);

                // Values whose pattern differs from the title's are skipped, whatever their
                // number.
                if (!candidate.IsSameAs(pattern) || candidate.Number <= best)
                    continue;

                best = candidate.Number;
                reference = value;
                modified = date;
            }

            // If nothing beat the title's number, Reference and Modified get the initial values
            // and the record is saved anyway, which overwrites any earlier reference.
            record.Reference = reference;
            record.Modified = modified;
            RecordCodec.SaveRecord(company, name, record);
        }

        /// <summary>
        /// Rebuilds each record's occurrence list as a count of history entries per calendar day
        /// over the 34 days before the record's date. Records that are not tracked have their list
        /// cleared. Failures are logged per name.
        /// </summary>
        private static void UpdateOccurrences(string company, IEnumerable<string> names)
        {
            foreach (var name in names ?? Enumerable.Empty<string>())
                try
                {
                    var record = RecordCodec.LoadRecord(company, name);
                    if (record == null) continue;

                    var registration = RecordCodec.FirstRegistration(record);
                    // A record is tracked only when its first registration is current and at least
                    // one revision title, trimmed and lowercased, equals Bba or BiZ.
                    var tracked = registration != null && registration.IsCurrent && registration.Revisions.Any(revision =>
                    {
                        var title = (revision.Title ?? Resources.Messages.s()).Trim().ToLowerInvariant();
                        return title == Resources.Messages.Bba() || title == Resources.Messages.BiZ();
                    });

                    // Untracked records, records without a date and quoted names lose any
                    // occurrences, including those ImportItemDetails read from XML. A save happens
                    // only when the list was not already empty.
                    if (!tracked || record.Date == null || name.Contains('"'))
                    {
                        if (record.Occurrences.Count > 0)
                        {
                            record.Occurrences.Clear();
                            RecordCodec.SaveRecord(company, name, record);
                        }

                        continue;
                    }

                    var end = record.Date!.Value.Date;
                    // The window reaches 34 days before the record's date and is passed to
                    // BuildHistoryQuery together with that date.
                    var start = end.AddDays(-34);

                    var history = FetchDocument(BuildHistoryQuery(company, name, start, end), Resources.Messages.aNu(), out var error);

                    if (history == null)
                    {
                        PageFetcher.LogError(Resources.Messages.aNV(), new InvalidOperationException(error));
                        continue;
                    }

                    // A SortedDictionary keeps the days in ascending order. Example: three entries
                    // on one day and one on the next give two occurrences, with counts 3 and 1 in
                    // that order.
                    var counts = new SortedDictionary<DateTime, int>();

                    foreach (XmlNode node in history.SelectNodes(Resources.Messages.aNt())!)
                    {
                        if (node is not XmlElement element || !RecordCodec.TryParseDate(ColumnFormatter.A(element, Resources.Messages.eK()), out var date)) continue;

                        // Using .Date drops the time of day, so entries at different times on the
                        // same day are counted together.
                        var day = date.Date;

                        counts[day] = (counts.TryGetValue(day, out var existing) ? existing : 0) + 1;
                    }

                    // The whole list is replaced. Days with no history entries are not stored.
                    record.Occurrences = counts.Select(entry =>
                    {
                        var occurrence = new RecordCodec.Occurrence();
                        occurrence.Date = entry.Key;
                        occurrence.Count = entry.Value;
                        return occurrence;
                    }).ToList();
                    RecordCodec.SaveRecord(company, name, record);
                }
                catch (Exception ex)
                {
                    PageFetcher.LogError(Resources.Messages.aNV(), ex);
                }
        }

        /// <summary>
        /// Both dates are formatted with the na resource in the invariant culture, and the item
        /// name goes through ColumnFormatter.C before it is placed in the body. BuildRequest treats
        /// the company the same way.
        /// </summary>
        private static string BuildHistoryQuery(string company, string name, DateTime start, DateTime end)
        {
            var from = start.ToString(Resources.Messages.na(), CultureInfo.InvariantCulture);
            var to = end.ToString(Resources.Messages.na(), CultureInfo.InvariantCulture);

            return BuildRequest(company, Resources.Messages.aNv(), Resources.Messages.aNW() + ColumnFormatter.C(name) + Resources.Messages.aNw() + from + Resources.Messages.alf() + to + Resources.Messages.aNX());
        }

        /// <summary>
        /// Writes Title, IsLocked and Date on every item record from the item document, using the
        /// same count rules as ImportRateByName. Any exception stops the remaining items and is
        /// logged without being thrown.
        /// </summary>
        private static void ApplyRateDates(string company, XmlDocument items)
        {
            try
            {
                // The foreach casts each result to XmlElement. A result of another type would
                // throw and be caught below.
                foreach (XmlElement element in ColumnFormatter.A(items, Resources.Messages.aAQ()))
                {
                    var name = ColumnFormatter.A(element);
                    bool parsed = int.TryParse(ColumnFormatter.A(element, Resources.Messages.aNO()).Replace(Resources.Messages.Eg(), Resources.Messages.s()), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count);
                    var record = RecordCodec.LoadRecord(company, name) ?? new RecordCodec.Document();

                    // When the count is not positive, the title is set to the s resource. This
                    // replaces whatever title the record held before.
                    record.Title = count > 0 ? ColumnFormatter.A(element, Resources.Messages.aNo()) : Resources.Messages.s();
                    record.IsLocked = parsed && count == 0;
                    record.Date = count > 0 && RecordCodec.TryParseDate(ColumnFormatter.A(element, Resources.Messages.aNP()), out var date) ? date : (DateTime?)null;

                    RecordCodec.SaveRecord(company, name, record);
                }
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Resources.Messages.aNx(), ex);
            }
        }

        /// <summary>
        /// Marks the given result disabled, puts the message into its report title, logs it and
        /// returns the same instance, so callers can return it directly.
        /// </summary>
        private static ExportOptions Fail(ExportOptions result, string message)
        {
            result.SetEnabled(false);
            result.SetReportTitle(message);
            PageFetcher.LogError(Resources.Messages.aNJ(), new InvalidOperationException(message));
            return result;
        }

        /// <summary>
        /// Sends one request and returns the parsed document, or null with a composed error that
        /// names the context and the extracted failure text. The error out value is always
        /// assigned, so callers may reuse one variable across calls.
        /// </summary>
        private static XmlDocument? FetchDocument(string request, string context, out string error)
        {
            var response = PageFetcher.GetPage(request);
            // Any error text of non-zero length counts as a failure, even if the response also
            // carries data.
            var failure = ExtractError(response);

            if (failure.Length > 0)
            {
                error = Resources.Messages.aNY() + context + Resources.Messages.aNy() + failure;
                return null;
            }

            error = Resources.Messages.s();
            // The response is handed to ColumnFormatter.b only when ExtractError reported nothing.
            return ColumnFormatter.b(response);
        }

        /// <summary>
        /// Returns aNZ for a blank response. If the ds marker is absent it returns the s resource.
        /// Otherwise it returns the HTML-decoded, trimmed text between ds and the next aNz, matched
        /// case-insensitively, or anA when that text ends up empty.
        /// </summary>
        private static string ExtractError(string response)
        {
            if (string.IsNullOrWhiteSpace(response)) return Resources.Messages.aNZ();

            var start = response.IndexOf(Resources.Messages.ds(), StringComparison.OrdinalIgnoreCase);
            if (start < 0) return Resources.Messages.s();

            start += Resources.Messages.ds().Length;

            var end = response.IndexOf(Resources.Messages.aNz(), start, StringComparison.OrdinalIgnoreCase);
            // With no closing aNz after the marker, or when it comes right after it, the text is
            // the s resource, which then goes through the same decode, trim and length check.
            var text = end > start ? response.Substring(start, end - start) : Resources.Messages.s();

            text = System.Net.WebUtility.HtmlDecode(text).Trim();

            return text.Length > 0 ? text : Resources.Messages.anA();
        }

        /// <summary>
        /// Only the company passes through ColumnFormatter.C here. Report and body are inserted as
        /// given, so callers must run any user-supplied text through C themselves, as the item and
        /// history builders do.
        /// </summary>
        private static string BuildRequest(string company, string report, string body) => Resources.Messages.ana() + report + Resources.Messages.anB() + ColumnFormatter.C(company) + Resources.Messages.anb() + body + Resources.Messages.anC();

        /// <summary>
        /// Each fixed query pairs a report resource with a body resource. Only the company changes
        /// between calls.
        /// </summary>
        private static string BuildLedgerQuery(string company) => BuildRequest(company, Resources.Messages.anc(), Resources.Messages.anD());

        private static string BuildItemQuery(string company) => BuildRequest(company, Resources.Messages.and(), Resources.Messages.anE());

        private static string BuildItemDetailQuery(string company) => BuildRequest(company, Resources.Messages.ane(), Resources.Messages.anF());

        private static string BuildCompanyQuery(string company) => BuildRequest(company, Resources.Messages.anf(), Resources.Messages.anG());

        private static string BuildPartyQuery(string company) => BuildRequest(company, Resources.Messages.ang(), Resources.Messages.anH());

        private static string BuildSupplierQuery(string company) => BuildRequest(company, Resources.Messages.anh(), Resources.Messages.anI());

        private static string BuildGroupQuery(string company) => BuildRequest(company, Resources.Messages.ani(), Resources.Messages.anJ());

        /// <summary>
        /// Runs only the party and tax-status parts of an import. The company document is fetched
        /// only after the ledger fetch succeeds.
        /// </summary>
        public static void ImportGstSources(string company)
        {
            try
            {
                var ledgers = FetchDocument(BuildLedgerQuery(company), Resources.Messages.aNg(), out var error);
                var companyDoc = ledgers == null ? null : FetchDocument(BuildCompanyQuery(company), Resources.Messages.aNh(), out error);

                // A null companyDoc covers both failures. error then holds the message from
                // whichever fetch failed, because the second call was never made when the first
                // failed.
                if (companyDoc == null)
                {
                    PageFetcher.LogError(Resources.Messages.anj(), new InvalidOperationException(error));
                    return;
                }

                // The null-forgiving operator holds because companyDoc can only be non-null when
                // ledgers was non-null.
                ImportParties(company, ledgers!, companyDoc);
                ImportTaxStatus(company, companyDoc);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Resources.Messages.anj(), ex);
            }
        }

        /// <summary>
        /// Works out a tax status code and stores it under the anM setting. IsExempt and
        /// HasEnabledRate read that setting later. A failed rate fetch returns without writing, so
        /// the previously stored code remains.
        /// </summary>
        private static void ImportTaxStatus(string company, XmlDocument companyDoc)
        {
            try
            {
                string status = Resources.Messages.s();
                string state = Resources.Messages.s();
                // Status and state come from the first company element only. With no element, both
                // keep the s resource.
                foreach (var element in ColumnFormatter.A(companyDoc, Resources.Messages.jC()))
                {
                    status = Clean(ColumnFormatter.A(element, Resources.Messages.anK()));
                    state = Clean(ColumnFormatter.A(element, Resources.Messages.tA()));
                    break;
                }

                string code;
                // A status equal to hs gives the ank code without contacting the rate report. ank
                // is also the value IsExempt and HasEnabledRate test for.
                if (status.Equals(Resources.Messages.hs(), StringComparison.OrdinalIgnoreCase)) code = Resources.Messages.ank();
                else
                {
                    var rates = FetchDocument(BuildRateQuery(company), Resources.Messages.anL(), out var error);
                    if (rates == null)
                    {
                        PageFetcher.LogError(Resources.Messages.anl(), new InvalidOperationException(error));
                        return;
                    }

                    // The lookup uses today's date, so the stored code reflects whatever rate
                    // entry applies on the day of the import.
                    code = FindCurrentRateCode(rates, state, DateTime.Today);

                    // An empty lookup result with status Ef falls back to the VB resource. Any
                    // other status keeps the empty code, and that is what gets stored.
                    if (code.Length == 0 && status.Equals(Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase))
                        code = Resources.Messages.VB();
                }

                SettingStore.SetSetting(Resources.Messages.anM(), code, company);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Resources.Messages.anl(), ex);
            }
        }

        /// <summary>
        /// Maps company, case-insensitively, to the time of the fetch and the parsed info. Entries
        /// are only replaced and never removed. Access is guarded by locking the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, (DateTime CachedAt, GstRateInfo Data)> rateInfoCache = new Dictionary<string, (DateTime, GstRateInfo)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A hit is keyed by company alone within ten minutes of the UTC time it was stored, so the
        /// date argument affects only results computed on a miss. Fetch or parse failures return
        /// default GstRateInfo values and are not cached, so the next call tries again.
        /// </summary>
        public static GstRateInfo GetCachedRateInfo(string company, DateTime date)
        {
            lock (rateInfoCache)
                if (rateInfoCache.TryGetValue(company, out var cached) && DateTime.UtcNow - cached.CachedAt < TimeSpan.FromMinutes(10))
                    return cached.Data;

            // The lock is not held during the fetch. Two callers that miss at the same moment both
            // fetch, and the later store wins.
            GstRateInfo info = new();
            try
            {
                var rates = FetchDocument(BuildRequest(company, Resources.Messages.anm(), Resources.Messages.anN()), Resources.Messages.ann(), out var error);
                if (rates == null)
                {
                    PageFetcher.LogError(Resources.Messages.anO(), new InvalidOperationException(error));
                    return info;
                }

                info = ParseRateInfo(rates, date);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Resources.Messages.anO(), ex);
                return info;
            }

            lock (rateInfoCache) rateInfoCache[company] = (DateTime.UtcNow, info);
            return info;
        }

        /// <summary>
        /// Builds a GstRateInfo from a rate document as of the given date, starting from the class
        /// defaults. Numbers and texts are taken from the first element that has them, with
        /// elements that pass IsRateElement searched before all others.
        /// </summary>
        public static GstRateInfo ParseRateInfo(XmlDocument doc, DateTime date)
        {
            GstRateInfo info = new();
            var asOf = date.ToString(Resources.Messages.BU(), CultureInfo.InvariantCulture);
            var all = ColumnFormatter.A(doc, Resources.Messages.ano()).ToList();
            // The reordering puts rate-type elements first and keeps document order within each
            // group. ReadNumber and ReadText use this order.
            var elements = all.Where(IsRateElement).Concat(all.Where(element => !IsRateElement(element))).ToList();

            var standardRate = ReadNumber(Resources.Messages.anP());
            var reducedRate = ReadNumber(Resources.Messages.anp());

            // Only positive values replace the defaults, so a zero or unreadable field keeps the
            // GstRateInfo initial value.
            if (standardRate > 0) info.StandardRate = standardRate;
            if (reducedRate > 0) info.ReducedRate = reducedRate;

            // Cess is only ever switched off here, never explicitly on. The flag keeps its default
            // unless anQ equals hs.
            if (ReadText(Resources.Messages.anQ()).Equals(Resources.Messages.hs(), StringComparison.OrdinalIgnoreCase))
                info.IsCessEnabled = false;

            string value = Resources.Messages.s();
            var latest = Resources.Messages.s();
            // Scans the anq children of rate elements for the latest entry that applies on asOf.
            // An entry is skipped when its anR text is empty or its aab date is 8 characters long
            // and compares ordinally after asOf. After the first entry is taken, a later one
            // replaces it unless its date compares ordinally lower. Entries with equal dates
            // therefore let the later child win.
            foreach (var element in all.Where(IsRateElement))
                foreach (var child in element.ChildNodes.OfType<XmlElement>().Where(n => (n.Name ?? "").Equals(Resources.Messages.anq(), StringComparison.OrdinalIgnoreCase)))
                {
                    var from = Clean(ColumnFormatter.A(child, Resources.Messages.aab()));
                    var text = Clean(ColumnFormatter.A(child, Resources.Messages.anR()));
                    if (text.Length <= 0 || (from.Length == 8 && string.CompareOrdinal(from, asOf) > 0) || (value.Length > 0 && string.CompareOrdinal(from, latest) < 0)) continue;
                    value = text;
                    latest = from;
                }

            // With no dated entry found, the rate switch falls back to the first non-empty anr
            // field in the ordered elements.
            if (value.Length == 0)
                value = ReadText(Resources.Messages.anr());
            // As with cess, this can only turn the rate off. Any value other than hs leaves
            // IsRateEnabled at its default.
            if (value.Equals(Resources.Messages.hs(), StringComparison.OrdinalIgnoreCase))
                info.IsRateEnabled = false;

            return info;

            // Returns the first positive number parsed from the field in the invariant culture,
            // searching in the reordered list, or 0 when there is none.
            double ReadNumber(string field)
            {
                foreach (var element in elements)
                    if (double.TryParse(Clean(ColumnFormatter.A(element, field)), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && number > 0)
                        return number;

                return 0;
            }

            // Returns the first non-empty cleaned text for the field in the reordered list, or the
            // s resource when there is none.
            string ReadText(string field)
            {
                foreach (var element in elements)
                {
                    var text = Clean(ColumnFormatter.A(element, field));
                    if (text.Length > 0) return text;
                }

                return Resources.Messages.s();
            }
        }

        private static string BuildRateQuery(string company) => BuildRequest(company, Resources.Messages.anS(), Resources.Messages.ans());

        /// <summary>
        /// Finds a tax code among elements whose anT field, or when that is blank their Te
        /// attribute, equals lV. For each one it takes the latest ant child applicable on the date
        /// and skips it when that entry's anU equals Ef or it has no anu code. It returns the first
        /// code whose acD field equals state, otherwise the first code found.
        /// </summary>
        public static string FindCurrentRateCode(XmlDocument doc, string state, DateTime date)
        {
            var asOf = date.ToString(Resources.Messages.BU(), CultureInfo.InvariantCulture);
            string first = Resources.Messages.s(), match = Resources.Messages.s();

            foreach (var element in ColumnFormatter.A(doc, Resources.Messages.ano()))
            {
                var type = Clean(ColumnFormatter.A(element, Resources.Messages.anT()));
                if (type.Length == 0) type = element.GetAttribute(Resources.Messages.Te());
                if (!type.Equals(Resources.Messages.lV(), StringComparison.OrdinalIgnoreCase)) continue;

                XmlElement? latest = null;
                var latestDate = Resources.Messages.s();

                foreach (var child in element.ChildNodes.OfType<XmlElement>().Where(n => (n.Name ?? "").Equals(Resources.Messages.ant(), StringComparison.OrdinalIgnoreCase)))
                {
                    var from = ColumnFormatter.A(child, Resources.Messages.aaL());
                    // A child is eligible when its aaL date is not 8 characters long or does not
                    // compare ordinally after asOf. Among eligible children the greatest date
                    // wins, and ties go to the later child because of the greater-or-equal test.
                    if ((from.Length != 8 || string.CompareOrdinal(from, asOf) <= 0) && (latest == null || string.CompareOrdinal(from, latestDate) >= 0))
                    {
                        latest = child;
                        latestDate = from;
                    }
                }

                if (latest == null || Clean(ColumnFormatter.A(latest, Resources.Messages.anU())).Equals(Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase)) continue;

                var code = Clean(ColumnFormatter.A(latest, Resources.Messages.anu()));
                if (code.Length == 0) continue;

                if (first.Length == 0) first = code;
                // Example: element X with code c1 in another state followed by element Y with code
                // c2 in the given state returns c2. If no state matches, or the state is empty, c1
                // is returned.
                if (match.Length == 0 && state.Length > 0 && Clean(ColumnFormatter.A(latest, Resources.Messages.acD())).Equals(state, StringComparison.OrdinalIgnoreCase))
                    match = code;
            }

            return match.Length > 0 ? match : first;
        }

        /// <summary>
        /// Reads the stored status code. It is exempt when the code equals ank or starts with sY,
        /// ignoring case. A missing setting becomes the s resource before trimming.
        /// </summary>
        public static bool IsExempt(string company)
        {
            var status = (SettingStore.GetSetting(Resources.Messages.anM(), Resources.Messages.s(), company) ?? Resources.Messages.s()).Trim();
            return status.Equals(Resources.Messages.ank(), StringComparison.OrdinalIgnoreCase) || status.StartsWith(Resources.Messages.sY(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true for the Va type regardless of settings. Every other type is enabled only
        /// when the stored status code equals ank.
        /// </summary>
        public static bool HasEnabledRate(string type, string company)
        {
            if (string.Equals(type, Resources.Messages.Va(), StringComparison.OrdinalIgnoreCase)) return true;
            var status = (SettingStore.GetSetting(Resources.Messages.anM(), Resources.Messages.s(), company) ?? Resources.Messages.s()).Trim();
            return status.Equals(Resources.Messages.ank(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null balance, or one whose e() is true, gives false without reading settings.
        /// Otherwise the result depends on HasEnabledRate with b().
        /// </summary>
        public static bool IsEnabledFor(AccountBalance? balance, string company) => balance != null && !balance.IsInternal() && HasEnabledRate(balance.StockItem(), company);

        /// <summary>
        /// Stores the company name, a history text and a fee text as settings. It then collects
        /// rate rows for ledgers, parties and suppliers, rewrites them in one SQLite transaction
        /// and saves history records for every category. Any exception is logged, and ImportGstData
        /// continues.
        /// </summary>
        private static void ImportParties(string company, XmlDocument ledgers, XmlDocument companyDoc)
        {
            try
            {
                var companyName = Resources.Messages.s();
                string feeText = Resources.Messages.s();
                string history = Resources.Messages.s();

                foreach (var element in ColumnFormatter.A(companyDoc, Resources.Messages.jC()))
                {
                    companyName = Clean(ColumnFormatter.A(element, Resources.Messages.anV()));
                    // An unparsable count stays 0, so no history entries are read and the stored
                    // history becomes an empty join.
                    int.TryParse(ColumnFormatter.A(element, Resources.Messages.anv()), out var count);

                    var entries = new List<string>();
                    // At most 12 numbered entries are read. Example: a count of 15 reads entries 1
                    // to 12 and logs an error that includes the company and the 15.
                    for (int index = 1; index <= Math.Min(count, 12); index++)
                    {
                        var date = HistoryReader.ParseDate(ColumnFormatter.A(element, Resources.Messages.anW() + index + Resources.Messages.anw()));
                        entries.Add(date.ToString(Resources.Messages.BU(), CultureInfo.InvariantCulture) + Resources.Messages.anX() + Clean(ColumnFormatter.A(element, Resources.Messages.anW() + index + Resources.Messages.anx())));
                    }

                    if (count > 12)
                        PageFetcher.LogError(Resources.Messages.anY(), new InvalidOperationException(company + Resources.Messages.By() + count + Resources.Messages.any()));

                    history = string.Join(Resources.Messages.aFV(), entries);

                    // The fee text is built only when anZ equals anz and aOA equals td. Otherwise
                    // the break leaves feeText at the s resource. The break on both paths means
                    // only the first company element is read.
                    if (!Clean(ColumnFormatter.A(element, Resources.Messages.anZ())).Equals(Resources.Messages.anz(), StringComparison.OrdinalIgnoreCase) || !Clean(ColumnFormatter.A(element, Resources.Messages.aOA())).Equals(Resources.Messages.td(), StringComparison.OrdinalIgnoreCase)) break;

                    FeeSchedule schedule = FeeSchedule.Create(ColumnFormatter.A(element, Resources.Messages.aOa()), ColumnFormatter.A(element, Resources.Messages.aOB()), ColumnFormatter.A(element, Resources.Messages.aOb()));
                    // A schedule that is not positive is stored as the s resource, not as a
                    // formatted zero.
                    feeText = schedule.IsPositive ? FeeSchedule.Format(schedule) : Resources.Messages.s();

                    break;
                }

                // All three settings are written even when the company document had no element, in
                // which case each receives the initial value.
                SettingStore.SetSetting(Resources.Messages.aOC(), companyName, company);
                SettingStore.SetSetting(Resources.Messages.aOc(), history, company);
                SettingStore.SetSetting(Resources.Messages.aOD(), feeText, company);

                var balances = new List<Document>();
                foreach (var element in ColumnFormatter.A(companyDoc, Resources.Messages.jC()))
                {
                    // The balance records follow the same 12-entry cap as the history above and
                    // read only the first company element. The ninth argument is always the s
                    // resource.
                    var count = int.TryParse(ColumnFormatter.A(element, Resources.Messages.aOd()), out var parsed) ? parsed : 0;

                    for (int index = 1; index <= Math.Min(count, 12); index++)
                        balances.Add(HistoryReader.CreateRecord(
                            ColumnFormatter.A(element, Resources.Messages.aOE() + index + Resources.Messages.anw()),
                            ColumnFormatter.A(element, Resources.Messages.aOE() + index + Resources.Messages.Ju()),
                            ColumnFormatter.A(element, Resources.Messages.aOE() + index + Resources.Messages.Yx()),
                            ColumnFormatter.A(element, Resources.Messages.aOE() + index + Resources.Messages.iR()),
                            ColumnFormatter.A(element, Resources.Messages.aOE() + index + Resources.Messages.aOe()),
                            ColumnFormatter.A(element, Resources.Messages.aOE() + index + Resources.Messages.cF()),
                            ColumnFormatter.A(element, Resources.Messages.aOE() + index + Resources.Messages.aOF()),
                            ColumnFormatter.A(element, Resources.Messages.aOE() + index + Resources.Messages.JU()),
                            Resources.Messages.s(),
                            ColumnFormatter.A(element, Resources.Messages.aOE() + index + Resources.Messages.aOf()),
                            ColumnFormatter.A(element, Resources.Messages.aOE() + index + Resources.Messages.aOG()),
                            ColumnFormatter.A(element, Resources.Messages.aOE() + index + Resources.Messages.aOg())
                        ));

                    if (count > 12)
                        PageFetcher.LogError(Resources.Messages.anY(), new InvalidOperationException(company + Resources.Messages.By() + count + Resources.Messages.aOH()));

                    break;
                }

                // The company's own balances form the first group under the cy category. cy is not
                // in categories, so it gets history records but no delete or rate rows.
                var rateGroups = new List<(string Category, string Name, List<Document> Records)> { (Resources.Messages.cy(), company, balances) };
                var rateRows = new List<(string Category, string Name, string Identifier, double? Rate, string Taxability, bool? IsApplicable, FeeSchedule? Fee)>();

                // Ledgers are always a category. Only ledger elements whose aOh field equals Ef
                // become entries.
                var categories = new List<string> { Resources.Messages.aJf() };
                foreach (var element in ColumnFormatter.A(ledgers, Resources.Messages.IK()))
                    if (ColumnFormatter.A(element, Resources.Messages.aOh()).Equals(Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase)) AddEntry(Resources.Messages.aJf(), element);

                // Parties and suppliers become categories only when their fetch succeeds, so a
                // failed fetch keeps that category out of the delete loop and the history save,
                // and its stored data stays in place.
                var parties = FetchDocument(BuildPartyQuery(company), Resources.Messages.aOI(), out var error);
                if (parties != null)
                {
                    categories.Add(Resources.Messages.aJz());
                    foreach (var element in ColumnFormatter.A(parties, Resources.Messages.Of())) AddEntry(Resources.Messages.aJz(), element);
                }
                else PageFetcher.LogError(Resources.Messages.anY(), new InvalidOperationException(error));

                var suppliers = FetchDocument(BuildSupplierQuery(company), Resources.Messages.aOi(), out error);
                if (suppliers != null)
                {
                    categories.Add(Resources.Messages.aKC());
                    foreach (var element in ColumnFormatter.A(suppliers, Resources.Messages.aKc())) AddEntry(Resources.Messages.aKC(), element);
                }
                else PageFetcher.LogError(Resources.Messages.anY(), new InvalidOperationException(error));

                var extraCategories = new List<string>();
                // Groups add history records only. They go into extraCategories and never produce
                // rate rows.
                var groups = FetchDocument(BuildGroupQuery(company), Resources.Messages.aOJ(), out error);
                if (groups != null)
                {
                    extraCategories.Add(Resources.Messages.amW());
                    foreach (var element in ColumnFormatter.A(groups, Resources.Messages.aOj())) rateGroups.Add((Resources.Messages.amW(), ColumnFormatter.A(element), HistoryReader.ParseRecords(element)));
                }
                else PageFetcher.LogError(Resources.Messages.anY(), new InvalidOperationException(error));

                // Deleting per category and inserting rows share one transaction. If any command
                // throws, nothing is committed and the catch logs the error.
                using (var connection = SqliteStore.OpenConnection())
                using (var transaction = connection.BeginTransaction())
                {
                    // aOK runs once for each category in the list, with company and category as
                    // parameters, before any rows are inserted.
                    foreach (var category in categories)
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = Resources.Messages.aOK();
                            command.Parameters.AddWithValue(Resources.Messages.cv(), company);
                            command.Parameters.AddWithValue(Resources.Messages.dh(), category);
                            command.ExecuteNonQuery();
                        }

                    foreach (var row in rateRows)
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = Resources.Messages.aOk();
                            command.Parameters.AddWithValue(Resources.Messages.cv(), company);
                            command.Parameters.AddWithValue(Resources.Messages.dh(), row.Category);
                            command.Parameters.AddWithValue(Resources.Messages.afm(), row.Name);
                            command.Parameters.AddWithValue(Resources.Messages.aIV(), row.Identifier ?? Resources.Messages.s());
                            // Absent rate, applicability or fee values are stored as DBNull. The
                            // boolean becomes 1 or 0, and the fee is split into its Percent and
                            // Fixed parts.
                            command.Parameters.AddWithValue(Resources.Messages.aIw(), row.Rate.HasValue ? (object)row.Rate.Value : DBNull.Value);
                            command.Parameters.AddWithValue(Resources.Messages.agS(), row.Taxability ?? Resources.Messages.s());
                            command.Parameters.AddWithValue(Resources.Messages.afN(), row.IsApplicable.HasValue ? (object)(row.IsApplicable.Value ? 1 : 0) : DBNull.Value);
                            command.Parameters.AddWithValue(Resources.Messages.aNe(), row.Fee.HasValue ? (object)row.Fee.Value.Percent : DBNull.Value);
                            command.Parameters.AddWithValue(Resources.Messages.akT(), row.Fee.HasValue ? (object)row.Fee.Value.Fixed : DBNull.Value);
                            command.ExecuteNonQuery();
                        }

                    transaction.Commit();

                    // The aOL setting is set to Ef only when the supplier fetch succeeded. It is
                    // never reset here.
                    if (categories.Contains(Resources.Messages.aKC())) SettingStore.SetSetting(Resources.Messages.aOL(), Resources.Messages.Ef(), company);

                    // History is saved for every category plus cy and the extra group categories.
                    // Each call receives only the groups tagged with that category.
                    foreach (var category in categories.Append(Resources.Messages.cy()).Concat(extraCategories))
                        HistoryReader.SaveHistory(company, category, rateGroups.Where(group => group.Category == category).Select(group => (group.Name, group.Records)));
                }

                // Registers one element under a category: its history records as a group and one
                // rate row. The row holds the rate and taxability as of today, the cleaned dv
                // identifier, applicability and fee schedule.
                void AddEntry(string category, XmlElement element)
                {
                    rateGroups.Add((category, ColumnFormatter.A(element), HistoryReader.ParseRecords(element)));
                    var rate = FindRateValue(element, DateTime.Today, out var taxability);
                    rateRows.Add((category, ColumnFormatter.A(element), Clean(ColumnFormatter.A(element, Resources.Messages.dv())), rate, taxability, IsRateApplicable(element, DateTime.Today), FindTaxRegime(element, DateTime.Today)));
                }
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Resources.Messages.anY(), ex);
            }
        }

        /// <summary>
        /// Returns the tax rate of the entry that applies on the date. It gives 0 for the zero-rate
        /// taxability values, null when the entry is not applicable or the taxability is not td,
        /// and otherwise the rate read from the chosen detail. taxability is set as soon as an
        /// entry is found, even when the result is null.
        /// </summary>
        public static double? FindRateValue(XmlElement element, DateTime date, out string taxability)
        {
            taxability = Resources.Messages.s();

            var entry = FindApplicableEntry(element, date);
            if (entry == null) return null;

            string applicability = Clean(ColumnFormatter.A(entry, Resources.Messages.amY()));
            taxability = Clean(ColumnFormatter.A(entry, Resources.Messages.amy()));

            // When applicability is present it must equal anz. When it is absent, a non-empty
            // taxability is enough to go on.
            if (applicability.Length > 0 ? !applicability.Equals(Resources.Messages.anz(), StringComparison.OrdinalIgnoreCase) : taxability.Length <= 0) return null;

            // Taxability equal to Zt or amX, or one that equals amx after the Bd and t resources
            // are removed, counts as a zero rate.
            if (taxability.Equals(Resources.Messages.Zt(), StringComparison.OrdinalIgnoreCase) || taxability.Equals(Resources.Messages.amX(), StringComparison.OrdinalIgnoreCase) || taxability.Replace(Resources.Messages.Bd(), Resources.Messages.s()).Replace(Resources.Messages.t(), Resources.Messages.s()).Equals(Resources.Messages.amx(), StringComparison.OrdinalIgnoreCase))
                return 0;

            if (!taxability.Equals(Resources.Messages.td(), StringComparison.OrdinalIgnoreCase))
                return null;

            XmlElement? detail = null;
            // Prefers the first aNA child whose tA equals aan and otherwise falls back to the
            // first aNA child. This is the same rule as SelectTaxDetail.
            foreach (var candidate in entry.ChildNodes.OfType<XmlElement>().Where(n => (n.Name ?? "").Equals(Resources.Messages.aNA(), StringComparison.OrdinalIgnoreCase)))
            {
                detail ??= candidate;
                if (Clean(ColumnFormatter.A(candidate, Resources.Messages.tA())).Equals(Resources.Messages.aan(), StringComparison.OrdinalIgnoreCase))
                {
                    detail = candidate;
                    break;
                }
            }

            return detail == null ? null : ReadRate(detail);
        }

        /// <summary>
        /// Returns the fee schedule behind the applicable rate. It is null when FindRateValue gives
        /// null and Zero for non-td taxability or a td entry with no detail. Otherwise it comes
        /// from the first tE part whose te equals sD, or Zero when there is no such part.
        /// </summary>
        public static FeeSchedule? FindTaxRegime(XmlElement element, DateTime date)
        {
            var rate = FindRateValue(element, date, out var taxability);
            if (rate == null) return null;
            if (!taxability.Equals(Resources.Messages.td(), StringComparison.OrdinalIgnoreCase))
                return FeeSchedule.Zero;

            // The entry is looked up again here. It matches the one FindRateValue used because
            // both calls pass the same element and date.
            var detail = SelectTaxDetail(FindApplicableEntry(element, date));
            if (detail == null) return FeeSchedule.Zero;

            foreach (var part in detail.ChildNodes.OfType<XmlElement>().Where(n => (n.Name ?? "").Equals(Resources.Messages.tE(), StringComparison.OrdinalIgnoreCase) && Clean(ColumnFormatter.A(n, Resources.Messages.te())).Equals(Resources.Messages.sD(), StringComparison.OrdinalIgnoreCase)))
                return FeeSchedule.Create(ColumnFormatter.A(part, Resources.Messages.tf()), ColumnFormatter.A(part, Resources.Messages.tF()), ColumnFormatter.A(part, Resources.Messages.aNB()));

            return FeeSchedule.Zero;
        }

        /// <summary>
        /// Picks the detail child of an entry: the first aNA child whose tA equals aan, otherwise
        /// the first aNA child, otherwise null.
        /// </summary>
        static XmlElement? SelectTaxDetail(XmlElement? entry)
        {
            if (entry == null) return null;

            XmlElement? detail = null;
            foreach (var candidate in entry.ChildNodes.OfType<XmlElement>().Where(n => (n.Name ?? "").Equals(Resources.Messages.aNA(), StringComparison.OrdinalIgnoreCase)))
            {
                detail ??= candidate;
                if (!Clean(ColumnFormatter.A(candidate, Resources.Messages.tA())).Equals(Resources.Messages.aan(), StringComparison.OrdinalIgnoreCase)) continue;
                detail = candidate;
                break;
            }

            return detail;
        }

        /// <summary>
        /// Combines the tE parts of a detail into one rate. An iy or aNb head wins outright.
        /// Otherwise the rate is the sum of the ix or aNC part and the part whose head starts with
        /// lv or equals aNc, with an absent side counted as 0. With none of these the result is
        /// null.
        /// </summary>
        static double? ReadRate(XmlElement detail)
        {
            double? integrated = null, central = null, state = null;

            foreach (var part in detail.ChildNodes.OfType<XmlElement>().Where(n => (n.Name ?? "").Equals(Resources.Messages.tE(), StringComparison.OrdinalIgnoreCase)))
            {
                var head = Clean(ColumnFormatter.A(part, Resources.Messages.te())).ToUpperInvariant();
                // Parts whose tF value does not parse in the invariant culture are skipped. When a
                // head appears more than once, the last parsed value is kept.
                if (!double.TryParse(ColumnFormatter.A(part, Resources.Messages.tF()), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) continue;

                if (head == Resources.Messages.iy() || head == Resources.Messages.aNb()) integrated = value;
                else if (head == Resources.Messages.ix() || head == Resources.Messages.aNC()) central = value;
                else if (head.StartsWith(Resources.Messages.lv()) || head == Resources.Messages.aNc()) state = value;
            }

            // Example: central 9 and state 9 give 18. Central 9 alone gives 9. Integrated 18 gives
            // 18 whatever the other parts hold.
            return integrated ?? ((central != null || state != null) ? central.GetValueOrDefault() + state.GetValueOrDefault() : null);
        }

        /// <summary>
        /// Returns the Zl child that applies on the date. Children with an 8-character aab date
        /// that compares ordinally after the date are excluded. Among the rest, the ordinally
        /// greatest date wins, with ties going to the later child. A child whose date is not 8
        /// characters long is never excluded as being in the future.
        /// </summary>
        static XmlElement? FindApplicableEntry(XmlElement element, DateTime date)
        {
            XmlElement? latest = null;
            string latestDate = Resources.Messages.s();
            var asOf = date.ToString(Resources.Messages.BU(), CultureInfo.InvariantCulture);

            foreach (var entry in element.ChildNodes.OfType<XmlElement>().Where(n => (n.Name ?? "").Equals(Resources.Messages.Zl(), StringComparison.OrdinalIgnoreCase)))
            {
                var from = ColumnFormatter.A(entry, Resources.Messages.aab());
                if ((from.Length != 8 || string.CompareOrdinal(from, asOf) <= 0) && (latest == null || string.CompareOrdinal(from, latestDate) >= 0))
                {
                    latest = entry;
                    latestDate = from;
                }
            }

            return latest;
        }

        /// <summary>
        /// Returns null when no entry applies. With a blank applicability it returns true if there
        /// is a taxability value and null if not. Otherwise it returns false only when the
        /// applicability starts with amv.
        /// </summary>
        public static bool? IsRateApplicable(XmlElement element, DateTime date)
        {
            var entry = FindApplicableEntry(element, date);
            if (entry == null) return null;

            string applicability = Clean(ColumnFormatter.A(entry, Resources.Messages.amY()));

            if (applicability.Length == 0)
                return Clean(ColumnFormatter.A(entry, Resources.Messages.amy())).Length > 0 ? true : null;

            return !applicability.StartsWith(Resources.Messages.amv(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes every control character, including tabs and line breaks inside the text, and
        /// then trims. Null input is treated as the s resource.
        /// </summary>
        private static string Clean(string? text) => new string(((text ?? Resources.Messages.s()).Where(c => !char.IsControl(c))).ToArray()).Trim();

        /// <summary>
        /// A single pass over the ledger elements that adds names to the given lists. The optional
        /// collections are filled only when passed. Every list rejects repeated names by ordinal
        /// comparison, so names that differ only in case are both kept.
        /// </summary>
        private static void CollectLedgers(XmlDocument doc, List<string> cgstLedgers, List<string> sgstLedgers, List<string> roundOffLedgers, List<string> flaggedLedgers, Dictionary<string, (string PricingRule, double Basis)>? roundRules = null, List<string>? cessLedgers = null, List<(string TaxType, double GstRate, string LedgerName)>? rated = null)
        {
            foreach (var element in ColumnFormatter.A(doc, Resources.Messages.IK()))
            {
                var name = ColumnFormatter.A(element);
                if (ColumnFormatter.A(element, Resources.Messages.Te()).Equals(Resources.Messages.lV(), StringComparison.OrdinalIgnoreCase))
                {
                    // kind is ix for an exact match, lv when the upper-cased type contains lv or
                    // Sy, iy for an exact match, and the s resource otherwise. iy ledgers can be
                    // rated but are never added to any of the output lists.
                    var taxType = ColumnFormatter.A(element, Resources.Messages.yM()).ToUpperInvariant();
                    var kind = taxType == Resources.Messages.ix() ? Resources.Messages.ix()
                        : taxType.Contains(Resources.Messages.lv()) || taxType.Contains(Resources.Messages.Sy()) ? Resources.Messages.lv()
                        : taxType == Resources.Messages.iy() ? Resources.Messages.iy()
                        : Resources.Messages.s();

                    // A tax ledger, or an sc one, gets a rounding rule only when its aOl basis
                    // parses as positive and its aOM text ends with aNI.
                    if (roundRules != null && (kind.Length > 0 || taxType == Resources.Messages.sc())
                        && double.TryParse(ColumnFormatter.A(element, Resources.Messages.aOl()), NumberStyles.Float, CultureInfo.InvariantCulture, out var basis) && basis > 0
                        && ColumnFormatter.A(element, Resources.Messages.aOM()).Trim().EndsWith(Resources.Messages.aNI(), StringComparison.OrdinalIgnoreCase))
                        roundRules[name] = (ColumnFormatter.A(element, Resources.Messages.aOM()), basis);

                    if (rated != null && kind.Length > 0)
                    {
                        // A configured value that does not parse stays 0 and is still passed to
                        // CalculateRate. A ledger is rated only when CalculateRate returns a
                        // value.
                        double.TryParse(ColumnFormatter.A(element, Resources.Messages.ym()), NumberStyles.Float, CultureInfo.InvariantCulture, out var configured);
                        var rate = RateCalculator.CalculateRate(kind, configured, name);
                        if (rate.HasValue && !rated.Exists(r => r.LedgerName.Equals(name, StringComparison.OrdinalIgnoreCase)))
                            rated.Add((kind, rate.Value, name));
                    }

                    // The checks run in order, so a type that is exactly ix is never also tested
                    // against lv or Sy.
                    if (taxType == Resources.Messages.ix() && !cgstLedgers.Contains(name))
                        cgstLedgers.Add(name);
                    else if ((taxType.Contains(Resources.Messages.lv()) || taxType.Contains(Resources.Messages.Sy())) && !sgstLedgers.Contains(name))
                        sgstLedgers.Add(name);
                    else if (taxType == Resources.Messages.sc() && cessLedgers != null && !cessLedgers.Contains(name))
                        cessLedgers.Add(name);
                }

                // The round-off flag is independent of the tax type, so a tax ledger can also be a
                // round-off ledger. Its round-off rule then replaces any tax rule for the same
                // name and is stored for any parsable basis, including zero or negative.
                if (ColumnFormatter.A(element, Resources.Messages.aOm()).Equals(Resources.Messages.aON(), StringComparison.OrdinalIgnoreCase) && !roundOffLedgers.Contains(name))
                {
                    roundOffLedgers.Add(name);
                    if (roundRules != null && double.TryParse(ColumnFormatter.A(element, Resources.Messages.aOl()), NumberStyles.Float, CultureInfo.InvariantCulture, out var roundBasis))
                        roundRules[name] = (ColumnFormatter.A(element, Resources.Messages.aOM()), roundBasis);
                }

                if (ColumnFormatter.A(element, Resources.Messages.aOh()).Equals(Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase) && !flaggedLedgers.Contains(name))
                    flaggedLedgers.Add(name);
            }
        }

        /// <summary>
        /// Builds one row per item name, ignoring case and keeping the first element. The rate
        /// label comes from aOO, or from dv when aOO is empty. Date and key are filled only when
        /// the count is positive.
        /// </summary>
        private static List<(string ItemName, string GstRate, DateTime? EffectiveFrom, string EffectiveKey)> ReadItems(XmlDocument items)
        {
            var rows = new List<(string ItemName, string GstRate, DateTime? EffectiveFrom, string EffectiveKey)>();
            foreach (var element in ColumnFormatter.A(items, Resources.Messages.aAQ()))
            {
                var name = ColumnFormatter.A(element);
                if (rows.Any(r => r.ItemName.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;

                int.TryParse(ColumnFormatter.A(element, Resources.Messages.aNO()).Replace(Resources.Messages.Eg(), Resources.Messages.s()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count);
                var hasRate = count > 0;
                DateTime? effective = null;
                // The date comes from aNP when TryParseDate accepts it, otherwise from a loose
                // parse of aOn. It can still be null when both fail.
                if (hasRate)
                    effective = RecordCodec.TryParseDate(ColumnFormatter.A(element, Resources.Messages.aNP()), out var date) ? date : ParseLooseDate(ColumnFormatter.A(element, Resources.Messages.aOn()));

                var label = ColumnFormatter.A(element, Resources.Messages.aOO());
                rows.Add((name, label.Length > 0 ? label : ColumnFormatter.A(element, Resources.Messages.dv()), effective, hasRate ? ColumnFormatter.A(element, Resources.Messages.aNo()) : Resources.Messages.s()));
            }

            return rows;
        }

        /// <summary>
        /// Lists the names of item elements whose Biz field equals Ef, in document order and
        /// without removing duplicates.
        /// </summary>
        private static List<string> ReadFlaggedItems(XmlDocument items) =>
            ColumnFormatter.A(items, Resources.Messages.aAQ())
                .Where(element => ColumnFormatter.A(element, Resources.Messages.Biz()).Equals(Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase))
                .Select(element => ColumnFormatter.A(element))
                .ToList();

        /// <summary>
        /// Runs aOo once per item element with one command whose parameters are created once and
        /// only given new values. The writes are not wrapped in a transaction.
        /// </summary>
        private static void SaveItemFlags(string company, XmlDocument items)
        {
            using (var connection = SqliteStore.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = Resources.Messages.aOo();
                command.Parameters.AddWithValue(Resources.Messages.cv(), company);
                var nameParameter = command.Parameters.Add(Resources.Messages.afm(), SqliteType.Text);
                var codeParameter = command.Parameters.Add(Resources.Messages.dg(), SqliteType.Text);
                var activeParameter = command.Parameters.Add(Resources.Messages.aOP(), SqliteType.Integer);

                foreach (var element in ColumnFormatter.A(items, Resources.Messages.aAQ()))
                {
                    var flagged = ColumnFormatter.A(element, Resources.Messages.aOp()).Equals(Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase);
                    nameParameter.Value = ColumnFormatter.A(element);
                    // The aOQ code is stored only for elements whose aOp field equals Ef. Other
                    // elements get the s resource.
                    codeParameter.Value = flagged ? ColumnFormatter.A(element, Resources.Messages.aOQ()) : Resources.Messages.s();
                    // An item counts as active unless its aOq field equals hs, so an absent field
                    // gives 1.
                    activeParameter.Value = !ColumnFormatter.A(element, Resources.Messages.aOq()).Equals(Resources.Messages.hs(), StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the tA field of the first company element, or the s resource when there is no
        /// element.
        /// </summary>
        private static string ReadCompanyCode(XmlDocument companyDoc)
        {
            foreach (var element in ColumnFormatter.A(companyDoc, Resources.Messages.jC()))
                return ColumnFormatter.A(element, Resources.Messages.tA());

            return Resources.Messages.s();
        }

        /// <summary>
        /// Only the first company element is read. A value that does not parse, or is negative,
        /// gives null so that ImportGstData leaves the stored decimals alone.
        /// </summary>
        private static int? ReadDecimals(XmlDocument companyDoc)
        {
            foreach (var element in ColumnFormatter.A(companyDoc, Resources.Messages.jC()))
                return int.TryParse(ColumnFormatter.A(element, Resources.Messages.aKr()), out var decimals) && decimals >= 0 ? decimals : (int?)null;

            return null;
        }

        /// <summary>
        /// Tries the listed formats in the invariant culture first. It then falls back to
        /// DateTime.TryParse, which uses the current culture, so text that no format matches can
        /// parse differently on different machines.
        /// </summary>
        private static DateTime? ParseLooseDate(string? text)
        {
            text = (text ?? Resources.Messages.s()).Trim();
            if (text.Length == 0) return null;

            var formats = new[]
            {
                Resources.Messages.BU(), Resources.Messages.Bs(), Resources.Messages.BB(), Resources.Messages.NX(), Resources.Messages.nC(),
                Resources.Messages.nb(), Resources.Messages.Nx(), Resources.Messages.na(), Resources.Messages.vZ(), Resources.Messages.ne()
            };

            if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                return exact;

            if (DateTime.TryParse(text, out var parsed))
                return parsed;

            return null;
        }

        /// <summary>
        /// Runs aOR once for each ledger with company, ledger and group. Nothing is deleted first
        /// here, and an empty list writes nothing.
        /// </summary>
        private static void SaveLedgerGroup(string company, List<string> ledgers, string group)
        {
            using (var connection = SqliteStore.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                foreach (var ledger in ledgers)
                {
                    command.CommandText = Resources.Messages.aOR();
                    // Parameters are cleared on each pass because the same command object is
                    // reused for every ledger.
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue(Resources.Messages.bJ(), company);
                    command.Parameters.AddWithValue(Resources.Messages.Ei(), ledger);
                    command.Parameters.AddWithValue(Resources.Messages.bK(), group);
                    command.ExecuteNonQuery();
                }
            }
        }

        private static void SaveFlaggedLedgers(string company, List<string> ledgers)
        {
            using (var connection = SqliteStore.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // The check sits before the aOr statement, so an import that finds no flagged
                // ledgers leaves the previously stored flagged ledgers in place.
                if (ledgers == null || ledgers.Count == 0) return;

                // aOr runs once with only the company parameter. The parameters are then cleared
                // before each aOS insert, because the inserts need their own set.
                command.CommandText = Resources.Messages.aOr();
                command.Parameters.AddWithValue(Resources.Messages.bJ(), company);
                command.ExecuteNonQuery();

                foreach (var ledger in ledgers)
                {
                    command.CommandText = Resources.Messages.aOS();
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue(Resources.Messages.bJ(), company);
                    command.Parameters.AddWithValue(Resources.Messages.Ei(), ledger);
                    command.ExecuteNonQuery();
                }
            }
        }

        private static void SaveItemReferences(string company, List<(string ItemName, string GstRate, DateTime? EffectiveFrom, string EffectiveKey)> rows)
        {
            // With no rows, the method returns before aOs runs, so stored item references stay
            // untouched.
            if (rows == null || rows.Count == 0) return;

            using (var connection = SqliteStore.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // aOs binds the company under the cv name, while the inserts use bJ, Ei and Ej.
                // The clear inside the loop is what lets the two statements share a command.
                command.CommandText = Resources.Messages.aOs();
                command.Parameters.AddWithValue(Resources.Messages.cv(), company);
                command.ExecuteNonQuery();

                foreach (var row in rows)
                {
                    command.CommandText = Resources.Messages.aOT();
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue(Resources.Messages.bJ(), company);
                    command.Parameters.AddWithValue(Resources.Messages.Ei(), row.ItemName);
                    command.Parameters.AddWithValue(Resources.Messages.Ej(), row.GstRate ?? Resources.Messages.s());
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Builds the list for the selection callback. An unsettled list sends every candidate. A
        /// list that is settled but has no usable saved name sends its candidates, or the aNi
        /// resource when there are none. A saved name still in the list is sent alone.
        /// </summary>
        internal static List<string> ChooseRateCodes(bool settled, bool listed, string? saved, List<string> candidates)
        {
            if (!settled) return candidates;
            if (!listed) return candidates.Count > 0 ? candidates : new List<string> { Resources.Messages.aNi() };
            return new List<string> { saved! };
        }

        /// <summary>
        /// A blank code is never contained. Matching ignores case, so a pick in different case is
        /// still accepted.
        /// </summary>
        internal static bool ContainsCode(List<string> codes, string code) =>
            !string.IsNullOrWhiteSpace(code) && codes.Any(candidate => candidate.Equals(code, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Uses the cleaned anT field when it is present and otherwise the Te attribute, and tests
        /// it against lV, the same test FindCurrentRateCode applies inline.
        /// </summary>
        internal static bool IsRateElement(XmlElement element)
        {
            var type = Clean(ColumnFormatter.A(element, Resources.Messages.anT()));
            return (type.Length > 0 ? type : element.GetAttribute(Resources.Messages.Te())).Equals(Resources.Messages.lV(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds the values ParseRateInfo and GetCachedRateInfo return. A failed fetch returns an
        /// instance with these initial values. Parsing only sets the flags to false or the rates to
        /// positive values, so every unread field keeps its initializer.
        /// </summary>
        public sealed class GstRateInfo
        {
            public bool IsRateEnabled = true;
            public bool IsCessEnabled = true;
            public double StandardRate = 50000;
            public double ReducedRate = 50000;
        }
    }
}
