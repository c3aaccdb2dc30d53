using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Ledger;

/// <summary>
/// Reads the update manifest (JSON: version, sha256, notes) and offers a newer version to the
/// main window, unless the user put that version off.
/// </summary>
public static class UpdateChecker
{
    private const string KeyManifestUrl = "UpdateManifestUrl", KeySnoozed = "UpdateSnoozedVersion";
    private static readonly HttpClient Client = ServiceEndpoints.CreateHttpClient(TimeSpan.FromSeconds(30));

    /// <summary>The installer hash of the version last announced, or null.</summary>
    public static string InstallerHash { get; private set; }

    public static async Task CheckAsync(MainForm form)
    {
        try
        {
            // The manifest's address is a setting; with none set there is nothing to check.
            string url = LocalDatabase.ReadValue(KeyManifestUrl);
            if (string.IsNullOrWhiteSpace(url))
                return;
            string json = await Client.GetStringAsync(url);
            var (version, hash, notes) = ParseManifest(json);
            if (!IsNewer(version, LicenseInfo.GetCurrentVersion()) || hash == null)
                return;
            InstallerHash = hash;
            form.BeginInvoke(new Action(() =>
            {
                form.ShowUpdateBanner(version);
                if (LocalDatabase.ReadValue(KeySnoozed) != version)
                    form.ShowAlert(version, notes);
            }));
        }
        catch (Exception ex)
        {
            ServiceGateway.LogError("Update check failed", ex);
        }
    }

    /// <summary>Stops the prompt for this version; the banner still offers it.</summary>
    public static void SnoozePrompt(string version) => LocalDatabase.SaveValue(KeySnoozed, version ?? string.Empty);

    internal static (string, string, string[]) ParseManifest(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        string Text(string name) => root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        string hash = Text("sha256");
        if (hash != null && (hash.Length != 64 || !hash.All(Uri.IsHexDigit)))
            hash = null;
        string[] notes = root.TryGetProperty("notes", out JsonElement list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(note => note.ValueKind == JsonValueKind.String).Select(note => note.GetString()).ToArray()
            : new string[0];
        return (Text("version"), hash?.ToLowerInvariant(), notes);
    }

    internal static bool IsNewer(string candidate, string current) =>
        Version.TryParse(candidate, out Version next) && (!Version.TryParse(current, out Version now) || next > now);
}
