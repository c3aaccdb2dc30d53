/*
 * Keeps background syncing going: a steady timer and a one-shot retry timer both call RunRefresh,
 * and RequestRefresh pulls the steady timer forward when the live connection or other code asks
 * for a sync. RunRefresh takes the shared sync lock from AutoSync and the local running flag, runs
 * the books report and pending dates, then arms the retry timer. When the user is active or the
 * lock is held, a request is kept alive by setting its flag again and rescheduling 3 s later.
 * Start must be called before requests have any effect, because until then both timers are null.
 */
using Reporting2;
using WebHost;

namespace Reconciliation;

/// <summary>
/// Background refresher. Runs a steady timer plus a one-shot retry timer and
/// coalesces refresh requests raised elsewhere (see <see cref="RequestRefresh"/>).
/// While the user is busy in the accounting app, or another sync holds the lock,
/// a requested refresh is postponed by a few seconds instead of being dropped.
/// </summary>
public static class RefreshScheduler
{
    /// <summary>
    /// First fires 20 s after Start, then every AutoInterval; RequestRefresh and RunRefresh move
    /// its next due time without changing the period.
    /// </summary>
    private static System.Threading.Timer autoTimer;

    /// <summary>Set to 1 when a refresh has been requested and not yet handled.</summary>
    private static int refreshRequested;

    /// <summary>
    /// Created disarmed; only RunRefresh arms it, once, with the delay from GetNextRetryDelay.
    /// </summary>
    private static System.Threading.Timer retryTimer;

    /// <summary>Guards against overlapping syncs.</summary>
    private static int running;

    /// <summary>
    /// Counted per request; RunRequestedReport compares it with handledCount to send one report per
    /// batch of requests.
    /// </summary>
    private static int requestCount;

    private static int handledCount;

    /// <summary>
    /// MinValue makes the first unrequested tick a full sync whatever the gap.
    /// </summary>
    private static System.DateTime lastFullSync = System.DateTime.MinValue;

    /// <summary>Steady cadence of the background timer.</summary>
    private static readonly System.TimeSpan AutoInterval = System.TimeSpan.FromSeconds(15);

    /// <summary>Short delay before a requested refresh runs.</summary>
    private static readonly System.TimeSpan RequestDelay = System.TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// Starts the refresher: loads the pending dates, validates the response cache,
    /// arms both timers and starts the live connection loop.
    /// </summary>
    public static void Start()
    {
        BillSyncService.LoadPendingDates();
        ResponseCache.ValidateAll();

        autoTimer?.Dispose();
        autoTimer = new System.Threading.Timer(_ => RunRefresh(), null, System.TimeSpan.FromSeconds(20), AutoInterval);

        retryTimer?.Dispose();
        retryTimer = new System.Threading.Timer(_ => RunRefresh(), null, System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);

        LiveConnection.StartLoop();
    }

    /// <summary>
    /// Queues a refresh. Requests are coalesced: the timer is pulled forward so the
    /// next tick runs shortly.
    /// </summary>
    public static void RequestRefresh()
    {
        if (BillSyncService.lastRunAt == System.DateTime.MinValue)
        {
            BillSyncService.lastRunAt = System.DateTime.UtcNow;
        }

        System.Threading.Interlocked.Increment(ref requestCount);
        System.Threading.Interlocked.Exchange(ref refreshRequested, 1);

        try
        {
            // Each call resets the due time to 600 ms from now, so requests arriving less than 600
            // ms apart keep postponing one tick and collapse into it.
            autoTimer?.Change(RequestDelay, AutoInterval);
        }
        catch (System.ObjectDisposedException)
        {
            // The timer was disposed - the refresher has stopped.
        }
    }

