/*
 * Assembles report and summary text blocks and picks the best matching invoice records for a
 * company and party. Candidate records come from parameterized SQLite queries over a local store,
 * and per-company settings come from an XML page fetched through PageFetcher. ChooseRecords runs
 * several QueryRecords calls and passes the candidate lists to DescribeAdjustments, which checks
 * each candidate against XML elements and parses the first one that fits. BuildReport and
 * FormatSummary turn a fetched section and an allocation into tagged text. Database and page
 * failures are logged and yield empty or null results, except where ReadFlag rethrows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Data.Sqlite;
using Reporting2;
using WebHost;

namespace Reconciliation;

public static partial class ReportBuilder2
{
    private static string BuildReport(string company, LineAllocation allocation, bool includeDetails)
    {
        // Only the primary code is looked up; a missing section is fatal here rather than null,
        // and the message names both the primary and the fallback code.
        string section = ExtractField(company, allocation.Primary.Code) ?? throw new InvalidOperationException($"{Resources.Messages.ZA()}{allocation.Primary.Code}{Resources.Messages.Za()}{allocation.Fallback.Code}{Resources.Messages.ZB()}");
        string source = section;
        TextHolder holder;
        // The cleaned copy goes into holder for the tag loop, while source keeps the untouched
        // section that the later ExtractTagValues calls read.
        holder.Text = Regex.Replace(source, Resources.Messages.Zb(), Resources.Messages.s(), RegexOptions.Singleline);
        var builder = new StringBuilder();
        builder.Append($"{Resources.Messages.ZC()}{CleanTitle(allocation.Fallback.Code)}{Resources.Messages.Vb()}");
        builder.Append($"{Resources.Messages.VC()}{CleanTitle(allocation.Fallback.Code)}{Resources.Messages.Vc()}");
        string[] tags = [(Resources.Messages.dv()), Resources.Messages.Zc(), Resources.Messages.ZD(), Resources.Messages.Zd(), Resources.Messages.ZE(), (Resources.Messages.Ze()), Resources.Messages.ZF(), Resources.Messages.Zf(), Resources.Messages.ZG(), Resources.Messages.Zg(), Resources.Messages.ZH()];
        foreach (string tag in tags)
        {
            // The same holder is passed by reference for every tag, so any change ExtractBetween
            // makes to its text carries into the lookup of the next tag; tags with an empty value
            // add nothing.
            string value = ExtractBetween(tag, ref holder);
            if (value.Length > 0)
            {
                builder.Append($"{Resources.Messages.Zh()}{tag}{Resources.Messages.uH()}{value}{Resources.Messages.uh()}{tag}{Resources.Messages.ZI()}");
            }
        }
        builder.Append($"{Resources.Messages.Zi()}{CleanTitle(allocation.Fallback.Name)}{Resources.Messages.ZJ()}");
        // Both conditions are needed: a description with a zero or negative threshold, or a
        // threshold with no description, writes no line.
        if (allocation.Fallback.Description.Length > 0 && allocation.Fallback.Threshold > 0)
        {
            builder.Append($"{Resources.Messages.Zj()}{CleanTitle(allocation.Fallback.Description)}{Resources.Messages.ZK()}{Resources.Messages.Zk()}{allocation.Fallback.Threshold.ToString(Resources.Messages.ub(), CultureInfo.InvariantCulture)}{Resources.Messages.ZL()}");
        }

        if (includeDetails)
        {
            List<string> primaryLines = ExtractTagValues(source, Resources.Messages.Zl());
            List<string> secondaryLines = ExtractTagValues(source, Resources.Messages.ZM());
            // Takes the first capture group of each primary line, keeps the eight-character ones
            // and returns the ordinally smallest. For example, groups "B0000002", "A0000001" and
            // "abc" give "A0000001". When no group qualifies, a fixed message value is used
            // instead.
            string selected = primaryLines.Select(Predicates.Shared.ExtractFirstGroup).Where(Predicates.Shared.IsEightChar).OrderBy(Predicates.Shared.TextPassThrough, StringComparer.Ordinal).FirstOrDefault() ?? Resources.Messages.Jo();
            bool hasSecondary = secondaryLines.Count > 0;
            // An applied allocation with primary lines copies those lines verbatim. Otherwise a
            // generated summary stands in for them, and the reason is left out of the summary when
            // secondary lines exist because the note below carries it.
            if (allocation.IsApplied && primaryLines.Count > 0)
            {
                foreach (string line in primaryLines)
                {
                    builder.Append(Resources.Messages.k()).Append(line).Append('\n');
                }
            }
            else
            {
                builder.Append(FormatSummary(selected, allocation.Amount, hasSecondary ? Resources.Messages.s() : allocation.Reason));
            }
            // With secondary lines and a reason, one note replaces all secondary lines. Otherwise
            // the secondary lines, possibly none, are copied.
            if (hasSecondary && allocation.Reason.Length > 0)
            {
                StringBuilder target = builder;
                string note = $"{Resources.Messages.Zm()}{selected}{Resources.Messages.ZN()}{CleanTitle(allocation.Reason)}{Resources.Messages.Zn()}";
                target.Append(note + Resources.Messages.ZO());
            }
            else
            {
                foreach (string line in secondaryLines)
                {
                    builder.Append(Resources.Messages.k()).Append(line).Append('\n');
                }
            }
        }

        // These lines are written whether or not details were requested.
        foreach (string line in ExtractTagValues(source, Resources.Messages.Zo()))
        {
            builder.Append(Resources.Messages.k()).Append(line).Append('\n');
        }
        if (allocation.Fallback.Country.Length > 0)
        {
            builder.Append($"{Resources.Messages.ZP()}{CleanTitle(allocation.Fallback.Country)}{Resources.Messages.Zp()}");
        }
        builder.Append($"{Resources.Messages.ZQ()}{CleanTitle(allocation.Fallback.Group)}{Resources.Messages.Zq()}");
        builder.Append(Resources.Messages.ZR());
        return builder.ToString();
    }

    /// <summary>
    /// Splits the amount across fixed rows. With an amount of 100, the first two rows get 50 each,
    /// the third gets 100 and the last two get 0. The label switches on amount &gt; 0, so zero and
    /// negative amounts share the second label.
    /// </summary>
    private static string FormatSummary(string title, double amount, string reason)
    {
        return Resources.Messages.Zr()
                + title + Resources.Messages.ZS()
                + (reason.Length > 0 ? Resources.Messages.Zs() + ColumnFormatter.C(reason) + Resources.Messages.Zn() : Resources.Messages.s())
                + Resources.Messages.ZT() + (amount > 0 ? Resources.Messages.td() : Resources.Messages.Zt()) + Resources.Messages.ZU()
                + BuildSummaryLine(Resources.Messages.ix(), Resources.Messages.tG(), amount / 2) + BuildSummaryLine(Resources.Messages.sd(), Resources.Messages.tG(), amount / 2) + BuildSummaryLine(Resources.Messages.iy(), Resources.Messages.tG(), amount) + BuildSummaryLine(Resources.Messages.sD(), Resources.Messages.Zu(), 0) + BuildSummaryLine(Resources.Messages.ZV(), Resources.Messages.tG(), 0)
                + Resources.Messages.Zv();
    }


    private static string? ExtractField(string company, string code)
    {
        // Blank codes and codes holding a double quote are refused before the code is embedded in
        // the request text.
        if (string.IsNullOrWhiteSpace(code) || code.Contains('"')) return null;
        // A null page is treated as empty text, so it fails the match and returns null.
        Match match = Regex.Match(PageFetcher.GetPage(BuildRequest(company, Resources.Messages.ZW(), Resources.Messages.Zw() + ColumnFormatter.C(Resources.Messages.ZX() + code + Resources.Messages.bg()) + Resources.Messages.Tv())) ?? Resources.Messages.s(), Resources.Messages.Zx(), RegexOptions.Singleline);
        if (!match.Success) return null;
        // Returns the whole match, not a capture group.
        return match.Value;
    }

    private static List<string> ExtractTagValues(string text, string tag)
    {
        // Both sides of the pattern use the escaped tag, so regex characters in a tag are matched
        // literally. Matches without content are dropped, and the rest keep document order.
        return [.. Regex.Matches(text, Resources.Messages.ug() + Regex.Escape(tag) + Resources.Messages.ZY() + Regex.Escape(tag) + Resources.Messages.uH(), RegexOptions.Singleline).Cast<Match>().Where(Predicates.Shared.MatchHasContent).Select(Predicates.Shared.MatchText)];
    }

    public static List<InvoiceRecord> QueryRecords(string company, string party, string reference, int limit)
    {
        party ??= Resources.Messages.s();
        reference ??= Resources.Messages.s();
        // Party takes precedence over reference. Party "" with reference "R1" chooses the
        // reference clause, and both empty chooses the unfiltered clause.
        string filter = party.Length > 0 ? Resources.Messages.Zz() : reference.Length > 0 ? Resources.Messages.ZZ() : Resources.Messages.Zy();
        List<InvoiceRecord> records = [];
        try
        {
            using (var connection = SqliteStore.OpenConnection())
            {
                using var command = connection.CreateCommand();
                // The limit is an int and is interpolated into the SQL. All other values go
                // through parameters.
                command.CommandText = $"{Resources.Messages.zA()}{Resources.Messages.za()}{Resources.Messages.zB()}{Resources.Messages.zb()}{Resources.Messages.zC()}{Resources.Messages.za()}{Resources.Messages.zc()}{filter}{Resources.Messages.zD()}{Resources.Messages.za()}{Resources.Messages.zd()}{Resources.Messages.zb()}{Resources.Messages.zE()}{Resources.Messages.za()}{Resources.Messages.ze()}{Resources.Messages.zb()}{Resources.Messages.zF()}{limit}";
                // All three parameters are bound every time, even when the chosen clause uses only
                // some of them.
                command.Parameters.AddWithValue(Resources.Messages.RF(), company);
                command.Parameters.AddWithValue(Resources.Messages.Sb(), party);
                command.Parameters.AddWithValue(Resources.Messages.zf(), reference);
                using DbDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Rows whose first column does not parse exactly in the shared format are
                    // skipped without a log entry.
                    if (DateTime.TryParseExact(reader.GetString(0), Resources.Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime timestamp))
                    {
                        // This query also reads a fifth column into MiddleName, which RunQuery
                        // never fills.
                        records.Add(new InvoiceRecord { Timestamp = timestamp, Salutation = reader.GetString(1), LastName = reader.GetString(2), FirstName = reader.GetString(3), MiddleName = reader.GetString(4) });
                    }
                }
            }
        }
        catch (Exception e) { PageFetcher.LogError(Resources.Messages.zG(), e); }
        // The list is declared outside the try, so rows read before an exception are still
        // returned.
        return records;
    }


    private static (InvoiceTotals? PriorPrimary, InvoiceTotals? Primary, string? Disclosure) ChooseRecords(string company, InvoiceHeader header, string party)
    {
        MessageFilter filter = new MessageFilter();
        // Opening records are excluded only when the header amounts sum above 0.004 and the
        // company's secondary flag is true or unset; a missing flag counts as true.
        filter.ExcludeOpening = header.Subtotal + header.TaxAmount + header.ShippingCost + header.GrandTotal > 0.004 && GetSecondaryFlag(company).GetValueOrDefault(true);
        // The key is the first non-empty value PairHasPositiveValue yields over the adjustments,
        // or empty when none does.
        string key = header.Adjustments.Select(Predicates.Shared.PairHasPositiveValue).FirstOrDefault(Predicates.Shared.IsNonEmptyText) ?? Resources.Messages.s();
        List<InvoiceRecord> recent = QueryRecords(company, Resources.Messages.s(), Resources.Messages.s(), 30);
        // Ids holds the full names of the 30 most recent company records, compared
        // case-insensitively, and later decides which authors count as known.
        filter.Ids = new HashSet<string>(recent.Select(ComposeFullName), StringComparer.OrdinalIgnoreCase);
        List<InvoiceRecord> byParty = QueryRecords(company, party, Resources.Messages.s(), 20);
        filter.Messages = key.Length > 0 ? QueryRecords(company, party, key, 20) : [];
        // Records that pass HasMatch come first, the rest of byParty follows, and duplicates are
        // removed before the first five are taken.
        List<InvoiceRecord> preferred = [.. byParty.Where(filter.HasMatch).Concat(byParty).Distinct().Take(5)];
        List<InvoiceRecord> byKey = key.Length > 0 ? filter.TakeFirstFive(QueryRecords(company, Resources.Messages.s(), key, 10).Where(filter.HasKnownId)) : [];
        // Picks the full name that appears most often among included recent records, breaking ties
        // by the descending group key.
        IGrouping<string, InvoiceRecord>? group = recent.Where(filter.IsIncluded).GroupBy(ComposeFullName, StringComparer.OrdinalIgnoreCase).OrderByDescending(Predicates.Shared.GroupSize).ThenByDescending(Predicates.Shared.GroupKey).FirstOrDefault();
        List<InvoiceRecord> grouped = group == null ? [] : filter.TakeFirstFive(group);
        // Runs once over every candidate list before any totals are described.
        FindMatchingKeys(company, preferred.Concat(byKey).Concat(grouped));
        InvoiceTotals? primary = DescribeAdjustments(company, preferred);
        string? disclosure = null;
        // A primary result whose author fails the filter is still returned, but with a disclosure
        // note built from the party.
        if (primary != null && !filter.IsIncluded(primary.Author))
        {
            disclosure = party + Resources.Messages.zg();
        }
        // A primary result from an included and recently seen author is used for both slots, and
        // no other source is tried.
        if (primary != null && filter.IsIncluded(primary.Author) && filter.Ids.Contains(ComposeFullName(primary.Author)))
        {
            return (primary, primary, null);
        }
        // Order of preference after that is key-based totals, then the dominant recent group, then
        // the primary result if its author is included; the first slot always holds the primary
        // result, even when it is null.
        InvoiceTotals? byKeyTotals = key.Length > 0 ? DescribeAdjustments(company, byKey) : null;
        if (byKeyTotals != null)
        {
            return (primary, byKeyTotals, disclosure);
        }
        InvoiceTotals? groupTotals = group == null ? null : DescribeAdjustments(company, grouped);
        if (groupTotals == null && primary != null && filter.IsIncluded(primary.Author))
        {
            groupTotals = primary;
        }
        return (primary, groupTotals, disclosure);
    }

    private static bool SameRecord(InvoiceRecord left, InvoiceRecord right)
    {
        // First name is not compared, so records differing only in first name count as the same.
        return left.Timestamp == right.Timestamp && TextEquals(left.LastName, right.LastName) && TextEquals(left.Salutation, right.Salutation);
    }

    private static string FormatLocalTime(string company, string party, DateTime date)
    {
        // The rate import runs before the status check, so it happens even when no numbering
        // follows.
        GstImporter.ImportRateByName(company, party);
        // A numbering is produced only for an Incomplete status; any other status yields empty
        // text.
        if (RecordCodec.ResolveStatus(company, party) != RecordCodec.ResolutionKind.Incomplete) return Resources.Messages.s();
        return RecordCodec.CreateNumbering(company, party, null)
            .NextNumber(date) ?? Resources.Messages.s();
    }

    public static List<InvoiceRecord> QueryPageRecords(string company, string party, string reference, bool includeAll, int limit)
    {
        // includeAll drops one clause from the SQL. Null party or reference values become empty
        // strings before binding.
        return RunQuery($"{Resources.Messages.zH()}{(includeAll ? Resources.Messages.s() : Resources.Messages.zh())}{Resources.Messages.zI()}{limit}", new ValueTuple<string, string>(Resources.Messages.RF(), company), new ValueTuple<string, string>(Resources.Messages.Sb(), party ?? Resources.Messages.s()), new ValueTuple<string, string>(Resources.Messages.zi(), reference ?? Resources.Messages.s()));
    }

    public static List<InvoiceRecord> QueryRecordsByKind(string company, string party, int limit)
    {
        return RunQuery($"{Resources.Messages.zJ()}{limit}", new ValueTuple<string, string>(Resources.Messages.RF(), company), new ValueTuple<string, string>(Resources.Messages.Sb(), party ?? Resources.Messages.s()));
    }

    public static List<InvoiceRecord> QueryRecordsByDay(string company, string reference, int limit)
    {
        return RunQuery($"{Resources.Messages.zj()}{limit}", new ValueTuple<string, string>(Resources.Messages.RF(), company), new ValueTuple<string, string>(Resources.Messages.zf(), reference));
    }

    /// <summary>
    /// Parameters are bound by name in the order given. Only four columns are read, so MiddleName
    /// keeps its default.
    /// </summary>
    private static List<InvoiceRecord> RunQuery(string sql, params (string Name, string Value)[] args)
    {
        List<InvoiceRecord> records = [];
        try
        {
            using (var connection = SqliteStore.OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (var parameter in args)
                    {
                        string name = parameter.Name;
                        string value = parameter.Value;
                        command.Parameters.AddWithValue(name, value);
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (DateTime.TryParseExact(reader.GetString(0), Resources.Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime timestamp))
                            {
                                records.Add(new InvoiceRecord { Timestamp = timestamp, Salutation = reader.GetString(1), LastName = reader.GetString(2), FirstName = reader.GetString(3) });
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e) { PageFetcher.LogError(Resources.Messages.zK(), e); }
        // Errors are logged, and rows read before a failure are still returned.
        return records;
    }

    public static InvoiceTotals? DescribeAdjustments(string company, List<InvoiceRecord> records)
    {
        // A null list acts as empty, and records failing IsRecordPresent never reach matching.
        List<InvoiceRecord> candidates = [.. (records ?? []).Where(Predicates.Shared.IsRecordPresent)];

        // Cached elements are used when TryGetCached returns a list; otherwise elements are loaded
        // for these candidates.
        List<XmlElement> elements = TryGetCached(company, candidates) ?? GetOrLoadElements(company, candidates);
        foreach (InvoiceRecord record in candidates)
        {
            XmlMatcher matcher = new XmlMatcher { Message = record };
            foreach (XmlElement element in elements.Where(matcher.MatchesElement))
            {
                InvoiceTotals totals = Parse(element, matcher.Message.Timestamp, matcher.Message);
                // Candidates are tried in list order, and the first parsed element whose subtitle
                // equals the record's first name wins. An empty first name accepts the first
                // matching element, and null means nothing fit.
                if (matcher.Message.FirstName.Length == 0 || TextEquals(totals.DocumentSubtitle, matcher.Message.FirstName))
                {
                    return totals;
                }
            }
        }
        return null;
    }

    private static bool MatchesElement(XmlElement element, InvoiceRecord record)
    {
        // The record timestamp is formatted with the same format used when parsing rows, so the
        // comparison is exact text equality on the trimmed element value.
        if (ColumnFormatter.A(element, Resources.Messages.eK()).Trim() == record.Timestamp.ToString(Resources.Messages.BU(), CultureInfo.InvariantCulture) && TextEquals(ColumnFormatter.A(element, Resources.Messages.sT()).Trim(), record.LastName))
        {
            // A salutation, when present, is the only extra check. Otherwise the first name must
            // match, and an empty first name matches only an empty element value.
            if (record.Salutation.Length > 0)
            {
                return TextEquals(ColumnFormatter.c(ColumnFormatter.A(element, Resources.Messages.st())).Trim(), record.Salutation);
            }
            return TextEquals(ColumnFormatter.c(ColumnFormatter.A(element, Resources.Messages.zk())).Trim(), record.FirstName);
        }
        return false;
    }

    public static List<string> BuildSummaryLines(string company, string party)
    {
        List<string> lines = [];
        try
        {
            using var connection = SqliteStore.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = Resources.Messages.zL();
            command.Parameters.AddWithValue(Resources.Messages.RF(), company);
            command.Parameters.AddWithValue(Resources.Messages.Sb(), party);
            using SqliteDataReader dataReader = command.ExecuteReader();
            // The data reader is wrapped in a struct passed by reference to each ReadColumnText
            // call.
            ReaderHolder reader;
            reader.Reader = dataReader;
            // Only the first row is used. An empty result returns no lines.
            if (!dataReader.Read()) return lines;
            // The values of columns 0 and 1 are kept only when non-empty, and each is wrapped
            // before all are joined into one line.
            List<string> names = [.. new[] { ReadColumnText(0, ref reader), ReadColumnText(1, ref reader) }.Where(Predicates.Shared.HasLength)];
            if (names.Count > 0)
            {
                lines.Add($"{Resources.Messages.zl()}{string.Concat(names.Select(Predicates.Shared.WrapAsQuotedValue))}{Resources.Messages.zM()}");
            }
            string code = FilterVisibleText(ReadColumnText(3, ref reader));
            string region = FilterVisibleText(ReadColumnText(2, ref reader));
            string kind = FilterVisibleText(ReadColumnText(4, ref reader));
            // When column 4 is empty and the column 3 code has exactly 15 characters, a fixed kind
            // value is assumed.
            if (kind.Length == 0 && code.Length == 15)
            {
                kind = Resources.Messages.VB();
            }

            if (kind.Length > 0) lines.Add($"{Resources.Messages.zm()}{CleanCode(kind)}{Resources.Messages.zN()}");
            if (region.Length > 0) lines.Add($"{Resources.Messages.zn()}{CleanCode(region)}{Resources.Messages.zO()}");
            // This line and the party line below are always added once a row exists. The other
            // lines depend on their values being non-empty.
            lines.Add($"{Resources.Messages.zo()}");
            if (code.Length > 0) lines.Add($"{Resources.Messages.zP()}{CleanCode(code)}{Resources.Messages.zp()}");
            lines.Add($"{Resources.Messages.zQ()}{CleanCode(party)}{Resources.Messages.zq()}");
        }
        catch (Exception e) { PageFetcher.LogError(Resources.Messages.zR(), e); }
        // If an exception occurs, the lines built so far are returned.
        return lines;
    }

    public static bool? GetPrimaryFlag(string company)
    {
        return ReadFlag(company, Resources.Messages.zr());
    }

    public static bool? GetSecondaryFlag(string company)
    {
        return ReadFlag(company, Resources.Messages.zS());
    }

    private static bool? ReadFlag(string company, string field)
    {
        try
        {
            // The settings page is fetched and parsed on every call, with no caching here.
            foreach (XmlElement element in ColumnFormatter.A(ColumnFormatter.b(PageFetcher.GetPage(Resources.Messages.zs())), Resources.Messages.jC()))
            {
                if (TextEquals(ColumnFormatter.c(element.GetAttribute(Resources.Messages.du())), company))
                {
                    string value = ColumnFormatter.A(element, field).Trim();
                    // A blank value gives null, meaning unset. Any other value is true only when
                    // it equals the expected text ignoring case.
                    return string.IsNullOrWhiteSpace(value) ? null : value.Equals(Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        catch (PageFetcher.RetryExhaustedException) { throw; } catch (Exception e) { PageFetcher.LogError(Resources.Messages.zT(), e); }
        return null;
    }


    /// <summary>
    /// With preferStored, the stored value is tried first and the alias lookup second, and either
    /// hit returns Used = true. In every other case the fallback query result returns Used = false,
    /// and it is null when the scalar is DBNull or no row exists.
    /// </summary>
    private static (string? Name, bool Used) LookupValue(string company, bool preferStored = false, string? alias = null)
    {
        try
        {
            using var connection = SqliteStore.OpenConnection();
            if (preferStored)
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = Resources.Messages.zt();
                    command.Parameters.AddWithValue(Resources.Messages.RF(), company);
                    if (command.ExecuteScalar() is string name && name.Length > 0)
                    {
                        return (name, true);
                    }
                }
                if (!string.IsNullOrWhiteSpace(alias))
                {
                    using (var aliasCommand = connection.CreateCommand())
                    {
                        aliasCommand.CommandText = Resources.Messages.zU();
                        aliasCommand.Parameters.AddWithValue(Resources.Messages.RF(), company);
                        aliasCommand.Parameters.AddWithValue(Resources.Messages.SK(), alias.Trim());
                        if (aliasCommand.ExecuteScalar() is string aliasName && aliasName.Length > 0)
                        {
                            return (aliasName, true);
                        }
                    }
                }
            }
            using var fallbackCommand = connection.CreateCommand();
            fallbackCommand.CommandText = Resources.Messages.zu();
            fallbackCommand.Parameters.AddWithValue(Resources.Messages.RF(), company);
            return (fallbackCommand.ExecuteScalar() as string, false);
        }
        catch { return (null, false); }
    }

    private static string? FindByCode(string company, string code)
    {
        // Only codes of exactly 15 characters are looked up, and they are upper-cased before
        // binding.
        if (string.IsNullOrWhiteSpace(code) || code.Length != 15) return null;
        try
        {
            using var connection = SqliteStore.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = Resources.Messages.zV();
            command.Parameters.AddWithValue(Resources.Messages.RF(), company);
            command.Parameters.AddWithValue(Resources.Messages.SE(), code.ToUpperInvariant());
            using var reader = command.ExecuteReader();
            List<string> matches = [];
            while (reader.Read()) matches.Add(reader.GetString(0));
            // The name is returned only for a single match. Zero matches or several matches both
            // give null.
            return matches.Count == 1 ? matches[0] : null;
        }
        catch { return null; }
    }
}
