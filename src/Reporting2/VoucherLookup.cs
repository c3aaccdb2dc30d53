/*
 * Picks the voucher type name a company's bookkeeping should use for each of four voucher types.
 * It reads candidate names from the SQLite store and the choice saved per company in SettingStore.
 * LoadNamesByPair supplies the direct candidates, FindNamesResolvingTo walks a parent chain when
 * there are none, and FindAvailableNames then prefers names not already in use. TryResolveAccount
 * ties these together: it accepts a typed name or falls back to the saved default or a single
 * candidate, and otherwise returns null with a message and the list to choose from. A missing
 * company argument is replaced by the company read from the store.
 */
using System;
using System.Collections.Generic;
using Reconciliation;
using WebHost;

namespace Reporting2
{
    public static class VoucherLookup
    {
        public const string ReceiptKey = "Voucher.ReceiptType";
        public const string PaymentKey = "Voucher.PaymentType";
        public const string ContraKey = "Voucher.ContraType";
        public const string JournalKey = "Voucher.JournalType";

        /// <summary>
        /// Returns the first column of every row the BbC query yields for the company and parent
        /// name, in reader order. Blank or whitespace-only input returns an empty list without
        /// opening a connection, and database errors are not caught here.
        /// </summary>
        public static List<string> LoadNamesByPair(string company, string parentName) { var names = new List<string>(); if (string.IsNullOrWhiteSpace(company) || string.IsNullOrWhiteSpace(parentName)) { return names; } using (var connection = SqliteStore.OpenConnection()) { using (var command = connection.CreateCommand()) { command.CommandText = Resources.Messages.BbC(); command.Parameters.AddWithValue(Resources.Messages.cv(), company); command.Parameters.AddWithValue(Resources.Messages.aIV(), parentName); using (var reader = command.ExecuteReader()) { while (reader.Read()) { names.Add(reader.GetString(0)); } return names; } } } }

        /// <summary>
        /// Follows the same pattern as LoadNamesByPair but filters by company alone through the Bbc
        /// query; ResolveAccountName uses it as a last, broader pool of candidates.
        /// </summary>
        public static List<string> LoadNamesByKey(string company) { var names = new List<string>(); if (string.IsNullOrWhiteSpace(company)) { return names; } using (var connection = SqliteStore.OpenConnection()) { using (var command = connection.CreateCommand()) { command.CommandText = Resources.Messages.Bbc(); command.Parameters.AddWithValue(Resources.Messages.cv(), company); using (var reader = command.ExecuteReader()) { while (reader.Read()) { names.Add(reader.GetString(0)); } return names; } } } }

        /// <summary>
        /// Chooses a name without asking the user, in this order: the saved setting if it is among
        /// the pair's names, a name equal to the voucher type, the first name found, the first
        /// company-wide name that starts with the voucher type, and finally the voucher type
        /// itself, so the result is never null. Matching ignores case but returns the stored
        /// spelling. Example: names ["T Main", "t"], nothing saved, voucher type "T": the second
        /// rule returns "t".
        /// </summary>
        public static string ResolveAccountName(string settingKey, string voucherType, string company = null) { var defaultName = voucherType; company = string.IsNullOrWhiteSpace(company) ? (SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s()).Trim() : company.Trim(); var names = LoadNamesByPair(company, defaultName); var storedName = SettingStore.GetSetting(settingKey, Resources.Messages.s(), company).Trim(); if (storedName.Length > 0 && names.Exists(name => string.Equals(name, storedName, StringComparison.OrdinalIgnoreCase))) { return storedName; } var match = names.Find(name => string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase)); if (match != null) { return match; } if (names.Count > 0) { return names[0]; } foreach (var candidate in LoadNamesByKey(company)) { if (candidate.StartsWith(defaultName, StringComparison.OrdinalIgnoreCase)) { return candidate; } } return defaultName; }

