/*
 * Talks to the licence server over one shared HttpClient. Validate posts the licence key, a
 * locally stored API key, the app version, a fresh nonce and an optional client id as a form. It
 * parses the JSON reply into a LicenseResult and accepts it only when LicenseVerifier confirms the
 * signed payload against that key and nonce. RequestActivationAsync and CheckLicenseAsync form a
 * separate JSON flow: a request returns a token, which is then polled until the server reports
 * granted or denied. StoreLocalKey and ReadLocalKey keep the API key in the current user's
 * registry, protected with the Data Protection API.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using App.Strings;
using Ledger;
using TaldeTor.Licensing;

namespace App.Accounting
{
    internal static class LicenseClient
    {
        /// <summary>
        /// ServerUrl derives the request and status endpoints from this value by replacing its last
        /// path segment.
        /// </summary>
        internal const string ValidationUrl = "https://licensing.example/api/licence/validate";

        /// <summary>
        /// Static, so every request in this class reuses one client created with an 8-second
        /// timeout.
        /// </summary>
        private static readonly HttpClient httpClient = CreateHttpClient();

        public static bool Validate(string url, string licenseKey, string? clientId, out LicenseResult result)
        {
            return ValidateCore(url, licenseKey, clientId, out result);
        }

        private static bool ValidateCore(string url, string licenseKey, string? clientId, out LicenseResult result)
        {
            // The result starts as Error with empty strings, so early returns and the catch always
            // hand back a populated object.
            var initial = new LicenseResult { Status = LicenseServerStatus.Error, Key = string.Empty,
                                              Product = string.Empty, Customer = string.Empty, ValidatedAt = DateTime.UtcNow };
            result = initial;
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    // A blank URL yields Unknown rather than Error, and no request is made.
                    result.Status = LicenseServerStatus.Unknown;
                    return false;
                }

                string response = PostValidationRequest(url, licenseKey, clientId, out string nonce);
                result = ParseResponse(response);
                result.ValidatedAt = DateTime.UtcNow;

                // The licence key is passed as the expected id, and this request's nonce must
                // appear in the signed payload, so a reply meant for another request fails.
                bool sigOk = LicenseVerifier.VerifyLicense(result.Payload, result.Signature, licenseKey, nonce, out string sigErr);
                ActivityLog.LogPrimary(StringTable.aDr(), (sigOk ? StringTable.acX() : StringTable.acw()) + sigErr);
                if (!sigOk)
                {
                    ServiceGateway.LogError(StringTable.aDS(), new Exception(StringTable.aDs() + sigErr));
                    // The parsed fields are kept; only Status and Key are overwritten.
                    result.Status = LicenseServerStatus.Error;
                    result.Key    = StringTable.aDT();
                    return false;
                }

                // True means the signature and payload checks passed. The server's own status,
                // such as Expired or Revoked, is still in result.Status for the caller to inspect.
                return true;
            }
            catch (Exception exception)
            {
                // Rejected URLs, HTTP error codes, timeouts and parse or crypto exceptions all end
                // here. The message goes into Key, and Status keeps whatever result held at that
                // point.
                result.Key = exception.Message;
                result.ValidatedAt = DateTime.UtcNow;
                return false;
            }
        }

        private static HttpClient CreateHttpClient() =>
            ServiceEndpoints.CreateHttpClient(TimeSpan.FromSeconds(8));

        private static string PostValidationRequest(string url, string licenseKey, string? clientId, out string nonce)
        {
            // A new random nonce for each request; ValidateCore later requires it back in the
            // signed payload.
            nonce = LicenseVerifier.GenerateNonce();

            // Only send the request to the expected licence endpoint.
            if (!url.StartsWith(StringTable.aDt(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(StringTable.aDU());

            // Falls back to the built-in value when the registry holds none.
            string apiKey   = ReadLocalKey();

            var formFields = new Dictionary<string, string>
            {
                [StringTable.RF()]            = licenseKey ?? string.Empty,
                [StringTable.aDu()]           = apiKey,
                [StringTable.aDV()]           = AppVersion.ShortVersion ?? string.Empty,
                [StringTable.aDv()]           = nonce
            };
            // The client id field is sent only when one is given.
            if (!string.IsNullOrWhiteSpace(clientId))
                formFields[StringTable.aDW()] = clientId;

            using var content = new FormUrlEncodedContent(formFields);
            var response = httpClient.PostAsync(url, content).Result;
            // Non-success codes become exceptions that ValidateCore catches, with the numeric code
            // in the message.
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(StringTable.aDw() + ((int)response.StatusCode) + StringTable.CachedString362());

            return response.Content.ReadAsStringAsync().Result;
        }

        // Stores the protected API key under HKEY_CURRENT_USER unless one is already there.
        public static void StoreLocalKey()
        {
            try
            {
                using (var existing = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringTable.acz()))
                {
                    // An existing non-empty value is left untouched, so repeated calls write at
                    // most once.
                    if (!string.IsNullOrEmpty(existing?.GetValue(StringTable.aDX()) as string ?? string.Empty))
                        return;
                }

                // Encrypted with ProtectedData and stored as Base64, which is the form
                // ReadLocalKey expects.
                var encoded = System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(StringTable.aDx()), null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                using var destination = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StringTable.acz());
                destination?.SetValue(StringTable.aDX(), Convert.ToBase64String(encoded));
            }
            catch
            {
                // Best effort only.
            }
        }

        // Returns the stored API key, or the built-in one if the registry value is missing or cannot be unprotected.
        private static string ReadLocalKey()
        {
            try
            {
                using var source = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringTable.acz());
                string encoded = source?.GetValue(StringTable.aDX()) as string ?? string.Empty;
                if (!string.IsNullOrEmpty(encoded))
                {
                    var decoded = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(encoded), null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                    return Encoding.UTF8.GetString(decoded);
                }
            }
            catch
            {
                // Best effort only.
            }

            // Reached when the value is missing or empty, is not valid Base64, or cannot be
            // unprotected.
            return StringTable.aDx();
        }

        private static LicenseResult ParseResponse(string aa)
        {
            // All eight fields default to empty strings, so malformed or non-object JSON still
            // produces a result with empty fields.
            string ab = string.Empty, ac = string.Empty, ad = string.Empty, ae = string.Empty, af = string.Empty;
            string ag = string.Empty, ah = string.Empty, ai = string.Empty;
            try
            {
                var aj = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(aa);
                if (aj != null)
                {
                    ab = GetField(aj, StringTable.aDY());
                    ac = GetField(aj, StringTable.GetString1039());
                    ad = GetField(aj, StringTable.aDy());
                    ae = GetField(aj, StringTable.aDZ());
                    af = GetField(aj, StringTable.aDz());
                    ag = GetField(aj, StringTable.adA());
                    ah = GetField(aj, StringTable.ada());
                    ai = GetField(aj, StringTable.adB());
                }
            }
            catch
            {
                // Logs at most the first 200 characters of the reply.
                ServiceGateway.LogError(StringTable.adb(), new Exception(StringTable.adC() + (aa?.Length > 200 ? aa.Substring(0, 200) : aa)));
            }

            return new LicenseResult
            {
                Status = ParseStatus(ab.ToLowerInvariant()), Key = ac, Product = ad, Customer = ae,
                Company = af, Payload = ah, Signature = ai, ExpiryText = ag, ValidatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Reply to RequestActivationAsync; Token is the value that CheckLicenseAsync polls with.
        /// </summary>
        public sealed class ActivationResult
        {
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
            public string Token { get; set; } = string.Empty;
            public string Reference { get; set; } = string.Empty;
            public int GraceSeconds { get; set; }
        }

        /// <summary>
        /// Reply to one poll: Success with a LicenseCode when granted, Denied when refused, and
        /// both false while pending or on failure.
        /// </summary>
        public sealed class LicenseCheckResult
        {
            public bool Denied { get; set; }
            public bool Success { get; set; }
            public string LicenseCode { get; set; } = string.Empty;
        }

        /// <summary>Asks the licence server for a trial or renewal licence for this machine; it answers with a request token to poll.</summary>
        public static async Task<ActivationResult> RequestActivationAsync(string kind, bool trial)
        {
            try
            {
                // The machine code is the AppSerial reported by the current licence check.
                string body = JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["kind"] = kind ?? string.Empty, ["trial"] = trial,
                    ["machineCode"] = LicenseService.CheckLicense().AppSerial, ["version"] = AppVersion.ShortVersion ?? string.Empty
                });
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                // ConfigureAwait(true) resumes on the captured context, such as the UI thread.
                using var response = await httpClient.PostAsync(ServerUrl("request"), content).ConfigureAwait(true);
                var reply = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(await response.Content.ReadAsStringAsync().ConfigureAwait(true));
                return new ActivationResult
                {
                    Success = response.IsSuccessStatusCode && ReadBool(reply, "success"),
                    Message = GetField(reply, "message"), Token = GetField(reply, "token"), Reference = GetField(reply, "reference"),
                    GraceSeconds = int.TryParse(GetField(reply, "graceSeconds"), out int grace) ? grace : 0
                };
            }
            catch (Exception exception)
            {
                // Any failure, including a body that is not a JSON object, returns Success false
                // with the exception message.
                return new ActivationResult { Message = exception.Message };
            }
        }

        /// <summary>Polls a licence request: granted (with the signed licence code), denied, or still pending.</summary>
        public static async Task<LicenseCheckResult> CheckLicenseAsync(string token)
        {
            try
            {
                // The token is URL-escaped into the query string of the status endpoint.
                using var response = await httpClient.GetAsync(ServerUrl("status") + "?token=" + Uri.EscapeDataString(token ?? string.Empty)).ConfigureAwait(true);
                var reply = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(await response.Content.ReadAsStringAsync().ConfigureAwait(true));
                return new LicenseCheckResult { Denied = ReadBool(reply, "denied"), Success = response.IsSuccessStatusCode && ReadBool(reply, "success"), LicenseCode = GetField(reply, "licenseCode") };
            }
            catch (Exception)
            {
                // A failure looks the same as pending: both flags false and no licence code.
                return new LicenseCheckResult();
            }
        }

        /// <summary>True when the server gave no reference for the user to quote.</summary>
        public static bool IsBlankReference(string reference) => string.IsNullOrWhiteSpace(reference);

        /// <summary>
        /// Keeps everything up to and including the last '/', so action replaces the final path
        /// segment of ValidationUrl.
        /// </summary>
        private static string ServerUrl(string action) => ValidationUrl.Substring(0, ValidationUrl.LastIndexOf('/') + 1) + action;

        private static bool ReadBool(Dictionary<string, JsonElement> fields, string name) =>
            fields != null && fields.TryGetValue(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;

        private static string GetField(Dictionary<string, JsonElement> aa, string ab)
        {
            // A missing name gives an empty string. Present values are returned as the
            // JsonElement's text.
            return aa.TryGetValue(ab, out JsonElement value) ? value.ToString() : string.Empty;
        }

        private static LicenseServerStatus ParseStatus(string aa)
        {
            // Text matching none of the checks below maps to Unknown; two different texts map to
            // Invalid.
            if (aa == StringTable.adc())
                return LicenseServerStatus.Valid;
            if (aa == StringTable.RM())
                return LicenseServerStatus.Expired;
            if (aa == StringTable.adD())
                return LicenseServerStatus.Revoked;
            if (aa == StringTable.add() || aa == StringTable.adE())
                return LicenseServerStatus.Invalid;
            return LicenseServerStatus.Unknown;
        }
    }
}
