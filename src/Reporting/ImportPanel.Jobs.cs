/*
 * Turns the panel's current entries and settings into background jobs, prompts and stored changes.
 * A balance report is built from the entry names that pass MatchesPatternB, loaded through a job,
 * then adjusted and published. A bank file is opened after any PDF password is found by asking
 * again until one works. Entry links are cleared or confirmed after a prompt, and a summary job is
 * started. Sign-in asks for an e-mail, then a code, and repeats each step until the background
 * check gives no error. Every stored-value read uses the key from Resources.Messages.J() and falls
 * back to Resources.Messages.s() when nothing is stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bridge;
using Reconciliation;
using Reporting2;
using WebHost;

namespace Reporting
{
    public sealed partial class ImportPanel : BridgeControl
    {
        private async Task BuildBalanceReportAsync()
        {
            DataLoader loader = new DataLoader();
            loader.Path = SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s();
            loader.Name = defaultPartyName.Trim();
            // A blank or all-space party name stops the report here, before any job starts.
            if (loader.Name.Length == 0)
            {
                Notify(Resources.Messages.BvJ(), Resources.Messages.Bwj(), Resources.Messages.BdP());
                return;
            }

            // From and To come from the first and last names after an ordinal sort, so the range
            // runs from earliest to latest only when the names sort in date order as plain text.
            List<string> months = entries
                .Select(DelegateCache2.Instance.GetReferenceOrEmpty)
                .Where(DelegateCache2.Instance.MatchesReferencePattern)
                .OrderBy(month => month, StringComparer.Ordinal)
                .ToList();
            if (months.Count == 0)
            {
                Notify(Resources.Messages.BwK(), Resources.Messages.Bwk(), Resources.Messages.BdP());
                return;
            }

            loader.From = DateTime.ParseExact(months[0], Resources.Messages.BU(), CultureInfo.InvariantCulture);
            loader.To = DateTime.ParseExact(months[months.Count - 1], Resources.Messages.BU(), CultureInfo.InvariantCulture);

            // The load runs as a job through StartJobAsync, and a cancelled job ends the method
            // with no notice.
            var result = await StartJobAsync(Resources.Messages.BwL(), 0, loader.RunDataLoad);
            if (result.IsCancelled)
            {
                return;
            }

            // A failed job and a value that is not a ProgressReport both give the same error
            // notice, with the fallback text when ErrorMessage is null.
            if (result.HasFailed || !(result.Value is ProgressReport report))
            {
                Notify(Resources.Messages.Bwl(), result.ErrorMessage ?? Resources.Messages.s(), Resources.Messages.BEk());
                return;
            }

            if (!report.OpeningBalance.HasValue)
            {
                Notify(Resources.Messages.BwM(), loader.Name + Resources.Messages.Bwm(), Resources.Messages.BdP());
                return;
            }

            // The rounding adjustment runs only when both the first entry value and the closing
            // figure are present. Otherwise report.ClosingBalance is used unchanged and adjusted stays false.
            var first = Reconciler.GetFirstEntryValue(entries);
            bool adjusted = false;
            if (first.HasValue && report.ClosingBalance.HasValue)
            {
                // The original closing figure is kept so the change can be measured.
                // ReconcileBalance is given first.Item1 plus closing as its target.
                double closing = report.ClosingBalance.Value;
                report.ClosingBalance = Reconciler.AdjustForRounding(closing, first.Value.Item1,
                    Reconciler.ReconcileBalance(entries, loader.Name, report.Records, first.Value.Item2, first.Value.Item1 + closing));
                // A change of half a cent or more counts as adjusted. Going from 1200.00 to
                // 1200.01 sets the flag, and going to 1200.004 does not.
                adjusted = Math.Abs(report.ClosingBalance.Value - closing) >= 0.005;
            }

            Reconciler.Ledger ledger = Reconciler.BuildSummary(entries, loader.Name, report.Records, report.OpeningBalance.Value, adjusted);
            if (ledger == null)
            {
                Notify(Resources.Messages.BwM(), Resources.Messages.BwN(), Resources.Messages.BdP());
                return;
            }

            // The difference uses the adjusted figure and is null when either input is missing.
            // With ClosingBalance = -1500.25 and Item1 = 1500.00 it is round(1500.25 - 1500.00, 2) = 0.25.
            double? difference = (!first.HasValue || !report.ClosingBalance.HasValue)
                ? (double?)null
                : Math.Round(-report.ClosingBalance.Value - first.Value.Item1, 2);
            PublishReport(ledger, difference);
        }

        private async Task OpenBankFileAsync()
        {
            string filePath = bankFilePath.Trim();
            // The path must name a file that exists, so a missing file is reported here and never
            // reaches the operation.
            if (filePath.Length == 0 || !File.Exists(filePath))
            {
                Notify(Resources.Messages.BVL(), Resources.Messages.Bwn(), Resources.Messages.BdP());
                return;
            }

            // A file that is not a PDF goes on with a null password.
            string password = null;
            if (Reconciler.IsPdfFile(filePath))
            {
                bool retry = false;
                // The first try uses no password. After each failure the user is asked, and retry
                // is true from the second prompt on, so LoadTextAsync is told that an earlier
                // password failed. A null answer cancels the whole open.
                while (!Reconciler.TryOpenDocument(filePath, password))
                {
                    password = await LoadTextAsync(Path.GetFileName(filePath), retry);
                    if (password == null)
                    {
                        return;
                    }

                    retry = true;
                }
            }

            RunOperation(Resources.Messages.BwO(), Resources.Messages.Bwo(), true, filePath, password, TableCache.GetKindLabel(null, false), false);
        }

        private async void ClearLinks(List<LedgerEntry> selection)
        {
            string company = SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s();
            // The prompt appears only when some selected entry passes IsLinkedEntry. With no
            // linked entries, every selected entry is cleared without asking.
            List<LedgerEntry> linked = selection.Where(DelegateCache2.Instance.IsAssignable).ToList();
            if (linked.Count > 0)
            {
                string answer = await PromptAsync($"{Resources.Messages.BwP()}{linked.Count}{Resources.Messages.Bwp()}",
                    Resources.Messages.BwQ(), Resources.Messages.Bwq(), null, Resources.Messages.BFs(), true);
                if (answer != Resources.Messages.ar())
                {
                    return;
                }

                // Identities and aliases are saved only for the linked entries, and before their
                // links are deleted.
                LedgerStore.SaveBillIdentities(company, linked);
                PageStore.SaveAliases(company, linked);
            }

            // The reset and link deletion apply to every selected entry, not only the linked ones.
            foreach (LedgerEntry entry in selection)
            {
                entry.g(Resources.Messages.Bw());
                entry.H(Resources.Messages.s());
                LedgerStore.DeleteBillLinks(entry.A(), Resources.Messages.Bw(), Resources.Messages.s());
            }

            Refresh();
        }

        private async void ConfirmPending(List<LedgerEntry> selection)
        {
            string company = SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s();
            // Only entries that pass IsPendingEntry are confirmed. If none pass, no prompt is
            // shown and nothing is stored.
            List<LedgerEntry> pending = selection.Where(DelegateCache2.Instance.IsValidPending).ToList();
            if (pending.Count == 0)
            {
                return;
            }

            string answer = await PromptAsync($"{Resources.Messages.BwR()}{pending.Count}{Resources.Messages.Bwr()}",
                Resources.Messages.BwS(), Resources.Messages.Bws(), null, Resources.Messages.BFs(), false);
            if (answer != Resources.Messages.ar())
            {
                return;
            }

            // Each pending entry is updated and its links are deleted before SaveBillKeys stores
            // the whole pending list in one call.
            foreach (LedgerEntry entry in pending)
            {
                entry.g(Resources.Messages.gu());
                entry.H(Resources.Messages.BIe());
                LedgerStore.DeleteBillLinks(entry.A(), Resources.Messages.gu(), entry.k());
            }

            LedgerStore.SaveBillKeys(company, pending);
            Refresh();
        }

        private async Task<bool> SignInAsync()
        {
            // The e-mail field starts with the stored account e-mail. On later tries it holds the
            // last address typed, because provider.Key is overwritten each time.
            LazyNameProvider provider = new LazyNameProvider();
            provider.Key = AccountSession.GetAccountEmail();
            string error = null;
            while (true)
            {
                BridgeControl.MessageBuilder emailDialog = new BridgeControl.MessageBuilder(Resources.Messages.BwT(), Resources.Messages.Bwt(), false)
                    .Options(Resources.Messages.Ps(), Resources.Messages.agu(), new (string, object)[]
                    {
                        (Resources.Messages.BG(), Resources.Messages.aKz()),
                        (Resources.Messages.BEC(), provider.Key)
                    });
                // An error from the previous try is shown in the next dialog. It is null on the
                // first pass.
                if (error != null)
                {
                    emailDialog.Emphasis(error, Resources.Messages.BEk());
                }

                emailDialog.Action(Resources.Messages.aEA(), Resources.Messages.BFs(), Resources.Messages.BEN(), true, false, false, null, null, null)
                    .Action(Resources.Messages.ar(), Resources.Messages.BwU(), Resources.Messages.Bds(), true, false, false, Resources.Messages.agu(), null, null);

                // Any answer other than Resources.Messages.ar() ends sign-in with false.
                var (emailAnswer, emailReader) = await CallAsync(Resources.Messages.Bwu(), emailDialog);
                if (emailAnswer != Resources.Messages.ar())
                {
                    return false;
                }

                provider.Key = emailReader.GetString(Resources.Messages.agu()).Trim();
                // GetName runs on the thread pool. A null result means the request worked, and a
                // string is the error to show on the next try.
                string requestError = await Task.Run(provider.GetName);
                if (requestError == null)
                {
                    break;
                }

                error = requestError;
            }

            // The error is reset so the code step does not show a message left over from the
            // e-mail step.
            error = null;
            while (true)
            {
                // A new LogContext is made for each code attempt, and it reuses the same provider
                // and its Key.
                LogContext context = new LogContext();
                context.Source = provider;
                BridgeControl.MessageBuilder codeDialog = new BridgeControl.MessageBuilder(Resources.Messages.BwV(),
                        Resources.Messages.Bwv() + context.Source.Key + Resources.Messages.BwW(), false)
                    .Options(Resources.Messages.Ps(), Resources.Messages.acX(), new (string, object)[]
                    {
                        (Resources.Messages.BG(), Resources.Messages.Bww())
                    });
                if (error != null)
                {
                    codeDialog.Emphasis(error, Resources.Messages.BEk());
                }

                codeDialog.Action(Resources.Messages.aEA(), Resources.Messages.BFs(), Resources.Messages.BEN(), true, false, false, null, null, null)
                    .Action(Resources.Messages.ar(), Resources.Messages.BWU(), Resources.Messages.Bds(), true, false, false, Resources.Messages.acX(), null, null);

                var (codeAnswer, codeReader) = await CallAsync(Resources.Messages.BwX(), codeDialog);
                if (codeAnswer != Resources.Messages.ar())
                {
                    return false;
                }

                // Characters that are not digits are removed, so "12-34 56" is sent as "123456".
                context.Suffix = new string(codeReader.GetString(Resources.Messages.acX()).Where(char.IsDigit).ToArray());
                // The code check runs off the UI thread. A null result returns true, and any other
                // result is shown and the code is asked for again.
                string verifyError = await Task.Run(context.GetNameWithSuffix);
                if (verifyError == null)
                {
                    return true;
                }

                error = verifyError;
            }
        }

        private async Task RunSummaryAsync()
        {
            ProgressContext context = new ProgressContext();
            context.Source = SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s();
            // A blank company value posts a message and starts no job.
            if (string.IsNullOrWhiteSpace(context.Source))
            {
                Post(Resources.Messages.Brv(), Resources.Messages.apn(), false);
                return;
            }

            var result = await StartJobAsync(Resources.Messages.Bwx(), 0, context.BuildSummary);
            // LoadColumns runs as soon as the job ends, before the result is checked, so it runs
            // even after a cancelled or failed job.
            LoadColumns();
            if (result.IsCancelled)
            {
                return;
            }

            if (result.HasFailed)
            {
                Notify(Resources.Messages.BwY(), result.ErrorMessage, Resources.Messages.BEk());
                return;
            }

            // On success, the job's value is shown when it is a string. Otherwise the fallback
            // text is shown.
            Notify(Resources.Messages.Bwy(), result.Value as string ?? Resources.Messages.s(), Resources.Messages.ar());
        }
    }
}
