namespace App.Accounting
{
    /// <summary>
    /// A company as listed by the accounting host.
    /// </summary>
    public class LedgerGroup
    {
        public string Name { get; set; }
        public string Guid { get; set; }
    }
}
