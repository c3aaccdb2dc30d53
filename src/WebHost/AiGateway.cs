/*
 * The licence server's device activation and access-code calls: start an activation and poll
 * its code, check and redeem an access code, and open a link the server hands out. Every call
 * goes through LicenseManager's server, so with no server nothing is granted.
 */
using System;
using System.Diagnostics;
using System.Text.Json.Nodes;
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

        public static async Task<LicenseActivationResult> A(string method, bool allowTrial)
        {
            JsonNode answer = await LicenseManager.AskAsync("device/start", new JsonObject
            {
                ["method"] = method,
                ["key"] = LicenseManager.GetStoredKey(),
                ["allowTrial"] = allowTrial
            }).ConfigureAwait(false);
            if (answer == null) return new LicenseActivationResult { B = "The licence server gave no answer." };
            return new LicenseActivationResult
            {
                A = (bool?)answer["ok"] == true && !string.IsNullOrEmpty((string)answer["code"]),
                B = (string)answer["message"] ?? string.Empty,
                fhb = (string)answer["code"],
                a = (string)answer["link"],
                fhc = (double?)answer["expiresIn"] ?? 0
            };
        }

        // Neither flag set means the code is still waiting for approval.
        public static async Task<LicenseCheckResult> A(string code)
        {
            JsonNode answer = await LicenseManager.AskAsync("device/poll", new JsonObject { ["code"] = code }).ConfigureAwait(false);
            if (answer == null) return new LicenseCheckResult();
            string key = (string)answer["key"];
            return new LicenseCheckResult
            {
                a = (bool?)answer["rejected"] == true,
                A = (bool?)answer["approved"] == true && !string.IsNullOrEmpty(key),
                fhd = key
            };
        }

        // Whether this machine may use the assistant; null when the server gave no verdict.
        public static async Task<bool?> a()
        {
            JsonNode answer = await LicenseManager.AskAsync("access", new JsonObject { ["key"] = LicenseManager.GetStoredKey() }).ConfigureAwait(false);
            return (bool?)answer?["allowed"];
        }

        public static async Task<(bool, string)> a(string code)
        {
            JsonNode answer = await LicenseManager.AskAsync("access/redeem", new JsonObject { ["code"] = code }).ConfigureAwait(false);
            if (answer == null) return (false, "The licence server gave no answer.");
            return ((bool?)answer["allowed"] == true, (string)answer["message"] ?? string.Empty);
        }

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
