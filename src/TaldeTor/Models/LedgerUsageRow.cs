namespace TaldeTor.Models
{
    public class LedgerUsageRow
    {
        public string LedgerName { get; set; }
        public double DebitUsage { get; set; }
        public double CreditUsage { get; set; }
        public double TotalVch { get; set; }

        public string A() => LedgerName;
        public void A(string name) => LedgerName = name;
        public double a() => DebitUsage;
        public void A(double value) => DebitUsage = value;
        public double B() => CreditUsage;
        public void a(double value) => CreditUsage = value;
        public double b() => TotalVch;
        public void B(double value) => TotalVch = value;
    }
}
