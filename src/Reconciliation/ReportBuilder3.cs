/*
 * Corrects stored vouchers in the books from a JSON model and then confirms that the corrections
 * took effect. ParseItemsAndSummary splits the model into per-voucher items and one shared header.
 * BuildRows fetches each voucher's stored XML by day and checks it against its item. In isTurbo
 * mode it then builds a short or full request; otherwise it edits the XML through ApplySummary,
 * ApplyEntry and WriteItemCode. GenerateReport runs BuildRows, stops if any row failed, saves and
 * sends every request in order, then re-reads the books and compares each voucher with the values
 * recorded in ReportRow.Fields. One DocumentStore per call caches name, voucher and section
 * lookups so each is fetched once.
 */
using Microsoft.Data.Sqlite;
using Reporting2;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using WebHost;
using Messages = Resources.Messages;

namespace Reconciliation
{
    public static class ReportBuilder3
    {
        /// <summary>
        /// 57344 is U+E000, the first code point of Unicode's Private Use Area. Disallowed control
        /// codes 0–31 are shifted up by this base so the XML parser accepts them; for example code
        /// 1 becomes U+E001. SerializeElement shifts them back, and ChildText drops them, both by
        /// testing the 32-wide range from 57344 up to 57376.
        /// </summary>
        private const int PrivateUseBase = 57344;

        #region JSON PRE-PROCESSING

        /// <summary>
        /// Walks the JSON model and collects the per-voucher items and the shared header
        /// into the internal lists used for validation.
        /// </summary>
        public static (List<ReportItem> Vouchers, ReportSummary Header) ParseItemsAndSummary(JsonNode? root)
        {
            // A null root or a missing list key yields an empty array, so the model has zero items
            // and BuildRows rejects it with Messages.aEa().
            List<ReportItem> vouchers = new List<ReportItem>();
            JsonArray jsonVouchers = root?[Messages.adY()]?.AsArray() ?? new JsonArray();

            foreach (JsonNode? voucher in jsonVouchers)
            {
                // Null array members are skipped without any error, so they never produce a row.
                if (voucher == null) { continue; }

                // The numeric fields go through JsonNumber, so a missing or non-numeric value
                // becomes 0. A Number of 0 later switches off the stored-number check in
                // BuildRows, because that check only runs when v.Number > 0.
                vouchers.Add(new ReportItem
                {
                    Id = JsonText(voucher[Messages.am()]),
                    Text = JsonText(voucher[Messages.BS()]),
                    Title = JsonText(voucher[Messages.Pk()]),
                    Heading = JsonText(voucher[Messages.rn()]),
                    Period = JsonText(voucher[Messages.pi()]),
                    Rate = JsonNumber(voucher[Messages.qC()]),
                    Number = (long)JsonNumber(voucher[Messages.ady()]),
                    Detail = ItemDetail.FromJson(voucher[Messages.aBr()])
                });
            }

            ReportSummary header = new ReportSummary();
            JsonNode? sharedHeader = root?[Messages.qS()];
            // A ledger pair is kept only when both names are non-blank. A half-filled pair is
            // dropped silently rather than reported.
            JsonArray additionalLedgers = sharedHeader?[Messages.adZ()]?.AsArray() ?? new JsonArray();
            foreach (JsonNode? ledger in additionalLedgers)
            {
                if (ledger != null
                    && JsonText(ledger[Messages.Qm()]).Length > 0
                    && JsonText(ledger[Messages.QN()]).Length > 0)
                {
                    header.Entries.Add((JsonText(ledger[Messages.Qm()]), JsonText(ledger[Messages.QN()])));
                }
            }
            header.Date = JsonText(sharedHeader?[Messages.BS()]);
            header.Period = JsonText(sharedHeader?[Messages.aBq()]);
            header.Classification = ItemDetail.FromJson(sharedHeader?[Messages.aBr()]);
            // HasReason and HasNotes depend on the key being present, not on its content, so a
            // blank string still sets the flag and ApplySummary writes a blank value. An explicit
            // JSON null reads as a null node and does not count as present.
            if (sharedHeader?[Messages.Bu()] != null)
            {
                header.HasReason = true;
                header.Name = JsonText(sharedHeader[Messages.Bu()]);
            }
            if (sharedHeader?[Messages.adz()] != null)
            {
                header.HasNotes = true;
                header.Remark = JsonText(sharedHeader[Messages.adz()]);
            }
            // Amount stays null unless the key exists. A non-numeric value becomes 0, which
            // ApplySummary later refuses because the rounded amount must be above zero.
            if (sharedHeader?[Messages.qC()] != null)
            {
                header.Amount = JsonNumber(sharedHeader[Messages.qC()]);
            }

            return (vouchers, header);
        }

        #endregion
        #region VALIDATION

