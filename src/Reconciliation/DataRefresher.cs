/*
 * A company's book dates and the financial years they imply. GstImporter stores each company's
 * books-from and starting-from dates as the accounting package reports them; a financial year
 * starts on the starting-from day and month, and on 1 April when none is known.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using WebHost;

namespace Reconciliation
{
    public static class DataRefresher
    {
        private const string KeyPrefix = "company_dates.";
        private static readonly Dictionary<string, (DateTime? BooksFrom, DateTime? StartingFrom)> Cache = new Dictionary<string, (DateTime?, DateTime?)>(StringComparer.OrdinalIgnoreCase);

        public static void StoreDates(string company, string booksFrom, string startingFrom)
        {
            if (string.IsNullOrWhiteSpace(company)) return;
            DateTime? books = ColumnFormatter.E(booksFrom);
            DateTime? starting = ColumnFormatter.E(startingFrom);
            SqliteStore.SetValue(KeyPrefix + company.Trim(), Format(books) + "|" + Format(starting));
            lock (Cache) Cache[company.Trim()] = (books, starting);
        }

        private static string Format(DateTime? date) => date?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? string.Empty;

        private static (DateTime? BooksFrom, DateTime? StartingFrom) Dates(string company)
        {
            company = (company ?? string.Empty).Trim();
            lock (Cache)
                if (Cache.TryGetValue(company, out var cached)) return cached;
            string[] parts = (company.Length == 0 ? null : SqliteStore.GetValue(KeyPrefix + company))?.Split('|') ?? new string[0];
            var dates = (parts.Length > 0 ? ColumnFormatter.E(parts[0]) : null, parts.Length > 1 ? ColumnFormatter.E(parts[1]) : null);
            lock (Cache) Cache[company] = dates;
            return dates;
        }

        // Forgets what was read, so the next question reads the store again.
        public static void Reset()
        {
            lock (Cache) Cache.Clear();
        }

        public static void NotifyChanged() => Reset();

        // The start of the financial year, beginning on the given month and day, that holds date.
        public static DateTime FiscalYearStart(DateTime date, int month, int day)
        {
            var start = new DateTime(date.Year, month, Math.Min(day, DateTime.DaysInMonth(date.Year, month)));
            return date.Date >= start ? start : start.AddYears(-1);
        }

        public static DateTime GetRangeStart(DateTime date, string company)
        {
            DateTime? starting = Dates(company).StartingFrom;
            return starting.HasValue ? FiscalYearStart(date, starting.Value.Month, starting.Value.Day) : FiscalYearStart(date, 4, 1);
        }

        public static DateTime GetPeriodStart(DateTime date, string company) => GetRangeStart(date, company);

        // The last day of the company's financial year that holds date.
        public static DateTime GetRangeEnd(DateTime date, string company) => GetRangeStart(date, company).AddYears(1).AddDays(-1);

        // The day the company's books begin, when known.
        public static DateTime? getMinVoucherDate(string company) => Dates(company).BooksFrom;

        // The latest date among the company's vouchers that CacheStore keeps, deleted ones aside;
        // null while none is kept (the table is made with the first one).
        public static DateTime? getMaxVoucherDate(string company)
        {
            try
            {
                using (var connection = SqliteStore.OpenConnection())
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT MAX(date) FROM cache_voucher WHERE company = $company AND deleted = 0";
                    command.Parameters.AddWithValue("$company", company ?? string.Empty);
                    return ColumnFormatter.E(command.ExecuteScalar() as string);
                }
            }
            catch (SqliteException)
            {
                return null;
            }
        }
    }
}
