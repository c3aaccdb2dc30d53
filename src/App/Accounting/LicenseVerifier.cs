using System;
using System.Security.Cryptography;
using System.Text;
using App.Strings;

namespace App.Accounting
{
    internal static class LicenseVerifier
    {
        internal const bool VerifyEnabled = true;

        internal static string GenerateNonce()
        {
            var bytes = new byte[16];
            using var generator = RandomNumberGenerator.Create();
            generator.GetBytes(bytes);
            return Convert.ToHexString(bytes);
        }

        internal static bool VerifyLicense(string? payload, string signature, string? expectedId, string? expectedNonce, out string error, TimeSpan? maxAge = null)
        {
            if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(payload))
            {
                error = StringTable.aDN();
                return false;
            }

            try
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(StringTable.aDn().AsSpan());

                var data = Encoding.UTF8.GetBytes(payload!);
                var sig  = Convert.FromBase64String(signature);

                if (!rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    error = StringTable.aDO();
                    return false;
                }

                var parts = payload!.Split('|');
                if (parts.Length < 5) { error = StringTable.aDo(); return false; }

                string appId  = expectedId ?? StringTable.DecodedString35();
                if (!string.Equals(parts[0], appId, StringComparison.OrdinalIgnoreCase))
                {
                    error = StringTable.aDP();
                    return false;
                }

                if (!string.IsNullOrEmpty(expectedNonce) && !string.Equals(parts[3], expectedNonce, StringComparison.Ordinal))
                {
                    error = StringTable.aDp();
                    return false;
                }

                // Timestamp cross-check (±36 h unless another window is given)
                if (DateTime.TryParse(parts[4], System.Globalization.CultureInfo.InvariantCulture,
                                      System.Globalization.DateTimeStyles.AdjustToUniversal |
                                      System.Globalization.DateTimeStyles.AssumeUniversal, out var tokenTs))
                {
                    var window = maxAge ?? DefaultMaxAge;
                    var age    = DateTime.UtcNow - tokenTs;
                    if (age > window || age < -window)
                    {
                        error = StringTable.aDQ();
                        return false;
                    }
                }

                error = StringTable.aDq();
                return true;
            }
            catch (Exception exception)
            {
                error = StringTable.aDR() + exception.Message;
                return false;
            }
        }

        private static readonly TimeSpan DefaultMaxAge = TimeSpan.FromHours(36);
    }
}
