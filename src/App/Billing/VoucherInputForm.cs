/*
 * Keeps a grid of voucher lines for the currently selected company, where each line is a fixed row
 * of fourteen text cells plus three per-cell marker maps. The whole grid state is pushed out
 * through WriteState as JSON, and kind/payload messages come back through OnMessage. Cell edits
 * enter through OnCellEdited, which dispatches by column into the fill, batch, price, markup and
 * note routines; these read the matching FileRecord entries through FindRecords. Lines are
 * serialized to JSON per company in SqliteStore, written from a one-second timer only while
 * isDirty is set, and swapped out by SwitchVoucher when the stored company changes.
 * BuildAllocations splits the entered quantities across record batches into allocated rows and
 * bills, and RunExport validates those bills against the company profile before running the
 * BillAllocator job and writing settlement back into the grid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bridge;
using Reconciliation;
using Reporting2;
using BillAllocator = Reporting2.BillAllocator;
using WebHost;
using Messages = global::Resources.Messages;

namespace App.Billing;

/// <summary>
/// Builds on BridgeControl and calls its Tick, Refresh, Post, Notify, SetActive and job helpers.
/// WriteState rebuilds the whole outgoing state from fields on every call, so the mutating methods
/// here only change fields and leave rendering to the next state push.
/// </summary>
public sealed class VoucherInputForm : BridgeControl
{
    /// <summary>
    /// Indices into VoucherLine.Cells. The methods below index with the same literal numbers rather
    /// than these names, so moving a column means changing every literal as well as the constant.
    /// </summary>
    private const int ColItem = 0;
    private const int ColStock = 1;
    private const int ColBatch = 2;
    private const int ColBatchStock = 3;
    private const int ColQuantity = 4;
    private const int ColPrice = 5;
    private const int ColLedger = 6;
    private const int ColUnit = 7;
    private const int ColMarkup = 8;
    private const int ColBatchDate = 9;
    private const int ColAllocated = 10;
    private const int ColTaxRate = 11;
    private const int ColStatus = 12;
    private const int ColNote = 13;
    /// <summary>
    /// Matches the array length in VoucherLine and the literal 14 bounds checks in LoadLines,
    /// ReadCellMap and the cell-edit branch of OnMessage.
    /// </summary>
    private const int ColumnCount = 14;

    private const string LinesKeyPrefix = "VoucherInput.Lines::";

    /// <summary>
    /// True while fields are being assigned in code rather than by the user. While it is set,
    /// SaveDates returns early and ApplyField skips persisting company and numbering choices, so
    /// half-updated pairs of values are never written.
    /// </summary>
    private bool isSyncing;
    /// <summary>
    /// Raised for the duration of cell-driven and bulk recalculation. Every setter restores the
    /// earlier value in a finally block.
    /// </summary>
    private bool isEditing;
    /// <summary>
    /// One-shot text set by RoundQuantity or ClampAllocated. The next UpdateSummary appends it to
    /// the status, raises the status level and then clears it.
    /// </summary>
    private string roundingNotice;
    /// <summary>
    /// Row, column and flag for a focus request. WriteState emits it once and then sets it back to
    /// null, so each request is delivered a single time.
    /// </summary>
    private (int, int, bool)? pendingFocus;
    /// <summary>
    /// Item, owner and quantity triples produced by CollectAllocations; null means nothing is
    /// cached. Edits to quantity-relevant columns, line removal, clearing and company switches set
    /// it back to null. It is persisted with the lines.
    /// </summary>
    private List<(string, string, double)> allocations;
    /// <summary>
    /// Set once BuildAllocations has replaced the lines with allocated rows. AddLine, ClearLines
    /// and company switches turn it off. LoadLines restores it only when the stored payload says so
    /// and has at least one line.
    /// </summary>
    private bool allocationMode;
    /// <summary>
    /// Bills from OrderAllocator.Allocate. RefreshAllocatedBills patches them in place after edits,
    /// and ExportAsync hands them to the export job. Not persisted, so it is null after a load
    /// until allocation runs again.
    /// </summary>
    private List<Bill> allocatedBills;
    /// <summary>
    /// State of an open per-item batch split. WriteReport writes it and ApplyReportResult consumes
    /// it; null means no report is open.
    /// </summary>
    private PrintReport activeReport;
    /// <summary>
    /// Incremented for each opened report, so every PrintReport carries a new Sequence value.
    /// </summary>
    private int reportSequence;
    private readonly System.Windows.Forms.Timer saveTimer;
    /// <summary>
    /// Written by OnRefresh and cleared at the start of SaveLines. The timer tick, Dispose and the
    /// ApplicationExit handler only save while it is true. It is volatile, so a write from any
    /// thread is seen by the tick.
    /// </summary>
    private volatile bool isDirty;

    /// <summary>
    /// The grid rows. Loading, allocation, removal and company switches replace this list
    /// wholesale, so no caller may keep a reference to the old list across those calls.
    /// </summary>
    private List<VoucherLine> lines = new List<VoucherLine>();
    /// <summary>
    /// Options for the two company selectors. Complete fills both from the same ledger-name list,
    /// and ApplyField looks incoming indices up in them.
    /// </summary>
    private List<string> primaryCompanies = new List<string>();
    private List<string> secondaryCompanies = new List<string>();
    private string primaryCompany = Messages.s();
    private string secondaryCompany = Messages.s();

    /// <summary>
    /// Primary and secondary from/to dates. SyncDates keeps them equal while both selectors name
    /// the same company, and SaveDates persists them.
    /// </summary>
    private DateTime primaryFrom = DateTime.Today;
    private DateTime primaryTo = DateTime.Today;
    private DateTime secondaryFrom = DateTime.Today;
    private DateTime secondaryTo = DateTime.Today;
    /// <summary>
    /// Numbering values and their descriptive text for each selector. RefreshNumbering overwrites
    /// all four from the stored settings.
    /// </summary>
    private string primaryNumbering = Messages.s();
    private string secondaryNumbering = Messages.s();
    private string primaryNumberingInfo = Messages.s();
    private string secondaryNumberingInfo = Messages.s();
    /// <summary>
    /// Joined per-company period text built by UpdatePeriodLabel.
    /// </summary>
    private string periodLabel = Messages.s();

    /// <summary>
    /// Stock records of the stored company, loaded in Complete. Every lookup goes through
    /// FindRecords, which matches either a() or B() case-insensitively.
    /// </summary>
    private List<FileRecord> records = new List<FileRecord>();
    private List<string> ledgerNames = new List<string>();
    private List<string> itemNames = new List<string>();
    /// <summary>
    /// Fingerprint of the item and ledger lists last sent by WriteState. OnConnected resets it,
    /// which forces the next push to resend both lists.
    /// </summary>
    private string catalogStamp = Messages.s();

    /// <summary>
    /// Cell of the most recent edit and its text before that edit. IsUnchanged, IsEditedAmount,
    /// ResetAllocationsIfChanged and ApplyNote compare against these. They stay set after the edit
    /// ends, so a later call for the same cell still sees the old baseline.
    /// </summary>
    private int editRow = -1;
    private int editColumn = -1;
    private string editPreviousValue = Messages.s();

    /// <summary>
    /// Status message and level shown with the grid. UpdateSummary resets both, and command
    /// handlers overwrite them afterwards.
    /// </summary>
    private string statusText = Messages.s();
    private string statusLevel = Messages.s();

    /// <summary>
    /// The company whose lines are held in lines. It is read from the same SqliteStore key that
    /// SwitchVoucher compares against, so the first Build only reports a change if the key moved
    /// after construction.
    /// </summary>
    private string currentCompany = SqliteStore.GetValue(Messages.J()) ?? Messages.s();
    /// <summary>
    /// Non-empty lines of companies the user switched away from in this session, keyed ordinally.
    /// SwitchVoucher prefers these over stored JSON and removes the entry when it restores it, so
    /// the cached list becomes the live list.
    /// </summary>
    private readonly Dictionary<string, List<VoucherLine>> cachedLines = new Dictionary<string, List<VoucherLine>>(StringComparer.Ordinal);
    /// <summary>
    /// The last JSON written or loaded for currentCompany. SaveLines skips the store write when the
    /// new payload is identical to it.
    /// </summary>
    private string savedPayload = Messages.s();

    public bool IsVoucherLoaded() => allocationMode;

    /// <summary>
    /// Returns the allocatedBills field itself rather than a copy, or null when nothing has been
    /// allocated.
    /// </summary>
    public List<Bill> IsAnyActive()
    {
        return allocatedBills;
    }

    /// <summary>
    /// Reads the saved date bounds and the two global numbering settings before loading lines.
    /// Start and Pivot become the primary from/to dates; End and Stamp become the secondary from/to
    /// dates.
    /// </summary>
    public VoucherInputForm() : base(Messages.BFe())
    {
        DateRanges.PeriodBounds bounds = DateRanges.ReadSavedBounds();
        primaryFrom = bounds.Start;
        primaryTo = bounds.Pivot;
        secondaryFrom = bounds.End;
        secondaryTo = bounds.Stamp;
        primaryNumbering = SettingStore.GetSetting(Messages.aTL(), Messages.s(), null) ?? Messages.s();
        secondaryNumbering = SettingStore.GetSetting(Messages.aTl(), Messages.s(), null) ?? Messages.s();

        // Returns false without logging when nothing is stored for the company, which leaves the
        // empty list in place.
        LoadLines(currentCompany);

        // Autosave polls once a second. System.Windows.Forms.Timer raises Tick on the thread that
        // runs the message loop.
        saveTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        saveTimer.Tick += OnSaveTimerTick;
        saveTimer.Start();

        // Saves pending lines on exit. The handler checks IsDisposed because Dispose may already
        // have done the final save.
        Application.ApplicationExit += OnApplicationExit;

        base.Tick();
    }

    /// <summary>
    /// Every refresh marks the lines dirty. The actual write waits for the timer, and SaveLines
    /// skips it when the payload is unchanged.
    /// </summary>
    protected override void OnRefresh()
    {
        isDirty = true;
    }

    /// <summary>
    /// Clears isDirty before anything else, so a write that throws is only logged and is not
    /// retried on every tick; the next refresh sets the flag again. It does nothing while no
    /// company is selected.
    /// </summary>
    private void SaveLines()
    {
        isDirty = false;

        if (string.IsNullOrEmpty(currentCompany))
        {
            return;
        }

        try
        {
            // When no line has text in cell 0, the Messages.s() value is stored instead of a JSON
            // payload, so an empty grid keeps neither lines nor allocation state.
            string payload = lines.Any(line => !string.IsNullOrWhiteSpace(CellOf(line, 0))) ? BuildLinesPayload() : Messages.s();
            if (payload == savedPayload) return;

            // The key is Messages.Bsn() followed by the company, so each company has its own
            // stored entry.
            SqliteStore.SetValue(Messages.Bsn() + currentCompany, payload);
            savedPayload = payload;
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.BsO(), ex);
        }
    }

    /// <summary>
    /// The root object holds a version number of 1, the allocation-mode flag, an array of [item,
    /// owner, quantity] triples, and an array of line objects. Each line object holds the cells
    /// array, the three optional cell maps, the optional discounted and locked flags and optional
    /// note text. LoadLines reads the same property names, so a rename must happen in both methods.
    /// </summary>
    private string BuildLinesPayload()
    {
        using (MemoryStream stream = new MemoryStream())
        {
            // Disposing the writer in finally flushes its buffered output into the stream, which
            // has to happen before stream.ToArray or the JSON would be cut short.
            Utf8JsonWriter writer = new Utf8JsonWriter(stream);
            try
            {
                writer.WriteStartObject();
                writer.WriteNumber(Messages.eR(), 1);
                writer.WriteBoolean(Messages.Bso(), allocationMode);
                writer.WriteStartArray(Messages.BsP());
                // A null allocations list is written as an empty array; LoadLines turns an empty
                // array back into null.
                foreach ((string item, string owner, double quantity) in allocations ?? new List<(string, string, double)>())
                {
                    writer.WriteStartArray();
                    writer.WriteStringValue(item ?? Messages.s());
                    writer.WriteStringValue(owner ?? Messages.s());
                    writer.WriteNumberValue(quantity);
                    writer.WriteEndArray();
                }
                writer.WriteEndArray();
                writer.WriteStartArray(Messages.acW());
                foreach (VoucherLine line in lines)
                {
                    writer.WriteStartObject();
                    writer.WriteStartArray(Messages.aoz());
                    foreach (string value in line.Cells)
                    {
                        writer.WriteStringValue(value ?? Messages.s());
                    }
                    writer.WriteEndArray();
                    WriteCellMap(writer, Messages.BlR(), line.DetailsByCell);
                    WriteCellMap(writer, Messages.aIQ(), line.InfoByCell);
                    WriteCellMap(writer, Messages.Oc(), line.ExtraByCell);
                    // Both flags are written only when true, and LoadLines treats an absent
                    // property as false, which keeps the payload small for ordinary lines.
                    if (line.IsDiscounted)
                    {
                        writer.WriteBoolean(Messages.Bsp(), true);
                    }
                    if (line.IsPriceLocked)
                    {
                        writer.WriteBoolean(Messages.BsQ(), true);
                    }
                    // The note property is written only when a LineNote exists. On load its
                    // presence recreates the LineNote, which GetNote then prefers over cell 13.
                    if (line.Note != null)
                    {
                        writer.WriteString(Messages.Bsq(), line.Note.Text ?? Messages.s());
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            finally
            {
                writer.Dispose();
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }

    /// <summary>
    /// Returns true only when a stored payload was read and parsed. Lines, allocations and mode are
    /// assigned only after the whole document has parsed, so on any failure the previous in-memory
    /// state stays untouched.
    /// </summary>
    private bool LoadLines(string company)
    {
        if (string.IsNullOrEmpty(company))
        {
            return false;
        }
        string text;
        try
        {
            // A store read failure is logged and reported as nothing loaded.
            text = SqliteStore.GetValue(Messages.Bsn() + company);
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.BsR(), ex);
            return false;
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        try
        {
            using JsonDocument jsonDocument = JsonDocument.Parse(text);
            JsonElement rootElement = jsonDocument.RootElement;
            List<VoucherLine> list = new List<VoucherLine>();
            foreach (JsonElement item in rootElement.GetProperty(Messages.acW()).EnumerateArray())
            {
                JsonElement element = item;
                VoucherLine line = new VoucherLine();
                int column = 0;
                foreach (JsonElement cell in element.GetProperty(Messages.aoz()).EnumerateArray())
                {
                    // Cells beyond the fourteenth are skipped. A shorter array leaves the
                    // remaining cells at the Messages.s() default set by VoucherLine.
                    if (column >= 14)
                    {
                        continue;
                    }
                    line.Cells[column++] = cell.GetString() ?? Messages.s();
                }
                // ReadCellMap is a local function capturing element, so it reads the maps of the
                // line currently being built.
                ReadCellMap(Messages.BlR(), line.DetailsByCell);
                ReadCellMap(Messages.aIQ(), line.InfoByCell);
                ReadCellMap(Messages.Oc(), line.ExtraByCell);
                // Only the JSON literal true sets a flag; a string "true" or a number leaves it
                // false.
                line.IsDiscounted = element.TryGetProperty(Messages.Bsp(), out var discounted) && discounted.ValueKind == JsonValueKind.True;
                line.IsPriceLocked = element.TryGetProperty(Messages.BsQ(), out var locked) && locked.ValueKind == JsonValueKind.True;
                if (element.TryGetProperty(Messages.Bsq(), out var note) && note.ValueKind == JsonValueKind.String)
                {
                    line.Note = new LineNote { Text = note.GetString() ?? Messages.s() };
                }
                list.Add(line);

                void ReadCellMap(string name, Dictionary<int, string> target)
                {
                    if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Object)
                    {
                        return;
                    }
                    foreach (JsonProperty property in value.EnumerateObject())
                    {
                        // Only integer keys from 0 to 13 are kept. Key "3" loads into cell 3,
                        // while "x" or "20" is dropped silently.
                        if (int.TryParse(property.Name, out var index) && index >= 0 && index < 14)
                        {
                            target[index] = property.Value.GetString() ?? Messages.s();
                        }
                    }
                }
            }
            List<(string, string, double)> list2 = new List<(string, string, double)>();
            // Allocations are optional. Each entry must be an array holding a string, a string and
            // a number; any other shape throws, and the catch below rejects the whole payload.
            if (rootElement.TryGetProperty(Messages.BsP(), out var stored))
            {
                foreach (JsonElement entry in stored.EnumerateArray())
                {
                    list2.Add((entry[0].GetString() ?? Messages.s(), entry[1].GetString() ?? Messages.s(), entry[2].GetDouble()));
                }
            }
            lines = list;
            // An empty triple list is stored as null, the same "nothing cached" state
            // BuildAllocations checks for.
            allocations = list2.Count > 0 ? list2 : null;
            // Allocation mode is restored only when the stored flag is true and at least one line
            // was loaded.
            allocationMode = rootElement.TryGetProperty(Messages.Bso(), out var mode) && mode.ValueKind == JsonValueKind.True && list.Count > 0;
            // Allocated bills are never persisted. After a load they exist again only once
            // RefreshLines or a command runs BuildAllocations.
            allocatedBills = null;
            // Marking the loaded text as saved stops the next autosave from rewriting an identical
            // payload.
            savedPayload = text;
            return true;
        }
        catch (Exception ex2)
        {
            PageFetcher.LogError(Messages.Bsr() + company, ex2);
            return false;
        }
    }

    /// <summary>
    /// Stops the timer before the final save, so no tick can start a second save while this one
    /// runs.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Application.ApplicationExit -= OnApplicationExit;
            saveTimer.Stop();
            if (isDirty)
            {
                SaveLines();
            }
            saveTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Forgetting the stamp makes the next WriteState resend the item and ledger catalogs to the
    /// newly connected side.
    /// </summary>
    protected override void OnConnected()
    {
        catalogStamp = Messages.s();
    }

    /// <summary>
    /// Every build re-evaluates the stored company and reloads records and lines through
    /// SwitchVoucher.
    /// </summary>
    protected override void Build()
    {
        SwitchVoucher();
    }

    /// <summary>
    /// A row outside the list returns the Messages.s() value. The column is not checked, so callers
    /// must pass 0 to 13.
    /// </summary>
    private string GetCell(int row, int column)
    {
        if (row < 0 || row >= lines.Count)
        {
            return Messages.s();
        }
        return lines[row].Cells[column] ?? Messages.s();
    }

    private static string CellOf(VoucherLine line, int column)
    {
        return line.Cells[column] ?? Messages.s();
    }

    /// <summary>
    /// An out-of-range row is ignored silently; a null value is stored as Messages.s(), so cells
    /// are never null through this path.
    /// </summary>
    private void SetCell(int row, int column, string value)
    {
        if (row < 0 || row >= lines.Count)
        {
            return;
        }
        lines[row].Cells[column] = value ?? Messages.s();
    }

    /// <summary>
    /// A null or empty value removes the key, so through these setters the maps hold only non-empty
    /// entries. Unlike GetCell, these setters index lines directly and throw for an invalid row.
    /// </summary>
    private void SetDetail(int row, int column, string value)
    {
        VoucherLine line = lines[row];
        if (string.IsNullOrEmpty(value))
        {
            line.DetailsByCell.Remove(column);
        }
        else
        {
            line.DetailsByCell[column] = value;
        }
    }

    /// <summary>
    /// Same remove-on-empty rule as SetDetail, applied to InfoByCell.
    /// </summary>
    private void SetInfo(int row, int column, string value)
    {
        VoucherLine line = lines[row];
        if (string.IsNullOrEmpty(value))
        {
            line.InfoByCell.Remove(column);
        }
        else
        {
            line.InfoByCell[column] = value;
        }
    }

    /// <summary>
    /// Same remove-on-empty rule as SetDetail, applied to ExtraByCell.
    /// </summary>
    private void SetExtra(int row, int column, string value)
    {
        VoucherLine line = lines[row];
        if (string.IsNullOrEmpty(value))
        {
            line.ExtraByCell.Remove(column);
        }
        else
        {
            line.ExtraByCell[column] = value;
        }
    }

    /// <summary>
    /// Returns Messages.s() when the cell has no info entry, which lets MarkMissing compare the
    /// result against its own marker.
    /// </summary>
    private string GetInfo(int row, int column)
    {
        if (!lines[row].InfoByCell.TryGetValue(column, out var value))
        {
            return Messages.s();
        }
        return value;
    }

    /// <summary>
    /// Writes the full outgoing state on every call. The order is: selector lists with selected
    /// indices, numbering and dates, status, a one-shot focus, the catalogs only when changed,
    /// every line, per-item choice lists, totals, and the open report if there is one.
    /// </summary>
    protected override void WriteState(Utf8JsonWriter writer)
    {
        bool sameCompany = IsSameCompany();
        writer.WriteStartArray(Messages.BsS());
        foreach (string item in primaryCompanies)
        {
            writer.WriteStringValue(item);
        }
        writer.WriteEndArray();
        // IndexOf gives -1 when the selected company is not in the list, for example after
        // Complete has replaced the options.
        writer.WriteNumber(Messages.Bss(), primaryCompanies.IndexOf(primaryCompany));
        writer.WriteStartArray(Messages.BsT());
        foreach (string item2 in secondaryCompanies)
        {
            writer.WriteStringValue(item2);
        }
        writer.WriteEndArray();
        writer.WriteNumber(Messages.Bst(), secondaryCompanies.IndexOf(secondaryCompany));
        writer.WriteString(Messages.BsU(), primaryNumbering);
        writer.WriteString(Messages.Bsu(), secondaryNumbering);
        writer.WriteString(Messages.BsV(), primaryNumberingInfo);
        writer.WriteString(Messages.Bsv(), secondaryNumberingInfo);
        // Each label reads SqliteStore and resolves the company status again, so the state always
        // reflects the current stored settings.
        writer.WriteString(Messages.BsW(), GetResolutionLabel(primaryCompany));
        writer.WriteString(Messages.Bsw(), GetResolutionLabel(secondaryCompany));
        writer.WriteBoolean(Messages.BsX(), sameCompany);
        writer.WriteString(Messages.Bsx(), FormatElapsed(primaryFrom));
        writer.WriteString(Messages.BsY(), FormatElapsed(primaryTo));
        writer.WriteString(Messages.Bsy(), FormatElapsed(secondaryFrom));
        writer.WriteString(Messages.BsZ(), FormatElapsed(secondaryTo));
        writer.WriteString(Messages.Bsz(), periodLabel);
        writer.WriteBoolean(Messages.Bso(), allocationMode);
        writer.WriteString(Messages.BMa(), statusText);
        writer.WriteString(Messages.BTA(), statusLevel);
        // Focus is written once and cleared here, so a later push does not move the cursor again.
        if (pendingFocus.HasValue)
        {
            writer.WriteStartObject(Messages.BTa());
            writer.WriteNumber(Messages.bl(), pendingFocus.Value.Item1);
            writer.WriteNumber(Messages.aoz(), pendingFocus.Value.Item2);
            writer.WriteBoolean(Messages.Blk(), pendingFocus.Value.Item3);
            writer.WriteEndObject();
            pendingFocus = null;
        }
        // The stamp joins item count, ledger count and the first and last item names with
        // Messages.dB(). With 120 items, 15 ledgers, first "Alpha" and last "Zinc", both lists are
        // resent only when that joined string differs from catalogStamp.
        string stamp = itemNames.Count + Messages.dB() + ledgerNames.Count + Messages.dB() + itemNames.FirstOrDefault() + Messages.dB() + itemNames.LastOrDefault();
        if (stamp != catalogStamp)
        {
            catalogStamp = stamp;
            writer.WriteStartArray(Messages.vH());
            foreach (string item3 in itemNames)
            {
                writer.WriteStringValue(item3);
            }
            writer.WriteEndArray();
            writer.WriteStartArray(Messages.qu());
            foreach (string item4 in ledgerNames)
            {
                writer.WriteStringValue(item4);
            }
            writer.WriteEndArray();
        }
        int itemCount = 0;
        int flaggedCount = 0;
        double netTotal = 0.0;
        double taxTotal = 0.0;
        // Keyed case-insensitively, so lines typed as "bolt" and "BOLT" share one computed choice
        // entry.
        Dictionary<string, (List<string>, List<string>)> choices = new Dictionary<string, (List<string>, List<string>)>(StringComparer.OrdinalIgnoreCase);
        writer.WriteStartArray(Messages.acW());
        for (int i = 0; i < lines.Count; i++)
        {
            VoucherLine line = lines[i];
            writer.WriteStartObject();
            writer.WriteStartArray(Messages.aoz());
            foreach (string value in line.Cells)
            {
                writer.WriteStringValue(value ?? Messages.s());
            }
            writer.WriteEndArray();
            WriteCellMap(writer, Messages.BlR(), line.DetailsByCell);
            WriteCellMap(writer, Messages.aIQ(), line.InfoByCell);
            WriteCellMap(writer, Messages.Oc(), line.ExtraByCell);
            // Lines whose cell 0 resolves to no name are written without a name and are left out
            // of the counts and totals.
            string name = ResolveItemName(CellOf(line, 0));
            if (!string.IsNullOrWhiteSpace(name))
            {
                writer.WriteString(Messages.Od(), name);
                if (!choices.ContainsKey(name))
                {
                    // Item1 holds the distinct non-blank i() values of the item's records. Item2
                    // holds the group names from GetBatchTotals, the same names ApplyNote accepts
                    // in cell 13.
                    choices[name] = (FindRecords(name).Where(r => !string.IsNullOrWhiteSpace(r.IsBatchWiseOn)).Select(r => r.IsBatchWiseOn).Distinct().ToList(),
                        GetBatchTotals(name).Select(g => g.Item1).ToList());
                }
                itemCount++;
                // When cell 4 is zero or blank, cell 10 supplies the quantity. Allocated rows
                // carry the taken amount in cell 4, so they count through the first branch.
                double quantity = ParseNumber(CellOf(line, 4));
                if (quantity <= 0.0)
                {
                    quantity = ParseNumber(CellOf(line, 10));
                }
                // Quantity 3 at price 12.5 gives a net of 37.5, and a tax cell of 18 adds 6.75.
                // Each line is rounded to two places before summing, so the totals are sums of
                // rounded line amounts.
                double net = Math.Round(quantity * ParseNumber(CellOf(line, 5)), 2);
                netTotal += net;
                taxTotal += Math.Round(net * ParseNumber(CellOf(line, 11)) / 100.0, 2);
                // Counts lines whose status cell contains Messages.aHj().
                if (CellOf(line, 12).Contains(Messages.aHj()))
                {
                    flaggedCount++;
                }
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteStartObject(Messages.BFg());
        foreach (KeyValuePair<string, (List<string>, List<string>)> item5 in choices)
        {
            writer.WriteStartObject(item5.Key);
            writer.WriteStartArray(Messages.aIQ());
            foreach (string item6 in item5.Value.Item1)
            {
                writer.WriteStringValue(item6 ?? Messages.s());
            }
            writer.WriteEndArray();
            writer.WriteStartArray(Messages.Bqv());
            foreach (string item7 in item5.Value.Item2)
            {
                writer.WriteStringValue(item7 ?? Messages.s());
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
        // The totals are formatted with the culture named by Messages.fE() using format
        // Messages.bD().
        CultureInfo cultureInfo = CultureInfo.GetCultureInfo(Messages.fE());
        writer.WriteStartObject(Messages.BRk());
        writer.WriteNumber(Messages.vH(), itemCount);
        writer.WriteString(Messages.BTB(), netTotal.ToString(Messages.bD(), cultureInfo));
        writer.WriteString(Messages.gx(), taxTotal.ToString(Messages.bD(), cultureInfo));
        writer.WriteString(Messages.Vz(), (netTotal + taxTotal).ToString(Messages.bD(), cultureInfo));
        writer.WriteNumber(Messages.BOl(), flaggedCount);
        writer.WriteEndObject();
        // An open report is resent on every push until ApplyReportResult clears it.
        if (activeReport != null)
        {
            WriteReport(writer);
        }
    }

    /// <summary>
    /// Empty maps are omitted entirely. Keys are written with invariant culture, so int.TryParse in
    /// LoadLines reads them back unchanged.
    /// </summary>
    private static void WriteCellMap(Utf8JsonWriter writer, string name, Dictionary<int, string> map)
    {
        if (map.Count == 0)
        {
            return;
        }
        writer.WriteStartObject(name);
        foreach (KeyValuePair<int, string> item in map)
        {
            writer.WriteString(item.Key.ToString(CultureInfo.InvariantCulture), item.Value ?? Messages.s());
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Dispatches on kind: field updates, cell edits, report results and commands. Any other kind
    /// is ignored.
    /// </summary>
    protected override void OnMessage(string kind, string payload)
    {
        if (kind == Messages.BEd())
        {
            // The payload is "name:value" split at the first colon. A separator at position 0
            // means an empty name and is ignored; the value may itself contain colons.
            int separator = payload.IndexOf(':');
            if (separator > 0)
            {
                ApplyField(payload.Substring(0, separator), payload.Substring(separator + 1));
            }
            return;
        }
        if (kind == Messages.BTb())
        {
            // The payload is row, column, previous text and new text, split into at most four
            // parts so the new text can contain colons. "2:5:10:12.5" sets row 2, column 5 to
            // "12.5". Row and column are range-checked before OnCellEdited indexes lines directly.
            string[] array = payload.Split(':', 4);
            if (array.Length == 4 && int.TryParse(array[0], out var row) && int.TryParse(array[1], out var column) && row >= 0 && row < lines.Count && column >= 0 && column < 14)
            {
                OnCellEdited(row, column, array[3], array[2]);
            }
            return;
        }
        if (kind == Messages.BTC())
        {
            ApplyReportResult(payload);
            return;
        }
        if (kind != Messages.Bdo())
        {
            return;
        }
        // Commands are dropped while BridgeControl.IsAnyActive() reports true. RunExport raises
        // the active state for the duration of an export.
        if (BridgeControl.IsAnyActive())
        {
            return;
        }
        // The command is "name" or "name:argument"; without a colon the argument is Messages.s().
        int num2 = payload.IndexOf(':');
        string command = num2 < 0 ? payload : payload.Substring(0, num2);
        string argument = num2 < 0 ? Messages.s() : payload.Substring(num2 + 1);
        if (command == Messages.Bov())
        {
            AddLine();
            UpdateSummary();
            // Focus goes to the first cell of the row that was just appended.
            pendingFocus = (lines.Count - 1, 0, true);
        }
        else if (command == Messages.qs())
        {
            RemoveLines(argument);
        }
        else if (command == Messages.BMN())
        {
            ClearLines();
        }
        else if (command == Messages.BSm())
        {
            // A non-numeric argument passes -1, which makes OpenPaymentReport fall back to the
            // only item in the grid, if there is just one.
            OpenPaymentReport(int.TryParse(argument, out var index) ? index : -1);
        }
        else if (command == Messages.Bso())
        {
            BuildAllocations();
        }
        else if (command == Messages.BTc())
        {
            RunExport();
        }
    }

    private void ApplyField(string name, string value)
    {
        if (name == null)
        {
            return;
        }
        if (name == Messages.BTD())
        {
            // Acts only for a valid index that names a different company. Unless syncing, it
            // persists the choice, then refreshes numbering and applies the stored last date to
            // the primary side only.
            if (int.TryParse(value, out var index) && index >= 0 && index < primaryCompanies.Count && primaryCompanies[index] != primaryCompany)
            {
                primaryCompany = primaryCompanies[index];
                if (!isSyncing && !string.IsNullOrWhiteSpace(primaryCompany))
                {
                    SettingStore.SetSetting(Messages.agH(), primaryCompany, null);
                }
                RefreshNumbering();
                ApplyLastDates(true, false);
            }
        }
        else if (name == Messages.BTd())
        {
            if (int.TryParse(value, out var index) && index >= 0 && index < secondaryCompanies.Count && secondaryCompanies[index] != secondaryCompany)
            {
                secondaryCompany = secondaryCompanies[index];
                if (!isSyncing && !string.IsNullOrWhiteSpace(secondaryCompany))
                {
                    SettingStore.SetSetting(Messages.agh(), secondaryCompany, null);
                }
                RefreshNumbering();
                ApplyLastDates(false, true);
            }
        }
        else if (name == Messages.BsU())
        {
            // Numbering is editable only while GetResolutionLabel is not Messages.dK(), the label
            // it returns for the Complete resolution status. In that state ResolveNumbering takes
            // the value from RecordCodec.LookupValue instead.
            if (primaryNumbering != value && GetResolutionLabel(primaryCompany) != Messages.dK())
            {
                primaryNumbering = value;
                if (!isSyncing)
                {
                    SaveNumbering(primaryCompany, primaryNumbering);
                    RefreshNumbering();
                }
            }
        }
        else if (name == Messages.Bsu())
        {
            // Secondary numbering is also ignored while both selectors name the same company,
            // because RefreshNumbering copies the primary value there.
            if (secondaryNumbering != value && !IsSameCompany() && GetResolutionLabel(secondaryCompany) != Messages.dK())
            {
                secondaryNumbering = value;
                if (!isSyncing)
                {
                    SaveNumbering(secondaryCompany, secondaryNumbering);
                    RefreshNumbering();
                }
            }
        }
        else if (name == Messages.Bsx())
        {
            // A changed primary date is saved and then copied to the secondary side by SyncDates
            // when both selectors name one company. Secondary date edits are ignored in that case.
            if (TryUpdateDate(ref primaryFrom, value))
            {
                SaveDates();
                SyncDates();
            }
        }
        else if (name == Messages.BsY())
        {
            if (TryUpdateDate(ref primaryTo, value))
            {
                SaveDates();
                SyncDates();
            }
        }
        else if (name == Messages.Bsy())
        {
            if (!IsSameCompany() && TryUpdateDate(ref secondaryFrom, value))
            {
                SaveDates();
            }
        }
        else if (name == Messages.BsZ())
        {
            if (!IsSameCompany() && TryUpdateDate(ref secondaryTo, value))
            {
                SaveDates();
            }
        }
    }

    /// <summary>
    /// Returns true only when the value parses with format Messages.Bs() and differs from the date
    /// part of target; target is assigned only in that case.
    /// </summary>
    private static bool TryUpdateDate(ref DateTime target, string value)
    {
        if (!DateTime.TryParseExact(value, Messages.Bs(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
        {
            return false;
        }
        if (target.Date == result)
        {
            return false;
        }
        target = result;
        return true;
    }

    /// <summary>
    /// A blank primary never counts as the same company, even when both are blank. Otherwise the
    /// names are trimmed and compared ignoring case, so "North" and " NORTH " match.
    /// </summary>
    private bool IsSameCompany()
    {
        if (primaryCompany.Trim().Length > 0)
        {
            return string.Equals(primaryCompany.Trim(), secondaryCompany.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Reloads records and ledger names for the company in the store and rebuilds both selector
    /// lists from GetLedgerNamesWithFallback, using two Messages defaults when that list is empty.
    /// It then picks the selections, aligns the per-company settings, refreshes numbering, dates
    /// and the period label, and rebuilds the item catalog.
    /// </summary>
    public void Complete()
    {
        string company = SqliteStore.GetValue(Messages.J());
        records = LedgerStore.LoadVoucherRecords(company);
        ledgerNames = LedgerStore.GetLedgerNames(company);
        List<string> list = LedgerStore.GetLedgerNamesWithFallback(company);
        if (list.Count == 0)
        {
            list = new List<string> { Messages.aeV(), Messages.aeu() };
        }
        DateRanges.PeriodBounds bounds = DateRanges.ReadSavedBounds();
        // The preferred names come from ItemLookup.ResolveVoucherTypeName with each setting key and its Messages
        // default.
        string primary = ItemLookup.ResolveVoucherTypeName(company, Messages.agH(), Messages.aeV());
        string secondary = ItemLookup.ResolveVoucherTypeName(company, Messages.agh(), Messages.aeu());
        // Assigning companies and dates under isSyncing stops SaveDates from persisting a state
        // where only some fields are updated; the earlier value is restored afterwards.
        bool wasSyncing = isSyncing;
        isSyncing = true;
        try
        {
            primaryCompany = PickOption(primaryCompanies = new List<string>(list), primary, primaryCompany);
            secondaryCompany = PickOption(secondaryCompanies = new List<string>(list), secondary, secondaryCompany);
            primaryFrom = bounds.Start;
            primaryTo = bounds.Pivot;
            secondaryFrom = bounds.End;
            secondaryTo = bounds.Stamp;
        }
        finally
        {
            isSyncing = wasSyncing;
        }
        // The preferred values are written back only when they differ from what the company's
        // settings already hold.
        if (!string.Equals(SettingStore.GetSetting(Messages.agH(), Messages.s(), company), primary, StringComparison.Ordinal))
        {
            SettingStore.SetSetting(Messages.agH(), primary, company);
        }
        if (!string.Equals(SettingStore.GetSetting(Messages.agh(), Messages.s(), company), secondary, StringComparison.Ordinal))
        {
            SettingStore.SetSetting(Messages.agh(), secondary, company);
        }
        RefreshNumbering();
        SyncDates();
        UpdatePeriodLabel();
        // The item catalog is every non-blank a() and B() of the records, deduplicated and sorted
        // case-insensitively, so it offers both spellings that FindRecords matches.
        itemNames = records.SelectMany(r => new[] { r.Name, r.Parent })
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Resolution order is preferred, then current, then the first option, then Messages.s() for an
    /// empty list. With options [X, Y], preferred Z and current Y it returns Y. An empty list gains
    /// the preferred name, which also changes the caller's list.
    /// </summary>
    private static string PickOption(List<string> options, string preferred, string current)
    {
        if (options.Count == 0 && !string.IsNullOrWhiteSpace(preferred))
        {
            options.Add(preferred);
        }
        int num = string.IsNullOrWhiteSpace(preferred) ? -1 : options.IndexOf(preferred);
        if (num < 0 && !string.IsNullOrEmpty(current))
        {
            num = options.IndexOf(current);
        }
        if (num < 0)
        {
            if (options.Count <= 0)
            {
                return Messages.s();
            }
            return options[0];
        }
        return options[num];
    }

    private static string GetNumbering(string company)
    {
        return SettingsResolver.GetSetting(company, null);
    }

    private static void SaveNumbering(string company, string value)
    {
        SettingsResolver.SaveDefaultSetting(company, value);
    }

    /// <summary>
    /// A one-time copy guarded by a marker key. Per company, it copies the older global numbering
    /// stored under Messages.aTL() or Messages.aTl() only where the per-company value is empty.
    /// When either company is blank it returns without setting the marker, so it runs again later.
    /// </summary>
    private void MigrateNumbering()
    {
        if ((SqliteStore.GetValue(Messages.BTE()) ?? Messages.s()) == Messages.nt())
        {
            return;
        }
        string primary = primaryCompany.Trim();
        string secondary = secondaryCompany.Trim();
        if (primary.Length == 0 || secondary.Length == 0)
        {
            return;
        }
        (string, string)[] array = new (string, string)[2]
        {
            (primary, Messages.aTL()),
            (secondary, Messages.aTl())
        };
        for (int i = 0; i < array.Length; i++)
        {
            var (company, key) = array[i];
            if (GetNumbering(company).Length != 0)
            {
                continue;
            }
            string stored = (SqliteStore.GetValue(key) ?? Messages.s()).Trim();
            if (stored.Length > 0)
            {
                SaveNumbering(company, stored);
            }
        }
        SqliteStore.SetValue(Messages.BTE(), Messages.nt());
    }

    /// <summary>
    /// Reloads the saved bounds and the saved selections, keeping a selection only when it is
    /// present in the current option list. The finally block sets isSyncing to false regardless of
    /// its earlier value. It then refreshes numbering and both last dates, persists the dates and
    /// requests a refresh.
    /// </summary>
    public void HasPending()
    {
        DateRanges.PeriodBounds bounds = DateRanges.ReadSavedBounds();
        string primary = (SettingStore.GetSetting(Messages.agH(), Messages.s(), null) ?? Messages.s()).Trim();
        string secondary = (SettingStore.GetSetting(Messages.agh(), Messages.s(), null) ?? Messages.s()).Trim();
        isSyncing = true;
        try
        {
            primaryFrom = bounds.Start;
            primaryTo = bounds.Pivot;
            secondaryFrom = bounds.End;
            secondaryTo = bounds.Stamp;
            if (primary.Length > 0 && primaryCompanies.Contains(primary))
            {
                primaryCompany = primary;
            }
            if (secondary.Length > 0 && secondaryCompanies.Contains(secondary))
            {
                secondaryCompany = secondary;
            }
        }
        finally
        {
            isSyncing = false;
        }
        RefreshNumbering();
        ApplyLastDates(true, true);
        SaveDates();
        base.Refresh();
    }

    /// <summary>
    /// For each requested side, the stored date, or else GetFallbackDate, replaces the from-date
    /// only when it falls on or before that side's to-date and differs from the current from-date.
    /// A stored date later than the to-date is ignored, so the range never inverts through this
    /// path.
    /// </summary>
    private void ApplyLastDates(bool primary = true, bool secondary = true)
    {
        string primaryName = primaryCompany.Trim();
        string secondaryName = secondaryCompany.Trim();
        bool same = primaryName.Length > 0 && string.Equals(primaryName, secondaryName, StringComparison.OrdinalIgnoreCase);
        bool wasSyncing = isSyncing;
        isSyncing = true;
        try
        {
            if (primary)
            {
                DateTime? dateTime = DateRanges.ParseStoredDate(primaryName, null) ?? GetFallbackDate(primaryName);
                if (dateTime.HasValue && dateTime.Value.Date <= primaryTo.Date && primaryFrom.Date != dateTime.Value.Date)
                {
                    primaryFrom = dateTime.Value;
                }
            }
            // The secondary side is skipped when both selectors name one company; SyncDates below
            // copies the primary dates across instead.
            if (secondary && !same)
            {
                DateTime? dateTime2 = DateRanges.ParseStoredDate(secondaryName, null) ?? GetFallbackDate(secondaryName);
                if (dateTime2.HasValue && dateTime2.Value.Date <= secondaryTo.Date && secondaryFrom.Date != dateTime2.Value.Date)
                {
                    secondaryFrom = dateTime2.Value;
                }
            }
        }
        finally
        {
            isSyncing = wasSyncing;
        }
        SyncDates();
        UpdatePeriodLabel();
    }

    /// <summary>
    /// Builds one label per distinct non-blank company, so a shared company yields a single label;
    /// null labels are left out before joining with Messages.FQ().
    /// </summary>
    private void UpdatePeriodLabel()
    {
        List<string> list = new List<string>();
        foreach (string company in new[] { primaryCompany.Trim(), secondaryCompany.Trim() }.Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string text = DateRanges.FormatPeriodLabel(company, DateRanges.ParseStoredDate(company, null), GetNumbering(company));
            if (text != null)
            {
                list.Add(text);
            }
        }
        periodLabel = string.Join(Messages.FQ(), list);
    }

    /// <summary>
    /// With different companies it only persists the dates. With one company it copies the primary
    /// from/to into the secondary under isSyncing and then saves once with all four dates
    /// consistent.
    /// </summary>
    private void SyncDates()
    {
        if (!IsSameCompany())
        {
            SaveDates();
            return;
        }
        bool wasSyncing = isSyncing;
        isSyncing = true;
        try
        {
            if (secondaryFrom.Date != primaryFrom.Date)
            {
                secondaryFrom = primaryFrom;
            }
            if (secondaryTo.Date != primaryTo.Date)
            {
                secondaryTo = primaryTo;
            }
        }
        finally
        {
            isSyncing = wasSyncing;
        }
        SaveDates();
    }

    /// <summary>
    /// Does nothing when both selectors are blank. Otherwise it runs the migration first, so
    /// ResolveNumbering sees the copied values. It then resolves each side, reusing the primary
    /// result for a shared company, and mirrors both values into the global settings. The finally
    /// block sets isSyncing to false rather than restoring it.
    /// </summary>
    private void RefreshNumbering()
    {
        string primary = primaryCompany.Trim();
        string secondary = secondaryCompany.Trim();
        if (primary.Length == 0 && secondary.Length == 0)
        {
            return;
        }
        MigrateNumbering();
        bool same = primary.Length > 0 && string.Equals(primary, secondary, StringComparison.OrdinalIgnoreCase);
        string primaryValue = ResolveNumbering(primary);
        string secondaryValue = same ? primaryValue : ResolveNumbering(secondary);
        isSyncing = true;
        try
        {
            primaryNumbering = primaryValue;
            secondaryNumbering = secondaryValue;
            primaryNumberingInfo = DescribeNumbering(primary, primaryFrom, false);
            secondaryNumberingInfo = same ? primaryNumberingInfo : DescribeNumbering(secondary, secondaryFrom, true);
            SettingStore.SetSetting(Messages.aTL(), primaryValue, null);
            SettingStore.SetSetting(Messages.aTl(), secondaryValue, null);
        }
        finally
        {
            isSyncing = false;
        }
    }

    /// <summary>
    /// A fallback date exists only when SettingsResolver.IsSettingBlank reports the company's
    /// setting as blank; it is today clamped by DateRanges.ClampDate.
    /// </summary>
    private static DateTime? GetFallbackDate(string company)
    {
        string settings = SqliteStore.GetValue(Messages.J()) ?? Messages.s();
        if (!SettingsResolver.IsSettingBlank(company, settings))
        {
            return null;
        }
        return DateRanges.ClampDate(settings, DateTime.Today);
    }

    /// <summary>
    /// For the Complete status, the value from RecordCodec.LookupValue wins and is saved per
    /// company when it differs. For any other status, the saved per-company value is returned
    /// unchanged.
    /// </summary>
    private static string ResolveNumbering(string company)
    {
        string settings = SqliteStore.GetValue(Messages.J()) ?? Messages.s();
        if (RecordCodec.ResolveStatus(settings, company) != RecordCodec.ResolutionKind.Complete)
        {
            return GetNumbering(company);
        }
        string value = RecordCodec.LookupValue(settings, company);
        if (!string.Equals(value, GetNumbering(company), StringComparison.Ordinal))
        {
            SaveNumbering(company, value);
        }
        return value;
    }

    /// <summary>
    /// Maps Complete and Cancelled to their own Messages labels; every other status shares
    /// Messages.BOc().
    /// </summary>
    private static string GetResolutionLabel(string company)
    {
        return RecordCodec.ResolveStatus(SqliteStore.GetValue(Messages.J()) ?? Messages.s(), company) switch
        {
            RecordCodec.ResolutionKind.Complete => Messages.dK(),
            RecordCodec.ResolutionKind.Cancelled => Messages.BTe(),
            _ => Messages.BOc(),
        };
    }

    /// <summary>
    /// Checks in order: blank company, Cancelled status (with a side-specific suffix), a non-blank
    /// setting, and finally a preview built by RecordCodec.CreateNumbering(...).NextNumber(date). Any
    /// exception from the preview becomes Messages.BTh() instead of propagating into WriteState.
    /// </summary>
    private static string DescribeNumbering(string company, DateTime date, bool secondary)
    {
        if (string.IsNullOrWhiteSpace(company))
        {
            return Messages.s();
        }
        string settings = SqliteStore.GetValue(Messages.J()) ?? Messages.s();
        if (RecordCodec.ResolveStatus(settings, company) == RecordCodec.ResolutionKind.Cancelled)
        {
            return Messages.BTF() + (secondary ? Messages.BTG() : Messages.BTf());
        }
        if (!SettingsResolver.IsSettingBlank(company, settings))
        {
            return Messages.BTg();
        }
        try
        {
            return Messages.BTH() + RecordCodec.CreateNumbering(settings, company.Trim(), Messages.s()).NextNumber(date);
        }
        catch
        {
            return Messages.BTh();
        }
    }

    /// <summary>
    /// Skipped while syncing. It writes the four dates, plus the earlier of the two from-dates and
    /// the later of the two to-dates. When the primary from-date is before the secondary one, the
    /// primary from-date is written as the earliest.
    /// </summary>
    private void SaveDates()
    {
        if (isSyncing)
        {
            return;
        }
        // Combined bounds covering both ranges, persisted alongside the four individual dates.
        DateTime earliest = primaryFrom < secondaryFrom ? primaryFrom : secondaryFrom;
        DateTime latest = primaryTo > secondaryTo ? primaryTo : secondaryTo;
        SettingStore.SetSetting(Messages.agk(), primaryFrom.ToString(Messages.Bs(), CultureInfo.InvariantCulture), null);
        SettingStore.SetSetting(Messages.agL(), primaryTo.ToString(Messages.Bs(), CultureInfo.InvariantCulture), null);
        SettingStore.SetSetting(Messages.agl(), secondaryFrom.ToString(Messages.Bs(), CultureInfo.InvariantCulture), null);
        SettingStore.SetSetting(Messages.agM(), secondaryTo.ToString(Messages.Bs(), CultureInfo.InvariantCulture), null);
        SettingStore.SetSetting(Messages.agm(), earliest.ToString(Messages.Bs(), CultureInfo.InvariantCulture), null);
        SettingStore.SetSetting(Messages.agN(), latest.ToString(Messages.Bs(), CultureInfo.InvariantCulture), null);
    }

    /// <summary>
    /// Records the edited cell and its stored text before overwriting it; the previous text sent in
    /// the message is not used for this baseline. It then checks the item name, drops stale
    /// allocations and dispatches by column. The return statements sit inside try, so the summary
    /// update and bill refresh in finally run for every column.
    /// </summary>
    private void OnCellEdited(int row, int column, string value, string previous)
    {
        editRow = row;
        editColumn = column;
        editPreviousValue = GetCell(row, column);
        SetCell(row, column, value);
        if (column == 0)
        {
            string text = value.Trim();
            // An item name with no matching record is marked and reported here. FillItemRow below
            // then blanks the rest of the row and sets the status cell.
            if (text.Length > 0 && FindRecords(text).Count == 0)
            {
                SetInfo(row, 0, Messages.BEk());
                SetExtra(row, 0, Messages.BTI());
                statusLevel = Messages.BEk();
                statusText = Messages.BKT() + (row + 1) + Messages.BTi() + text + Messages.BTJ();
            }
            else
            {
                SetInfo(row, 0, null);
                SetExtra(row, 0, null);
            }
        }
        // Must run after the cell and edit baseline are set, because it compares the new text with
        // editPreviousValue.
        ResetAllocationsIfChanged(row, column);
        isEditing = true;
        try
        {
            if (column == 0)
            {
                // The row is refilled only when the trimmed item text changed or the stock cell is
                // blank, so confirming the same item again keeps the values already entered.
                if (!IsUnchanged(row, column) || string.IsNullOrWhiteSpace(GetCell(row, 1)))
                {
                    FillItemRow(row);
                }
                // After an item edit, focus moves to the allocated cell, 10.
                pendingFocus = (row, 10, true);
                return;
            }
            if (column == 2)
            {
                ApplyBatch(row);
                return;
            }
            if (column == 13)
            {
                ApplyNote(row);
                return;
            }
            // The allocated cell is rounded to the item's decimals and clamped to stock. The
            // cursor advances only when the value changed to a positive amount on a line with an
            // item.
            if (column == 10)
            {
                RoundQuantity(row, column);
                ClampAllocated(row);
                if (IsEditedAmount(row, column))
                {
                    MoveToNextRow(row);
                }
                return;
            }
            // Quantity is rounded and then falls through to the checks below; none of them match
            // column 4, so nothing else changes.
            if (column == 4)
            {
                RoundQuantity(row, column);
            }
            if (column == 6)
            {
                ApplyLedgerChange(row);
            }
            // A positive price clears the missing-price marker that ApplyAutoFills may have set.
            if (column == 5 && ParseNumber(GetCell(row, 5)) > 0.0)
            {
                MarkMissing(row, 5, false, Messages.s());
            }
            // A changed price is pushed to every line of the same item and marks them as
            // discounted.
            if (column == 5 && !IsUnchanged(row, column))
            {
                ApplyPrice(row);
            }
            if (column == 8 && !IsUnchanged(row, column))
            {
                ApplyMarkup(row);
            }
            // Runs after ApplyLedgerChange so the price uses the tax rate that the new ledger may
            // have set in cell 11.
            if (column == 6)
            {
                RecalculatePrice(row);
            }
        }
        finally
        {
            isEditing = false;
            UpdateSummary();
            RefreshAllocatedBills();
        }
    }

    /// <summary>
    /// Reports false for any cell other than the last edited one, so callers treat every other cell
    /// as changed.
    /// </summary>
    private bool IsUnchanged(int row, int column)
    {
        if (row != editRow || column != editColumn)
        {
            return false;
        }
        return string.Equals(GetCell(row, column).Trim(), (editPreviousValue ?? Messages.s()).Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Only edits to columns 0, 4, 10, 8, 6 and 13 whose trimmed text actually changed drop the
    /// cached allocations; other columns keep them.
    /// </summary>
    private void ResetAllocationsIfChanged(int row, int column)
    {
        if (row != editRow || column != editColumn)
        {
            return;
        }
        switch (column)
        {
            case 0:
            case 4:
            case 10:
                break;
            default:
                if (column != 8 && column != 6 && column != 13)
                {
                    return;
                }
                break;
        }
        if (!string.Equals(GetCell(row, column).Trim(), (editPreviousValue ?? Messages.s()).Trim(), StringComparison.Ordinal))
        {
            allocations = null;
        }
    }

    /// <summary>
    /// After an edit, pushes the current bill values into the allocated bills in three passes.
    /// First it copies c() by matching D(). Then it applies quantity and flag for index pairs whose
    /// D() matches. Finally it applies the quantity of the first positive discounted bill per D().
    /// It does nothing outside allocation mode or when there are no allocated bills.
    /// </summary>
    private void RefreshAllocatedBills()
    {
        if (!allocationMode || allocatedBills == null || allocatedBills.Count == 0)
        {
            return;
        }
        List<Bill> current = BuildBills();
        // Pairing by index covers only the shorter of the two lists.
        int count = Math.Min(current.Count, allocatedBills.Count);
        Dictionary<string, string> ledgerByItem = current.Where(b => !string.IsNullOrWhiteSpace(b.Name()) && !string.IsNullOrWhiteSpace(b.Code()))
            .GroupBy(b => b.Name().Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Code().Trim(), StringComparer.OrdinalIgnoreCase);
        foreach (Bill bill in allocatedBills)
        {
            if (bill?.Name() != null && ledgerByItem.TryGetValue(bill.Name().Trim(), out var ledger))
            {
                bill.SetClassification(ledger);
            }
        }
        int digits = DecimalSettings.GetDecimals(null);
        for (int i = 0; i < count; i++)
        {
            Bill bill = allocatedBills[i];
            // An index pair whose D() values differ, trimmed and ignoring case, is skipped rather
            // than searched for elsewhere.
            if (string.Equals(current[i].Name()?.Trim(), bill.Name()?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                ApplyQuantity(bill, current[i].UnitAmount);
                bill.SetDiscounted(current[i].IsDiscounted());
            }
        }
        // The first discounted bill with a positive E() for each D() overrides the quantity of
        // every allocated bill with that D() and marks it as discounted.
        Dictionary<string, double> discountedQuantities = current.Where(b => b.IsDiscounted() && b.UnitAmount > 0.0 && !string.IsNullOrWhiteSpace(b.Name()))
            .GroupBy(b => b.Name().Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().UnitAmount, StringComparer.OrdinalIgnoreCase);
        foreach (Bill bill in allocatedBills)
        {
            if (bill?.Name() != null && discountedQuantities.TryGetValue(bill.Name().Trim(), out var quantity))
            {
                ApplyQuantity(bill, quantity);
                bill.SetDiscounted(true);
            }
        }

        // Skips non-positive quantities and changes under 0.0001. Otherwise it sets the quantity,
        // sets b() to d() times quantity rounded to the configured decimals, and writes one
        // derived amount to both C and c. With G() 200 and g() 18, the ratio is 0.18 and that
        // amount is 200 × 0.18 / 2 = 18.
        void ApplyQuantity(Bill bill, double quantity)
        {
            if (quantity <= 0.0 || Math.Abs(quantity - bill.UnitAmount) < 0.0001)
            {
                return;
            }
            double ratio = (bill.Amount() > 0.0 && bill.CentralTax() > 0.0) ? (bill.CentralTax() / bill.Amount() * 2.0) : 0.0;
            bill.UnitAmount = quantity;
            bill.Share = DecimalSettings.RoundAmount(bill.EntryValue * quantity, digits);
            double half = (ratio > 0.0) ? DecimalSettings.RoundAmount(bill.Amount() * ratio / 2.0, digits) : 0.0;
            bill.SetCentralTax(half);
            bill.SetStateTax(half);
        }
    }

    /// <summary>
    /// Acts only when both item and ledger are filled and the ledger matches an entry of
    /// ledgerNames ignoring case. That canonical spelling is what K.A receives and what the tax
    /// lookup uses.
    /// </summary>
    private void ApplyLedgerChange(int row)
    {
        string item = GetCell(row, 0).Trim();
        string ledger = GetCell(row, 6).Trim();
        if (item.Length == 0 || ledger.Length == 0)
        {
            return;
        }
        string match = ledgerNames.FirstOrDefault(n => string.Equals(n, ledger, StringComparison.OrdinalIgnoreCase));
        if (match == null)
        {
            return;
        }
        ItemLedgers.Remember(item, match, null);
        SetInfo(row, 6, null);
        SetExtra(row, 6, Messages.BTj());
        List<FileRecord> list = FindRecords(item);
        // Prefers a record with blank i(), otherwise the first record. The flag falls back to the
        // first record that has one. Cell 11 changes only when the resolved rate is non-blank.
        FileRecord record = list.FirstOrDefault(r => string.IsNullOrWhiteSpace(r.IsBatchWiseOn)) ?? list.FirstOrDefault();
        if (record == null)
        {
            return;
        }
        bool? flag = record.DiscardMaintainInventory ?? list.Select(r => r.DiscardMaintainInventory).FirstOrDefault(v => v.HasValue);
        string value = ResolveTaxRate(record.CategoryName ?? Messages.s(), flag, match, record.Alias);
        if (!string.IsNullOrWhiteSpace(value))
        {
            SetCell(row, 11, value);
        }
    }

    /// <summary>
    /// When engine.a() is true, the result is always Messages.aHM(). When engine.a(tax, flag,
    /// ledger, bank) is false, the input tax is returned unchanged. Otherwise the engine's value is
    /// formatted through ValueFormatter.ffx.
    /// </summary>
    private static string ResolveTaxRate(string tax, bool? flag, string ledger, string bank)
    {
        ValueFormatter engine = ValueFormatter.ffx(SqliteStore.GetValue(Messages.J()) ?? Messages.s());
        if (engine.a())
        {
            return Messages.aHM();
        }
        if (!engine.a(tax, flag, ledger, bank))
        {
            return tax;
        }
        return ValueFormatter.ffx(engine.ffx(tax, flag, ledger, bank));
    }

    /// <summary>
    /// Clears everything on the row except cells 0, 8 and 10, together with flags, note and
    /// markers, then fills stock, ledger, unit, tax, markup, batch and price from the item's
    /// records. Cell 8 is blanked only when the line was discounted; otherwise it is recomputed
    /// below unless the price is locked.
    /// </summary>
    private void FillItemRow(int row)
    {
        string item = GetCell(row, 0);
        if (IsDiscounted(row))
        {
            SetCell(row, 8, Messages.s());
        }
        foreach (int column in new int[11] { 1, 2, 3, 4, 5, 6, 7, 9, 11, 12, 13 })
        {
            SetCell(row, column, Messages.s());
        }
        SetDiscounted(row, false);
        SetNoteStatus(row, null, Messages.s());
        lines[row].Note = null;
        SetInfo(row, 2, null);
        SetExtra(row, 2, null);
        SetDetail(row, 12, null);
        SetDetail(row, 10, null);
        SetInfo(row, 6, null);
        SetExtra(row, 6, null);
        SetInfo(row, 5, null);
        if (string.IsNullOrWhiteSpace(item))
        {
            SetInfo(row, 0, null);
            return;
        }
        List<FileRecord> list = FindRecords(item);
        // No matching records: the status cell and item markers are set, the other cells stay
        // blank, and the status bar names the one-based row.
        if (list.Count == 0)
        {
            SetCell(row, 12, Messages.BTK());
            SetDetail(row, 12, Messages.BEk());
            SetInfo(row, 0, Messages.BEk());
            statusLevel = Messages.BdP();
            statusText = Messages.BKT() + (row + 1) + Messages.BTi() + item + Messages.BTJ();
            return;
        }
        SetInfo(row, 0, null);
        SetExtra(row, 0, null);
        // The record with blank i() is treated as the item's main entry. The rest are ordered by
        // J(), with a missing J() sorting first, then by i().
        FileRecord main = list.FirstOrDefault(r => string.IsNullOrWhiteSpace(r.IsBatchWiseOn));
        List<FileRecord> batches = list.Where(r => !string.IsNullOrWhiteSpace(r.IsBatchWiseOn))
            .OrderBy(r => r.BatchDate ?? DateTime.MinValue)
            .ThenBy(r => r.IsBatchWiseOn)
            .ToList();
        // Replaces the typed name with the main record's a() spelling when the two differ only as
        // a case-insensitive match or when the text matched through B().
        if (main != null && !string.Equals(item, main.Name, StringComparison.OrdinalIgnoreCase))
        {
            SetCell(row, 0, main.Name);
        }
        // Stock falls back from the main record's e(), to the sum over the other records, to the
        // largest e() of all. Main 0 with others at 4 and 6 gives 10.
        double stock = main?.ClosingQuantity ?? 0.0;
        if (stock <= 0.0)
        {
            stock = batches.Sum(r => r.ClosingQuantity);
        }
        if (stock <= 0.0 && list.Count > 0)
        {
            stock = list.Max(r => r.ClosingQuantity);
        }
        if (stock > 0.0)
        {
            SetCell(row, 1, FormatQuantity(item, stock));
        }
        string tax = main?.CategoryName ?? batches.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.CategoryName))?.CategoryName ?? Messages.s();
        string category = new[] { main?.GstApplicable }.Concat(batches.Select(r => r.GstApplicable)).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? Messages.s();
        // Messages.wQ() is stripped before parsing, and the parsed rate is forced to 0 when
        // engine.a() holds. That zero routes the K.A lookup to the secondary company.
        double taxValue = ParseNumber((tax ?? Messages.s()).Replace(Messages.wQ(), Messages.s()));
        if (ValueFormatter.ffx(SqliteStore.GetValue(Messages.J()) ?? Messages.s()).a())
        {
            taxValue = 0.0;
        }
        // A positive tax rate selects the primary company for the ledger lookup; zero selects the
        // secondary company.
        var ledgerMatch = ItemLedgers.Find(taxValue > 0.0 ? primaryCompany : secondaryCompany, main?.Name ?? item, category, null);
        string ledger = ledgerMatch.Ledger();
        if (ledger.Length > 0)
        {
            SetCell(row, 6, ledger);
            SetExtra(row, 6, ledgerMatch.ViaCategory() ? Messages.BTk() + ledgerMatch.Category() + Messages.Bz() : Messages.s());
            SetInfo(row, 6, null);
        }
        else
        {
            SetExtra(row, 6, Messages.BTL());
            SetInfo(row, 6, Messages.BdP());
        }
        string unit = main?.HsnCode ?? batches.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.HsnCode))?.HsnCode ?? Messages.s();
        if (!string.IsNullOrWhiteSpace(unit))
        {
            SetCell(row, 7, unit);
        }
        bool? flag = main?.DiscardMaintainInventory ?? batches.Select(r => r.DiscardMaintainInventory).FirstOrDefault(v => v.HasValue);
        string bank = main?.Alias ?? batches.FirstOrDefault()?.Alias;
        // The tax is resolved again with the ledger chosen above, and that result drives the
        // default markup.
        tax = ResolveTaxRate(tax, flag, ledger, bank);
        taxValue = ParseNumber((tax ?? Messages.s()).Replace(Messages.wQ(), Messages.s()));
        if (!string.IsNullOrWhiteSpace(tax))
        {
            SetCell(row, 11, tax);
        }
        // A locked markup on another line of the same item wins over the default from the tax
        // rate. The line is locked only when such a markup was found.
        if (!IsPriceLocked(row))
        {
            double? locked = FindLockedMarkup(main?.Name ?? item);
            SetCell(row, 8, FormatPercent(locked ?? DefaultMarkup(taxValue / 100.0)));
            SetPriceLocked(row, locked.HasValue);
        }
        // A single record with a non-blank i() is selected automatically and applied, which also
        // recalculates the price. Otherwise the price is computed without a batch.
        if (batches.Count == 1)
        {
            SetCell(row, 2, batches[0].IsBatchWiseOn);
            ApplyBatch(row);
        }
        else
        {
            RecalculatePrice(row);
        }
        // A discounted price on another line of the same item overrides the computed price, and
        // the markup is then derived from it.
        double? price = FindDiscountedPrice(main?.Name ?? item);
        if (price.HasValue)
        {
            SetCell(row, 5, price.Value.ToString(Messages.bD()));
            SetDiscounted(row, true);
            UpdateMarkupFromPrice(row);
        }
    }

    /// <summary>
    /// Clears batch stock and date first. An unknown batch code flags the status cell with
    /// Messages.BTl(). A known code clears only that specific status, fills stock and date, and
    /// sets the tax only when cell 11 is blank. Every path ends by recalculating the price.
    /// </summary>
    private void ApplyBatch(int row)
    {
        string item = GetCell(row, 0);
        string code = GetCell(row, 2);
        SetCell(row, 3, Messages.s());
        SetCell(row, 9, Messages.s());
        if (string.IsNullOrWhiteSpace(code))
        {
            SetInfo(row, 2, null);
            RecalculatePrice(row);
            return;
        }
        FileRecord record = FindRecords(item).FirstOrDefault(r => string.Equals(r.IsBatchWiseOn, code, StringComparison.OrdinalIgnoreCase));
        if (record == null)
        {
            SetCell(row, 12, Messages.BTl());
            SetDetail(row, 12, Messages.BEk());
            SetInfo(row, 2, Messages.BEk());
            RecalculatePrice(row);
            return;
        }
        SetInfo(row, 2, null);
        if (string.Equals(GetCell(row, 12), Messages.BTl(), StringComparison.Ordinal))
        {
            SetCell(row, 12, Messages.s());
            SetDetail(row, 12, null);
        }
        if (record.ClosingQuantity > 0.0)
        {
            SetCell(row, 3, DateFormatter.FormatNumber(record.ClosingQuantity, record.ReorderLevel));
        }
        if (record.BatchDate.HasValue)
        {
            SetCell(row, 9, record.BatchDate.Value.ToString(Messages.BB()));
        }
        if (string.IsNullOrWhiteSpace(GetCell(row, 11)) && !string.IsNullOrWhiteSpace(record.CategoryName))
        {
            SetCell(row, 11, ResolveTaxRate(record.CategoryName, record.DiscardMaintainInventory, GetCell(row, 6).Trim(), record.Alias));
        }
        RecalculatePrice(row);
    }

    /// <summary>
    /// Groups the item's records that have a non-blank i(), a positive e() and a non-blank I() by
    /// trimmed I(), ignoring case, and sums e() through DateFormatter.DropNoise. Two records under "X" with
    /// 2 and 3 give ("X", 5). The result is sorted by name.
    /// </summary>
    private List<(string, double)> GetBatchTotals(string item)
    {
        return FindRecords(item)
            .Where(r => !HasNoCode(r) && r.ClosingQuantity > 0.0 && !string.IsNullOrWhiteSpace(r.InventoryValuesAffected))
            .GroupBy(r => r.InventoryValuesAffected.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.First().InventoryValuesAffected.Trim(), DateFormatter.DropNoise(g.Sum(r => r.ClosingQuantity))))
            .OrderBy(g => g.Item1, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Leaves an existing LineNote alone when the note cell is the one just edited and its trimmed
    /// text did not change. Otherwise it drops the LineNote and matches the text against the
    /// GetBatchTotals names; an unknown name shows the available names with their quantities.
    /// </summary>
    private void ApplyNote(int row)
    {
        string item = ResolveItemName(GetCell(row, 0));
        string note = GetCell(row, 13).Trim();
        if (lines[row].Note != null && row == editRow && editColumn == 13 && string.Equals(note, (editPreviousValue ?? Messages.s()).Trim(), StringComparison.Ordinal))
        {
            return;
        }
        lines[row].Note = null;
        if (note.Length == 0)
        {
            SetNoteStatus(row, null, Messages.s());
            return;
        }
        List<(string, double)> totals = GetBatchTotals(item);
        (string, double) match = totals.FirstOrDefault(g => string.Equals(g.Item1, note, StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault on a tuple list returns a tuple whose Item1 is null when nothing matched.
        if (match.Item1 == null)
        {
            string text = (totals.Count == 0)
                ? (Messages.BTN() + item + Messages.BTn())
                : (Messages.aua() + item + Messages.BTM() + note + Messages.BTm() + string.Join(Messages.fp(), totals.Select(g => g.Item1 + Messages.Gg() + FormatQuantity(item, g.Item2) + Messages.Go())));
            SetNoteStatus(row, text, Messages.s());
            return;
        }
        // Rewrites the cell with the matched name's own spelling, so "x" typed for group "X"
        // becomes "X".
        SetCell(row, 13, match.Item1);
        string text2 = FormatQuantity(item, match.Item2) + Messages.t() + GetCell(row, 7) + Messages.qj() + match.Item1;
        SetNoteStatus(row, null, text2.Replace(Messages.k(), Messages.t()));
    }

    /// <summary>
    /// The info marker is set only when there is a message. The extra text shows the message, or
    /// else the fallback hint.
    /// </summary>
    private void SetNoteStatus(int row, string message, string fallback = "")
    {
        SetInfo(row, 13, (message != null) ? Messages.BEk() : null);
        SetDetail(row, 13, null);
        SetExtra(row, 13, message ?? fallback);
    }

    private static double DefaultMarkup(double rate)
    {
        return RateSettings.ReadRate(rate);
    }

    private bool IsPriceLocked(int row)
    {
        return row >= 0 && row < lines.Count && lines[row].IsPriceLocked;
    }

    private void SetPriceLocked(int row, bool locked)
    {
        lines[row].IsPriceLocked = locked;
        UpdateMarkupStyle(row);
    }

    /// <summary>
    /// Discounted lines and lines that are neither locked nor empty get the same detail marker with
    /// different hints. Locked lines and lines without an item get no markers.
    /// </summary>
    private void UpdateMarkupStyle(int row)
    {
        bool emptyItem = string.IsNullOrWhiteSpace(GetCell(row, 0));
        if (IsDiscounted(row))
        {
            SetDetail(row, 8, Messages.BTO());
            SetExtra(row, 8, Messages.BTo());
        }
        else if (IsPriceLocked(row) | emptyItem)
        {
            SetDetail(row, 8, null);
            SetExtra(row, 8, null);
        }
        else
        {
            SetDetail(row, 8, Messages.BTO());
            SetExtra(row, 8, Messages.BTP());
        }
    }

    /// <summary>
    /// Recomputes prices only for lines that have an item and are neither price-locked nor
    /// discounted, then re-syncs the allocated bills and requests a refresh.
    /// </summary>
    public void RecalculateAll()
    {
        bool wasEditing = isEditing;
        isEditing = true;
        try
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(GetCell(i, 0)) && !IsPriceLocked(i) && !IsDiscounted(i))
                {
                    RecalculatePrice(i);
                }
            }
        }
        finally
        {
            isEditing = wasEditing;
        }
        RefreshAllocatedBills();
        base.Refresh();
    }

    /// <summary>
    /// Strips Messages.wQ(), turns a comma into a dot only when the text has no dot, and parses
    /// with invariant culture. "12,5" gives 12.5, while "1,234.5" fails and gives null. Values at
    /// or below -100 also give null.
    /// </summary>
    private static double? ParsePercent(string text)
    {
        text = (text ?? Messages.s()).Replace(Messages.wQ(), Messages.s()).Trim();
        if (text.Length == 0)
        {
            return null;
        }
        if (text.Contains(',') && !text.Contains('.'))
        {
            text = text.Replace(',', '.');
        }
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) || !(result > -100.0))
        {
            return null;
        }
        return result;
    }

    private static string FormatPercent(double value)
    {
        return value.ToString(Messages.ub(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the markup of the first price-locked line of the same item whose cell 8 parses.
    /// Lines whose markup is unreadable are passed over.
    /// </summary>
    private double? FindLockedMarkup(string item)
    {
        for (int i = 0; i < lines.Count; i++)
        {
            if (string.Equals(ResolveItemName(GetCell(i, 0)), item, StringComparison.OrdinalIgnoreCase) && IsPriceLocked(i))
            {
                double? markup = ParsePercent(GetCell(i, 8));
                if (markup.HasValue)
                {
                    return markup;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Applies the typed markup to this row and to every line of the same item, clears their
    /// discounts, and locks them only when the text parsed. A blank or unreadable entry puts the
    /// default for this row's tax rate on all of them, unlocked.
    /// </summary>
    private void ApplyMarkup(int row)
    {
        string item = ResolveItemName(GetCell(row, 0));
        double rate = ParseNumber(GetCell(row, 11)) / 100.0;
        double? markup = ParsePercent(GetCell(row, 8));
        string text = FormatPercent(markup ?? DefaultMarkup(rate));
        for (int i = 0; i < lines.Count; i++)
        {
            if (i == row || string.Equals(ResolveItemName(GetCell(i, 0)), item, StringComparison.OrdinalIgnoreCase))
            {
                SetDiscounted(i, false);
                SetCell(i, 8, text);
                SetPriceLocked(i, markup.HasValue);
                RecalculatePrice(i);
            }
        }
    }

    private bool IsDiscounted(int row)
    {
        return row >= 0 && row < lines.Count && lines[row].IsDiscounted;
    }

    /// <summary>
    /// Turning off a flag that is already off changes nothing. Turning it on also clears the price
    /// lock, because a fixed price replaces the markup.
    /// </summary>
    private void SetDiscounted(int row, bool discounted)
    {
        VoucherLine line = lines[row];
        if (!discounted && !line.IsDiscounted)
        {
            return;
        }
        line.IsDiscounted = discounted;
        SetDetail(row, 5, discounted ? Messages.BOc() : null);
        SetExtra(row, 5, discounted ? Messages.BTp() : null);
        if (discounted)
        {
            line.IsPriceLocked = false;
        }
        UpdateMarkupStyle(row);
    }

    /// <summary>
    /// Returns the first positive price among discounted lines of the same item, or null.
    /// </summary>
    private double? FindDiscountedPrice(string item)
    {
        for (int i = 0; i < lines.Count; i++)
        {
            if (IsDiscounted(i) && string.Equals(ResolveItemName(GetCell(i, 0)), item, StringComparison.OrdinalIgnoreCase))
            {
                double price = ParseNumber(GetCell(i, 5));
                if (price > 0.0)
                {
                    return price;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// A positive price is copied to every line of the same item, marking them discounted and
    /// deriving their markup. A zero or blank price unlocks and discounts none of them and
    /// recomputes each one.
    /// </summary>
    private void ApplyPrice(int row)
    {
        string item = ResolveItemName(GetCell(row, 0));
        if (string.IsNullOrWhiteSpace(item))
        {
            return;
        }
        double price = ParseNumber(GetCell(row, 5));
        for (int i = 0; i < lines.Count; i++)
        {
            if (i != row && !string.Equals(ResolveItemName(GetCell(i, 0)), item, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (price > 0.0)
            {
                SetCell(i, 5, price.ToString(Messages.bD()));
                SetDiscounted(i, true);
                UpdateMarkupFromPrice(i);
            }
            else
            {
                SetDiscounted(i, false);
                SetPriceLocked(i, false);
                RecalculatePrice(i);
            }
        }
    }

    /// <summary>
    /// With a cost of 80 and a price of 100 the markup becomes 25. When either value is not
    /// positive the markup cell is blanked.
    /// </summary>
    private void UpdateMarkupFromPrice(int row)
    {
        double cost = GetBaseCost(row);
        double price = ParseNumber(GetCell(row, 5));
        SetCell(row, 8, (cost > 0.0 && price > 0.0) ? FormatPercent(Math.Round((price / cost - 1.0) * 100.0, 2)) : Messages.s());
    }

    /// <summary>
    /// Uses GetRate for the batch code first. When that is not positive, it takes F() from the
    /// record matching the batch, or from the item's first record when no batch is set.
    /// </summary>
    private double GetBaseCost(int row)
    {
        string item = GetCell(row, 0);
        string code = GetCell(row, 2);
        double cost = GetRate(code);
        if (cost <= 0.0)
        {
            FileRecord record = FindRecords(item).FirstOrDefault(r => string.IsNullOrWhiteSpace(code) || string.Equals(r.IsBatchWiseOn, code, StringComparison.OrdinalIgnoreCase));
            if (record != null && record.ClosingRate > 0.0)
            {
                cost = record.ClosingRate;
            }
        }
        return cost;
    }

    /// <summary>
    /// Discounted lines only re-derive their markup from the fixed price. Other lines take the
    /// locked markup or the default for the tax rate, apply it to the base cost, and round. Cost
    /// 100 with markup 20 gives a gross of 120; at a rate of 0.18 that is 141.6 before RoundToTick,
    /// and the result is then divided by 1.18 and rounded to two places.
    /// </summary>
    private void RecalculatePrice(int row)
    {
        if (string.IsNullOrWhiteSpace(GetCell(row, 0)))
        {
            return;
        }
        if (IsDiscounted(row))
        {
            UpdateMarkupFromPrice(row);
            return;
        }
        double rate = ParseNumber(GetCell(row, 11)) / 100.0;
        double? locked = IsPriceLocked(row) ? ParsePercent(GetCell(row, 8)) : null;
        double markup = locked ?? DefaultMarkup(rate);
        // An unlocked line has its markup cell rewritten to the default, which also refreshes the
        // markup styling.
        if (!locked.HasValue)
        {
            SetCell(row, 8, FormatPercent(markup));
            SetPriceLocked(row, false);
        }
        double cost = GetBaseCost(row);
        // Without a positive base cost the price cell keeps its previous text.
        if (cost <= 0.0)
        {
            return;
        }
        double gross = cost * (1.0 + markup / 100.0);
        double price = (rate == 0.0) ? OrderAllocator.RoundToTick(gross) : Math.Round(OrderAllocator.RoundToTick(gross * (1.0 + rate)) / (1.0 + rate), 2);
        SetCell(row, 5, price.ToString(Messages.bD()));
    }

    /// <summary>
    /// Takes fresh triples from the grid, or the cached ones when the grid yields none, and
    /// replaces every line with batch-allocated rows. It then sets the status summary, rebuilds
    /// allocatedBills and enters allocation mode. With nothing at all to allocate it only sets a
    /// status.
    /// </summary>
    private void BuildAllocations()
    {
        List<(string, string, double)> list = CollectAllocations();
        if (list.Count > 0)
        {
            allocations = list;
        }
        else if (allocations != null && allocations.Count > 0)
        {
            list = allocations;
        }
        else
        {
            statusLevel = Messages.BdP();
            statusText = Messages.BTQ();
            return;
        }
        int estimated = 0;
        double allocatedTotal = 0.0;
        // The ledger, locked markup and discounted price lookups read the current lines, so they
        // must run before lines is replaced below.
        Dictionary<string, string> ledgerByItem = BuildBills()
            .Where(b => !string.IsNullOrWhiteSpace(b.Name()) && !string.IsNullOrWhiteSpace(b.Code()))
            .GroupBy(b => b.Name().Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Code().Trim(), StringComparer.OrdinalIgnoreCase);
        Dictionary<string, double?> lockedMarkups = list.Select(a => a.Item1 ?? Messages.s())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(k => k, k => FindLockedMarkup(k), StringComparer.OrdinalIgnoreCase);
        Dictionary<string, double?> discountedPrices = list.Select(a => a.Item1 ?? Messages.s())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(k => k, k => FindDiscountedPrice(k), StringComparer.OrdinalIgnoreCase);
        // Compares records by reference and is shared across all items, so stock taken from a
        // record by one allocation is not offered again to the next.
        Dictionary<FileRecord, double> used = new Dictionary<FileRecord, double>();
        lines = new List<VoucherLine>();
        foreach (var allocation in list)
        {
            ledgerByItem.TryGetValue((allocation.Item1 ?? Messages.s()).Trim(), out var ledger);
            lockedMarkups.TryGetValue(allocation.Item1 ?? Messages.s(), out var markup);
            discountedPrices.TryGetValue(allocation.Item1 ?? Messages.s(), out var price);
            List<ReportRow> allocated = AllocateItem(allocation.Item1, allocation.Item3, out var shortfall, ledger, allocation.Item2, used, markup, price);
            foreach (ReportRow row in allocated)
            {
                VoucherLine line = new VoucherLine { Note = new LineNote { Text = row.Owner ?? Messages.s() } };
                line.Cells[0] = row.Account ?? Messages.s();
                line.Cells[1] = row.Total ?? Messages.s();
                line.Cells[2] = row.Code ?? Messages.s();
                line.Cells[3] = row.Description ?? Messages.s();
                line.Cells[4] = row.Paid ?? Messages.s();
                line.Cells[5] = row.Amount ?? Messages.s();
                line.Cells[6] = row.Category ?? Messages.s();
                line.Cells[7] = row.Bank ?? Messages.s();
                line.Cells[8] = row.DiscountRate ?? Messages.s();
                line.Cells[9] = row.Date ?? Messages.s();
                line.Cells[10] = row.Remaining ?? Messages.s();
                line.Cells[11] = row.Rate ?? Messages.s();
                line.Cells[12] = row.Status ?? Messages.s();
                // The note cell takes the record's I() when present, otherwise the owner.
                line.Cells[13] = !string.IsNullOrWhiteSpace(row.Reference) ? row.Reference : (row.Owner ?? Messages.s());
                lines.Add(line);
                int index = lines.Count - 1;
                // Discounted allocations keep the fixed price. Others are locked exactly when a
                // locked markup existed for the item.
                if (price.HasValue)
                {
                    SetDiscounted(index, true);
                }
                else
                {
                    SetPriceLocked(index, markup.HasValue);
                }
                if (!string.IsNullOrWhiteSpace(row.Reference))
                {
                    SetExtra(index, 2, Messages.BTq() + row.Reference);
                }
                if (string.IsNullOrWhiteSpace(row.Owner) && !string.IsNullOrWhiteSpace(row.Reference))
                {
                    SetDetail(index, 13, Messages.BTO());
                    SetExtra(index, 13, Messages.BTR());
                }
                SetDetail(index, 12, row.Flag);
                SetDetail(index, 10, row.Kind);
                // A row that took stock but has no ledger gets the missing-ledger marker.
                if (string.IsNullOrWhiteSpace(row.Category) && row.AppliedAmount > 0.0)
                {
                    SetInfo(index, 6, Messages.BdP());
                    SetExtra(index, 6, Messages.BTr());
                }
                allocatedTotal += row.AppliedAmount;
            }
            // Counts allocations that could not be fully covered, not individual rows.
            if (shortfall > 0.0)
            {
                estimated++;
            }
        }
        double grandTotal = 0.0;
        for (int i = 0; i < lines.Count; i++)
        {
            // The grand total uses each row's taken quantity in cell 4. Two rows of 2 at 10 with
            // tax 18 add 20 + 3.6 each, 47.2 in all.
            double net = ParseNumber(GetCell(i, 4)) * ParseNumber(GetCell(i, 5));
            grandTotal += net + Math.Round(net * ParseNumber(GetCell(i, 11)) / 100.0, 2);
        }
        int itemCount = lines.Select(l => CellOf(l, 0)).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        string summary = itemCount + Messages.BTS() + DateFormatter.FormatNumber(allocatedTotal, null);
        string totalPart = (grandTotal > 0.0) ? (Messages.BTs() + grandTotal.ToString(Messages.m())) : Messages.s();
        string estimatePart = (estimated <= 0) ? Messages.BTT() : (Messages.BTt() + estimated);
        statusText = summary + totalPart + estimatePart;
        statusLevel = (estimated > 0) ? Messages.BdP() : Messages.ar();
        // The bills are built from the new allocated rows, and allocation mode is set after that.
        allocatedBills = OrderAllocator.Allocate(BuildBills(), records);
        allocationMode = true;
    }

    public void ApplyAllocationsNow()
    {
        RefreshAllocatedBills();
    }

    /// <summary>
    /// An async void entry point, so every exception from ExportAsync is caught here, logged and
    /// shown. The active state and refresh in finally run whether the export finished, stopped
    /// early or failed.
    /// </summary>
    private async void RunExport()
    {
        string company = SqliteStore.GetValue(Messages.J());
        if (string.IsNullOrWhiteSpace(company))
        {
            Post(Messages.Brv(), Messages.apn(), false);
            return;
        }
        SetActive(true);
        try
        {
            try
            {
                await ExportAsync(company);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.BZW(), ex);
                Notify(Messages.BZQ(), ex.Message, Messages.BEk());
            }
        }
        finally
        {
            SetActive(false);
            base.Refresh();
        }
    }

    /// <summary>
    /// Export order: connect, re-sync the bills, require allocated bills, collect every validation
    /// problem and stop if there are any, then the year prompt and confirmation, a profile reload,
    /// valuation, optional usage data, the allocation job, and finally write-back and summary.
    /// </summary>
    private async Task ExportAsync(string company)
    {
        if (!await ConnectAsync(company))
        {
            return;
        }
        ApplyAllocationsNow();
        if (!allocationMode || allocatedBills == null || allocatedBills.Count == 0)
        {
            Notify(Messages.BKr(), Messages.BZl(), Messages.BdP());
            return;
        }
        ProfileDetails profile = ItemLookup.LoadProfile(company);
        StringBuilder problems = new StringBuilder();
        // Marks lines lacking price or ledger before the checks, so the grid highlights what the
        // problem list reports.
        ApplyAutoFills();
        List<Bill> bills = BuildBills();
        if (bills.Count == 0)
        {
            problems.AppendLine(Messages.BKs());
        }
        else
        {
            StringBuilder lineProblems = new StringBuilder();
            for (int i = 0; i < bills.Count; i++)
            {
                Bill bill = bills[i];
                // Labels are one-based row numbers with the bill's D() in the Messages.Gg()/Go()
                // wrapper, or Messages.ef() when D() is null.
                string label = Messages.BKT() + (i + 1) + Messages.Gg() + (bill.Name() ?? Messages.ef()) + Messages.Go();
                if (string.IsNullOrWhiteSpace(bill.Name()))
                {
                    lineProblems.AppendLine(Messages.BKt() + (i + 1) + Messages.BKU());
                }
                if (bill.EntryValue <= 0.0)
                {
                    lineProblems.AppendLine(Messages.BKu() + label + Messages.BKV());
                }
                if (bill.UnitAmount <= 0.0)
                {
                    lineProblems.AppendLine(Messages.BKu() + label + Messages.BKv());
                }
                if (string.IsNullOrWhiteSpace(bill.Code()))
                {
                    lineProblems.AppendLine(Messages.BKu() + label + Messages.BKW());
                }
            }
            if (lineProblems.Length > 0)
            {
                problems.AppendLine(Messages.BZM() + lineProblems.ToString().TrimEnd());
            }
        }
        if (profile.Parties().Count == 0)
        {
            problems.AppendLine(Messages.BKX());
        }
        if (!SettingsResolver.HasChanged(profile.FirstAccountSetting(), profile.FirstAccount(), Messages.ati(), profile.CompanyName()))
        {
            problems.AppendLine(Messages.BZm());
        }
        if (!SettingsResolver.HasChanged(profile.SecondAccountSetting(), profile.SecondAccount(), Messages.atJ(), profile.CompanyName()))
        {
            problems.AppendLine(Messages.BZN());
        }
        // The tax-specific checks below apply only when BillAllocator.HasEligibleItem finds a
        // qualifying bill.
        bool hasTaxedItems = BillAllocator.HasEligibleItem(bills, profile.Parties(), profile.CompanyName());
        RateCalculator.GstRateTable rates = RateCalculator.CreateRateTable(profile.CompanyName(), profile.FirstLedger(), profile.SecondLedger());
        if (hasTaxedItems && string.IsNullOrWhiteSpace(profile.FirstLedger()) && !rates.ContainsLedger(Messages.ix()))
        {
            problems.AppendLine(Messages.BKy());
        }
        if (hasTaxedItems && string.IsNullOrWhiteSpace(profile.SecondLedger()) && !rates.ContainsLedger(Messages.lv()))
        {
            problems.AppendLine(Messages.BKZ());
        }
        if (hasTaxedItems)
        {
            string report = BillAllocator.BuildWarningReport(bills, profile.Parties(), profile.CompanyName());
            if (report.Length > 0)
            {
                problems.AppendLine(Messages.arL() + report.Replace(Messages.atw(), Messages.If()));
            }
        }
        if (string.IsNullOrWhiteSpace(profile.ThirdLedger()) && GstCandidateStore.IsCandidateSetValid(profile.CompanyName()))
        {
            problems.AppendLine(Messages.BKz());
        }
        if (hasTaxedItems && GstLedgers.FindCessLedgerName(profile.CompanyName()).Length == 0)
        {
            List<string> invalid = BillAllocator.FindInvalidItems(bills, profile.Parties(), profile.CompanyName());
            if (invalid.Count > 0)
            {
                problems.AppendLine(Messages.arL() + BillAllocator.DescribeList(invalid, profile.CompanyName()).Replace(Messages.atw(), Messages.If()));
            }
        }
        if (string.IsNullOrWhiteSpace(profile.FirstAccount()))
        {
            problems.AppendLine(Messages.BZn());
        }
        if (string.IsNullOrWhiteSpace(profile.SecondAccount()))
        {
            problems.AppendLine(Messages.BZO());
        }
        // Unset D() or d() values are reported together; otherwise D() must not come after d().
        // The E()/e() pair is checked only when both are set.
        if (profile.StartDate() == default(DateTime) || profile.EndDate() == default(DateTime))
        {
            problems.AppendLine(Messages.BZo());
        }
        else if (profile.StartDate() > profile.EndDate())
        {
            problems.AppendLine(Messages.Bkb() + profile.StartDate().ToString(Messages.BB()) + Messages.BkC() + profile.EndDate().ToString(Messages.BB()) + Messages.oh());
        }
        if (profile.CompareStartDate() != default(DateTime) && profile.CompareEndDate() != default(DateTime) && profile.CompareStartDate() > profile.CompareEndDate())
        {
            problems.AppendLine(Messages.Bkc() + profile.CompareStartDate().ToString(Messages.BB()) + Messages.BkC() + profile.CompareEndDate().ToString(Messages.BB()) + Messages.oh());
        }
        // The checking period starts at the earlier of E(), when set, and D(), and ends at the
        // later of e() and d().
        DateTime periodStart = (profile.CompareStartDate() != default(DateTime) && profile.CompareStartDate() < profile.StartDate()) ? profile.CompareStartDate() : profile.StartDate();
        DateTime periodEnd = (profile.CompareEndDate() > profile.EndDate()) ? profile.CompareEndDate() : profile.EndDate();
        foreach (string issue in BillAllocator.CollectIssues(bills, profile.Parties(), profile.CompanyName(), periodStart, periodEnd))
        {
            problems.AppendLine(Messages.arL() + issue);
        }
        base.Refresh();
        // Any collected problem stops the export before anything is confirmed or written.
        if (problems.Length > 0)
        {
            Notify(Messages.BZP(), Messages.Bkd() + problems.ToString().TrimEnd(), Messages.BEk());
            return;
        }
        string yearWarning = BillAllocator.FormatFiscalYear(periodStart);
        // A non-null fiscal-year warning needs an explicit Messages.ar() answer to continue.
        if (yearWarning != null && await PromptAsync(Messages.BkE(), yearWarning, Messages.Bke(), null, Messages.BFs(), true) != Messages.ar())
        {
            return;
        }
        if (!await ConfirmAsync(company))
        {
            return;
        }
        // The profile is read again after confirmation, so the job uses settings as they are at
        // this point.
        profile = ItemLookup.LoadProfile(company);
        (PortfolioReportBuilder.ValuationReport valuation, bool resolved) = await ResolveAsync(profile, allocatedBills);
        if (!resolved)
        {
            return;
        }
        Dictionary<string, List<UsageReport.UsageEntry>> usage = null;
        if (VoucherSettings.GetExcludedNames(profile.CompanyName()).Count > 0)
        {
            // Usage data is built only when excluded names exist. Cancelling stops quietly; a
            // failure or a result of an unexpected type stops with an error.
            var usageResult = await StartJobAsync(Messages.BZp(), 0, (progress, token) => UsageReport.BuildUsageReport(profile.CompanyName(), periodStart, periodEnd, token));
            if (usageResult.IsCancelled)
            {
                return;
            }
            if (usageResult.HasFailed || !(usageResult.Value is Dictionary<string, List<UsageReport.UsageEntry>> loaded))
            {
                Notify(Messages.BZQ(), Messages.BZq() + usageResult.ErrorMessage, Messages.BEk());
                return;
            }
            usage = loaded;
        }
        List<string> warnings = new List<string>();
        // Captures the bill list before starting the job, so the job works on the list as
        // allocated at this point.
        List<Bill> sourceBills = allocatedBills;
        var result = await StartJobAsync(Messages.BZR(), 0, (progress, token) => BillAllocator.Allocate(profile.CompanyName(), profile.FirstLedger(), profile.SecondLedger(), profile.ThirdLedger(), profile.FirstAccount(), profile.SecondAccount(), profile.StartDate(), profile.EndDate(), sourceBills, profile.Parties(), profile.Items(), LedgerStore.ReconcileBills(profile.ItemOverrides(), profile.Items()), profile.FirstRate(), profile.SecondRate(), profile.ModeSetting(), profile.FirstAccountSetting(), profile.SecondAccountSetting(), profile.CompareStartDate(), profile.CompareEndDate(), valuation, warnings, usage));
        if (result.IsCancelled)
        {
            return;
        }
        if (result.HasFailed || !(result.Value is List<Bill> exported))
        {
            Notify(Messages.BZQ(), result.ErrorMessage ?? Messages.s(), Messages.BEk());
            return;
        }
        UpdateVoucherSettlement(exported, profile.EndDate(), profile.CompareEndDate());
        LedgerStore.SaveLedgersForCompany(company, exported);
        (FindForm() as MainForm)?.RefreshOpenViews(false);
        // Vouchers are counted by BillAllocator.VoucherKey. The first bill of each group supplies
        // the total and the estimate marker, which is a case-insensitive Messages.BJn() match in
        // its C().
        List<IGrouping<string, Bill>> groups = exported.GroupBy(BillAllocator.VoucherKey, StringComparer.OrdinalIgnoreCase).ToList();
        int voucherCount = groups.Count;
        double total = groups.Sum(g => g.First().BillTotal);
        int estimatedCount = groups.Count(g => g.First().PartyName() != null && g.First().PartyName().IndexOf(Messages.BJn(), StringComparison.OrdinalIgnoreCase) >= 0);
        // The result counts as clean only with no warnings and a valuation; a missing valuation
        // adds its own note to the message.
        bool clean = warnings.Count == 0 && valuation != null;
        string message = Messages.BYv() + voucherCount + Messages.BZs() + (voucherCount - estimatedCount) + Messages.BZT() + estimatedCount + Messages.BZt() + Messages.BZU() + total.ToString(Messages.m()) + Messages.atw()
            + Messages.BZu()
            + ((warnings.Count > 0) ? (Messages.BZV() + string.Join(Messages.BKf(), warnings)) : Messages.s())
            + ((valuation == null) ? Messages.BZv() : Messages.s());
        Notify(clean ? Messages.BZS() : Messages.BZr(), message, clean ? Messages.ar() : Messages.BdP());
    }

    /// <summary>
    /// Sums d() per D() from the exported bills and writes the settled quantity into cell 10 of
    /// each line of that item. Lines dated after the cutoff, the untaxed cutoff when the tax cell
    /// is 0, are instead blanked and flagged. A quantity of 10 with 7 settled shows a remainder of
    /// 3 as an open status.
    /// </summary>
    public void UpdateVoucherSettlement(List<Bill> bills, DateTime taxedCutoff, DateTime untaxedCutoff)
    {
        if (bills == null)
        {
            return;
        }
        // Groups case-insensitively, so bills naming an item in different cases settle the same
        // lines.
        Dictionary<string, double> settled = bills.GroupBy(b => b.Name() ?? Messages.s(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(b => b.EntryValue), StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < lines.Count; i++)
        {
            string item = ResolveItemName(GetCell(i, 0));
            if (string.IsNullOrWhiteSpace(item))
            {
                continue;
            }
            if (DateTime.TryParseExact(GetCell(i, 9), Messages.BB(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var batchDate)
                && batchDate.Date > ((ParseNumber(GetCell(i, 11)) == 0.0) ? untaxedCutoff : taxedCutoff).Date)
            {
                SetCell(i, 10, Messages.s());
                SetCell(i, 12, Messages.BTU() + batchDate.ToString(Messages.BB()) + Messages.BTu());
                SetDetail(i, 12, Messages.BEk());
                continue;
            }
            double done = settled.TryGetValue(item, out var value) ? value : 0.0;
            double quantity = ParseNumber(GetCell(i, 4));
            SetCell(i, 10, (done > 0.0) ? FormatQuantity(item, done) : Messages.s());
            // The remainder goes through DateFormatter.DropNoise before the comparison, so leftovers that
            // round to zero count as fully settled.
            if (quantity > 0.0 && DateFormatter.DropNoise(quantity - done) > 0.0)
            {
                SetCell(i, 12, Messages.BTV() + FormatQuantity(item, quantity - done));
                SetDetail(i, 12, Messages.BEk());
            }
            else
            {
                SetCell(i, 12, (done > 0.0) ? Messages.BTv() : Messages.s());
                SetDetail(i, 12, Messages.ar());
            }
        }
        base.Refresh();
    }

    /// <summary>
    /// Adding a line leaves allocation mode and drops cached allocations, because the grid no
    /// longer matches them.
    /// </summary>
    private void AddLine()
    {
        allocations = null;
        allocationMode = false;
        lines.Add(new VoucherLine());
    }

    /// <summary>
    /// Takes comma-separated indices, ignoring invalid or out-of-range ones and collapsing
    /// duplicates. "0,2,2,9" on three lines removes rows 0 and 2. At least one line is kept
    /// afterwards.
    /// </summary>
    private void RemoveLines(string indices)
    {
        HashSet<int> removed = new HashSet<int>();
        string[] array = (indices ?? Messages.s()).Split(',', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < array.Length; i++)
        {
            if (int.TryParse(array[i], out var result) && result >= 0 && result < lines.Count)
            {
                removed.Add(result);
            }
        }
        if (removed.Count == 0)
        {
            return;
        }
        lines = lines.Where((line, index) => !removed.Contains(index)).ToList();
        allocations = null;
        EnsureRowExists();
        UpdateSummary();
        RefreshAllocatedBills();
    }

    /// <summary>
    /// Opens the split for the given row's item, or for the only item in the grid when the row is
    /// invalid. With no item, or no named groups for the item, it only sets a status.
    /// </summary>
    private void OpenPaymentReport(int row)
    {
        string code = (row >= 0 && row < lines.Count) ? ResolveItemName(GetCell(row, 0)) : Messages.s();
        if (string.IsNullOrWhiteSpace(code))
        {
            List<string> names = lines.Select(l => ResolveItemName(CellOf(l, 0)))
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (names.Count == 1)
            {
                code = names[0];
            }
        }
        if (string.IsNullOrWhiteSpace(code))
        {
            statusLevel = Messages.BdP();
            statusText = Messages.BTW();
            return;
        }
        List<(string, double)> totals = GetBatchTotals(code);
        if (totals.Count == 0)
        {
            statusLevel = Messages.BdP();
            statusText = Messages.BTw() + code + Messages.BTX();
            return;
        }
        List<(string, string, double)> matching = CollectAllocations().Where(a => string.Equals(a.Item1, code, StringComparison.OrdinalIgnoreCase)).ToList();
        // The code always came from a line's resolved name, so First finds a line.
        VoucherLine first = lines.First(l => string.Equals(ResolveItemName(CellOf(l, 0)), code, StringComparison.OrdinalIgnoreCase));
        // Total is the item's allocated quantity in the grid, and PaidByName pre-fills amounts per
        // owner from lines that have one. Sequence grows with every report.
        activeReport = new PrintReport
        {
            Sequence = ++reportSequence,
            Code = code,
            Name = CellOf(first, 7),
            Decimals = GetItemDecimals(code),
            Total = DateFormatter.DropNoise(matching.Sum(a => a.Item3)),
            Payments = totals,
            PaidByName = matching.Where(a => a.Item2.Length > 0)
                .GroupBy(a => a.Item2, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Sum(a => a.Item3), StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Formats with the report's decimals and appends its Name, trimmed when Name is empty.
    /// </summary>
    private string FormatReportQuantity(double quantity)
    {
        return (DateFormatter.FormatNumber(quantity, activeReport.Decimals) + Messages.t() + activeReport.Name).Trim();
    }

    /// <summary>
    /// Writes each group with its available quantity and any pre-filled amount. The amount is blank
    /// when nothing was assigned.
    /// </summary>
    private void WriteReport(Utf8JsonWriter writer)
    {
        writer.WriteStartObject(Messages.BTC());
        writer.WriteNumber(Messages.aIp(), activeReport.Sequence);
        writer.WriteString(Messages.vh(), activeReport.Code);
        writer.WriteString(Messages.vI(), activeReport.Name ?? Messages.s());
        if (activeReport.Decimals.HasValue)
        {
            writer.WriteNumber(Messages.BTx(), activeReport.Decimals.Value);
        }
        else
        {
            writer.WriteNull(Messages.BTx());
        }
        writer.WriteNumber(Messages.BTY(), activeReport.Total);
        writer.WriteString(Messages.BTy(), FormatReportQuantity(activeReport.Total));
        writer.WriteString(Messages.BMx(), activeReport.Message ?? Messages.s());
        writer.WriteStartArray(Messages.BFg());
        foreach ((string batch, double available) in activeReport.Payments)
        {
            double paid = activeReport.PaidByName.TryGetValue(batch, out var value) ? value : 0.0;
            writer.WriteStartObject();
            writer.WriteString(Messages.Bqv(), batch);
            writer.WriteNumber(Messages.BRL(), available);
            writer.WriteString(Messages.BTZ(), FormatReportQuantity(available));
            writer.WriteString(Messages.BTz(), (paid > 0.0) ? DateFormatter.FormatNumber(paid, activeReport.Decimals) : Messages.s());
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// The Messages.aEA() payload closes the report. Otherwise the payload must start with
    /// Messages.BMy() and a report must be open, and the JSON is read from the sixth character
    /// onward. Parse errors are logged and leave the report open.
    /// </summary>
    private void ApplyReportResult(string payload)
    {
        if (payload == Messages.aEA())
        {
            activeReport = null;
            return;
        }
        if (!payload.StartsWith(Messages.BMy(), StringComparison.Ordinal) || activeReport == null)
        {
            return;
        }
        Dictionary<string, double> paid = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using JsonDocument jsonDocument = JsonDocument.Parse(payload.Substring(5));
            foreach (JsonElement item in jsonDocument.RootElement.GetProperty(Messages.Bp()).EnumerateArray())
            {
                string batch = item.GetProperty(Messages.Bqv()).GetString() ?? Messages.s();
                JsonElement property = item.GetProperty(Messages.BTz());
                // An amount may arrive as a number or as text read through NumberConverter.ParseLoose, and
                // is rounded to the report's decimals.
                double amount = (property.ValueKind == JsonValueKind.Number) ? property.GetDouble() : NumberConverter.ParseLoose(property.GetString());
                paid[batch] = DateFormatter.Round(amount, activeReport.Decimals);
            }
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.BtA(), ex);
            return;
        }
        // The first group whose entered amount exceeds its available quantity, with a 1E-09
        // tolerance for rounding, sets a message and keeps the report open.
        foreach ((string batch, double available) in activeReport.Payments)
        {
            if (paid.TryGetValue(batch, out var value) && value > available + 1E-09)
            {
                activeReport.Message = Messages.Bta() + FormatReportQuantity(available) + Messages.qj() + batch + Messages.Bz();
                return;
            }
        }
        double totalPaid = DateFormatter.DropNoise(paid.Values.Sum());
        // The sum of amounts may not exceed the report total. An all-zero entry with no total is
        // rejected with its own message.
        if (activeReport.Total > 0.0 && totalPaid > activeReport.Total + 1E-09)
        {
            activeReport.Message = Messages.BtB() + FormatReportQuantity(DateFormatter.DropNoise(totalPaid - activeReport.Total)) + Messages.Btb() + FormatReportQuantity(activeReport.Total) + Messages.BtC();
            return;
        }
        if (activeReport.Total <= 0.0 && totalPaid <= 0.0)
        {
            activeReport.Message = Messages.Btc();
            return;
        }
        // Keeps the positive amounts in the order of Payments. With a total of 10 and entries A=4
        // and B=3, the remaining 3 is added as an entry with a blank group name.
        List<(string, double)> split = activeReport.Payments
            .Where(p => paid.TryGetValue(p.Item1, out var value) && value > 0.0)
            .Select(p => (p.Item1, paid[p.Item1]))
            .ToList();
        double rest = (activeReport.Total > 0.0) ? Math.Max(DateFormatter.DropNoise(activeReport.Total - split.Sum(p => p.Item2)), 0.0) : 0.0;
        if (rest > 0.0)
        {
            split.Add((Messages.s(), rest));
        }
        string itemCode = activeReport.Code;
        List<(string, double)> payments = activeReport.Payments;
        // Closes the report before rewriting the grid, so the next state push no longer shows it.
        activeReport = null;
        List<VoucherLine> removed = lines.Where(l => string.Equals(ResolveItemName(CellOf(l, 0)), itemCode, StringComparison.OrdinalIgnoreCase)).ToList();
        if (removed.Count == 0)
        {
            return;
        }
        // The first matching line supplies the shared stock, price, ledger, markup, tax, unit and
        // flags for the replacement lines.
        VoucherLine template = removed[0];
        string stock = CellOf(template, 1);
        string price = CellOf(template, 5);
        string ledger = CellOf(template, 6);
        string markup = CellOf(template, 8);
        string taxRate = CellOf(template, 11);
        string unit = CellOf(template, 7);
        bool discounted = template.IsDiscounted;
        bool locked = template.IsPriceLocked;
        bool wasAllocationMode = allocationMode;
        int index = lines.IndexOf(template);
        isEditing = true;
        try
        {
            lines = lines.Where(l => !removed.Contains(l)).ToList();
            // The insertion point is clamped because removing the item's lines may have shortened
            // the list.
            index = Math.Min(index, lines.Count);
            foreach ((string batch, double quantity) in split)
            {
                VoucherLine line = new VoucherLine();
                line.Cells[0] = itemCode;
                line.Cells[1] = stock;
                line.Cells[5] = price;
                line.Cells[6] = ledger;
                line.Cells[7] = unit;
                line.Cells[8] = markup;
                line.Cells[10] = FormatQuantity(itemCode, quantity);
                line.Cells[11] = taxRate;
                line.Cells[13] = batch;
                lines.Insert(index, line);
                if (discounted)
                {
                    SetDiscounted(index, true);
                }
                else
                {
                    SetPriceLocked(index, locked);
                }
                (string, double) source = payments.FirstOrDefault(p => string.Equals(p.Item1, batch, StringComparison.OrdinalIgnoreCase));
                // Named groups get a hint with their available quantity and unit; the unassigned
                // remainder gets Messages.BtD().
                string note = (batch.Length != 0)
                    ? (FormatQuantity(itemCode, source.Item2) + Messages.t() + unit + Messages.qj() + batch).Replace(Messages.k(), Messages.t())
                    : Messages.BtD();
                SetNoteStatus(index, null, note);
                index++;
            }
        }
        finally
        {
            isEditing = false;
        }
        allocations = null;
        // In allocation mode the grid is re-allocated from the new split lines; otherwise only the
        // summary and status are updated.
        if (wasAllocationMode)
        {
            BuildAllocations();
            return;
        }
        UpdateSummary();
        statusLevel = Messages.ar();
        statusText = statusText + Messages.Btd() + itemCode + Messages.By() + string.Join(Messages.fp(), split.Select(p => FormatQuantity(itemCode, p.Item2) + Messages.WA() + (p.Item1.Length > 0 ? p.Item1 : Messages.BZL())));
    }

    /// <summary>
    /// Leaves one empty line and allocation mode off, and requests focus on its first cell.
    /// </summary>
    private void ClearLines()
    {
        lines.Clear();
        allocations = null;
        allocationMode = false;
        EnsureRowExists();
        UpdateSummary();
        pendingFocus = (0, 0, true);
    }

    /// <summary>
    /// Compares the stored company with currentCompany. On a change it saves and caches the old
    /// company's non-empty lines and resets all line state. Complete then reloads records and
    /// selectors, and only after that are the new company's lines restored, from the cache (with
    /// prices recalculated) or from storage (with lines refreshed against the new records).
    /// </summary>
    public void SwitchVoucher()
    {
        string company = SqliteStore.GetValue(Messages.J()) ?? Messages.s();
        bool changed = !string.Equals(company, currentCompany, StringComparison.Ordinal);
        activeReport = null;
        if (changed)
        {
            SaveLines();
            List<VoucherLine> list = lines.Where(l => !string.IsNullOrWhiteSpace(CellOf(l, 0))).ToList();
            if (!string.IsNullOrEmpty(currentCompany))
            {
                if (list.Count > 0)
                {
                    cachedLines[currentCompany] = list;
                }
                else
                {
                    cachedLines.Remove(currentCompany);
                }
            }
            lines = new List<VoucherLine>();
            allocations = null;
            allocationMode = false;
            allocatedBills = null;
        }
        // Must run before lines are restored, because the recalculation and refresh read records
        // of the new company.
        Complete();
        if (!changed)
        {
            RefreshLines();
        }
        if (changed)
        {
            currentCompany = company;
            // Forgets the last saved text so the next autosave writes the new company's lines even
            // when they match.
            savedPayload = Messages.s();
            if (cachedLines.TryGetValue(company, out var cached))
            {
                lines = cached;
                cachedLines.Remove(company);
                RecalculateAll();
            }
            else if (LoadLines(company))
            {
                RefreshLines();
            }
        }
        EnsureRowExists();
        UpdateSummary();
        base.Refresh();
    }

    /// <summary>
    /// In allocation mode it re-allocates. Otherwise it refills each line from the records and then
    /// puts back the values the user chose: quantity, note, a batch that matches exactly one
    /// record, ledger, and a discounted price.
    /// </summary>
    private void RefreshLines()
    {
        if (allocationMode)
        {
            BuildAllocations();
            return;
        }
        bool wasEditing = isEditing;
        isEditing = true;
        try
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(GetCell(i, 0)))
                {
                    continue;
                }
                string batch = GetCell(i, 2).Trim();
                string note = GetCell(i, 13).Trim();
                string ledger = GetCell(i, 6).Trim();
                string price = GetCell(i, 5).Trim();
                string quantity = GetCell(i, 4).Trim();
                bool discounted = IsDiscounted(i);
                FillItemRow(i);
                if (quantity.Length > 0)
                {
                    SetCell(i, 4, quantity);
                }
                if (note.Length > 0)
                {
                    SetCell(i, 13, note);
                    ApplyNote(i);
                }
                // A remembered batch is restored only when it differs from the auto-selected one
                // and exactly one record has that code.
                if (batch.Length > 0 && !string.Equals(GetCell(i, 2).Trim(), batch, StringComparison.OrdinalIgnoreCase)
                    && FindRecords(GetCell(i, 0)).Count(r => string.Equals((r.IsBatchWiseOn ?? Messages.s()).Trim(), batch, StringComparison.OrdinalIgnoreCase)) == 1)
                {
                    SetCell(i, 2, batch);
                    ApplyBatch(i);
                }
                if (ledger.Length > 0 && !string.Equals(GetCell(i, 6).Trim(), ledger, StringComparison.OrdinalIgnoreCase))
                {
                    SetCell(i, 6, ledger);
                    SetInfo(i, 6, null);
                    RecalculatePrice(i);
                }
                if (discounted && price.Length > 0)
                {
                    SetCell(i, 5, price);
                    SetDiscounted(i, true);
                    UpdateMarkupFromPrice(i);
                }
            }
        }
        finally
        {
            isEditing = wasEditing;
        }
        UpdateSummary();
    }

    /// <summary>
    /// Moves on only from a line with an item, no unknown-item or unknown-batch status, and a
    /// positive allocated amount. It reuses the next line when that line is empty, otherwise
    /// appends one.
    /// </summary>
    private void MoveToNextRow(int row)
    {
        if (!HasValidStatus(row))
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(GetCell(row, 0)))
        {
            return;
        }
        if (ParseNumber(GetCell(row, 10)) <= 0.0)
        {
            return;
        }
        int next = row + 1;
        if (next >= lines.Count || !string.IsNullOrWhiteSpace(GetCell(next, 0)))
        {
            AddLine();
            next = lines.Count - 1;
        }
        pendingFocus = (next, 0, true);
    }

    /// <summary>
    /// True only for the last edited cell, when its trimmed text changed to a positive number on a
    /// line whose item resolves.
    /// </summary>
    private bool IsEditedAmount(int row, int column)
    {
        if (editRow != row || editColumn != column)
        {
            return false;
        }
        string value = GetCell(row, column);
        if (string.Equals(value.Trim(), (editPreviousValue ?? Messages.s()).Trim(), StringComparison.Ordinal))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(ResolveItemName(GetCell(row, 0))))
        {
            return false;
        }
        return ParseNumber(value) > 0.0;
    }

    /// <summary>
    /// A line is valid unless its status equals, ignoring case, one of the two codes set for an
    /// unknown item or an unknown batch.
    /// </summary>
    private bool HasValidStatus(int row)
    {
        string status = GetCell(row, 12);
        if (!string.Equals(status, Messages.BTK(), StringComparison.OrdinalIgnoreCase))
        {
            return !string.Equals(status, Messages.BTl(), StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// The limit is the stock cell, replaced by the batch stock when a batch is set and has
    /// positive stock. With stock 50, batch stock 12 and an allocation of 20, the cell becomes 12
    /// and a notice is queued.
    /// </summary>
    private void ClampAllocated(int row)
    {
        double allocated = ParseNumber(GetCell(row, 10));
        if (allocated <= 0.0)
        {
            return;
        }
        double limit = ParseNumber(GetCell(row, 1));
        if (!string.IsNullOrWhiteSpace(GetCell(row, 2)))
        {
            double batchStock = ParseNumber(GetCell(row, 3));
            if (batchStock > 0.0)
            {
                limit = batchStock;
            }
        }
        if (limit > 0.0 && allocated > limit)
        {
            string item = GetCell(row, 0);
            SetCell(row, 10, FormatQuantity(item, limit));
            roundingNotice = Messages.BKT() + (row + 1) + Messages.BtE() + FormatQuantity(item, limit) + Messages.oh();
        }
    }

    public void EnsureRowExists()
    {
        if (lines.Count == 0)
        {
            AddLine();
        }
    }

    public List<Bill> GetVoucherList()
    {
        return BuildBills();
    }

    /// <summary>
    /// Marks missing price and ledger only on lines that have an item and a positive quantity, and
    /// returns how many markers were set.
    /// </summary>
    public int ApplyAutoFills()
    {
        int count = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            if (string.IsNullOrWhiteSpace(ResolveItemName(GetCell(i, 0))))
            {
                continue;
            }
            if (GetQuantity(lines[i]) <= 0.0)
            {
                continue;
            }
            count += MarkMissing(i, 5, ParseNumber(GetCell(i, 5)) <= 0.0, Messages.Bte());
            count += MarkMissing(i, 6, string.IsNullOrWhiteSpace(GetCell(i, 6)), Messages.BtF());
        }
        base.Refresh();
        return count;
    }

    /// <summary>
    /// Clears only markers whose info equals Messages.BdP(), the value this method sets, so other
    /// markers on the cell survive.
    /// </summary>
    private int MarkMissing(int row, int column, bool missing, string hint)
    {
        if (missing)
        {
            SetInfo(row, column, Messages.BdP());
            SetExtra(row, column, hint);
            return 1;
        }
        if (GetInfo(row, column) == Messages.BdP())
        {
            SetInfo(row, column, null);
            SetExtra(row, column, null);
        }
        return 0;
    }

    /// <summary>
    /// The quantity falls back from cell 4 to the allocated, batch stock and stock cells, taking
    /// the first positive value.
    /// </summary>
    private static double GetQuantity(VoucherLine line)
    {
        double quantity = ParseNumber(CellOf(line, 4));
        if (quantity <= 0.0)
        {
            quantity = ParseNumber(CellOf(line, 10));
        }
        if (quantity <= 0.0)
        {
            quantity = ParseNumber(CellOf(line, 3));
        }
        if (quantity <= 0.0)
        {
            quantity = ParseNumber(CellOf(line, 1));
        }
        return quantity;
    }

    /// <summary>
    /// Builds one bill per line whose item resolves, dated today, and drops bills whose d() is not
    /// positive.
    /// </summary>
    private List<Bill> BuildBills()
    {
        List<Bill> list = new List<Bill>();
        foreach (VoucherLine line in lines)
        {
            string item = ResolveItemName(CellOf(line, 0));
            if (string.IsNullOrWhiteSpace(item))
            {
                continue;
            }
            double? markup = ParsePercent(CellOf(line, 8));
            Bill bill = new Bill();
            bill.DateText = ColumnFormatter.A(DateTime.Today);
            bill.PeriodText = DateTime.Today.ToString(Messages.BB());
            bill.ItemName = item;
            bill.SetRateText(CellOf(line, 2));
            DateTime? batchDate = DateTime.TryParseExact(CellOf(line, 9), Messages.BB(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ? result : null;
            bill.ItemDate = batchDate;
            bill.EntryValue = GetQuantity(line);
            bill.UnitAmount = ParseNumber(CellOf(line, 5));
            bill.SetDiscounted(line.IsDiscounted);
            // The markup is passed only for price-locked lines; unlocked lines send 0 and a false
            // lock.
            bill.SetTaxPercent(line.IsPriceLocked ? markup.GetValueOrDefault() : 0.0);
            bill.SetHasTaxPercent(line.IsPriceLocked && markup.HasValue);
            bill.SetClassification(CellOf(line, 6));
            bill.Group = CellOf(line, 7);
            bill.Memo = GetNote(line);
            bill.Party = primaryCompany;
            bill.Status = Messages.Bw();
            list.Add(bill);
        }
        return list.Where(b => b.EntryValue > 0.0).ToList();
    }

    /// <summary>
    /// Resets the status to a count of distinct trimmed items and their total quantity, then
    /// appends any pending rounding notice at the raised level.
    /// </summary>
    private void UpdateSummary()
    {
        int count = lines.Select(l => CellOf(l, 0).Trim()).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        double quantity = lines.Sum(l =>
        {
            double value = ParseNumber(CellOf(l, 4));
            return value > 0.0 ? value : ParseNumber(CellOf(l, 10));
        });
        statusLevel = Messages.s();
        statusText = !(quantity > 0.0)
            ? count + Messages.Btf()
            : count + Messages.BtG() + DateFormatter.FormatNumber(quantity, null) + Messages.Btg();
        if (roundingNotice != null)
        {
            statusText = statusText + Messages.BtH() + roundingNotice;
            statusLevel = Messages.BdP();
            roundingNotice = null;
        }
    }

    /// <summary>
    /// Groups lines by item and note, both upper-cased. A positive allocated cell sets Share, with
    /// the last line winning. Otherwise cell 4 is added to Amount until a Share appears. Entries
    /// are ordered by the item's first appearance, with notes before blank notes, and non-positive
    /// results are dropped.
    /// </summary>
    private List<(string, string, double)> CollectAllocations()
    {
        Dictionary<(string, string), LineTotal> totals = new Dictionary<(string, string), LineTotal>();
        List<(string, string)> order = new List<(string, string)>();
        foreach (VoucherLine line in lines)
        {
            string item = ResolveItemName(CellOf(line, 0));
            if (string.IsNullOrWhiteSpace(item))
            {
                continue;
            }
            double allocated = ParseNumber(CellOf(line, 10));
            double quantity = ParseNumber(CellOf(line, 4));
            // A line takes part when either its allocated cell or its quantity is positive.
            if (!(allocated <= 0.0) || !(quantity <= 0.0))
            {
                string note = GetNote(line);
                (string, string) key = (item.ToUpperInvariant(), note.ToUpperInvariant());
                if (!totals.TryGetValue(key, out var total))
                {
                    total = new LineTotal { Code = item, Name = note };
                    totals[key] = total;
                    order.Add(key);
                }
                if (allocated > 0.0)
                {
                    total.Share = allocated;
                    total.HasPrice = true;
                }
                else if (!total.HasPrice)
                {
                    total.Amount += quantity;
                }
            }
        }
        Dictionary<string, int> firstIndex = new Dictionary<string, int>();
        foreach ((string, string) key in order)
        {
            // TryAdd keeps the first index seen, so an item's position is where it first appears.
            firstIndex.TryAdd(key.Item1, firstIndex.Count);
        }
        return order.OrderBy(k => firstIndex[k.Item1])
            .ThenBy(k => k.Item2.Length == 0 ? 1 : 0)
            .Select(k => totals[k])
            .Select(t => (t.Code, t.Name, t.HasPrice ? t.Share : t.Amount))
            .Where(x => x.Item3 > 0.0)
            .ToList();
    }

    /// <summary>
    /// Takes stock first-in-first-out from the item's records with a non-blank i() and positive
    /// e(). When an owner is given, only records whose I() matches it are used. Records are ordered
    /// by J(), with a missing J() set to a fixed early date, then by i() ordinally. Each record
    /// yields at most its stock minus what earlier allocations used.
    /// </summary>
    private List<ReportRow> AllocateItem(string item, double quantity, out double shortfall, string ledger, string owner, Dictionary<FileRecord, double> used, double? markup, double? price)
    {
        shortfall = 0.0;
        owner = string.IsNullOrWhiteSpace(owner) ? null : owner.Trim();
        List<ReportRow> list = new List<ReportRow>();
        List<FileRecord> list2 = FindRecords(item);
        FileRecord main = list2.FirstOrDefault(HasNoCode);
        List<FileRecord> batches = list2.Where(r => !HasNoCode(r) && r.ClosingQuantity > 0.0)
            .Where(r => owner == null || string.Equals(r.InventoryValuesAffected?.Trim(), owner, StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r.BatchDate ?? new DateTime(1900, 1, 1))
            .ThenBy(r => r.IsBatchWiseOn, StringComparer.Ordinal)
            .ToList();
        string ownerSuffix = (owner != null) ? (Messages.qj() + owner) : Messages.s();
        string name = main?.Name ?? list2.FirstOrDefault()?.Name ?? item;
        string unit = main?.HsnCode ?? batches.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.HsnCode))?.HsnCode ?? Messages.s();
        string tax = main?.CategoryName ?? batches.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.CategoryName))?.CategoryName ?? Messages.aHM();
        string category = list2.Select(r => r.GstApplicable).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? Messages.s();
        string ledgerName;
        if (string.IsNullOrWhiteSpace(ledger))
        {
            // Without an explicit ledger, the lookup uses the secondary company when the tax rate
            // is not positive or engine.a() holds, otherwise the primary company.
            string company = (!(ParseNumber((tax ?? Messages.s()).Replace(Messages.wQ(), Messages.s())) > 0.0) || ValueFormatter.ffx(SqliteStore.GetValue(Messages.J()) ?? Messages.s()).a())
                ? secondaryCompany
                : primaryCompany;
            ledgerName = ItemLedgers.Find(company, name, category, null).Ledger();
        }
        else
        {
            ledgerName = ledger.Trim();
        }
        ValueFormatter engine = ValueFormatter.ffx(SqliteStore.GetValue(Messages.J()) ?? Messages.s());
        bool? flag = main?.DiscardMaintainInventory ?? batches.Select(r => r.DiscardMaintainInventory).FirstOrDefault(v => v.HasValue);
        string bank = main?.Alias ?? batches.FirstOrDefault()?.Alias;
        tax = ResolveTaxRate(tax, flag, ledgerName, bank);
        double stock = main?.ClosingQuantity ?? batches.Sum(r => r.ClosingQuantity);
        double remaining = quantity;
        int? decimals = list2.Select(r => r.ReorderLevel).FirstOrDefault(v => v.HasValue);
        for (int i = 0; i < batches.Count && remaining > 0.0001; i++)
        {
            FileRecord batch = batches[i];
            // With 5 left on a record and 8 still needed, 5 is taken and 3 carries to the next
            // record.
            double take = Math.Min(RemainingOf(batch), remaining);
            if (take <= 0.0001)
            {
                continue;
            }
            double rate = engine.ffx(batch.CategoryName, batch.DiscardMaintainInventory ?? flag, ledgerName, batch.Alias ?? bank) / 100.0;
            double batchRate = GetRate(batch.IsBatchWiseOn);
            double cost = (batchRate > 0.0) ? batchRate : batch.ClosingRate;
            double markupValue = markup ?? DefaultMarkup(rate);
            double gross = cost * (1.0 + markupValue / 100.0);
            double net = (rate == 0.0) ? OrderAllocator.RoundToTick(gross) : Math.Round(OrderAllocator.RoundToTick(gross * (1.0 + rate)) / (1.0 + rate), 2);
            string markupText = FormatPercent(markupValue);
            // A fixed price replaces the computed net price, and the markup shown is derived back
            // from it.
            if (price > 0.0)
            {
                net = price.Value;
                markupText = (cost > 0.0) ? FormatPercent(Math.Round((net / cost - 1.0) * 100.0, 2)) : Messages.s();
            }
            list.Add(new ReportRow
            {
                Account = name,
                Total = (stock > 0.0) ? DateFormatter.FormatNumber(stock, decimals) : Messages.s(),
                Code = batch.IsBatchWiseOn,
                Description = (batch.ClosingQuantity > 0.0) ? (DateFormatter.FormatNumber(batch.ClosingQuantity, decimals) + Messages.t() + unit).Trim() : Messages.s(),
                Paid = DateFormatter.FormatNumber(take, decimals),
                Amount = (net > 0.0) ? net.ToString(Messages.bD()) : Messages.s(),
                Category = ledgerName,
                Bank = unit,
                DiscountRate = markupText,
                Date = batch.BatchDate?.ToString(Messages.BB()) ?? Messages.s(),
                Remaining = (list.Count == 0) ? DateFormatter.FormatNumber(quantity, decimals) : Messages.s(),
                Rate = tax,
                Flag = Messages.s(),
                Kind = Messages.ar(),
                AppliedAmount = take,
                Owner = owner ?? Messages.s(),
                Reference = batch.InventoryValuesAffected ?? Messages.s()
            });
            // Records how much was taken from this record, so later allocations in the same run
            // see less remaining.
            used[batch] = (used.TryGetValue(batch, out var prior) ? prior : 0.0) + take;
            remaining = DateFormatter.DropNoise(remaining - take);
        }
        // When no record could supply anything, a single flagged row reports the full quantity as
        // short.
        if (list.Count == 0)
        {
            list.Add(new ReportRow
            {
                Account = name,
                Total = (stock > 0.0) ? DateFormatter.FormatNumber(stock, decimals) : Messages.s(),
                Amount = (price > 0.0) ? price.Value.ToString(Messages.bD()) : Messages.s(),
                Bank = unit,
                Category = ledgerName,
                Rate = tax,
                Remaining = DateFormatter.FormatNumber(quantity, decimals),
                Status = Messages.Bth() + DateFormatter.FormatNumber(quantity, decimals) + ownerSuffix,
                Flag = Messages.BEk(),
                Kind = Messages.BdP(),
                Owner = owner ?? Messages.s()
            });
            shortfall = quantity;
            return list;
        }
        // A partial shortfall is noted on the first row only, and the remainder is returned
        // through shortfall.
        if (remaining > 0.0001)
        {
            list[0].Status = Messages.Bth() + DateFormatter.FormatNumber(remaining, decimals) + ownerSuffix;
            list[0].Flag = Messages.BEk();
            list[0].Kind = Messages.BdP();
            shortfall = remaining;
        }
        else
        {
            list[0].Status = Messages.aRG();
            list[0].Flag = Messages.ar();
            list[0].Kind = Messages.ar();
        }
        return list;

        double RemainingOf(FileRecord record)
        {
            return DateFormatter.DropNoise(record.ClosingQuantity - (used.TryGetValue(record, out var done) ? done : 0.0));
        }
    }

    /// <summary>
    /// Blank names match nothing. Otherwise a record matches when its a() or B() equals the name,
    /// ignoring case.
    /// </summary>
    private List<FileRecord> FindRecords(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return new List<FileRecord>();
        }
        return records.Where(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(r.Parent, name, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private int? GetItemDecimals(string item)
    {
        return FindRecords(item).Select(r => r.ReorderLevel).FirstOrDefault(v => v.HasValue);
    }

    private string FormatQuantity(string item, double quantity)
    {
        return DateFormatter.FormatNumber(quantity, GetItemDecimals(item));
    }

    /// <summary>
    /// Rounds to the item's decimals and rewrites the cell. When rounding changed the value, it
    /// queues a notice naming the one-based row, the unit and both values.
    /// </summary>
    private void RoundQuantity(int row, int column)
    {
        string item = GetCell(row, 0);
        double value = ParseNumber(GetCell(row, column));
        if (value <= 0.0 || string.IsNullOrWhiteSpace(item))
        {
            return;
        }
        int? decimals = GetItemDecimals(item);
        double rounded = DateFormatter.Round(value, decimals);
        SetCell(row, column, DateFormatter.FormatNumber(rounded, decimals));
        if (DateFormatter.DropNoise(rounded) != DateFormatter.DropNoise(value))
        {
            string prefix = Messages.BKT() + (row + 1) + Messages.By() + OrDefault(GetCell(row, 7), Messages.BtI()) + Messages.Bti();
            string places = (decimals == 0) ? Messages.Btj() : (decimals + Messages.BtJ());
            roundingNotice = prefix + places + Messages.BtK() + DateFormatter.FormatNumber(value, null) + Messages.Btk() + DateFormatter.FormatNumber(rounded, decimals) + Messages.Bz();
        }
    }

    private static string OrDefault(string value, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }
        return fallback;
    }

    /// <summary>
    /// Returns the first non-blank a() of the matching records, or the input unchanged, so unknown
    /// names pass through.
    /// </summary>
    private string ResolveItemName(string name)
    {
        return FindRecords(name).Select(r => r.Name).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? name;
    }

    private static bool HasNoCode(FileRecord record)
    {
        return string.IsNullOrWhiteSpace(record?.IsBatchWiseOn);
    }

    /// <summary>
    /// Removes Messages.Eg() and parses with invariant culture. When that fails, it parses the
    /// first match of the Messages.Ol() pattern instead. Anything unreadable gives 0, which callers
    /// treat as not entered.
    /// </summary>
    private static double ParseNumber(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0.0;
        }
        text = text.Replace(Messages.Eg(), Messages.s()).Trim();
        if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
        {
            return result;
        }
        Match match = Regex.Match(text, Messages.Ol());
        if (!match.Success || !double.TryParse(match.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result2))
        {
            return 0.0;
        }
        return result2;
    }

    private static double GetRate(string code)
    {
        return VoucherRateService.GetRate(code, SqliteStore.GetValue(Messages.J()));
    }

    /// <summary>
    /// A LineNote, even with empty text, takes precedence over the trimmed text in cell 13.
    /// </summary>
    private static string GetNote(VoucherLine line)
    {
        if (line.Note == null)
        {
            return CellOf(line, 13).Trim();
        }
        return line.Note.Text ?? Messages.s();
    }

    /// <summary>
    /// Saves only when a refresh has marked the lines dirty since the last save.
    /// </summary>
    private void OnSaveTimerTick(object sender, EventArgs e)
    {
        if (isDirty)
        {
            SaveLines();
        }
    }

    private void OnApplicationExit(object sender, EventArgs e)
    {
        if (isDirty && !base.IsDisposed)
        {
            SaveLines();
        }
    }

    internal static string FormatElapsed(DateTime date)
    {
        return date.ToString(Messages.Bs(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One grid row: fourteen cells, a discount flag and a price lock (SetDiscounted keeps them
    /// from both being set), an optional note, and three per-cell marker maps.
    /// </summary>
    private sealed class VoucherLine
    {
        public bool IsDiscounted;
        public bool IsPriceLocked;
        public LineNote Note;
        public readonly string[] Cells = Enumerable.Repeat(Messages.s(), 14).ToArray();
        public readonly Dictionary<int, string> DetailsByCell = new Dictionary<int, string>();
        public readonly Dictionary<int, string> InfoByCell = new Dictionary<int, string>();
        public readonly Dictionary<int, string> ExtraByCell = new Dictionary<int, string>();
    }

    private sealed class LineNote
    {
        private string text = Messages.s();

        public string Text
        {
            get => text;
            set => text = value;
        }
    }

    /// <summary>
    /// Open split state: item code, unit name, decimals, allocated total, available quantity per
    /// group, pre-filled amounts per owner, and the current validation message.
    /// </summary>
    private sealed class PrintReport
    {
        public int Sequence;
        public string Code;
        public string Name;
        public int? Decimals;
        public double Total;
        public List<(string, double)> Payments;
        public Dictionary<string, double> PaidByName;
        public string Message = Messages.s();
    }

    /// <summary>
    /// One allocated row. BuildAllocations copies its text fields into cells 0 to 13 and puts Flag
    /// and Kind into the detail markers of cells 12 and 10.
    /// </summary>
    private sealed class ReportRow
    {
        public string Account;
        public string Total;
        public string Code;
        public string Description;
        public string Paid;
        public string Amount;
        public string Category;
        public string Bank;
        public string DiscountRate;
        public string Date;
        public string Remaining;
        public string Rate;
        public string Status;
        public string Flag;
        public string Kind;
        public string Owner;
        public string Reference;
        public double AppliedAmount;
    }

    /// <summary>
    /// Running total for one item and note pair. Amount accumulates quantities, while Share holds
    /// the allocated value and takes priority once HasPrice is set.
    /// </summary>
    private sealed class LineTotal
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public double Amount { get; set; }

        public double Share { get; set; }

        public bool HasPrice { get; set; }
    }
}
