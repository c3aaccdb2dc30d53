/*
 * Holds one licence validation outcome: the server status, the licence and owner details it
 * returned, the signed payload and signature, the expiry text and the validation time.
 */
using System;
using TaldeTor.Licensing;

namespace App.Accounting
{
    /// <summary>Outcome record returned by license validation callers.</summary>
    internal sealed class LicenseResult
    {
        public LicenseServerStatus Status { get; set; }
        public string Key { get; set; }
        public string Product { get; set; }
        public string Customer { get; set; }
        public string Company { get; set; }
        public string Payload { get; set; }
        public string Signature { get; set; }
        public string ExpiryText { get; set; }
        public DateTime ValidatedAt { get; set; }
    }
}
