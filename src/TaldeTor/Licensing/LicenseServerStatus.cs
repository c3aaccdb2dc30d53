/*
 * Names the outcomes a licence server's verification call can report.
 */
namespace TaldeTor.Licensing
{
    /// <summary>
    /// Status codes returned by the server’s license verification API.
    /// </summary>
    internal enum LicenseServerStatus
    {
        /// <summary>
        /// Value zero, so an unset status reads as Unknown.
        /// </summary>
        Unknown,
        Valid,
        Expired,
        Revoked,
        Invalid,
        Error
    }
}
