/*
 * Imports a list of statement records into the ledger service. It normalises voucher type names,
 * keeps only complete records in reference order, and sets aside records that match a party or
 * fail the totals and excluded-line checks. It then renders the rest in batches of 50 and sends
 * each batch, tallying the returned counts. Afterwards it saves the run, classifies what was sent
 * and writes a status note back per record. Records that were never sent get their original code
 * back. Static helpers supply category mapping, report text building, token match scoring, date
 * and amount parsing, and JSON property reads.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Accounting;
using App.Strings;
using Ledger;

namespace Allocation;

public static partial class StatementParser
{
    /// <summary>
    /// Steps run in a fixed order: filter and set aside, refresh party data, render and send
    /// batches, save the run, classify, then restore unsent records. The shared ResultBuilder
    /// carries state between these steps. The returned header holds the counts, tags and batch
    /// progress, even when the run stops early on cancellation or because nothing was left to send.
    /// </summary>
    public static VoucherHeader ImportBatch(
        string code,
        List<UsageReport> records,
        IProgress<ProgressDialog.ProgressReport> progress = null,
        CancellationToken cancellationToken = default
    )
    {
        var builder = new ResultBuilder { Code = code };
        var result = new VoucherHeader { StartedAt = DateTime.Now, Source = StringTable.CachedString579() };

        // Runs over every record, including incomplete ones, so Region is already rewritten before
        // any record is filtered out.
        ResolveLocality(builder.Code, records);

        // Sorting by reference with an ordinal comparer fixes which records fall into which batch
        // of 50. Because pending is a new list, removals from it below leave the caller's list
        // untouched.
        var pending = records
            .Where(LambdaCache.IsCompleteRecord ?? (LambdaCache.IsCompleteRecord = LambdaCache.Instance.RecordIsComplete))
            .OrderBy(LambdaCache.RecordReference ?? (LambdaCache.RecordReference = LambdaCache.Instance.RecordReferenceOf), StringComparer.Ordinal)
            .ToList();

        // The decimal count for this code is passed to CheckTotalsMismatch when flagged records
        // are checked.
        var decimals = AmountRounding.GetDecimals(builder.Code);

        builder.ExcludedKeys = null;
        // Group names are loaded only if some record is marked. A load failure is logged and
        // leaves the set null. An empty set is also turned back into null, so the excluded-line
        // check for flagged records is skipped in both cases.
        if (pending.Any(LambdaCache.IsMarkedRecord ?? (LambdaCache.IsMarkedRecord = LambdaCache.Instance.RecordIsMarked)))
        {
            try
            {
                builder.ExcludedKeys = new HashSet<string>(
                    LedgerQueries.GetGroupNames(builder.Code),
                    StringComparer.OrdinalIgnoreCase
                );
            }
            catch (Exception groupError)
            {
                ServiceGateway.LogError(StringTable.CachedString580(), groupError);
            }
            if (builder.ExcludedKeys is not null && builder.ExcludedKeys.Count == 0)
                builder.ExcludedKeys = null;
        }

        // ToList takes a snapshot because pending is changed inside the loop. Each matching record
        // is removed, given the set-aside token and a note, saved, counted as skipped, and tagged
        // as period, owner and note.
        foreach (var partyRecord in pending.Where(LambdaCache.MatchesPartyRecord ?? (LambdaCache.MatchesPartyRecord = LambdaCache.Instance.RecordMatchesParty)).ToList())
        {
            var partyNote = partyRecord.Reference + StringTable.CachedString581();
            pending.Remove(partyRecord);
            partyRecord.Token = StringTable.CachedString582();
            partyRecord.Label = partyNote;
            LedgerQueries.SaveBillNote(partyRecord.Number, StringTable.CachedString582(), partyNote);
            result.SkippedCount++;
            result.Tags.Add(partyRecord.Period + StringTable.DecodedString19() + partyRecord.Owner + StringTable.CachedString583() + partyNote);
        }

        foreach (var flaggedRecord in pending.Where(LambdaCache.IsFlaggedRecord ?? (LambdaCache.IsFlaggedRecord = LambdaCache.Instance.RecordIsFlagged)).ToList())
        {
            // A totals mismatch note wins. Only when there is none does the first line passing
            // builder.KeyNotExcluded supply a note, and only while ExcludedKeys is non-null.
            var mismatchNote = CheckTotalsMismatch(flaggedRecord, decimals);
            string excludedName =
                builder.ExcludedKeys == null
                    ? null
                    : flaggedRecord.Lines.FirstOrDefault(builder.Filter ?? (builder.Filter = line => builder.KeyNotExcluded(line)))?.Name;
            if (mismatchNote == null && excludedName is not null)
                mismatchNote = excludedName + StringTable.CachedString584();
            if (mismatchNote is not null)
            {
                pending.Remove(flaggedRecord);
                flaggedRecord.Token = StringTable.CachedString582();
                flaggedRecord.Label = mismatchNote;
                LedgerQueries.SaveBillNote(flaggedRecord.Number, StringTable.CachedString582(), mismatchNote);
                result.SkippedCount++;
                result.Tags.Add(flaggedRecord.Period + StringTable.DecodedString19() + flaggedRecord.Owner + StringTable.CachedString583() + mismatchNote);
            }
        }

        // If every record was set aside, the run ends here with only the skip counts, without any
        // fetch, send or run record.
        if (pending.Count == 0)
            return result;

        var needsFetch = pending.Any(builder.CodeNotMatches);
        try
        {
            // Party data is refreshed only when some record's code fails builder.CodeNotMatches,
            // and only if older than 15 minutes. A false return adds a tag. Cancellation is
            // rethrown, while any other failure is logged and tagged and the import carries on.
            if (needsFetch && !PartyDataService.FetchIfStale(builder.Code, TimeSpan.FromMinutes(15), progress, cancellationToken))
                result.Tags.Add(StringTable.CachedString585());
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception fetchError)
        {
            ServiceGateway.LogError(StringTable.CachedString586(), fetchError);
            result.Tags.Add(StringTable.CachedString587());
        }

        List<AccountRecord> closingRecords;
        try
        {
            // A null result or a failure both become an empty list, so rendering continues without
            // closing records.
            closingRecords = LedgerQueries.GetClosingRecords(builder.Code) ?? [];
        }
        catch (Exception closingError)
        {
            ServiceGateway.LogError(StringTable.CachedString588(), closingError);
            closingRecords = [];
        }

        // One running totals map, keyed case-insensitively, is shared by every RenderDocument call
        // across all batches, so later records see amounts added by earlier ones.
        var totals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        var (fromDate, toDate) = AccountClassifier.GetDateRange(pending.Select(LambdaCache.RecordKeyText ?? (LambdaCache.RecordKeyText = LambdaCache.Instance.RecordKeyTextOf)));
        // The existing keys for the batch's date range are read before anything is sent, and they
        // are later handed to SaveRun together with the same range.
        var existingKeys = AccountClassifier.GetExistingKeys(builder.Code, fromDate, toDate);
        builder.LookupCache = new Dictionary<string, ScheduleStore.IdentifierFormatter>(StringComparer.OrdinalIgnoreCase);

        builder.Labels = new();
        foreach (var labelRecord in pending)
        {
            // A label pair is stored only when a formatter resolves and the record's Title parses
            // exactly in the invariant date format. Records without an entry get a default tuple
            // at render time.
            var formatter = builder.ResolveCachedEntry(ResolveLabels(labelRecord, builder.Code).Item1);
            if (formatter != null && DateTime.TryParseExact(labelRecord.Title ?? StringTable.DecodedString35(), StringTable.DecodedString167(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var labelDate))
                builder.Labels[labelRecord] = (formatter.Format(labelDate), formatter.GetTitle);
        }

        var total = pending.Count;
        // Ceiling division: 120 records give (120 + 49) / 50 = 3 batches, covering indexes 0–49,
        // 50–99 and 100–119.
        var batchCount = (total + 50 - 1) / 50;
        var log = new CoverageWriter(StringTable.CachedString589());
        builder.RowIndexes = new Dictionary<UsageReport, int>();
        var batches = new List<AccountClassifier.BatchResult>();
        // Snapshot of each record's code before the tokens below overwrite it. It is used at the
        // end to restore records that never got a row index.
        var originalCodes = pending.ToDictionary(LambdaCache.SameRecord ?? (LambdaCache.SameRecord = LambdaCache.Instance.ReturnRecord), LambdaCache.RecordCode ?? (LambdaCache.RecordCode = LambdaCache.Instance.RecordCodeOf));

        // Every remaining record is marked as queued and saved before the first batch goes out, so
        // its stored state reflects the run even if the loop stops part way.
        foreach (var queuedRecord in pending)
        {
            queuedRecord.Token = StringTable.CachedString590();
            LedgerQueries.SaveBillNote(queuedRecord.Number, queuedRecord.Token, StringTable.CachedString591());
        }
        result.BatchCount = batchCount;
        for (var batch = 0; batch < batchCount; batch++)
        {
            // Cancellation is checked only between batches. Records in batches not started get no
            // row index and are restored at the end.
            if (cancellationToken.IsCancellationRequested)
            {
                result.Cancelled = true;
                break;
            }

            var first = batch * 50;
            // For the last batch of 120 records, first = 100 and last = min(149, 119) = 119.
            var last = Math.Min(first + 50 - 1, total - 1);

            progress?.Report(
                new ProgressDialog.ProgressReport
                {
                    Completed = batch + 1,
                    Total = batchCount,
                    StatusText = StringTable.CachedString592() + (batch + 1) + StringTable.CachedString384() + batchCount + StringTable.CachedString593(),
                    DetailText = StringTable.CachedString594() + (first + 1) + StringTable.CachedString595() + (last + 1) + StringTable.CachedString384() + total
                }
            );

            var payload = new System.Text.StringBuilder();
            var included = new List<UsageReport>();
            // A record whose rendered document is blank is left out of the payload and of
            // included, so it gets no row index and is later treated like an unsent record.
            for (var index = first; index <= last; index++)
            {
                builder.Labels.TryGetValue(pending[index], out var labels);
                var document = RenderDocument(pending[index], closingRecords, totals, labels.Item1, labels.Item2);
                if (!string.IsNullOrWhiteSpace(document))
                {
                    payload.AppendLine(document);
                    included.Add(pending[index]);
                }
            }

            var request = TextHelper.WrapValue(builder.Code, payload.ToString());
            var batchResult = new AccountClassifier.BatchResult { Size = included.Count };
            // The result is added before the request is sent, so batches.Count - 1 is this batch's
            // index both for RowIndexes and for Classify.
            batches.Add(batchResult);

            foreach (var includedRecord in included)
                builder.RowIndexes[includedRecord] = batches.Count - 1;

            try
            {
                var response = ServiceGateway.SendWithDefaultTimeout(request);
                // The response yields four counts. With created 30, altered 5, skipped 15, ignored
                // 0, SuccessCount is 35 and each total grows by its own figure.
                var (created, altered, skipped, ignored) = TextHelper.ParseIntTuple(response);
                batchResult.Response = AccountClassifier.ParseResponse(response);
                batchResult.SuccessCount = created + altered;
                result.CreatedCount += created;
                result.AlteredCount += altered;
                result.SkippedCount += skipped;
                result.IgnoredCount += ignored;
                log.AddEntry(
                    batch,
                    first + 1,
                    last + 1,
                    created,
                    altered,
                    skipped,
                    ignored,
                    null,
                    response,
                    request
                );
            }
            catch (Exception batchError)
            {
                // A failed batch counts all of its included records as skipped. Those records keep
                // their row index, so they still go through classification below.
                batchResult.Unavailable = batchError is ServiceGateway.ServiceUnavailableException;
                result.SkippedCount += included.Count;
                result.Tags.Add(StringTable.CachedString596() + (batch + 1) + StringTable.CachedString583() + batchError.Message);
                log.AddFileEntry(batch, first + 1, last + 1, batchError.Message, null, request);
            }

            // Counts batches attempted, failed ones included.
            result.CompletedBatches = batch + 1;
        }

        // The coverage log is written and stored once, after the loop, whether it finished or was
        // cancelled.
        log.WriteReport();

        log.SaveToDatabase(builder.Code, StringTable.CachedString579());

        var finishedAt = DateTime.Now;
        // The same stamp string goes to SaveRun and to LoadOptions, linking the saved run to the
        // options read back for classification.
        var runStamp = finishedAt.ToString(StringTable.CachedString597(), System.Globalization.CultureInfo.InvariantCulture);

        // Stays -1 if saving fails. Classification then runs with null options instead of loading
        // them.
        var runId = -1;
        try
        {
            runId = AccountClassifier.SaveRun(builder.Code, existingKeys, fromDate, toDate, StringTable.CachedString579(), runStamp);
        }
        catch (Exception runError)
        {
            ServiceGateway.LogError(StringTable.CachedString598(), runError);
        }

        try
        {
            // Sent records keep pending order and items are built from them in that order.
            // Position n in items therefore describes sent[n] after Classify sets each Kind.
            var sent = pending.Where(builder.RowIndexes.ContainsKey).ToList();
            var items = sent.Select(builder.BuildRowResult).ToList();
            AccountClassifier.Classify(
                items,
                batches,
                runId < 0 ? null : AccountClassifier.LoadOptions(builder.Code, runStamp)
            );
            for (var position = 0; position < sent.Count; position++)
            {
                var kind = items[position].Kind;
                var sentRecord = sent[position];
                sentRecord.Token = AccountClassifier.DescribeKind(kind);
                var statusNote =
                    kind switch
                    {
                        AccountClassifier.LedgerKind.Ambiguous => StringTable.CachedString600(),
                        AccountClassifier.LedgerKind.Confirmed => StringTable.DecodedString35(),
                        _ => StringTable.CachedString599(),
                    };
                LedgerQueries.SaveBillNote(sentRecord.Number, sentRecord.Token, statusNote);
            }
            result.MatchedCount = items.Count(LambdaCache.HasMatchingType ?? (LambdaCache.HasMatchingType = LambdaCache.Instance.TypeMatches));
        }
        catch (Exception classifyError)
        {
            // If classification or any write-back fails, every sent record is reset to the queued
            // token with the default status note.
            ServiceGateway.LogError(StringTable.CachedString601(), classifyError);
            foreach (var failedRecord in pending.Where(builder.RowIndexes.ContainsKey))
            {
                failedRecord.Token = StringTable.CachedString590();
                LedgerQueries.SaveBillNote(failedRecord.Number, failedRecord.Token, StringTable.CachedString599());
            }
        }

        // Records without a row index, from cancelled batches or blank documents, get their
        // pre-run code back. A blank code is replaced by a fixed token.
        foreach (var unsentRecord in pending.Where(builder.Predicate ?? (builder.Predicate = item => builder.RowIndexMissing(item))))
        {
            var originalCode = originalCodes[unsentRecord];
            unsentRecord.Token = string.IsNullOrWhiteSpace(originalCode) ? StringTable.DecodedString78() : originalCode;
            LedgerQueries.SaveBillNote(unsentRecord.Number, unsentRecord.Token, StringTable.DecodedString35());
        }

        // The fetch time is cleared only when the service reported at least one creation or
        // alteration.
        if (result.CreatedCount > 0 || result.AlteredCount > 0)
            PartyDataService.ResetFetchedAt(builder.Code);

        return result;
    }

    /// <summary>
    /// Gives each record the company's own name of its voucher type: the receipt and payment kinds
    /// that reading the statement set become the names the company uses for them.
    /// </summary>
    private static void ResolveLocality(string company, List<UsageReport> records)
    {
        // Each company name is looked up at most once per call, and only if some record needs it.
        // A null list is treated as empty.
        string receipt = null, payment = null;
        foreach (var record in records ?? new List<UsageReport>())
        {
            if (record.Region == StringTable.DecodedString112())
                record.Region = receipt ??= VoucherLookup.DefaultReceiptName(company);
            else if (record.Region == StringTable.CachedString430())
                record.Region = payment ??= VoucherLookup.DefaultPaymentName(company);
        }
    }

    /// <summary>The names of split lines, the largest amount first: the first is the ledger a split record is tagged to.</summary>
    private static List<string> FormatIndexList(List<UsageLine> lines) => lines.OrderByDescending(line => line.Amount).Select(line => line.Name).ToList();

    #region 科目推定

    /// <summary>
    /// Returns null for blank text or no match. With a recognised prefix, the character at index 3
    /// is taken as a separator. For a passing text such as "PPP:Rent-June" the key becomes "Rent",
    /// the part before the first dash, and it is looked up directly. Otherwise the first map key
    /// the text starts with wins, then the first key contained in the uppercased text. That
    /// containment test is ordinal, so a key with lowercase letters cannot match there.
    /// </summary>
    public static string MapCategory(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var upper = text.ToUpperInvariant().Trim();

        if (upper.StartsWith(StringTable.CachedString602()) || upper.StartsWith(StringTable.CachedString603()))
        {
            if (upper.Length < 4)
                return null;
            var separator = upper[3];
            var rest = text.Trim()[4..].TrimStart(separator);
            var dash = rest.IndexOf('-');
            var key = (dash > 0 ? rest[..dash] : rest).Trim();

            if (caseInsensitiveMap.TryGetValue(key, out var category))
                return category;
            return null;
        }

        foreach (var prefixEntry in caseInsensitiveMap)
        {
            if (upper.StartsWith(prefixEntry.Key, StringComparison.OrdinalIgnoreCase))
                return prefixEntry.Value;
        }
        foreach (var containedEntry in caseInsensitiveMap)
        {
            if (upper.Contains(containedEntry.Key))
                return containedEntry.Value;
        }
        return null;
    }

    /// <summary>
    /// Reads each key in order from the local database and returns the first non-blank value,
    /// trimmed. If none is found, the fixed fallback string is returned.
    /// </summary>
    private static string FirstNonEmpty(params string[] keys)
    {
        foreach (var key in keys)
        {
            var value = LocalDatabase.ReadValue(key);
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        return StringTable.DecodedString35();
    }

    #endregion

    /// <summary>
    /// Returns the fallback string for a blank name. Name, heading and default group are passed
    /// through EncodePlaceholders before they are spliced into the fixed text. A blank heading
    /// takes a default, and the group filter and fetch fragments are added only when the encoded
    /// group is non-empty.
    /// </summary>
    public static string BuildReport(string name, string heading)
    {
        if (string.IsNullOrWhiteSpace(name))
            return StringTable.DecodedString35();

        var encodedName = TextHelper.EncodePlaceholders(name);
        var encodedHeading = TextHelper.EncodePlaceholders(string.IsNullOrWhiteSpace(heading) ? StringTable.CachedString604() : heading);

        var defaultGroup = TextHelper.EncodePlaceholders(LedgerQueries.ResolveDefaultGroup(null));
        var groupFilter =
            defaultGroup.Length == 0 ? StringTable.DecodedString35() : (StringTable.CachedString605() + defaultGroup + StringTable.CachedString606());
        var groupFetch =
            defaultGroup.Length == 0 ? StringTable.DecodedString35() : (StringTable.CachedString607() + defaultGroup + StringTable.CachedString608());

        return StringTable.CachedString609() +
            encodedName +
            StringTable.CachedString610() +
            encodedName +
            StringTable.CachedString611() +
            encodedHeading +
            StringTable.CachedString612() +
            StringTable.CachedString613() +
            StringTable.CachedString614() +
            encodedName +
            StringTable.CachedString615() +
            groupFilter +
            StringTable.CachedString616() +
            StringTable.CachedString617() +
            StringTable.CachedString618() +
            groupFetch +
            StringTable.CachedString619();
    }

    #region Match-Based Estimation

    /// <summary>
    /// Keeps the first candidate with the highest score. A tie at a positive score goes to the
    /// candidate with more token hits. If every score is 0, the fallback string and 0 are returned.
    /// </summary>
    private static (string match, double score) BestMatch(string text, List<string> candidates)
    {
        if (string.IsNullOrWhiteSpace(text) || candidates.Count == 0)
            return (StringTable.DecodedString35(), 0);

        var bestCandidate = StringTable.DecodedString35();
        var bestScore = 0.0;
        var bestHits = 0;
        foreach (var candidate in candidates)
        {
            var (score, hits) = MatchScore(text, candidate);
            if (score > bestScore || (score == bestScore && score > 0 && hits > bestHits))
            {
                bestScore = score;
                bestCandidate = candidate;
                bestHits = hits;
            }
        }
        return (bestCandidate, bestScore);
    }

    /// <summary>
    /// Ratio is hits over the candidate's token count, so extra words in text do not lower it. Each
    /// candidate token counts at most once. It hits on an equal token, or on containment when both
    /// tokens are at least four characters. For example, if "CITY FUEL STATION" and "FUEL STATIONS"
    /// both survive Tokenize, FUEL matches exactly and STATIONS contains STATION, giving 2 hits and
    /// a ratio of 1.0.
    /// </summary>
    private static (double ratio, int hits) MatchScore(string text, string candidate)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(candidate))
            return (0, 0);

        var textTokens = Tokenize(text);
        var candidateTokens = Tokenize(candidate);

        if (candidateTokens.Count == 0 || textTokens.Count == 0)
            return (0, 0);

        var hits = 0;

        foreach (var candidateToken in candidateTokens)
        {
            foreach (var textToken in textTokens)
            {
                if (textToken == candidateToken)
                {
                    hits++;
                    break;
                }

                if (candidateToken.Length >= 4 && textToken.Length >= 4)
                {
                    if (textToken.Contains(candidateToken) || candidateToken.Contains(textToken))
                    {
                        hits++;
                        break;
                    }
                }
            }
        }

        return (candidateTokens.Count > 0 ? (double)hits / candidateTokens.Count : 0, hits);
    }

    public static double MatchRatio(string text, string candidate) => MatchScore(text, candidate).ratio;

    /// <summary>
    /// Uppercases invariantly, splits on the listed punctuation and spaces, drops empty pieces, and
    /// keeps only tokens accepted by the cached IsWordKey predicate.
    /// </summary>
    private static List<string> Tokenize(string text) =>
        [
            .. text.ToUpperInvariant()
                .Split(
                    [' ', '-', '/', '_', '.', ',', '&', '@', '#'],
                    StringSplitOptions.RemoveEmptyEntries
                )
                .Where(LambdaCache.IsWordKey ?? (LambdaCache.IsWordKey = LambdaCache.Instance.TextLongerThanTwo)),
        ];
    #endregion

    #region ユーティリティ静的メソッド

    /// <summary>
    /// After codePattern matches are removed, each exact format is tried in order and the first
    /// success is rewritten in the canonical format. A plain parse with the current culture is the
    /// last attempt. If both fail, the cleaned text is returned unchanged.
    /// </summary>
    public static string NormalizeDate(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return StringTable.DecodedString35();

        text = codePattern.Replace(text.Trim(), StringTable.DecodedString35());

        foreach (var format in dateFormats)
        {
            if (
                DateTime.TryParseExact(
                    text,
                    format,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var exact
                )
            )
                return exact.ToString(StringTable.DecodedString167(), System.Globalization.CultureInfo.InvariantCulture);
        }

        if (DateTime.TryParse(text, out var parsed))
            return parsed.ToString(StringTable.DecodedString167(), System.Globalization.CultureInfo.InvariantCulture);

        return text;
    }

    /// <summary>
    /// Reverses the canonical form that NormalizeDate produces into a display format using the
    /// current culture. Text not in canonical form is returned as given.
    /// </summary>
    private static string FormatDisplayDate(string text)
    {
        if (
            DateTime.TryParseExact(
                text,
                StringTable.DecodedString167(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var date
            )
        )
            return date.ToString(StringTable.DecodedString55());
        return text;
    }

    private static double ParseAmount(string text) => ParseSignedAmount(text, out _);

    /// <summary>
    /// The sign comes only from a datePattern match: -1 when its first group starts with the
    /// negative marker, 1 for any other match, 0 without a match. The amount returned is not
    /// multiplied by the sign. Unparseable text yields 0.
    /// </summary>
    private static double ParseSignedAmount(string text, out int sign)
    {
        sign = 0;
        if (string.IsNullOrWhiteSpace(text))
            return 0;

        text = numberNoiseRegex
            .Replace(text.Replace(StringTable.DecodedString282(), StringTable.DecodedString35()).Replace('\u00A0', ' '), StringTable.DecodedString35());

        var marker = datePattern.Match(text);
        if (marker.Success)
        {
            sign = marker.Groups[1].Value.StartsWith(StringTable.CachedString620(), StringComparison.OrdinalIgnoreCase)
                ? -1
                : 1;
            text = text.Remove(marker.Index, marker.Length);
        }

        return double.TryParse(
            text.Trim(),
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture,
            out var amount
        )
            ? amount
            : 0;
    }

    /// <summary>
    /// Null is treated as the fallback string. Negative prefixes are tested first, so text that
    /// would fit both lists returns -1. Text fitting neither list returns 0.
    /// </summary>
    private static int ClassifyDirection(string text)
    {
        var normalized = System
            .Text.RegularExpressions.Regex.Replace(
                (text ?? StringTable.DecodedString35()).ToUpperInvariant(),
                StringTable.CachedString621(),
                StringTable.DecodedString35()
            );

        if (normalized.StartsWith(StringTable.DecodedString350()) || normalized == StringTable.CachedString620() || normalized.StartsWith(StringTable.DecodedString347()) || normalized.StartsWith(StringTable.CachedString443()))
            return -1;
        if (normalized.StartsWith(StringTable.CachedString354()) || normalized == StringTable.CachedString622() || normalized.StartsWith(StringTable.DecodedString351()) || normalized.StartsWith(StringTable.CachedString449()))
            return 1;
        return 0;
    }

    /// <summary>
    /// The order of tests matters: double is caught before the general IFormattable case so it gets
    /// its own format string. DBNull maps to the same fallback as null.
    /// </summary>
    private static string ToInvariantString(object value) =>
        value is null or DBNull ? StringTable.DecodedString35()
        : value is string s ? s
        : value is DateTime dt ? dt.ToString(StringTable.DecodedString106(), System.Globalization.CultureInfo.InvariantCulture)
        : value is double d ? d.ToString(StringTable.CachedString623(), System.Globalization.CultureInfo.InvariantCulture)
        : value is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture)
        : value.ToString() ?? StringTable.DecodedString35();

    /// <summary>
    /// A missing property and a JSON null both give the fallback string.
    /// </summary>
    private static string GetStringProperty(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var property)
            ? property.GetString() ?? StringTable.DecodedString35()
            : StringTable.DecodedString35();
    }

    /// <summary>
    /// A missing property gives 0. A JSON number is read directly, while a string has the separator
    /// text removed and is parsed invariantly, with 0 on failure.
    /// </summary>
    private static double GetNumberProperty(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var property))
            return 0;
        if (property.ValueKind == JsonValueKind.Number)
            return property.GetDouble();
        return double.TryParse(
            property.GetString()?.Replace(StringTable.DecodedString282(), StringTable.DecodedString35()) ?? StringTable.DecodedString35(),
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture,
            out var number
        )
            ? number
            : 0;
    }

    #endregion
}
