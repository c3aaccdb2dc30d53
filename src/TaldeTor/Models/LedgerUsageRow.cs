namespace TaldeTor.Models
{
    public class LedgerUsageRow
    {
        public string LedgerName { get; set; }
        public double DebitUsage { get; set; }
        public double CreditUsage { get; set; }
        public double TotalVch { get; set; }

    }
}
