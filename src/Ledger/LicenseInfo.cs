using System;
using System.Globalization;
using System.Text;
using App.Accounting;
using App.Strings;

namespace Ledger;

/// <summary>
/// The licence this installation holds: applied from a code the licence server signed, kept
/// locally, and refreshed from the server. Without a verified code nothing is licensed.
/// </summary>
public static class LicenseInfo
{
    private const string KeyCode = "LicenseCode", KeyKind = "LicenseKind", KeyExpiry = "LicenseExpiry", KeyIssued = "LicenseIssued";
    private static readonly string TrialKind = StringTable.TrialKind();

    public struct TrialStatus
    {
        public bool IsActive;
        public TimeSpan Used;
        public TimeSpan Remaining;
    }

    /// <summary>The code this installation is known by on the licence server.</summary>
    public static string GetMachineCode() => LicenseService.CheckLicense().AppSerial;

    public static string GetLicenseKey() => LocalDatabase.ReadValue(KeyCode) ?? string.Empty;

    /// <summary>The expiry of a full licence, or null when none (or only a trial) is held.</summary>
    public static DateTime? GetExpiryDate() =>
        string.IsNullOrEmpty(GetLicenseKey()) || LocalDatabase.ReadValue(KeyKind) == TrialKind ? null : ReadDate(KeyExpiry);

    public static TrialStatus GetTrialStatus()
    {
        DateTime? expiry = ReadDate(KeyExpiry), issued = ReadDate(KeyIssued);
        if (string.IsNullOrEmpty(GetLicenseKey()) || LocalDatabase.ReadValue(KeyKind) != TrialKind || !expiry.HasValue || expiry.Value <= DateTime.Now)
            return new TrialStatus();
        return new TrialStatus { IsActive = true, Used = DateTime.Now - (issued ?? DateTime.Now), Remaining = expiry.Value - DateTime.Now };
    }

    /// <summary>The licence line of the settings page.</summary>
    public static string GetStatusText()
    {
        TrialStatus trial = GetTrialStatus();
        DateTime? expiry = GetExpiryDate();
        if (trial.IsActive) return "Trial licence, " + FormatDuration(trial.Remaining) + " remaining";
        if (expiry.HasValue) return (expiry.Value < DateTime.Today ? "Licence expired on " : "Licensed until ") + expiry.Value.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
        return "Not licensed";
    }

    /// <summary>"2 days 3 hours", "5 hours 10 minutes" or "12 minutes"; negative spans count as zero.</summary>
    public static string FormatDuration(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        string Part(int value, string unit) => value + " " + unit + (value == 1 ? "" : "s");
        if (span.TotalDays >= 1) return Part((int)span.TotalDays, "day") + " " + Part(span.Hours, "hour");
        if (span.TotalHours >= 1) return Part(span.Hours, "hour") + " " + Part(span.Minutes, "minute");
        return Part(span.Minutes, "minute");
    }

    public static string GetCurrentVersion() => AppVersion.ShortVersion;

    /// <summary>The SHA-256 (hex) of the installer the last update check announced, or null.</summary>
    public static string GetInstallerHash() => UpdateChecker.InstallerHash;

    /// <summary>
    /// Applies a licence code: Base64 of the signed payload "machine|kind|expiry|nonce|issued",
    /// a dot, and the server's signature. The signature, the machine and the expiry must hold.
    /// </summary>
    public static bool TryApplyLicense(string code, out string error, out DateTime expiry)
    {
        expiry = default;
        string[] parts = (code ?? string.Empty).Trim().Split('.');
        string payload;
        try { payload = parts.Length == 2 ? Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])) : null; }
        catch (FormatException) { payload = null; }
        if (payload == null)
        {
            error = "The activation code is not valid.";
            return false;
        }
        if (!LicenseVerifier.VerifyLicense(payload, parts[1], GetMachineCode(), null, out error))
            return false;
        string[] fields = payload.Split('|');
        if (!DateTime.TryParse(fields[2], CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry) || expiry <= DateTime.Now)
        {
            error = "The activation code has expired.";
            return false;
        }
        LocalDatabase.SaveValue(KeyCode, code.Trim());
        LocalDatabase.SaveValue(KeyKind, fields[1]);
        LocalDatabase.SaveValue(KeyExpiry, expiry.ToString("o", CultureInfo.InvariantCulture));
        LocalDatabase.SaveValue(KeyIssued, DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
        error = string.Empty;
        return true;
    }

    /// <summary>Asks the licence server about the held licence and drops it when the server no longer honours it.</summary>
    public static void Refresh()
    {
        string code = GetLicenseKey();
        if (string.IsNullOrEmpty(code) || !LicenseClient.Validate(LicenseClient.ValidationUrl, code, GetMachineCode(), out LicenseResult result))
            return;
        if (result.Status != TaldeTor.Licensing.LicenseServerStatus.Valid)
            LocalDatabase.SaveValue(KeyCode, string.Empty);
        else if (DateTime.TryParse(result.ExpiryText, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime expiry))
            LocalDatabase.SaveValue(KeyExpiry, expiry.ToString("o", CultureInfo.InvariantCulture));
    }

    private static DateTime? ReadDate(string key) =>
        DateTime.TryParse(LocalDatabase.ReadValue(key), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value) ? value : null;
}
