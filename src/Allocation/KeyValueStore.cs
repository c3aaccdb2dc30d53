/*
 * Reads and writes company-scoped settings in the local database, under keys made of a fixed
 * prefix, a company root and the setting name. When no company root is passed, it is read from the
 * database. LoadSettingsMap starts from caller-supplied entries, or from the feed entries of a
 * source. When a requested key is missing or the map is empty, it sends a request to the service
 * gateway and merges the parsed reply into the map. ParseResponse tries XML first and falls back
 * to a regular expression over the raw text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using App.Accounting;
using App.Strings;
using Ledger;

namespace Allocation
{
    /// <summary>
    /// Company-scoped key/value settings, with a fallback that loads missing
    /// entries from the accounting service.
    /// </summary>
    public static class KeyValueStore
    {
        /// <summary>
        /// Company key root read from the local settings database.
        /// </summary>
        private static string CompanyRoot()
            => (LocalDatabase.ReadValue(StringTable.DecodedString16()) ?? StringTable.DecodedString35()).Trim();

        /// <summary>
        /// Builds the company-scoped settings key for <paramref name="name"/>.
        /// </summary>
        private static string BuildKey(string name, string companyRoot = null)
            => StringTable.qO() + (string.IsNullOrWhiteSpace(companyRoot) ? CompanyRoot() : companyRoot.Trim()) + StringTable.DecodedString168() + (name ?? StringTable.DecodedString35()).Trim();

        /// <summary>
        /// Returns the trimmed stored value, or an empty string.
        /// </summary>
        public static string GetSetting(string name, string companyRoot = null)
        {
            // A blank name returns before any key is built or the database is read.
            if (string.IsNullOrWhiteSpace(name)) return StringTable.DecodedString35();
            return (LocalDatabase.ReadValue(BuildKey(name, companyRoot)) ?? StringTable.DecodedString35()).Trim();
        }

        /// <summary>
        /// Returns <see langword="true"/> when the named schedule is published but carries no name.
        /// </summary>
        public static bool IsEmptyOverride(string scheduleName, string companyRoot = null)
        {
            if (string.IsNullOrWhiteSpace(scheduleName)) return false;
            // Only a null companyRoot is replaced by the stored root here. A blank non-null value
            // is passed to the schedule store as it is, whereas BuildKey would replace it.
            var schedule = ScheduleStore.LoadSchedule(companyRoot ?? CompanyRoot(), scheduleName.Trim());
            // A schedule that is missing, unpublished or named yields false.
            return schedule != null && schedule.IsPublished && string.IsNullOrWhiteSpace(schedule.Name);
        }

        /// <summary>
        /// Returns <see langword="true"/> when <paramref name="value"/> is set and differs
        /// from <paramref name="reference"/>, otherwise whether the schedule is an empty override.
        /// </summary>
        public static bool IsDifferentFrom(string value, string scheduleName, string reference, string companyRoot = null)
        {
            // A non-blank value that differs from reference ignoring case returns true at once.
            // For example, "A" against "a" counts as equal, so the result comes from
            // IsEmptyOverride, as it also does for a blank value.
            string trimmed = (value ?? StringTable.DecodedString35()).Trim();
            if (trimmed.Length > 0)
            {
                if (!trimmed.Equals(reference ?? StringTable.DecodedString35(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return IsEmptyOverride(scheduleName, companyRoot);
        }

        /// <summary>
        /// Stores the trimmed value under the company-scoped key.
        /// </summary>
        public static void SetSetting(string name, string value)
        {
            // No company root is passed, so the value is always stored under the root read from
            // the database.
            if (string.IsNullOrWhiteSpace(name)) return;
            LocalDatabase.SaveValue(BuildKey(name, null), (value ?? StringTable.DecodedString35()).Trim());
        }

        /// <summary>
        /// Returns the settings of <paramref name="source"/>; when the requested keys are
        /// missing, the remaining entries are requested from the accounting service.
        /// </summary>
        public static Dictionary<string, string> LoadSettingsMap(string source, string firstKey, string secondKey, string firstValue, string secondValue, IReadOnlyDictionary<string, string> known = null)
        {
            if (string.IsNullOrWhiteSpace(source)) throw new ArgumentException(StringTable.QD());

            Dictionary<string, string> result;
            // The known entries are copied into a new OrdinalIgnoreCase dictionary, so the
            // caller's dictionary is never modified and lookups ignore case.
            if (known != null)
            {
                result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in known)
                    result[pair.Key] = pair.Value;
            }
            else
            {
                result = LoadSettingsTable(source);
            }

            // The service call is skipped only when each non-blank key is present and the map has
            // at least one entry. An empty map always triggers the request, even when both keys
            // are blank.
            if ((string.IsNullOrWhiteSpace(firstKey) || result.ContainsKey(firstKey.Trim())) &&
                (string.IsNullOrWhiteSpace(secondKey) || result.ContainsKey(secondKey.Trim())) &&
                result.Count > 0)
            {
                return result;
            }

            try
            {
                var response = ServiceGateway.SendWithDefaultTimeout(BuildRequest(source, firstKey, secondKey, firstValue, secondValue));
                foreach (var pair in ParseResponse(response))
                {
                    // Entries already in the map win, and the service only fills gaps.
                    if (!result.ContainsKey(pair.Key))
                        result[pair.Key] = pair.Value;
                }
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.qo(), ex);
                // The exception is rethrown only when there is nothing to return. Otherwise the
                // map gathered so far is returned after logging.
                if (result.Count == 0) throw;
            }

            return result;
        }

        /// <summary>
        /// Reads the key/value entries of <paramref name="source"/>.
        /// </summary>
        public static Dictionary<string, string> LoadSettingsTable(string source)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(source)) return result;

            try
            {
                // A null result from ReadEntries is treated as no entries. Item1 is the key and
                // Item4 the value, and a later duplicate key overwrites an earlier one.
                foreach (var entry in FeedImporter.ReadEntries(source) ?? new List<(string, string, DateTime?, string)>())
                {
                    if (!string.IsNullOrWhiteSpace(entry.Item1) && !string.IsNullOrWhiteSpace(entry.Item4))
                        result[entry.Item1] = entry.Item4;
                }
            }
            catch (Exception ex)
            {
                // Read errors are logged, and the entries gathered before the failure are still
                // returned.
                ServiceGateway.LogError(StringTable.qP(), ex);
            }

            return result;
        }

        private static string BuildRequest(string source, string firstKey, string secondKey, string firstValue, string secondValue)
        {
            // Each argument passes through EncodePlaceholders and is joined between fixed
            // fragments in a fixed order, so swapping arguments changes where they land in the
            // request.
            return StringTable.qp()
                + TextHelper.EncodePlaceholders(source)
                + StringTable.qQ()
                + TextHelper.EncodePlaceholders(firstKey)
                + StringTable.qq()
                + TextHelper.EncodePlaceholders(secondKey)
                + StringTable.qR()
                + TextHelper.EncodePlaceholders(firstValue)
                + StringTable.QN()
                + TextHelper.EncodePlaceholders(secondValue)
                + StringTable.qr();
        }

        /// <summary>
        /// Reads key/value pairs from the service response, falling back to a
        /// regular expression when the response is not well-formed XML.
        /// </summary>
        private static Dictionary<string, string> ParseResponse(string response)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Setting XmlResolver to null stops the document from resolving external entities
                // or DTDs while loading.
                var document = new XmlDocument { XmlResolver = null };
                document.LoadXml(response);
                foreach (XmlNode node in document.GetElementsByTagName(StringTable.qS()))
                {
                    string key = GetChildText(node, StringTable.ly());
                    string value = GetChildText(node, StringTable.lz());
                    if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                        result[key.Trim()] = value.Trim();
                }
            }
            catch
            {
            }

            // The regex pass runs whenever the XML pass produced no pairs, including when the XML
            // parsed but had no matching elements or no usable key/value pairs.
            if (result.Count > 0) return result;

            // Group 1 of each match is taken as the key and group 2 as the value; pairs with an
            // empty side are dropped.
            var pattern = new Regex(StringTable.qs(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
            foreach (Match match in pattern.Matches(response ?? string.Empty))
            {
                string key = (match.Groups[1].Value ?? StringTable.DecodedString35()).Trim();
                string value = (match.Groups[2].Value ?? StringTable.DecodedString35()).Trim();
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                    result[key] = value;
            }

            return result;
        }

        private static string GetChildText(XmlNode node, string childName)
        {
            if (node == null) return StringTable.DecodedString35();
            // The first child whose name matches ignoring case is used, and any later children
            // with the same name are ignored.
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name.Equals(childName, StringComparison.OrdinalIgnoreCase))
                    return child.InnerText ?? StringTable.DecodedString35();
            }
            return StringTable.DecodedString35();
        }
    }
}
