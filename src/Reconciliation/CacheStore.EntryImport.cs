/*
 * Refreshes locally stored data for one entry key from a web service and reports how many rows
 * resulted. ResolveEntry looks up a pair of stored values for the key and builds a page request
 * from them. It parses each item with ParseEntries and rewrites the item rows in one SQLite
 * transaction before counting them. ImportEntries fetches a listing page and asks CollectKeyPairs
 * to pair stale stored names with names on the page, then rewrites the listing rows and applies
 * each pair inside one transaction. Both methods catch every exception, log it, and return zero
 * counts, the elapsed seconds and a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using WebHost;

namespace Reconciliation;

public static partial class CacheStore
{
    /// <summary>
    /// Returns zero counts with an explanatory detail at each early exit: no usable stored value,
    /// an empty page, an error marker, or no parsed items. Real counts come back only after the
    /// rewrite has committed.
    /// </summary>
    public static (int Recognized, int Total, double DuraSaniye, string Detay) ResolveEntry(string entryKey)
    {
        // A start time rather than a Stopwatch; every return passes it to SecondsSince, so
        // DuraSaniye is wall-clock seconds from here, failed paths included.
        var sw = DateTime.UtcNow;
        try
        {
            string sonShortId = Resources.Messages.s();
            string sonRaw = Resources.Messages.s();
            using (var conn = SqliteStore.OpenConnection())
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = Resources.Messages.aIH();
                cmd.Parameters.AddWithValue(Resources.Messages.cv(), entryKey);
                using var r = cmd.ExecuteReader();
                // If there is no row or column 0 is null, both values stay as they were. A null
                // column 1 falls back to the column 0 value.
                if (r.Read() && !r.IsDBNull(0))
                {
                    sonShortId = r.GetString(0);
                    sonRaw = r.IsDBNull(1) ? sonShortId : r.GetString(1);
                }
            }

            // The second lookup runs only when the first did not produce a value exactly eight
            // characters long, for example when no row was found. Its result overwrites both
            // values the same way.
            if (sonShortId.Length != 8)
            {
                using var conn = SqliteStore.OpenConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = Resources.Messages.aIh();
                cmd.Parameters.AddWithValue(Resources.Messages.cv(), entryKey);
                using var r = cmd.ExecuteReader();
                if (r.Read() && !r.IsDBNull(0))
                {
                    sonShortId = r.GetString(0);
                    sonRaw = r.IsDBNull(1) ? sonShortId : r.GetString(1);
                }
            }

            // Still not eight characters after both lookups means no request is made at all.
            if (sonShortId.Length != 8)
                return (0, 0, SecondsSince(sw), Resources.Messages.aII());

            var page = PageFetcher.GetPage(
                $"{Resources.Messages.aIi()}{ColumnFormatter.C(entryKey)}{Resources.Messages.aIJ()}{sonShortId}{Resources.Messages.aIj()}{sonRaw}{Resources.Messages.aIK()}");
            if (string.IsNullOrWhiteSpace(page))
                return (0, 0, SecondsSince(sw), Resources.Messages.aIk());

            // A page containing this marker, compared ignoring case, is treated as an error
            // response, and the text of the named tag is returned as the detail.
            if (page.IndexOf(Resources.Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0)
                return (0, 0, SecondsSince(sw), Resources.Messages.aIL() + ExtractTagContent(page, Resources.Messages.afy()));

            var products = ParseEntries(page);
            if (products.Count == 0)
                return (0, 0, SecondsSince(sw), Resources.Messages.aIl() + entryKey + Resources.Messages.aIM());

            using (var conn = SqliteStore.OpenConnection())
            {
                // All three statements share one transaction. If any of them throws, the
                // transaction is disposed without Commit and rolled back, so the item rows are not
                // left half-rewritten.
                using (var tx = conn.BeginTransaction())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = Resources.Messages.aIm();
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = Resources.Messages.aIN();
                        // Parameters are added once and only their values change per product, so
                        // one command serves the whole list. Duplicate SKUs in the list are each
                        // executed in turn.
                        var skuParam = cmd.Parameters.Add(Resources.Messages.afm(), SqliteType.Text);
                        var adetParam = cmd.Parameters.Add(Resources.Messages.afN(), SqliteType.Real);
                        var birimParam = cmd.Parameters.Add(Resources.Messages.cv(), SqliteType.Real);
                        foreach (var product in products)
                        {
                            skuParam.Value = product.Sku;
                            adetParam.Value = product.Adet;
                            // When no price was read, birim is stored as NULL instead of its
                            // default 0, so a missing value stays distinguishable from a real
                            // zero.
                            if (product.BirimVar)
                                birimParam.Value = product.Birim;
                            else
                                birimParam.Value = DBNull.Value;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = Resources.Messages.aIn();
                        cmd.Parameters.AddWithValue(Resources.Messages.cv(), entryKey);
                        cmd.ExecuteNonQuery();
                    }

                    tx.Commit();
                }

                // Counting runs after Commit, outside the transaction, on the same connection.
                // Null columns count as 0, and no row at all yields (0, 0).
                using var countCmd = conn.CreateCommand();
                countCmd.CommandText = Resources.Messages.aIO();
                countCmd.Parameters.AddWithValue(Resources.Messages.cv(), entryKey);
                using var reader = countCmd.ExecuteReader();
                int recognized = 0;
                int total = 0;
                if (reader.Read())
                {
                    recognized = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                    total = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                }
                return (recognized, total, SecondsSince(sw), Resources.Messages.s());
            }
        }
        catch (Exception err)
        {
            PageFetcher.LogError(Resources.Messages.aIo(), err);
            return (0, 0, SecondsSince(sw), err.Message);
        }
    }

    static double SecondsSince(DateTime db) => (DateTime.UtcNow - db).TotalSeconds;

    /// <summary>
    /// Returns one tuple per regex match, in page order. Singleline lets a match span line breaks,
    /// and IgnoreCase makes tag matching case-insensitive.
    /// </summary>
    internal static List<(string Sku, double Adet, double Birim, bool BirimVar)> ParseEntries(string db_text) {
        var products = new List<(string Sku, double Adet, double Birim, bool BirimVar)>();
        var sw = new Regex(Resources.Messages.aIP(),
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        foreach (Match m in sw.Matches(db_text))
        {
            var sku = DecodeEntities(m.Groups[Resources.Messages.aIp()].Value.Trim());
            // Matches whose trimmed, entity-decoded SKU is empty are dropped and produce no row.
            if (sku.Length == 0) continue;

            var raw = m.Groups[Resources.Messages.aIQ()].Value;
            double adet = 0;
            var em = ExtractTagContent(raw, Resources.Messages.aIq());
            // adet starts at 0, and NumberConverter.TryParseLoose is only called when the tag has text.
            if (em.Length > 0) NumberConverter.TryParseLoose(em, out adet);

            double birim = 0;
            var bp = ExtractTagContent(raw, Resources.Messages.aIR());
            // birimVar is true only when the tag has text and NumberConverter.TryParseLoose returns true. With
            // an empty tag, && skips the call and birim stays 0.
            bool birimVar = bp.Length > 0 && NumberConverter.TryParseLoose(bp, out birim);

            products.Add((sku, adet, birim, birimVar));
        }
        return products;
    }

    /// <summary>
    /// Recognized is the number of listing entries parsed from the page. Updated lists every
    /// applied rename pair with its affected row count.
    /// </summary>
    public static (int Recognized, int Total, double DuraSaniye, string Detay, List<(string Param, string Deger, int Affected)> Updated) ImportEntries(
        string entryKey)
    {
        var sw = DateTime.UtcNow;
        // Created before the try block so the catch block can return whatever pairs were already
        // recorded.
        var updated = new List<(string Param, string Deger, int Affected)>();

        try
        {
            var page = PageFetcher.GetPage(Resources.Messages.aIr() + ColumnFormatter.C(entryKey) + Resources.Messages.aIS());
            if (string.IsNullOrWhiteSpace(page))
                return (0, 0, SecondsSince(sw), Resources.Messages.aIs(), updated);

            if (page.IndexOf(Resources.Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0)
                return (0, 0, SecondsSince(sw), Resources.Messages.aIL() + ExtractTagContent(page, Resources.Messages.afy()), updated);

            List<PageEntry> entries = ParseEntries3(page);
            if (entries.Count == 0)
                return (0, 0, SecondsSince(sw), Resources.Messages.aIT() + entryKey + Resources.Messages.aIt(), updated);

            using (var conn = SqliteStore.OpenConnection())
            {
                using (var tx = conn.BeginTransaction())
                {
                    // Renames are collected first, inside the same transaction, so they are read
                    // from the stored rows before this import's statements touch them.
                    var renames = CollectKeyPairs(conn, tx, entryKey, entries);
                    var applied = new List<(string Param, string Deger, int Affected)>();

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = Resources.Messages.aIU();
                        cmd.Parameters.AddWithValue(Resources.Messages.cv(), entryKey);
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = Resources.Messages.aIu();
                        cmd.Parameters.AddWithValue(Resources.Messages.cv(), entryKey);
                        var nameParam = cmd.Parameters.Add(Resources.Messages.afm(), SqliteType.Text);
                        var aliasParam = cmd.Parameters.Add(Resources.Messages.aIV(), SqliteType.Text);
                        var startParam = cmd.Parameters.Add(Resources.Messages.aIv(), SqliteType.Integer);
                        var endParam = cmd.Parameters.Add(Resources.Messages.aIW(), SqliteType.Integer);
                        var checksumParam = cmd.Parameters.Add(Resources.Messages.aIw(), SqliteType.Text);
                        var dirtyParam = cmd.Parameters.Add(Resources.Messages.aIX(), SqliteType.Integer);
                        foreach (var entry in entries)
                        {
                            nameParam.Value = entry.PageName;
                            // A blank alias falls back to PageName, and a null Checksum is
                            // replaced by a resource value. IsDirty maps true to 1, false to 0 and
                            // an unknown value to NULL.
                            aliasParam.Value = string.IsNullOrWhiteSpace(entry.PageAlias) ? entry.PageName : entry.PageAlias;
                            startParam.Value = entry.StartOffset;
                            endParam.Value = entry.EndOffset;
                            checksumParam.Value = entry.Checksum ?? Resources.Messages.s();
                            dirtyParam.Value = entry.IsDirty.HasValue ? (entry.IsDirty.Value ? 1 : 0) : DBNull.Value;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = Resources.Messages.aIx();
                        cmd.Parameters.AddWithValue(Resources.Messages.cv(), entryKey);
                        var oldParam = cmd.Parameters.Add(Resources.Messages.aIY(), SqliteType.Text);
                        var newParam = cmd.Parameters.Add(Resources.Messages.aIy(), SqliteType.Text);
                        // Each pair's affected row count is recorded, including 0. MarkUpdated is
                        // called only when at least one row changed, and it runs after Commit.
                        foreach (var (oldName, newName) in renames)
                        {
                            oldParam.Value = oldName;
                            newParam.Value = newName;
                            int affected = cmd.ExecuteNonQuery();
                            applied.Add((oldName, newName, affected));
                        }
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = Resources.Messages.aIZ();
                        cmd.Parameters.AddWithValue(Resources.Messages.cv(), entryKey);
                        var oldParam = cmd.Parameters.Add(Resources.Messages.aIY(), SqliteType.Text);
                        var newParam = cmd.Parameters.Add(Resources.Messages.aIy(), SqliteType.Text);
                        // A second statement applies the same pairs in the same order; its
                        // affected counts are not recorded.
                        foreach (var (oldName, newName) in renames)
                        {
                            oldParam.Value = oldName;
                            newParam.Value = newName;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    tx.Commit();
                    updated.AddRange(applied);
                    if (applied.Any(a => a.Affected > 0))
                        MarkUpdated(entryKey);
                }

                // Total comes from CountStoredPages, called after Commit, while Recognized is
                // simply how many entries the page held.
                int total = CountStoredPages(entryKey);
                return (entries.Count, total, SecondsSince(sw), Resources.Messages.s(), updated);
            }
        }
        catch (Exception err)
        {
            PageFetcher.LogError(Resources.Messages.aIz(), err);
            return (0, 0, SecondsSince(sw), err.Message, updated);
        }
    }

    /// <summary>
    /// Builds (old, new) name pairs in three passes. First, stored rows with a positive id are
    /// matched by id. Next, remaining stored keys missing from the page are gathered. Finally, each
    /// of those is paired by name only when exactly one page entry fits. Names already on the page,
    /// compared ignoring case, are never paired.
    /// </summary>
    private static List<(string OldName, string NewName)> CollectKeyPairs(SqliteConnection conn, SqliteTransaction tx, string entryKey, List<PageEntry> entries)
    {
        var pairs = new List<(string OldName, string NewName)>();
        var currentNames = new HashSet<string>(
            entries.Select<PageEntry, string>(ExpressionCache.Instance.GetName),
            StringComparer.OrdinalIgnoreCase);

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = Resources.Messages.aiA();
            cmd.Parameters.AddWithValue(Resources.Messages.cv(), entryKey);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // A fresh matcher is created per row because MatchesId is passed as a delegate
                // that reads this instance's targetId. FirstOrDefault takes the first fitting
                // entry in page order.
                var idMatcher = new IdMatcher();
                string oldName = reader.GetString(0);
                idMatcher.targetId = reader.GetInt64(1);
                // Ids of 0 or below are skipped, as are old names still present on the page; for
                // example, a row with id 0 never yields a pair here.
                if (idMatcher.targetId > 0L && !currentNames.Contains(oldName))
                {
                    var match = entries.FirstOrDefault(idMatcher.MatchesId);
                    if (match != null)
                        pairs.Add((oldName, match.PageName));
                }
            }
        }

        var unmatched = new List<string>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = Resources.Messages.aia();
            cmd.Parameters.AddWithValue(Resources.Messages.cv(), entryKey);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var keyMatcher = new KeyMatcher();
                keyMatcher.expectedKey = reader.GetString(0);
                // Empty keys, keys still on the page, and keys for which MatchesKey finds an
                // existing pair are left out, so the name pass only sees leftovers.
                if (keyMatcher.expectedKey.Length > 0
                    && !currentNames.Contains(keyMatcher.expectedKey)
                    && !pairs.Any(keyMatcher.MatchesKey))
                {
                    unmatched.Add(keyMatcher.expectedKey);
                }
            }
        }

        foreach (var name in unmatched)
        {
            var nameMatcher = new NameMatcher();
            nameMatcher.expectedName = name;
            var candidates = entries.Where(nameMatcher.MatchesName).ToList();
            // Exactly one candidate is required. If two page entries both match, the name stays
            // unpaired rather than being assigned to either.
            if (candidates.Count == 1)
                pairs.Add((nameMatcher.expectedName, candidates[0].PageName));
        }

        // An empty list means no stored name needs renaming, and the rename loops in ImportEntries
        // then do nothing.
        return pairs;
    }
}
