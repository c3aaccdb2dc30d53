/*
 * Collects named usage counters in memory, persists them to the local SQLite store and
 * periodically posts per-day totals with licence, fingerprint and client details to a remote
 * endpoint. Start subscribes to PageFetcher's error, status and message events, hooks process
 * lifecycle events and creates two timers. Every event path funnels into CountUsage, which keys
 * counts by local day and cleaned name under a lock. The flush timer moves that dictionary into
 * the store, and the upload timer flushes, records an install-state snapshot, reads unsent days
 * and deletes old rows after a successful post. Both timers back off while IsBusy reports
 * activity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Bridge;
using Reconciliation;
using WebHost;
using Messages = global::Resources.Messages;

namespace Reporting2;

/// <summary>
/// Usage analytics: counters are aggregated in memory, flushed to the local store every
/// 10 minutes and uploaded as daily summaries in one POST.
/// </summary>
public static class UsageReporter
{
    private const string SentThroughKey = "Usage_SentThrough";
    /// <summary>
    /// Upload window in days: rows older than this are never sent and are deleted after a
    /// successful upload, and an older cursor is replaced by this cutoff.
    /// </summary>
    private const int BackfillDays = 35;
    private const string RunningSinceKey = "Usage_RunningSince";

    /// <summary>
    /// Guards every read and swap of counters; FlushCounters replaces the dictionary, so code must
    /// never keep a reference to it outside the lock.
    /// </summary>
    private static readonly object counterLock = new object();
    /// <summary>
    /// Key is the local day, a separator and the cleaned name; values add up until the next flush.
    /// </summary>
    private static Dictionary<string, int> counters = new Dictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// Both timers live in static fields so they stay referenced for the life of the process.
    /// </summary>
    private static System.Threading.Timer flushTimer;
    private static System.Threading.Timer uploadTimer;
    /// <summary>
    /// 0 or 1 flag set with Interlocked so only one UploadReport runs at a time, whether it comes
    /// from the timer or a direct call.
    /// </summary>
    private static int uploading;
    private static string machineFingerprint;
    /// <summary>
    /// Cached only once a non-empty description is found; empty results are looked up again on
    /// every call.
    /// </summary>
    private static string installedProduct;
    /// <summary>
    /// Per-thread value read by OnMessage on the thread that raises the message, so a scope set on
    /// one thread is not seen on another.
    /// </summary>
    [ThreadStatic]
    public static string CurrentScope;
    private static readonly HttpClient httpClient = HttpFactory.Create(TimeSpan.FromSeconds(20));
    private static readonly Regex keyCleaner = new Regex(Messages.BBM(), RegexOptions.Compiled);
    private static readonly Regex versionPattern = new Regex(Messages.BBm(), RegexOptions.Compiled);
    /// <summary>
    /// Starts at -1 so the first status reported is never treated as a repeat.
    /// </summary>
    private static int lastServerStatus = -1;

    /// <summary>Hooks the error and status handlers, the lifecycle events and the timers.</summary>
    public static void Start()
    {
        // Start is expected to run once: each call adds the handlers and lifecycle hooks again and
        // creates new timers.
        PageFetcher.ErrorLogged += OnError;
        PageFetcher.StatusChanged += OnServerStatus;
        PageFetcher.ResponseReceived += OnMessage;
        HookLifecycle();

        CountUsage(Messages.BAC(), 1);

        // First flush after 10 minutes, then every 10; a busy tick is skipped, leaving counters in
        // memory until a later quiet tick, process exit or upload.
        flushTimer = new System.Threading.Timer(_ => { if (!IsBusy()) FlushCounters(); }, null, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));
        // First upload attempt after 5 minutes, then hourly.
        uploadTimer = new System.Threading.Timer(_ => OnUploadTick(), null, TimeSpan.FromMinutes(5), TimeSpan.FromHours(1));
    }

    /// <summary>
    /// Busy means a bridge is active or PageFetcher was active in the last 30 seconds; if either
    /// check throws, the result is busy so reporting waits.
    /// </summary>
    private static bool IsBusy()
    {
        try
        {
            return BridgeControl.IsAnyActive() || PageFetcher.IsRecentlyActive(TimeSpan.FromSeconds(30));
        }
        catch
        {
            return true;
        }
    }

    private static void OnUploadTick()
    {
        if (IsBusy())
        {
            // While busy, the timer is restarted so the next try comes 5 minutes later rather than
            // after the full hour; a failure to reschedule is ignored.
            try { uploadTimer?.Change(TimeSpan.FromMinutes(5), TimeSpan.FromHours(1)); } catch { }
            return;
        }
        UploadReport();
    }

    private static void OnError(string source, Exception error)
    {
        // Errors are dropped by source prefix, by message prefix or when retry exhaustion appears
        // anywhere in the inner chain.
        if ((source ?? Messages.s()).StartsWith(Messages.BAc(), StringComparison.Ordinal)) return;

        string message = error?.Message ?? Messages.s();
        if (message.StartsWith(Messages.BAD(), StringComparison.Ordinal)) return;

        // InnerException only follows an aggregate's first inner error, so each aggregate's full
        // InnerExceptions list is checked as well.
        for (Exception current = error; current != null; current = current.InnerException)
        {
            if (current is PageFetcher.RetryExhaustedException) return;
            if (current is AggregateException aggregate && aggregate.InnerExceptions.Any(inner => inner is PageFetcher.RetryExhaustedException))
                return;
        }

        // One version value gets a single fixed counter; any other version is combined with the
        // root exception type.
        if (ExtractVersion(source) == Messages.BAd())
        {
            CountUsage(Messages.BAE(), 1);
            return;
        }
        CountUsage(Messages.BAe() + ExtractVersion(source) + Messages.Bz() + RootType(error), 1);
    }

    /// <summary>Returns the exception type name after unwrapping wrapper exceptions.</summary>
    public static string ClassifyException(Exception error)
    {
        // Null gives null rather than a category.
        if (error == null) return null;

        // Only AggregateException, TargetInvocationException and exactly System.Exception are
        // unwrapped, so any other wrapper type stops the loop and is classified itself.
        while (error.InnerException != null && (error is AggregateException || error is TargetInvocationException || error.GetType() == typeof(Exception)))
            error = error.InnerException;

        string ns = error.GetType().Namespace ?? Messages.s();
        // A type whose namespace equals one of these prefixes or lies beneath one reports its own
        // name; anything else falls back to RootType.
        foreach (string prefix in new[] { Messages.BAF(), Messages.BAf(), Messages.BAG(), Messages.BAg(), Messages.BAH(), Messages.BAh() })
            if (ns == prefix || ns.StartsWith(prefix + Messages.Bz(), StringComparison.Ordinal))
                return error.GetType().Name;

        return RootType(error);
    }

    private static string RootType(Exception error)
    {
        // Walks from the exception's type up through its base types and returns the first matching
        // one, so a custom exception is reported by its nearest matching base name; null yields
        // the fallback label.
        for (Type type = error?.GetType(); type != null; type = type.BaseType)
        {
            string ns = type.Namespace ?? Messages.s();
            if (ns == Messages.BAF() || ns.StartsWith(Messages.BAI(), StringComparison.Ordinal) || ns.StartsWith(Messages.BAi(), StringComparison.Ordinal))
                return type.Name;
        }
        return Messages.BAJ();
    }

    private static void OnServerStatus(PageFetcher.ServerStatus status)
    {
        // Exchange stores the new status and returns the old one, so repeats count once and a
        // change to Available is remembered but not counted; Degraded, Degraded, Available,
        // Degraded counts twice.
        if (Interlocked.Exchange(ref lastServerStatus, (int)status) == (int)status || status == PageFetcher.ServerStatus.Available) return;
        CountUsage(status == PageFetcher.ServerStatus.Degraded ? Messages.BAK() : Messages.BAj(), 1);
    }

    /// <summary>Queues a counter for today; never throws into the caller.</summary>
    public static void CountUsage(string name, int count = 1)
    {
        try
        {
            // Zero or negative counts and blank names are dropped.
            if (count <= 0 || string.IsNullOrWhiteSpace(name)) return;
            string normalized = keyCleaner.Replace(name.Trim(), Messages.aFw());
            // The limit applies after cleaning, so names sharing their first 80 characters merge
            // into one counter.
            if (normalized.Length > 80) normalized = normalized.Substring(0, 80);
            // The day is taken when counting, so a count queued before midnight stays on that day
            // even if flushed after.
            string key = Today() + Messages.FQ() + normalized;
            lock (counterLock)
            {
                counters[key] = (counters.TryGetValue(key, out int current) ? current : 0) + count;
            }
        }
        catch { }
    }

    /// <summary>Counts a file open by file kind and outcome.</summary>
    public static void ReportFileOpen(string label, string fileName, int exitCode, string output, string errorText, bool cancelled, string detail = null)
    {
        // Extension without its dot, lower-cased; a null name falls through to the last kind.
        string extension = (Path.GetExtension(fileName ?? Messages.s()) ?? Messages.s()).TrimStart('.').ToLowerInvariant();
        string kind;
        if (extension == Messages.pt())
            kind = Messages.BAm();
        else if (extension == Messages.pu() || extension == Messages.pU() || extension == Messages.BAM())
            kind = Messages.BAN();
        else if (extension == Messages.BAk() || extension == Messages.BAL() || extension == Messages.BAl())
            kind = Messages.BAn();
        else
            kind = Messages.BAO();

        string outcome;
        // Order matters: an exit code of 0 with error text is checked before cancellation, so a
        // cancelled run with code 0 and error text counts under one of the first two outcomes;
        // nonzero codes are split by what the output contains.
        if (exitCode == 0 && (errorText ?? Messages.s()).StartsWith(Messages.pw(), StringComparison.Ordinal))
            outcome = Messages.BAR();
        else if (exitCode == 0 && !string.IsNullOrWhiteSpace(errorText))
            outcome = Messages.BAq() + (string.IsNullOrWhiteSpace(detail) ? Messages.s() : Messages.Gg() + detail + Messages.Go());
        else if (cancelled)
            outcome = Messages.BAQ();
        else if (exitCode == 0)
            outcome = Messages.aWc();
        else if ((output ?? Messages.s()).Contains(Messages.aWD()))
            outcome = Messages.BAp();
        else if ((output ?? Messages.s()).Contains(Messages.aWd()))
            outcome = Messages.BAP();
        else
            outcome = Messages.BAo();

        CountUsage(Messages.BAr() + (string.IsNullOrWhiteSpace(label) ? Messages.fo() : label) + Messages.Bz() + kind + Messages.Bz() + outcome, 1);
    }

    /// <summary>Stores today's install state rows (licence, settings and data sizes).</summary>
    private static void RecordSnapshot()
    {
        // Each row is a key and a label; a null label, from a check that threw, is skipped when
        // writing.
        List<(string, string)> rows = new List<(string, string)>();
        string installId = null;
        try
        {
            // Without an install id the install-specific rows are skipped, but the global rows
            // below are still written.
            installId = SqliteStore.GetValue(Messages.J());
        }
        catch { }

        if (!string.IsNullOrWhiteSpace(installId))
        {
            string state = null;
            try { state = SqliteStore.GetValue(Messages.BAS() + installId); } catch { }
            rows.Add((Messages.BAs(), state == Messages.nt() ? Messages.BAU() : state == Messages.nU() ? Messages.BAt() : Messages.BAT()));

            rows.Add((Messages.BAu(), DescribeCheck(() => SettingStore.GetSetting(Messages.aUU(), Messages.s(), installId) == Messages.nt())));
            rows.Add((Messages.BAV(), DescribeCheck(() => WagesToggle.IsWagesEnabled(installId))));

            // Binds the install id as the query parameter and turns a null scalar into 0.
            long QueryCount(SqliteConnection connection, string sql)
            {
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                command.Parameters.AddWithValue(Messages.Sa(), installId);
                return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
            }

            try
            {
                using SqliteConnection connection = SqliteStore.OpenConnection();
                // The larger of two counts is banded: below 100 gets the first label, below 500
                // the second, and so on; 750 gets the third, 10000 or more the fallback.
                long largest = Math.Max(QueryCount(connection, Messages.BAv()), QueryCount(connection, Messages.BAW()));
                long total = QueryCount(connection, Messages.BAw());
                if (largest > 0) rows.Add((Messages.BAX(), Messages.BAx() + Band(largest, new[] { (100L, Messages.BAY()), (500L, Messages.BAy()), (2000L, Messages.BAZ()), (10000L, Messages.BAz()) }, Messages.BaA())));
                // A total of 0 gets its own label instead of the lowest band.
                rows.Add((Messages.BAX(), Messages.Baa() + (total == 0 ? Messages.Bad() : Band(total, new[] { (1000L, Messages.BaB()), (10000L, Messages.Bab()), (50000L, Messages.BaC()), (200000L, Messages.Bac()) }, Messages.BaD()))));
            }
            catch { }
        }

        rows.Add((Messages.BaE(), DescribeCheck(CatalogStore.C)));
        rows.Add((Messages.Bae(), DescribeCheck(() => AutoSync.Enabled)));
        rows.Add((Messages.BaF(), DescribeCheck(() => TableCache.IsAutoSend())));

        try
        {
            using SqliteConnection connection = SqliteStore.OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            // One command is reused: the day parameter stays fixed at today and only the key
            // changes per row.
            command.CommandText = Messages.Baf();
            command.Parameters.AddWithValue(Messages.Sj(), Today());
            SqliteParameter keyParameter = command.Parameters.AddWithValue(Messages.SK(), Messages.s());
            foreach (var (key, value) in rows)
            {
                if (value == null) continue;
                // Size rows carry only their value under a shared prefix; other rows combine key
                // and value.
                keyParameter.Value = key == Messages.BAX() ? Messages.Bag() + value : Messages.BaG() + key + Messages.Bz() + value;
                command.ExecuteNonQuery();
            }
        }
        catch { }
    }

    private static void OnMessage(string source, string text)
    {
        try
        {
            // Only matching sources feed the column counts below; the category count further on
            // applies to every source.
            bool matches = (source ?? Messages.s()).IndexOf(Messages.BaH(), StringComparison.OrdinalIgnoreCase) >= 0;
            string scope = string.IsNullOrEmpty(CurrentScope) ? Messages.Bah() : NormalizePath(CurrentScope);

            (int first, int second, int third, int fourth) = ColumnFormatter.e(text ?? Messages.s());
            // The first two values go into one counter; each counter is written only when its
            // value is positive.
            if (matches && first + second > 0) CountUsage(Messages.BaI() + scope + Messages.Bai(), first + second);
            if (matches && third > 0) CountUsage(Messages.BaI() + scope + Messages.BaJ(), third);
            if (matches && fourth > 0) CountUsage(Messages.BaI() + scope + Messages.Baj(), fourth);

            // The first group of each match is classified and counted once per match.
            foreach (Match match in Regex.Matches(text ?? Messages.s(), Messages.Iw(), RegexOptions.IgnoreCase | RegexOptions.Singleline))
                CountUsage(Messages.BaK() + ClassifyMessage(match.Groups[1].Value), 1);
        }
        catch { }
    }

    /// <summary>Maps a message to a stable category.</summary>
    public static string ClassifyMessage(string message)
    {
        string text = Regex.Replace((message ?? Messages.s()).ToLowerInvariant(), Messages.Bak(), Messages.t());
        // The known flag decides whether the word checks run; the pattern checks below run for all
        // text.
        bool known = Regex.IsMatch(text, Messages.BaL());

        // The word is placed between two copies of the same pattern without escaping.
        bool HasWord(string word) => Regex.IsMatch(text, Messages.aiW() + word + Messages.aiW());

        if (known)
        {
            // The first word found wins, so this order sets the priority.
            if (HasWord(Messages.aNH())) return Messages.Bal();
            if (HasWord(Messages.BaM())) return Messages.Bam();
            if (HasWord(Messages.vJ()) || HasWord(Messages.BaN())) return Messages.Ban();
            if (HasWord(Messages.vI())) return Messages.BaO();
            if (HasWord(Messages.uu())) return Messages.Bao();
            if (HasWord(Messages.BaP())) return Messages.Bap();
            if (HasWord(Messages.vG())) return Messages.BaQ();
            if (HasWord(Messages.Qz())) return Messages.Baq();
        }
        if (Regex.IsMatch(text, Messages.BaR())) return Messages.Bar();
        if (Regex.IsMatch(text, Messages.BaS())) return Messages.Bas();
        if (Regex.IsMatch(text, Messages.BaT())) return Messages.Bat();
        if (Regex.IsMatch(text, Messages.BaU())) return Messages.Bau();
        if (Regex.IsMatch(text, Messages.BaV())) return Messages.Bav();
        if (Regex.IsMatch(text, Messages.BaW())) return Messages.Baw();
        // Known text that matched no word or pattern gets its own label, separate from unknown
        // text.
        if (known) return Messages.BaX();
        return Messages.aWE();
    }

    public static void ReportEvent(string name)
    {
        CountUsage(Messages.Bax() + name, 1);
    }

    /// <summary>Counts a decision and, when given, how long it took.</summary>
    public static void ReportOutcome(string source, bool accepted, bool skipped, long elapsedMs = -1L)
    {
        // Skipped takes precedence over accepted.
        CountUsage(Messages.BaY() + NormalizePath(source) + Messages.Bz() + (skipped ? Messages.Bay() : accepted ? Messages.ar() : Messages.BM()), 1);
        // A negative elapsed time, the default, skips timing; 45000 ms is not under 30000 but is
        // under 120000, so it gets the third band.
        if (elapsedMs >= 0L)
            CountUsage(Messages.BaZ() + NormalizePath(source) + Messages.Bz() + (elapsedMs < 10000L ? Messages.BBb() : elapsedMs < 30000L ? Messages.BBB() : elapsedMs < 120000L ? Messages.BBa() : elapsedMs < 600000L ? Messages.BBA() : Messages.Baz()), 1);
    }

    /// <summary>Counts a run that did not end cleanly and marks the current run.</summary>
    private static void HookLifecycle()
    {
        try
        {
            // A non-empty marker at startup means the previous run never cleared it, so an unclean
            // run is counted before the marker is set to the current UTC time.
            if (!string.IsNullOrEmpty(SqliteStore.GetValue(Messages.BBC()))) CountUsage(Messages.BBc(), 1);
            SqliteStore.SetValue(Messages.BBC(), DateTime.UtcNow.ToString(Messages.PF(), CultureInfo.InvariantCulture));
        }
        catch { }
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Normal exit flushes pending counts and clears the marker.
            try { FlushCounters(); SqliteStore.SetValue(Messages.BBC(), Messages.s()); } catch { }
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // A crash is counted by root type, flushed and then clears the marker so it is not
            // counted again as an unclean run; a non-Exception object gives the fallback label.
            try { CountUsage(Messages.BJz() + RootType(args.ExceptionObject as Exception), 1); FlushCounters(); SqliteStore.SetValue(Messages.BBC(), Messages.s()); } catch { }
        };
    }

    private static string Band(long value, (long limit, string label)[] bands, string fallback)
    {
        // Bands must be ascending; a value equal to a limit falls into the next band.
        foreach ((long limit, string label) in bands)
            if (value < limit) return label;
        return fallback;
    }

    public static string ExtractVersion(string text)
    {
        Match match = versionPattern.Match(text ?? Messages.s());
        // Trailing dots are trimmed from the match; no match gives a fixed label.
        return match.Success ? match.Value.TrimEnd('.') : Messages.aBO();
    }

    public static string NormalizePath(string text)
    {
        string result = text ?? Messages.s();
        int index = result.IndexOf(Messages.abE(), StringComparison.Ordinal);
        // Text is cut at the marker only when the marker is not at the start.
        if (index > 0) result = result.Substring(0, index);
        result = Regex.Replace(result, Messages.BBD(), Messages.s()).Replace(Messages.GO(), Messages.s()).Trim().TrimEnd('.');
        // Text left empty after cleanup gets a default label.
        return result.Length == 0 ? Messages.BBd() : result;
    }

    /// <summary>Writes queued counters to the local store; puts them back if that fails.</summary>
    public static void FlushCounters()
    {
        Dictionary<string, int> snapshot;
        // The dictionary is swapped under the lock so counting continues while the slower database
        // write runs.
        lock (counterLock)
        {
            if (counters.Count == 0) return;
            snapshot = counters;
            counters = new Dictionary<string, int>(StringComparer.Ordinal);
        }
        try
        {
            using SqliteConnection connection = SqliteStore.OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = Messages.BBE();
            SqliteParameter dayParameter = command.Parameters.Add(Messages.Sj(), SqliteType.Text);
            SqliteParameter keyParameter = command.Parameters.Add(Messages.SK(), SqliteType.Text);
            SqliteParameter countParameter = command.Parameters.Add(Messages.Vw(), SqliteType.Integer);
            foreach (var entry in snapshot)
            {
                // Each key is split at its first newline into day and name; a key without one
                // makes Substring throw, which re-queues the whole batch.
                int separator = entry.Key.IndexOf('\n');
                dayParameter.Value = entry.Key.Substring(0, separator);
                keyParameter.Value = entry.Key.Substring(separator + 1);
                countParameter.Value = entry.Value;
                command.ExecuteNonQuery();
            }
            // Nothing is stored until the single commit, so on any failure the catch adds the
            // whole snapshot back onto counts queued meanwhile, without loss or double counting.
            transaction.Commit();
        }
        catch
        {
            lock (counterLock)
            {
                foreach (var entry in snapshot)
                    counters[entry.Key] = (counters.TryGetValue(entry.Key, out int current) ? current : 0) + entry.Value;
            }
        }
    }

    /// <summary>Uploads the daily counters not yet sent and removes old rows after success.</summary>
    public static void UploadReport()
    {
        // A call arriving while an upload is running returns at once.
        if (Interlocked.Exchange(ref uploading, 1) == 1) return;
        try
        {
            // Flushing and snapshotting first puts the newest counts and state rows in the store
            // before they are read.
            FlushCounters();
            RecordSnapshot();
            string licenseKey = LicenseManager.GetStoredKey();
            // Without a stored licence key nothing is sent and rows stay for a later attempt.
            if (string.IsNullOrEmpty(licenseKey)) return;

            if (machineFingerprint == null) machineFingerprint = LicenseManager.GetMachineFingerprint();

            // Days are compared as strings with ordinal order, which relies on the day format
            // sorting in date order.
            string cutoff = DateTime.Now.AddDays(-BackfillDays).ToString(Messages.Bs(), CultureInfo.InvariantCulture);
            string cursor = SqliteStore.GetValue(Messages.BBe()) ?? Messages.s();
            // Starts at the later of cursor and cutoff; an empty cursor sorts below any cutoff, so
            // the first upload starts at the cutoff.
            string from = string.CompareOrdinal(cursor, cutoff) > 0 ? cursor : cutoff;
            SortedDictionary<string, JsonObject> days = new SortedDictionary<string, JsonObject>(StringComparer.Ordinal);
            using (SqliteConnection connection = SqliteStore.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = Messages.BBF();
                command.Parameters.AddWithValue(Messages.aCQ(), from);
                // The upper bound is tomorrow so today's rows are included.
                command.Parameters.AddWithValue(Messages.Rf(), DateTime.Now.AddDays(1).ToString(Messages.Bs(), CultureInfo.InvariantCulture));
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    string day = reader.GetString(0);
                    // Rows are grouped per day; SortedDictionary sends the days in ordinal order.
                    if (!days.TryGetValue(day, out JsonObject values)) days[day] = values = new JsonObject();
                    values[reader.GetString(1)] = reader.GetInt32(2);
                }
            }
            // With no rows the cursor is not moved.
            if (days.Count == 0) return;

            JsonObject clientInfo = BuildClientInfo();
            JsonArray reports = new JsonArray();
            foreach (var day in days)
                reports.Add(new JsonObject { [Messages.ari()] = day.Key, [Messages.BBf()] = day.Value, [Messages.BBG()] = clientInfo.DeepClone() });

            using StringContent content = new StringContent(new JsonObject
            {
                [Messages.ard()] = ServerResponseParser.GetProductName(),
                [Messages.aHa()] = machineFingerprint,
                [Messages.arE()] = licenseKey,
                [Messages.are()] = AppInfo.A,
                [Messages.BBg()] = reports,
            }.ToJsonString(), Encoding.UTF8, Messages.aG());
            using HttpResponseMessage response = httpClient.PostAsync(Messages.BBH(), content).GetAwaiter().GetResult();
            // On failure the cursor and rows are kept, so the next tick resends the same range.
            if (!response.IsSuccessStatusCode) return;

            // The cursor becomes yesterday, not today, so yesterday and today are sent again next
            // time; it only ever moves forward.
            string newCursor = DateTime.Now.AddDays(-1).ToString(Messages.Bs(), CultureInfo.InvariantCulture);
            if (string.CompareOrdinal(newCursor, cursor) > 0) SqliteStore.SetValue(Messages.BBe(), newCursor);

            using (SqliteConnection connection = SqliteStore.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Rows older than the cutoff are deleted only after a successful post.
                command.CommandText = Messages.BBh();
                command.Parameters.AddWithValue(Messages.Se(), cutoff);
                command.ExecuteNonQuery();
            }
        }
        catch { }
        finally { Interlocked.Exchange(ref uploading, 0); }
    }

    /// <summary>
    /// Local date in the shared format, used for counter keys, snapshot rows and the upload bounds.
    /// </summary>
    private static string Today() => DateTime.Now.ToString(Messages.Bs(), CultureInfo.InvariantCulture);

    private static JsonObject BuildClientInfo()
    {
        JsonObject info = new JsonObject();
        try { info[Messages.BBI()] = Environment.OSVersion.Version.ToString(3); } catch { }
        try
        {
            Screen screen = Screen.PrimaryScreen;
            if (screen != null)
            {
                using Graphics graphics = Graphics.FromHwnd(IntPtr.Zero);
                // Scale as a percentage of 96 DPI: 144 DPI gives 150.
                int scale = (int)Math.Round(graphics.DpiX * 100f / 96d);
                info[Messages.BBi()] = $"{screen.Bounds.Width}{Messages.BE()}{screen.Bounds.Height}{Messages.t()}{scale}{Messages.wQ()}";
            }
        }
        catch { }
        string product = ResolveProcessPath();
        if (!string.IsNullOrEmpty(product)) info[Messages.dK()] = product;
        return info;
    }

    /// <summary>
    /// Returns the installed product description from ResolveProcessPath, not a file path.
    /// </summary>
    internal static string ProcessPath => ResolveProcessPath();

    private static string ResolveProcessPath()
    {
        if (!string.IsNullOrEmpty(installedProduct)) return installedProduct;
        try
        {
            // The first matching process whose directory matches an uninstall entry wins; an
            // exception from any process ends the whole search with the default result.
            foreach (Process process in Process.GetProcessesByName(Messages.dK()))
            {
                using (process)
                {
                    string fileName = process.MainModule?.FileName;
                    string directory = string.IsNullOrEmpty(fileName) ? null : Path.GetDirectoryName(fileName);
                    string product = directory == null ? Messages.s() : DescribeInstalledProduct(directory);
                    if (product.Length > 0) return installedProduct = product;
                }
            }
        }
        catch { }
        return Messages.s();
    }

    private static string DescribeInstalledProduct(string directory)
    {
        // Trailing backslashes are trimmed on both sides so either form matches.
        string folder = directory.TrimEnd('\\');
        // The 64-bit registry view is searched before the 32-bit one.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using RegistryKey uninstall = baseKey.OpenSubKey(Messages.BBJ());
                if (uninstall == null) continue;
                foreach (string subKeyName in uninstall.GetSubKeyNames())
                {
                    using RegistryKey entry = uninstall.OpenSubKey(subKeyName);
                    if (!string.Equals((entry?.GetValue(Messages.BBj()) as string ?? Messages.s()).Trim().TrimEnd('\\'), folder, StringComparison.OrdinalIgnoreCase))
                        continue;
                    string version = Regex.Replace((entry.GetValue(Messages.BBK()) as string ?? Messages.s()).Trim(), Messages.BBk(), Messages.s(), RegexOptions.IgnoreCase);
                    // Entries with no version left after cleanup are skipped and the search goes
                    // on.
                    if (version.Length == 0) continue;
                    string name = Regex.Replace((entry.GetValue(Messages.BBL()) as string ?? Messages.s()).Trim(), Messages.BBl(), Messages.s(), RegexOptions.IgnoreCase);
                    string result = (name.Length > 0 ? name + Messages.t() : Messages.s()) + version;
                    // The result is capped at 60 characters.
                    return result.Length > 60 ? result.Substring(0, 60) : result;
                }
            }
            catch { }
        }
        return Messages.s();
    }

    internal static string DescribeCheck(Func<bool> check)
    {
        // Gives one label for true, another for false and null when the check throws, so
        // RecordSnapshot skips that row.
        try { return check() ? Messages.BAU() : Messages.BAt(); }
        catch { return null; }
    }
}
