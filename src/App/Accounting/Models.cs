using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using App.Strings;

namespace App.Accounting
{
    public class UsageReport {
        public int Number
        { get; set; }
        public string Code
        { get; set; }
        public string Title
        { get; set; }
        public string Period
        { get; set; }
        public string Owner
        {get;set;}
        public double Total
        {get;set;}
        public double Tax
        {get;set;}
        public double Discount
        {get;set;}
        public string Currency
        {get;set;}
        public string Reference
        {get;set;}
        public string Description
        {get;set;}
        public double Balance
        {get;set;}
        public bool IsPosted
        {get;set;}
        public bool IsLocked
        {get;set;}
        public string Department
        {get;set;}
        public string Region
        {get;set;}
        public string Token
        {get;set;}
        = StringTable.DecodedString78();
        public string Label
        {get;set;}
        public List<UsageLine> Lines
        {get;set;}
        public bool HasMultipleLines
        => Lines != null && Lines.Count > 1;
    }

    public class UsageLine {
        public string Name
        {get;set;}
        public double Amount
        {get;set;}
        public bool IsApproved
        {get;set;}
    }

    public static class UsageLineSerializer {
        private const char RecordSeparator = '\u001E';
        private const char FieldSeparator = '\u001F';

        public static string Serialize(List<UsageLine> lines)
        {
            if (lines == null || lines.Count < 2) return null;
            return string.Join(RecordSeparator.ToString(), lines.Select(line => line.Name + StringTable.CachedString498() + line.Amount.ToString(StringTable.CachedString623(), CultureInfo.InvariantCulture) + StringTable.CachedString498() + (line.IsApproved ? StringTable.TrueFlag() : StringTable.CachedString623())));
        }

        public static List<UsageLine> Deserialize(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var result = new List<UsageLine>();
            foreach (var record in text.Split(RecordSeparator))
            {
                var fields = record.Split(FieldSeparator);
                if (fields.Length >= 3 && !string.IsNullOrWhiteSpace(fields[0]))
                {
                    double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var amount);
                    result.Add(new UsageLine { Name = fields[0], Amount = amount, IsApproved = fields[2] == StringTable.TrueFlag() });
                }
            }
            return result.Count > 1 ? result : null;
        }

        public static string SerializeWithShares(List<UsageLine> lines)
        {
            if (lines == null || lines.Count < 2) return null;
            var scaleFactor = lines.Where(line => !line.IsApproved).Sum(line => line.Amount);
            return Serialize(lines.Select(line => new UsageLine
            {
                Name = line.Name,
                IsApproved = line.IsApproved,
                Amount = line.IsApproved ? line.Amount : scaleFactor > 0 ? line.Amount / scaleFactor : 0.0
            }).ToList());
        }
    }
}
