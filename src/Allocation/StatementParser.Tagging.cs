/*
 * Tags each usage report in place with a description, department or label, together with a numeric
 * Balance score. It first builds lookup tables from the optional accounts, sections and mappings.
 * It then walks the records in order, and each record stops at the first step that gives it a
 * result. The steps are prefixed-key company names, heading sections split into amounts,
 * first-word mappings, multi-token mappings, address matches, filter and amount matches, and
 * finally a rotating pick from the candidate list. The helpers below cover tokenising, key
 * derivation, tie-breaking between mappings and the final pass that sets Region from a stored
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using App.Accounting;
using App.Strings;
using Ledger;

namespace Allocation
{
    public static partial class StatementParser
    {
        /// <summary>
        /// Changes the records in place and returns nothing. The optional lists each enable one
        /// matching step, and when none of them can contribute the method returns before touching
        /// any record.
        /// </summary>
        public static void AssignTags(List<UsageReport> records, List<string> existingTags, string sourceName, bool overwrite, IProgress<(int, int)> progress = null, CancellationToken cancellationToken = default, List<string> candidates = null, List<ExportOptions> mappings = null, List<string> excluded = null, List<UsageSection> sections = null, List<ReportFilter> filters = null, List<AccountRecord> accounts = null, CategoryGroup group = null)
        {
            var hasCandidates = candidates != null && candidates.Count > 0;
            var hasFilters = filters != null && filters.Count > 0;

            // Pre-build lookups by rounded amount
            var primaryByAmount = new Dictionary<long, List<AccountRecord>>();
            var secondaryByAmount = new Dictionary<long, List<AccountRecord>>();
            // Both amount lookups stay empty unless filters and accounts are both given. That
            // leaves _hasSoleTrans false and disables every amount-based match below.
            if (hasFilters && accounts != null)
            {
                var filterKeys = new HashSet<string>(filters.Select(LambdaCache.Instance.PartyKeyOf), StringComparer.OrdinalIgnoreCase);
                foreach (var account in accounts)
                {
                    // Only positive amounts from parties named in the filters are indexed. Notes
                    // must equal one of two constants, case-insensitively, to choose a bucket, and
                    // any other Notes value drops the account.
                    if (account.Amount <= 0) continue;
                    if (!filterKeys.Contains(account.PartyName ?? StringTable.DecodedString35())) continue;
                    var bucket = string.Equals(account.Notes, StringTable.DecodedString350(), StringComparison.OrdinalIgnoreCase) ? primaryByAmount
                           : string.Equals(account.Notes, StringTable.CachedString354(), StringComparison.OrdinalIgnoreCase) ? secondaryByAmount
                           : null;
                    if (bucket == null) continue;
                    // The key is the amount in hundredths, so 250.5 becomes 25050 and two accounts
                    // of 19.99 share key 1999 in the same list.
                    var amountKey = (long)Math.Round(account.Amount * 100);
                    if (!bucket.TryGetValue(amountKey, out var list)) { list = new List<AccountRecord>(); bucket[amountKey] = list; }
                    list.Add(account);
                }
            }

            var _hasSoleTrans = primaryByAmount.Count > 0 || secondaryByAmount.Count > 0;

            // Pre-compute key frequency so that unique matches can be detected
            var _amtFreq = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Uses the same skip rule as the main loop, so only records that can be tagged are
            // counted. A key seen once here later marks an amount match as unique.
            if (_hasSoleTrans)
            {
            foreach (var txn in records)
            {
                if (txn.IsPosted || txn.Token == StringTable.CachedString497() || txn.Token == StringTable.DecodedString224()) continue;
                var depBucket = MatchByCode(txn, primaryByAmount, secondaryByAmount);
                if (depBucket == null) continue;
                var key = depBucket.Value.Item1 + StringTable.CachedString498() + depBucket.Value.Item2;
                _amtFreq[key] = _amtFreq.TryGetValue(key, out var c) ? c + 1 : 1;
            }
            }

            var _cardSources = new List<ValueTuple<UsageSection, string[]>>();
            if (sections != null)
            {
                foreach (var sc in sections)
                {
                    // A heading qualifies with two or more words, or with one word of at least
                    // four characters. For example, "Car Wash" and "Fuel" are kept but "Gas" is
                    // not.
                    var toks = (sc.Heading ?? StringTable.DecodedString35()).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (toks.Length >= 2 || (toks.Length == 1 && toks[0].Length >= 4))
                        _cardSources.Add((sc, toks));
                }
            }

            // Decimal places come only from the first record's Code. An empty list passes null to
            // GetDecimals.
            var firstCode = records.FirstOrDefault()?.Code;
            var decimals = AmountRounding.GetDecimals(firstCode);

            var _consis = new List<ValueTuple<ExportOptions, string[]>>();
            var _consisPri = new List<ValueTuple<ExportOptions, string[]>>();
            var _consisMultiWord = new List<string[]>();
            var _consisByFirst = new Dictionary<string, List<ExportOptions>>(StringComparer.Ordinal);
            var _consisByFirstPri = new Dictionary<string, List<ExportOptions>>(StringComparer.Ordinal);
            var _consisCompanyByKey = new Dictionary<string, string>(StringComparer.Ordinal);
            // Each mapping goes to exactly one table. Those with the CachedString499 prefix go to
            // the company-by-key map, those with the CachedString500 prefix go to the first-word
            // groups, and the rest are tokenised into the full-token lists or the target-less
            // guard list.
            if (mappings != null)
            {
                foreach (var m in mappings)
                {
                    if ((m.FilePath ?? StringTable.DecodedString35()).StartsWith(StringTable.CachedString499(), StringComparison.Ordinal))
                    {
                        if (m.IncludeHeader && !string.IsNullOrWhiteSpace(m.FileName))
                        {
                            var _key = m.FilePath!;
                            // The first mapping stored for a key wins, and later duplicates are
                            // ignored.
                            if (!_consisCompanyByKey.ContainsKey(_key)) _consisCompanyByKey[_key] = m.FileName!;
                        }
                        continue;
                    }
                    if ((m.FilePath ?? StringTable.DecodedString35()).StartsWith(StringTable.CachedString500(), StringComparison.Ordinal))
                    {
                        if (!string.IsNullOrWhiteSpace(m.FileName))
                        {
                            var _bm = m.IncludeEmpty
                                ? _consisByFirstPri
                                : _consisByFirst;
                            // The group key is the path after the prefix, compared ordinally. The
                            // lookups use ExtractKeys output, which is lower-cased, so only
                            // lower-case remainders can ever match.
                            var _k = m.FilePath![StringTable.CachedString500().Length..];
                            if (!_bm.TryGetValue(_k, out var _l))
                            {
                                _bm[_k] = _l = new List<ExportOptions>();
                            }
                            _l.Add(m);
                        }
                        continue;
                    }
                    var toks = (m.FilePath ?? StringTable.DecodedString35()).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Same length rule as the section headings: at least two words, or one word of
                    // four or more characters.
                    if (toks.Length < 2 && (toks.Length != 1 || toks[0].Length < 4)) continue;
                    if (!string.IsNullOrWhiteSpace(m.FileName))
                    {
                        // IncludeEmpty sends a mapping to the priority list, which is tried only
                        // late in the order with the lower score of 0.55.
                        if (m.IncludeEmpty) _consisPri.Add((m, toks));
                        else _consis.Add((m, toks));
                    }
                    else
                        _consisMultiWord.Add(toks);
                }
            }
            var _consisAny = _consis.Count > 0;
            var _hasFirstWordMapping = _consisByFirst.Count > 0 || _consisByFirstPri.Count > 0;

            // When nothing can match, the records are left untouched and the final Region pass is
            // skipped as well.
            if (!hasCandidates && !_consisAny && _consisPri.Count == 0 && !_hasFirstWordMapping && !hasFilters && _cardSources.Count == 0 && group == null && _consisCompanyByKey.Count == 0) return;

            // Per-title queues so that candidate rotation continues across records.
            var srcQueues = new Dictionary<string, Queue<string>>(StringComparer.Ordinal);

            // A null exclusion list counts as empty. Candidates found in it form withTxns, the
            // rest form withExpenses, and duplicates in the candidate list are kept.
            var excludedSet = new HashSet<string>(excluded ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var withTxns = hasCandidates ? candidates.Where(s => excludedSet.Contains(s)).ToList() : new List<string>();
            var withExpenses = hasCandidates ? candidates.Where(s => !excludedSet.Contains(s)).ToList() : new List<string>();
            var lookupIndex = BuildLookupIndex(hasCandidates ? candidates : null, filters);
            // The label list is built only when a group is given, because MatchAddress is the only
            // place that uses it.
            var knownLabels = group == null ? null : (filters ?? new List<ReportFilter>())
                .SelectMany<ReportFilter, string>(LambdaCache.Instance.PartyNamesOf)
                .Concat(candidates ?? new List<string>())
                .Where(LambdaCache.Instance.LabelNotBlank)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            for (int i = 0; i < records.Count; i++)
            {
                var filter = new CodeFilter();
                // Cancellation is checked before each record, so records already processed keep
                // their changes when the exception is thrown.
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report((i + 1, records.Count));
                filter.Source = records[i];
                var h = filter.Source;
                if (h.IsPosted || h.Token == StringTable.CachedString497() || h.Token == StringTable.DecodedString224())
                    continue;

                // Split results from an earlier run are cleared before re-tagging. Department is
                // cleared for every processed record, so a record that matches nothing ends
                // without one.
                if (h.HasMultipleLines)
                {
                    h.Lines = (List<UsageLine>)null;
                    h.Description = StringTable.DecodedString35();
                    h.Balance = 0;
                }
                h.Department = (string)null;

                filter.Codes = BuildTokenSet(h.Owner);
                var txnTokens = filter.Codes;
                var _hasConsisMW = _consisMultiWord.Count > 0;
                // If every token of a multi-word key without a target appears in the
                // record, the matching steps below are skipped for this record.
                var token2WordGuard = _hasConsisMW && txnTokens.Count > 0
                    && _consisMultiWord.Any(filter.AllCodesValid);

                string full = DeriveKey(h);

                // A record with a derived key gets an empty token set. This disables the section,
                // full-token and priority-token steps, leaving only the key lookup, first-word,
                // address and amount steps.
                HashSet<string> _gTokens = full != null ? new HashSet<string>() : txnTokens;

                // The whole matching chain sits inside this block. A guarded record skips straight
                // to the candidate rotation at the end.
                if (!token2WordGuard)
                {
                    if (full != null)
                    {
                        // PrefixKey produces the same prefixed form that the mapping loop stored.
                        // A mapping whose name equals the record's current Reference is not
                        // applied.
                        if (_consisCompanyByKey.TryGetValue(PrefixKey(full), out var _gbd) && !TitlesEqual(_gbd, h.Reference))
                        {
                            h.Description = _gbd; h.Balance = 0.95; h.Label = (string)null;
                            continue;
                        }
                    }

                if (_cardSources.Count > 0 && _gTokens.Count > 0)
                {
                    UsageSection st = null;
                    var cm = 0;
                    // A section is eligible only if its Subheading equals the record's Region,
                    // filter.MatchesElement accepts none of its entries, and every heading token
                    // is in the record's tokens. More tokens wins, and on a tie the earlier
                    // section is kept.
                    foreach (var tuple in _cardSources)
                    {
                        var _st = tuple.Item1;
                        var toks = tuple.Item2;
                        if (!string.Equals(_st.Subheading, h.Region, StringComparison.OrdinalIgnoreCase)) continue;
                        var entries = _st.Entries;
                        if (entries != null && entries.Any(filter.MatchesElement))
                            continue;
                        if (toks.All(_gTokens.Contains) && (st == null || toks.Length > cm))
                        {
                            st = _st;
                            cm = toks.Length;
                        }
                    }
                    // The amount split is Tax when positive, otherwise Total. A null result lets
                    // the record fall through to the next step.
                    var cn = st == null ? null : AllocateAmounts(st.Entries, h.Tax > 0 ? h.Tax : h.Total, decimals);
                    if (cn != null)
                    {
                        h.Lines = cn;
                        h.Description = FormatIndexList(cn).First();
                        h.Balance = 0.95;
                        h.Label = (string)null;
                        continue;
                    }
                }

                // Key pairs are extracted only when first-word groups exist. A null list makes
                // FindNamedEntry return null straight away.
                var _infoScans = _hasFirstWordMapping ? ExtractKeys(h.Owner) : null;

                // First-word keyed lookup
                {
                    var co = FindNamedEntry(_infoScans, _consisByFirst, h.Reference);
                    if (co != null)
                    {
                        h.Description = co.FileName;
                        h.Balance = 0.95;
                        h.Label = (string)null;
                        continue;
                    }
                }

                // Picks the mapping whose tokens all appear in the record, ranked with
                // IsBetterCandidate, and skips any whose name equals the current Reference.
                if (_consisAny && _gTokens.Count > 0)
                {
                    ExportOptions bestMapping = null;
                    var bestSrc = 0;
                    foreach (var tuple in _consis)
                    {
                        var m = tuple.Item1;
                        var toks = tuple.Item2;
                        if (TitlesEqual(m.FileName, h.Reference)) continue;
                        var all = true;
                        foreach (var tok in toks)
                            if (!_gTokens.Contains(tok)) { all = false; break; }
                        if (!all) continue;
                        if (bestMapping == null || IsBetterCandidate(m, toks.Length, bestMapping, bestSrc))
                        { bestMapping = m; bestSrc = toks.Length; }
                    }
                    if (bestMapping != null)
                    {
                        h.Description = bestMapping.FileName;
                        h.Balance = 0.95;
                        h.Label = (string)null;
                        continue;
                    }
                }

                // A non-null first item sets the department and the second item becomes the label.
                // Otherwise only the label is set.
                var chMatch = MatchAddress(h, group, knownLabels);
                if (chMatch != null)
                {
                    if (chMatch.Value.Item1 != null) { ApplyTagWithAlbum(h, chMatch.Value.Item1, chMatch.Value.Item2); continue; }
                    ApplyFallbackTag(h, chMatch.Value.Item2);
                    continue;
                }

                // Without filters this is a tuple of nulls and zeros, so all three filter branches
                // below are skipped.
                ValueTuple<string, int, string, int, List<string>> _gr = hasFilters ? MatchCandidates(h, filters) : (null, 0, null, 0, null);

                double amtKey = h.Tax > 0 ? h.Tax : h.Total;

                var _soleDep = !_hasSoleTrans ? null : MatchByCode(h, primaryByAmount, secondaryByAmount);

                string _soleDepCfNotes = !_soleDep.HasValue ? null : StringTable.CachedString501() + _soleDep.Value.Item2 + StringTable.CachedString384() + _soleDep.Value.Item1;
                string _soleDepCo = null;
                string _soleDepBnc = null;
                string _fallbackIssue = null;
                bool _soleDepCfIsCanonical = false;
                // Three exclusive cases. If a filter name matched, it is used and the note records
                // whether it agrees with the amount match. If only the alternative matched, the
                // amount match is adopted when it appears in Item5, otherwise Item3 becomes a
                // label-only fallback. If no filter matched, a large non-round amount match counts
                // only when its key was seen exactly once.
                if (_gr.Item1 != null)
                {
                    _soleDepCo = _gr.Item1;
                    if (_soleDep != null)
                        _soleDepBnc = string.Equals(_soleDep.Value.Item1, _gr.Item1, StringComparison.OrdinalIgnoreCase)
                            ? StringTable.CachedString503() + _soleDepCfNotes
                            : StringTable.CachedString502() + _soleDepCfNotes;
                }
                else if (_gr.Item3 != null)
                {
                    if (_soleDep != null && _gr.Item5 != null && _gr.Item5.Contains(_soleDep.Value.Item1, StringComparer.OrdinalIgnoreCase))
                    { _soleDepCo = _soleDep.Value.Item1; _soleDepBnc = StringTable.CachedString504() + _soleDepCfNotes; }
                    else
                        _fallbackIssue = _gr.Item3;
                }
                else if (_soleDep != null && IsLargeNonRoundNumber(amtKey) && _amtFreq.TryGetValue(_soleDep.Value.Item1 + StringTable.CachedString498() + _soleDep.Value.Item2, out var _f) && _f == 1)
                {
                    _soleDepCo = _soleDep.Value.Item1;
                    _soleDepBnc = StringTable.CachedString505() + _soleDepCfNotes;
                    _soleDepCfIsCanonical = true;
                }

                // The word count belongs to whichever filter result was present. It is compared
                // with the candidate match's count below.
                var _grWordCount = _gr.Item1 != null ? _gr.Item2
                                 : _gr.Item3 != null ? _gr.Item4
                                 : 0;

                string _expC = null;
                var _expT = 0;
                if (hasCandidates)
                {
                    var t = FindBestMatch(h.Owner, candidates);
                    _expC = t.Item1;
                    _expT = t.Item2;
                }

                string _soleExpC = null;
                string _soleExpBnc = null;
                // The index is consulted only when neither filter result nor the candidate search
                // produced a name.
                if (_gr.Item1 == null && _gr.Item3 == null && _expC == null && lookupIndex.count > 0)
                {
                    var ct = MatchFromIndex(h, lookupIndex);
                    if (ct != null)
                    {
                        _soleExpC = ct.Value.Item1;
                        _soleExpBnc = StringTable.CachedString506() + ct.Value.Item2;
                        if (_soleDep != null)
                            _soleExpBnc += string.Equals(_soleDep.Value.Item1, _soleExpC, StringComparison.OrdinalIgnoreCase)
                                ? StringTable.CachedString508() + _soleDepCfNotes
                                : StringTable.CachedString507() + _soleDepCfNotes;
                    }
                }

                // Above 100000 every outcome ends this record. A candidate name becomes a
                // department with a fixed label rather than a description, the amount match is
                // accepted even when it was chosen only for uniqueness, and the later fallbacks
                // and rotation are never reached. A record with no match keeps any existing
                // description, and otherwise gets only a label.
                if (amtKey > 100000)
                {
                    if (_soleDepCo != null && !_soleDepCfIsCanonical && _grWordCount > _expT) { ApplyTagWithAlbum(h, _soleDepCo, _soleDepBnc); continue; }
                    if (_fallbackIssue != null && _grWordCount > _expT) { ApplyFallbackTag(h, _fallbackIssue); continue; }
                    if (_expC != null) { ApplyTagWithAlbum(h, _expC, StringTable.CachedString509()); continue; }
                    if (_soleExpC != null) { ApplyTagWithAlbum(h, _soleExpC, _soleExpBnc); continue; }
                    if (_soleDepCo != null) { ApplyTagWithAlbum(h, _soleDepCo, _soleDepBnc); continue; }
                    if (_fallbackIssue != null) { ApplyFallbackTag(h, _fallbackIssue); continue; }
                    if (!string.IsNullOrWhiteSpace(h.Description)) continue;
                    h.Label = StringTable.CachedString510();
                    continue;
                }

                // A filter-based result beats the candidate name only with more matched words. For
                // example, a filter count of 3 against a candidate count of 2 applies the filter
                // result, while 2 against 2 lets the candidate win.
                if (_soleDepCo != null && !_soleDepCfIsCanonical && _grWordCount > _expT) { ApplyTagWithAlbum(h, _soleDepCo, _soleDepBnc); continue; }
                if (_fallbackIssue != null && _grWordCount > _expT) { ApplyFallbackTag(h, _fallbackIssue); continue; }
                // A candidate name found in the owner text scores 0.7, between the keyed matches
                // at 0.95 and the priority fallbacks at 0.55.
                if (_expC != null) { h.Description = _expC; h.Balance = 0.7; h.Label = (string)null; continue; }
                if (_soleExpC != null) { ApplyTagWithAlbum(h, _soleExpC, _soleExpBnc); continue; }
                if (_soleDepCo != null && _soleDepCfIsCanonical) { ApplyTagWithAlbum(h, _soleDepCo, _soleDepBnc); continue; }

                // Priority first-word keys as a lower-confidence fallback
                {
                    var cr = FindNamedEntry(_infoScans, _consisByFirstPri, h.Reference);
                    if (cr != null) { h.Description = cr.FileName; h.Balance = 0.55; h.Label = (string)null; continue; }
                }

                if (_consisPri.Count > 0 && _gTokens.Count > 0)
                {
                    ExportOptions bestMapping2 = null;
                    var bestSrc2 = 0;
                    foreach (var tuple in _consisPri)
                    {
                        var m = tuple.Item1;
                        var toks = tuple.Item2;
                        if (TitlesEqual(m.FileName, h.Reference)) continue;
                        var all = true;
                        foreach (var tok in toks)
                            if (!_gTokens.Contains(tok)) { all = false; break; }
                        if (!all) continue;
                        if (bestMapping2 == null || IsBetterCandidate(m, toks.Length, bestMapping2, bestSrc2))
                        { bestMapping2 = m; bestSrc2 = toks.Length; }
                    }
                    if (bestMapping2 != null)
                    {
                        h.Description = bestMapping2.FileName;
                        h.Balance = 0.55;
                        h.Label = (string)null;
                        continue;
                    }
                }
                }  // end token2WordGuard

                // Reached by guarded records and by records no earlier step tagged. Each Title has
                // its own queue, so repeated titles cycle through every candidate before any
                // repeats, and the queue is rebuilt in a new random order once it empties.
                if (hasCandidates)
                {
                    var cl = h.Title ?? StringTable.DecodedString35();
                    if (!srcQueues.TryGetValue(cl, out var cm) || cm.Count == 0)
                    {
                        // Shuffled excluded candidates come first, then shuffled others, so each
                        // round hands out the excluded ones before the rest.
                        var combined = new List<string>(FormatIndexList(withTxns));
                        combined.AddRange(FormatIndexList(withExpenses));
                        cm = new Queue<string>(combined);
                        srcQueues[cl] = cm;
                    }
                    // Dequeue cannot fail here, because a rebuilt queue holds candidates.Count
                    // items and hasCandidates requires at least one.
                    h.Description = cm.Dequeue();
                    h.Balance = 0.5;
                    h.Label = (string)null;
                }
            }

            // Runs after every record is tagged, because it reads the final descriptions.
            ApplyCanonicalNames(records);
        }

        /// <summary>
        /// Looks up each scan key in <paramref name="firstWordGroups"/> and returns the best
        /// mapping for the first key that yields one, skipping mappings whose name equals
        /// <paramref name="currentDest"/>.
        /// </summary>
        private static ExportOptions FindNamedEntry(
            List<string> scans,
            Dictionary<string, List<ExportOptions>> firstWordGroups,
            string currentDest)
        {
            // Returns null when the record has no keys or no groups are configured.
            if (scans == null || scans.Count == 0 || firstWordGroups.Count == 0) return null;

            ExportOptions bestMapping = null;

            foreach (var scan in scans)
            {
                if (!firstWordGroups.TryGetValue(scan, out var mappings)) continue;

                foreach (var mapping in mappings)
                {
                    if (TitlesEqual(mapping.FileName, currentDest)) continue;
                    // Both sides pass 1 as the word count, so ties are settled by the flag, the
                    // name order and then Precision.
                    if (bestMapping == null || IsBetterCandidate(mapping, 1, bestMapping, 1))
                        bestMapping = mapping;
                }

                // Keys are tried in extraction order, and later keys are ignored once an earlier
                // key yields any mapping.
                if (bestMapping != null)
                {
                    break;
                }
            }

            return bestMapping;
        }

        /// <summary>Clears description and balance, then sets the department and label.</summary>
        private static void ApplyTagWithAlbum(UsageReport t, string value, string bankNotes = null)
        {
            t.Description = StringTable.DecodedString35();
            t.Balance = 0;
            t.Department = value;
            // When bankNotes is omitted the label becomes null, clearing any label from an earlier
            // step.
            t.Label = bankNotes;
        }

        /// <summary>Clears description, balance and department, then sets only the label.</summary>
        private static void ApplyFallbackTag(UsageReport t, string issueNote)
        {
            t.Description = StringTable.DecodedString35();
            t.Balance = 0;
            t.Department = (string)null;
            t.Label = issueNote;
        }

        /// <summary>Returns true when both values are non-empty and match case-insensitively after trimming.</summary>
        public static bool TitlesEqual(string first, string second)
        {
            var _ta = (first ?? StringTable.DecodedString35()).Trim();
            var _tb = (second ?? StringTable.DecodedString35()).Trim();
            // Whitespace-only values never count as equal. For example, " Abc " matches "abc".
            return _ta.Length > 0 && _tb.Length > 0 && string.Equals(_ta, _tb, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets the stored default name on every record whose description contains a code
        /// of the configured source.
        /// </summary>
        private static void ApplyCanonicalNames(List<UsageReport> txns)
        {
            if (txns == null || txns.Count == 0) return;

            var src = LocalDatabase.ReadValue(StringTable.DecodedString16()) ?? StringTable.DecodedString35();
            // A zero-length stored source leaves every Region unchanged.
            if (src.Length == 0) return;

            string name = null;
            foreach (var t in txns)
            {
                if (string.IsNullOrWhiteSpace(t.Description)) continue;
                if (!CodeExtractor.ContainsCode(src, t.Description)) continue;
                // The default name is looked up at most once, and only if some description
                // contains a code from the source.
                if (name == null) name = VoucherLookup.DefaultContraName(src);
                t.Region = name;
            }
        }

        /// <summary>
        /// Returns true when <paramref name="candidate"/> should replace <paramref name="current"/>:
        /// more matching words wins, then the flagged mapping, then the ordinal name
        /// comparison, then the higher precision value.
        /// </summary>
        private static bool IsBetterCandidate(
            ExportOptions candidate, int candWords,
            ExportOptions current,   int curWords)
        {
            // For example, 3 matched words beat 2 whatever the other fields hold. Only equal
            // counts move on to the later tests.
            if (candWords != curWords) return candWords > curWords;
            if (candidate.IncludeHeader != current.IncludeHeader) return candidate.IncludeHeader;
            // A null Encoding is replaced by the same constant on both sides before the ordinal
            // comparison, so the larger name wins.
            var byName = string.CompareOrdinal(candidate.Encoding ?? StringTable.DecodedString35(), current.Encoding ?? StringTable.DecodedString35());
            if (byName != 0) return byName > 0;
            return candidate.Precision > current.Precision;
        }

        /// <summary>Fisher-Yates shuffle of a copy of the list.</summary>
        private static List<string> FormatIndexList(List<string> list)
        {
            var result = new List<string>(list);
            for (var i = result.Count - 1; i > 0; i--)
            {
                // j is drawn from 0 to i inclusive, so an element may stay in place. Lists of zero
                // or one item come back as unchanged copies.
                var j = random.Next(i + 1);
                (result[i], result[j]) = (result[j], result[i]);
            }
            return result;
        }

        /// <summary>
        /// Drops tokens shorter than two characters and those in the abbreviations set.
        /// </summary>
        public static string NormalizeTitle(string description) => string.Join(StringTable.DecodedString37(), EnumerateTokens(description).Where(s => s.Length >= 2 && !abbreviations.Contains(s)));

        public static HashSet<string> BuildTokenSet(string description)
        {
            // Uses an ordinal comparer, so membership is case-sensitive and the mapping tokens
            // must match in case.
            var set = new HashSet<string>(EnumerateTokenPieces(description), StringComparer.Ordinal);
            foreach (var tok in NormalizeTitle(description).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                set.Add(tok);
            return set;
        }

        /// <summary>
        /// Extracts up to two distinct, lower-cased key pairs from the description.
        /// The leading part needs at least three letters or digits and the trailing part
        /// at least two characters.
        /// </summary>
        public static List<string> ExtractKeys(string description)
        {
            var results = new List<string>();
            if (string.IsNullOrWhiteSpace(description)) return results;
            foreach (Match m in tokenPattern.Matches(description))
            {
                var alphaTok = m.Groups[1].Value;
                var vendorTok = m.Groups[2].Value;
                // For example, a leading group "ab1" with a trailing group "xy" gives a pair,
                // while a leading group "a-b" has only two letters or digits and is skipped.
                if (alphaTok.Count(char.IsLetterOrDigit) < 3) continue;
                if (vendorTok.Length < 2) continue;
                var pair = (alphaTok + StringTable.CachedString511() + vendorTok).ToLowerInvariant();
                if (!results.Contains(pair)) results.Add(pair);
                if (results.Count == 2) break;
            }
            return results;
        }

        /// <summary>
        /// Returns true if any flagged mapping has all of its keyword tokens present in the
        /// token set of <paramref name="description"/>.
        /// </summary>
        public static bool HasCompatibleEntry(string description, IEnumerable<ExportOptions> contentBlockMappings)
        {
            if (contentBlockMappings == null) return false;
            HashSet<string> txnTokens = null;
            foreach (var m in contentBlockMappings)
            {
                if (!m.IncludeTotals) continue;
                var kws = (m.FilePath ?? StringTable.DecodedString35()).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (kws.Length == 0) continue;
                // The token set is built only when the first flagged mapping with keywords is
                // reached, and then reused for the rest.
                txnTokens ??= BuildTokenSet(description);
                if (kws.All(txnTokens.Contains)) return true;
            }
            return false;
        }

        private static List<string> FilterTokens(string description)
        {
            return EnumerateTokens(description).Where(LambdaCache.Instance.WordNotExcluded).ToList();
        }

        /// <summary>
        /// True when a key pattern occurs in the tokens of either the account or the category text.
        /// </summary>
        public static bool HasIdentifier(ReportFilter c) => c != null && (ApplyCanonicalNames(EnumerateTokens(c.Account).ToList()) != null || ApplyCanonicalNames(EnumerateTokens(c.Category).ToList()) != null);

        public static bool HasDerivedKey(UsageReport t) => DeriveKey(t) != null;

        public static string DeriveKey(UsageReport t)
        {
            // No key is derived without a record, a positive Tax and a non-blank Owner. Records
            // whose owner yields key pairs or contains the CachedString512 token get none either.
            if (t == null || t.Tax <= 0 || string.IsNullOrWhiteSpace(t.Owner))
                return null;

            if (ExtractKeys(t.Owner).Any())
                return null;

            var tokens = EnumerateTokens(t.Owner).ToList();
            if (tokens.Contains(StringTable.CachedString512(), StringComparer.Ordinal))
                return null;

            // Returns the stripped name of the first matching key pattern, or null when none
            // occurs.
            return ApplyCanonicalNames(tokens);
        }

        /// <summary>
        /// Upper-cases the text and replaces DecodedString37 before adding the same prefix that
        /// routes mappings into the company-by-key map.
        /// </summary>
        public static string PrefixKey(string abstractText) =>
            StringTable.CachedString499() + abstractText.ToUpperInvariant().Replace(StringTable.DecodedString37(), StringTable.DecodedString35());

        /// <summary>
        /// Returns the source name for a prefixed key, or the key without its prefix;
        /// null if the key is not prefixed.
        /// </summary>
        public static string StripKeyPrefix(string key)
        {
            if (key == null || !key.StartsWith(StringTable.CachedString499(), StringComparison.Ordinal)) return null;
            // Tries each pattern source through the same prefixing used by PrefixKey, ignoring
            // case. If none matches, it returns the text after the prefix.
            return keyPatterns.Select(t => t.Item1).FirstOrDefault(source =>
                string.Equals(StringTable.CachedString499() + source.ToUpperInvariant().Replace(StringTable.DecodedString37(), StringTable.DecodedString35()), key, StringComparison.OrdinalIgnoreCase))
                ?? key[StringTable.CachedString499().Length..];
        }

        /// <summary>
        /// Returns true when the key pattern found in the tokens equals the candidate.
        /// </summary>
        public static bool MatchesKey(string tokensStr, string candidate)
        {
            if (string.IsNullOrWhiteSpace(tokensStr)) return false;
            // Uses ordinal equality, so a null candidate returns true whenever no key pattern is
            // found in the text.
            return ApplyCanonicalNames(EnumerateTokens(tokensStr).ToList()) == candidate;
        }

        private static string ApplyCanonicalNames(List<string> txnWords)
        {
            foreach (var (stripped, words) in keyPatterns)
            {
                // Slides each pattern along the words ignoring case. For example, pattern
                // ["x","y"] matches words [a, X, y] at position 1. Patterns are tried in list
                // order, so an earlier pattern wins even if a later one occurs sooner in the text.
                for (int i = 0; i + words.Length <= txnWords.Count; i++)
                {
                    if (words.Select((w, offset) => string.Equals(txnWords[i + offset], w, StringComparison.OrdinalIgnoreCase)).All(b => b))
                        return stripped;
                }
            }
            return null;
        }

        public static ValueTuple<string?, int, string?, int> ResolveAlbumTag(UsageReport t, List<ReportFilter> statements)
        {
            var r = MatchCandidates(t, statements);
            // Returns the first four items of MatchCandidates and drops the list in Item5.
            return new ValueTuple<string?, int, string?, int>(r.Item1, r.Item2, r.Item3, r.Item4);
        }
    }
}
