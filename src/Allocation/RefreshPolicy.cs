/*
 * Chooses the date window to re-sync for a scope by combining three inputs: the coverage range
 * from ArticleIndex, the last sync time saved by MarkSynced, and the latest stored date read from
 * the local database. A caller gets the window from GetPeriodWindow and calls MarkSynced after
 * syncing, which resets the staleness clock.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using App.Strings;
using Ledger;

namespace Allocation;

public static class RefreshPolicy
{
    public const int LookbackDays = 90;
    /// <summary>
    /// 168 hours is seven days since the last sync; past that, the window becomes a full refresh.
    /// </summary>
    public const int StaleHours = 168;

    private static string SyncKey(string scope)
        => StringTable.SyncKeyPrefix() + scope;

    /// <summary>
    /// Example: the latest stored date is 10 days ago and the scope is not stale, so from is 100
    /// days ago. If coverage starts 60 days ago, the coverage start is used instead. When stale,
    /// from is always the coverage start, and the window always ends at the coverage end.
    /// </summary>
    public static (DateTime From, DateTime To, bool FullRefresh) GetPeriodWindow(string scope)
    {
        (DateTime, DateTime) coverage = ArticleIndex.GetCoverageRange(scope);
        // A scope never synced reads as DateTime.MinValue, so the difference is huge and the scope
        // counts as stale.
        bool stale = (DateTime.UtcNow - ReadLastSync(scope)).TotalHours >= StaleHours;
        DateTime? latest = ReadLatestDate(scope);
        // A latest date of today or later is replaced by today as the anchor.
        DateTime anchor = latest.HasValue && latest.Value < DateTime.Today ? latest.Value : DateTime.Today;
        DateTime from = anchor.AddDays(-LookbackDays);
        return (stale || from < coverage.Item1 ? coverage.Item1 : from, coverage.Item2, stale);
    }

    private static DateTime? ReadLatestDate(string scope)
    {
        try
        {
            using SqliteConnection cn = LocalDatabase.OpenConnection();
            using SqliteCommand cmd = cn.CreateCommand();
            cmd.CommandText = StringTable.LatestDateQuery();
            cmd.Parameters.AddWithValue(StringTable.DecodedString185(), scope);
            string value = cmd.ExecuteScalar() as string;
            // A missing, non-string or unparsable scalar yields null, and the window is then
            // anchored on today.
            if (value == null || !DateTime.TryParseExact(value, StringTable.DecodedString167(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
                return null;
            return parsed;
        }
        catch (Exception ex)
        {
            ServiceGateway.LogError(StringTable.LatestDateFailedMessage(), ex);
            return null;
        }
    }

    public static void MarkSynced(string scope)
        => LocalDatabase.SaveValue(SyncKey(scope), DateTime.UtcNow.ToString(StringTable.SyncTimeFormat(), CultureInfo.InvariantCulture));

    private static DateTime ReadLastSync(string scope)
    {
        DateTime parsed;
        // A missing or unreadable stored value is treated as never synced.
        if (!DateTime.TryParse(LocalDatabase.ReadValue(SyncKey(scope)), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
            return DateTime.MinValue;
        return parsed;
    }
}
