/*
 * Stores a split row's allocation lines (List<Author>) as one JSON text for LedgerStore: an array
 * of [ledger, amount, fixed] rows. An empty list is stored as null, and text that is blank or not
 * such an array reads back as null.
 */
namespace WebHost;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

public static class AuthorListJson
{
    public static List<Author> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var rows = JsonSerializer.Deserialize<List<JsonElement[]>>(json);
            return rows?.Where(row => row.Length >= 2).Select(row =>
            {
                var author = new Author();
                author.Name = row[0].GetString();
                author.Amount = row[1].GetDouble();
                author.IsFixed = row.Length > 2 && row[2].ValueKind == JsonValueKind.True;
                return author;
            }).ToList();
        }
        catch (JsonException)
        {
            return null;
        }
        catch (System.InvalidOperationException)
        {
            return null;
        }
    }

    public static string Serialize(List<Author> allocations)
    {
        if (allocations == null || allocations.Count == 0) return null;
        return JsonSerializer.Serialize(allocations.Select(author => new object[] { author.Name ?? "", author.Amount, author.IsFixed }));
    }
}
