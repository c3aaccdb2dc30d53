/*
 * Turns exported XML history elements, or loose string fields, into Document records, and persists
 * and reloads those records through SqliteStore. ParseRecord and CreateRecord share Clean,
 * ParseDate and HasIssues, so both sources normalise text, dates and issue flags the same way.
 * ParseRecords returns records sorted by CreatedAt, and LatestOnOrBefore picks from such a list.
 * SaveHistory writes every record of every master inside one transaction. LoadHistory reads them
 * back into lists keyed by a pair compared through PairComparer. Unparseable dates travel as
 * DateTime.MinValue.
 */
using System.Xml;
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using System.Linq;
using System.Globalization;
using WebHost;

namespace Reconciliation
{
  public static class HistoryReader
  {
    public const string HistoryReadTag = "Gst.HistoryRead";
    /// <summary>
    /// Candidates are compared with the target by calendar day only, but with each other by full
    /// timestamp. For records at 3 Mar 09:00 and 3 Mar 17:00 and a date of 3 Mar 08:00, both
    /// qualify and the 17:00 one wins. Because of &gt;=, a later entry with an equal CreatedAt
    /// replaces an earlier one. A null or empty list, or no qualifying record, yields null.
    /// </summary>
    public static Document LatestOnOrBefore(IReadOnlyList<Document> documents, DateTime date)
    {
      Document latest = null;
      foreach (var document in documents ?? Array.Empty<Document>())
      {
        if (document.CreatedAt.Date <= date.Date && (latest == null || document.CreatedAt >= latest.CreatedAt))
        latest = document;
      }

      return latest;
    }

    public static List<Document> ParseRecords(XmlElement root)
    {
      var records = new List<Document>();
      foreach (XmlNode node in root.ChildNodes)
      {
        // Only direct element children whose name matches Resources.Messages.Zl()
        // case-insensitively are parsed; text, comments and deeper descendants are skipped.
        if (node is not XmlElement element || !element.Name.Equals(Resources.Messages.Zl(), StringComparison.OrdinalIgnoreCase))
          continue;

        records.Add(ParseRecord(element));
      }

      // OrderBy is stable, so records with equal CreatedAt keep their document order.
      return records.OrderBy(record => record.CreatedAt).ToList();
    }

    public static Document ParseRecord(XmlElement element)
    {
      var record = new Document();
      record.CreatedAt = ParseDate(ColumnFormatter.A(element, Resources.Messages.aab()));
      record.Title = Clean(ColumnFormatter.A(element, Resources.Messages.amY()));
      record.Subtitle = Clean(ColumnFormatter.A(element, Resources.Messages.amy()));
      record.IsActive = Clean(ColumnFormatter.A(element, Resources.Messages.amZ())).Equals(Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase);
      record.Notes = Clean(ColumnFormatter.A(element, Resources.Messages.amz()));

      // The first entry is kept as a fallback in case no entry carries the preferred status.
      XmlElement firstEntry = null;
      XmlElement matchingEntry = null;
      var statuses = new List<string>();
      foreach (XmlNode node in element.ChildNodes)
      {
        // Every matching entry adds its status, even an empty one, and any entry containing the
        // aNa() node marks the whole record pinned.
        if (node is not XmlElement entry || !entry.Name.Equals(Resources.Messages.aNA(), StringComparison.OrdinalIgnoreCase))
          continue;

        string status = Clean(ColumnFormatter.A(entry, Resources.Messages.tA()));
        statuses.Add(status);
        if (firstEntry == null)
        firstEntry = entry;

        // Only the first entry with the aan() status is taken; later ones are ignored.
        if (status.Equals(Resources.Messages.aan(), StringComparison.OrdinalIgnoreCase) && matchingEntry == null)
        matchingEntry = entry;

        if (entry.SelectSingleNode(Resources.Messages.aNa()) != null)
        record.IsPinned = true;
      }

      // Statuses from all entries feed HasIssues, not just the chosen source entry.
      record.IsArchived = HasIssues(statuses);
      XmlElement source = matchingEntry ?? firstEntry;
      if (source == null)
        return record;

      double? primaryAmount = null, firstPart = null, secondPart = null;
      foreach (XmlNode node in source.ChildNodes)
      {
        if (node is not XmlElement line || !line.Name.Equals(Resources.Messages.tE(), StringComparison.OrdinalIgnoreCase))
          continue;

        // Kinds are uppercased invariantly and then compared ordinally with ==.
        string kind = Clean(ColumnFormatter.A(line, Resources.Messages.te())).ToUpperInvariant();
        if (kind == Resources.Messages.sc())
        {
          // The scope line sets Scope directly and bypasses the amount parse below.
          record.Scope = FeeSchedule.Create(ColumnFormatter.A(line, Resources.Messages.tf()), ColumnFormatter.A(line, Resources.Messages.tF()), ColumnFormatter.A(line, Resources.Messages.aNB()));
          continue;
        }

        // Lines whose tF() value does not parse as an invariant-culture number are dropped. A
        // later line of the same kind overwrites an earlier amount.
        if (!double.TryParse(ColumnFormatter.A(line, Resources.Messages.tF()), NumberStyles.Float, CultureInfo.InvariantCulture, out double amount))
          continue;

        if (kind == Resources.Messages.iy() || kind == Resources.Messages.aNb())
        primaryAmount = amount;
        else if (kind == Resources.Messages.ix() || kind == Resources.Messages.aNC())
        firstPart = amount;
        else if (kind.StartsWith(Resources.Messages.lv()) || kind == Resources.Messages.aNc())
        secondPart = amount;
      }

      // The primary amount wins; otherwise the parts are summed with a missing part counted as 0.
      // For example, firstPart 12.5 and no secondPart give 12.5, and neither part gives null. This
      // only happens when HasAuthorLabel is true.
      if (record.HasAuthorLabel)
        record.Rating = primaryAmount ?? ((firstPart == null && secondPart == null) ? (double?)null : (firstPart ?? 0d) + (secondPart ?? 0d));

      return record;
    }