    private static void RunRefresh()
    {
        // Clearing the flag atomically while reading it means a request made during this sync sets
        // it again and is seen on a later tick.
        bool requested = System.Threading.Interlocked.Exchange(ref refreshRequested, 0) == 1;

        // While the user is working in the app, or another sync holds the lock,
        // postpone a requested refresh instead of dropping it.
        if (PageFetcher.IsRecentlyActive(System.TimeSpan.FromMinutes(1)) || !AutoSync.TryAcquireLock())
        {
            // The request is put back and retried in 3 s; RunRequestedReport may still send the
            // report now if nothing else is running.
            if (requested)
            {
                BillSyncService.lastRunLabel = PageFetcher.IsRecentlyActive(System.TimeSpan.FromMinutes(1)) ? Resources.Messages.Sr() : Resources.Messages.SR();
                System.Threading.Interlocked.Exchange(ref refreshRequested, 1);
                try
                {
                    autoTimer?.Change(System.TimeSpan.FromSeconds(3), AutoInterval);
                }
                catch (System.ObjectDisposedException)
                {
                }

                RunRequestedReport();
            }

            return;
        }

        // Also guards against the retry timer or RunRequestedReport overlapping this run; the
        // shared lock is given back because this run will not use it.
        if (System.Threading.Interlocked.CompareExchange(ref running, 1, 0) != 0)
        {
            AutoSync.ReleaseLock();
            if (requested)
            {
                System.Threading.Interlocked.Exchange(ref refreshRequested, 1);
                try
                {
                    autoTimer?.Change(System.TimeSpan.FromSeconds(3), AutoInterval);
                }
                catch (System.ObjectDisposedException)
                {
                }
            }

            return;
        }

        try
        {
            // Disconnected means every tick is full. Connected: with pending items a full sync is
            // due after 1 min, otherwise after 5. Example: connected, nothing pending, last full
            // sync 3 min ago, no request: 3 < 5, so fullSync is false.
            System.TimeSpan minimumGap = !LiveConnection.IsConnected
                ? System.TimeSpan.Zero
                : BillSyncService.hasPendingItems ? System.TimeSpan.FromMinutes(1) : System.TimeSpan.FromMinutes(5);
            bool fullSync = requested || System.DateTime.UtcNow - lastFullSync >= minimumGap;
            if (fullSync)
            {
                lastFullSync = System.DateTime.UtcNow;
            }

            BillSyncService.SyncBooksReport(fullSync, null);
            // IsRefreshPending is passed as a callback so the work can see a request that arrives
            // while it runs.
            BillSyncService.ProcessPendingDates(() => IsRefreshPending);

            System.TimeSpan? retryDelay = BillSyncService.GetNextRetryDelay(() => IsRefreshPending);
            if (retryDelay.HasValue)
            {
                try
                {
                    // 200 ms is added to the delay and the timer fires once.
                    retryTimer?.Change(retryDelay.Value + System.TimeSpan.FromMilliseconds(200), System.Threading.Timeout.InfiniteTimeSpan);
                }
                catch (System.ObjectDisposedException)
                {
                    // The retry timer was disposed - benign race.
                }
            }
        }
        finally
        {
            // Both guards are released before DrainRetryQueue, so the drain runs outside them.
            System.Threading.Interlocked.Exchange(ref running, 0);
            AutoSync.ReleaseLock();
        }

        BillSyncService.DrainRetryQueue();
    }

    /// <summary>
    /// Sends the books report once for requests that arrived since the last one,
    /// unless a sync is already running.
    /// </summary>
    private static void RunRequestedReport()
    {
        int requests = System.Threading.Volatile.Read(ref requestCount);
        // Equal counts mean no request has arrived since the last report.
        if (requests == System.Threading.Volatile.Read(ref handledCount))
        {
            return;
        }

        if (System.Threading.Interlocked.CompareExchange(ref running, 1, 0) != 0)
        {
            return;
        }

        try
        {
            // The snapshot is recorded before sending, so requests arriving during the send push
            // requestCount past it and are handled next time.
            System.Threading.Interlocked.Exchange(ref handledCount, requests);
            BillSyncService.SyncBooksReport(true, Resources.Messages.SS());
        }
        catch (System.Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.Ss(), ex);
        }
        finally
        {
            System.Threading.Interlocked.Exchange(ref running, 0);
        }
    }

    /// <summary>Whether a refresh has been requested and not yet handled.</summary>
    internal static bool IsRefreshPending => System.Threading.Volatile.Read(ref refreshRequested) == 1;
}
