/*
 * Runs a seven-step load of one company's data and gathers everything into a SyncSnapshot.
 * BuildReport checks the name against the cached company list, then imports header fields,
 * parties, ledgers and stock. It then picks the outgoing and incoming companies, derives date
 * ranges and expense balances, and counts rows. ResolveCompanies and PickCompany choose the
 * company pair from saved settings, detected ledger names, an optional catalogue and the static
 * PickerCallback; ResolveDateRanges and GetNewestDate turn per-company newest dates into period
 * bounds through one shared DateRangeState. Many steps also write through SettingStore, so a load
 * changes stored settings. The smaller public methods rerun single steps and, after logging,
 * return false or an empty result on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Reconciliation;
using WebHost;
using Messages = Resources.Messages;
using PeriodBounds = Reconciliation.DateRanges.PeriodBounds;
using ProgressReport = WebHost.TaskModels.ProgressReport;

namespace Reporting2
{
    /// <summary>
    /// Loads the data for a company and performs the full load pipeline, returning a
    /// populated SyncSnapshot. Does not interact with the UI directly; uses the
    /// supplied progress callback to relay status updates.
    /// </summary>
    public static class ReportService
    {
        /// <summary>
        /// Number of steps in the load pipeline, used for progress reporting.
        /// </summary>
        public const int ProgressTotal = 7;
        /// <summary>
        /// Static and shared by every call. It receives the outgoing and incoming candidate lists
        /// and returns the chosen pair. ResolveCompanies consults it only when either list holds
        /// more than one candidate, and uses its answer only when both returned names are
        /// non-blank. When it is null, resolution falls back to keyword matching in PickCompany.
        /// </summary>
        public static Func<List<string>, List<string>, (string EffectiveOutCompany, string EffectiveInCompany)>? PickerCallback { get; set; }

        /// <summary>
        /// Performs the full load pipeline for the specified company data.
        /// </summary>
        /// <param name="sFilePath">
        /// Name of the company data to load; it must be among the cached company names.
        /// </param>
        /// <param name="progress">
        /// Optional progress callback. Receives the current step number (1 to 7),
        /// a short step description, and an optional detail line.
        /// </param>
        /// <param name="ct">
        /// Cancellation token checked between pipeline stages so the caller can abort the load.
        /// </param>
        /// <returns>
        /// A SyncSnapshot with all parsed and computed state. Check the Success property
        /// to determine whether the data was loaded successfully.
        /// </returns>
        public static SyncSnapshot BuildReport(
            string? sFilePath,
            IProgress<ProgressReport>? progress = null,
            CancellationToken ct = default)
        {
            // Local helper: fires the progress callback only when one was supplied,
            // so each step reads as a single readable call rather than a null-check + construction.
            void Report(int iStep, string sStepDescription, string? sDetail = null)
            {
                // Without a callback nothing is allocated, so the pipeline runs the same with or
                // without a listener.
                if (progress is null) return;

                // Total is always ProgressTotal, so a listener sees "step n of 7" whatever the
                // step.
                progress.Report(new ProgressReport
                {
                    Current = iStep,
                    Total = ProgressTotal,
                    Message = sStepDescription,
                    Detail = sDetail
                });
            }

            // Relays a nested importer's progress as the given pipeline step.
            void Forward(int iStep, ProgressReport stepReport)
            {
                // Forward has the same null guard, so a nested importer may always be handed a
                // Progress wrapper.
                if (progress is null) return;

                // Only the nested Message and Detail are kept; the nested Current and Total are
                // replaced by the pipeline step, so the overall bar stays on step 3 or 5 while an
                // importer runs.
                progress.Report(new ProgressReport
                {
                    Current = iStep,
                    Total = ProgressTotal,
                    Message = stepReport.Message,
                    Detail = stepReport.Detail
                });
            }

            // Used only to decide whether the revenue defaults below are written; it holds true
            // only when ResolveStatus for this file and company returns Cancelled.
            bool IsUpToDate(string sCompanyName)
            {
                return RecordCodec.ResolveStatus(sFilePath, sCompanyName) == RecordCodec.ResolutionKind.Cancelled;
            }

            // The snapshot exists before any check, so every exit path returns a snapshot instead
            // of throwing, and callers test Success.
            SyncSnapshot result = new SyncSnapshot();
            ItemLedgers.ClearCache();

            // A blank name returns before the try block, so it is neither logged nor reported as
            // progress.
            if (string.IsNullOrWhiteSpace(sFilePath))
            {
                result.Success = false;
                result.ErrorMessage = Messages.aNG();
                return result;
            }

            // Any exception inside ends the load with Success false; cancellation is caught
            // separately and gets its own message.
            try
            {
                // Step 1: confirm the company is among the cached company names.
                Report(1, Messages.aTC(), Messages.aTc() + sFilePath + Messages.aTD());

                // Cancellation is cooperative: each stage polls the token once
                // so a long pass can abort cleanly between stages.
                ct.ThrowIfCancellationRequested();

                // The count is stored even when it is zero, so a caller can tell an empty cache
                // from a company that is missing from the cache.
                IReadOnlyList<string> listTallyPages = CompanyCatalog.GetCachedNames(PageFetcher.LongTimeout);
                result.OnlyPageCount = listTallyPages.Count;
                // An empty cache is treated as an error, not as "company not found".
                if (listTallyPages.Count == 0)
                {
                    throw new Exception(Messages.aTd());
                }

                // The match ignores case, so "acme" matches a cached "ACME". Only the outcome is
                // used; sFilePath is not replaced by the cached spelling.
                if (!listTallyPages.Any(m => string.Equals(m, sFilePath, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new Exception(Messages.apN() + sFilePath + Messages.aTE());
                }

                // Diagnostics are best effort: a failure here is logged and the load goes on.
                try
                {
                    // This nested block covers ImportEntries, ScanSections and RenamePages; of the
                    // first result only companyIndex is passed on.
                    Report(1, Messages.aTC(), Messages.aTe());
                    (int iCount,
                             int iYearFontSizeInPoints,
                             double Orientation,
                             string firmwareBreakRoll,
                             List<(string Firmware, string RollName, int Index)> companyIndex)
                             consolidatedResult = CacheStore.ImportEntries(sFilePath);
                    (List<(string rollName, string CompanyName, string Firmware, int Index)> commaCompanies,
                     List<(string RollName, string Label)> commaAutoDetect, string firstRoll)
                    = CacheStore.ScanSections(sFilePath);
                    // Both lists are projected into one sequence of three-string tuples. Entries
                    // from companyIndex get a fixed first element, and ScanSections rows supply
                    // their roll name first. The explicit Concat type lets the two projections
                    // join. Lines returned by RenamePages are appended to the snapshot's
                    // diagnostics.
                    result.ListlDiagnosticLines.AddRange(PageRenamer.RenamePages(sFilePath,
                               consolidatedResult.companyIndex.Select(t => (Messages.bo(), t.Firmware, t.RollName))
                               .Concat<(string, string, string)>(commaCompanies.Select(t => (t.rollName, t.CompanyName, t.Firmware)))));
                }
                catch (Exception ex)
                {
                    // The error is logged and swallowed, so the load goes on to step 2.
                    PageFetcher.LogError(Messages.aTF(), ex);
                }

                // Step 2: import the company data and take over its header fields.
                Report(2, Messages.aTf(), Messages.aTG());
                ct.ThrowIfCancellationRequested();
                // The file name is saved before ImportGstData runs, so this setting is written
                // even when the import then fails.
                SqliteStore.SetValue(Messages.J(), sFilePath);
                // The ExportOptions returned here is used throughout the rest of the pipeline: for
                // header fields, group columns, last-run dates and the alias map.
                ExportOptions rolls = GstImporter.ImportGstData(sFilePath);
                // A disabled result aborts the load; the report title is appended to the error
                // message.
                if (!rolls.GetEnabled())
                {
                    throw new Exception(Messages.aTg() + rolls.GetReportTitle());
                }

                // The three header values are copied from the import result without change; blank
                // values are kept here and filtered only when saving.
                result.AddressLine1 = rolls.GetExportFolder();
                result.AddressCity = rolls.GetFileNamePattern();
                result.AddressLine3 = rolls.GetDateFormat();
                // A null currency falls back to Messages.s() before formatting, and the formatted
                // text is trimmed, so the colour is never null.
                result.SCompanyHighlightColour = ColumnFormatter.c(rolls.GetCurrency() ?? Messages.s()).Trim();

                // A differing stored value is reported separately.
                if (result.SCompanyHighlightColour.Length > 0)
                {
                    // The colour is saved and then read back. If the stored value differs,
                    // ignoring case, the snapshot keeps the stored value and sets
                    // BLetterheadColourFromDisk; "#FF0000" against "#ff0000" raises no flag.
                    LedgerStore.SaveActiveSetting(result.SCompanyHighlightColour, sFilePath);
                    string sDiskColour = LedgerStore.ReadSetting(sFilePath);
                    if (sDiskColour.Length > 0 &&
                        !string.Equals(sDiskColour, result.SCompanyHighlightColour, StringComparison.OrdinalIgnoreCase))
                    {
                        result.SSavedCompanyColourHex = sDiskColour;
                        result.BLetterheadColourFromDisk = true;
                    }
                }

                // Blank values must not wipe previously saved ones.
                if (!string.IsNullOrWhiteSpace(result.AddressLine1))
                {
                    // Each of the three header fields is saved only when it is non-blank.
                    GstLedgers.SaveLedger(Messages.aOt(), result.AddressLine1, sFilePath);
                }

                if (!string.IsNullOrWhiteSpace(result.AddressCity))
                {
                    GstLedgers.SaveLedger(Messages.aOU(), result.AddressCity, sFilePath);
                }

                if (!string.IsNullOrWhiteSpace(result.AddressLine3))
                {
                    GstLedgers.SaveLedger(Messages.aOV(), result.AddressLine3, sFilePath);
                }

                // These detected ledger names are the candidate list for ResolveCompanies and
                // decide which saved names still count as valid.
                result.AEmployeeRoll = LedgerStore.GetLedgerNamesWithFallback(sFilePath);

                (string sOut, string sIn) = ResolveCompanies(
                                      SettingStore.GetSetting(Messages.agH(), Messages.s(), (string?)null),
                                      SettingStore.GetSetting(Messages.agh(), Messages.s(), (string?)null),
                                      result.AEmployeeRoll,
                                      PickerCallback,
                                      rolls.GetGroupColumns());
                // The saved settings below are written from the display properties, not from sOut
                // and sIn, so the next load reads them back as the saved pair.
                result.SEffectiveOutCompany = sOut;
                result.SEffectiveInCompany = sIn;
                SettingStore.SetSetting(Messages.agH(), result.SCoutDisplay, (string?)null);
                SettingStore.SetSetting(Messages.agh(), result.STranslInDisplay, (string?)null);

                // Step 3: import the parties.
                Report(3, Messages.aTH(), Messages.aTh());
                ct.ThrowIfCancellationRequested();
                // Party import progress is relayed as step 3. A false result aborts the load, with
                // the importer's error text appended.
                if (!PartyImporter.TryImport(sFilePath, out string sDateError, new Progress<ProgressReport>(p => Forward(3, p)), ct))
                {
                    throw new Exception(Messages.aTI() + sDateError);
                }

                // Step 4: import the ledgers.
                Report(4, Messages.aTi(), Messages.aTJ());
                ct.ThrowIfCancellationRequested();
                // Only the count of imported ledgers is kept on the snapshot.
                result.ILedgerImportCount = LedgerStore.ImportLedgerXml(sFilePath);

                // Step 5: import the stock records.
                Report(5, Messages.aTj(), Messages.aTK());
                ct.ThrowIfCancellationRequested();
                // The false flag differs from FetchDetails, which passes true; progress is relayed
                // as step 5, and only the record count is kept.
                List<FileRecord> listU = StockImporter.ImportStock(sFilePath, new Progress<ProgressReport>(p => Forward(5, p)), ct, false);

                result.ILateEntryCount = listU.Count;

                // Step 6 has no number comment of its own; its detail line shows both resolved
                // display names.
                Report(6, Messages.aTk(), Messages.k() + result.SCoutDisplay
                          + Messages.ez() + result.STranslInDisplay + Messages.GO());

                ct.ThrowIfCancellationRequested();

                // Start and Pivot become the late-entry range; End and Stamp become the
                // translation range. The combined range takes the earlier start and the later end.
                // For example, Start 1 Apr and End 15 Mar give 15 Mar; Pivot 30 Jun and Stamp 31
                // May give 30 Jun.
                PeriodBounds dates = ResolveDateRanges(sFilePath, result.SCoutDisplay, result.STranslInDisplay, rolls.GetLastRunTimes());
                result.DLateEntryRangeStart = dates.Start;
                result.DLateEntryRangeEnd = dates.Pivot;
                result.DTranslationRangeStart = dates.End;
                result.DTranslationRangeEnd = dates.Stamp;
                result.DCombinedDateRangeStart = dates.Start <= dates.End ? dates.Start : dates.End;
                result.DCombinedRangeEnd = dates.Stamp >= dates.Pivot ? dates.Stamp : dates.Pivot;

                // Blank names are skipped, and duplicates are removed ignoring case, so one
                // company used on both sides yields at most one alert.
                foreach (string sCompanyName in new[] { result.SCoutDisplay, result.STranslInDisplay }.Where(static s => !string.IsNullOrWhiteSpace(s))
                             .Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // A company without a last-run date is passed on as null, and one without an
                    // alias uses Messages.s(); FormatPeriodLabel returning null means no alert.
                    bool bCompanyFound = rolls.GetLastRunTimes().TryGetValue(sCompanyName, out DateTime dtNewestForCompany);
                    DateTime? dtNewestDate = bCompanyFound
                          ? (DateTime?)dtNewestForCompany
                          : null;
                    string sRoll = rolls.GetAliasMap().TryGetValue(sCompanyName, out string? sSection)
                          ? sSection
                          : Messages.s();
                    string? sAlertMessage = DateRanges.FormatPeriodLabel(sCompanyName, dtNewestDate, sRoll);
                    if (sAlertMessage is not null)
                    {
                        result.ListlAlertMessages.Add(sAlertMessage);
                    }
                }

                DateTime dtRangeStartDay = result.DCombinedDateRangeStart;
                // The combined start is moved back one day before formatting, so 15 Mar becomes 14
                // Mar. BuildSeriesMap applies the same shift, so both methods query the same
                // window.
                dtRangeStartDay = dtRangeStartDay.AddDays(-1);

                string dailyDateRangeStart = dtRangeStartDay.ToString(Messages.BU(), System.Globalization.CultureInfo.InvariantCulture);
                string dailyDateRangeEnd = result.DCombinedRangeEnd.ToString(Messages.BU(), System.Globalization.CultureInfo.InvariantCulture);

                // Expense balances for both resolved companies.
                Dictionary<string, string> expenseBalances = SettingsResolver.LoadMergedSettings(sFilePath, result.SCoutDisplay, result.STranslInDisplay, dailyDateRangeStart, dailyDateRangeEnd, rolls?.GetAliasMap());
                result.ExpenseBalances = expenseBalances;

                result.SExpenseBalanceOut = expenseBalances.TryGetValue(result.SCoutDisplay, out string? expenseOut) ? expenseOut : Messages.s();
                result.SExpenseBalanceIn = expenseBalances.TryGetValue(result.STranslInDisplay, out string? expenseIn) ? expenseIn : Messages.s();

                // A revenue default is written when the revenue value is non-blank or the
                // company's stored setting is blank, and only when IsUpToDate is false. Both a
                // global setting and the per-company default are written, with null replaced by
                // Messages.s().
                if (!string.IsNullOrWhiteSpace(result.SRevenueBalanceOut) || SettingsResolver.IsSettingBlank(result.SCoutDisplay, sFilePath))
                {
                    if (!IsUpToDate(result.SCoutDisplay))
                    {
                        SettingStore.SetSetting(Messages.aTL(), result.SRevenueBalanceOut ?? Messages.s(), (string?)null);
                        SettingsResolver.SaveDefaultSetting(result.SCoutDisplay, result.SRevenueBalanceOut ?? Messages.s());
                    }
                }

                // The same rule applies to the incoming company, under its own setting key.
                if (!string.IsNullOrWhiteSpace(result.SRevenueBalanceIn) || SettingsResolver.IsSettingBlank(result.STranslInDisplay, sFilePath))
                {
                    if (!IsUpToDate(result.STranslInDisplay))
                    {
                        SettingStore.SetSetting(Messages.aTl(), result.SRevenueBalanceIn ?? Messages.s(), (string?)null);
                        SettingsResolver.SaveDefaultSetting(result.STranslInDisplay, result.SRevenueBalanceIn ?? Messages.s());
                    }
                }

                // Step 7: row counts and wage labels.
                Report(7, Messages.aTM(), Messages.aTm());
                ct.ThrowIfCancellationRequested();
                // All three counts are list sizes read back from LedgerStore after the imports
                // above.
                result.NInputRowCount = LedgerStore.GetLedgerNamesByGroup(sFilePath).Count;
                result.NSaleRowCount = LedgerStore.GetLedgerNames(sFilePath).Count;
                result.NPurchaseRowCount = LedgerStore.LoadOpeningBalances(sFilePath).Count;

                if (WagesToggle.IsWagesEnabled(sFilePath))
                {
                    // Wage labels are built only when wages are enabled for this file; a non-empty
                    // list becomes one joined alert.
                    List<string> listOtherCompanies = WageAccounts.BuildWageLabels(sFilePath);
                    if (listOtherCompanies.Count > 0)
                    {
                        result.ListlAlertMessages.Add(Messages.aTN() + string.Join(Messages.GC(), listOtherCompanies));
                    }
                }

                // Success is set only after every step has completed, and the cache time is local
                // time.
                result.Success = true;
                result.DTimeCached = DateTime.Now;
            }
            catch (OperationCanceledException)
            {
                // This catch must stay before the general one, which would otherwise swallow
                // cancellation. A cancelled load is not logged.
                result.Success = false;
                result.ErrorMessage = Messages.aTn();
            }
            catch (Exception exception)
            {
                // Other failures are logged, and the exception text becomes the snapshot's error
                // message.
                PageFetcher.LogError(Messages.aTO(), exception);
                result.Success = false;
                result.ErrorMessage = exception.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns true when the data for the specified file imports successfully.
        /// </summary>
        /// <param name="sFilePath">Name of the data to check.</param>
        /// <returns>True if the import reports success; false on failure or error.</returns>
        public static bool CanResolveSymbol(string? sFilePath)
        {
            try
            {
                // Runs a full GST import just to read its enabled flag; any exception counts as
                // false.
                return GstImporter.ImportGstData(sFilePath).GetEnabled();
            }
            catch (Exception exception)
            {
                PageFetcher.LogError(Messages.aTo(), exception);
                return false;
            }
        }

        /// <summary>
        /// Runs the party import for the specified file without progress reporting.
        /// </summary>
        /// <param name="sFilePath">Name of the data to import.</param>
        public static bool RefreshData(string? sFilePath)
        {
            try
            {
                // The import runs with no progress and the default token, so it cannot be
                // cancelled.
                return PartyImporter.Import(sFilePath, null, default);
            }
            catch (Exception exception)
            {
                PageFetcher.LogError(Messages.aTP(), exception);
                return false;
            }
        }

        /// <summary>
        /// Returns the stock records for the file, or an empty list when the import fails.
        /// </summary>
        /// <param name="sFilePath">Name of the loaded data.</param>
        public static List<FileRecord> FetchDetails(string? sFilePath)
        {
            try
            {
                // Passes true where BuildReport passes false, and turns any failure into an empty
                // list.
                return StockImporter.ImportStock(sFilePath, null, default, true);
            }
            catch (Exception exception)
            {
                PageFetcher.LogError(Messages.aTp(), exception);
                return new List<FileRecord>();
            }
        }

        /// <summary>
        /// Recomputes the per-company expense balance map from the saved company names
        /// and the stored date bounds.
        /// </summary>
        /// <param name="sFilePath">Name of the loaded data.</param>
        public static Dictionary<string, string> BuildSeriesMap(string? sFilePath)
        {
            try
            {
                // No picker and no catalogue are passed, so this never prompts. The
                // catalogue-match steps in ResolveCompanies also see an empty list.
                List<string> listCompositeHeaders = LedgerStore.GetLedgerNamesWithFallback(sFilePath);

                (string sOut, string sIn) = ResolveCompanies(
                                      SettingStore.GetSetting(Messages.agH(), Messages.s(), (string?)null),
                                      SettingStore.GetSetting(Messages.agh(), Messages.s(), (string?)null),
                                      listCompositeHeaders,
                                      pickerCallback: null,
                                      companyCatalogue: null);

                // Bounds come from stored settings, not from fresh dates, and the start is moved
                // back one day as in BuildReport. The alias map is null here.
                PeriodBounds dates = DateRanges.ResolveBounds(sFilePath, sOut, sIn);
                DateTime dtRangeStart = dates.Start <= dates.End
                                      ? dates.Start.AddDays(-1)
                                      : dates.End.AddDays(-1);
                DateTime dtRangeEnd = dates.Stamp >= dates.Pivot
                                      ? dates.Stamp
                                      : dates.Pivot;

                return SettingsResolver.LoadMergedSettings(
                           sFilePath,
                           sOut,
                           sIn,
                           dtRangeStart.ToString(Messages.BU(), System.Globalization.CultureInfo.InvariantCulture),
                           dtRangeEnd.ToString(Messages.BU(), System.Globalization.CultureInfo.InvariantCulture),
                           null);
            }
            catch (Exception exception)
            {
                PageFetcher.LogError(Messages.aTQ(), exception);
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Derives the date bounds for the outgoing and incoming companies, falling back to
        /// the stored bounds when either date is unknown.
        /// </summary>
        private static PeriodBounds ResolveDateRanges(string? sFilePath, string sCoutDisplay, string sTranslInDisplay, Dictionary<string, DateTime>? dateList = null)
        {
            // The state is built once and passed by ref, so both GetNewestDate calls and all
            // settings share one captured Today, even across midnight.
            DateRangeState state = default;
            state.DatesByTicker = dateList;
            state.TickerKey = sFilePath;
            state.Today = DateTime.Today;
            // These three settings are set to today up front, so they hold today even when the
            // fallback path below is taken.
            SettingStore.SetSetting(Messages.agL(), state.Today.ToString(Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture), (string?)null);
            SettingStore.SetSetting(Messages.agM(), state.Today.ToString(Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture), (string?)null);
            SettingStore.SetSetting(Messages.agN(), state.Today.ToString(Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture), (string?)null);

            // Each call returns the clamped date used for bounds and, through out, the raw newest
            // date, if any; a null return means the stored setting is not blank.
            DateTime? dtOut = GetNewestDate(sCoutDisplay, out DateTime? outNewest, ref state);
            DateTime? dtIn = GetNewestDate(sTranslInDisplay, out DateTime? inNewest, ref state);

            // Fresh bounds are built only when both sides have a date; otherwise the stored bounds
            // are used.
            if (dtOut.HasValue && dtIn.HasValue)
            {
                DateTime dtOutVal = dtOut.Value;
                DateTime dtInVal = dtIn.Value;

                // The settings saved are each side's start, today as end, the earlier of the two
                // starts, and the raw newest dates, with Messages.s() when unknown.
                SettingStore.SetSetting(Messages.agk(), dtOutVal.ToString(Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture), (string?)null);
                SettingStore.SetSetting(Messages.agL(), state.Today.ToString(Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture), (string?)null);
                SettingStore.SetSetting(Messages.agl(), dtInVal.ToString(Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture), (string?)null);
                SettingStore.SetSetting(Messages.agM(), state.Today.ToString(Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture), (string?)null);
                SettingStore.SetSetting(Messages.agm(), (dtOutVal <= dtInVal ? dtOutVal : dtInVal).ToString(Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture), (string?)null);
                SettingStore.SetSetting(Messages.agN(), state.Today.ToString(Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture), (string?)null);
                SettingStore.SetSetting(Messages.agn(), outNewest.HasValue ? outNewest.GetValueOrDefault().ToString(Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture) : Messages.s(), (string?)null);
                SettingStore.SetSetting(Messages.agO(), inNewest.HasValue ? inNewest.GetValueOrDefault().ToString(Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture) : Messages.s(), (string?)null);

                // A company's date is stored only when its raw newest date came from the
                // dictionary; otherwise its stored date is removed.
                foreach ((string sCompanyName, DateTime? dtNewestDate) in new[] { (sCoutDisplay, outNewest), (sTranslInDisplay, inNewest) })
                {
                    if (dtNewestDate.HasValue)
                    {
                        DateRanges.StoreDate(sCompanyName, dtNewestDate, state.TickerKey);
                    }
                    else
                    {
                        DateRanges.RemoveSetting(sCompanyName, state.TickerKey);
                    }
                }

                // Both ranges end today. For example, out 10 Jan, in 5 Feb and today 1 Mar give
                // (10 Jan, 1 Mar, 5 Feb, 1 Mar), which BuildReport combines into 10 Jan to 1 Mar.
                return new PeriodBounds(dtOutVal, state.Today, dtInVal, state.Today);
            }

            // The fallback reads bounds stored for this file key and company pair.
            return DateRanges.ResolveBounds(state.TickerKey, sCoutDisplay, sTranslInDisplay);
        }

        /// <summary>
        /// Resolves outgoing and incoming display names from the saved values plus the
        /// companies already detected during the load pipeline.
        /// </summary>
        /// <param name="sSavedOut">Outgoing company name saved in the settings.</param>
        /// <param name="sSavedIn">Incoming company name saved in the settings.</param>
        /// <param name="listDetected">Detected companies.</param>
        /// <param name="pickerCallback">Optional callback that shows the company picker and returns the chosen pair.</param>
        /// <param name="companyCatalogue">Known company names; null when unknown.</param>
        /// <returns>The resolved outgoing and incoming company names.</returns>
        private static (string sOut, string sIn) ResolveCompanies(
            string? sSavedOut,
            string? sSavedIn,
            List<string>? listDetected,
            Func<List<string>, List<string>, (string EffectiveOutCompany, string EffectiveInCompany)>? pickerCallback = null,
            IReadOnlyCollection<string>? companyCatalogue = null)
        {
            // A saved name that appears verbatim among the candidates is kept as it is.
            bool bOutSavedValid = !string.IsNullOrWhiteSpace(sSavedOut) && listDetected?.Any(sCandidate => sCandidate.Equals(sSavedOut, StringComparison.OrdinalIgnoreCase)) == true;
            // A null candidate list makes both flags false, because the null-conditional result is
            // compared with true.
            bool bInSavedValid = !string.IsNullOrWhiteSpace(sSavedIn) && listDetected?.Any(candidate => candidate.Equals(sSavedIn, StringComparison.OrdinalIgnoreCase)) == true;

            // Catalogue matches are detected names that also appear in the catalogue, ignoring
            // case. A null catalogue yields an empty list, which disables the next two steps.
            List<string> listPickerMatches = companyCatalogue is null
                                  ? new List<string>()
                                  : listDetected.Where(cand => companyCatalogue.Any(c => c.Equals(cand, StringComparison.OrdinalIgnoreCase))).ToList();

            // An invalid saved outgoing name is replaced by the only catalogue match, unless that
            // match is the saved incoming name. Example: detected [A, B], catalogue [B], saved in
            // A gives out B.
            if (!bOutSavedValid && listPickerMatches.Count == 1
                      && !listPickerMatches[0].Equals(sSavedIn, StringComparison.OrdinalIgnoreCase))
            {
                sSavedOut = listPickerMatches[0];
                bOutSavedValid = true;
            }

            // When both saved names are valid, they are returned without keyword filtering or the
            // picker.
            if (bOutSavedValid && bInSavedValid)
            {
                return (sSavedOut, sSavedIn);
            }

            // When the outgoing name equals the only catalogue match, it is the sole outgoing
            // candidate and is removed from the incoming candidates.
            bool bSingleCatalogueMatch = listPickerMatches.Count == 1
                                  && string.Equals(sSavedOut, listPickerMatches[0], StringComparison.OrdinalIgnoreCase);

            List<string> listOutCandidates;
            if (!bSingleCatalogueMatch)
            {
                // Otherwise, outgoing candidates are names containing either of two keywords, and
                // incoming candidates are names containing any of three others.
                listOutCandidates = listDetected.Where(candidate => candidate.IndexOf(Messages.SZ(), StringComparison.OrdinalIgnoreCase) >= 0
                                                   || candidate.IndexOf(Messages.vx(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }
            else
            {
                listOutCandidates = new List<string> { sSavedOut };
            }

            List<string> listInCandidates = listDetected.Where(candidate => candidate.IndexOf(Messages.qd(), StringComparison.OrdinalIgnoreCase) >= 0
                                              || candidate.IndexOf(Messages.BJn(), StringComparison.OrdinalIgnoreCase) >= 0
                                              || candidate.IndexOf(Messages.BFr(), StringComparison.OrdinalIgnoreCase) >= 0)
                                      .Where(candidate => !bSingleCatalogueMatch || !candidate.Equals(sSavedOut, StringComparison.OrdinalIgnoreCase)).ToList();

            // The picker is shown only when a side is ambiguous. An empty list on the other side
            // is replaced by all detected names, so the picker always has options. A blank answer
            // falls through to PickCompany.
            if ((listOutCandidates.Count > 1 || listInCandidates.Count > 1) && pickerCallback is not null)
            {
                if (listOutCandidates.Count == 0)
                {
                    listOutCandidates = new List<string>(listDetected);
                }

                if (listInCandidates.Count == 0)
                {
                    listInCandidates = new List<string>(listDetected);
                }

                (string sPickedOut, string sPickedIn) = pickerCallback(listOutCandidates, listInCandidates);
                if (!string.IsNullOrWhiteSpace(sPickedOut) && !string.IsNullOrWhiteSpace(sPickedIn))
                {
                    return (sPickedOut, sPickedIn);
                }
            }

            // Outgoing is picked first, and incoming then excludes it, so the two differ wherever
            // another candidate exists.
            string sOutResolved = PickCompany(sSavedOut, listDetected, Messages.aeV(), null);
            string sInResolved = PickCompany(sSavedIn, listDetected, Messages.aeu(), sOutResolved);

            // On a collision, incoming is re-picked without its saved name. If it still collides,
            // outgoing is re-picked excluding incoming.
            if (string.Equals(sOutResolved, sInResolved, StringComparison.OrdinalIgnoreCase))
            {
                sInResolved = PickCompany(null, listDetected, Messages.aeu(), sOutResolved);
                if (string.Equals(sOutResolved, sInResolved, StringComparison.OrdinalIgnoreCase))
                {
                    sOutResolved = PickCompany(null, listDetected, Messages.aeV(), sInResolved);
                }
            }

            // If one side ended on a name that was not detected, such as PickCompany's slot
            // fallback, it copies the other side. With only [X] detected, both become X.
            if (listDetected.Count > 0
                && !listDetected.Any(candidate => candidate.Equals(sInResolved, StringComparison.OrdinalIgnoreCase))
                && listDetected.Any(candidate => candidate.Equals(sOutResolved, StringComparison.OrdinalIgnoreCase)))
            {
                sInResolved = sOutResolved;
            }

            // This is the mirror case, for an undetected outgoing name.
            if (listDetected.Count > 0
                && !listDetected.Any(candidate => candidate.Equals(sOutResolved, StringComparison.OrdinalIgnoreCase))
                && listDetected.Any(candidate => candidate.Equals(sInResolved, StringComparison.OrdinalIgnoreCase)))
            {
                sOutResolved = sInResolved;
            }

            return (sOutResolved, sInResolved);
        }

        /// <summary>
        /// Fallback resolver: pick the best saved, keyword-matched, or constant name for one side.
        /// The <paramref name="sSlot"/> keyword decides which keyword set is tried after a direct match.
        /// </summary>
        private static string PickCompany(string? sSaved, List<string>? listDetected, string sSlot, string? sExclude)
        {
            // The list is used in detection order without sorting, so earlier names win every tie
            // below.
            List<string> ordered = listDetected;
            // A detected, non-excluded saved name wins, and the detected spelling is returned:
            // saved "acme" yields "ACME".
            if (!string.IsNullOrWhiteSpace(sSaved) && ordered.Any(candidate => candidate.Equals(sSaved, StringComparison.OrdinalIgnoreCase)
                                                                          && !candidate.Equals(sExclude, StringComparison.OrdinalIgnoreCase)))
            {
                return ordered.First(candidate => candidate.Equals(sSaved, StringComparison.OrdinalIgnoreCase)
                                                  && !candidate.Equals(sExclude, StringComparison.OrdinalIgnoreCase));
            }

            // Next comes the first non-excluded name that contains the slot keyword itself.
            string? sByExclude = ordered.FirstOrDefault(candidate =>
                !candidate.Equals(sExclude, StringComparison.OrdinalIgnoreCase)
                && candidate.IndexOf(sSlot, StringComparison.OrdinalIgnoreCase) >= 0);
            if (!string.IsNullOrWhiteSpace(sByExclude))
            {
                return sByExclude;
            }

            // The side-specific keyword set is chosen by comparing sSlot with the outgoing slot
            // keyword; any other slot uses the incoming set.
            if (sSlot.Equals(Messages.aeV(), StringComparison.OrdinalIgnoreCase))
            {
                sByExclude = ordered.FirstOrDefault(candidate =>
                     !candidate.Equals(sExclude, StringComparison.OrdinalIgnoreCase)
                     && (candidate.IndexOf(Messages.SZ(), StringComparison.OrdinalIgnoreCase) >= 0
                         || candidate.IndexOf(Messages.vx(), StringComparison.OrdinalIgnoreCase) >= 0));
                if (!string.IsNullOrWhiteSpace(sByExclude))
                {
                    return sByExclude;
                }
            }
            else
            {
                sByExclude = ordered.FirstOrDefault(candidate =>
                     !candidate.Equals(sExclude, StringComparison.OrdinalIgnoreCase)
                     && (candidate.IndexOf(Messages.qd(), StringComparison.OrdinalIgnoreCase) >= 0
                         || candidate.IndexOf(Messages.BJn(), StringComparison.OrdinalIgnoreCase) >= 0
                         || candidate.IndexOf(Messages.BFr(), StringComparison.OrdinalIgnoreCase) >= 0));
                if (!string.IsNullOrWhiteSpace(sByExclude))
                {
                    return sByExclude;
                }
            }

            // The last resort is any non-excluded name, else the slot keyword itself, so the
            // result is never null, though it may not be a detected name.
            return ordered.FirstOrDefault(candidate => !candidate.Equals(sExclude, StringComparison.OrdinalIgnoreCase)) ?? sSlot;
        }

        private static DateTime? GetNewestDate(string sCompanyName, out DateTime? dtNewestDate, ref DateRangeState state)
        {
            // The raw date stays null unless the dictionary has an entry for the company.
            dtNewestDate = null;

            if (state.DatesByTicker is not null)
            {
                // A null name is looked up as Messages.s(). A future date is clamped to today for
                // the bounds while the raw date is kept: 10 Mar with today 1 Mar returns 1 Mar,
                // and the out value stays 10 Mar.
                if (state.DatesByTicker.TryGetValue(sCompanyName ?? Messages.s(), out DateTime dtParsedDate))
                {
                    dtNewestDate = dtParsedDate;
                    return dtParsedDate > state.Today ? state.Today : dtParsedDate;
                }
            }

            // With no dictionary entry, a non-blank stored setting returns null, which sends
            // ResolveDateRanges to the stored bounds. A blank setting instead gets a date from
            // ClampDate.
            if (!SettingsResolver.IsSettingBlank(sCompanyName, state.TickerKey))
            {
                return null;
            }

            return DateRanges.ClampDate(state.TickerKey, state.Today);
        }
        /// <summary>
        /// Holds the inputs that the GetNewestDate calls share; as a struct, it is passed by ref so
        /// no copies are made.
        /// </summary>
        private struct DateRangeState
        {
            public Dictionary<string, DateTime>? DatesByTicker;
            public string TickerKey;
            public DateTime Today;
        }
    }
}
