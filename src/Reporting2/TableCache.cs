/*
 * Packs a file the user could not import into a masked, gzip-compressed and encrypted JSON sample,
 * and posts that sample to a server. LoadTable picks one route: PDF pages go to PackTables, text
 * or binary files with no readable table go to PackRawFile, tables with rows go to PackFile, and
 * headerless text with content goes to PackError. Each masking route tries up to four (level,
 * seed) passes. After each pass it re-parses the masked copy and compares the result with the
 * original, keeping the first pass that shows no difference. Every route ends in Compress and then
 * EncryptPayload, and UploadPayload sends the result. The Reconciler status message and column
 * summary are shared state, so the pack methods save them first and restore them in finally.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Reconciliation;
using WebHost;
using BoundingBox = Reconciliation.Reconciler.BoundingBox;
using CsvOptions = Reconciliation.Reconciler.CsvOptions;
using Fragment = Reconciliation.Reconciler.Fragment;
using Messages = Resources.Messages;
using Page = Reconciliation.Reconciler.Page;
using Word2 = Reconciliation.Reconciler.Word2;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using PemReader = Org.BouncyCastle.OpenSsl.PemReader;

namespace Reporting2
{
    /// <summary>
    /// Everything here is static. The only long-lived state is the readonly keep-word set, the keep
    /// pattern, the associated-data bytes and one shared HttpClient, so calls do not depend on one
    /// another.
    /// </summary>
    public static class TableCache
    {
        public const string SampleAutoSendSetting = "StatementSamplesAutoSend";

        /// <summary>
        /// RSA public key in PEM text. A public key can only wrap data, so anything sealed with it
        /// opens only with the matching private key.
        /// </summary>
        internal const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA7cN/70cyYOKAfwYHt3Mq\nKw0g+V65yC1jQHJKE4kv6BzkndF0QwqR8oj7mHPefUU8EnGp8XCIlWhFwXNtcyxQ\nabhHl/N8FBGNPRZYKFms9udzUqPrmdLp/mUT8bedQmAGdlDTM9PxC5+isgpoSjMe\nxtfpoDDbDGVW+99lEBOSzRph3h4rDcYRSndH5t+QtYPbqNMBhKtEay8eL/EH960v\nG7V34CJmeqI7wnZPAsiypMKWPswX5PmrcPstsE1/om/1GpLmkB7kFrV8crLjC2QN\ngQxqmhB0CHiNQrhuYx8Jp4N263RvXjbGszklxmGclZRat5PYsdzVDl8w0FptFx93\nYCawoxq8FZScuEM+DilO/jozXq4xMMDu4GUSbHHtxcT5HQ9YOGBFZVB8oR+wpYUe\n7S6rI404N6nyWfROqyqodo5mLie3r3J1AXfd4meAUff+0ywQPcF96OIM0zTqZiLY\nzd7Y+A/gbDCx/akbeq2c03sujdXoBLNwtS/4U69+WIZxAgMBAAE=\n-----END PUBLIC KEY-----\n";

        /// <summary>
        /// Ceiling on the final encrypted envelope. The pack methods re-serialise with less content
        /// when the first envelope is larger than this.
        /// </summary>
        internal const int MaxInputBytes = 8 * 1024 * 1024; // 8MB

        /// <summary>
        /// Size limit for the raw route. IsRawCandidate rejects larger files, and PackRawFile
        /// throws before buffering more than this many bytes.
        /// </summary>
        internal const int MaxFileBytes = 5 * 1024 * 1024; // 5MB

        /// <summary>
        /// These bytes serve twice: as AES-GCM associated data and as the envelope's leading bytes.
        /// A reader must pass the same bytes back to decryption or the tag check fails.
        /// </summary>
        internal static readonly byte[] AdditionalData = Encoding.ASCII.GetBytes(Messages.awd());

        /// <summary>
        /// Words that masking leaves readable. Lookups upper-case the candidate with
        /// ToUpperInvariant and compare ordinally, so an entry matches only if it is stored in
        /// upper case. The collection initialiser calls Add, which returns false for a repeated
        /// entry instead of throwing.
        /// </summary>
        private static readonly HashSet<string> KeepWords = new HashSet<string>(StringComparer.Ordinal)
        {
            Messages.eK(), Messages.awE(), Messages.awe(), Messages.LB(), Messages.Lb(), Messages.awF(), Messages.awf(), Messages.awG(),
            Messages.awg(), Messages.awH(), Messages.awh(), Messages.aeB(), Messages.ek(), Messages.awI(), Messages.eL(), Messages.awi(),
            Messages.el(), Messages.awJ(), Messages.eM(), Messages.awj(), Messages.Gu(), Messages.GV(), Messages.gC(), Messages.gD(),
            Messages.awK(), Messages.gb(), Messages.acl(), Messages.MH(), Messages.awk(), Messages.gc(), Messages.awL(), Messages.gQ(),
            Messages.awl(), Messages.Gv(), Messages.awM(), Messages.awm(), Messages.Gy(), Messages.awN(), Messages.em(), Messages.awn(),
            Messages.eo(), Messages.awO(), Messages.eO(), Messages.cF(), Messages.GT(), Messages.Gt(), Messages.MB(), Messages.eQ(),
            Messages.Md(), Messages.MD(), Messages.ME(), Messages.awo(), Messages.awP(), Messages.awp(), Messages.gJ(), Messages.Mu(),
            Messages.MG(), Messages.awQ(), Messages.Mq(), Messages.awq(), Messages.awR(), Messages.Mt(), Messages.awr(), Messages.aOf(),
            Messages.awS(), Messages.aws(), Messages.awT(), Messages.gg(), Messages.gH(), Messages.gf(), Messages.gG(), Messages.gK(),
            Messages.ge(), Messages.gF(), Messages.gj(), Messages.gk(), Messages.gL(), Messages.gh(), Messages.ir(), Messages.Jq(),
            Messages.LF(), Messages.Lf(), Messages.jD(), Messages.jE(), Messages.lE(), Messages.ld(), Messages.jd(), Messages.lD(),
            Messages.MF(), Messages.Me(), Messages.Mf(), Messages.awt(), Messages.awU(), Messages.Mg(), Messages.awu(), Messages.awV(),
            Messages.awv(), Messages.NV(), Messages.awW(), Messages.aww(), Messages.awX(), Messages.MC(), Messages.Mb(), Messages.Mc(),
            Messages.awx(), Messages.awY(), Messages.awy(), Messages.awZ(), Messages.Hy(), Messages.kS(), Messages.ks(), Messages.kT(),
            Messages.kV(), Messages.kv(), Messages.kU(), Messages.ku(), Messages.kt(), Messages.Lc(), Messages.lS(), Messages.ls(),
            Messages.lt(), Messages.lT(), Messages.lu(), Messages.lU(), Messages.lV(), Messages.ix(), Messages.lv(), Messages.iy(),
            Messages.lw(), Messages.ky(), Messages.kZ(), Messages.awz(), Messages.ly(), Messages.lY(), Messages.aXA(), Messages.aXa(),
            Messages.Ma(), Messages.aXB(), Messages.aXb(), Messages.aXC(), Messages.aXc(), Messages.aXD(), Messages.aXd(), Messages.aXE(),
            Messages.aXe(), Messages.aXF(), Messages.aXf(), Messages.aXG(), Messages.lX(), Messages.lx(), Messages.kW(), Messages.NS(),
            Messages.Le(), Messages.LE(), Messages.aXg(), Messages.lB(), Messages.aXH(), Messages.aXh(), Messages.aXI(), Messages.aXi(),
            Messages.aXJ(), Messages.lc(), Messages.jA(), Messages.ja(), Messages.JZ(), Messages.Jz(), Messages.jL(), Messages.aXj(),
            Messages.aXK(), Messages.aXk(), Messages.aXL(), Messages.aXl(), Messages.aXM(), Messages.aXm(), Messages.kw(), Messages.ks(),
            Messages.kX(), Messages.Ld(), Messages.LD(), Messages.aXN(), Messages.lE(), Messages.aXn(), Messages.aXO(), Messages.Nw(),
            Messages.aXo(), Messages.aXP(), Messages.aXp(), Messages.kz(), Messages.aXQ(), Messages.Mn(), Messages.lZ(), Messages.lz(),
            Messages.aXq(), Messages.aSU(), Messages.jN(), Messages.fO(), Messages.mZ(), Messages.jp(), Messages.acD(), Messages.Na(),
            Messages.aXR(), Messages.aXr(), Messages.NG(), Messages.aXS(), Messages.kl(), Messages.Nf(), Messages.NC(), Messages.aXs(),
            Messages.NB(), Messages.Nb(), Messages.jq(), Messages.aXT(), Messages.aXt(), Messages.aXU(), Messages.aXu(), Messages.ND(),
            Messages.Nd(), Messages.Kg(), Messages.Ke(), Messages.Ka(), Messages.Nj(), Messages.aXV(), Messages.aXv(), Messages.NU(),
            Messages.Ks(), Messages.KT(), Messages.Kt(), Messages.aXW(), Messages.aXw(), Messages.aXX(), Messages.aXx(), Messages.aXY(),
            Messages.aXy(), Messages.aXZ(), Messages.aXz(), Messages.axA(), Messages.jb(), Messages.axa(), Messages.Ne(), Messages.axB(),
            Messages.LG(), Messages.axb(), Messages.LA(), Messages.axC(), Messages.axc(), Messages.axD(), Messages.axd(), Messages.axE(),
            Messages.NI(), Messages.axe(), Messages.axF(), Messages.axf(), Messages.axG(), Messages.Nk(), Messages.axg(), Messages.jP(),
            Messages.jQ(), Messages.jR(), Messages.jV(), Messages.jW(), Messages.KC(), Messages.KD(), Messages.jS(), Messages.jT(),
            Messages.KG(), Messages.KF(), Messages.KH(), Messages.jn(), Messages.jO(), Messages.jU(), Messages.jZ(), Messages.jY(),
            Messages.jX(), Messages.KB(), Messages.KA(), Messages.KI(), Messages.KJ(), Messages.KM(), Messages.Kw(), Messages.KL(),
            Messages.Kv(), Messages.KK(), Messages.KN(), Messages.KR(), Messages.Kx(), Messages.NJ(), Messages.KE(), Messages.KO(),
            Messages.KP(), Messages.KQ(), Messages.axH(), Messages.axh(), Messages.Ky(), Messages.axI(), Messages.axi(), Messages.axJ(),
            Messages.axj(), Messages.ka(), Messages.kb(), Messages.Kz(), Messages.kc(), Messages.axK(), Messages.axk(), Messages.Ku(),
            Messages.KS(), Messages.axL(), Messages.axl(), Messages.axM(), Messages.axm(), Messages.axN(), Messages.axn(), Messages.axO(),
            Messages.axo(), Messages.axP(), Messages.axp(), Messages.axQ(), Messages.axq(), Messages.axR(), Messages.axr(), Messages.KT(),
            Messages.Kt(), Messages.le(), Messages.lF(), Messages.lf(), Messages.lG(), Messages.lg(), Messages.lH(), Messages.lh(),
            Messages.lI(), Messages.li(), Messages.lJ(), Messages.lj(), Messages.lK(), Messages.lk(), Messages.lL(), Messages.ll(),
            Messages.lM(), Messages.lm(), Messages.lN(), Messages.ln(), Messages.lO(), Messages.lo(), Messages.lP(), Messages.lp(),
            Messages.lQ(),
        };

        /// <summary>
        /// A match anywhere in a value makes IsPreserved keep the whole value. CultureInvariant
        /// stops the user's culture from changing how the pattern matches.
        /// </summary>
        private static readonly Regex KeepPattern = new Regex(Messages.axS(), RegexOptions.CultureInvariant);

        /// <summary>
        /// One client, created on first use of the class and reused by every upload instead of one
        /// per request.
        /// </summary>
        private static readonly HttpClient Http = HttpFactory.Create(TimeSpan.FromMinutes(2));

        /// <summary>
        /// True only when the stored value equals the Messages.nt() string exactly. Any other
        /// value, including the one SetAutoSend(false) writes, reads as off.
        /// </summary>
        public static bool IsAutoSend()
            => SqliteStore.GetValue(Messages.avm()) == Messages.nt();

        public static void SetAutoSend(bool enabled)
        {
            // Stores one of two fixed strings, so IsAutoSend can read the flag back with an exact
            // comparison.
            SqliteStore.SetValue(Messages.avm(), enabled ? Messages.nt() : Messages.nU());
        }

        /// <summary>
        /// The route order matters. PDF comes first. The raw route is next, only when allowRaw is
        /// set, and IsFileWithoutTable reads the table, so a file with rows never goes raw. A
        /// successful table read comes next, and headerless text with lines is the last fallback.
        /// </summary>
        public static PackedResult LoadTable(string path, string format, string source, bool allowRaw = false)
        {
            // PDFs are recognised before any table read, so the table reader never sees them.
            if (Reconciler.IsPdfFile(path))
                return PackTables(Reconciler.ReadPages(path, format, true), source);
            if (allowRaw && IsFileWithoutTable(path, format))
                return PackRawFile(path, source);

            // Keeps the read exception, if any, so PackError can report it or it can be rethrown
            // below.
            Exception failure = null;
            try
            {
                // This read only checks for rows. PackFile reads the table again.
                DataTable table = Reconciler.ReadTableWithFormat(path, format).Item1;
                if (table != null && table.Rows.Count > 0)
                    return PackFile(path, format, source);
            }
            catch (Exception ex)
            {
                // Swallowed for now so the headerless-text fallback below still gets a chance.
                failure = ex;
            }

            // Headerless text with at least one non-blank line is packed from its lines even when
            // no table came out. The failure goes with it and may be null.
            if (HasContentLines(path))
                return PackError(path, source, failure);
            // ExceptionDispatchInfo rethrows the original exception with its stack trace intact,
            // instead of starting a new trace here.
            if (failure != null)
                ExceptionDispatchInfo.Capture(failure).Throw();
            // Reached when the read returned null or zero rows and no fallback applies.
            throw new InvalidOperationException(Messages.avN());
        }

        /// <summary>
        /// Any exception during the read counts as no rows, so callers can use this as a plain
        /// predicate.
        /// </summary>
        public static bool TableHasRows(string path, string format)
        {
            try
            {
                DataTable table = Reconciler.ReadTableWithFormat(path, format).Item1;
                return table != null && table.Rows.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Short-circuit evaluation stops at the first route that could take the file, so later
        /// checks run only when earlier ones fail.
        /// </summary>
        public static bool IsLoadable(string path, string format)
            => TableHasRows(path, format) || HasContentLines(path) || IsRawCandidate(path);

        /// <summary>
        /// The cheap size and existence test runs first. Missing, empty, oversized and PDF files
        /// never trigger a table read here.
        /// </summary>
        public static bool IsFileWithoutTable(string path, string format)
            => IsRawCandidate(path) && !TableHasRows(path, format);

        /// <summary>
        /// Accepts existing non-PDF files from 1 byte up to MaxFileBytes. For example, a file of 5
        /// MB plus one byte returns false. Any IO or path error reads as false.
        /// </summary>
        private static bool IsRawCandidate(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return false;
                long length = new FileInfo(path).Length;
                return length > 0 && length <= MaxFileBytes && !Reconciler.IsPdfFile(path);
            }
            catch
            {
                return false;
            }
        }

        internal static bool HasContentLines(string path)
        {
            try
            {
                string kind = Reconciler.GetFileKindName(path);
                if (kind != Messages.Ps() && kind != Messages.avn())
                    return false;
                CsvOptions options = Reconciler.ReadTextFileWithEncoding(path);
                // When the options report HasHeader, the lines are never read. Otherwise at most
                // 5000 lines are checked, so a file whose first 5000 lines are blank counts as
                // having no content.
                return !options.HasHeader && ReadLines(path, options, 5000).Any(line => line.Trim().Length > 0);
            }
            catch
            {
                return false;
            }
        }

        private static List<string> ReadLines(string path, CsvOptions options, int maxLines)
        {
            var lines = new List<string>();
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // With a known encoding, BOM detection is off and that encoding is used as given.
            // Without one, the reader starts from UTF-8 but honours a byte-order mark.
            using var reader = options?.Encoding != null ? new StreamReader(stream, options.Encoding, false) : new StreamReader(stream, Encoding.UTF8, true);
            string line;
            // The count is tested before ReadLine, so no extra line is read once the list is full.
            // Returned lines have no terminators.
            while (lines.Count < maxLines && (line = reader.ReadLine()) != null)
                lines.Add(line);
            return lines;
        }

        /// <summary>
        /// Masks PDF pages. To prove the mask did not change the meaning, it serialises the masked
        /// pages, parses them back and re-runs row extraction, then compares with the original
        /// summary. If all four passes differ, the last pass is still packed, and its difference
        /// text replaces the default mode string.
        /// </summary>
        internal static PackedResult PackTables(List<Page> pages, string source)
        {
            // Summaries record GetStatusMessage after each extraction. The caller's status is
            // therefore saved here and put back in finally whatever happens.
            string status = Reconciler.GetStatusMessage();
            try
            {
                TableSummary summary = SummarizePages(pages);
                // Pages without any words leave nothing to mask or verify, so packing stops here.
                if (summary.CellCount == 0)
                    throw new InvalidOperationException(Messages.avO());

                List<Page> masked = null;
                string difference = null;
                int level = 0, seed = 0;
                // Two seeds at level 0, then two at level 1, where IsPreserved and MaskNumber keep
                // more content. Each seed gives a different but repeatable scramble.
                foreach ((int passLevel, int passSeed) in new[] { (0, 1), (0, 2), (1, 3), (1, 4) })
                {
                    level = passLevel;
                    seed = passSeed;
                    masked = MaskRecords(pages, level, seed);
                    // The check round-trips without fragments, which ParseTables treats as
                    // optional, and with an empty difference string. Only the page and word data
                    // feed the comparison.
                    difference = CompareSummaries(summary, SummarizePages(ParseTables(SerializePages(masked, summary, source, level, seed, Messages.s(), false))));
                    if (difference == null)
                        break;
                }

                // The first envelope includes fragment text. If it is larger than MaxInputBytes,
                // the pages are packed again without fragments to save space.
                byte[] payload = EncryptPayload(Compress(SerializePages(masked, summary, source, level, seed, difference ?? Messages.avo(), true)));
                if (payload.Length > MaxInputBytes)
                    payload = EncryptPayload(Compress(SerializePages(masked, summary, source, level, seed, difference ?? Messages.avo(), false)));

                if (payload.Length > MaxInputBytes)
                    throw new InvalidOperationException(Messages.avP());

                // On this route SkippedRows carries the page count and RowCount carries the total
                // word count.
                return new PackedResult
                {
                    Data = payload,
                    Source = source,
                    Mode = difference ?? Messages.avo(),
                    SkippedRows = pages.Count,
                    RowCount = summary.CellCount,
                };
            }
            finally
            {
                Reconciler.SetStatusMessage(status);
            }
        }

        internal static PackedResult PackFile(string path, string format, string source)
        {
            string status = Reconciler.GetStatusMessage();
            try
            {
                // The tuple holds the table, the detected format name, whether the file is text,
                // and the delimiter. All four are carried into the JSON so the sample can be
                // re-read the same way.
                var read = Reconciler.ReadTableWithFormat(path, format);
                DataTable table = read.Item1;
                string tableFormat = read.Item2;
                bool isText = read.Item3;
                char delimiter = read.Item4;
                if (table == null || table.Rows.Count == 0)
                    throw new InvalidOperationException(Messages.avN());

                // CellCount counts only non-null cells that are not empty strings. A table whose
                // rows hold nothing but blanks is therefore refused here even though it has rows.
                TableSummary summary = SummarizeTable(table, isText);
                if (summary.CellCount == 0)
                    throw new InvalidOperationException(Messages.avN());

                DataTable masked = null;
                Dictionary<string, string> replacements = null;
                string difference = null;
                int level = 0, seed = 0;
                foreach ((int passLevel, int passSeed) in new[] { (0, 1), (0, 2), (1, 3), (1, 4) })
                {
                    level = passLevel;
                    seed = passSeed;
                    var maskedTable = MaskTable(table, level, seed);
                    masked = maskedTable.Item1;
                    // The replacement map from the winning (or last) pass is kept, so the
                    // text-line masking below reuses the same substitutions. For example, if a
                    // cell's Oakfield became Tqmrbxnh, the same word in the raw lines also becomes
                    // Tqmrbxnh.
                    replacements = maskedTable.Item2;

                    // Serialised without lines and parsed back with ParseDataTable. The isText
                    // flag is taken from the JSON, so the comparison also shows whether that flag
                    // survives the round trip.
                    var roundTrip = ParseDataTable(SerializeTable(masked, summary, source, level, seed, Messages.s(), tableFormat, isText, delimiter, null, null, null));
                    difference = CompareSummaries(summary, SummarizeTable(roundTrip.Item1, roundTrip.Item2));
                    if (difference == null)
                        break;
                }

                // For text files the raw lines are masked too. The Random is seeded seed+1000, so
                // words not already in the map get fresh scrambles while known words match the
                // cells.
                List<string> lines = isText ? MaskFileLines(path, delimiter, level, seed, replacements) : null;
                // First attempt carries the masked lines. If the envelope is too big, the next
                // line retries with the table alone.
                byte[] payload = EncryptPayload(Compress(SerializeTable(masked, summary, source, level, seed, difference ?? Messages.avo(), tableFormat, isText, delimiter, lines, null, null)));
                if (payload.Length > MaxInputBytes && lines != null)
                    payload = EncryptPayload(Compress(SerializeTable(masked, summary, source, level, seed, difference ?? Messages.avo(), tableFormat, isText, delimiter, null, null, null)));

                // Even the table alone is too large, so the sample is refused rather than sent
                // oversized.
                if (payload.Length > MaxInputBytes)
                    throw new InvalidOperationException(Messages.avP());

                return new PackedResult
                {
                    Data = payload,
                    Source = source,
                    Mode = difference ?? Messages.avo(),
                    SkippedRows = 0,
                    RowCount = summary.CellCount,
                };
            }
            finally
            {
                Reconciler.SetStatusMessage(status);
            }
        }

        internal static PackedResult PackError(string path, string source, Exception failure)
        {
            string status = Reconciler.GetStatusMessage();
            // The column summary is saved with the status and both are restored in finally, since
            // the reads below go through the shared Reconciler.
            string columns = Reconciler.GetColumnSummary();
            string tempFile = null;
            try
            {
                CsvOptions options = Reconciler.ReadTextFileWithEncoding(path);
                // Only headerless text is handled here. Files whose options report a header are
                // refused, with the message built by BuildBackupFileName.
                if (options.HasHeader)
                    throw new InvalidOperationException(Reconciler.BuildBackupFileName(path));

                // Up to 50000 lines are masked and sent, which caps both work and payload size.
                List<string> lines = ReadLines(path, options, 50000);
                if (!lines.Any(line => line.Trim().Length > 0))
                    throw new InvalidOperationException(Messages.avN());

                char delimiter = Reconciler.DetectDelimiter(path, options);
                FileMetadata metadata = FileMetadata.FromFile(path, options);
                (string description, Exception readFailure) = DescribeTable(path);
                // The exception passed in by the caller takes priority. The description read's own
                // failure is used only when none was passed.
                if (failure == null)
                    failure = readFailure;
                // The Encoding field is reused to carry DescribeTable's text, which the serialiser
                // writes into the source section.
                metadata.Encoding = description;

                // Header cells found by FindHeaderRow seed the map with identity entries, so
                // header words stay readable wherever they appear in the lines.
                Dictionary<string, string> headerTokens = CollectHeaderTokens(lines, delimiter);

                // A unique name in the temp folder, keeping the original extension when there is
                // one and a fixed default otherwise.
                tempFile = Path.Combine(Path.GetTempPath(), Messages.avp() + Guid.NewGuid().ToString(Messages.bI()) + (metadata.Extension.Length > 0 ? metadata.Extension : Messages.pq()));

                List<string> masked = null;
                Dictionary<string, string> replacements = null;
                string difference = null;
                int level = 0, seed = 0;
                foreach ((int passLevel, int passSeed) in new[] { (0, 1), (0, 2), (1, 3), (1, 4) })
                {
                    level = passLevel;
                    seed = passSeed;
                    // Each pass starts from a fresh copy of the header tokens, so replacements
                    // from a failed pass cannot leak into the next.
                    replacements = new Dictionary<string, string>(headerTokens, StringComparer.Ordinal);
                    masked = MaskLines(lines, delimiter, level, seed, replacements);
                    // The same temp file is overwritten each pass, written with the original line
                    // ending, trailing newline and charset.
                    WriteLines(tempFile, masked, metadata);

                    string maskedDescription = DescribeTable(tempFile).Item1;
                    // The check is an exact string compare of the two descriptions, so the masked
                    // copy must give the same row and column counts or the same classified
                    // failure. On mismatch, both descriptions go into the difference text, masked
                    // first.
                    difference = maskedDescription == description ? null : Messages.avQ() + maskedDescription + Messages.avq() + description;
                    if (difference == null)
                        break;
                }

                // On this route CellCount is the number of non-blank lines.
                var summary = new TableSummary { CellCount = lines.Count(line => line.Trim().Length > 0) };
                if (failure != null)
                {
                    metadata.ErrorType = failure.GetType().FullName;
                    metadata.ErrorDetails = CaptureFrames(failure);
                    // Quoted parts of the error message are masked with the last pass's level,
                    // seed and replacements. A name quoted in the error then matches its masked
                    // form in the lines.
                    summary.ErrorMessage = UsageReporter.ClassifyException(failure) + Messages.By() + MaskMessage(failure.Message, level, seed, replacements);
                }

                // Halving loop: count starts at all lines and shrinks until the envelope fits.
                int count = masked.Count;
                byte[] payload;
                do
                {
                    // Records how many lines were dropped: zero on the first try, which the
                    // serialiser leaves out. For example, 50000 lines that never fit go to 25000,
                    // 12500 and so on, with ErrorLineCount rising to match.
                    metadata.ErrorLineCount = masked.Count - count;
                    payload = EncryptPayload(Compress(SerializeTable(new DataTable(), summary, source, level, seed, difference ?? Messages.avo(), metadata.Format, true, delimiter, count == masked.Count ? masked : masked.Take(count).ToList(), metadata, null)));
                    // The loop ends when the envelope fits, or after packing fewer than 200 lines.
                    // For example, count 300 that is too big becomes 150, and 150 is packed once
                    // and then accepted or rejected below.
                    if (payload.Length <= MaxInputBytes || count < 200)
                        break;

                    count /= 2;
                }
                while (true);

                // Even the smallest attempt is over the ceiling, so nothing is sent.
                if (payload.Length > MaxInputBytes)
                    throw new InvalidOperationException(Messages.avP());

                return new PackedResult
                {
                    Data = payload,
                    Source = source,
                    Mode = difference ?? Messages.avo(),
                    SkippedRows = 0,
                    RowCount = summary.CellCount,
                };
            }
            finally
            {
                // Restores the shared Reconciler state even when masking or packing threw.
                Reconciler.SetStatusMessage(status);
                Reconciler.SetColumnSummary(columns);
                if (tempFile != null)
                {
                    try
                    {
                        // Deleting the temp file is best effort. A file still locked is left
                        // behind rather than hiding the real result.
                        File.Delete(tempFile);
                    }
                    catch
                    {
                    }
                }
            }
        }

        internal static PackedResult PackRawFile(string path, string source)
        {
            string status = Reconciler.GetStatusMessage();
            string columns = Reconciler.GetColumnSummary();
            TableSummary summary;
            FileMetadata metadata;
            bool isTabular;
            char delimiter;
            byte[] bytes;
            try
            {
                // The whole file is buffered up front, because the bytes themselves are sent.
                // Empty and oversized files are rejected before allocating.
                using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (stream.Length == 0)
                        throw new InvalidOperationException(Messages.avN());
                    if (stream.Length > MaxFileBytes)
                        throw new InvalidOperationException(Messages.avR());
                    bytes = new byte[stream.Length];
                    // ReadExactly throws if the file shrinks between the length check and the
                    // read, so the byte array is never partly filled.
                    stream.ReadExactly(bytes);
                }

                string kind = Reconciler.GetFileKindName(path);
                bool isText = kind == Messages.Ps() || kind == Messages.avn();
                // Encoding detection runs on the buffered bytes. The file counts as tabular only
                // if it is text and its options report no header.
                CsvOptions options = isText ? Reconciler.DetectEncoding(bytes, true) : null;
                isTabular = options != null && !options.HasHeader;
                if (!isTabular)
                {
                    // Non-tabular files get hand-built metadata: no line-ending counts, and one of
                    // two fixed charset strings depending on whether the file is text.
                    metadata = new FileMetadata
                    {
                        Extension = Path.GetExtension(path).ToLowerInvariant(),
                        Format = kind,
                        ByteLength = bytes.Length,
                        Charset = options != null ? Messages.Fj() : Messages.s(),
                    };
                }
                else
                {
                    // FromFile reads the file again as text to count line endings and to note a
                    // trailing newline.
                    metadata = FileMetadata.FromFile(path, options);
                }

                (string description, Exception failure) = DescribeTable(path);
                // The table description goes in the Encoding field, as in PackError.
                metadata.Encoding = description;
                List<string> lines = isTabular ? ReadLines(path, options, 50000) : null;
                // '\0' means no delimiter, and SerializeTable leaves the delimiter out when it is
                // zero.
                delimiter = isTabular ? Reconciler.DetectDelimiter(path, options) : '\0';
                // Non-blank line count for tabular text, otherwise 0.
                summary = new TableSummary { CellCount = lines != null ? lines.Count(line => line.Trim().Length > 0) : 0 };
                if (failure != null)
                {
                    metadata.ErrorType = failure.GetType().FullName;
                    metadata.ErrorDetails = CaptureFrames(failure);
                    // The message goes into the summary as is. SerializeTable applies
                    // SanitizeMessage when it writes it.
                    summary.ErrorMessage = UsageReporter.ClassifyException(failure) + Messages.By() + failure.Message;
                }

                // First attempt includes the read lines. If too big, it retries with only the
                // bytes and metadata.
                byte[] payload = Pack(lines);
                if (payload.Length > MaxInputBytes && lines != null)
                    payload = Pack(null);

                if (payload.Length > MaxInputBytes)
                    throw new InvalidOperationException(Messages.avR());

                // Unlike the other routes, Source and Mode here are fixed values. The caller's
                // source still goes into the JSON through Pack.
                return new PackedResult
                {
                    Data = payload,
                    Source = Messages.avr(),
                    Mode = Messages.avS(),
                    SkippedRows = 0,
                    RowCount = summary.CellCount,
                };
            }
            finally
            {
                Reconciler.SetStatusMessage(status);
                Reconciler.SetColumnSummary(columns);
            }

            // The local function reads the outer locals. It is only called after all of them are
            // assigned, as C#'s definite-assignment rule requires at each call site. The mask
            // section is left out because raw is not null.
            byte[] Pack(List<string> sample)
                => EncryptPayload(Compress(SerializeTable(new DataTable(), summary, source, 0, 0, Messages.s(), metadata.Format, isTabular, delimiter, sample, metadata, bytes)));
        }

        /// <summary>
        /// Maps a stored charset name back to an Encoding. A name starting with Messages.FL() and
        /// holding digits from index 8 selects that code page. Two other prefixes select little- or
        /// big-endian UTF-16, and anything else, including null, gives UTF-8. A Messages.avT()
        /// substring anywhere turns the byte-order mark on.
        /// </summary>
        private static Encoding ResolveEncoding(string name)
        {
            name ??= Messages.s();
            if (name.StartsWith(Messages.FL(), StringComparison.Ordinal) && int.TryParse(name.Substring(8), out int codePage))
            {
                // The code-pages provider is registered before use, so Encoding.GetEncoding can
                // resolve non-Unicode code pages.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                try
                {
                    // An unknown or unsupported code page falls through to the prefix checks below
                    // instead of failing the write.
                    return Encoding.GetEncoding(codePage);
                }
                catch
                {
                }
            }

            if (name.StartsWith(Messages.avs(), StringComparison.Ordinal))
                return new UnicodeEncoding(false, name.Contains(Messages.avT()));
            if (name.StartsWith(Messages.avt(), StringComparison.Ordinal))
                return new UnicodeEncoding(true, name.Contains(Messages.avT()));

            return new UTF8Encoding(name.Contains(Messages.avT()));
        }

        private static void WriteLines(string path, List<string> lines, FileMetadata metadata)
        {
            // Lines are joined with the file's dominant line ending, and a final ending is added
            // only when the original had one and there are lines. For example, lines a and b with
            // EndsWithNewline give a, ending, b, ending.
            string joined = string.Join(metadata.LineEndingName, lines) + (metadata.EndsWithNewline && lines.Count > 0 ? metadata.LineEndingName : Messages.s());
            // File.WriteAllText writes the encoding's preamble when it has one, so the BOM flag
            // chosen in ResolveEncoding shows up in the file.
            File.WriteAllText(path, joined, ResolveEncoding(metadata.Charset));
        }

        /// <summary>
        /// Gives a short text of row and column counts, a fixed text for no rows, or a failure text
        /// with the classified exception. The exception is returned too, for the caller to report.
        /// The format is passed as null, so the reader detects it itself.
        /// </summary>
        private static (string, Exception) DescribeTable(string path)
        {
            try
            {
                DataTable table = Reconciler.ReadTableWithFormat(path, null).Item1;
                // A null table is treated as zero rows.
                int rows = table?.Rows.Count ?? 0;
                string output;
                if (rows != 0)
                    output = $"{Messages.avU()}{rows}{Messages.avu()}{table.Columns.Count}";
                else
                    output = Messages.avV();

                return (output, null);
            }
            catch (Exception failure)
            {
                return (Messages.avv() + UsageReporter.ClassifyException(failure), failure);
            }
        }

        private static Dictionary<string, string> CollectHeaderTokens(List<string> lines, char delimiter)
        {
            var tokens = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                var parsed = lines.Take(200).Select(line => SplitRow(line, delimiter)).ToList();
                // Columns are the widest of the first 200 parsed rows, capped at 400. For example,
                // rows of 3, 5 and 2 fields give 5 columns, and a 600-field row gives 400.
                int columns = Math.Min(400, parsed.Count == 0 ? 0 : parsed.Max(row => row.Count));
                if (columns == 0)
                    return tokens;

                var table = new DataTable();
                for (int column = 0; column < columns; column++)
                    table.Columns.Add((column + 1).ToString(), typeof(object));
                foreach (var row in parsed)
                {
                    var value = table.NewRow();
                    // Short rows leave their trailing cells DBNull. Fields past the column cap are
                    // dropped.
                    for (int column = 0; column < columns && column < row.Count; column++)
                        value[column] = row[column];
                    table.Rows.Add(value);
                }

                int header = Reconciler.FindHeaderRow(table);
                if (header >= 0)
                {
                    foreach (object cell in table.Rows[header].ItemArray)
                    {
                        // Every pattern match in a header cell maps to itself, so masking later
                        // leaves those tokens unchanged.
                        if (cell is string text)
                            foreach (Match match in Regex.Matches(text, Messages.avW()))
                                tokens[match.Value] = match.Value;
                    }
                }
            }
            catch
            {
            }

            return tokens;
        }

        private static List<string> SplitRow(string line, char delimiter)
        {
            var result = new List<string>();
            var builder = new StringBuilder();
            bool quoted = false;
            foreach (char character in line)
            {
                if (character == '"')
                {
                    // Quote characters only toggle quoted mode and are not kept. There is no
                    // escape handling, so "a""b" becomes ab. With ',' as delimiter, x, "y,z" ,w
                    // splits into x, y,z and w after trimming.
                    quoted = !quoted;
                }
                else if (character == delimiter && !quoted)
                {
                    result.Add(builder.ToString().Trim());
                    builder.Clear();
                }
                else
                {
                    builder.Append(character);
                }
            }

            // The last field is always added, so an empty line gives one empty field.
            result.Add(builder.ToString().Trim());
            return result;
        }

        /// <summary>
        /// Records only type and method names from an exception and its inner exceptions, with no
        /// messages, file names or line numbers. Each link adds at most 12 frames. A new link
        /// starts only while fewer than 24 entries exist, so the list can end somewhat above 24.
        /// For example, an outer exception of 12 frames plus an inner one of 12 frames gives 25
        /// entries.
        /// </summary>
        private static List<string> CaptureFrames(Exception failure)
        {
            var frames = new List<string>();
            for (var link = failure; link != null && frames.Count < 24; link = link.InnerException)
            {
                // Inner exceptions get a marker entry with their type name. The outer one does
                // not, since its type is sent separately as ErrorType.
                if (!ReferenceEquals(link, failure))
                    frames.Add(Messages.avw() + link.GetType().FullName);

                // false skips file and line lookup, so only method information is read.
                var trace = new StackTrace(link, false);
                var walked = trace.GetFrames() ?? Array.Empty<StackFrame>();
                foreach (var frame in walked.Take(12))
                {
                    var method = frame.GetMethod();
                    // A placeholder stands in when the frame has no method or the method has no
                    // declaring type.
                    frames.Add(method == null ? Messages.aUQ() : (method.DeclaringType?.FullName ?? Messages.aUQ()) + Messages.Bz() + method.Name);
                }
            }

            return frames;
        }

        private static string MaskMessage(string message, int level, int seed, Dictionary<string, string> replacements)
        {
            // The seed is offset by 2000, keeping this stream apart from the cell (seed) and line
            // (seed+1000) streams while staying repeatable.
            var random = new Random(seed + 2000);
            replacements ??= new Dictionary<string, string>(StringComparer.Ordinal);
            return Regex.Replace(SanitizeMessage(message), Messages.avX(), match =>
            {
                string inner = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
                // Each match is rebuilt as its first character, the masked inner text from group 1
                // or 2, and that same character again. Text outside matches stays as sanitised.
                return match.Value[0] + RepairSurrogates(MaskText(inner, level, random, replacements)) + match.Value[0];
            });
        }

        /// <summary>
        /// Reads an uploaded sample back into ledger entries. Samples without the table kind are
        /// page samples from SerializePages. A source flag of false is written whenever
        /// SerializeTable gets metadata, so both PackError and PackRawFile samples take the file
        /// route. Everything else is rebuilt as a DataTable.
        /// </summary>
        internal static List<LedgerEntry> ParseUploadedTables(byte[] data, List<string> warnings, List<string> errors)
        {
            bool isTable, isRaw;
            // The document is disposed before the later calls, which parse the bytes again
            // themselves.
            using (JsonDocument document = JsonDocument.Parse(data))
            {
                JsonElement root = document.RootElement;
                isTable = root.TryGetProperty(Messages.qa(), out JsonElement kind) && kind.GetString() == Messages.avx();
                isRaw = root.TryGetProperty(Messages.x(), out JsonElement sourceElement) && sourceElement.TryGetProperty(Messages.avY(), out JsonElement tabular) && tabular.ValueKind == JsonValueKind.False;
            }

            // Page samples have no kind property, so they go through ParseTables and ReadRowSets.
            if (!isTable)
                return Reconciler.ReadRowSets(ParseTables(data), Messages.Yx(), Messages.avy(), warnings, errors);

            if (isRaw)
            {
                // Base path without extension. ExtractJsonFile adds one.
                string path = Path.Combine(Path.GetTempPath(), Messages.avp() + Guid.NewGuid().ToString(Messages.bI()));
                path = ExtractJsonFile(data, path);
                try
                {
                    return Reconciler.ImportTables(path, Messages.Yx(), Messages.avy(), null, warnings, errors);
                }
                finally
                {
                    // Cleanup is best effort and never replaces the import result or its
                    // exception.
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {
                    }
                }
            }

            var parsed = ParseDataTable(data);
            return Reconciler.ExtractRecords(parsed.Item1, parsed.Item2, Messages.Yx(), Messages.avy(), warnings);
        }

        internal static string ExtractJsonFile(byte[] data, string basePath)
        {
            using JsonDocument document = JsonDocument.Parse(data);
            JsonElement root = document.RootElement;
            var metadata = new FileMetadata();
            if (root.TryGetProperty(Messages.x(), out JsonElement sourceElement))
            {
                if (sourceElement.TryGetProperty(Messages.avZ(), out JsonElement extension))
                    metadata.Extension = extension.GetString() ?? Messages.s();
                if (sourceElement.TryGetProperty(Messages.avz(), out JsonElement charset))
                    metadata.Charset = charset.GetString() ?? Messages.s();
                if (sourceElement.TryGetProperty(Messages.aWA(), out JsonElement endsWithNewline))
                    metadata.EndsWithNewline = endsWithNewline.ValueKind == JsonValueKind.True;
                if (sourceElement.TryGetProperty(Messages.aWa(), out JsonElement lineEndings))
                {
                    if (lineEndings.TryGetProperty(Messages.aWB(), out JsonElement crLf))
                        metadata.CrLfCount = crLf.GetInt32();
                    if (lineEndings.TryGetProperty(Messages.aWb(), out JsonElement lf))
                        metadata.LfCount = lf.GetInt32();
                    if (lineEndings.TryGetProperty(Messages.Uq(), out JsonElement cr))
                        metadata.CrCount = cr.GetInt32();
                }
            }

            // An extension holding separators or invalid characters, or one that is not a single
            // extension by itself, is replaced by the default. The file name is therefore always
            // basePath plus one extension.
            string path = basePath + (metadata.Extension.Length > 0 && IsPlainExtension(metadata.Extension) ? metadata.Extension : Messages.pq());
            if (root.TryGetProperty(Messages.aWC(), out JsonElement raw) && raw.ValueKind == JsonValueKind.String)
            {
                // Stored raw bytes take precedence over lines. GetBytesFromBase64 throws if the
                // text is not valid base64.
                File.WriteAllBytes(path, raw.GetBytesFromBase64());
                return path;
            }

            // With no lines property, the file is written empty. The line-ending counts default to
            // zero, so LineEndingName falls to its last choice.
            List<string> lines = root.TryGetProperty(Messages.Ps(), out JsonElement rows)
                ? rows.EnumerateArray().Select(row => row.GetString() ?? Messages.s()).ToList()
                : new List<string>();
            WriteLines(path, lines, metadata);
            return path;
        }

        /// <summary>
        /// For example, .csv passes. csv fails because Path.GetExtension returns an empty string.
        /// .tar.gz fails because it returns .gz, and /x.csv fails on the separator.
        /// </summary>
        private static bool IsPlainExtension(string extension)
            => extension.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && extension.IndexOf(Path.DirectorySeparatorChar) < 0
                && extension.IndexOf(Path.AltDirectorySeparatorChar) < 0
                && Path.GetExtension(extension) == extension;

        /// <summary>
        /// Checks run in order and the first match wins. The raw flag beats everything, and a null
        /// source has its own label before any string test.
        /// </summary>
        public static string GetKindLabel(string source, bool isRaw)
            => isRaw ? Messages.ah()
                : source == null ? Messages.dk()
                : source.StartsWith(Messages.aWc(), StringComparison.Ordinal) ? Messages.aWf()
                : source.Contains(Messages.aWD()) ? Messages.aWF()
                : source.Contains(Messages.aWd()) ? Messages.aWe()
                : Messages.aWE();

        private static TableSummary SummarizePages(List<Page> pages)
        {
            // CellCount here is the total word count across all pages.
            var summary = new TableSummary { CellCount = pages.Sum(page => page.Words.Count) };
            var rowTotals = new List<string>();
            var columnNotes = new List<string>();
            try
            {
                // The two lists are only counted. Their contents are not kept in the summary.
                summary.Items = Reconciler.ReadRowSets(pages, Messages.Yx(), Messages.avy(), rowTotals, columnNotes);
                summary.Checksum = Reconciler.GetStatusMessage();
            }
            catch (Exception failure)
            {
                // Only the short type name and message are stored. Two runs failing the same way
                // compare equal, while a different message counts as a difference. Items stays an
                // empty list.
                summary.ErrorMessage = failure.GetType().Name + Messages.By() + failure.Message;
            }

            // Counted even after a failure, so partly filled lists still count.
            summary.RowTotal = rowTotals.Count;
            summary.ColumnCount = columnNotes.Count;
            return summary;
        }

        private static TableSummary SummarizeTable(DataTable table, bool isText)
        {
            var summary = new TableSummary();
            foreach (DataRow row in table.Rows)
            {
                foreach (object cell in row.ItemArray)
                {
                    if (cell == null || cell is DBNull)
                        continue;
                    // Non-string values count even when zero. For example, a row of "", 0.0, null
                    // and "x" adds 2.
                    if (!(cell is string text) || text.Length != 0)
                        summary.CellCount++;
                }
            }

            var rowTotals = new List<string>();
            try
            {
                summary.Items = Reconciler.ExtractRecords(table, isText, Messages.Yx(), Messages.avy(), rowTotals);
                summary.Checksum = Reconciler.GetStatusMessage();
            }
            catch (Exception failure)
            {
                summary.ErrorMessage = failure.GetType().Name + Messages.By() + failure.Message;
            }

            summary.RowTotal = rowTotals.Count;
            return summary;
        }

        private static string CompareSummaries(TableSummary original, TableSummary masked)
        {
            // Checks run from cheapest to finest and return the first difference. null means the
            // masked copy parsed to the same result.
            if (original.ErrorMessage != masked.ErrorMessage)
                return Messages.aWG();

            // Gives the masked count before the original count, for example 4 then 5 around the
            // message text.
            if (original.Items.Count != masked.Items.Count)
                return $"{masked.Items.Count}{Messages.aWg()}{original.Items.Count}";

            for (int index = 0; index < original.Items.Count; index++)
            {
                LedgerEntry left = original.Items[index];
                LedgerEntry right = masked.Items[index];
                // B and j must match exactly. c, D and d may differ by up to 0.0001, so 12.34
                // against 12.34005 passes. The reported index is 1-based, so a mismatch at index 2
                // names item 3.
                if (left.B() != right.B()
                    || Math.Abs(left.c() - right.c()) > 0.0001
                    || Math.Abs(left.D() - right.D()) > 0.0001
                    || Math.Abs(left.d() - right.d()) > 0.0001
                    || left.j() != right.j())
                    return $"{Messages.Gq()}{index + 1}{Messages.aWH()}";

                // C's result is compared only by length, with null counted as empty. Masking
                // changes characters but keeps length.
                if ((left.C() ?? Messages.s()).Length != (right.C() ?? Messages.s()).Length)
                    return $"{Messages.Gq()}{index + 1}{Messages.aWh()}";
            }

            // These two counts come from the lists filled during extraction.
            if (original.RowTotal != masked.RowTotal || original.ColumnCount != masked.ColumnCount)
                return Messages.aWI();

            if (original.Checksum != masked.Checksum)
                return Messages.aWi();

            return null;
        }

        internal static List<Page> MaskRecords(List<Page> pages, int level, int seed)
        {
            // One Random and one replacement map serve all pages, so a word that appears twice
            // gets the same replacement.
            var random = new Random(seed);
            var replacements = new Dictionary<string, string>(StringComparer.Ordinal);
            var result = new List<Page>();
            foreach (Page page in pages)
            {
                // The copy gets its own Fragment objects, so the text rewrites below leave the
                // caller's pages untouched.
                var copy = new Page { Box = page.Box };
                copy.Boxes.AddRange(page.Boxes);
                foreach (Fragment fragment in page.Fragments)
                    copy.Fragments.Add(new Fragment { Text = fragment.Text, Box = fragment.Box, Angle = fragment.Angle });

                foreach (Word2 word in page.Words)
                {
                    // The masked text replaces the word. Box, Index and LineNumber are copied so
                    // layout-based extraction sees the same geometry.
                    string masked = RepairSurrogates(MaskIfSensitive(word.Text, level, random, replacements));
                    copy.Words.Add(new Word2 { Text = masked, Box = word.Box, Index = word.Index, LineNumber = word.LineNumber });

                    // Index is used as the first fragment and LineNumber as the number of
                    // fragments making up the word. Words whose range runs past the list are
                    // skipped.
                    if (word.LineNumber > 0 && word.Index + word.LineNumber <= copy.Fragments.Count)
                    {
                        List<Fragment> parts = copy.Fragments.GetRange(word.Index, word.LineNumber);
                        // When the fragments join to exactly the original word and the masked text
                        // has the same length, the masked text is cut back into them by their own
                        // lengths. For example, Oak and field from Oakfield masked as Tqmrbxnh
                        // become Tqm and rbxnh.
                        if (string.Concat(parts.Select(part => part.Text ?? Messages.s())) == word.Text && masked.Length == word.Text.Length)
                        {
                            int offset = 0;
                            foreach (Fragment part in parts)
                            {
                                int length = (part.Text ?? Messages.s()).Length;
                                part.Text = masked.Substring(offset, length);
                                offset += length;
                            }
                            continue;
                        }

                        // Otherwise each fragment is scrambled on its own. This also happens when
                        // the word itself was kept, if the fragments do not join to its exact
                        // text.
                        foreach (Fragment part in parts)
                            part.Text = RepairSurrogates(Scramble(part.Text ?? Messages.s(), random));
                    }
                }

                result.Add(copy);
            }

            return result;
        }

        internal static string MaskIfSensitive(string text, int level, Random random, Dictionary<string, string> replacements)
        {
            // Whole-value checks come first. A kept value, empty text or null is returned
            // untouched.
            if (string.IsNullOrEmpty(text) || IsPreserved(text, level))
                return text;

            var builder = new StringBuilder(text.Length);
            int index = 0;
            while (index < text.Length)
            {
                char current = text[index];
                if (char.IsLetter(current) || char.IsDigit(current))
                {
                    bool letters = char.IsLetter(current);
                    int end = index;
                    // A run is a maximal stretch of only letters or only digits, so AB12-7x gives
                    // AB, 12, the hyphen, 7 and x. The hyphen is copied, 12 and 7 are kept as
                    // short digit runs, and AB and x are kept only if IsKeptRun accepts them.
                    while (end < text.Length && (letters ? char.IsLetter(text[end]) : char.IsDigit(text[end])))
                        end++;
                    string run = text.Substring(index, end - index);
                    // Replaced runs go through the shared map, so the same run gets the same
                    // replacement everywhere in this pass.
                    builder.Append(IsKeptRun(run, letters) ? run : GetReplacement(run, random, replacements));
                    index = end;
                }
                else
                {
                    builder.Append(current);
                    index++;
                }
            }

            return builder.ToString();
        }

        private static bool IsPreserved(string text, int level)
        {
            if (Reconciler.IsMeasurement(text) || Reconciler.IsHeaderCell(text))
                return true;
            if (KeepPattern.IsMatch(text))
                return true;
            if (Regex.IsMatch(text, Messages.aWJ()))
                return true;
            // Level 1 adds one more keep pattern. This is the main way later passes keep more
            // text.
            if (level >= 1 && Regex.IsMatch(text, Messages.aWj()))
                return true;
            // Values with no letter or digit, such as pure punctuation, are kept.
            if (!text.Any(char.IsLetterOrDigit))
                return true;
            // A whole value matching a keep word, in any case, is kept.
            return KeepWords.Contains(text.ToUpperInvariant());
        }

        private static bool IsKeptRun(string run, bool letters)
        {
            // Digit runs of one or two characters are kept, so 07 stays and 123 is replaced.
            if (!letters)
                return run.Length <= 2;
            return KeepWords.Contains(run.ToUpperInvariant()) || IsKeptCode(run);
        }

        private static bool IsKeptCode(string code)
        {
            // A five-character run is kept when its first four characters are upper-case letters
            // that form a keep word and its fifth character, upper-cased, is in Messages.aWK().
            if (code.Length == 5
                && Messages.aWK().IndexOf(char.ToUpperInvariant(code[4])) >= 0
                && code.Substring(0, 4).All(char.IsUpper))
                return KeepWords.Contains(code.Substring(0, 4));
            return false;
        }

        private static string GetReplacement(string run, Random random, Dictionary<string, string> replacements)
        {
            // Memoised. A run already in the map always gets the same text, including identity
            // entries from header tokens.
            if (replacements.TryGetValue(run, out string existing))
                return existing;

            bool letters = char.IsLetter(run[0]);
            string replacement;
            int attempts = 0;
            // Up to 25 tries for a scramble that differs from the run and, for letters, is not
            // itself a keep word. If all fail, the last try is used even when it equals the run. A
            // single letter such as Q repeats with chance 1/26 per try.
            do
            {
                replacement = Scramble(run, random);
                if (replacement != run && (!letters || !KeepWords.Contains(replacement.ToUpperInvariant())))
                    break;
            }
            while (++attempts < 25);

            // Stored so later occurrences, in cells, lines, numbers and messages, reuse it.
            replacements[run] = replacement;
            return replacement;
        }

        private static string Scramble(string text, Random random)
        {
            var builder = new StringBuilder(text.Length);
            foreach (char character in text)
            {
                // Each character is replaced one-for-one, so length never changes. ASCII letters
                // keep their case.
                if (character >= 'A' && character <= 'Z')
                {
                    builder.Append((char)('A' + random.Next(26)));
                }
                else if (character >= 'a' && character <= 'z')
                {
                    builder.Append((char)('a' + random.Next(26)));
                }
                else if (character >= '0' && character <= '9')
                {
                    builder.Append((char)('0' + random.Next(10)));
                }
                else if (char.IsDigit(character))
                {
                    // For a non-ASCII decimal digit, the zero of its script is the character minus
                    // its numeric value. For example, U+0663 with value 3 gives U+0660, and the
                    // replacement is a random digit from that same script.
                    int zero = character - (int)char.GetNumericValue(character);
                    builder.Append((char)(zero + random.Next(10)));
                }
                else if (char.IsLetter(character) && !char.IsSurrogate(character))
                {
                    char replacement = character;
                    // Clearing the low seven bits picks the character's 128-code block. For
                    // example, é at U+00E9 gives U+0080, so candidates lie in U+0080 to U+00FF.
                    int block = character & -128;
                    for (int attempt = 0; attempt < 12; attempt++)
                    {
                        char candidate = (char)(block + random.Next(128));
                        // A candidate must be a letter whose IsUpper matches the original. After
                        // 12 misses the original character is kept. Surrogates and other
                        // characters are copied as they are.
                        if (char.IsLetter(candidate) && char.IsUpper(candidate) == char.IsUpper(character))
                        {
                            replacement = candidate;
                            break;
                        }
                    }
                    builder.Append(replacement);
                }
                else
                {
                    builder.Append(character);
                }
            }

            return builder.ToString();
        }

        private static string RepairSurrogates(string text)
        {
            if (text == null)
                return Messages.s();

            StringBuilder builder = null;
            for (int index = 0; index < text.Length; index++)
            {
                // A high surrogate without a following low one, or a low surrogate without a
                // preceding high one, counts as broken.
                bool broken = char.IsHighSurrogate(text[index])
                    ? index + 1 >= text.Length || !char.IsLowSurrogate(text[index + 1])
                    : char.IsLowSurrogate(text[index]) && (index <= 0 || !char.IsHighSurrogate(text[index - 1]));
                if (broken)
                {
                    // The builder is created only on the first broken character, so clean text
                    // returns the same string. Each broken char becomes one U+FFFD, which keeps
                    // the length.
                    builder ??= new StringBuilder(text);
                    builder[index] = '\uFFFD';
                }
            }

            return builder?.ToString() ?? text;
        }

        internal static (DataTable, Dictionary<string, string>) MaskTable(DataTable table, int level, int seed)
        {
            var random = new Random(seed);
            var replacements = new Dictionary<string, string>(StringComparer.Ordinal);
            // Header cell tokens are mapped to themselves first, so they stay readable in every
            // row.
            int header = Reconciler.FindHeaderRow(table);
            if (header >= 0)
            {
                foreach (object cell in table.Rows[header].ItemArray)
                {
                    if (cell is string text)
                        foreach (Match match in Regex.Matches(text, Messages.avW()))
                            replacements[match.Value] = match.Value;
                }
            }

            // The masked table has plain object columns named 1 to n. Original names and column
            // types are not carried over.
            var masked = new DataTable();
            for (int column = 0; column < table.Columns.Count; column++)
                masked.Columns.Add((column + 1).ToString(), typeof(object));
            foreach (DataRow row in table.Rows)
            {
                DataRow copy = masked.NewRow();
                // Cells are masked in row-major order from one Random, so the same seed gives the
                // same masked table.
                for (int column = 0; column < table.Columns.Count; column++)
                    copy[column] = MaskCell(row[column], level, random, replacements);
                masked.Rows.Add(copy);
            }

            return (masked, replacements);
        }

        internal static object MaskCell(object value, int level, Random random, Dictionary<string, string> replacements)
        {
            // null and DBNull both come back as DBNull.
            if (value == null || value is DBNull)
                return DBNull.Value;
            if (value is string text)
                return RepairSurrogates(MaskText(text, level, random, replacements));
            // Dates and booleans are never masked.
            if (value is DateTime || value is bool)
                return value;
            // Numbers go through MaskNumber as double. An int cell therefore comes back as a
            // double value.
            if (value is double number)
                return MaskNumber(number, level, random, replacements);
            if (value is float || value is decimal || value is int || value is long || value is short || value is byte
                || value is uint || value is ulong || value is ushort || value is sbyte)
                return MaskNumber(Convert.ToDouble(value, CultureInfo.InvariantCulture), level, random, replacements);
            // Other types are turned into invariant text and masked as text.
            return RepairSurrogates(MaskText(Convert.ToString(value, CultureInfo.InvariantCulture) ?? Messages.s(), level, random, replacements));
        }

        private static string MaskText(string text, int level, Random random, Dictionary<string, string> replacements)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // Regex.Split keeps captured separators in the result, so joining the parts rebuilds
            // the original layout.
            string[] parts = Regex.Split(text, Messages.aWk());
            for (int index = 0; index < parts.Length; index++)
            {
                // Parts that start with whitespace are left as they are. Each other part is
                // checked and masked separately, so whole-value keep rules apply per part.
                if (parts[index].Length > 0 && !char.IsWhiteSpace(parts[index][0]))
                    parts[index] = MaskIfSensitive(parts[index], level, random, replacements);
            }

            return string.Concat(parts);
        }

        private static double MaskNumber(double value, int level, Random random, Dictionary<string, string> replacements)
        {
            // Only whole numbers with magnitude of at least 1e8 (level 0) or 1e9 (level 1) are
            // masked. Fractions, NaN, infinities and smaller values are returned unchanged. For
            // example, 123456789 is masked at level 0 but kept at level 1.
            double threshold = level >= 1 ? 1e9 : 1e8;
            if (double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) < threshold || value != Math.Floor(value))
                return value;

            // The digit text goes through the shared map, so a number appearing as a cell and as
            // text masks the same way.
            string digits = GetReplacement(Math.Abs(value).ToString(Messages.aWL(), CultureInfo.InvariantCulture), random, replacements);
            // A leading zero becomes 1 to 9, so the number keeps its digit count. For example, if
            // the scramble gives 084213977, it becomes something like 584213977.
            if (digits[0] == '0')
                digits = (char)('1' + random.Next(9)) + digits.Substring(1);

            double masked = double.Parse(digits, CultureInfo.InvariantCulture);
            // The sign is restored after masking the magnitude.
            return value < 0d ? -masked : masked;
        }

        private static List<string> MaskFileLines(string path, char delimiter, int level, int seed, Dictionary<string, string> replacements)
            => MaskLines(ReadLines(path, Reconciler.ReadTextFileWithEncoding(path), 50000), delimiter, level, seed, replacements);

        private static List<string> MaskLines(List<string> lines, char delimiter, int level, int seed, Dictionary<string, string> replacements)
        {
            // One Random seeded seed+1000 runs across all lines, so line masking repeats with the
            // same seed but differs from the cell stream.
            var random = new Random(seed + 1000);
            var result = new List<string>();
            foreach (string line in lines)
            {
                var output = new StringBuilder(line.Length);
                var field = new StringBuilder();
                bool quoted = false;
                foreach (char character in line)
                {
                    // Quotes and unquoted delimiters are copied as they are and end the current
                    // field. Structure is kept exactly. For example, a,"b c",d masks a, b c and d,
                    // and the empty pieces between quotes pass through unchanged.
                    if (character == '"')
                    {
                        FlushField();
                        output.Append(character);
                        quoted = !quoted;
                    }
                    else if (character == delimiter && !quoted)
                    {
                        FlushField();
                        output.Append(character);
                    }
                    else
                    {
                        field.Append(character);
                    }
                }

                FlushField();
                result.Add(output.ToString());

                // Masks and writes the pending field, then clears it for the next.
                void FlushField()
                {
                    output.Append(RepairSurrogates(MaskText(field.ToString(), level, random, replacements)));
                    field.Clear();
                }
            }

            return result;
        }

        private static byte[] SerializePages(List<Page> pages, TableSummary summary, string source, int level, int seed, string difference, bool includeFragments)
        {
            using var memory = new MemoryStream();
            using (var writer = new Utf8JsonWriter(memory))
            {
                writer.WriteStartObject();
                writer.WriteString(Messages.aoN(), Messages.aWl());
                writer.WriteNumber(Messages.aWM(), 1);
                writer.WriteString(Messages.aWm(), AppInfo.A);
                // The timestamp is taken in UTC, so the sample does not depend on the local time
                // zone.
                writer.WriteString(Messages.aqM(), DateTime.UtcNow.ToString(Messages.PF()));
                writer.WriteString(Messages.SX(), source ?? Messages.s());

                writer.WriteStartObject(Messages.aWN());
                writer.WriteNumber(Messages.Bp(), summary.Items.Count);
                writer.WriteNumber(Messages.aWn(), summary.RowTotal);
                writer.WriteNumber(Messages.aWO(), summary.ColumnCount);
                writer.WriteNumber(Messages.aWo(), summary.CellCount);
                if (summary.Checksum != null)
                    writer.WriteString(Messages.aWP(), summary.Checksum);
                if (summary.ErrorMessage != null)
                    writer.WriteString(Messages.ah(), SanitizeMessage(summary.ErrorMessage));
                writer.WriteEndObject();

                writer.WriteStartObject(Messages.aWp());
                writer.WriteNumber(Messages.aWQ(), level);
                writer.WriteNumber(Messages.aWq(), seed);
                writer.WriteString(Messages.aWR(), difference ?? Messages.s());
                writer.WriteBoolean(Messages.aWr(), includeFragments);
                writer.WriteEndObject();

                writer.WriteStartArray(Messages.aWS());
                foreach (Page page in pages)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName(Messages.aWs());
                    WriteBox(writer, page.Box);

                    // Each word is an array of text, six box numbers, Index and LineNumber.
                    // ParseTables reads positions 0, 1 to 6, 7 and 8 in that order.
                    writer.WriteStartArray(Messages.aWo());
                    foreach (Word2 word in page.Words)
                    {
                        writer.WriteStartArray();
                        writer.WriteStringValue(word.Text ?? Messages.s());
                        WriteBoxValues(writer, word.Box);
                        writer.WriteNumberValue(word.Index);
                        writer.WriteNumberValue(word.LineNumber);
                        writer.WriteEndArray();
                    }
                    writer.WriteEndArray();

                    writer.WriteStartArray(Messages.aWT());
                    foreach (BoundingBox box in page.Boxes)
                        WriteBox(writer, box);
                    writer.WriteEndArray();

                    // Fragments are optional. The second pack attempt leaves them out to shrink
                    // the envelope.
                    if (includeFragments)
                    {
                        writer.WriteStartArray(Messages.aWr());
                        foreach (Fragment fragment in page.Fragments)
                        {
                            writer.WriteStartArray();
                            writer.WriteStringValue(fragment.Text ?? Messages.s());
                            // Fragment coordinates are rounded to two decimals and written as
                            // left, top, right, bottom and angle.
                            WriteFinite(writer, Math.Round(fragment.Box.Left, 2));
                            WriteFinite(writer, Math.Round(fragment.Box.Top, 2));
                            WriteFinite(writer, Math.Round(fragment.Box.Right, 2));
                            WriteFinite(writer, Math.Round(fragment.Box.Bottom, 2));
                            WriteFinite(writer, Math.Round(fragment.Angle, 2));
                            writer.WriteEndArray();
                        }
                        writer.WriteEndArray();
                    }

                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }

            return memory.ToArray();
        }

        private static void WriteBox(Utf8JsonWriter writer, BoundingBox box)
        {
            writer.WriteStartArray();
            WriteBoxValues(writer, box);
            writer.WriteEndArray();
        }

        private static void WriteBoxValues(Utf8JsonWriter writer, BoundingBox box)
        {
            WriteFinite(writer, box.Left);
            WriteFinite(writer, box.Top);
            WriteFinite(writer, box.Right);
            WriteFinite(writer, box.Bottom);
            WriteFinite(writer, box.CenterX);
            WriteFinite(writer, box.CenterY);
        }

        private static void WriteFinite(Utf8JsonWriter writer, double value)
        {
            // NaN and infinities are written as 0, since JSON has no literal for them.
            writer.WriteNumberValue(!double.IsNaN(value) && !double.IsInfinity(value) ? value : 0d);
        }

        internal static List<Page> ParseTables(byte[] data)
        {
            using JsonDocument document = JsonDocument.Parse(data);
            var result = new List<Page>();
            foreach (JsonElement pageElement in document.RootElement.GetProperty(Messages.aWS()).EnumerateArray())
            {
                // Every property except fragments is fetched with GetProperty, which throws when
                // it is missing. Fragments are read only if present.
                var page = new Page { Box = ReadBox(pageElement.GetProperty(Messages.aWs()), 0) };
                // Word fields are read by array position and must match the order written by
                // SerializePages.
                foreach (JsonElement word in pageElement.GetProperty(Messages.aWo()).EnumerateArray())
                    page.Words.Add(new Word2
                    {
                        Text = word[0].GetString(),
                        Box = ReadBox(word, 1),
                        Index = word[7].GetInt32(),
                        LineNumber = word[8].GetInt32(),
                    });
                foreach (JsonElement box in pageElement.GetProperty(Messages.aWT()).EnumerateArray())
                    page.Boxes.Add(ReadBox(box, 0));
                if (pageElement.TryGetProperty(Messages.aWr(), out JsonElement fragments))
                {
                    foreach (JsonElement fragment in fragments.EnumerateArray())
                    {
                        double left = fragment[1].GetDouble();
                        double top = fragment[2].GetDouble();
                        double right = fragment[3].GetDouble();
                        double bottom = fragment[4].GetDouble();
                        // The last two BoundingBox arguments are computed as right minus left and
                        // bottom minus top, since fragments store only four edges.
                        page.Fragments.Add(new Fragment
                        {
                            Text = fragment[0].GetString(),
                            Box = new BoundingBox(left, top, right, bottom, right - left, bottom - top),
                            Angle = fragment[5].GetDouble(),
                        });
                    }
                }
                result.Add(page);
            }

            return result;
        }

        /// <summary>
        /// Reads six numbers starting at index. Words use offset 1 because their text sits at
        /// position 0.
        /// </summary>
        private static BoundingBox ReadBox(JsonElement element, int index)
            => new BoundingBox(element[index].GetDouble(), element[index + 1].GetDouble(), element[index + 2].GetDouble(), element[index + 3].GetDouble(), element[index + 4].GetDouble(), element[index + 5].GetDouble());

        private static byte[] SerializeTable(DataTable table, TableSummary summary, string source, int level, int seed, string difference, string format, bool isText, char delimiter, List<string> lines, FileMetadata metadata = null, byte[] raw = null)
        {
            using var memory = new MemoryStream();
            using (var writer = new Utf8JsonWriter(memory))
            {
                writer.WriteStartObject();
                writer.WriteString(Messages.aoN(), Messages.aWl());
                writer.WriteNumber(Messages.aWM(), 1);
                writer.WriteString(Messages.qa(), Messages.avx());
                writer.WriteString(Messages.aWm(), AppInfo.A);
                writer.WriteString(Messages.aqM(), DateTime.UtcNow.ToString(Messages.PF()));
                writer.WriteString(Messages.SX(), source ?? Messages.s());
                // The raw flag marks byte samples. Such samples also skip the mask section below.
                if (raw != null)
                    writer.WriteBoolean(Messages.aBS(), true);

                writer.WriteStartObject(Messages.aWN());
                writer.WriteNumber(Messages.Bp(), summary.Items.Count);
                writer.WriteNumber(Messages.aWn(), summary.RowTotal);
                writer.WriteNumber(Messages.aWO(), summary.ColumnCount);
                writer.WriteNumber(Messages.aWo(), summary.CellCount);
                if (summary.Checksum != null)
                    writer.WriteString(Messages.aWP(), summary.Checksum);
                if (summary.ErrorMessage != null)
                    writer.WriteString(Messages.ah(), SanitizeMessage(summary.ErrorMessage));
                if (metadata != null && metadata.ErrorType != null)
                    writer.WriteString(Messages.aWt(), metadata.ErrorType);
                if (metadata?.ErrorDetails != null && metadata.ErrorDetails.Count > 0)
                {
                    writer.WriteStartArray(Messages.Y());
                    foreach (string frame in metadata.ErrorDetails)
                        writer.WriteStringValue(frame);
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();

                // Level, seed and difference are written only for masked samples.
                if (raw == null)
                {
                    writer.WriteStartObject(Messages.aWp());
                    writer.WriteNumber(Messages.aWQ(), level);
                    writer.WriteNumber(Messages.aWq(), seed);
                    writer.WriteString(Messages.aWR(), difference ?? Messages.s());
                    writer.WriteEndObject();
                }

                writer.WriteStartObject(Messages.x());
                writer.WriteString(Messages.Pk(), format ?? Messages.s());
                writer.WriteBoolean(Messages.aWU(), isText);
                // A zero delimiter is left out, and readers treat a missing value as none.
                if (delimiter != 0)
                    writer.WriteString(Messages.aWu(), delimiter.ToString());
                if (metadata != null)
                {
                    // This flag is written as false whenever metadata is given.
                    // ParseUploadedTables uses it to choose the file-rebuild route.
                    writer.WriteBoolean(Messages.avY(), false);
                    writer.WriteString(Messages.avZ(), metadata.Extension ?? Messages.s());
                    writer.WriteString(Messages.avz(), metadata.Charset ?? Messages.s());
                    writer.WriteNumber(Messages.aWV(), metadata.ByteLength);
                    writer.WriteStartObject(Messages.aWa());
                    writer.WriteNumber(Messages.aWB(), metadata.CrLfCount);
                    writer.WriteNumber(Messages.aWb(), metadata.LfCount);
                    writer.WriteNumber(Messages.Uq(), metadata.CrCount);
                    writer.WriteEndObject();
                    writer.WriteBoolean(Messages.aWA(), metadata.EndsWithNewline);
                    if (metadata.Encoding != null)
                        writer.WriteString(Messages.aWv(), metadata.Encoding);
                    // Written only when lines were dropped.
                    if (metadata.ErrorLineCount > 0)
                        writer.WriteNumber(Messages.aWW(), metadata.ErrorLineCount);
                }
                writer.WriteEndObject();

                // The column count is written separately, so ParseDataTable can rebuild full width
                // even though rows are trimmed.
                writer.WriteNumber(Messages.aWw(), table.Columns.Count);
                writer.WriteStartArray(Messages.acW());
                foreach (DataRow row in table.Rows)
                {
                    int columns = table.Columns.Count;
                    // Trailing null cells are trimmed from each row. For example, a, null, b,
                    // null, null is written as a, null, b.
                    while (columns > 0 && (row[columns - 1] == null || row[columns - 1] is DBNull))
                        columns--;

                    writer.WriteStartArray();
                    for (int index = 0; index < columns; index++)
                    {
                        object cell = row[index];
                        if (cell == null || cell is DBNull)
                        {
                            writer.WriteNullValue();
                            continue;
                        }

                        if (cell is string text)
                        {
                            writer.WriteStringValue(text);
                            continue;
                        }

                        if (cell is double number)
                        {
                            WriteFinite(writer, number);
                            continue;
                        }

                        if (cell is bool flag)
                        {
                            writer.WriteBooleanValue(flag);
                            continue;
                        }

                        // Dates are written as an object with one property, so ParseDataTable can
                        // tell them from strings and parse them with RoundtripKind.
                        if (cell is DateTime date)
                        {
                            writer.WriteStartObject();
                            writer.WriteString(Messages.aWX(), date.ToString(Messages.PF(), CultureInfo.InvariantCulture));
                            writer.WriteEndObject();
                            continue;
                        }

                        // Other values are written as invariant-culture text.
                        writer.WriteStringValue(Convert.ToString(row[index], CultureInfo.InvariantCulture) ?? Messages.s());
                    }

                    writer.WriteEndArray();
                }
                writer.WriteEndArray();

                // Lines are optional. PackFile's fallback and PackRawFile's second attempt leave
                // them out to fit the size cap.
                if (lines != null)
                {
                    writer.WriteStartArray(Messages.Ps());
                    foreach (string line in lines)
                        writer.WriteStringValue(line);
                    writer.WriteEndArray();
                }

                // Raw bytes are written as base64, and ExtractJsonFile decodes them back.
                if (raw != null)
                    writer.WriteBase64String(Messages.aWC(), raw);

                writer.WriteEndObject();
            }

            return memory.ToArray();
        }

        internal static (DataTable, bool) ParseDataTable(byte[] data)
        {
            using JsonDocument document = JsonDocument.Parse(data);
            JsonElement root = document.RootElement;
            int columns = root.GetProperty(Messages.aWw()).GetInt32();

            var result = new DataTable();
            for (int i = 0; i < columns; i++)
                result.Columns.Add((i + 1).ToString(), typeof(object));

            foreach (JsonElement rowElement in root.GetProperty(Messages.acW()).EnumerateArray())
            {
                DataRow row = result.NewRow();
                int index = 0;
                foreach (JsonElement cell in rowElement.EnumerateArray())
                {
                    // Cells beyond the declared column count are ignored. Short rows leave the
                    // rest DBNull, matching the trimming in SerializeTable.
                    if (index >= columns)
                        break;

                    // All numbers come back as double and JSON null as DBNull, matching how
                    // MaskCell and SerializeTable store values.
                    row[index++] = cell.ValueKind switch
                    {
                        JsonValueKind.String => (object)cell.GetString(),
                        JsonValueKind.Number => cell.GetDouble(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Object => DateTime.Parse(cell.GetProperty(Messages.aWX()).GetString() ?? Messages.s(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                        _ => DBNull.Value,
                    };
                }

                result.Rows.Add(row);
            }

            // isText is true only when the source section has the text flag set to true. A missing
            // section reads as false.
            bool isText = root.TryGetProperty(Messages.x(), out JsonElement sourceElement) && sourceElement.TryGetProperty(Messages.aWU(), out JsonElement flag) && flag.ValueKind == JsonValueKind.True;
            return (result, isText);
        }

        private static string SanitizeMessage(string message)
        {
            // null becomes empty before the pattern replacement, so the method never returns null.
            message = Regex.Replace(message ?? Messages.s(), Messages.aWx(), Messages.aWY());
            // Messages longer than 300 characters are cut to their first 300.
            return message.Length <= 300 ? message : message.Substring(0, 300);
        }

        private static byte[] Compress(byte[] data)
        {
            using var compressed = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable. The GZipStream must be disposed first, at
            // the end of this using, so its final block is written before ToArray.
            using (var stream = new GZipStream(compressed, CompressionLevel.Optimal, true))
                stream.Write(data, 0, data.Length);
            return compressed.ToArray();
        }

        internal static byte[] EncryptPayload(byte[] data)
        {
            // A fresh random key and nonce on every call mean a nonce is never reused under the
            // same key.
            byte[] key = RandomNumberGenerator.GetBytes(32);
            byte[] nonce = RandomNumberGenerator.GetBytes(12);
            byte[] tag = new byte[16];
            byte[] cipher = new byte[data.Length];
            // net48 has no AES-GCM: BouncyCastle's, with a 128-bit tag that it appends to the
            // ciphertext and that is split off into the tag buffer.
            var aes = new GcmBlockCipher(new AesEngine());
            aes.Init(true, new AeadParameters(new KeyParameter(key), 128, nonce, AdditionalData));
            byte[] sealedData = new byte[aes.GetOutputSize(data.Length)];
            aes.DoFinal(sealedData, aes.ProcessBytes(data, 0, data.Length, sealedData, 0));
            Array.Copy(sealedData, 0, cipher, 0, cipher.Length);
            Array.Copy(sealedData, cipher.Length, tag, 0, tag.Length);

            // Only the 32-byte AES key is RSA-encrypted, with OAEP SHA-256 padding (SHA-256 for
            // MGF1 too), which net48's RSA lacks, as it lacks reading a PEM key. The data itself
            // is sealed by AES-GCM.
            var rsa = new OaepEncoding(new RsaEngine(), new Sha256Digest());
            rsa.Init(true, (AsymmetricKeyParameter)new PemReader(new StringReader(Messages.aWy())).ReadObject());
            byte[] wrapped = rsa.ProcessBlock(key, 0, key.Length);

            // The plain key is wiped as soon as it is wrapped. Only the RSA-encrypted copy leaves
            // the method.
            CryptographicOperations.ZeroMemory(key);

            using var envelope = new MemoryStream();
            envelope.Write(AdditionalData, 0, AdditionalData.Length);
            // Envelope order: associated-data bytes, then the wrapped key length as two big-endian
            // bytes, then the wrapped key, a 12-byte nonce, a 16-byte tag, and ciphertext as long
            // as the input. For example, a 384-byte wrapped key is written as 0x01, 0x80.
            envelope.WriteByte((byte)(wrapped.Length >> 8));
            envelope.WriteByte((byte)(wrapped.Length & 0xFF));
            envelope.Write(wrapped, 0, wrapped.Length);
            envelope.Write(nonce, 0, nonce.Length);
            envelope.Write(tag, 0, tag.Length);
            envelope.Write(cipher, 0, cipher.Length);
            return envelope.ToArray();
        }

        private static string GetServerUrl()
        {
            string configured = SqliteStore.GetValue(Messages.QY());
            // A stored value overrides the default after trailing slashes are trimmed, so
            // appending the path gives a single slash. Blank values fall back to the default.
            return !string.IsNullOrWhiteSpace(configured) ? configured.TrimEnd('/') : Messages.Qy();
        }

        public static (bool, string) UploadPayload(PackedResult payload)
        {
            try
            {
                // The fingerprint is best effort. If reading it fails, an empty header is sent
                // instead of failing the upload.
                string fingerprint = Messages.s();
                try
                {
                    fingerprint = LicenseManager.GetMachineFingerprint() ?? Messages.s();
                }
                catch
                {
                }

                using var request = new HttpRequestMessage(HttpMethod.Post, GetServerUrl() + Messages.aWZ());
                // TryAddWithoutValidation accepts header values the typed headers would reject, so
                // an odd fingerprint or source text does not throw.
                request.Headers.TryAddWithoutValidation(Messages.aWz(), fingerprint);
                request.Headers.TryAddWithoutValidation(Messages.awA(), AppInfo.A);
                request.Headers.TryAddWithoutValidation(Messages.awa(), payload.Source ?? Messages.s());
                request.Content = new ByteArrayContent(payload.Data);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(Messages.aRk());

                // The async send is blocked on synchronously, so callers get a plain result. The
                // shared client's timeout bounds the wait.
                using var response = Http.SendAsync(request).GetAwaiter().GetResult();
                // The body is read before the status check, so error details can be parsed from
                // it.
                string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                if (response.IsSuccessStatusCode)
                    return (true, Messages.awB());

                // A detail property in a JSON error body becomes the message. A non-JSON body or
                // missing property falls back to a text with the numeric status code.
                string message = null;
                try
                {
                    using var document = JsonDocument.Parse(body);
                    if (document.RootElement.TryGetProperty(Messages.ah(), out var detail))
                        message = detail.GetString();
                }
                catch
                {
                }

                return (false, message ?? $"{Messages.awb()}{Messages.awC()}{(int)response.StatusCode}{Messages.Bz()}");
            }
            catch (Exception failure)
            {
                // Any failure, including timeouts, is logged and returned as a message. The method
                // never throws to its caller.
                PageFetcher.LogError(Messages.awc(), failure);
                return (false, Messages.awD() + failure.Message);
            }
        }

        public sealed class PackedResult
        {
            /// <summary>
            /// Data is the finished envelope. Mode is the difference text or the default mode
            /// string. SkippedRows holds the page count for PDFs and 0 otherwise, and RowCount
            /// holds the route's word, cell or line count.
            /// </summary>
            public byte[] Data;
            public string Source;
            public string Mode;
            public int SkippedRows;
            public int RowCount;
        }

        /// <summary>
        /// Describes the source file well enough for ExtractJsonFile to rebuild it. Encoding
        /// carries DescribeTable's text, Charset is filled from the options' Separator value in
        /// FromFile, and ErrorLineCount counts lines dropped to fit the size cap.
        /// </summary>
        internal sealed class FileMetadata
        {
            public string Extension = Messages.s();
            public string Format = Messages.Ps();
            public string Charset = Messages.s();
            public string Encoding;
            public string ErrorType;
            public long ByteLength;
            public int CrLfCount;
            public int LfCount;
            public int CrCount;
            public int ErrorLineCount;
            public bool EndsWithNewline;
            public List<string> ErrorDetails;

            public string LineEndingName
            {
                get
                {
                    // The line-feed ending wins when its count is above CRLF and at least the CR
                    // count. For example, LF 11, CRLF 10 and CR 11 choose it.
                    if (LfCount > CrLfCount && LfCount >= CrCount)
                        return Messages.FQ();
                    // The CR ending needs strictly more than both other counts.
                    if (CrCount > CrLfCount && CrCount > LfCount)
                        return Messages.BJY();
                    // Ties and all-zero counts fall here. For example, CRLF 10 and LF 10 land
                    // here.
                    return Messages.aRd();
                }
            }

            public static FileMetadata FromFile(string path, CsvOptions options)
            {
                var metadata = new FileMetadata
                {
                    Extension = Path.GetExtension(path).ToLowerInvariant(),
                    Format = Reconciler.GetFileKindName(path),
                    Charset = options.Separator,
                };

                string text;
                using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // ByteLength is the raw file size. The text length below may differ once the
                    // encoding is decoded.
                    metadata.ByteLength = stream.Length;
                    // Reads the whole file with no line cap, so the ending counts cover all lines
                    // and not just the sampled ones.
                    using var reader = options.Encoding != null ? new StreamReader(stream, options.Encoding, false) : new StreamReader(stream, System.Text.Encoding.UTF8, true);
                    text = reader.ReadToEnd();
                }

                for (int index = 0; index < text.Length; index++)
                {
                    if (text[index] == '\r')
                    {
                        // A CR followed by LF counts once as CRLF, and the index skips the LF so
                        // it is not counted again.
                        if (index + 1 < text.Length && text[index + 1] == '\n')
                        {
                            metadata.CrLfCount++;
                            index++;
                        }
                        else
                        {
                            metadata.CrCount++;
                        }
                    }
                    else if (text[index] == '\n')
                    {
                        metadata.LfCount++;
                    }
                }

                // A final CR or LF both count as ending with a newline, which WriteLines uses to
                // decide whether to add a final line ending.
                metadata.EndsWithNewline = text.Length > 0 && (text[text.Length - 1] == '\n' || text[text.Length - 1] == '\r');
                return metadata;
            }
        }

        private sealed class TableSummary
        {
            public int RowTotal;
            public int ColumnCount;
            public int CellCount;
            public string Checksum;
            public string ErrorMessage;
            /// <summary>
            /// Starts as an empty list, so Items.Count works in the comparison and the serialisers
            /// even after extraction threw. ColumnCount is only set by SummarizePages and stays 0
            /// for tables.
            /// </summary>
            public List<LedgerEntry> Items = new List<LedgerEntry>();
        }
    }
}
