/*
 * Holds this machine's account session by posting JSON to paths under the service base URL through
 * one shared HttpClient, then writing the results into the activation and SQLite stores. Sign-in
 * runs as RequestSignInCode followed by VerifySignInCode. Device registration and token refresh
 * can each replace the session token. SyncAccountState registers again when the token-and-serial
 * fingerprint changes, then revokes the token it replaced. Every request blocks the calling thread
 * until the response arrives, and Post and ReadError turn transport failures and server replies
 * into a status and a message, so most public methods return a message or a flag instead of
 * throwing.
 */
namespace Reconciliation;

using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>Account sign-in and session state for this machine, kept in step with the server.</summary>
internal static class AccountSession
{
    /// <summary>
    /// One client serves every request here; a call that runs past the 20-second timeout throws,
    /// and the catch around it reports the server as unreachable.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private const string AccountEmailKey = "DeskAccountEmail";
    private const string FollowedPairingKey = "DeskAccountFollowedPairing";

    /// <summary>The stored session token.</summary>
    internal static string ReadToken() => WebHost.ActivationStore.GetToken();

    /// <summary>The last account email recorded on this machine.</summary>
    internal static string ReadStoredEmail() =>
        WebHost.SqliteStore.GetValue(Resources.Messages.agT()) ?? Resources.Messages.s();

    /// <summary>True when this machine holds a session token.</summary>
    internal static bool HasToken() => !string.IsNullOrWhiteSpace(ReadToken());

    /// <summary>The account email for display, falling back to the catalog's address.</summary>
    internal static string GetAccountEmail()
    {
        string email = ReadStoredEmail();
        if (!string.IsNullOrWhiteSpace(email)) return email;
        try
        {
            // The catalog address is used only when it contains '@' and does not end with the
            // Resources.Messages.agt() suffix, compared without case; otherwise, or when reading
            // the catalog throws, Resources.Messages.s() is returned.
            string fallbackEmail = Reporting2.CatalogStore.fif() ?? Resources.Messages.s();
            return fallbackEmail.Contains('@') && !fallbackEmail.EndsWith(Resources.Messages.agt(), StringComparison.OrdinalIgnoreCase)
                ? fallbackEmail
                : Resources.Messages.s();
        }
        catch
        {
            return Resources.Messages.s();
        }
    }

    // ── Requests ────────────────────────────────────────────────────────────────

    /// <summary>Ask for a sign-in code. Returns an error message, or null on success.</summary>
    internal static string RequestSignInCode(string email)
    {
        var (status, json) = Post(Resources.Messages.agU(), new JsonObject { [Resources.Messages.agu()] = email }, null);
        // Status 0 comes only from Post when the request itself failed, so it maps to the
        // unreachable message rather than to a server error.
        if (status == 0) return Resources.Messages.aJ();
        // Only a success flag of true counts; a missing or false flag, or an unparsed body, falls
        // through to the server's error text or the fallback.
        if (json?[Resources.Messages.ar()]?.GetValue<bool>() ?? false) return null;
        return ReadError(json, Resources.Messages.agV());
    }

    /// <summary>
    /// Try to sign in with <paramref name="code"/>. Returns an error message, or null when the
    /// session was stored.
    /// </summary>
    internal static string VerifySignInCode(string email, string code)
    {
        var (status, json) = Post(Resources.Messages.agv(), new JsonObject { [Resources.Messages.agu()] = email, [Resources.Messages.acX()] = code, [Resources.Messages.agW()] = Resources.Messages.agw() }, null);
        if (status == 0) return Resources.Messages.aJ();

        string token = json?[Resources.Messages.agX()]?.GetValue<string>();
        // Sign-in counts only when the body parsed, its success flag is true and it carries a
        // non-blank token; otherwise nothing is stored.
        if (json == null || !(json[Resources.Messages.ar()]?.GetValue<bool>() ?? false) || string.IsNullOrWhiteSpace(token))
            return ReadError(json, Resources.Messages.agx());

        // The email echoed by the server is preferred over the one typed in, and StoreSession
        // trims it before saving.
        StoreSession(token, json?[Resources.Messages.agu()]?.GetValue<string>() ?? email);
        return null;
    }

