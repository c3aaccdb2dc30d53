namespace App.Accounting
{
    /// <summary>
    /// A party's closing position: written by PartyDataService, read back by LedgerQueries.GetStockRecords.
    /// </summary>
    public class LedgerSummary
    {
        public int Id { get; set; }
        public string PartyName { get; set; }
        public string Source { get; set; }
        public string State { get; set; }
        public string Gstin { get; set; }
        public double Quantity { get; set; }
        public double UnitPrice { get; set; }
        public double Total { get; set; }
        public string Status { get; set; }
    }
}
