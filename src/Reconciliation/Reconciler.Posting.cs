/*
 * Settles a company's pending ledger entries and posts the rest to the accounting server.
 * ProcessDocuments first takes out entries it can name without posting. These are entries posted
 * to their own bank ledger, entries with a mismatch description or an excluded author, and entries
 * whose e() text is found in the map from LoadCategoryMap. The remaining entries are posted in
 * batches of fifty, and each batch's reply counts and names go into a per-batch threshold.
 * ClassifyObservations then gives each sent entry a status, and ChooseTargetName picks its name.
 * BuildAmountSummary and GetFirstEntryValue check balances over the chains that GroupAndChain
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using WebHost;
using Reporting2;
using Messages = Resources.Messages;
namespace Reconciliation;

public static partial class Reconciler
{
    /// <summary>
    /// Builds a case-insensitive map from an item's value to its parent group's name, using two
    /// requests. The first finds group names by id and the root group; the second reads items with
    /// their parent ids. If anything fails, the error is logged and whatever map was built so far
    /// is returned, which may be partial or empty.
    /// </summary>
    private static Dictionary<string, string> LoadCategoryMap(string company)
    {
        // Both requests pass the same holder by ref, so whatever the first BuildMessage call
        // leaves in it is what the second call sees.
        NameHolder holder;
        holder.Text = company;
        Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            XmlDocument groupsDocument = WebHost.ColumnFormatter.b(PageFetcher.GetPage(BuildMessage(Messages.Ig(), Messages.IH(), ref holder)));
            string rootId = null;
            Dictionary<string, string> namesById = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (XmlElement element in WebHost.ColumnFormatter.A(groupsDocument, Messages.Ih()))
            {
                string id = element.GetAttribute(Messages.du());
                string name = WebHost.ColumnFormatter.A(element, Messages.II());
                // A blank name falls back to the id, so a name lookup never returns blank text. If
                // an id repeats, the later element wins.
                namesById[id] = string.IsNullOrWhiteSpace(name) ? id : name.Trim();
                // If several groups pass this test, the last one read becomes the root.
                if (WebHost.ColumnFormatter.A(element, Messages.Ii()).Equals(Messages.Ef(), StringComparison.OrdinalIgnoreCase))
                {
                    rootId = id;
                }
            }
            // Without a root group the second request is never sent.
            if (string.IsNullOrEmpty(rootId))
            {
                return map;
            }
            foreach (XmlElement element in WebHost.ColumnFormatter.A(WebHost.ColumnFormatter.b(PageFetcher.GetPage(BuildMessage(Messages.IJ(), Messages.Ij(), ref holder))), Messages.IK()))
            {
                string parentId = WebHost.ColumnFormatter.A(element, Messages.Ik());
                // Items with a blank parent or a parent equal to the root are left out. The
                // comparison is ordinal, so an id that differs from the root only in case is still
                // mapped.
                if (!string.IsNullOrWhiteSpace(parentId) && !string.Equals(parentId, rootId, StringComparison.Ordinal))
                {
                    // Keys compare case-insensitively, so a later duplicate overwrites an earlier
                    // one. An unknown parent id is stored trimmed as its own name.
                    map[WebHost.ColumnFormatter.A(element)] = namesById.TryGetValue(parentId, out string parentName) ? parentName : parentId.Trim();
                }
            }
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.IL(), ex);
        }
        return map;
    }

    /// <summary>
    /// Resolves what it can locally, then posts the rest in batches, and finally sets a status and
    /// a name on every entry it sent. Entries that were never sent get their earlier m() value
    /// back. Cancellation is checked only between batches. A cancelled import is rethrown; other
    /// failures are logged or added to outcome.f().
    /// </summary>
    public static BillOutcome ProcessDocuments(string accountCode, List<LedgerEntry> entries, IProgress<WebHost.TaskModels.ProgressReport> progress = null, CancellationToken cancellationToken = default)
    {
        BillOutcome created = new BillOutcome();
        created.SetStarted(DateTime.Now);
        created.SetLabel(Messages.Il());
        BillOutcome outcome = created;
        ScorePrefixMatch(accountCode, entries);
        // Only complete entries are posted. The ordinal sort on the date text fixes which batch and
        // position each entry gets, so batch numbers in the log follow that order.
        List<LedgerEntry> pending = entries.Where(LambdaCache.Instance.IsCompleteEntry)
                                           .OrderBy(LambdaCache.Instance.GetDateText, StringComparer.Ordinal)
                                           .ToList();
        int decimals = DecimalSettings.GetDecimals(accountCode);
        HashSet<string> excludedIds = null;
        if (pending.Any(LambdaCache.Instance.HasSplits))
        {
            try
            {
                excludedIds = new HashSet<string>(LedgerStore.LoadSecondaryNames(accountCode), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.IM(), ex);
            }
            if (excludedIds != null && excludedIds.Count == 0)
            {
                excludedIds = null;
            }
        }
        // ToList takes a snapshot, so pending can be changed inside the loop without breaking the
        // enumeration.
        foreach (LedgerEntry entry in pending.Where(LambdaCache.Instance.IsSelfOrRelated).ToList())
        {
            string note = entry.e() + Messages.Im();
            pending.Remove(entry);
            entry.g(Messages.IN());
            entry.H(note);
            LedgerStore.DeleteBillLinks(entry.A(), Messages.IN(), note);
            // Entries settled here go into the same counter that later receives the server's error
            // counts.
            outcome.Failed = outcome.Failed + 1;
            outcome.Problems().Add($"{entry.b()}{Messages.k()}{entry.C()}{Messages.By()}{note}");
        }
        foreach (LedgerEntry entry in pending.Where(t => t.l()).ToList())
        {
            // A mismatch description takes precedence. The excluded author name is used only when
            // DescribeMismatch returns null.
            string target = DescribeMismatch(entry, decimals);
            string knownName = ((excludedIds != null) ? entry.L().FirstOrDefault(author => excludedIds.Contains(author.Name))?.Name : null);
            if (target == null && knownName != null)
            {
                target = knownName + Messages.In();
            }
            if (target != null)
            {
                pending.Remove(entry);
                entry.g(Messages.IN());
                entry.H(target);
                LedgerStore.DeleteBillLinks(entry.A(), Messages.IN(), target);
                outcome.Failed = outcome.Failed + 1;
                outcome.Problems().Add($"{entry.b()}{Messages.k()}{entry.C()}{Messages.By()}{target}");
            }
        }
        // The category map costs two server requests, so it is loaded only when entries remain.
        if (pending.Count > 0)
        {
            Dictionary<string, string> lookup = LoadCategoryMap(accountCode);
            // The key is the trimmed e() text, and the map looks it up case-insensitively.
            foreach (LedgerEntry entry in pending.Where(t => !string.IsNullOrWhiteSpace(t.e()) && lookup.ContainsKey(t.e().Trim())).ToList())
            {
                string note = entry.e() + Messages.IO() + lookup[entry.e().Trim()] + Messages.Io();
                pending.Remove(entry);
                entry.g(Messages.IN());
                entry.H(note);
                LedgerStore.DeleteBillLinks(entry.A(), Messages.IN(), note);
                outcome.Failed = outcome.Failed + 1;
                outcome.Problems().Add($"{entry.b()}{Messages.k()}{entry.C()}{Messages.By()}{note}");
            }
        }
        // When everything was settled locally, no import runs and nothing is posted.
        if (pending.Count == 0)
        {
            return outcome;
        }
        // An import is needed only if some entry's A() differs from all four listed values.
        bool needsImport = pending.Any((LedgerEntry t) => !(t.A() == Messages.Ah() || t.A() == Messages.Ai() || t.A() == Messages.Aj() || t.A() == Messages.Ak()));
        try
        {
            // A false return only adds a notice, and posting goes ahead with the parties already
            // stored.
            if (needsImport && !PartyImporter.ImportIfStale(accountCode, TimeSpan.FromMinutes(15.0), progress, cancellationToken))
            {
                outcome.Problems().Add(Messages.IP());
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on to the caller, while any other import failure is logged
            // and noted.
            throw;
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.Ip(), ex);
            outcome.Problems().Add(Messages.IQ());
        }
        List<Reporting2.Transaction> transactions;
        try
        {
            // A null result or a failure gives an empty list, so BuildStatementLine always
            // receives a list.
            transactions = LedgerStore.LoadPendingBills(accountCode) ?? new List<Reporting2.Transaction>();
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.Iq(), ex);
            transactions = new List<Reporting2.Transaction>();
        }
        // This dictionary is shared by every BuildStatementLine call in every batch, so whatever
        // it holds carries from one batch to the next.
        Dictionary<string, double> balances = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        (DateTime, DateTime) range = RecordStore.GetDateRange(from t in pending
                                                              select t.B() ?? Messages.s());
        DateTime dateFrom = range.Item1;
        DateTime dateTo = range.Item2;
        // The keys are read before any posting, then handed to ImportRecords after the batches
        // finish.
        HashSet<string> knownKeys = RecordStore.LoadKeys(accountCode, dateFrom, dateTo);
        Dictionary<string, RecordCodec.NumberingSession> rateCache = new Dictionary<string, RecordCodec.NumberingSession>(StringComparer.OrdinalIgnoreCase);
        Dictionary<LedgerEntry, (string, string)> tagByItem = new Dictionary<LedgerEntry, (string, string)>();

        RecordCodec.NumberingSession GetRate(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            return new BillLookup { AccountCode = accountCode, RateCache = rateCache }.GetRate(key);
        }

        foreach (LedgerEntry entry in pending)
        {
            RecordCodec.NumberingSession session = GetRate(ResolveAccountPair(entry, accountCode).Item1);
            if (session == null)
            {
                continue;
            }
            if (DateTime.TryParseExact(entry.B() ?? Messages.s(), Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
            {
                tagByItem[entry] = (session.NextNumber(date), session.RegistrationName);
            }
        }
        int total = pending.Count;
        // Rounds up: with 120 entries, (120 + 49) / 50 = 3 batches. The early return above means
        // total is at least one.
        int batchCount = (total + 50 - 1) / 50;
        Reporting2.ImportLog log = new Reporting2.ImportLog(Messages.IR());
        Dictionary<LedgerEntry, int> countByItem = new Dictionary<LedgerEntry, int>();
        List<RecordStore.Threshold> thresholds = new List<RecordStore.Threshold>();
        List<List<string>> batchNames = new List<List<string>>();
        List<int> batchExceptions = new List<int>();
        // Keeps each entry's m() value from before its status is overwritten below, so entries
        // that are never sent can get it back.
        Dictionary<LedgerEntry, string> previousNames = pending.ToDictionary((LedgerEntry t) => t, (LedgerEntry t) => t.m());

        // The observation's index is the entry's batch number. It is called only for entries
        // present in countByItem.
        RecordStore.Observation BuildAllocation(LedgerEntry entry)
        {
            RecordStore.Observation observation = new RecordStore.Observation();
            observation.SetIndex(countByItem[entry]);
            return observation;
        }

        // Every pending entry carries the Ir status while posting runs.
        foreach (LedgerEntry entry in pending)
        {
            entry.g(Messages.Ir());
            LedgerStore.DeleteBillLinks(entry.A(), entry.K(), Messages.IS());
        }
        outcome.Total = batchCount;
        for (int batch = 0; batch < batchCount; batch++)
        {
            // The cancelled flag is set and later batches are skipped. Their entries never enter
            // countByItem, so they are restored at the end.
            if (cancellationToken.IsCancellationRequested)
            {
                outcome.IsPartial = true;
                break;
            }
            int first = batch * 50;
            // For example, with 120 entries the third batch has first = 100 and last = min(149,
            // 119) = 119, and the progress detail shows 101 to 120.
            int last = Math.Min(first + 50 - 1, total - 1);
            if (progress != null)
            {
                progress.Report(new WebHost.TaskModels.ProgressReport
                {
                    Current = batch + 1,
                    Total = batchCount,
                    Message = $"{Messages.Is()}{batch + 1}{Messages.Fs()}{batchCount}{Messages.Go()}",
                    Detail = $"{Messages.IT()}{first + 1}{Messages.It()}{last + 1}{Messages.Fs()}{total}"
                });
            }
            StringBuilder request = new StringBuilder();
            List<LedgerEntry> batchEntries = new List<LedgerEntry>();
            // An entry whose line is blank is not sent and gets no batch number, so it is restored
            // at the end like a cancelled entry.
            for (int index = first; index <= last; index++)
            {
                // An entry with no tag keeps the default tuple, so both tag parts are null.
                tagByItem.TryGetValue(pending[index], out (string, string) tag);
                string line = BuildStatementLine(pending[index], transactions, balances, tag.Item1, tag.Item2);
                if (!string.IsNullOrWhiteSpace(line))
                {
                    request.AppendLine(line);
                    batchEntries.Add(pending[index]);
                }
            }
            string requestXml = WebHost.ColumnFormatter.B(accountCode, request.ToString());
            // One threshold, name list and exception slot is added per batch, even when the batch
            // is empty. Their shared index therefore equals the batch number stored in
            // countByItem.
            RecordStore.Threshold newThreshold = new RecordStore.Threshold();
            newThreshold.SetCount(batchEntries.Count);
            RecordStore.Threshold threshold = newThreshold;
            thresholds.Add(threshold);
            batchNames.Add(new List<string>());
            batchExceptions.Add(0);
            foreach (LedgerEntry entry in batchEntries)
            {
                countByItem[entry] = thresholds.Count - 1;
            }
            // Counts only the entries actually posted, not the whole batch range.
            outcome.Created = outcome.Created + batchEntries.Count;
            try
            {
                string response = PageFetcher.GetPage(requestXml);
                (int, int, int, int) counts = WebHost.ColumnFormatter.e(response);
                int createdCount = counts.Item1;
                int alteredCount = counts.Item2;
                int errorCount = counts.Item3;
                int exceptionCount = counts.Item4;
                threshold.SetHasLimit(RecordStore.IsPlaceKnown(response));
                // The threshold's limit is created plus altered from the reply.
                // ClassifyObservations measures the batch's entries against it.
                threshold.SetLimit(createdCount + alteredCount);
                outcome.Added = outcome.Added + createdCount;
                outcome.Updated = outcome.Updated + alteredCount;
                outcome.Failed = outcome.Failed + errorCount;
                outcome.Rejected = outcome.Rejected + exceptionCount;
                batchExceptions[batchExceptions.Count - 1] = exceptionCount;
                batchNames[batchNames.Count - 1].AddRange(ExtractLinkedNames(response));
                // Names are merged into outcome.G() case-insensitively, keeping the first spelling
                // seen.
                foreach (string name in batchNames[batchNames.Count - 1])
                {
                    if (!outcome.FailedNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        outcome.FailedNames.Add(name);
                    }
                }
                log.A(batch, first + 1, last + 1, createdCount, alteredCount, errorCount, exceptionCount, null, response, requestXml);
            }
            catch (Exception ex)
            {
                // On failure the whole batch counts as errors, and the limit stays unset.
                // AllowExtra is set only when the fetcher ran out of retries.
                threshold.SetAllowExtra(ex is PageFetcher.RetryExhaustedException);
                outcome.Failed = outcome.Failed + batchEntries.Count;
                outcome.Problems().Add($"{Messages.IU()}{batch + 1}{Messages.By()}{ex.Message}");
                log.A(batch, first + 1, last + 1, ex.Message, null, requestXml);
            }
            // Records batches finished, whether they succeeded or failed.
            outcome.Processed = batch + 1;
        }
        log.D();
        log.A(accountCode, Messages.Il());
        DateTime now = DateTime.Now;
        // This timestamp tags the import, and LoadReportRows later reads back rows by it.
        string importedAt = now.ToString(Messages.Iu(), CultureInfo.InvariantCulture);
        // A value of -1 marks a failed import, and ClassifyObservations then receives null instead
        // of report rows.
        int imported = -1;
        try
        {
            imported = RecordStore.ImportRecords(accountCode, knownKeys, dateFrom, dateTo, Messages.Il(), importedAt, null);
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.IV(), ex);
        }
        try
        {
            // Sent entries and observations are built in the same order, so observations[index]
            // belongs to sent[index].
            List<LedgerEntry> sent = pending.Where(countByItem.ContainsKey).ToList();
            List<RecordStore.Observation> observations = sent.Select(BuildAllocation).ToList();
            RecordStore.ClassifyObservations(observations, thresholds, (imported >= 0) ? RecordStore.LoadReportRows(accountCode, importedAt) : null);
            for (int index = 0; index < sent.Count; index++)
            {
                RecordStore.MatchStatus status = observations[index].GetStatus();
                LedgerEntry entry = sent[index];
                entry.g(RecordStore.StatusLabel(status));
                string name;
                switch (status)
                {
                    case RecordStore.MatchStatus.Processed:
                        // Uses the names and exception count from the entry's own batch.
                        name = ChooseTargetName(entry, batchNames[countByItem[entry]], batchExceptions[countByItem[entry]]);
                        break;
                    case RecordStore.MatchStatus.Pushed:
                        name = Messages.s();
                        break;
                    default:
                        name = Messages.Iv();
                        break;
                }
                entry.H(name);
                LedgerStore.DeleteBillLinks(entry.A(), entry.K(), name);
            }
            outcome.Skipped = observations.Count((RecordStore.Observation t) => t.GetStatus() == RecordStore.MatchStatus.Processed);
        }
        catch (Exception ex)
        {
            // If classification fails, every sent entry goes back to Ir with the Iv name.
            PageFetcher.LogError(Messages.IW(), ex);
            foreach (LedgerEntry entry in pending.Where(countByItem.ContainsKey))
            {
                entry.g(Messages.Ir());
                LedgerStore.DeleteBillLinks(entry.A(), entry.K(), Messages.Iv());
            }
        }
        // Entries never sent get their earlier m() value back, or Bw if it was blank, and their
        // links are stored with Messages.s().
        foreach (LedgerEntry entry in pending.Where((LedgerEntry t) => !countByItem.ContainsKey(t)))
        {
            string previous = previousNames[entry];
            entry.g((!string.IsNullOrWhiteSpace(previous)) ? previous : Messages.Bw());
            LedgerStore.DeleteBillLinks(entry.A(), entry.K(), Messages.s());
        }
        // Clears the stored fetched time for the account whenever any record was created or
        // altered.
        if (outcome.Added > 0 || outcome.Updated > 0)
        {
            PartyImporter.ClearFetchedAt(accountCode);
        }
        return outcome;
    }

    /// <summary>
    /// Returns e() first, then the A() of each L() item when l() holds, otherwise F(). Blank values
    /// are dropped and the rest are trimmed.
    /// </summary>
    private static IEnumerable<string> BuildNameCandidates(LedgerEntry entry)
    {
        IEnumerable<string> first = new string[1] { entry.e() };
        IEnumerable<string> second = (entry.l() ? from t in entry.L()
                                                  select t.Name : new string[1]
        {
            entry.F()
        });
        return from keyword in first.Concat(second)
               where !string.IsNullOrWhiteSpace(keyword)
               select keyword.Trim();
    }

    /// <summary>
    /// Takes capture group 1 of each match, passes it through ColumnFormatter.c, replaces fK
    /// matches with t and trims the result. It keeps non-blank texts in order of appearance,
    /// without case-insensitive duplicates. A null response gives an empty list.
    /// </summary>
    public static List<string> ExtractLinkedNames(string response)
    {
        List<string> list = new List<string>();
        foreach (Match item in Regex.Matches(response ?? Messages.s(), Messages.Iw(), RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            string text = Regex.Replace(WebHost.ColumnFormatter.c(item.Groups[1].Value) ?? Messages.s(), Messages.fK(), Messages.t()).Trim();
            if (text.Length > 0 && !list.Contains<string>(text, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(text);
            }
        }
        return list;
    }

    /// <summary>
    /// Tries rules in order. With no names, it returns Ix if there were no exceptions, otherwise IY
    /// plus the suffix. Next it takes the first name, in list order, that overlaps any candidate in
    /// either direction, ignoring case. For example, "Acme Ltd" overlaps the candidate "acme".
    /// After that, a lone name without an apostrophe is accepted. Otherwise it returns IZ plus the
    /// first name, with no suffix.
    /// </summary>
    public static string ChooseTargetName(LedgerEntry entry, IList<string> names, int exceptionCount)
    {
        string suffix = ((exceptionCount > 0) ? Messages.IX() : Messages.s());
        if (names == null || names.Count == 0)
        {
            if (exceptionCount <= 0)
            {
                return Messages.Ix();
            }
            return Messages.IY() + suffix;
        }
        List<string> patterns = BuildNameCandidates(entry).ToList();
        string match = names.FirstOrDefault((string t) => patterns.Any((string k) => t.Contains(k, StringComparison.OrdinalIgnoreCase) || k.Contains(t, StringComparison.OrdinalIgnoreCase)));
        if (match != null)
        {
            return Messages.Iy() + match + suffix;
        }
        if (names.Count == 1 && !names[0].Contains('\''))
        {
            return Messages.Iy() + names[0] + suffix;
        }
        return Messages.IZ() + names[0];
    }

    /// <summary>
    /// Finds a CanonicalMap value for free text. Prefixed text is looked up by the code before its
    /// first dash. Other text is matched first by prefix and then by substring, and the first entry
    /// in the map's enumeration order wins. Blank text or no match gives null.
    /// </summary>
    public static string FindCategory(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        string key = value.ToUpperInvariant().Trim();
        // The character at index 3 is the separator and is trimmed from the front of the rest. In
        // "X-Y" only "X" is looked up, while a dash at position 0 keeps the whole text.
        if (key.StartsWith(Messages.Iz()) || key.StartsWith(Messages.iA()))
        {
            if (key.Length < 4)
            {
                return null;
            }
            char separator = key[3];
            string text = value.Trim().Substring(4).TrimStart(separator);
            int dash = text.IndexOf('-');
            string code = ((dash > 0) ? text.Substring(0, dash) : text).Trim();
            if (CanonicalMap.TryGetValue(code, out var mapped))
            {
                return mapped;
            }
            return null;
        }
        foreach (var (prefix, prefixValue) in CanonicalMap)
        {
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return prefixValue;
            }
        }
        foreach (var (part, partValue) in CanonicalMap)
        {
            // Unlike the prefix test, this check is ordinal against the uppercased key, so only
            // map keys written in uppercase can match.
            if (key.Contains(part))
            {
                return partValue;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first setting, in argument order, whose value is not blank, trimmed. If none
    /// qualifies, it returns Messages.s().
    /// </summary>
    private static string FirstSettingValue(params string[] keys)
    {
        foreach (string key in keys)
        {
            string text = SqliteStore.GetValue(key);
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text.Trim();
            }
        }
        return Messages.s();
    }

    /// <summary>
    /// Compares the negated amount with the d() of the last chained dated entry, rounding to cents
    /// and treating anything under half a cent as equal. For example, amount -100 gives expected
    /// 100. A balance of 130 with pending entries netting 30 gives 100 - (130 - 30) = 0, so the gap
    /// of 30 is reported as explained by the flagged entries. Returns null when there are no dated
    /// entries or all of them have a zero balance.
    /// </summary>
    public static string BuildAmountSummary(IEnumerable<LedgerEntry> entries, string prefix, double amount)
    {
        List<LedgerEntry> list = GroupAndChain(entries.Where(LambdaCache.Instance.HasDate)).ToList();
        if (list.Count == 0 || list.All(LambdaCache.Instance.HasZeroBalance2))
        {
            return null;
        }
        LedgerEntry lastEntry = list[list.Count - 1];
        double balance = lastEntry.d();
        double expected = -amount;
        List<LedgerEntry> flagged = list.Where(LambdaCache.Instance.IsOtherKind).ToList();
        double flaggedSum = Math.Round(flagged.Sum(LambdaCache.Instance.GetNetAmount), 2);
        string head = $"{prefix}{Messages.ia()}{lastEntry.b()}{Messages.By()}{FormatSignedAmount(expected)}{Messages.iB()}{FormatSignedAmount(balance)}{Messages.Bz()}";
        double difference = Math.Round(expected - balance, 2);
        if (Math.Abs(difference) < 0.005)
        {
            return head + Messages.ib();
        }
        if (flagged.Count > 0 && Math.Abs(Math.Round(expected - (balance - flaggedSum), 2)) < 0.005)
        {
            return head + $"{Messages.iC()}{flagged.Count}{Messages.ic()}{FormatSignedAmount(Math.Abs(difference))}{Messages.Bz()}";
        }
        // Reports an unexplained gap. The flagged count and sum are added only when the flagged
        // sum is at least half a cent.
        return head + Messages.iD() + FormatSignedAmount(Math.Abs(difference)) + Messages.id() + ((flagged.Count > 0 && Math.Abs(flaggedSum) >= 0.005) ? $"{Messages.iE()}{flagged.Count}{Messages.ie()}{FormatSignedAmount(Math.Abs(flaggedSum))}{Messages.iF()}" : Messages.s()) + Messages.@if();
    }

    /// <summary>
    /// Uses the first chained dated entry, which must have a B() date in the BU format. It returns
    /// d() − D() + c(), rounded to cents, with that date; for example, 500 − 200 + 50 gives 350.
    /// Returns null when there are no dated entries, all of them have a zero balance, or the date
    /// does not parse.
    /// </summary>
    public static (double unknownSum, DateTime opAsOf)? GetFirstEntryValue(IEnumerable<LedgerEntry> entries)
    {
        List<LedgerEntry> list = GroupAndChain(entries.Where(LambdaCache.Instance.HasDate2)).ToList();
        if (list.Count == 0 || list.All(LambdaCache.Instance.HasZeroBalance3))
        {
            return null;
        }
        LedgerEntry firstEntry = list[0];
        if (!DateTime.TryParseExact(firstEntry.B(), Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
        {
            return null;
        }
        return (Math.Round(firstEntry.d() - firstEntry.D() + firstEntry.c(), 2), result);
    }
}
