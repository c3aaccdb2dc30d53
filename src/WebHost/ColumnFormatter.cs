/*
 * XML helpers for the accounting package's requests and replies: reading a reply into a
 * document, selecting elements and their texts, escaping and cleaning text, the package's date
 * form, the import envelope and the counts an import reply reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace WebHost
{
    public static class ColumnFormatter
    {
        private const string DateFormat = "yyyyMMdd";
        private static readonly string[] DateFormats = { "yyyyMMdd", "d-MMM-yyyy", "d-MMM-yy", "dd-MM-yyyy", "yyyy-MM-dd" };

        // Reads a reply; a blank reply gives an empty document. Characters XML forbids, which the
        // package sends as character references, are dropped first.
        public static XmlDocument b(string xml)
        {
            var document = new XmlDocument();
            if (string.IsNullOrWhiteSpace(xml)) return document;
            string text = Regex.Replace(xml, @"&#(x[0-9A-Fa-f]+|[0-9]+);", m =>
            {
                string code = m.Groups[1].Value;
                int value = code[0] == 'x' ? int.Parse(code.Substring(1), NumberStyles.HexNumber) : int.Parse(code);
                return value < 32 && value != 9 && value != 10 && value != 13 ? string.Empty : m.Value;
            });
            document.LoadXml(new string(text.Where(XmlConvert.IsXmlChar).ToArray()));
            return document;
        }

        public static XmlDocument Load(string xml) => b(xml);
        public static XmlDocument LoadDocument(string xml) => b(xml);

        // The elements a path selects; a bare element name selects that element anywhere.
        public static IEnumerable<XmlElement> A(XmlDocument document, string path)
        {
            if (document?.DocumentElement == null || string.IsNullOrWhiteSpace(path)) return Enumerable.Empty<XmlElement>();
            string xpath = path.IndexOfAny(new[] { '/', '[', '@' }) < 0 ? "//" + path : path;
            return document.SelectNodes(xpath).OfType<XmlElement>().ToList();
        }

        public static IEnumerable<XmlElement> Elements(XmlDocument document, string path) => A(document, path);
        public static IEnumerable<XmlElement> SelectElements(XmlDocument document, string path) => A(document, path);
        public static IEnumerable<XmlElement> Descendants(XmlDocument document, string path) => A(document, path);

        // The text of the first element the path selects under the element, or null.
        public static string A(XmlElement element, string path)
        {
            if (element == null || string.IsNullOrWhiteSpace(path)) return null;
            return element.SelectSingleNode(path)?.InnerText;
        }

        public static string ChildText(XmlElement element, string path) => A(element, path) ?? string.Empty;
        public static string InnerText(XmlElement element, string path) => A(element, path) ?? string.Empty;

        // An element's name: its NAME attribute, or else its own text.
        public static string A(XmlElement element)
        {
            if (element == null) return string.Empty;
            string name = element.GetAttribute("NAME");
            return (name.Length > 0 ? name : element.InnerText).Trim();
        }

        public static string ChildText(XmlElement element) => A(element);
        public static string Text(XmlElement element) => (element?.InnerText ?? string.Empty).Trim();
        public static string InnerText(XmlElement element) => Text(element);

        // The text of the first <tag> in a raw reply, or null.
        public static string A(string text, string tag)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(tag)) return null;
            Match match = Regex.Match(text, "<" + Regex.Escape(tag) + @"(?:\s[^>]*)?>(.*?)</" + Regex.Escape(tag) + ">", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value).Trim() : null;
        }

        public static string ExtractTag(string text, string tag) => A(text, tag);

        public static string FindMatch(string text, string pattern)
        {
            if (string.IsNullOrEmpty(text) || pattern == null) return null;
            Match match = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
            return match.Success ? match.Value : null;
        }

        // Text made safe for an XML request.
        public static string C(string text) => SecurityElement.Escape(text ?? string.Empty);
        public static string Escape(string text) => C(text);
        public static string EscapeXml(string text) => C(text);
        public static string Format(string text) => C(text);

        // Reply text without the control characters the package pads values with.
        public static string c(string text)
            => new string((text ?? string.Empty).Where(ch => !char.IsControl(ch) || ch == '\t' || ch == '\n' || ch == '\r').ToArray());

        public static string CleanText(string text) => c(text).Trim();
        public static string Normalize(string text) => c(text).Trim();
        public static string D(string text) => WebUtility.HtmlDecode(text ?? string.Empty);

        // Counts of references in a text, with the first one: "a, b" gives (2, "a").
        public static (int Count, string First) InspectReference(string text)
        {
            string[] parts = (text ?? string.Empty).Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return (parts.Length, parts.FirstOrDefault());
        }

        public static string A(DateTime date) => date.ToString(DateFormat, CultureInfo.InvariantCulture);
        public static string FormatDate(DateTime date) => A(date);

        public static DateTime? E(string text)
            => DateTime.TryParseExact((text ?? string.Empty).Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? date : (DateTime?)null;

        public static DateTime? TryParseTallyDate(string text) => E(text);

        public static string CompanyHeader(string company)
            => string.IsNullOrWhiteSpace(company) ? string.Empty : "<STATICVARIABLES><SVCURRENTCOMPANY>" + C(company.Trim()) + "</SVCURRENTCOMPANY></STATICVARIABLES>";

        // The import request that carries body into the company.
        public static string B(string company, string body)
        {
            var request = new StringBuilder();
            request.Append("<ENVELOPE><HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER><BODY><IMPORTDATA><REQUESTDESC><REPORTNAME>All Masters</REPORTNAME>");
            request.Append(CompanyHeader(company));
            request.Append("</REQUESTDESC><REQUESTDATA>").Append(body ?? string.Empty).Append("</REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>");
            return request.ToString();
        }

        public static string BuildImportEnvelope(string company, string body) => B(company, body);
        public static string WrapEnvelope(string company, string body) => B(company, body);

        // Created, altered, errors and exceptions from an import reply; missing counts read as 0.
        public static (int, int, int, int) e(string response)
        {
            int Count(string tag) => int.TryParse(A(response, tag), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
            return (Count("CREATED"), Count("ALTERED"), Count("ERRORS"), Count("EXCEPTIONS"));
        }

        public static (int, int, int, int) ParseImportCounts(string response) => e(response);
    }
}
