/*
 * The licence gate. A key counts only after the licence server has answered that it is valid for
 * this machine; that answer's expiry and time are kept locally, and the program runs on them for
 * a grace period between server checks. The server's address is a local setting; with none set,
 * or with no usable answer, every activation and check is refused.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace WebHost
{
    public static class LicenseManager
    {
        private const string ServerKey = "licence.server";
        private const string LicenceKey = "licence.key";
        private const string ExpiryKey = "licence.valid_until";
        private const string CheckedKey = "licence.checked_at";
        private const string HashKey = "licence.installer_sha256";
        internal static readonly TimeSpan GracePeriod = TimeSpan.FromDays(7);
        private static readonly HttpClient Http = HttpFactory.A(TimeSpan.FromSeconds(20));

        public sealed class GracePeriodInfo
        {
            public bool IsLicensed { get; set; }
            public TimeSpan ElapsedSinceCheck { get; set; }
            public TimeSpan RemainingTrial { get; set; }
        }

        // Posts a JSON request to the licence server; null when no server is set or no usable
        // answer comes back.
        internal static async Task<JsonNode> AskAsync(string path, JsonObject body)
        {
            string server = SqliteStore.GetValue(ServerKey);
            if (string.IsNullOrWhiteSpace(server)) return null;
            try
            {
                body["fingerprint"] = GetMachineFingerprint();
                body["version"] = GetAppVersion();
                using (var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await Http.PostAsync(server.TrimEnd('/') + "/" + path, content).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) return null;
                    return JsonNode.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
            }
            catch (Exception ex)
            {
                PageFetcher.LogError("Licence server request failed", ex);
                return null;
            }
        }

        private static JsonNode Ask(string path, JsonObject body) => Task.Run(() => AskAsync(path, body)).GetAwaiter().GetResult();

        // A valid answer names a future expiry; it is stored with the time of the check.
        private static bool Accept(JsonNode answer, string key, out DateTime validUntil, out string message)
        {
            validUntil = default(DateTime);
            message = (string)answer?["message"] ?? (answer == null ? "The licence server gave no answer." : string.Empty);
            if (answer == null || (bool?)answer["valid"] != true) return false;
            if (!DateTime.TryParse((string)answer["validUntil"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out validUntil) || validUntil <= DateTime.Now) return false;
            SqliteStore.SetValue(LicenceKey, key);
            SqliteStore.SetValue(ExpiryKey, validUntil.ToString("o", CultureInfo.InvariantCulture));
            SqliteStore.SetValue(CheckedKey, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            string hash = (string)answer["sha256"];
            if (hash != null) SqliteStore.SetValue(HashKey, hash);
            return true;
        }

        public static bool TryActivateKey(string key, out string error, out DateTime validUntil)
        {
            key = (key ?? string.Empty).Trim();
            validUntil = default(DateTime);
            if (key.Length == 0)
            {
                error = "Enter a licence key.";
                return false;
            }
            JsonNode answer = Ask("activate", new JsonObject { ["key"] = key });
            if (Accept(answer, key, out validUntil, out error)) return true;
            if (string.IsNullOrEmpty(error)) error = "The licence key was not accepted.";
            return false;
        }

        public static (bool, string) CheckServerStatus()
        {
            string key = GetStoredKey();
            if (string.IsNullOrEmpty(key)) return (false, "No licence key is stored.");
            bool ok = Accept(Ask("status", new JsonObject { ["key"] = key }), key, out _, out string message);
            return (ok, message);
        }

        public static GracePeriodInfo GetGracePeriodInfo()
        {
            DateTime? expiry = GetKeyExpiryDate();
            bool checkedOnce = DateTime.TryParse(SqliteStore.GetValue(CheckedKey), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime checkedAt);
            TimeSpan elapsed = checkedOnce ? DateTime.UtcNow - checkedAt.ToUniversalTime() : TimeSpan.Zero;
            bool licensed = checkedOnce && !string.IsNullOrEmpty(GetStoredKey()) && expiry > DateTime.Now;
            return new GracePeriodInfo
            {
                IsLicensed = licensed,
                ElapsedSinceCheck = elapsed,
                RemainingTrial = licensed && elapsed < GracePeriod ? GracePeriod - elapsed : TimeSpan.Zero
            };
        }

        // Holds while a server-confirmed key is unexpired and its last check is within the grace
        // period.
        public static bool VerifyLocalActivation() => GetGracePeriodInfo().RemainingTrial > TimeSpan.Zero;

        public static string GetStoredKey()
        {
            string key = SqliteStore.GetValue(LicenceKey);
            return string.IsNullOrWhiteSpace(key) ? null : key;
        }

        public static DateTime? GetKeyExpiryDate()
            => DateTime.TryParse(SqliteStore.GetValue(ExpiryKey), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime expiry) ? expiry : (DateTime?)null;

        public static string DescribeLicenseStatus()
        {
            DateTime? expiry = GetKeyExpiryDate();
            if (VerifyLocalActivation()) return "Licensed until " + expiry.Value.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
            return GetStoredKey() == null ? "Not activated" : "Licence not confirmed by the server";
        }

        public static string GetStatusText(out string detail)
        {
            GracePeriodInfo info = GetGracePeriodInfo();
            detail = info.IsLicensed ? "Last checked " + FormatDuration(info.ElapsedSinceCheck) + " ago" : string.Empty;
            return DescribeLicenseStatus();
        }

        public static string FormatDuration(TimeSpan span)
        {
            if (span < TimeSpan.Zero) span = TimeSpan.Zero;
            if (span.TotalDays >= 1) return (int)span.TotalDays + "d " + span.Hours + "h";
            if (span.TotalHours >= 1) return (int)span.TotalHours + "h " + span.Minutes + "m";
            return (int)span.TotalMinutes + "m";
        }

        public static string GetAppVersion() => AppInfo.A;

        // The installer hash the licence server last stated, when it is a SHA-256 in hex.
        public static string GetValidatedSha256()
        {
            string hash = SqliteStore.GetValue(HashKey);
            return hash != null && hash.Length == 64 && hash.All(Uri.IsHexDigit) ? hash.ToLowerInvariant() : null;
        }

        public static string GetMachineFingerprint()
            => Hash(Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion.Platform + "|" + Environment.ProcessorCount);

        public static string GetFallbackFingerprint() => Hash(Environment.MachineName);

        private static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }
    }
}