        /// <summary>
        /// Validates the model against the stored vouchers and prepares one output row per voucher.
        /// </summary>
        public static BillSyncService.BillResult BuildRows(BillSyncService.VoucherRecord request, out List<ReportRow>? vouchers)
        {
            // The out list stays null on every early rejection and on exceptions. GenerateReport
            // treats null as "return the response unchanged".
            vouchers = null;
            BillSyncService.BillResult response = new BillSyncService.BillResult
            {
                VoucherNumber = request.VoucherNumber,
                PartyName = request.PartyName,
                VoucherType = request.VoucherType,
                ReferenceText = request.LedgerName,
                Amount = request.Amount
            };

            // isTurbo mode applies when VoucherType equals Messages.qs(). keepBaseMode also
            // requires the source flag to be a JSON boolean true; a string "true" or a missing key
            // leaves it false.
            bool isTurbo = request.VoucherType == Messages.qs();
            bool keepBaseMode = isTurbo
                && request.Source?[Messages.aEA()] is JsonValue keepBase
                && keepBase.TryGetValue(out bool keepBaseValue)
                && keepBaseValue;

            (List<ReportItem> Vouchers, ReportSummary Header) model = ParseItemsAndSummary(request.Source);
            List<ReportItem> parsedVouchers = model.Vouchers;
            ReportSummary parsedHeader = model.Header;

            if (parsedVouchers.Count == 0)
                return BillSyncService.MarkRejected(response, Messages.aEa());

            // Outside isTurbo mode, a model whose header asks for nothing and whose items carry no
            // Detail is rejected before any request reaches the books.
            if (!isTurbo && parsedHeader.Entries.Count == 0 && parsedHeader.Date.Length == 0
                && !parsedHeader.HasReason && !parsedHeader.HasNotes && !parsedHeader.Amount.HasValue
                && parsedHeader.Classification == null
                && !parsedVouchers.Any(x => x.Detail != null))
            {
                return BillSyncService.MarkRejected(response, Messages.aEB());
            }

            // PartyName serves as the company identifier for every request and lookup in this
            // method.
            string connection = request.PartyName;
            try
            {
                // Stored vouchers are indexed by ElementKey, ignoring case. If two fetched days
                // return the same key, the later fetch overwrites the earlier entry.
                Dictionary<string, XmlElement> masterByGuid = new Dictionary<string, XmlElement>(StringComparer.OrdinalIgnoreCase);
                // Each distinct model date is fetched only once. The first date that does not
                // parse with Messages.Bs() rejects the whole request, and no rows are returned.
                foreach (string tallyDate in parsedVouchers.Select(x => x.Text).Distinct())
                {
                    if (!DateTime.TryParseExact(tallyDate, Messages.Bs(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                    {
                        return BillSyncService.MarkRejected(response, Messages.pF() + tallyDate + Messages.aEb());
                    }
                    foreach (XmlElement master in FindElementsOnDate(connection, date))
                    {
                        masterByGuid[ElementKey(master)] = master;
                    }
                }

                DocumentStore rangeIndex = new DocumentStore(connection);
                List<ReportRow> outRows = new List<ReportRow>();

                // Every item gets a row even when it fails, so GenerateReport can report all
                // errors together. The row starts with model values, and Number and Label are
                // replaced with the stored values once the voucher is found.
                foreach (ReportItem v in parsedVouchers)
                {
                    ReportRow row = new ReportRow { Source = v, Number = v.Heading, Kind = v.Text, Label = v.Period, AdjustedAmount = v.Rate };
                    outRows.Add(row);

                    string where = (v.Heading.Length > 0 ? v.Heading : v.Title) + Messages.Fs() + FormatDate(v.Text);

                    // The checks run in a fixed order and only the first failure is recorded. The
                    // order is: not found, stored number differs from Heading, stored count
                    // differs from Number, then a Tx value of yes.
                    if (!masterByGuid.TryGetValue(v.Id, out XmlElement? master))
                    {
                        row.Error = where + Messages.aEC();
                        continue;
                    }

                    row.Version = master.GetAttribute(Messages.aEc());
                    row.Number = ChildText(master, Messages.st());
                    row.Label = ChildText(master, Messages.zk());

                    if (v.Heading.Length > 0 && !string.Equals(row.Number, v.Heading, StringComparison.OrdinalIgnoreCase))
                    {
                        row.Error = where + Messages.aED() + row.Number + Messages.aEd();
                    }
                    else if (v.Number > 0L && (long)ParseNumber(ChildText(master, Messages.aEE())) != v.Number)
                    {
                        row.Error = where + Messages.aEe();
                    }
                    else if (IsYes(ChildText(master, Messages.Tx())))
                    {
                        row.Error = where + Messages.aEF();
                    }
                    else
                    {
                        // Value is a snapshot taken before any edits. SerializeElement works on a
                        // copy, and ApplySummary later changes master in place.
                        row.Value = SerializeElement(master);
                        if (isTurbo)
                        {
                            // isTurbo mode refuses a voucher with a pending bill (aEf non-blank
                            // and aEG not yes). It also refuses one that has an aEH element with a
                            // Yy code whose own Tx is not yes.
                            if (ChildText(master, Messages.aEf()).Length > 0 && !IsYes(ChildText(master, Messages.aEG())))
                            {
                                row.Error = where + Messages.aEg();
                            }
                            else if (master.GetElementsByTagName(Messages.aEH()).OfType<XmlElement>()
                                .Any(x => ChildText(x, Messages.Yy()).Length > 0 && !IsYes(ChildText(x, Messages.Tx()))))
                            {
                                row.Error = where + Messages.aEh();
                            }
                            else
                            {
                                // keepBaseMode forces the flag. Otherwise the flag is set only
                                // when aEI contains aEi and ListChangedCodes finds later listings
                                // in the same sT category that are not in this batch. Flagged rows
                                // get the full request and the others the short one.
                                bool flagged = keepBaseMode;
                                if (!flagged && ChildText(master, Messages.aEI()).IndexOf(Messages.aEi(), StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    flagged = rangeIndex.ListChangedCodes(ChildText(master, Messages.sT()), v.Text, row.Number,
                                        parsedVouchers.Select(x => x.Id)).Count > 0;
                                }
                                row.IsFlagged = flagged;
                                row.Status = flagged ? BuildFullRequest(master) : BuildShortRequest(master);
                                row.Changes.Add(flagged ? Messages.aEj() : Messages.aEJ());
                            }
                        }
                        else
                        {
                            // ApplySummary edits master in place. Status receives the edited XML
                            // only when no error came back, so a failed row keeps an empty Status.
                            row.Error = ApplySummary(connection, master, parsedHeader, rangeIndex, row, where);
                            if (row.Error == null)
                            {
                                row.Status = SerializeElement(master);
                            }
                        }
                    }
                }

                // IsSynced here only means the rows were built. Individual rows may still carry
                // errors, which GenerateReport checks next.
                vouchers = outRows;
                response.IsSynced = true;
                return response;
            }
            catch (PageFetcher.RetryExhaustedException)
            {
                // When page fetches run out of retries, the result is marked skipped instead of
                // rejected, and the out list stays null.
                return BillSyncService.MarkSkipped(response);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.aEK(), ex);
                return BillSyncService.MarkRejected(response, ex.Message);
            }
        }

        /// <summary>Validates, imports and then verifies every voucher of the request.</summary>
        public static BillSyncService.BillResult GenerateReport(BillSyncService.VoucherRecord request)
        {
            // When BuildRows returned no rows, its response already holds the rejection or skip
            // and is passed on unchanged.
            BillSyncService.BillResult response = BuildRows(request, out List<ReportRow>? vouchers);
            if (vouchers == null) { return response; }

            // This is all or nothing: any row error rejects the whole batch before anything is
            // sent. The prefix differs depending on whether some rows or all rows failed.
            List<ReportRow> failed = vouchers.Where(x => x.Error != null).ToList();
            if (failed.Count > 0)
            {
                return BillSyncService.MarkRejected(response, (failed.Count < vouchers.Count ? Messages.aEk() : Messages.s())
                    + string.Join(Messages.t(), failed.Select(x => x.Error)));
            }

            string connection = request.PartyName;
            bool isTurbo = request.VoucherType == Messages.qs();

            try
            {
                // The requests are written to disk before the first send. The folder path is
                // returned even when writing failed, and it is quoted in every later rejection
                // message.
                string outXml = SaveRequests(connection, vouchers);
                List<ReportRow> readyVouchers = new List<ReportRow>();

                // Rows are sent in list order. The first failure stops the loop, and RejectAfter
                // reports the rows already imported before it, since those changes are not undone
                // here.
                foreach (ReportRow row in vouchers)
                {
                    string validationXml;
                    try
                    {
                        validationXml = PageFetcher.GetPage(ColumnFormatter.B(connection,
                            Messages.aEL() + row.Status + Messages.aEl()));
                    }
                    catch (PageFetcher.RetryExhaustedException)
                    {
                        return RejectAfter(response, readyVouchers, row, Messages.aEM(), isTurbo, outXml);
                    }

                    // The created, altered and deleted counts are read from the import response
                    // and logged together with the raw response and the request text.
                    var (created, altered, deleted, _) = ColumnFormatter.e(validationXml);
                    ImportLog log = new ImportLog(isTurbo ? Messages.aEN() : Messages.aEm());
                    log.Record(0, 1, 1, created, altered, deleted, 0, null, validationXml, row.Status);
                    log.Save();

                    Match statusMatch = Regex.Match(validationXml ?? Messages.s(), Messages.Iw(), RegexOptions.Singleline);

                    // For isTurbo rows that are not flagged, success means the status pattern did
                    // not match and the deleted count is 0. For every other row, success needs at
                    // least one altered voucher.
                    if (!(isTurbo && !row.IsFlagged ? (!statusMatch.Success && deleted == 0) : altered >= 1))
                    {
                        // The reason is the trimmed, HTML-decoded first group of the status match,
                        // or Messages.aEn() when there was no match. Extra text is appended when
                        // the reason contains Messages.aEO().
                        string reason = statusMatch.Success
                            ? WebUtility.HtmlDecode(statusMatch.Groups[1].Value.Trim())
                            : Messages.aEn();
                        if (reason.IndexOf(Messages.aEO(), StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            reason += Messages.aEo();
                        }

                        return RejectAfter(response, readyVouchers, row, reason, isTurbo, outXml);
                    }

                    readyVouchers.Add(row);
                }

                // The books are re-read for both the original dates and any dates changed through
                // eK, so a voucher moved to another day is still found. ToDashedDate turns the
                // eight-digit written date into text that Messages.Bs() can parse; dates that
                // still fail to parse are skipped here.
                Dictionary<string, XmlElement> byGuid = new Dictionary<string, XmlElement>(StringComparer.OrdinalIgnoreCase);
                foreach (string tallyDate in vouchers.Select(x => x.Source.Text)
                    .Concat(vouchers.Select(x => x.Fields.TryGetValue(Messages.eK(), out string? changedDate) ? ToDashedDate(changedDate) : x.Source.Text))
                    .Distinct())
                {
                    if (DateTime.TryParseExact(tallyDate, Messages.Bs(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                    {
                        foreach (XmlElement master in FindElementsOnDate(connection, date))
                        {
                            byGuid[ElementKey(master)] = master;
                        }
                    }
                }

                List<string> issues = new List<string>();
                foreach (ReportRow row in vouchers)
                {
                    // Verification depends on the mode. A flagged isTurbo row must still exist
                    // with Tx set to yes. An unflagged isTurbo row must no longer be found. Any
                    // other row must exist and match every Fields entry, ignoring case, and each
                    // mismatch reports the tag and the value actually found.
                    byGuid.TryGetValue(row.Source.Id, out XmlElement? tallyMaster);
                    if (isTurbo && row.IsFlagged)
                    {
                        if (tallyMaster == null || !IsYes(ChildText(tallyMaster, Messages.Tx())))
                        {
                            issues.Add(row.Number + Messages.aEP());
                        }
                    }
                    else if (isTurbo)
                    {
                        if (tallyMaster != null)
                        {
                            issues.Add(row.Number + Messages.aEp());
                        }
                    }
                    else if (tallyMaster == null)
                    {
                        issues.Add(row.Number + Messages.aEQ());
                    }
                    else
                    {
                        foreach ((string tag, string expected) in row.Fields)
                        {
                            if (!string.Equals(ChildText(tallyMaster, tag), expected, StringComparison.OrdinalIgnoreCase))
                            {
                                issues.Add(row.Number + Messages.By() + tag + Messages.aEq()
                                    + ChildText(tallyMaster, tag) + Messages.WD());
                            }
                        }
                    }
                }
                if (issues.Count > 0)
                {
                    return BillSyncService.MarkRejected(response, Messages.aER()
                        + string.Join(Messages.GC(), issues)
                        + Messages.aEr() + outXml + Messages.Bz());
                }

                // ClearFetchedAt runs only after every row has passed verification.
                PartyImporter.ClearFetchedAt(connection);
                response.IsSynced = true;
                // The summary comes from the first row. For example, three rows give the first
                // number plus Messages.eT(), then 2, then Messages.JH(); a single row gives just
                // its number.
                response.DueDateText = vouchers[0].Version;
                response.LedgerName = vouchers.Count != 1
                    ? vouchers[0].Number + Messages.eT() + (vouchers.Count - 1) + Messages.JH()
                    : vouchers[0].Number;
                response.BillName = vouchers[0].Source.Text;

                int flaggedCount = vouchers.Count(x => x.IsFlagged);
                int unflaggedCount = isTurbo ? vouchers.Count - flaggedCount : 0;
                // In isTurbo mode the comment lists the unflagged and the flagged numbers as two
                // parts, and blank parts are dropped. Otherwise it gives the row count, a plural
                // suffix when there is more than one row, the change list of the first row only,
                // and all the numbers.
                response.Comment = (isTurbo
                        ? string.Join(Messages.GC(), new[]
                        {
                        unflaggedCount > 0 ? Messages.aEt() + string.Join(Messages.fp(), vouchers.Where(x => !x.IsFlagged).Select(x => x.Number)) : Messages.s(),
                        flaggedCount > 0 ? Messages.aEU() + string.Join(Messages.fp(), vouchers.Where(x => x.IsFlagged).Select(x => x.Number)) + Messages.aEu() : Messages.s()
                        }.Where(x => x.Length > 0))
                        : Messages.aES() + vouchers.Count + Messages.aEs() + (vouchers.Count > 1 ? Messages.BY() : Messages.s()) + Messages.Gg() + string.Join(Messages.fp(), vouchers[0].Changes) + Messages.aET()
                          + string.Join(Messages.fp(), vouchers.Select(x => x.Number)))
                    + Messages.aEV();
                return response;
            }
            catch (PageFetcher.RetryExhaustedException)
            {
                return BillSyncService.MarkSkipped(response);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.aEv(), ex);
                return BillSyncService.MarkRejected(response, ex.Message);
            }
        }

        #endregion
        /// <summary>
        /// The message lists the rows imported before the failure (count, tag and numbers), then
        /// the failing row's number and reason, then the saved-request folder. The xml parameter
        /// carries that folder path, not XML.
        /// </summary>
        private static BillSyncService.BillResult RejectAfter(BillSyncService.BillResult response, List<ReportRow> done, ReportRow failed, string reason,
            bool isTurbo, string xml)
        {
            string doneTag = isTurbo ? Messages.SI() : Messages.aEW();
            string donePart = done.Count > 0
                ? done.Count + Messages.t() + doneTag + Messages.Gg() + string.Join(Messages.fp(), done.Select(x => x.Number)) + Messages.aEw()
                : Messages.s();
            return BillSyncService.MarkRejected(response, donePart
                + failed.Number + Messages.By() + reason + Messages.aEX() + doneTag + Messages.aEx() + xml + Messages.Bz());
        }

        #region XML GENERATION

        /// <summary>Applies the shared header changes to one voucher; returns an error text or null.</summary>
        private static string? ApplySummary(string company, XmlElement master, ReportSummary header, DocumentStore rangeIndex, ReportRow row, string where)
        {
            // Steps run in order and return on the first error, which leaves earlier edits in
            // master. Any row error still stops the batch in GenerateReport before sending.
            bool hasPendingBill = ChildText(master, Messages.aEf()).Length > 0 && !IsYes(ChildText(master, Messages.aEG()));
            bool hasEntryCodes = master.GetElementsByTagName(Messages.aEH()).OfType<XmlElement>().Any(x => ChildText(x, Messages.Yy()).Length > 0);
            // Ledger swaps, a date change and an amount change count as changing amounts. These
            // are refused on a voucher with a pending bill or with Yy entry codes.
            bool changesAmounts = header.Entries.Count > 0 || header.Date.Length > 0 || header.Amount.HasValue;
            if (changesAmounts && hasPendingBill)
            {
                return where + Messages.aEY();
            }
            if (changesAmounts && hasEntryCodes)
            {
                return where + Messages.aEy();
            }

            foreach ((string oldName, string newName) in header.Entries)
            {
                string? error = ApplyEntry(company, master, oldName, newName, rangeIndex, row, where, header.Period ?? Messages.s());
                if (error != null)
                {
                    return error;
                }
            }

            // The new date must fall in the same April-to-March fiscal year as the old one. For
            // example, moving a February date of year Y (fiscal year Y-1) to April of Y (fiscal
            // year Y) is refused.
            if (header.Date.Length > 0)
            {
                if (!DateTime.TryParseExact(header.Date, Messages.Bs(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime newDate))
                {
                    return Messages.pF() + header.Date + Messages.aEb();
                }
                DateTime oldDate = DateTime.ParseExact(row.Source.Text, Messages.Bs(), CultureInfo.InvariantCulture);
                if (FiscalYear(newDate) != FiscalYear(oldDate))
                {
                    return where + Messages.By() + FormatDate(header.Date) + Messages.aEZ();
                }
                string newDateText = newDate.ToString(Messages.BU(), CultureInfo.InvariantCulture);
                // eK is always written. acK and aEz are rewritten only when they exist and still
                // hold the old date, so values that already differ are kept.
                SetChild(master, Messages.eK(), newDateText);
                foreach (string tag in new[] { Messages.acK(), Messages.aEz() })
                {
                    if (master[tag] != null && ChildText(master, tag) == oldDate.ToString(Messages.BU(), CultureInfo.InvariantCulture))
                    {
                        SetChild(master, tag, newDateText);
                    }
                }
                // The new eK text serves as the expected value during verification and as an extra
                // date for the second lookup in GenerateReport.
                row.Fields[Messages.eK()] = newDateText;
                row.Changes.Add(Messages.aeA() + FormatDate(row.Source.Text) + Messages.oR() + FormatDate(header.Date));
            }

            // The voucher's own Detail wins field by field over the header Classification. When
            // the voucher has none, the header's is used as it is.
            ItemDetail? detail = row.Source.Detail?.MergeWith(header.Classification) ?? header.Classification;
            if (detail != null)
            {
                if (hasEntryCodes)
                {
                    return where + Messages.aea();
                }
                string? error = WriteItemCode(master, detail, rangeIndex, row, where);
                if (error != null)
                {
                    return error;
                }
            }

            if (header.HasReason)
            {
                SetChild(master, Messages.aeB(), header.Name);
                row.Changes.Add(Messages.Bu());
            }
            if (header.HasNotes)
            {
                SetChild(master, Messages.acl(), header.Remark);
                row.Fields[Messages.acl()] = header.Remark;
                row.Changes.Add(Messages.adz());
            }
            if (header.Amount.HasValue)
            {
                // Rounding to two decimals turns 1234.567 into 1234.57. Anything that rounds to 0
                // or below, for example 0.004, is refused.
                double amount = Math.Round(header.Amount.Value, 2);
                if (amount <= 0d)
                {
                    return Messages.aeb();
                }
                // The amount is only rewritten when no tb/aCt child has an aAL value, there are
                // exactly two ledger entries, neither entry's ledger is renamed, and no entry has
                // more than one allocation with an aeM value.
                if (ChildrenNamed(master, Messages.tb(), Messages.aCt()).Any(x => ChildText(x, Messages.aAL()).Length > 0))
                {
                    return where + Messages.aeC();
                }
                List<XmlElement> entries = EntryElements(master);
                if (entries.Count != 2)
                {
                    return where + Messages.abg() + entries.Count + Messages.aec();
                }
                foreach (XmlElement entry in entries)
                {
                    if (rangeIndex.LookupName(ChildText(entry, Messages.aAN())).IsRenamed)
                    {
                        return where + Messages.aeD();
                    }
                    List<XmlElement> allocations = ChildrenNamed(entry, Messages.aed()).Where(x => ChildText(x, Messages.aeM()).Length > 0).ToList();
                    if (allocations.Count > 1)
                    {
                        return where + Messages.aeE() + allocations.Count + Messages.aee();
                    }
                }
                foreach (XmlElement entry in entries)
                {
                    // Each entry keeps its sign. A stored -500 with an amount of 750 becomes -750,
                    // while a positive or unparsable (0) value becomes 750. The same text goes
                    // into the aeM allocations and into the UH children that have GT.
                    double signedAmount = ParseNumber(ChildText(entry, Messages.GT())) < 0d ? -amount : amount;
                    string amountText = signedAmount.ToString(Messages.nX(), CultureInfo.InvariantCulture);
                    SetChild(entry, Messages.GT(), amountText);
                    foreach (XmlElement allocation in ChildrenNamed(entry, Messages.aed()).Where(x => ChildText(x, Messages.aeM()).Length > 0))
                    {
                        SetChild(allocation, Messages.GT(), amountText);
                    }
                    foreach (XmlElement allocation in ChildrenNamed(entry, Messages.UH()).Where(x => x[Messages.GT()] != null))
                    {
                        SetChild(allocation, Messages.GT(), amountText);
                    }
                }
                // The change text shows the absolute model Rate changed to the new amount, both
                // formatted with Messages.bD().
                row.Changes.Add(Messages.aeF()
                    + Math.Abs(row.Source.Rate).ToString(Messages.bD(), CultureInfo.InvariantCulture)
                    + Messages.oR() + amount.ToString(Messages.bD(), CultureInfo.InvariantCulture));
            }
            return null;
        }

        /// <summary>Replaces one ledger name by another throughout a voucher; returns an error text or null.</summary>
        private static string? ApplyEntry(string company, XmlElement master, string oldName, string newName, DocumentStore rangeIndex,
            ReportRow row, string where, string period)
        {
            // Both names are looked up. The new name must exist, and its spelling from the
            // known-name set replaces the model's spelling, so a case difference in the model
            // never reaches the XML.
            LookupResult oldLookup = rangeIndex.LookupName(oldName);
            LookupResult newLookup = rangeIndex.LookupName(newName);
            if (!newLookup.Exists)
            {
                return Messages.pF() + newName + Messages.Qp();
            }
            newName = newLookup.CanonicalName;
            if (oldLookup.IsRenamed || newLookup.IsRenamed)
            {
                return Messages.pF() + (oldLookup.IsRenamed ? oldName : newName) + Messages.aef();
            }
            // The old and new ledger must share the same retired status, otherwise the swap is
            // refused.
            if (oldLookup.IsRetired != newLookup.IsRetired)
            {
                return where + Messages.By() + oldName + Messages.abE() + newName + Messages.aeG();
            }

            // entries are the direct ledger rows naming the old ledger. nested are the ahk
            // grandchildren under tb/aCt children that name it. If both lists are empty, the swap
            // is refused.
            List<XmlElement> entries = EntryElements(master).Where(x => SameText(ChildText(x, Messages.aAN()), oldName)).ToList();
            List<XmlElement> nested = ChildrenNamed(master, Messages.tb(), Messages.aCt())
                .SelectMany(x => ChildrenNamed(x, Messages.ahk()))
                .Where(x => SameText(ChildText(x, Messages.aAN()), oldName))
                .ToList();
            if (entries.Count == 0 && nested.Count == 0)
            {
                return where + Messages.aeg() + oldName + Messages.aeH();
            }
            // The swap is refused when the new name already appears on an entry, or is already the
            // party while differing from the old name, ignoring case and spaces.
            if (EntryElements(master).Any(x => SameText(ChildText(x, Messages.aAN()), newName))
                || SameText(ChildText(master, Messages.zk()), newName) && !SameText(oldName, newName))
            {
                return where + Messages.aeh() + newName + Messages.Bz();
            }

            // isParty means the party child zk holds the old name. hasPartyDetails is true when
            // aBd or aBc exists, aAK is yes, or aAk contains aeI.
            bool isParty = SameText(ChildText(master, Messages.zk()), oldName);
            bool hasPartyDetails = master[Messages.aBd()] != null || master[Messages.aBc()] != null
                || IsYes(ChildText(master, Messages.aAK()))
                || ChildText(master, Messages.aAk()).IndexOf(Messages.aeI(), StringComparison.OrdinalIgnoreCase) >= 0;
            bool usesKeyword = rangeIndex.HasKeyword(company, master.GetAttribute(Messages.aEc()));

            // For a party with details, the section valid at the voucher date is fetched for the
            // new name. The current value (Tz when usesKeyword, falling back to tA when blank)
            // must be blank or match the section Name; otherwise the swap is refused.
            if (isParty && hasPartyDetails)
            {
                DocumentSection? section = rangeIndex.FindSection(newName, row.Source.Text);
                if (section == null)
                {
                    return newName + Messages.abm();
                }
                string current = ChildText(master, usesKeyword ? Messages.Tz() : Messages.tA());
                if (current.Length == 0)
                {
                    current = ChildText(master, Messages.tA());
                }
                if (section.Name.Length == 0)
                {
                    return newName + Messages.abN();
                }
                if (current.Length > 0 && !SameText(current, section.Name))
                {
                    return where + Messages.By() + newName + Messages.aei() + section.Name + Messages.aeJ() + current + Messages.aej();
                }

                // Only an identifier of exactly 15 characters counts. Without one, aBc gets
                // Messages.Va() and aBd is written blank.
                bool hasIdentifier = section.Identifier.Length == 15;
                SetChild(master, Messages.aBc(), hasIdentifier ? (section.Reference.Length > 0 ? section.Reference : Messages.VB()) : Messages.Va());
                SetChild(master, Messages.tA(), section.Name);
                SetChild(master, Messages.ta(), section.Sector.Length > 0 ? section.Sector : Messages.tB());
                SetChild(master, Messages.aBd(), hasIdentifier ? section.Identifier : Messages.s());
                SetChild(master, Messages.aBE(), section.Code.Length > 0 ? section.Code : newName);
                SetChild(master, Messages.aBe(), section.Office);
                SetList(master, Messages.aBf(), Messages.acI(), section.Notes);
                SetChild(master, Messages.aBF(), section.Suffix);
                // usesKeyword writes a second set of fields and records aBe and aBI in Fields so
                // verification checks them.
                if (usesKeyword)
                {
                    SetChild(master, Messages.Tz(), section.Name);
                    SetChild(master, Messages.aBg(), newName);
                    SetList(master, Messages.aBH(), Messages.aci(), section.Notes);
                    SetChild(master, Messages.aBh(), hasIdentifier ? section.Identifier : Messages.s());
                    SetChild(master, Messages.aBI(), section.Code.Length > 0 ? section.Code : newName);
                    SetChild(master, Messages.aBi(), section.Office);
                    SetChild(master, Messages.aBJ(), section.Name);
                    SetChild(master, Messages.aBj(), section.Sector.Length > 0 ? section.Sector : Messages.tB());
                    SetChild(master, Messages.aBK(), section.Suffix);
                    row.Fields[Messages.aBe()] = section.Office;
                    row.Fields[Messages.aBI()] = section.Code.Length > 0 ? section.Code : newName;

                    // The period comes from the header Period when given. Otherwise it is copied
                    // from the new party's most recent voucher found by FindElementByDate, and it
                    // is blank when neither exists.
                    XmlElement? previous = period.Length > 0 ? null : rangeIndex.FindElementByDate(newName);
                    foreach (string tag in new[] { Messages.acM(), Messages.acm() })
                    {
                        SetChild(master, tag, period.Length > 0 ? period : previous == null ? Messages.s() : ChildText(previous, tag));
                    }
                    XmlElement? latest = rangeIndex.FindLatestElement();
                    // These fields are filled only when the voucher's acN is blank. They are
                    // copied from the most recent voucher that has a non-blank acN.
                    if (latest != null && ChildText(master, Messages.acN()).Length == 0)
                    {
                        foreach (string tag in new[] { Messages.acN(), Messages.acn(), Messages.acO(), Messages.aco() })
                        {
                            SetChild(master, tag, ChildText(latest, tag));
                        }
                        SetList(master, Messages.acJ(), Messages.acj(), ChildrenNamed(latest, Messages.acJ())
                            .SelectMany(x => ChildrenNamed(x, Messages.acj()))
                            .Select(x => ColumnFormatter.c(x.InnerText).Trim())
                            .Where(x => x.Length > 0)
                            .ToList());
                        row.Fields[Messages.acN()] = ChildText(latest, Messages.acN());
                    }
                }
                if (hasIdentifier)
                {
                    row.Fields[Messages.aBd()] = section.Identifier;
                }
            }

            if (isParty)
            {
                // aeK is filled only when it is blank: with Messages.xf() when any tb/aCt child
                // has an aAL value, otherwise with Messages.xF().
                if (hasPartyDetails && IsYes(ChildText(master, Messages.aAK())) && ChildText(master, Messages.aeK()).Length == 0)
                {
                    SetChild(master, Messages.aeK(), ChildrenNamed(master, Messages.tb(), Messages.aCt()).Any(x => ChildText(x, Messages.aAL()).Length > 0)
                        ? Messages.xf()
                        : Messages.xF());
                }
                SetChild(master, Messages.zk(), newName);
                // acL and acP are written when they already exist or the voucher has party
                // details, so vouchers without them gain no new tags.
                if (master[Messages.acL()] != null || hasPartyDetails)
                {
                    SetChild(master, Messages.acL(), newName);
                }
                if (master[Messages.acP()] != null || hasPartyDetails)
                {
                    SetChild(master, Messages.acP(), newName);
                }
                // aBg is only renamed outside usesKeyword and only when it held the old name.
                // Under usesKeyword it was already set to the new name above.
                if (!usesKeyword && SameText(ChildText(master, Messages.aBg()), oldName))
                {
                    SetChild(master, Messages.aBg(), newName);
                }
                row.Fields[Messages.zk()] = newName;
            }

            foreach (XmlElement entry in entries)
            {
                SetChild(entry, Messages.aAN(), newName);
                List<XmlElement> allocations = ChildrenNamed(entry, Messages.aed()).Where(x => ChildText(x, Messages.aeM()).Length > 0).ToList();
                // An allocation whose aeM equals Messages.nW() refuses the swap, and its du value
                // is quoted. The entry was already renamed by then, but the row error stops the
                // batch.
                if (allocations.Any(x => SameText(ChildText(x, Messages.aeM()), Messages.nW())))
                {
                    return where + Messages.aek() + oldName + Messages.aeL()
                        + ChildText(allocations.First(x => SameText(ChildText(x, Messages.aeM()), Messages.nW())), Messages.du())
                        + Messages.ael();
                }
                // For an inactive new ledger, every allocation with an aeM value is removed and no
                // new one is created.
                if (!newLookup.IsActive)
                {
                    foreach (XmlElement allocation in allocations)
                    {
                        entry.RemoveChild(allocation);
                    }
                    continue;
                }
                // When there is no allocation with an aeM value, one is built. It is linked when
                // the voucher has party details or HasMatchingRecord finds sT. It replaces the
                // first existing aed child (one with a blank aeM), else it is appended, so the
                // entry holds one allocation carrying the entry's GT.
                if (allocations.Count <= 0)
                {
                    XmlElement allocation = entry.OwnerDocument!.CreateElement(Messages.aed());
                    bool linked = hasPartyDetails || BillSyncService.HasMatchingRecord(company, ChildText(master, Messages.sT()));
                    AddChild(allocation, Messages.du(), linked ? row.Number : Messages.s());
                    AddChild(allocation, Messages.aeM(), linked ? Messages.nw() : Messages.cf());
                    AddChild(allocation, Messages.aem(), Messages.hs());
                    AddChild(allocation, Messages.GT(), ChildText(entry, Messages.GT()));
                    XmlElement? existing = ChildrenNamed(entry, Messages.aed()).FirstOrDefault();
                    if (existing != null)
                    {
                        entry.ReplaceChild(allocation, existing);
                    }
                    else
                    {
                        entry.AppendChild(allocation);
                    }
                }
            }
            foreach (XmlElement element in nested)
            {
                SetChild(element, Messages.aAN(), newName);
            }
            row.Changes.Add(oldName + Messages.oR() + newName);
            return null;
        }

        /// <summary>Writes the item classification into a voucher; returns an error text or null.</summary>
        internal static string? WriteItemCode(XmlElement master, ItemDetail detail, DocumentStore rangeIndex, ReportRow row, string where)
        {
            // All validation happens before any edit, so a refusal here leaves the voucher
            // untouched.
            string? kind = NormalizeKind(detail.Description);
            string? category = NormalizeCategory(detail.Unit);

            if (kind == null) { return Messages.pF() + detail.Description + Messages.aeN(); }
            if (category == null) { return Messages.pF() + detail.Unit + Messages.aen(); }
            if (detail.Code.Length > 0 && !Regex.IsMatch(detail.Code, Messages.aeO())) { return Messages.pF() + detail.Code + Messages.aeo(); }

            string tallyYmd = Messages.s();
            if (detail.Category.Length > 0)
            {
                if (!DateTime.TryParseExact(detail.Category, Messages.Bs(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                {
                    return Messages.pF() + detail.Category + Messages.aEb();
                }
                tallyYmd = d.ToString(Messages.BU(), CultureInfo.InvariantCulture);
            }

            // dueDays comes from the model Rate. Failing that, it comes from aep under the first
            // aeP of the party's most recent voucher, and only when that value is above 0.
            double? dueDays = detail.Rate;
            if (!dueDays.HasValue)
            {
                XmlElement? target = rangeIndex.FindElementByDate(ChildText(master, Messages.zk()));
                XmlElement? credit = target?.GetElementsByTagName(Messages.aeP()).OfType<XmlElement>().FirstOrDefault();
                if (credit != null && ParseNumber(ChildText(credit, Messages.aep())) > 0d) { dueDays = ParseNumber(ChildText(credit, Messages.aep())); }
            }

            if (detail.Code.Length > 0) { SetChild(master, Messages.aeQ(), detail.Code); row.Fields[Messages.aeQ()] = detail.Code; }
            if (detail.Group.Length > 0) { SetChild(master, Messages.aeq(), detail.Group); }
            if (tallyYmd.Length > 0) { SetChild(master, Messages.aeR(), tallyYmd); }

            // The aEH container is reused or appended. It is rebuilt from scratch only when its
            // aer is blank; RemoveAll clears both children and attributes before it is refilled
            // from the voucher's own fields, with fallbacks.
            XmlElement? bills = ChildrenNamed(master, Messages.aEH()).FirstOrDefault();
            if (bills == null) { bills = master.OwnerDocument!.CreateElement(Messages.aEH()); master.AppendChild(bills); }
            if (ChildText(bills, Messages.aer()).Length == 0)
            {
                bills.RemoveAll();
                string accLedger = FirstNonBlank(ChildText(master, Messages.acn()), ChildText(master, Messages.TZ()));
                XmlElement row1 = bills.OwnerDocument!.CreateElement(Messages.aeS());
                row1.SetAttribute(Messages.gJ(), Messages.aes());
                AddChild(row1, Messages.aeT(), JoinChildTexts(Messages.acJ(), Messages.acj()));
                bills.AppendChild(row1);
                XmlElement row2 = bills.OwnerDocument!.CreateElement(Messages.aet());
                row2.SetAttribute(Messages.gJ(), Messages.aes());
                AddChild(row2, Messages.aeU(), FirstNonBlank(JoinChildTexts(Messages.aBH(), Messages.aci()), JoinChildTexts(Messages.aBf(), Messages.acI())));
                bills.AppendChild(row2);
                AddChild(bills, Messages.aer(),
                    ChildText(master, Messages.sT()).IndexOf(Messages.aeu(), StringComparison.OrdinalIgnoreCase) >= 0
                        ? Messages.aeu() : Messages.aeV());
                AddChild(bills, Messages.aBi(), FirstNonBlank(ChildText(master, Messages.aBi()), ChildText(master, Messages.aBe())));
                AddChild(bills, Messages.aev(), Messages.aeW());
                AddChild(bills, Messages.aew(), ChildText(master, Messages.aco()));
                AddChild(bills, Messages.aeX(), ChildText(master, Messages.acO()));
                AddChild(bills, Messages.aex(), FirstNonBlank(ChildText(master, Messages.acm()), ChildText(master, Messages.acM())));
                AddChild(bills, Messages.aeY(), accLedger);
                AddChild(bills, Messages.aey(), FirstNonBlank(ChildText(master, Messages.aBJ()), ChildText(master, Messages.tA())));
            }

            // The first aeP in the container is reused. Only non-blank detail parts overwrite its
            // children, so values the model leaves blank keep what was stored.
            XmlElement? payment = ChildrenNamed(bills, Messages.aeP()).FirstOrDefault();
            if (payment == null) { payment = bills.OwnerDocument!.CreateElement(Messages.aeP()); bills.AppendChild(payment); }
            SetChild(payment, Messages.aeZ(), kind);
            if (detail.Code.Length > 0) { SetChild(payment, Messages.Yz(), detail.Code); }
            SetChild(payment, Messages.aez(), category);
            if (detail.Group.Length > 0) { SetChild(payment, Messages.yA(), detail.Group); }
            if (tallyYmd.Length > 0) { SetChild(payment, Messages.ya(), tallyYmd); }
            if (detail.Note.Length > 0) { SetChild(payment, Messages.aFA(), detail.Note); }
            if (detail.Basis.Length > 0) { SetChild(payment, Messages.aFa(), detail.Basis); }
            // Math.Round uses banker's rounding, so 29.6 becomes 30 and 30.5 also becomes 30.
            if (dueDays.HasValue) { SetChild(payment, Messages.aep(), Math.Round(dueDays.Value).ToString(CultureInfo.InvariantCulture)); }

            row.Changes.Add(Messages.aBr() + (detail.Code.Length > 0 ? Messages.t() + detail.Code : Messages.s())
                + (dueDays.HasValue ? Messages.Gg() + Math.Round(dueDays.Value) + Messages.aFB() : Messages.s()));
            return null;

            // This local helper reads from master, not from bills. It joins the trimmed, non-blank
            // texts of child tags inside every container tag with Messages.fp().
            string JoinChildTexts(string container, string child)
            {
                return string.Join(Messages.fp(), ChildrenNamed(master, container)
                    .SelectMany(x => ChildrenNamed(x, child))
                    .Select(x => ColumnFormatter.c(x.InnerText).Trim())
                    .Where(x => x.Length > 0));
            }
        }

        /// <summary>Maps the model's kind word to the accepted value (null when unrecognised).</summary>
        internal static string? NormalizeKind(string? code)
        {
            // Input is trimmed and lower-cased. A blank value maps to Messages.aFC(). The tests
            // run in order and the first match wins, so a word matching several tests takes the
            // earliest result. Returning null makes WriteItemCode refuse the detail.
            code = (code ?? Messages.s()).Trim().ToLowerInvariant();
            if (code.Length == 0 || code.Contains(Messages.aFb()) || code == Messages.nt()) { return Messages.aFC(); }
            if (code.Contains(Messages.aFc()) || code == Messages.Ov()) { return Messages.aFD(); }
            if (code.Contains(Messages.aFd()) || code == Messages.aFE()) { return Messages.aFe(); }
            if (code.Contains(Messages.aFF()) || code.Contains(Messages.aFf()) || code == Messages.aFG()) { return Messages.aFg(); }
            return null;
        }

        /// <summary>Maps the model's category word to the accepted value (null when unrecognised).</summary>
        internal static string? NormalizeCategory(string? type)
        {
            // A blank value, or one starting with Messages.bl(), maps to Messages.aFH(). Anything
            // not matched returns null, which WriteItemCode refuses.
            type = (type ?? Messages.s()).Trim().ToLowerInvariant();
            if (type.Length == 0 || type.StartsWith(Messages.bl())) { return Messages.aFH(); }
            if (type.StartsWith(Messages.PF()) || type.Contains(Messages.aFh())) { return Messages.aFI(); }
            return null;
        }

        /// <summary>All stored vouchers of the company dated on the given day.</summary>
        internal static List<XmlElement> FindElementsOnDate(string company, DateTime date)
        {
            // The date is formatted with Messages.BU() and placed in the request three times. Only
            // TW elements with an aEc attribute whose eK equals that exact day are kept. Every
            // call fetches again, because caching lives in the callers.
            string dateText = date.ToString(Messages.BU(), CultureInfo.InvariantCulture);
            string request = Messages.aFi() + ColumnFormatter.C(company) + Messages.aFJ() + dateText + Messages.aFj() + dateText + Messages.aFK() + dateText + Messages.aFk();

            return ParseDocument(PageFetcher.GetPage(request)).GetElementsByTagName(Messages.TW())
                .OfType<XmlElement>()
                .Where(x => x.HasAttribute(Messages.aEc()) && ChildText(x, Messages.eK()) == dateText)
                .ToList();
        }

        /// <summary>Parses a response, moving control characters into the private-use range first.</summary>
        private static XmlDocument ParseDocument(string? text)
        {
            // Two passes run before parsing. First, pattern matches whose first group is a
            // disallowed control code are replaced with the shifted character. Then any raw
            // disallowed characters are shifted as well. Tab, LF and CR stay as they are.
            // Namespaces are off and DTDs are refused.
            string decoded = Regex.Replace(text ?? Messages.s(), Messages.aFL(),
                match => int.TryParse(match.Groups[1].Value, out int code) && IsXmlInvalidChar(code)
                    ? ((char)(PrivateUseBase + code)).ToString()
                    : match.Value);
            StringBuilder safe = new StringBuilder(decoded.Length);
            foreach (char ch in decoded)
            {
                safe.Append(IsXmlInvalidChar(ch) ? (char)(PrivateUseBase + ch) : ch);
            }

            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            using StringReader reader = new StringReader(safe.ToString());
            using XmlTextReader xmlReader = new XmlTextReader(reader) { Namespaces = false, DtdProcessing = DtdProcessing.Prohibit };
            document.Load(xmlReader);
            return document;
        }

        /// <summary>
        /// The full request carries the voucher key, the aFm, aEc and aFo attributes, and the eK,
        /// sT, st and aeB child values. Each value passes through ColumnFormatter.C before being
        /// joined with the fixed request text.
        /// </summary>
        private static string BuildFullRequest(XmlElement master)
        {
            return Messages.aFl() + ColumnFormatter.C(ElementKey(master))
                + Messages.aFM() + ColumnFormatter.C(master.GetAttribute(Messages.aFm()))
                + Messages.aFN() + Messages.aFn() + ColumnFormatter.C(master.GetAttribute(Messages.aEc()))
                + Messages.aFO() + ColumnFormatter.C(master.GetAttribute(Messages.aFo()))
                + Messages.aFP() + Messages.aFp() + ColumnFormatter.C(ElementKey(master))
                + Messages.aFQ() + ColumnFormatter.C(ChildText(master, Messages.eK()))
                + Messages.uF() + Messages.aFq() + ColumnFormatter.C(ChildText(master, Messages.sT()))
                + Messages.aFR() + ColumnFormatter.C(ChildText(master, Messages.st()))
                + Messages.hR() + Messages.aFr() + ColumnFormatter.C(ChildText(master, Messages.aeB()))
                + Messages.aFS();
        }

        /// <summary>
        /// The short request uses the same identifying values, with Messages.aFs() in place of
        /// Messages.aFO(), and no child values.
        /// </summary>
        private static string BuildShortRequest(XmlElement master)
        {
            return Messages.aFl() + ColumnFormatter.C(ElementKey(master))
                + Messages.aFM() + ColumnFormatter.C(master.GetAttribute(Messages.aFm()))
                + Messages.aFN() + Messages.aFn() + ColumnFormatter.C(master.GetAttribute(Messages.aEc()))
                + Messages.aFs() + ColumnFormatter.C(master.GetAttribute(Messages.aFo()))
                + Messages.aFP() + Messages.aFp() + ColumnFormatter.C(ElementKey(master))
                + Messages.aFT();
        }

        /// <summary>Outer XML of a copy of the voucher with private-use sentinels written back as references.</summary>
        private static string SerializeElement(XmlElement master)
        {
            // Cloning keeps the caller's element unchanged, so the aFt overwrite affects only the
            // copy.
            XmlElement copy = (XmlElement)master.CloneNode(true);
            if (copy.HasAttribute(Messages.aFt()))
            {
                copy.SetAttribute(Messages.aFt(), Messages.aFU());
            }
            StringBuilder text = new StringBuilder();
            foreach (char ch in copy.OuterXml)
            {
                // Shifted characters are written back as Messages.aFu(), the decimal code and
                // Messages.aFV(). For example, U+E001 becomes aFu + "1" + aFV.
                text.Append(ch >= PrivateUseBase && ch < PrivateUseBase + 32
                    ? Messages.aFu() + (ch - PrivateUseBase).ToString(CultureInfo.InvariantCulture) + Messages.aFV()
                    : ch.ToString());
            }
            return text.ToString();
        }

        #endregion

        #region MODEL

        public sealed class ReportItem
        {
            /// <summary>
            /// Id is matched against ElementKey. Text is the voucher date in Messages.Bs() form,
            /// and a Number of 0 means the count is not checked.
            /// </summary>
            public string Id = Messages.s(), Text = Messages.s(), Title = Messages.s(), Heading = Messages.s(), Period = Messages.s();
            public double Rate; public long Number; public ItemDetail? Detail;
        }
        public sealed class ItemDetail
        {
            public string Code = Messages.s(), Description = Messages.s(), Unit = Messages.s(), Group = Messages.s(), Category = Messages.s(), Note = Messages.s(), Basis = Messages.s();
            public double? Rate;
            /// <summary>
            /// HasContent ignores Description, Unit and Category. FromJson separately accepts a
            /// detail that has only a description.
            /// </summary>
            public bool HasContent => Code.Length > 0 || Group.Length > 0 || Note.Length > 0 || Basis.Length > 0 || Rate.HasValue;

            public static ItemDetail? FromJson(JsonNode? node)
            {
                // A node that is not an object gives null. Code is upper-cased with Messages.t()
                // removed, Basis is upper-cased, and Rate stays null when its key is absent.
                if (node is not JsonObject) { return null; }
                ItemDetail detail = new ItemDetail
                {
                    Code = JsonText(node[Messages.VZ()]).ToUpperInvariant().Replace(Messages.t(), Messages.s()),
                    Description = JsonText(node[Messages.Sv()]),
                    Unit = JsonText(node[Messages.ahZ()]),
                    Group = JsonText(node[Messages.Bil()]),
                    Category = JsonText(node[Messages.BiM()]),
                    Note = JsonText(node[Messages.vn()]),
                    Basis = JsonText(node[Messages.vO()]).ToUpperInvariant(),
                    Rate = node[Messages.ahz()] != null ? JsonNumber(node[Messages.ahz()]) : null
                };
                return detail.HasContent || detail.Description.Length > 0 ? detail : null;
            }

            public ItemDetail MergeWith(ItemDetail? other)
            {
                // This instance's non-blank values win. When other is null, this same instance is
                // returned, not a copy.
                if (other == null) { return this; }
                return new ItemDetail
                {
                    Code = Code.Length > 0 ? Code : other.Code, Description = this.Description.Length > 0 ? this.Description : other.Description,
                    Unit = this.Unit.Length > 0 ? this.Unit : other.Unit, Group = this.Group.Length > 0 ? this.Group : other.Group,
                    Category = this.Category.Length > 0 ? this.Category : other.Category, Note = this.Note.Length > 0 ? this.Note : other.Note,
                    Basis = this.Basis.Length > 0 ? this.Basis : other.Basis, Rate = Rate ?? other.Rate
                };
            }
        }
        public sealed class ReportSummary
        {
            /// <summary>
            /// Ledger pairs are kept in model order, and ApplySummary applies them in that order
            /// against the same voucher.
            /// </summary>
            public List<(string From, string To)> Entries = new List<(string, string)>();
            public string Date = Messages.s(), Name = Messages.s(), Remark = Messages.s(), Period = Messages.s();
            public ItemDetail? Classification;
            public bool HasReason, HasNotes;
            public double? Amount;
        }

        /// <summary>Output row, one per voucher.</summary>
        public sealed class ReportRow
        {
            /// <summary>
            /// Fields maps a tag to its expected value for verification, with case-insensitive
            /// keys. Status is the request text sent for import, Value the pre-edit snapshot,
            /// Version the aEc attribute, and Changes the readable change list.
            /// </summary>
            public ReportItem Source;
            public string? Error;
            public string Value = Messages.s(), Status = Messages.s(), Version = Messages.s(), Number = Messages.s(), Kind = Messages.s(), Label = Messages.s();
            public double AdjustedAmount;
            public List<string> Changes = new List<string>();
            public Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public bool IsFlagged;
        }

        #endregion

        #region LOOKUP INDEX

        internal sealed class LookupResult
        {
            /// <summary>
            /// Every flag stays false when the database lookup finds no row.
            /// </summary>
            public bool Exists, IsActive, IsRenamed, IsRetired;
            public string CanonicalName = Messages.s();
        }
        public sealed class DocumentSection
        {
            public string Code = Messages.s(), Name = Messages.s(), Office = Messages.s(), Sector = Messages.s(), Identifier = Messages.s(), Reference = Messages.s(), Suffix = Messages.s();
            public List<string> Notes = new List<string>();
        }

        /// <summary>
        /// Lazy, cache-backed lookups for one company: known names, stored vouchers and
        /// the sections fetched for a party.
        /// </summary>
        internal sealed class DocumentStore
        {
            /// <summary>
            /// One store is created per BuildRows call, and its caches never expire during its
            /// lifetime.
            /// </summary>
            private readonly string company;
            private HashSet<string>? knownNames;
            /// <summary>
            /// The ledger import runs at most once per store, however many unknown names are looked
            /// up.
            /// </summary>
            private bool namesReloaded;
            private XmlElement? latestElement;
            /// <summary>
            /// latestLoaded is set before the query, so a failed or empty lookup is also cached, as
            /// null.
            /// </summary>
            private bool latestLoaded;
            private readonly Dictionary<string, DocumentSection> sectionCache = new Dictionary<string, DocumentSection>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, bool> keywordCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Missing vouchers are cached as null, so a repeated key does not query again.
            /// </summary>
            private readonly Dictionary<string, XmlElement?> elementCache = new Dictionary<string, XmlElement?>(StringComparer.OrdinalIgnoreCase);

            public DocumentStore(string company) => this.company = company;

            public LookupResult LookupName(string name)
            {
                name = (name ?? Messages.s()).Trim();
                knownNames ??= new HashSet<string>(LedgerStore.LoadSecondaryNames(company) ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                // An unknown name triggers one ledger import and a reload of the name set; later
                // unknown names rely on the reloaded set.
                if (!knownNames.Contains(name) && !namesReloaded)
                {
                    namesReloaded = true;
                    LedgerStore.ImportLedgerXml(company);
                    knownNames = new HashSet<string>(LedgerStore.LoadSecondaryNames(company) ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                }
                LookupResult result = new LookupResult { Exists = knownNames.Contains(name) };
                result.CanonicalName = knownNames.FirstOrDefault(e => string.Equals(e, name, StringComparison.OrdinalIgnoreCase)) ?? name;

                try
                {
                    using SqliteConnection conn = SqliteStore.OpenConnection();
                    using SqliteCommand cmd = conn.CreateCommand();
                    cmd.CommandText = Messages.Bim();
                    cmd.Parameters.AddWithValue(Messages.RF(), company);
                    cmd.Parameters.AddWithValue(Messages.SK(), name);
                    using SqliteDataReader reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        // A non-zero first column marks the ledger active. The second column is
                        // compared with Messages.BiN() for IsRenamed and with four values for
                        // IsRetired.
                        result.IsActive = !reader.IsDBNull(0) && Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture) != 0;
                        string parent = reader.IsDBNull(1) ? Messages.s() : reader.GetString(1);
                        result.IsRenamed = parent == Messages.BiN();
                        result.IsRetired = parent == Messages.Bin() || parent == Messages.BiO() || parent == Messages.Bio() || parent == Messages.BiP();
                    }
                }
                catch (Exception ex)
                {
                    // On failure the error is logged and passed on, so no result is returned
                    // with unread flags.
                    PageFetcher.LogError(Messages.Bip(), ex);
                    throw;
                }
                return result;
            }

            public XmlElement? FindElementByDate(string key)
            {
                if (elementCache.TryGetValue(key, out XmlElement? cached)) { return cached; }
                XmlElement? value = null;
                // With a limit of 1, at most one recent entry is read, and its day's vouchers are
                // searched for the matching key.
                foreach ((string code, DateTime date) in QueryRecentEntries(Messages.BiQ(), key, 1))
                {
                    value = FindElementsOnDate(company, date)
                        .FirstOrDefault(m => string.Equals(ElementKey(m), code, StringComparison.OrdinalIgnoreCase));
                }
                elementCache[key] = value;
                return value;
            }

            public string FindFirstValue(string key)
            {
                // Up to five recent entries are tried in order. The first whose voucher has a
                // non-blank acm or acM wins, otherwise the result is empty.
                foreach ((string code, DateTime date) in QueryRecentEntries(Messages.BiQ(), key, 5))
                {
                    XmlElement? match = FindElementsOnDate(company, date)
                        .FirstOrDefault(x => string.Equals(ElementKey(x), code, StringComparison.OrdinalIgnoreCase));
                    string value = FirstNonBlank(ChildText(match, Messages.acm()), ChildText(match, Messages.acM()));
                    if (value.Length > 0) { return value; }
                }
                return Messages.s();
            }

            public XmlElement? FindLatestElement()
            {
                if (latestLoaded) { return latestElement; }
                latestLoaded = true;
                // Up to three recent entries are tried. The first voucher with a non-blank acN is
                // kept.
                foreach ((string code, DateTime date) in QueryRecentEntries(Messages.Biq(), null, 3))
                {
                    XmlElement? match = FindElementsOnDate(company, date).FirstOrDefault(x => string.Equals(ElementKey(x), code, StringComparison.OrdinalIgnoreCase));
                    if (match != null && ChildText(match, Messages.acN()).Length > 0)
                    {
                        latestElement = match;
                        break;
                    }
                }
                return latestElement;
            }

            public List<string> ListChangedCodes(string category, string dateText, string number, IEnumerable<string> excluded)
            {
                HashSet<string> excludedSet = new HashSet<string>(excluded ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                DateTime date = DateTime.ParseExact(dateText, Messages.Bs(), CultureInfo.InvariantCulture);
                // The search runs from the date to 31 March closing its fiscal year. For a date in
                // month 2 of year Y, FiscalYear gives Y-1, so the end is 31 March of Y.
                DateTime fiscalYearEnd = new DateTime(FiscalYear(date) + 1, 3, 31);
                string cutoffDate = date.ToString(Messages.BU(), CultureInfo.InvariantCulture);
                long cutoffNumber = ParseCountValue(number);

                // A listing is kept when it is not featured, has the same category, and is not one
                // of the batch's own ids. It must also have Condition text that compares ordinally
                // above the cutoff date, or a Status count above the voucher's number.
                return ListingScraper.FetchListings(company, date, fiscalYearEnd)
                    .Where(x => !x.IsFeatured && string.Equals(x.Category, category, StringComparison.OrdinalIgnoreCase)
                            && !excludedSet.Contains(x.Reference() ?? Messages.s()))
                    .Where(x => string.CompareOrdinal(x.Condition ?? Messages.s(), cutoffDate) > 0
                            || ParseCountValue(x.Status()) > cutoffNumber)
                    .Select(x => x.Status() ?? Messages.s()).ToList();
            }

            private List<(string Code, DateTime Date)> QueryRecentEntries(string source, string? key, int limit)
            {
                List<(string, DateTime)> entries = new List<(string, DateTime)>();
                try
                {
                    using SqliteConnection connection = SqliteStore.OpenConnection();
                    using SqliteCommand command = connection.CreateCommand();
                    // The command text is joined from source and the integer limit. The company
                    // and optional key go in as parameters.
                    command.CommandText = Messages.BiR() + source + Messages.Bir() + limit;
                    command.Parameters.AddWithValue(Messages.RF(), company);
                    if (key != null) { command.Parameters.AddWithValue(Messages.Sb(), key); }
                    using SqliteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // Rows whose second column does not parse with Messages.BU() are dropped.
                        // On error the exception is logged and the rows read so far are returned.
                        if (DateTime.TryParseExact(reader.GetString(1), Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                        {
                            entries.Add((reader.GetString(0), date));
                        }
                    }
                }
                catch (Exception ex)
                {
                    PageFetcher.LogError(Messages.BiS(), ex);
                }
                return entries;
            }

            public bool HasKeyword(string company, string ledger)
            {
                if (keywordCache.TryGetValue(ledger ?? Messages.s(), out bool cached)) { return cached; }
                bool result = false;
                try
                {
                    using SqliteConnection conn = SqliteStore.OpenConnection();
                    using SqliteCommand cmd = conn.CreateCommand();
                    cmd.CommandText = Messages.Bis();
                    cmd.Parameters.AddWithValue(Messages.RF(), company);
                    cmd.Parameters.AddWithValue(Messages.Rf(), ledger ?? Messages.s());
                    // When the scalar is not a string, the lower-cased ledger text itself is
                    // tested instead. If the query throws, the ledger is tested for Messages.qQ().
                    // Either way the result is cached.
                    string parent = cmd.ExecuteScalar() as string ?? (ledger ?? Messages.s()).ToLowerInvariant();
                    result = parent.Contains(Messages.BFG()) || parent.Contains(Messages.BiT());
                }
                catch { result = (ledger ?? Messages.s()).IndexOf(Messages.qQ(), StringComparison.OrdinalIgnoreCase) >= 0; }
                keywordCache[ledger ?? Messages.s()] = result;
                return result;
            }

            public DocumentSection? FindSection(string identifier, string dateText)
            {
                if (sectionCache.TryGetValue(identifier, out DocumentSection? cached)) { return cached; }
                // A name containing a double quote returns null at once, which ApplyEntry reports
                // as a missing section.
                if (identifier.Contains('"')) { return null; }
                string request = Messages.Bit() + ColumnFormatter.C(company) + Messages.BiU()
                    + ColumnFormatter.C(Messages.ZX() + identifier + Messages.bg()) + Messages.aCw();
                XmlElement? root = ColumnFormatter.A(ColumnFormatter.b(PageFetcher.GetPage(request)), Messages.IK()).FirstOrDefault();
                // Only successful results are cached, so a missing root is fetched again on the
                // next call.
                if (root == null) { return null; }
                // Messages.Bd() separators are removed from the date so it can be compared
                // ordinally with the aab values in FindLatest.
                string dateLimit = (dateText ?? Messages.s()).Replace(Messages.Bd(), Messages.s());
                XmlElement? primary = FindLatest(Messages.aCx());
                XmlElement? secondary = FindLatest(Messages.Biu());
                DocumentSection section = new DocumentSection
                {
                    Code = ChildText(primary, Messages.acc()),
                    Office = ChildText(primary, Messages.acE()),
                    Sector = ChildText(primary, Messages.acd()),
                    Name = FirstNonBlank(ChildText(primary, Messages.acD()), ChildText(secondary, Messages.acD()), ChildText(root, Messages.BiV())),
                    Identifier = FirstNonBlank(ChildText(secondary, Messages.Biv()), ChildText(root, Messages.aBd())).ToUpperInvariant(),
                    Reference = FirstNonBlank(ChildText(secondary, Messages.aBc()), ChildText(root, Messages.aBc())),
                    Suffix = ChildText(root, Messages.akM()).ToUpperInvariant()
                };
                if (primary != null)
                {
                    foreach (XmlElement note in ChildrenNamed(primary, Messages.aBf()).SelectMany(m => ChildrenNamed(m, Messages.acI())))
                    {
                        if (note.InnerText.Trim().Length > 0) { section.Notes.Add(ColumnFormatter.c(note.InnerText).Trim()); }
                    }
                }
                // With no suffix and a 15-character identifier, the ten characters after the first
                // two are used.
                if (section.Suffix.Length == 0 && section.Identifier.Length == 15) { section.Suffix = section.Identifier.Substring(2, 10); }
                sectionCache[identifier] = section;
                return section;

                XmlElement? FindLatest(string tag)
                {
                    // FindLatest picks the child of the tag with the highest aab value not above
                    // the date limit, or one with a blank aab. If none qualifies, it falls back to
                    // the first child of that tag.
                    return ChildrenNamed(root, tag)
                        .Where(x => string.CompareOrdinal(ChildText(x, Messages.aab()), dateLimit) <= 0 || ChildText(x, Messages.aab()).Length == 0)
                        .OrderByDescending(x => ChildText(x, Messages.aab()))
                        .FirstOrDefault()
                        ?? ChildrenNamed(root, tag).FirstOrDefault();
                }
            }

            internal static long ParseCountValue(string? text)
            {
                // The first regex group is parsed as a long. No match or an overflow gives 0.
                Match match = Regex.Match(text ?? Messages.s(), Messages.BiW());
                return match.Success && long.TryParse(match.Groups[1].Value, out long value) ? value : 0L;
            }
        }
        #endregion

        #region FILESYSTEM

        /// <summary>Writes every prepared import request to a per-company folder (best-effort).</summary>
        private static string SaveRequests(string company, List<ReportRow> batch)
        {
            // The folder sits next to the SqliteStore.GetDatabasePath() file, in a subfolder named after the
            // company after regex replacement. Any write failure is logged and the folder path is
            // still returned.
            string folder = Path.Combine(Path.GetDirectoryName(SqliteStore.GetDatabasePath()) ?? Messages.Bz(), Messages.aFv(),
                Regex.Replace(company, Messages.aFW(), Messages.aFw()));
            try
            {
                Directory.CreateDirectory(folder);
                string time = DateTime.Now.ToString(Messages.aFX(), CultureInfo.InvariantCulture);
                foreach (ReportRow item in batch)
                {
                    // Each file name joins the time stamp, the cleaned number and the voucher id.
                    // The content is the same wrapped import text GenerateReport sends, with the
                    // Messages.aFY() replacement applied, in UTF-8 without a byte order mark.
                    File.WriteAllText(Path.Combine(folder,
                        time + Messages.t() + Regex.Replace(item.Number, Messages.aFx(), Messages.aFw()) + Messages.t() + item.Source.Id + Messages.pT()),
                        ColumnFormatter.B(company, Messages.aEL() + item.Status.Replace(Messages.aFY(), Messages.aFy())
                            + Messages.aEl()), new UTF8Encoding(false));
                }
            }
            catch (Exception exc)
            {
                PageFetcher.LogError(Messages.aFZ(), exc);
            }
            return folder;
        }

        #endregion

        /// <summary>Direct children matching the requested tag names, case-insensitively.</summary>
        private static IEnumerable<XmlElement> ChildrenNamed(XmlElement? owner, params string[] tags)
        {
            // Matching ignores case here, unlike the XmlElement indexer used in ChildText and
            // SetChild, which needs the exact name.
            return owner != null
                ? owner.ChildNodes.OfType<XmlElement>().Where(x => tags.Contains(x.Name, StringComparer.OrdinalIgnoreCase))
                : Enumerable.Empty<XmlElement>();
        }

        /// <summary>Ledger entry rows of a voucher that name a ledger.</summary>
        private static List<XmlElement> EntryElements(XmlElement voucher)
        {
            // Only voucher children named act or TB that carry a non-blank aAN ledger name are
            // returned.
            return ChildrenNamed(voucher, Messages.act(), Messages.TB()).Where(x => ChildText(x, Messages.aAN()).Length > 0).ToList();
        }

        /// <summary>Inner text with control characters and private-use sentinels stripped out.</summary>
        private static string ChildText(XmlElement? element, string tag)
        {
            // The indexer returns the first direct child with exactly this name. A null element or
            // a missing tag gives empty text.
            XmlElement? cell = element?[tag];
            if (cell == null) { return Messages.s(); }

            StringBuilder clean = new StringBuilder();
            foreach (char ch in cell.InnerText)
            {
                // Every code below 32 is dropped, including tab and newline, as are the shifted
                // private-use characters. The rest passes through ColumnFormatter.c and is
                // trimmed.
                if (ch < 32) { continue; }
                if (ch >= PrivateUseBase && ch < PrivateUseBase + 32) { continue; }
                clean.Append(ch);
            }
            return ColumnFormatter.c(clean.ToString()).Trim();
        }

        /// <summary>Writes a value into an existing tag, or creates it before the anchor tag.</summary>
        private static void SetChild(XmlElement element, string tag, string value)
        {
            // A new tag goes before the sT child when that child is a direct child of element,
            // otherwise at the end. A null value is written as Messages.s().
            XmlElement? cell = element[tag];
            if (cell == null)
            {
                cell = element.OwnerDocument!.CreateElement(tag);
                XmlElement? anchor = element[Messages.sT()];
                if (anchor != null && ReferenceEquals(anchor.ParentNode, element)) { element.InsertBefore(cell, anchor); }
                else { element.AppendChild(cell); }
            }
            cell.InnerText = value ?? Messages.s();
        }

        /// <summary>Appends a child tag unconditionally.</summary>
        private static void AddChild(XmlElement parent, string tag, string value)
        {
            XmlElement created = parent.OwnerDocument!.CreateElement(tag);
            created.InnerText = value ?? Messages.s();
            parent.AppendChild(created);
        }

        /// <summary>Replaces (or creates) a list cell with one child per entry.</summary>
        private static void SetList(XmlElement owner, string container, string entry, List<string> entries)
        {
            // A missing container is created as the first child. RemoveAll also strips attributes,
            // which is why the gJ attribute is set again before the entries are added.
            XmlElement? list = owner[container];
            if (list == null)
            {
                list = owner.OwnerDocument!.CreateElement(container);
                XmlNode? first = owner.FirstChild;
                if (first != null) { owner.InsertBefore(list, first); }
                else { owner.AppendChild(list); }
            }
            list.RemoveAll();
            list.SetAttribute(Messages.gJ(), Messages.aes());
            foreach (string item in entries) { AddChild(list, entry, item); }
        }

        private static string ElementKey(XmlElement element)
        {
            // The aDB child text is used when non-blank, otherwise the aFz attribute.
            return FirstNonBlank(ChildText(element, Messages.aDB()), element.GetAttribute(Messages.aFz()));
        }

        private static bool IsYes(string value)
        {
            // Only an exact match with Messages.Ef(), ignoring case, counts as yes; surrounding
            // spaces are not trimmed here.
            return string.Equals(value, Messages.Ef(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Trimmed, case-insensitive string comparison.</summary>
        private static bool SameText(string? left, string? right)
        {
            return string.Equals((left ?? Messages.s()).Trim(), (right ?? Messages.s()).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>First non-blank of the supplied alternatives, trimmed (or empty).</summary>
        private static string FirstNonBlank(params string?[] values)
        {
            return values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? Messages.s();
        }

        /// <summary>Start year of the April-to-March fiscal year of the given date.</summary>
        private static int FiscalYear(DateTime date)
        {
            // January to March belong to the fiscal year that began the year before: month 2 of
            // year Y gives Y-1, month 4 of Y gives Y.
            return date.Month < 4 ? date.Year - 1 : date.Year;
        }

        /// <summary>Parses a numeric cell, defaulting to zero.</summary>
        private static double ParseNumber(string? s)
        {
            // Only the invariant culture is used, so a comma decimal gives 0. Blank or null input
            // also gives 0.
            return double.TryParse((s ?? Messages.s()).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0d;
        }

        /// <summary>Inserts separators into an eight-digit date.</summary>
        private static string ToDashedDate(string yyyymmdd)
        {
            // Eight characters "YYYYMMDD" become "YYYY", "MM" and "DD" joined by Messages.Bd().
            // Any other length is returned unchanged.
            return yyyymmdd.Length == 8
                ? yyyymmdd.Substring(0, 4) + Messages.Bd() + yyyymmdd.Substring(4, 2) + Messages.Bd() + yyyymmdd.Substring(6, 2)
                : yyyymmdd;
        }

        /// <summary>Formats a model date for human-readable status lines.</summary>
        private static string FormatDate(string yyyymmdd)
        {
            // A date that does not parse with Messages.Bs() is returned as it is, so status lines
            // still show something.
            return DateTime.TryParseExact(yyyymmdd ?? Messages.s(), Messages.Bs(), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime d)
                ? d.ToString(Messages.BB(), CultureInfo.InvariantCulture)
                : yyyymmdd;
        }

        /// <summary>JSON node → trimmed string (also handles JSON numbers).</summary>
        private static string JsonText(JsonNode? node)
        {
            if (node == null) { return Messages.s(); }
            // GetValue<string> throws for a JSON number or boolean. The fallback then returns the
            // node's JSON text with any quotes and spaces trimmed.
            try { return (node.GetValue<string>() ?? Messages.s()).Trim(); }
            catch { return node.ToJsonString().Trim('"').Trim(); }
        }

        /// <summary>JSON node → double (locale-free, defaulting to zero).</summary>
        private static double JsonNumber(JsonNode? node)
        {
            // A JSON number and a numeric string both work, so "12.5" gives 12.5. Booleans,
            // objects and other text give 0.
            return node == null ? 0d
                : double.TryParse(node.ToJsonString().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out double r) ? r : 0d;
        }

        /// <summary>True for control characters that XML does not allow.</summary>
        internal static bool IsXmlInvalidChar(int cp)
        {
            // Codes 0 to 31 count as invalid, except 9, 10 and 13 (tab, LF, CR).
            return cp < 32 && cp != '\t' && cp != '\n' && cp != '\r';
        }
    }
}
