/*
 * Gathers, for one company, the ledger names, stored settings, numeric limits, two date ranges and
 * record lists that a later step needs, and packs them into a WordEntry. Build drives everything
 * through static calls and keeps no state of its own. Each value falls back in steps: first a
 * saved setting, then a ledger lookup, then a StringTable default. Dates that are missing from the
 * settings are filled in from ReportPeriods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Accounting;
using App.Strings;

namespace Allocation
{
    public static class EntryBuilder
    {
        /// <summary>
        /// Uses the saved ledger if it matches an existing ledger name, otherwise the fallback if
        /// that matches, otherwise the first ledger. For example, with ledgers ["Sales","Freight"],
        /// a saved value of "misc" and a fallback of "freight", the result is "Freight". When the
        /// company has no ledgers, neither value can be checked, so the saved text is returned if
        /// it is not empty and the fallback otherwise.
        /// </summary>
        public static string PickCandidate(string company, string settingKey, string fallback)
        {
            List<string> candidates = LedgerQueries.GetLedgerNamesOrFallback(company);
            // The ?? means Trim never runs on a null returned by GetSetting.
            string saved = (SettingsStore.GetSetting(settingKey, StringTable.DecodedString35(), company) ?? StringTable.DecodedString35()).Trim();
            if (candidates.Count == 0)
            {
                if (saved.Length > 0)
                    return saved;
                return fallback;
            }
            // The match returns the candidate's own casing, so a saved "sales" comes back as
            // "Sales".
            return FindMatch(saved, candidates) ?? FindMatch(fallback, candidates) ?? candidates[0];
        }
        public static WordEntry Build(string company)
        {
            // The round-off chain below ends in RoundOffDefault rather than the name it used for
            // the lookup, unlike the CGST and SGST chains.
            string cgst = NullIfBlank(GstLedgerHelper.GetCgstLedger(null)) ?? LedgerQueries.GetLedgerNamesByGroupAndParent(company, StringTable.CgstName()).FirstOrDefault() ?? StringTable.CgstName();
            string sgst = NullIfBlank(GstLedgerHelper.GetSgstLedger(null)) ?? LedgerQueries.GetLedgerNamesByGroupAndParent(company, StringTable.SgstName()).FirstOrDefault() ?? StringTable.SgstName();
            string roundOff = NullIfBlank(GstLedgerHelper.GetRoundOffLedger(null)) ?? LedgerQueries.GetLedgerNamesByGroupAndParent(company, StringTable.RoundOffName()).FirstOrDefault() ?? StringTable.RoundOffDefault();
            string positiveLedger = PickCandidate(company, StringTable.PositiveAmountKey(), StringTable.PositiveAmountDefault());
            string otherLedger = PickCandidate(company, StringTable.OtherAmountKey(), StringTable.OtherAmountDefault());
            string positiveSetting = KeyValueStore.GetSetting(positiveLedger, company);
            // When both picks name the same ledger, ignoring case, the setting is read once and
            // shared.
            string otherSetting = string.Equals(positiveLedger, otherLedger, StringComparison.OrdinalIgnoreCase) ? positiveSetting : KeyValueStore.GetSetting(otherLedger, company);
            // A limit that is missing or is not a number falls back to 49000 or 2500.
            double firstLimit = ReadNumber(StringTable.DecodedString8(), 49000d);
            double secondLimit = ReadNumber(StringTable.SecondLimitKey(), 2500d);
            DateTime firstStart = ParseDate(SettingsStore.GetSetting(StringTable.FirstStartKey(), StringTable.DecodedString35(), null));
            DateTime firstEnd = ParseDate(SettingsStore.GetSetting(StringTable.FirstEndKey(), StringTable.DecodedString35(), null));
            DateTime secondStart = ParseDate(SettingsStore.GetSetting(StringTable.SecondStartKey(), StringTable.DecodedString35(), null));
            DateTime secondEnd = ParseDate(SettingsStore.GetSetting(StringTable.SecondEndKey(), StringTable.DecodedString35(), null));
            // ReportPeriods is queried only when at least one date failed to parse. Only those
            // dates are replaced, so any date parsed from the settings is kept.
            if (firstStart == default(DateTime) || firstEnd == default(DateTime) || secondStart == default(DateTime) || secondEnd == default(DateTime))
            {
                ReportPeriods.PeriodPair periods = ReportPeriods.LoadPeriodRange(company, positiveLedger, otherLedger);
                if (firstStart == default(DateTime)) firstStart = periods.FirstStart;
                if (firstEnd == default(DateTime)) firstEnd = periods.FirstEnd;
                if (secondStart == default(DateTime)) secondStart = periods.SecondStart;
                if (secondEnd == default(DateTime)) secondEnd = periods.SecondEnd;
            }
            List<LedgerEntry> billReferences = LedgerQueries.GetBillReferences(company);
            List<LedgerSummary> stockRecords = LedgerQueries.GetStockRecords(company);
            List<AccountRecord> closingRecords = LedgerQueries.GetClosingRecords(company);
            string defaultGroup = LedgerQueries.ResolveDefaultGroup(null);
            // With no stock records, or a null Status, this falls back to DefaultCurrency.
            if (string.IsNullOrWhiteSpace(defaultGroup))
                defaultGroup = stockRecords.FirstOrDefault()?.Status ?? StringTable.DefaultCurrency();
            // Headword holds the company; Reading, Kana and Romanization hold the CGST, SGST and
            // round-off ledgers; Pronunciation and PartOfSpeech hold the two picked ledgers; the
            // four dates hold the two periods in order.
            return new WordEntry
            {
                Headword = company,
                Reading = cgst,
                Kana = sgst,
                Romanization = roundOff,
                Pronunciation = positiveLedger,
                PartOfSpeech = otherLedger,
                CreatedOn = firstStart,
                UpdatedOn = firstEnd,
                ExpiresOn = secondStart,
                CheckedOn = secondEnd,
                Score = firstLimit,
                Weight = secondLimit,
                Notes = defaultGroup,
                Domain = positiveSetting,
                Level = otherSetting,
                Senses = billReferences,
                Examples = stockRecords,
                Links = closingRecords
            };
        }
        private static double ReadNumber(string key, double fallback)
        {
            double value;
            // NumberStyles.Any with the invariant culture accepts thousands separators, so "1,200"
            // is read as 1200.
            if (double.TryParse(SettingsStore.GetSetting(key, StringTable.DecodedString35(), null), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
                return value;
            return fallback;
        }
        /// <summary>
        /// Returns default(DateTime) for blank text or text that does not fit the exact format.
        /// Build treats that value as "not set", so a stored DateTime.MinValue would also be
        /// replaced.
        /// </summary>
        private static DateTime ParseDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return default(DateTime);
            DateTime value;
            if (DateTime.TryParseExact(text, StringTable.DecodedString106(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out value))
                return value;
            return default(DateTime);
        }
        /// <summary>A saved ledger is "" when none is saved; null lets the lookups after it run.</summary>
        private static string NullIfBlank(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        /// <summary>
        /// Returns the first candidate equal to target, ignoring case, or null so the ?? chain in
        /// PickCandidate moves on.
        /// </summary>
        private static string FindMatch(string target, List<string> candidates)
        {
            return candidates.FirstOrDefault(delegate (string candidate)
            {
                return string.Equals(candidate, target, StringComparison.OrdinalIgnoreCase);
            });
        }
    }
    /// <summary>
    /// Plain holder filled by Build; it does no checks, and list properties may hold whatever the
    /// queries returned.
    /// </summary>
    public class WordEntry
    {
        public string Headword { get; set; }
        public string Reading { get; set; }
        public string Kana { get; set; }
        public string Romanization { get; set; }
        public string Pronunciation { get; set; }
        public string PartOfSpeech { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime UpdatedOn { get; set; }
        public DateTime ExpiresOn { get; set; }
        public DateTime CheckedOn { get; set; }
        public double Score { get; set; }
        public double Weight { get; set; }
        public string Notes { get; set; }
        public string Domain { get; set; }
        public string Level { get; set; }
        /// <summary>
        /// Senses holds bill references, Examples holds stock records and Links holds closing
        /// records.
        /// </summary>
        public List<LedgerEntry> Senses { get; set; }
        public List<LedgerSummary> Examples { get; set; }
        public List<AccountRecord> Links { get; set; }
    }
}
