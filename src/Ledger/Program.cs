/*
 * The sidebar program's start: Windows Forms set-up, the local store, the accounting package's
 * address, the main window, the licence check (the held licence, refreshed from the licence
 * server, must be a running trial or a full licence not yet expired; when it is not, the
 * activation dialog opens), the window's state, the update check once the window shows, and the
 * auto-sync scheduler. A step that fails (for example on a hidden string, empty here) is written
 * to the program's own error log and the start goes on; when the licence still does not hold, or
 * the window's state fails, the window shows the reason instead of its panels.
 */
using App.Accounting;

namespace Ledger
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Run(nameof(LocalDatabase.Initialize), LocalDatabase.Initialize);
            Run(nameof(ServiceGateway.ServiceUrl), () =>
            {
                string saved = SecureSettings.LoadPrimaryValue();
                ServiceGateway.ServiceUrl = string.IsNullOrWhiteSpace(saved) ? ServiceGateway.LocalServiceUrl : saved;
            });

            var form = new MainForm();
            Run(nameof(LicenseClient.StoreLocalKey), LicenseClient.StoreLocalKey);
            string reason = LicenceProblem();
            if (reason != null)
            {
                Run(nameof(ActivationForm.ShowActivation), () => ActivationForm.ShowActivation(LicenseInfo.GetMachineCode(), reason));
                reason = LicenceProblem();
            }
            reason ??= Run(nameof(MainForm.InitializeState), form.InitializeState);
            if (reason != null) form.ShowStatusPage(reason);
            form.Shown += (_, _) => _ = UpdateChecker.CheckAsync(form);
            Run(nameof(AutoSyncScheduler.Start), AutoSyncScheduler.Start);
            Application.Run(form);
        }

        /// <summary>Null when the held licence is a running trial or a full licence not yet expired; else why not.</summary>
        private static string LicenceProblem()
        {
            string reason = null;
            string error = Run(nameof(LicenseInfo.Refresh), () =>
            {
                LicenseInfo.Refresh();
                if (!LicenseInfo.GetTrialStatus().IsActive && !(LicenseInfo.GetExpiryDate() >= DateTime.Today))
                    reason = LicenseInfo.GetStatusText();
            });
            return error ?? reason;
        }

        /// <summary>Runs a start-up step; returns null, or the error, which is also logged.</summary>
        private static string Run(string step, Action action)
        {
            try
            {
                action();
                return null;
            }
            catch (Exception error)
            {
                ServiceGateway.LogError(step, error);
                return error.Message;
            }
        }
    }
}
