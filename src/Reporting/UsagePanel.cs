/*
 * Builds two JSON documents for the selected company, an overview and a profit-and-loss report,
 * and hands them to the view through WriteState. A ten-second timer and Build drive LoadOverview
 * and RefreshReport, which do the heavy work on thread-pool tasks. Results come back through
 * PostIfCurrent, which runs them on the captured UI context and drops them if the company has
 * changed meanwhile. The busyFlag field allows only one report build at a time. The reportIsFresh
 * and pendingReportJson fields keep a successful report on screen until another success replaces
 * it. Messages from the view whose action prefix is listed in ForwardedActions go to the callback
 * given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bridge;
using WebHost;
using Reconciliation;
using Reporting2;
using Microsoft.Data.Sqlite;

namespace Reporting;

public sealed class UsagePanel : BridgeControl
{
    /// <summary>
    /// Action names matched against the text before the first colon of an incoming message, using
    /// ordinal (case-sensitive) comparison. Several of them are also written as the action values
    /// of health cards and alerts in the overview, so clicks on those reach openAction.
    /// </summary>
    private static readonly HashSet<string> ForwardedActions = new HashSet<string>(StringComparer.Ordinal)
    {
        Resources.Messages.BFG(),
        Resources.Messages.BFH(),
        Resources.Messages.BFI(),
        Resources.Messages.BFg(),
        Resources.Messages.aa(),
        Resources.Messages.BFF(),
        Resources.Messages.BFh(),
        Resources.Messages.BFE()
    };

    /// <summary>
    /// Minimum report age before a rebuild when no file marks are available and the request is not
    /// forced; a request with l true uses one minute instead.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(2);
    private readonly Action<string> openAction;

    private readonly System.Windows.Forms.Timer refreshTimer;
    private readonly SynchronizationContext syncContext;
    /// <summary>
    /// Either 0 or 1. Interlocked.Exchange sets it before a report build starts, and the task's
    /// finally block resets it, so a second build cannot overlap.
    /// </summary>
    private int busyFlag;
    /// <summary>
    /// Set after each build that did not throw, whatever its status; RefreshReport uses it to
    /// measure report age.
    /// </summary>
    private DateTime lastReportTime = DateTime.MinValue;
    private string lastReportCompany = Resources.Messages.s();
    /// <summary>
    /// File marks (write ticks and length) from CompanyCatalog, recorded only after a successful
    /// build; a difference from the current marks means the company data changed.
    /// </summary>
    private (long LastWriteTicks, long Length)? lastMarks;
    /// <summary>
    /// Set by Apply(true) to skip the marks comparison; cleared only by a successful build, so a
    /// failed forced build is retried on later checks.
    /// </summary>
    private bool forceRefresh;
    private int forceRequest;
    private DateTime lastOverviewTime = DateTime.MinValue;
    private string currentCompany = Resources.Messages.s();
    private string? overviewJson;
    private string? reportJson;
    /// <summary>
    /// True when reportJson came from a successful build or from the cache; while true, a
    /// non-successful result is parked in pendingReportJson instead.
    /// </summary>
    private bool reportIsFresh;
    private string? pendingReportJson;
    private bool isLoading;

    public UsagePanel(Action<string> k)
        : base(Resources.Messages.BOg())
    {
        openAction = k;
        // Captured so background tasks can post back to the UI thread; a new Forms context is
        // created when none is installed yet.
        syncContext = SynchronizationContext.Current ?? new System.Windows.Forms.WindowsFormsSynchronizationContext();
        refreshTimer = new System.Windows.Forms.Timer { Interval = 10000 };
        refreshTimer.Tick += delegate
        {
            // Hidden panels do no work on ticks.
            if (Visible)
            {
                // The overview reloads at most once a minute, and that reload also checks the
                // report; other ticks only check the report with the two-minute threshold.
                if (DateTime.Now - lastOverviewTime >= TimeSpan.FromMinutes(1L))
                {
                    LoadOverview(k: false);
                }
                else
                {
                    RefreshReport(currentCompany, l: false);
                }
            }
        };
        refreshTimer.Start();
        Tick();
    }

    protected override void Build()
    {
        LoadOverview(k: true);
    }

    /// <summary>
    /// Both JSON strings are already serialized, so they are written raw; each is omitted while
    /// null, but the loading flag is always written.
    /// </summary>
    protected override void WriteState(Utf8JsonWriter k)
    {
        if (overviewJson != null)
        {
            k.WritePropertyName(Resources.Messages.BOH());
            k.WriteRawValue(overviewJson);
        }

        if (reportJson != null)
        {
            k.WritePropertyName(Resources.Messages.dK());
            k.WriteRawValue(reportJson);
        }

        if (pendingReportJson != null)
        {
            k.WritePropertyName(Resources.Messages.BOh());
            k.WriteRawValue(pendingReportJson);
        }

        k.WriteBoolean(Resources.Messages.aWN(), isLoading);
    }

    protected override void OnMessage(string k, string l)
    {
        // The action is the payload up to its first colon, or the whole payload when there is no
        // colon; the full payload, not just the action, is passed to openAction.
        int num = (l ?? Resources.Messages.s()).IndexOf(':');
        string text = ((num < 0) ? l : l.Substring(0, num));
        // Acts only when the message kind equals BFa and the action is listed.
        if (!(k == Resources.Messages.BFa()) || !ForwardedActions.Contains(text ?? Resources.Messages.s()))
        {
            return;
        }

        // BeginInvoke queues the callback on the UI message loop instead of running it inside
        // message handling.
        BeginInvoke(new Action(delegate { openAction?.Invoke(l); }));
    }

    private void LoadOverview(bool k)
    {
        // The selected company is read from SqliteStore on every load.
        string text = SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s();
        // On a company change, all shown data is cleared and redrawn at once so the previous
        // company's figures never appear under the new name.
        if (text != currentCompany)
        {
            currentCompany = text;
            overviewJson = null;
            reportJson = null;
            reportIsFresh = false;
            pendingReportJson = null;
            isLoading = false;
            Refresh();
        }

        // Stamped before the task starts so timer ticks during a slow build do not queue more
        // overview loads.
        lastOverviewTime = DateTime.Now;
        Task.Run(delegate
        {
            try
            {
                string value = BuildOverviewJson(text);
                PostIfCurrent(text, delegate { overviewJson = value; });
            }
            catch (Exception k2)
            {
                // Errors are logged only; the earlier overviewJson stays in place.
                PageFetcher.LogError(Resources.Messages.BXe(), k2);
            }
        });
        // The report check runs alongside the overview build; k decides whether the one-minute or
        // two-minute threshold applies.
        RefreshReport(text, k);
    }

    private void PostIfCurrent(string k, Action l)
    {
        if (!IsDisposed)
        {
            // Background results are applied only on the UI context; after disposal nothing is
            // posted.
            syncContext.Post(delegate
            {
                // Checked again inside the posted delegate, because the company or disposal can
                // change between posting and running.
                if (!IsDisposed && k == currentCompany)
                {
                    l();
                    Refresh();
                }
            }, null);
        }
    }

    private static string ReportCacheKey(string k)
    {
        return Resources.Messages.BOI() + k;
    }

    /// <summary>
    /// Example: a fresh report is shown and a failed result arrives with l false; it goes to
    /// pendingReportJson and reportJson is unchanged. The next success replaces reportJson and
    /// clears the pending one. When the shown report is not fresh, any result replaces it.
    /// </summary>
    private void SetReport(string k, bool l)
    {
        if (l || !reportIsFresh)
        {
            reportJson = k;
            reportIsFresh = l;
            pendingReportJson = null;
        }
        else
        {
            pendingReportJson = k;
        }
    }

    private void RefreshReport(string k, bool l)
    {
        if (string.IsNullOrWhiteSpace(k))
        {
            return;
        }

        // A company change always goes on to a build; the checks below apply only to the same
        // company.
        bool flag2 = lastReportCompany != k;
        TimeSpan timeSpan = DateTime.Now - lastReportTime;
        (long LastWriteTicks, long Length)? tuple = CompanyCatalog.GetCompanyMarks(k);
        if (!flag2)
        {
            // With marks available, or when forced, data changes decide; without marks and not
            // forced, only report age decides.
            if (forceRefresh || tuple.HasValue)
            {
                if (!forceRefresh)
                {
                    (long LastWriteTicks, long Length)? tuple2 = tuple;
                    (long LastWriteTicks, long Length)? tuple3 = lastMarks;
                    // Same marks (both missing, or equal ticks and length) means nothing changed,
                    // so no build.
                    if (tuple2.HasValue == tuple3.HasValue && (!tuple2.HasValue || (tuple2.GetValueOrDefault().LastWriteTicks == tuple3.GetValueOrDefault().LastWriteTicks && tuple2.GetValueOrDefault().Length == tuple3.GetValueOrDefault().Length)))
                    {
                        return;
                    }
                }

                // Even with changed data or a forced request, building waits until this panel's
                // form is active and the last report is at least 20 seconds old. Apply(true)
                // resets the time to MinValue, so only the active-form test remains.
                if (!IsFormActive() || timeSpan < TimeSpan.FromSeconds(20L))
                {
                    return;
                }
            }
            else if (timeSpan < (l ? TimeSpan.FromMinutes(1L) : RefreshInterval))
            {
                return;
            }
        }

        // On a company switch with nothing shown, the cached successful JSON is shown at once as
        // fresh while the rebuild runs.
        if (flag2 && reportJson == null)
        {
            string status = SqliteStore.GetValue(ReportCacheKey(k));
            if (!string.IsNullOrWhiteSpace(status))
            {
                SetReport(status, l: true);
                Refresh();
            }
        }

        // Returns if a build is already running; any cached report loaded above stays shown.
        if (Interlocked.Exchange(ref busyFlag, 1) == 1)
        {
            return;
        }

        // Cleared again by either posted delegate, but only if the company is still current.
        isLoading = true;
        Refresh();
        int num = forceRequest;
        Task.Run(delegate
        {
            try
            {
                ReportService2.ReportResult result = ReportService2.BuildReport(k);
                string text = BuildReportJson(k, result);
                // Only a result whose Status equals azp counts as success. Only a successful
                // result is cached, records marks and clears forceRefresh.
                bool flag = result.Status == Resources.Messages.azp();
                if (flag)
                {
                    SqliteStore.SetValue(ReportCacheKey(k), text);
                }

                lastReportTime = DateTime.Now;
                lastReportCompany = k;
                PostIfCurrent(k, delegate
                {
                    SetReport(text, flag);
                    isLoading = false;
                    if (flag)
                    {
                        // tuple was read before the build started, so data written during the
                        // build still shows as a change on the next check.
                        lastMarks = tuple;
                        forceRefresh = num != forceRequest;
                    }

                    if (num != forceRequest)
                    {
                        lastReportTime = DateTime.MinValue;
                    }
                });
            }
            catch (Exception k2)
            {
                PageFetcher.LogError(Resources.Messages.BXF(), k2);
                PostIfCurrent(k, delegate
                {
                    isLoading = false;
                });
            }
            finally
            {
                Interlocked.Exchange(ref busyFlag, 0);
            }
        });
    }

    /// <summary>
    /// k true forces a rebuild. k false records a failure carrying message l as a non-fresh report,
    /// which is parked as pending if a fresh report is shown.
    /// </summary>
    public void Apply(bool k, string? l)
    {
        if (IsDisposed || string.IsNullOrWhiteSpace(currentCompany))
        {
            return;
        }

        if (k)
        {
            // A MinValue time passes every age threshold, including the 20-second one.
            lastReportTime = DateTime.MinValue;
            forceRefresh = true;
            forceRequest++;
            // When hidden, forceRefresh stays set, so the first visible timer check rebuilds.
            if (Visible)
            {
                RefreshReport(currentCompany, l: true);
            }
        }
        else
        {
            ReportService2.ReportResult result = new ReportService2.ReportResult
            {
                GeneratedAt = DateTime.Now,
                Status = Resources.Messages.rF(),
                ErrorMessage = l
            };
            SetReport(BuildReportJson(currentCompany, result), l: false);
            Refresh();
        }
    }

    /// <summary>
    /// Uses the two-minute threshold, so it only rebuilds when data changed or the report is old.
    /// </summary>
    public void RefreshIfVisible()
    {
        if (!IsDisposed && Visible)
        {
            RefreshReport(currentCompany, l: false);
        }
    }

    private bool IsFormActive()
    {
        Form form = FindForm();
        // False when the panel is not on a form or another form is active.
        return (object)form != null && Form.ActiveForm == form;
    }

    protected override void Dispose(bool k)
    {
        if (k)
        {
            ((Component)refreshTimer).Dispose();
        }

        base.Dispose(k);
    }

    private static string BuildReportJson(string k, ReportService2.ReportResult l)
    {
        // Revenues and expenses are merged and deduplicated by name, ignoring case; the first line
        // wins, so a revenue beats an expense of the same name.
        List<ReportService2.ReportLine> list = l.Revenues.Concat(l.Expenses).GroupBy((ReportService2.ReportLine c) => c.Name, StringComparer.OrdinalIgnoreCase)
            .Select((IGrouping<string, ReportService2.ReportLine> g) => g.First())
            .ToList();
        // Split by sign, so zero amounts fall into neither list. Example: amounts -100.5, 40 and 0
        // give BXf 100.5, BXG 40 and both counts 1.
        List<ReportService2.ReportLine> negativeLines = list.Where((ReportService2.ReportLine c) => c.Amount < 0.0).ToList();
        List<ReportService2.ReportLine> positiveLines = list.Where((ReportService2.ReportLine c) => c.Amount > 0.0).ToList();
        return JsonRoot(delegate(Utf8JsonWriter d)
        {
            d.WriteString(Resources.Messages.Oc(), Resources.Messages.dK());
            d.WriteString(Resources.Messages.Qz(), k);
            d.WriteString(Resources.Messages.BL(), l.Status ?? Resources.Messages.ah());
            d.WriteString(Resources.Messages.BN(), l.ErrorMessage ?? Resources.Messages.s());
            d.WriteString(Resources.Messages.v(), l.GeneratedAt.ToString(Resources.Messages.BOq(), CultureInfo.InvariantCulture));
            // Totals, balance lines and settings are written only for a successful status; other
            // results carry just status, message and time.
            if (l.Status == Resources.Messages.azp())
            {
                d.WriteNumber(Resources.Messages.BXf(), Math.Round(negativeLines.Sum((ReportService2.ReportLine c) => 0.0 - c.Amount), 2));
                d.WriteNumber(Resources.Messages.BXG(), Math.Round(positiveLines.Sum((ReportService2.ReportLine c) => c.Amount), 2));
                d.WriteNumber(Resources.Messages.BXg(), negativeLines.Count);
                d.WriteNumber(Resources.Messages.BXH(), positiveLines.Count);
                d.WriteStartArray(Resources.Messages.BXh());
                // Assets, liabilities and equity lines are sorted ascending by raw amount, then
                // written with the sign flipped and rounded to two places.
                foreach (ReportService2.ReportLine item in l.Assets.Concat(l.Liabilities).Concat(l.Equity).OrderBy((ReportService2.ReportLine c) => c.Amount))
                {
                    d.WriteStartObject();
                    d.WriteString(Resources.Messages.Fe(), item.Name);
                    d.WriteNumber(Resources.Messages.aA(), Math.Round(0.0 - item.Amount, 2));
                    d.WriteEndObject();
                }

                d.WriteEndArray();
                WriteCompanySettings(d, k);
            }
        });
    }

    /// <summary>
    /// Writes one settings object for company l from the first row of the BOi query. Column 0 is a
    /// string, and columns 1 and 2 are integer flags where nonzero means true. No row writes
    /// nothing, and errors are swallowed so the report is still produced.
    /// </summary>
    private static void WriteCompanySettings(Utf8JsonWriter k, string l)
    {
        try
        {
            using SqliteConnection sqliteConnection = SqliteStore.OpenConnection();
            using SqliteCommand sqliteCommand = sqliteConnection.CreateCommand();
            sqliteCommand.CommandText = Resources.Messages.BOi();
            sqliteCommand.Parameters.AddWithValue(Resources.Messages.cv(), l);
            using SqliteDataReader sqliteDataReader = sqliteCommand.ExecuteReader();
            if (!sqliteDataReader.Read())
            {
                return;
            }

            k.WriteStartObject(Resources.Messages.BOJ());
            k.WriteString(Resources.Messages.BOj(), sqliteDataReader.IsDBNull(0) ? Resources.Messages.s() : sqliteDataReader.GetString(0));
            k.WriteBoolean(Resources.Messages.BOK(), !sqliteDataReader.IsDBNull(1) && sqliteDataReader.GetInt64(1) != 0L);
            k.WriteBoolean(Resources.Messages.BOk(), !sqliteDataReader.IsDBNull(2) && sqliteDataReader.GetInt64(2) != 0L);
            k.WriteEndObject();
        }
        catch
        {
        }
    }

    private static string BuildOverviewJson(string k)
    {
        // Each group master is paired with a date parsed from its description. These pairs feed
        // both FindRowValue and the recent rows list, in loaded order.
        List<(Record, DateTime?)> c = LedgerStore.LoadGroupMasters(k).Select((Record d) => (d, DateParser.ParseDate(d.GetDescription()))).ToList();
        List<AccountBalance> list = LedgerStore.LoadOpeningBalances(k);
        // Counts opening balances whose b() equals Va, ignoring case; a count above zero raises an
        // alert below.
        int staleCount = list.Count((AccountBalance x) => string.Equals(x.StockItem(), Resources.Messages.Va(), StringComparison.OrdinalIgnoreCase));
        // Distinct voucher names, trimmed and ignoring case; blank names are ignored.
        int distinctNames = LedgerStore.LoadVoucherRecords(k).Where((FileRecord x) => !string.IsNullOrWhiteSpace(x.Name)).Select((FileRecord x) => x.Name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        DateTime? lastSeen = PartyImporter.ReadFetchedAt(k);

        // Finds the first group master whose lower-cased title satisfies the predicate and returns
        // its formatted date, or s() when none matches.
        string FindRowValue(Func<string, bool> predicate)
        {
            (Record, DateTime?) row = c.FirstOrDefault(((Record, DateTime?) h) => predicate((h.Item1.GetTitle() ?? Resources.Messages.s()).ToLowerInvariant()));
            if (row.Item1 != null)
            {
                return FormatWhen(row.Item2, row.Item1.GetDescription());
            }

            return Resources.Messages.s();
        }

        return JsonRoot(delegate(Utf8JsonWriter q)
        {
            q.WriteString(Resources.Messages.Oc(), Resources.Messages.BOH());
            DateTime now = DateTime.Now;
            // One of three strings chosen by local hour: before 12, from 12 to 16, and from 17 on.
            q.WriteString(Resources.Messages.BXI(), (now.Hour < 12) ? Resources.Messages.BXj() : ((now.Hour < 17) ? Resources.Messages.BXJ() : Resources.Messages.BXi()));
            q.WriteString(Resources.Messages.Qz(), k);
            q.WriteStartArray(Resources.Messages.BOH());
            // For a blank company the card array stays empty, but the other fields are still
            // written.
            if (!string.IsNullOrWhiteSpace(k))
            {
                WriteBillHealth(q, LedgerStore.LoadLedgers(k), FindRowValue((string s) => s.Contains(Resources.Messages.qQ())));
                WriteBillItemHealth(q, LedgerStore.LoadBillRecords(k), FindRowValue((string s) => s.Contains(Resources.Messages.hc())));
                WriteLedgerHealth(q, LedgerStore.LoadBills(k), FindRowValue((string s) => s.Contains(Resources.Messages.QD())));
                WriteUnassignedBills(q, LedgerStore.LoadLedgersForCompany(k));
            }

            q.WriteEndArray();
            q.WriteString(Resources.Messages.BXK(), lastSeen.HasValue ? lastSeen.Value.ToLocalTime().ToString(Resources.Messages.PF(), CultureInfo.InvariantCulture) : Resources.Messages.s());
            q.WriteNumber(Resources.Messages.BFI(), list.Count);
            q.WriteStartArray(Resources.Messages.BXk());
            // Only the first six group masters, in loaded order, are listed.
            foreach (var item in c.Take(6))
            {
                q.WriteStartObject();
                q.WriteString(Resources.Messages.Brj(), FormatWhen(item.Item2, item.Item1.GetDescription()));
                q.WriteString(Resources.Messages.Pk(), string.IsNullOrWhiteSpace(item.Item1.GetTitle()) ? Resources.Messages.BXL() : item.Item1.GetTitle());
                q.WriteNumber(Resources.Messages.BXl(), item.Item1.GetSize());
                // The BM value is the sum of GetLimit and GetPriority.
                q.WriteNumber(Resources.Messages.BM(), item.Item1.GetLimit() + item.Item1.GetPriority());
                q.WriteEndObject();
            }

            q.WriteEndArray();
            q.WriteStartArray(Resources.Messages.BXM());
            if (staleCount > 0)
            {
                WriteAlert(q, staleCount.ToString(Resources.Messages.m()) + Resources.Messages.BXm(), Resources.Messages.BXN(), Resources.Messages.BXn());
            }

            // Alerts when no named vouchers exist but CacheStore still holds data for the company.
            if (distinctNames == 0 && CacheStore.HasCachedData(k))
            {
                WriteAlert(q, Resources.Messages.BXO(), Resources.Messages.BXo(), Resources.Messages.BFg());
            }

            q.WriteEndArray();
        });
    }

    private static void WriteBillHealth(Utf8JsonWriter k, List<Bill> l, string m)
    {
        // Bills with a nonblank b() are grouped by N(). When N() is blank, the key joins K, a, b
        // and C with dB. Each group counts once.
        var list = l.Where((Bill x) => !string.IsNullOrWhiteSpace(x.Alias())).GroupBy((Bill x) => string.IsNullOrWhiteSpace(x.GroupKey())
            ? string.Join(Resources.Messages.dB(), x.K() ?? Resources.Messages.s(), x.DateText ?? Resources.Messages.s(), x.Alias() ?? Resources.Messages.s(), x.PartyName() ?? Resources.Messages.s())
            : x.GroupKey(), StringComparer.OrdinalIgnoreCase).ToList();
        int num = 0;
        int num2 = 0;
        int num3 = 0;
        int num4 = 0;
        int num5 = 0;
        foreach (var item in list)
        {
            bool allPushed = item.All((Bill x) => RecordStore.IsPushedValue(x.StatusText()));
            bool anyPushed = item.Any((Bill x) => RecordStore.IsPushedValue(x.StatusText()));
            // Bucket order: all pushed goes to rS; some pushed or any error goes to BOM; any IN
            // goes to BM; any aHj goes to BOl; anything else goes to azp. Example: three bills
            // with two pushed count once in BOM.
            if (allPushed)
            {
                num5++;
            }
            else if (anyPushed || item.Any((Bill x) => RecordStore.IsErrorValue(x.StatusText())))
            {
                num4++;
            }
            else if (item.Any((Bill x) => IsValue(x.StatusText(), Resources.Messages.IN())))
            {
                num3++;
            }
            else if (item.Any((Bill x) => IsValue(x.StatusText(), Resources.Messages.aHj())))
            {
                num2++;
            }
            else
            {
                num++;
            }
        }

        WriteHealthCard(k, Resources.Messages.BFG(), Resources.Messages.BOL(), Resources.Messages.BFG(), m, (Resources.Messages.azp(), num), (Resources.Messages.BOl(), num2), (Resources.Messages.BM(), num3), (Resources.Messages.BOM(), num4), (Resources.Messages.rS(), num5));
    }

    private static void WriteBillItemHealth(Utf8JsonWriter k, List<BillItem> l, string m)
    {
        int num = 0;
        int num2 = 0;
        int num3 = 0;
        int num4 = 0;
        foreach (BillItem item in l)
        {
            // Each item falls in exactly one bucket, tested in order: pushed, error, IN, then
            // everything else.
            if (RecordStore.IsPushedValue(item.Status))
            {
                num4++;
            }
            else if (RecordStore.IsErrorValue(item.Status))
            {
                num3++;
            }
            else if (IsValue(item.Status, Resources.Messages.IN()))
            {
                num2++;
            }
            else
            {
                num++;
            }
        }

        WriteHealthCard(k, Resources.Messages.BFH(), Resources.Messages.BOm(), Resources.Messages.BFH(), m, new(string, int)[4]
        {
            (Resources.Messages.azp(), num),
            (Resources.Messages.BM(), num2),
            (Resources.Messages.BOM(), num3),
            (Resources.Messages.rS(), num4)
        });
    }

    private static void WriteLedgerHealth(Utf8JsonWriter k, List<LedgerEntry> l, string m)
    {
        int num = 0;
        int num2 = 0;
        int num3 = 0;
        int num4 = 0;
        int num5 = 0;
        int num6 = 0;
        foreach (LedgerEntry item in l)
        {
            string text = (item.K() ?? Resources.Messages.s()).Trim();
            // Tested in order: gu or dc gives rS, Hu gives BOO, IN gives BM, l() or a nonblank F()
            // gives azp, a nonblank H() gives BlY, and anything else gives BOn. The card lists the
            // buckets in a different order from these tests.
            if (IsValue(text, Resources.Messages.gu()) || IsValue(text, Resources.Messages.dc()))
            {
                num5++;
            }
            else if (IsValue(text, Resources.Messages.Hu()))
            {
                num6++;
            }
            else if (IsValue(text, Resources.Messages.IN()))
            {
                num4++;
            }
            else if (item.l() || !string.IsNullOrWhiteSpace(item.F()))
            {
                num++;
            }
            else if (!string.IsNullOrWhiteSpace(item.H()))
            {
                num3++;
            }
            else
            {
                num2++;
            }
        }

        WriteHealthCard(k, Resources.Messages.QD(), Resources.Messages.BON(), Resources.Messages.BFF(), m, new(string, int)[6]
        {
            (Resources.Messages.azp(), num),
            (Resources.Messages.BlY(), num3),
            (Resources.Messages.BOn(), num2),
            (Resources.Messages.BM(), num4),
            (Resources.Messages.rS(), num5),
            (Resources.Messages.BOO(), num6)
        });
    }

    private static void WriteUnassignedBills(Utf8JsonWriter k, List<Bill> l)
    {
        // Counts bills that have a nonblank b() and are not pushed; the card is left out entirely
        // when the count is zero.
        int num = l.Count((Bill x) => !RecordStore.IsPushedValue(x.StatusText()) && !string.IsNullOrWhiteSpace(x.Alias()));
        if (num != 0)
        {
            WriteHealthCard(k, Resources.Messages.BFE(), Resources.Messages.BOo(), Resources.Messages.BFE(), Resources.Messages.s(), (Resources.Messages.BOP(), num));
        }
    }

    /// <summary>
    /// Writes one card object; the counts become properties of a nested object, in the order given.
    /// </summary>
    private static void WriteHealthCard(Utf8JsonWriter k, string l, string m, string n, string o, params (string Category, int Count)[] counts)
    {
        k.WriteStartObject();
        k.WriteString(Resources.Messages.BEj(), l);
        k.WriteString(Resources.Messages.arg(), m);
        k.WriteString(Resources.Messages.BFa(), n);
        k.WriteString(Resources.Messages.BOp(), o ?? Resources.Messages.s());
        k.WriteStartObject(Resources.Messages.aIp());
        foreach (var (text, num) in counts)
        {
            k.WriteNumber(text, num);
        }

        k.WriteEndObject();
        k.WriteEndObject();
    }

    private static bool IsValue(string k, string l)
    {
        // Trims k and compares without case; a null k falls back to s() first.
        return string.Equals((k ?? Resources.Messages.s()).Trim(), l, StringComparison.OrdinalIgnoreCase);
    }

    private static void WriteAlert(Utf8JsonWriter k, string l, string m, string n)
    {
        k.WriteStartObject();
        k.WriteString(Resources.Messages.arg(), l);
        k.WriteString(Resources.Messages.BOQ(), m);
        k.WriteString(Resources.Messages.BFa(), n);
        k.WriteEndObject();
    }

    /// <summary>
    /// Without a parsed date, the raw text is cut to 10 characters, so a 16-character text returns
    /// its first 10. A date today is formatted with BOq, yesterday gives BOR, and older dates use
    /// BOr.
    /// </summary>
    private static string FormatWhen(DateTime? k, string l)
    {
        if (!k.HasValue)
        {
            return string.IsNullOrWhiteSpace(l) ? Resources.Messages.s() : ((l.Length > 10) ? l.Substring(0, 10) : l);
        }

        DateTime value = k.Value;
        DateTime date = DateTime.Now.Date;
        if (value.Date == date)
        {
            return value.ToString(Resources.Messages.BOq(), CultureInfo.InvariantCulture);
        }

        return (value.Date == date.AddDays(-1.0)) ? Resources.Messages.BOR() : value.ToString(Resources.Messages.BOr(), CultureInfo.InvariantCulture);
    }
}
