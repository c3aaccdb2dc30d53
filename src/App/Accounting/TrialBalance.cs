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

        public string a() => ItemName;
        public void A(string name) => ItemName = name;
        public double B() => OpeningValue;
        public void A(double value) => OpeningValue = value;
        public double b() => InwardValue;
        public void a(double value) => InwardValue = value;
        public double C() => OutwardValue;
        public void B(double value) => OutwardValue = value;
        public double c() => ClosingValue;
        public void b(double value) => ClosingValue = value;
        public double D() => OpeningQuantity;
        public void C(double value) => OpeningQuantity = value;
        public double d() => ClosingQuantity;
        public void c(double value) => ClosingQuantity = value;
        public void a(string currency) => Currency = currency;
        public void D(double total) => Rate = total;
        public void d(double total) => Tax = total;
    }
}
