/*
 * Chooses which cash ledger a company uses. Candidate names come from LedgerQueries for the groups
 * in LedgerSources, and the user's choice is stored in LocalDatabase under a key built from the
 * company. Every public method falls back to the stored current company when none is given.
 * GetPrimaryLedger and HasMultipleLedgers both compare the stored choice against the live ledger
 * list, so a stored name that no longer exists is ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using Ledger;

namespace Allocation;

/// <summary>
/// Per-company cash ledger selection.
/// </summary>
public static class CashLedger
{
    public static readonly string[] LedgerSources = new[] { StringTable.GetString965() };
    public const string CashLabel = "Cash";

    private static string BuildKey(string company) => StringTable.GetString963() + company;
    /// <summary>
    /// The company name is read from settings on every access, not cached.
    /// </summary>
    private static string CurrentCompany => (LocalDatabase.ReadValue(StringTable.DecodedString16()) ?? StringTable.DecodedString35()).Trim();

    public static List<string> GetLedgerNames(string? company = null)
    {
        company = string.IsNullOrWhiteSpace(company) ? CurrentCompany : company.Trim();
        return LedgerQueries.GetLedgersInGroups(company, LedgerSources)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static string GetPrimaryLedger(string? company = null)
    {
        company = string.IsNullOrWhiteSpace(company) ? CurrentCompany : company.Trim();
        var preferred = (LocalDatabase.ReadValue(BuildKey(company)) ?? StringTable.DecodedString35()).Trim();
        var ledgers = GetLedgerNames(company);
        // A stored preference wins only while a ledger of that name still exists, compared
        // case-insensitively.
        if (preferred.Length > 0 && ledgers.Any(name => string.Equals(name, preferred, StringComparison.OrdinalIgnoreCase)))
            return preferred;

        if (ledgers.Count == 1)
            return ledgers[0];

        // With no ledgers found, the GetString964 name is returned even though no such ledger was
        // listed.
        if (ledgers.Count == 0)
            return StringTable.GetString964();

        // With several ledgers and no valid preference, the one named GetString964 is preferred;
        // otherwise the alphabetically first is used.
        return ledgers.FirstOrDefault(name => string.Equals(name, StringTable.GetString964(), StringComparison.OrdinalIgnoreCase)) ?? ledgers[0];
    }

    public static void SetLedger(string ledger, string? company = null)
    {
        company = string.IsNullOrWhiteSpace(company) ? CurrentCompany : company.Trim();
        // The name is saved without checking it against the ledger list.
        LocalDatabase.SaveValue(BuildKey(company), (ledger ?? StringTable.DecodedString35()).Trim());
    }

    public static bool HasMultipleLedgers(string? company = null)
    {
        company = string.IsNullOrWhiteSpace(company) ? CurrentCompany : company.Trim();
        var candidate = (LocalDatabase.ReadValue(BuildKey(company)) ?? StringTable.DecodedString35()).Trim();
        var ledgers = GetLedgerNames(company);
        // Returns true only when there are two or more ledgers and none matches the stored choice,
        // so a valid saved choice reports false.
        if (ledgers.Count <= 1) return false;

        return !ledgers.Any(name => string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase));
    }
}
