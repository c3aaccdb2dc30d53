/*
 * Asks the local accounting server for license details and returns them as a LicenseInfo.
 * CheckLicense fetches a page within a long timeout, reads the serial and educational flag from
 * tags in the response, and collects distinct product names with ProductPattern. It never throws:
 * every failure, including a response without a serial, ends up in ErrorMessage, and AutoSync
 * stops its tick when HasSerial is false.
 */
using WebHost;
using Resources;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Reporting2;

public static class LicenseCheck
{
  /// <summary>
  /// Request that returns the running install's license serial and educational-mode flag.
  /// </summary>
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

  /// <summary>
  /// Compiled once and reused on every check. Group 1 of each match is taken as a product name.
  /// </summary>
  private static readonly Regex ProductPattern = new(Messages.azi(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

  public static LicenseInfo CheckLicense()
  {
    var info = new LicenseInfo();
    try
    {
      string response = PageFetcher.GetPageWithinTimeout(Messages.azf(), PageFetcher.LongTimeout);
      // An empty response returns an error with no serial.
      if (string.IsNullOrWhiteSpace(response)) { info.ErrorMessage = Messages.aNZ(); return info; }
      if (response.IndexOf(Messages.ds(), System.StringComparison.OrdinalIgnoreCase) >= 0)
      {   // the server isn't serving XML — hand back the exact problem
        // The text of one tag is appended to the error, and no serial or product is read.
        info.ErrorMessage = Messages.aIL() + ReadTag(response, Messages.afy());
        return info;
      }
      info.SerialNumber = ReadTag(response, Messages.azG());
      // True only when the tag's text matches the expected value ignoring case. A missing tag
      // reads as false.
      info.IsEducational = System.String.Equals(ReadTag(response, Messages.azg()), Messages.Ef(), System.StringComparison.OrdinalIgnoreCase);
      foreach (Match mm in ProductPattern.Matches(response))
      {
        string s = ColumnFormatter.CleanText(mm.Groups[1].Value);
        // Names are cleaned, and empty results and case-insensitive duplicates are dropped,
        // keeping first-seen order.
        if (s.Length > 0 && !(System.Linq.Enumerable.Contains(info.Products, s, System.StringComparer.OrdinalIgnoreCase)))
          info.Products.Add(s);
      }
      // Without a serial, the error message depends on whether any product was found.
      if (!info.HasSerial) info.ErrorMessage = info.Products.Count == 0 ? Messages.azh() : Messages.azH();
    }
    catch (System.Exception ex) { info.ErrorMessage = ex.Message; PageFetcher.LogError(Messages.azI(), ex); }
    return info;
  }

  private static string ReadTag(string xml, string tag)
  {
    // The tag name is placed into the pattern unescaped, so it must contain no regex
    // metacharacters. The first match's first group is trimmed, and a fallback is returned when
    // nothing matches.
    var match = System.Text.RegularExpressions.Regex.Match(xml, Messages.ug() + tag + Messages.aBk() + tag + Messages.uH(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    return match.Success ? match.Groups[1].Value.Trim() : Messages.s();
  }

  public static bool IsValidSerial(string value)
  {
    // Length is checked before trimming, then only plain digits parsing as Int64 pass. "12345"
    // passes, while "12a", "-1" and a 20-digit value above Int64.MaxValue fail.
    return !System.String.IsNullOrWhiteSpace(value) && value.Length <= 20 && System.Int64.TryParse(value.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out _);
  }

  public sealed class LicenseInfo
  {
    public string SerialNumber { get; set; } = Messages.s();

    public List<string> Products { get; } = new();

    public bool IsEducational { get; set; }

    public string ErrorMessage { get; set; } = Messages.s();

    /// <summary>
    /// A blank or whitespace serial counts as missing.
    /// </summary>
    public bool HasSerial => !System.String.IsNullOrWhiteSpace(SerialNumber);
  }
}
