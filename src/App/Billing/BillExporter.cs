/*
 * Loads bills from the ledger store, groups those with a non-blank b() by a party key and writes
 * each group, with summed amounts and per-bill lines, as JSON state for the page. The page refers
 * to groups by their position in that array. WriteState records the key behind each position in
 * groupKeys, and SelectGroups turns incoming comma-separated positions back into bills, so every
 * action depends on the last state write. Page messages start a bulk portal job, clear the list,
 * open a details dialog, or rewrite the g/H values of chosen groups. Each change is saved through
 * LedgerStore and followed by Refresh.
 */
using System.Linq;

namespace App.Billing;

public sealed class BillExporter : Bridge.BridgeControl
{
    /// <summary>
    /// Every loaded bill, including those with a blank b(); nulls are removed when it is filled, so
    /// later lambdas dereference entries without checks.
    /// </summary>
    private readonly System.Collections.Generic.List<Reporting2.Bill> bills = new();
    /// <summary>
    /// Party key for each group in the last written array, indexed by that group's position;
    /// SelectGroups resolves page indexes against it.
    /// </summary>
    private readonly System.Collections.Generic.List<string> groupKeys = new();
    private string periodLabel = Resources.Messages.s();

    public BillExporter() : base(Resources.Messages.BRI())
    {
        Tick();
    }

    protected override void Build()
    {
        // The J setting is read here as a data location and later, by StartSync and
        // SaveAndRefresh, as the key passed to the portal and to SaveLedgers.
        var dataDir = WebHost.SqliteStore.GetValue(Resources.Messages.J());
        bills.Clear();
        bills.AddRange(Reconciliation.LedgerStore.LoadLedgers(dataDir).Where(v => v != null));
        var (from, to) = Reconciliation.DateRanges.ReadSavedPeriod();
        periodLabel = from.ToString(Resources.Messages.BRi()) + Resources.Messages.TJ() + to.ToString(Resources.Messages.Nx());
    }

    // ====== Data ======

    private System.Collections.Generic.List<Reporting2.Bill> GetActiveBills()
    {
        // Bills with a blank b() are left out of grouping, totals and the bulk job, but
        // GetGroupBills still returns them.
        return bills.Where(v => !string.IsNullOrWhiteSpace(v.Alias())).ToList();
    }

    private System.Collections.Generic.IEnumerable<System.Linq.IGrouping<string, Reporting2.Bill>> GetGroups()
    {
        // Groups sort by the parsed date of their first bill; ParseDate returns MaxValue for
        // unreadable text, so such groups go last, and ties fall back to K() of the first bill.
        return GetActiveBills()
            .GroupBy(v => GetPartyKey(v), System.StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => ParseDate(g.FirstOrDefault()?.PeriodText))
            .ThenBy(g => g.FirstOrDefault()?.K());
    }

