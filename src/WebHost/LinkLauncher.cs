/*
 * Opens the download address of an update in the browser, for a user who declines the built-in
 * install (MainForm.SendFilesRequest).
 */
using System;
using System.Diagnostics;

namespace WebHost;

public static class LinkLauncher
{
    public static void OpenDownloadPage(string version)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Resources.Messages.Bjv()) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.BjN() + version, ex);
        }
    }
}
