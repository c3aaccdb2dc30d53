/*
 * Fetches company lists from an external export service by sending one of two fixed XML request
 * envelopes and parsing the replies. ReadCompanyEntries asks for name, GUID and company number
 * together and returns only entries that have both a name and a GUID. LoadCachedItems asks for
 * names only. It first gathers names from several XML tags, and if that yields nothing it scans
 * the raw reply with a regular expression. Both passes feed AddCompanyName, which drops
 * case-insensitive duplicates. When at least one name is found, LoadCachedItems also triggers
 * FiscalYearService.ImportCompanies before returning the names as LedgerGroup items.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Sockets;
using System.Xml;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using App.Accounting;
using App.Strings;
using Ledger;

namespace Allocation
{
    public static class CompanyImporter
    {
        /// <summary>
        /// Export request for the plain company-name collection read by LoadCachedItems, with the
        /// simple-company static variable set to No.
        /// </summary>
        private const string CompaniesRequest = @"<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>List of Companies</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES><SVIsSimpleCompany>No</SVIsSimpleCompany></STATICVARIABLES>
      <TDL><TDLMESSAGE>
        <COLLECTION NAME='List of Companies'>
          <TYPE>Company</TYPE>
          <NATIVEMETHOD>Name</NATIVEMETHOD>
        </COLLECTION>
      </TDLMESSAGE></TDL>
    </DESC>
  </BODY>
</ENVELOPE>";

        /// <summary>
        /// Export request, in XML export format, for each company's name, GUID and company number.
        /// ReadCompanyEntries consumes it.
        /// </summary>
        private const string DatabaseCompaniesRequest = @"<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>TU Company Ids</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT></STATICVARIABLES>
      <TDL><TDLMESSAGE>
        <COLLECTION NAME='TU Company Ids' ISMODIFY='No'>
          <TYPE>Company</TYPE>
          <NATIVEMETHOD>Name, Guid, CompanyNumber</NATIVEMETHOD>
        </COLLECTION>
      </TDLMESSAGE></TDL>
    </DESC>
  </BODY>
</ENVELOPE>";

        public static List<(string Name, string Guid, int CompanyNumber)> ReadCompanyEntries()
        {
            List<(string Name, string Guid, int CompanyNumber)> result = new List<(string, string, int)>();
            // A null XmlResolver keeps LoadXml from resolving external entities or DTD references
            // in the reply.
            XmlDocument xd = new XmlDocument { XmlResolver = null };
            xd.LoadXml(ServiceGateway.SendMonitored(DatabaseCompaniesRequest, ServiceGateway.LongTimeout));
            foreach (XmlElement node in TextHelper.SelectAttributedElements(xd, "COMPANY"))
            {
                // The name comes from an attribute of the element, while GUID and number come from
                // child elements.
                string nm = node.GetAttribute(StringTable.DecodedString258()).Trim();
                string guid = TextHelper.GetChildText(node, "GUID").Trim();
                // The TryParse result is ignored, so a missing or non-numeric company number
                // leaves serial at 0 and the entry is still kept. For example, "12 " gives 12 and
                // "" gives 0.
                int.TryParse(TextHelper.GetChildText(node, "COMPANYNUMBER").Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int serial);
                // Entries lacking either a name or a GUID are dropped whatever their number.
                if (nm.Length > 0 && guid.Length > 0)
                    result.Add((nm, guid, serial));
            }
            return result;
        }

        public static List<LedgerGroup> LoadCachedItems()
        {
            string strXmlReply = ServiceGateway.SendMonitored(CompaniesRequest, ServiceGateway.LongTimeout);

            // Case-insensitive, so "ABC" and "abc" count as one company, and the first spelling
            // seen is the one kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var currentCompanyNames = new List<string>();

            try
            {
                XmlDocument xdXmldoc = new XmlDocument
                {
                    XmlResolver = null
                };
                xdXmldoc.LoadXml(strXmlReply);
                // Tags are scanned in this order, so a name found under an earlier tag fixes the
                // spelling kept for later duplicates.
                string[] supportedNameTags = { StringTable.DecodedString258(), "BASICCOMPANYFORMALNAME", "BASICCOMPANYNAME", "BASICCOMPANYLEGALNAME" };
                foreach (string tag in supportedNameTags)
                {
                    foreach (XmlNode node in xdXmldoc.GetElementsByTagName(tag))
                    {
                        AddCompanyName(node.InnerText, seen, currentCompanyNames);
                    }
                }
            }
            catch { } // Fall back to regex parsing below for resilience against Tally TDL quirks.

            // Runs when the XML pass yields no names, either because LoadXml threw or because the
            // reply parsed but contained none of the listed tags.
            if (currentCompanyNames.Count == 0)
            {
                // lightweight fallback if LoadXml fails on TDL quirks
                foreach (System.Text.RegularExpressions.Match namematch in System.Text.RegularExpressions.Regex.Matches(strXmlReply, @"<(?:[A-Z]+:COMPANY|COMPANY)(?:\s[^>]*?)?>([^<]+)</(?:[A-Z]+:COMPANY|COMPANY)>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline))
                    AddCompanyName(namematch.Groups[1].Value, seen, currentCompanyNames);
            }

            // Side effect: the fiscal-year import runs here, and only when at least one company
            // name was found.
            if (currentCompanyNames.Count > 0) FiscalYearService.ImportCompanies();
            // A name equal to the attribute-name string is filtered out. Guid is set to the name
            // itself, so anything keyed by Guid is effectively keyed by name.
            return currentCompanyNames.Where(name => !name.Equals(StringTable.DecodedString258(), StringComparison.OrdinalIgnoreCase))
                                      .Select(name => new LedgerGroup { Name = name, Guid = name })
                                      .ToList();
        }

        /// <summary>
        /// Null becomes empty, and whitespace-only values are skipped. seen.Add returns false for a
        /// duplicate, so each distinct name is appended once.
        /// </summary>
        private static void AddCompanyName(string value, HashSet<string> seen, List<string> companyNames)
        {
            string name = (value ?? "").Trim();
            if (!string.IsNullOrEmpty(name) && seen.Add(name)) companyNames.Add(name);
        }
    }
}
