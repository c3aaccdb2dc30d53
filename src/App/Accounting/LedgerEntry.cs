using System;

namespace App.Accounting
{
    /// <summary>
    /// One ledger (or bill reference) row of a company: read back by LedgerQueries.GetBillReferences
    /// and written by the feed import.
    /// </summary>
    public class LedgerEntry
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string BillName { get; set; }
        public string GroupName { get; set; }
        public string ParentName { get; set; }
        public string LedgerName { get; set; }
        public string Alias { get; set; }
        public string Section { get; set; }
        public string Category { get; set; }
        public string Location { get; set; }
        public string Address { get; set; }
        public string State { get; set; }
        public int? AmountDecimals { get; set; }
        public double Amount { get; set; }
        public double Credit { get; set; }
        public double Balance { get; set; }
        public double Quantity { get; set; }
        public string Email { get; set; }
        public string City { get; set; }
        public string Region { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string AccountNo { get; set; }
        public string OwnerCode { get; set; }
        public string ItemCode { get; set; }
        public string GroupCode { get; set; }
        public string TypeCode { get; set; }
        public string MethodCode { get; set; }
        public string LookupKey { get; set; }
    }
}
