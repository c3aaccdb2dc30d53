/*
 * Works out which ledger a company's cash vouchers default to. ListAccounts reads ledger names
 * from LedgerStore for the groups in AccountSources and cleans them up. SelectAccount and
 * HasNoMatchingAccount compare that list with the choice that SaveDefaultAccount stores in
 * SqliteStore under a per-company key. Every entry point treats a blank company as the active
 * company read from the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WebHost;

namespace Reconciliation
{
    public static class CashAccounts
    {
        private const string CashLedgerKey = "Voucher.CashLedger";
        public const string CashAccountName = "Cash";

        /// <summary>
        /// The key is a fixed resource prefix followed by the company name exactly as given, so
        /// callers trim the name first.
        /// </summary>
        private static string SettingKey(string company) { return Resources.Messages.OJ() + company; }

        private static string ActiveCompany => (SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s()).Trim();

        public static List<string> ListAccounts(string company = null)
        {
            company = string.IsNullOrWhiteSpace(company) ? ActiveCompany : company.Trim();

            // Blank names are dropped, and names that differ only in case collapse to the first
            // one seen. The list is then sorted ignoring case, which keeps the candidates[0]
            // fallback stable.
            return LedgerStore.LoadNamesInGroups(company, AccountSources)
                .Where(aa => !string.IsNullOrWhiteSpace(aa))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(aa => aa, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static string SelectAccount(string company = null)
        {
            company = string.IsNullOrWhiteSpace(company) ? ActiveCompany : company.Trim();
            var preselected = (SqliteStore.GetValue(SettingKey(company)) ?? Resources.Messages.s()).Trim();
            var candidates = ListAccounts(company);

            // A stored choice wins only while it still names a current ledger, compared ignoring
            // case, and it is returned with its stored casing.
            if (preselected.Length > 0 && candidates.Any(aa => string.Equals(aa, preselected, StringComparison.OrdinalIgnoreCase)))
                return preselected;

            if (candidates.Count == 1)
                return candidates[0];

            // With no ledgers, the resource default name is returned even though it is not among
            // the candidates.
            if (candidates.Count == 0)
                return Resources.Messages.Oj();

            return candidates.FirstOrDefault(aa => string.Equals(aa, Resources.Messages.Oj(), StringComparison.OrdinalIgnoreCase)) ?? candidates[0];
        }

        public static void SaveDefaultAccount(string account, string host = null)
        {
            host = string.IsNullOrWhiteSpace(host) ? ActiveCompany : host.Trim();
            SqliteStore.SetValue(SettingKey(host), (account ?? Resources.Messages.s()).Trim());
        }

        public static bool HasNoMatchingAccount(string company = null)
        {
            company = string.IsNullOrWhiteSpace(company) ? ActiveCompany : company.Trim();
            var preselected = (SqliteStore.GetValue(SettingKey(company)) ?? Resources.Messages.s()).Trim();
            var candidates = ListAccounts(company);
            // With zero or one candidate SelectAccount always has an answer. So only two or more
            // candidates with no stored match count as unmatched, and an empty stored value counts
            // as no match.
            if (candidates.Count <= 1)
                return false;

            return !candidates.Any(aa => string.Equals(aa, preselected, StringComparison.OrdinalIgnoreCase));
        }

        public static readonly string[] AccountSources = new[] { Resources.Messages.OK() };
    }
}
