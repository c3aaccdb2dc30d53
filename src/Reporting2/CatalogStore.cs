/*
 * Pairs this computer with the user's phone through the relay service: a pairing request gives
 * a code to show as a QR image, which is then polled until the phone confirms it; a typed code
 * can be checked instead. The pairing's owner, device and licence state are kept locally.
 */
using System;
using System.Text.Json.Nodes;
using WebHost;

namespace Reporting2
{
    public static class CatalogStore
    {
        private const string OwnerKey = "pairing.owner";
        private const string LicenceKey = "pairing.licence";

        public sealed class CaptureRecord
        {
            internal bool ok;
            internal string message;
            internal string id;
            internal string serial;
            internal string device;
            internal string payload;

            public bool A() => ok;
            public string a() => message;
            public string B() => id;
            public string b() => serial;
            public string c() => device;
            public string D() => payload;
        }

        public sealed class LookupResult
        {
            internal bool paired;
            internal string message;
            internal string owner;

            public bool A() => paired;
            public string a() => message;
            public string B() => owner;
        }

        public static string fif() => SqliteStore.GetValue(OwnerKey);
        public static string b() => SqliteStore.GetValue(LicenceKey);
        public static bool C() => !string.IsNullOrWhiteSpace(b());
        public static string d() => Environment.MachineName;

        public static CaptureRecord A(string serial, string device)
        {
            (int status, string text) = FileSender.PostJson("pairings", new JsonObject { ["serial"] = serial, ["device"] = device });
            JsonNode answer = status == 200 ? JsonNode.Parse(text) : null;
            string id = (string)answer?["id"];
            if (string.IsNullOrEmpty(id)) return new CaptureRecord { message = status == 0 ? "The relay service could not be reached." : "Pairing was refused (" + status + ")." };
            return new CaptureRecord { ok = true, id = id, serial = serial, device = device, payload = (string)answer["payload"] ?? id };
        }

        // Whether the phone has confirmed; an empty message means no answer yet.
        public static LookupResult A(string id, string serial, string device)
            => Answer(FileSender.PostJson("pairings/status", new JsonObject { ["id"] = id, ["serial"] = serial, ["device"] = device }));

        public static LookupResult B(string code, string serial, string device)
            => Answer(FileSender.PostJson("pairings/code", new JsonObject { ["code"] = code, ["serial"] = serial, ["device"] = device }));

        private static LookupResult Answer((int status, string text) reply)
        {
            if (reply.status == 0) return new LookupResult { message = "The relay service could not be reached." };
            if (reply.status != 200) return new LookupResult { message = "Pairing was refused (" + reply.status + ")." };
            JsonNode answer = JsonNode.Parse(reply.text);
            if ((bool?)answer?["paired"] != true) return new LookupResult { message = (string)answer?["message"] ?? string.Empty };
            string owner = (string)answer["owner"] ?? string.Empty;
            SqliteStore.SetValue(OwnerKey, owner);
            SqliteStore.SetValue(LicenceKey, (string)answer["licence"] ?? string.Empty);
            return new LookupResult { paired = true, owner = owner };
        }

        // Ends the pairing at the relay and then here: null when it went through, else the error text.
        public static string D()
        {
            (int status, string text) = FileSender.PostJson("pairings/release", new JsonObject { ["owner"] = fif(), ["device"] = d() });
            if (status != 200) return status == 0 ? "The relay service could not be reached." : "Release was refused (" + status + ").";
            SqliteStore.SetValue(OwnerKey, string.Empty);
            SqliteStore.SetValue(LicenceKey, string.Empty);
            return null;
        }
    }
}
