using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Accounting;
using App.Strings;
using Ledger;
using TaldeTor.Models;

namespace Allocation;

/// <summary>
/// The parts of StatementParser that the other files call and that none of them holds: the
/// layout state's fields, the word iterators, the amount split, the best-match pick and the
/// posting helpers of ImportBatch.
/// </summary>
public static partial class StatementParser
{
    /// <summary>A ledger known for a company: its account code (Key), name and alias.</summary>
    public sealed class LedgerRecord
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
    }

    private sealed partial class BuildState
    {
        /// <summary>The header row's text spans, its key, and the span that heads the amount column.</summary>
        public List<Span> Lines;
        public string Heading;
        public Span Line;
        /// <summary>The body rows of each page from the header on, and the transactions built from them.</summary>
        public List<List<Group>> Groups;
        public List<List<List<Group>>> GroupSets;
        /// <summary>The x ranges of the text columns, the date column and the amount column.</summary>
        public List<(double, double)> Columns;
        public int ColumnStart;
        public int AltColumn;
        /// <summary>The x ranges between the ruled vertical lines of the page, when the page has them.</summary>
        public List<(double, double)> ColumnRanges;
        public Func<Cell, bool> ItemFilter;

        /// <summary>True when the cell lies under the amount column's header.</summary>
        internal bool IsInsideLine(Cell cell)
        {
            return Line != null && cell.transform.m21 >= Line.startValue - 2d && cell.transform.m11 <= Line.endValue + 2d;
        }

        /// <summary>True when the row holds an amount under the amount column's header.</summary>
        internal bool ColumnHasBlockInside(Group group)
        {
            return group.items.Any(cell => StatementParser.IsSignedNumber(cell.text) && IsInsideLine(cell));
        }
    }

    private sealed partial class WordSplitter
    {
        /// <summary>Yields each word of the text (letters and digits only, two or more) and after it the letter runs inside it.</summary>
        bool IEnumerator.MoveNext()
        {
            switch (State)
            {
                case 0:
                    State = -1;
                    if (string.IsNullOrWhiteSpace(SourceText))
                    {
                        return false;
                    }
                    Words = SourceText.ToUpperInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    Index = 0;
                    break;
                case 1:
                    Inner = ((IEnumerable)EnumerateTokens(Word)).GetEnumerator();
                    State = -3;
                    break;
                case 4:
                    State = -3;
                    break;
                default:
                    return false;
            }
            while (true)
            {
                if (State == -3)
                {
                    while (Inner.MoveNext())
                    {
                        string piece = (string)Inner.Current;
                        if (piece != Word)
                        {
                            Current = piece;
                            State = 4;
                            return true;
                        }
                    }
                    DisposeInner();
                    Index++;
                }
                if (Words == null || Index >= Words.Length)
                {
                    Words = null;
                    return false;
                }
                Word = new string(Words[Index].Where(char.IsLetterOrDigit).ToArray());
                if (Word.Length >= 2)
                {
                    Current = Word;
                    State = 1;
                    return true;
                }
                Index++;
            }
        }
    }

    /// <summary>The upper-cased letter runs of the text, two letters or more, that are not abbreviations.</summary>
    private static IEnumerable<string> EnumerateTokens(string text) => new WordTokenizer(-2) { Text = text };

    /// <summary>The words of the text and the letter runs inside each of them.</summary>
    private static IEnumerable<string> EnumerateTokenPieces(string text) => new WordSplitter(-2) { Text = text };

    /// <summary>
    /// Splits <paramref name="total"/> over a rule's lines: approved lines keep their own rounded
    /// amount, the rest is shared by the other lines in proportion to their amounts, and the last
    /// of them takes the rounding residue. Null when no valid split exists.
    /// </summary>
    private static List<UsageLine> AllocateAmounts(List<UsageLine> lines, double total, int decimals)
    {
        if (lines == null || lines.Count < 2 || total <= 0d)
        {
            return null;
        }
        double limit = AmountRounding.HalfUnitFor(decimals);
        total = AmountRounding.RoundAmount(total, decimals);
        List<UsageLine> shared = lines.Where(line => !line.IsApproved).ToList();
        double remainder = AmountRounding.RoundAmount(total - lines.Where(line => line.IsApproved).Sum(line => AmountRounding.RoundAmount(line.Amount, decimals)), decimals);
        double weights = shared.Sum(line => line.Amount);
        if (remainder < -limit || (shared.Count == 0 ? Math.Abs(remainder) > limit : remainder <= limit || weights <= 0d))
        {
            return null;
        }
        var result = new List<UsageLine>();
        double given = 0d;
        UsageLine lastShared = shared.LastOrDefault();
        foreach (UsageLine line in lines)
        {
            var copy = new UsageLine { Name = line.Name, IsApproved = line.IsApproved };
            if (line.IsApproved)
            {
                copy.Amount = AmountRounding.RoundAmount(line.Amount, decimals);
            }
            else if (!ReferenceEquals(line, lastShared))
            {
                copy.Amount = AmountRounding.RoundAmount(remainder * line.Amount / weights, decimals);
                given += copy.Amount;
            }
            result.Add(copy);
        }
        if (lastShared != null)
        {
            result[lines.IndexOf(lastShared)].Amount = AmountRounding.RoundAmount(remainder - given, decimals);
        }
        return result;
    }

    /// <summary>The candidate whose words the text holds best, with that word count; (null, 0) when none matches.</summary>
    private static (string, int) FindBestMatch(string text, List<string> candidates)
    {
        List<string> tokens = FilterTokens(text);
        var tokenSet = new HashSet<string>(tokens, StringComparer.Ordinal);
        string best = null;
        int bestScore = 0;
        foreach (string candidate in candidates ?? new List<string>())
        {
            int score = CountMatchingTokens(candidate, tokens, tokenSet);
            if (score > bestScore)
            {
                best = candidate;
                bestScore = score;
            }
        }
        return (best, bestScore);
    }

    /// <summary>A note when a split record's lines do not add up to its amount; null when they do.</summary>
    private static string CheckTotalsMismatch(UsageReport record, int decimals)
    {
        if (!record.HasMultipleLines)
        {
            return null;
        }
        double amount = AmountRounding.RoundAmount(record.Tax > 0d ? record.Tax : record.Total, decimals);
        double lines = AmountRounding.RoundAmount(record.Lines.Sum(line => line.Amount), decimals);
        if (Math.Abs(amount - lines) <= AmountRounding.HalfUnitFor(decimals))
        {
            return null;
        }
        return "Split lines total " + lines.ToString(CultureInfo.InvariantCulture) + ", the amount is " + amount.ToString(CultureInfo.InvariantCulture) + ".";
    }

    /// <summary>The voucher type a record is posted as (its Region) and the ledger it is tagged to.</summary>
    private static (string, string) ResolveLabels(UsageReport record, string company)
    {
        return (record.Region ?? string.Empty, record.Description ?? string.Empty);
    }

    /// <summary>The key that a record's voucher carries in the accounting host.</summary>
    private static string VoucherKey(UsageReport record) => LedgerQueries.BuildBillKey(record.Title, record.Total, record.Tax, record.Owner);

    /// <summary>
    /// The voucher that posts one record, built by Ledger.ReportBuilder.BuildReport as the receipts of
    /// ReportBuilder.GenerateReport are: a receipt (money in, Tax) has the tagged ledger as its party and
    /// the bank ledger (Reference) for the amount; a payment has the bank ledger as its party and the
    /// tagged ledger, or the split lines (at most four), for the amount. Empty when the record lacks a
    /// date, a ledger, a bank ledger or an amount, or has more split lines than that.
    /// </summary>
    private static string RenderDocument(UsageReport record, List<AccountRecord> closing, Dictionary<string, double> totals, string number, string typeName)
    {
        bool receipt = record.Tax > 0d;
        double amount = receipt ? record.Tax : record.Total;
        List<UsageLine> lines = record.HasMultipleLines ? record.Lines : new List<UsageLine> { new UsageLine { Name = record.Description, Amount = amount } };
        if (string.IsNullOrWhiteSpace(record.Title) || string.IsNullOrWhiteSpace(record.Description) || string.IsNullOrWhiteSpace(record.Reference)
            || amount <= 0d || lines.Count > (receipt ? 1 : 4))
        {
            return string.Empty;
        }
        string type = string.IsNullOrWhiteSpace(typeName) ? record.Region ?? string.Empty : typeName;
        if (receipt)
        {
            return global::Ledger.ReportBuilder.BuildReport(record.Title, record.Description, type, number, amount, "", "", "", record.Reference, 0, 0, 0);
        }
        UsageLine Share(int index) => index < lines.Count ? lines[index] : new UsageLine { Name = string.Empty };
        return global::Ledger.ReportBuilder.BuildReport(record.Title, record.Reference, type, number, amount,
            Share(1).Name, Share(2).Name, Share(3).Name, lines[0].Name, Share(1).Amount, Share(2).Amount, Share(3).Amount);
    }

    /// <summary>The state ImportBatch shares with its predicates: the company, the group names, the voucher labels and each sent record's batch.</summary>
    private sealed class ResultBuilder
    {
        public string Code;
        public HashSet<string> ExcludedKeys;
        public Func<UsageLine, bool> Filter;
        public Func<UsageReport, bool> Predicate;
        public Dictionary<UsageReport, (string, string)> Labels;
        public Dictionary<string, ScheduleStore.IdentifierFormatter> LookupCache;
        public Dictionary<UsageReport, int> RowIndexes;

        /// <summary>True for a split line whose name is a group of the company, which a voucher cannot post to.</summary>
        internal bool KeyNotExcluded(UsageLine line) => ExcludedKeys.Contains(line.Name ?? string.Empty);

        /// <summary>True for a record read for another company code than this batch's.</summary>
        internal bool CodeNotMatches(UsageReport record) => !string.Equals(record.Code, Code, StringComparison.OrdinalIgnoreCase);

        /// <summary>The numbering of a voucher type, read once per batch; null for a blank type.</summary>
        internal ScheduleStore.IdentifierFormatter ResolveCachedEntry(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }
            if (!LookupCache.TryGetValue(typeName, out var formatter))
            {
                formatter = ScheduleStore.CreateFormatter(Code, typeName, null);
                LookupCache[typeName] = formatter;
            }
            return formatter;
        }

        internal AccountClassifier.RowResult BuildRowResult(UsageReport record) =>
            new AccountClassifier.RowResult { Batch = RowIndexes[record], Key = VoucherKey(record) };

        internal bool RowIndexMissing(UsageReport record) => !RowIndexes.ContainsKey(record);
    }

    /// <summary>The log of one posting run: a line per batch, written to a text file and kept in the local database.</summary>
    private sealed class CoverageWriter
    {
        private readonly string tag;
        private readonly List<string> lines = new List<string>();
        private string reportPath;

        public CoverageWriter(string tag)
        {
            this.tag = tag;
        }

        public void AddEntry(int batch, int first, int last, int created, int altered, int skipped, int ignored, string note, string response, string request)
        {
            lines.Add(string.Format(CultureInfo.InvariantCulture, "batch {0}: rows {1}-{2}: created {3}, altered {4}, skipped {5}, ignored {6}{7}", batch + 1, first, last, created, altered, skipped, ignored, string.IsNullOrEmpty(note) ? string.Empty : ", " + note));
        }

        public void AddFileEntry(int batch, int first, int last, string error, string note, string request)
        {
            lines.Add(string.Format(CultureInfo.InvariantCulture, "batch {0}: rows {1}-{2}: failed: {3}{4}", batch + 1, first, last, error, string.IsNullOrEmpty(note) ? string.Empty : ", " + note));
        }

        /// <summary>Writes the lines to a text file beside the local database.</summary>
        public void WriteReport()
        {
            try
            {
                string folder = Path.Combine(Path.GetDirectoryName(LocalDatabase.DatabasePath) ?? string.Empty, "logs");
                Directory.CreateDirectory(folder);
                reportPath = Path.Combine(folder, tag + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
                File.WriteAllLines(reportPath, lines);
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(tag, ex);
            }
        }

        /// <summary>Keeps the run's lines in the local database under the company and source.</summary>
        public void SaveToDatabase(string company, string source)
        {
            try
            {
                using var connection = LocalDatabase.OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = "CREATE TABLE IF NOT EXISTS posting_runs (company TEXT, source TEXT, logged_at TEXT, report_path TEXT, lines TEXT);"
                    + "INSERT INTO posting_runs (company, source, logged_at, report_path, lines) VALUES (@company, @source, @loggedAt, @path, @lines);";
                command.Parameters.AddWithValue("@company", company ?? string.Empty);
                command.Parameters.AddWithValue("@source", source ?? string.Empty);
                command.Parameters.AddWithValue("@loggedAt", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@path", reportPath ?? string.Empty);
                command.Parameters.AddWithValue("@lines", string.Join("\n", lines));
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(tag, ex);
            }
        }
    }
}
