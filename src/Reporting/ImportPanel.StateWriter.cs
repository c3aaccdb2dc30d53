/*
 * Streams the import panel's state to the web view as JSON, then applies ledger names the user
 * picks to groups of unassigned narrations. WriteState loads the bank file if needed and writes
 * settings and one object per entry. It also writes totals, opening and closing balances and a
 * status line, and while a collecting section is open, a ranked list of narration groups. It
 * stores that ranking in columnPairs, and HandleMarker later resolves the user's choices against
 * it by position. IsExportable and BuildSortKey decide group membership the same way in both
 * methods, so rows are grouped and then assigned consistently.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bridge;
using Reconciliation;
using WebHost;
using Messages = global::Resources.Messages;

namespace Reporting;

public sealed partial class ImportPanel : BridgeControl
{
    protected override void WriteState(Utf8JsonWriter writer)
    {
        // Any exception from the load is discarded, so a missing or unreadable bank file still
        // lets the rest of the state be written.
        try
        {
            LoadBankFileIfMissing();
        }
        catch
        {
        }
        writer.WriteString(Messages.x(), bankFilePath);
        writer.WriteStartArray(Messages.Bld());

        // The key list is written only when it holds more than one key and its first key equals
        // the trimmed bank path, ignoring case; otherwise an empty array is sent.
        if (orderedKeys != null && orderedKeys.Count > 1 && string.Equals(orderedKeys[0], bankFilePath.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            foreach (string mapping in orderedKeys) writer.WriteStringValue(mapping);
        }

        writer.WriteEndArray();
        // True only when entries are loaded, the trimmed path is non-blank and the file exists on
        // disk.
        writer.WriteBoolean(Messages.BlE(), entries.Count > 0 && bankFilePath.Trim().Length > 0 && File.Exists(bankFilePath.Trim()));
        writer.WriteBoolean(Messages.Ble(), IsPathValid());
        writer.WriteString(Messages.QD(), defaultPartyName);
        writer.WriteStartArray(Messages.BlF());

        foreach (string patron in tagFilters)
            writer.WriteStringValue(patron ?? Messages.s());

        writer.WriteEndArray();
        writer.WriteString(Messages.Blf(), ledgerCaption);
        writer.WriteBoolean(Messages.BlG(), bankLedgerMissing);
        writer.WriteString(Messages.RS(), SubtitleCache.BuildSummary(activeLedger ?? Messages.s()));

        writer.WriteStartObject(Messages.azM());
        writer.WriteBoolean(Messages.Blg(), false);
        writer.WriteBoolean(Messages.BlH(), false);
        writer.WriteBoolean(Messages.dJ(), false);
        writer.WriteBoolean(Messages.Blf(), false);
        writer.WriteEndObject();
        writer.WriteString(Messages.Blh(), lastSource);
        writer.WriteBoolean(Messages.BlI(), includeHidden);
        writer.WriteBoolean(Messages.Bli(), HasMatchingRules(SqliteStore.GetValue(Messages.J()) ?? Messages.s()));

        if (entries.Count == 0)
        {
            writer.WriteBoolean(Messages.BlJ(), !LedgerStore.LoadLedgerMasters(SqliteStore.GetValue(Messages.J()) ?? Messages.s())
                .Any(c => string.Equals(c.Caption, Messages.UG(), StringComparison.OrdinalIgnoreCase)));
        }

        writer.WriteNumber(Messages.Blj(), selectedRowIndex);
        writer.WriteBoolean(Messages.BlK(), autoSaveEnabled);

        // The notice is cleared after writing, so each notice reaches the view in exactly one
        // state write.
        if (pendingNotice != null)
        {
            writer.WriteString(Messages.Blk(), pendingNotice);
            pendingNotice = null;
        }

        var columns = GetFilteredColumns().ToList();
        // The signature combines the column count, the first and last column and the format count,
        // and the column array is only resent when it changes. For example, columns A, B, C with
        // two formats give 3, A, C and 2 joined by the separator.
        string currentSignature = columns.Count + Messages.dB() + (columns.Count > 0 ?
            columns[0] + Messages.dB() + columns[columns.Count - 1] : Messages.s()) + Messages.dB() + columnFormats.Count;

        if (currentSignature != lastSignature)
        {
            lastSignature = currentSignature;
            writer.WriteStartArray(Messages
                .qu());
            foreach (string column in columns)
            {
                writer.WriteStartArray();
                writer.WriteStringValue(column);
                writer.WriteStringValue(columnFormats.TryGetValue(column, out var key) ? key ?? Messages.s() : Messages.s());
                writer.WriteEndArray();
            }

            writer.WriteEndArray();
        }

        // Sort keys of the columns that already exist; a narration whose cleaned title reduces to
        // one of these is not offered as a new group.
        var seen = new HashSet<string>(availableColumns.Select(BuildSortKey), StringComparer.Ordinal);
        // Maps a group's sort key to per-title counts, row count, summed c and D amounts, and the
        // first narration seen, which is kept as the sample.
        var recognized =
            new Dictionary<string, (Dictionary<string, int> Reasons, int Count, double BalanceExpense,
                    double BalanceIncome, string Sample)>(
                StringComparer.Ordinal);

        int total = 0, matched = 0, needsReview = 0, missingVoucher = 0, localPayRef = 0, blank = 0,
            recognizedRows = 0;
        int skipped = 0;
        double totalExpense = 0, totalIncome = 0;
        writer.WriteStartArray(Messages.acW());

        // The counters below are filled in the same pass that writes each row, so the summary
        // always matches the rows sent.
        foreach (var item in entries)
        {
            string type = item.K() ?? Messages.s();
            // Split rows, where l() is true, take their label from GetTransactionLabel; other rows
            // use F().
            string recipient = item.l() ? GetTransactionLabel(item) : item.F() ?? Messages.s();
            bool missingVoucherEntry = NeedsAssignment(item);
            bool unknown = IsExcludedKey(type);
            bool identified = MatchesSearch(item);
            total++;
            if (identified) recognizedRows++;
            if (missingVoucherEntry) missingVoucher++;
            // The chain puts each row into at most one of matched, skipped or needsReview; rows
            // with another type and no recipient go into none of them.
            if (type == Messages.gu()) matched++;
            else if (type == Messages.dc()) skipped++;
            else if (!string.IsNullOrWhiteSpace(recipient)) needsReview++;
            // Blank counts rows with no recipient, leaving out rows that need a voucher, excluded
            // types and type Hu, so they are not counted twice.
            if (string.IsNullOrWhiteSpace(recipient) && !missingVoucherEntry && !unknown && type != Messages.Hu())
                blank++;
            // Set only for non-split, non-excluded rows that have a recipient and that
            // Reconciler.IsWeakMatch accepts; each such row also increments localPayRef.
            bool pdcInstrument = !item.l() && !unknown && !string.IsNullOrWhiteSpace(recipient) &&
                                 Reconciler.IsWeakMatch(item);
            if (pdcInstrument) localPayRef++;
            totalExpense += item.c();
            totalIncome += item.D();
            writer.WriteStartObject();
            writer.WriteString(Messages.Od(), GetDisplayText(item));
            writer.WriteString(Messages.aWX(), item.b() ?? Messages.s());
            writer.WriteString(Messages.aIp(), item.C() ?? Messages.s());
            // Zero amounts are sent as empty display text, while the raw numbers are always
            // written just below for calculations.
            writer.WriteString(Messages.UQ(),
                item.c() == 0 ? Messages.s() : item.c().ToString(Messages.bD()));
            writer.WriteString(Messages.Uq(),
                item.D() == 0 ? Messages.s() : item.D().ToString(Messages.bD()));
            writer.WriteNumber(Messages.BlL(), item.c());
            writer.WriteNumber(Messages.Bll(), item.D());
            writer.WriteString(Messages.BlM(), item.d() == 0 ? Messages.s() : item.d().ToString(Messages.bD()));
            writer.WriteString(Messages.Blm(), item.l() ? Messages.s() : recipient);
            writer.WriteString(Messages.Oc(), item.j() ?? Messages.s());
            writer.WriteString(Messages.BV(), item.E() ?? Messages.s());
            writer.WriteString(Messages.BlN(), type);
            writer.WriteBoolean(Messages.Bln(), identified);
            writer.WriteBoolean(Messages.BlO(), item.G() || item.g());
            writer.WriteBoolean(Messages.Blo(), pdcInstrument);

            if (HasFourthPrefix(item) && !string.IsNullOrWhiteSpace(recipient))
                writer.WriteString(Messages.BlP(), item.k());

            // Only rows that IsExportable accepts get a cleaned title, and ToCachedKey caches it
            // per narration.
            string? normalized = IsExportable(item) ? ToCachedKey(item.C()) : null;
            if (normalized != null && !seen.Contains(BuildSortKey(normalized)))
            {
                writer.WriteString(Messages.Blp(), normalized);
                string normKey = BuildSortKey(normalized);
                string? narration = item.C();
                // The first row with a new key seeds the entry with a zero count and its own
                // narration as the sample.
                if (!recognized.TryGetValue(normKey, out var entry))
                    entry = (new Dictionary<string, int>(StringComparer.Ordinal), 0, 0, 0, narration);
                entry.Reasons[normalized] = entry.Reasons.TryGetValue(normalized, out int rc) ? rc + 1 : 1;
                // The tuple is a value type, so the updated copy must be stored back. Two rows
                // with the same key and c of 10 and 5 leave Count 2 and BalanceExpense 15.
                recognized[normKey] = (entry.Reasons, entry.Count + 1, entry.BalanceExpense + item.c(),
                    entry.BalanceIncome + item.D(), entry.Sample);
            }

            // True when the type is not excluded and either amount is positive.
            writer.WriteBoolean(Messages.BlQ(),
                !unknown && (item.c() > 0 || item.D() > 0));
            // Split rows list each part with its name, formatted amount and flag.
            if (item.l())
            {
                writer.WriteStartArray(Messages.Blq());
                foreach (Author half in item.L())
                {
                    writer.WriteStartObject();
                    writer.WriteString(Messages.BBO(), half.Name ?? Messages.s());
                    writer.WriteString(Messages.aJn(), half.Amount.ToString(Messages.bD(), CultureInfo.InvariantCulture));
                    writer.WriteBoolean(Messages.BlR(), half.IsFixed);
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
            }

            // Rows that need a voucher get a nested object. Its kind is picked by the first test
            // in a fixed order: HasSecondPrefix, then HasFirstPrefix, then the prefixes of k(),
            // and finally HasFourthPrefix. Reordering the tests changes the result whenever more
            // than one of them matches.
            if (missingVoucherEntry)
            {
                writer.WriteStartObject(Messages.Blr());
                writer.WriteString(Messages.BBO(), item.H() ?? Messages.s());
                writer.WriteString(Messages.qa(),
                    HasSecondPrefix(item) ? Messages.qC() : HasFirstPrefix(
                        item) ? Messages.Bdq() : ((item.k() ?? Messages.s()).StartsWith(Messages.BlS(),
                        StringComparison.Ordinal)
                        ? Messages.Blw()
                        : (item.k() ?? Messages.s()).StartsWith(Messages.HD(), StringComparison.Ordinal)
                            ? Messages.gx()
                            : (item.k() ?? Messages.s()).StartsWith(Messages.HG(),
                                StringComparison.Ordinal)
                                ? Messages.HB()
                                : (item.k() ?? Messages.s()).StartsWith(Messages.TG(),
                                    StringComparison.Ordinal)
                                    ? Messages.Sz()
                                    : (item.k() ?? Messages.s()).StartsWith(
                                        Messages.Bls(), StringComparison.Ordinal)
                                        ? Messages.BlW()
                                        : (item.k() ?? Messages.s()).StartsWith(
                                            Messages.gZ(), StringComparison.Ordinal)
                                            ? Messages.gX()
                                            : (item.k() ?? Messages.s()).StartsWith(
                                                Messages.gy(), StringComparison.Ordinal)
                                                ? Messages.gx()
                                                : (item.k() ?? Messages.s()).StartsWith(
                                                    Messages.BlT(), StringComparison.Ordinal)
                                                    ? Messages.dK()
                                                    : (item.k() ?? Messages.s()).StartsWith(
                                                        Messages.Blt(), StringComparison.Ordinal)
                                                        ? Messages.Blv()
                                                        : (item.k() ?? Messages.s()).StartsWith(
                                                            Messages.BlU(), StringComparison.Ordinal)
                                                            ? Messages.Hk()
                                                            : (item.k() ?? Messages.s()).StartsWith(
                                                                Messages.Blu(), StringComparison.Ordinal)
                                                                ? Messages.BlV()
                                                                : HasFourthPrefix(item)
                                                                    ? Messages
                                                                        .BlP()
                                                                    : Messages.s()));
                writer.WriteBoolean(Messages.qp(), HasThirdPrefix(item));
                writer.WriteBoolean(Messages.BlX(), IsSignedColumn(item.H()));
                writer.WriteString(Messages.pj(), item.k() ?? Messages.s());
                writer.WriteEndObject();
            }
            else if (string.IsNullOrWhiteSpace(recipient) && !item.l() && !unknown &&
                     !string.IsNullOrWhiteSpace(item.k()))
                writer.WriteString(Messages.X(), item.k());
            else if (type == Messages.IN() || type == Messages.dc())
            {
                // Rows of type IN or dc carry k() only when it has text.
                if (!string.IsNullOrWhiteSpace(item.k()))
                    writer.WriteString(Messages.Blx(), item.k());
            }

            writer.WriteEndObject();
        }

        writer.WriteEndArray();

        writer.WriteStartObject(Messages.BBf());
        writer.WriteNumber(Messages.Vz(), total);
        writer.WriteNumber(Messages.azp(), needsReview);
        writer.WriteNumber(Messages.rS(), matched);
        writer.WriteNumber(Messages.rr(), skipped);
        writer.WriteNumber(Messages.BlY(), missingVoucher);
        writer.WriteNumber(Messages.Bly(), blank);
        writer.WriteNumber(Messages.Bli(), localPayRef);
        writer.WriteNumber(Messages.BlZ(), recognized.Count);

        // Balances come from the non-split entries after Reconciler.GroupAndChain, and nothing is
        // written when it returns no items.
        var summaryItems = Reconciler.GroupAndChain(entries.Where(i => !i.l())).ToList();
        if (summaryItems.Count > 0)
        {
            var firstHalf = summaryItems[0];
            if (summaryItems.Any(c => !c.l()))
            {
                // Works back from the first item's d() by removing its D and adding back its c.
                // For d 1000, D 200 and c 50 this gives 850, rounded to two places.
                double balanceStart = Math.Round(firstHalf.d() - firstHalf.D() + firstHalf.c(), 2);
                var last = summaryItems[^1];
                double balanceEnd = last.d();
                writer.WriteString(Messages.z(), balanceStart.ToString(Messages.bD(), 
                    CultureInfo.GetCultureInfo(Messages.fE())));
                writer.WriteString(Messages.Bdq(), balanceEnd.ToString(Messages.bD(), 
                    CultureInfo.GetCultureInfo(Messages.fE())));
                writer.WriteNumber(Messages.Blz(), balanceStart);
                writer.WriteNumber(Messages.BMA(), balanceEnd);
            }
        }
        
        // Both totals are always written, including zero, using the m format and the fE culture.
        writer.WriteString(Messages.UQ(), totalExpense.ToString(Messages.m(), 
            CultureInfo.GetCultureInfo(Messages.fE())));
        writer.WriteString(Messages.Uq(), totalIncome.ToString(Messages.m(), 
            CultureInfo.GetCultureInfo(Messages.fE())));

        writer.WriteEndObject();

        // When lastSource has text, the status reports recognized rows if any. Otherwise
        // TryParseAmount chooses between two messages, and a blank source falls back to
        // statusText, which HandleMarker sets.
        string parsedValue = lastSource.Trim();
        writer.WriteString(Messages.BMa(), parsedValue.Length > 0
            ? recognizedRows > 0
                ? recognizedRows + Messages.BMB() + parsedValue + Messages.BMb()
                : TryParseAmount(parsedValue, out _, out _)
                    ? Messages.BMc() + parsedValue + Messages.aeH()
                    : Messages.BMC() + parsedValue + Messages.aeH()
            : statusText);

        if (activeJob != null)
            WriteItem(writer);

        if (extraItems != null)
            WriteState2(writer);

        // columnPairs is rebuilt on every write while collecting, ordered by row count descending
        // and then by key. The index written per group is its position in this list, which
        // HandleMarker uses to find the group again.
        if (inCollectingSection)
        {
            columnPairs = recognized.OrderByDescending(entry => entry.Value.Count)
                .ThenBy(entry => entry.Key, StringComparer.Ordinal)
                .Select(entry => (entry.Key, entry.Value.Sample))
                .ToList();
            writer.WriteStartObject(Messages.BlZ());
            writer.WriteNumber(Messages.aIp(), sectionCount);
            writer.WriteStartArray(Messages.acW());
            for (int i = 0; i < columnPairs.Count; i++)
            {
                // The per-title counts are not needed for output and are discarded.
                var (_, Count, BalanceExpense, BalanceIncome, Sample) = recognized[columnPairs[i].Item1];
                writer.WriteStartObject();
                writer.WriteNumber(Messages.aoZ(), i);
                writer.WriteString(Messages.BMD(), columnPairs[i].Item2);
                writer.WriteNumber(Messages.Bp(), Count);
                writer.WriteString(Messages.UQ(),
                    BalanceExpense != 0 ? BalanceExpense.ToString(Messages.bD(), CultureInfo.GetCultureInfo(Messages.fE())) : Messages.s());
                writer.WriteString(Messages.Uq(),
                    BalanceIncome != 0 ? BalanceIncome.ToString(Messages.bD(), CultureInfo.GetCultureInfo(Messages.fE())) : Messages.s());
                writer.WriteString(Messages.BMd(), Sample ?? Messages.s());
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// A row can be grouped only if it is not split, G() is false, its type is not excluded or Hu,
    /// and it needs no voucher. It must also have no recipient or only a weak match, and no
    /// Reconciler lookup may find a key, category or eligible name.
    /// </summary>
    private static bool IsExportable(LedgerEntry entry)
    {
        return !entry.l() && !entry.G() && !IsExcludedKey(entry.K() ?? Messages.s()) &&
               entry.K() != Messages.Hu() &&
               !NeedsAssignment(entry) &&
               (string.IsNullOrWhiteSpace(entry.F()) || Reconciler.IsWeakMatch(entry)) &&
               Reconciler.DeriveKey(entry) == null && Reconciler.DetectCategory(entry) == null && !Reconciler.IsEligibleName(entry);
    }

    /// <summary>
    /// Null text is treated as Messages.s(), so it shares one cache slot, and ExtractCleanTitle
    /// runs once per distinct narration.
    /// </summary>
    private string ToCachedKey(string text)
    {
        text ??= Messages.s();
        if (!keyCache.TryGetValue(text, out string cached))
            keyCache[text] = cached = Reconciler.ExtractCleanTitle(text);
        return cached;
    }

    /// <summary>
    /// Uppercases the text, splits it on the Ht pattern, drops tokens of two characters or fewer
    /// and sorts the rest. Word order and short words therefore don't matter: "pay to acme" and
    /// "ACME PAY" both give ACME, separator, PAY.
    /// </summary>
    private static string BuildSortKey(string text)
    {
        return string.Join(Messages.t(),
            Regex.Split((text ?? Messages.s()).ToUpperInvariant(), Messages.Ht())
                .Where(i => i.Length > 2)
                .OrderBy(i => i, StringComparer.Ordinal));
    }

    /// <summary>
    /// A z marker opens a collecting section and increments sectionCount, and a Bdq marker closes
    /// it. Any other marker is handled only while collecting and only if it starts with BME.
    /// </summary>
    private void HandleMarker(string marker)
    {
        if (marker == Messages.z())
        {
            inCollectingSection = true;
            sectionCount++;
            return;
        }

        if (marker == Messages.Bdq())
        {
            inCollectingSection = false;
            return;
        }

        if (!inCollectingSection || !marker.StartsWith(Messages.BME(), StringComparison.Ordinal)) return;

        var parsedPatterns = new List<(int ItemIndex, string Narration)>();
        try
        {
            // Drops the first four characters and parses the rest as an array of objects with an
            // index and a narration. Any failure is logged and nothing is applied, and the
            // collecting section stays open.
            using var doc = JsonDocument.Parse(marker.Substring(4));
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                parsedPatterns.Add((element.GetProperty(Messages.aoZ()).GetInt32(),
                    element.GetProperty(Messages.eR()).GetString() ?? Messages.s()));
            }
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.BMe(), ex);
            return;
        }

        string company = SqliteStore.GetValue(Messages.J()) ?? Messages.s();
        var ledgers = LedgerStore.LoadLedgerMasters(company);
        // TryAdd keeps the first column for each sort key, so an existing spelling always wins
        // over later duplicates.
        var canonicalByKey = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string known in availableColumns) canonicalByKey.TryAdd(BuildSortKey(known), known);
        var updatedKeys = new HashSet<string>(StringComparer.Ordinal);
        int patternsApplied = 0;
        int updatedCount = 0;
        foreach (var pattern in parsedPatterns)
        {
            int itemIndex = pattern.ItemIndex;
            string userChoiceRaw = pattern.Narration;
            // Indices outside the current columnPairs are skipped, so a choice made against an
            // older ranking can't reach a wrong position beyond the list.
            if (itemIndex < 0 || itemIndex >= columnPairs.Count) continue;
            // Choices that are blank after cleanup, or equal to the default party name ignoring
            // case, are ignored.
            string userChoice = Regex.Replace(userChoiceRaw, Messages.fK(), Messages.t()).Trim();
            if (userChoice.Length == 0 || Reconciler.SameTextIgnoreCase(userChoice, defaultPartyName.Trim())) continue;
            // A choice with the same sort key as an existing column takes that column's exact
            // spelling; "pay acme" becomes "ACME PAY" if that column exists.
            if (canonicalByKey.TryGetValue(BuildSortKey(userChoice), out var known))
                userChoice = known;
            string patternKey = columnPairs[itemIndex].Item1;
            int countForThis = 0;
            // Every exportable entry whose cleaned title reduces to the group's key is assigned,
            // not just the sample row.
            foreach (var item in entries)
            {
                if (!IsExportable(item)) continue;
                string entry = ToCachedKey(item.C());
                if (entry == null || BuildSortKey(entry) != patternKey) continue;
                TryAssign(item, userChoice, company, ledgers, updatedKeys);
                countForThis++;
            }

            if (countForThis > 0)
            {
                patternsApplied++;
                updatedCount += countForThis;
            }
        }

        // Transactions are reloaded only when at least one entry was assigned.
        if (updatedCount > 0)
            LoadTransactions(company, entries);

        // After any parsed choice list the section closes, and statusText reports the number of
        // updated rows and groups, or the BMG message when none changed.
        inCollectingSection = false;
        statusText = updatedCount != 0
            ? updatedCount + Messages.BMF() + patternsApplied + Messages.BMf()
            : Messages.BMG();
    }
}
