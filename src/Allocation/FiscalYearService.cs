using System;
using System.Globalization;
using System.Xml;
using App.Strings;
using Ledger;

namespace Allocation
{
    /// <summary>
    /// Resolves accounting period boundaries from company metadata.
    /// </summary>
    public static class FiscalYearService
    {
        private const string FinancialYearFromMetaKey = "Company.FinancialYearFrom";
        private const string BooksFromMetaKey = "Company.BooksFrom";

        /// <summary>
        /// Persists company financial year begin and books begin dates to the company settings.
        /// </summary>
        /// <param name="company">Company name; ignored when blank.</param>
        /// <param name="financialYearFrom">Display-format financial year begin date; unparseable values are skipped.</param>
        /// <param name="booksFrom">Display-format books begin date; unparseable values are skipped.</param>
        public static void SaveYearDates(string company, string financialYearFrom, string booksFrom)
        {
            if (string.IsNullOrWhiteSpace(company))
            {
                return;
            }

            if (TryParseDisplayDate(financialYearFrom, out DateTime fromDate))
            {
                SettingsStore.SetSetting(
                    StringTable.GetString1221(),
                    fromDate.ToString(StringTable.DecodedString167(), CultureInfo.InvariantCulture),
                    company);
            }

            if (TryParseDisplayDate(booksFrom, out DateTime booksDate))
            {
                SettingsStore.SetSetting(
                    StringTable.GetString1222(),
                    booksDate.ToString(StringTable.DecodedString167(), CultureInfo.InvariantCulture),
                    company);
            }
        }

        /// <summary>
        /// Fetches the company list from the service and stores the financial year begin and
        /// books begin dates of every named company with a valid financial year date.
        /// Returns the number of companies that were updated.
        /// </summary>
        public static int ImportCompanies()
        {
            try
            {
                string xml = ServiceGateway.SendMonitored(StringTable.GetString1223(), ServiceGateway.LongTimeout);
                if (string.IsNullOrWhiteSpace(xml)
                    || xml.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return 0;
                }

                int updated = 0;
                foreach (XmlElement comp in TextHelper.SelectAttributedElements(TextHelper.ParseXml(xml), StringTable.CachedString642()))
                {
                    string name = comp.GetAttribute(StringTable.DecodedString258()).Trim();
                    string fy   = TextHelper.GetChildText(comp, StringTable.GetString1224());
                    if (name.Length == 0 || !TryParseDisplayDate(fy, out _))
                    {
                        continue;
                    }
                    SaveYearDates(name, fy, TextHelper.GetChildText(comp, StringTable.GetString1225()));
                    updated++;
                }

                return updated;
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.GetString1226(), ex);
                return 0;
            }
        }

        /// <summary>
        /// Gets the stored financial year begin date for the company.
        /// </summary>
        public static DateTime? GetFinancialYearFrom(string companyName = null)
        {
            return ResolveCompanyDateMetadata(StringTable.GetString1221(), companyName);
        }

        /// <summary>
        /// Gets the stored books begin date for the company.
        /// </summary>
        public static DateTime? GetBooksFrom(string companyName = null)
        {
            return ResolveCompanyDateMetadata(StringTable.GetString1222(), companyName);
        }

        /// <summary>
        /// Determines the financial year start date relative to a specific reference date,
        /// using the financial year begin date stored in company metadata.
        /// Falls back to April 1 when no financial year begin date is configured.
        /// </summary>
        public static DateTime GetFinancialYearStart(DateTime referenceDate, string companyName = null)
        {
            DateTime? financialYearFrom = GetFinancialYearFrom(companyName);
            return GetPeriodStart(
                referenceDate,
                financialYearFrom.HasValue ? financialYearFrom.Value.Month : 4,
                financialYearFrom.HasValue ? financialYearFrom.Value.Day : 1);
        }

        /// <summary>
        /// Determines the financial year end date relative to a specific reference date:
        /// the day before the next financial year starts.
        /// </summary>
        public static DateTime GetFinancialYearEnd(DateTime referenceDate, string companyName = null)
        {
            DateTime fyStart = GetFinancialYearStart(referenceDate, companyName);
            return fyStart.AddYears(1).AddDays(-1);
        }

        /// <summary>
        /// Derives the start of the accounting period where the specified fiscal period boundary
        /// is applied to the reference date, yielding the last boundary point that falls on or before.
        /// </summary>
        public static DateTime GetPeriodStart(DateTime referenceDate, int boundaryMonth, int boundaryDay)
        {
            referenceDate = referenceDate.Date;
            DateTime candidate = BuildBoundary(referenceDate.Year, boundaryMonth, boundaryDay);
            if (candidate <= referenceDate)
            {
                return candidate;
            }

            return BuildBoundary(referenceDate.Year - 1, boundaryMonth, boundaryDay);
        }

        /// <summary>
        /// Resolves a display-format date meta key for the company.
        /// </summary>
        private static DateTime? ResolveCompanyDateMetadata(string key, string companyName)
        {
            string value = SettingsStore.GetSetting(key, StringTable.DecodedString35(), companyName) ?? StringTable.DecodedString35();
            if (!TryParseDisplayDate(value, out DateTime result))
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Parses a display-format date string exactly; a null value is treated as the default text.
        /// </summary>
        /// <param name="value">Display-format date string to parse.</param>
        /// <param name="result">The parsed <see cref="DateTime"/> on success.</param>
        /// <returns><c>true</c> when <paramref name="value"/> matched the display format exactly.</returns>
        private static bool TryParseDisplayDate(string value, out DateTime result)
        {
            return DateTime.TryParseExact(
                (value ?? StringTable.DecodedString35()).Trim(),
                StringTable.DecodedString167(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out result);
        }

        private static DateTime BuildBoundary(int year, int month, int day)
        {
            return new DateTime(year, month, Math.Min(day, DateTime.DaysInMonth(year, month)));
        }
    }
}
