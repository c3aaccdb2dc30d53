namespace App.Accounting
{
    /// <summary>
    /// One row of the saved-records list that LedgerQueries.GetSettingsList reads.
    /// </summary>
    public class DataRecord
    {
        public string Title { get; set; }
        public string Category { get; set; }
        public string Author { get; set; }
        public string Notes { get; set; }
        public int Quantity { get; set; }
        public int Rank { get; set; }
        public int Year { get; set; }
        public int Offset { get; set; }
        public int Total { get; set; }
    }
}
