/*
 * Runs a panel that serialises its state with Utf8JsonWriter and reacts to action/value strings
 * sent back to it, keeping a list of watched companies, syncing their cached books, pairing a
 * phone and sharing built index files. OnMessage and HandleSettingsAction route the actions, and
 * the handlers change fields that WriteState later writes out. A manual sync first waits for the
 * AutoSync lock, then runs its long steps through Task.Run and marshals progress back with
 * RunOnUi; every run must end in SetBusy(false), which releases that lock. Pairing, editing and
 * sharing run as dialogs opened with Subscribe, and background results are applied only while
 * IsSubscribed reports the dialog still open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bridge;
using Reconciliation;
using Reporting2;
using WebHost;
using Messages = Resources.Messages;
using WatchedEntry = Reporting2.EntryStore.WatchedEntry;
using CaptureRecord = Reporting2.CatalogStore.CaptureRecord;
using LookupResult = Reporting2.CatalogStore.LookupResult;
using IndexResult = Reporting2.IndexBuilder.IndexResult;
using LicenseInfo = Reporting2.LicenseCheck.LicenseInfo;
using TransferOutcome = Reporting2.FileSender.TransferOutcome;
using ReportRecord = Reconciliation.CacheStore.ReportRecord;
using Criteria = Reconciliation.CacheStore.Criteria;
using SyncOptions = Reconciliation.SyncEngine.SyncOptions;
using SyncResult = Reconciliation.SyncEngine.SyncResult;
using ReportDocument = Reconciliation.ReportBuilder4.ReportDocument;
using ProgressReport = WebHost.TaskModels.ProgressReport;
using TaskResult = WebHost.TaskModels.TaskResult;

namespace Reporting;

/// <summary>
/// The watched-companies tab: keeps the selected companies' books cached,
/// runs manual and automatic syncs, pairs a phone and shares built indexes.
/// </summary>
public sealed class ListenerForm : BridgeControl
{
    /// <summary>
    /// Fractions of one target's progress band: the company refresh fills 0 to 0.1, fetched rows
    /// fill 0.1 to 0.85, and the settle/resolve and archive steps mark 0.85 and 0.92. SetPhase maps
    /// each into the band chosen by SetBand.
    /// </summary>
    private const double PhaseStart = 0d;
    private const double PhaseRefresh = 0.1;
    private const double PhaseScan = 0.1;
    private const double PhaseSettle = 0.85;
    private const double PhaseResolve = 0.85;
    private const double PhaseArchive = 0.92;

    private const string ServerHint = "Where Tally is listening. The same address the rest of the app uses — changing it here changes it everywhere, at once.";
    internal const string ServiceUrl = "https://download.example/get";

    /// <summary>
    /// Allowed auto-sync intervals in minutes. WriteState reports 10 when AutoSync.IntervalMinutes
    /// holds any other value, and HandleSettingsAction ignores values outside this list.
    /// </summary>
    private static readonly int[] IntervalChoices = new int[] { 2, 5, 10, 15, 20, 30, 45, 60, 120, 240, 480 };

    /// <summary>
    /// Static cache of the encoded app QR image, shared by every instance; an empty string records
    /// a failed or null render so it is not attempted again.
    /// </summary>
    private static string _appQrCode;

    /// <summary>
    /// True from SetBusy(true) until SetBusy(false). Together with _waitingForLock it forms the
    /// busy flag that blocks new syncs and most settings actions.
    /// </summary>
    private bool _syncing;
    private bool _waitingForLock;
    /// <summary>
    /// Set once the user asks to stop. It hides the stop control in WriteState and is cleared again
    /// by SetBusy.
    /// </summary>
    private bool _stopRequested;
    /// <summary>
    /// UTC start of the current busy period. A lock wait stamps it first, so the elapsed time
    /// includes the waiting; it is default while idle.
    /// </summary>
    private DateTime _busySince;
    /// <summary>
    /// Cancels the running sync. It is created only after the lock is taken, and each sync's
    /// finally block disposes and clears it.
    /// </summary>
    private CancellationTokenSource _syncCts;
    /// <summary>
    /// Non-null only while WaitForLockAsync is polling, which lets StopSync cancel the wait instead
    /// of a sync.
    /// </summary>
    private CancellationTokenSource _lockWaitCts;
    private bool _statusIsError;
    /// <summary>
    /// Start of the overall progress range given to the current target; _bandWeight holds its
    /// width. Both are fractions of 0 to 1.
    /// </summary>
    private double _bandStart;
    /// <summary>
    /// Time _entries was last rebuilt. WriteState reloads the list once this is more than two
    /// seconds old.
    /// </summary>
    private DateTime _entriesLoadedAt;
    private bool _noticeHighlighted;
    private bool _activationIsError;
    private bool _showActivationCode;
    private bool _connected;
    /// <summary>
    /// Set when pairing was requested before OnConnected ran; OnConnected then starts pairing if
    /// the panel is still unlicensed.
    /// </summary>
    private bool _pendingPairing;
    /// <summary>
    /// Companies offered in the add dialog. It is null while the list is still loading and empty
    /// after a load error.
    /// </summary>
    private List<string> _pendingCompanies;
    private bool _addStatusIsError;
    private bool _fromBooksStart;
    /// <summary>
    /// Set once the user edits the date field. After that, a loaded company list no longer
    /// overwrites _fromDate.
    /// </summary>
    private bool _fromDateTouched;
    private string _fromDate;
    /// <summary>
    /// Name of the entry open in the edit dialog. The remove confirmation copies it before going
    /// asynchronous.
    /// </summary>
    private string _editingName;
    private bool _editFromBooks;
    private System.Windows.Forms.Timer _pairTimer;
    /// <summary>
    /// Pairing record returned by CatalogStore.A; PollPairing only runs while it is set.
    /// </summary>
    private CaptureRecord _capture;
    private string _pairQr;
    private bool _pairStatusIsError;
    /// <summary>
    /// Set when pairing completes or the pair dialog is cancelled. Late poll and code results then
    /// do nothing.
    /// </summary>
    private bool _paired;
    /// <summary>
    /// Prevents overlapping polls when one lookup outlasts the two-second timer tick.
    /// </summary>
    private bool _polling;
    private bool _verifying;
    /// <summary>
    /// File server for the current share. StopFileServer sets it to null, and the share dialog
    /// passes _server == null to its copy-link button.
    /// </summary>
    private FileServer _server;
    private string _shareQr;
    private bool _sending;
    /// <summary>
    /// Ensures OnShareDestroyed is attached to HandleDestroyed only once, however many shares
    /// start.
    /// </summary>
    private bool _shareCleanupHooked;

    private string _page = Messages.Blf();
    private string _status = Messages.BoD();
    private string _detail = Messages.s();
    /// <summary>
    /// Percentage from 0 to 100, or -1 when no progress bar should show. WriteState sends it both
    /// as rounded text and as a raw number.
    /// </summary>
    private double _progress = -1d;
    private double _bandWeight = 1d;
    private List<string> _missingCompanies = new List<string>();
    private List<ListEntry> _entries = new List<ListEntry>();
    private string _notice = Messages.s();
    private string _licenseName = Messages.s();
    private string _licenseDetail = Messages.s();
    private string _licenseState = Messages.s();
    private string _licenseBadge = Messages.Bod();
    private string _serverAddress = Messages.s();
    private string _lastSentText = Messages.s();
    private string _activationCode = Messages.s();
    private string _autoSyncText = Messages.s();
    private string _activationMessage = Messages.BoE();
    private bool _licensed = true;
    private string _addStatus = Messages.Boe();
    private string _serial = Messages.s();
    private string _deviceName = Messages.s();
    private string _pairStatus = Messages.s();
    private string _serialLabel = Messages.BoF();
    private List<string> _shareCompanies = new List<string>();
    /// <summary>
    /// Company name and built index for each company whose build produced an output path. The first
    /// entry supplies the server root and the serial prefix.
    /// </summary>
    private List<(string, IndexResult)> _shareResults = new List<(string, IndexResult)>();
    private string _shareUrl = Messages.Bof();
    private string _shareSummary = Messages.s();
    private string _shareStatus = Messages.s();
    private string _shareStatusTone = Messages.BkZ();

    public ListenerForm() : base(Messages.BoG())
    {
        Tick();
        // Registers OnSyncCompleted with AutoSync for the life of the control. OnDestroyed passes
        // the same handler off again when the handle is destroyed.
        AutoSync.SyncCompleted += OnSyncCompleted;
        HandleDestroyed += OnDestroyed;
    }

    /// <summary>
    /// Fills the entry list, the license fields and the summary text before any state is written.
    /// </summary>
    protected override void Build()
    {
        LoadEntries();
        LoadLicense();
        UpdateSummary();
    }

    /// <summary>
    /// Renders the app QR image on first use and caches it for all instances. A null render and an
    /// exception both cache an empty string, so a failure is logged once and not retried.
    /// </summary>
    private static string GetAppQrCode()
    {
        if (_appQrCode != null)
            return _appQrCode;
        try
        {
            _appQrCode = RenderAppQrCode() ?? Messages.s();
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.Bog(), ex);
            _appQrCode = Messages.s();
        }
        return _appQrCode;
    }

    private static string RenderAppQrCode()
    {
        return EncodeImage(QrPayloadBuilder.RenderQrCode(Messages.BoH(), 6));
    }

    /// <summary>
    /// Serialises the panel from the fields that the handlers below update; handlers change those
    /// fields and then call Refresh.
    /// </summary>
    protected override void WriteState(Utf8JsonWriter writer)
    {
        // Waiting for the auto-sync lock already counts as busy, so the controls lock as soon as a
        // sync is queued behind an automatic run.
        bool busy = _syncing || _waitingForLock;
        writer.WriteString(Messages.Boh(), _page);
        writer.WriteBoolean(Messages.BoI(), _licensed);
        // The app QR image is written only while unlicensed, and it is rendered lazily the first
        // time it is needed.
        if (!_licensed)
            writer.WriteString(Messages.Boi(), GetAppQrCode());
        writer.WriteBoolean(Messages.azM(), busy);
        writer.WriteBoolean(Messages.BoJ(), true);
        writer.WriteBoolean(Messages.Boj(), true);
        // Stop is offered only while busy and not already requested, which matches the check
        // OnMessage makes before calling StopSync.
        writer.WriteBoolean(Messages.BoK(), busy && !_stopRequested);
        writer.WriteBoolean(Messages.Bok(), AutoSync.Enabled);
        writer.WriteBoolean(Messages.BoL(), !busy);
        writer.WriteString(Messages.ahr(), _status);
        writer.WriteBoolean(Messages.BEk(), _statusIsError);
        writer.WriteString(Messages.BMa(), _detail);
        // Rounded text percentage: for example, 48.75 becomes "49" followed by Messages.wQ(). The
        // text is empty while _progress is -1.
        writer.WriteString(Messages.BdR(), _progress >= 0d ? ((int)Math.Round(_progress)).ToString() + Messages.wQ() : Messages.s());
        writer.WriteNumber(Messages.Bol(), _progress);
        // Busy start as Unix milliseconds so the elapsed time can be shown. It is 0 when idle or
        // when no start time was recorded.
        writer.WriteNumber(Messages.BoM(), busy && _busySince != default ? new DateTimeOffset(_busySince).ToUnixTimeMilliseconds() : 0L);
        // Reloading here keeps last-sync ages current without a separate timer. It happens at most
        // once every two seconds, because each load reads the store for every entry.
        if ((DateTime.UtcNow - _entriesLoadedAt).TotalSeconds > 2d)
            LoadEntries();
        writer.WriteStartArray(Messages.Rr());
        foreach (ListEntry entry in _entries)
        {
            writer.WriteStartObject();
            writer.WriteString(Messages.aIp(), entry.Name);
            writer.WriteString(Messages.aWX(), entry.Period);
            writer.WriteString(Messages.BY(), entry.LastSync);
            writer.WriteBoolean(Messages.BAU(), entry.Enabled);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteString(Messages.Bom(), _notice);
        writer.WriteBoolean(Messages.BoN(), _noticeHighlighted);
        writer.WriteStartObject(Messages.Bon());
        writer.WriteString(Messages.BoI(), _licenseName);
        writer.WriteString(Messages.Fe(), _licenseDetail);
        writer.WriteString(Messages.BoO(), _licenseState);
        writer.WriteString(Messages.Boo(), _licenseBadge);
        writer.WriteString(Messages.ag(), _serverAddress);
        writer.WriteString(Messages.BoP(), _activationMessage);
        writer.WriteBoolean(Messages.Bop(), _activationIsError);
        writer.WriteBoolean(Messages.BoQ(), _showActivationCode);
        // The code itself is sent only while the code section is shown; otherwise an empty value
        // replaces it.
        writer.WriteString(Messages.BEj(), _showActivationCode ? _activationCode : Messages.s());
        writer.WriteString(Messages.Boq(), _lastSentText);
        writer.WriteBoolean(Messages.BoR(), _showActivationCode);
        writer.WriteBoolean(Messages.Bor(), _showActivationCode);
        writer.WriteBoolean(Messages.Bok(), AutoSync.Enabled);
        int interval = AutoSync.IntervalMinutes;
        // Falls back to 10 for any stored interval outside IntervalChoices, so the picker always
        // shows a listed value.
        writer.WriteNumber(Messages.BoS(), IntervalChoices.Contains(interval) ? interval : 10);
        writer.WriteStartArray(Messages.Bos());
        foreach (int minutes in IntervalChoices)
            writer.WriteNumberValue(minutes);
        writer.WriteEndArray();
        writer.WriteString(Messages.BoT(), Messages.Bot() + 90.ToString() + Messages.BoU());
        writer.WriteString(Messages.BOp(), _autoSyncText);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Routes an action/value pair to the matching handler, then always calls Refresh at the end.
    /// </summary>
    protected override void OnMessage(string action, string value)
    {
        bool busy = _syncing || _waitingForLock;
        // While unlicensed and idle, a sync request (Messages.Bou() or Messages.BIQ()) or the
        // add-company request opens the pairing dialog instead. Every other action, and every
        // action while busy, falls through to normal handling.
        bool needsLicense = !_licensed && !busy;
        if (needsLicense)
        {
            bool syncRequest = action == Messages.Bdo() && (value == Messages.Bou() || value == Messages.BIQ());
            needsLicense = syncRequest || action == Messages.BoV() && value == Messages.Bov();
        }
        if (needsLicense)
        {
            StartPairing();
            Refresh();
            return;
        }

        if (action == Messages.Bdo())
        {
            // Both sync starts are ignored while busy, and stop only runs when busy and not yet
            // requested, so a repeated click cannot start a second run.
            if (value == Messages.Bou() && !busy)
                SyncEntries(null, null);
            if (value == Messages.BIQ() && !busy)
                SyncAllAsync(false);
            if (value == Messages.BoW() && busy && !_stopRequested)
                StopSync();
        }
        else if (action == Messages.Bok())
        {
            // Toggling auto-sync from this action is ignored while busy. The settings-page toggle
            // in HandleSettingsAction has no such check.
            if (!busy)
                AutoSync.Enabled = value == Messages.nt();
        }
        else if (action == Messages.Boh())
        {
            // Any unknown page value falls back to Messages.Blf(). Opening the Messages.Bon() page
            // reloads the license so that it shows current data.
            _page = value == Messages.Bon() ? Messages.Bon() : Messages.Blf();
            if (_page == Messages.Bon())
                LoadLicense();
        }
        else if (action == Messages.BoV())
        {
            // A value with the Messages.Bow() prefix carries an entry name after five leading
            // characters, which Substring(5) strips. The prefix must therefore stay five
            // characters long.
            if (value == Messages.Bov() && !busy)
                StartAddCompanies();
            else if (value.StartsWith(Messages.Bow(), StringComparison.Ordinal))
                EditEntry(value.Substring(5));
        }
        else if (action == Messages.Bon())
        {
            HandleSettingsAction(value);
        }
        Refresh();
    }

    /// <summary>
    /// Rebuilds the display list with one ListEntry per EntryStore.a() entry, then stamps the load
    /// time used by WriteState's two-second throttle.
    /// </summary>
    private void LoadEntries()
    {
        _entries = EntryStore.a().Select(entry => new ListEntry
        {
            Name = entry.A() ?? Messages.s(),
            Period = DescribeEntry(entry),
            LastSync = DescribeLastSync(entry),
            Enabled = entry.B()
        }).ToList();
        _entriesLoadedAt = DateTime.UtcNow;
    }

    private static string DescribeEntry(WatchedEntry entry)
    {
        // A stored b() of DateTime.MinValue means no start date is set, so a default from
        // DataRefresher.GetRangeStart based on today is shown instead.
        DateTime from = entry.b() == DateTime.MinValue ? DataRefresher.GetRangeStart(DateTime.Today, entry.A()) : entry.b();
        string span = !entry.c()
            ? Messages.BoX()
            : entry.a().ToString(Messages.m()) + Messages.Bns();
        // C() chooses the prefix text. The tail is empty unless B() is false, in which case
        // Messages.BoZ() is appended.
        return (entry.C() ? Messages.BoY() : Messages.Box()) + from.ToString(Messages.sC()) + Messages.Boy() + span + (entry.B() ? Messages.s() : Messages.BoZ());
    }

    /// <summary>
    /// Builds the last-sync text for an entry. It is empty when B() is false, a fallback when no
    /// sync is recorded, and otherwise an age in minutes or hours, or a local date.
    /// </summary>
    private static string DescribeLastSync(WatchedEntry entry)
    {
        if (!entry.B())
            return Messages.s();
        var (lastSync, bytes) = EntryStore.E(entry.A());
        if (!lastSync.HasValue)
            return entry.c() ? Messages.Boz() : Messages.s();
        TimeSpan age = DateTime.UtcNow - lastSync.Value;
        string text;
        // Age buckets are: under 2 minutes, under 60 minutes, under 24 hours, then a local date.
        // For 90 minutes, TotalMinutes is 90, so the hour branch runs and FormatHours gets 1.5
        // hours, which truncates to the singular text.
        if (age.TotalMinutes < 2d)
            text = Messages.BPb();
        else if (age.TotalMinutes < 60d)
            text = Messages.BPA() + (int)age.TotalMinutes + Messages.BPB();
        else if (age.TotalHours < 24d)
            text = Messages.BPA() + FormatHours(age) + Messages.BPa();
        else
            text = Messages.BPA() + lastSync.Value.ToLocalTime().ToString(Messages.BOr());
        // The cached size from EntryStore.E is appended only when it is positive.
        if (bytes <= 0L)
            return text;
        return text + Messages.Boy() + SizeFormat.Format(bytes);
    }

    /// <summary>
    /// Stores the notice, with null becoming empty, and highlights it when it contains
    /// Messages.BPC() compared without case.
    /// </summary>
    private void SetNotice(string text)
    {
        _notice = text ?? Messages.s();
        _noticeHighlighted = _notice.IndexOf(Messages.BPC(), StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Resets the add-company state and opens the dialog straight away with no company list. It
    /// then loads the list on a worker thread; LoadCompanyList reopens the dialog once names
    /// arrive.
    /// </summary>
    private void StartAddCompanies()
    {
        _pendingCompanies = null;
        _addStatus = Messages.Boe();
        _addStatusIsError = false;
        _fromBooksStart = true;
        _fromDateTouched = false;
        // Default start date used before any company is known, taken from DataRefresher.FiscalYearStart with the
        // arguments 4 and 1.
        _fromDate = FormatTimestamp(DataRefresher.FiscalYearStart(DateTime.Today, 4, 1));
        ShowAddDialog(true, false);
        Task.Run(LoadCompanyList);
    }

    /// <summary>
    /// Builds and subscribes the add dialog from the current fields. It is called again when the
    /// list finishes loading and whenever the start-from-books box changes.
    /// </summary>
    private void ShowAddDialog(bool refreshDate, bool listLoaded = false)
    {
        string firstCompany = _pendingCompanies != null && _pendingCompanies.Count > 0 ? _pendingCompanies[0] : null;
        // The books start is looked up only for the first listed company, and only while
        // start-from-books is on.
        DateTime? booksStart = _fromBooksStart && firstCompany != null ? DataRefresher.getMinVoucherDate(firstCompany) : null;
        if (_fromBooksStart && booksStart.HasValue)
        {
            // When the books start is known, it replaces the date field and forces that field to
            // refresh, overriding any date the user typed.
            _fromDate = FormatTimestamp(booksStart.Value);
            refreshDate = true;
        }
        string dateHint = _fromBooksStart
            ? (booksStart.HasValue
                ? Messages.BPD() + booksStart.Value.ToString(Messages.na(), CultureInfo.InvariantCulture) + Messages.BPd()
                : Messages.BPc())
            : Messages.BPE();
        var options = new List<object>();
        // Options exist only once the list has loaded. The fourth argument is true only for index
        // 0, the same company that firstCompany reads.
        if (_pendingCompanies != null)
        {
            for (int i = 0; i < _pendingCompanies.Count; i++)
                options.Add(MessageBuilder.Columns(_pendingCompanies[i], null, null, i == 0));
        }
        // The date picker bounds run from fifteen years before to one year after the current year.
        int year = DateTime.Today.Year;
        MessageBuilder dialog = new MessageBuilder(Messages.BPe(), Messages.BPF(), false)
            .Options(Messages.BPf(), Messages.BeU(), new (string, object)[]
            {
                (Messages.vH(), options),
                (Messages.BEd(), listLoaded),
                (Messages.BHj(), _pendingCompanies == null ? Messages.Boe() : Messages.BPG())
            })
            .Options(Messages.oH(), Messages.Qm(), new (string, object)[]
            {
                (Messages.BG(), Messages.BPg()),
                (Messages.BEC(), _fromDate),
                (Messages.BEd(), refreshDate),
                (Messages.Bnu(), true),
                (Messages.BPH(), _fromBooksStart),
                (Messages.BPh(), $"{year - 15}{Messages.BPI()}"),
                (Messages.Ben(), $"{year + 1}{Messages.BPi()}")
            })
            .Options(Messages.BPJ(), Messages.BPj(), new (string, object)[]
            {
                (Messages.BG(), Messages.BPK()),
                (Messages.BAU(), _fromBooksStart),
                (Messages.BEd(), true),
                (Messages.Bnu(), true),
                (Messages.BPk(), true),
                (Messages.BOQ(), Messages.BPL())
            })
            .Emphasis(dateHint, Messages.BkZ())
            .Emphasis(_addStatus, _addStatusIsError ? Messages.BEk() : Messages.BkZ())
            .Action(Messages.aEA(), Messages.BFs(), Messages.BEN(), true, false, false, null, null, null)
            .Action(Messages.Bov(), Messages.BPl(), Messages.Bds(), true, _pendingCompanies == null || _pendingCompanies.Count == 0, false, Messages.BeU(), null, null);
        // On confirm, every ticked company is saved with the chosen start and flag, and then all
        // of them are synced at once.
        Subscribe(Messages.Bov(), dialog,
            (button, reader) =>
            {
                if (button != Messages.Bov())
                    return;
                List<string> selected = reader.GetList(Messages.BeU());
                DateTime? picked = reader.GetDate(Messages.Qm());
                // A cleared date field falls back to the same default the dialog opened with.
                DateTime from = picked ?? DataRefresher.FiscalYearStart(DateTime.Today, 4, 1);
                bool fromBooks = reader.GetBool(Messages.BPj());
                // Nothing is saved or synced when no company is ticked.
                if (selected.Count == 0)
                    return;
                foreach (string name in selected)
                    EntryStore.A(name, from, fromBooks);
                LoadEntries();
                SetNotice(selected.Count == 1 ? selected[0] + Messages.BXy() : selected.Count.ToString() + Messages.BXY());
                UpdateSummary();
                // When starting from books, no date is passed, so BuildTargets reads each
                // company's stored start through EntryStore.c.
                SyncEntries(selected, fromBooks ? null : from);
            },
            (field, reader) =>
            {
                // Typing a date marks it as touched, so later list loads stop replacing it.
                if (field == Messages.Qm())
                {
                    _fromDateTouched = true;
                    _fromDate = reader.GetString(Messages.Qm());
                }
                if (field == Messages.BPj())
                {
                    _fromBooksStart = reader.GetBool(Messages.BPj());
                    // Turning start-from-books off restores a computed default for the first
                    // company, unless the user already typed a date. The dialog is then rebuilt so
                    // that the hint and date follow the box.
                    if (!_fromBooksStart && !_fromDateTouched && firstCompany != null)
                        _fromDate = FormatTimestamp(DataRefresher.GetRangeStart(DateTime.Today, firstCompany));
                    ShowAddDialog(true, false);
                }
            });
    }

    /// <summary>
    /// Opens the edit dialog for the watched entry whose name matches without case; an unknown name
    /// does nothing.
    /// </summary>
    private void EditEntry(string name)
    {
        WatchedEntry entry = EntryStore.a().FirstOrDefault(e => string.Equals(e.A(), name, StringComparison.OrdinalIgnoreCase));
        if (entry == null)
            return;
        _editingName = entry.A();
        _editFromBooks = entry.C();
        ShowEditDialog(entry, true);
    }

    /// <summary>
    /// Builds the edit dialog. The date shown is the stored start, its default when unset, or the
    /// books start when start-from-books is on and known.
    /// </summary>
    private void ShowEditDialog(WatchedEntry entry, bool refreshDate)
    {
        int year = DateTime.Today.Year;
        DateTime from = entry.b() == DateTime.MinValue ? DataRefresher.GetRangeStart(DateTime.Today, entry.A()) : entry.b();
        DateTime? booksStart = DataRefresher.getMinVoucherDate(entry.A());
        if (_editFromBooks && booksStart.HasValue)
            from = booksStart.Value;
        string dateHint = _editFromBooks
            ? (booksStart.HasValue
                ? Messages.BPm() + booksStart.Value.ToString(Messages.na(), CultureInfo.InvariantCulture) + Messages.BPN()
                : Messages.BPM())
            : Messages.BPn();
        string subtitle = !entry.c()
            ? Messages.BPO()
            : entry.a().ToString(Messages.m()) + Messages.BPo();
        MessageBuilder dialog = new MessageBuilder(entry.A(), subtitle, false)
            .Options(Messages.oH(), Messages.Qm(), new (string, object)[]
            {
                (Messages.BG(), Messages.BPg()),
                (Messages.BEC(), FormatTimestamp(from)),
                (Messages.BPH(), _editFromBooks),
                (Messages.BEd(), refreshDate || _editFromBooks),
                (Messages.BPh(), $"{year - 15}{Messages.BPI()}"),
                (Messages.Ben(), $"{year + 1}{Messages.BPi()}")
            })
            .Options(Messages.BPJ(), Messages.BPj(), new (string, object)[]
            {
                (Messages.BG(), Messages.BPK()),
                (Messages.BAU(), _editFromBooks),
                (Messages.BEd(), true),
                (Messages.Bnu(), true),
                (Messages.BPk(), true),
                (Messages.BOQ(), Messages.BPL())
            })
            .Emphasis(dateHint, Messages.BkZ())
            .Options(Messages.BPJ(), Messages.BPP(), new (string, object)[]
            {
                (Messages.BG(), Messages.BPp()),
                (Messages.BAU(), entry.B()),
                (Messages.BEd(), refreshDate),
                (Messages.BOQ(), Messages.BPQ())
            })
            .Options(Messages.BPq(), null, Array.Empty<(string, object)>())
            .Paragraph(Messages.BPR())
            .Action(Messages.BPr(), Messages.BPS(), Messages.BPs(), false, false, true, null, null, null)
            .Action(Messages.aEA(), Messages.BFs(), Messages.BEN(), true, false, false, null, null, null)
            .Action(Messages.Beo(), Messages.BeP(), Messages.Bds(), true, false, false, null, null, null);
        // Both callbacks work from _editingName and _editFromBooks rather than this entry, which
        // is why EditEntry sets those fields first.
        Subscribe(Messages.Blk(), dialog, OnEditAction, OnEditChanged);
    }

    /// <summary>
    /// Asks before removing the entry being edited. The name is copied first, so the removal and
    /// its notices stay tied to that entry even if another one is opened meanwhile.
    /// </summary>
    private void ConfirmRemoveEntry()
    {
        string name = _editingName;
        PostWithReply(Messages.BPT() + name + Messages.aUQ(), Messages.BPt(), Messages.BPS(), null, Messages.BFs(), true, answer =>
        {
            if (answer != Messages.ar())
                return;
            SetNotice(Messages.BXZ() + name + Messages.GO());
            // The removal runs on a worker thread. The continuation returns to the UI thread
            // through RunOnUi to close the edit dialog, reload the list and report success or the
            // base exception message.
            Task.Run(() => EntryStore.F(name)).ContinueWith(task => RunOnUi(() =>
            {
                Unsubscribe(Messages.Blk());
                LoadEntries();
                SetNotice(task.IsFaulted
                    ? name + Messages.BxA() + task.Exception?.GetBaseException().Message
                    : name + Messages.BXz());
                UpdateSummary();
                Refresh();
            }));
        });
    }

    /// <summary>
    /// Refreshes every license field from the stores, and may then start a background send of the
    /// activation code.
    /// </summary>
    private void LoadLicense()
    {
        _licenseName = CatalogStore.b();
        _licensed = CatalogStore.C();
        _licenseBadge = _licensed ? Messages.BPU() : Messages.Bod();
        _licenseState = _licensed ? Messages.BPV() : Messages.BPu();
        string owner = CatalogStore.fif();
        _licenseDetail = string.IsNullOrWhiteSpace(owner) ? Messages.s() : Messages.BPv() + owner;
        _autoSyncText = Messages.BPW() + AutoSync.GetStatusText();
        _activationCode = ActivationCodes.TryGetActivationCode();
        _lastSentText = DescribeLastSend();
        // The activation code section is shown only while CatalogStore.C() is true and
        // FileSender.B() has no value.
        _showActivationCode = !FileSender.B().HasValue && CatalogStore.C();
        _serverAddress = ActivationStore.GetServerAddress();
        string code = _activationCode;
        // When FileSender.a accepts the code and a key is stored under Messages.Rp(), FileSender.A
        // runs on a worker thread. If it returns true and the control still exists, the last-sent
        // text is refreshed on the UI thread.
        if (!string.IsNullOrWhiteSpace(code) && FileSender.a(code))
        {
            string key = Messages.s();
            try
            {
                // A failure reading the stored key leaves the key empty, which skips the send.
                key = SqliteStore.GetValue(Messages.Rp());
            }
            catch
            {
            }
            if (!string.IsNullOrWhiteSpace(key))
            {
                Task.Run(() =>
                {
                    if (!FileSender.A(key, Messages.s(), code) || IsDisposed)
                        return;
                    try
                    {
                        // BeginInvoke can throw if the handle was destroyed after the IsDisposed
                        // check; the catch drops the update in that case.
                        BeginInvoke(new Action(() =>
                        {
                            _lastSentText = DescribeLastSend();
                            Refresh();
                        }));
                    }
                    catch
                    {
                    }
                });
            }
        }
    }

    /// <summary>
    /// Returns Messages.BPw() when FileSender.B() has no value, and otherwise that time converted
    /// to local time and formatted with Messages.BPx().
    /// </summary>
    private static string DescribeLastSend()
    {
        DateTime? sentAt = FileSender.B();
        if (!sentAt.HasValue)
            return Messages.BPw();
        return Messages.BPX() + sentAt.Value.ToLocalTime().ToString(Messages.BPx()) + Messages.BPY();
    }

    /// <summary>
    /// Splits a settings value at its first colon into a command and an argument: "x:y:z" gives
    /// command "x" and argument "y:z". A value with no colon is all command, with an empty
    /// argument.
    /// </summary>
    private void HandleSettingsAction(string value)
    {
        int colon = (value ?? Messages.s()).IndexOf(':');
        string command = colon < 0 ? value : value.Substring(0, colon);
        string argument = colon < 0 ? Messages.s() : value.Substring(colon + 1);
        bool busy = _syncing || _waitingForLock;
        if (command == Messages.BeW())
        {
            StartPairing();
        }
        else if (command == Messages.BPZ())
        {
            ConfirmReleaseLicense(busy);
        }
        else if (command == Messages.BdU())
        {
            ShowLicenseInfo();
        }
        else if (command == Messages.BPy())
        {
            StartShare();
        }
        else if (command == Messages.ag())
        {
            // The address argument is either Messages.BPz(), which applies Messages.BCI(), or one
            // of two prefixed forms. For those, Substring(5) strips five characters before the
            // address is applied, or saved and activated.
            if (argument == Messages.BPz())
                ApplyServerAddress(Messages.BCI());
            else if (argument.StartsWith(Messages.BMy(), StringComparison.Ordinal))
                ApplyServerAddress(argument.Substring(5));
            else if (argument.StartsWith(Messages.BpA(), StringComparison.Ordinal))
                SaveServerAndActivate(argument.Substring(5));
        }
        else if (command == Messages.BEj())
        {
            // Code actions do nothing unless the code section is currently shown, so a stale click
            // cannot reveal or copy the code.
            if (!_showActivationCode)
                return;
            if (argument == Messages.BoR())
                ShowActivationQr();
            if (argument == Messages.Bor())
            {
                try
                {
                    // Clipboard access can throw while another process holds the clipboard; the
                    // copy is then skipped without a message.
                    Clipboard.SetText(ActivationCodes.TryGetActivationCode());
                }
                catch
                {
                }
            }
        }
        else if (command == Messages.Bok())
        {
            // This toggle is applied even while a sync is running, unlike the one in OnMessage.
            AutoSync.Enabled = argument == Messages.nt();
        }
        else if (command == Messages.BoS())
        {
            // Values that do not parse, or that are not in IntervalChoices, are ignored.
            if (int.TryParse(argument, out int minutes) && IntervalChoices.Contains(minutes))
                AutoSync.IntervalMinutes = minutes;
        }
        else if (command == Messages.sJ())
        {
            // Statistics, scan, forced sync and report all require the panel to be idle. Scan and
            // forced sync then take the sync lock themselves.
            if (!busy)
            {
                if (argument == Messages.Bpa())
                    ShowStatistics();
                if (argument == Messages.BIp())
                    ScanSelected();
                if (argument == Messages.BpB())
                    SyncAllAsync(true);
                if (argument == Messages.Bpb())
                    ShowReport();
            }
        }
    }

    /// <summary>
    /// Does nothing when unlicensed and refuses with a message while busy. Otherwise it puts the
    /// owner name, or Messages.BpE() when blank, into the confirmation.
    /// </summary>
    private void ConfirmReleaseLicense(bool busy)
    {
        if (!_licensed)
            return;
        if (busy)
        {
            Post(Messages.BpC(), Messages.Bpc(), true);
            return;
        }
        string owner = CatalogStore.fif();
        PostWithReply(Messages.BpD(), Messages.Bpd() + (string.IsNullOrWhiteSpace(owner) ? Messages.BpE() : owner) + Messages.Bpe(), Messages.BpF(), null, Messages.BFs(), true, OnReleaseConfirmed);
    }

    /// <summary>
    /// Validates and stores a server address, returning false with an error message for an empty or
    /// rejected value. On success, PageFetcher.BaseUrl is set from ActivationStore.GetServerAddress() and echoed
    /// into the field, so the field shows the stored form rather than the raw input.
    /// </summary>
    private bool ApplyServerAddress(string value)
    {
        string address = (value ?? Messages.s()).Trim();
        // The trimmed input stays in the field even when it is rejected, so the user can correct
        // it.
        _serverAddress = address;
        if (address.Length == 0)
        {
            SetActivationMessage(Messages.Bpf(), true);
            return false;
        }
        if (!ActivationStore.SetServerAddress(address))
        {
            SetActivationMessage(Messages.bg() + address + Messages.BpG(), true);
            return false;
        }
        PageFetcher.BaseUrl = ActivationStore.GetServerAddress();
        _serverAddress = PageFetcher.BaseUrl;
        SetActivationMessage(Messages.Bpg(), false);
        return true;
    }

    /// <summary>
    /// A license check runs off the UI thread only after the address is accepted. OnLicenseChecked
    /// runs on the captured UI context to report the serial or the failure.
    /// </summary>
    private void SaveServerAndActivate(string value)
    {
        if (!ApplyServerAddress(value))
            return;
        SetActivationMessage(Messages.Boe(), false);
        Task.Run(() => LicenseCheck.CheckLicense()).ContinueWith(OnLicenseChecked, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void SetActivationMessage(string text, bool isError)
    {
        _activationMessage = text;
        _activationIsError = isError;
    }

    /// <summary>
    /// Starts pairing that was requested before the connection existed, provided the panel is still
    /// unlicensed.
    /// </summary>
    protected override void OnConnected()
    {
        _connected = true;
        if (_pendingPairing)
        {
            _pendingPairing = false;
            if (!_licensed)
                StartPairing();
        }
    }

    /// <summary>
    /// Reloads the license. If still unlicensed, it opens pairing now when connected, or defers it
    /// to OnConnected through _pendingPairing.
    /// </summary>
    internal void HasPending()
    {
        LoadLicense();
        if (_licensed)
        {
            Refresh();
            return;
        }
        if (_connected)
        {
            StartPairing();
            Refresh();
            return;
        }
        _pendingPairing = true;
    }

    /// <summary>
    /// Resets all pairing state, opens the dialog at once, then looks up the serial on a worker
    /// thread. The chain continues through LoadSerial and RequestPairCode, then either timer-driven
    /// PollPairing or a typed code in ConfirmPairCode, and ends in CompletePairing.
    /// </summary>
    private void StartPairing()
    {
        _capture = null;
        _pairQr = null;
        _paired = false;
        _verifying = false;
        _serial = Messages.s();
        _serialLabel = Messages.BoF();
        _deviceName = CatalogStore.d();
        SetPairStatus(Messages.BpH(), false);
        ShowPairDialog(true);
        // The timer and its destroy hook are created only once and reused across attempts. It
        // ticks every 2000 ms, but it only starts after a code has been issued.
        if (_pairTimer == null)
        {
            _pairTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            _pairTimer.Tick += OnPairTick;
            HandleDestroyed += OnPairDestroyed;
        }
        Task.Run(LoadSerial);
    }

    private void SetPairStatus(string text, bool isError)
    {
        _pairStatus = text ?? Messages.s();
        _pairStatusIsError = isError;
    }

    /// <summary>
    /// Rebuilds and resubscribes the pairing dialog from the pairing fields, so every status change
    /// in the pairing methods is followed by a call here.
    /// </summary>
    private void ShowPairDialog(bool refresh)
    {
        MessageBuilder dialog = new MessageBuilder(Messages.Bph(), Messages.BpI(), false)
            .Options(Messages.Ps(), Messages.BG(), new (string, object)[]
            {
                (Messages.BG(), Messages.Bpi()),
                (Messages.BEC(), _deviceName),
                (Messages.Ben(), 60),
                (Messages.BEd(), refresh),
                (Messages.Bnu(), true)
            })
            .Emphasis(Messages.BpJ() + _serialLabel, Messages.BkZ())
            .Options(Messages.BoR(), null, new (string, object)[] { (Messages.BmH(), _pairQr) })
            .Emphasis(_pairStatus, _pairStatusIsError ? Messages.BEk() : Messages.BkZ())
            .Options(Messages.BPq(), null, Array.Empty<(string, object)>())
            .Paragraph(Messages.Bpj())
            .Options(Messages.Ps(), Messages.acX(), new (string, object)[]
            {
                (Messages.Bem(), Messages.BpK()),
                (Messages.Ben(), 8),
                (Messages.BED(), true)
            })
            .Emphasis(Messages.Bpk(), Messages.BkZ())
            .Action(Messages.BpL(), _verifying ? Messages.BpM() : Messages.Bpl(), Messages.BEN(), false, _verifying, true, Messages.acX(), null, null)
            .Action(Messages.aEA(), Messages.BEq(), Messages.Bds(), true, false, false, null, null, null);
        Subscribe(Messages.BeW(), dialog, OnPairAction, OnPairChanged);
    }

    /// <summary>
    /// Asks CatalogStore.A for a new pairing record for the current serial and device name,
    /// stopping the poll until a new QR is ready. It does nothing until LoadSerial has stored a
    /// serial.
    /// </summary>
    private void RequestPairCode()
    {
        if (string.IsNullOrWhiteSpace(_serial))
            return;
        _pairTimer.Stop();
        _capture = null;
        _pairQr = null;
        SetPairStatus(Messages.BpH(), false);
        ShowPairDialog(false);
        // Serial and device are copied before the worker runs, so later edits to the fields cannot
        // change this request.
        string serial = _serial;
        string device = _deviceName;
        Task.Run(() =>
        {
            CaptureRecord capture = CatalogStore.A(serial, device);
            RunOnUi(() =>
            {
                // The result is dropped once pairing has finished or the dialog has closed.
                if (_paired || !IsSubscribed(Messages.BeW()))
                    return;
                // When capture.A() is false, capture.a() is shown as the error and the timer stays
                // stopped.
                if (!capture.A())
                {
                    SetPairStatus(capture.a(), true);
                    ShowPairDialog(false);
                    return;
                }
                _capture = capture;
                try
                {
                    // A render failure still keeps the capture and starts the timer, so polling
                    // can complete pairing; only the status tells the user that no QR is
                    // available.
                    _pairQr = EncodeImage(QrPayloadBuilder.RenderQrCode(capture.D(), 6));
                }
                catch (Exception ex)
                {
                    PageFetcher.LogError(Messages.BxD(), ex);
                    _pairQr = null;
                }
                SetPairStatus(_pairQr == null ? Messages.BxE() : Messages.Bxd(), _pairQr == null);
                ShowPairDialog(false);
                _pairTimer.Start();
            });
        });
    }

    /// <summary>
    /// Called on each timer tick. It looks up the current capture on a worker thread and completes
    /// pairing on success; _polling skips overlapping polls, and a closed dialog stops the timer.
    /// </summary>
    private void PollPairing()
    {
        if (_polling || _paired || _capture == null)
            return;
        if (!IsSubscribed(Messages.BeW()))
        {
            _pairTimer.Stop();
            return;
        }
        _polling = true;
        CaptureRecord capture = _capture;
        Task.Run(() =>
        {
            LookupResult result = CatalogStore.A(capture.B(), capture.b(), capture.c());
            RunOnUi(() =>
            {
                _polling = false;
                if (_paired || !IsSubscribed(Messages.BeW()))
                    return;
                if (result.A())
                {
                    CompletePairing(result.B());
                    return;
                }
                // An empty a() means no answer yet, so polling continues. Any message stops the
                // timer and is shown as an error.
                if (!string.IsNullOrWhiteSpace(result.a()))
                {
                    _pairTimer.Stop();
                    SetPairStatus(result.a(), true);
                    ShowPairDialog(false);
                }
            });
        });
    }

    /// <summary>
    /// Verifies a typed code through CatalogStore.B. It needs a serial, and _verifying switches the
    /// confirm button's label and is passed to that button while the check runs.
    /// </summary>
    private void ConfirmPairCode(string code, string device)
    {
        if (string.IsNullOrWhiteSpace(_serial))
        {
            SetPairStatus(Messages.Bpm(), true);
            ShowPairDialog(false);
            return;
        }
        _verifying = true;
        SetPairStatus(Messages.BpM(), false);
        ShowPairDialog(false);
        string serial = _serial;
        Task.Run(() =>
        {
            LookupResult result = CatalogStore.B(code, serial, device);
            RunOnUi(() =>
            {
                _verifying = false;
                if (!IsSubscribed(Messages.BeW()))
                    return;
                if (result.A())
                {
                    CompletePairing(result.B());
                    return;
                }
                SetPairStatus(result.a(), true);
                ShowPairDialog(false);
            });
        });
    }

    /// <summary>
    /// Marks pairing done first so that pending poll results are ignored. It then closes the
    /// dialog, reloads the license and starts AccountSession.SyncAccountState in the background.
    /// </summary>
    private void CompletePairing(string name)
    {
        _paired = true;
        _pairTimer.Stop();
        Unsubscribe(Messages.BeW());
        LoadLicense();
        Post(Messages.BpN(), Messages.Bpn() + name + Messages.BpO(), false);
        Refresh();
        Task.Run(AccountSession.SyncAccountState);
    }

    /// <summary>
    /// Without CatalogStore.C(), this falls back to pairing. Otherwise it needs a serial from the
    /// license check, then shows a QR for that serial with a stored or newly created activation
    /// code.
    /// </summary>
    private void ShowActivationQr()
    {
        if (!CatalogStore.C())
        {
            StartPairing();
            return;
        }
        // LicenseCheck.CheckLicense runs on the UI thread here, unlike the worker-thread calls in
        // LoadSerial and SaveServerAndActivate.
        LicenseInfo license = LicenseCheck.CheckLicense();
        if (!license.HasSerial)
        {
            Post(Messages.Bpo(), Messages.BpP(), true);
            return;
        }
        ShowActivationCode(license.SerialNumber, ActivationCodes.GetOrCreateActivationCode());
    }

    /// <summary>
    /// Shows a QR of the JSON payload built from the serial and the code. If rendering fails, the
    /// image stays null and an error line replaces the serial text.
    /// </summary>
    private void ShowActivationCode(string serial, string code)
    {
        string qr = null;
        try
        {
            qr = EncodeImage(QrPayloadBuilder.RenderQrCode(QrPayloadBuilder.BuildJsonPayload(serial, code), 8));
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.Bpp(), ex);
        }
        MessageBuilder dialog = new MessageBuilder(Messages.BpQ(), Messages.Bpq(), false)
            .Options(Messages.BoR(), null, new (string, object)[] { (Messages.BmH(), qr) })
            .Emphasis(qr == null ? Messages.BpS() : Messages.BpR() + serial + Messages.Bpr(), qr == null ? Messages.BEk() : Messages.BkZ())
            .Action(Messages.aEA(), Messages.BER(), Messages.Bds(), true, false, false, null, null, null);
        // Closing this dialog reloads the license through OnActivationClosed.
        Subscribe(Messages.Bps(), dialog, OnActivationClosed, null);
    }

    /// <summary>
    /// Combines the serial, or the license error, with FeatureFlags.GetLabelText() (Messages.Bpu() when that
    /// is blank). The post is flagged as an error when there is no serial.
    /// </summary>
    private void ShowLicenseInfo()
    {
        LicenseInfo license = LicenseCheck.CheckLicense();
        string text = (license.HasSerial
                ? Messages.Bpt() + license.SerialNumber
                : Messages.BpT() + (string.IsNullOrWhiteSpace(license.ErrorMessage) ? Messages.s() : license.ErrorMessage))
            + Messages.BpU()
            + (string.IsNullOrWhiteSpace(FeatureFlags.GetLabelText()) ? Messages.Bpu() : FeatureFlags.GetLabelText());
        Post(Messages.BpV(), text, !license.HasSerial);
    }

    /// <summary>
    /// Callable from worker threads: off the UI thread it re-posts itself through RunOnUi, so the
    /// fields change and the refresh happens on the UI thread.
    /// </summary>
    private void SetStatus(string text, bool isError = false)
    {
        if (InvokeRequired)
        {
            RunOnUi(() => SetStatus(text, isError));
            return;
        }
        _status = text ?? Messages.s();
        _statusIsError = isError;
        Refresh();
    }

    /// <summary>
    /// Queues an action on the UI thread without waiting. The action is dropped when the control is
    /// disposed or has no handle, and an InvalidOperationException from a handle destroyed between
    /// the check and the call is swallowed.
    /// </summary>
    private void RunOnUi(Action action)
    {
        if (IsDisposed || !IsHandleCreated)
            return;
        try
        {
            BeginInvoke(action);
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Clamps current into 0 to total and stores it as a percentage. A total of 0 or less hides the
    /// bar with -1; for example, (3, 4) gives 75 and (5, 4) is clamped to 100.
    /// </summary>
    private void SetProgress(int current, int total)
    {
        _progress = total <= 0 ? -1d : Math.Min(Math.Max(current, 0), total) * 100d / total;
        Refresh();
    }

    /// <summary>
    /// Hides the bar and resets the band to the whole range, so the next run starts from a full
    /// 0-to-1 band.
    /// </summary>
    private void ResetProgress()
    {
        _progress = -1d;
        _bandStart = 0d;
        _bandWeight = 1d;
    }

    private void SetBand(double start, double weight)
    {
        _bandStart = start;
        _bandWeight = weight;
    }

    /// <summary>Maps a phase's own [0..1] progress into the current band.</summary>
    private void SetPhase(double fraction)
    {
        // Example: band start 0.25 and weight 0.5 with fraction 0.475 gives 0.25 + 0.5 * 0.475 =
        // 0.4875, which SetProgress stores as 49. The fraction and the result are each clamped to
        // 0 to 1.
        double overall = _bandStart + _bandWeight * Math.Min(Math.Max(fraction, 0d), 1d);
        SetProgress((int)Math.Round(Math.Min(Math.Max(overall, 0d), 1d) * 100d), 100);
    }

    /// <summary>
    /// Recomputes the idle status and detail lines from all entries. It returns at once while
    /// syncing, so live progress text is not overwritten.
    /// </summary>
    private void UpdateSummary()
    {
        if (_syncing)
            return;
        List<WatchedEntry> entries = EntryStore.a();
        if (entries.Count == 0)
        {
            _status = Messages.Bpv();
            _statusIsError = false;
            _detail = Messages.BpW();
            return;
        }
        DateTime? latest = null;
        long totalBytes = 0L;
        int enabled = 0;
        // Only entries whose B() is true count toward the total, the cached size and the latest
        // sync time.
        foreach (WatchedEntry entry in entries)
        {
            if (!entry.B())
                continue;
            enabled++;
            var (lastSync, bytes) = EntryStore.E(entry.A());
            totalBytes += bytes;
            if (lastSync.HasValue && (!latest.HasValue || lastSync.Value > latest.Value))
                latest = lastSync;
        }
        // The status shows the newest sync among the counted entries, or Messages.BpX() when none
        // has synced.
        _status = !latest.HasValue ? Messages.BpX() : Messages.Bpw() + FormatAgo(latest.Value) + Messages.Bz();
        _statusIsError = false;
        _detail = enabled.ToString() + (enabled == 1 ? Messages.BpY() : Messages.Bpx()) + Messages.Bpy()
            + (totalBytes > 0L ? Messages.Boy() + SizeFormat.Format(totalBytes) + Messages.BpZ() : Messages.s());
    }

    /// <summary>
    /// Uses the same age buckets as DescribeLastSync, but returns bare phrases, with dates
    /// formatted by Messages.BQA().
    /// </summary>
    private static string FormatAgo(DateTime time)
    {
        TimeSpan age = DateTime.UtcNow - time;
        if (age.TotalMinutes < 2d)
            return Messages.Bpz();
        if (age.TotalMinutes < 60d)
            return ((int)age.TotalMinutes).ToString() + Messages.BPB();
        if (age.TotalHours < 24d)
            return FormatHours(age) + Messages.BPa();
        return time.ToLocalTime().ToString(Messages.BQA());
    }

    /// <summary>
    /// Counts whole hours by truncation and uses the singular text only when the count is exactly
    /// one. For example, 1.9 hours gives the singular text, and 2.5 hours gives "2" plus
    /// Messages.BQa().
    /// </summary>
    private static string FormatHours(TimeSpan age)
    {
        if ((int)age.TotalHours != 1)
            return ((int)age.TotalHours).ToString() + Messages.BQa();
        return Messages.BQB();
    }

    /// <summary>
    /// Posts the completion handling to the UI thread through RunOnUi, which drops it if the
    /// control is already gone.
    /// </summary>
    private void OnSyncCompleted()
    {
        RunOnUi(ApplySyncCompleted);
    }

    private void ApplySyncCompleted()
    {
        // While a manual sync or lock wait owns the display, an automatic completion is ignored;
        // SetBusy(false) reloads the summary when that run ends.
        if (_syncing || _waitingForLock)
            return;
        string reason = AutoSync.PendingReason;
        // A non-null PendingReason is shown in the status line, and the entry list and summary are
        // left as they are.
        if (reason != null)
        {
            SetStatus(Messages.BQb() + reason, false);
            return;
        }
        LoadEntries();
        _autoSyncText = Messages.BPW() + AutoSync.GetStatusText();
        UpdateSummary();
        Refresh();
    }

    /// <summary>Waits until the automatic sync releases its lock, or the
    /// user stops the wait.</summary>
    private async Task<bool> WaitForLockAsync()
    {
        // A free lock returns true without touching any state. Otherwise the panel is marked as
        // waiting, so it counts as busy and offers stop, and it retries every 500 ms until the
        // lock is taken or StopSync cancels the delay.
        if (AutoSync.TryAcquireLock())
            return true;
        _busySince = DateTime.UtcNow;
        _waitingForLock = true;
        _stopRequested = false;
        _lockWaitCts = new CancellationTokenSource();
        SetStatus(Messages.BYq(), false);
        try
        {
            while (!AutoSync.TryAcquireLock())
                await Task.Delay(500, _lockWaitCts.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            _busySince = default;
            UpdateSummary();
            return false;
        }
        finally
        {
            // Cleared on both paths, so a cancelled wait leaves the panel idle. Callers return on
            // false without calling SetBusy, because no lock was taken.
            _waitingForLock = false;
            _lockWaitCts = null;
            Refresh();
        }
    }

    /// <summary>
    /// Entering busy stamps the start time unless a lock wait already did. Leaving busy releases
    /// the AutoSync lock taken in WaitForLockAsync, clears progress and reloads the summary and
    /// entries, so every path that took the lock must end here.
    /// </summary>
    private void SetBusy(bool busy)
    {
        if (!busy)
            AutoSync.ReleaseLock();
        if (busy && _busySince == default)
            _busySince = DateTime.UtcNow;
        if (!busy)
            _busySince = default;
        // _stopRequested resets on both edges, so a stop from one run cannot hide the stop control
        // of the next.
        _syncing = busy;
        _stopRequested = false;
        if (!busy)
        {
            ResetProgress();
            UpdateSummary();
            LoadEntries();
        }
        Refresh();
    }

    /// <summary>
    /// During a lock wait, only the wait is cancelled. Otherwise the sync token is cancelled and
    /// the stop is flagged, and the run ends at its next cancellation check or awaited task.
    /// </summary>
    private void StopSync()
    {
        if (_lockWaitCts != null)
        {
            _lockWaitCts.Cancel();
            return;
        }
        _syncCts?.Cancel();
        _status = Messages.BQC();
        _stopRequested = true;
    }

    /// <summary>
    /// Syncs the named companies, or every entry whose B() is true when names is null, from the
    /// given date or each stored start. Each company gets a progress band sized by its months;
    /// within it, refresh, voucher fetch, resolve and archive run in turn. A summary of rows,
    /// archives, coverage and notes is posted at the end.
    /// </summary>
    private async void SyncEntries(IReadOnlyList<string> names = null, DateTime? from = null)
    {
        List<WatchTarget> targets = BuildTargets(names, from);
        if (targets.Count == 0)
            return;
        // Targets are built before waiting for the lock, so an empty or invalid list never waits
        // behind the auto-sync.
        if (!await WaitForLockAsync())
            return;
        SetProgress(0, 100);
        SetBusy(true);
        _syncCts = new CancellationTokenSource();
        CancellationToken token = _syncCts.Token;
        // Math.Max keeps the divisor for band sizes at least 1.
        int totalMonths = Math.Max(targets.Sum(t => t.Months), 1);
        int doneMonths = 0;
        int rowsSeen = 0;
        int rowsAdded = 0;
        int rowsUpdated = 0;
        int archived = 0;
        int failedPeriods = 0;
        bool hadUnsaved = false;
        var notes = new List<string>();
        DateTime startedAt = DateTime.UtcNow;
        try
        {
            foreach (WatchTarget target in targets)
            {
                token.ThrowIfCancellationRequested();
                // Bands are sized by months. With targets of 3 and 9 months (12 in all), the first
                // band has start 0 and weight 0.25, and the second has start 0.25 and weight 0.75.
                SetBand(doneMonths / (double)totalMonths, target.Months / (double)totalMonths);
                // Records target.From through EntryStore.A before the company's refresh and fetch
                // run.
                EntryStore.A(target.Name, target.From);
                // The company refresh fills the first tenth of the band in five steps.
                await RefreshCompanyAsync(target.Name, token, PhaseStart, PhaseRefresh, true);
                int targetSeen = 0;
                int targetAdded = 0;
                int targetUpdated = 0;
                List<ReportRecord> rows = null;
                await Task.Run(() =>
                {
                    // The row callback runs on the worker thread. Running totals are copied into
                    // locals before RunOnUi, so each queued update shows the values at that row
                    // rather than later ones.
                    rows = CacheStore.FetchVouchersInRange(target.Name, target.From, target.To, (index, total, row) =>
                    {
                        targetSeen += row.Quantity;
                        targetAdded += row.Level;
                        targetUpdated += row.Rank;
                        int seen = rowsSeen + targetSeen;
                        int added = rowsAdded + targetAdded;
                        RunOnUi(() => ReportRow(row, index, total, seen, added));
                    }, token);
                }, token);
                // A null result counts as no rows. Rows whose Label differs from Messages.ar() are
                // treated as failed periods.
                List<ReportRecord> failed = (rows ?? new List<ReportRecord>()).Where(r => r.Label != Messages.ar()).ToList();
                List<ReportRecord> unsaved = CacheStore.SelectUnsavedPeriods(target.Name, failed);
                if (failed.Count > 0)
                {
                    failedPeriods += failed.Count;
                    // Only the first line of the first failure's Note goes into the summary, with
                    // its trailing dots trimmed.
                    notes.Add(target.Name + Messages.Bxo() + CacheStore.JoinPeriodLabels(failed) + Messages.iE() + (failed[0].Note ?? Messages.s()).Split('\n')[0].TrimEnd('.') + Messages.Ou());
                }
                doneMonths += target.Months;
                rowsSeen += targetSeen;
                rowsAdded += targetAdded;
                rowsUpdated += targetUpdated;
                SetPhase(PhaseSettle);
                SetStatus(Messages.BxP() + target.Name + Messages.GO(), false);
                // A resolve error becomes a note and does not stop the loop.
                var (_, _, _, resolveError) = await Task.Run(() => CacheStore.ResolveEntry(target.Name), token);
                if (!string.IsNullOrEmpty(resolveError))
                    notes.Add(target.Name + Messages.By() + resolveError);
                // When SelectUnsavedPeriods returns any period, the archive step is skipped for
                // that company, and hadUnsaved flags the final post as an error.
                if (unsaved.Count > 0)
                {
                    hadUnsaved = true;
                    notes.Add(target.Name + Messages.Bxp() + CacheStore.JoinPeriodLabels(unsaved) + Messages.oL());
                }
                else
                {
                    SetPhase(PhaseArchive);
                    SetStatus(Messages.ol() + target.Name + Messages.oM(), false);
                    _detail = Messages.BxQ();
                    string archive = await Task.Run(() => StoreArchive(target.Name, message => SetStatus(message, false)), token);
                    // Only an archive message starting with Messages.Bxq() counts as archived. Any
                    // other non-null message becomes a note, and null adds nothing.
                    if (archive != null && archive.StartsWith(Messages.Bxq(), StringComparison.OrdinalIgnoreCase))
                        archived++;
                    else if (archive != null)
                        notes.Add(target.Name + Messages.By() + archive);
                }
                LoadEntries();
            }

            SetProgress(100, 100);
            double seconds = (DateTime.UtcNow - startedAt).TotalSeconds;
            int months = 0;
            int missing = 0;
            double worstRatio = 0d;
            foreach (WatchTarget target in targets)
            {
                // Coverage is summed over all targets and the worst ratio is kept; for example,
                // ratios 0.1 and 0.3 leave 0.3.
                var (count, gaps, ratio) = CacheStore.ComputeStatistics(target.Name);
                months += count;
                missing += gaps;
                if (ratio > worstRatio)
                    worstRatio = ratio;
            }
            string scope = targets.Count != 1 ? targets.Count.ToString() + Messages.Bpx() : targets[0].Name;
            string gap = Environment.NewLine + Environment.NewLine;
            // The title changes when any month is missing, any company was not found or any period
            // failed.
            string title = missing == 0 && _missingCompanies.Count == 0 && failedPeriods == 0 ? Messages.Bxr() : Messages.BxR();
            string totals = scope + Messages.By() + rowsSeen.ToString(Messages.m()) + Messages.BxS() + rowsAdded.ToString(Messages.m())
                + Messages.Bxs() + rowsUpdated.ToString(Messages.m()) + Messages.BxT() + seconds.ToString(Messages.BHL()) + Messages.Bxt();
            string archiveLine = archived <= 0
                ? (string.IsNullOrWhiteSpace(ActivationStore.GetAccountKey()) ? Messages.Bxu() : Messages.BxU())
                : archived.ToString() + Messages.Fs() + targets.Count.ToString() + Messages.BxV();
            string coverage = missing != 0
                ? Messages.Bxv() + missing.ToString(Messages.m()) + Messages.Fs() + months.ToString(Messages.m()) + Messages.BxW() + worstRatio.ToString(Messages.bD()) + Messages.Bxw()
                : Messages.BxX() + months.ToString(Messages.m()) + Messages.Bxx();
            string noteText = notes.Count == 0 ? Messages.s() : gap + string.Join(Environment.NewLine, notes);
            string missingText = _missingCompanies.Count != 0
                ? gap + (_missingCompanies.Count != 1 ? _missingCompanies.Count.ToString() + Messages.BxY() : Messages.Bxy())
                    + Environment.NewLine + Messages.Bnq() + string.Join(Environment.NewLine + Messages.Bnq(), _missingCompanies) + gap + Messages.BxZ()
                : Messages.s();
            // The post is marked as an error only for missing months or unsaved periods.
            Post(title, totals + gap + archiveLine + gap + coverage + noteText + missingText, missing != 0 || hadUnsaved);
        }
        catch (OperationCanceledException)
        {
            // A stop reports how many rows had been seen when the token fired.
            SetStatus(Messages.Bxz() + rowsSeen.ToString(Messages.m()) + Messages.BYA(), false);
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.BYa(), ex);
            SetStatus(Messages.azD() + ex.Message, true);
            Post(Messages.BwY(), ex.Message, true);
        }
        finally
        {
            // SetBusy(false) rebuilds the summary into _status, so the previous status is captured
            // first. It is restored when it starts with Messages.BYB() or Messages.BYb(), and the
            // second prefix also marks it as an error.
            string lastStatus = _status;
            SetBusy(false);
            if (lastStatus.StartsWith(Messages.BYB(), StringComparison.Ordinal) || lastStatus.StartsWith(Messages.BYb(), StringComparison.Ordinal))
            {
                _status = lastStatus;
                _statusIsError = lastStatus.StartsWith(Messages.BYb(), StringComparison.Ordinal);
            }
            _syncCts?.Dispose();
            _syncCts = null;
            Refresh();
        }
    }

    /// <summary>
    /// Turns the requested names, or every entry whose B() is true, into sync targets with date
    /// ranges and month counts, checking them against the company list. It can post a message and
    /// return an empty list, which callers treat as nothing to do.
    /// </summary>
    private List<WatchTarget> BuildTargets(IReadOnlyList<string> requested, DateTime? since)
    {
        var targets = new List<WatchTarget>();
        var names = new List<string>();
        if (requested != null && requested.Count > 0)
        {
            names.AddRange(requested);
        }
        else
        {
            foreach (WatchedEntry entry in EntryStore.a())
            {
                if (entry.B())
                    names.Add(entry.A());
            }
        }
        var known = new List<string>();
        bool listed = false;
        // If listing fails, listed stays false and every name is treated as present, so the sync
        // still runs from the stored entries.
        try
        {
            foreach (string company in CompanyCatalog.GetCachedNames(PageFetcher.LongTimeout))
            {
                if (!string.IsNullOrWhiteSpace(company))
                    known.Add(company);
            }
            listed = true;
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.BQc(), ex);
        }
        var missing = new List<string>();
        _missingCompanies.Clear();
        // A successful listing with no companies aborts the whole run.
        if (listed && known.Count == 0)
        {
            Post(Messages.BQD(), Messages.BQd(), true);
            return targets;
        }
        foreach (string name in names)
        {
            // Names absent from the list (compared without case) are collected as missing. Names
            // for which EntryStore.d is false are skipped without a message.
            if (listed && !known.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                missing.Add(name);
            }
            else if (EntryStore.d(name))
            {
                DateTime to = DataRefresher.GetRangeEnd(DateTime.Today, name);
                DateTime from = since ?? EntryStore.c(name);
                // A start after the computed end aborts every target, not just this one, after
                // posting both dates.
                if (from > to)
                {
                    Post(Messages.BQE(), name + Messages.BQe() + from.ToString(Messages.sC()) + Messages.BQF() + to.ToString(Messages.BB()) + Messages.BQf(), true);
                    return new List<WatchTarget>();
                }
                // Months is at least 1, so a range shorter than a month still gets a non-zero
                // band.
                targets.Add(new WatchTarget
                {
                    Name = name,
                    From = from,
                    To = to,
                    Months = Math.Max(CacheStore.SplitByMonth(from, to).Count, 1)
                });
            }
        }
        if (missing.Count > 0)
        {
            string list = string.Join(Messages.BQG(), missing);
            // If every name is missing, the run is abandoned with a list of them. Otherwise the
            // missing names are kept in _missingCompanies for the final summary, and an error
            // status is set.
            if (targets.Count == 0)
            {
                Post(Messages.BQg(), Messages.BQH() + list + Messages.BQh(), true);
                return targets;
            }
            _missingCompanies = new List<string>(missing);
            SetStatus(Messages.BQI() + missing.Count.ToString() + (missing.Count == 1 ? Messages.BQJ() : Messages.BQi()), true);
        }
        if (targets.Count == 0)
            Post(Messages.BQj(), Messages.BQK(), true);
        return targets;
    }

    /// <summary>
    /// Updates progress and status for one fetched row on the UI thread. Progress runs from 0.1 to
    /// 0.85 of the band; for example, index 3 of 6 gives 0.1 + 0.75 * 3 / 6 = 0.475. A failed row
    /// shows its date and the first line of its note as an error.
    /// </summary>
    private void ReportRow(ReportRecord row, int index, int total, int seen, int added)
    {
        SetPhase(0.1 + 0.75 * index / Math.Max(total, 1));
        if (row.Label != Messages.ar())
        {
            SetStatus(Messages.BQk() + row.FromDate.ToString(Messages.sC(), CultureInfo.InvariantCulture) + Messages.iE()
                + (row.Note ?? Messages.s()).Split('\n')[0] + Messages.Gg() + seen.ToString(Messages.m()) + Messages.BQL(), true);
        }
        else
        {
            SetStatus(Messages.Os() + row.FromDate.ToString(Messages.sC()) + Messages.aZz() + seen.ToString(Messages.m()) + Messages.BQl(), false);
        }
        _detail = Messages.BQM() + index.ToString() + Messages.Fs() + total.ToString() + Messages.BQm();
    }

    /// <summary>
    /// Runs the per-company import steps in a fixed order, each on a worker thread, reporting
    /// errors to the status line without stopping. Progress moves from phaseFrom to phaseTo in five
    /// steps; with 0 and 0.1, step 2 sets 0.04 of the band. Equal or default bounds leave progress
    /// untouched.
    /// </summary>
    private async Task RefreshCompanyAsync(string name, CancellationToken token, double phaseFrom = 0d, double phaseTo = 0d, bool includeStock = true)
    {
        bool tracked = phaseTo > phaseFrom;
        void Step(int step)
        {
            if (tracked)
                SetPhase(phaseFrom + (phaseTo - phaseFrom) * step / 5d);
        }

        Step(0);
        var (_, _, pageError) = await Task.Run(() => CacheStore.ImportPage(name), token);
        if (!string.IsNullOrEmpty(pageError))
            SetStatus(Messages.BYk() + pageError, true);
        var (_, _, siteError) = await Task.Run(() => CacheStore.ImportSite(name, null, null, -1L), token);
        if (!string.IsNullOrEmpty(siteError))
            SetStatus(Messages.BYL() + siteError, true);
        Step(1);

        // Item4 carries the error and Item5 the (group, ledger, count) triples; only positive
        // counts are reported.
        var entries = await Task.Run(() => CacheStore.ImportEntries(name), token);
        if (!string.IsNullOrEmpty(entries.Item4))
            SetStatus(Messages.BKI() + entries.Item4, true);
        foreach (var (group, ledger, count) in entries.Item5.Where(x => x.Item3 > 0))
            SetStatus(Messages.BYl() + group + Messages.oR() + ledger + Messages.Gg() + count.ToString() + Messages.@or(), false);

        var sections = await Task.Run(() => CacheStore.ScanSections(name), token);
        if (!string.IsNullOrEmpty(sections.Item3))
            SetStatus(Messages.BYM() + sections.Item3, true);
        foreach (var (kind, group, ledger, count) in sections.Item1)
            SetStatus(Messages.BYm() + (kind == Messages.ot() ? Messages.oU() : kind) + Messages.t() + group + Messages.oR() + ledger + Messages.Gg() + count.ToString() + Messages.ou(), false);

        // Entry results are tagged with Messages.bo() and joined with the section triples, so
        // PageRenamer.RenamePages sees both sources in one sequence.
        var renames = entries.Item5.Select(x => (Messages.bo(), x.Item1, x.Item2))
            .Concat(sections.Item1.Select(x => (x.Item1, x.Item2, x.Item3)));
        foreach (string renamed in PageRenamer.RenamePages(name, renames))
            SetStatus(Messages.BYN() + renamed, false);
        Step(2);

        var (_, _, _, indexError) = await Task.Run(() => CacheStore.IndexPages(name, -1L), token);
        if (!string.IsNullOrEmpty(indexError))
            SetStatus(Messages.BYn() + indexError, true);
        Step(3);

        // includeStock gates both the observation import and the stock import; every caller in
        // this class passes true.
        if (includeStock)
        {
            var (_, _, observationError) = await Task.Run(() => CacheStore.ImportObservations(name), token);
            if (!string.IsNullOrEmpty(observationError))
                SetStatus(Messages.BKK() + observationError, true);
        }
        Step(4);

        if (includeStock)
        {
            try
            {
                List<FileRecord> items = await Task.Run(() => StockImporter.ImportStock(name, null, token, true), token);
                // A non-null empty list is reported as an error; null reports nothing.
                if (items != null && items.Count == 0)
                    SetStatus(Messages.BYO(), true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller's sync stops, while any other failure is
                // only logged and shown as a status.
                throw;
            }
            catch (Exception ex)
            {
                SetStatus(Messages.BYo() + ex.Message, true);
                PageFetcher.LogError(Messages.BYP(), ex);
            }
        }

        try
        {
            await Task.Run(() => LedgerStore.ImportLedgerXml(name), token);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            SetStatus(Messages.BYp() + ex.Message, true);
            PageFetcher.LogError(Messages.BYQ(), ex);
        }
        Step(5);
    }

    /// <summary>
    /// Syncs every entry whose B() is true, each in an equal progress band. A company with no
    /// cached entry gets a full range fetch through SyncRangeAsync; the others go through
    /// SyncEngine.SyncFull with force as ForceRefresh. Totals are posted at the end, with an offer
    /// to re-sync any truncated companies.
    /// </summary>
    private async void SyncAllAsync(bool force = false)
    {
        List<WatchTarget> targets = BuildTargets(null, null);
        if (targets.Count == 0)
            return;
        if (!await WaitForLockAsync())
            return;
        SetBusy(true);
        _syncCts = new CancellationTokenSource();
        CancellationToken token = _syncCts.Token;
        int changed = 0;
        int pending = 0;
        int refreshed = 0;
        int total = 0;
        var notes = new List<string>();
        var truncated = new List<string>();
        try
        {
            for (int i = 0; i < targets.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                string name = targets[i].Name;
                // Bands are equal in width: with 4 companies, the third gets start 0.5 and width
                // 0.25.
                SetBand(i / (double)targets.Count, 1d / targets.Count);
                SetPhase(0d);
                SetStatus(force ? Messages.BYC() + name + Messages.Ow() : Messages.BYC() + name + Messages.GO(), false);
                _detail = targets.Count != 1
                    ? Messages.BYc() + (i + 1).ToString() + Messages.Fs() + targets.Count.ToString()
                    : Messages.s();
                if (!CacheStore.HasCachedEntry(name))
                {
                    notes.Add(name + Messages.BYD());
                    string archive = await SyncRangeAsync(name, targets[i].From, targets[i].To, token);
                    if (archive != null && archive.StartsWith(Messages.Bxq(), StringComparison.OrdinalIgnoreCase))
                        pending++;
                    else if (archive != null)
                        notes.Add(name + Messages.By() + archive);
                    continue;
                }

                DateTime startedAt = DateTime.UtcNow;
                // SyncFull runs inside Task.Run, so both reporters marshal their updates through
                // RunOnUi.
                SyncResult result = await Task.Run(() => SyncEngine.SyncFull(name, new SyncOptions
                {
                    ForceRefresh = force,
                    AllowNetwork = true,
                    CacheDuration = TimeSpan.Zero,
                    UseLocalCache = true,
                    ProgressReporter = fraction => RunOnUi(() => SetPhase(fraction)),
                    DetailReporter = message => RunOnUi(() => SetStatus(message, false))
                }, token), token);
                foreach (string message in result.Messages2.Concat(result.Notes))
                    notes.Add(name + Messages.By() + message);
                if (result.Truncated)
                    truncated.Add(name);
                // A result that needs a retry contributes only notes and truncation, not counts.
                if (!result.RetryNeeded)
                {
                    // Bills are stored only when the run produced no Messages2 entries, using the
                    // time this company's sync started.
                    if (result.Messages2.Count == 0)
                        BillSyncService.StoreVoucherBills(name, startedAt);
                    // Items and bytes are added into a single changed figure.
                    changed += result.ItemCount + result.Bytes;
                    if (result.NeedsRefresh)
                        refreshed++;
                    total += result.Total;
                    if (result.Archived)
                        pending++;
                }
            }

            SetProgress(100, 100);
            LoadEntries();
            string gap = Environment.NewLine + Environment.NewLine;
            string changes;
            if (changed != 0 || refreshed != 0)
            {
                string counted = changed <= 0
                    ? Messages.BYd()
                    : changed.ToString(Messages.m()) + Messages.BYE() + (targets.Count != 1 ? targets.Count.ToString() + Messages.Bpx() : targets[0].Name) + Messages.Bz();
                string refreshedText = refreshed <= 0
                    ? Messages.s()
                    : (changed > 0 ? Messages.t() : Environment.NewLine) + (refreshed != 1 ? Messages.BYe() + refreshed.ToString() + Messages.BYF() : Messages.BYf());
                changes = counted + refreshedText;
            }
            else
            {
                changes = Messages.BYG();
            }
            string pendingText = pending <= 0 ? Messages.BYg() : pending.ToString() + Messages.BYH();
            string summary = changes + gap + pendingText
                + (total > 0 ? gap + total.ToString() + Messages.BYh() : Messages.s())
                + (notes.Count == 0 ? Messages.s() : gap + string.Join(Environment.NewLine, notes));
            // With truncated companies, the post offers a follow-up SyncEntries for them. It runs
            // only if the answer is Messages.ar() and the panel is idle by then.
            if (truncated.Count > 0)
            {
                PostWithReply(Messages.BYI(), summary, Messages.BYi(), null, Messages.BEq(), false, answer =>
                {
                    if (answer == Messages.ar() && !_syncing && !_waitingForLock)
                        SyncEntries(truncated, null);
                });
            }
            else
            {
                Post(Messages.BYI(), summary, false);
            }
        }
        catch (OperationCanceledException)
        {
            SetStatus(Messages.BYJ(), false);
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.BYj(), ex);
            SetStatus(Messages.azD() + ex.Message, true);
            Post(Messages.BYK(), ex.Message, true);
        }
        finally
        {
            // Uses the same capture and restore as SyncEntries, because SetBusy(false) overwrites
            // _status.
            string lastStatus = _status;
            SetBusy(false);
            if (lastStatus.StartsWith(Messages.BYB(), StringComparison.Ordinal) || lastStatus.StartsWith(Messages.BYb(), StringComparison.Ordinal))
            {
                _status = lastStatus;
                _statusIsError = lastStatus.StartsWith(Messages.BYb(), StringComparison.Ordinal);
            }
            _syncCts?.Dispose();
            _syncCts = null;
            Refresh();
        }
    }

    /// <summary>
    /// Performs a full fetch for a company with no cached entry: refresh, fetch the range, resolve,
    /// then archive unless periods are unsaved. It returns the archive message, or a message
    /// listing the unsaved periods.
    /// </summary>
    private async Task<string> SyncRangeAsync(string name, DateTime from, DateTime to, CancellationToken token)
    {
        EntryStore.A(name, from);
        await RefreshCompanyAsync(name, token, PhaseStart, PhaseRefresh, true);
        int months = Math.Max(CacheStore.SplitByMonth(from, to).Count, 1);
        int seen = 0;
        int added = 0;
        List<ReportRecord> rows = null;
        await Task.Run(() =>
        {
            rows = CacheStore.FetchVouchersInRange(name, from, to, (index, total, row) =>
            {
                seen += row.Quantity;
                added += row.Level;
                int seenNow = seen;
                int addedNow = added;
                RunOnUi(() => ReportRow(row, index, months, seenNow, addedNow));
            }, token);
        }, token);
        SetPhase(PhaseResolve);
        await Task.Run(() => CacheStore.ResolveEntry(name), token);
        List<ReportRecord> failed = (rows ?? new List<ReportRecord>()).Where(r => r.Label != Messages.ar()).ToList();
        List<ReportRecord> unsaved = CacheStore.SelectUnsavedPeriods(name, failed);
        if (unsaved.Count > 0)
            return Messages.OU() + CacheStore.JoinPeriodLabels(unsaved) + Messages.BxO();
        SetPhase(PhaseArchive);
        return await Task.Run(() => StoreArchive(name, message => SetStatus(message, false)), token);
    }

    /// <summary>
    /// Runs on a worker thread. When TryStoreArchive reports a change, the list and summary reload
    /// on the UI thread; the returned message is null or text that callers test for the
    /// Messages.Bxq() prefix.
    /// </summary>
    private string StoreArchive(string name, Action<string> report = null)
    {
        var (_, changed, message) = SyncEngine.TryStoreArchive(name, report);
        if (changed)
            RunOnUi(ReloadEntries);
        return message;
    }

    /// <summary>
    /// Returns the company saved under Messages.J() if it is still watched (compared without case);
    /// otherwise the first watched entry, or null when there is none.
    /// </summary>
    private static string PickDefaultCompany()
    {
        List<string> names = EntryStore.a().Select(e => e.A()).ToList();
        string saved = SqliteStore.GetValue(Messages.J());
        if (!string.IsNullOrWhiteSpace(saved) && names.Contains(saved, StringComparer.OrdinalIgnoreCase))
            return saved;
        return names.FirstOrDefault();
    }

    /// <summary>
    /// Scans the default company's cached date window. Skipped or problem rows trigger a resolve
    /// and archive, and skipped rows are also drained; the post shows the scan's Category instead
    /// of the summary when its Keyword is not Messages.ar().
    /// </summary>
    private async void ScanSelected()
    {
        string name = PickDefaultCompany();
        if (string.IsNullOrWhiteSpace(name))
        {
            Post(Messages.Bxe(), Messages.BxF(), false);
            return;
        }
        // This run creates no _syncCts, so a stop request can only cancel the lock wait, not the
        // scan itself.
        if (!await WaitForLockAsync())
            return;
        SetBusy(true);
        try
        {
            SetStatus(Messages.Bxf(), false);
            (DateTime, DateTime) window = CacheStore.GetDateWindow(name);
            Criteria scan = await Task.Run(() => CacheStore.LoadPeriodSummary(name, window.Item1, window.Item2, true));
            if (scan.Keyword != Messages.ar())
                SetStatus(Messages.BxG() + scan.Category, true);
            int problems = scan.ErrorCount + scan.RetryCount;
            if (scan.RowsSkipped > 0 || problems > 0)
                await Task.Run(() => CacheStore.ResolveEntry(name));
            int drained = scan.RowsSkipped > 0 ? await Task.Run(() => CacheStore.DrainEntries(name).Count) : 0;
            string archive = null;
            if (scan.RowsSkipped > 0 || problems > 0)
            {
                SetStatus(Messages.Bxg(), false);
                archive = await Task.Run(() => StoreArchive(name, message => SetStatus(message, false)));
            }
            List<ReportRecord> failed = scan.Results.Where(r => r.Label != Messages.ar()).ToList();
            string summary =
                (scan.RowsSkipped != 0 ? scan.RowsSkipped.ToString(Messages.m()) + Messages.BxH() : Messages.Bxh())
                + Messages.atw()
                + (problems != 0
                    ? problems.ToString(Messages.m()) + Messages.BxI() + (scan.Results.Count == 1 ? Messages.BxJ() : Messages.Bxi())
                        + Messages.Gg() + CacheStore.JoinPeriodLabels(scan.Results) + Messages.oh()
                    : Messages.Bxj())
                + (failed.Count == 0 ? Messages.s() : Messages.BxK() + CacheStore.JoinPeriodLabels(failed) + Messages.Bxk())
                + (drained != 0 ? Messages.atw() + drained.ToString(Messages.m()) + Messages.BxL() : Messages.s())
                + Messages.atw() + scan.RowsScanned.ToString(Messages.m()) + Messages.Bxl()
                + window.Item1.ToString(Messages.sC()) + Messages.TJ() + window.Item2.ToString(Messages.sC()) + Messages.Bz();
            bool ok = scan.Keyword == Messages.ar();
            Post(ok ? Messages.Bxm() : Messages.BxM(),
                (!ok ? scan.Category : summary) + (archive == null ? Messages.s() : Messages.atw() + archive),
                !ok);
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.BxN(), ex);
            Post(Messages.Bxn(), ex.Message, true);
        }
        finally
        {
            // SetBusy(false) in finally releases the lock on every path, including exceptions.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Sums coverage over entries whose c() is true. Zero months posts an error, and any gap
    /// switches the title and text to the missing count and worst ratio.
    /// </summary>
    private void ShowStatistics()
    {
        List<WatchedEntry> entries = EntryStore.a();
        int months = 0;
        int missing = 0;
        double worstRatio = 0d;
        // scope names the single entry or counts all entries, including those skipped below.
        string scope = entries.Count == 1 ? entries[0].A() : entries.Count.ToString() + Messages.Bpx();
        foreach (WatchedEntry entry in entries)
        {
            if (!entry.c())
                continue;
            var (count, gaps, ratio) = CacheStore.ComputeStatistics(entry.A());
            months += count;
            missing += gaps;
            if (ratio > worstRatio)
                worstRatio = ratio;
        }
        if (months == 0)
        {
            Post(Messages.BQN(), Messages.BQn(), true);
            return;
        }
        string title = missing == 0 ? Messages.BQo() : Messages.BQO();
        string text = missing != 0
            ? missing.ToString(Messages.m()) + Messages.Fs() + months.ToString(Messages.m()) + Messages.BQP() + worstRatio.ToString(Messages.bD()) + Messages.BQp()
            : scope + Messages.BQQ() + months.ToString(Messages.m()) + Messages.BQq();
        Post(title, text, missing != 0);
    }

    /// <summary>
    /// Builds one ReportDocument per watched entry, then a plain-text report: a header, one padded
    /// line per report, then each rendered report between rules of 62 '=' characters. The text is
    /// shown in a dialog whose copy button puts it on the clipboard.
    /// </summary>
    private void ShowReport()
    {
        List<WatchedEntry> entries = EntryStore.a();
        if (entries.Count == 0)
        {
            Post(Messages.BQR(), Messages.BQr(), true);
            return;
        }
        var reports = new List<ReportDocument>();
        int failures = 0;
        foreach (WatchedEntry entry in entries)
        {
            ReportDocument report = ReportBuilder4.Build(entry.A());
            failures += report.FailureCount;
            reports.Add(report);
        }
        var text = new StringBuilder();
        text.Append(entries.Count).Append(entries.Count == 1 ? Messages.BpY() : Messages.Bpx()).Append(Messages.BQS());
        text.Append(DateTime.Now.ToString(Messages.BQs())).AppendLine().AppendLine();
        foreach (ReportDocument report in reports)
        {
            // Titles are padded to 34 characters so the status column lines up; a longer title
            // pushes its status to the right.
            text.Append(Messages.BnS()).Append(report.Title.PadRight(34));
            // A non-empty Summary takes precedence over the failure count in the status column.
            if (!string.IsNullOrWhiteSpace(report.Summary))
                text.Append(Messages.BQT());
            else if (report.FailureCount == 0)
                text.Append(Messages.BQt());
            else
                text.Append(report.FailureCount).Append(report.FailureCount == 1 ? Messages.BQu() : Messages.BQU()).Append(Messages.BQV());
            text.AppendLine();
        }
        text.AppendLine().AppendLine(new string('=', 62)).AppendLine();
        foreach (ReportDocument report in reports)
            text.AppendLine(ReportBuilder4.Render(report)).AppendLine(new string('=', 62)).AppendLine();
        string headline = failures == 0
            ? Messages.BQX()
            : failures.ToString() + (failures == 1 ? Messages.BQW() : Messages.BQv()) + Messages.BQw();
        string body = text.ToString();
        Subscribe(Messages.BMl(), new MessageBuilder(Messages.BQx() + headline, null, true)
                .Options(Messages.BQY(), null, new (string, object)[] { (Messages.Ps(), body) })
                .Action(Messages.Bor(), Messages.BEf(), Messages.BEN(), false, false, true, null, null, null)
                .Action(Messages.aEA(), Messages.BEq(), Messages.Bds(), true, false, false, null, null, null),
            (button, reader) =>
            {
                if (button == Messages.Bor())
                {
                    try
                    {
                        Clipboard.SetText(body);
                    }
                    catch
                    {
                    }
                }
            },
            null);
    }

    /// <summary>
    /// Shares only entries whose c() is true. With a single such entry it skips the chooser;
    /// otherwise it offers a list with the company saved under Messages.J() passed true.
    /// </summary>
    private void StartShare()
    {
        List<WatchedEntry> ready = EntryStore.a().FindAll(e => e.c());
        if (ready.Count == 0)
        {
            Post(Messages.BQy(), Messages.BQZ(), true);
            return;
        }
        if (ready.Count == 1)
        {
            ShareCompanies(new List<string> { ready[0].A() });
            return;
        }
        string current = SqliteStore.GetValue(Messages.J()) ?? Messages.s();
        List<object> options = ready
            .Select<WatchedEntry, object>(e => MessageBuilder.Columns(e.A(), null, null, string.Equals(e.A(), current, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        Subscribe(Messages.BKm(), new MessageBuilder(Messages.BPp(), Messages.BQz(), false)
                .Options(Messages.BPf(), Messages.BeU(), new (string, object)[] { (Messages.vH(), options) })
                .Action(Messages.aEA(), Messages.BFs(), Messages.BEN(), true, false, false, null, null, null)
                .Action(Messages.ar(), Messages.BqA(), Messages.Bds(), true, false, false, Messages.BeU(), null, null),
            (button, reader) =>
            {
                if (button == Messages.ar() && reader.GetList(Messages.BeU()).Count > 0)
                    ShareCompanies(reader.GetList(Messages.BeU()));
            },
            null);
    }

    /// <summary>
    /// Drops blank names, clears the previous share's results, link and QR, and starts the first
    /// index build. The destroy hook that stops the server is attached only once.
    /// </summary>
    private void ShareCompanies(List<string> names)
    {
        _shareCompanies = names.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        if (_shareCompanies.Count == 0)
            return;
        if (!_shareCleanupHooked)
        {
            _shareCleanupHooked = true;
            HandleDestroyed += OnShareDestroyed;
        }
        _shareResults.Clear();
        _shareUrl = Messages.Bof();
        _shareQr = null;
        _shareSummary = Messages.s();
        SetShareStatus(Messages.Bqa(), Messages.BkZ());
        BuildShareIndex(true);
    }

    private void SetShareStatus(string text, string tone)
    {
        _shareStatus = text ?? Messages.s();
        _shareStatusTone = tone;
    }

    /// <summary>
    /// Builds an index for each chosen company as a background job with four progress steps per
    /// company, then serves the results and shows the share dialog. first marks the initial build:
    /// cancelling it stops the server and opens nothing, while cancelling a rebuild keeps the
    /// earlier results and reopens the dialog.
    /// </summary>
    private void BuildShareIndex(bool first = false)
    {
        var names = new List<string>(_shareCompanies);
        int stepsPerCompany = 4;
        int totalSteps = stepsPerCompany * names.Count;
        StartJob(Messages.BqB(), totalSteps,
            (progress, token) =>
            {
                var results = new List<(string, IndexResult)>();
                for (int i = 0; i < names.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    // Each company gets its own window of the step count: with three companies
                    // there are 12 steps and the second starts at 4. The name prefix is added only
                    // when there is more than one company.
                    IndexResult result = IndexBuilder.BuildIndex(names[i], new PrefixedProgress(progress, i * stepsPerCompany, totalSteps, names.Count > 1 ? names[i] : null), token);
                    // Results without an output path are dropped, so _shareResults only holds
                    // entries with files to serve.
                    if (result != null && !string.IsNullOrWhiteSpace(result.OutputPath))
                        results.Add((names[i], result));
                }
                return results;
            },
            outcome =>
            {
                if (outcome.IsCancelled)
                {
                    if (first)
                    {
                        StopFileServer();
                        return;
                    }
                }
                else if (outcome.HasFailed)
                {
                    SetShareStatus(Messages.BXP() + outcome.ErrorMessage, Messages.BEk());
                }
                else
                {
                    // An empty result list is shown as an error and leaves the earlier results and
                    // server as they were.
                    var results = outcome.Value as List<(string, IndexResult)>;
                    if (results == null || results.Count == 0)
                    {
                        SetShareStatus(Messages.BXp(), Messages.BEk());
                    }
                    else
                    {
                        _shareResults = results;
                        if (results.Count == 1)
                        {
                            _shareSummary = results[0].Item2.Describe;
                        }
                        else
                        {
                            // With several results, the summary totals compressed sizes and row
                            // counts instead of describing each index.
                            long bytes = results.Sum(r => r.Item2.CompressedSize);
                            int rows = results.Sum(r => r.Item2.RowCount);
                            _shareSummary = results.Count.ToString() + Messages.BXQ() + rows.ToString(Messages.m()) + Messages.BJi() + SizeFormat.Format(bytes) + Messages.BXq();
                        }
                        StartFileServer();
                    }
                }
                ShowShareDialog(first);
            });
    }

    /// <summary>
    /// Replaces any running server with one rooted at the first result's directory, adds every
    /// output file and starts it on port 8088. The QR encodes the Describe() text; a render failure
    /// only loses the QR, while a server failure clears the URL and reports the error.
    /// </summary>
    private void StartFileServer()
    {
        StopFileServer();
        try
        {
            _server = new FileServer(new FileInfo(_shareResults[0].Item2.OutputPath).DirectoryName);
            foreach (var (_, result) in _shareResults)
                _server.AddFile(new FileInfo(result.OutputPath));
            _server.FileServed += OnFileServed;
            _server.Start2(8088);
            _shareUrl = _server.Describe();
            try
            {
                _shareQr = EncodeImage(QrPayloadBuilder.RenderQrCode(_shareUrl, 10));
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.Bqb(), ex);
                _shareQr = null;
            }
            SetShareStatus(_shareResults.Count > 1 ? Messages.Bqc() + _shareResults.Count.ToString() + Messages.BqD() : Messages.BqC(), Messages.BkZ());
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.Bqd(), ex);
            _shareUrl = Messages.Bof();
            _shareQr = null;
            SetShareStatus(Messages.BqE() + ex.Message, Messages.BEk());
            _shareSummary += Messages.Bqe();
        }
    }

    /// <summary>
    /// Stops and forgets the server; exceptions from Stop2 are ignored, so _server is always set to
    /// null.
    /// </summary>
    private void StopFileServer()
    {
        try
        {
            _server?.Stop2();
        }
        catch
        {
        }
        _server = null;
    }

    /// <summary>
    /// Rebuilds the share dialog. Its subtitle lists the built company names once results exist,
    /// and the chosen names before that; the send button's label switches while _sending is set.
    /// </summary>
    private void ShowShareDialog(bool refresh)
    {
        bool ready = _shareResults.Count > 0;
        MessageBuilder dialog = new MessageBuilder(Messages.BPp(),
                ready ? string.Join(Messages.fp(), _shareResults.Select(r => r.Item1)) : string.Join(Messages.fp(), _shareCompanies),
                true)
            .Options(Messages.BoR(), null, new (string, object)[]
            {
                (Messages.BmH(), _shareQr),
                (Messages.BnB(), _shareUrl)
            })
            .Emphasis(_shareSummary, Messages.BkZ())
            .Paragraph(Messages.BqF())
            .Emphasis(_shareStatus, _shareStatusTone)
            .Options(Messages.BPq(), null, Array.Empty<(string, object)>())
            .Options(Messages.Ps(), Messages.BEj(), new (string, object)[]
            {
                (Messages.BG(), Messages.Bqf()),
                (Messages.BEC(), ActivationCodes.GetOrCreateActivationCode()),
                (Messages.aoT(), true),
                (Messages.BED(), true),
                (Messages.BEd(), refresh),
                (Messages.BEE(), Messages.BqG()),
                (Messages.BEF(), Messages.BEf())
            })
            .Action(Messages.BEJ(), Messages.Bqg(), Messages.BEN(), false, _server == null, true, null, null, null)
            .Action(Messages.BqH(), Messages.Bqh(), Messages.BEN(), false, false, true, null, null, null)
            .Action(Messages.BqI(), Messages.Bqi(), Messages.BEN(), false, false, false, null, null, null)
            .Action(Messages.BqJ(), Messages.Bqj(), Messages.BEN(), false, false, false, null, null, null)
            .Action(Messages.BqK(), _sending ? Messages.BqL() : Messages.Bqk(), Messages.Bds(), false, !ready || _sending, false, null, null, null)
            .Action(Messages.aEA(), Messages.BER(), Messages.BEN(), true, false, false, null, null, null);
        Subscribe(Messages.Bql(), dialog, OnShareAction, null);
    }

    /// <summary>
    /// Uses the first result's Prefix as the serial, falling back to the license serial. With no
    /// serial, or a key that fails CheckKeyStrength, it shows a status and stops; otherwise it
    /// stores the key, calls FileSender.A with it and opens the QR dialog for the serial and key.
    /// </summary>
    private void ActivateWithKey(string key)
    {
        string serial = _shareResults.Count > 0 ? _shareResults[0].Item2.Prefix : null;
        if (string.IsNullOrWhiteSpace(serial))
        {
            LicenseInfo license = LicenseCheck.CheckLicense();
            serial = license.HasSerial ? license.SerialNumber : Messages.s();
        }
        if (string.IsNullOrWhiteSpace(serial))
        {
            SetShareStatus(Messages.BqM(), Messages.BdP());
            ShowShareDialog(false);
            return;
        }
        string problem = CheckKeyStrength(key);
        if (problem != null)
        {
            SetShareStatus(problem, Messages.BEk());
            ShowShareDialog(false);
            return;
        }
        ActivationStore.SetAccountKey(key);
        try
        {
            FileSender.A(serial, Messages.s(), key);
        }
        catch
        {
        }
        ShowActivationCode(serial, key);
    }

    /// <summary>
    /// Checks the results and the key strength, stores the key, then uploads each built file on a
    /// worker thread. It reports per-file percentages while sending and a count of sent files at
    /// the end.
    /// </summary>
    private void SendFiles(string key)
    {
        if (_shareResults.Count == 0)
        {
            SetShareStatus(Messages.Bqm(), Messages.BEk());
            ShowShareDialog(false);
            return;
        }
        string problem = CheckKeyStrength(key);
        if (problem != null)
        {
            SetShareStatus(problem + Messages.BqN(), Messages.BEk());
            ShowShareDialog(false);
            return;
        }
        ActivationStore.SetAccountKey(key);
        _sending = true;
        SetShareStatus(Messages.Bqn(), Messages.BkZ());
        ShowShareDialog(false);
        // The results are copied, so a rebuild during the upload cannot change the list being
        // sent. The first result's Prefix is used as the serial for every file.
        var results = new List<(string, IndexResult)>(_shareResults);
        string serial = results[0].Item2.Prefix;
        Task.Run(() =>
        {
            int sent = 0;
            string firstError = null;
            TransferOutcome lastOutcome = null;
            foreach (var (name, result) in results)
            {
                string label = results.Count > 1 ? name + Messages.By() : Messages.s();
                long lastPercent = -1L;
                try
                {
                    TransferOutcome outcome = FileSender.A(new FileInfo(result.OutputPath), serial, name, key, (done, size) =>
                    {
                        if (size <= 0L)
                            return;
                        // Percent is integer arithmetic: 512 of 2048 bytes gives 25. A repeat of
                        // the same percentage is skipped, so only whole-number changes reach the
                        // UI, and a size of zero or less reports nothing.
                        long percent = done * 100L / size;
                        if (percent == lastPercent)
                            return;
                        lastPercent = percent;
                        RunOnUi(() =>
                        {
                            SetShareStatus(Messages.BXV() + label + percent.ToString() + Messages.wQ(), Messages.BkZ());
                            if (IsSubscribed(Messages.Bql()))
                                ShowShareDialog(false);
                        });
                    });
                    lastOutcome = outcome;
                    // Only the first failure is kept for the status line; later failures lower the
                    // sent count but are not described.
                    if (outcome != null && outcome.A())
                        sent++;
                    else if (firstError == null)
                        firstError = label + (outcome?.a() ?? Messages.BXS());
                }
                catch (Exception ex)
                {
                    if (firstError == null)
                        firstError = label + ex.Message;
                }
            }
            RunOnUi(() =>
            {
                _sending = false;
                // There are three outcomes: none sent, some sent with the first error, or all sent
                // with Messages.ar() as the tone.
                if (sent == 0)
                {
                    SetShareStatus(Messages.BXs() + (firstError ?? Messages.BXS()), Messages.BEk());
                }
                else if (sent < results.Count)
                {
                    SetShareStatus(Messages.BPA() + sent.ToString() + Messages.Fs() + results.Count.ToString() + Messages.aZz() + (firstError ?? Messages.BXT()), Messages.BEk());
                }
                else
                {
                    SetShareStatus(results.Count <= 1
                        ? Messages.BXR() + lastOutcome?.G() + Messages.BXt()
                        : Messages.BXU() + results.Count.ToString() + Messages.BXu(), Messages.ar());
                }
                if (IsSubscribed(Messages.Bql()))
                    ShowShareDialog(false);
                LoadEntries();
                Refresh();
            });
        });
    }

    /// <summary>
    /// Opens the Messages.pY() folder beside the path from SqliteStore.GetDatabasePath(), creating it first if
    /// needed. Errors are only logged.
    /// </summary>
    private static void OpenExportFolder()
    {
        try
        {
            string folder = Path.Combine(Path.GetDirectoryName(SqliteStore.GetDatabasePath()) ?? Messages.Bz(), Messages.pY());
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.BqO(), ex);
        }
    }

    /// <summary>Returns why a key is too weak, or <c>null</c> when it will do.</summary>
    private static string CheckKeyStrength(string key)
    {
        // Rules are checked in this order: blank or under 12 characters, all one character, all
        // digits, then a run of six or more ascending characters.
        if (string.IsNullOrWhiteSpace(key) || key.Length < 12)
            return Messages.Bqo();
        bool allDigits = true;
        bool allSame = true;
        foreach (char c in key)
        {
            if (!char.IsDigit(c))
                allDigits = false;
            if (c != key[0])
                allSame = false;
        }
        if (allSame)
            return Messages.BqP();
        if (allDigits)
            return Messages.Bqp();
        int run = 1;
        int longestRun = 1;
        for (int i = 1; i < key.Length; i++)
        {
            // A run grows when each character's code is one above the previous one. For example,
            // "abcdef" inside a key makes a run of 6 and is rejected, while "abcde" alone is
            // allowed.
            run = key[i] == key[i - 1] + 1 ? run + 1 : 1;
            if (run > longestRun)
                longestRun = run;
        }
        if (longestRun >= 6)
            return Messages.BqQ();
        return null;
    }

    private void OnDestroyed(object sender, EventArgs e)
    {
        AutoSync.SyncCompleted -= OnSyncCompleted;
    }

    /// <summary>
    /// Runs on a worker thread from StartAddCompanies and applies the list only if the add dialog
    /// is still open. A load error leaves an empty list with the error in the status; otherwise
    /// already watched names, compared without case, are removed.
    /// </summary>
    private void LoadCompanyList()
    {
        List<string> names = null;
        string error = null;
        try
        {
            names = CompanyCatalog.GetCachedNames(PageFetcher.LongTimeout).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.Bqq(), ex);
            error = ex.Message;
        }
        RunOnUi(() =>
        {
            if (!IsSubscribed(Messages.Bov()))
                return;
            if (error != null)
            {
                _addStatus = Messages.BXv() + error;
                _addStatusIsError = true;
                _pendingCompanies = new List<string>();
                ShowAddDialog(false, true);
                return;
            }
            HashSet<string> watched = EntryStore.a().Select(e => e.A()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _pendingCompanies = names.Where(n => !watched.Contains(n)).ToList();
            _addStatus = _pendingCompanies.Count == 0
                ? (names.Count == 0 ? Messages.BXx() : Messages.BXX())
                : _pendingCompanies.Count == 1 ? Messages.BXw() : _pendingCompanies.Count.ToString() + Messages.BXW();
            // The date follows the first offered company unless the user has already edited it.
            bool refreshDate = !_fromDateTouched && _pendingCompanies.Count > 0;
            if (refreshDate)
                _fromDate = FormatTimestamp(DataRefresher.GetRangeStart(DateTime.Today, _pendingCompanies[0]));
            ShowAddDialog(refreshDate, true);
        });
    }

    /// <summary>
    /// Save writes the start-from-books flag, then the date (only when that flag is off and a date
    /// was picked), then the Messages.BPP() value. Remove asks for confirmation before anything is
    /// deleted.
    /// </summary>
    private void OnEditAction(string button, ResponseReader reader)
    {
        if (button == Messages.Beo())
        {
            EntryStore.A(_editingName, reader.GetBool(Messages.BPj()));
            if (!reader.GetBool(Messages.BPj()))
            {
                DateTime? from = reader.GetDate(Messages.Qm());
                if (from.HasValue)
                    EntryStore.A(_editingName, from.GetValueOrDefault());
            }
            EntryStore.a(_editingName, reader.GetBool(Messages.BPP()));
            LoadEntries();
            SetNotice(_editingName + Messages.BqR());
            UpdateSummary();
        }
        if (button == Messages.BPr())
            ConfirmRemoveEntry();
    }

    /// <summary>
    /// Only the start-from-books field triggers a rebuild, so the date and hint follow it. The
    /// entry is looked up again and the rebuild is skipped when it no longer exists.
    /// </summary>
    private void OnEditChanged(string field, ResponseReader reader)
    {
        if (field != Messages.BPj())
            return;
        _editFromBooks = reader.GetBool(Messages.BPj());
        WatchedEntry entry = EntryStore.a().FirstOrDefault(IsEditing);
        if (entry != null)
            ShowEditDialog(entry, false);
    }

    private bool IsEditing(WatchedEntry entry)
    {
        return string.Equals(entry.A(), _editingName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A Messages.ar() answer releases the license through CatalogStore.D on a worker thread.
    /// OnReleased treats a null result as success and any text as the error.
    /// </summary>
    private void OnReleaseConfirmed(string answer)
    {
        if (answer != Messages.ar())
            return;
        Task.Run(() => CatalogStore.D()).ContinueWith(OnReleased);
    }

    /// <summary>
    /// The continuation has no captured context, so the result is posted through RunOnUi. A faulted
    /// task reports its base exception message.
    /// </summary>
    private void OnReleased(Task<string> task)
    {
        RunOnUi(() =>
        {
            string error = task.IsFaulted ? task.Exception?.GetBaseException().Message : task.Result;
            LoadLicense();
            if (error == null)
                Post(Messages.Bxa(), Messages.BxB(), false);
            else
                Post(Messages.Bxb(), error, true);
            Refresh();
        });
    }

    /// <summary>
    /// Runs on the UI context captured in SaveServerAndActivate. A faulted or cancelled check
    /// counts as a failure, just like a missing serial.
    /// </summary>
    private void OnLicenseChecked(Task<LicenseInfo> task)
    {
        if (IsDisposed)
            return;
        LicenseInfo license = task.Status == TaskStatus.RanToCompletion ? task.Result : null;
        if (license != null && license.HasSerial)
            SetActivationMessage(Messages.Bqr() + license.SerialNumber + Messages.Bz(), false);
        else
            SetActivationMessage(Messages.BqS(), true);
        Refresh();
    }

    private void OnPairTick(object sender, EventArgs e)
    {
        PollPairing();
    }

    private void OnPairDestroyed(object sender, EventArgs e)
    {
        _pairTimer?.Stop();
    }

    /// <summary>
    /// Runs on a worker thread, and the serial is applied only while the pair dialog is open. A
    /// missing serial shows an error and ends the chain; otherwise RequestPairCode continues it.
    /// </summary>
    private void LoadSerial()
    {
        LicenseInfo license = LicenseCheck.CheckLicense();
        string serial = license.HasSerial ? license.SerialNumber : Messages.s();
        RunOnUi(() =>
        {
            if (!IsSubscribed(Messages.BeW()))
                return;
            _serial = serial;
            _serialLabel = string.IsNullOrWhiteSpace(serial) ? Messages.BxC() : serial;
            if (string.IsNullOrWhiteSpace(serial))
            {
                SetPairStatus(Messages.Bxc(), true);
                ShowPairDialog(false);
                return;
            }
            RequestPairCode();
        });
    }

    /// <summary>
    /// Cancel stops polling and sets _paired so that outstanding results are ignored, then reloads
    /// the license. Confirm sends the typed code, trimmed and upper-cased, with the device field.
    /// </summary>
    private void OnPairAction(string button, ResponseReader reader)
    {
        if (button == Messages.aEA())
        {
            _pairTimer?.Stop();
            _paired = true;
            LoadLicense();
            return;
        }
        if (button == Messages.BpL())
            ConfirmPairCode(reader.GetString(Messages.acX()).Trim().ToUpperInvariant(), reader.GetString(Messages.BG()));
    }

    /// <summary>
    /// A changed, trimmed device name replaces _deviceName and requests a new code. Unchanged names
    /// and edits after pairing are ignored.
    /// </summary>
    private void OnPairChanged(string field, ResponseReader reader)
    {
        if (field != Messages.BG() || _paired)
            return;
        string device = reader.GetString(Messages.BG()).Trim();
        if (device == _deviceName)
            return;
        _deviceName = device;
        RequestPairCode();
    }

    private void OnActivationClosed(string button, ResponseReader reader)
    {
        LoadLicense();
    }

    private void ReloadEntries()
    {
        LoadEntries();
        UpdateSummary();
        Refresh();
    }

    private void OnShareDestroyed(object sender, EventArgs e)
    {
        StopFileServer();
    }

    /// <summary>
    /// The status update goes through RunOnUi, which also covers the event being raised off the UI
    /// thread. The dialog is redrawn only if it is still open.
    /// </summary>
    private void OnFileServed(string name)
    {
        RunOnUi(() =>
        {
            SetShareStatus(Messages.BXR() + name + Messages.BXr(), Messages.ar());
            if (IsSubscribed(Messages.Bql()))
                ShowShareDialog(false);
        });
    }

    /// <summary>
    /// Dispatches the share dialog buttons: close stops the server, the folder button opens
    /// exports, the copy buttons fill the clipboard, rebuild reruns the build, and the key buttons
    /// activate or send with the trimmed key field.
    /// </summary>
    private void OnShareAction(string button, ResponseReader reader)
    {
        if (button == Messages.aEA())
        {
            StopFileServer();
        }
        else if (button == Messages.BqH())
        {
            OpenExportFolder();
        }
        else if (button == Messages.BEJ())
        {
            if (_server == null)
                return;
            try
            {
                Clipboard.SetText(_server.Describe());
                SetShareStatus(Messages.Bqs(), Messages.BkZ());
            }
            catch
            {
            }
            ShowShareDialog(false);
        }
        else if (button == Messages.BqG())
        {
            try
            {
                Clipboard.SetText(reader.GetString(Messages.BEj()));
                SetShareStatus(Messages.BqT(), Messages.BkZ());
            }
            catch
            {
            }
            ShowShareDialog(false);
        }
        else if (button == Messages.BqI())
        {
            BuildShareIndex(false);
        }
        else if (button == Messages.BqJ())
        {
            ActivateWithKey(reader.GetString(Messages.BEj()).Trim());
        }
        else if (button == Messages.BqK())
        {
            SendFiles(reader.GetString(Messages.BEj()).Trim());
        }
    }

    /// <summary>
    /// Display strings for one row of the watched list, as written by WriteState.
    /// </summary>
    private sealed class ListEntry
    {
        public string Name;
        public string Period;
        public string LastSync;
        public bool Enabled;
    }

    /// <summary>
    /// One company to sync: its date range and month count, which is at least 1 and weights the
    /// progress band.
    /// </summary>
    private sealed class WatchTarget
    {
        public DateTime From;
        public DateTime To;
        public int Months;
        public string Name = Messages.s();
    }
}
