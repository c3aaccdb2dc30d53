/*
 * Turns bank statements and spreadsheets into plain text and short identifiers, then checks payer
 * names against ledger and contact lists. File kind is told from the leading bytes, and a text
 * file's encoding from its byte-order mark, its zero-byte pattern or its control-byte count.
 * PdfPig words are laid out into lines by their positions, and spreadsheet rows come through
 * ReadFile, cut down to dated rows below a detected header. Account endings and payer names are
 * pulled from file names or first-page text, and the two matchers return either a chosen name or a
 * note that explains a doubtful match. Most failures return Messages.s() instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using WebHost;
using Messages = Resources.Messages;

namespace Reconciliation
{
    public static partial class Reconciler
    {
        private static bool hasCachedRules;
        private static bool hasCachedLedgers;
        private const double FuzzyMatchFactor = 1.15;
        internal const string PdfToExcelNote = "a PDF converted to Excel, its entries packed into shared cells";
        private static string cachedPayerName;
        private static string cachedLedgerName;
        private const double MaxAmount = 100000d;
        private const double HalfRatio = 0.5;
        private const double MidRatio = 0.55;
        private const double HighRatio = 0.7;
        internal const double NearCertainRatio = 0.95;
        public const string TallyEarlierEntryNote = "From Tally: an earlier entry of this payer in Tally went to this ledger";
        public const string HashMarker = "#";
        public const string TildeMarker = "~";
        public const string NamedCutShortNote = "Named, cut short by the bank";
        private const string QuarterStartDate = "20170401";
        private const string QuarterEndDate = "20170701";
        public const string BankChargesGstNote = "Bank charges with GST";
        public const string NotFoundInTallyNote = "Not found in Tally - kept as pushed";
        public const string ManuallyPushedNote = "Marked as pushed by hand";

        /// <summary>Text of every page of a PDF, words laid out top to bottom, left to right.</summary>
        public static string ExtractPdfText(string path)
        {
            // One builder collects all pages; each page opens with a Messages.eJ()/Messages.ej()
            // header around its page number.
            StringBuilder text = new StringBuilder();
            using (PdfDocument document = PdfDocument.Open(path))
            {
                foreach (var page in document.GetPages())
                {
                    text.AppendLine(Messages.eJ() + page.Number + Messages.ej());

                    // Sorted by the two LambdaCache keys so that the line-grouping loop below
                    // meets words row by row; the loop depends on this order.
                    List<Word> words = page.GetWords()
                        .OrderBy(LambdaCache.Instance.GetRoundedNegatedWordBottom)
                        .ThenBy(LambdaCache.Instance.GetWordLeft)
                        .ToList();

                    // Both values are reset for every page; MaxValue forces a line break before
                    // the first word.
                    double lineBottom = double.MaxValue;
                    double lastRight = 0d;
                    foreach (Word word in words)
                    {
                        double bottom = Math.Round(word.BoundingBox.Bottom, 0);
                        double left = word.BoundingBox.Left;
                        // A word starts a new line when its rounded bottom is more than 3 units
                        // from the bottom of the word that opened the current line; lineBottom
                        // changes only at a line break, so a slowly sloping row is measured
                        // against its first word.
                        if (Math.Abs(bottom - lineBottom) > 3d)
                        {
                            text.AppendLine();
                            lineBottom = bottom;
                            // With lastRight at zero, the next word gets no tab or space in front
                            // of it.
                            lastRight = 0d;
                        }

                        // A wide gap between words marks a new column.
                        if (lastRight > 0d && left - lastRight > 25d)
                        {
                            text.Append('\t');
                        }
                        else if (lastRight > 0d)
                        {
                            // Words closer than 25 units are joined with one space; for example, a
                            // word ending at 100 followed by one starting at 130 gets a tab, but
                            // one starting at 110 gets a space.
                            text.Append(' ');
                        }

                        text.Append(word.Text);
                        // The right edge is taken from left plus width, and the next word's gap is
                        // measured from it.
                        lastRight = left + word.BoundingBox.Width;
                    }

                    text.AppendLine();
                }

                return text.ToString();
            }
        }

        /// <summary>
        /// Text of a spreadsheet, one line per row. Below a detected header row, rows whose
        /// date cell does not hold a date are left out.
        /// </summary>
        public static string ExtractTableText(string path)
        {
            // The code-pages provider is registered before ReadFile runs, so that legacy
            // single-byte encodings can be decoded when the table is read.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            List<List<string>> rows = new List<List<string>>();

            DataTable table = ReadFile(path, true, null);
            if (table != null)
            {
                foreach (DataRow row in table.Rows)
                {
                    List<string> cells = new List<string>();
                    for (int column = 0; column < table.Columns.Count; column++)
                    {
                        object value = row[column];
                        string cell;
                        // Date cells are written in the Messages.BB() format, so the date test
                        // below sees one fixed layout instead of the culture default.
                        if (value is DateTime date)
                        {
                            cell = date.ToString(Messages.BB());
                        }
                        else
                        {
                            // Null cells become Messages.s(), which keeps every row as wide as the
                            // table.
                            cell = value?.ToString()?.Trim() ?? Messages.s();
                        }

                        cells.Add(cell);
                    }

                    rows.Add(cells);
                }
            }

            if (rows.Count == 0)
            {
                return Messages.s();
            }

            int headerRow = -1;
            int dateColumn = -1;
            // Only the first 40 rows are searched for a header; a statement whose header sits
            // lower is treated as having none, and every non-blank row is kept.
            for (int i = 0; i < Math.Min(40, rows.Count); i++)
            {
                List<string> cells = rows[i];
                string line = string.Join(Messages.t(), cells).ToUpperInvariant();
                // Each of the five keyword groups adds at most one point, and two points make a
                // header; this stops a single stray keyword from being taken for one.
                int score = 0;
                if (line.Contains(Messages.eK()))
                {
                    score++;
                }
                if (line.Contains(Messages.ek()) || line.Contains(Messages.eL()) || line.Contains(Messages.el()) || line.Contains(Messages.eM()))
                {
                    score++;
                }
                if (line.Contains(Messages.em()) || line.Contains(Messages.eN()) || line.Contains(Messages.en()) || line.Trim() == Messages.eO())
                {
                    score++;
                }
                if (line.Contains(Messages.eo()) || line.Contains(Messages.eP()) || line.Contains(Messages.ep()) || line.Trim() == Messages.cF())
                {
                    score++;
                }
                if (line.Contains(Messages.eQ()))
                {
                    score++;
                }

                if (score >= 2)
                {
                    headerRow = i;
                    // The date column is the first cell that holds the Messages.eK() keyword. If
                    // the row qualified through other keywords only, dateColumn stays -1 and no
                    // rows are filtered.
                    for (int j = 0; j < cells.Count; j++)
                    {
                        if (cells[j].ToUpperInvariant().Contains(Messages.eK()))
                        {
                            dateColumn = j;
                            break;
                        }
                    }
                    break;
                }
            }

            StringBuilder text = new StringBuilder();
            for (int i = 0; i < rows.Count; i++)
            {
                List<string> cells = rows[i];
                // Rows that are entirely blank are dropped everywhere, header area included.
                if (cells.All(string.IsNullOrWhiteSpace))
                {
                    continue;
                }

                // With no header found, and for every row up to and including the header, the row
                // is copied unfiltered.
                if (headerRow < 0 || i <= headerRow)
                {
                    text.AppendLine(string.Join(Messages.eq(), cells));
                    continue;
                }

                // A row too short to reach the date column is kept without a date test.
                if (dateColumn >= 0 && dateColumn < cells.Count)
                {
                    string raw = cells[dateColumn];
                    string normalized = NormalizeDate(raw);
                    DateTime date;
                    // A data row survives only when its normalized date parses exactly in the
                    // Messages.BU() format and its year falls between 2000 and 2035; this drops
                    // balance lines, totals and wrapped narration rows.
                    bool isDate = !string.IsNullOrWhiteSpace(normalized)
                        && DateTime.TryParseExact(normalized, Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                        && date.Year >= 2000
                        && date.Year <= 2035;
                    if (!isDate)
                    {
                        continue;
                    }
                }

                text.AppendLine(string.Join(Messages.eq(), cells));
            }

            return text.ToString();
        }

        /// <summary>Last four digits of the account number, from the file name or else from the first page.</summary>
        public static string ExtractTextFromFileOrPdf(string path, string text = null)
        {
            // The file name is searched first with the looser file-name rules of ExtractTableYear,
            // and a hit there avoids opening the document at all.
            string fromName = ExtractTableYear(Path.GetFileNameWithoutExtension(path) ?? Messages.s(), false);
            if (!string.IsNullOrEmpty(fromName))
            {
                return fromName;
            }

            try
            {
                // Text passed in by the caller is used as it is; otherwise the first page is read.
                // Any exception on this path returns Messages.s().
                return ExtractTableYear(text ?? ExtractFirstPageText(path, null), true);
            }
            catch
            {
                return Messages.s();
            }
        }

        /// <summary>Text of the first page of a PDF, or of the first rows of any other file.</summary>
        public static string ExtractFirstPageText(string path, string password = null)
        {
            try
            {
                // Anything that is not a PDF by its leading bytes is read as a table, and its
                // first 25 rows stand in for a first page.
                if (DetectFileType(path) != FileKind.Pdf)
                {
                    return ReadTableSample(path, 25);
                }

                // A password is passed to PdfPig only when one is given. A wrong or missing
                // password makes Open throw, and the outer catch turns that into Messages.s().
                using (PdfDocument document = string.IsNullOrEmpty(password)
                    ? PdfDocument.Open(path)
                    : PdfDocument.Open(path, new ParsingOptions { Password = password }))
                {
                    if (document.NumberOfPages == 0)
                    {
                        return Messages.s();
                    }

                    StringBuilder text = new StringBuilder();
                    double lastBottom = double.NaN;
                    foreach (Word word in document.GetPage(1).GetWords()
                        .OrderBy(LambdaCache.Instance.GetRoundedNegatedWordBottom)
                        .ThenBy(LambdaCache.Instance.GetWordLeftEdge))
                    {
                        // Unlike ExtractPdfText, each word is compared with the previous word's
                        // bottom, not the line's first word, and no tabs are inserted. Lines are
                        // separated by a bare '\n' so that callers can split on it.
                        double bottom = Math.Round(word.BoundingBox.Bottom);
                        if (!double.IsNaN(lastBottom) && Math.Abs(bottom - lastBottom) > 3d)
                        {
                            text.Append('\n');
                        }
                        else if (!double.IsNaN(lastBottom))
                        {
                            text.Append(' ');
                        }

                        text.Append(word.Text);
                        lastBottom = bottom;
                    }

                    return text.ToString();
                }
            }
            catch
            {
                return Messages.s();
            }
        }

        public static string ExtractPayerName(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return Messages.s();
            }

            // Lines are tried in order and the first acceptable name wins; the text is split on
            // '\n', so a line may keep a trailing '\r'.
            foreach (string line in text.Split('\n'))
            {
                Match match = WordPattern.Match(line);
                if (match.Success)
                {
                    // The Messages.eR() group is cut at the first WordPatternAlt match, and
                    // surrounding spaces, colons, hyphens, dots and commas are trimmed off.
                    string name = WordPatternAlt.Split(match.Groups[Messages.eR()].Value)[0].Trim(' ', ':', '-', '.', ',');
                    // A candidate with fewer than three letters is passed over, and the search
                    // moves on to the next line.
                    if (name.Count(char.IsLetter) >= 3)
                    {
                        return name;
                    }
                }
            }

            return Messages.s();
        }

        public static string ExtractAccountNumber(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return Messages.s();
            }

            // PhrasePattern is tried on every line before PhrasePatternAlt is tried at all, and it
            // needs at least 6 characters after cleaning, against 8 for the alternate pattern.
            foreach (var (pattern, minLength) in new[] { (PhrasePattern, 6), (PhrasePatternAlt, 8) })
            {
                foreach (string line in text.Split('\n'))
                {
                    foreach (Match match in pattern.Matches(line))
                    {
                        // Every Messages.Bd() occurrence is removed before the length check, so
                        // grouped numbers are counted as one run.
                        string digits = match.Groups[Messages.eR()].Value.Replace(Messages.Bd(), Messages.s());
                        if (digits.Length >= minLength)
                        {
                            string number = Regex.Match(digits, Messages.er()).Value;
                            if (number.Length >= 4)
                            {
                                // Only the last four characters are returned; for example, if the
                                // Messages.er() match is "001234567890", the result is "7890".
                                return number.Substring(number.Length - 4);
                            }
                        }
                    }
                }
            }

            return Messages.s();
        }

        /// <summary>
        /// Returns a name and an optional note. The name is the trimmed last name unless exactly
        /// one ledger passes both filters; the note is null except for the ambiguous cases below.
        /// </summary>
        public static (string, string) MatchTallyLedger(string firstName, string lastName, string suffix, List<Keyed> ledgers)
        {
            NameMatcher matcher = new NameMatcher();
            matcher.FirstName = firstName;
            matcher.LastName = lastName;
            matcher.Suffix = suffix;
            matcher.FirstName = (matcher.FirstName ?? Messages.s()).Trim();
            matcher.LastName = (matcher.LastName ?? Messages.s()).Trim();

            // With no suffix or no ledger list there is nothing to match against, so the trimmed
            // last name comes back with no note.
            if (string.IsNullOrEmpty(matcher.Suffix) || ledgers == null)
            {
                return (matcher.LastName, null);
            }

            List<Keyed> candidates = ledgers.Where(matcher.MatchesLastName).ToList();
            List<Keyed> matches = candidates.Where(matcher.HasSuffix).ToList();
            // If any filtered ledger satisfies matcher.A, the caller's name is kept and no note is
            // given, even when several ledgers matched.
            if (matches.Any(matcher.IsSameFirst))
            {
                return (matcher.LastName, null);
            }

            if (matches.Count == 1)
            {
                return (matches[0].a().Trim(), null);
            }

            // With several matches the name is not changed, and only the first two ledgers are
            // listed in the note.
            if (matches.Count > 1)
            {
                return (matcher.LastName,
                    Messages.eS() + matcher.Suffix + Messages.es()
                    + string.Join(Messages.eT(), matches.Take(2).Select(LambdaCache.Instance.GetTrimmedToken))
                    + Messages.et());
            }

            // When no ledger passes matcher.B, the first candidate that satisfies matcher.b is
            // reported with its a() and A() values next to the first name.
            Keyed other = candidates.FirstOrDefault(matcher.IsOtherFirst);
            if (other != null)
            {
                return (matcher.LastName,
                    Messages.eS() + matcher.Suffix + Messages.eU() + other.a().Trim() + Messages.t()
                    + Messages.eu() + other.A().Trim() + Messages.eV() + matcher.FirstName + Messages.ev());
            }

            Keyed fallback = ledgers.FirstOrDefault(matcher.IsSameFullName);
            // The last fallback searches the full ledger list, not the candidates, and needs a B()
            // value of at least four characters, because the note quotes its last four.
            if (fallback != null && fallback.B().Length >= 4)
            {
                return (matcher.LastName,
                    Messages.eS() + matcher.Suffix + Messages.eW() + matcher.LastName + Messages.ew()
                    + Messages.eX() + fallback.B().Substring(fallback.B().Length - 4) + Messages.ex()
                    + Messages.eY() + matcher.LastName + Messages.ey());
            }

            return (matcher.LastName, null);
        }

        private static HashSet<string> ToWordSet(string text)
        {
            // EnumerateWords upper-cases every word, so the ordinal set still matches words that
            // differ only in case.
            return new HashSet<string>(EnumerateWords(text).Where(LambdaCache.Instance.IsUsefulWord), StringComparer.Ordinal);
        }

        /// <summary>
        /// Fills a FileInfoResult step by step; each branch returns as soon as it has decided, so a
        /// step is reached only when every earlier one found nothing.
        /// </summary>
        public static FileInfoResult ResolveVoucherMatch(string city, string extension, string text, List<Keyed> contacts, List<string> names)
        {
            ContactMatcher matcher = new ContactMatcher();
            matcher.City = city;
            matcher.Extension = extension;
            matcher.Contacts = contacts;
            FileInfoResult result = new FileInfoResult();
            // City and contacts are normalized before use, so a null city or null contact list
            // takes the same paths as an empty one.
            matcher.City = (matcher.City ?? Messages.s()).Trim();
            if (matcher.Contacts == null)
            {
                matcher.Contacts = new List<Keyed>();
            }

            if (!string.IsNullOrEmpty(matcher.Extension))
            {
                List<Keyed> candidates = matcher.Contacts.Where(matcher.HasExtension).ToList();
                List<Keyed> exact = candidates.Where(matcher.IsInCity).ToList();
                // One exact candidate sets its a() value on the result. Several exact candidates
                // return the result unchanged, with no note.
                if (exact.Count > 0)
                {
                    if (exact.Count == 1)
                    {
                        result.SetPartyName(exact[0].a());
                    }
                    return result;
                }

                List<Keyed> partial = candidates.Where(matcher.IsOutsideCity).ToList();
                if (partial.Count > 0)
                {
                    // Partial matches give a note listing at most two candidates, together with
                    // result.A(true).
                    result.SetFlagged(true);
                    result.SetNote(Messages.eZ() + matcher.Extension + Messages.eU()
                        + string.Join(Messages.ez(), partial.Take(2).Select(LambdaCache.Instance.GetJoinedTokenText))
                        + Messages.FA() + matcher.City + Messages.Bz());
                    return result;
                }

                List<string> known = (names ?? new List<string>()).Where(LambdaCache.Instance.IsNotBlank).ToList();
                // When any non-blank name from the names list satisfies matcher.A, the result
                // comes back without a note.
                if (known.Any(matcher.MatchesCity))
                {
                    return result;
                }

                if (known.Count > 0)
                {
                    result.SetFlagged(true);
                    result.SetNote(Messages.Fa() + matcher.Extension + Messages.FB()
                        + string.Join(Messages.ez(), known.Take(2))
                        + Messages.FA() + matcher.City + Messages.Bz());
                    return result;
                }

                // A contact that satisfies matcher.b gives a note without the result.A(true) call,
                // unlike the two branches above.
                if (matcher.Contacts.Any(matcher.IsInCityWithCode))
                {
                    result.SetNote(Messages.Fb() + matcher.City + Messages.FC() + matcher.Extension + Messages.Fc() + Messages.FD());
                    return result;
                }
            }

            matcher.Tokens = ToWordSet(text);
            // Text with no useful words gives no note at all.
            if (matcher.Tokens.Count == 0)
            {
                return result;
            }

            // The own-word pool is the city's words plus the words of every contact that satisfies
            // matcher.C; any shared word counts as a match.
            HashSet<string> ownWords = ToWordSet(matcher.City);
            foreach (Keyed contact in matcher.Contacts.Where(matcher.IsInCity2))
            {
                ownWords.UnionWith(ToWordSet(contact.b()));
            }

            if (matcher.Tokens.Overlaps(ownWords))
            {
                return result;
            }

            // The first distinct token, compared without regard to case, that satisfies matcher.a
            // is offered as the other possible owner; if there is none, the note is left without
            // that part.
            string otherName = matcher.Contacts
                .Where(matcher.IsOutsideCity2)
                .Select(LambdaCache.Instance.GetTokenValue)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(matcher.MatchesToken);
            result.SetNote(Messages.Fd() + text.Trim() + Messages.bg()
                + (otherName != null ? Messages.FE() + otherName : Messages.s())
                + Messages.FA() + matcher.City + Messages.Bz());
            return result;
        }

        /// <summary>
        /// Returns the last four characters of a long digit token. With fromText false (a file
        /// name), tokens of 3 or more characters count; with fromText true (page text), 6 or more
        /// on keyword lines and 8 or more elsewhere.
        /// </summary>
        private static string ExtractTableYear(string text, bool fromText)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return Messages.s();
            }

            foreach (string line in text.Split('\n'))
            {
                // Lines holding either keyword, compared without regard to case, are searched
                // first, and the first such line with a long enough token decides the result.
                if (line.IndexOf(Messages.Fe(), StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf(Messages.FF(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string token = FindDateToken(line, fromText ? 6 : 3);
                    if (token.Length >= 4)
                    {
                        return token.Substring(token.Length - 4);
                    }
                }
            }

            // Only when no keyword line gives a token is the whole text searched, with the
            // stricter minimum for page text.
            string longest = FindDateToken(text, fromText ? 8 : 3);
            if (longest.Length < 4)
            {
                return Messages.s();
            }

            return longest.Substring(longest.Length - 4);
        }

        /// <summary>Longest run of at least <paramref name="minLength"/> digits that is neither a date nor a year.</summary>
        private static string FindDateToken(string text, int minLength)
        {
            string longest = Messages.s();
            // A later token replaces the current one only when it is strictly longer, so among
            // equal lengths the first one wins.
            foreach (Match match in Regex.Matches(text, Messages.Ff()))
            {
                string token = match.Value;
                if (token.Length < minLength)
                {
                    continue;
                }
                // An 8-character token that parses as a date in any of the three IsDateString
                // formats is skipped.
                if (token.Length == 8 && IsDateString(token))
                {
                    continue;
                }
                int year;
                // A 4-character token whose value is between 1900 and 2100 is treated as a year
                // and skipped.
                if (token.Length == 4 && int.TryParse(token, out year) && year >= 1900 && year <= 2100)
                {
                    continue;
                }
                if (token.Length > longest.Length)
                {
                    longest = token;
                }
            }

            return longest;
        }

        private static bool IsDateString(string text)
        {
            DateTime date;
            // All three formats are exact and culture-invariant, so the result does not depend on
            // the machine's regional settings.
            return DateTime.TryParseExact(text, new[] { Messages.FG(), Messages.BU(), Messages.Fg() }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        private static string ReadTableSample(string path, int rowCount)
        {
            StringBuilder text = new StringBuilder();
            DataTable table = ReadFile(path, false, null);
            if (table == null)
            {
                return Messages.s();
            }

            // Only the first rowCount rows are read, or fewer when the table is shorter; each cell
            // is followed by a space and each row by '\n'.
            for (int row = 0; row < Math.Min(rowCount, table.Rows.Count); row++)
            {
                for (int column = 0; column < table.Columns.Count; column++)
                {
                    // A DBNull cell appends an empty string, so empty cells still leave their
                    // space behind.
                    text.Append(table.Rows[row][column]).Append(' ');
                }
                text.Append('\n');
            }

            return text.ToString();
        }

        internal static bool IsPdfFile(string path)
        {
            return DetectFileType(path) == FileKind.Pdf;
        }

        /// <summary>Lowercase name of the detected file kind, for the log line.</summary>
        internal static string GetFileKindName(string sysFilePath) => DetectFileType(sysFilePath).ToString().ToLowerInvariant();

        internal static CsvOptions ReadTextFileWithEncoding(string path)
        {
            byte[] data;
            bool complete;
            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // At most 16 MB is read for the sniffing.
                int size = (int)Math.Min(stream.Length, 16777216L);
                // The sample counts as complete only when the whole file fit inside the 16 MB cap.
                complete = stream.Length <= size;
                data = new byte[size];
                int total = 0;
                int read;
                while (total < size && (read = stream.Read(data, total, size - total)) > 0)
                {
                    total += read;
                }
                // The buffer is shrunk if the stream gave fewer bytes than its reported length, so
                // that the detection only looks at bytes that were actually read.
                if (total < size)
                {
                    Array.Resize(ref data, total);
                }
            }

            return DetectEncoding(data, complete);
        }

        internal static CsvOptions DetectEncoding(byte[] data, bool complete = true)
        {
            int length = data.Length;
            // Byte-order marks are checked first: EF BB BF for UTF-8, FF FE for UTF-16
            // little-endian, and FE FF for UTF-16 big-endian. These results set Quoted and leave
            // Encoding unset.
            if (length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            {
                return new CsvOptions { Separator = Messages.FH(), Quoted = true };
            }
            if (length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            {
                return new CsvOptions { Separator = Messages.Fh(), Quoted = true };
            }
            if (length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            {
                return new CsvOptions { Separator = Messages.FI(), Quoted = true };
            }

            // UTF-16 without a BOM: zero bytes gather on one side of each byte pair.
            int pairs = Math.Min(length, 8192) / 2;
            int evenZeros = 0;
            int oddZeros = 0;
            for (int i = 0; i < pairs * 2; i += 2)
            {
                if (data[i] == 0)
                {
                    evenZeros++;
                }
                if (data[i + 1] == 0)
                {
                    oddZeros++;
                }
            }

            // At least 8 pairs are needed. Zeros in more than 40% of odd positions and under 5% of
            // even positions mean little-endian text, since ASCII characters have a zero high
            // byte; for example, 100 pairs with 90 odd zeros and 1 even zero qualify.
            if (pairs >= 8 && oddZeros > pairs * 0.4 && evenZeros < pairs * 0.05)
            {
                return new CsvOptions { Encoding = new UnicodeEncoding(false, false), Separator = Messages.Fi() };
            }
            if (pairs >= 8 && evenZeros > pairs * 0.4 && oddZeros < pairs * 0.05)
            {
                return new CsvOptions { Encoding = new UnicodeEncoding(true, false), Separator = Messages.FJ() };
            }

            // Control bytes are counted over the first 64 KB. Tab, line feed, form feed and
            // carriage return are allowed, and DEL counts as a control byte.
            int sample = Math.Min(length, 65536);
            int controls = 0;
            for (int i = 0; i < sample; i++)
            {
                byte value = data[i];
                if ((value < 32 && value != 9 && value != 10 && value != 12 && value != 13) || value == 127)
                {
                    controls++;
                }
            }

            // More control bytes than the larger of 2 and 1% of the sample marks the data as
            // binary-like; for a full 65536-byte sample the limit is 655.
            if (sample > 0 && controls > Math.Max(2, sample / 100))
            {
                return new CsvOptions { Separator = Messages.Fj(), HasHeader = true };
            }

            // A cut-off sample is not tested as strict UTF-8, because the cut may split a
            // multi-byte character and a prefix cannot vouch for the rest of the file.
            if (!complete)
            {
                return new CsvOptions { Separator = Messages.FK() };
            }

            try
            {
                // The strict decoder throws on any invalid sequence, and only that exception moves
                // detection on to the ANSI code page.
                new UTF8Encoding(false, true).GetCharCount(data);
                return new CsvOptions { Separator = Messages.Fk() };
            }
            catch (DecoderFallbackException)
            {
            }

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            int codePage = CultureInfo.CurrentCulture.TextInfo.ANSICodePage;
            // The system ANSI code page is used unless it is missing, UTF-8 (65001) or UTF-16
            // (1200, 1201); those fall back to Windows-1252, since this branch is only reached for
            // bytes that are not valid UTF-8.
            if (codePage <= 0 || codePage == 65001 || codePage == 1200 || codePage == 1201)
            {
                codePage = 1252;
            }

            Encoding encoding;
            try
            {
                encoding = Encoding.GetEncoding(codePage);
            }
            catch
            {
                codePage = 1252;
                encoding = Encoding.GetEncoding(1252);
            }

            // The code page number is appended to the separator text, so the returned options
            // carry which fallback was used.
            return new CsvOptions { Encoding = encoding, Separator = Messages.FL() + codePage.ToString() };
        }

        internal static string BuildBackupFileName(string path)
        {
            string prefix = Messages.Fl();
            string extension = Path.GetExtension(path);
            // Only the extension is taken from the path; Path.GetExtension includes its dot, and a
            // path with no extension gets Messages.FM() instead.
            return prefix + (extension != null && extension.Length > 0 ? extension : Messages.FM()) + Messages.Fm();
        }

        /// <summary>Opens the file as-is, or re-encoded to UTF-8 when a source encoding is known.</summary>
        private static Stream OpenTextStream(string path, CsvOptions options)
        {
            // Without a known encoding the raw file is opened for reading while other processes
            // may still write to it; the caller owns and must dispose the returned stream.
            if (options?.Encoding == null)
            {
                return File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }

            string content;
            using (FileStream file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(file, options.Encoding, false))
            {
                // The whole file is decoded into memory, so memory use grows with file size.
                content = reader.ReadToEnd();
            }

            MemoryStream memory = new MemoryStream();
            // A UTF-8 preamble is written first so that a reader detecting byte-order marks takes
            // the stream as UTF-8, and the position is rewound so that reading starts at that
            // mark.
            memory.Write(Encoding.UTF8.GetPreamble());
            byte[] bytes = Encoding.UTF8.GetBytes(content);
            memory.Write(bytes, 0, bytes.Length);
            memory.Position = 0L;
            return memory;
        }

        /// <summary>Tells the file kinds apart by their leading bytes.</summary>
        private static FileKind DetectFileType(string sysFilePath)
        {
            byte[] rawBuffer = new byte[512];
            int bytesRead;

            using (FileStream rdr = File.Open(sysFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // A single Read call fills at most 512 bytes, and a file shorter than a signature
                // skips every check that needs more bytes than were read.
                bytesRead = rdr.Read(rawBuffer, 0, rawBuffer.Length);
            }

            // ZIP local-file-header magic -- applies to both .xlsx (OOXML) and .xlsb (BIFF12 also uses PK)
            if (bytesRead >= 4 && rawBuffer[0] == 0x50 && rawBuffer[1] == 0x4B && rawBuffer[2] == 0x03 && rawBuffer[3] == 0x04)
            {
                return FileKind.Zip;
            }

            // OLE2 Compound File (used by .xls, .msg, VBA-enabled templates)
            if (bytesRead >= 8 && rawBuffer[0] == 0xD0 && rawBuffer[1] == 0xCF && rawBuffer[2] == 0x11 && rawBuffer[3] == 0xE0)
            {
                return FileKind.CompoundDocument;
            }

            // PDF-1.x header ("%PDF-")
            if (bytesRead >= 5 && rawBuffer[0] == 0x25 && rawBuffer[1] == 0x50 && rawBuffer[2] == 0x44 && rawBuffer[3] == 0x46 && rawBuffer[4] == 0x2D)
            {
                return FileKind.Pdf;
            }

            // Scan the first 512 bytes, skipping any UTF-8 BOM, to see whether the first real byte opens an XML document
            int scanStart = 0;
            if (bytesRead >= 3 && rawBuffer[0] == 0xEF && rawBuffer[1] == 0xBB && rawBuffer[2] == 0xBF)
            {
                scanStart = 3;
            }

            // Step past a UTF-16 BOM (FF FE / FE FF)
            if (bytesRead >= 2 && ((rawBuffer[0] == 0xFF && rawBuffer[1] == 0xFE) || (rawBuffer[0] == 0xFE && rawBuffer[1] == 0xFF)))
            {
                // When both marks could apply, the UTF-16 check runs second and sets the start to
                // 2.
                scanStart = 2;
            }

            while (scanStart < bytesRead)
            {
                byte probe = rawBuffer[scanStart];
                // Zero bytes are skipped along with whitespace, so a '<' stored as UTF-16 is still
                // found.
                if (probe == 0x00 || probe == 0x20 || probe == 0x09 || probe == 0x0D || probe == 0x0A) { scanStart++; continue; }
                if (probe == 0x3C) { return FileKind.Markup; }
                return FileKind.PlainText;
            }

            // An empty file, or one holding only whitespace and zero bytes, is treated as plain
            // text.
            return FileKind.PlainText;
        }
    }
}
