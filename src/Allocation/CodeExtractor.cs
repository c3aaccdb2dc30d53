/*
 * Pulls codes out of free text with three regexes, stores them per company in the local database,
 * and later uses the stored codes to tag transactions and fill in blank descriptions. ExtractCodes
 * is the core step: every other method that reads a transaction's Owner goes through it.
 * SaveMatchedCodes and StoreCodeLinks write codes, LoadStoredCodes reads them back, and
 * EnsureSchema runs before each of these. AssignMissingCodes finds nothing until codes have been
 * stored for the same company.
 */
using System.Data;
using System.Text.RegularExpressions;
using App.Accounting;
using App.Strings;
using Ledger;

namespace Allocation;

public static class CodeExtractor
{
    /// <summary>
    /// Acts as a gate in ExtractCodes: text with no match here returns an empty set before the
    /// other two patterns run.
    /// </summary>
    private static readonly Regex PanRx = new(StringTable.Xf(),
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex GstinAnyRx = new(StringTable.XG(),
        RegexOptions.Compiled);
    private static readonly Regex GstinAbbrevRx = new(StringTable.Xg(),
        RegexOptions.Compiled);

    /// <summary>
    /// Keeps group 1 of each GstinAnyRx match that is 12 to 30 characters long and holds at least 8
    /// digits, so a 15-character capture with 10 digits is kept and an 11-character one is dropped.
    /// GstinAbbrevRx is used only when nothing survives that check.
    /// </summary>
    public static HashSet<string> ExtractCodes(string? txt)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Uppercasing means the two case-sensitive patterns only ever see uppercase text, and
        // every returned code is uppercase.
        var s = (txt ?? StringTable.DecodedString35()).ToUpperInvariant();
        if (s.Length == 0 || !PanRx.IsMatch(s)) return set;

        foreach (Match m in GstinAnyRx.Matches(s))
        {
            var g = m.Groups[1].Value;
            if (g.Length >= 12 && g.Length <= 30
                && g.Count(char.IsDigit) >= 8)
                set.Add(g);
        }
        if (set.Count == 0)
        {
            var abbrevPans = new HashSet<string>();
            foreach (Match m in GstinAbbrevRx.Matches(s))
                abbrevPans.Add(m.Groups[1].Value);
            // Two different abbreviated captures count as ambiguous, so the fallback adds nothing
            // unless every match gives the same value.
            if (abbrevPans.Count == 1) set.Add(abbrevPans.First());
        }
        return set;
    }
    
    public static bool ContainsCode(string? txt, string pan)
    {
        // A blank pan never matches. Otherwise the trimmed value is compared, ignoring case,
        // against the codes extracted from txt.
        if (string.IsNullOrWhiteSpace(pan)) return false;
        return ExtractCodes(txt).Contains(pan.Trim());
    }

