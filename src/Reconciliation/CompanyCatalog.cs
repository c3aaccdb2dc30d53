/*
 * Queries the server for its companies and keeps process-wide caches of their names and of two
 * numeric marks per company. RefreshCompanyNames fetches names and marks together, compares the
 * marks with the previous cache to stamp change times, and then replaces both caches.
 * FetchCompanyNames refreshes only the names, parsing XML and falling back to a regex.
 * GetCachedNames and GetCompanyMarks serve cached data only while it is fresh: three seconds for
 * names, two minutes for marks. The caches are plain static fields swapped by reference, while
 * change times live in a concurrent dictionary.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using Reporting2;
using WebHost;

namespace Reconciliation;

public static class CompanyCatalog
{
    private const string ListOfCompaniesRequest = "<ENVELOPE>\n  <HEADER>\n    <VERSION>1</VERSION>\n    <TALLYREQUEST>Export</TALLYREQUEST>\n    <TYPE>Collection</TYPE>\n    <ID>List of Companies</ID>\n  </HEADER>\n  <BODY>\n    <DESC>\n      <STATICVARIABLES><SVIsSimpleCompany>No</SVIsSimpleCompany></STATICVARIABLES>\n      <TDL><TDLMESSAGE>\n        <COLLECTION NAME='List of Companies'>\n          <TYPE>Company</TYPE>\n          <NATIVEMETHOD>Name</NATIVEMETHOD>\n        </COLLECTION>\n      </TDLMESSAGE></TDL>\n    </DESC>\n  </BODY>\n</ENVELOPE>";

    private const string CompanyIdsRequest = "<ENVELOPE>\n  <HEADER>\n    <VERSION>1</VERSION>\n    <TALLYREQUEST>Export</TALLYREQUEST>\n    <TYPE>Collection</TYPE>\n    <ID>TU Company Ids</ID>\n  </HEADER>\n  <BODY>\n    <DESC>\n      <STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT></STATICVARIABLES>\n      <TDL><TDLMESSAGE>\n        <COLLECTION NAME='TU Company Ids' ISMODIFY='No'>\n          <TYPE>Company</TYPE>\n          <NATIVEMETHOD>Name, Guid, CompanyNumber</NATIVEMETHOD>\n        </COLLECTION>\n      </TDLMESSAGE></TDL>\n    </DESC>\n  </BODY>\n</ENVELOPE>";

    private const string CompanyMarksRequest = "<ENVELOPE>\n  <HEADER>\n    <VERSION>1</VERSION>\n    <TALLYREQUEST>Export</TALLYREQUEST>\n    <TYPE>Collection</TYPE>\n    <ID>TU Company Marks</ID>\n  </HEADER>\n  <BODY>\n    <DESC>\n      <STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT></STATICVARIABLES>\n      <TDL><TDLMESSAGE>\n        <COLLECTION NAME='TU Company Marks' ISMODIFY='No'>\n          <TYPE>Company</TYPE>\n          <NATIVEMETHOD>Name, AltVchId, AltMstId</NATIVEMETHOD>\n        </COLLECTION>\n      </TDLMESSAGE></TDL>\n    </DESC>\n  </BODY>\n</ENVELOPE>";

    /// <summary>
    /// Companies lacking a name or an id are dropped; a missing or unparsable number leaves 0,
    /// since TryParse sets its out value to 0 on failure.
    /// </summary>
    public static List<(string Name, string Guid, int Number)> LoadCompanyIds()
    {
        List<(string Name, string Guid, int Number)> companies = new();
        // With XmlResolver set to null, the document resolves no external resources while loading
        // the server's reply.
        XmlDocument document = new() { XmlResolver = null };
        document.LoadXml(PageFetcher.GetPageWithinTimeout(Resources.Messages.agA(), PageFetcher.LongTimeout));

        foreach (XmlElement element in ColumnFormatter.Elements(document, Resources.Messages.jC()))
        {
            string name = element.GetAttribute(Resources.Messages.du()).Trim();
            string guid = ColumnFormatter.ChildText(element, Resources.Messages.aDB()).Trim();
            int.TryParse(ColumnFormatter.ChildText(element, Resources.Messages.aga()).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number);
            if (name.Length > 0 && guid.Length > 0)
            {
                companies.Add((name, guid, number));
            }
        }

        return companies;
    }

    /// <summary>
    /// Keyed by name, case-insensitively. A company whose marks are both 0 or unparsable is left
    /// out, and a later element with the same name overwrites an earlier one.
    /// </summary>
    public static Dictionary<string, (long AltMstId, long AltVchId)> LoadCompanyMarks()
    {
        Dictionary<string, (long, long)> marks = new(StringComparer.OrdinalIgnoreCase);
        XmlDocument document = new() { XmlResolver = null };
        document.LoadXml(PageFetcher.GetPageWithinTimeout(Resources.Messages.agB(), PageFetcher.LongTimeout));

        foreach (XmlElement element in ColumnFormatter.Elements(document, Resources.Messages.jC()))
        {
            string name = element.GetAttribute(Resources.Messages.du()).Trim();
            long.TryParse(ColumnFormatter.ChildText(element, Resources.Messages.agb()).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long first);
            long.TryParse(ColumnFormatter.ChildText(element, Resources.Messages.agC()).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long second);
            if (name.Length > 0 && (first > 0 || second > 0))
            {
                marks[name] = (first, second);
            }
        }

        return marks;
    }

    /// <summary>
    /// DataRefresher.Reset runs only when at least one name came back, so an empty listing leaves it
    /// untouched. Each name serves as both Name and DisplayName.
    /// </summary>
    public static List<ProfileInfo> LoadCompanyList()
    {
        List<string> names = FetchCompanyNames(PageFetcher.LongTimeout);
        if (names.Count > 0)
        {
            DataRefresher.Reset();
        }

        return names.Select(name => new ProfileInfo
        {
            Name = name,
            DisplayName = name
        })
        .ToList();
    }

    /// <summary>
    /// Replaced as a whole by FetchCompanyNames and RefreshCompanyNames, never edited in place.
    /// </summary>
    public static IReadOnlyList<string> CachedNames { get; private set; } = Array.Empty<string>();

    public static DateTime NamesCachedAt { get; private set; }

    public static IReadOnlyList<string> GetCachedNames(TimeSpan timeout)
    {
        // Within three seconds of the last fetch the cached list is returned; otherwise a new
        // fetch runs, which refreshes the cache and its time. Before any fetch NamesCachedAt holds
        // its default value, so the first call always fetches.
        if (DateTime.UtcNow - NamesCachedAt < TimeSpan.FromSeconds(3))
        {
            return CachedNames;
        }

        return FetchCompanyNames(timeout);
    }

    /// <summary>
    /// Swapped for a fresh dictionary on each RefreshCompanyNames call; until then it is the
    /// baseline the next refresh compares marks against.
    /// </summary>
    private static Dictionary<string, (long, long)> marksCache = new(StringComparer.OrdinalIgnoreCase);

    public static DateTime MarksCachedAt { get; private set; }

    public static (long AltMstId, long AltVchId)? GetCompanyMarks(string company)
    {
        // Returns null for a blank name and whenever the cache is older than two minutes, which
        // includes every call before the first refresh. The lookup trims the name and ignores
        // case.
        if (string.IsNullOrWhiteSpace(company) || DateTime.UtcNow - MarksCachedAt > TimeSpan.FromMinutes(2))
        {
            return null;
        }

        return marksCache.TryGetValue(company.Trim(), out (long AltMstId, long AltVchId) marks) ? (marks) : null;
    }

    private static readonly ConcurrentDictionary<string, DateTime> changeTimes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Companies whose marks have not differed between two refreshes, including ones seen in only
    /// one refresh, report DateTime.MinValue.
    /// </summary>
    public static DateTime GetChangeTime(string company) => changeTimes.TryGetValue((company ?? Resources.Messages.s()).Trim(), out DateTime changedAt) ? changedAt : DateTime.MinValue;

    public static List<string> RefreshCompanyNames(TimeSpan timeout)
    {
        XmlDocument document = new() { XmlResolver = null };
        document.LoadXml(PageFetcher.GetPageWithinTimeout(Resources.Messages.agB(), timeout));

        List<string> names = new();
        Dictionary<string, (long, long)> marks = new(StringComparer.OrdinalIgnoreCase);
        foreach (XmlElement element in ColumnFormatter.Elements(document, Resources.Messages.jC()))
        {
            string name = element.GetAttribute(Resources.Messages.du()).Trim();
            // Only the first element for each name counts, compared case-insensitively, and
            // unnamed elements are skipped.
            if (name.Length == 0 || marks.ContainsKey(name))
            {
                continue;
            }

            long.TryParse(ColumnFormatter.ChildText(element, Resources.Messages.agb()).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long first);
            long.TryParse(ColumnFormatter.ChildText(element, Resources.Messages.agC()).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long second);
            names.Add(name);
            marks[name] = (first, second);
        }

        DateTime now = DateTime.UtcNow;
        Dictionary<string, (long, long)> previous = marksCache;

        // A change time is stamped only for companies present in the previous cache whose pair
        // differs, so new companies and the first refresh stamp nothing. For example, a pair going
        // from (5, 9) to (6, 9) stamps the current time.
        foreach (KeyValuePair<string, (long, long)> current in marks)
        {
            if (previous.TryGetValue(current.Key, out (long, long) earlier) && (earlier.Item1 != current.Value.Item1 || earlier.Item2 != current.Value.Item2))
            {
                changeTimes[current.Key] = now;
            }
        }

        // The swap must follow the comparison, because previous has to hold the old marks while
        // the loop reads it; names and marks then share one timestamp.
        marksCache = marks;
        MarksCachedAt = now;

        CachedNames = names.AsReadOnly();
        NamesCachedAt = now;
        return names;
    }

    public static List<string> FetchCompanyNames(TimeSpan timeout)
    {
        string response = PageFetcher.GetPageWithinTimeout(Resources.Messages.agc(), timeout);

        List<string> names = new();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            XmlDocument document = new();
            document.XmlResolver = null;
            document.LoadXml(response);
            // Every element with any of these four names contributes its inner text, deduplicated
            // case-insensitively in first-seen order.
            string[] tags = new[] { Resources.Messages.du(), Resources.Messages.agD(), Resources.Messages.agd(), Resources.Messages.agE() };
            for (int index = 0; index < tags.Length; index++)
            {
                foreach (XmlNode node in document.GetElementsByTagName(tags[index]))
                {
                    AddName(node.InnerText, ref names, ref seen);
                }
            }
        }
        catch
        {
            // Non-XML payload - regex extraction below is the fallback.
        }

        // The regex runs only when XML parsing found no names, either because the reply was not
        // XML or because none of the tags were present; group 1 of each match is taken as a name.
        if (names.Count == 0)
        {
            foreach (Match match in Regex.Matches(response, Resources.Messages.age(), RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                AddName(match.Groups[1].Value, ref names, ref seen);
            }
        }

        // Entries equal to the first tag name are removed, case-insensitively, before the list is
        // cached.
        names = names.Where(name => !name.Equals(Resources.Messages.du(), StringComparison.OrdinalIgnoreCase))
            .ToList();

        // The fresh list and time also feed GetCachedNames, so this call restarts its three-second
        // window.
        CachedNames = names.AsReadOnly();
        NamesCachedAt = DateTime.UtcNow;
        return names;
    }

    /// <summary>
    /// Trims the value and adds it only when it is non-empty and not yet seen, so the first
    /// spelling of a case-insensitive duplicate is the one kept.
    /// </summary>
    private static void AddName(string value, ref List<string> names, ref HashSet<string> seen)
    {
        string name = (value ?? Resources.Messages.s()).Trim();
        if (!string.IsNullOrEmpty(name) && seen.Add(name))
        {
            names.Add(name);
        }
    }
}
