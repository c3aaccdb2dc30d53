/*
 * Looks up voucher names in the local SQLite database and picks one name for a setting key and
 * locale. ListVoucherNames and ListVoucherNamesFor run queries taken from StringTable, bind one or
 * two parameters, and collect the first column of each row. ResolveVoucherName and
 * IsVoucherNameUnused both resolve the locale the same way and compare the keyed list against a
 * value from SettingsStore. Each query opens and disposes its own connection, so calls share no
 * state. The nested match classes only carry the compared names into the List predicates.
 */
using System;
using System.Collections.Generic;
using Allocation;
using App.Strings;
using Ledger;
using Microsoft.Data.Sqlite;

namespace App.Accounting
{
    public static class VoucherLookup
    {
        public const string ReceiptType = "Voucher.ReceiptType";
        public const string PaymentType = "Voucher.PaymentType";
        public const string ContraType = "Voucher.ContraType";

        public static List<string> ListVoucherNames(string settingName, string settingKey)
        {
            List<string> values = new List<string>();
            // Blank or whitespace arguments return an empty list without opening a connection.
            if (string.IsNullOrWhiteSpace(settingName) || string.IsNullOrWhiteSpace(settingKey))
            {
                return values;
            }

            using (SqliteConnection connection = LocalDatabase.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = StringTable.aBN();
                command.Parameters.AddWithValue(StringTable.DecodedString185(), settingName);
                command.Parameters.AddWithValue(StringTable.mq(), settingKey);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Only column 0 of each row is read, in the order the reader returns rows.
                        values.Add(reader.GetString(0));
                    }
                    return values;
                }
            }
        }

        public static List<string> ListVoucherNamesFor(string settingName)
        {
            List<string> values = new List<string>();
            if (string.IsNullOrWhiteSpace(settingName))
            {
                return values;
            }

            using (SqliteConnection connection = LocalDatabase.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Only the first of the two parameter names is bound here, so this list is not
                // narrowed by a setting key.
                command.CommandText = StringTable.aBn();
                command.Parameters.AddWithValue(StringTable.DecodedString185(), settingName);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        values.Add(reader.GetString(0));
                    }
                    return values;
                }
            }
        }

        public static string ResolveVoucherName(string settingKey, string defaultName, string locale = null)
        {
            VoucherLookup.VoucherMatch context = new VoucherLookup.VoucherMatch();
            context.requestedName = defaultName;
            // A blank locale is replaced by a value read from LocalDatabase, or by a StringTable
            // fallback when that read returns null. Either way the result is trimmed before it is
            // used in queries and settings.
            locale = string.IsNullOrWhiteSpace(locale) ? (LocalDatabase.ReadValue(StringTable.DecodedString16()) ?? StringTable.DecodedString35()).Trim() : locale.Trim();
            List<string> names = ListVoucherNames(locale, context.requestedName);
            context.resolvedName = SettingsStore.GetSetting(settingKey, StringTable.DecodedString35(), locale).Trim();
            // Fallbacks run in a fixed order: the stored setting if it equals a listed name, then
            // a listed name equal to the default, then the first listed name, then a prefix match
            // from the wider list, then the default itself. All comparisons ignore case. For
            // example, with names {"Receipt", "Receipt B"} and the setting "receipt b ", the
            // trimmed setting "receipt b" is returned in its own casing.
            if (context.resolvedName.Length > 0 && names.Exists(context.MatchesResolvedName))
            {
                return context.resolvedName;
            }

            // Find returns the list's own casing rather than the default's.
            string requested = names.Find(context.MatchesRequestedName);
            if (requested != null)
            {
                return requested;
            }

            if (names.Count > 0)
            {
                return names[0];
            }

            // This step is reached only when the keyed list is empty. The prefix test ignores
            // case.
            foreach (string name in ListVoucherNamesFor(locale))
            {
                if (name.StartsWith(context.requestedName, StringComparison.OrdinalIgnoreCase))
                {
                    return name;
                }
            }

            return context.requestedName;
        }

        /// <summary>
        /// Each wrapper passes its own setting key and default name from StringTable to
        /// ResolveVoucherName.
        /// </summary>
        public static string DefaultReceiptName(string locale = null)
        {
            return ResolveVoucherName(StringTable.Xq(), StringTable.DecodedString112(), locale);
        }

        public static string DefaultPaymentName(string locale = null)
        {
            return ResolveVoucherName(StringTable.Xr(), StringTable.CachedString430(), locale);
        }

        public static string DefaultContraName(string locale = null)
        {
            return ResolveVoucherName(StringTable.Xs(), StringTable.aBO(), locale);
        }

        public static bool IsVoucherNameUnused(string settingKey, string defaultName, string locale = null)
        {
            VoucherLookup.AccountMatch context = new VoucherLookup.AccountMatch();
            locale = string.IsNullOrWhiteSpace(locale) ? (LocalDatabase.ReadValue(StringTable.DecodedString16()) ?? StringTable.DecodedString35()).Trim() : locale.Trim();
            List<string> categories = ListVoucherNames(locale, defaultName);
            // With zero or one listed name the result is false, and the setting is never read.
            if (categories.Count <= 1)
            {
                return false;
            }

            context.expectedName = SettingsStore.GetSetting(settingKey, StringTable.DecodedString35(), locale).Trim();
            // The result is true when the trimmed setting equals none of the listed names,
            // ignoring case.
            return !categories.Exists(context.MatchesExpectedName);
        }

        /// <summary>
        /// Holding both names in fields lets the instance methods act as Predicate delegates for
        /// Exists and Find.
        /// </summary>
        private sealed class VoucherMatch
        {
            public string resolvedName;
            public string requestedName;

            internal bool MatchesResolvedName(string item)
            {
                return string.Equals(item, resolvedName, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesRequestedName(string item)
            {
                return string.Equals(item, requestedName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class AccountMatch
        {
            public string expectedName;

            internal bool MatchesExpectedName(string item)
            {
                return string.Equals(item, expectedName, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