    /// <summary>
    /// Unlike ParseRecord, the rating comes straight from amount, any non-blank pinned text sets
    /// IsPinned, and the two issue arguments stand in for entry statuses.
    /// </summary>
    public static Document CreateRecord(string date, string title, string subtitle, string amount, string feeType, string feeAmount, string feeBasis, string active = "", string notes = "", string pinned = "", string firstIssue = "", string secondIssue = "")
    {
      var record = new Document();
      record.CreatedAt = ParseDate(date);
      record.Title = Clean(title);
      record.Subtitle = Clean(subtitle);
      record.Scope = FeeSchedule.Create(feeType, feeAmount, feeBasis);
      record.IsActive = Clean(active).Equals(Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase);
      record.Notes = Clean(notes);
      record.IsPinned = (Clean(pinned).Length > 0);
      // Blank issues are filtered out first. So two non-blank issues always archive the record,
      // and a single one archives it unless it equals aan().
      record.IsArchived = HasIssues(new[] { Clean(firstIssue), Clean(secondIssue) }.Where(issue => issue.Length > 0));

      if (record.HasAuthorLabel
      && double.TryParse((amount ?? Resources.Messages.s()).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
      record.Rating = value;

      return record;
    }

    /// <summary>
    /// Blank statuses are ignored. More than one remaining status means issues, and a single status
    /// means issues only if it differs from aan() case-insensitively. No statuses means none.
    /// </summary>
    private static bool HasIssues(IEnumerable<string> statuses)
    
{
  var present = statuses.Where(status => status.Length > 0).ToList();
  if (present.Count > 1)
    return true;

  if (present.Count == 1 && !present[0].Equals(Resources.Messages.aan(), StringComparison.OrdinalIgnoreCase))
    return true;

  return false;
    }

    /// <summary>
    /// Each format is tried exactly under the invariant culture. Blank or unmatched text returns
    /// DateTime.MinValue rather than throwing, and SaveHistory maps that value back to
    /// Resources.Messages.s().
    /// </summary>
    public static DateTime ParseDate(string text)
    {
      text = Clean(text);
      if (text.Length == 0)
      return DateTime.MinValue;

            string[] formats = new[] { Resources.Messages.BU(), Resources.Messages.ne(), Resources.Messages.na(), Resources.Messages.BB(),
        Resources.Messages.nC(), Resources.Messages.Bs() };
      return DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
      ? parsed
      : DateTime.MinValue;
    }

    /// <summary>
    /// Control characters are removed anywhere in the text before trimming, so "\t Foo\nBar "
    /// becomes "FooBar". Null input is replaced before filtering.
    /// </summary>
    private static string Clean(string text)
    {
      return new string(((text ?? Resources.Messages.s())
      .Where(character => !char.IsControl(character)))
      .ToArray()).Trim();
    }
    
    public static void SaveHistory(string sourceKey, string stamp,
      IEnumerable<(string Master, List<Document> Records)> masters)
    {
      using var connection = SqliteStore.OpenConnection();
      // Microsoft.Data.Sqlite requires every command on a connection with an open transaction to
      // be assigned it, which is why each command below sets Transaction.
      using var transaction = connection.BeginTransaction();

      
      // This command runs before any insert and under the same transaction, so its effect and the
      // inserts commit or vanish together.
      using (var command = connection.CreateCommand())
      {
        command.Transaction = transaction;
            command.CommandText = Resources.Messages.aND();
        command.Parameters.AddWithValue(Resources.Messages.cv(), sourceKey ?? Resources.Messages.s());
        command.Parameters.AddWithValue(Resources.Messages.dh(), stamp);
        command.ExecuteNonQuery();
      }

      foreach ((string master, List<Document> records) in masters)
      {

        foreach (Document record in records ?? new List<Document>())
        {
          // A fresh command is built per record, so parameters never carry over between rows.
          using var insert = connection.CreateCommand();
          insert.Transaction = transaction;

          insert.CommandText = Resources.Messages.aNd();
          insert.Parameters.AddWithValue(Resources.Messages.ajb(), record.Notes ?? Resources.Messages.s());
          insert.Parameters.AddWithValue(Resources.Messages.aLA(), record.IsPinned ? 1 : 0);
          insert.Parameters.AddWithValue(Resources.Messages.aNE(), record.IsArchived ? 1 : 0);
          insert.Parameters.AddWithValue(Resources.Messages.cv(), sourceKey ?? Resources.Messages.s());
          insert.Parameters.AddWithValue(Resources.Messages.dh(), stamp);
          insert.Parameters.AddWithValue(Resources.Messages.afm(), (master ?? Resources.Messages.s()).Trim());


          // Dates are written with BU(), the first format ParseDate tries, so LoadHistory can
          // parse them back. DateTime.MinValue is written as Resources.Messages.s().
          insert.Parameters.AddWithValue(Resources.Messages.dG(), record.CreatedAt == DateTime.MinValue ? Resources.Messages.s()
          : record.CreatedAt.ToString(Resources.Messages.BU(), CultureInfo.InvariantCulture));


          insert.Parameters.AddWithValue(Resources.Messages.Dz(), record.Title ?? Resources.Messages.s());
          insert.Parameters.AddWithValue(Resources.Messages.agS(), record.Subtitle ?? Resources.Messages.s());
          // A null Rating is stored as DBNull, and LoadHistory turns it back into null.
          insert.Parameters.AddWithValue(Resources.Messages.aIw(), record.Rating ?? (object)DBNull.Value);
          insert.Parameters.AddWithValue(Resources.Messages.aNe(), record.Scope.Percent);
          insert.Parameters.AddWithValue(Resources.Messages.akT(), record.Scope.Fixed);
          insert.Parameters.AddWithValue(Resources.Messages.aIW(), record.IsActive ? 1 : 0);
          insert.ExecuteNonQuery();
        }
      }

      // If anything above throws, Commit is never reached. Disposing the transaction then rolls
      // back every write from this call.
      transaction.Commit();
    }

    /// <summary>
    /// The first key part matches case-sensitively and the second case-insensitively.
    /// </summary>
    private sealed class PairComparer : IEqualityComparer<(string, string)>
    {
      public static readonly PairComparer Instance = new PairComparer();

      public bool Equals((string, string) left,
      (string, string) right)
      {
        return string.Equals(left.Item1, right.Item1, StringComparison.Ordinal) &&
        string.Equals(left.Item2, right.Item2, StringComparison.OrdinalIgnoreCase);
      }

      public int GetHashCode((string, string) key)
      {
        // The second part is hashed case-insensitively, with null replaced first. Keys that Equals
        // treats as equal therefore always share a hash.
        return HashCode.Combine(key.Item1, StringComparer.OrdinalIgnoreCase.GetHashCode(key.Item2 ?? Resources.Messages.s()));
      }
    }

    public static Dictionary<(string, string), List<Document>>
    LoadHistory(string sourceKey)
    {
      var history = new Dictionary<(string, string),
      List<Document>>(PairComparer.Instance);

      try
      {
        using var connection = SqliteStore.OpenConnection();
        using var command = connection.CreateCommand();

        command.CommandText = Resources.Messages.aNF();
        command.Parameters.AddWithValue(Resources.Messages.cv(), sourceKey ?? Resources.Messages.s());

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
          // Rows are grouped by columns 0 and 1. Records keep the order in which the reader
          // returns them.
          var key = (reader.GetString(0), reader.GetString(1));

          if (!history.TryGetValue(key, out List<Document> records))
          history[key] = records = new List<Document>();

          // Nulls in columns 2 to 7 fall back to defaults, so a missing date becomes
          // DateTime.MinValue and missing fees become 0.
          records.Add(new Document
          {
            CreatedAt = ParseDate(reader.IsDBNull(2) ? Resources.Messages.s() : reader.GetString(2)),
            Title = reader.IsDBNull(3) ? Resources.Messages.s() : reader.GetString(3),
            Subtitle = reader.IsDBNull(4) ? Resources.Messages.s() : reader.GetString(4),
            Rating = reader.IsDBNull(5) ? (double?)null : reader.GetDouble(5),
            Scope = new FeeSchedule(
              reader.IsDBNull(6) ? 0 : reader.GetDouble(6),
              reader.IsDBNull(7) ? 0 : reader.GetDouble(7)),
            IsActive = reader.GetInt64(8) != 0,
            Notes = reader.GetString(9),
            IsPinned = reader.GetInt64(10) != 0,
            IsArchived = reader.GetInt64(11) != 0
          });
        }
      }
      catch (Exception ex)
      {
        // Any failure is logged and swallowed. The caller receives whatever groups were filled
        // before it occurred.
        PageFetcher.LogError(Resources.Messages.aNf(), ex);
      }

      return history;
    }
  }

}
