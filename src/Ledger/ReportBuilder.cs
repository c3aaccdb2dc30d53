using System.Text;
using App.Strings;

namespace Ledger
{
    public static class ReportBuilder
    {
        public static string BuildReport(string date, string partyLedger, string voucherType, string reference, double totalAmount, string firstLedger, string secondLedger, string thirdLedger, string balanceLedger, double firstAmount, double secondAmount, double thirdAmount)
        {
            var party = TextHelper.EncodePlaceholders(partyLedger); var type = TextHelper.EncodePlaceholders(voucherType); var refText = TextHelper.EncodePlaceholders(reference); var first = TextHelper.EncodePlaceholders(firstLedger); var second = TextHelper.EncodePlaceholders(secondLedger); var third = TextHelper.EncodePlaceholders(thirdLedger); var balance = TextHelper.EncodePlaceholders(balanceLedger);
            var remainder = totalAmount - firstAmount - secondAmount - thirdAmount;
            var builder = new StringBuilder();
            builder.AppendLine(StringTable.Vo());
            builder.AppendLine(StringTable.aQD());
            builder.AppendLine(StringTable.aQd());
            builder.AppendLine(StringTable.aQE());
            builder.AppendLine(StringTable.aQe());
            builder.AppendLine(StringTable.aQF());
            builder.AppendLine(StringTable.aQf());
            builder.AppendLine(StringTable.aQG());
            builder.AppendLine(StringTable.aQg());
            builder.AppendLine(StringTable.aQH());
            builder.AppendLine(StringTable.aQh());
            builder.AppendLine(StringTable.aQI() + type + StringTable.uc());
            builder.AppendLine(StringTable.aQi() + date + StringTable.ud());
            builder.AppendLine(StringTable.aQJ() + refText + StringTable.aQj());
            builder.AppendLine(StringTable.aQK() + type + StringTable.CachedString556());
            builder.AppendLine(StringTable.aQk() + party + StringTable.uf());
            builder.AppendLine(StringTable.aQL());
            builder.AppendLine(StringTable.aQl() + party + StringTable.uH());
            builder.AppendLine(StringTable.aQM());
            builder.AppendLine(StringTable.aQm() + totalAmount.ToString(StringTable.DecodedString223()) + StringTable.uj());
            builder.AppendLine(StringTable.aQN());
            builder.AppendLine(StringTable.aQL());
            builder.AppendLine(StringTable.aQl() + balance + StringTable.uH());
            builder.AppendLine(StringTable.aQn());
            builder.AppendLine(StringTable.aQO() + remainder.ToString(StringTable.DecodedString223()) + StringTable.uj());
            builder.AppendLine(StringTable.aQN());
            builder.AppendLine(StringTable.aQL());
            builder.AppendLine(StringTable.aQl() + first + StringTable.uH());
            builder.AppendLine(StringTable.aQn());
            builder.AppendLine(StringTable.aQO() + firstAmount.ToString(StringTable.DecodedString223()) + StringTable.uj());
            builder.AppendLine(StringTable.aQN());
            builder.AppendLine(StringTable.aQL());
            builder.AppendLine(StringTable.aQl() + second + StringTable.uH());
            builder.AppendLine(StringTable.aQn());
            builder.AppendLine(StringTable.aQO() + secondAmount.ToString(StringTable.DecodedString223()) + StringTable.uj());
            builder.AppendLine(StringTable.aQN());
            builder.AppendLine(StringTable.aQL());
            builder.AppendLine(StringTable.aQl() + third + StringTable.uH());
            builder.AppendLine(StringTable.aQn());
            builder.AppendLine(StringTable.aQO() + thirdAmount.ToString(StringTable.DecodedString223()) + StringTable.uj());
            builder.AppendLine(StringTable.aQN());
            builder.AppendLine(StringTable.aQo());
            builder.AppendLine(StringTable.aQP());
            builder.AppendLine(StringTable.aQp());
            builder.AppendLine(StringTable.aQQ());
            builder.AppendLine(StringTable.aQq());
            builder.AppendLine(StringTable.Vx());
            return builder.ToString();
        }
    }
}