    public static HashSet<string> CollectKnownValues(string? txt)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Any exception from the ledger lookups is swallowed, so the caller gets whatever was
        // added before the failure, possibly an empty set.
        try
        {
            foreach (var p in LedgerQueries.GetRelatedGroupNames(txt))
                set.Add(p);
            foreach (var p in LedgerQueries.GetLedgersInGroups(txt, CashLedger.LedgerSources))
                set.Add(p);
        }
        catch { }
        return set;
    }

    public static void EnsureSchema()
    {
        using var con = LocalDatabase.OpenConnection();
        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = StringTable.XB();
            cmd.ExecuteNonQuery();
        }
        using (var ch = con.CreateCommand())
        {
            ch.CommandText = StringTable.Xb();
            // The seed command runs only when this scalar is zero, so it is skipped whenever the
            // count is nonzero.
            if (Convert.ToInt64(ch.ExecuteScalar()) == 0)
            {
                using var seed = con.CreateCommand();
                seed.CommandText = StringTable.XC();
                seed.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Writes one row per extracted code, holding company, code, description and reference. A
    /// transaction gets rows only when its trimmed Description is one of the names from
    /// CollectKnownValues. Commit runs only after every transaction has been processed.
    /// </summary>
    public static void SaveMatchedCodes(
        string? company, IEnumerable<UsageReport> txn)
    {
        EnsureSchema();
        using var con = LocalDatabase.OpenConnection();
        using var tx = con.BeginTransaction();
        // If the ledger lookups fail this set is empty, and no rows are written.
        var relevant = CollectKnownValues(company);
        foreach (var t in txn ?? Enumerable.Empty<UsageReport>())
        {
            if (string.IsNullOrWhiteSpace(t.Description)) continue;
            if (!relevant.Contains(t.Description.Trim())) continue;
            foreach (var pan in ExtractCodes(t.Owner))
            {
                using var cmd = con.CreateCommand();
                cmd.CommandText = StringTable.Xc();
                cmd.Parameters.AddWithValue(StringTable.DecodedString185(), company ?? StringTable.DecodedString35());
                cmd.Parameters.AddWithValue(StringTable.XD(), pan);
                cmd.Parameters.AddWithValue(StringTable.DecodedString232(), t.Description ?? StringTable.DecodedString35());
                cmd.Parameters.AddWithValue(StringTable.pk(), t.Reference ?? StringTable.DecodedString35());
                cmd.ExecuteNonQuery();
            }
        }
        tx.Commit();
    }

    public static HashSet<string> LoadStoredCodes(string? company)
    {
        EnsureSchema();
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var con = LocalDatabase.OpenConnection();
        using var cmd = con.CreateCommand();
        cmd.CommandText = StringTable.Xd();
        cmd.Parameters.AddWithValue(StringTable.DecodedString185(), company ?? StringTable.DecodedString35());
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) set.Add(rd.GetString(0));
        return set;
    }

    /// <summary>
    /// Works like SaveMatchedCodes but has no description filter and writes only the company and
    /// the code.
    /// </summary>
    public static void StoreCodeLinks(
        string? company, IEnumerable<UsageReport> txn)
    {
        EnsureSchema();
        using var con = LocalDatabase.OpenConnection();
        using var tx = con.BeginTransaction();
        foreach (var t in txn ?? Enumerable.Empty<UsageReport>())
        {
            foreach (var pan in ExtractCodes(t.Owner))
            {
                using var cmd = con.CreateCommand();
                cmd.CommandText = StringTable.XE();
                cmd.Parameters.AddWithValue(StringTable.DecodedString185(), company ?? StringTable.DecodedString35());
                cmd.Parameters.AddWithValue(StringTable.XD(), pan);
                cmd.ExecuteNonQuery();
            }
        }
        tx.Commit();
    }

    /// <summary>
    /// Returns how many transactions were newly tagged. For a tagged transaction with a blank
    /// Description, it picks the first of its codes whose stored ledger is nonempty and differs
    /// from Reference. Example: codes A and B, where A maps to the same text as Reference and B
    /// maps to another ledger: A is skipped and B's ledger becomes the Description.
    /// </summary>
    public static int AssignMissingCodes(
        string? company, List<UsageReport> txn)
    {
        if (txn == null || txn.Count == 0) return 0;
        var pans = LoadStoredCodes(company);
        if (pans.Count == 0) return 0;

        var ledgerByPan = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (var con = LocalDatabase.OpenConnection())
        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText =
                StringTable.Xe();
            cmd.Parameters.AddWithValue(StringTable.DecodedString185(), company ?? StringTable.DecodedString35());
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) ledgerByPan[rd.GetString(0)] = rd.GetString(1);
        }

        int n = 0;
        var unresolved = new List<UsageReport>();
        foreach (var t in txn)
        {
            if (t.Token == StringTable.CachedString497()
                || t.Token == StringTable.DecodedString224()) continue;
            var pansHere = ExtractCodes(t.Owner);
            if (pansHere.Count == 0) continue;
            if (!pansHere.Any(pans.Contains)) continue;

            t.Token = StringTable.DecodedString224();
            if (string.IsNullOrWhiteSpace(t.Description))
            {
                string? resolved = pansHere
                    .Select(p => ledgerByPan.TryGetValue(p, out var l) ? l : StringTable.DecodedString35())
                    .FirstOrDefault(l => l.Length > 0
                        && !string.Equals(l, t.Reference, StringComparison.OrdinalIgnoreCase));
                if (resolved != null) t.Description = resolved;
                else unresolved.Add(t);
            }
            n++;
        }
        // Runs even when the list is empty. Anything still blank after the bill matching gets the
        // XF value, so no tagged transaction keeps a blank Description.
        LedgerQueries.ApplyBillMatches(company, unresolved);
        foreach (var t in unresolved.Where(x => string.IsNullOrWhiteSpace(x.Description)))
            t.Description = StringTable.XF();
        return n;
    }
}
