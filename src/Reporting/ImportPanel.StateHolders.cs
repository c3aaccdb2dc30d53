/*
 * The import panel's small state holders and the members its other parts call but did not hold:
 * the closure classes that carry values into predicates, jobs and dialog callbacks, the export
 * offer for a file that could not be read, the split dialog opened for one row, the upload route
 * for images and unlocked PDFs, and the statement load shared by the balance report and the
 * posting pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bridge;
using OfficeOpenXml;
using Reconciliation;
using Reporting2;
using WebHost;
using Messages = global::Resources.Messages;

namespace Reporting
{
    public sealed partial class ImportPanel : BridgeControl
    {
        /// <summary>
        /// Opens the split dialog for one row: WriteItem sends the job with the state, and
        /// ProcessJsonMessage applies the reply that carries the same request id.
        /// </summary>
        private void SelectBest(LedgerEntry entry)
        {
            if (IsExcludedKey(entry.K() ?? Messages.s()))
                return;
            string company = SqliteStore.GetValue(Messages.J()) ?? Messages.s();
            var job = new ExtraSectionWriter();
            job.RequestId = Guid.NewGuid().ToString();
            job.Entry = entry;
            job.Label = GetDisplayText(entry);
            job.Name = entry.C();
            job.IsCredit = entry.D() > 0d;
            job.Amount = job.IsCredit ? entry.D() : entry.c();
            job.Decimals = DecimalSettings.GetDecimals(company);
            job.Include = entry.IsSplit;
            job.Count = entry.IsSplit ? entry.Allocations.Count : 0;
            job.BillKey = entry.BillKey ?? LedgerStore.BuildBillLabel(entry);
            // A row already split under a bill key was remembered under its payee key, which a new
            // choice may replace or drop.
            job.PreviousKey = entry.BillKey == null ? null : Reconciler.SimplifyText(entry.Payee);
            job.CanRemember = !Reconciler.HasDerivedKey(entry);
            activeJob = job;
            base.Refresh();
        }

        private void WriteItem(Utf8JsonWriter writer)
        {
            var holder = new JsonWriterHolder { Writer = writer, Options = activeJob };
            writer.WriteStartObject(Messages.Blq());
            writer.WriteString(Messages.Od(), activeJob.RequestId);
            writer.WriteString(Messages.BEj(), activeJob.Label ?? Messages.s());
            writer.WriteString(Messages.BMd(), activeJob.Name ?? Messages.s());
            writer.WriteString(Messages.aJn(), FormatInvariant(activeJob.Amount, activeJob.Decimals));
            writer.WriteBoolean(Messages.BMw(), activeJob.CanRemember);
            if (activeJob.Error != null)
                writer.WriteString(Messages.BN(), activeJob.Error);
            writer.WriteStartArray(Messages.Bp());
            if (activeJob.Include)
            {
                foreach (Author part in activeJob.Entry.Allocations)
                    WriteJsonEntry(part.Name, part.Amount, part.IsFixed, ref holder);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        /// <summary>
        /// Sends images, or a PDF already unlocked into the document cache, to the parse service
        /// and turns its answer into an ImportResult. A cached answer for the same files is used
        /// unless fresh is set; a missing sign-in asks for one and tries again, and a duplicate
        /// upload is sent once more as a new session. Null means cancelled or already reported.
        /// </summary>
        private async Task<ImportResult?> ProcessFileListAsync(List<string> files, string company, string owner, bool unlocked, bool fresh, bool verbose)
        {
            while (true)
            {
                bool clearSession = fresh;
                TaskModels.TaskResult job = await StartJobAsync(Messages.ReadingStatementProgress(), 0, (progress, token) =>
                    (clearSession ? null : DocumentService.TryLoadCachedResult(files, company, owner))
                    ?? DocumentService.UploadForAnalysis(files, company, owner,
                        percent => progress.Report(new TaskModels.ProgressReport { Current = percent, Total = 100 }), token, clearSession));
                if (job.IsCancelled)
                    return null;
                if (job.HasFailed || !(job.Value is DocumentService.ProcessingResult done))
                {
                    Notify(Messages.ReadFailedTitle(), job.ErrorMessage ?? Messages.Empty(), Messages.ErrorKind());
                    return null;
                }
                if (done.WasCancelled)
                    return null;
                if (done.IsUnauthorized)
                {
                    if (!await SignInAsync())
                        return null;
                    continue;
                }
                if (done.IsDuplicate && !fresh)
                {
                    fresh = true;
                    continue;
                }
                // IsLicenseInvalid is the flag DocumentService.TryApply sets once the answer's
                // transactions are read; an answer without it (payment needed, rejected, timed out,
                // pending or empty) is reported with its message.
                if (done.NeedsPayment || !done.IsLicenseInvalid)
                {
                    Notify(Messages.ReadFailedTitle(), done.ErrorMessage ?? Messages.Empty(), Messages.ErrorKind());
                    if (done.NeedsPayment)
                        DelegateCache2.Instance.OpenAuthPage();
                    return null;
                }
                var result = new ImportResult
                {
                    FilePath = files[0],
                    Source = company,
                    Ledger = owner,
                    Entries = done.Items,
                    Message = done.ErrorMessage ?? Messages.Empty(),
                    IsPartial = done.HasPendingErrors,
                    Succeeded = true,
                };
                result.Warnings.AddRange(done.Errors);
                result.Notes.AddRange(done.Messages);
                return result;
            }
        }

        /// <summary>
        /// Statement records of the party's ledger for the period, with the ledger's stored opening
        /// and closing balances when the company's balance rows hold it.
        /// </summary>
        private static ProgressReport LoadStatement(string company, string party, DateTime from, DateTime to, CancellationToken token)
        {
            AccountBalance balance = LedgerStore.LoadOpeningBalances(company)
                .FirstOrDefault(row => Reconciler.SameTextIgnoreCase(row.Name, party));
            return new ProgressReport
            {
                Records = FetchRecords(company, party, from, to, token),
                OpeningBalance = balance?.Debit(),
                ClosingBalance = balance?.Credit(),
            };
        }

        /// <summary>
        /// Matches text against every whitespace-separated word of a search, ignoring case.
        /// </summary>
        private static class TextMatcher
        {
            internal static bool IsMatch(string text, string search)
            {
                return search.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                    .All(word => text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        private sealed partial class ContextHolder
        {
            public ImportPanel Owner = null!;

            public string Key = null!;
        }

        private sealed class FormRefresher
        {
            public ImportPanel Owner = null!;

            public string Key = null!;

            /// <summary>
            /// A file finished for the loaded company: the periodic check runs at once.
            /// </summary>
            internal void RefreshIfChanged()
            {
                if (Owner.IsDisposed || !string.Equals(Key, Owner.activeLedger, StringComparison.Ordinal))
                    return;
                Owner.ReloadIfChanged();
            }
        }

        private sealed class ItemNameFilter
        {
            public string Name = null!;

            internal bool NameMatches(ColumnDefinition column)
            {
                return Reconciler.SameTextIgnoreCase(column.Name(), Name);
            }
        }

        private sealed class CultureItemFilter
        {
            public string Path = null!;

            public CultureInfo Culture = null!;

            /// <summary>
            /// Rows whose ledger is one of the company's own bank or cash pages.
            /// </summary>
            internal bool IsInPath(LedgerEntry entry)
            {
                return PageStore.ContainsPage(Path, entry.F());
            }

            internal string FormatValue(double value)
            {
                return value.ToString(Messages.bD(), Culture);
            }
        }

        private struct ColumnValues
        {
            public List<(string line, double value)> Values;
        }

        private sealed class ListUpdater
        {
            public ImportPanel Owner = null!;

            public Reconciler.Ledger Info = null!;

            public List<(string line, double value)> Values = null!;

            /// <summary>
            /// The report's export action writes the workbook; closing does nothing more.
            /// </summary>
            internal void OnUpdate(string action, BridgeControl.ResponseReader reply)
            {
                if (action == Messages.BnD())
                    Owner.ExportWorkbook(Info, Values);
            }
        }

        private struct SheetCursor
        {
            public ExcelWorksheet Worksheet;

            public int RowIndex;
        }

        private struct ScoreContext
        {
            public string Text;
        }

        private struct JsonWriterHolder
        {
            public Utf8JsonWriter Writer;

            public ExtraSectionWriter Options;
        }

        private sealed class ExcludeFilter
        {
            public HashSet<string> Excluded = null!;

            public string Tag = null!;

            public HashSet<string> ExcludedIds = null!;

            internal bool IsNotExcluded(string name)
            {
                return !Excluded.Contains(name);
            }

            internal bool IsNotExcludedB(string name)
            {
                return !Excluded.Contains(name);
            }

            internal bool IsNotExcludedId(Identified info)
            {
                return !ExcludedIds.Contains(info.Name ?? Messages.s());
            }

            internal bool TagEquals(Keyed coded)
            {
                return Reconciler.SameTextIgnoreCase(coded.A(), Tag);
            }
        }

        private sealed class ItemPathFilter
        {
            public string Path = null!;

            internal bool IsOutsidePath(LedgerEntry entry)
            {
                return !PageStore.ContainsPage(Path, entry.F());
            }
        }

        /// <summary>
        /// Offers to send a masked sample of a file that could not be read, and sends it.
        /// </summary>
        private sealed class ExportController
        {
            public string SourcePath;
            public string TargetPath;
            public string Key;
            public string Title;
            public string Label;
            public string Message;
            public string Status;
            public bool UseStart;
            public bool IsSingle;
            public bool HasOptions;
            public bool IsCancelled;
            public bool IsBusy;
            public bool HasResult;
            public bool Checked;
            public ImportPanel Host = null!;

            internal void RunExportInBackground()
            {
                try
                {
                    (HasResult, Message) = TableCache.UploadPayload(TableCache.LoadTable(SourcePath, TargetPath, Key, IsSingle));
                }
                catch (Exception ex)
                {
                    HasResult = false;
                    Message = ex.Message;
                    PageFetcher.LogError(Title, ex);
                }
            }

            internal void Refresh()
            {
                var dialog = new MessageBuilder(Title, Status, false).Paragraph(Message ?? Label);
                dialog.Action(Messages.aEA(), Messages.BFs(), Messages.BEN(), true, false, false, null, null, null);
                if (HasOptions && !IsBusy && !HasResult)
                    dialog.Action(Messages.ar(), Messages.BFT(), Messages.Bds(), true, false, false, null, null, null);
                Host.Subscribe(Title, dialog, OnReply, null);
            }

            private async void OnReply(string action, ResponseReader reply)
            {
                if (action != Messages.ar() || IsBusy)
                {
                    IsCancelled = true;
                    return;
                }
                IsBusy = true;
                Refresh();
                await Task.Run(RunExportInBackground);
                IsBusy = false;
                Refresh();
            }
        }

        private sealed class SettingsBag
        {
            public string Text;

            internal bool TextEquals(string value)
            {
                return string.Equals(value, Text, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ExcludeSetFilter
        {
            public HashSet<LedgerEntry> ExcludedItems = null!;

            internal bool IsNotExcluded(LedgerEntry entry)
            {
                return !ExcludedItems.Contains(entry);
            }
        }

        private sealed class ExportFilter
        {
        }

        private sealed class ExportTaskRunner
        {
        }

        private sealed class ItemMatcher
        {
            public LedgerEntry ExcludedItem = null!;

            public string Category = null!;

            public string Key = null!;

            internal bool MatchesKey(Account account)
            {
                return string.Equals(account.Key, Key, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Other rows whose narration falls in the same category.
            /// </summary>
            internal bool MatchesCategory(LedgerEntry entry)
            {
                return !ReferenceEquals(entry, ExcludedItem) && !entry.IsSplit && Reconciler.MatchesKey(entry.C(), Category);
            }
        }

        private sealed class ReconciliationState
        {
            public ImportPanel Host = null!;
            public string Path = null!;
            public string Name = null!;
            public List<LedgerEntry> Items = null!;
            public (double, DateTime)? Range;
            public List<LedgerEntry> Candidates = null!;
            public DateTime? Date;
            public double? Value;
            public List<string> FallbackNames;
            public int Count;
            public int Total;
            public int Sum;
            public string ErrorMessage;

            internal string GetStatusText(LedgerEntry entry)
            {
                return entry.j();
            }

            /// <summary>
            /// Posts the candidates to the accounting server.
            /// </summary>
            internal object RunReportLoad(IProgress<TaskModels.ProgressReport> progress, CancellationToken token)
            {
                return Reconciler.ProcessDocuments(Path, Candidates, progress, token);
            }
        }

        private sealed class DateRangeContext
        {
            public ReconciliationState Loader = null!;
            public DateTime From;
            public DateTime To;
            public string TimeText;
            public bool HasTime;

            internal object RunRangeLoad(IProgress<TaskModels.ProgressReport> progress, CancellationToken token)
            {
                return LoadStatement(Loader.Path, Loader.Name, From, To, token);
            }
        }

        private sealed class DataLoader
        {
            public string Path = null!;
            public string Name = null!;
            public DateTime From;
            public DateTime To;

            internal object RunDataLoad(IProgress<TaskModels.ProgressReport> progress, CancellationToken token)
            {
                return LoadStatement(Path, Name, From, To, token);
            }
        }

        private sealed class EntryCallbackState
        {
            public ReconciliationState Loader = null!;

            public LedgerEntry Item = null!;

            /// <summary>
            /// Narrows the list to the first row that still has no ledger.
            /// </summary>
            internal void OnRefresh(string action, ResponseReader reply)
            {
                Loader.Host.lastSource = Item.C() ?? Messages.s();
                Loader.Host.Refresh();
            }
        }

        private sealed class AccountLookupState
        {
            public HashSet<string> Values = null!;

            internal bool IsInSet(string name)
            {
                return Values.Contains(name);
            }
        }

        private sealed class ExcludedItemFilter
        {
            public HashSet<LedgerEntry> Excluded = null!;

            internal bool IsNotExcludedItem(LedgerEntry entry)
            {
                return !Excluded.Contains(entry);
            }
        }

        private sealed class FetchContext
        {
            public string Root = null!;

            public string Leaf;

            internal string ResolveName()
            {
                return Reconciler.SaveUnlockedCopy(Root, Leaf);
            }
        }

        private sealed class LazyNameProvider
        {
            public string Key;

            /// <summary>
            /// Asks for a sign-in code by e-mail; null when the request went through, else the error.
            /// </summary>
            internal string GetName()
            {
                return AccountSession.RequestSignInCode(Key);
            }
        }

        private sealed class LogContext
        {
            public LazyNameProvider Source = null!;

            public string Suffix;

            internal string GetNameWithSuffix()
            {
                return AccountSession.VerifySignInCode(Source.Key, Suffix);
            }
        }

        private sealed class ProgressContext
        {
            public string Source = null!;

            /// <summary>
            /// Reloads the company's ledgers from the accounting server and gives their count.
            /// </summary>
            internal object BuildSummary(IProgress<TaskModels.ProgressReport> progress, CancellationToken token)
            {
                return LedgerStore.ImportLedgerXml(Source).ToString(CultureInfo.InvariantCulture);
            }
        }

        private sealed partial class DelegateCache2
        {
            internal bool HasPositiveValue(LedgerEntry entry)
            {
                return entry.D() > 0d;
            }

            internal bool HasNoPositiveValue(LedgerEntry entry)
            {
                return !(entry.D() > 0d);
            }

            internal bool HasPositiveValueC(LedgerEntry entry)
            {
                return entry.c() > 0d;
            }

            internal double GetValueD(LedgerEntry entry)
            {
                return entry.D();
            }

            internal double GetValueC(LedgerEntry entry)
            {
                return entry.c();
            }

            internal bool HasPositiveCountH(Reconciler.LedgerLine line)
            {
                return line.Credit > 0d;
            }

            internal double GetCountH(Reconciler.LedgerLine line)
            {
                return line.Credit;
            }

            internal bool HasPositiveCountG(Reconciler.LedgerLine line)
            {
                return line.Debit > 0d;
            }

            internal double GetCountG(Reconciler.LedgerLine line)
            {
                return line.Debit;
            }

            /// <summary>
            /// Duplicate descriptions that are not flagged.
            /// </summary>
            internal bool FormatNameValue((string, bool) duplicate)
            {
                return !duplicate.Item2;
            }

            internal object FormatNameValue((string line, double value) row)
            {
                return new[] { row.line, ImportPanel.FormatAmount(row.value) };
            }

            internal string FormatNameValue((LedgerEntry, string) pair)
            {
                return FormatEntryRow(pair.Item1) + Messages.By() + pair.Item2;
            }

            internal bool IsFlagged((string, bool) duplicate)
            {
                return duplicate.Item2;
            }

            internal string GetTupleName((string, bool) duplicate)
            {
                return duplicate.Item1;
            }

            internal LedgerEntry GetTupleName((LedgerEntry, string) pair)
            {
                return pair.Item1;
            }

            internal string FormatPair(Account account)
            {
                return account.Key + Messages.dC() + account.LedgerName;
            }

            internal object FormatCountRow(Reconciler.LedgerLine line)
            {
                return new[] { line.Description, line.Reference, line.Category, FormatPositive(line.Debit), FormatPositive(line.Credit) };
            }

            internal object FormatItemRow(LedgerEntry entry)
            {
                return new[] { entry.b(), ImportPanel.NormalizeName(entry.C()), FormatPositive(entry.D()), FormatPositive(entry.c()) };
            }

            private static string FormatPositive(double amount)
            {
                return amount > 0d ? amount.ToString(Messages.bD(), CultureInfo.GetCultureInfo(Messages.fE())) : Messages.s();
            }

            /// <summary>
            /// Rows still to post: not excluded and neither posted nor matched to a voucher.
            /// </summary>
            internal bool IsCandidate(LedgerEntry entry)
            {
                return IsIncluded(entry) && !IsPrimaryOrSecondaryKind(entry);
            }

            internal bool IsOutOfRange(LedgerEntry entry)
            {
                return !ReferenceMatchesPattern(entry);
            }

            internal bool IsPendingAndMatched(LedgerEntry entry)
            {
                return entry.G() && !HasNoLedger(entry);
            }

            internal bool IsPendingAndFlagged(LedgerEntry entry)
            {
                return entry.g() && !HasNoLedger(entry);
            }

            internal bool IsPendingUnmatched(LedgerEntry entry)
            {
                return HasNoLedger(entry);
            }
        }
    }
}