        /// <summary>
        /// The four wrappers pair each voucher type with the setting key that GetVoucherTypeName
        /// returns for it, so a choice saved through TryResolveAccount is the one read back here.
        /// </summary>
        public static string ReceiptAccountName(string company = null) { return ResolveAccountName(Resources.Messages.avj(), Resources.Messages.BW(), company); }

        public static string PaymentAccountName(string company = null) { return ResolveAccountName(Resources.Messages.avk(), Resources.Messages.Bv(), company); }

        public static string ContraAccountName(string company = null) { return ResolveAccountName(Resources.Messages.avl(), Resources.Messages.Qq(), company); }

        public static string JournalAccountName(string company = null) { return ResolveAccountName(Resources.Messages.BbD(), Resources.Messages.US(), company); }

        /// <summary>
        /// Returns true only when the pair has two or more names and the saved setting matches none
        /// of them. With zero or one name there is nothing to choose, so it returns false.
        /// </summary>
        public static bool IsNameMissing(string settingKey, string voucherType, string company = null) { company = string.IsNullOrWhiteSpace(company) ? (SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s()).Trim() : company.Trim(); var names = LoadNamesByPair(company, voucherType); if (names.Count <= 1) { return false; } var storedName = SettingStore.GetSetting(settingKey, Resources.Messages.s(), company).Trim(); return !names.Exists(name => string.Equals(name, storedName, StringComparison.OrdinalIgnoreCase)); }

        /// <summary>
        /// Maps a voucher type to the setting key under which its chosen name is stored, comparing
        /// without case. Any type other than the three tested, including the payment type, gets the
        /// avk key.
        /// </summary>
        public static string GetVoucherTypeName(string voucherType) {
            if (!string.Equals(voucherType, Resources.Messages.BW(), StringComparison.OrdinalIgnoreCase))
            {
                if (!string.Equals(voucherType, Resources.Messages.Qq(), StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.Equals(voucherType, Resources.Messages.US(), StringComparison.OrdinalIgnoreCase))
                    {
                        return Resources.Messages.avk();
                    }

                    return Resources.Messages.BbD();
                }

                return Resources.Messages.avl();
            }

            return Resources.Messages.avj();
        }

