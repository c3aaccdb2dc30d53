/*
 * Runs the background sync loop. Start creates a one-minute timer whose RunTimerTick checks each
 * open company: did its change counters move, has its back-off elapsed, and is the hourly full
 * refresh due? Each chosen company then goes through SyncEngine.SyncFull. Before pushing, a tick
 * needs an access token, a license serial from LicenseCheck and a readable list of allowed
 * companies. Per-company counters, visit times and problem counts live only in static
 * dictionaries, so they reset on restart. Enabled, the interval and the status text are kept in
 * SqliteStore. TryAcquireLock and ReleaseLock keep ticks from overlapping.
 */
using WebHost;
using Resources;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Reconciliation;
using Microsoft.Data.Sqlite;

namespace Reporting2;

/// <summary>
/// Automatic background sync. While Auto Sync is on, a timer ticks each minute; a pass
/// runs when the configurable minute interval has elapsed for a company whose data changed,
/// or when the hourly full refresh is due. Companies that keep reporting problems are
/// retried with a growing back-off.
/// </summary>
public static class AutoSync
{
  private const string AutoSyncKey = "Cloud.AutoSync";
  private const string ChangesMinutesKey = "Cloud.ChangesMinutes";
  private const string LastRunKey = "Cloud.LastRun";
  private const int DefaultIntervalMinutes = 10;
  private const int HeartbeatMinutes = 60;
  private const int AccountReportHours = 24;
  private const int MinIntervalMinutes = 2;
  /// <summary>
  /// A company counts as settled once its last change is at least this old: a change 10 seconds old
  /// is not settled, one 40 seconds old is.
  /// </summary>
  private static readonly TimeSpan s_changeFingerprintAge = TimeSpan.FromSeconds(30);
  /// <summary>
  /// Counters recorded at each company's last message-free, unpaused sync. A company with no entry,
  /// or with different current counters, counts as changed. Keys ignore case, as in the other
  /// per-company maps.
  /// </summary>
  private static readonly Dictionary<string, (long Masters, long Transactions)> _lastFingerprint = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// When a tick last visited each company, whether or not the sync succeeded. Both the interval
  /// check and the back-off are measured from it.
  /// </summary>
  private static readonly Dictionary<string, DateTime> _lastCompleteSyncUtc = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Consecutive syncs per company that returned messages. The entry is removed after a sync with
  /// none, and the count feeds ComputeBackoffMinutes.
  /// </summary>
  private static readonly Dictionary<string, int> _verificationCounts = new(StringComparer.OrdinalIgnoreCase);
  private static System.Threading.Timer timer;
  private static readonly object syncLock = new();
  /// <summary>
  /// Set by TryAcquireLock and cleared by ReleaseLock under syncLock. A tick that finds it set
  /// returns at once instead of waiting.
  /// </summary>
  private static bool syncRunning;

  public static string Status { get; private set; } = Messages.azF();

  public static DateTime LastSyncTime { get; private set; } = DateTime.MinValue;

  public static string PendingReason { get; private set; }

  public static event Action SyncCompleted;

  /// <summary>
  /// Doubles the wait from 2 minutes with each consecutive problem count: 1 gives 4, 3 gives 16, 7
  /// gives 256, and 8 gives 512, which is capped at 360. Zero or negative counts give 2, and the
  /// exponent is held at 10 at most.
  /// </summary>
  internal static double ComputeBackoffMinutes(int verifications)
  {
    if (verifications > 0)
      return Math.Min(360, 2 * Math.Pow(2, Math.Min(verifications, 10)));
    return 2;
  }

  internal static void StoreCounters(string companyId, (long Masters, long Transactions) fingerprint)
  {
    // Lets a caller mark counters as already synced, so the next tick sees them as unchanged.
    // Blank ids are ignored.
    if (!string.IsNullOrWhiteSpace(companyId)) _lastFingerprint[companyId] = fingerprint;
  }

  private static void ReportProgress(string text)
  {
    // Progress is published by setting PendingReason and raising SyncCompleted on the calling
    // thread. A handler that throws is logged and does not stop the sync, and passing null clears
    // the text.
    PendingReason = text;
    try { SyncCompleted?.Invoke(); } catch (Exception ex) { PageFetcher.LogError(Messages.ayy(), ex); }
  }

