/*
 * Builds a per-company health report as a list of lines and renders it as plain text. Build first
 * runs each entry of the Checks table against the server, counting matching entries in a fetched
 * report. It then reads several counts and strings from the local SQLite store. Render prints
 * failing lines before the rest. IsFailure, which combines a line's Kind and Value, is the single
 * rule that decides both FailureCount and the split in Render, and column alignment relies on
 * NameWidth, computed once from every line name the builder can emit.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using WebHost;

namespace Reconciliation;

public static class ReportBuilder4
{
    public sealed class ReportLine
    {
        public string Name { get; set; } = Resources.Messages.s();

        public long Value { get; set; }

        public Severity Kind { get; set; }

        public string Detail { get; set; } = Resources.Messages.s();

        public string Hint { get; set; } = Resources.Messages.s();

        /// <summary>
        /// Error lines always count as failures, Warning lines only when Value is above zero, and
        /// Ok or Info lines never; for example a Warning line with Value 0 appears in the passing
        /// section.
        /// </summary>
        public bool IsFailure => Kind == Severity.Error || (Kind == Severity.Warning && Value > 0);
    }

    public sealed class ReportDocument
    {
        public string Title { get; set; } = Resources.Messages.s();

        public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;

        public List<ReportLine> Lines { get; } = new List<ReportLine>();

        public string Summary { get; set; } = Resources.Messages.s();

        /// <summary>
        /// Recomputed on every read by walking Lines with the same IsFailure rule Render uses, so
        /// it always equals the number of lines Render lists as failures.
        /// </summary>
        public int FailureCount
        {
            get
            {
                int count = 0;

                foreach (ReportLine line in Lines)
                {
                    if (line.IsFailure)
                    {
                        count++;
                    }
                }

                return count;
            }
        }
    }

    public enum Severity
    {
        Ok = 0,
        Info = 1,
        Warning = 2,
        Error = 3
    }

    /// <summary>
    /// Each entry holds a line name, the report id to count, a threshold, and the Kind and Detail
    /// used once the count reaches that threshold; below it the line is Ok. NameWidth is
    /// initialized from this table, so this field must stay declared above NameWidth: static fields
    /// initialize in textual order, and ComputeNameWidth would otherwise read null.
    /// </summary>
    private static readonly (string Name, string Report, int Minimum, Severity PassKind, string PassDetail)[] Checks = new (string Name, string Report, int Minimum, Severity PassKind, string PassDetail)[]
    {
        (Resources.Messages.aGQ(), Resources.Messages.aGq(), 1, Severity.Warning, Resources.Messages.aGR()),
        (Resources.Messages.aGr(), Resources.Messages.aGS(), 2, Severity.Warning, Resources.Messages.aGs()),
        (Resources.Messages.aGT(), Resources.Messages.bw(), 1, Severity.Ok, Resources.Messages.aGt()),
        (Resources.Messages.aGU(), Resources.Messages.aGu(), 1, Severity.Warning, Resources.Messages.aGV()),
        (Resources.Messages.aGv(), Resources.Messages.aGW(), 2, Severity.Error, Resources.Messages.aGw()),
        (Resources.Messages.aGX(), Resources.Messages.aGx(), 1, Severity.Warning, Resources.Messages.aGY()),
        (Resources.Messages.aGy(), Resources.Messages.aGZ(), 1, Severity.Warning, Resources.Messages.aGz())
    };

    /// <summary>
    /// Set once during type initialization; a name longer than this width is not cut and just
    /// pushes the rest of its row to the right.
    /// </summary>
    private static readonly int NameWidth = ComputeNameWidth();

    public static ReportDocument Build(string company)
    {
        ReportDocument report = new ReportDocument();
        report.Title = company ?? Resources.Messages.s();
        // A null or blank company still yields a renderable report: the title falls back to the
        // default text and Summary explains why nothing was checked.
        if (string.IsNullOrWhiteSpace(company))
        {
            report.Summary = Resources.Messages.aft();
            return report;
        }

        // Report checks run before store checks. Each report check already catches its own errors,
        // so this handler mostly sees store failures; it logs the exception and puts its message
        // in Summary, while lines added so far stay in the report.
        try
        {
            AddReportChecks(company, report);
            AddStoreChecks(company, report);
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.afU(), ex);
            report.Summary = ex.Message;
        }

        return report;
    }

    private static void AddReportChecks(string company, ReportDocument report)
    {
        // Every entry is tried even after one fails, so the report always holds exactly one line
        // per Checks entry.
        foreach ((string name, string reportId, int minimum, Severity passKind, string passDetail) in Checks)
        {
            int count;
            try
            {
                count = CountReportEntries(company, reportId);
            }
            catch (Exception ex)
            {
                // A failed fetch, or a server error marker in the response, becomes an Error line
                // with Value 0, and the loop moves on to the next report.
                PageFetcher.LogError(Resources.Messages.afu() + reportId, ex);
                report.Lines.Add(new ReportLine
                {
                    Name = name,
                    Value = 0L,
                    Kind = Severity.Error,
                    Detail = Resources.Messages.afV() + ex.Message
                });
                continue;
            }

            // Reaching the threshold gives the entry's own Kind, which may be Warning or Error;
            // below it the line is Ok. With Minimum 2 and Error, a count of 3 gives a failing
            // Error line, 1 gives Ok with one detail text, and 0 gives Ok with another.
            bool passed = count >= minimum;
            report.Lines.Add(new ReportLine
            {
                Name = name,
                Value = count,
                Kind = passed ? passKind : Severity.Ok,
                Detail = passed ? passDetail : count == 0 ? Resources.Messages.afW() : Resources.Messages.afv()
            });
        }
    }

    private static int CountReportEntries(string company, string reportId)
    {
        string response = PageFetcher.GetPage($"{Resources.Messages.afw()}{ColumnFormatter.EscapeXml(company)}{Resources.Messages.afX()}{reportId}{Resources.Messages.afx()}");
        // A blank response is read as zero entries rather than as an error.
        if (string.IsNullOrWhiteSpace(response))
        {
            return 0;
        }

        // Any occurrence of this marker text, in any case, is treated as a server error; the
        // thrown message carries the text ExtractTag finds, and AddReportChecks turns it into an
        // Error line.
        if (response.IndexOf(Resources.Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            throw new InvalidOperationException(Resources.Messages.afY() + ExtractTag(response, Resources.Messages.afy()));
        }

        // The element name comes from the report id with every t() fragment removed and
        // upper-cased; openTag then adds the ug() prefix and the t() suffix.
        string tagName = reportId.Replace(Resources.Messages.t(), Resources.Messages.s()).ToUpperInvariant();
        int count = 0;
        int position = 0;
        string openTag = Resources.Messages.ug() + tagName + Resources.Messages.t();
        // Counts non-overlapping, case-insensitive matches in the raw text without parsing XML:
        // position jumps past each match, so three occurrences give 3.
        while ((position = response.IndexOf(openTag, position, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            count++;
            position += openTag.Length;
        }

        return count;
    }

    /// <summary>
    /// Returns the trimmed text between the '&gt;' of the first opening tag and the first closing
    /// tag. It returns the default text when the tag is absent or the closing tag does not come
    /// after that '&gt;'.
    /// </summary>
    private static string ExtractTag(string text, string tag)
    {
        int start = text.IndexOf(Resources.Messages.ug() + tag, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return Resources.Messages.s();
        }

        int openEnd = text.IndexOf('>', start);
        int close = text.IndexOf(Resources.Messages.uh() + tag, StringComparison.OrdinalIgnoreCase);
        if (openEnd >= 0 && close >= 0 && close > openEnd)
        {
            return text.Substring(openEnd + 1, close - openEnd - 1).Trim();
        }

        return Resources.Messages.s();
    }

    private static void AddStoreChecks(string company, ReportDocument report)
    {
        using SqliteConnection connection = SqliteStore.OpenConnection();

        // Every query is bound to the company; a query that yields no row or NULL gives 0 here
        // instead of failing.
        long firstCount = QueryLong(connection, Resources.Messages.afZ(), company);
        string firstHint = QueryString(connection, Resources.Messages.afz(), company);
        report.Lines.Add(new ReportLine
        {
            Name = Resources.Messages.aGA(),
            Value = firstCount,
            Kind = Severity.Ok,
            Detail = firstCount > 0 ? Resources.Messages.aGB() : Resources.Messages.aGa(),
            Hint = firstHint
        });

        long errorCount = QueryLong(connection, Resources.Messages.aGb(), company);
        // This line is added only when errors exist, so the store section holds five or six lines.
        if (errorCount > 0)
        {
            report.Lines.Add(new ReportLine
            {
                Name = Resources.Messages.aGC(),
                Value = errorCount,
                Kind = Severity.Error,
                Detail = Resources.Messages.aGc()
            });
        }

        long secondCount = QueryLong(connection, Resources.Messages.aGD(), company);
        string secondHint = QueryString(connection, Resources.Messages.aGd(), company);
        report.Lines.Add(new ReportLine
        {
            Name = Resources.Messages.aGE(),
            Value = secondCount,
            Kind = Severity.Ok,
            Detail = secondCount > 0 ? Resources.Messages.aGF() : Resources.Messages.aGe(),
            Hint = secondHint
        });

        // The value is treated as a comma-separated list. Value is the number of pieces, so three
        // names give 3, and any non-blank list makes the line an Error with the list itself as the
        // hint.
        string list = QueryString(connection, Resources.Messages.aGf(), company);
        report.Lines.Add(new ReportLine
        {
            Name = Resources.Messages.aGG(),
            Value = string.IsNullOrWhiteSpace(list) ? 0 : list.Split(',').Length,
            Kind = string.IsNullOrWhiteSpace(list) ? Severity.Ok : Severity.Error,
            Detail = string.IsNullOrWhiteSpace(list) ? Resources.Messages.aGH() : Resources.Messages.aGg(),
            Hint = list
        });

        // Kind is always Ok here; the count only picks the Detail, and a count above one chooses
        // the first text.
        long thirdCount = QueryLong(connection, Resources.Messages.aGh(), company);
        report.Lines.Add(new ReportLine
        {
            Name = Resources.Messages.aGI(),
            Value = thirdCount,
            Kind = Severity.Ok,
            Detail = thirdCount > 1 ? Resources.Messages.aGJ() : Resources.Messages.aGi()
        });

        // Any positive count makes this line an Error, so it is listed among the failures.
        long fourthCount = QueryLong(connection, Resources.Messages.aGj(), company);
        report.Lines.Add(new ReportLine
        {
            Name = Resources.Messages.aGK(),
            Value = fourthCount,
            Kind = fourthCount > 0 ? Severity.Error : Severity.Ok,
            Detail = fourthCount > 0 ? Resources.Messages.aGL() : Resources.Messages.aGk()
        });
    }

    /// <summary>
    /// Always binds the parameter named by cv(), so every store query must use that name. The
    /// scalar result is converted to a long; no row or NULL gives 0, and a non-numeric value makes
    /// Convert.ToInt64 throw, which Build catches.
    /// </summary>
    private static long QueryLong(SqliteConnection connection, string sql, string company)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue(Resources.Messages.cv(), company);
        object result = command.ExecuteScalar();
        return result == null || result is DBNull ? 0L : Convert.ToInt64(result);
    }

    /// <summary>
    /// Binds the company the same way as QueryLong; no row or NULL gives the default text instead
    /// of throwing.
    /// </summary>
    private static string QueryString(SqliteConnection connection, string sql, string company)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue(Resources.Messages.cv(), company);
        object result = command.ExecuteScalar();
        string text;
        if (result != null && !(result is DBNull))
        {
            text = Convert.ToString(result) ?? Resources.Messages.s();
        }
        else
        {
            text = Resources.Messages.s();
        }

        return text;
    }

    public static string Render(ReportDocument report)
    {
        StringBuilder builder = new StringBuilder();
        builder.AppendLine(report.Title);
        // The underline matches the title length but is never shorter than 8, so a 4-character
        // title gets 8 dashes and a 12-character one gets 12.
        builder.AppendLine(new string('-', Math.Max(8, report.Title.Length)));
        if (!string.IsNullOrWhiteSpace(report.Summary))
        {
            builder.AppendLine(Resources.Messages.aGl() + report.Summary)
                .AppendLine();
        }

        // Failures print first in their original order, and the later loop prints only the
        // remaining lines, so every line appears exactly once.
        List<ReportLine> failures = report.Lines.FindAll(line => line.IsFailure);
        if (failures.Count == 0)
        {
            builder.AppendLine(Resources.Messages.aGM());
        }
        else
        {
            builder.AppendLine(Resources.Messages.aGm());
            foreach (ReportLine failure in failures)
            {
                AppendReportLine(builder, failure);
            }
        }

        builder.AppendLine();
        builder.AppendLine(Resources.Messages.aGN());
        foreach (ReportLine line in report.Lines)
        {
            if (!line.IsFailure)
            {
                AppendReportLine(builder, line);
            }
        }

        return builder.ToString();
    }

    private static string SeverityLabel(Severity severity)
    {
        string label;
        switch (severity)
        {
            case Severity.Ok:
                label = Resources.Messages.aGn();
                break;
            case Severity.Info:
                label = Resources.Messages.aGO();
                break;
            case Severity.Warning:
                label = Resources.Messages.aGo();
                break;
            case Severity.Error:
                label = Resources.Messages.aGP();
                break;
            // Covers values outside the four named members, such as a Severity cast from another
            // integer.
            default:
                label = Resources.Messages.ef();
                break;
        }

        return label;
    }

    /// <summary>
    /// Must list every name AddStoreChecks can emit alongside the Checks names. The result is the
    /// longest name plus 2 characters of gap, so a longest name of 20 gives a width of 22.
    /// </summary>
    private static int ComputeNameWidth()
    {
        int width = 0;

        foreach ((string name, string _, int _, Severity _, string _) in Checks)
        {
            if (name.Length > width)
            {
                width = name.Length;
            }
        }

        string[] storeNames = new string[]
        {
            Resources.Messages.aGA(),
            Resources.Messages.aGC(),
            Resources.Messages.aGE(),
            Resources.Messages.aGG(),
            Resources.Messages.aGI(),
            Resources.Messages.aGK()
        };

        foreach (string storeName in storeNames)
        {
            if (storeName.Length > width)
            {
                width = storeName.Length;
            }
        }

        return width + 2;
    }

    private static void AppendReportLine(StringBuilder builder, ReportLine line)
    {
        // Values are formatted with the m() format and right-aligned to 8 characters; a longer
        // value is not cut but shifts the severity label right.
        builder.Append(Resources.Messages.k())
            .Append(line.Name.PadRight(NameWidth))
            .Append(line.Value
                .ToString(Resources.Messages.m())
                .PadLeft(8))
            .Append(Resources.Messages.k())
            .Append(SeverityLabel(line.Kind))
            .AppendLine();

        // Detail and Hint each get their own prefixed line and are skipped when blank, so a line
        // built without them renders as a single row.
        if (!string.IsNullOrWhiteSpace(line.Detail))
        {
            builder.Append(Resources.Messages.acS())
                .AppendLine(line.Detail);
        }

        if (!string.IsNullOrWhiteSpace(line.Hint))
        {
            builder.Append(Resources.Messages.aGp())
                .AppendLine(line.Hint);
        }
    }
}
