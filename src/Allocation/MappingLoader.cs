using System;
using System.Collections.Generic;
using System.Xml;
using App.Strings;
using Ledger;

namespace Allocation;

/// <summary>
/// Loads per-company group name mappings and resolves names through them.
/// </summary>
public static class MappingLoader
{
    public const string GroupMarker = "$ReservedName:Group:$_PrimaryGroup";

    /// <summary>Returns the per-company mapping table, or empty if none could be loaded.</summary>
    public static Dictionary<string, string> LoadMappings(string company)
    {
        var mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var response = ServiceGateway.SendWithDefaultTimeout(StringTable.GetString955() + TextHelper.EncodePlaceholders(company) + StringTable.GetString956());
            if (string.IsNullOrWhiteSpace(response) || response.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0)
                return mappings;
            var document = TextHelper.ParseXml(response);
            foreach (XmlElement element in TextHelper.SelectAttributedElements(document, StringTable.GetString957()))
            {
                var source = element.GetAttribute(StringTable.GetString958()).Trim();
                var target = element.GetAttribute(StringTable.DecodedString258()).Trim();
                if (source.Length > 0 && target.Length > 0)
                    mappings[source] = target;
            }
        }
        catch (Exception exception)
        {
            ServiceGateway.LogError(StringTable.GetString959(), exception);
        }
        return mappings;
    }

    /// <summary>
    /// Returns the mapped name for <paramref name="name"/> in the company's
    /// mapping table, or the name unchanged when no mapping exists.
    /// </summary>
    public static string MapName(string company, string name)
    {
        var mappings = LoadMappings(company);
        return mappings.TryGetValue(name, out var mapped) ? mapped : name;
    }
}