  // ── Status / config ──

  public static string GetStatusText()
  {
    // Prefers the persisted status, so text from an earlier run still shows after a restart. Falls
    // back to the in-memory Status when nothing is stored.
    var stored = SqliteStore.GetValue(Messages.ayZ());
    return string.IsNullOrWhiteSpace(stored) ? Status : stored;
  }

  internal static string ClassifyError(string message)
  {
    // Maps a problem message to a usage category by case-insensitive substring tests in fixed
    // order. The first match wins, so earlier tests take priority when a message contains several
    // keys, and a message matching none gets the final default. A null message is replaced before
    // matching.
    string text = (message ?? Messages.s()).ToLowerInvariant();
    if (text.Contains(Messages.ayz())) return Messages.aZA();
    if (text.Contains(Messages.aZa())) return Messages.aZB();
    if (text.Contains(Messages.aZb())) return Messages.aZb();
    if (text.Contains(Messages.aZC())) return Messages.aZc();
    if (text.Contains(Messages.aZD())) return Messages.aZd();
    if (text.Contains(Messages.aZE())) return Messages.aZe();
    if (text.Contains(Messages.aZF())) return Messages.aZf();
    if (text.Contains(Messages.oF())) return Messages.aZG();
    if (text.Contains(Messages.oj())) return Messages.aZg();
    if (text.Contains(Messages.oO())) return Messages.aZH();
    if (text.Contains(Messages.oX())) return Messages.aZh();
    if (text.Contains(Messages.oP())) return Messages.aZI();
    if (text.Contains(Messages.oQ())) return Messages.aZi();
    if (text.Contains(Messages.os())) return Messages.aZJ();
    if (text.Contains(Messages.oW())) return Messages.aZj();
    if (text.Contains(Messages.oz())) return Messages.aZK();
    if (text.Contains(Messages.Pa())) return Messages.aZk();
    if (text.Contains(Messages.aZL())) return Messages.aZl();
    if (text.Contains(Messages.bb())) return Messages.aZM();
    if (text.Contains(Messages.aZm()) || text.Contains(Messages.aZN()) || text.Contains(Messages.aZn())) return Messages.aZO();
    if (text.Contains(Messages.aZo()) || text.Contains(Messages.aZP())) return Messages.aZp();
    return Messages.aWE();
  }

  private static void SetAndPersistStatus(string text)
  {
    // The status is kept in memory and in the store, so GetStatusText returns it after a restart.
    // A storage failure leaves only the in-memory value.
    Status = text;
    try { SqliteStore.SetValue(Messages.ayZ(), text); }
    catch { /* the status string still updates in memory */ }
  }

  public static bool Enabled
  {
    // Reads as on only when the stored value equals the on-marker exactly (ordinal comparison), so
    // a missing or unknown value reads as off. Setting it goes through RestartIfActive, which also
    // handles switching off.
    get => string.Equals(SqliteStore.GetValue(Messages.aZQ()), Messages.nt(), StringComparison.Ordinal);
    set
    {
      SqliteStore.SetValue(Messages.aZQ(), value ? Messages.nt() : Messages.nU());
      RestartIfActive();
    }
  }

  // ── Automatic-sync settings ──

  /// <summary>Automatic-sync interval in minutes. Default 10, range 2–1440.</summary>
  public static int IntervalMinutes
  {
    // Falls back to 10 when nothing parsable is stored. Parsed values are clamped, so 0 reads as 2
    // and 5000 as 1440.
    get => ReadIntSetting(Messages.aZq(), 10);
    set
    {
      // Clamped before storing, and the timer restarts so Status shows the new interval.
      SqliteStore.SetValue(Messages.aZq(), ClampInterval(value).ToString(CultureInfo.InvariantCulture));
      RestartIfActive();
    }
  }

  private static int ClampInterval(int value) => value < 2 ? 2 : (value > 1440 ? 1440 : value);

  private static int ReadIntSetting(string key, int fallback)
  {
    var raw = SqliteStore.GetValue(key);
    // NumberStyles.None accepts plain digits only, so "-5", " 15" or "1,000" use the fallback.
    // Every parsed value goes through ClampInterval whatever the key.
    return int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? ClampInterval(parsed) : fallback;
  }

