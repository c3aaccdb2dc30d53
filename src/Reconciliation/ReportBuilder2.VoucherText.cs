/*
 * Renders an InvoiceDocument2 as voucher text, built in one StringBuilder held by a ReportWriter.
 * The writer also carries the document, the split line lists and the pending adjustment shares
 * that its helper methods read. BuildReport writes, in order, the header, party and report
 * details, then one entry per text-bearing line with its non-zero adjustment shares. A balance
 * block follows, then ledger rows for the other lines, adjustments, taxes and allocations, and a
 * subtotal row. Each allocation section from RenderSection gets a fresh identifier from
 * CreateNonce, so repeated runs over the same document differ there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WebHost;
using Messages = Resources.Messages;

namespace Reconciliation
{
    public static partial class ReportBuilder2
    {
        /// <summary>
        /// Writes everything in one pass into writer.Output. The writer's WriteRow, FormatSign and
        /// pending helpers read the fields set below, so those fields must be set before they are
        /// called.
        /// </summary>
        public static string BuildReport(InvoiceDocument2 document)
        {
            var writer = new ReportWriter();
            writer.Layout = document;
            // Signed and isSimple come from comparing Format with two different Messages values.
            // Signed later picks header fragments, enables the Subject and Status fields and skips
            // the final replacement pass. isSimple trims the party details and may defer the
            // balance block.
            writer.Signed = writer.Layout.Format == Messages.vx();
            bool isSimple = writer.Layout.Format == Messages.qP();
            writer.Output = new StringBuilder();
            var doc = writer.Layout;
            var output = writer.Output;

            output.Append(Messages.XO()).Append(CleanLabel(doc.Number)).Append(Messages.Xo())
                .Append(writer.Signed ? Messages.Xp() : Messages.XP()).Append(Messages.XQ());
            // The issue date is written twice with the same format string.
            output.Append(Messages.Xq()).Append(doc.IssueDate.ToString(Messages.BU(), CultureInfo.InvariantCulture)).Append(Messages.XR())
                .Append(doc.IssueDate.ToString(Messages.BU(), CultureInfo.InvariantCulture)).Append(Messages.Xr());
            if (!isSimple)
            {
                output.Append(Messages.XS()).Append(doc.DueDate.ToString(Messages.BU(), CultureInfo.InvariantCulture)).Append(Messages.Xs());
            }
            // Only non-simple documents get the labels, the primary footers and the owner. A null
            // Labels list counts as empty. Footers is read whenever Primary is set.
            if (!isSimple)
            {
                foreach (string label in doc.Labels ?? new List<string>())
                {
                    output.Append(Messages.k()).Append(label).Append('\n');
                }
                if (doc.Primary != null)
                {
                    foreach (string footer in doc.Primary.Footers)
                    {
                        output.Append(Messages.k()).Append(footer).Append('\n');
                    }
                }
                if (!string.IsNullOrWhiteSpace(doc.Owner))
                {
                    output.Append(Messages.XT()).Append(CleanLabel(doc.Owner)).Append(Messages.Vl());
                }
            }
            output.Append(Messages.Xt()).Append(CleanLabel(doc.Number)).Append(Messages.XU());
            if (!string.IsNullOrWhiteSpace(doc.Reference))
            {
                output.Append(Messages.Xu()).Append(CleanLabel(doc.Reference)).Append(Messages.XV());
            }

            // In simple mode the narration starts from City. It gets Title and the formatted due
            // date only when Title is not already found in it, ignoring case. For example, City
            // "North Depot" with Title "depot" matches at index 6 and stays as it is.
            if (isSimple)
            {
                string narration = doc.Report.City ?? Messages.s();
                if (narration.IndexOf(doc.Report.Title ?? Messages.s(), StringComparison.OrdinalIgnoreCase) < 0)
                {
                    narration = (narration.Trim() + Messages.Xv() + doc.Report.Title + Messages.XW()
                        + doc.DueDate.ToString(Messages.BB())).Trim();
                }
                output.Append(Messages.Xw()).Append(CleanLabel(doc.Report.Number)).Append(Messages.XX());
                output.Append(Messages.Xx()).Append(CleanLabel(narration)).Append(Messages.XY());
            }
            else
            {
                output.Append(Messages.Xy()).Append(CleanLabel(doc.Report.Number)).Append(Messages.XZ())
                    .Append(CleanLabel(doc.Report.Number)).Append(Messages.XX());
                output.Append(Messages.Xz()).Append(CleanLabel(doc.Report.Number)).Append(Messages.xA());
                output.Append(Messages.xa()).Append(CleanLabel(doc.Report.Title)).Append(Messages.xB());
                output.Append(Messages.Xx()).Append(CleanLabel(doc.Report.City)).Append(Messages.XY());
                if (!string.IsNullOrWhiteSpace(doc.Report.Region))
                {
                    output.Append(Messages.xb()).Append(CleanLabel(doc.Report.Region)).Append(Messages.xC());
                }
                if (!string.IsNullOrWhiteSpace(doc.Report.Email))
                {
                    output.Append(Messages.xc()).Append(CleanLabel(doc.Report.Email)).Append(Messages.xD());
                    // The Phone field is parsed as a date with the Bs format. It is written only
                    // when parsing succeeds, and only inside the Email branch. A non-matching
                    // value is skipped without error.
                    if (DateTime.TryParseExact(doc.Report.Phone, Messages.Bs(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime referenceDate))
                    {
                        output.Append(Messages.xd()).Append(referenceDate.ToString(Messages.BU(), CultureInfo.InvariantCulture)).Append(Messages.xE());
                    }
                }
            }

            // Items are split by two predicates. Lines become full entries with adjustment shares
            // in the loop below. Entries become plain ledger rows after the balance block.
            writer.Lines = doc.Items.Where(Predicates.Shared.LineHasText).ToList();
            writer.Entries = doc.Items.Where(Predicates.Shared.LineHasNoText).ToList();
            if (writer.Signed || writer.Lines.Count > 0)
            {
                output.Append(Messages.xe()).Append(writer.Lines.Count > 0 ? Messages.xf() : Messages.xF()).Append(Messages.xG());
            }
            else
            {
                output.Append(Messages.xg());
            }
            if (!isSimple && !string.IsNullOrWhiteSpace(doc.Report.PostalCode))
            {
                output.Append(FormatMessage(doc));
            }

            // Unlocked and locked adjustments are kept apart because their ledger rows are written
            // at different points, before and after the taxes.
            writer.Items = doc.Adjustments.Where(Predicates.Shared.ItemIsNotLocked).ToList();
            List<Adjustment> lockedItems = doc.Adjustments.Where(Predicates.Shared.ItemIsLocked).ToList();
            // With no lines there are no shares to show, so Pending stays empty. Otherwise both
            // lists are mapped, with positions restarting at zero for the locked list. They are
            // concatenated and then filtered as one sequence. Each pending shares array is indexed
            // by line position, so it must cover every line in Lines.
            writer.Pending = writer.Lines.Count == 0
                ? new List<(Adjustment, int, double[])>()
                : writer.Items.Select((item, position) => writer.OffsetItem(item, position))
                    .Concat(lockedItems.Select((item, position) => writer.TotalOffset(item, position)))
                    .Where(pair => Predicates.Shared.ItemMatchesIndexedFilter(pair))
                    .Select(pair => writer.BuildPending(pair))
                    .ToList();

            for (int index = 0; index < writer.Lines.Count; index++)
            {
                ChargeLine line = writer.Lines[index];
                string priceText = DateFormatter.FormatInvariant(line.Price) + Messages.t() + CleanLabel(line.Name);
                // Cost uses the invariant culture, so the decimal separator does not depend on the
                // machine's regional settings.
                string costText = line.Cost.ToString(Messages.bh(), CultureInfo.InvariantCulture) + Messages.gr() + CleanLabel(line.Name);
                output.Append(Messages.xH());
                output.Append(Messages.xh()).Append(CleanLabel(line.Sku)).Append(Messages.xI());
                // Amounts in the line entry are written negated. A weight of 12.5 appears as
                // FormatAmount(-12.5).
                output.Append(Messages.xi()).Append(costText).Append(Messages.xJ())
                    .Append(FormatAmount(-line.ItemWeight)).Append(Messages.IA());
                output.Append(Messages.xj()).Append(priceText).Append(Messages.xK()).Append(priceText).Append(Messages.xk());
                output.Append(Messages.xL());
                output.Append(Messages.xl()).Append(CleanLabel(line.Category)).Append(Messages.xM())
                    .Append(CleanLabel(line.Unit)).Append(Messages.xm());
                output.Append(Messages.xN()).Append(FormatAmount(-line.ItemWeight)).Append(Messages.xn())
                    .Append(priceText).Append(Messages.xO()).Append(priceText).Append(Messages.xk());
                foreach (var (item, position, shares) in writer.Pending)
                {
                    // Shares whose absolute value is below 1e-05 count as zero and get no
                    // sub-entry. A share of 0.000004 is omitted, while 0.00002 is written negated.
                    if (!(Math.Abs(shares[index]) < 1e-05))
                    {
                        output.Append(Messages.xo());
                        output.Append(Messages.xP()).Append(CleanLabel(item.Code)).Append(Messages.xp())
                            .Append(CleanLabel(item.Label)).Append(Messages.xQ());
                        output.Append(Messages.xq()).Append(position).Append(Messages.xR())
                            .Append(FormatAmount(-shares[index])).Append(Messages.IA());
                        output.Append(Messages.xr());
                    }
                }
                output.Append(Messages.xS());
                output.Append(Messages.xs());
                output.Append(Messages.xT()).Append(CleanLabel(line.Brand)).Append(Messages.xt())
                    .Append(FormatAmount(-line.ItemWeight)).Append(Messages.IA());
                // The colour sub-entry appears only when Color is non-blank, and it reuses the
                // line's negated weight.
                if (!string.IsNullOrWhiteSpace(line.Color))
                {
                    output.Append(Messages.xU());
                    output.Append(Messages.xu()).Append(NormalizeName(line.Color)).Append(Messages.xV())
                        .Append(FormatAmount(-line.ItemWeight)).Append(Messages.xv());
                    output.Append(Messages.xW());
                }
                output.Append(Messages.xw());
                output.Append(Messages.xX());
            }

            // bodyStart marks where the ledger part begins. The deferral below and the final
            // replacement pass work only on text after this offset, so the header and line entries
            // are never altered.
            int bodyStart = output.Length;
            output.Append(Messages.xx());
            output.Append(Messages.xY()).Append(CleanLabel(doc.Report.Number)).Append(Messages.xy());
            output.Append(Messages.xZ()).Append(FormatAmount(doc.Balance)).Append(Messages.IA());
            // For locked documents each surcharge is written and subtracted from the balance with
            // rounding. Any rest above 0.004 goes into one more row under the report title. For
            // example, a balance of 100 with surcharges 30 and 60 leaves a row of 10, while a rest
            // of 0.003 is dropped.
            if (doc.IsLocked)
            {
                double remaining = doc.Balance;
                foreach (var (name, amount) in doc.Surcharges)
                {
                    output.Append(Messages.xz());
                    output.Append(Messages.YA()).Append(CleanLabel(name)).Append(Messages.Ya())
                        .Append(FormatAmount(amount)).Append(Messages.IA());
                    output.Append(Messages.YB());
                    remaining = DecimalSettings.RoundAmount(remaining - amount, doc.Version);
                }
                if (remaining > 0.004)
                {
                    output.Append(Messages.xz());
                    output.Append(Messages.YA()).Append(CleanLabel(doc.Report.Title)).Append(Messages.Yb())
                        .Append(FormatAmount(remaining)).Append(Messages.IA());
                    output.Append(Messages.YB());
                }
            }
            if (doc.Terms != null)
            {
                foreach (Allocation allocation in doc.Allocations)
                {
                    // Terms sections pass no currency and zero total and ratio, so RenderSection
                    // writes only the share for them.
                    output.Append(RenderSection(doc.Terms, doc.Report.Number, allocation.Account, null, 0d, allocation.Share, 0d));
                }
            }
            output.Append(Messages.YC());

            string deferred = null;
            // For simple, unreviewed documents the balance block just written is cut out and
            // saved. It is appended again after the entry, adjustment, tax and locked rows, but
            // before the allocation block.
            if (isSimple && !doc.IsReviewed)
            {
                deferred = output.ToString(bodyStart, output.Length - bodyStart);
                output.Length = bodyStart;
            }

            foreach (ChargeLine entry in writer.Entries)
            {
                output.Append(Messages.xx());
                output.Append(Messages.xY()).Append(CleanLabel(entry.Brand)).Append(Messages.Yc())
                    .Append(writer.FormatSign(entry.ItemWeight)).Append(Messages.YD());
                output.Append(Messages.xZ()).Append(FormatAmount(-entry.ItemWeight)).Append(Messages.Yd())
                    .Append(FormatAmount(-entry.ItemWeight)).Append(Messages.YE());
                if (!string.IsNullOrWhiteSpace(entry.Color))
                {
                    output.Append(Messages.Ye());
                    output.Append(Messages.YF()).Append(NormalizeName(entry.Color)).Append(Messages.Yf())
                        .Append(FormatAmount(-entry.ItemWeight)).Append(Messages.xv());
                    output.Append(Messages.YG());
                }
                output.Append(Messages.YC());
            }
            foreach (Adjustment item in writer.Items)
            {
                writer.WriteRow(item);
            }
            foreach (var (taxName, taxAmount) in doc.Taxes)
            {
                output.Append(Messages.xx());
                output.Append(Messages.xY()).Append(CleanLabel(taxName)).Append(Messages.Yc())
                    .Append(writer.FormatSign(taxAmount)).Append(Messages.YD());
                output.Append(Messages.xZ()).Append(FormatAmount(-taxAmount)).Append(Messages.Yd())
                    .Append(FormatAmount(-taxAmount)).Append(Messages.YE());
                output.Append(Messages.YC());
            }
            foreach (Adjustment item in lockedItems)
            {
                writer.WriteRow(item);
            }
            if (deferred != null)
            {
                output.Append(deferred);
            }

            if (doc.Currency != null)
            {
                // The allocation block is written only when the summed GroupAmount is positive.
                // Its amount is the summed GroupBalance, written without negation, unlike the
                // other rows. Each allocation then adds a section carrying Notes, Currency, Total
                // and its Ratio.
                if (doc.Allocations.Sum(Predicates.Shared.GroupAmount) > 0d)
                {
                    double allocated = doc.Allocations.Sum(Predicates.Shared.GroupBalance);
                    output.Append(Messages.xx());
                    output.Append(Messages.xY()).Append(CleanLabel(doc.Currency)).Append(Messages.Yc())
                        .Append(writer.FormatSign(-allocated)).Append(Messages.YD());
                    output.Append(Messages.xZ()).Append(FormatAmount(allocated)).Append(Messages.Yd())
                        .Append(FormatAmount(allocated)).Append(Messages.YE());
                    foreach (Allocation allocation in doc.Allocations)
                    {
                        output.Append(RenderSection(doc.Notes, doc.Report.Number, allocation.Account, doc.Currency, doc.Total, allocation.Share, allocation.Ratio));
                    }
                    output.Append(Messages.YC());
                }
            }

            // The subtotal row needs a Heading and a non-zero Subtotal. Subject and Status are
            // added only for signed documents.
            if (doc.Heading != null && Math.Abs(doc.Subtotal) > 0d)
            {
                output.Append(Messages.xx());
                if (writer.Signed && !string.IsNullOrWhiteSpace(doc.Subject))
                {
                    output.Append(Messages.Yg()).Append(CleanLabel(doc.Subject)).Append(Messages.YH());
                }
                output.Append(Messages.xY()).Append(CleanLabel(doc.Heading)).Append(Messages.Yc())
                    .Append(writer.FormatSign(doc.Subtotal)).Append(Messages.YD());
                if (writer.Signed && !string.IsNullOrWhiteSpace(doc.Status))
                {
                    output.Append(Messages.Yh()).Append(CleanLabel(doc.Status)).Append(Messages.YI());
                }
                output.Append(Messages.xZ()).Append(FormatAmount(-doc.Subtotal)).Append(Messages.Yd())
                    .Append(FormatAmount(-doc.Subtotal)).Append(Messages.YE());
                output.Append(Messages.YC());
            }

            if (!writer.Signed)
            {
                // For unsigned output, two replacements run over everything after bodyStart,
                // including any deferred balance block, and the rest is replaced in place.
                string body = output.ToString(bodyStart, output.Length - bodyStart)
                    .Replace(Messages.Yi(), Messages.YJ())
                    .Replace(Messages.Yj(), Messages.YK());
                output.Length = bodyStart;
                output.Append(body);
            }
            output.Append(Messages.Yk());
            return output.ToString();
        }

        /// <summary>
        /// Builds one allocation section. A positive ratio turns on the marker, currency, total and
        /// ratio parts. The share is always written, followed by three fixed tags.
        /// </summary>
        private static string RenderSection(string source, string number, string account, string currency, double total, double share, double ratio)
        {
            var text = new StringBuilder();
            text.Append(Messages.YL());
            text.Append(Messages.Yl()).Append(CleanName(source)).Append(Messages.YM());
            text.Append(Messages.Ym()).Append(CreateNonce()).Append(Messages.YN());
            text.Append(Messages.Yn()).Append(CleanName(number)).Append(Messages.YO())
                .Append(CleanName(account)).Append(Messages.Yo());
            if (ratio > 0d)
            {
                text.Append(Messages.YP());
            }
            text.Append(Messages.Yp());
            if (ratio > 0d)
            {
                text.Append(Messages.YQ()).Append(CleanName(currency)).Append(Messages.Yq());
                // The total uses the invariant culture, like the cost text, so the output does not
                // vary with machine settings.
                text.Append(Messages.YR()).Append(total.ToString(Messages.bh(), CultureInfo.InvariantCulture)).Append(Messages.Yr());
            }
            text.Append(Messages.YS()).Append(DecimalSettings.FormatInvariant(share)).Append(Messages.Ys());
            if (ratio > 0d)
            {
                text.Append(Messages.YT()).Append(DecimalSettings.FormatInvariant(ratio)).Append(Messages.Yt());
            }
            text.Append(Messages.YU());
            foreach (string tag in new[] { Messages.Yu(), Messages.YV(), Messages.Yv() })
            {
                text.Append(Messages.YW()).Append(tag).Append(Messages.Yw());
            }
            text.Append(Messages.YX());
            return text.ToString();
        }

        /// <summary>
        /// Returns the Yx prefix followed by 15 characters drawn from the YY alphabet, one per
        /// random byte.
        /// </summary>
        private static string CreateNonce()
        {
            // The bytes come from the platform's cryptographic random number generator, so every
            // call yields a new identifier.
            byte[] bytes = RandomNumberGenerator.GetBytes(15);
            var nonce = new StringBuilder(Messages.Yx(), 16);
            foreach (byte value in bytes)
            {
                // Each byte is reduced modulo the alphabet length to pick a character. With a
                // 32-character alphabet, byte 200 picks index 8. An empty alphabet would throw a
                // divide-by-zero error.
                nonce.Append(Messages.YY()[value % Messages.YY().Length]);
            }
            return nonce.ToString();
        }
    }
}
