/*
 * Validates one source record, turns it into a two-ledger voucher with bill allocations, posts it,
 * and reports the outcome as a BillResult. BuildBillReport drives the whole path: it checks the
 * names, date and amount, refreshes the known ledgers, and drafts a message when one ledger is
 * missing. It then resolves the voucher type and number, checks fetched listings for duplicates
 * and builds each side's allocations through its local BuildAllocations. BuildVoucherXml and
 * FormatAllocations render the XML, with the debit ledger's BuildBillSummary fragment attached.
 * The voucher is then either kept as a preview or sent through PageFetcher, logged, and read back
 * into RecordStore. Retry exhaustion marks a record skipped, while any other failure rejects it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Reporting2;
using TaldeTor.Models;
using WebHost;
using Messages = Resources.Messages;

namespace Reconciliation
{
    /// <summary>
    /// Static helpers only; all working state lives in locals of BuildBillReport and in the stores
    /// and services it calls.
    /// </summary>
    public static class BillStatementBuilder
    {
        /// <summary>
        /// Each call ends in one of three outcomes: rejected with a message through MarkRejected,
        /// skipped through MarkSkipped when a remote fetch runs out of retries, or synced with
        /// IsSynced set. The amounts dictionary is only passed through to LoadOutstandingItems and
        /// BillAllocator.Allocate. An early return keeps whatever result fields were filled so far;
        /// DueDateText, for example, holds the voucher type only after it has been resolved.
        /// </summary>
        public static BillSyncService.BillResult BuildBillReport(BillSyncService.VoucherRecord record, Dictionary<string, double> amounts)
        {
            // A missing Source or key falls back to Messages.s() before trimming, so the checks
            // below always see a string, never null.
            string debitName = ((string)record.Source?[Messages.UQ()] ?? Messages.s()).Trim();
            string creditName = ((string)record.Source?[Messages.Uq()] ?? Messages.s()).Trim();
            // ReferenceText starts as the debit ledger name; later steps overwrite Amount,
            // DueDateText, LedgerName, Status, BillName and Comment on this same object.
            BillSyncService.BillResult result = new BillSyncService.BillResult
            {
                VoucherNumber = record.VoucherNumber,
                PartyName = record.PartyName,
                VoucherType = record.VoucherType,
                ReferenceText = debitName,
                Amount = record.Amount,
            };

            try
            {
                // A blank name on either side is rejected before any store or network call is
                // made.
                if (debitName.Length == 0 || creditName.Length == 0)
                {
                    return BillSyncService.MarkRejected(result, Messages.UR());
                }

                // The comparison ignores case, so "Cash" on one side and "CASH" on the other count
                // as the same ledger and are rejected.
                if (string.Equals(debitName, creditName, StringComparison.OrdinalIgnoreCase))
                {
                    return BillSyncService.MarkRejected(result, Messages.Ur());
                }

                // The due-date text must match the Messages.Bs() format exactly under the
                // invariant culture. The parsed date later serves as the voucher date and as both
                // ends of the listing fetch.
                if (!DateTime.TryParseExact(record.DueDateText, Messages.Bs(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime asOfDate))
                {
                    return BillSyncService.MarkRejected(result, Messages.Qo());
                }

                string companyName = record.PartyName;
                // Every amount below is rounded to the company's decimal places, so all tolerance
                // comparisons are made on rounded values.
                int decimalPlaces = DecimalSettings.GetDecimals(companyName);
                double voucherAmount = DecimalSettings.RoundAmount(record.Amount, decimalPlaces);
                result.Amount = voucherAmount;
                // Amounts not above the rounding tolerance are rejected, which also covers amounts
                // that round to zero.
                if (voucherAmount <= DecimalSettings.RoundingTolerance(decimalPlaces))
                {
                    return BillSyncService.MarkRejected(result, Messages.QP());
                }

                // Known ledger names are compared without regard to case, and a null list is
                // treated as empty.
                HashSet<string> existingTypesSet = new HashSet<string>(LedgerStore.LoadSecondaryNames(companyName) ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                // The ledger list is re-imported and reloaded only when a side is unknown, so
                // records whose ledgers already exist avoid the remote call.
                if (!existingTypesSet.Contains(debitName) || !existingTypesSet.Contains(creditName))
                {
                    try
                    {
                        LedgerStore.ImportLedgerXml(companyName);
                    }
                    catch (PageFetcher.RetryExhaustedException)
                    {
                        // Running out of retries during the import marks the record skipped rather
                        // than rejected, so it can be tried again.
                        return BillSyncService.MarkSkipped(result);
                    }

                    existingTypesSet = new HashSet<string>(LedgerStore.LoadSecondaryNames(companyName) ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                }

                // At most one missing ledger can be created per voucher: once messageDraft is set,
                // a second missing side gets a null recipient and is rejected.
                MailComposer.MessageDraft messageDraft = null;
                string createdSide = null;
                // Each ledger is paired with the Source key its name was read from, so
                // ParseRecipient reads the details for the matching side.
                foreach ((string sideKey, string ledgerName) in new[] { (Messages.UQ(), debitName), (Messages.Uq(), creditName) })
                {
                    if (!existingTypesSet.Contains(ledgerName))
                    {
                        MailComposer.Recipient recipient = (messageDraft == null) ? MailComposer.ParseRecipient(record.Source, sideKey, ledgerName) : null;
                        if (recipient == null)
                        {
                            return BillSyncService.MarkRejected(result, Messages.pF() + ledgerName + Messages.Qp());
                        }

                        string errorMsg = MailComposer.ComposeMessage(companyName, recipient, out messageDraft);
                        if (errorMsg != null)
                        {
                            return BillSyncService.MarkRejected(result, errorMsg);
                        }

                        // The created side's flags are later taken from messageDraft.IsVerified
                        // with the second item true, while the other side reads them from
                        // LoadLedgerFlags.
                        createdSide = sideKey;
                    }
                }

                (bool, bool, bool) debitInfo = createdSide == Messages.UQ() ? (messageDraft.IsVerified, true, false) : LoadLedgerFlags(companyName, debitName);
                (bool, bool, bool) creditInfo = createdSide == Messages.Uq() ? (messageDraft.IsVerified, true, false) : LoadLedgerFlags(companyName, creditName);

                string dataFolder;
                // With a voucher number in the record, ResolveVoucherType picks the type; a null
                // from it returns result as that call left it. Without a number, the company's
                // journal account name is used.
                if (BillSyncService.GetVoucherNumber(record).Length > 0)
                {
                    dataFolder = BillSyncService.ResolveVoucherType(record, Messages.US(), companyName, result, false);
                    if (dataFolder == null)
                    {
                        return result;
                    }
                }
                else
                {
                    dataFolder = VoucherLookup.JournalAccountName(companyName);
                }
                // The voucher type is stored on result early, so rejections from here on report
                // it.
                result.DueDateText = dataFolder;

                List<ListingScraper.Listing> listings;
                try
                {
                    // Listings are fetched for the single day asOfDate. They serve the duplicate
                    // check, and after posting their reference numbers separate existing postings
                    // from the new one.
                    listings = ListingScraper.FetchListings(companyName, asOfDate, asOfDate);
                }
                catch (PageFetcher.RetryExhaustedException)
                {
                    return BillSyncService.MarkSkipped(result);
                }

                // Flagged records skip the duplicate check, so a voucher that matches a listing on
                // type, amount and both ledgers is posted only when IsFlagged is set.
                if (!record.IsFlagged)
                {
                    ListingScraper.Listing potentialDuplicate = ListingScraper.FindMatchingListing(companyName, listings, dataFolder, voucherAmount, debitName, creditName, true);
                    if (potentialDuplicate != null)
                    {
                        return BillSyncService.MarkRejected(result, Messages.QR() + dataFolder + Messages.t() + potentialDuplicate.Status() + Messages.Qr());
                    }
                }

                string referenceName = ((string)record.Source?[Messages.BV()] ?? Messages.s()).Trim();
                // A reference date that fails to parse becomes null and adds nothing to the XML.
                DateTime? referenceDate = DateTime.TryParseExact((string)record.Source?[Messages.Us()] ?? Messages.s(), Messages.Bs(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedReferenceDate) ? parsedReferenceDate : null;

                // ratesPending is true only when no reference was given and HasMatchingRecord
                // finds a match for this voucher type. Rates are then imported first, and running
                // out of retries skips the record.
                bool ratesPending = referenceName.Length == 0 && BillSyncService.HasMatchingRecord(companyName, dataFolder);
                if (ratesPending)
                {
                    try
                    {
                        GstImporter.ImportRateByName(companyName, dataFolder);
                    }
                    catch (PageFetcher.RetryExhaustedException)
                    {
                        return BillSyncService.MarkSkipped(result);
                    }
                }

                string voucherNumber = Messages.s();
                RecordCodec.ResolutionKind resolution = RecordCodec.ResolveStatus(companyName, dataFolder);
                // Only an Incomplete resolution fetches a number now, and a null result skips the
                // record. Any other resolution leaves voucherNumber at Messages.s().
                if (resolution == RecordCodec.ResolutionKind.Incomplete)
                {
                    voucherNumber = BillSyncService.ResolveVoucherNumber(companyName, dataFolder, asOfDate, ratesPending);
                    if (voucherNumber == null)
                    {
                        return BillSyncService.MarkSkipped(result);
                    }
                }

                // partyName names the Messages.nw() allocations and is chosen in this order: the
                // explicit reference; Messages.s() when rates are not pending; the fetched voucher
                // number; Messages.s() unless the resolution is Complete; otherwise the next
                // number from numbering built up to asOfDate. For example, with no reference,
                // rates pending and an Incomplete resolution, partyName is the fetched number.
                string partyName;
                if (referenceName.Length > 0)
                {
                    partyName = referenceName;
                }
                else if (!ratesPending)
                {
                    partyName = Messages.s();
                }
                else if (voucherNumber.Length > 0)
                {
                    partyName = voucherNumber;
                }
                else if (resolution != RecordCodec.ResolutionKind.Complete)
                {
                    partyName = Messages.s();
                }
                else
                {
                    partyName = RecordCodec.CreateNumberingUpTo(companyName, dataFolder, asOfDate, () => GstImporter.FindLatestRateDate(companyName, dataFolder, asOfDate)).NextNumber(asOfDate) ?? Messages.s();
                }

                // entries and errorMessage are shared with the local BuildAllocations. entries is
                // loaded on the first call and reused for the credit side, and errorMessage
                // carries the reason whenever BuildAllocations returns null.
                List<Transaction> entries = null;
                string errorMessage = null;
                double tolerance = DecimalSettings.RoundingTolerance(decimalPlaces);

                // The debit side is built first, and a failure there stops processing before the
                // credit side is examined.
                List<BillAllocation> debitAllocations = BuildAllocations(debitName, debitInfo, Messages.nV());
                if (debitAllocations == null)
                {
                    return BillSyncService.MarkRejected(result, errorMessage);
                }

                List<BillAllocation> creditAllocations = BuildAllocations(creditName, creditInfo, Messages.nv());
                if (creditAllocations == null)
                {
                    return BillSyncService.MarkRejected(result, errorMessage);
                }

                // Records whether either side got a Messages.nw() allocation named partyName; this
                // later decides whether a comment about a differing posted number is added.
                bool hasPendingBills = partyName.Length > 0 && debitAllocations.Concat(creditAllocations).Any(b => b.GetKind() == Messages.nw() && b.GetName() == partyName);

                // With an explicit reference, a ledger that gets a Messages.nw() allocation must
                // not already have an outstanding bill whose trimmed name matches the reference,
                // ignoring case. This stops the same reference from being opened twice on one
                // ledger.
                if (referenceName.Length > 0)
                {
                    foreach ((string ownerName, List<BillAllocation> allocs) in new[] { (debitName, debitAllocations), (creditName, creditAllocations) })
                    {
                        if (allocs.Any(b => b.GetKind() == Messages.nw()))
                        {
                            if ((entries ?? new List<Transaction>()).Any(x => string.Equals(x.GetLedgerName(), ownerName, StringComparison.OrdinalIgnoreCase) && string.Equals((x.GetBillName() ?? Messages.s()).Trim(), referenceName, StringComparison.OrdinalIgnoreCase)))
                            {
                                return BillSyncService.MarkRejected(result, ownerName + Messages.UT() + referenceName + Messages.Ut());
                            }
                        }
                    }
                }

                // The bill summary is built for the debit ledger only; FormatAllocations attaches
                // it only to Messages.nw() allocations on side Messages.nV().
                string voucherXml = BuildVoucherXml(dataFolder, asOfDate, voucherNumber, debitName, creditName, voucherAmount, record.Status, debitAllocations, creditAllocations, BuildBillSummary(companyName, debitName, asOfDate), referenceName, referenceDate);

                // Preview mode stops once the XML is built: nothing is posted, no confirmation
                // link is built, and the result is reported as synced with the XML kept in
                // PreviewReport.
                if (BillSyncService.PreviewMode)
                {
                    BillSyncService.PreviewReport = voucherXml;
                    result.IsSynced = true;
                    result.Amount = voucherAmount;
                    result.DueDateText = dataFolder;
                    if (messageDraft != null)
                    {
                        result.Comment = Messages.RA() + messageDraft.Subject + Messages.Ra() + messageDraft.Address + Messages.ey();
                    }
                    return result;
                }

                if (messageDraft != null)
                {
                    // The confirmation link for a newly created ledger is built before posting, so
                    // a failure here rejects the record with nothing sent.
                    string linkError = MailComposer.BuildConfirmationLink(companyName, messageDraft);
                    if (linkError != null)
                    {
                        return BillSyncService.MarkRejected(result, linkError);
                    }
                }

                // Reference numbers are captured before posting, so the import below can tell
                // existing postings from the new one.
                HashSet<string> refNosSet = new HashSet<string>(listings.Select(listing => listing.Reference()), StringComparer.OrdinalIgnoreCase);

                string strErrors;
                try
                {
                    // The voucher is wrapped in an import envelope and sent through
                    // PageFetcher.GetPage, and the response text is parsed for created, altered
                    // and error counts.
                    strErrors = PageFetcher.GetPage(ColumnFormatter.BuildImportEnvelope(companyName, voucherXml));
                }
                catch (PageFetcher.RetryExhaustedException)
                {
                    return BillSyncService.MarkSkipped(result);
                }

                (int createdCount, int alteredCount, int errorCount, _) = ColumnFormatter.ParseImportCounts(strErrors);
                // The log is recorded and saved before the outcome is checked, so failed posts are
                // also kept with their response and XML.
                ImportLog log = new ImportLog(Messages.QS());
                log.Record(0, 1, 1, createdCount, alteredCount, errorCount, 0, null, strErrors, voucherXml);
                log.Save();

                // A post that creates no voucher fails. The message uses the first group of the
                // Messages.Iw() pattern, matched across lines of the response, or Messages.Qs()
                // when nothing matches.
                if (createdCount < 1)
                {
                    Match match = Regex.Match(strErrors ?? Messages.s(), Messages.Iw(), RegexOptions.Singleline);
                    return BillSyncService.MarkRejected(result, match.Success ? (Messages.QT() + match.Groups[1].Value.Trim()) : Messages.Qs());
                }

                PartyImporter.ClearFetchedAt(companyName);
                // The temporary tag is built from the current local time and labels the rows
                // imported back, so they can be looked up right after.
                string tempVchNo = Messages.UU() + DateTime.Now.ToString(Messages.Qt(), CultureInfo.InvariantCulture);

                // A failure while importing the posted voucher back is only logged; the record is
                // still reported as synced below.
                try
                {
                    RecordStore.ImportRecords(companyName, refNosSet, asOfDate, asOfDate, Messages.QS(), tempVchNo, strErrors);
                    // The preferred row is one whose absolute measure lies within 0.01 of the
                    // voucher amount; for 1500.00, a row of -1500.004 qualifies. Without such a
                    // row, the first row is used.
                    RecordStore.ReportRow matchingPosting = RecordStore.LoadReportRows(companyName, tempVchNo).FirstOrDefault(row => row.GetMeasure().HasValue && Math.Abs(Math.Abs(row.GetMeasure().Value) - voucherAmount) < 0.01)
                        ?? RecordStore.LoadReportRows(companyName, tempVchNo).FirstOrDefault();

                    if (matchingPosting != null)
                    {
                        result.LedgerName = matchingPosting.GetLocality();
                        result.Status = matchingPosting.GetTitle();
                        // A blank region falls back to the resolved voucher type.
                        result.DueDateText = string.IsNullOrWhiteSpace(matchingPosting.GetRegion()) ? dataFolder : matchingPosting.GetRegion();
                    }
                }
                catch (Exception ex)
                {
                    PageFetcher.LogError(Messages.Uu(), ex);
                }

                result.IsSynced = true;
                result.BillName = record.DueDateText;
                // If no ledger name came back from the imported rows, the voucher number used for
                // posting is reported instead.
                if (string.IsNullOrWhiteSpace(result.LedgerName))
                {
                    result.LedgerName = voucherNumber;
                }
                // The comment is added only when a Messages.nw() bill named partyName was created
                // without an explicit reference, and the reported number differs from partyName,
                // ignoring case.
                if (hasPendingBills && referenceName.Length == 0 && !string.IsNullOrWhiteSpace(result.LedgerName) && !string.Equals(result.LedgerName, partyName, StringComparison.OrdinalIgnoreCase))
                {
                    result.Comment = Messages.RD() + result.LedgerName + Messages.Rd() + partyName + Messages.Bz();
                }

                return result;

                // Builds one side's allocations. When Source lists items for that side, each item
                // must name an outstanding bill of this ledger on the same side, and must not
                // exceed its pending amount plus tolerance. Any leftover becomes one extra
                // allocation. The first bad item returns null with errorMessage set.
                List<BillAllocation> BuildAllocations(string ledgerName, (bool, bool, bool) info, string side)
                {
                    if (entries == null)
                    {
                        entries = BillSyncService.LoadOutstandingItems(companyName, amounts);
                    }

                    // Side Messages.nV() reads its item list from the Messages.BiA() key, and any
                    // other side reads from Messages.BIz().
                    JsonArray jsonArray = record.Source?[side == Messages.nV() ? Messages.BiA() : Messages.BIz()] as JsonArray;
                    if (jsonArray != null && jsonArray.Count > 0)
                    {
                        List<Transaction> matchedEntries = entries.Where(x => string.Equals(x.GetLedgerName(), ledgerName, StringComparison.OrdinalIgnoreCase)).ToList();
                        List<BillAllocation> billAllocations = new List<BillAllocation>();
                        double allocated = 0.0;

                        foreach (JsonNode item in jsonArray)
                        {
                            string itemName = ((string)item?[Messages.qd()] ?? Messages.s()).Trim();
                            // A missing amount counts as 0; FormatAllocations later writes nothing
                            // for it, because only positive amounts are written.
                            double itemAmount = DecimalSettings.RoundAmount(item?[Messages.qC()] != null ? (double)item[Messages.qC()] : 0.0, decimalPlaces);

                            // Bill names are matched ignoring case, and the first match wins. The
                            // allocation keeps the stored bill's own spelling of the name.
                            Transaction entry = matchedEntries.FirstOrDefault(x => string.Equals(x.GetBillName(), itemName, StringComparison.OrdinalIgnoreCase));
                            if (entry == null)
                            {
                                errorMessage = Messages.qY() + itemName + Messages.qy() + ledgerName + Messages.Bz();
                                return null;
                            }

                            // An entry whose side equals Messages.eO() counts as side
                            // Messages.nv(), and every other entry counts as Messages.nV(). A bill
                            // on the opposite side from this allocation is rejected.
                            string entrySide = string.Equals(entry.GetSide(), Messages.eO(), StringComparison.OrdinalIgnoreCase) ? Messages.nv() : Messages.nV();
                            if (!string.Equals(entrySide, side, StringComparison.OrdinalIgnoreCase))
                            {
                                errorMessage = Messages.qY() + itemName + Messages.Fs() + ledgerName + Messages.Bia() + (side == Messages.nV() ? Messages.BT() : Messages.Bt()) + Messages.BiB();
                                return null;
                            }

                            double pendingAmount = DecimalSettings.RoundAmount(Math.Abs(entry.GetAmount()), decimalPlaces);
                            // For a pending amount of 1000.00, an item of 1000.00 passes. An item
                            // more than the tolerance above 1000.00 is rejected, and the message
                            // shows the pending amount.
                            if (itemAmount > pendingAmount + tolerance)
                            {
                                errorMessage = Messages.qY() + itemName + Messages.qZ() + pendingAmount.ToString(Messages.bD(), CultureInfo.InvariantCulture) + Messages.qz();
                                return null;
                            }

                            BillAllocation allocation = new BillAllocation();
                            allocation.SetKind(Messages.nW());
                            allocation.SetName(entry.GetBillName());
                            allocation.SetAmount(itemAmount);
                            allocation.SetSide(side);
                            billAllocations.Add(allocation);
                            allocated += itemAmount;
                        }

                        // With a voucher of 1500.00 and items of 1000.00 and 300.00, the remainder
                        // is 200.00. It becomes a Messages.nw() bill named partyName, or a
                        // Messages.cf() allocation with no name when partyName is empty. A
                        // remainder within the tolerance adds nothing, and one below minus the
                        // tolerance rejects the record.
                        double remainder = DecimalSettings.RoundAmount(voucherAmount - allocated, decimalPlaces);
                        if (remainder < -tolerance)
                        {
                            errorMessage = "Bill allocations for " + ledgerName + " exceed the voucher amount of " + voucherAmount.ToString(Messages.bD(), CultureInfo.InvariantCulture) + ".";
                            return null;
                        }
                        if (remainder > tolerance)
                        {
                            BillAllocation remainderAllocation = new BillAllocation();
                            if (partyName.Length <= 0)
                            {
                                remainderAllocation.SetKind(Messages.cf());
                                remainderAllocation.SetName(Messages.s());
                            }
                            else
                            {
                                remainderAllocation.SetKind(Messages.nw());
                                remainderAllocation.SetName(partyName);
                            }
                            remainderAllocation.SetAmount(remainder);
                            remainderAllocation.SetSide(side);
                            billAllocations.Add(remainderAllocation);
                        }

                        return billAllocations;
                    }

                    // Without listed items, Item2 decides the test: when the stored flag had a
                    // value, Item1 must be true; otherwise the ledger must have outstanding
                    // entries. If the test fails, an empty list is returned, so this side gets no
                    // allocations rather than an error.
                    if (!(info.Item2 ? info.Item1 : entries.Any(x => string.Equals(x.GetLedgerName(), ledgerName, StringComparison.OrdinalIgnoreCase))))
                    {
                        return new List<BillAllocation>();
                    }

                    // BillAllocator.Allocate spreads the voucher amount over this ledger's
                    // outstanding entries, and is passed partyName only when it is not empty.
                    return BillAllocator.Allocate(ledgerName, voucherAmount, side == Messages.nv(), entries, amounts, asOfDate, (partyName.Length > 0) ? partyName : null, decimalPlaces);
                }
            }
            catch (PageFetcher.RetryExhaustedException)
            {
                // Retry exhaustion not caught earlier also marks the record skipped; any other
                // exception is logged and rejects the record with the exception's message.
                return BillSyncService.MarkSkipped(result);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.UV(), ex);
                return BillSyncService.MarkRejected(result, ex.Message);
            }
        }

        /// <summary>
        /// Returns (isEnabled, hasValue, isGroupMatch) for one ledger; a missing row or any
        /// exception gives all three as false.
        /// </summary>
        private static (bool, bool, bool) LoadLedgerFlags(string companyName, string ledgerName)
        {
            try
            {
                using SqliteConnection connection = SqliteStore.OpenConnection();
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = Messages.Uv();
                command.Parameters.AddWithValue(Messages.RF(), companyName);
                command.Parameters.AddWithValue(Messages.SK(), ledgerName);

                using SqliteDataReader reader = command.ExecuteReader();
                if (!reader.Read())
                {
                    return (false, false, false);
                }

                // A null in column 0 makes hasValue false, which also forces isEnabled to false.
                bool hasValue = !reader.IsDBNull(0);
                bool isEnabled = hasValue && Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture) != 0L;
                // The third flag compares the trimmed column 1 with Messages.UW(), ignoring case.
                bool isGroupMatch = string.Equals(reader.GetString(1).Trim(), Messages.UW(), StringComparison.OrdinalIgnoreCase);
                return (isEnabled, hasValue, isGroupMatch);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.Uw(), ex);
                return (false, false, false);
            }
        }

        /// <summary>
        /// Returns Messages.s() when there is no row, when columns 8 and 9 are not both set, when
        /// column 0 is not positive, or when any exception occurs. Otherwise it wraps the tags
        /// between Messages.Ux() and Messages.uD(). Column 10 adds the extended tags: the formatted
        /// date, columns 3 to 5, and the values from columns 6 and 7 when they are non-zero or
        /// positive.
        /// </summary>
        internal static string BuildBillSummary(string companyName, string ledgerName, DateTime asOfDate)
        {
            try
            {
                using SqliteConnection connection = SqliteStore.OpenConnection();
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = Messages.UX();
                command.Parameters.AddWithValue(Messages.RF(), companyName);
                command.Parameters.AddWithValue(Messages.SK(), ledgerName);

                using SqliteDataReader reader = command.ExecuteReader();
                if (!reader.Read())
                {
                    return Messages.s();
                }

                CultureInfo culture = CultureInfo.InvariantCulture;
                double basicData = reader.IsDBNull(0) ? 0.0 : reader.GetDouble(0);

                if (!HasBool(8) || !HasBool(9) || !(basicData > 0.0))
                {
                    return Messages.s();
                }

                bool hasExtended = HasBool(10);
                StringBuilder sb = new StringBuilder(Messages.Ux());

                if (hasExtended)
                {
                    AppendTag(Messages.UY(), ColumnFormatter.FormatDate(asOfDate));
                }

                AppendTag(Messages.Uy(), GetString(1));
                AppendTag(Messages.UZ(), GetString(2));

                if (hasExtended)
                {
                    AppendTag(Messages.Uz(), GetString(3));
                    AppendTag(Messages.uA(), GetString(4));
                    AppendTag(Messages.ua(), GetString(5));
                }

                AppendTag(Messages.uB(), basicData.ToString(Messages.ub(), culture));

                if (hasExtended)
                {
                    long value = reader.IsDBNull(6) ? 0L : Convert.ToInt64(reader.GetValue(6), culture);
                    double lastUsed = reader.IsDBNull(7) ? 0.0 : reader.GetDouble(7);

                    if (value != 0L)
                    {
                        AppendTag(Messages.uC(), value.ToString(culture));
                    }

                    if (lastUsed > 0.0)
                    {
                        AppendTag(Messages.uc(), lastUsed.ToString(Messages.OM(), culture));
                    }
                }

                sb.Append(Messages.uD());
                return sb.ToString();

                // A column counts as true only when it is non-null and converts to a non-zero
                // integer.
                bool HasBool(int index)
                {
                    return !reader.IsDBNull(index) && Convert.ToInt64(reader.GetValue(index), culture) != 0L;
                }

                string GetString(int index)
                {
                    return reader.IsDBNull(index) ? Messages.s() : reader.GetString(index);
                }

                // A blank value writes no tag at all; any other value is trimmed and escaped
                // between opening and closing tags of the same name.
                void AppendTag(string tagName, string value)
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        sb.Append(Messages.ug() + tagName + Messages.uH() + ColumnFormatter.EscapeXml(value.Trim()) + Messages.uh() + tagName + Messages.uH());
                    }
                }
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.ud(), ex);
                return Messages.s();
            }
        }

        /// <summary>
        /// Joins the Messages fragments in a fixed order: type, date, optional reference date,
        /// escaped narration, type again, optional number and reference, then the debit entry with
        /// its allocations and the credit entry with its allocations. Both entries carry the same
        /// amount text, so any difference between the sides comes from the fragments placed around
        /// them.
        /// </summary>
        public static string BuildVoucherXml(string voucherTypeName, DateTime voucherDate, string voucherNumber, string debitName, string creditName, double amount, string narration, List<BillAllocation> debitAllocations, List<BillAllocation> creditAllocations, string billSummary = "", string reference = "", DateTime? referenceDate = default)
        {
            string escapedType = ColumnFormatter.EscapeXml(voucherTypeName);
            string amountText = DecimalSettings.FormatInvariant(amount);
            // A blank voucher number or reference leaves its element out entirely rather than
            // writing an empty one.
            string numberXml = string.IsNullOrWhiteSpace(voucherNumber) ? Messages.s() : Messages.hq() + ColumnFormatter.EscapeXml(voucherNumber) + Messages.hR();
            string referenceDateXml = referenceDate.HasValue ? Messages.uE() + referenceDate.Value.ToString(Messages.BU(), CultureInfo.InvariantCulture) + Messages.ue() : Messages.s();
            string referenceXml = string.IsNullOrWhiteSpace(reference) ? Messages.s() : Messages.QV() + ColumnFormatter.EscapeXml(reference.Trim()) + Messages.Qv();

            return Messages.hT() + escapedType
                + Messages.ht() + voucherDate.ToString(Messages.BU(), CultureInfo.InvariantCulture)
                + Messages.uF() + referenceDateXml
                + Messages.uf() + ColumnFormatter.EscapeXml(narration ?? Messages.s())
                + Messages.hu() + escapedType
                + Messages.hV() + numberXml + referenceXml
                + Messages.hy() + ColumnFormatter.EscapeXml(debitName)
                + Messages.hw() + amountText
                + Messages.Ro() + FormatAllocations(debitAllocations, Messages.Ef(), billSummary)
                + Messages.uG() + ColumnFormatter.EscapeXml(creditName)
                + Messages.hx() + amountText
                + Messages.Ro() + FormatAllocations(creditAllocations, Messages.hs(), Messages.s())
                + Messages.tr();
        }

        /// <summary>
        /// Writes one fragment per allocation and skips null allocations and amounts of zero or
        /// less; a null list writes nothing.
        /// </summary>
        internal static string FormatAllocations(List<BillAllocation> allocations, string directionTag, string billSummary)
        {
            StringBuilder sb = new StringBuilder();
            foreach (BillAllocation allocation in allocations ?? new List<BillAllocation>())
            {
                if (allocation == null || allocation.GetAmount() <= 0.0)
                {
                    continue;
                }

                // Allocations on side Messages.nV() have Messages.Bd() placed before their amount
                // text.
                string amountText = string.Equals(allocation.GetSide(), Messages.nV(), StringComparison.OrdinalIgnoreCase)
                    ? Messages.Bd() + DecimalSettings.FormatInvariant(allocation.GetAmount())
                    : DecimalSettings.FormatInvariant(allocation.GetAmount());
                // A blank name or kind falls back to Messages.cf().
                string billName = string.IsNullOrWhiteSpace(allocation.GetName()) ? Messages.cf() : allocation.GetName();
                string billType = string.IsNullOrWhiteSpace(allocation.GetKind()) ? Messages.cf() : allocation.GetKind();
                // The summary is attached only to Messages.nw() allocations on side Messages.nV(),
                // and only when one was supplied.
                string summaryXml = billType == Messages.nw() && string.Equals(allocation.GetSide(), Messages.nV(), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(billSummary)
                    ? Messages.uK() + billSummary
                    : Messages.s();

                sb.Append(Messages.uI() + ColumnFormatter.EscapeXml(billName)
                    + Messages.ui() + ColumnFormatter.EscapeXml(billType)
                    + Messages.uJ() + directionTag
                    + Messages.uj() + amountText
                    + Messages.Ro() + summaryXml
                    + Messages.uk());
            }
            return sb.ToString();
        }
    }
}