  // ── Automatic timer ──

  /// <summary>Start the automatic timer if Auto Sync is on. Safe to call repeatedly.</summary>
  public static void Start()
  {
    // Stopping first means repeated calls never leave two timers running.
    Stop();
    if (!Enabled) { Status = Messages.aZR(); return; }

    // Tick each minute; a push is only attempted when the interval has elapsed
    // or the hourly full refresh is due.
    timer = new System.Threading.Timer(delegate { RunTimerTick(); },
      null, System.TimeSpan.FromSeconds(45), System.TimeSpan.FromMinutes(1));
    // The first tick comes 45 seconds after start, then every minute. The status shows the
    // interval as read now.
    var intervalMinutes = IntervalMinutes;
    Status = Messages.aZr() + intervalMinutes + Messages.aZS();
  }

  /// <summary>Stop the automatic timer.</summary>
  public static void Stop()
  {
    // Dispose does not wait for a tick already in progress. That tick still finishes and releases
    // the lock.
    timer?.Dispose();
    timer = null;
  }

  /// <summary>
  /// Also runs when a timer exists but Auto Sync was just turned off, so Start stops the timer and
  /// sets the off status.
  /// </summary>
  private static void RestartIfActive() { if (timer != null || Enabled) Start(); }

  public static bool TryAcquireLock()
  {
    // Non-blocking: returns false when a sync is running, instead of waiting. A caller that gets
    // true must pair it with ReleaseLock.
    lock (syncLock)
    {
      if (syncRunning) return false;
      syncRunning = true;
      return true;
    }
  }

  public static void ReleaseLock()
  {
    lock (syncLock) syncRunning = false;
  }

