/*
 * Works out reporting periods for a company from two named date settings, called the snapshot and
 * current sides here. Each side's start date comes from rows returned by
 * GstImporter.ImportRateDates, matched by name. Without such a row it comes from ClampDate or a
 * 30-day default, and it is capped at today. ResolveBounds computes both sides and writes them,
 * their combined period and the raw found dates into SettingStore under the active company.
 * ReadSavedPeriod and ReadSavedBounds read those settings back, so they reflect the last
 * ResolveBounds call, and GetOrderedPeriod folds the four bounds into one span.
 */
using Reporting2;
using WebHost;
using Resources;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Reconciliation
{
   public static class DateRanges
   {
        /// <summary>
        /// Passes voucherType as the only name to match, so the result is the date of the last row
        /// with that name and a value, or null when no row has one.
        /// </summary>
        public static DateTime? GetInvoiceDate(string company, string voucherType = "Tax Invoice")
      {
         if (!LoadStoredDates(company, voucherType, null).TryGetValue(voucherType, out DateTime? value))
            return null;
         return value;
      }

      /// <summary>
      /// Both setting names are read without a company argument, so each comes from the active
      /// company's scoped key or else the bare key.
      /// </summary>
      public static (DateTime from, DateTime to) GetDefaultPeriod(string company)
      {
            string snapshotCompany = SettingStore.GetSetting(Messages.agH(), Messages.s()) ?? Messages.aeV();
            string currentCompany = SettingStore.GetSetting(Messages.agh(), Messages.s()) ?? Messages.aeu();
         return GetOrderedPeriod(company, snapshotCompany, currentCompany);
      }

        /// <summary>
        /// Takes the earlier of the two start dates and the later of the two end dates. For
        /// example, a snapshot start 20 days ago and a current start 45 days ago give a span from
        /// 45 days ago to today.
        /// </summary>
        public static (DateTime from, DateTime to) GetOrderedPeriod(string company, string snapshotCompany, string currentCompany)
      {
         PeriodBounds ranges = ResolveBounds(company, snapshotCompany, currentCompany);
         DateTime from = ranges.Start <= ranges.End ? ranges.Start : ranges.End;
         DateTime to = ranges.Pivot >= ranges.Stamp ? ranges.Pivot : ranges.Stamp;
         return (from, to);
      }

      /// <summary>
      /// The second argument, or the active company when it is blank, goes in the middle of the
      /// key, and the first argument, trimmed, goes at its end after the same separator
      /// SettingStore uses.
      /// </summary>
      private static string BuildStorageKey(string company, string outlet)
      {
            string current = string.IsNullOrWhiteSpace(outlet) ? (SqliteStore.GetValue(Messages.J()) ?? Messages.s()).Trim() : outlet.Trim();
            return Messages.agI() + current + Messages.cu() + (company ?? Messages.s()).Trim();
      }

        public static DateTime? ParseStoredDate(string key, string company = null)
      {
         if (string.IsNullOrWhiteSpace(key))
            return null;

            string stored = SqliteStore.GetValue(BuildStorageKey(key, company));
         return TryParseStoredDate(stored, out DateTime parsed) ? parsed : (DateTime?)null;
      }

        /// <summary>
        /// Returns null for a blank key, a missing value or a date after today; the company tag is
        /// added only when a company is given.
        /// </summary>
        public static string FormatPeriodLabel(string key, DateTime? value, string company)
      {
         if (string.IsNullOrWhiteSpace(key) || !value.HasValue || value.Value.Date > DateTime.Today)
            return null;

            string tag = string.IsNullOrWhiteSpace(company) ? Messages.s() : Messages.Gg() + company.Trim() + Messages.Go();
            return $"{Messages.agi()}{key.Trim()}{Messages.aEs()}{tag}{Messages.agJ()}{value.Value.ToString(Messages.Nx(), CultureInfo.InvariantCulture)}{Messages.agj()}" + Messages.agK();
      }

      /// <summary>
      /// Uses the later of DataRefresher.GetRangeStart's result and the date from DataRefresher.getMinVoucherDate, both taken as dates,
      /// but never returns a day after today.
      /// </summary>
      public static DateTime ClampDate(string company, DateTime today)
      {
         today = today.Date;
         DateTime monthFloor = DataRefresher.GetRangeStart(today, company);
         DateTime? retention = DataRefresher.getMinVoucherDate(company);
         if (retention.HasValue && retention.Value.Date > monthFloor)
            monthFloor = retention.Value.Date;
         return monthFloor <= today ? monthFloor : today;
      }

        public static void RemoveSetting(string key, string company = null)
      {
         if (string.IsNullOrWhiteSpace(key))
            return;

            SqliteStore.SetValue(BuildStorageKey(key, company), Messages.s());
      }

        /// <summary>
        /// Writes nothing for a blank key or a null value, so an absent date never clears what is
        /// already stored.
        /// </summary>
        public static void StoreDate(string key, DateTime? value, string company = null)
      {
         if (string.IsNullOrWhiteSpace(key) || !value.HasValue)
            return;

            SqliteStore.SetValue(BuildStorageKey(key, company), value.Value.ToString(Messages.Bs(), CultureInfo.InvariantCulture));
      }

        /// <summary>
        /// Each side starts at today minus 29 days, which is a 30-day span counting today. A stored
        /// date replaces that start, capped at today. With no stored date and IsSettingBlank true,
        /// ClampDate is used instead. If anything throws, the error is logged and the dates set so
        /// far are returned.
        /// </summary>
        public static PeriodBounds ResolveBounds(string company, string snapshotCompany, string currentCompany)
      {
         DateTime today = DateTime.Today;
         DateTime snapshotFrom = today.AddDays(-29);
         DateTime currentFrom = snapshotFrom;
         try
         {
            Dictionary<string, DateTime?> stored = LoadStoredDates(company, snapshotCompany, currentCompany);
                stored.TryGetValue(snapshotCompany ?? Messages.s(), out DateTime? storedSnapshotFrom);
                stored.TryGetValue(currentCompany ?? Messages.s(), out DateTime? storedCurrentFrom);

            if (storedSnapshotFrom.HasValue)
            {
               snapshotFrom = storedSnapshotFrom.Value;
               if (snapshotFrom > today)
                  snapshotFrom = today;
            }
            else if (SettingsResolver.IsSettingBlank(snapshotCompany, company))
            {
               snapshotFrom = ClampDate(company, today);
            }

            if (storedCurrentFrom.HasValue)
            {
               currentFrom = storedCurrentFrom.Value;
               if (currentFrom > today)
                  currentFrom = today;
            }
            else if (SettingsResolver.IsSettingBlank(currentCompany, company))
            {
               currentFrom = ClampDate(company, today);
            }

            // SetSetting gets no company here, so these go to the active company's scoped keys.
            // The combined start is the earlier of the two sides, and every end is today.
            SettingStore.SetSetting(Messages.agk(), snapshotFrom.ToString(Messages.Bs(), CultureInfo.InvariantCulture));
            SettingStore.SetSetting(Messages.agL(), today.ToString(Messages.Bs(), CultureInfo.InvariantCulture));
            SettingStore.SetSetting(Messages.agl(), currentFrom.ToString(Messages.Bs(), CultureInfo.InvariantCulture));
            SettingStore.SetSetting(Messages.agM(), today.ToString(Messages.Bs(), CultureInfo.InvariantCulture));
            SettingStore.SetSetting(Messages.agm(), snapshotFrom <= currentFrom ? snapshotFrom.ToString(Messages.Bs(), CultureInfo.InvariantCulture) : currentFrom.ToString(Messages.Bs(), CultureInfo.InvariantCulture));
            SettingStore.SetSetting(Messages.agN(), today.ToString(Messages.Bs(), CultureInfo.InvariantCulture));
            SettingStore.SetSetting(Messages.agn(), storedSnapshotFrom?.ToString(Messages.Bs(), CultureInfo.InvariantCulture) ?? Messages.s());
            SettingStore.SetSetting(Messages.agO(), storedCurrentFrom?.ToString(Messages.Bs(), CultureInfo.InvariantCulture) ?? Messages.s());

            // Only dates actually found are written back, because StoreDate skips null values.
            StoreDate(snapshotCompany, storedSnapshotFrom, company);
            StoreDate(currentCompany, storedCurrentFrom, company);
         }
         catch (Exception ex)
         {
            PageFetcher.LogError(Messages.ago(), ex);
         }

         // Start and End hold the two start dates, and Pivot and Stamp hold the two end dates;
         // GetOrderedPeriod relies on this layout.
         return new PeriodBounds(snapshotFrom, today, currentFrom, today);
      }

        /// <summary>
        /// Keys are the given names untrimmed, while rows are matched by trimmed name ignoring
        /// case. Rows without a value are skipped. A name matching both sides counts for the
        /// snapshot side, and a later row overwrites an earlier one. Errors are logged and leave a
        /// partial or empty map.
        /// </summary>
        private static Dictionary<string, DateTime?> LoadStoredDates(string company, string snapshotCompany, string currentCompany)
      {
         Dictionary<string, DateTime?> stored = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);
         try
         {
            List<(string Name, string Key, DateTime? Value, string Outlet)> all = GstImporter.ImportRateDates(company);
            if (all == null)
               return stored;
            foreach ((string Name, string Key, DateTime? Value, string Outlet) row in all)
            {
               if (!row.Value.HasValue)
                  continue;
               if (!string.IsNullOrWhiteSpace(snapshotCompany) && row.Name.Trim().Equals(snapshotCompany.Trim(), StringComparison.OrdinalIgnoreCase))
                  stored[snapshotCompany] = row.Value;
               else if (!string.IsNullOrWhiteSpace(currentCompany) && row.Name.Trim().Equals(currentCompany.Trim(), StringComparison.OrdinalIgnoreCase))
                  stored[currentCompany] = row.Value;
            }
         }
         catch (Exception ex)
         {
            PageFetcher.LogError(Messages.agP(), ex);
         }

         return stored;
      }

      /// <summary>
      /// Reads the combined period saved by ResolveBounds. A missing or unparsable part falls back
      /// to the last 30 days ending today.
      /// </summary>
      public static (DateTime from, DateTime to) ReadSavedPeriod()
      {
            string storedFrom = SettingStore.GetSetting(Messages.agm(), Messages.s());
            string storedTo = SettingStore.GetSetting(Messages.agN(), Messages.s());
         DateTime from = TryParseStoredDate(storedFrom, out DateTime parsedFrom) ? parsedFrom : DateTime.Today.AddDays(-29);
         DateTime to = TryParseStoredDate(storedTo, out DateTime parsedTo) ? parsedTo : DateTime.Today;
         return (from, to);
      }

      /// <summary>
      /// Accepts only an exact match to one of three invariant-culture formats; anything else
      /// returns false.
      /// </summary>
      private static bool TryParseStoredDate(string value, out DateTime date)
      {
            return DateTime.TryParseExact(value ?? Messages.s(), new[] { Messages.Bs(), Messages.BU(), Messages.BB() }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
      }

      /// <summary>
      /// Each of the four bounds falls back on its own to the matching end of ReadSavedPeriod.
      /// </summary>
      public static PeriodBounds ReadSavedBounds()
      {
         (DateTime defaultFrom, DateTime defaultTo) = ReadSavedPeriod();
            string storedSnapshotFrom = SettingStore.GetSetting(Messages.agk(), Messages.s());
            string storedSnapshotTo = SettingStore.GetSetting(Messages.agL(), Messages.s());
            string storedCurrentFrom = SettingStore.GetSetting(Messages.agl(), Messages.s());
            string storedCurrentTo = SettingStore.GetSetting(Messages.agM(), Messages.s());
         DateTime snapshotFrom = TryParseStoredDate(storedSnapshotFrom, out DateTime parsedSnapshotFrom) ? parsedSnapshotFrom : defaultFrom;
         DateTime snapshotTo = TryParseStoredDate(storedSnapshotTo, out DateTime parsedSnapshotTo) ? parsedSnapshotTo : defaultTo;
         DateTime currentFrom = TryParseStoredDate(storedCurrentFrom, out DateTime parsedCurrentFrom) ? parsedCurrentFrom : defaultFrom;
         DateTime currentTo = TryParseStoredDate(storedCurrentTo, out DateTime parsedCurrentTo) ? parsedCurrentTo : defaultTo;
         return new PeriodBounds(snapshotFrom, snapshotTo, currentFrom, currentTo);
      }

      /// <summary>
      /// Holds two start/end pairs and does not check their order.
      /// </summary>
      public readonly struct PeriodBounds
      {
         private readonly DateTime start;
         private readonly DateTime pivot;
         private readonly DateTime end;
         private readonly DateTime stamp;

         public PeriodBounds(DateTime start, DateTime pivot, DateTime end, DateTime stamp)
         {
            this.start = start;
            this.pivot = pivot;
            this.end = end;
            this.stamp = stamp;
         }

         public DateTime Start => start;

         public DateTime Pivot => pivot;

         public DateTime End => end;

         public DateTime Stamp => stamp;
      }
   }
}
