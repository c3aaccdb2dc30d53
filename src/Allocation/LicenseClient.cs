using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Accounting;
using App.Strings;
using Ledger;

namespace Allocation
{
    // Online licence activation, redemption and status checks. Failures come back as a
    // structured result instead of an exception.
    public static class LicenseClient
    {
        private static readonly HttpClient Client = CreateClient();

        private static HttpClient CreateClient()
        {
            HttpClient result = ServiceEndpoints.CreateHttpClient(TimeSpan.FromSeconds(30.0));
            result.DefaultRequestHeaders.TryAddWithoutValidation("X-TaldeTor-Client", "Desktop/" + GetClientVersion());
            return result;
        }

        private static string GetClientVersion()
        {
            try
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                if (version != null)
                {
                    return version.ToString(3);
                }
                return "1.0.0";
            }
            catch
            {
                return "1.0.0";
            }
        }

        // Validates the key locally, stores the device name and posts the activation request.
        // On success the result carries the token, expiry, nonce and a signed payload.
        public static ActivationResult Activate(string rawKey, string machineName)
        {
            ActivationResult result = new ActivationResult();
            rawKey = (rawKey ?? string.Empty).Trim();
            machineName = (machineName ?? string.Empty).Trim();
            if (!LicenseService.IsNumericSerial(rawKey))
            {
                return Fail(result, "Invalid licence key format.");
            }
            if (!string.IsNullOrWhiteSpace(machineName))
            {
                try
                {
                    LocalDatabase.SaveValue("AgentDeviceName", machineName);
                }
                catch
                {
                }
            }
            try
            {
                string nonce = CreateNonce();
                string fingerprint = Sha256Hex(nonce);
                using MemoryStream stream = new MemoryStream(256);
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    writer.WriteString("DeviceId", PlatformInfo.GetBuildLabel());
                    writer.WriteString("LicenseKey", rawKey);
                    writer.WriteString("MachineName", machineName);
                    writer.WriteString("MachineFingerprint", fingerprint);
                    writer.WriteEndObject();
                }
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, GetBaseUrl() + "/activation/activate");
                request.Content = new StringContent(Encoding.UTF8.GetString(stream.ToArray()), Encoding.UTF8, "application/json");
                HttpResponseMessage httpResponse = Client.SendAsync(request).GetAwaiter().GetResult();
                string body = httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                string message = ReadString(body, "message");
                if (!httpResponse.IsSuccessStatusCode)
                {
                    return Fail(result, string.IsNullOrWhiteSpace(message) ? $"Activation request failed ({(int)httpResponse.StatusCode})." : message);
                }
                result.Token = ReadString(body, "Token");
                result.Expiry = ReadString(body, "ExpiresAt");
                if (string.IsNullOrWhiteSpace(result.Token) || string.IsNullOrWhiteSpace(result.Expiry))
                {
                    return Fail(result, "The server did not return a complete expiry response.");
                }
                result.IsActivated = true;
                result.LicenseKey = rawKey;
                result.Nonce = nonce;
                result.Signature = BuildSignaturePayload(result.Token, result.Expiry, rawKey);
                return result;
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError("Agent.Activation.Failed", ex);
                return Fail(result, ex.Message);
            }
        }

        // Queries the licence state for a key and machine. When the licence is active the
        // given licence value is stored and the key and expiry are kept locally.
        public static ValidationResult FetchStatus(string rawKey, string machineName, string licenseValue)
        {
            ValidationResult result = new ValidationResult();
            try
            {
                string url = GetBaseUrl() + StringTable.Rk() + Uri.EscapeDataString(rawKey ?? string.Empty) + StringTable.RL() + Uri.EscapeDataString(machineName ?? string.Empty);
                HttpResponseMessage httpResponse = Client.GetAsync(url).GetAwaiter().GetResult();
                string body = httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!httpResponse.IsSuccessStatusCode)
                {
                    string message = ReadString(body, "message");
                    return Fail(result, string.IsNullOrWhiteSpace(message) ? $"Licence discovery failed ({(int)httpResponse.StatusCode})." : message);
                }
                if (ReadBool(body, StringTable.RM()))
                {
                    return Fail(result, "No active licence was found for this key and machine.");
                }
                if (!ReadBool(body, StringTable.RN()))
                {
                    return result;
                }
                SecureSettings.SaveQuaternaryValue(licenseValue);
                result.IsValid = true;
                result.LicenseKey = ReadString(body, "LicenseKey");
                try
                {
                    LocalDatabase.SaveValue("AgentLicenseKey", result.LicenseKey ?? string.Empty);
                    LocalDatabase.SaveValue("AgentLicenseExpiry", ReadString(body, StringTable.CachedString372()));
                }
                catch
                {
                }
                result.Message = "Licence restored successfully.";
                return result;
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError("Agent.License.Validate.Failed", ex);
                return result;
            }
        }

        private static string BuildSignaturePayload(string token, string expiry, string licenseKey)
        {
            using MemoryStream stream = new MemoryStream(256);
            using (Utf8JsonWriter writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteString(StringTable.GetString951(), StringTable.Rp());
                writer.WriteNumber(StringTable.CachedString357(), 1);
                writer.WriteString(StringTable.RQ(), token);
                writer.WriteString(StringTable.Rq(), expiry);
                writer.WriteString(StringTable.DecodedString50(), licenseKey);
                string referenceCode = string.Empty;
                try
                {
                    referenceCode = ReferenceCodes.GetOrCreateCode();
                }
                catch
                {
                }
                if (!string.IsNullOrWhiteSpace(referenceCode))
                {
                    writer.WriteString(StringTable.GetString953(), referenceCode);
                }
                writer.WriteEndObject();
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        // Returns "ACTIVATE" or "EXPIRED" when no licence is stored, otherwise
        // "ACTIVE - " followed by the device name (when known) and the stored key.
        public static string GetStatusText()
        {
            bool valid = false;
            try
            {
                valid = !string.IsNullOrWhiteSpace(SecureSettings.LoadQuaternaryValue());
            }
            catch
            {
            }
            if (!valid)
            {
                bool lapsed = false;
                try
                {
                    lapsed = SecureSettings.HasInvalidQuaternaryValue();
                }
                catch
                {
                }
                if (lapsed)
                {
                    return "EXPIRED";
                }
                return "ACTIVATE";
            }
            string licenseKey = string.Empty;
            string deviceName = string.Empty;
            try
            {
                licenseKey = LocalDatabase.ReadValue("AgentLicenseKey") ?? string.Empty;
                deviceName = LocalDatabase.ReadValue("AgentDeviceName") ?? string.Empty;
            }
            catch
            {
            }
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return "EXPIRED";
            }
            string detail = (string.IsNullOrWhiteSpace(deviceName) ? licenseKey : deviceName + " - " + licenseKey);
            return "ACTIVE - " + detail;
        }

        public static bool IsRegistered()
        {
            try
            {
                return !string.IsNullOrWhiteSpace(SecureSettings.LoadQuaternaryValue()) && !string.IsNullOrWhiteSpace(LocalDatabase.ReadValue("AgentLicenseKey"));
            }
            catch
            {
                return false;
            }
        }

        public static string GetLicenseKey()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(SecureSettings.LoadQuaternaryValue()))
                {
                    return string.Empty;
                }
                return LocalDatabase.ReadValue("AgentLicenseExpiry") ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string GetMachineName()
        {
            try
            {
                string storedName = LocalDatabase.ReadValue("AgentDeviceName");
                if (!string.IsNullOrWhiteSpace(storedName))
                {
                    return storedName.Trim();
                }
                string machineName = Environment.MachineName ?? string.Empty;
                if (machineName.Length <= 60)
                {
                    return machineName;
                }
                return machineName.Substring(0, 60);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string GetBaseUrl()
        {
            string text = LocalDatabase.ReadValue("LicenseApiBaseUrl");
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text.TrimEnd('/');
            }
            return "https://licence.example";
        }

        // Reads a top-level JSON string field; returns the empty string when the field is
        // missing, not a string or the body is not valid JSON.
        private static string ReadString(string json, string fieldName)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(json ?? string.Empty);
                if (document.RootElement.TryGetProperty(fieldName, out var value) && value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString() ?? string.Empty;
                }
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static ValidationResult Fail(ValidationResult result, string message)
        {
            result.IsValid = false;
            result.Message = message;
            return result;
        }

        // Random 32-byte value as 64 lowercase hex characters.
        private static string CreateNonce()
        {
            byte[] bytes = RandomNumberGenerator.GetBytes(32);
            StringBuilder stringBuilder = new StringBuilder(64);
            byte[] array = bytes;
            foreach (byte value in array)
            {
                stringBuilder.Append(value.ToString("x2"));
            }
            return stringBuilder.ToString();
        }

        // SHA-256 of the input as lowercase hex.
        private static string Sha256Hex(string input)
        {
            using SHA256 sha = SHA256.Create();
            byte[] array = sha.ComputeHash(Encoding.UTF8.GetBytes(input ?? string.Empty));
            StringBuilder stringBuilder = new StringBuilder(64);
            byte[] array2 = array;
            foreach (byte value in array2)
            {
                stringBuilder.Append(value.ToString("x2"));
            }
            return stringBuilder.ToString();
        }

        private static bool ReadBool(string json, string fieldName)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(json ?? string.Empty);
                if (document.RootElement.TryGetProperty(fieldName, out var value))
                {
                    return value.ValueKind == JsonValueKind.True;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        private static ActivationResult Fail(ActivationResult result, string message)
        {
            result.IsActivated = false;
            result.ErrorMessage = message;
            return result;
        }

        public static ValidationResult RedeemCode(string productName, string rawKey, string machineName)
        {
            ValidationResult result = new ValidationResult();
            productName = (productName ?? string.Empty).Trim().ToUpperInvariant();
            rawKey = (rawKey ?? string.Empty).Trim();
            machineName = (machineName ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(machineName))
            {
                try
                {
                    LocalDatabase.SaveValue("AgentDeviceName", machineName);
                }
                catch
                {
                }
            }
            if (productName.Length != 8)
            {
                return Fail(result, "ProductName must be 8 characters.");
            }
            string text = productName;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (!char.IsLetterOrDigit(c) || char.IsLower(c))
                {
                    return Fail(result, "ProductName may only contain uppercase letters and digits.");
                }
            }
            if (!LicenseService.IsNumericSerial(rawKey))
            {
                return Fail(result, "Invalid licence key format.");
            }
            try
            {
                using MemoryStream stream = new MemoryStream(256);
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    writer.WriteString("ProductName", productName);
                    writer.WriteString("DeviceId", PlatformInfo.GetBuildLabel());
                    writer.WriteString("LicenseKey", rawKey);
                    writer.WriteString("MachineName", machineName);
                    writer.WriteEndObject();
                }
                string json = Encoding.UTF8.GetString(stream.ToArray());
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, GetBaseUrl() + "/license/upsert");
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                HttpResponseMessage httpResponse = Client.SendAsync(request).GetAwaiter().GetResult();
                string body = httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                string message = ReadString(body, "message");
                if (!httpResponse.IsSuccessStatusCode)
                {
                    return Fail(result, string.IsNullOrWhiteSpace(message) ? $"Licence rebind failed ({(int)httpResponse.StatusCode})." : message);
                }
                string licenseToken = ReadString(body, "LicenseToken");
                if (string.IsNullOrWhiteSpace(licenseToken))
                {
                    return Fail(result, string.IsNullOrWhiteSpace(message) ? "No active licence was returned for this device." : message);
                }
                SecureSettings.SaveQuaternaryValue(licenseToken);
                result.IsValid = true;
                result.LicenseKey = ReadString(body, "LicenseKey");
                if (string.IsNullOrWhiteSpace(result.LicenseKey))
                {
                    result.LicenseKey = rawKey;
                }
                try
                {
                    LocalDatabase.SaveValue("AgentLicenseKey", result.LicenseKey);
                }
                catch
                {
                }
                result.Message = "Licence rebind processed successfully.";
                return result;
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError("Agent.License.Upsert.Failed", ex);
                return Fail(result, ex.Message);
            }
        }

        public class ValidationResult
        {
            public bool IsValid { get; set; }

            public string Message { get; set; } = string.Empty;

            public string LicenseKey { get; set; } = string.Empty;
        }

        public class ActivationResult
        {
            public bool IsActivated { get; set; }

            public string ErrorMessage { get; set; } = string.Empty;

            public string Token { get; set; } = string.Empty;

            public string Expiry { get; set; } = string.Empty;

            public string LicenseKey { get; set; } = string.Empty;

            public string Nonce { get; set; } = string.Empty;

            public string Signature { get; set; } = string.Empty;
        }
    }
}
