/*
 * Cleans up and compares text, counts and indexes records, and tests the geometry and balances
 * behind PDF and spreadsheet imports. Descriptions pass through TokenizeWords and NormalizeText
 * before IndexRecord files them into a RecordIndex, which is looked up by token and by
 * four-character prefix. Running balances are checked pair by pair against debit and credit with a
 * tolerance of 0.011, and the left and right tallies show which sign convention a statement uses.
 * Amounts become whole cents through Math.Round, and dates move between a compact and a display
 * format taken from Messages. The nested classes carry page words, columns, import rows and
 * ledgers between these helpers.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using WebHost;
using Messages = Resources.Messages;

namespace Reconciliation;

public static partial class Reconciler
{
    /// <summary>
    /// Widens the span of row positions by one unit on each side; rows {100, 140} give (99, 141).
    /// LINQ Min and Max throw on an empty list, so callers must pass at least one value.
    /// </summary>
    internal static (double startRow, double endRow) BuildFields(List<double> rows)
    {
        return (rows.Min() - 1, rows.Max() + 1);
    }

    internal static bool IsWithinRange((double startRow, double endRow) bounds, Word2 candidate)
    {
        // Only the word's right edge is tested, with a further 3 units of slack, so bounds (99,
        // 141) accept a Right anywhere from 96 to 144.
        return candidate.Box.Right >= bounds.startRow - 3 && candidate.Box.Right <= bounds.endRow + 3;
    }

    internal static double ParseSignedAmount(string text)
    {
        double amount = ParseAmountWithSign(text, out int sign);
        // A negative sign forces the result below zero whatever sign the parsed magnitude carried;
        // a zero or positive sign returns the parsed value unchanged.
        if (sign >= 0)
        {
            return amount;
        }
        return -Math.Abs(amount);
    }

    private static bool IsVerticallyAdjacent(Word2 first, Word2 second, ref Weight weight)
    {
        // True when the second word starts no more than weight.Value after the first word ends and
        // their tops differ by at most 1.5.
        return second.Box.Left - first.Box.Right <= weight.Value && Math.Abs(first.Box.Top - second.Box.Top) <= 1.5;
    }

    internal static int CountFields(string line, char separator)
    {
        int count = 1;
        bool inQuotes = false;
        // A quote flips the in-quotes state, so separators inside quotes are not counted and a
        // doubled quote cancels itself; with a comma, a,"b,c",d gives 3 and an empty line gives 1.
        foreach (char ch in line)
        {
            if (ch == '"')
            {
                inQuotes = !inQuotes;
            }
            else if (ch == separator && !inQuotes)
            {
                count++;
            }
        }
        return count;
    }

    internal static string NormalizeText(string text)
    {
        // Null input falls back to Messages.DefaultText; the text is upper-cased invariantly and
        // every match of the normalise pattern is replaced.
        return Regex.Replace((text ?? Messages.DefaultText()).ToUpperInvariant(), Messages.NormalizeTextPattern(),
            Messages.DefaultText());
    }

    internal static List<string> TokenizeWords(string text)
    {
        // Splits first and then normalises each piece, keeping only the pieces that the
        // HasTextContent predicate accepts.
        return Regex.Split(text ?? Messages.DefaultText(), Messages.WordSplitPattern())
            .Select(NormalizeText)
            .Where(LambdaCache.Instance.IsNotEmpty)
            .ToList();
    }

    /// <summary>
    /// Greedy in-order walk that returns true when every item of sequence appears in tokens in the
    /// same order, gaps allowed: [A, C] in [A, B, C] is true, [C, A] is false, and an empty
    /// sequence is always true.
    /// </summary>
    internal static bool BuildIndex(List<string> sequence, List<string> tokens)
    {
        int position = 0;
        foreach (string token in tokens)
        {
            if (position < sequence.Count && sequence[position] == token)
            {
                position++;
            }
        }
        return position == sequence.Count;
    }

    /// <summary>
    /// Same greedy walk as BuildIndex, but it returns the tokens not consumed: sequence [A, C] over
    /// tokens [A, B, C, D] leaves [B, D].
    /// </summary>
    internal static List<string> CorrectAmountSigns(List<string> sequence, List<string> tokens)
    {
        List<string> rest = new List<string>();
        int position = 0;
        foreach (string token in tokens)
        {
            if (position < sequence.Count && sequence[position] == token)
            {
                position++;
            }
            else
            {
                rest.Add(token);
            }
        }
        return rest;
    }

    internal static int NonNegative(int value)
    {
        if (value >= 0)
        {
            return value;
        }
        return 0;
    }

    internal static string BuildFields(List<int> indexes)
    {
        // Shows at most ten indexes; a list of 12 prints the first ten and then MoreSuffix.
        return string.Join(Messages.ListSeparator(), indexes.Take(10)) +
               (indexes.Count > 10 ? Messages.MoreSuffix() : Messages.DefaultText());
    }

    /// <summary>
    /// For each neighbouring pair, counts whether current.Balance equals previous.Balance plus
    /// previous.Debit minus previous.Credit (left) or previous.Balance minus Debit plus Credit
    /// (right), within 0.011. When forward is false the roles swap so that Members[i] is the
    /// earlier entry, for lists in reverse order. Left is then the count of rows where credit
    /// raises the balance, which BuildIndex takes as the usual direction. Example: previous Balance
    /// 100, Debit 20, Credit 0 and current Balance 120 counts left only.
    /// </summary>
    private static (int, int) CountAlignedBoxes(bool forward, ref BlockSet blocks)
    {
        int leftCount = 0;
        int rightCount = 0;
        for (int i = 1; i < blocks.Members.Count; i++)
        {
            LedgerEntry previous = forward ? blocks.Members[i - 1] : blocks.Members[i];
            LedgerEntry current = forward ? blocks.Members[i] : blocks.Members[i - 1];
            if (Math.Abs(current.GetBalance() - previous.GetDebit() + previous.GetCredit() - previous.GetBalance()) < 0.011)
            {
                leftCount++;
            }
            if (Math.Abs(current.GetBalance() + previous.GetDebit() - previous.GetCredit() - previous.GetBalance()) < 0.011)
            {
                rightCount++;
            }
        }
        return (leftCount, rightCount);
    }

    internal static string FormatDateText(LedgerEntry entry)
    {
        // A stored display date wins; otherwise a compact date is reformatted, and text that does
        // not parse is returned as it stands.
        if (!string.IsNullOrWhiteSpace(entry.GetDisplayDate()))
        {
            return entry.GetDisplayDate();
        }
        if (DateTime.TryParseExact(entry.GetDate() ?? Messages.DefaultText(), Messages.CompactDateFormat(),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
        {
            return date.ToString(Messages.DisplayDateFormat());
        }
        return entry.GetDate() ?? Messages.DefaultText();
    }

    internal static bool IsSameLeftEdge(LedgerEntry current, LedgerEntry previous)
    {
        // Holds when current.Balance is previous.Balance plus previous.Credit minus
        // previous.Debit, to within 0.011.
        return Math.Abs(current.GetBalance() - previous.GetCredit() + previous.GetDebit() - previous.GetBalance()) < 0.011;
    }

    internal static bool IsSameRightEdge(LedgerEntry current, LedgerEntry previous)
    {
        // Holds when current.Balance is previous.Balance minus previous.Credit plus
        // previous.Debit, to within 0.011.
        return Math.Abs(current.GetBalance() + previous.GetCredit() - previous.GetDebit() - previous.GetBalance()) < 0.011;
    }

    /// <summary>
    /// Performs the same pairwise tally as CountAlignedBoxes, over selection.Items and through the
    /// two edge helpers.
    /// </summary>
    private static (int, int) CountAlignedColumns(bool forward, ref Selection selection)
    {
        int leftCount = 0;
        int rightCount = 0;
        for (int i = 1; i < selection.Items.Count; i++)
        {
            LedgerEntry previous = forward ? selection.Items[i - 1] : selection.Items[i];
            LedgerEntry current = forward ? selection.Items[i] : selection.Items[i - 1];
            if (IsSameLeftEdge(current, previous))
            {
                leftCount++;
            }
            if (IsSameRightEdge(current, previous))
            {
                rightCount++;
            }
        }
        return (leftCount, rightCount);
    }

    internal static string FormatDateOrText(LedgerEntry entry)
    {
        // Gives the same precedence as FormatDateText: display date first, then the reformatted
        // compact date, then the raw text.
        if (!string.IsNullOrWhiteSpace(entry.GetDisplayDate()))
        {
            return entry.GetDisplayDate();
        }
        if (DateTime.TryParseExact(entry.GetDate() ?? Messages.DefaultText(), Messages.CompactDateFormat(),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
        {
            return date.ToString(Messages.DisplayDateFormat());
        }
        return entry.GetDate() ?? Messages.DefaultText();
    }

    private static int CountDateValues(int column, ref TableCursor cursor)
    {
        int matches = 0;
        // Starts on the row below the cursor and stops after 400 non-blank cells; blank cells do
        // not count toward the limit.
        for (int seen = 0, row = cursor.RowIndex + 1; row < cursor.Table.Rows.Count && seen < 400; row++)
        {
            object cell = cursor.Table.Rows[row][column];
            string text = ToInvariantString(cell).Trim();
            if (text.Length != 0)
            {
                seen++;
                // A cell counts as a date when it is already a DateTime, or when its text matches
                // SplitPattern and its normalised form matches the date pattern.
                if (cell is DateTime ||
                    (SplitPattern.IsMatch(text) && Regex.IsMatch(NormalizeDate(text), Messages.DateValuePattern())))
                {
                    matches++;
                }
            }
        }
        return matches;
    }

    private static bool HasNonEmptyCell(int column, ref RowHandle handle)
    {
        // A column of -1, the unassigned value in ColumnMap, yields false before the row is
        // indexed.
        return column >= 0 && ToInvariantString(handle.Row[column]).Trim().Length > 0;
    }

    internal static bool HasCompactDate(LedgerEntry entry)
    {
        // Requires exactly eight characters and a successful parse in the compact format; null
        // yields false.
        return entry.GetDate()?.Length == 8 && DateTime.TryParseExact(entry.GetDate(), Messages.CompactDateFormat(),
            CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    internal static bool IsOffsetFromLeft(double balance, LedgerEntry entry)
    {
        // Holds when balance plus Debit minus Credit lands on the entry's Balance within 0.011;
        // balance 50, Debit 10, Credit 0 matches an entry Balance of 60.
        return Math.Abs(balance + entry.GetDebit() - entry.GetCredit() - entry.GetBalance()) < 0.011;
    }

    internal static bool IsOffsetFromRight(double balance, LedgerEntry entry)
    {
        return Math.Abs(balance + entry.GetCredit() - entry.GetDebit() - entry.GetBalance()) < 0.011;
    }

    private static bool MatchesWithTolerance(double balance, LedgerEntry entry, ref SeenSet seen)
    {
        // The left-offset rule is always tried; the right-offset rule applies only to entries
        // already in seen.Items.
        return IsOffsetFromLeft(balance, entry) || (seen.Items.Contains(entry) && IsOffsetFromRight(balance, entry));
    }

    internal static long GetAmountInCents(LedgerEntry entry)
    {
        // Takes Debit when it is positive and Credit otherwise, keeping the sign; Debit 0 and
        // Credit 19.99 give 1999. Math.Round rounds midpoints to even by default.
        return (long)Math.Round((entry.GetDebit() > 0 ? entry.GetDebit() : entry.GetCredit()) * 100);
    }

    internal static DateTime ParseDate(LedgerEntry entry)
    {
        // ParseExact throws on null or on text that does not fit the compact format.
        return DateTime.ParseExact(entry.GetDate(), Messages.CompactDateFormat(), CultureInfo.InvariantCulture);
    }

    internal static HashSet<string> ExtractTokenSet(string text)
    {
        // Duplicate matches collapse into one ordinal entry.
        return new HashSet<string>(
            Regex.Matches(text ?? Messages.DefaultText(), Messages.TokenPattern()).Cast<Match>().Select(LambdaCache.Instance.GetMatchValue),
            StringComparer.Ordinal);
    }

    internal static long ToCents(double value)
    {
        return (long)Math.Round(value * 100);
    }

    private static void AddToIndex(Dictionary<string, List<IndexedRecord>> index, string key, IndexedRecord record)
    {
        if (!index.TryGetValue(key, out List<IndexedRecord> records))
        {
            index[key] = records = new List<IndexedRecord>();
        }
        // IndexedRecord does not override Equals, so this is a reference check, and it stops a
        // record landing twice under one key, for example when Normalized and Compact share their
        // first four characters.
        if (!records.Contains(record))
        {
            records.Add(record);
        }
    }

    private static void IndexRecord(string original, string text, bool hasDate, bool hasAmount, bool isDebit,
        ref ResultHolder holder)
    {
        if (string.IsNullOrWhiteSpace(original) || string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        List<string> words = GetWordList(text);
        // Text with fewer than two countable tokens is not indexed at all.
        if (words.Count(LambdaCache.Instance.IsLongEnough2) < 2)
        {
            return;
        }
        IndexedRecord record = new IndexedRecord { Original = original, Trimmed = text.Trim() };
        record.Tokens = words.Select(word => Normalize(word)).ToArray();
        record.Normalized = string.Concat(words);
        record.HasDate = hasDate;
        record.HasAmount = hasAmount;
        record.IsDebit = isDebit;
        record.Compact = string.Concat(record.Tokens);
        // The record is built first and dropped here when its joined words are shorter than 8
        // characters; dropped records are not counted.
        if (record.Normalized.Length < 8)
        {
            return;
        }
        foreach (string token in record.Tokens)
        {
            // Only normalised tokens of four or more characters become token keys.
            if (token.Length >= 4)
            {
                AddToIndex(holder.Result.ByToken, token, record);
            }
        }
        foreach (string key in new[] { record.Normalized, record.Compact })
        {
            // Keys of ten or more characters are filed under their first four characters, so one
            // record can sit under two prefixes.
            if (key.Length >= 10)
            {
                AddToIndex(holder.Result.ByPrefix, key.Substring(0, 4), record);
            }
        }
        // Counts every record that passes the length checks, including one too short to enter
        // either dictionary.
        holder.Result.RecordCount++;
    }

    internal static bool ContainsWholeWord(string text, string word)
    {
        // The word is escaped, so regex metacharacters in it are matched literally.
        return Regex.IsMatch(text, Messages.WholeWordPrefix() + Regex.Escape(word) + Messages.WholeWordSuffix());
    }

    private static bool WindowMatchesSet(int index, ref ColumnSet set)
    {
        // The bounds check keeps GetRange from throwing. The window is sorted ordinally by key and
        // compared in order, so set.Aliases must already be in that sorted order.
        if (index >= 0 && index + set.Count <= set.Names.Count)
        {
            return set.Names.GetRange(index, set.Count)
                .OrderBy(LambdaCache.Instance.Same, StringComparer.Ordinal)
                .SequenceEqual(set.Aliases);
        }
        return false;
    }

    private static string BuildMessage(string source, string value, ref NameHolder name)
    {
        return $"{Messages.MessagePrefix()}{source}{Messages.MessageColumnLead()}{ColumnFormatter.Format(name.Text)}{Messages.MessageValueLead()}{value}{Messages.MessageSuffix()}";
    }

    internal static string FormatSignedAmount(double amount)
    {
        // Zero and positive amounts both get the positive sign prefix, and the magnitude is
        // formatted in the culture named by Messages.
        return (amount < 0 ? Messages.NegativeSign() : Messages.PositiveSign()) +
               Math.Abs(amount).ToString(Messages.AmountFormat(), CultureInfo.GetCultureInfo(Messages.AmountCultureName()));
    }

    internal static long ToAbsoluteCents(double value)
    {
        return (long)Math.Round(Math.Abs(value) * 100);
    }

    internal static string FormatAmountLocale(double balance)
    {
        return (balance < 0 ? Messages.NegativeSign() : Messages.PositiveSign()) +
               Math.Abs(balance).ToString(Messages.AmountFormat(), CultureInfo.GetCultureInfo(Messages.AmountCultureName()));
    }

    internal static string FormatAmountDisplay(double amount)
    {
        return (amount < 0 ? Messages.NegativeSign() : Messages.PositiveSign()) +
               Math.Abs(amount).ToString(Messages.AmountFormat(), CultureInfo.GetCultureInfo(Messages.AmountCultureName()));
    }

    internal static string GetSingleOrNull(List<string> party)
    {
        // Returns null for an empty list and for a list with more than one item.
        return party.Count == 1 ? party[0] : null;
    }

    internal static string GetSingleValue(List<string> party)
    {
        return party.Count == 1 ? party[0] : null;
    }

    internal static string GetOnlyItem(List<string> party)
    {
        return party.Count == 1 ? party[0] : null;
    }

    internal static bool IsSummaryLabel2(string upper)
    {
        // Upper-cases its argument again, so mixed-case input still reaches the pattern in upper
        // case.
        return Regex.IsMatch(upper.ToUpperInvariant(), Messages.SummaryLabelPattern());
    }

    internal static long ToCentsMagnitude(double value)
    {
        return (long)Math.Round(Math.Abs(value) * 100);
    }

    internal static (string date, long amountCents) GetDescriptionAndCents(LedgerEntry entry)
    {
        // The first item is the entry's date, not its description; the amount is always a
        // magnitude, so Debit 0 and Credit -5.25 give 525.
        return (entry.GetDate() ?? Messages.DefaultText(),
            ToCentsMagnitude(entry.GetDebit() > 0 ? entry.GetDebit() : entry.GetCredit()));
    }

    internal static long RoundToCents(double value)
    {
        return (long)Math.Round(Math.Abs(value) * 100);
    }

    internal static DateTime ParseExactDate(string date)
    {
        return DateTime.ParseExact(date, Messages.CompactDateFormat(), CultureInfo.InvariantCulture);
    }

    internal static long ToRoundedCents(double value)
    {
        return (long)Math.Round(Math.Abs(value) * 100);
    }

    internal static long ToMagnitudeCents(double value)
    {
        return (long)Math.Round(Math.Abs(value) * 100);
    }

    internal static (string date, long amountCents, bool isDebit) GetDescriptionAmountSign(LedgerEntry entry)
    {
        // isDebit is true only when Debit is positive; an entry with both at zero reports Credit's
        // cents and false.
        return (entry.GetDate() ?? Messages.DefaultText(),
            ToMagnitudeCents(entry.GetDebit() > 0 ? entry.GetDebit() : entry.GetCredit()),
            entry.GetDebit() > 0);
    }

    internal sealed class CsvOptions
    {
        public Encoding Encoding;

        public string Separator;

        public bool HasHeader;

        public bool Quoted;
    }

    /// <summary>
    /// The message is chosen by the retryable flag, which callers read back through IsRetryable.
    /// </summary>
    public sealed class ImportException : Exception
    {
        private readonly bool retryable;

        public bool IsRetryable() => this.retryable;

        public ImportException(bool retryable) : base(
            retryable ? Messages.RetryableImportMessage() : Messages.ImportFailedMessage())
        {
            this.retryable = retryable;
        }
    }

    private sealed class Span
    {
        public bool IsInverted;

        public double Start;

        public double End;

        public double Center;
    }

    private sealed class Group
    {
        public double Total;

        public List<Word2> Items = new();
    }

    /// <summary>
    /// Holds the centre as its own value supplied by the caller; it is not computed from the edges.
    /// </summary>
    internal readonly struct BoundingBox
    {
        public readonly double Left;
        public readonly double Top;
        public readonly double Right;
        public readonly double Bottom;
        public readonly double CenterX;
        public readonly double CenterY;

        public BoundingBox(double left, double top, double right, double bottom, double centerX, double centerY)
        {
            this.Left = left;
            this.Top = top;
            this.Right = right;
            this.Bottom = bottom;
            this.CenterX = centerX;
            this.CenterY = centerY;
        }
    }

    internal sealed class Word2
    {
        public string Text;

        public BoundingBox Box;

        public int Index;

        public int LineNumber;
    }

    internal sealed class Fragment
    {
        public string Text;

        public BoundingBox Box;

        public double Angle;
    }

    internal sealed class Page
    {
        public BoundingBox Box;

        public bool IsRotated;

        public List<Word2> Words = new List<Word2>();

        public List<BoundingBox> Boxes = new List<BoundingBox>();

        public List<Fragment> Fragments = new List<Fragment>();
    }

    private sealed class Interval
    {
        public string Label;

        public double Start;

        public double End;

        public double Midpoint() => (this.Start + this.End) / 2;
    }

    private sealed class ColumnMap
    {
        /// <summary>
        /// Date and amount must be set and distinct, and at least one of the description, debit or
        /// reference columns must be set; the remaining columns are optional. Every index starts at
        /// -1, meaning not found.
        /// </summary>
        public bool IsComplete()
        {
            return DateColumn >= 0 && AmountColumn >= 0 && AmountColumn != DateColumn &&
                   (DescriptionColumn >= 0 || DebitColumn >= 0 || ReferenceColumn >= 0);
        }

        public int DateColumn = -1;

        public int AmountColumn = -1;

        public int DescriptionColumn = -1;

        public int DebitColumn = -1;

        public int CreditColumn = -1;

        public int BalanceColumn = -1;

        public int ReferenceColumn = -1;

        public int CategoryColumn = -1;

        public int TypeColumn = -1;
    }

    private sealed class IndexedRecord
    {
        public string Original;

        public string Trimmed;

        public string[] Tokens;

        public string Normalized;

        public string Compact;

        public bool HasDate;

        public bool HasAmount;

        public bool IsDebit;
    }

    private sealed class RecordIndex
    {
        public int RecordCount;

        /// <summary>
        /// Both dictionaries compare keys ordinally, and IndexRecord fills them: ByToken by whole
        /// token and ByPrefix by the first four characters of the joined text.
        /// </summary>
        public readonly Dictionary<string, List<IndexedRecord>> ByToken =
            new Dictionary<string, List<IndexedRecord>>(StringComparer.Ordinal);

        public readonly Dictionary<string, List<IndexedRecord>> ByPrefix =
            new Dictionary<string, List<IndexedRecord>>(StringComparer.Ordinal);
    }

    public sealed class ImportRow
    {
        /// <summary>
        /// Each value is paired with a Raw field that keeps the source text beside its processed
        /// form.
        /// </summary>
        public string Date;

        public string RawDate;

        public string Amount;

        public string RawAmount;

        public string Description;

        public string RawDescription;

        public string Reference;

        public string RawReference;

        public string Balance;

        public string RawBalance;

        public bool IsHeader;

        public List<string> Headers = new List<string>();

        public List<string> Values = new List<string>();
    }

    private sealed class ParseState
    {
        public bool HasDate;

        public bool HasAmount;

        public bool IsFinal;

        public string Note = Messages.DefaultText();
    }

    public sealed class LedgerLine
    {
        public double Debit;

        public double Credit;

        public string Description = Messages.DefaultText();

        public string Reference = Messages.DefaultText();

        public string Category = Messages.DefaultText();
    }

    public sealed class Ledger
    {
        public DateTime StartDate;

        public DateTime EndDate;

        public double OpeningBalance;

        public double ClosingBalance;

        public double Total;

        public string Title = Messages.DefaultText();

        public List<LedgerLine> Lines = new List<LedgerLine>();

        public List<LedgerEntry> Transactions = new List<LedgerEntry>();

        public List<LedgerEntry> Unmatched = new List<LedgerEntry>();
    }
}
