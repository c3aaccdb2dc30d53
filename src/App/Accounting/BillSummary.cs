/*
 * Holds one bill's identifying, party, date and amount values as settable properties, with its
 * allocations kept in a list that starts empty.
 */
using System.Collections.Generic;
using App.Strings;
using TaldeTor.Models;

namespace App.Accounting
{
    /// <summary>
    /// Summary of one bill together with its allocations.
    /// </summary>
    public class BillSummary
    {
        public int Id { get; set; }
        public string? BillName { get; set; }
        public string? BillType { get; set; }
        public string? VoucherGuid { get; set; }
        public string? VoucherNumber { get; set; }
        /// <summary>
        /// Dates are plain strings, so no format is checked here.
        /// </summary>
        public string? Date { get; set; }
        public double Amount { get; set; }
        public string? Party { get; set; }
        public string? BillCreditPeriod { get; set; }
        public string? DueDate { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new summary can be added to without a null check unless a
        /// caller assigns null.
        /// </summary>
        public List<BillAllocation> Allocations { get; set; } = new List<BillAllocation>();
        /// <summary>
        /// Defaults to the value StringTable.DecodedString78() returns, evaluated once for each new
        /// instance.
        /// </summary>
        public string LookupKey { get; set; } = StringTable.DecodedString78();
        public string? Tag { get; set; }
        public string? DisplayDate { get; set; }
        public string? LedgerName { get; set; }
        public string? Unit { get; set; }
        public string? Currency { get; set; }
        public string? Reference { get; set; }
    }
}
