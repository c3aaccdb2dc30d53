/*
 * Reads and writes voucher options through SettingStore, where an optional subKey narrows the
 * lookup and saves pass no subKey. Name lists are stored as text and read back by splitting on
 * newlines into case-insensitive sets. The same file also builds the ordered party and balance
 * lists that voucher screens use.
 */
using Reporting2;

namespace Reconciliation;

public static class VoucherSettings
{
    public const string BillToKey = "Voucher.BillTo";
    public const string BillToChosenKey = "Voucher.BillToChosen";
    public const string MinAmountKey = "Voucher.MinAmount";
    public const string EmptyValue = "";
    public const string ChosenValue = "chosen";
    public const string CashValue = "cash";
    public const string BillToEntriesKey = "Voucher.BillToEntries";
    public const string RateVaryKey = "Voucher.RateVary";
    public const decimal MaxRatePercent = 20m;
    /// <summary>
    /// Built once, when the type is first used; GetAllowedParties passes these as the groups to
    /// draw names from.
    /// </summary>
    public static readonly string[] ExcludedNames = [Resources.Messages.PrimaryPartyGroup(), Resources.Messages.SecondaryPartyGroup()];

    public static string GetBillToMode(string? subKey = null)
    {
        // Trimmed and lower-cased, so " Cash " is read as the cash option; any value other than
        // the two options becomes empty.
        var raw = (SettingStore.GetSetting(Resources.Messages.BillToSettingKey(), Resources.Messages.EmptyValue(), subKey) ?? Resources.Messages.EmptyValue()).Trim().ToLowerInvariant();
        return raw == Resources.Messages.ChosenOption() || raw == Resources.Messages.CashOption() ? raw : Resources.Messages.EmptyValue();
    }

    public static HashSet<string> GetBillToEntries(string? subKey = null)
        => new(SplitLines(SettingStore.GetSetting(Resources.Messages.BillToEntriesSettingKey(), Resources.Messages.EmptyValue(), subKey)), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Trimming each piece also strips a trailing carriage return, so text with CRLF line endings
    /// splits cleanly.
    /// </summary>
    public static IEnumerable<string> SplitLines(string value)
        => (value ?? Resources.Messages.EmptyValue()).Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0);

    /// <summary>
    /// Trims, drops blanks, removes case-insensitive duplicates and sorts, so the same names always
    /// save as the same text.
    /// </summary>
    public static string JoinNames(IEnumerable<string> names)
        => string.Join(Resources.Messages.ListSeparator(), (names ?? Enumerable.Empty<string>())
                          .Select(s => (s ?? Resources.Messages.EmptyValue()).Trim())
                          .Where(s => s.Length > 0)
                          .Distinct(StringComparer.OrdinalIgnoreCase)
                          .OrderBy(s => s, StringComparer.OrdinalIgnoreCase));

    public static void SaveBillToMode(string billTo, IEnumerable<string> chosenEntries)
    {
        billTo = (billTo ?? Resources.Messages.EmptyValue()).Trim().ToLowerInvariant();
        SettingStore.SetSetting(Resources.Messages.BillToSettingKey(), billTo == Resources.Messages.ChosenOption() || billTo == Resources.Messages.CashOption() ? billTo : Resources.Messages.EmptyValue(), null);
        SettingStore.SetSetting(Resources.Messages.BillToEntriesSettingKey(), JoinNames(chosenEntries), null);
    }

    /// <summary>
    /// An empty mode selects every ledger. The chosen mode selects only ledgers in the set, after
    /// trimming. Any other mode, cash included, selects none.
    /// </summary>
    public static bool IsNameSelected(string ledger, string billTo, HashSet<string>? chosenEntries)
    {
        if (billTo == Resources.Messages.EmptyValue()) return true;
        return billTo == Resources.Messages.ChosenOption() && chosenEntries != null && chosenEntries.Contains((ledger ?? Resources.Messages.EmptyValue()).Trim());
    }

    /// <summary>
    /// Stored negatives read as 0.
    /// </summary>
    public static double GetMinAmount(string? subKey = null)
        => (double)Math.Max(0m, SettingStore.GetDecimalSetting(Resources.Messages.MinAmountSettingKey(), 0m, subKey));

    public static HashSet<string> GetExcludedNames(string? subKey = null)
        => new(SplitLines(SettingStore.GetSetting(Resources.Messages.ExcludedNamesSettingKey(), Resources.Messages.EmptyValue(), subKey)), StringComparer.OrdinalIgnoreCase);

    public static void SaveExcludedNames(IEnumerable<string> names) => SettingStore.SetSetting(Resources.Messages.ExcludedNamesSettingKey(), JoinNames(names), null);

    /// <summary>
    /// Keeps names from the listed groups, minus the company's cash account and any ledger that has
    /// a non-blank detail value. The result is trimmed, deduplicated case-insensitively and sorted.
    /// </summary>
    public static List<string> GetAllowedParties(string company)
    {
        string cashAccount = CashAccounts.SelectAccount(company) ?? Resources.Messages.EmptyValue();
        HashSet<string> configured = new((LedgerStore.LoadLedgerDetails(company) ?? new List<ColumnDefinition>())
            .Where(detail => HasNonBlankValue(detail.Field, detail.Value))
            .Select(detail => (detail.Name() ?? Resources.Messages.EmptyValue()).Trim()), StringComparer.OrdinalIgnoreCase);
        return LedgerStore.LoadNamesInGroups(company, ExcludedNames)
            .Where(name => !string.IsNullOrWhiteSpace(name)
                           && !string.Equals(name.Trim(), cashAccount.Trim(), StringComparison.OrdinalIgnoreCase)
                           && !configured.Contains(name.Trim()))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static bool HasNonBlankValue(string name, string value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Clamped to 0–20 and returned as a fraction: a stored 7.5 gives 0.075, and 35 gives 0.2.
    /// </summary>
    public static double GetRatePercent(string? subKey = null)
        => (double)Math.Clamp(SettingStore.GetDecimalSetting(Resources.Messages.RateVarySettingKey(), 0m, subKey), 0m, MaxRatePercent) / 100d;

    /// <summary>
    /// Balances with a positive due come first, larger dues ahead of smaller ones, with name
    /// breaking ties. Dues of 50, 0, 200 and -10 come out as 200, 50, 0, -10.
    /// </summary>
    public static List<AccountBalance> GetSortedVouchers(string partyName)
        => (LedgerStore.LoadOpeningBalances(partyName) ?? new List<AccountBalance>())
            .Where(balance => !string.IsNullOrWhiteSpace(balance.Name) && GstImporter.IsEnabledFor(balance, partyName))
            .OrderByDescending(balance => balance.DueAmount > 0d)
            .ThenByDescending(balance => balance.DueAmount)
            .ThenBy(balance => balance.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
}
