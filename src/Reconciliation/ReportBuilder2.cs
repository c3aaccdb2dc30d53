/*
 * Turns one voucher record into an import document, or into a result that is marked rejected or
 * skipped and says why. A shared BuildState carries the parsed schema, report date, known names,
 * the template configuration and resolved accounts through a fixed order of steps. The steps are:
 * check names and the party, pick earlier records as templates, create or match item accounts, and
 * build charges and adjustments. Then it spreads extra amounts, allocates taxes, settles round-off
 * and the threshold tax, balances totals, checks for duplicates, and assembles the document. A
 * RetryExhaustedException from any fetch turns into a skipped result, so the record can be tried
 * again later. Any other exception becomes a rejection, and ClearCache runs on every exit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Reconciliation
{
    public static partial class ReportBuilder2
    {
        /// <summary>
        /// Returns draft.Source, whose state says whether the voucher passed. The out document is
        /// set only on the full success path, or by BuildNutritionRequest when no line records
        /// exist; every rejected or skipped return leaves it null.
        /// </summary>
        public static BillSyncService.BillResult BuildInvoice(BillSyncService.VoucherRecord record, out InvoiceDocument document)
        {
            // Assigned first because C# requires the out parameter to be set before any of the
            // many early returns below. It also lets callers treat null as "no document".
            document = null;
            // The result is seeded from the raw record before anything is parsed, so a rejection
            // or skip raised by ParseListing still carries the voucher number, party and type.
            // ReferenceText is overwritten once the schema is available.
            var draft = new ReportDraft
            {
                Source = new BillSyncService.BillResult
                {
                    VoucherNumber = record.VoucherNumber,
                    PartyName = record.PartyName,
                    VoucherType = record.VoucherType,
                    ReferenceText = record.LedgerName
                }
            };

            // Every step sits inside this try. Local catches turn fetch retries into MarkSkipped,
            // and the outer handlers cover anything that escapes them. The finally block clears
            // the cache even on the early returns from inside the try.
            try
            {
                // Steps communicate through BuildState rather than return values. Its predicate
                // methods (IsNotSeen, ColumnLabel, HasMatchingField, IsRecordWithinTolerance and
                // others) read fields set earlier, so a field must be filled before the step that
                // uses its predicate.
                var state = new BuildState();
                state.Schema = ParseListing(record);
                // From here on the party is identified by the schema's Number, not the record's
                // ledger name.
                draft.Source.ReferenceText = state.Schema.Number;

                // ReportDate is parsed exactly, with the invariant culture, from the record's
                // DueDateText. It later drives period starts, listing fetches and voucher
                // numbering, so a date that won't parse rejects the voucher at once.
                if (!DateTime.TryParseExact(record.DueDateText, Resources.Messages.Bs(), CultureInfo.InvariantCulture, DateTimeStyles.None, out state.ReportDate))
                    return BillSyncService.MarkRejected(draft.Source, Resources.Messages.Qo());

                // The issue date is optional. TryParseExact leaves the default DateTime on
                // failure, and that default is replaced by ReportDate. The value ends up in the
                // DueDate property of the assembled report.
                DateTime.TryParseExact(state.Schema.Address, Resources.Messages.Bs(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var issueDate);
                if (issueDate == default(DateTime))
                    issueDate = state.ReportDate;
                // The party name doubles as the company key for every store and fetch call below.
                // The decimal places and the tolerance derived from them are used for all
                // "effectively zero" and "close enough" comparisons.
                var company = record.PartyName;
                var decimals = DecimalSettings.GetDecimals(company);
                var tolerance = DecimalSettings.RoundingTolerance(decimals);

                // A voucher needs item lines or adjustments. One with adjustments only takes the
                // no-lines path through ChooseRecords, and its format comes from earlier records.
                var hasLines = state.Schema.Lines.Count > 0;
                if (!hasLines && state.Schema.Adjustments.Count == 0)
                    return BillSyncService.MarkRejected(draft.Source, Resources.Messages.vw());
                if (string.IsNullOrWhiteSpace(state.Schema.Title))
                    return BillSyncService.MarkRejected(draft.Source, Resources.Messages.vX());

                // SeenKeys is the set of names the company already has. Every ledger, party and
                // rate name must resolve against it.
                state.SeenKeys = LoadIgnoreCaseSet(company);

                // The names checked here are the party number, the name projected from each rate
                // pair, and the name projected from each adjustment. If any is unseen, ledgers are
                // imported once and the set is reloaded. A network failure during the import skips
                // the voucher instead of rejecting it.
                var names = new List<string> { state.Schema.Number };
                names.AddRange(state.Schema.Rates.Select(Predicates.Shared.ItemMatchesIndexedFilter));
                names.AddRange(state.Schema.Adjustments.Select(Predicates.Shared.ItemMatchesIndexedFilter));
                if (names.Any(state.IsNotSeen))
                {
                    try
                    {
                        LedgerStore.ImportLedgerXml(company);
                    }
                    catch (WebHost.PageFetcher.RetryExhaustedException)
                    {
                        return BillSyncService.MarkSkipped(draft.Source);
                    }

                    state.SeenKeys = LoadIgnoreCaseSet(company);
                }

                // When the party number is unseen but a header exists, the header name is looked
                // up as a code. A hit replaces Number with the known spelling. A miss marks the
                // party unknown, so it is created later by BuildDocument and is exempt from the
                // name check below.
                var partyUnknown = false;
                if (!state.SeenKeys.Contains(state.Schema.Number) && state.Schema.Header != null)
                {
                    var code = FindByCode(company, state.Schema.Header.Name);
                    var known = code != null ? FindFirstKey(state.SeenKeys, new[] { code }) : null;
                    if (known != null)
                        state.Schema.Number = known;
                    else
                        partyUnknown = true;
                }

                // The first name that is still unseen rejects the voucher. The only exception is a
                // name equal to the current Number when the party is unknown.
                foreach (var name in names)
                {
                    if (!state.SeenKeys.Contains(name) && (!partyUnknown || !TextEquals(name, state.Schema.Number)))
                        return BillSyncService.MarkRejected(draft.Source, Resources.Messages.pF() + name + Resources.Messages.Qp());
                }

                // fallbackTotals comes from records of any party and is used when the party's own
                // records give no configuration. note carries an explanation from ChooseRecords
                // into the comment.
                InvoiceTotals fallbackTotals;
                string note = null;

                if (hasLines)
                {
                    // Up to five recent records are fetched for this party and up to five for any
                    // party. When PostalCode is present, records of that kind are fetched too,
                    // first for the party and then for anyone if the party has none.
                    var ownRecords = QueryPageRecords(company, state.Schema.Number, null, hasLines, 5);
                    var allRecords = QueryPageRecords(company, null, null, hasLines, 5);
                    var extraRecords = new List<InvoiceRecord>();
                    if (!string.IsNullOrWhiteSpace(state.Schema.PostalCode))
                    {
                        extraRecords = QueryRecordsByKind(company, state.Schema.Number, 5);
                        if (extraRecords.Count == 0)
                            extraRecords = QueryRecordsByKind(company, null, 5);
                    }
                    try
                    {
                        // All-party records join the matching only when the party has none of its
                        // own, so a party with history is never mixed with other parties' records.
                        FindMatchingKeys(company, ownRecords.Concat(ownRecords.Count == 0 ? allRecords : new List<InvoiceRecord>()).Concat(extraRecords));
                    }
                    catch (WebHost.PageFetcher.RetryExhaustedException)
                    {
                        return BillSyncService.MarkSkipped(draft.Source);
                    }
                    // Config comes from the party's own records. fallbackTotals is computed from
                    // all-party records only when Config is null, so at most one of the two is set
                    // on this path.
                    state.Config = DescribeAdjustments(company, ownRecords);
                    fallbackTotals = state.Config == null ? DescribeAdjustments(company, allRecords) : null;
                }
                else
                {
                    // For adjustments-only vouchers, ChooseRecords gets the known spelling of the
                    // party when SeenKeys has it, and otherwise the raw Number. It returns the
                    // configuration, the fallback and an optional note in one tuple.
                    try
                    {
                        (state.Config, fallbackTotals, note) = ChooseRecords(company, state.Schema, FindFirstKey(state.SeenKeys, new[] { state.Schema.Number }) ?? state.Schema.Number);
                    }
                    catch (WebHost.PageFetcher.RetryExhaustedException)
                    {
                        return BillSyncService.MarkSkipped(draft.Source);
                    }
                }

                if (state.Config != null)
                    state.Config.IsEnabled = true;

                // A configuration without Root borrows one from the party's PostalCode-kind
                // records, when that field is filled in.
                if (state.Config != null && state.Config.Root == null && !string.IsNullOrWhiteSpace(state.Schema.PostalCode))
                    state.Config.Root = DescribeAdjustments(company, QueryRecordsByKind(company, state.Schema.Number, 5))?.Root;

                // With lines, totals prefers Config and then the fallback. Without lines, only
                // fallbackTotals is used, because ChooseRecords already chose which one to return
                // there.
                var totals = hasLines ? state.Config ?? fallbackTotals : fallbackTotals;

                // Vouchers with lines always use the vx() format. Adjustments-only vouchers take
                // totals.Locale, falling back to vx(). format later decides the locking rule, the
                // voucher text formatter and the extra duplicate search.
                var format = !hasLines ? totals?.Locale ?? Resources.Messages.vx() : Resources.Messages.vx();
                if (note != null)
                    draft.Source.Comment = note;

                // A matched configuration marked IsLandscape rejects a voucher with lines, and the
                // message names the party.
                if (hasLines && state.Config != null && state.Config.IsLandscape)
                    return BillSyncService.MarkRejected(draft.Source, state.Schema.Number + Resources.Messages.vY());

                // Labels come from the configuration's Headers when it has any. Otherwise a known
                // party gets summary lines, and an unknown party gets header lines built from the
                // schema. A null secondary flag counts as true.
                List<string> labels;
                try
                {
                    var headers = state.Config?.Headers;
                    if (headers == null || headers.Count <= 0)
                        labels = !partyUnknown ? BuildSummaryLines(company, state.Schema.Number) : BuildHeaderLines(state.Schema, GetSecondaryFlag(company).GetValueOrDefault(true));
                    else
                        labels = state.Config.Headers;
                }
                catch (WebHost.PageFetcher.RetryExhaustedException)
                {
                    return BillSyncService.MarkSkipped(draft.Source);
                }
                // Without a configuration Root, and with a PostalCode present, the root is taken
                // from any party's records of that kind with annotations stripped. It may stay
                // null.
                var root = state.Config?.Root;
                if (root == null && !string.IsNullOrWhiteSpace(state.Schema.PostalCode))
                    root = StripAnnotations(DescribeAdjustments(company, QueryRecordsByKind(company, null, 5))?.Root);

                BillSyncService.LogPhase(Resources.Messages.vy());
                // Records flagged on input skip the stamp check. Otherwise ReadLatestStamp returns
                // a tuple whose third item is a date. Listings for that single day are fetched,
                // and any listing inside the filter's range rejects the voucher, quoting the first
                // two tuple items, the date, the title and the party.
                if (!record.IsFlagged)
                {
                    var filter = new DateRangeFilter();
                    filter.DateRange = ReadLatestStamp(company, state.Schema.Number, state.Schema.Title);

                    if (filter.DateRange.HasValue)
                    {
                        List<Reporting2.ListingScraper.Listing> listings;
                        try
                        {
                            listings = Reporting2.ListingScraper.FetchListings(company, filter.DateRange.Value.Item3, filter.DateRange.Value.Item3);
                        }
                        catch (WebHost.PageFetcher.RetryExhaustedException)
                        {
                            return BillSyncService.MarkSkipped(draft.Source);
                        }

                        if (listings.Any(filter.IsInDateRange))
                            return BillSyncService.MarkRejected(draft.Source, Resources.Messages.QR() + filter.DateRange.Value.Item1 + Resources.Messages.t() + filter.DateRange.Value.Item2 + Resources.Messages.Fs()
                                + filter.DateRange.Value.Item3.ToString(Resources.Messages.vZ()) + Resources.Messages.vz() + state.Schema.Title + Resources.Messages.WA() + state.Schema.Number + Resources.Messages.Wa());
                    }
                }

                BillSyncService.LogPhase(Resources.Messages.WB());
                // The dictionary compares keys with OrdinalIgnoreCase, so codes that differ only
                // in letter case refer to the same account. It stays empty for adjustments-only
                // vouchers, which have no lines to look up.
                state.FieldsByName = new Dictionary<string, ResolvedAccount>(StringComparer.OrdinalIgnoreCase);

                // hasUnnamed tells LoadRecords whether lines that need new accounts exist, and it
                // gates the creation loop below.
                var hasUnnamed = state.Schema.Lines.Any(Predicates.Shared.HasUnnamedSourceRef);
                if (hasLines)
                {
                    try
                    {
                        state.FieldsByName = LoadRecords(company, hasUnnamed);
                    }
                    catch (WebHost.PageFetcher.RetryExhaustedException)
                    {
                        return BillSyncService.MarkSkipped(draft.Source);
                    }

                    // With lines but no account records at all, processing hands off to
                    // BuildNutritionRequest and returns its result directly. None of the later
                    // steps run.
                    if (state.FieldsByName.Count == 0)
                        return BuildNutritionRequest(record, state.Schema, company, state.SeenKeys, draft.Source, out document);
                }

                // defaultGroups is the fallback ledger list: when it holds exactly one name, that
                // name is used for lines with no other ledger. allowedUnits is the set every line
                // category must belong to.
                var defaultGroups = LedgerStore.LoadNamesInGroups(company, new[] { Resources.Messages.Wb() }) ?? new List<string>();
                var allowedUnits = LoadNameSet(company);
                BillSyncService.LogPhase(Resources.Messages.vH());

                // createdLines records each account made for a line that arrived without a code.
                // They are used again for category lookup, for the slot reports and for the
                // comments at the end.
                var createdLines = new List<LineAllocation>();
                // The non-short-circuit & gives the same result as && here, because both operands
                // are already-computed booleans.
                if (hasLines & hasUnnamed)
                {
                    HashSet<string> knownValues;
                    try
                    {
                        knownValues = LoadUniqueValues(company);
                    }
                    catch (WebHost.PageFetcher.RetryExhaustedException)
                    {
                        return BillSyncService.MarkSkipped(draft.Source);
                    }

                    // otherGroups supplies the candidate names for the Country field of a created
                    // account.
                    var otherGroups = LedgerStore.LoadNamesInGroups(company, new[] { Resources.Messages.WC() }) ?? new List<string>();
                    // Problems are collected rather than returned one by one, so a single
                    // rejection lists every bad row. Rows with bad data go to missingRows. Rows
                    // that only lack a ledger group go to unresolvedRows, which also fill
                    // ErrorNote and Remarks.
                    var problems = new List<string>();
                    var missingRows = new List<int>();
                    var unresolvedRows = new List<int>();
                    for (var row = 0; row < state.Schema.Lines.Count; row++)
                    {
                        var match = new LineMatch();
                        var line = state.Schema.Lines[row];
                        match.LinkedSchema = line.Summary;
                        // Only lines with an empty Code and a Summary reach account creation.
                        // Lines that already carry a code are checked by the later passes.
                        if (line.Code.Length > 0 || match.LinkedSchema == null)
                            continue;

                        // An existing account whose name equals the summary Title is adopted,
                        // unless a line created earlier in this loop already claims that title.
                        // This stops one title from mapping to two accounts.
                        if (state.FieldsByName.TryGetValue(match.LinkedSchema.Title, out match.EntryRecord) && !createdLines.Any(match.MatchesLeftLine))
                        {
                            line.Code = match.EntryRecord.Code;
                            continue;
                        }

                        // An account already created for an identical summary is reused, so
                        // repeated rows of the same new item share one account instead of creating
                        // duplicates.
                        var existing = createdLines.FirstOrDefault(match.MatchesRightLine);
                        if (existing != null)
                        {
                            line.Code = existing.Fallback.Code;
                            continue;
                        }

                        // A normalized title that collides with an existing account's normalized
                        // form rejects the row. The message shows whether the code itself matched
                        // or, if not, which region the clashing account belongs to.
                        match.Account = NormalizeText(match.LinkedSchema.Title);
                        var sameName = state.FieldsByName.Values.FirstOrDefault(match.MatchesAccount);
                        if (sameName != null)
                        {
                            problems.Add(Resources.Messages.Wc() + sameName.Code + Resources.Messages.WD()
                                + (NormalizeText(sameName.Code) == match.Account ? Resources.Messages.s() : Resources.Messages.Wd() + sameName.Region + Resources.Messages.Go())
                                + Resources.Messages.WE() + match.LinkedSchema.Title);
                            missingRows.Add(row);
                            continue;
                        }

                        // The summary Subtitle must name an existing account. That account is the
                        // template whose Type, IsDefault flag and groups the new account inherits.
                        if (!state.FieldsByName.TryGetValue(match.LinkedSchema.Subtitle, out var template))
                        {
                            problems.Add(Resources.Messages.pF() + match.LinkedSchema.Subtitle + Resources.Messages.We() + match.LinkedSchema.Title + Resources.Messages.WF());
                            missingRows.Add(row);
                            continue;
                        }

                        // The primary unit must be among the known values. A second unit is looked
                        // up and required only when the summary has a Label and a positive Value.
                        // Either miss rejects the row, naming whichever unit failed.
                        var unit = knownValues.FirstOrDefault(match.SameLeftCode);
                        var altUnit = match.LinkedSchema.Label.Length > 0 && match.LinkedSchema.Value > 0d ? knownValues.FirstOrDefault(match.SameRightCode) : null;
                        if (unit == null || (match.LinkedSchema.Label.Length > 0 && match.LinkedSchema.Value > 0d && altUnit == null))
                        {
                            problems.Add(Resources.Messages.Wf() + (unit == null ? match.LinkedSchema.Kind : match.LinkedSchema.Label) + Resources.Messages.WG() + match.LinkedSchema.Title + Resources.Messages.Wg());
                            missingRows.Add(row);
                            continue;
                        }

                        // The summary Limit overrides the line Discount. sameDiscount holds when
                        // there is no discount or it is within 0.001 of the template's numeric
                        // Type. For example, a template Type of 18 with discount 18.0005 counts as
                        // the same, but a discount of 12 does not, and rate becomes 12.
                        var discount = match.LinkedSchema.Limit ?? line.Discount;
                        var sameDiscount = !discount.HasValue || Math.Abs(Reporting2.ValueFormatter.ToNumber(template.Type) - discount.Value) < 0.001;
                        var rate = discount ?? Reporting2.ValueFormatter.ToNumber(template.Type);
                        // The ledger group is tried in order: the line's Status if it is a known
                        // name, then ResolveMatch against the template and configuration, then the
                        // sole default group. A null result marks the row unresolved rather than
                        // missing.
                        var group = FindFirstKey(state.SeenKeys, new[] { line.Status })
                            ?? ResolveMatch(true, template, sameDiscount, rate, state.Config, state.FieldsByName, state.SeenKeys, defaultGroups)
                            ?? (defaultGroups.Count == 1 ? defaultGroups[0] : null);
                        if (group == null)
                        {
                            problems.Add(Resources.Messages.WH() + match.LinkedSchema.Title + Resources.Messages.Wh() + rate.ToString(Resources.Messages.OM(), CultureInfo.InvariantCulture)
                                + Resources.Messages.WI() + Resources.Messages.Wi());
                            unresolvedRows.Add(row);
                            continue;
                        }

                        // The new account takes the title as its code and the unit as its name.
                        // With a second unit, Percent is 1 and Threshold is the summary Value; the
                        // third pass converts quantities with these. Type keeps the template's
                        // text unless a discount was given, in which case it is formatted from the
                        // discount.
                        var account = new ResolvedAccount
                        {
                            Code = match.LinkedSchema.Title,
                            Name = unit,
                            Description = altUnit ?? Resources.Messages.s(),
                            Percent = altUnit != null ? 1 : 0,
                            Threshold = altUnit != null ? match.LinkedSchema.Value : 0d,
                            IsDefault = template.IsDefault,
                            Group = group,
                            Country = ResolveMatch(false, template, sameDiscount, rate, state.Config, state.FieldsByName, state.SeenKeys, otherGroups) ?? Resources.Messages.s(),
                            Type = !discount.HasValue ? template.Type : Reporting2.ValueFormatter.FromNumber(discount.Value)
                        };
                        // The allocation remembers the template, the new account, whether the rate
                        // matched the template and the rate used. Its Reason comes from the
                        // summary Footer, or the line Note when the Footer is blank.
                        createdLines.Add(new LineAllocation
                        {
                            Summary = match.LinkedSchema,
                            Primary = template,
                            Fallback = account,
                            IsApplied = sameDiscount,
                            Amount = rate,
                            Reason = match.LinkedSchema.Footer.Length > 0 ? match.LinkedSchema.Footer : line.Note
                        });

                        // Registering the account here lets later rows and later passes resolve
                        // line.Code through FieldsByName.
                        state.FieldsByName[account.Code] = account;
                        line.Code = account.Code;
                    }

                    if (problems.Count > 0)
                    {
                        // The row lists are attached to the result only when non-empty. Unresolved
                        // rows also get the first value from QueryFirstValue as a suggestion in
                        // Remarks.
                        if (missingRows.Count > 0)
                            draft.Source.DueDays = missingRows;
                        if (unresolvedRows.Count > 0)
                        {
                            draft.Source.ErrorNote = Resources.Messages.WJ();
                            draft.Source.AgeDays = unresolvedRows;
                            draft.Source.Remarks = QueryFirstValue(company).Item1 ?? Resources.Messages.s();
                        }

                        var joined = string.Join(Resources.Messages.GC(), problems);
                        // Problems are joined into one message and its first character is
                        // uppercased. The concatenation works because the joined text begins with
                        // problems[0].
                        return BillSyncService.MarkRejected(draft.Source, char.ToUpper(problems[0][0]) + joined.Substring(1) + Resources.Messages.Bz());
                    }
                }

                // Each adjustment becomes a charge on its known ledger spelling, with the amount
                // rounded to the company's decimals. An amount that rounds to the tolerance or
                // below rejects the voucher, so adjustment charges must be positive. Color comes
                // from the configuration's tokens, then the fallback's.
                var charges = new List<ChargeLine>();
                foreach (var (adjustmentName, adjustmentAmount, adjustmentDiscount) in state.Schema.Adjustments)
                {
                    var ledger = FindFirstKey(state.SeenKeys, new[] { adjustmentName });
                    var rounded = DecimalSettings.RoundAmount(adjustmentAmount, decimals);
                    if (rounded <= tolerance)
                        return BillSyncService.MarkRejected(draft.Source, Resources.Messages.Wj() + ledger + Resources.Messages.Bz());

                    charges.Add(new ChargeLine
                    {
                        Brand = ledger,
                        ItemWeight = rounded,
                        ItemDiscount = adjustmentDiscount,
                        Color = state.Config?.Tokens.GetValueOrDefault(ledger) ?? fallbackTotals?.Tokens.GetValueOrDefault(ledger)
                            ?? Resources.Messages.s()
                    });
                }

                // Every line must now have a code present in FieldsByName. Lines whose account
                // IsDefault must also have a Unit. Offending rows are returned in DueDays and
                // OverdueDays, and their messages are joined the same way as above.
                var unmatchedRows = new List<int>();
                var unitlessRows = new List<int>();
                for (var row = 0; row < state.Schema.Lines.Count; row++)
                {
                    var line = state.Schema.Lines[row];
                    if (string.IsNullOrWhiteSpace(line.Code) || !state.FieldsByName.TryGetValue(line.Code, out var account))
                        unmatchedRows.Add(row);
                    else if (account.IsDefault && string.IsNullOrWhiteSpace(line.Unit))
                        unitlessRows.Add(row);
                }

                if (unmatchedRows.Count > 0 || unitlessRows.Count > 0)
                {
                    var messages = new List<string>();
                    if (unmatchedRows.Count > 0)
                        messages.Add(Resources.Messages.WK() + string.Join(Resources.Messages.fp(), unmatchedRows.Select(state.ColumnLabel)));
                    if (unitlessRows.Count > 0)
                        messages.Add(Resources.Messages.Wk() + string.Join(Resources.Messages.fp(), unitlessRows.Select(state.ColumnSourceText)) + Resources.Messages.WL());
                    draft.Source.DueDays = unmatchedRows;
                    draft.Source.OverdueDays = unitlessRows;

                    var joined = string.Join(Resources.Messages.GC(), messages);
                    return BillSyncService.MarkRejected(draft.Source, char.ToUpper(messages[0][0]) + joined.Substring(1) + Resources.Messages.Bz());
                }

                // The indexer on FieldsByName cannot miss here, because the pass above rejected
                // every line whose code was absent.
                var unassignedRows = new List<int>();
                for (var row = 0; row < state.Schema.Lines.Count; row++)
                {
                    var check = new ItemCheck();
                    var line = state.Schema.Lines[row];
                    check.Row = state.FieldsByName[line.Code];

                    // A zero or negative quantity rejects the voucher, naming the account code.
                    if (line.Amount <= 0d)
                        return BillSyncService.MarkRejected(draft.Source, Resources.Messages.Wl() + check.Row.Code + Resources.Messages.Bz());

                    // itemName falls back to the line's own description when the account has no
                    // Name.
                    var itemName = string.IsNullOrWhiteSpace(check.Row.Name) ? line.Description : check.Row.Name;
                    var quantity = line.Amount;
                    // When the line's description and the account name differ, even after
                    // singularizing and the related-word test, the description must equal the
                    // account's second unit and the account must carry a positive Percent and
                    // Threshold. Otherwise the voucher is rejected with both names shown.
                    if (!string.IsNullOrWhiteSpace(line.Description) && !string.IsNullOrWhiteSpace(check.Row.Name)
                        && Singularize(line.Description) != Singularize(check.Row.Name) && !AreRelatedWords(line.Description, check.Row.Name))
                    {
                        if (string.IsNullOrWhiteSpace(check.Row.Description) || Singularize(line.Description) != Singularize(check.Row.Description) || check.Row.Percent <= 0d || check.Row.Threshold <= 0d)
                        {
                            return BillSyncService.MarkRejected(draft.Source, Resources.Messages.WM() + check.Row.Code + Resources.Messages.qj() + check.Row.Name
                                + (string.IsNullOrWhiteSpace(check.Row.Description) ? Resources.Messages.s() : Resources.Messages.Wm() + check.Row.Description + Resources.Messages.Go())
                                + Resources.Messages.WN() + line.Description + Resources.Messages.Wn() + check.Row.Name + Resources.Messages.Bz());
                        }

                        // The quantity is converted into the account's unit and rounded to four
                        // places. For example, Amount 24 with Percent 1 and Threshold 12 gives 2.
                        // When FindRecordId returns a number of places, the result must already be
                        // exact at that precision within 1e-05. With places 0, 2.5 rejects while 2
                        // passes.
                        quantity = Math.Round(line.Amount * check.Row.Percent / check.Row.Threshold, 4);
                        var places = FindRecordId(company, check.Row.Name);
                        if (places.HasValue && Math.Abs(quantity - Math.Round(quantity, places.Value)) > 1e-05)
                        {
                            return BillSyncService.MarkRejected(draft.Source, WebHost.DateFormatter.FormatNumber(line.Amount) + Resources.Messages.t() + line.Description + Resources.Messages.Fs()
                                + check.Row.Code + Resources.Messages.hl() + WebHost.DateFormatter.FormatNumber(quantity) + Resources.Messages.t() + check.Row.Name + Resources.Messages.WO()
                                + check.Row.Name + Resources.Messages.TJ() + places.Value + Resources.Messages.Wo() + check.Row.Name + Resources.Messages.Bz());
                        }
                    }

                    // Only accounts flagged IsDefault use the line's trimmed Unit. Every other
                    // account gets the fixed WP() text.
                    var unitName = check.Row.IsDefault ? line.Unit.Trim() : Resources.Messages.WP();
                    var created = createdLines.FirstOrDefault(check.MatchesLine);
                    string category;
                    // A blank line Reference means the category is tried in order: configuration
                    // overrides, fallback overrides, the account's source text, the template's
                    // source text for created lines, the configuration's most common value, and
                    // finally Wp(). Whatever results must be in allowedUnits.
                    if (string.IsNullOrWhiteSpace(line.Reference))
                    {
                        category = state.Config?.Overrides.GetValueOrDefault(check.Row.Code) ?? fallbackTotals?.Overrides.GetValueOrDefault(check.Row.Code)
                            ?? GetSourceText(company, check.Row.Code) ?? (created != null ? GetSourceText(company, created.Primary.Code) : null)
                            ?? MostCommonValue(state.Config) ?? Resources.Messages.Wp();
                    }
                    else
                        category = line.Reference.Trim();
                    if (!allowedUnits.Contains(category))
                        return BillSyncService.MarkRejected(draft.Source, Resources.Messages.pF() + category + Resources.Messages.WQ());

                    // The ledger is the first known name among the line Status, the
                    // configuration's category map for the code and the account Group. Failing
                    // that, the item's three most recent records are tried, then the sole default
                    // group. A row still without a ledger is collected instead of rejected at
                    // once.
                    var ledgerName = FindFirstKey(state.SeenKeys, new[] { line.Status, state.Config?.CategoryMap.GetValueOrDefault(check.Row.Code), check.Row.Group });
                    if (ledgerName == null)
                    {
                        var recent = DescribeAdjustments(company, QueryPageRecords(company, null, check.Row.Code, true, 3));
                        ledgerName = FindFirstKey(state.SeenKeys, new[] { recent?.CategoryMap.GetValueOrDefault(check.Row.Code) });
                    }
                    if (ledgerName == null && defaultGroups.Count == 1)
                        ledgerName = defaultGroups[0];
                    if (ledgerName == null)
                    {
                        unassignedRows.Add(row);
                        continue;
                    }

                    // The line value is Total when positive, otherwise Amount times Rate. Cost is
                    // value over quantity for converted lines, rounded to four places; otherwise
                    // it is the line Rate, or value over quantity when Rate is zero. For example,
                    // value 120 over a converted quantity of 2 gives a cost of 60.
                    var value = DecimalSettings.RoundAmount(line.Total > 0d ? line.Total : line.Amount * line.Rate, decimals);
                    charges.Add(new ChargeLine
                    {
                        Sku = check.Row.Code,
                        Name = itemName,
                        Price = quantity,
                        Cost = quantity != line.Amount ? Math.Round(value / quantity, 4) : line.Rate > 0d ? line.Rate : value / quantity,
                        ItemWeight = value,
                        Unit = unitName,
                        Category = category,
                        Brand = ledgerName,
                        ItemDiscount = line.Discount,
                        Color = state.Config?.Tokens.GetValueOrDefault(ledgerName) ?? fallbackTotals?.Tokens.GetValueOrDefault(ledgerName)
                            ?? Resources.Messages.s()
                    });
                }

                // All unassigned rows are rejected together. The suggestion in Remarks is the
                // first value from QueryFirstValue.
                if (unassignedRows.Count > 0)
                {
                    draft.Source.ErrorNote = Resources.Messages.WJ();
                    draft.Source.AgeDays = unassignedRows;
                    draft.Source.Remarks = QueryFirstValue(company).Item1 ?? Resources.Messages.s();
                    return BillSyncService.MarkRejected(draft.Source, Resources.Messages.WH() + string.Join(Resources.Messages.fp(), unassignedRows.Select(state.ColumnValue)) + Resources.Messages.Wq());
                }

                // Rate ledger names are resolved in one call, only for vouchers with lines that
                // have positive rate pairs. Otherwise the map is empty and the lookups below fall
                // through to the configuration.
                var ledgerNames = hasLines && state.Schema.Rates.Any(Predicates.Shared.PairIsPositiveValue)
                    ? ResolveNames(company, state.Schema.Rates.Where(Predicates.Shared.PairHasPositiveValue).Select(Predicates.Shared.PairLabel))
                    : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var adjustments = new List<Adjustment>();
                // Each rate whose rounded amount is above the tolerance becomes an adjustment.
                // Negative amounts get the s() label. Positive ones are looked up in the resolved
                // names, the configuration, the fallback, and then the last three day records.
                // First throws InvalidOperationException when no known name matches the code,
                // which the general handler turns into a rejection.
                foreach (var (rateCode, rateValue) in state.Schema.Rates)
                {
                    var discountItem = new DiscountItem { Code = rateCode };
                    var rounded = DecimalSettings.RoundAmount(rateValue, decimals);
                    if (Math.Abs(rounded) <= tolerance)
                        continue;

                    string ledger;
                    if (!(rounded > 0d))
                        ledger = Resources.Messages.s();
                    else
                        ledger = ledgerNames.GetValueOrDefault(discountItem.Code) ?? state.Config?.Lookup.GetValueOrDefault(discountItem.Code) ?? fallbackTotals?.Lookup.GetValueOrDefault(discountItem.Code);
                    if (ledger == null)
                        ledger = DescribeAdjustments(company, QueryRecordsByDay(company, discountItem.Code, 3))?.Lookup.GetValueOrDefault(discountItem.Code) ?? Resources.Messages.s();
                    adjustments.Add(new Adjustment { Code = state.SeenKeys.First(discountItem.MatchesCode), Amount = rounded, Label = ledger });
                }

                BillSyncService.LogPhase(Resources.Messages.Bp());
                try
                {
                    // Fields is the candidate set used both to spot a tax adjustment and to pick
                    // the tax ledger later.
                    state.Fields = ParseCandidates(company);
                }
                catch (WebHost.PageFetcher.RetryExhaustedException)
                {
                    return BillSyncService.MarkSkipped(draft.Source);
                }

                Adjustment taxAdjustment = null;
                // At most one adjustment may match a tax field; two or more reject the voucher
                // with their codes. A single match is taken out of the adjustments and out of
                // BalanceDue, so the totals check does not count it. It is restored if no tax ends
                // up allocated.
                var taxAdjustments = adjustments.Where(state.HasMatchingField).ToList();
                if (taxAdjustments.Count > 1)
                    return BillSyncService.MarkRejected(draft.Source, Resources.Messages.WR()
                        + string.Join(Resources.Messages.fp(), taxAdjustments.Select(Predicates.Shared.ItemCode)) + Resources.Messages.Wr());
                if (taxAdjustments.Count == 1)
                {
                    taxAdjustment = taxAdjustments[0];
                    adjustments.Remove(taxAdjustment);
                    state.Schema.BalanceDue = DecimalSettings.RoundAmount(state.Schema.BalanceDue - taxAdjustment.Amount, decimals);
                }

                // A configuration without Language derives one from its Margins: the first
                // positive margin that matches a field. Theme is the first usable token, and
                // Height is the margin as a percentage of Width plus the negated negative
                // unmatched margins, rounded to two places. For example, margin 100 on Width 9000
                // with -1000 unmatched gives base 10000 and Height 1.
                if (state.Config != null && state.Config.Language.Length == 0)
                {
                    var topMargin = state.Config.Margins.FirstOrDefault(state.HasPositiveMatchingField);
                    var firstToken = state.Config.Tokens.Values.FirstOrDefault(IsUsableCode) ?? Resources.Messages.s();
                    var negativeTotal = state.Config.Margins.Where(state.HasNegativeUnmatched).Sum(Predicates.Shared.PairNegatedValue);
                    var baseAmount = state.Config.Width + negativeTotal;
                    if (topMargin.Item1 != null && firstToken.Length > 0 && baseAmount > 0d)
                    {
                        state.Config.Language = topMargin.Item1;
                        state.Config.Theme = firstToken;
                        state.Config.Height = Math.Round(topMargin.Item2 / baseAmount * 100d, 2);
                    }
                }

                // The four extra amounts are spread into the charges when the secondary flag is
                // off or the footer code matches Ws(), and their sum exceeds the tolerance.
                var extraCharges = state.Schema.Subtotal + state.Schema.TaxAmount + state.Schema.ShippingCost + state.Schema.GrandTotal;
                bool secondaryFlag;
                try
                {
                    secondaryFlag = GetSecondaryFlag(company).GetValueOrDefault(true);
                }
                catch (WebHost.PageFetcher.RetryExhaustedException)
                {
                    return BillSyncService.MarkSkipped(draft.Source);
                }

                var footers = totals?.Footers ?? new List<string>();
                var footerCode = Regex.Match(string.Join(Resources.Messages.s(), footers), Resources.Messages.WS()).Groups[1].Value;
                if ((!secondaryFlag || Regex.IsMatch(footerCode, Resources.Messages.Ws(), RegexOptions.IgnoreCase)) && extraCharges > tolerance)
                {
                    var spread = DecimalSettings.RoundAmount(extraCharges, decimals);
                    // Each charge gets a share in proportion to its ItemWeight over the LineAmount
                    // total, and the last charge takes the remainder so the shares add up exactly
                    // to the spread. For example, a spread of 10 over weights of 100 and 200, with
                    // a total of 300, gives 3.33 and then 6.67. Item costs are recomputed from the
                    // new weights.
                    var weightTotal = charges.Sum(Predicates.Shared.LineAmount);
                    var assigned = 0d;
                    for (var index = 0; index < charges.Count; index++)
                    {
                        var charge = charges[index];
                        var share = index == charges.Count - 1 ? DecimalSettings.RoundAmount(spread - assigned, decimals) : DecimalSettings.RoundAmount(weightTotal > 0d ? spread * charge.ItemWeight / weightTotal : 0d, decimals);
                        assigned += share;
                        charge.ItemWeight = DecimalSettings.RoundAmount(charge.ItemWeight + share, decimals);
                        if (charge.Sku != null && charge.Price > 0d)
                            charge.Cost = Math.Round(charge.ItemWeight / charge.Price, 4);
                    }

                    // The four amounts are zeroed after spreading so the allocation loop below
                    // skips them, and the spread total is noted in the comment.
                    state.Schema.Subtotal = state.Schema.TaxAmount = state.Schema.ShippingCost = state.Schema.GrandTotal = 0d;
                    draft.Source.Comment = (string.IsNullOrEmpty(draft.Source.Comment) ? Resources.Messages.s() : draft.Source.Comment + Resources.Messages.t()) + Resources.Messages.WT()
                        + spread.ToString(Resources.Messages.bD(), NumberCulture) + Resources.Messages.Wt();
                }

                // Each of the four amounts above the tolerance is split by
                // AllocateAmountsDetailed. A failure without an error object rejects at once with
                // its failure text. Failures with an error object are collected, so all of them
                // are reported together with ErrorNote and Items.
                var taxLines = new List<(string, double)>();
                var allocationErrors = new List<AllocationError>();
                foreach (var (taxName, taxAmount) in new[]
                {
                    (Resources.Messages.ix(), state.Schema.Subtotal),
                    (Resources.Messages.lv(), state.Schema.TaxAmount),
                    (Resources.Messages.iy(), state.Schema.ShippingCost),
                    (Resources.Messages.sc(), state.Schema.GrandTotal)
                })
                {
                    if (taxAmount <= tolerance)
                        continue;
                    var split = AllocateAmountsDetailed(taxName, DecimalSettings.RoundAmount(taxAmount, decimals), charges, totals, state.Fields, decimals, state.Schema.Memos, out var failure, out var error);
                    if (split != null)
                    {
                        taxLines.AddRange(split);
                        continue;
                    }

                    if (error == null)
                        return BillSyncService.MarkRejected(draft.Source, failure);
                    allocationErrors.Add(error);
                }

                if (allocationErrors.Count > 0)
                {
                    draft.Source.ErrorNote = Resources.Messages.WU();
                    draft.Source.Items = allocationErrors;
                    return BillSyncService.MarkRejected(draft.Source, Resources.Messages.Wu() + (allocationErrors.Count == 1 ? Resources.Messages.fv() : Resources.Messages.fV()) + Resources.Messages.WV());
                }

                // Only Subtotal, TaxAmount and ShippingCost are passed to TrySolveWeights, not
                // GrandTotal. A description of the adjustments is appended to the comment when it
                // returns true and the text is non-empty.
                if (TrySolveWeights(adjustments, charges, state.Schema.Subtotal + state.Schema.TaxAmount + state.Schema.ShippingCost))
                {
                    var adjustmentNote = DescribeAdjustments(company, adjustments);
                    if (adjustmentNote.Length > 0)
                        draft.Source.Comment = (string.IsNullOrEmpty(draft.Source.Comment) ? Resources.Messages.s() : draft.Source.Comment + Resources.Messages.t()) + adjustmentNote;
                }

                // Round-off starts from the schema's PaidAmount. allowedDifference is the slack in
                // the final balance check: 1 unless a rounding rule widens it.
                var roundOff = DecimalSettings.RoundAmount(state.Schema.PaidAmount, decimals);
                string roundOffLedger = null;
                var roundOffMode = Resources.Messages.s();
                var roundOffText = Resources.Messages.s();
                var allowedDifference = 1d;

                // The tuple's first item enables round-off calculation, the second permits a
                // non-zero value, and the third is a ledger name. When the first item is false,
                // PaidAmount is kept as given.
                var station = ResolveStationMatch(company, state.Schema.Number, state.SeenKeys);

                if (station.Item1)
                {
                    var computed = DecimalSettings.RoundAmount(charges.Sum(Predicates.Shared.LineValue) + adjustments.Sum(Predicates.Shared.ItemValue) + taxLines.Sum(Predicates.Shared.PairValue), decimals);

                    // Round-off is cleared when the second item is false or no ledger name came
                    // back.
                    if (!station.Item2 || station.Item3 == null)
                        roundOff = 0d;
                    else
                    {
                        // The increment is at least 1. A given round-off is kept only when it is
                        // non-zero and reconciles the computed total with BalanceDue. Otherwise,
                        // if BalanceDue is already rounded and within one increment of the
                        // computed total, the difference is used; else the computed total is
                        // rounded by the rule. For example, computed 1234.40 against an
                        // already-rounded 1234.00 gives -0.40.
                        var rule = Reporting2.RoundingRules.LoadRoundingRule(station.Item3, company);
                        var increment = Math.Max(rule.GetIncrement(), 1d);
                        var alreadyRounded = Math.Abs(state.Schema.BalanceDue - Reporting2.RoundingRules.RoundWithRule(state.Schema.BalanceDue, Reporting2.RoundingRules.DefaultRule, decimals)) <= tolerance;
                        var given = roundOff;
                        if (Math.Abs(given) > tolerance && Math.Abs(computed + given - state.Schema.BalanceDue) <= tolerance)
                            roundOff = given;
                        else
                            roundOff = DecimalSettings.RoundAmount((alreadyRounded && Math.Abs(state.Schema.BalanceDue - computed) <= increment + tolerance ? state.Schema.BalanceDue : Reporting2.RoundingRules.RoundWithRule(computed, rule, decimals)) - computed, decimals);
                        // The balance check tolerates the larger of the increment and the
                        // round-off. A change from the given value is reported in the comment
                        // together with the ledger.
                        allowedDifference = Math.Max(increment, Math.Abs(roundOff));
                        if (Math.Abs(roundOff - given) > tolerance && Math.Abs(roundOff) > tolerance)
                            draft.Source.Comment = (string.IsNullOrEmpty(draft.Source.Comment) ? Resources.Messages.s() : draft.Source.Comment + Resources.Messages.t())
                                + Resources.Messages.Wv() + roundOff.ToString(Resources.Messages.nX(), CultureInfo.InvariantCulture) + Resources.Messages.TJ() + station.Item3 + Resources.Messages.WW();
                    }
                }

                // A non-zero round-off needs a ledger: Terms, the station ledger, the totals
                // Header and the GstLedgers name are tried in turn. Failing those, the only
                // candidate is used if there is exactly one. Otherwise the voucher is rejected and
                // the first known candidate is suggested in Remarks.
                if (Math.Abs(roundOff) > tolerance)
                {
                    roundOffLedger = FindFirstKey(state.SeenKeys, new[] { state.Schema.Terms, station.Item3, totals?.Header, GstLedgers.FindRoundOffLedgerName(company) });
                    if (roundOffLedger == null)
                    {
                        var candidates = GstCandidateStore.GetRoundOffCandidates(company) ?? new List<string>();
                        if (candidates.Count == 1)
                            roundOffLedger = FindFirstKey(state.SeenKeys, new[] { candidates[0] });
                    }

                    if (roundOffLedger == null)
                    {
                        draft.Source.ErrorNote = Resources.Messages.vC();
                        draft.Source.Remarks = FindFirstKey(state.SeenKeys, (GstCandidateStore.GetRoundOffCandidates(company) ?? new List<string>()).ToArray()) ?? Resources.Messages.s();
                        return BillSyncService.MarkRejected(draft.Source, Resources.Messages.Ww());
                    }
                    else if (totals != null && TextEquals(totals.Header, roundOffLedger))
                    {
                        roundOffMode = totals.Footer;
                        roundOffText = totals.Watermark;
                    }
                    else
                    {
                        var ledgerRule = Reporting2.RoundingRules.LoadRoundingRule(roundOffLedger, company);
                        roundOffMode = ledgerRule.GetMode();
                        roundOffText = Reporting2.RoundingRules.FormatRule(ledgerRule);
                    }
                }

                // These hold the tax outcome. taxLedger and taxLabel are set when tax is
                // allocated, and pendingTax when a category exists but no tax applies. ownerId
                // feeds the document Code and a comment.
                var allocations = new List<Allocation>();
                string taxLedger = null;
                string pendingTax = null;
                var taxLabel = Resources.Messages.s();
                string ownerId = null;
                // A non-empty Currency must satisfy MatchesPattern, otherwise the voucher is
                // rejected.
                if (state.Schema.Currency.Length > 0 && !MatchesPattern(state.Schema.Currency))
                    return BillSyncService.MarkRejected(draft.Source, Resources.Messages.pF() + state.Schema.Currency + Resources.Messages.WX());

                var taxRate = 0d;
                bool primaryFlag;
                try
                {
                    primaryFlag = GetPrimaryFlag(company).GetValueOrDefault(true);
                }
                catch (WebHost.PageFetcher.RetryExhaustedException)
                {
                    return BillSyncService.MarkSkipped(draft.Source);
                }

                state.Entries = null;
                state.ReferencesByCode = null;
                // Entries are fetched only under the primary flag, and hidden ones are dropped.
                // Null means they were not fetched, which later checks treat differently from an
                // empty list.
                if (primaryFlag)
                {
                    try
                    {
                        state.Entries = GetStations(company)?.Where(Predicates.Shared.IsEntryUnhidden).ToList();
                    }
                    catch (WebHost.PageFetcher.RetryExhaustedException)
                    {
                        return BillSyncService.MarkSkipped(draft.Source);
                    }
                }

                string partyCode = null;
                var partyResolved = false;
                // For an unknown party, an inactive header is switched on when Remarks is set, is
                // not Bd(), and the matching entry's latest period at ReportDate IsAdjusted. The
                // party code is then looked up, and the fallback's subtitle is passed only for
                // adjustments-only vouchers whose first value from the adjustments matches one of
                // its sections.
                if (partyUnknown)
                {
                    var codeMatcher = new CodeMatcher();
                    if (!state.Schema.Header.IsActive && state.Schema.Remarks.Length > 0 && state.Schema.Remarks != Resources.Messages.Bd())
                    {
                        var active = state.Entries?.FirstOrDefault(state.IsEntryOnPrimaryKey)?.FindLatestEntry(state.ReportDate)?.IsAdjusted ?? false;
                        if (active)
                            state.Schema.Header.IsActive = true;
                    }

                    codeMatcher.Code = state.Schema.Adjustments.Select(Predicates.Shared.PairIsPositiveValue).FirstOrDefault(Predicates.Shared.IsNotBlank) ?? Resources.Messages.s();
                    var useSubtitle = !hasLines && fallbackTotals != null && codeMatcher.Code.Length > 0 && fallbackTotals.Sections.Any(codeMatcher.MatchesCodeText);
                    (partyCode, partyResolved) = LookupValue(company, state.Schema.Header.IsActive, useSubtitle ? fallbackTotals.DocumentSubtitle : null);
                }

                if (primaryFlag)
                {
                    try
                    {
                        // References are fetched for every charge code plus the party: partyCode
                        // when the party is unknown, otherwise Number.
                        state.ReferencesByCode = FetchSiteDetails(company, charges.Select(Predicates.Shared.LineCode).Append(partyUnknown ? partyCode : state.Schema.Number));
                    }
                    catch (WebHost.PageFetcher.RetryExhaustedException)
                    {
                        return BillSyncService.MarkSkipped(draft.Source);
                    }
                }

                // exempt stays null without a reference. With one, it is true only when the
                // reference IsExcluded and the party is known, or the header name is 15 characters
                // long, or Currency matches the pattern.
                var reference = state.ReferencesByCode?.GetValueOrDefault(!partyUnknown ? state.Schema.Number : partyCode ?? Resources.Messages.s());
                bool? exempt = null;
                if (reference != null)
                    exempt = reference.IsExcluded && (!partyUnknown || state.Schema.Header.Name.Length == 15 || MatchesPattern(state.Schema.Currency));
                var taxCategory = Resources.Messages.s();
                // Remarks take priority for the category: Bd() or a placeholder gives Ok().
                // Anything else must match an entry's Source, or is used as is when entries were
                // not fetched. An unmatched remark rejects the voucher.
                var fromRemarks = primaryFlag && state.Schema.Remarks.Length > 0;
                if (fromRemarks)
                {
                    if (state.Schema.Remarks == Resources.Messages.Bd() || IsPlaceholder(state.Schema.Remarks))
                        taxCategory = Resources.Messages.Ok();
                    else
                    {
                        taxCategory = state.Entries?.FirstOrDefault(state.IsEntryOnSchemaKey)?.Source ?? (state.Entries == null ? state.Schema.Remarks : null);
                        if (taxCategory == null)
                            return BillSyncService.MarkRejected(draft.Source, Resources.Messages.pF() + state.Schema.Remarks + Resources.Messages.Wx());
                    }
                }
                else if (primaryFlag && state.Config != null)
                    taxCategory = state.Config.Theme.Length > 0 ? state.Config.Theme : state.Config.Layout;
                else if (primaryFlag && exempt != false)
                {
                    // Otherwise, unless exempt is false, the category is taken in order: the
                    // single code among the party reference's keys (skipped for an active unknown
                    // party that did not resolve), then the single code among resolved line
                    // references, then the first non-blank line name.
                    taxCategory = PickSingleCode(partyUnknown && state.Schema.Header.IsActive && !partyResolved ? null : reference?.Keys)
                        ?? PickSingleCode(charges.Select(state.ReferenceForLine).Where(Predicates.Shared.IsReferenceResolved).Select(Predicates.Shared.ReferenceText))
                        ?? charges.Select(Predicates.Shared.LineName).FirstOrDefault(Predicates.Shared.IsNotBlankText) ?? Resources.Messages.s();

                    // An empty category on an exempt party, with entries available and a line that
                    // needs one, is rejected. The entry list is offered in MessageLines, and a
                    // suggestion is given when exactly one entry is active in the report.
                    if (taxCategory.Length == 0 && exempt == true
                        && state.Entries?.Count > 0 && charges.Any(state.LineNeedsEntry))
                    {
                        draft.Source.ErrorNote = Resources.Messages.vD();
                        draft.Source.MessageLines = state.Entries.Select(Predicates.Shared.EntryText).ToList();
                        var matching = hasLines ? state.Entries.Where(state.IsEntryActiveInReport).ToList() : new List<Adjustment2>();
                        draft.Source.Remarks = matching.Count == 1 ? matching[0].Source : Resources.Messages.s();
                        return BillSyncService.MarkRejected(draft.Source, state.Schema.Number + Resources.Messages.WY());
                    }
                }

                if (taxCategory.Length > 0)
                {
                    // A charge is a service when its ledger reference Description equals tc().
                    // With a category from remarks, it is applied to service charges and to
                    // charges that already have a Color. Otherwise it only fills service charges
                    // whose Color is blank.
                    foreach (var charge in charges)
                    {
                        var kind = state.ReferencesByCode?.GetValueOrDefault(charge.Brand)?.Description ?? Resources.Messages.s();
                        var isService = TextEquals(kind, Resources.Messages.tc());
                        if (fromRemarks ? isService || !string.IsNullOrWhiteSpace(charge.Color) : isService && string.IsNullOrWhiteSpace(charge.Color))
                            charge.Color = taxCategory;
                    }
                }

                // With entries loaded and no remarks, a charge title that IsValidNewKey accepts
                // rejects the voucher, and the entry titles are listed for choosing.
                if (state.Entries != null && !fromRemarks)
                {
                    var newKey = charges.Select(Predicates.Shared.LineTitle).FirstOrDefault(state.IsValidNewKey);
                    if (newKey != null)
                    {
                        draft.Source.ErrorNote = Resources.Messages.vD();
                        draft.Source.MessageLines = state.Entries.Select(Predicates.Shared.EntryTitle).ToList();
                        draft.Source.Remarks = Resources.Messages.s();
                        return BillSyncService.MarkRejected(draft.Source, Resources.Messages.Wy() + newKey + Resources.Messages.WZ() + state.Schema.Number + Resources.Messages.Wz() + Resources.Messages.wA());
                    }
                }

                if (IsPlaceholder(taxCategory))
                    taxCategory = Resources.Messages.s();
                // Tax is worked out only for a non-empty category. Its base, Multiplier, is the
                // line totals plus adjustments that have a value. groupTotals splits that base by
                // ledger group, and period is the category's latest entry at ReportDate.
                if (taxCategory.Length > 0)
                {
                    var context = new ContextHolder();
                    context.Context = state;

                    var periodStart = DataRefresher.GetPeriodStart(state.ReportDate, company);
                    var samePeriod = state.Config != null && DataRefresher.GetPeriodStart(state.Config.CreatedAt, company) == periodStart;
                    context.Multiplier = charges.Sum(Predicates.Shared.LineTotal) + adjustments.Where(Predicates.Shared.ItemHasValue).Sum(Predicates.Shared.ItemTotal);
                    var groupTotals = SumGroupedTotals(charges, adjustments);
                    context.Label = taxCategory;

                    var taxable = 0d;
                    var higherRate = 0d;
                    string thresholdNote = null;
                    var period = state.Entries?.FirstOrDefault(context.HasLabel)?.FindLatestEntry(state.ReportDate);
                    // With a tax adjustment, its absolute amount is the expected tax on the whole
                    // base. Candidate rates are tried in order: the configuration Height in the
                    // same period, the period's Closing and Opening when not a weekend, then 0.1.
                    // If none matches, the rate is implied: 150 on a base of 15000 gives 1.
                    if (taxAdjustment != null)
                    {
                        var matcher = new ExpectedPercentMatcher();
                        matcher.Source = context;
                        taxable = context.Multiplier;
                        taxLedger = FindFirstKey(state.SeenKeys, new[] { taxAdjustment.Code }) ?? taxAdjustment.Code;
                        matcher.ExpectedPercent = Math.Abs(taxAdjustment.Amount);
                        var rates = new List<double>();
                        if (samePeriod && state.Config.Height > 0d)
                            rates.Add(state.Config.Height);
                        if (period != null && !period.IsWeekend)
                        {
                            rates.Add(period.Closing);
                            rates.Add(period.Opening);
                        }
                        rates.Add(0.1);
                        taxRate = rates.Where(Predicates.Shared.IsPositive).FirstOrDefault(matcher.MatchesExpectedPercent);
                        if (taxRate <= 0d)
                            taxRate = context.Multiplier > 0d ? Math.Round(matcher.ExpectedPercent / context.Multiplier * 100d, 4) : 0d;
                    }
                    else if (samePeriod && state.Config.Language.Length > 0)
                    {
                        taxable = context.Multiplier;
                        taxLedger = FindFirstKey(state.SeenKeys, new[] { state.Config.Language });
                        taxRate = state.Config.Height;
                    }
                    else if (period != null)
                    {
                        // The party code is the matching Currency; for an unknown party, the ten
                        // characters after the first two of a 15-character header name; otherwise
                        // the code looked up by name. The code format chooses the Opening rate
                        // over the Closing rate.
                        var partyCodeText = MatchesPattern(state.Schema.Currency) ? state.Schema.Currency
                            : partyUnknown ? state.Schema.Header.Name.Length == 15 ? state.Schema.Header.Name.Substring(2, 10) : Resources.Messages.s()
                            : LookupCodeByName(company, state.Schema.Number);
                        var usesCode = IsCodeFormat(partyUnknown ? GetCategory(partyCodeText) : reference?.Name, partyCodeText);
                        var rate = usesCode ? period.Opening : period.Closing;
                        var excluded = reference?.MatchesExclusion(context.Label) ?? false;
                        // A weekend period or a zero rate leaves nothing taxable. The running
                        // total and peak are fetched only when the party is not excluded and the
                        // period sets an Average or a Median limit; a missing total rejects the
                        // voucher.
                        if (!period.IsWeekend && rate > 0d)
                        {
                            var runningTotal = 0d;
                            var peak = 0d;
                            if (!excluded && (period.Average > 0d || period.Median > 0d))
                            {
                                double? total;
                                try
                                {
                                    total = GetRainfallTotalAndPeak(company, state.Schema.Number, context.Label, periodStart, state.ReportDate, out peak);
                                }
                                catch (WebHost.PageFetcher.RetryExhaustedException)
                                {
                                    return BillSyncService.MarkSkipped(draft.Source);
                                }

                                if (!total.HasValue)
                                    return BillSyncService.MarkRejected(draft.Source, Resources.Messages.wa() + context.Label + Resources.Messages.wB() + state.Schema.Number + Resources.Messages.wb());
                                runningTotal = total.Value;
                            }

                            // overLimit means this voucher takes the running total past Average.
                            // overPeak means the base, or the peak so far, exceeds Median. An
                            // excluded party is taxed on the full base with a note.
                            var overLimit = period.Average > 0d && runningTotal + context.Multiplier > period.Average;
                            var overPeak = period.Median > 0d && (context.Multiplier > period.Median || peak > period.Median);
                            var limitText = Resources.Messages.nr() + period.Average.ToString(Resources.Messages.m(), NumberCulture);
                            if (excluded)
                            {
                                taxable = context.Multiplier;
                                thresholdNote = Resources.Messages.wC() + state.Schema.Number + Resources.Messages.wc() + context.Label + Resources.Messages.Bz();
                            }
                            else if (period.IsHoliday)
                            {
                                taxable = period.Average <= 0d ? context.Multiplier
                                    : !overLimit ? 0d
                                    : runningTotal >= period.Average ? context.Multiplier
                                    : runningTotal + context.Multiplier - period.Average;
                                if (taxable > 0d && runningTotal < period.Average)
                                    thresholdNote = Resources.Messages.wD() + Math.Round(taxable * rate / 100d, 0, MidpointRounding.AwayFromZero).ToString(Resources.Messages.m(), NumberCulture)
                                        + Resources.Messages.@in() + taxable.ToString(Resources.Messages.bD(), NumberCulture) + Resources.Messages.wd() + limitText + Resources.Messages.wE() + state.Schema.Number;
                                else if (taxable > 0d && samePeriod)
                                    thresholdNote = Resources.Messages.we() + state.Schema.Number + Resources.Messages.wF() + limitText + Resources.Messages.Gg()
                                        + runningTotal.ToString(Resources.Messages.m(), NumberCulture) + Resources.Messages.wf();
                            }
                            else
                            {
                                // Other periods tax the full base when no limits are set or either
                                // limit is crossed, and nothing otherwise. A note explains a first
                                // crossing of Average, or a continued crossing in the same period.
                                taxable = (period.Average <= 0d && period.Median <= 0d) || overLimit || overPeak ? context.Multiplier : 0d;
                                if (taxable > 0d && overLimit && !overPeak && runningTotal > 0d && runningTotal <= period.Average)
                                    thresholdNote = Resources.Messages.wG() + state.Schema.Number + Resources.Messages.wg() + limitText + Resources.Messages.wH()
                                        + runningTotal.ToString(Resources.Messages.m(), NumberCulture) + Resources.Messages.wh();
                                else if (taxable > 0d && samePeriod && runningTotal > period.Average)
                                    thresholdNote = Resources.Messages.we() + state.Schema.Number + Resources.Messages.wF() + limitText + Resources.Messages.Gg()
                                        + runningTotal.ToString(Resources.Messages.m(), NumberCulture) + Resources.Messages.wf();
                            }

                            // higherRate is the larger of the rate and the period's High or Low,
                            // matching the code format. It is used below when the party is not
                            // registered.
                            if (taxable > 0d)
                            {
                                taxRate = rate;
                                higherRate = Math.Max(rate, usesCode ? period.High : period.Low);
                            }
                        }
                    }
                    else if (Regex.IsMatch(context.Label, Resources.Messages.wI(), RegexOptions.IgnoreCase))
                    {
                        double? total;
                        try
                        {
                            total = GetRainfallTotal(company, state.Schema.Number, context.Label, periodStart, state.ReportDate);
                        }
                        catch (WebHost.PageFetcher.RetryExhaustedException)
                        {
                            return BillSyncService.MarkSkipped(draft.Source);
                        }

                        if (!total.HasValue)
                            return BillSyncService.MarkRejected(draft.Source, Resources.Messages.wi() + state.Schema.Number + Resources.Messages.wb());

                        if (total.Value + context.Multiplier > 5000000)
                        {
                            taxable = total.Value >= 5000000 ? context.Multiplier : total.Value + context.Multiplier - 5000000;
                            taxRate = 0.1;
                            higherRate = 5;
                            if (total.Value < 5000000)
                                thresholdNote = Resources.Messages.wD() + Math.Round(taxable * taxRate / 100d, 0, MidpointRounding.AwayFromZero).ToString(Resources.Messages.m(), NumberCulture)
                                    + Resources.Messages.@in() + taxable.ToString(Resources.Messages.bD(), NumberCulture) + Resources.Messages.wJ() + state.Schema.Number;
                            else if (samePeriod)
                                thresholdNote = Resources.Messages.wj() + state.Schema.Number + Resources.Messages.wK() + total.Value.ToString(Resources.Messages.m(), NumberCulture) + Resources.Messages.wf();
                        }
                    }

                    // Only computed tax, not a tax adjustment, goes through registration. A
                    // registered party in an adjusted period pays none. Otherwise the last window
                    // for the category on the date, ordered by event date, may zero the tax or
                    // replace the rate with its Weight.
                    if (taxAdjustment == null && taxable > 0d && taxRate > 0d)
                    {
                        var registered = partyUnknown ? state.Schema.Header.Name.Length == 15 || MatchesPattern(state.Schema.Currency) : MatchesPattern(state.Schema.Currency) || HasAmbiguousRecord(company, state.Schema.Number);
                        var window = reference?.Windows.Where(context.HasLabelOnDate).OrderBy(Predicates.Shared.EventDate).LastOrDefault();

                        if (registered && period != null && period.IsAdjusted)
                        {
                            taxable = 0d;
                            thresholdNote = null;
                            draft.Source.Comment = BuildPath(Resources.Messages.wk() + context.Label + Resources.Messages.wL() + state.Schema.Number + Resources.Messages.wl(), ref draft);
                        }
                        else if (registered && window != null)
                        {
                            // A window Limit is checked against the amount used since the window
                            // Start, or since the period start when Start is unset. A missing
                            // total rejects the voucher. Only usage within the limit applies the
                            // window.
                            var usedSoFar = 0d;
                            if (window.Limit > 0d)
                            {
                                double? used;
                                try
                                {
                                    used = GetRainfallTotal(company, state.Schema.Number, context.Label, window.Start == default(DateTime) ? periodStart : window.Start, state.ReportDate);
                                }
                                catch (WebHost.PageFetcher.RetryExhaustedException)
                                {
                                    return BillSyncService.MarkSkipped(draft.Source);
                                }

                                if (!used.HasValue)
                                    return BillSyncService.MarkRejected(draft.Source, Resources.Messages.wM() + state.Schema.Number + Resources.Messages.wm());

                                usedSoFar = used.Value;
                            }
                            if (window.Limit <= 0d || usedSoFar + context.Multiplier <= window.Limit)
                            {
                                var tag = window.Tag.Length > 0 ? Resources.Messages.t() + window.Tag : Resources.Messages.s();
                                var validity = tag + (window.End != default(DateTime) ? Resources.Messages.wN() + window.End.ToString(Resources.Messages.BB()) : Resources.Messages.s());
                                thresholdNote = null;
                                if (window.IsBlank())
                                {
                                    taxable = 0d;
                                    draft.Source.Comment = BuildPath(Resources.Messages.wk() + state.Schema.Number + Resources.Messages.wn()
                                        + (validity.Length > 0 ? Resources.Messages.Gg() + validity.Trim() + Resources.Messages.Go() : Resources.Messages.s()) + Resources.Messages.Bz(), ref draft);
                                }
                                else
                                {
                                    taxRate = window.Weight;
                                    draft.Source.Comment = BuildPath(Resources.Messages.wO() + window.Weight.ToString(Resources.Messages.OM(), CultureInfo.InvariantCulture) + Resources.Messages.WI()
                                        + state.Schema.Number + Resources.Messages.wo()
                                        + (validity.Length > 0 ? Resources.Messages.Gg() + validity.Trim() + Resources.Messages.Go() : Resources.Messages.s()) + Resources.Messages.Bz(), ref draft);
                                }
                            }
                        }
                    }

                    if (taxAdjustment == null && taxable > 0d && taxRate > 0d)
                    {
                        // When the ledger was not inherited from a same-period configuration, it
                        // is looked for as the schema Reference, then the best candidate for the
                        // category, then a match by name. If all fail, the voucher is rejected and
                        // the first candidate with a known key is suggested.
                        if (!samePeriod || state.Config.Language.Length <= 0)
                        {
                            taxLedger = FindFirstKey(state.SeenKeys, new[] { state.Schema.Reference }) ?? ChooseBestCandidate(context.Label, state.Fields, state.SeenKeys) ?? MatchByNameOrCandidates(company, state.SeenKeys, state.Fields, context.Label);
                            if (taxLedger == null)
                            {
                                draft.Source.ErrorNote = Resources.Messages.vc();
                                draft.Source.Remarks = state.Fields.Where(Predicates.Shared.IsFieldMatch).Select(state.FieldSeenKey).FirstOrDefault(Predicates.Shared.IsNotNull) ?? Resources.Messages.s();
                                return BillSyncService.MarkRejected(draft.Source, Resources.Messages.wP() + context.Label + Resources.Messages.wp());
                            }

                            // An unregistered party is handled in three ways. A known party with a
                            // pattern Currency records it as ownerId. A paid voucher with a higher
                            // rate is charged at that rate, with a comment. Anything else is
                            // rejected, quoting both rates.
                            if (partyUnknown ? state.Schema.Header.Name.Length != 15 && !MatchesPattern(state.Schema.Currency) : !HasAmbiguousRecord(company, state.Schema.Number))
                            {
                                var rateText = higherRate.ToString(Resources.Messages.OM(), CultureInfo.InvariantCulture) + Resources.Messages.wQ();
                                if (!partyUnknown && MatchesPattern(state.Schema.Currency))
                                    ownerId = state.Schema.Currency;
                                else if (state.Schema.IsPaid && higherRate > 0d)
                                {
                                    taxRate = higherRate;
                                    draft.Source.Comment = (string.IsNullOrEmpty(draft.Source.Comment) ? Resources.Messages.s() : draft.Source.Comment + Resources.Messages.t())
                                        + Resources.Messages.wO() + rateText + Resources.Messages.By() + state.Schema.Number + Resources.Messages.wq();
                                }
                                else
                                {
                                    draft.Source.ErrorNote = Resources.Messages.va();
                                    draft.Source.Remarks = rateText;
                                    return BillSyncService.MarkRejected(draft.Source, Resources.Messages.wP() + context.Label + Resources.Messages.wR() + state.Schema.Number + Resources.Messages.wr()
                                        + rateText + Resources.Messages.eV() + taxRate.ToString(Resources.Messages.OM(), CultureInfo.InvariantCulture) + Resources.Messages.wS() + rateText + Resources.Messages.ws());
                                }
                            }

                            if (thresholdNote != null)
                                draft.Source.Comment = (string.IsNullOrEmpty(draft.Source.Comment) ? Resources.Messages.s() : draft.Source.Comment + Resources.Messages.t()) + thresholdNote;
                        }
                    }

                    if (taxable > 0d && taxLedger != null && taxRate > 0d)
                    {
                        taxLabel = context.Label;
                        // The tax total is the adjustment amount, or taxable times rate over 100
                        // rounded to a whole number away from zero. It is split across groups in
                        // proportion to their amounts, and the last group takes the remainder. For
                        // example, 20 over groups of 10000 and 20000 gives 7 and 13.
                        var taxTotal = taxAdjustment != null ? DecimalSettings.RoundAmount(Math.Abs(taxAdjustment.Amount), decimals) : Math.Round(taxable * taxRate / 100d, 0, MidpointRounding.AwayFromZero);
                        var distributed = 0d;
                        for (var index = 0; index < groupTotals.Count; index++)
                        {
                            var (group, groupAmount) = groupTotals[index];
                            var part = index == groupTotals.Count - 1 ? taxTotal - distributed
                                : Math.Round(context.Multiplier > 0d ? taxTotal * groupAmount / context.Multiplier : 0d, 0, MidpointRounding.AwayFromZero);
                            distributed += part;
                            allocations.Add(new Allocation { Account = group, Share = DecimalSettings.RoundAmount(groupAmount, decimals), Ratio = part });
                        }
                    }
                    else if (context.Label.Length > 0)
                    {
                        taxLedger = null;
                        pendingTax = context.Label;
                        foreach (var (group, groupAmount) in groupTotals)
                            allocations.Add(new Allocation { Account = group, Share = DecimalSettings.RoundAmount(groupAmount, decimals) });
                    }
                }

                // A tax adjustment that ended up allocating nothing goes back into the adjustments
                // and into BalanceDue. It is flagged IsPercent when negative and explained in the
                // comment.
                var allocatedTax = allocations.Sum(Predicates.Shared.GroupValue);
                if (taxAdjustment != null && allocatedTax <= 0d)
                {
                    taxLedger = null;
                    taxLabel = Resources.Messages.s();
                    taxAdjustment.IsPercent = taxAdjustment.Amount < 0d;
                    adjustments.Add(taxAdjustment);
                    state.Schema.BalanceDue = DecimalSettings.RoundAmount(state.Schema.BalanceDue + taxAdjustment.Amount, decimals);
                    draft.Source.Comment = (string.IsNullOrEmpty(draft.Source.Comment) ? Resources.Messages.s() : draft.Source.Comment + Resources.Messages.t()) + taxAdjustment.Code + Resources.Messages.wT()
                        + state.Schema.Number + Resources.Messages.wt();
                }

                var ownerFound = false;
                // A known party with allocated tax and no ownerId yet takes the code from
                // FindMatchingCode. ownerFound selects the comment wording later.
                if (ownerId == null && !partyUnknown && allocatedTax > 0d)
                {
                    var matchingCode = FindMatchingCode(company, state.Schema.Number);
                    if (matchingCode != null)
                    {
                        ownerId = matchingCode;
                        ownerFound = true;
                    }
                }

                // Tolerance holds the net amount: lines, adjustments, split amounts and round-off,
                // minus allocated tax. Adding the tax back must come within allowedDifference plus
                // tolerance of BalanceDue. For example, a net of 10980 with 20 tax passes against
                // 11000.
                state.Tolerance = DecimalSettings.RoundAmount(charges.Sum(Predicates.Shared.LineSubtotal)
                    + adjustments.Sum(Predicates.Shared.ItemSubtotal)
                    + taxLines.Sum(Predicates.Shared.PairSubtotal)
                    + roundOff - allocatedTax, decimals);

                if (Math.Abs(state.Tolerance + allocatedTax - state.Schema.BalanceDue) > allowedDifference + tolerance)
                    return BillSyncService.MarkRejected(draft.Source, Resources.Messages.wU() + (state.Tolerance + allocatedTax).ToString(Resources.Messages.bD(), NumberCulture) + Resources.Messages.wu()
                        + state.Schema.BalanceDue.ToString(Resources.Messages.bD(), NumberCulture) + Resources.Messages.Bz());

                bool locked;
                // For vouchers not in the vx() format, either a visible configuration or an
                // existing party record locks the document. In vx(), a configuration alone
                // decides, and the record check is used only without one.
                if (format != Resources.Messages.vx())
                    locked = (state.Config?.IsVisible ?? false) || RecordExists(company, state.Schema.Number);
                else
                    locked = state.Config != null ? state.Config.IsVisible : RecordExists(company, state.Schema.Number);
                BillSyncService.LogPhase(Resources.Messages.wV());

                // The voucher name defaults to the totals DocumentTitle, or wv(). A record number
                // prefers an available name that matches it, then a name resolving to the default.
                // If neither matches while names exist, the voucher is rejected and the names are
                // listed. With no names available, the number itself is used.
                state.SecondaryKey = !string.IsNullOrWhiteSpace(totals?.DocumentTitle) ? totals.DocumentTitle : Resources.Messages.wv();
                state.PrimaryKey = BillSyncService.GetVoucherNumber(record);
                if (state.PrimaryKey.Length > 0)
                {
                    var available = Reporting2.VoucherLookup.FindAvailableNames(company, Resources.Messages.wv());
                    var chosen = available.FirstOrDefault(state.MatchesPrimaryKey) ?? Reporting2.VoucherLookup.FindNamesResolvingTo(company, Resources.Messages.wv()).FirstOrDefault(state.MatchesSecondaryKey);
                    if (chosen == null && available.Count > 0)
                    {
                        draft.Source.ErrorNote = Resources.Messages.Rg();
                        draft.Source.MessageLines = available;
                        return BillSyncService.MarkRejected(draft.Source, Resources.Messages.bg() + state.PrimaryKey + Resources.Messages.wW());
                    }
                    state.SecondaryKey = chosen ?? state.PrimaryKey;
                }

                draft.Source.DueDateText = state.SecondaryKey;

                string voucherText;
                try
                {
                    // The voucher text uses FormatLocalTime for the qP() format and ResolveValue
                    // for all others.
                    voucherText = format == Resources.Messages.qP()
                        ? FormatLocalTime(company, state.SecondaryKey, state.ReportDate)
                        : ResolveValue(company, state.SecondaryKey, state.ReportDate, state.Schema);
                }
                catch (WebHost.PageFetcher.RetryExhaustedException)
                {
                    return BillSyncService.MarkSkipped(draft.Source);
                }

                BillSyncService.LogPhase(Resources.Messages.qw());
                HashSet<string> listingKeys = null;
                // Unless the record is flagged, listings for ReportDate are fetched. Their keys go
                // out with the document. A listing within tolerance is a duplicate. For the qP()
                // format, a listing for the same voucher name, party and first ledger at the net
                // amount also counts, and so does one at the net amount plus tax.
                if (!record.IsFlagged)
                {
                    List<Reporting2.ListingScraper.Listing> existingListings;
                    try
                    {
                        existingListings = Reporting2.ListingScraper.FetchListings(company, state.ReportDate, state.ReportDate);
                    }
                    catch (WebHost.PageFetcher.RetryExhaustedException)
                    {
                        return BillSyncService.MarkSkipped(draft.Source);
                    }
                    listingKeys = new HashSet<string>(existingListings.Select(Predicates.Shared.RecordText), StringComparer.OrdinalIgnoreCase);

                    var duplicate = existingListings.FirstOrDefault(state.IsRecordWithinTolerance);
                    if (duplicate == null && format == Resources.Messages.qP())
                    {
                        var firstBrand = charges.FirstOrDefault()?.Brand ?? Resources.Messages.s();
                        try
                        {
                            duplicate = Reporting2.ListingScraper.FindMatchingListing(company, existingListings, state.SecondaryKey, state.Tolerance, state.Schema.Number, firstBrand, true)
                                ?? (allocatedTax > 0d ? Reporting2.ListingScraper.FindMatchingListing(company, existingListings, state.SecondaryKey, state.Tolerance + allocatedTax, state.Schema.Number, firstBrand, true) : null);
                        }
                        catch (WebHost.PageFetcher.RetryExhaustedException)
                        {
                            return BillSyncService.MarkSkipped(draft.Source);
                        }
                    }
                    if (duplicate != null)
                        return BillSyncService.MarkRejected(draft.Source, Resources.Messages.QR() + state.SecondaryKey + Resources.Messages.t() + duplicate.Status() + Resources.Messages.ww());
                }
                BillSyncService.LogPhase(Resources.Messages.wX());
                // The closed date parses Schema.Country with the same exact format and falls back
                // to the issue date.
                DateTime.TryParseExact(state.Schema.Country, Resources.Messages.Bs(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var closedDate);
                if (closedDate == default(DateTime))
                    closedDate = issueDate;

                var surcharges = new List<(string, double)>();
                // Outstanding items are allocated against the net amount only for a draft that is
                // locked and has no header. Any matches are listed in the comment with their
                // total.
                if (state.Schema.IsDraft && locked && state.Schema.Header == null)
                {
                    List<Reporting2.Transaction> outstanding;
                    try
                    {
                        outstanding = BillSyncService.LoadOutstandingItems(company, null);
                    }
                    catch (WebHost.PageFetcher.RetryExhaustedException)
                    {
                        return BillSyncService.MarkSkipped(draft.Source);
                    }

                    surcharges = AllocateAmounts(outstanding, state.Schema.Number, state.ReportDate, state.Tolerance, decimals);
                    if (surcharges.Count > 0)
                        draft.Source.Comment = (string.IsNullOrEmpty(draft.Source.Comment) ? Resources.Messages.s() : draft.Source.Comment + Resources.Messages.t()) + Resources.Messages.wx()
                            + string.Join(Resources.Messages.fp(), surcharges.Select(Predicates.Shared.PairKey)) + Resources.Messages.By()
                            + surcharges.Sum(Predicates.Shared.PairAmount).ToString(Resources.Messages.bD(), NumberCulture) + Resources.Messages.Bz();
                }

                // Several mappings here are not obvious from the names. Heading, Subtotal, Subject
                // and Status carry the round-off ledger, amount, mode and text. Balance is the net
                // amount, Currency the tax ledger, Terms the pending category, Notes the tax label
                // and Total the tax rate.
                var report = new InvoiceDocument2
                {
                    Surcharges = surcharges,
                    Number = state.SecondaryKey,
                    Format = format,
                    IsReviewed = totals?.IsCompact ?? false,
                    IssueDate = state.ReportDate,
                    DueDate = issueDate,
                    ClosedDate = closedDate,
                    Reference = voucherText,
                    Report = state.Schema,
                    Items = charges,
                    Adjustments = adjustments,
                    Taxes = taxLines,
                    Heading = roundOffLedger,
                    Subtotal = roundOff,
                    Subject = roundOffMode,
                    Status = roundOffText,
                    Balance = state.Tolerance,
                    IsLocked = locked,
                    Primary = totals,
                    Secondary = state.Config,
                    Version = decimals,
                    Labels = labels,
                    Source = root,
                    Owner = string.IsNullOrWhiteSpace(totals?.Culture) ? LedgerStore.ResolveGroupName(company) ?? Resources.Messages.s() : totals.Culture,
                    Currency = taxLedger,
                    Terms = pendingTax,
                    Allocations = allocations,
                    Notes = taxLabel,
                    Total = taxRate
                };

                var reportText = BuildReport(report);

                var slots = new List<(string, string)>();
                // Each created account gets its own report, keyed by its code. A fetch failure
                // skips the whole voucher.
                foreach (var createdLine in createdLines)
                {
                    try
                    {
                        slots.Add((createdLine.Fallback.Code, BuildReport(company, createdLine, secondaryFlag)));
                    }
                    catch (WebHost.PageFetcher.RetryExhaustedException)
                    {
                        return BillSyncService.MarkSkipped(draft.Source);
                    }
                }

                // Each created account is noted against its template and group, with its rate
                // added when it differs from the template's.
                foreach (var createdLine in createdLines)
                {
                    draft.Source.Comment = (string.IsNullOrEmpty(draft.Source.Comment) ? Resources.Messages.s() : draft.Source.Comment + Resources.Messages.t())
                        + createdLine.Fallback.Code + Resources.Messages.wY() + createdLine.Primary.Code + Resources.Messages.wy() + createdLine.Fallback.Group
                        + (createdLine.IsApplied ? Resources.Messages.Bz() : Resources.Messages.wZ() + createdLine.Amount.ToString(Resources.Messages.OM(), CultureInfo.InvariantCulture) + Resources.Messages.wz());
                }

                // Hours carries the net amount and Skills carries the listing keys, which stay
                // null for flagged records. Code pairs the party with ownerId only when one was
                // set.
                document = new InvoiceDocument
                {
                    Heading = reportText,
                    Subheading = state.SecondaryKey,
                    Owner = voucherText,
                    StartDate = state.ReportDate,
                    Hours = state.Tolerance,
                    Slots = slots,
                    Code = ownerId != null ? FormatPair(state.Schema.Number, ownerId) : Resources.Messages.s(),
                    Comment = state.Schema.Number,
                    Skills = listingKeys
                };

                if (ownerId != null)
                    draft.Source.Comment = (string.IsNullOrEmpty(draft.Source.Comment) ? Resources.Messages.s() : draft.Source.Comment + Resources.Messages.t())
                        + (!ownerFound
                            ? Resources.Messages.XA() + ownerId + Resources.Messages.uR() + state.Schema.Number + Resources.Messages.ur()
                            : Resources.Messages.XA() + ownerId + Resources.Messages.Xa() + state.Schema.Number + Resources.Messages.XB());

                // For an unknown party, BuildDocument supplies the document Location and says
                // whether it created the party, which picks the comment wording. A fetch failure
                // clears the document before skipping.
                if (partyUnknown)
                {
                    bool documentCreated;
                    try
                    {
                        document.Location = BuildDocument(company, state.Schema, partyCode, partyResolved, taxCategory, out documentCreated);
                    }
                    catch (WebHost.PageFetcher.RetryExhaustedException)
                    {
                        document = null;
                        return BillSyncService.MarkSkipped(draft.Source);
                    }

                    draft.Source.Comment = (string.IsNullOrEmpty(draft.Source.Comment) ? Resources.Messages.s() : draft.Source.Comment + Resources.Messages.t())
                        + (documentCreated ? state.Schema.Number + Resources.Messages.XC() : state.Schema.Number + Resources.Messages.Xb());
                }
                // Success returns the draft result without any MarkRejected or MarkSkipped call on
                // it.
                return draft.Source;
            }
            catch (WebHost.PageFetcher.RetryExhaustedException)
            {
                // Any retry failure that escaped the local catches still skips the voucher, and
                // the document is cleared.
                document = null;
                return BillSyncService.MarkSkipped(draft.Source);
            }
            catch (Exception ex)
            {
                // Any other exception is logged and rejects the voucher with the exception's
                // message, and the document is cleared.
                document = null;
                WebHost.PageFetcher.LogError(Resources.Messages.Xc(), ex);
                return BillSyncService.MarkRejected(draft.Source, ex.Message);
            }
            finally
            {
                // ClearCache runs after every return above, successful or not.
                ClearCache();
            }
        }
    }
}
