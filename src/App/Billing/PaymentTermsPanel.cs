/*
 * Keeps every editable setting as a string in one keyed dictionary. Build fills it from the
 * setting stores and ledger lookups. WriteState turns it, plus licence, rate and device details,
 * into JSON for the front end, and OnMessage feeds edits back through ApplyValue. Build ends by
 * copying the dictionary into a snapshot, so Refresh() can compare the two and report unsaved
 * changes, and AddActiveChanged can hold navigation behind a reply prompt. PersistSettings writes
 * everything back and then calls Build again, so the snapshot matches what the stores actually
 * kept. Device status, the account page link and sign-out run on the thread pool, and their
 * results return to the UI thread through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bridge;
using Reconciliation;
using Reporting2;
using BillAllocator = Reporting2.BillAllocator;
using Resources;
using WebHost;

namespace App.Billing;

public sealed class PaymentTermsPanel : BridgeControl
{
    private const string PartyModeAllCredit = "Every party in credit, then cash";
    private const string PartyModeTicked = "Only the parties I tick, then cash";
    private const string PartyModeCashOnly = "Cash only";

    /// <summary>
    /// Both wage ledger dropdowns load their names from these same groups.
    /// </summary>
    private static readonly string[] WageGroups = { Messages.BND(), Messages.BNc() };
    /// <summary>
    /// Position i becomes the suffix of the slot key Messages.Bra() + i. Build, WriteState and
    /// PersistSettings all walk this array, so entries pair up only by index.
    /// </summary>
    private static readonly string[] VoucherTypeNames = { Messages.BW(), Messages.Bv(), Messages.Qq() };
    /// <summary>
    /// ApplyValue parses these keys as decimals, rounds them to two places and clamps them to
    /// 0..100000000 through FormatNumber.
    /// </summary>
    private static readonly string[] DecimalKeys = { Messages.Ben(), Messages.BPh(), Messages.BRu(), Messages.BRV(), Messages.BRv(), Messages.BRW(), Messages.BRw(), Messages.BRX() };
    /// <summary>
    /// These keys are stored as the FormatBool strings, and WriteState emits them as JSON booleans
    /// by comparing against Messages.nt().
    /// </summary>
    private static readonly string[] ToggleKeys = { Messages.BRx(), Messages.BRY(), Messages.BEX(), Messages.BRy() };

    /// <summary>
    /// WriteState and PersistSettings read this dictionary with the indexer, so every key they use
    /// must already be set by Build, or a KeyNotFoundException is thrown.
    /// </summary>
    private readonly Dictionary<string, string> settings = new(StringComparer.Ordinal);
    /// <summary>
    /// Copied at the end of Build and compared by Refresh(). ApplyLicenseKey and ShowImportResult
    /// write the same value into both dictionaries, so those keys don't count as unsaved.
    /// </summary>
    private Dictionary<string, string> initial = new(StringComparer.Ordinal);
    /// <summary>
    /// Choices for each dropdown key. For keys not handled earlier in ApplyValue, only a
    /// case-insensitive match from this list is accepted.
    /// </summary>
    private readonly Dictionary<string, List<string>> optionLists = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled only by SetLedgerOptions, with the names actually loaded from the company's groups.
    /// WriteOption uses it to flag a kept value that isn't among them.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> optionEnabled = new(StringComparer.Ordinal);
    /// <summary>
    /// Only names in this list can be ticked or unticked as credit parties, and only those with a
    /// positive outstanding are picked by select-all.
    /// </summary>
    private List<(string Name, double Outstanding)> debtorOutstandings = new();
    /// <summary>
    /// A party name can be added to the excluded list only if it appears here.
    /// </summary>
    private List<string> allowedParties = new();
    private string licenseText = Messages.s();
    private string licenseHint = Messages.s();
    private string licenseKeyState = Messages.s();
    private bool licenseExpiring;
    private string rateSummary = Messages.s();
    private bool devicesEnabled;
    private bool linkOpening;
    private int deviceLimit;
    private string accountEmail = Messages.s();
    /// <summary>
    /// While a prompt is open, a later navigation request replaces this action instead of opening a
    /// second prompt.
    /// </summary>
    private Action? pendingNavigation;
    private bool confirmPending;
    private bool connected;
    /// <summary>
    /// Ensures the host form's Activated event is subscribed only once, even if OnConnected runs
    /// again.
    /// </summary>
    private bool activatedHooked;
    private LicenseNotifier? licenseNotifier;

    /// <summary>
    /// Takes the cached device status at construction time. The live status is fetched later, only
    /// after OnConnected.
    /// </summary>
    public PaymentTermsPanel() : base(Messages.BRU())
    {
        Tick();
        LoadDeviceStatus();
        VisibleChanged += OnVisibleChanged;
        VisibleChanged += OnPanelVisibleChangedForActivation;
    }

    /// <summary>
    /// Any stored mode other than Messages.nY() or Messages.ny() shows as the Messages.BRp() label.
    /// ToModeValue turns that label back into Messages.s(), so the next save writes an unrecognised
    /// mode as Messages.s(). The two known modes round-trip: Messages.nY() becomes Messages.BRq()
    /// and back again.
    /// </summary>
    private static string ToModeLabel(string mode)
    {
        if (mode == Messages.nY()) return Messages.BRq();
        if (mode == Messages.ny()) return Messages.BRQ();
        return Messages.BRp();
    }

    private static string ToModeValue(string label)
    {
        if (label == Messages.BRq()) return Messages.nY();
        if (label == Messages.BRQ()) return Messages.ny();
        return Messages.s();
    }

    /// <summary>
    /// Fills the billing keys and the two party lists. If loading the vouchers or the allowed
    /// parties throws, the exception is swallowed and the list is left empty, so the panel shows no
    /// parties instead of failing.
    /// </summary>
    private void LoadBillingSettings(string company)
    {
        settings[Messages.BPh()] = FormatNumber(SettingStore.GetDecimalSetting(Messages.nz(), 0m, null), 2);
        optionLists[Messages.BRR()] = new List<string> { Messages.BRp(), Messages.BRq(), Messages.BRQ() };
        settings[Messages.BRR()] = ToModeLabel(VoucherSettings.GetBillToMode(null));
        settings[Messages.BRr()] = VoucherSettings.JoinNames(VoucherSettings.GetBillToEntries(null));
        try
        {
            // Names are trimmed here so that later case-insensitive comparisons with trimmed,
            // typed names match.
            debtorOutstandings = VoucherSettings.GetSortedVouchers(company)
                .Select(balance => (balance.Name.Trim(), balance.Credit()))
                .ToList();
        }
        catch
        {
            debtorOutstandings = new();
        }
        try
        {
            allowedParties = VoucherSettings.GetAllowedParties(company);
        }
        catch
        {
            allowedParties = new();
        }
        settings[Messages.BRS()] = VoucherSettings.JoinNames(VoucherSettings.GetExcludedNames(null));
        // A stored value of 25 is clamped to 20 before formatting, matching the 0..20 range that
        // ApplyValue enforces.
        settings[Messages.BRs()] = FormatNumber(Math.Clamp(SettingStore.GetDecimalSetting(Messages.Oa(), 0m, null), 0m, 20m), 2);
    }

    /// <summary>
    /// Lists the allowed parties first, then any excluded name that isn't among them, each with a
    /// flag showing whether it is excluded. This keeps a stored exclusion visible after its party
    /// drops out of the allowed list. Example: allowed [A, B] and excluded {b, C} gives A false, B
    /// true, C true. When both lists are empty, the property is left out entirely instead of being
    /// written as an empty array.
    /// </summary>
    private void WriteExcludedParties(Utf8JsonWriter writer)
    {
        HashSet<string> excluded = new(VoucherSettings.SplitLines(settings[Messages.BRS()]), StringComparer.OrdinalIgnoreCase);
        List<string> parties = allowedParties
            .Concat(excluded.Where(name => !allowedParties.Contains(name, StringComparer.OrdinalIgnoreCase)))
            .ToList();
        if (parties.Count == 0) return;
        writer.WriteStartArray(Messages.BRT());
        foreach (string party in parties)
        {
            writer.WriteStartObject();
            writer.WriteString(Messages.aIp(), party);
            writer.WriteBoolean(Messages.BAU(), excluded.Contains(party));
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    private void WriteCreditParties(Utf8JsonWriter writer)
    {
        // The credit party list is written only while the mode label is Messages.BRq(). In every
        // other mode the property is left out.
        if (settings[Messages.BRR()] != Messages.BRq()) return;
        HashSet<string> selected = new(VoucherSettings.SplitLines(settings[Messages.BRr()]), StringComparer.OrdinalIgnoreCase);
        writer.WriteStartArray(Messages.BRt());
        foreach ((string name, double outstanding) in debtorOutstandings)
        {
            writer.WriteStartObject();
            writer.WriteString(Messages.aIp(), name);
            // The outstanding amount is formatted in the Messages.fE() culture only when it is
            // positive. Zero and negative balances get Messages.s().
            writer.WriteString(Messages.Uq(), outstanding > 0d ? outstanding.ToString(Messages.bD(), CultureInfo.GetCultureInfo(Messages.fE())) : Messages.s());
            writer.WriteBoolean(Messages.BAU(), selected.Contains(name));
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// If both values parse and both are positive with minimum &gt;= limit, the minimum is reset to
    /// zero before saving. Example: minimum 50000 against limit 49000 saves FormatNumber(0, 2). The
    /// reset is written into settings too, so the Build that follows shows it.
    /// </summary>
    private void SaveBillingSettings()
    {
        if (decimal.TryParse(settings[Messages.BPh()], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal minimum) &&
            decimal.TryParse(settings[Messages.Ben()], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal limit) &&
            minimum > 0m && limit > 0m && minimum >= limit)
        {
            settings[Messages.BPh()] = FormatNumber(0m, 2);
        }
        SettingStore.SetSetting(Messages.nz(), settings[Messages.BPh()], null);
        VoucherSettings.SaveBillToMode(ToModeValue(settings[Messages.BRR()]), VoucherSettings.SplitLines(settings[Messages.BRr()]));
        VoucherSettings.SaveExcludedNames(VoucherSettings.SplitLines(settings[Messages.BRS()]));
        SettingStore.SetSetting(Messages.Oa(), settings[Messages.BRs()], null);
    }

    /// <summary>
    /// A null cached status leaves the device flag, limit and email exactly as they were.
    /// </summary>
    private void LoadDeviceStatus()
    {
        (bool, int)? status = DeviceRegistry.Status;
        if (!status.HasValue) return;
        devicesEnabled = status.Value.Item1;
        deviceLimit = status.Value.Item2;
        accountEmail = AccountSession.HasToken() ? AccountSession.ReadStoredEmail() : Messages.s();
    }

    /// <summary>
    /// Must set every key that WriteState reads. The snapshot is taken last, so all values loaded
    /// here count as clean. Numeric defaults apply only when the store has no value.
    /// </summary>
    protected override void Build()
    {
        string company = SqliteStore.GetValue(Messages.J()) ?? Messages.s();
        settings[Messages.ag()] = ActivationStore.GetServerAddress();
        settings[Messages.Ben()] = FormatNumber(SettingStore.GetDecimalSetting(Messages.f(), 49000m, null), 2);
        settings[Messages.BRu()] = FormatNumber(SettingStore.GetDecimalSetting(Messages.aUJ(), 2500m, null), 2);
        LoadBillingSettings(company);
        settings[Messages.BL()] = LedgerStore.ResolveGroupName(null);
        settings[Messages.BRV()] = FormatNumber(SettingStore.GetDecimalSetting(Messages.arN(), 1m, null), 2);
        settings[Messages.BRv()] = FormatNumber(SettingStore.GetDecimalSetting(Messages.arn(), 2m, null), 2);
        // The percentage is capped at 100 and shown with no decimals. A stored 150 shows as 100.
        settings[Messages.BOT()] = FormatNumber(Math.Min(100m, SettingStore.GetDecimalSetting(Messages.aUt(), 50m, null)), 0);
        settings[Messages.BRW()] = FormatNumber(SettingStore.GetDecimalSetting(Messages.BRa(), 3m, null), 2);
        settings[Messages.BRw()] = FormatNumber(SettingStore.GetDecimalSetting(Messages.BRB(), 6m, null), 2);
        settings[Messages.BRX()] = FormatNumber(SettingStore.GetDecimalSetting(Messages.BRb(), 1m, null), 2);
        settings[Messages.BRx()] = FormatBool(BillAllocator.IsMixExempt(null));
        settings[Messages.BRY()] = FormatBool(VoucherRateService.IsWithinWindow(null));
        settings[Messages.BEX()] = FormatBool(WagesToggle.IsWagesEnabled(null));
        settings[Messages.BRy()] = FormatBool(TableCache.IsAutoSend());
        // Only the cash account list passes pickFirst, so an empty saved choice falls to the first
        // loaded name. The wage lists stay empty instead.
        SetLedgerOptions(Messages.ny(), company, CashAccounts.AccountSources, CashAccounts.SelectAccount(null), true);
        SetLedgerOptions(Messages.BRZ(), company, WageGroups, WageAccounts.ResolveWageAccount(Messages.avB(), Messages.s(), null), false);
        SetLedgerOptions(Messages.BRz(), company, WageGroups, WageAccounts.ResolveWageAccount(Messages.avC(), Messages.s(), null), false);
        SetCandidateOptions(Messages.HC(), GstCandidateStore.GetCgstCandidates(null), GstLedgers.FindCgstLedgerName(null));
        SetCandidateOptions(Messages.Hc(), GstCandidateStore.GetSgstCandidates(null), GstLedgers.FindSgstLedgerName(null));
        SetCandidateOptions(Messages.BrA(), GstCandidateStore.GetRoundOffCandidates(null), GstLedgers.FindRoundOffLedgerName(null));
        SetCandidateOptions(Messages.vF(), GstCandidateStore.GetCessCandidates(null), GstLedgers.FindCessLedgerName(null));
        rateSummary = BuildRateSummary();
        // Each voucher slot offers the names loaded for its type and preselects the account
        // resolved from that type's code.
        for (int i = 0; i < VoucherTypeNames.Length; i++)
        {
            SetCandidateOptions(
                Messages.Bra() + i.ToString(),
                VoucherLookup.LoadNamesByPair(company, VoucherTypeNames[i]),
                VoucherLookup.ResolveAccountName(VoucherTypes.ResolveCode(VoucherTypeNames[i]), VoucherTypeNames[i], company));
        }
        LoadLicenseStatus();
        initial = new Dictionary<string, string>(settings, StringComparer.Ordinal);
    }

    /// <summary>
    /// Rounds first and then clamps to 0..100000000, so -5 gives 0. Math.Round rounds midpoints to
    /// even, so 2.345 at two places gives 2.34 and 12.5 at zero places gives 12. Every nonzero
    /// decimals value uses the same Messages.nX() format.
    /// </summary>
    private static string FormatNumber(decimal value, int decimals)
    {
        decimal clamped = Math.Min(100000000m, Math.Max(0m, Math.Round(value, decimals)));
        return clamped.ToString(decimals == 0 ? Messages.nU() : Messages.nX(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Toggles are compared against Messages.nt() everywhere, so any other stored string reads as
    /// off.
    /// </summary>
    private static string FormatBool(bool value)
    {
        if (!value) return Messages.nU();
        return Messages.nt();
    }

    /// <summary>
    /// A load failure is swallowed and gives an empty name list. If the saved choice isn't among
    /// the names, it is kept at the top of the list so it isn't lost. Example: names [Cash, Bank]
    /// and current "Petty" give [Petty, Cash, Bank], and optionEnabled lacks Petty, so WriteOption
    /// flags it.
    /// </summary>
    private void SetLedgerOptions(string key, string company, string[] groups, string? current, bool pickFirst)
    {
        List<string> names = new();
        try
        {
            names = LedgerStore.LoadNamesInGroups(company, groups);
        }
        catch
        {
        }
        optionEnabled[key] = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        current = (current ?? Messages.s()).Trim();
        List<string> options = new(names);
        if (current.Length > 0 && !options.Contains(current, StringComparer.OrdinalIgnoreCase))
            options.Insert(0, current);
        if (current.Length == 0 && pickFirst && options.Count > 0)
            current = options[0];
        optionLists[key] = options;
        settings[key] = current;
    }

    /// <summary>
    /// The current value is matched case-insensitively, and the setting takes the option's own
    /// spelling. With no match or no current value, the first option is chosen. An empty list gives
    /// Messages.s().
    /// </summary>
    private void SetCandidateOptions(string key, List<string> candidates, string? current)
    {
        List<string> options = GstCandidateStore.AddUniqueFirst(candidates, current).ToList();
        optionLists[key] = options;
        string trimmed = (current ?? Messages.s()).Trim();
        int index = trimmed.Length == 0 ? -1 : options.FindIndex(name => string.Equals(name, trimmed, StringComparison.OrdinalIgnoreCase));
        if (index < 0 && options.Count > 0)
            index = 0;
        settings[key] = index >= 0 ? options[index] : Messages.s();
    }

    private void LoadLicenseStatus()
    {
        string text = LicenseManager.DescribeLicenseStatus();
        DateTime? expiry = LicenseManager.GetKeyExpiryDate();
        // TimeSpan.Days truncates toward zero. An expiry 10 days ahead gives 10, and a past expiry
        // gives a negative count, which still counts as expiring.
        int? daysLeft = expiry.HasValue ? (expiry.Value - DateTime.Today).Days : null;
        bool expiring = daysLeft.HasValue && daysLeft.Value <= 30;
        if (expiring)
        {
            // A negative count appends Messages.BrB(). Otherwise the count is written out, with
            // Messages.BY() added only when the count isn't exactly 1.
            text += daysLeft!.Value < 0
                ? Messages.BrB()
                : $"{Messages.Bnq()}{daysLeft}{Messages.BcG()}{(daysLeft.GetValueOrDefault() == 1 ? Messages.s() : Messages.BY())}{Messages.Brb()}";
        }
        LicenseManager.GracePeriodInfo grace = LicenseManager.GetGracePeriodInfo();
        licenseText = text;
        // For a licensed state, the hint depends on whether at most one day of trial remains. For
        // an unlicensed state, a hint appears only when expiring.
        licenseHint = grace.IsLicensed
            ? (grace.RemainingTrial <= TimeSpan.FromDays(1) ? Messages.BEk() : Messages.BdP())
            : (expiring ? Messages.BdP() : Messages.s());
        // A suspended state overrides the text and hint built above, but the expiry flag and key
        // state are still set below.
        if (LicenseNotifier.IsSuspended)
        {
            licenseText = Messages.BrC();
            licenseHint = Messages.s();
        }
        licenseExpiring = expiring;
        licenseKeyState = string.IsNullOrEmpty(LicenseManager.GetStoredKey()) ? Messages.BrD() : Messages.Brc();
    }

    /// <summary>
    /// The live device refresh starts only after connection. The connected flag lets the visibility
    /// and activation handlers refresh later.
    /// </summary>
    protected override void OnConnected()
    {
        connected = true;
        StartStatusRefresh();
        Form? hostForm = FindForm();
        if (hostForm is not null && !activatedHooked)
        {
            activatedHooked = true;
            hostForm.Activated += OnHostFormActivated;
        }
    }

    private void StartStatusRefresh()
    {
        Task.Run(new Action(RefreshDeviceStatus));
    }

    /// <summary>
    /// Called from the thread pool. BeginInvoke throws InvalidOperationException when the control
    /// has no window handle, and then this status update is dropped.
    /// </summary>
    private void PostDeviceStatus((bool, int) status, string? email)
    {
        try
        {
            BeginInvoke(new Action(() =>
            {
                devicesEnabled = status.Item1;
                deviceLimit = status.Item2;
                accountEmail = email ?? Messages.s();
                base.Refresh();
            }));
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// The flag blocks a second fetch until OpenLink clears it, or until FetchManageLink clears it
    /// when marshalling fails.
    /// </summary>
    private void OpenManageLink()
    {
        if (linkOpening) return;
        linkOpening = true;
        Task.Run(new Action(FetchManageLink));
    }

    /// <summary>
    /// Drops entries whose first item equals Messages.iy(), groups the rest by rate in ascending
    /// order, and joins each group's third items, ordered by first item. Example: (x, 5, A), (y,
    /// 12, B), (z, 5, C) gives one group for 5 with A then C, and one group for 12 with B. No rates
    /// gives Messages.s().
    /// </summary>
    private static string BuildRateSummary()
    {
        List<(string, double, string)> rates = RateCalculator.LoadRateLedgers(null)
            .Where(rate => rate.Item1 != Messages.iy())
            .ToList();
        if (rates.Count == 0) return Messages.s();
        IEnumerable<string> groups = rates
            .GroupBy(rate => rate.Item2)
            .OrderBy(group => group.Key)
            .Select(group => ValueFormatter.ffx(group.Key) + Messages.By() + string.Join(Messages.fp(), group.OrderBy(rate => rate.Item1).Select(rate => rate.Item3)));
        return Messages.Brd() + string.Join(Messages.Bnq(), groups) + Messages.BrE();
    }

    /// <summary>
    /// Hides the base Refresh and returns the dirty flag instead: true when any key is missing from
    /// the snapshot or holds a different string. Only keys present in settings are checked.
    /// </summary>
    public new bool Refresh()
    {
        return settings.Any(entry => !initial.TryGetValue(entry.Key, out string? saved) || saved != entry.Value);
    }

    /// <summary>
    /// Returns true when nothing is unsaved, so the caller can proceed. Otherwise it stores
    /// onLeave, opens at most one prompt and returns false. OnUnsavedPromptClosed decides later
    /// whether onLeave runs.
    /// </summary>
    public new bool AddActiveChanged(Action onLeave)
    {
        if (!Refresh()) return true;
        pendingNavigation = onLeave;
        if (confirmPending) return false;
        confirmPending = true;
        PostWithReply(Messages.Bre(), Messages.BrF(), Messages.BeP(), Messages.Brf(), Messages.BrG(), false, OnUnsavedPromptClosed);
        return false;
    }

    protected override void WriteState(Utf8JsonWriter writer)
    {
        writer.WriteString(Messages.Brg(), Messages.awb());
        writer.WriteBoolean(Messages.BrH(), Refresh());
        writer.WriteStartObject(Messages.Brh());
        writer.WriteString(Messages.Ps(), licenseText);
        writer.WriteString(Messages.BOv(), licenseHint);
        writer.WriteBoolean(Messages.BrI(), licenseExpiring);
        writer.WriteString(Messages.aZP(), licenseKeyState);
        writer.WriteEndObject();
        writer.WriteString(Messages.Bri(), rateSummary);
        // The device block is written only when devices are enabled. Otherwise the property is an
        // explicit JSON null.
        if (devicesEnabled)
        {
            writer.WriteStartObject(Messages.BI());
            writer.WriteNumber(Messages.BrJ(), deviceLimit);
            writer.WriteString(Messages.agu(), accountEmail ?? Messages.s());
            writer.WriteStartArray(Messages.aa());
            foreach (DeviceRegistry.Device device in DeviceRegistry.GetDevices())
            {
                writer.WriteStartObject();
                // An unset LastSeen, equal to default(DateTime), is written as Messages.s()
                // instead of a formatted date.
                writer.WriteString(Messages.Brj(), device.LastSeen == default(DateTime)
                    ? Messages.s()
                    : device.LastSeen.ToString(Messages.BrK(), CultureInfo.InvariantCulture).Replace(Messages.aXI(), Messages.Brk()).Replace(Messages.aXi(), Messages.BrL()));
                writer.WriteString(Messages.w(), device.Name);
                writer.WriteString(Messages.x(), device.Kind);
                writer.WriteString(Messages.Y(), device.Serial);
                writer.WriteNumber(Messages.aIp(), device.Rank);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        else
        {
            writer.WriteNull(Messages.BI());
        }
        writer.WriteStartObject(Messages.BlR());
        // Plain value keys. Every key listed here must be set by Build, because the indexer is
        // used.
        foreach (string key in new[] { Messages.ag(), Messages.Ben(), Messages.BPh(), Messages.BRu(), Messages.BRs(), Messages.BL(), Messages.BRV(), Messages.BRv(), Messages.BOT(), Messages.BRW(), Messages.BRw(), Messages.BRX() })
        {
            writer.WriteStartObject(key);
            writer.WriteString(Messages.eR(), settings[key]);
            writer.WriteEndObject();
        }
        foreach (string key in new[] { Messages.ny(), Messages.BRZ(), Messages.BRz(), Messages.HC(), Messages.Hc(), Messages.BrA(), Messages.vF(), Messages.BRR() })
        {
            WriteOption(writer, key);
        }
        WriteCreditParties(writer);
        WriteExcludedParties(writer);
        foreach (string key in ToggleKeys)
        {
            writer.WriteBoolean(key, settings[key] == Messages.nt());
        }
        writer.WriteEndObject();
        // The voucher slots are written as an array in the same index order as VoucherTypeNames.
        writer.WriteStartArray(Messages.Bra());
        for (int i = 0; i < VoucherTypeNames.Length; i++)
        {
            writer.WriteStartObject();
            writer.WriteString(Messages.BG(), VoucherTypeNames[i] + Messages.Brl());
            writer.WriteString(Messages.eR(), settings[Messages.Bra() + i.ToString()]);
            WriteOptionList(writer, Messages.Bra() + i.ToString());
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// The validity flag is written only for keys with an optionEnabled entry, meaning the cash and
    /// wage ledgers. An empty value counts as valid.
    /// </summary>
    private void WriteOption(Utf8JsonWriter writer, string key)
    {
        writer.WriteStartObject(key);
        writer.WriteString(Messages.eR(), settings[key]);
        WriteOptionList(writer, key);
        if (optionEnabled.TryGetValue(key, out HashSet<string>? known))
        {
            writer.WriteBoolean(Messages.BrM(), settings[key].Length == 0 || known.Contains(settings[key]));
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Skips empty entries and case-insensitive duplicates, keeping the first spelling. A key with
    /// no list still gets an empty array.
    /// </summary>
    private void WriteOptionList(Utf8JsonWriter writer, string key)
    {
        writer.WriteStartArray(Messages.PF());
        if (optionLists.TryGetValue(key, out List<string>? options))
        {
            foreach (string option in options.Where(option => !string.IsNullOrEmpty(option)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                writer.WriteStringValue(option);
            }
        }
        writer.WriteEndArray();
    }

    protected override void OnMessage(string type, string payload)
    {
        if (type == Messages.BEd())
        {
            // The payload is split at its first colon, so the value may contain colons: "k:1:2"
            // gives key "k" and value "1:2". A payload with no colon, or one that starts with a
            // colon, is ignored, but the panel is still refreshed.
            int separator = payload.IndexOf(':');
            if (separator > 0)
                ApplyValue(payload.Substring(0, separator), payload.Substring(separator + 1));
            base.Refresh();
            return;
        }
        // Only one other message type is handled. Its payload names the action, and an unknown
        // action just refreshes.
        if (type != Messages.Bdo()) return;
        if (payload == Messages.Brm())
            ApplyLicenseKey();
        else if (payload == Messages.BrN())
            PersistSettings(true);
        else if (payload == Messages.aZP())
            RestartLicenseNotifier(true);
        else if (payload == Messages.Brn())
            RestartLicenseNotifier(false);
        else if (payload == Messages.BrO())
            RunGstImport();
        else if (payload == Messages.Bro())
            OpenManageLink();
        else if (payload == Messages.BrP())
            Task.Run(new Action(AccountSession.SignOut)).ContinueWith(OnSignOutCompleted);
        base.Refresh();
    }

    /// <summary>
    /// Each branch validates its own kind of key. Text that fails to parse, or a name that doesn't
    /// match, leaves the previous value unchanged. Every occurrence of Messages.Eg() is removed
    /// before numbers are parsed.
    /// </summary>
    private void ApplyValue(string key, string? value)
    {
        string text = (value ?? Messages.s()).Trim();
        if (DecimalKeys.Contains(key))
        {
            if (decimal.TryParse(text.Replace(Messages.Eg(), Messages.s()), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount))
                settings[key] = FormatNumber(amount, 2);
        }
        else if (key == Messages.BOT())
        {
            if (decimal.TryParse(text.Replace(Messages.Eg(), Messages.s()), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal percent))
                settings[key] = FormatNumber(Math.Min(100m, percent), 0);
        }
        else if (key == Messages.BRs())
        {
            if (decimal.TryParse(text.Replace(Messages.Eg(), Messages.s()), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal rate))
                settings[key] = FormatNumber(Math.Clamp(rate, 0m, 20m), 2);
        }
        else if (key == Messages.Brp())
        {
            // The first two characters of the text act as the command, and the trimmed remainder
            // is the name. An add takes effect only for an allowed party and stores that party's
            // spelling. A remove works for any name, so stale exclusions can still be cleared.
            bool add = text.StartsWith(Messages.BrQ(), StringComparison.Ordinal);
            string name = text.Length > 2 ? text.Substring(2).Trim() : Messages.s();
            HashSet<string> excluded = new(VoucherSettings.SplitLines(settings[Messages.BRS()]), StringComparer.OrdinalIgnoreCase);
            string? match = allowedParties.FirstOrDefault(party => string.Equals(party, name, StringComparison.OrdinalIgnoreCase));
            if (add && match != null)
                excluded.Add(match);
            else if (!add)
                excluded.RemoveWhere(party => string.Equals(party, name, StringComparison.OrdinalIgnoreCase));
            settings[Messages.BRS()] = VoucherSettings.JoinNames(excluded);
        }
        else if (key == Messages.Brq())
        {
            bool add = text.StartsWith(Messages.BrQ(), StringComparison.Ordinal);
            string name = text.Length > 2 ? text.Substring(2).Trim() : Messages.s();
            // FirstOrDefault on a value tuple yields a default tuple whose Name is null, so an
            // unknown debtor leaves the selection untouched.
            string? match = debtorOutstandings.FirstOrDefault(row => string.Equals(row.Name, name, StringComparison.OrdinalIgnoreCase)).Name;
            if (match != null)
            {
                HashSet<string> selected = new(VoucherSettings.SplitLines(settings[Messages.BRr()]), StringComparer.OrdinalIgnoreCase);
                if (add)
                    selected.Add(match);
                else
                    selected.Remove(match);
                settings[Messages.BRr()] = VoucherSettings.JoinNames(selected);
            }
        }
        else if (key == Messages.BrR())
        {
            // Messages.aqn() selects every debtor with a positive outstanding. Any other text
            // clears the selection.
            settings[Messages.BRr()] = text == Messages.aqn()
                ? VoucherSettings.JoinNames(debtorOutstandings.Where(row => row.Outstanding > 0d).Select(row => row.Name))
                : Messages.s();
        }
        else if (ToggleKeys.Contains(key))
        {
            settings[key] = text == Messages.nt() ? Messages.nt() : Messages.nU();
        }
        else if (key == Messages.ag() || key == Messages.BL())
        {
            // These two are stored as typed after trimming. They are applied only later, by
            // ApplyLicenseKey or PersistSettings.
            settings[key] = text;
        }
        else if (optionLists.TryGetValue(key, out List<string>? options))
        {
            // A non-empty value that isn't in the list is ignored. Empty text clears the choice.
            string? match = options.FirstOrDefault(option => string.Equals(option, text, StringComparison.OrdinalIgnoreCase));
            if (match != null || text.Length == 0)
                settings[key] = match ?? Messages.s();
        }
    }

    private void ApplyLicenseKey()
    {
        // When ActivationStore.SetServerAddress rejects the typed value, an error is posted and the settings stay
        // as they are.
        if (!ActivationStore.SetServerAddress(settings[Messages.ag()]))
        {
            Post(Messages.Brr(), DescribeKey(settings[Messages.ag()]), true);
            return;
        }
        PageFetcher.BaseUrl = ActivationStore.GetServerAddress();
        // The value is written into the snapshot as well, so the key field no longer counts as
        // unsaved.
        settings[Messages.ag()] = initial[Messages.ag()] = PageFetcher.BaseUrl;
        Post(Messages.BnI(), Messages.BrS(), false);
    }

    /// <summary>
    /// Toggles are written only when they differ from the stored state. Blank GST ledgers are
    /// skipped. Build then reloads everything and resets the snapshot, so anything a store didn't
    /// accept reverts on screen. A rejected key posts an error instead of the success notice.
    /// notify is false when saving from the unsaved-changes prompt.
    /// </summary>
    public void PersistSettings(bool notify)
    {
        string company = SqliteStore.GetValue(Messages.J()) ?? Messages.s();
        bool wagesEnabled = settings[Messages.BEX()] == Messages.nt();
        bool mixExempt = settings[Messages.BRx()] == Messages.nt();
        bool withinWindow = settings[Messages.BRY()] == Messages.nt();
        bool autoSend = settings[Messages.BRy()] == Messages.nt();
        if (wagesEnabled != WagesToggle.IsWagesEnabled(null))
            WagesToggle.SetWagesEnabled(wagesEnabled, null);
        if (mixExempt != BillAllocator.IsMixExempt(null))
            BillAllocator.SetMixExempt(mixExempt, null);
        if (withinWindow != VoucherRateService.IsWithinWindow(null))
            VoucherRateService.SetWithinWindow(withinWindow, null);
        if (autoSend != TableCache.IsAutoSend())
            TableCache.SetAutoSend(autoSend);
        string licenseKey = settings[Messages.ag()];
        // The result is checked only after all other settings are saved, so a rejected key doesn't
        // block the rest of the save.
        bool keySaved = ActivationStore.SetServerAddress(licenseKey);
        PageFetcher.BaseUrl = ActivationStore.GetServerAddress();
        settings[Messages.ag()] = PageFetcher.BaseUrl;
        SettingStore.SetSetting(Messages.f(), settings[Messages.Ben()], null);
        SettingStore.SetSetting(Messages.aUJ(), settings[Messages.BRu()], null);
        SaveBillingSettings();
        CashAccounts.SaveDefaultAccount(settings[Messages.ny()], null);
        SaveGstLedger(Messages.aOt(), settings[Messages.HC()]);
        SaveGstLedger(Messages.aOU(), settings[Messages.Hc()]);
        SaveGstLedger(Messages.aOV(), settings[Messages.BrA()]);
        SaveGstLedger(Messages.aOu(), settings[Messages.vF()]);
        for (int i = 0; i < VoucherTypeNames.Length; i++)
        {
            string slotKey = Messages.Bra() + i.ToString();
            string code = VoucherTypes.ResolveCode(VoucherTypeNames[i]);
            string selected = settings[slotKey];
            // A slot is written only when it changed, or when the type already has a stored value,
            // and only if the selection still exists among that type's names.
            bool changed = !initial.TryGetValue(slotKey, out string? saved) || saved != selected;
            bool hasStored = SettingStore.GetSetting(code, Messages.s(), company).Trim().Length > 0;
            if (changed || hasStored)
            {
                if (VoucherLookup.LoadNamesByPair(company, VoucherTypeNames[i]).Exists(name => name.Equals(selected, StringComparison.OrdinalIgnoreCase)))
                    SettingStore.SetSetting(code, selected, company);
            }
        }
        string group = settings[Messages.BL()];
        // A company-specific value takes precedence over the general one. Choosing a group equal
        // to this default, or leaving it empty, saves Messages.s() for the company.
        string defaultGroup = ColumnFormatter.c(SqliteStore.GetValue(Messages.Brs() + company.Trim()) ?? SqliteStore.GetValue(Messages.cw()) ?? Messages.s()).Trim();
        if (group.Length == 0 || string.Equals(group, defaultGroup, StringComparison.OrdinalIgnoreCase))
            LedgerStore.SaveSetting(Messages.s(), company);
        else
            LedgerStore.SaveSetting(group, company);
        SettingStore.SetSetting(Messages.arN(), settings[Messages.BRV()], null);
        SettingStore.SetSetting(Messages.arn(), settings[Messages.BRv()], null);
        SettingStore.SetSetting(Messages.aUt(), settings[Messages.BOT()], null);
        SettingStore.SetSetting(Messages.BRa(), settings[Messages.BRW()], null);
        SettingStore.SetSetting(Messages.BRB(), settings[Messages.BRw()], null);
        SettingStore.SetSetting(Messages.BRb(), settings[Messages.BRX()], null);
        WageAccounts.SetWageAccount(Messages.avB(), settings[Messages.BRZ()], null);
        WageAccounts.SetWageAccount(Messages.avC(), settings[Messages.BRz()], null);
        // Rebuilding picks up changes made during saving, such as a minimum reset by
        // SaveBillingSettings or a voucher slot that was left unsaved.
        Build();
        base.Refresh();
        if (!keySaved)
        {
            Post(Messages.BrT(), DescribeKey(licenseKey) + Messages.Brt(), true);
            return;
        }
        if (notify)
            Post(Messages.BrU(), Messages.Bru(), false);
    }

    /// <summary>
    /// A blank choice is skipped, so clearing a GST ledger here leaves the stored one unchanged.
    /// </summary>
    private static void SaveGstLedger(string role, string ledger)
    {
        if (!string.IsNullOrWhiteSpace(ledger))
            GstLedgers.SaveLedger(role, ledger.Trim(), null);
    }

    private static string DescribeKey(string? key)
    {
        return Messages.bg() + (key ?? Messages.s()).Trim() + Messages.BrV();
    }

    private void RestartLicenseNotifier(bool force)
    {
        // Created once on first use and reused for later restarts.
        licenseNotifier ??= new LicenseNotifier(this, OnLicenseActivated, OnLicenseStateChanged);
        licenseNotifier.Restart(force, null);
    }

    /// <summary>
    /// Without a stored company, a notice is posted and no job starts. The job reports one progress
    /// message and returns the importer's result to HandleImportResult.
    /// </summary>
    private void RunGstImport()
    {
        string? company = SqliteStore.GetValue(Messages.J());
        if (string.IsNullOrWhiteSpace(company))
        {
            Post(Messages.Brv(), Messages.BqZ(), false);
            return;
        }
        StartJob(
            Messages.BrW(),
            0,
            new Func<IProgress<TaskModels.ProgressReport>, CancellationToken, object>((progress, cancellation) =>
            {
                TaskModels.ProgressReport report = new();
                report.Message = Messages.Byv();
                progress.Report(report);
                return GstImporter.ImportGstData(company);
            }),
            new Action<TaskModels.TaskResult>(result => HandleImportResult(result, company)));
    }

    /// <summary>
    /// A cancelled job posts nothing. Otherwise the candidate lists are refreshed from the import,
    /// and an empty list falls back to the single matching value. These settings change but the
    /// snapshot does not, so imported choices stay unsaved until PersistSettings runs.
    /// </summary>
    private void HandleImportResult(TaskModels.TaskResult result, string company)
    {
        if (result.IsCancelled) return;
        ExportOptions? options = result.Value as ExportOptions;
        if (result.HasFailed || options == null)
        {
            Post(Messages.ByW(), result.ErrorMessage ?? Messages.BUp(), true);
            return;
        }
        if (!options.GetEnabled())
        {
            Post(Messages.ByW(), options.GetReportTitle() ?? Messages.s(), true);
            return;
        }
        SetCandidateOptions(Messages.HC(), OrFallback(options.GetIncludedTaxes(), options.GetExportFolder()), options.GetExportFolder());
        SetCandidateOptions(Messages.Hc(), OrFallback(options.GetCategoryNames(), options.GetFileNamePattern()), options.GetFileNamePattern());
        SetCandidateOptions(Messages.BrA(), OrFallback(options.GetLedgerNames(), options.GetDateFormat()), options.GetDateFormat());
        // The cess list keeps the current cess setting as its preferred value, because the import
        // supplies no single value for it.
        SetCandidateOptions(Messages.vF(), options.GetExcludedTaxes() ?? new List<string>(), settings[Messages.vF()]);
        rateSummary = BuildRateSummary();
        // Any list with more than one entry switches the footer to Messages.ByY().
        bool multiple = (options.GetIncludedTaxes()?.Count ?? 0) > 1
            || (options.GetCategoryNames()?.Count ?? 0) > 1
            || (options.GetLedgerNames()?.Count ?? 0) > 1;
        string header = $"{Messages.Byw()}{settings[Messages.HC()]}{Messages.ByX()}{settings[Messages.Hc()]}{Messages.Byx()}{settings[Messages.BrA()]}";
        string groupName = ColumnFormatter.c(options.GetCurrency() ?? Messages.s()).Trim();
        string footer = string.Concat(multiple ? Messages.ByY() : Messages.atw(), Messages.Byy());
        if (groupName.Length == 0)
        {
            Post(Messages.ByZ(), string.Concat(header, footer), false);
            return;
        }
        LedgerStore.SaveActiveSetting(groupName, company);
        string current = LedgerStore.ReadSetting(company);
        // When the company already has a different group stored, the user chooses between the two.
        // The reply Messages.vm() clears the company value, and every reply shows the result.
        if (current.Length > 0 && !string.Equals(current, groupName, StringComparison.OrdinalIgnoreCase))
        {
            PostWithReply(
                Messages.BKb(),
                $"{Messages.BKC()}{groupName}{Messages.BKc()}{current}{Messages.BKD()}",
                string.Concat(Messages.BKd(), current, Messages.bg()),
                string.Concat(Messages.BKE(), groupName, Messages.BKe()),
                null,
                false,
                new Action<string>(reply =>
                {
                    if (reply == Messages.vm())
                        LedgerStore.SaveSetting(Messages.s(), company);
                    ShowImportResult(header, footer);
                }));
            return;
        }
        ShowImportResult(header, footer);
    }

    private void ShowImportResult(string header, string footer)
    {
        // Reloaded into both dictionaries, so the group that the import set doesn't count as an
        // unsaved edit.
        settings[Messages.BL()] = initial[Messages.BL()] = LedgerStore.ResolveGroupName(null);
        Post(Messages.ByZ(), string.Concat(header, Messages.BKl(), settings[Messages.BL()], footer), false);
    }

    /// <summary>
    /// A null or empty list becomes a single-entry list. Example: null with "Round Off" gives
    /// ["Round Off"]. With no fallback either, the entry is Messages.s().
    /// </summary>
    private static List<string> OrFallback(List<string>? candidates, string? fallback)
    {
        if (candidates == null || candidates.Count <= 0)
            return new List<string> { fallback ?? Messages.s() };
        return candidates;
    }

    /// <summary>
    /// Tick runs only when nothing is unsaved, so pending edits survive hiding and showing the
    /// panel.
    /// </summary>
    private void OnVisibleChanged(object? sender, EventArgs e)
    {
        if (Visible && !Refresh())
            Tick();
    }

    /// <summary>
    /// Shows the cached status right away, then starts a live fetch.
    /// </summary>
    private void OnPanelVisibleChangedForActivation(object? sender, EventArgs e)
    {
        if (Visible && connected)
        {
            LoadDeviceStatus();
            StartStatusRefresh();
        }
    }

    private void OnHostFormActivated(object? sender, EventArgs e)
    {
        if (Visible && connected)
            StartStatusRefresh();
    }

    /// <summary>
    /// Runs on the thread pool. With a known status, it first posts the stored email. It then posts
    /// again only if the account lookup returns an email that differs ignoring case. A stored "a@x"
    /// against a fetched "A@X" posts once. An unauthorized lookup yields Messages.s().
    /// </summary>
    private void RefreshDeviceStatus()
    {
        (bool, int)? status = DeviceRegistry.FetchStatus();
        if (status.HasValue)
        {
            string email = AccountSession.HasToken() ? AccountSession.ReadStoredEmail() : Messages.s();
            PostDeviceStatus(status.Value, email);
            if (!AccountSession.HasToken()) return;
            AccountSession.AccountInfo? info = AccountSession.FetchAccountInfo(out _, out bool unauthorized, false);
            string latest = info == null
                ? (unauthorized ? Messages.s() : email)
                : info.Email ?? Messages.s();
            if (!string.Equals(latest, email, StringComparison.OrdinalIgnoreCase))
                PostDeviceStatus(status.Value, latest);
            return;
        }
        // With no status, a verified account enables devices, passing account.UserId, or 0 when
        // absent, as the second value.
        if (!AccountSession.HasToken()) return;
        AccountSession.AccountInfo? account = AccountSession.FetchAccountInfo(out _, out _, true);
        if (account == null || !account.IsVerified) return;
        DeviceRegistry.SetStatus(true, account.UserId.GetValueOrDefault());
        PostDeviceStatus((true, account.UserId.GetValueOrDefault()), account.Email);
    }

    /// <summary>
    /// Runs on the thread pool. With a stored token, Messages.ab() replaces a failed request. If
    /// marshalling fails, OpenLink never runs, so the flag is cleared here.
    /// </summary>
    private void FetchManageLink()
    {
        string? url = DeviceRegistry.RequestAuthToken(out string? error);
        if (url == null && AccountSession.HasToken())
        {
            url = Messages.ab();
            error = null;
        }
        try
        {
            BeginInvoke(new Action(() => OpenLink(url, error)));
        }
        catch (InvalidOperationException)
        {
            linkOpening = false;
        }
    }

    /// <summary>
    /// The flag is cleared first, so a failed open still allows another attempt. A shell-execute
    /// failure is logged and posted instead of thrown.
    /// </summary>
    private void OpenLink(string? url, string? error)
    {
        linkOpening = false;
        if (url == null)
        {
            Post(Messages.ByT(), error!, true);
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.Byt(), ex);
            Post(Messages.ByU(), ex.Message, true);
            return;
        }
        Post(Messages.Byu(), Messages.ByV(), false);
    }

    /// <summary>
    /// Messages.aEA() cancels, dropping the pending navigation. Messages.ar() saves without a
    /// success notice. Any other reply calls Tick. Except on cancel, the stored navigation then
    /// runs.
    /// </summary>
    private void OnUnsavedPromptClosed(string reply)
    {
        confirmPending = false;
        Action? next = pendingNavigation;
        pendingNavigation = null;
        if (reply == Messages.aEA()) return;
        if (reply == Messages.ar())
            PersistSettings(false);
        else
            Tick();
        next?.Invoke();
    }

    /// <summary>
    /// Marshals to the UI thread. If the window handle is gone, the sign-out notice is dropped.
    /// </summary>
    private void OnSignOutCompleted(Task task)
    {
        try
        {
            BeginInvoke(new Action(OnSignedOut));
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Clears the email right away, then fetches the live status so the device block reflects the
    /// signed-out state.
    /// </summary>
    private void OnSignedOut()
    {
        accountEmail = Messages.s();
        Post(Messages.Brw(), Messages.BrX(), false);
        StartStatusRefresh();
    }

    /// <summary>
    /// Tells the host form about the trial status only when the host is a MainForm, then rebuilds
    /// the licence fields.
    /// </summary>
    private void OnLicenseActivated()
    {
        (FindForm() as MainForm)?.NotifyTrialStatus();
        LoadLicenseStatus();
        base.Refresh();
    }

    private void OnLicenseStateChanged()
    {
        LoadLicenseStatus();
        base.Refresh();
    }
}