  private static void RunTimerTick()
  {
    if (!Enabled) return;                                                   // turned off since the last tick
    if (PageFetcher.IsRecentlyActive(TimeSpan.FromMinutes(2))) return;      // the local server was busy recently — skip this round
    if (!TryAcquireLock()) return;                                          // a sync is already running

    try
    {
      DateTime now = DateTime.UtcNow;
      // Both timestamps start at MinValue, so the first tick after launch has a change pass and a
      // full refresh due.
      bool changePassDue = (now - _lastChangesCheck).TotalMinutes >= IntervalMinutes;
      bool heartbeatDue = (now - _lastHeartbeat).TotalMinutes >= 60;

      var companies = LoadCompanies();
      if (companies.Count == 0)
      {
        // With no companies recorded, the status is only rewritten on ticks where a pass was due,
        // not every minute.
        if (changePassDue || heartbeatDue) SetAndPersistStatus(Messages.aZs());
        return;                                                    // nothing reported yet
      }
      var companiesToSync = new List<string>();
      var fingerprints = new Dictionary<string, (long, long)>(StringComparer.OrdinalIgnoreCase);
      foreach (var company in companies)
      {
        // Closed companies are skipped here and again before syncing, since one may close during
        // the run.
        if (!EntryStore.IsCompanyOpen(company)) continue;
        var fp = CompanyCatalog.GetCompanyMarks(company);
        if (fp == null)
        {
          // Without counters, the company is synced on any due pass, bypassing the change and
          // back-off checks.
          if (changePassDue || heartbeatDue) companiesToSync.Add(company);
          continue;
        }   // can't check — include it
        fingerprints[company] = fp.Value;
        bool changed = !_lastFingerprint.TryGetValue(company, out var prev) || prev != fp.Value;
        var lastVisit = _lastCompleteSyncUtc.TryGetValue(company, out var t) ? t : DateTime.MinValue;
        bool settled = (now - CompanyCatalog.GetChangeTime(company)) >= s_changeFingerprintAge;
        bool intervalDue = (now - lastVisit).TotalMinutes >= IntervalMinutes;
        bool periodicDue = (now - lastVisit).TotalMinutes >= ComputeBackoffMinutes(_verificationCounts.TryGetValue(company, out var verifications) ? verifications : 0);
        // A heartbeat picks every company with counters. Otherwise a company needs changed
        // counters and an elapsed back-off, plus either a settled change or a full interval since
        // its last visit. Example with IntervalMinutes 10 and two prior problem syncs: the
        // back-off is 8 minutes, so a change visited 9 minutes ago is picked once settled, or at
        // 10 minutes even while edits continue.
        if (heartbeatDue || (changed && periodicDue && (settled || intervalDue))) companiesToSync.Add(company);
      }
      if (companiesToSync.Count == 0) return;                       // nothing changed recently

      // A missing token or serial sets a status and returns before any due timestamp advances, so
      // the next tick chooses the same companies again.
      if (string.IsNullOrWhiteSpace(ActivationStore.GetAccessToken())) { SetAndPersistStatus(Messages.aZT()); return; }
      LicenseCheck.LicenseInfo probe = LicenseCheck.CheckLicense();
      if (!probe.HasSerial) { SetAndPersistStatus(Messages.aZt() + probe.ErrorMessage); return; }

      // Companies allowed for sync. When the list can't be read, retry on the next timer tick.
      var allowed = new List<string>();
      bool gotAllowed = false;
      try
      {
        // Blank names are dropped. If reading throws, the error is logged and the tick returns
        // without a status change.
        foreach (var c in CompanyCatalog.GetCachedNames(PageFetcher.LongTimeout)) if (!string.IsNullOrWhiteSpace(c)) allowed.Add(c);
        gotAllowed = true;
      }
      catch (Exception ex) { PageFetcher.LogError(Messages.aZU(), ex); }

      if (!gotAllowed)
      {
        return;
      }

      // An empty list updates only the in-memory Status, not the persisted one.
      if (gotAllowed && allowed.Count == 0) { Status = Messages.aZu(); return; }   // nothing usable — retry next tick

      int totalPushed = 0, totalRefreshed = 0, archivedCount = 0, skippedNotAllowed = 0, updatedCount = 0, totalBytes = 0;
      bool runAborted = false;
      var issues = new List<string>();
      string accountKey = ActivationStore.GetAccountKey();
      if (!string.IsNullOrWhiteSpace(accountKey))
      {
        // Sent at most once per 24 hours. The time is recorded only when the key is valid and
        // sending succeeds, so a failure retries on the next tick that has companies to sync.
        if ((now - _lastAccountReport).TotalHours >= 24
            && FileSender.IsAccountValid(accountKey)
            && FileSender.SendAccountReport(probe.SerialNumber, Messages.s(), accountKey))
          _lastAccountReport = now;
      }

      foreach (var company in companiesToSync)
      {
        // A pending refresh aborts the remaining companies. runAborted keeps the due timestamps
        // from advancing, so the pass repeats next tick.
        if (RefreshScheduler.IsRefreshPending) { runAborted = true; break; }
        if (!EntryStore.IsCompanyOpen(company)) continue;
        // Companies missing from the allowed list are counted. Their visit time and back-off are
        // left untouched.
        if (gotAllowed && !allowed.Contains(company, StringComparer.OrdinalIgnoreCase))
        {
          skippedNotAllowed++;
          continue;
        }
        ReportProgress(Messages.aZV() + company + Messages.aZv());
        DateTime attemptStarted = DateTime.UtcNow;
        var companyToSync = company;
        // A heartbeat pass uses the local cache and no sample dates. A change pass takes due dates
        // from BillSyncService. CancelRequested passes the same pending-refresh check into the
        // engine, and StatusReporter routes its text to PendingReason.
        var options = new SyncEngine.SyncOptions
        {
          AllowNetwork = false,
          CacheDuration = TimeSpan.FromHours(1),
          UseLocalCache = heartbeatDue,
          SampleDates = heartbeatDue ? null : BillSyncService.LoadDueDates(company),
          CancelRequested = () => RefreshScheduler.IsRefreshPending,
          StatusReporter = ReportProgress,
        };
        var result = SyncEngine.SyncFull(companyToSync, options, default);
        totalPushed += result.ItemCount;
        totalRefreshed += result.Total;
        if (result.Archived) archivedCount++;
        if (result.Updated) updatedCount++;
        totalBytes += result.Bytes;
        foreach (var message in result.Messages2)
          issues.Add(company + Messages.By() + message);
        if (result.Messages2.Count == 0 && !result.Succeeded)
          BillSyncService.StoreVoucherBills(company, attemptStarted);

        // Every company in one run is stamped with the tick's start time. Returned messages raise
        // the company's problem count and lengthen its back-off, while a message-free sync resets
        // it.
        _lastCompleteSyncUtc[company] = now;
        if (result.Messages2.Count == 0) _verificationCounts.Remove(company);
        else _verificationCounts[company] = (_verificationCounts.TryGetValue(company, out var count) ? count : 0) + 1;

        // Counters advance only after a message-free, unpaused sync of a company whose counters
        // were read this tick. A failed or paused company therefore stays changed and is retried
        // once its back-off allows.
        if (result.Messages2.Count == 0 && !result.Paused && fingerprints.TryGetValue(company, out var fp))
          _lastFingerprint[company] = fp;
      }

      // Due timestamps advance only when the run finished. LastSyncTime advances either way.
      if (changePassDue && !runAborted) _lastChangesCheck = now;
      if (heartbeatDue && !runAborted) _lastHeartbeat = now;
      LastSyncTime = now;

      // Pushed and archived counts always appear. Refreshed appears only on heartbeats; bytes,
      // skipped and updated appear only when non-zero.
      string summary = string.Concat(
        $"{totalPushed}{Messages.aZW()}",
        heartbeatDue ? $"{Messages.fp()}{totalRefreshed}{Messages.aZw()}" : Messages.s(),
        totalBytes > 0 ? $"{Messages.fp()}{totalBytes}{Messages.aZX()}" : Messages.s(),
        $"{Messages.fp()}{archivedCount}{Messages.aZx()}",
        skippedNotAllowed > 0 ? $"{Messages.fp()}{skippedNotAllowed}{Messages.aZY()}" : Messages.s(),
        updatedCount > 0 ? $"{Messages.fp()}{updatedCount}{Messages.aZy()}" : Messages.s());

      string timestamp = DateTime.Now.ToString(Messages.aZZ());
      // With problems, the company-prefixed messages are appended after the summary.
      string statusText = issues.Count <= 0
        ? $"{timestamp}{Messages.aZz()}{summary}{Messages.Bz()}"
        : $"{timestamp}{Messages.aZz()}{summary}{Messages.azA()}{string.Join(Messages.GC(), issues)}";
      SetAndPersistStatus(statusText);

      // Records one run count with or without problems and the archived total. Each distinct
      // problem category counts once per run, however often it repeats.
      UsageReporter.CountUsage(Messages.aza() + (issues.Count > 0 ? Messages.BM() : Messages.ar()), 1);
      UsageReporter.CountUsage(Messages.azB(), archivedCount);
      foreach (var category in issues.Select(ClassifyError).Distinct())
        UsageReporter.CountUsage(Messages.azb() + category, 1);
    }
    catch (Exception ex)
    {
      // Any exception escaping the tick is counted, persisted as status and logged. The finally
      // block still clears progress and releases the lock.
      UsageReporter.CountUsage(Messages.azC(), 1);
      UsageReporter.CountUsage(Messages.azc(), 1);
      SetAndPersistStatus(Messages.azD() + ex.Message);
      PageFetcher.LogError(Messages.azd(), ex);
    }
    finally
    {
      // Clear the live-progress text and release the lock even if something
      // above threw mid-sync.
      if (PendingReason != null) ReportProgress(null);
      ReleaseLock();
    }
  }

  private static List<string> LoadCompanies()
  {
    // Names come from the first column, and null rows are skipped. On failure the error is logged
    // and the rows read so far are returned, possibly none, which the tick treats as nothing
    // reported yet.
    var result = new List<string>();
    try
    {
      using var connection = SqliteStore.OpenConnection();
      using var command = connection.CreateCommand();
      command.CommandText = Messages.azE();
      using var reader = command.ExecuteReader();
      while (reader.Read()) if (!reader.IsDBNull(0)) result.Add(reader.GetString(0));
    }
    catch (Exception ex) { PageFetcher.LogError(Messages.aze(), ex); }
    return result;
  }

  // In memory only; reset when the app restarts.
  private static DateTime _lastChangesCheck = DateTime.MinValue;   // last time we ran the "did anything change?" comparison
  private static DateTime _lastHeartbeat = DateTime.MinValue;   // last time we did a full refresh regardless
  /// <summary>
  /// Time of the last successful account report, which gates the 24-hour resend.
  /// </summary>
  private static DateTime _lastAccountReport = DateTime.MinValue;
}
