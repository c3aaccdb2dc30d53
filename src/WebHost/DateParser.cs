/*
 * Builds a voucher text for the server and reads date strings back into local time. BuildReport
 * fills a fixed sequence of resource text lines with the given ledgers and amounts, putting
 * whatever the three deduction ledgers do not take on the balance ledger. DateParser tries a fixed
 * list of exact formats before a general parse, and FormatDate rewrites a parsed value in a chosen
 * pattern or hands back the input unchanged.
 */
namespace WebHost; 

public static class ReportBuilder
{
    /// <summary>
    /// Every text argument except date passes through ColumnFormatter.C before insertion; date is
    /// inserted exactly as given.
    /// </summary>
    public static string BuildReport(string date, string partyLedger, string voucherType, string reference, double amount,
        string firstLedger, string secondLedger, string thirdLedger, string balanceLedger,
        double firstAmount, double secondAmount, double thirdAmount)
    {
        string text = ColumnFormatter.C(partyLedger);
        string text2 = ColumnFormatter.C(voucherType);
        string text3 = ColumnFormatter.C(reference);
        string text4 = ColumnFormatter.C(firstLedger);
        string text5 = ColumnFormatter.C(secondLedger);
        string text6 = ColumnFormatter.C(thirdLedger);
        string text7 = ColumnFormatter.C(balanceLedger);
        // The balance share is what the three deductions leave: 1000 - 100 - 50 - 25 = 825.
        // Nothing keeps it above zero, so deductions over amount give a negative line.
        double num = amount - firstAmount - secondAmount - thirdAmount;
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.AppendLine(Resources.Messages.aTY());
        stringBuilder.AppendLine(Resources.Messages.BHX());
        stringBuilder.AppendLine(Resources.Messages.BHx());
        stringBuilder.AppendLine(Resources.Messages.BHY());
        stringBuilder.AppendLine(Resources.Messages.BHy());
        stringBuilder.AppendLine(Resources.Messages.BHZ());
        stringBuilder.AppendLine(Resources.Messages.BHz());
        stringBuilder.AppendLine(Resources.Messages.BhA());
        stringBuilder.AppendLine(Resources.Messages.Bha());
        stringBuilder.AppendLine(Resources.Messages.BhB());
        stringBuilder.AppendLine(Resources.Messages.Bhb());
        // Voucher type appears twice, in the BhC line and again in the BhE line, and the party
        // ledger appears both in the Bhe line and as the first entry.
        stringBuilder.AppendLine(Resources.Messages.BhC() + text2 + Resources.Messages.ast());
        stringBuilder.AppendLine(Resources.Messages.Bhc() + date + Resources.Messages.uF());
        stringBuilder.AppendLine(Resources.Messages.BhD() + text3 + Resources.Messages.Bhd());
        stringBuilder.AppendLine(Resources.Messages.BhE() + text2 + Resources.Messages.hV());
        stringBuilder.AppendLine(Resources.Messages.Bhe() + text + Resources.Messages.tW());
        stringBuilder.AppendLine(Resources.Messages.BhF());
        // The party entry carries the full amount with the BhG and Bhg lines, while the four
        // following entries use Bhh and BhI for their shares.
        stringBuilder.AppendLine(Resources.Messages.Bhf() + text + Resources.Messages.asu());
        stringBuilder.AppendLine(Resources.Messages.BhG());
        // Amounts use the db format string with the current culture, since no format provider is
        // passed.
        stringBuilder.AppendLine(Resources.Messages.Bhg() + amount.ToString(Resources.Messages.db()) + Resources.Messages.Ro());
        stringBuilder.AppendLine(Resources.Messages.BhH());
        stringBuilder.AppendLine(Resources.Messages.BhF());
        // Entries follow a fixed order: balance ledger with the remainder, then the first, second
        // and third ledgers with their own amounts; each opens with BhF and closes with BhH.
        stringBuilder.AppendLine(Resources.Messages.Bhf() + text7 + Resources.Messages.asu());
        stringBuilder.AppendLine(Resources.Messages.Bhh());
        stringBuilder.AppendLine(Resources.Messages.BhI() + num.ToString(Resources.Messages.db()) + Resources.Messages.Ro());
        stringBuilder.AppendLine(Resources.Messages.BhH());
        stringBuilder.AppendLine(Resources.Messages.BhF());
        stringBuilder.AppendLine(Resources.Messages.Bhf() + text4 + Resources.Messages.asu());
        stringBuilder.AppendLine(Resources.Messages.Bhh());
        stringBuilder.AppendLine(Resources.Messages.BhI() + firstAmount.ToString(Resources.Messages.db()) + Resources.Messages.Ro());
        stringBuilder.AppendLine(Resources.Messages.BhH());
        stringBuilder.AppendLine(Resources.Messages.BhF());
        stringBuilder.AppendLine(Resources.Messages.Bhf() + text5 + Resources.Messages.asu());
        stringBuilder.AppendLine(Resources.Messages.Bhh());
        stringBuilder.AppendLine(Resources.Messages.BhI() + secondAmount.ToString(Resources.Messages.db()) + Resources.Messages.Ro());
        stringBuilder.AppendLine(Resources.Messages.BhH());
        stringBuilder.AppendLine(Resources.Messages.BhF());
        stringBuilder.AppendLine(Resources.Messages.Bhf() + text6 + Resources.Messages.asu());
        stringBuilder.AppendLine(Resources.Messages.Bhh());
        stringBuilder.AppendLine(Resources.Messages.BhI() + thirdAmount.ToString(Resources.Messages.db()) + Resources.Messages.Ro());
        stringBuilder.AppendLine(Resources.Messages.BhH());
        stringBuilder.AppendLine(Resources.Messages.Bhi());
        stringBuilder.AppendLine(Resources.Messages.BhJ());
        stringBuilder.AppendLine(Resources.Messages.Bhj());
        stringBuilder.AppendLine(Resources.Messages.BhK());
        stringBuilder.AppendLine(Resources.Messages.Bhk());
        stringBuilder.AppendLine(Resources.Messages.atf());
        return stringBuilder.ToString();
    }
}

public static class DateParser
{
    /// <summary>
    /// Tried in this order by TryParseExact under the invariant culture, before the looser TryParse
    /// fallback.
    /// </summary>
    private static readonly string[] KnownFormats = new string[]
    {
        Resources.Messages.dU(),
        Resources.Messages.BhL(),
        Resources.Messages.Bhl(),
        Resources.Messages.Bs()
    };

    /// <summary>
    /// Returns null for null, empty, whitespace or unparseable input.
    /// </summary>
    public static System.DateTime? ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (!System.DateTime.TryParseExact(value.Trim(), KnownFormats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out System.DateTime result) &&
            !System.DateTime.TryParse(value.Trim(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out result))
        {
            return null;
        }

        // A value the parse already made local is kept; any other is relabelled UTC and converted
        // to local time; on a machine at UTC+5:30 a parsed 10:00 becomes 15:30.
        return result.Kind == System.DateTimeKind.Local ? result : System.DateTime.SpecifyKind(result, System.DateTimeKind.Utc)
            .ToLocalTime();
    }

    /// <summary>
    /// A parsed value is formatted under the invariant culture; unparseable text comes back
    /// unchanged, and null gives the s value.
    /// </summary>
    public static string FormatDate(string value, string format = "yyyy-MM-dd HH:mm:ss")
    {
        return ParseDate(value)
            ?.ToString(format, System.Globalization.CultureInfo.InvariantCulture) ?? value ?? Resources.Messages.s();
    }
}
