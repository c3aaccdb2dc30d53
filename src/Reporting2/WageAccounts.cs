/*
 * Looks up wage ledger names per company in the SQLite key-value store and reports saved wage
 * accounts that no longer match the company's ledgers. Values are written under a company-scoped
 * key built by CompanyKey, and an unscoped key is read as a fallback. A null company means the
 * current one read from the store; an empty string is used as given.
 */
using System;
using System.Collections.Generic;
using Reconciliation;
using WebHost;

namespace Reporting2
{
    public static class WageAccounts
    {
        public const string OutwardDebitKey = "Wages.Outward.Dr";
        public const string OutwardCreditKey = "Wages.Outward.Cr";
        public const string InwardDebitKey = "Wages.Inward.Dr";
        public const string InwardCreditKey = "Wages.Inward.Cr";

        /// <summary>
        /// These are the keys BuildWageLabels checks, in this order.
        /// </summary>
        public static readonly string[] WageAccountKeys = new string[]
        {
            Resources.Messages.avB(),
            Resources.Messages.avC()
        };

        public static string GetDefaultWageAccount(string company = null) { return CashAccounts.SelectAccount(company); }

        private static string CurrentCompany => SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s();

        private static string CompanyKey(string key, string company) => key + Resources.Messages.cu() + company;

        /// <summary>
        /// The company-scoped value wins and is returned without checking. The unscoped value is
        /// used only if it is not blank. When the company has ledgers, it must also match one after
        /// trimming and ignoring case, or the fallback is returned. With no ledgers loaded it is
        /// returned unchecked.
        /// </summary>
        public static string ResolveWageAccount(string key, string fallback = "", string company = null) { if (company == null) { company = CurrentCompany; } var candidate = SqliteStore.GetValue(CompanyKey(key, company)); if (!string.IsNullOrWhiteSpace(candidate)) { return candidate; } candidate = SqliteStore.GetValue(key); if (string.IsNullOrWhiteSpace(candidate)) { return fallback; } var ledgers = LedgerStore.LoadSecondaryNames(company); if (ledgers.Count == 0) { return candidate; } if (!ledgers.Exists(ledger => string.Equals((ledger ?? Resources.Messages.s()).Trim(), candidate.Trim(), StringComparison.OrdinalIgnoreCase))) { return fallback; } return candidate; }

        /// <summary>
        /// Writes only the company-scoped key, so the unscoped fallback is left untouched; a null
        /// value is stored as s().
        /// </summary>
        public static void SetWageAccount(string key, string value, string company = null) { if (company == null) { company = CurrentCompany; } SqliteStore.SetValue(CompanyKey(key, company), value ?? Resources.Messages.s()); }

        /// <summary>
        /// Lists label, By() and account for each wage key whose resolved account is not among the
        /// company's ledgers. The unscoped value is already checked against the same ledgers, so
        /// entries come mainly from company-scoped values. A blank company, a ledger load error or
        /// an empty ledger list returns no entries.
        /// </summary>
        public static List<string> BuildWageLabels(string company) { var labels = new List<string>(); if (string.IsNullOrWhiteSpace(company)) { return labels; } List<string> ledgers; try { ledgers = LedgerStore.LoadSecondaryNames(company); } catch { return labels; } if (ledgers.Count == 0) { return labels; } var knownLedgers = new HashSet<string>(ledgers, StringComparer.OrdinalIgnoreCase); foreach (var key in WageAccountKeys) { var account = ResolveWageAccount(key, Resources.Messages.s(), company); if (string.IsNullOrWhiteSpace(account) || knownLedgers.Contains(account)) { continue; } labels.Add(GetWageLabel(key) + Resources.Messages.By() + account); } return labels; }

        /// <summary>
        /// Maps a wage key to its display label; any key not matched gets the Bbi() label.
        /// </summary>
        private static string GetWageLabel(string key)
        {
            if (key == Resources.Messages.avB()) { return Resources.Messages.BbH(); }
            if (key == Resources.Messages.avD()) { return Resources.Messages.Bbh(); }
            if (key == Resources.Messages.avC()) { return Resources.Messages.BbI(); }
            return Resources.Messages.Bbi();
        }
    }
}
