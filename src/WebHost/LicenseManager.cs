/*
 * The licence gate. The maker's licence server is out of reach from here and its address is not in
 * this repository, so there is no server to ask: every activation and status check is refused and
 * nothing is stored as a licence. What the callers read (the stored key, its expiry, the
 * grace-period figures, the fingerprint, the app version, formatted durations) is still computed
 * from the local store, but no setting, stored value or date opens the gate.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WebHost
{
    public static class LicenseManager
    {
        private const string LicenceKey = "licence.key";
        private const string ExpiryKey = "licence.valid_until";
        private const string CheckedKey = "licence.checked_at";
        private const string HashKey = "licence.installer_sha256";
        internal static readonly TimeSpan GracePeriod = TimeSpan.FromDays(7);
        internal const string ServerOutOfReach = "The licence server is out of reach.";

        public sealed class GracePeriodInfo
        {
            public bool IsLicensed { get; set; }
            public TimeSpan ElapsedSinceCheck { get; set; }
            public TimeSpan RemainingTrial { get; set; }
        }

        public static bool TryActivateKey(string key, out string error, out DateTime validUntil)
        {
            validUntil = default(DateTime);
            error = string.IsNullOrWhiteSpace(key) ? "Enter a licence key." : ServerOutOfReach;
            return false;
        }

        public static (bool, string) CheckServerStatus() => (false, DescribeLicenseStatus());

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

        // No server has confirmed a key, so what is stored here never passes the gate.
        public static bool VerifyLocalActivation() => false;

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
            return VerifyLocalActivation() ? Resources.Messages.BES() + expiry.Value.ToString(Resources.Messages.NZ()) : Resources.Messages.BET();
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
