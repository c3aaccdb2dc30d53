/*
 * Turns bank or ledger statement files (PDF, spreadsheet, HTML or delimited text) into plain text
 * or tables, and checks a document's company name against ledger records. PDF text is rebuilt from
 * PdfPig word bounding boxes: words are sorted top to bottom and left to right, then grouped into
 * lines by their rounded bottom edge. Spreadsheet paths go through ReadTable, which picks a reader
 * from the file's leading bytes (DetectFileKind) rather than from its extension. ExtractYear pulls
 * a four-digit value from the file name or, failing that, from the first page's text.
 * ReadPdfLayout gathers per-page word, optional glyph and drawn-path rectangles, which
 * ReadTablePair hands to BuildTables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using App.Accounting;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Allocation;

public static partial class StatementParser
{
    private static String lastText;

    private const double ResultLimit = 100000;
    private const double MinOverlapRatio = 0.5;
    private const double MidOverlapRatio = 0.55;
    private const double HighOverlapRatio = 0.7;
    internal const double MatchThreshold = 0.95;

    public const String HashMarker = "#";
    public const String TildeMarker = "~";

    private const String FirstEffectiveDate = "20170401";
    private const String SecondEffectiveDate = "20170701";

    /// <summary>
    /// PDF dosyasından tam metni çıkarır (kelime koordinatları kullanarak sıralar)
    /// </summary>
    public static String ExtractPdfText(String path)
    {
        var builder = new System.Text.StringBuilder();
        using (var document = PdfDocument.Open(path))
        {
            foreach (var page in document.GetPages())
            {
                builder.AppendLine($"--- Page {page.Number} ---");

                // Kelimeleri Y'ye göre sırala (yukarıdan aşağıya), sonra X'e göre (soldan sağa)
                var words = page.GetWords().OrderBy(word => -Math.Round(word.BoundingBox.Bottom, 0)).ThenBy(word => word.BoundingBox.Left).ToList();
                // lastLine starts at MaxValue, so the first word always opens a new line. lastLine
                // changes only when a break happens, so later words are compared with the first
                // word of the current line. Because sorting uses the exact rounded bottom, words
                // at 701 and 700 share a line but come out grouped by bottom value, not strictly
                // left to right.
                double lastLine = Double.MaxValue;
                double lastRight = 0;
                foreach (var word in words)
                {
                    double line = Math.Round(word.BoundingBox.Bottom, 0);
                    double left = word.BoundingBox.Left;
                    // With a tolerance of 3 points, bottoms of 700 and 702 stay on one line, while
                    // 700 and 696 start a new one.
                    if (Math.Abs(line - lastLine) > 3)
                    {
                        builder.AppendLine();
                        lastLine = line;
                        lastRight = 0;
                    }
                    // A gap wider than 25 points becomes a tab, so column breaks survive. For
                    // example, a previous word ending at 120 and the next starting at 150 (gap 30)
                    // are separated by a tab. lastRight of 0 marks the first word of a line, which
                    // gets no separator.
                    if (lastRight > 0 && (left - lastRight) > 25)
                    {
                        builder.Append('\t');
                    }
                    else if (lastRight > 0)
                    {
                        builder.Append(' ');
                    }
                    builder.Append(word.Text);
                    // Tracks the right edge of the word just written; the next word's gap is
                    // measured from here.
                    lastRight = left + word.BoundingBox.Width;
                }
                builder.AppendLine();
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// Excel dosyasından (.xls/.xlsx) tam metni çıkarır
    /// </summary>
    public static String ExtractTableText(String path)
    {
        // On .NET Core, the legacy code-page encodings that older spreadsheet formats use are
        // unavailable until this provider is registered.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        var rows = new List<List<String>>();
        // skipOds is true, so .ods archives go to ReadDelimitedFile rather than LoadExcelSheet.
        var table = ReadTable(path, true);
        if (table != null)
        {
            foreach (DataRow dataRow in table.Rows)
            {
                var cells = new List<String>();
                for (int column = 0; column < table.Columns.Count; column++)
                {
                    var value = dataRow[column];
                    // Date cells are written as dd/MM/yyyy, the same format the instruction-date
                    // filter parses below. Null cells become an empty string.
                    String text = value is DateTime dt ? dt.ToString("dd/MM/yyyy") : (value?.ToString()?.Trim()) ?? "";
                    cells.Add(text);
                }
                rows.Add(cells);
            }
        }

        if (rows.Count == 0) return "";

        // Header satırını bul (ilk 40 satır içinde ara)
        int headerRow = -1;
        int instructionColumn = -1;
        // Only the first 40 rows are scored, one point per keyword group. The first row scoring at
        // least 2 becomes the header; for example, "TARİH AÇIKLAMA TUTAR" scores 3.
        // ToUpperInvariant maps a lowercase i to dotless I, which is why the undotted spellings
        // are also checked.
        for (int rowIndex = 0; rowIndex < Math.Min(40, rows.Count); rowIndex++)
        {
            var candidate = rows[rowIndex];
            var joined = string.Join(" ", candidate).ToUpperInvariant();
            int score = 0;
            if (joined.Contains("TALİMAT")) score++;
            if (joined.Contains("TUTAR") || joined.Contains("GİREN") || joined.Contains("GIREN") || joined.Contains("ÇIKAN")) score++;
            if (joined.Contains("MÜŞTERİ TEMSİLCİSİ") || joined.Contains("MUSTERI TEMSILCISI") || joined.Contains("TEMSİLCİ") || joined.Trim() == "CARİ ADI") score++;
            if (joined.Contains("TARİH") || joined.Contains("TARIH") || joined.Contains("TARİHİ") || joined.Trim() == "EMLAK VADE TARİHİ") score++;
            if (joined.Contains("AÇIKLAMA")) score++;
            
            // The instruction column is the first header cell containing TALİMAT. If no cell does,
            // it stays -1 and every row after the header is kept unfiltered.
            if (score >= 2) { headerRow = rowIndex; for (int column = 0; column < candidate.Count; column++) { var header = candidate[column].ToUpperInvariant(); if (header.Contains("TALİMAT")) { instructionColumn = column; break; } } break; }
        }

        var output = new System.Text.StringBuilder();
        int dataRowCount = 0;
        for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            // Fully blank rows are dropped everywhere, including before the header.
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            // Header satırına kadar olan satırları da ekle
            if (headerRow >= 0 && rowIndex > headerRow)
            {
                    // Below the header, a row is kept only if its instruction cell normalizes to a
                    // dd/MM/yyyy date with a year from 2000 to 2035. This drops totals and notes
                    // lines. The header itself and everything above it are copied unchanged, as is
                    // every row when no header was found.
                    if (instructionColumn >= 0 && instructionColumn < row.Count)
                    {
                        var raw = row[instructionColumn];
                        var normalized = NormalizeDate(raw);
                        if (!string.IsNullOrWhiteSpace(normalized) && DateTime.TryParseExact(normalized, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) && date.Year >= 2000 && date.Year <= 2035)
                        {
                            // Cells are joined with '|', so cell text that contains '|' cannot be
                            // told apart from a boundary.
                            output.AppendLine(String.Join("|", row));
                            dataRowCount++;
                        }
                    }
                    else
                    {
                        output.AppendLine(String.Join("|", row));
                        dataRowCount++;
                    }
            }
            else
            {
                output.AppendLine(String.Join("|", row));
            }
        }
        return output.ToString();
    }

    /// <summary>
    /// Tries the file name first in loose mode (digit runs of 3 or more). Only when that yields
    /// nothing does it use the supplied text, or the first page, in strict mode. Any exception
    /// produces "".
    /// </summary>
    public static String ExtractYear(String path, String text = null)
    {
        string digits = FindYear(Path.GetFileNameWithoutExtension(path) ?? "", false);
        if (!string.IsNullOrEmpty(digits)) return digits;
        try
        {
            return FindYear(text ?? ExtractFirstPageText(path), true);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// PDF veya Excel dosyası için metin çıkarır - DosyaTuru'ne göre otomatik seçer
    /// </summary>
    public static String ExtractFirstPageText(String path, String password = null)
    {
        try
        {
            // Any non-PDF kind is read as a table and returns its first 25 rows. If the file is
            // missing, DetectFileKind throws and the catch returns "".
            ItemKind kind = DetectFileKind(path);
            if (kind != ItemKind.Footer) return ReadTopRows(path, 25);

            PdfDocument document = string.IsNullOrEmpty(password) ? PdfDocument.Open(path) : PdfDocument.Open(path, new ParsingOptions { Password = password });
            using (document)
            {
                if (document.NumberOfPages == 0) return "";

                var builder = new System.Text.StringBuilder();
                // NaN marks that no word has been written yet, so the first word gets no
                // separator. Unlike ExtractPdfText, lastLine updates on every word, so a slow
                // drift of bottoms stays on one line. Lines are split with a bare '\n', and no
                // tabs are inserted.
                double lastLine = double.NaN;

                foreach (var word in document.GetPage(1).GetWords().OrderBy(w => -Math.Round(w.BoundingBox.Bottom)).ThenBy(w => w.BoundingBox.Left))
                {
                    double line = Math.Round(word.BoundingBox.Bottom);
                    if (!double.IsNaN(lastLine) && Math.Abs(line - lastLine) > 3) builder.Append('\n');
                    else if (!double.IsNaN(lastLine)) builder.Append(' ');
                    builder.Append(word.Text);
                    lastLine = line;
                }

                return builder.ToString();
            }
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Metinden firma adını çıkarır (label pattern)
    /// </summary>
    public static String ExtractPartyName(String text)
    {
        if (String.IsNullOrWhiteSpace(text)) return "";

        // Returns the first line whose regex match, cut at the first ReferenceSplitter piece and
        // trimmed of spaces and punctuation, still has at least three letters. A name that reduces
        // to "AB" is skipped and scanning continues.
        var lines = text.Split('\n');
        foreach (var line in lines)
        {
            var match = ReferenceRegex.Match(line);
            if (match.Success)
            {
                var name = ReferenceSplitter.Split(match.Groups["name"].Value)[0]
                             .Trim(' ', ':', '-', '.', ',');
                if (name.Count(char.IsLetter) >= 3)
                {
                    return name;
                }
            }
        }
        return "";
    }

    private static HashSet<String> TokenizeWords(String text)
    {
        // Tokens are kept only if they pass the shared CandidateTermPasses predicate. The set
        // compares ordinally, so case variants remain distinct and duplicates collapse.
        return new HashSet<String>(EnumerateTokens(text).Where(LambdaCache.Instance.CandidateTermPasses), StringComparer.Ordinal);
    }

    public static TallyField CheckDocumentMatch(String name, String suffix, String text, List<LedgerRecord> records, List<String> aliases)
    {
        var filter = new SourceFilter
        {
            Name = name,
            Suffix = suffix,
            Items = records
        };
        // A result with no Key and no Value means no mismatch was detected. Each branch below
        // returns as soon as it decides.
        var result = new TallyField();
        // The name is trimmed and a null record list is replaced, so the filter predicates below
        // never see null.
        filter.Name = (filter.Name ?? "").Trim();
        if (filter.Items == null) filter.Items = new List<LedgerRecord>();

        // When a suffix is given, records carrying it are checked before any keyword comparison,
        // and each outcome ends the method.
        if (!string.IsNullOrEmpty(filter.Suffix))
        {
            var withSuffix = filter.Items.Where(filter.HasSuffix).ToList();
            var named = withSuffix.Where(filter.IsNamedItem).ToList();
            if (named.Count > 0)
            {
                // Key is filled only for a single named match. Two or more named records return an
                // empty result with no key.
                if (named.Count == 1) result.Key = named[0].Name;
                return result;
            }

            // Records with the suffix under a different name mark the result as required and cite
            // up to two of their keys.
            var others = withSuffix.Where(filter.IsNotNamedItem).ToList();
            if (others.Count > 0)
            {
                result.IsRequired = true;
                result.Value = "CompanyMatch: Logo adı '" + filter.Suffix + "' farklı şirkete ait — DB'den '" + string.Join(", ", others.Take(2).Select(record => record.Key)) + "' → Logo '" + filter.Name + "'";
                return result;
            }

            // Ledger records gave no answer, so the caller's aliases are tried. Any alias accepted
            // by IsNamed ends with no warning, and any other non-blank aliases raise the required
            // mismatch.
            var candidates = (aliases ?? new List<String>()).Where(alias => !string.IsNullOrWhiteSpace(alias)).ToList();
            if (candidates.Any(filter.IsNamed))
            {
                return result;
            }
            if (candidates.Count > 0)
            {
                result.IsRequired = true;
                result.Value = $"CompanyMatch: Logo adı '{filter.Suffix}' farklı şirkete ait — DB'den '{string.Join(", ", candidates.Take(2))}' → Logo '{filter.Name}'";
                return result;
            }

            // This is an advisory message only; IsRequired is not set on this path.
            if (filter.Items.Any(filter.IsNamedLongItem))
            {
                result.Value = $"BelgeTarama: Detectorun CompanyName uyuşmazlığı (gerçek yazı: '{filter.Name}' vs PDF: '{filter.Suffix}'). Parse için hesap_kodu tercih edilir.";
                return result;
            }
        }

        // No usable tokens in the document text means nothing can be compared, so the empty result
        // is returned.
        filter.Keywords = TokenizeWords(text);
        if (filter.Keywords.Count == 0) return result;

        // Known words combine the tokens of the name with the aliases of matching records. A
        // single shared token is enough to accept the document.
        var knownWords = TokenizeWords(filter.Name);
        foreach (var record in filter.Items.Where(filter.IsNamedMatch))
        {
            knownWords.UnionWith(TokenizeWords(record.Alias));
        }

        if (filter.Keywords.Overlaps(knownWords)) return result;

        // With no overlap, the message cites the first distinct record name (case-insensitive)
        // that HasKeywordMatch accepts, or an empty name. IsRequired is not set here.
        var partyName = filter.Items.Where(filter.IsNotNamedMatch).Select(record => record.Name).Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault(filter.HasKeywordMatch);
        result.Value = $"CompanyMatch: Logo firma adı '{text.Trim()}' PDF'deki firma '{partyName ?? ""}' ile örtüşmüyor → Logo '{filter.Name}'";
        return result;
    }

    private static String FindYear(String text, Boolean strict)
    {
        if (String.IsNullOrWhiteSpace(text)) return "";

        // Lines carrying the T.C./V.K.N. or VKN: labels are searched first, with a minimum run of
        // 6 digits in strict mode or 3 in loose mode. For example, "VKN: 1234567890" returns
        // "7890".
        foreach (var line in text.Split('\n'))
        {
            if (line.IndexOf("T.C./V.K.N.", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("VKN:", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var lineDigits = FindLongestDigitRun(line, strict ? 6 : 3);
                // A loose-mode run of only 3 digits is ignored here, and the search falls through
                // to the whole text.
                if (lineDigits.Length >= 4)
                    return lineDigits.Substring(lineDigits.Length - 4);
            }
        }

        // Without a usable labelled line, the longest run in the whole text is used, with a
        // minimum of 8 digits in strict mode. The last four digits are returned, not a calendar
        // year.
        var digits = FindLongestDigitRun(text, strict ? 8 : 3);
        if (digits.Length < 4) return "";
        return digits.Substring(digits.Length - 4);
    }

    private static String FindLongestDigitRun(String text, Int32 minLength)
    {
        String longest = "";

        // The \b anchors require the digits to stand alone, so a run inside a token such as
        // "A12345" is not matched.
        var matches = System.Text.RegularExpressions.Regex.Matches(text, @"\b\d{" + minLength + @",}\b");
        foreach (System.Text.RegularExpressions.Match match in matches)
        {
            var value = match.Value;
            if (value.Length >= minLength)
            {
                // Tarih olabilecek 8 haneli kalıpları dışla
                if (value.Length == 8 && IsCompactDate(value)) continue;

                // 1900-2100 arası yılları dışla
                if (value.Length == 4 && Int32.TryParse(value, out var year) && year >= 1900 && year <= 2100) continue;

                // Eight-digit runs that parse as dates and four-digit values from 1900 to 2100 are
                // skipped before comparing lengths. For example, loose-mode "2024 12345" yields
                // "12345". On equal lengths, the earlier run is kept.
                if (value.Length > longest.Length) longest = value;
            }
        }
        return longest;
    }

    /// <summary>
    /// 8 haneli sayının tarih olup olmadığını kontrol eder
    /// </summary>
    private static Boolean IsCompactDate(String text)
    {
        // For an all-digit input such as "20240315", the yyyyMMdd pattern is what matches.
        return DateTime.TryParseExact(text, new[] { "ddMMyyyy", "dd/MM/yyyy", "yyyyMMdd" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    /// <summary>
    /// Excel dosyasının ilk N satırını okur
    /// </summary>
    private static String ReadTopRows(String path, Int32 rowCount)
    {
        var builder = new System.Text.StringBuilder();

        var table = ReadTable(path);
        if (table == null) return "";

        // Reads at most rowCount rows. Each cell is followed by a space and each row ends with
        // '\n'; DBNull cells append nothing.
        for (int row = 0; row < Math.Min(rowCount, table.Rows.Count); row++)
        {
            for (int column = 0; column < table.Columns.Count; column++)
            {
                builder.Append(table.Rows[row][column]).Append(' ');
            }
            builder.Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Dosyanın PDF olup olmadığını magic bytes'tan tespit eder
    /// </summary>
    internal static Boolean IsPdfFile(String path)
    {
        // The check uses the file's leading bytes, so a renamed file is still recognized by its
        // content.
        return DetectFileKind(path) == ItemKind.Footer;
    }

    private static ItemKind DetectFileKind(String path)
    {
        byte[] header;
        Int32 length;
        // Reads up to 512 bytes with FileShare.ReadWrite, so a file another process holds open for
        // writing can still be inspected.
        using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            header = new byte[512];
            length = fs.Read(header, 0, header.Length);
        }

        // PKZIP: 50 4B 03 04
        if (length >= 4 && header[0] == 0x50 && header[1] == 0x4B && header[2] == 0x03 && header[3] == 0x04) return ItemKind.Header;

        // OLE/CFB: D0 CF 11 E0 A1 B1 1A E1
        if (length >= 8 && header[0] == 0xD0 && header[1] == 0xCF && header[2] == 0x11 && header[3] == 0xE0) return ItemKind.HeaderAlt;

        // PDF: %PDF-
        if (length >= 5 && header[0] == 0x25 && header[1] == 0x50 && header[2] == 0x44 && header[3] == 0x46 && header[4] == 0x2D) return ItemKind.Footer;

        // BOM ve whitespace sonrası "<" işareti (HTML/XML)
        Int32 position = 0;
        // A UTF-8 byte order mark is skipped before looking for markup.
        if (length >= 3 && header[0] == 0xEF && header[1] == 0xBB && header[2] == 0xBF) position = 3;
        if (length >= 2)
        {
            // A UTF-16 byte order mark in either byte order is skipped.
            if ((header[0] == 0xFF && header[1] == 0xFE) || (header[0] == 0xFE && header[1] == 0xFF)) position = 2;
        }
        // NUL bytes are skipped along with whitespace, so the zero high bytes of UTF-16 text do
        // not stop the scan. For example, FF FE 0D 00 3C 00 reaches '<' and is classed as Body.
        while (position < length)
        {
            var current = header[position];
            if (current != 0x00 && current != 0x20 && current != 0x09 && current != 0x0D && current != 0x0A) break;
            position++;
        }

        if (position < length && (header[position] == 0x3C)) return ItemKind.Body;  // '<'

        // Anything unrecognized falls through to the delimited-text reader.
        return ItemKind.BodyAlt;
    }

    /// <summary>
    /// Dosyayı biçimine göre tablo olarak okur
    /// </summary>
    private static DataTable ReadTable(String path, Boolean skipOds = false, String password = null)
    {
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        var kind = DetectFileKind(path);
        // The extension matters only for ZIP containers, where it separates .ods from other
        // archives.
        var extension = Path.GetExtension(path).ToLowerInvariant();

        try
        {
            switch (kind)
            {
                case ItemKind.Footer:
                    return ReadTablePrimary(path, password);
                case ItemKind.Header:
                    if (extension == ".ods" && !skipOds) return LoadExcelSheet(path);
                    return ReadDelimitedFile(path, false);
                case ItemKind.HeaderAlt:
                    return ReadDelimitedFile(path, false);
                case ItemKind.Body:
                    return ReadHtmlTable(path);
                default:
                    // Both BodyAlt and any other kind end up here.
                    return ReadDelimitedFile(path, true);
            }
        }
        catch (ExcelDataReader.Exceptions.InvalidPasswordException)
        {
            // Only the password error from ExcelDataReader is turned into this user-facing
            // message; other exceptions propagate unchanged.
            throw new Exception("Şifreli Excel şu an açılamıyor. Excel'de şifreyi kaldırın veya dosyayı .csv olarak farklı bir isimle kaydedin, sonra tekrar deneyin.");
        }
    }

    /// <summary>
    /// PDF'den kelime tablosunu çıkarır
    /// </summary>
    internal static DataTable ReadTablePrimary(String path, String password = null)
    {
        // Returns only the first of the two tables that BuildTables produces.
        return ReadTablePair(path, password).Item1;
    }

    /// <summary>
    /// Readable within the assembly, but only this class can assign it.
    /// </summary>
    internal static String CurrentSource
    {
        get { return currentSource; }
        private set { currentSource = value; }
    }

    /// <summary>
    /// PDF sayfalarından tabloları oluşturur
    /// </summary>
    internal static (DataTable, DataTable) ReadTablePair(String path, String password = null)
    {
        // Glyph data is not requested, since only word and path boxes are needed to build the
        // tables.
        return BuildTables(ReadPdfLayout(path, password, false));
    }

    /// <summary>
    /// Şifreli PDF'leri açar, sayfa boyutlarını ve kelime/geometrik koordinatları çıkarır
    /// </summary>
    internal static List<ChromatogramTrace> ReadPdfLayout(String path, String password = null, Boolean includeLetters = false)
    {
        PdfDocument document;
        try
        {
            document = string.IsNullOrEmpty(password) ? PdfDocument.Open(path) : PdfDocument.Open(path, new ParsingOptions { Password = password });
        }
        catch (UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException)
        {
            // An encrypted PDF surfaces as a ValidationException whose flag records whether a
            // password had been supplied.
            throw new ValidationException(!string.IsNullOrEmpty(password));
        }
        using (document)
        {
            var pages = new List<ChromatogramTrace>();
            foreach (var page in document.GetPages())
            {
                // The page transform uses the crop box, so word coordinates are placed relative to
                // the visible page area.
                var pageBounds = page.CropBox.Bounds;
                var layout = new ChromatogramTrace
                {
                    transform = new Affine(pageBounds.Left, pageBounds.Bottom, pageBounds.Right, pageBounds.Top, pageBounds.Width, pageBounds.Height)
                };
                foreach (var word in page.GetWords())
                {
                    var wordBounds = word.BoundingBox;
                    var cell = new Cell
                    {
                        text = word.Text,
                        transform = new Affine(wordBounds.Left, wordBounds.Bottom, wordBounds.Right, wordBounds.Top, wordBounds.Width, wordBounds.Height)
                    };

                    // When glyphs are requested, cell.column holds the index of the word's first
                    // glyph in layout.words and cell.row holds its glyph count. For example, with
                    // 10 glyphs already stored and a 4-letter word, column is 10 and row is 4.
                    // Each glyph stores its point size in confidence.
                    if (includeLetters)
                    {
                        cell.column = layout.words.Count;
                        foreach (var letter in word.Letters)
                        {
                            var glyph = letter.GlyphRectangle;
                            layout.words.Add(new Word2
                            {
                                label = letter.Value,
                                bounds = new Affine(glyph.Left, glyph.Bottom, glyph.Right, glyph.Top, glyph.Width, glyph.Height),
                                confidence = letter.PointSize
                            });
                        }
                        cell.row = layout.words.Count - cell.column;
                    }

                    layout.cells.Add(cell);
                }
                
                // The bounding rectangles of drawn paths (lines and boxes) are collected for table
                // detection; paths without a rectangle are skipped.
                foreach (var path2 in page.ExperimentalAccess.Paths)
                {
                    var rectangle = path2.GetBoundingRectangle();
                    if (rectangle.HasValue)
                    {
                        var box = rectangle.Value;
                        layout.boxes.Add(new Affine(box.Left, box.Bottom, box.Right, box.Top, box.Width, box.Height));
                    }
                }
                
                pages.Add(layout);
            }
            return pages;
        }
    }
}
