using System;
using System.Collections.Generic;

namespace App.Accounting
{
    /// <summary>
    /// One dated row of the two-part wage schedule: three amounts, extra amounts by unit and a
    /// total for each part, and the posting status kept in Currency.
    /// </summary>
    public class TrialBalance
    {
        public int Id { get; set; }
        public string ItemName { get; set; }
        public double OpeningValue { get; set; }
        public double InwardValue { get; set; }
        public double OutwardValue { get; set; }
        public double ClosingValue { get; set; }
        public double OpeningQuantity { get; set; }
        public double ClosingQuantity { get; set; }
        public double Rate { get; set; }
        public double Tax { get; set; }
        public Dictionary<string, double> Balances { get; set; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, double> Totals { get; set; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public string Currency { get; set; }
    }
}
