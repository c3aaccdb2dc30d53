/*
 * The locally stored connection values: the accounting server's address, the key files are
 * shared with, the account session token and this device's activation code.
 */
namespace WebHost
{
    public static class ActivationStore
    {
        private const string AddressKey = "activation.server_address";
        private const string ShareKey = "activation.share_key";
        private const string TokenKey = "activation.session_token";
        private const string CodeKey = "activation.code";

        // The stored server address, or the package's default address when none is stored.
        public static string GetServerAddress()
        {
            string stored = SqliteStore.GetValue(AddressKey);
            return string.IsNullOrWhiteSpace(stored) ? PageFetcher.DefaultBaseUrl : stored;
        }

        // Stores the address in its normal form; an address that does not normalise is refused.
        public static bool SetServerAddress(string address)
        {
            string normalized = PageFetcher.NormalizeUrl(address);
            if (string.IsNullOrWhiteSpace(normalized)) return false;
            SqliteStore.SetValue(AddressKey, normalized);
            return true;
        }

        public static string GetAccountKey() => SqliteStore.GetValue(ShareKey);
        public static void SetAccountKey(string key) => SqliteStore.SetValue(ShareKey, (key ?? string.Empty).Trim());

        public static string GetToken() => SqliteStore.GetValue(TokenKey);
        public static void SetToken(string token) => SqliteStore.SetValue(TokenKey, token ?? string.Empty);
        public static string GetAccessToken() => GetToken();

        public static string GetCode() => SqliteStore.GetValue(CodeKey);
        public static void SetCode(string code) => SqliteStore.SetValue(CodeKey, code);
    }
}
