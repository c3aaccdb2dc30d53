/*
 * Reads and writes wage account names in the local key-value store, with keys scoped per locale,
 * and toggles a wages-enabled setting. FindWageName tries the locale-scoped key first. It falls
 * back to the unscoped key only when that name appears among the ledger group names for the
 * locale. ListWageAccountPairs uses FindWageName to report configured names that are not among
 * those groups. StoreWageName writes only the scoped key, so a later FindWageName for the same
 * locale returns that value first. WageSettings raises WagesChanged after each SetWagesEnabled
 * call.
 */
using System;
using System.Collections.Generic;
using Allocation;
using App.Strings;
using Ledger;

namespace App.Accounting
{
    public static class WageAccounts
    {
        public const string OutwardDebit = "Wages.Outward.Dr";
        public const string OutwardCredit = "Wages.Outward.Cr";
        public const string InwardDebit = "Wages.Inward.Dr";
        public const string InwardCredit = "Wages.Inward.Cr";

        public static string ResolveWageAccount(string locale = null)
        {
            return CashLedger.GetPrimaryLedger(locale);
        }

        private static string CurrentLocale
        {
            get
            {
                // Unlike the locale handling in VoucherLookup, this value is not trimmed.
                return LocalDatabase.ReadValue(StringTable.DecodedString16()) ?? StringTable.DecodedString35();
            }
        }

        private static string BuildLocaleScopedKey(string key, string locale)
        {
            // The scoped key is the key, a StringTable separator, then the locale.
            return key + StringTable.DecodedString168() + locale;
        }

        public static string FindWageName(string settingKey, string defaultValue = "", string locale = null)
        {
            WageAccounts.AccountNameMatch context = new WageAccounts.AccountNameMatch();
            // Only null selects the current locale. An empty string is kept and ends up in the
            // scoped key.
            if (locale == null)
            {
                locale = CurrentLocale;
            }

            context.resolvedName = LocalDatabase.ReadValue(BuildLocaleScopedKey(settingKey, locale));
            if (!string.IsNullOrWhiteSpace(context.resolvedName))
            {
                return context.resolvedName;
            }

            context.resolvedName = LocalDatabase.ReadValue(settingKey);
            if (string.IsNullOrWhiteSpace(context.resolvedName))
            {
                return defaultValue;
            }

            // These are the ledger group names for the locale. When there are none, the unscoped
            // value is returned unchecked. Otherwise it must match one of them, or the default is
            // returned.
            List<string> supportedLocales = LedgerQueries.GetGroupNames(locale);
            if (supportedLocales.Count == 0)
            {
                return context.resolvedName;
            }

            if (!supportedLocales.Exists(context.MatchesResolvedAccount))
            {
                return defaultValue;
            }

            return context.resolvedName;
        }

        public static void StoreWageName(string settingKey, string value, string locale = null)
        {
            if (locale == null)
            {
                locale = CurrentLocale;
            }

            // A null value is saved as the StringTable fallback string.
            LocalDatabase.SaveValue(BuildLocaleScopedKey(settingKey, locale), value ?? StringTable.DecodedString35());
        }

        public static List<string> ListWageAccountPairs(string locale)
        {
            List<string> values = new List<string>();
            if (string.IsNullOrWhiteSpace(locale))
            {
                return values;
            }

            List<string> existingValues;
            // Any exception from the group lookup yields an empty list rather than propagating.
            try
            {
                existingValues = LedgerQueries.GetGroupNames(locale);
            }
            catch
            {
                return values;
            }

            if (existingValues.Count == 0)
            {
                return values;
            }

            HashSet<string> buffer = new HashSet<string>(existingValues, StringComparer.OrdinalIgnoreCase);
            // Each name that is configured but absent from the group set, compared ignoring case,
            // becomes "label + separator + name".
            foreach (string journalKey in WageAccountKeys)
            {
                string jrnlType = FindWageName(journalKey, StringTable.DecodedString35(), locale);
                if (!string.IsNullOrWhiteSpace(jrnlType) && !buffer.Contains(jrnlType))
                {
                    values.Add(GetStaffName(journalKey) + StringTable.CachedString583() + jrnlType);
                }
            }

            return values;
        }

        /// <summary>
        /// Keys that match none of the three comparisons get the last label.
        /// </summary>
        private static string GetStaffName(string settingKey)
        {
            if (settingKey == StringTable.XI())
            {
                return StringTable.aBo();
            }
            else if (settingKey == StringTable.XK())
            {
                return StringTable.aBP();
            }
            else if (settingKey == StringTable.XJ())
            {
                return StringTable.aBp();
            }
            return StringTable.aBQ();
        }

        /// <summary>
        /// Only these two keys are checked by ListWageAccountPairs.
        /// </summary>
        public static readonly string[] WageAccountKeys = new string[] { StringTable.XI(), StringTable.XJ() };

        private sealed class AccountNameMatch
        {
            public string resolvedName;

            internal bool MatchesResolvedAccount(string item)
            {
                // A null item is treated as the fallback string. Both sides are trimmed and
                // compared ignoring case.
                return string.Equals((item ?? StringTable.DecodedString35()).Trim(), resolvedName.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
    public static class WageSettings
    {
        public const string WagesEnabledKey = "Wages.Enabled";

        public static event Action WagesChanged;

        public static bool IsWagesEnabled(string locale = null)
        {
            // Wages count as enabled only when the trimmed setting equals one StringTable value
            // exactly, with case significant.
            return SettingsStore.GetSetting(StringTable.aBq(), StringTable.DecodedString35(), locale).Trim() == StringTable.sg();
        }

        public static void SetWagesEnabled(bool value, string locale = null)
        {
            SettingsStore.SetSetting(StringTable.aBq(), value ? StringTable.sg() : StringTable.nL(), locale);
            // Copying the handler to a local first means it cannot become null between the check
            // and the call.
            Action settingChanged = WagesChanged;
            if (settingChanged != null)
            {
                settingChanged();
            }
        }
    }
}
