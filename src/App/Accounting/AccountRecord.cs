namespace App.Accounting
{
    /// <summary>
    /// One outstanding bill of a party: written by PartyDataService, read back by LedgerQueries.GetClosingRecords.
    /// </summary>
    public class AccountRecord
    {
        public int Id { get; set; }
        public string PartyName { get; set; }
        public string LedgerName { get; set; }
        public string GroupName { get; set; }
        public double Amount { get; set; }
        public string Category { get; set; }
        public string Notes { get; set; }
    }
}