    protected override void WriteState(System.Text.Json.Utf8JsonWriter writer)
    {
        // Cleared before writing so that the index stored with each group always equals its
        // position in the array written below.
        groupKeys.Clear();
        // Resolved once with null and written unchanged into every group.
        var inputKey = Reconciliation.LedgerStore.ResolveGroupName(null);

        writer.WriteStartArray(Resources.Messages.eR());
        foreach (var group in GetGroups())
        {
            var first = group.First();
            var taxable = group.Sum(v => v.Amount());
            var igst = group.Sum(v => v.CentralTax());
            var cgst = group.Sum(v => v.StateTax());
            var sgst = group.Sum(v => v.Cess());
            var cess = group.Sum(v => v.Paid);
            var rawGstin = first.StatusText() ?? Resources.Messages.s();
            writer.WriteStartObject();
            // The index is written before Add, so it equals the list position: the first group
            // gets 0, the second 1.
            writer.WriteNumber(Resources.Messages.BE(), groupKeys.Count);
            groupKeys.Add(group.Key);
            writer.WriteString(Resources.Messages.aWX(), first.PeriodText ?? Resources.Messages.s());
            writer.WriteString(Resources.Messages.BRJ(), ParseDate(first.PeriodText).ToString(Resources.Messages.BU()));
            writer.WriteString(Resources.Messages.Oc(), first.PartyName() ?? Resources.Messages.s());
            writer.WriteString(Resources.Messages.qd(), first.K() ?? Resources.Messages.s());
            writer.WriteString(Resources.Messages.BBT(), first.Alias() ?? Resources.Messages.s());
            writer.WriteString(Resources.Messages.BlN(), inputKey ?? Resources.Messages.s());
            writer.WriteNumber(Resources.Messages.aIp(), group.Count());
            writer.WriteString(Resources.Messages.BRj(), FormatNonZeroAmount(taxable));
            writer.WriteString(Resources.Messages.Hc(), FormatNonZeroAmount(igst));
            writer.WriteString(Resources.Messages.HC(), FormatNonZeroAmount(cgst));
            writer.WriteString(Resources.Messages.vF(), FormatNonZeroAmount(sgst));
            // Tax total is IGST-style g + H + h with cess kept apart, while the grand total adds
            // taxable and cess; e.g. taxable 1000, g 180, i 10 gives tax 180 and total 1190, and
            // zero sums are written as the s() value.
            writer.WriteString(Resources.Messages.gx(), FormatNonZeroAmount(igst + cgst + sgst));
            writer.WriteString(Resources.Messages.BRK(), FormatNonZeroAmount(cess));
            writer.WriteString(Resources.Messages.BRk(), FormatNonZeroAmount(taxable + igst + cgst + sgst + cess));

            writer.WriteString(Resources.Messages.BY(), rawGstin);
            // Status is chosen in order: pushed wins over error, then either of two fixed values
            // matched case-insensitively, otherwise the s() value; only the first bill's o()
            // decides it.
            writer.WriteString(Resources.Messages.BRD(), Reporting2.RecordStore.IsPushedValue(rawGstin) ? Resources.Messages.ar() : Reporting2.RecordStore.IsErrorValue(rawGstin) ? Resources.Messages.BOM() : string.Equals(rawGstin, Resources.Messages.IN(), System.StringComparison.OrdinalIgnoreCase) || string.Equals(rawGstin, Resources.Messages.aHj(), System.StringComparison.OrdinalIgnoreCase) ? Resources.Messages.BEk() : Resources.Messages.s());
            // Takes the first non-blank P() in the group, so a bill whose P() is blank never hides
            // a later one that has it.
            writer.WriteString(Resources.Messages.Blx(), group.Select(v => v.StatusNote).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? Resources.Messages.s());

            writer.WriteStartArray(Resources.Messages.vH());
            foreach (var line in group)
            {
                writer.WriteStartObject();
                writer.WriteString(Resources.Messages.aoZ(), line.Name() ?? Resources.Messages.s());
                writer.WriteString(Resources.Messages.aIQ(), line.RateText() ?? Resources.Messages.s());
                // d() is formatted in the current culture, and k() is appended after a t()
                // separator only when it is not blank.
                writer.WriteString(Resources.Messages.BRL(), line.EntryValue.ToString(Resources.Messages.aBL(), System.Globalization.CultureInfo.CurrentCulture) + (string.IsNullOrWhiteSpace(line.Group) ? Resources.Messages.s() : Resources.Messages.t() + line.Group));
                // A zero E() is written as the s() value rather than a formatted zero.
                writer.WriteString(Resources.Messages.bl(), line.UnitAmount == 0 ? Resources.Messages.s() : line.UnitAmount.ToString(Resources.Messages.bD(), System.Globalization.CultureInfo.CurrentCulture));
                writer.WriteString(Resources.Messages.aJn(), FormatNonZeroAmount(line.Amount()));
                writer.WriteString(Resources.Messages.BBO(), line.Code() ?? Resources.Messages.s());
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteString(Resources.Messages.BRl(), periodLabel);
    }

    protected override void OnMessage(string action, string payload)
    {
        // Every message is dropped while a job is active, so no selection or reset can change
        // bills during the bulk run.
        if (IsAnyActive()) return;
        switch (action)
        {
            case var _ when action == Resources.Messages.Bdo():
                // One action carries two payloads: one starts the portal job, the other empties
                // the loaded bills and redraws.
                if (payload == Resources.Messages.dJ()) StartSync();
                if (payload == Resources.Messages.BMN()) { bills.Clear(); Refresh(); }
                return;
            case var _ when action == Resources.Messages.BMO():
                ConfirmAndReset(SelectGroups(payload));
                return;
            case var _ when action == Resources.Messages.rS():
                ResetFlags(SelectGroups(payload));
                return;
            case var _ when action == Resources.Messages.BRM():
            {
                // Only the first resolved group is used; further indexes in the payload are
                // ignored.
                var invoice = SelectGroups(payload).FirstOrDefault();
                if (invoice != null) ShowDetails(invoice);
                return;
            }
        }
    }

    private System.Collections.Generic.List<System.Collections.Generic.List<Reporting2.Bill>> SelectGroups(string indexes)
    {
        var values = new System.Collections.Generic.List<string>();
        foreach (var value in (indexes ?? Resources.Messages.s()).Split(',', System.StringSplitOptions.RemoveEmptyEntries))
        {
            // Non-numeric, negative, out-of-range and repeated entries are skipped; e.g. "2,x,2,9"
            // with three groups yields only the key at index 2.
            if (int.TryParse(value, out var index) && index >= 0 && index < groupKeys.Count && !values.Contains(groupKeys[index])) values.Add(groupKeys[index]);
        }
        // Bills are gathered again from the full list by key, and keys that no longer match any
        // bill are dropped.
        return values.Select(GetGroupBills).Where(v => v.Count > 0).ToList();
    }

    private void SaveBills(string companyName)
    {
        Reconciliation.LedgerStore.SaveLedgers(companyName, GetActiveBills());
    }

    private void ShowDetails(System.Collections.Generic.List<Reporting2.Bill> group)
    {
        // The extra numeric column appears only when some bill has h() above zero; the row builder
        // below uses the same flag so cells stay aligned with the headers.
        var forwardCharge = group.Any(v => v.Cess() > 0);
        var first = group[0];
        var fields = new System.Collections.Generic.List<object>
        {
            BuildOptions(Resources.Messages.aoA()), BuildOptions(Resources.Messages.BRm(), multiline: true), BuildOptions(Resources.Messages.BRN(), multiline: true),
            BuildOptions(Resources.Messages.bw(), multiline: true), BuildOptions(Resources.Messages.Xn(), number: true), BuildOptions(Resources.Messages.bq(), number: true), BuildOptions(Resources.Messages.bR(), number: true),
            BuildOptions(Resources.Messages.lv(), number: true), BuildOptions(Resources.Messages.ix(), number: true)
        };
        if (forwardCharge) fields.Add(BuildOptions(Resources.Messages.sD(), number: true));
        fields.Add(BuildOptions(Resources.Messages.BRn(), number: true));
        // Cell order must match the fields list: nine fixed cells, the optional h() cell, then
        // i().
        var rows = group.Select(v => new System.Collections.Generic.List<string> { v.Name() ?? Resources.Messages.s(), v.Code() ?? Resources.Messages.s(), v.RateText() ?? Resources.Messages.s(), v.Narration ?? Resources.Messages.s(), WebHost.DateFormatter.FormatNumber(v.EntryValue), v.UnitAmount.ToString(Resources.Messages.bD()), FormatAmount(v.Amount()), FormatAmount(v.CentralTax()), FormatAmount(v.StateTax()) }
            .Concat(forwardCharge ? new[] { FormatAmount(v.Cess()) } : System.Array.Empty<string>()).Concat(new[] { FormatAmount(v.Paid) }).ToList()).ToList();
        // Bills whose O() is null add no rows; each allocation becomes four cells matching the
        // four headers below.
        var allocations = group.SelectMany(v => v.Allocations ?? new System.Collections.Generic.List<TaldeTor.Models.BillAllocation>())
            .Select(v => new[] { v.GetKind() ?? Resources.Messages.s(), v.GetName() ?? Resources.Messages.s(), FormatAmount(v.GetAmount()), v.GetSide() ?? Resources.Messages.s() }).ToList();
        var request = new MessageBuilder((first.PartyName() + Resources.Messages.t() + first.K()).Trim(), first.Alias() + Resources.Messages.aPG() + first.PeriodText, true)
            .Options(Resources.Messages.avx(), Resources.Messages.vH(), (Resources.Messages.BG(), Resources.Messages.BRO()), (Resources.Messages.aqO(), fields), (Resources.Messages.acW(), rows));
        // Without allocations a plain message section is added instead of an empty table.
        if (allocations.Count > 0) request.Options(Resources.Messages.avx(), Resources.Messages.qD(), (Resources.Messages.BG(), Resources.Messages.BRo()), (Resources.Messages.aqO(), new System.Collections.Generic.List<object> { BuildOptions(Resources.Messages.BRg()), BuildOptions(Resources.Messages.BRH()), BuildOptions(Resources.Messages.bR(), number: true), BuildOptions(Resources.Messages.BRh(), multiline: true) }), (Resources.Messages.acW(), allocations));
        else request.Emphasis(Resources.Messages.BRP(), Resources.Messages.BkZ());
        request.Action(Resources.Messages.aEA(), Resources.Messages.BEq(), Resources.Messages.Bds(), true, false, false);
        // The dialog is opened with a callback that does nothing, so no reply from it changes
        // state.
        Subscribe(Resources.Messages.BRM(), request, (_, _) => { }, null);
    }

    internal static System.Collections.Generic.Dictionary<string, object> BuildOptions(string label, bool number = false, bool multiline = false)
    {
        var row = new System.Collections.Generic.Dictionary<string, object> { [Resources.Messages.BBp()] = label };
        if (number) row[Resources.Messages.BNy()] = true;
        if (multiline) row[Resources.Messages.BnX()] = true;
        return row;
    }

    private async void StartSync()
    {
        var inputKey = WebHost.SqliteStore.GetValue(Resources.Messages.J());
        // With no stored key the user is told and the active flag is never set.
        if (string.IsNullOrWhiteSpace(inputKey)) { Post(Resources.Messages.Brv(), Resources.Messages.apn(), false); return; }
        SetActive(true);
        // The finally block clears the active flag even when the job throws, otherwise OnMessage
        // would ignore every later message.
        try { await ProcessAccount(inputKey); } finally { SetActive(false); }
    }

    private async System.Threading.Tasks.Task ProcessAccount(string inputKey)
    {
        // Nothing runs unless ConnectAsync reports success.
        if (!await ConnectAsync(inputKey)) return;
        var invoices = GetActiveBills();
        if (invoices.Count == 0) { Post(Resources.Messages.BvR(), Resources.Messages.Byk(), false); return; }
        var eligible = SplitBills(invoices, out var skipped, out var missing);
        // Counts distinct voucher keys among flagged bills, so three bills under one voucher count
        // as one batch.
        var flaggedBatches = missing.Select(v => Reporting2.BillAllocator.VoucherKey(v)).Distinct(System.StringComparer.OrdinalIgnoreCase).Count();
        var refreshFailure = false;
        if (missing.Count > 0)
        {
            // The second button is offered only when some bills are already eligible; aEA aborts,
            // ar adds the flagged bills, any other answer leaves them out and is noted for the
            // summary.
            var choice = await PromptAsync(Resources.Messages.ByL(), $"{flaggedBatches}{Resources.Messages.Byl()}" + Resources.Messages.BYy(), Resources.Messages.BvP(), eligible.Count > 0 ? Resources.Messages.Bvp() : null, Resources.Messages.BvQ(), true);
            if (choice == Resources.Messages.aEA()) return;
            if (choice == Resources.Messages.ar()) eligible.AddRange(missing); else refreshFailure = true;
        }
        if (eligible.Count == 0)
        {
            // Reached when nothing is left to send; the message states how many vouchers were
            // skipped and, if flagged ones were declined, how many.
            Post(Resources.Messages.BvR(),
                (skipped <= 0 ? Resources.Messages.ByM() : $"{skipped}{Resources.Messages.Bym()}")
                + (refreshFailure ? $"{Resources.Messages.ByA()}{flaggedBatches}{Resources.Messages.Bya()}" : Resources.Messages.s())
                + Resources.Messages.ByB(), false);
            return;
        }
        // Each bill's o() is captured before ApplyStatus marks it Pending, and the map is handed
        // to AllocateVouchers.
        var byInvoice = eligible.ToDictionary(v => v, v => v.StatusText());
        foreach (var item in eligible) Reporting2.RecordStore.ApplyStatus(item, Reporting2.RecordStore.MatchStatus.Pending);
        // Saved and redrawn before the job so the Pending marks show during the run, and again
        // afterwards to show the results.
        SaveBills(inputKey);
        Refresh();
        var bulk = await StartJobAsync(Resources.Messages.ByN(), 0, (progress, c) => Reporting2.BillAllocator.AllocateVouchers(inputKey, eligible, progress, c, byInvoice));
        SaveBills(inputKey);
        Refresh();
        // A cancelled or failed job still has its results saved by the calls above before
        // returning.
        if (bulk.IsCancelled) return;
        if (bulk.HasFailed) { Notify(Resources.Messages.BWJ(), bulk.ErrorMessage, Resources.Messages.BEk()); return; }
        if (bulk.Value is not WebHost.BillOutcome result) return;
        // A result with zero c(), zero d() and E() false is treated as a separate outcome and gets
        // its own title and severity.
        var noGstRecord = result.Failed == 0 && result.Skipped == 0 && !result.IsPartial;
        var prefix = result.IsPartial ? Resources.Messages.BNC() : noGstRecord ? Resources.Messages.Byn() : Resources.Messages.BNA();
        // The body joins optional parts: E() details, the five counts, skipped vouchers, d() and
        // c() notes and one line per entry of g().
        Notify(prefix, string.Concat(
            result.IsPartial ? $"{Resources.Messages.BmT()}{result.Processed}{Resources.Messages.Fs()}{result.Total}{Resources.Messages.ByO()}" + Resources.Messages.ByD() : Resources.Messages.s(),
            $"{Resources.Messages.Byd()}{result.Created}{Resources.Messages.ByE()}{result.Added}{Resources.Messages.Byo()}{result.Updated}{Resources.Messages.Bye()}{result.Failed}{Resources.Messages.ByP()}{result.Rejected}",
            skipped > 0 ? $"{Resources.Messages.ByG()}{skipped}{Resources.Messages.Byp()}" : Resources.Messages.s(),
            result.Skipped > 0 ? $"{Resources.Messages.atw()}{result.Skipped}{Resources.Messages.ByQ()}" + Resources.Messages.BmZ() : Resources.Messages.s(),
            result.Failed > 0 ? Resources.Messages.Byq() : Resources.Messages.s(),
            string.Concat(result.Warnings().Select(n => Resources.Messages.atw() + n))),
            noGstRecord ? result.Warnings().Count > 0 ? Resources.Messages.BdP() : Resources.Messages.ar() : result.Failed > 0 ? Resources.Messages.BEk() : Resources.Messages.BdP());
    }

    /// <summary>
    /// Works per voucher key: a voucher whose bills are all pushed counts once toward skipped, one
    /// with any pushed or error bill is flagged whole, and the rest are valid; e.g. one pushed plus
    /// one clean bill puts both in flagged.
    /// </summary>
    private static System.Collections.Generic.List<Reporting2.Bill> SplitBills(System.Collections.Generic.List<Reporting2.Bill> source, out int skipped, out System.Collections.Generic.List<Reporting2.Bill> flagged)
    {
        var valid = new System.Collections.Generic.List<Reporting2.Bill>();
        flagged = new System.Collections.Generic.List<Reporting2.Bill>();
        skipped = 0;
        foreach (var group in source.GroupBy(v => Reporting2.BillAllocator.VoucherKey(v), System.StringComparer.OrdinalIgnoreCase))
        {
            if (group.All(v => Reporting2.RecordStore.IsPushedValue(v.StatusText()))) { skipped++; continue; }
            if (group.Any(v => Reporting2.RecordStore.IsPushedValue(v.StatusText()) || Reporting2.RecordStore.IsErrorValue(v.StatusText()))) flagged.AddRange(group); else valid.AddRange(group);
        }
        return valid;
    }

    private static bool IsFlaggedValue(string value)
    {
        // Only the IN comparison trims and null-guards the value; the two RecordStore checks
        // receive it unchanged.
        return Reporting2.RecordStore.IsPushedValue(value) || Reporting2.RecordStore.IsErrorValue(value) || string.Equals((value ?? Resources.Messages.s()).Trim(), Resources.Messages.IN(), System.StringComparison.OrdinalIgnoreCase);
    }

    private async void ConfirmAndReset(System.Collections.Generic.List<System.Collections.Generic.List<Reporting2.Bill>> groups)
    {
        // Eligibility is judged by the first bill of each group only.
        var batches = groups.Where(v => IsFlaggedValue(v[0].StatusText())).ToList();
        if (batches.Count == 0) return;
        // Counts groups that contain a pushed or error bill; if none do, the groups matched only
        // by IN are reset without a prompt.
        var flaggedCount = batches.Count(b => b.Any(v => Reporting2.RecordStore.IsPushedValue(v.StatusText()) || Reporting2.RecordStore.IsErrorValue(v.StatusText())));
        if (flaggedCount > 0
            && await PromptAsync(Resources.Messages.ByJ(), $"{flaggedCount}{Resources.Messages.ByR()}" + Resources.Messages.Byr(), Resources.Messages.Bwq(), null, Resources.Messages.BFs(), true) != Resources.Messages.ar()) return;
        foreach (var line in batches.SelectMany(v => v))
        {
            // Every bill in the chosen groups gets Bw through g() and the s() value through H().
            line.Status = Resources.Messages.Bw();
            line.StatusNote = Resources.Messages.s();
        }
        SaveAndRefresh();
    }

    private async void ResetFlags(System.Collections.Generic.List<System.Collections.Generic.List<Reporting2.Bill>> groups)
    {
        // Groups whose first bill is pushed are excluded; the rest are reset after one
        // confirmation showing their count.
        var batches = groups.Where(v => !Reporting2.RecordStore.IsPushedValue(v[0].StatusText())).ToList();
        if (batches.Count == 0) return;
        var choice = await PromptAsync($"{Resources.Messages.BwR()}{batches.Count}{Resources.Messages.ByS()}", Resources.Messages.Bys(), Resources.Messages.Bws(), null, Resources.Messages.BFs(), false);
        if (choice != Resources.Messages.ar()) return;
        foreach (var line in batches.SelectMany(v => v))
        {
            line.Status = Resources.Messages.gu();
            line.StatusNote = Resources.Messages.s();
        }
        SaveAndRefresh();
    }

    private void SaveAndRefresh()
    {
        var inputKey = WebHost.SqliteStore.GetValue(Resources.Messages.J());
        // Without a stored key the changes are only redrawn, not saved.
        if (!string.IsNullOrWhiteSpace(inputKey)) SaveBills(inputKey);
        Refresh();
    }

    private static string GetPartyKey(Reporting2.Bill bill)
    {
        // A non-blank N() is the key; otherwise K, a, b and C are joined with dB, null parts
        // becoming the s() value, so bills sharing those four values share a group.
        if (bill == null) return string.Empty;
        if (!string.IsNullOrWhiteSpace(bill.GroupKey())) return bill.GroupKey();
        return string.Join(Resources.Messages.dB(), bill.K() ?? Resources.Messages.s(), bill.DateText ?? Resources.Messages.s(), bill.Alias() ?? Resources.Messages.s(), bill.PartyName() ?? Resources.Messages.s());
    }

    private static System.DateTime ParseDate(string? text)
    {
        // Tries the BB format on trimmed text in invariant culture, then a general parse of the
        // untrimmed text; if both fail MaxValue is returned, which sorts last and is what
        // WriteState formats.
        return System.DateTime.TryParseExact((text ?? Resources.Messages.s()).Trim(), Resources.Messages.BB(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var value)
            || System.DateTime.TryParse(text, out value) ? value : System.DateTime.MaxValue;
    }

    internal static string FormatNonZeroAmount(double amount)
    {
        // The exact zero comparison means only a true zero is blanked; a tiny nonzero amount is
        // still formatted.
        return amount == 0 ? Resources.Messages.s() : Reconciliation.DecimalSettings.FormatAmount(amount, null);
    }

    private System.Collections.Generic.List<Reporting2.Bill> GetGroupBills(string partyKey)
    {
        // Searches the full list with the same case-insensitive key as GetGroups, so blank-b()
        // bills sharing a key are included here.
        return bills.Where(v => string.Equals(GetPartyKey(v), partyKey, System.StringComparison.OrdinalIgnoreCase)).ToList();
    }

    internal static string FormatAmount(double amount)
    {
        return Reconciliation.DecimalSettings.FormatAmount(amount, null);
    }
}