    /// <summary>Register this device with the account. Returns true when it worked.</summary>
    internal static bool TryRegisterDevice()
    {
        string token = WebHost.ActivationStore.GetCode();
        string serial = BillSyncService.GetCompanyName();
        // Registration needs both the value from ActivationStore.GetCode() and the company name sent as
        // the serial; without either, no request is made.
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(serial)) return false;

        var (status, json) = Post(Resources.Messages.agY(), new JsonObject { [Resources.Messages.ap()] = serial }, token);
        string pairingToken = json?[Resources.Messages.agX()]?.GetValue<string>();
        // Only an exact 200 with a non-blank token counts; any other status, including other 2xx
        // codes, leaves the session untouched.
        if (status != 200 || string.IsNullOrWhiteSpace(pairingToken)) return false;

        StoreSession(pairingToken, json?[Resources.Messages.agu()]?.GetValue<string>() ?? Resources.Messages.s());
        // The fingerprint is saved only after the new session is stored, so SyncAccountState
        // treats this pairing as current on its next run.
        WebHost.SqliteStore.SetValue(Resources.Messages.agy(), Fingerprint(token, serial));
        return true;
    }

    /// <summary>
    /// Joins the serial to the first 6 bytes of the SHA-256 of the UTF-8 token, written as 12
    /// uppercase hex digits. For serial S1 the result is S1, the separator, then those 12 digits,
    /// so a change to either input changes the value without the token appearing in it.
    /// </summary>
    private static string Fingerprint(string token, string serial)
    {
        using SHA256 sha256 = SHA256.Create();
        byte[] digest = sha256.ComputeHash(Encoding.UTF8.GetBytes(token));
        return serial + Resources.Messages.agZ() + Convert.ToHexString(digest, 0, 6);
    }

    /// <summary>Registers the device again when the stored fingerprint no longer matches.</summary>
    internal static void SyncAccountState()
    {
        try
        {
            string token = WebHost.ActivationStore.GetCode();
            string serial = BillSyncService.GetCompanyName();
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(serial)) return;
            string fingerprint = Fingerprint(token, serial);
            // A matching stored fingerprint means this token and serial were already handled, so
            // nothing is sent.
            if (WebHost.SqliteStore.GetValue(Resources.Messages.agy()) == fingerprint) return;
            // With no session token there is nothing to replace, so the fingerprint is recorded
            // without registering; only a later change to the token or serial triggers
            // registration.
            if (!HasToken())
            {
                WebHost.SqliteStore.SetValue(Resources.Messages.agy(), fingerprint);
                return;
            }
            // The current token is read before TryRegisterDevice overwrites it, so afterwards it
            // differs from the stored token and RevokeToken acts on it; if the server returned the
            // same token, RevokeToken skips it and the live session stays.
            string previousToken = ReadToken();
            if (TryRegisterDevice()) RevokeToken(previousToken);
        }
        catch (Exception ex)
        {
            // Any exception is logged and swallowed, so callers never see it.
            WebHost.PageFetcher.LogError(Resources.Messages.agz(), ex);
        }
    }

    /// <summary>Get a fresh session token using the stored license key.</summary>
    internal static bool TryRefreshToken()
    {
        try
        {
            string token = WebHost.LicenseManager.GetStoredKey();
            // The stored license key is the credential; without it no request is made and false is
            // returned.
            if (string.IsNullOrWhiteSpace(token)) return false;
            var (status, json) = Post(Resources.Messages.aHA(), new JsonObject
            {
                [Resources.Messages.aHa()] = WebHost.LicenseManager.GetMachineFingerprint(),
                [Resources.Messages.aHB()] = WebHost.LicenseManager.GetFallbackFingerprint(),
                [Resources.Messages.aHb()] = token,
            }, null);
            string sessionToken = json?[Resources.Messages.agX()]?.GetValue<string>();
            // On any non-200 reply or blank token, the current session stays as it was.
            if (status != 200 || string.IsNullOrWhiteSpace(sessionToken)) return false;
            StoreSession(sessionToken, json?[Resources.Messages.agu()]?.GetValue<string>() ?? Resources.Messages.s());
            return true;
        }
        catch (Exception ex)
        {
            WebHost.PageFetcher.LogError(Resources.Messages.aHC(), ex);
            return false;
        }
    }

    // ── Account state ───────────────────────────────────────────────────────────

    /// <summary>
    /// Revoke <paramref name="token"/> on the server. A no-op when it is empty or is the
    /// current session token.
    /// </summary>
    internal static void RevokeToken(string token)
    {
        // Skipping the current token prevents a caller from ending the session this machine still
        // uses; SignOut posts to the same path directly for that case.
        if (string.IsNullOrWhiteSpace(token) || token == ReadToken()) return;
        try { Post(Resources.Messages.aHc(), new JsonObject(), token); }
        catch { /* best effort */ }
    }

    /// <summary>Read the account details from the server, or null with a message when that fails.</summary>
    internal static AccountInfo FetchAccountInfo(out string message, out bool signedOut, bool includeUserId = true)
    {
        message = null;
        signedOut = false;
        // Without a token the server is not contacted, and the caller is told it is signed out.
        if (!HasToken())
        {
            signedOut = true;
            message = Resources.Messages.aHD();
            return null;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BillSyncService.GetBaseUrl() + Resources.Messages.aHd());
            request.Headers.Authorization = new AuthenticationHeaderValue(Resources.Messages.Z(), ReadToken());
            using HttpResponseMessage response = Http.SendAsync(request).GetAwaiter().GetResult();
            // Only a 401 clears the local token; other failures leave it in place and report a
            // message with signedOut still false.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                ClearToken(); // the session bounced
                signedOut = true;
                message = Resources.Messages.aHE();
                return null;
            }
            var json = JsonNode.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            // A success status alone is not enough; the body's success flag must also be true.
            if (!response.IsSuccessStatusCode || !(json?[Resources.Messages.ar()]?.GetValue<bool>() ?? false))
            {
                message = ReadError(json, Resources.Messages.aHe());
                return null;
            }
            var info = new AccountInfo
            {
                Email = json?[Resources.Messages.Fe()]?[Resources.Messages.agu()]?.GetValue<string>() ?? ReadStoredEmail(),
                IsVerified = json?[Resources.Messages.aHF()]?.GetValue<bool>() ?? false,
                HasBalance = json?[Resources.Messages.aHf()] is JsonValue amountValue && amountValue.TryGetValue<double>(out double amount) && amount > 0
            };
            // Each successful fetch refreshes the remembered email, so ReadStoredEmail and
            // GetAccountEmail show the server's value.
            if (!string.IsNullOrWhiteSpace(info.Email)) WebHost.SqliteStore.SetValue(Resources.Messages.agT(), info.Email);
            // Passing includeUserId as false skips a second blocking request, and UserId then
            // stays null.
            if (includeUserId) info.UserId = FetchUserId();
            return info;
        }
        catch (Exception ex)
        {
            WebHost.PageFetcher.LogError(Resources.Messages.aHG(), ex);
            message = Resources.Messages.aJ();
            return null;
        }
    }

    /// <summary>The account's user id, or <c>null</c> when the server is unreachable.</summary>
    internal static int? FetchUserId()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BillSyncService.GetBaseUrl() + Resources.Messages.aHg());
            request.Headers.Authorization = new AuthenticationHeaderValue(Resources.Messages.Z(), ReadToken());
            using HttpResponseMessage response = Http.SendAsync(request).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode) return null;
            // A value is returned only when the field is a JSON number that fits an int; anything
            // else gives null, the same as a failed request.
            return JsonNode.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult())?[Resources.Messages.aA()] is JsonValue count
                && count.TryGetValue<int>(out int value) ? value : null;
        }
        catch (Exception ex)
        {
            WebHost.PageFetcher.LogError(Resources.Messages.aHH(), ex);
            return null;
        }
    }

    /// <summary>Ask the server for the account's data export. Returns an error message, or null on success.</summary>
    internal static string RequestDataExport()
    {
        // Authenticates with the current token; when it is blank, Post sends no Authorization
        // header.
        var (status, json) = Post(Resources.Messages.aHh(), new JsonObject { [Resources.Messages.aHI()] = true }, ReadToken());
        if (status == 0) return Resources.Messages.aJ();
        if (json?[Resources.Messages.ar()]?.GetValue<bool>() ?? false) return null;
        return ReadError(json, Resources.Messages.aHi());
    }

    /// <summary>End the session on the server, then drop it on this machine.</summary>
    internal static void SignOut()
    {
        // The server is told first, while the token can still be read; ClearToken then runs
        // whatever the server answered, because Post never throws.
        if (HasToken())
        {
            try { Post(Resources.Messages.aHc(), new JsonObject(), ReadToken()); } catch { /* best effort */ }
        }
        ClearToken();
    }

    /// <summary>
    /// Replaces the session token and, when one is given, the remembered email; a blank email
    /// leaves the previous one in place.
    /// </summary>
    private static void StoreSession(string token, string email)
    {
        WebHost.ActivationStore.SetToken(token);
        if (!string.IsNullOrWhiteSpace(email)) WebHost.SqliteStore.SetValue(Resources.Messages.agT(), email.Trim());
    }

    private static void ClearToken() => WebHost.ActivationStore.SetToken(Resources.Messages.s());

    /// <summary>Sign out and clear the remembered account email.</summary>
    internal static void ResetAccount()
    {
        // SignOut runs first because it needs the token; the remembered email is reset only
        // afterwards.
        SignOut();
        WebHost.SqliteStore.SetValue(Resources.Messages.agT(), Resources.Messages.s());
    }

    /// <summary>
    /// Uses the server's message field when it is a non-blank string; a non-string value makes
    /// GetValue throw, which is caught and gives the fallback.
    /// </summary>
    private static string ReadError(JsonNode json, string fallback)
    {
        try
        {
            string message = json?[Resources.Messages.ah()]?.GetValue<string>();
            return string.IsNullOrWhiteSpace(message) ? fallback : message;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Returns the HTTP status with the parsed body. A body that is not JSON gives a null node but
    /// keeps the status, and a failure to send logs the path and returns status 0 with null.
    /// </summary>
    private static (int status, JsonNode json) Post(string path, JsonObject body, string bearer)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, BillSyncService.GetBaseUrl() + path);
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, Resources.Messages.aG());
            // Sign-in and refresh calls pass null here, so they go out without an Authorization
            // header.
            if (!string.IsNullOrWhiteSpace(bearer))
                request.Headers.Authorization = new AuthenticationHeaderValue(Resources.Messages.Z(), bearer);

            using HttpResponseMessage response = Http.SendAsync(request).GetAwaiter().GetResult();
            JsonNode json = null;
            try { json = JsonNode.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()); } catch (System.Text.Json.JsonException) { }
            return ((int)response.StatusCode, json);
        }
        catch (Exception ex)
        {
            WebHost.PageFetcher.LogError(Resources.Messages.aHJ() + path, ex);
            return (0, null);
        }
    }

    /// <summary>The account details returned by the server.</summary>
    internal sealed class AccountInfo
    {
        public bool IsVerified;
        public bool HasBalance;
        /// <summary>
        /// Null when the id was not requested or could not be read.
        /// </summary>
        public int? UserId;
        public string Email = Resources.Messages.s();
    }
}
