/*
 * The web-view program's start: Windows Forms set-up, the local store, the accounting package's
 * address from the stored setting, the background services that nothing else starts, and the
 * main window, which leaves its pairing panel only when the stored licence verifies. A step that
 * fails (for example on a hidden string, empty here) is written to the program's own error log
 * and the start goes on.
 */
using Reconciliation;
using Reporting2;

namespace WebHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Run(nameof(SqliteStore.Initialize), SqliteStore.Initialize);
            Run(nameof(PageFetcher.BaseUrl), () => PageFetcher.BaseUrl = ActivationStore.GetServerAddress());
            Run(nameof(RefreshScheduler.Start), RefreshScheduler.Start);
            Run(nameof(AutoSync.Start), AutoSync.Start);
            Run(nameof(UsageReporter.Start), UsageReporter.Start);
            Run(nameof(WebViewManager.TryInitialize), WebViewManager.TryInitialize);

            var form = new MainForm();
            form.Shown += (_, _) =>
            {
                string reason = null;
                try
                {
                    if (!LicenseManager.VerifyLocalActivation()) reason = LicenseManager.GetStatusText(out _);
                }
                catch (Exception error)
                {
                    PageFetcher.LogError(nameof(LicenseManager.VerifyLocalActivation), error);
                    reason = error.Message;
                }
                if (reason == null) Run(nameof(MainForm.CompleteStartup), form.CompleteStartup);
                else Run(nameof(MainForm.RestartPairing), () => form.RestartPairing(reason));
            };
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
                PageFetcher.LogError(step, error);
            }
        }
    }
}
