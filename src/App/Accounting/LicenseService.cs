using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace App.Accounting
{
    /// <summary>
    /// The installation's serial: a number derived from this machine and user, which the licence
    /// server and the cloud store know the installation by. It grants nothing by itself.
    /// </summary>
    public static class LicenseService
    {
        public class LicenseResult
        {
            public bool HasAppSerial { get; set; }
            public string AppSerial { get; set; } = string.Empty;
            public string ErrorMessage { get; set; } = string.Empty;
        }

        public static LicenseResult CheckLicense()
        {
            try
            {
                string identity = Environment.MachineName + "|" + Environment.UserName;
                byte[] hash;
                using (SHA256 sha = SHA256.Create())
                    hash = sha.ComputeHash(Encoding.UTF8.GetBytes(identity.ToUpperInvariant()));
                string serial = (BitConverter.ToUInt64(hash, 0) % 1000000000000UL).ToString("D12");
                return new LicenseResult { HasAppSerial = true, AppSerial = serial };
            }
            catch (Exception ex)
            {
                return new LicenseResult { ErrorMessage = ex.Message };
            }
        }

        /// <summary>True for a non-empty run of the digits 0-9 (surrounding blanks ignored).</summary>
        public static bool IsNumericSerial(string value)
        {
            string text = (value ?? string.Empty).Trim();
            return text.Length > 0 && text.All(c => c >= '0' && c <= '9');
        }
    }
}
