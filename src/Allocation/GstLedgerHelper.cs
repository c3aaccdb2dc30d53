using System;
using System.Collections.Generic;
using App.Strings;
using Ledger;

namespace Allocation
{
    /// <summary>
    /// Keeps the GST and round-off ledgers last chosen for a company profile.
    /// </summary>
    public static class GstLedgerHelper
    {
        /// <summary>Settings-key suffix for the persisted Cgst ledger choice.</summary>
        public const string CgstLedgerName = "Gst.CgstLedger";

        /// <summary>Settings-key suffix for the persisted Sgst ledger choice.</summary>
        public const string SgstLedgerName = "Gst.SgstLedger";

        /// <summary>Settings-key suffix for the persisted Round-Off ledger choice.</summary>
        public const string RoundOffLedgerName = "Gst.RoundOffLedger";

        private static string BaseKey(string suffix, string profileName)
            => suffix + StringTable.DecodedString168() + (profileName ?? StringTable.DecodedString35()).Trim();

        /// <summary>
        /// Company key root read from the local settings database; used as the
        /// profile when none is given.
        /// </summary>
        private static string LedgerCompanyRoot()
            => (LocalDatabase.ReadValue(StringTable.DecodedString16()) ?? StringTable.DecodedString35()).Trim();

        /// <summary>
        /// Returns the persisted ledger for <paramref name="suffix"/>, or "" when
        /// nothing is saved yet or the saved ledger does not belong to the profile.
        /// </summary>
        /// <param name="suffix">Settings-key suffix.</param>
        /// <param name="profileName">Profile name; <see langword="null"/> / blank resolves to the company root.</param>
        /// <returns>The trimmed value, or an empty string.</returns>
        public static string GetLedgerName(string suffix, string profileName = null)
        {
            profileName = string.IsNullOrWhiteSpace(profileName) ? LedgerCompanyRoot() : profileName.Trim();
            if (profileName.Length > 0)
            {
                var v = LifeCycles(LocalDatabase.ReadValue(BaseKey(suffix, profileName)));
                if (v.Length > 0) return v;
            }

            var profileRoot = LifeCycles(LocalDatabase.ReadValue(suffix));
            if (profileRoot.Length == 0 || profileName.Length == 0) return profileRoot;

            // A globally stored ledger only counts when it is among the ledgers
            // known for this profile; otherwise nothing is returned.
            System.Collections.Generic.List<string> names;
            if (GstCandidates.HasCandidates(profileName))
            {
                names = suffix == StringTable.qJ() ? GstCandidates.LoadFirstCandidates(profileName) : suffix == StringTable.qj() ? GstCandidates.LoadSecondCandidates(profileName) : GstCandidates.LoadThirdCandidates(profileName);
            }
            else
            {
                names = LedgerQueries.GetGroupNames(profileName);
                if (names.Count == 0) return profileRoot;
            }

            if (!names.Exists(m => string.Equals((m ?? StringTable.DecodedString35()).Trim(), profileRoot, StringComparison.OrdinalIgnoreCase)))
                return StringTable.DecodedString35();
            return profileRoot;
        }

        /// <summary>
        /// Trims the value and treats the reserved placeholder value as empty.
        /// </summary>
        private static string LifeCycles(string value)
        {
            value = (value ?? StringTable.DecodedString35()).Trim();
            if (!value.Equals(StringTable.Qg(), StringComparison.OrdinalIgnoreCase)) return value;
            return StringTable.DecodedString35();
        }

        /// <summary>
        /// Returns the saved CGST ledger for the profile.
        /// </summary>
        public static string GetCgstLedger(string profileName = null) => GetLedgerName(StringTable.qJ(), profileName);

        /// <summary>
        /// Returns the saved SGST ledger for the profile.
        /// </summary>
        public static string GetSgstLedger(string profileName = null) => GetLedgerName(StringTable.qj(), profileName);

        /// <summary>
        /// Returns the saved round-off ledger for the profile.
        /// </summary>
        public static string GetRoundOffLedger(string profileName = null) => GetLedgerName(StringTable.qK(), profileName);

        /// <summary>
        /// Persists <paramref name="ledger"/> under the profile-scoped key for
        /// <paramref name="suffix"/>; a blank value is ignored.
        /// </summary>
        /// <param name="suffix">Settings-key suffix.</param>
        /// <param name="ledger">The ledger name to persist.</param>
        /// <param name="profileName">Profile name; <see langword="null"/> / blank resolves to the company root.</param>
        public static void SetLedgerName(string suffix, string ledger, string profileName = null)
        {
            ledger = LifeCycles(ledger);
            if (ledger.Length == 0) return;

            profileName = string.IsNullOrWhiteSpace(profileName) ? LedgerCompanyRoot() : profileName.Trim();
            if (profileName.Length > 0)
                LocalDatabase.SaveValue(BaseKey(suffix, profileName), ledger);
            else
                LocalDatabase.SaveValue(suffix, ledger);
        }
    }
}
