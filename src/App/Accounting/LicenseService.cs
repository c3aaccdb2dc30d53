using System;
using System.Linq;
using System.Text.RegularExpressions;
using Ledger;

namespace App.Accounting
{
    /// <summary>
    /// The accounting package's licence serial, asked of the package at ServiceGateway.ServiceUrl:
    /// the licence server and the cloud store know the installation by it. It grants nothing by itself.
    /// </summary>
    public static class LicenseService
    {
        /// <summary>Request that returns the running install's licence serial and educational-mode flag.</summary>
        private const string LicenseRequest = @"<ENVELOPE>
  <HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE><ID>TU License</ID></HEADER>
  <BODY><DESC>
    <STATICVARIABLES>
      <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
      <SVIsSimpleCompany>No</SVIsSimpleCompany>
    </STATICVARIABLES>
    <TDL><TDLMESSAGE>
      <COLLECTION NAME=""TU License"">
        <TYPE>Company</TYPE>
        <COMPUTE>AppSerial : $$LicenseInfo:SerialNumber</COMPUTE>
        <COMPUTE>IsEdu : $$LicenseInfo:IsEducationalMode</COMPUTE>
      </COLLECTION>
    </TDLMESSAGE></TDL>
  </DESC></BODY>
</ENVELOPE>";

        public class LicenseResult
        {
            public bool HasAppSerial { get; set; }
            public string AppSerial { get; set; } = string.Empty;
            public string ErrorMessage { get; set; } = string.Empty;
        }

        /// <summary>Never throws: an unreached package, or an answer without a serial, ends up in ErrorMessage.</summary>
        public static LicenseResult CheckLicense()
        {
            var result = new LicenseResult();
            try
            {
                string response = ServiceGateway.SendMonitored(LicenseRequest, ServiceGateway.LongTimeout);
                Match serial = Regex.Match(response ?? string.Empty, @"<APPSERIAL[^>]*>([^<]*)</APPSERIAL>", RegexOptions.IgnoreCase);
                result.AppSerial = serial.Success ? serial.Groups[1].Value.Trim() : string.Empty;
                result.HasAppSerial = result.AppSerial.Length > 0;
                if (!result.HasAppSerial) result.ErrorMessage = "The accounting package gave no licence serial.";
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                ServiceGateway.LogError(nameof(CheckLicense), ex);
            }
            return result;
        }

        /// <summary>True for a non-empty run of the digits 0-9 (surrounding blanks ignored).</summary>
        public static bool IsNumericSerial(string value)
        {
            string text = (value ?? string.Empty).Trim();
            return text.Length > 0 && text.All(c => c >= '0' && c <= '9');
        }
    }
}
