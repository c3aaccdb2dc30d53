/*
 * The licence server's device activation and access-code calls: start an activation and poll
 * its code, check and redeem an access code, and open a link the server hands out. The maker's
 * licence server is out of reach from here and its address is not in this repository, so no
 * device is approved and no access is granted.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace WebHost
{
    public static class AiGateway
    {
        public sealed class LicenseActivationResult
        {
            public bool A;
            public string B;
            public string fhb;
            public string a;
            public double fhc;
        }

        public sealed class LicenseCheckResult
        {
            public bool a;
            public bool A;
            public string fhd;
        }

        public static Task<LicenseActivationResult> A(string method, bool allowTrial)
            => Task.FromResult(new LicenseActivationResult { B = LicenseManager.ServerOutOfReach });

        // Neither flag set means the code is still waiting for approval; with no server every
        // code is rejected.
        public static Task<LicenseCheckResult> A(string code) => Task.FromResult(new LicenseCheckResult { a = true });

        // Whether this machine may use the assistant; null, as no server gives a verdict.
        public static Task<bool?> a() => Task.FromResult<bool?>(null);

        public static Task<(bool, string)> a(string code) => Task.FromResult((false, LicenseManager.ServerOutOfReach));

        // Opens a web link in the browser; false when it is not one or cannot be opened.
        public static bool B(string link)
        {
            if (!Uri.TryCreate(link, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return false;
            try
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                PageFetcher.LogError("Opening a link failed", ex);
                return false;
            }
        }
    }
}
