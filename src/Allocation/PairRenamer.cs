/*
 * Carries a renamed value into the per-company settings that still hold the old value, and returns
 * one readable log line per setting changed. The rename's Key chooses which category list is
 * checked, and keys matching neither list are ignored. For the portrait key, JSON entries whose
 * storage key includes the value itself are also moved from the old key to the new one.
 */
using App.Strings;
using Ledger;

namespace Allocation;

public static class PairRenamer
{
    public static List<string> ApplyRenames(string? newCompany,
        IEnumerable<(string Key, string? OldValue, string? NewValue)> renames)
    {
        var log = new List<string>();
        newCompany = (newCompany ?? StringTable.DecodedString35()).Trim();
        // A blank company or a null sequence returns an empty log without touching storage.
        if (newCompany.Length == 0 || renames == null) return log;

        try
        {
            foreach (var (key, oldValue, newValue) in renames)
            {
                // Skips pairs with a blank side or identical text. The comparison is ordinal, so a
                // change of case alone still proceeds.
                if (string.IsNullOrWhiteSpace(oldValue) || string.IsNullOrWhiteSpace(newValue)
                    || string.Equals(oldValue, newValue, StringComparison.Ordinal)) continue;

                (string bookCategory, string friendly)[]? pairs = key == StringTable.nC()
                    ? BookSettingPairs : key == StringTable.DecodedString57() ? PortraitPairs : null;
                if (pairs == null) continue;

                foreach (var (category, friendly) in pairs)
                {
                    // The per-company key is tried first and the bare category is the fallback.
                    // Example: with no company entry, a global value "Sales" and oldValue "sales",
                    // the match ignores case and the new value is written to the company key only;
                    // the global value stays unchanged.
                    string oldKey = category + StringTable.DecodedString168() + newCompany;
                    string current = (LocalDatabase.ReadValue(oldKey) ?? StringTable.DecodedString35()).Trim();
                    if (current.Length == 0) current = (LocalDatabase.ReadValue(category) ?? StringTable.DecodedString35()).Trim();
                    if (!string.Equals(current, oldValue.Trim(), StringComparison.OrdinalIgnoreCase)) continue;

                    LocalDatabase.SaveValue(oldKey, newValue.Trim());
                    log.Add($"{friendly}{StringTable.CachedString583()}{oldValue.Trim()}{StringTable.XH()}{newValue.Trim()}");
                }

                if (key == StringTable.DecodedString57())
                {
                    foreach (var category in PortraitJsonCategories)
                    {
                        // These keys contain the value itself, so a rename means moving the entry
                        // rather than rewriting it.
                        string oldKey = category + newCompany + StringTable.DecodedString168() + oldValue.Trim();
                        string newKey = category + newCompany + StringTable.DecodedString168() + newValue.Trim();
                        string existing = LocalDatabase.ReadValue(oldKey);
                        if (string.IsNullOrWhiteSpace(existing)) continue;

                        // An entry already at the new key is kept, but the old key is overwritten
                        // with the fallback string either way.
                        if (string.IsNullOrWhiteSpace(LocalDatabase.ReadValue(newKey))) LocalDatabase.SaveValue(newKey, existing);
                        LocalDatabase.SaveValue(oldKey, StringTable.DecodedString35());
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An exception stops all remaining renames. Log lines already added are still
            // returned.
            ServiceGateway.LogError(StringTable.Xh(), ex);
        }
        return log;
    }

    /// <summary>
    /// Pairs each stored category with the label used in the log lines for the book-settings key.
    /// </summary>
    private static readonly (string Category, string Friendly)[] BookSettingPairs =
    {
        (StringTable.XI(), StringTable.Xi()),
        (StringTable.XJ(), StringTable.Xj()),
        (StringTable.XK(), StringTable.Xk()),
        (StringTable.XL(), StringTable.Xl()),
        (StringTable.XM(), StringTable.Xm()),
        (StringTable.qJ(), StringTable.XN()),
        (StringTable.qj(), StringTable.Xn()),
        (StringTable.qK(), StringTable.XO()),
        (StringTable.Xo(), StringTable.XP())
    };

    private static readonly (string Category, string Friendly)[] PortraitPairs =
    {
        (StringTable.Lv(), StringTable.Xp()),
        (StringTable.Lw(), StringTable.XQ()),
        (StringTable.Xq(), StringTable.XR()),
        (StringTable.Xr(), StringTable.XS()),
        (StringTable.Xs(), StringTable.XT())
    };

    private static readonly string[] PortraitJsonCategories =
    {
        StringTable.qO(),
        StringTable.Lx()
    };
}
