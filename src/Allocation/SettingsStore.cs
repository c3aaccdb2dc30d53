/*
 * Stores settings as key-value pairs in the local database, each optionally scoped to a company by
 * the key "suffix|company". When no company is given, the current company name read from the
 * database is used. GetSetting tries the scoped key, then the bare suffix, then the default.
 * SetSetting writes only the scoped key when a company is known and otherwise writes the bare
 * suffix. UpsertSetting runs a SQL command before also saving the bare key, and the decimal
 * helpers parse and format with the invariant culture.
 */
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using App.Strings;
using Ledger;

namespace Allocation;

public static class SettingsStore
{
    /// <summary>
    /// The company is trimmed, so suffix "X" with company " A " gives "X|A"; a null company gives
    /// "X|".
    /// </summary>
    private static string Key(string suffix, string company)
        => suffix + "|" + (company ?? "").Trim();

    private static string CurrentCompany
        => (LocalDatabase.ReadValue(StringTable.DecodedString16()) ?? "").Trim();

    public static string GetSetting(string suffix, string defaultValue = "", string company = null)
    {
        // When both the argument and the stored current company are blank, the scoped lookup is
        // skipped.
        company = string.IsNullOrWhiteSpace(company) ? CurrentCompany : company.Trim();
        if (company.Length > 0)
        {
            string scoped = LocalDatabase.ReadValue(Key(suffix, company));
            // A blank or whitespace scoped value counts as unset and falls through to the global
            // key.
            if (!string.IsNullOrWhiteSpace(scoped)) return scoped;
        }

        string global = LocalDatabase.ReadValue(suffix);
        if (!string.IsNullOrWhiteSpace(global)) return global;
        return defaultValue;
    }

    public static void SetSetting(string suffix, string value, string company = null)
    {
        company = string.IsNullOrWhiteSpace(company) ? CurrentCompany : company.Trim();
        value = value ?? "";

        // Returns after the scoped write, so the global value is left unchanged.
        if (company.Length > 0)
        {
            LocalDatabase.SaveValue(Key(suffix, company), value);
            return;
        }

        LocalDatabase.SaveValue(suffix, value);
    }

    /// <summary>
    /// Binds the value, the suffix and a pattern made of the suffix plus a fixed ending into the
    /// command. It returns the rows affected by that command alone, then also saves the bare suffix
    /// key.
    /// </summary>
    public static int UpsertSetting(string suffix, string value)
    {
        value = value ?? "";

        using SqliteConnection cn = LocalDatabase.OpenConnection();
        using SqliteCommand cmd = cn.CreateCommand();
        cmd.CommandText = StringTable.UpsertSettingCommand();
        cmd.Parameters.AddWithValue(StringTable.UpsertValueParameter(), value);
        cmd.Parameters.AddWithValue(StringTable.DecodedString234(), suffix);
        cmd.Parameters.AddWithValue(StringTable.UpsertPatternParameter(), suffix + StringTable.UpsertPatternSuffix());
        int affected = cmd.ExecuteNonQuery();

        LocalDatabase.SaveValue(suffix, value);
        return affected;
    }

    public static decimal GetDecimalSetting(string suffix, decimal fallback, string company = null)
    {
        decimal result;
        // NumberStyles.Any accepts signs, thousands separators, currency symbols and exponents. An
        // empty or unparsable setting returns the fallback.
        if (!decimal.TryParse(GetSetting(suffix, "", company), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out result))
            return fallback;
        return result;
    }

    public static void SetDecimalSetting(string suffix, decimal value, string company = null)
        => SetSetting(suffix, value.ToString(System.Globalization.CultureInfo.InvariantCulture), company);
}
