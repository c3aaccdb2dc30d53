/*
 * Asks the accounting software for its ledger groups and maps each group name to the text of its
 * element.
 */
using System.Xml;
using WebHost;

namespace Reconciliation;

public static class LocalizationTable
{
    public const string ReservedGroupName = "$ReservedName:Group:$_PrimaryGroup";

    public static Dictionary<string, string> LoadTranslations(string? company)
    {
        var candidates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var response = PageFetcher.GetPage(Resources.Messages.LedgerGroupRequestStart() + ColumnFormatter.CompanyHeader(company) + Resources.Messages.LedgerGroupRequestEnd());
            // A blank reply, or one containing the invalid-response marker, gives an empty map.
            if (string.IsNullOrWhiteSpace(response) || response.IndexOf(Resources.Messages.InvalidResponseMarker(), StringComparison.OrdinalIgnoreCase) >= 0) return candidates;
            foreach (XmlElement candidate in ColumnFormatter.Descendants(ColumnFormatter.Load(response), Resources.Messages.GroupElementName()))
            {
                string name = candidate.GetAttribute(Resources.Messages.NameAttribute()).Trim();
                string parent = ColumnFormatter.Text(candidate);
                // A later element with the same name, in any case, overwrites an earlier one. On
                // an exception, the entries read so far are returned.
                if (name.Length > 0 && parent.Length > 0) candidates[name] = parent;
            }
        }
        catch (Exception ex) { PageFetcher.LogError(Resources.Messages.LoadLedgerGroupsTask(), ex); }
        return candidates;
    }

    /// <summary>
    /// Fetches the groups again on every call, and returns groupName unchanged when it has no
    /// mapping.
    /// </summary>
    public static string Translate(string? company, string groupName)
        => LoadTranslations(company).TryGetValue(groupName, out var mapped) ? mapped : groupName;
}
