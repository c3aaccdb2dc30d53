/*
 * Keeps the CGST, SGST, round-off and cess ledger candidate lists for each company in SqliteStore.
 * Each key is the list key, the separator and the company. A blank company falls back to the
 * stored current company, trimmed.
 */
using WebHost;

namespace Reconciliation;

public static class GstCandidateStore
{
    private static string ScopedKey(string key, string company) => key + Resources.Messages.CompanyKeySeparator() + company;

    private static string CurrentCompany => (SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.EmptyValue()).Trim();

    public static void SaveCandidates(string company, List<string> cgst, List<string> sgst, List<string> roundOff)
    {
        company = string.IsNullOrWhiteSpace(company) ? CurrentCompany : company.Trim();
        SaveList(ScopedKey(Resources.Messages.CgstCandidatesKey(), company), cgst);
        SaveList(ScopedKey(Resources.Messages.SgstCandidatesKey(), company), sgst);
        SaveList(ScopedKey(Resources.Messages.RoundOffCandidatesKey(), company), roundOff);
    }

    /// <summary>
    /// Only the CGST key is checked, so a saved but empty CGST list still counts as present.
    /// </summary>
    public static bool HasCandidates(string? company = null)
    {
        company = string.IsNullOrWhiteSpace(company) ? CurrentCompany : company.Trim();
        return SqliteStore.GetValue(ScopedKey(Resources.Messages.CgstCandidatesKey(), company)) != null;
    }

    public static List<string> GetCgstCandidates(string? company = null) => LoadList(Resources.Messages.CgstCandidatesKey(), company);

    public static List<string> GetSgstCandidates(string? company = null) => LoadList(Resources.Messages.SgstCandidatesKey(), company);

    public static List<string> GetRoundOffCandidates(string? company = null) => LoadList(Resources.Messages.RoundOffCandidatesKey(), company);

    public static List<string> GetCessCandidates(string? company = null) => LoadList(Resources.Messages.CessCandidatesKey(), company);

    public static void SaveCessCandidates(string company, List<string> cess)
    {
        company = string.IsNullOrWhiteSpace(company) ? CurrentCompany : company.Trim();
        SaveList(ScopedKey(Resources.Messages.CessCandidatesKey(), company), cess);
    }

    /// <summary>
    /// Valid when nothing has been saved yet, or when at least one round-off candidate exists.
    /// </summary>
    public static bool IsCandidateSetValid(string? company = null)
        => !HasCandidates(company) || GetRoundOffCandidates(company).Count != 0;

    private static void SaveList(string key, List<string> values)
    {
        // Blanks are removed and duplicates dropped case-insensitively, keeping the first
        // occurrence and its order.
        List<string> cleaned = (values ?? new List<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        SqliteStore.SetValue(key, string.Join(Resources.Messages.ListSeparator(), cleaned));
    }

    private static List<string> LoadList(string key, string? company)
    {
        company = string.IsNullOrWhiteSpace(company) ? CurrentCompany : company.Trim();
        return (SqliteStore.GetValue(ScopedKey(key, company)) ?? Resources.Messages.EmptyValue())
            .Split('\n')
            .Select(value => value.Trim())
            .Where(value => value.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Works on a copy, so the caller's list is unchanged. ["A","B"] with "c " gives ["c","A","B"],
    /// and with "a" it stays as it was.
    /// </summary>
    public static List<string> AddUniqueFirst(List<string> names, string expectedName)
    {
        List<string> result = new(names ?? new List<string>());
        if (!string.IsNullOrWhiteSpace(expectedName) && !result.Any(name => string.Equals(name, expectedName.Trim(), StringComparison.OrdinalIgnoreCase)))
            result.Insert(0, expectedName.Trim());
        return result;
    }
}
