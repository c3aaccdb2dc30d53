/*
 * The sidebar program's start: Windows Forms set-up, the local store, the accounting package's
 * address, the main window with its state, the update check once the window shows, and the
 * auto-sync scheduler. A step that fails (for example on a hidden string, empty here) is written
 * to the program's own error log and the start goes on.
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
            Run(nameof(MainForm.InitializeState), form.InitializeState);
            form.Shown += (_, _) => _ = UpdateChecker.CheckAsync(form);
            Run(nameof(LicenseClient.StoreLocalKey), LicenseClient.StoreLocalKey);
            Run(nameof(AutoSyncScheduler.Start), AutoSyncScheduler.Start);
            Application.Run(form);
        }

        private static void Run(string step, Action action)
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                ServiceGateway.LogError(step, error);
            }
        }
    }
}