        /// <summary>
        /// Narrows the candidates to names not yet used, taking direct names first and parent-chain
        /// names only if there are none. With zero or one name it returns at once. Otherwise names
        /// listed by the Bbd query are removed; if that leaves nothing, every candidate is
        /// returned, and a failing query is swallowed so the full list comes back. Example:
        /// candidates [A, B, C] with A and C used gives [B]; with all three used it gives [A, B,
        /// C].
        /// </summary>
        public static List<string> FindAvailableNames(string company, string voucherType) { var names = LoadNamesByPair(company, voucherType); if (names.Count == 0) { names = FindNamesResolvingTo(company, voucherType); } if (names.Count <= 1) { return names; } var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase); try { using (var connection = SqliteStore.OpenConnection()) { using (var command = connection.CreateCommand()) { command.CommandText = Resources.Messages.Bbd(); command.Parameters.AddWithValue(Resources.Messages.cv(), company ?? Resources.Messages.s()); using (var reader = command.ExecuteReader()) { while (reader.Read()) { usedNames.Add(reader.GetString(0)); } } } } } catch { } var unusedNames = names.FindAll(name => !usedNames.Contains(name)); if (unusedNames.Count > 0) { return unusedNames; } return names; }

        /// <summary>
        /// Lists the names whose chain resolves to the voucher type, using rows of (name, parent,
        /// third column), all trimmed. A row with a non-empty third column resolves to it.
        /// Otherwise the walk moves to the parent row, and when the parent is unknown or is the row
        /// itself, the parent name is the result. If two rows share a name, the later one is used
        /// as the parent. The walk stops after 12 steps, so a cycle leaves a row unlisted. Example:
        /// X(parent Y, empty) and Y(parent Z, T): X resolves through Y to T.
        /// </summary>
        public static List<string> FindNamesResolvingTo(string company, string voucherType) { var names = new List<string>(); if (string.IsNullOrWhiteSpace(company) || string.IsNullOrWhiteSpace(voucherType)) { return names; } var rows = new List<(string, string, string)>(); try { using (var connection = SqliteStore.OpenConnection()) { using (var command = connection.CreateCommand()) { command.CommandText = Resources.Messages.BbE(); command.Parameters.AddWithValue(Resources.Messages.cv(), company); using (var reader = command.ExecuteReader()) { while (reader.Read()) { rows.Add((reader.GetString(0).Trim(), reader.GetString(1).Trim(), reader.GetString(2).Trim())); } } } } } catch { return names; } var rowsByName = new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase); foreach (var row in rows) { rowsByName[row.Item1] = row; } foreach (var start in rows) { var current = start; string resolved = null; for (var depth = 0; depth < 12 && resolved == null; depth++) { if (current.Item3.Length > 0) { resolved = current.Item3; continue; } if (!rowsByName.TryGetValue(current.Item2, out var parent) || string.Equals(parent.Item1, current.Item1, StringComparison.OrdinalIgnoreCase)) { resolved = current.Item2; continue; } current = parent; } if (string.Equals(resolved, voucherType, StringComparison.OrdinalIgnoreCase)) { names.Add(start.Item1); } } names.Sort(StringComparer.OrdinalIgnoreCase); return names; }

        public static string ResolveDefaultName(string voucherType, string company)
        {
            string[] voucherTypes = { Resources.Messages.BW(), Resources.Messages.Bv(), Resources.Messages.Qq(), Resources.Messages.US() };

            if (!Array.Exists(voucherTypes, type => string.Equals(type, voucherType ?? Resources.Messages.s(), StringComparison.OrdinalIgnoreCase)))
            {
                return Resources.Messages.s();
            }

            var storedName = SettingStore.GetSetting(GetVoucherTypeName(voucherType), Resources.Messages.s(), company).Trim();

            // Returns the list's spelling of the saved name. An unknown type, nothing saved or a
            // saved name no longer among the pair's names all yield the s() resource.
            return LoadNamesByPair(company, voucherType).Find(name => string.Equals(name, storedName, StringComparison.OrdinalIgnoreCase)) ?? Resources.Messages.s();
        }

        /// <summary>
        /// Resolves a name for posting and returns null, with error and choices set, when the user
        /// must pick. A typed name is matched, ignoring case, against the available names and then
        /// all pair names. A match is saved only when remember is true, more than one name is
        /// available and no valid default exists, so an existing choice is never overwritten. An
        /// unmatched typed name fails when candidates exist and falls through when there are none.
        /// After that the order is the saved default, the only candidate, a choice among several,
        /// then ResolveAccountName.
        /// </summary>
        public static string TryResolveAccount(string typedName, string voucherType, string company, out string error, out List<string> choices, bool remember = true) { string requested = typedName; error = null; choices = null; var settingKey = GetVoucherTypeName(voucherType); var available = FindAvailableNames(company, voucherType); requested = (requested ?? Resources.Messages.s()).Trim(); if (requested.Length > 0) { var match = available.Find(name => string.Equals(name, requested, StringComparison.OrdinalIgnoreCase)) ?? LoadNamesByPair(company, voucherType).Find(name => string.Equals(name, requested, StringComparison.OrdinalIgnoreCase)); if (match != null) { if (remember && available.Count > 1 && ResolveDefaultName(voucherType, company).Length == 0) { SettingStore.SetSetting(settingKey, match, company); } return match; } if (available.Count > 0) { choices = available; error = $"{Resources.Messages.bg()}{requested}{Resources.Messages.Bbe()}{voucherType}{Resources.Messages.BbF()}{voucherType}{Resources.Messages.Bbf()}"; return null; } } var defaultName = ResolveDefaultName(voucherType, company); if (defaultName.Length > 0) { return defaultName; } if (available.Count == 1) { return available[0]; } if (available.Count > 1) { choices = available; error = $"{Resources.Messages.BbG()}{voucherType}{Resources.Messages.Bbg()}"; return null; } return ResolveAccountName(settingKey, voucherType, company); }
    }
}
