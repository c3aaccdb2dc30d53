/*
 * Checks that a licence server reply was signed with the private key matching an embedded RSA
 * public key, and that the signed payload belongs to this request. VerifyLicense verifies an RSA
 * SHA-256 PKCS#1 signature over the UTF-8 payload. It then splits the payload on '|' and compares
 * field 0 with the expected id, field 3 with the nonce from GenerateNonce, and field 4 as a
 * timestamp inside a time window. The public key is read from PEM by a small DER parser that
 * builds RSAParameters by hand.
 */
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
            // 16 random bytes give a 32-character hexadecimal nonce.
            var bytes = new byte[16];
            using var generator = RandomNumberGenerator.Create();
            generator.GetBytes(bytes);
            return Convert.ToHexString(bytes);
        }

        internal static bool VerifyLicense(string? payload, string signature, string? expectedId, string? expectedNonce, out string error, TimeSpan? maxAge = null)
        {
            // A missing signature or payload fails before any crypto work.
            if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(payload))
            {
                error = StringTable.aDN();
                return false;
            }

            try
            {
                using var rsa = RSA.Create();
                rsa.ImportParameters(ReadPublicKeyPem(StringTable.aDn()));

                var data = Encoding.UTF8.GetBytes(payload!);
                var sig  = Convert.FromBase64String(signature);

                if (!rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    error = StringTable.aDO();
                    return false;
                }

                var parts = payload!.Split('|');
                // At least five fields are required because indexes 0, 3 and 4 are read.
                if (parts.Length < 5) { error = StringTable.aDo(); return false; }

                // Without an expected id the built-in id from StringTable is used; the comparison
                // ignores case.
                string appId  = expectedId ?? StringTable.DecodedString35();
                if (!string.Equals(parts[0], appId, StringComparison.OrdinalIgnoreCase))
                {
                    error = StringTable.aDP();
                    return false;
                }

                // Skipped when no nonce is expected; otherwise the comparison is case-sensitive.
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
                    // A timestamp that cannot be parsed skips this check. With the default 36
                    // hours, a timestamp 30 hours old passes, while one 40 hours old or 40 hours
                    // ahead fails.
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
                // Bad Base64, a malformed key or any other exception becomes a false result with
                // the message appended.
                error = StringTable.aDR() + exception.Message;
                return false;
            }
        }

        private static readonly TimeSpan DefaultMaxAge = TimeSpan.FromHours(36);

        // net48's RSA has no ImportFromPem: the PEM's Base64 DER, a SubjectPublicKeyInfo ("PUBLIC KEY")
        // or a PKCS#1 RSAPublicKey ("RSA PUBLIC KEY"), read for its modulus and exponent.
        private static RSAParameters ReadPublicKeyPem(string pem)
        {
            var base64 = new StringBuilder();
            // Drops the BEGIN and END lines and joins the rest into one Base64 string.
            foreach (string line in (pem ?? string.Empty).Split('\n'))
                if (!line.TrimStart().StartsWith("-----", StringComparison.Ordinal)) base64.Append(line.Trim());
            byte[] der = Convert.FromBase64String(base64.ToString());
            int position = 0;
            ReadDerHeader(der, ref position, 0x30);
            // A nested SEQUENCE right after the outer one marks SubjectPublicKeyInfo. The
            // algorithm identifier is skipped, then the BIT STRING header and its unused-bits
            // byte, which lands on the inner RSAPublicKey SEQUENCE. Otherwise the outer SEQUENCE
            // already is the RSAPublicKey.
            if (der[position] == 0x30)
            {
                int algorithmLength = ReadDerHeader(der, ref position, 0x30);
                position += algorithmLength;
                ReadDerHeader(der, ref position, 0x03);
                position++;
                ReadDerHeader(der, ref position, 0x30);
            }
            // The modulus is read before the exponent, matching the RSAPublicKey field order.
            return new RSAParameters { Modulus = ReadDerInteger(der, ref position), Exponent = ReadDerInteger(der, ref position) };
        }

        private static int ReadDerHeader(byte[] der, ref int position, byte tag)
        {
            if (der[position++] != tag) throw new CryptographicException("The public key is not DER-encoded RSA.");
            // In short form the length is this single byte. In long form the low 7 bits count the
            // following big-endian length bytes, so 0x82 0x01 0x0A gives 266.
            int length = der[position++];
            if (length > 0x80)
            {
                int count = length & 0x7F;
                length = 0;
                while (count-- > 0) length = (length << 8) | der[position++];
            }
            return length;
        }

        private static byte[] ReadDerInteger(byte[] der, ref int position)
        {
            // A leading zero byte, which DER adds to keep a positive integer's sign, is dropped; a
            // 257-byte modulus starting with 0x00 yields 256 bytes.
            int length = ReadDerHeader(der, ref position, 0x02), skip = der[position] == 0 ? 1 : 0;
            byte[] value = new byte[length - skip];
            Array.Copy(der, position + skip, value, 0, value.Length);
            // Advances past the whole integer, including any skipped leading zero.
            position += length;
            return value;
        }
    }
}
