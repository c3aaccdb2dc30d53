/*
 * Sends exported company files, activation codes and account reports to the relay service that
 * hands them on to the user's phone and account. The service's address is a local setting; with
 * none set nothing is sent and each call reports a failure.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using WebHost;

namespace Reporting2
{
    public static class FileSender
    {
        internal const string AddressKey = "relay.service_url";
        private const string SentAtKey = "relay.code_sent_at";
        private static readonly HttpClient Http = HttpFactory.Create(TimeSpan.FromMinutes(10));

        public sealed class TransferOutcome
        {
            internal bool sent;
            internal string message;
            internal string response;
            internal bool storageFull;
            internal string storageDetail;
            internal bool failed;
            internal int failureCode;
            internal string remoteId;

            public bool A() => sent;
            public string a() => message;
            public string d() => response;
            public bool E() => storageFull;
            public string e() => storageDetail;
            public bool F() => failed;
            public int f() => failureCode;
            public string G() => remoteId;
        }

        internal static string Address() => (SqliteStore.GetValue(AddressKey) ?? string.Empty).Trim().TrimEnd('/');

        // Posts to the relay; the status code and the answer's text, or 0 and null without a reply.
        internal static (int, string) Post(string path, HttpContent content)
        {
            string address = Address();
            if (address.Length == 0) return (0, null);
            try
            {
                using (HttpResponseMessage response = Http.PostAsync(address + "/" + path, content).GetAwaiter().GetResult())
                    return ((int)response.StatusCode, response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
            catch (Exception ex)
            {
                PageFetcher.LogError("Relay request failed", ex);
                return (0, null);
            }
        }

        internal static (int, string) PostJson(string path, JsonObject body)
            => Post(path, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));

        // Uploads a file, reporting bytes sent against the file's size.
        public static TransferOutcome A(FileInfo file, string prefix, string company, string key, Action<long, long> onBytes)
        {
            var outcome = new TransferOutcome();
            if (Address().Length == 0)
            {
                outcome.failed = true;
                outcome.failureCode = 0;
                return outcome;
            }
            byte[] bytes = File.ReadAllBytes(file.FullName);
            onBytes?.Invoke(0, bytes.Length);
            var content = new MultipartFormDataContent
            {
                { new StringContent(prefix ?? string.Empty), "prefix" },
                { new StringContent(company ?? string.Empty), "company" },
                { new StringContent(key ?? string.Empty), "key" },
                { new ByteArrayContent(bytes), "file", file.Name }
            };
            (int status, string text) = Post("files", content);
            onBytes?.Invoke(status == 200 ? bytes.Length : 0, bytes.Length);
            outcome.response = text;
            if (status == 507)
            {
                outcome.storageFull = true;
                outcome.storageDetail = text;
            }
            else if (status != 200)
            {
                outcome.failed = true;
                outcome.failureCode = status;
            }
            else
            {
                outcome.sent = true;
                outcome.remoteId = (string)JsonNode.Parse(text)?["id"];
                EntryStore.Record(company, DateTime.UtcNow, bytes.Length);
            }
            return outcome;
        }

        // Whether the relay already holds this reminder text for the prefix.
        public static TransferOutcome A(string prefix, string text)
        {
            (int status, string answer) = PostJson("reminders/check", new JsonObject { ["prefix"] = prefix, ["text"] = text });
            return new TransferOutcome { sent = status == 200 && (bool?)JsonNode.Parse(answer)?["delivered"] == true, response = answer, failed = status != 200, failureCode = status };
        }

        // Registers the key (or serial) with this device's activation code.
        public static bool A(string key, string note, string code)
        {
            (int status, _) = PostJson("codes", new JsonObject { ["key"] = key, ["note"] = note, ["code"] = code });
            if (status != 200) return false;
            SqliteStore.SetValue(SentAtKey, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            return true;
        }

        // An activation code as ActivationCodes makes it: three groups of five letters or digits.
        public static bool a(string code) => Regex.IsMatch(code ?? string.Empty, "^[A-Za-z0-9]{5}-[A-Za-z0-9]{5}-[A-Za-z0-9]{5}$");

        public static DateTime? B()
            => DateTime.TryParse(SqliteStore.GetValue(SentAtKey), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime sent) ? sent : (DateTime?)null;

        public static string D(int code)
            => code == 0 ? "The relay service could not be reached." : "The relay service refused the file (" + code.ToString(CultureInfo.InvariantCulture) + ").";

        public static bool IsAccountValid(string key) => !string.IsNullOrWhiteSpace(key) && key.Trim().Length >= 8 && key.Trim().All(char.IsLetterOrDigit);

        public static bool SendAccountReport(string serial, string note, string key)
            => PostJson("accounts/report", new JsonObject { ["serial"] = serial, ["note"] = note, ["key"] = key }).Item1 == 200;
    }
}
