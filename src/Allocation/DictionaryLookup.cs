/*
 * Resolves a value for a name within a company by trying sources in a fixed order: a mapping row
 * found by key, a caller override, the company's single default, a saved entry in local SQLite,
 * and finally a remote service. Each database helper opens its own connection, and each helper
 * logs its exceptions instead of throwing them, so a failing source simply falls through to the
 * next one. SaveEntry writes the rows that GetSavedEntry later reads. Service answers are kept in
 * a shared static cache for the process, and ClearCache empties it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Xml;
using App.Strings;
using Ledger;
using Microsoft.Data.Sqlite;

namespace Allocation
{
    public static class DictionaryLookup
    {
        /// <summary>
        /// Keys are company plus separator plus name, compared case-insensitively. Only non-empty
        /// service results are stored, so a name the service cannot answer is queried again on
        /// every call.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> cache = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// After this, the next QueryService call for any name goes to the service again.
        /// </summary>
        public static void ClearCache()
        {
            cache.Clear();
        }

        /// <summary>
        /// Only a strictly positive amount selects the positive setting key; zero, negative amounts
        /// and NaN (NaN &gt; 0.0 is false) all select the other key. For example, 0.0 goes to
        /// OtherAmountKey.
        /// </summary>
        public static string SelectSource(double amount, string company = null)
        {
            if (amount > 0.0)
                return SettingsStore.GetSetting(StringTable.PositiveAmountKey(), StringTable.DecodedString35(), company);
            return SettingsStore.GetSetting(StringTable.OtherAmountKey(), StringTable.DecodedString35(), company);
        }

        /// <summary>
        /// The setting value chosen from the amount becomes the mapping key that Resolve looks up.
        /// </summary>
        public static LookupResult ResolveForAmount(double amount, string name, string overrideValue, string company = null)
        {
            return Resolve(SelectSource(amount, company), name, overrideValue, company);
        }

        /// <summary>
        /// A mapping match wins outright unless its row is marked changeable and an override is
        /// given. Reading carries a label naming the source that supplied Word.
        /// </summary>
        public static LookupResult Resolve(string key, string name, string overrideValue, string company = null)
        {
            company = ResolveCompany(company);
            string trimmedName = (name ?? StringTable.DecodedString35()).Trim();
            string trimmedOverride = (overrideValue ?? StringTable.DecodedString35()).Trim();
            
            // The changeable flag only matters when a mapping value was found. On a miss or an
            // error it comes back true.
            var (mapped, changeable) = GetMappedValue(company, key);

            if (mapped.Length > 0)
            {
                if (changeable && trimmedOverride.Length > 0)
                    return new LookupResult(trimmedOverride, StringTable.OverrideSource());

                // The label wraps the trimmed key in a prefix and a suffix, so a caller can see
                // which mapping key was used.
                return new LookupResult(mapped, StringTable.MappedSourcePrefix() + key?.Trim() + StringTable.MappedSourceSuffix());
            }

            if (trimmedOverride.Length > 0)
                return new LookupResult(trimmedOverride, StringTable.OverrideSource());

            // This is checked before the name, so a company with exactly one default resolves even
            // when no name is given.
            string singleDefault = GetSingleDefault(company);
            if (singleDefault.Length > 0)
                return new LookupResult(singleDefault, StringTable.SingleDefaultSource());

            // A blank name stops the lookup here, before the saved-entry and service lookups,
            // which both need a name.
            if (trimmedName.Length == 0)
                return new LookupResult(StringTable.DecodedString35(), StringTable.DecodedString35());

            string saved = GetSavedEntry(company, trimmedName);
            if (saved.Length > 0)
                return new LookupResult(saved, StringTable.SavedEntrySource());

            string fromService = QueryService(company, trimmedName);
            if (fromService.Length > 0)
                return new LookupResult(fromService, StringTable.ServiceSource());

            return new LookupResult(StringTable.DecodedString35(), StringTable.DecodedString35());
        }

        public static void SaveEntry(string name, string value, string company = null)
        {
            company = ResolveCompany(company);
            string trimmedName = (name ?? StringTable.DecodedString35()).Trim();
            string trimmedValue = (value ?? StringTable.DecodedString35()).Trim();
            // If the company, name or value is blank after trimming, nothing is written and the
            // caller is not told.
            if (company.Length == 0 || trimmedName.Length == 0 || trimmedValue.Length == 0) return;
            try
            {
                using (SqliteConnection connection = LocalDatabase.OpenConnection())
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = StringTable.SaveEntrySql();
                        command.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                        command.Parameters.AddWithValue(StringTable.NameParameter(), trimmedName);
                        command.Parameters.AddWithValue(StringTable.DecodedString232(), trimmedValue);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so a caller cannot tell a failed save from a
                // successful one.
                ServiceGateway.LogError(StringTable.SaveEntryError(), ex);
            }
        }

        /// <summary>
        /// An explicit company is trimmed and used. Otherwise the company comes from a value stored
        /// in the local database.
        /// </summary>
        private static string ResolveCompany(string company)
        {
            if (!string.IsNullOrWhiteSpace(company))
                return company.Trim();
            return (LocalDatabase.ReadValue(StringTable.DecodedString16()) ?? StringTable.DecodedString35()).Trim();
        }

        /// <returns>Tuple: (Value, Changeable). Bilinmedigi durumda Changeable = true.</returns>
        private static (string Value, bool Changeable) GetMappedValue(string company, string key)
        {
            // A blank key skips the query entirely.
            if (string.IsNullOrWhiteSpace(key))
                return (StringTable.DecodedString35(), true);
            try
            {
                using (SqliteConnection connection = LocalDatabase.OpenConnection())
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = StringTable.MappingSql();
                        command.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                        command.Parameters.AddWithValue(StringTable.KeyParameter(), key.Trim());
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            // Only the first row is used. Column 1 holds the changeable flag as an
                            // integer, and any nonzero value counts as true.
                            if (reader.Read())
                                return (reader.GetString(0).Trim(), reader.GetInt64(1) != 0);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.MappingError(), ex);
            }
            return (StringTable.DecodedString35(), true);
        }


        /// <summary>
        /// Returns a value only when the query yields exactly one row. With two rows, the second
        /// Read succeeds and the fallback is returned, so an ambiguous default is never applied.
        /// With no rows, the fallback is returned as well.
        /// </summary>
        private static string GetSingleDefault(string company)
        {
            try
            {
                using (SqliteConnection connection = LocalDatabase.OpenConnection())
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = StringTable.SingleDefaultSql();
                        command.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            string first = reader.Read() ? reader.GetString(0).Trim() : StringTable.DecodedString35();
                            return reader.Read() ? StringTable.DecodedString35() : first;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.SingleDefaultError(), ex);
                return StringTable.DecodedString35();
            }
        }

        private static string GetSavedEntry(string company, string name)
        {
            try
            {
                using (SqliteConnection connection = LocalDatabase.OpenConnection())
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = StringTable.SavedEntrySql();
                        command.Parameters.AddWithValue(StringTable.DecodedString185(), company);
                        command.Parameters.AddWithValue(StringTable.NameParameter(), name);
                        // When no row matches, the scalar is null. The ?? guard keeps the Trim
                        // call from failing.
                        return (Convert.ToString(command.ExecuteScalar()) ?? StringTable.DecodedString35()).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.SavedEntryError(), ex);
                return StringTable.DecodedString35();
            }
        }

        private static string QueryService(string company, string name)
        {
            // The same key format is used to both read and write the cache.
            string cacheKey = company + StringTable.CacheKeySeparator() + name;
            string cached;
            if (cache.TryGetValue(cacheKey, out cached))
                return cached;
            string result = StringTable.DecodedString35();
            try
            {
                // The name is escaped once and then inserted into the request twice. The company
                // and name also pass through EncodePlaceholders before being concatenated.
                string escapedName = name.Replace(StringTable.CachedString370(), StringTable.EscapeReplacement());
                string response = ServiceGateway.SendWithDefaultTimeout(StringTable.RequestStart() + TextHelper.EncodePlaceholders(company) + StringTable.RequestPart2() + TextHelper.EncodePlaceholders(escapedName) + StringTable.RequestPart3() + TextHelper.EncodePlaceholders(escapedName) + StringTable.RequestEnd());
                // A blank response, or one containing the DecodedString254 marker (matched
                // case-insensitively), is treated as no answer.
                if (!string.IsNullOrWhiteSpace(response) && response.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // Only the first matching element is read. Any further matches are ignored.
                    XmlElement element = TextHelper.SelectAttributedElements(TextHelper.ParseXml(response), StringTable.CachedString642()).FirstOrDefault();
                    if (element != null)
                        result = TextHelper.GetChildText(element, StringTable.ResultField());
                }
                // Results are cached only when they are non-empty, so failures and misses are
                // never cached.
                if (!string.IsNullOrEmpty(result))
                    cache[cacheKey] = result;
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.ServiceLookupError(), ex);
            }
            return result;
        }

        /// <summary>
        /// The constructor replaces null arguments, so Word and Reading are never null.
        /// </summary>
        public readonly struct LookupResult
        {
            public LookupResult(string word, string reading)
            {
                Word = word ?? StringTable.DecodedString35();
                Reading = reading ?? StringTable.DecodedString35();
            }

            public string Word { get; }

            public string Reading { get; }

            /// <summary>
            /// This reports a usable result without the caller checking the source label.
            /// </summary>
            public bool HasWord
            {
                get { return Word.Length > 0; }
            }
        }
    }
}
