/*
 * Reads a statement file into a DataTable, choosing a reader from the detected file kind. For PDFs
 * it opens the document (with an optional password), converts each page's crop box, words,
 * optional per-letter fragments and vector path bounds into Page objects, and then builds tables
 * from those pages. It also records two facts in static state for later callers: whether most
 * pages lack text, and whether a page is largely covered by images. It can also check whether a
 * PDF opens with a password, and can write a copy of every page to a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Writer;

namespace Reconciliation
{
    public static partial class Reconciler
    {
        private static DataTable ReadFile(string filePath, bool skipPassword = false, string password = null)
        {
            // Registering the code-page provider makes the legacy encodings that ExcelDataReader
            // needs for older spreadsheet formats available on .NET; registering it again on each
            // call is harmless.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            FileKind fileKind = DetectFileType(filePath);
            string text = Path.GetExtension(filePath).ToLowerInvariant();
            try
            {
                switch (fileKind)
                {
                    case FileKind.Pdf:
                        return ReadFirstTable(filePath, password);
                    case FileKind.Zip:
                        // Files of this kind whose extension differs from the resource value, or
                        // any file when skipPassword is set, go to ReadSpreadsheet; only a
                        // matching extension without skipPassword goes to ReadExcelSheet.
                        if (!(text == Resources.Messages.FN()) || skipPassword)
                        {
                            return ReadSpreadsheet(filePath, false);
                        }

                        return ReadExcelSheet(filePath);
                    case FileKind.CompoundDocument:
                        return ReadSpreadsheet(filePath, false);
                    case FileKind.Markup:
                        return ParseTableFile(filePath);
                    default:
                        return ReadSpreadsheet(filePath, true);
                }
            }
            catch (ExcelDataReader.Exceptions.InvalidPasswordException)
            {
                // A wrong or missing spreadsheet password is rethrown as a plain Exception
                // carrying the resource message, so callers see one exception type.
                throw new Exception(Resources.Messages.Fn());
            }
        }

        /// <summary>
        /// Only the first of the two band tables is kept; ReadTablePair gives access to both.
        /// </summary>
        internal static DataTable ReadFirstTable(string filePath, string password = null) => ReadTablePair(filePath, password).Item1;

        internal static string LastFilePath
        {
            get => DefaultText;
            private set => DefaultText = value;
        }

        internal static (DataTable, DataTable) ReadTablePair(string filePath, string password = null)
        {
            // Glyphs are not extracted here, so words carry no fragment Index or LineNumber.
            return BuildBandTables(ReadPages(filePath, password, false));
        }

        /// <summary>
        /// Returns false only when PdfPig reports the file as encrypted; any other open failure
        /// propagates to the caller.
        /// </summary>
        internal static bool TryOpenDocument(string filePath, string password)
        {
            try
            {
                using PdfDocument pdfDocument = string.IsNullOrEmpty(password) ? PdfDocument.Open(filePath, (ParsingOptions)null) : PdfDocument.Open(filePath, new ParsingOptions
                {
                    Password = password
                });
                return true;
            }
            catch (PdfDocumentEncryptedException)
            {
                return false;
            }
        }

        internal static string SaveUnlockedCopy(string filePath, string password)
        {
            PdfDocument pdfDocument;
            try
            {
                pdfDocument = string.IsNullOrEmpty(password) ? PdfDocument.Open(filePath, (ParsingOptions)null) : PdfDocument.Open(filePath, new ParsingOptions
                {
                    Password = password
                });
            }
            catch (PdfDocumentEncryptedException)
            {
                // The flag is true when a password was supplied, which lets the caller tell a
                // rejected password from a missing one.
                throw new ImportException(!string.IsNullOrEmpty(password));
            }

            using (pdfDocument)
            {
                PdfDocumentBuilder pdfDocumentBuilder = new PdfDocumentBuilder();
                // PdfPig page numbers are 1-based, so the loop runs through NumberOfPages
                // inclusive.
                for (int i = 1; i <= pdfDocument.NumberOfPages; i++)
                {
                    pdfDocumentBuilder.AddPage(pdfDocument, i);
                }

                // The GUID makes each temporary name unique. Nothing here deletes the file, so the
                // caller owns it.
                string text = Path.Combine(Path.GetTempPath(), Resources.Messages.FO() + Guid.NewGuid().ToString(Resources.Messages.bI()) + Resources.Messages.Fo());
                File.WriteAllBytes(text, pdfDocumentBuilder.Build());
                return text;
            }
        }

        internal static List<Page> ReadPages(string filePath, string password = null, bool extractGlyphs = false)
        {
            PdfDocument pdfDocument;
            try
            {
                pdfDocument = string.IsNullOrEmpty(password) ? PdfDocument.Open(filePath, (ParsingOptions)null) : PdfDocument.Open(filePath, new ParsingOptions
                {
                    Password = password
                });
            }
            catch (PdfDocumentEncryptedException)
            {
                throw new ImportException(!string.IsNullOrEmpty(password));
            }

            using (pdfDocument)
            {
                List<Page> pages = new List<Page>();
                foreach (UglyToad.PdfPig.Content.Page pdfPage in pdfDocument.GetPages())
                {
                    PdfRectangle bounds = pdfPage.CropBox.Bounds;
                    Page page = new Page
                    {
                        Box = new BoundingBox(bounds.Left, bounds.Bottom, bounds.Right, bounds.Top, bounds.Width, bounds.Height)
                    };
                    foreach (Word word in pdfPage.GetWords())
                    {
                        PdfRectangle boundingBox = word.BoundingBox;
                        Word2 pdfWord = new Word2
                        {
                            Text = word.Text,
                            Box = new BoundingBox(boundingBox.Left, boundingBox.Bottom, boundingBox.Right, boundingBox.Top, boundingBox.Width, boundingBox.Height)
                        };
                        // With glyph extraction on, a word's letters occupy a contiguous run in
                        // page.Fragments. Index is the run's start and LineNumber is its length.
                        // For example, a three-letter word added when Fragments already holds 10
                        // entries gets Index 10 and LineNumber 3.
                        if (extractGlyphs)
                        {
                            pdfWord.Index = page.Fragments.Count;
                            foreach (Letter letter in word.Letters)
                            {
                                PdfRectangle glyphRectangle = letter.GlyphRectangle;
                                page.Fragments.Add(new Fragment
                                {
                                    Text = letter.Value,
                                    Box = new BoundingBox(glyphRectangle.Left, glyphRectangle.Bottom, glyphRectangle.Right, glyphRectangle.Top, glyphRectangle.Width, glyphRectangle.Height),
                                    Angle = letter.PointSize
                                });
                            }

                            pdfWord.LineNumber = page.Fragments.Count - pdfWord.Index;
                        }

                        page.Words.Add(pdfWord);
                    }

                    // Paths with no bounding rectangle are skipped, so Boxes holds only measurable
                    // vector shapes.
                    foreach (PdfPath path in pdfPage.ExperimentalAccess.Paths)
                    {
                        PdfRectangle? boundingRectangle = path.GetBoundingRectangle();
                        if (boundingRectangle.HasValue)
                        {
                            PdfRectangle value = boundingRectangle.Value;
                            page.Boxes.Add(new BoundingBox(value.Left, value.Bottom, value.Right, value.Top, value.Width, value.Height));
                        }
                    }

                    // The page's crop-box edges are passed so that image coverage is measured
                    // against the visible area only.
                    page.IsRotated = HasImageCoverage(pdfPage, bounds.Left, bounds.Bottom, bounds.Right, bounds.Top);
                    pages.Add(page);
                }

                // StrictParsing is shared static state that is overwritten on every call. It
                // becomes true when at least half the pages have no words: with 4 pages and 2
                // empty, 4 < 4 fails, giving true; with 5 pages and 2 empty, 4 < 5 holds, giving
                // false. A document with no pages gives false.
                StrictParsing = pages.Count > 0 && !(pages.Count(p => p.Words.Count == 0) * 2 < pages.Count);
                return pages;
            }
        }

        internal static bool StrictParsing
        {
            get => hasCachedRules;
            private set => hasCachedRules = value;
        }

        /// <summary>
        /// The setter is private, so only this class can change the value.
        /// </summary>
        internal static bool MergeColumns
        {
            get => hasCachedLedgers;
            private set => hasCachedLedgers = value;
        }

        private static bool HasImageCoverage(UglyToad.PdfPig.Content.Page page, double minX, double minY, double maxX, double maxY)
        {
            try
            {
                // Negative widths or heights clamp to zero, and a page with zero area is reported
                // as not covered.
                double pageArea = Math.Max(0.0, maxX - minX) * Math.Max(0.0, maxY - minY);
                double imageArea = 0.0;
                if (pageArea <= 0.0)
                {
                    return false;
                }

                foreach (IPdfImage image in page.GetImages())
                {
                    PdfRectangle bounds = image.Bounds;
                    // Only each image's intersection with the page box counts. Overlapping images
                    // are each counted in full, so the sum can exceed the page area.
                    double overlapWidth = Math.Min(maxX, bounds.Right) - Math.Max(minX, bounds.Left);
                    double overlapHeight = Math.Min(maxY, bounds.Top) - Math.Max(minY, bounds.Bottom);
                    if (overlapWidth > 0.0 && overlapHeight > 0.0)
                    {
                        imageArea += overlapWidth * overlapHeight;
                    }
                }

                // The threshold is 60 percent of the page area. For a 600×800 page (480000), a
                // single 600×500 image (300000) passes because the threshold is 288000.
                return imageArea >= pageArea * 0.6;
            }
            catch
            {
                // Any failure while reading images is treated as no coverage, so page loading
                // continues.
                return false;
            }
        }
    }
}
