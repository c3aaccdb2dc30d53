/*
 * Stores three per-company lists of ledger names in the local settings store and reads them back.
 * Each list lives under its own prefix joined to the company name, and a blank company resolves to
 * the stored current company. Lists are cleaned when saved and trimmed again when loaded.
 * AddCandidate works only in memory, so a caller persists its result by passing it back to
 * SaveCandidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using Ledger;

namespace Allocation;

/// <summary>
/// Per-company GST ledger candidate lists, kept in the local settings store.
/// </summary>
public static class GstCandidates
{
    private static string BuildKey(string prefix, string company) => prefix + StringTable.DecodedString168() + company;
    private static string CurrentCompany => (LocalDatabase.ReadValue(StringTable.DecodedString16()) ?? StringTable.DecodedString35()).Trim();

    public static void SaveCandidates(string? company, List<string>? first, List<string>? second, List<string>? third)
    {
        company = string.IsNullOrWhiteSpace(company) ? CurrentCompany : company.Trim();
        // All three lists are overwritten on each save, and a null list is saved as an empty one.
        SaveList(BuildKey(StringTable.GetString960(), company), first);
        SaveList(BuildKey(StringTable.GetString961(), company), second);
        SaveList(BuildKey(StringTable.GetString962(), company), third);
    }

    public static bool HasCandidates(string? company = null)
    {
        company = string.IsNullOrWhiteSpace(company) ? CurrentCompany : company.Trim();
        // Only the first list's key is checked, so this reflects whether candidates were ever
        // saved for the company, not whether any list holds names.
        return LocalDatabase.ReadValue(BuildKey(StringTable.GetString960(), company)) != null;
    }

    public static List<string> LoadFirstCandidates(string? company = null) => LoadList(StringTable.GetString960(), company);

    public static List<string> LoadSecondCandidates(string? company = null) => LoadList(StringTable.GetString961(), company);

    public static List<string> LoadThirdCandidates(string? company = null) => LoadList(StringTable.GetString962(), company);

    private static void SaveList(string key, List<string>? names)
    {
        // Blank names are dropped and the rest trimmed, and case-insensitive duplicates keep their
        // first occurrence. For example, " A", "a" and "" become just "A".
        var cleaned = (names ?? new List<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        LocalDatabase.SaveValue(key, string.Join(StringTable.CachedString489(), cleaned));
    }

    private static List<string> LoadList(string prefix, string? company)
    {
        company = string.IsNullOrWhiteSpace(company) ? CurrentCompany : company.Trim();
        // Loading splits on newline characters, trims each piece and drops empty ones. It does not
        // remove duplicates.
        return (LocalDatabase.ReadValue(BuildKey(prefix, company)) ?? StringTable.DecodedString35())
            .Split('\n')
            .Select(name => name.Trim())
            .Where(name => name.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Returns <paramref name="names"/> with <paramref name="name"/> inserted at the
    /// front if it isn't already present (case-insensitive). Existing entries are
    /// preserved verbatim.
    /// </summary>
    public static List<string> AddCandidate(List<string>? names, string? name)
    {
        // A copy is built so the caller's list is never modified, and a null list starts empty.
        var result = new List<string>(names ?? new List<string>());
        if (!string.IsNullOrWhiteSpace(name) &&
            !result.Any(existing => string.Equals(existing, name.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            result.Insert(0, name.Trim());
        }
        return result;
    }
}
