/*
 * Decides how far back cached vouchers for a company are fetched and runs that fetch through
 * CacheStore. GetFetchWindow normally picks a window reaching 90 days back from today, or from an
 * earlier configured end. It switches to the whole calendar range once enough time has passed
 * since both the last full refresh and the last failed attempt. FetchWindowed then either loads
 * the window in one call or, in the full case, loads it year by year. On success it records a
 * refresh stamp and on failure a retry stamp, and these stamps gate the next switch.
 */
using WebHost;
using Resources;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Reconciliation
{
   public static class FetchScheduler
   {
      public const int LookbackDays = 90;
      /// <summary>
      /// 168 hours is seven days, so a successful full refetch is not repeated for a week, and a
      /// failed one is not retried for 24 hours.
      /// </summary>
      public const int MinRefreshHours = 168;
      public const int MinRetryHours = 24;

        private static string RefreshKey(string company)
      {
            return Messages.afR() + company;
      }

        private static string RetryKey(string company)
      {
            return Messages.afS() + company;
      }

      /// <summary>
      /// Expiry needs both gaps to be reached: for example, 200 hours since the refresh but 10
      /// since the retry stamp is not expired. A stamp never written reads as DateTime.MinValue,
      /// which makes its gap huge. The recent start never precedes the calendar start, and the end
      /// is always the calendar end.
      /// </summary>
      public static (DateTime chunkFrom, DateTime chunkTo, bool tallyReachbackExpired) GetFetchWindow(string company)
      {
         (DateTime from, DateTime to) calendar = CacheStore.GetDateWindow(company);
         bool expired = (DateTime.UtcNow - LastRefreshUtc(company)).TotalHours >= MinRefreshHours
            && (DateTime.UtcNow - ReadUtcStamp(RetryKey(company))).TotalHours >= MinRetryHours;
         DateTime? stored = ReadConfiguredEnd(company);
         // A configured end only takes effect when it is before today.
         DateTime today = stored.HasValue && stored.Value < DateTime.Today ? stored.Value : DateTime.Today;
         DateTime daemonFrom = today.AddDays(-LookbackDays);
         DateTime chunkFrom = expired || daemonFrom < calendar.from ? calendar.from : daemonFrom;
         return (chunkFrom, calendar.to, tallyReachbackExpired: expired);
      }

      /// <summary>
      /// Returns null unless the query yields a string in the exact Messages.BU() format; query
      /// errors are logged and also give null.
      /// </summary>
      private static DateTime? ReadConfiguredEnd(string company)
      {
         try
         {
            using (var connection = SqliteStore.OpenConnection())
            using (var command = connection.CreateCommand())
            {
               command.CommandText = Messages.agp();
               command.Parameters.AddWithValue(Messages.cv(), company);
               if (!(command.ExecuteScalar() is string storedTo) ||
                   !DateTime.TryParseExact(storedTo, Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime to))
                  return null;
               return to;
            }
         }
         catch (Exception ex)
         {
            PageFetcher.LogError(Messages.agQ(), ex);
            return null;
         }
      }

        public static void MarkFetched(string company)
      {
            SqliteStore.SetValue(RefreshKey(company), DateTime.UtcNow.ToString(Messages.PF(), CultureInfo.InvariantCulture));
      }

      private static DateTime LastRefreshUtc(string company)
      {
         return ReadUtcStamp(RefreshKey(company));
      }

      /// <summary>
      /// Round-trip parsing keeps the UTC kind written by MarkFetched; a missing or unreadable
      /// value gives DateTime.MinValue.
      /// </summary>
      private static DateTime ReadUtcStamp(string key)
      {
         return DateTime.TryParse(SqliteStore.GetValue(key), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value)
            ? value
            : DateTime.MinValue;
      }

        /// <summary>
        /// Chunks are one year less a day, with the last one cut at chunkTo, so a window of two and
        /// a half years gives two full chunks and a half-year chunk. Chunks without records are
        /// skipped. A window whose start is after its end loads nothing and still counts as
        /// success.
        /// </summary>
        public static CacheStore.Criteria FetchWindowed(string company, (DateTime chunkFrom, DateTime chunkTo, bool tallyReachbackExpired) window)
      {
         if (!window.tallyReachbackExpired)
            return CacheStore.LoadPeriodSummary(company, window.chunkFrom, window.chunkTo, true);

         CacheStore.Criteria result = new CacheStore.Criteria();
            List<string> failedChecks = new List<string>();
         for (DateTime year = window.chunkFrom; year <= window.chunkTo; year = year.AddYears(1))
         {
            DateTime yearEnd = year.AddYears(1).AddDays(-1);
            if (yearEnd > window.chunkTo)
               yearEnd = window.chunkTo;
            if (!HasRecordsInRange(company, year, yearEnd))
               continue;

            CacheStore.Criteria yearResult = CacheStore.LoadPeriodSummary(company, year, yearEnd, true);
            // Score and weight are summed for every loaded chunk, failed or not. The counters,
            // messages and results below come only from chunks whose Keyword equals Messages.ar().
            result.MinimumScore = result.MinimumScore + yearResult.MinimumScore;
            result.Weight = result.Weight + yearResult.Weight;
            if (yearResult.Keyword != Messages.ar())
            {
               failedChecks.Add(year.ToString(Messages.sC(), CultureInfo.InvariantCulture) + Messages.iE() + yearEnd.ToString(Messages.sC(), CultureInfo.InvariantCulture) + Messages.By() + (yearResult.Category ?? Messages.s()).Split('\n')[0]);
               continue;
            }
            result.RowsScanned = result.RowsScanned + yearResult.RowsScanned;
            result.RowsWritten = result.RowsWritten + yearResult.RowsWritten;
            result.RowsSkipped = result.RowsSkipped + yearResult.RowsSkipped;
            result.Messages.AddRange(yearResult.Messages);
            result.ErrorCount = result.ErrorCount + yearResult.ErrorCount;
            result.RetryCount = result.RetryCount + yearResult.RetryCount;
            result.Results.AddRange(yearResult.Results);
         }
         // Only a run with no failed chunk updates the refresh stamp. Otherwise the retry stamp is
         // written and the old refresh stamp is kept, so recent-window fetches are used for 24
         // hours before another full attempt.
         if (failedChecks.Count == 0)
         {
            MarkFetched(company);
            return result;
         }
         result.Keyword = Messages.ah();
         result.Category = Messages.agq() + string.Join(Messages.GC(), failedChecks) + Messages.agR();
         SqliteStore.SetValue(RetryKey(company), DateTime.UtcNow.ToString(Messages.PF(), CultureInfo.InvariantCulture));
         return result;
      }

      private static bool HasRecordsInRange(string company, DateTime from, DateTime to)
      {
         try
         {
            using (var connection = SqliteStore.OpenConnection())
            using (var command = connection.CreateCommand())
            {
               command.CommandText = Messages.agr();
               command.Parameters.AddWithValue(Messages.cv(), company);
               command.Parameters.AddWithValue(Messages.dG(), from.ToString(Messages.BU(), CultureInfo.InvariantCulture));
               command.Parameters.AddWithValue(Messages.agS(), to.ToString(Messages.BU(), CultureInfo.InvariantCulture));
               return command.ExecuteScalar() != null;
            }
         }
         catch (Exception ex)
         {
            PageFetcher.LogError(Messages.ags(), ex);
            // Treating an error as having records means the chunk is still loaded rather than
            // skipped.
            return true;
         }
      }
   }
}
