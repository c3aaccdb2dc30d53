/*
 * Defines two plain data records for imported accounting data: ledger or group masters, and single
 * detail lines of vouchers. Apart from property initializers, the only logic is the computed
 * IsDebtorGroup check on LedgerMaster. It picks one parent field and compares it with three
 * entries from StringTable. Nothing here parses, validates or saves values; the properties hold
 * whatever the code that fills them assigns.
 */
using System;
using System.Collections.Generic;
using App.Strings;
using TaldeTor.Models;

namespace App.Accounting
{
    /// <summary>
    /// Represents a Tally ledger or group master record.
    /// </summary>
    public class LedgerMaster
    {
        public int Id { get; set; }
        public string? Guid { get; set; }
        public string? Name { get; set; }
        public string? ParentGroup { get; set; }
        /// <summary>
        /// Parent_A is the fallback that IsDebtorGroup uses when Parent_P is blank; Parent_R is not
        /// read in this class.
        /// </summary>
        public string? Parent_A { get; set; }
        public string? Parent_P { get; set; }
        public string? Parent_R { get; set; }
        public string? Reserved { get; set; }
        public string? TransactionType { get; set; }
        public string? GSTApplicability { get; set; }
        public string? TaxClassification { get; set; }
        public string? TaxType { get; set; }
        public string? GstType { get; set; }
        /// <summary>
        /// A double, so balances keep binary floating-point rounding; no sign or range is enforced
        /// here.
        /// </summary>
        public double OpeningBalance { get; set; }
        public bool IsRevenue { get; set; }
        public string? CountryOfResidence { get; set; }
        public string? Gstin { get; set; }
        public bool IsBillWise { get; set; }
        public string? Address { get; set; }
        public string? State { get; set; }
        public string? Country { get; set; }
        public string? Mobile { get; set; }
        public string? Email { get; set; }
        public string? Website { get; set; }
        public string? Remarks { get; set; }
        public string? Alias { get; set; }
        public string? CompanyId { get; set; }
        public string? BuiltInGroup { get; set; }
        public string? Pincode { get; set; }
        public string? Pan { get; set; }
        public string? Phone { get; set; }
        public string? MailingName { get; set; }
        public string? Fax { get; set; }
        public string? ContactPerson { get; set; }
        public string? CreditPeriod { get; set; }
        public string? BankName { get; set; }
        public string? AccountNumber { get; set; }
        /// <summary>
        /// Kept as a string, so no date format is checked when it is set.
        /// </summary>
        public string? ImportedAt { get; set; }

        /// <summary>True when the primary group (or, if blank, the parent) is one of the debtor groups.</summary>
        public bool IsDebtorGroup
        {
            // Computed on every read from the current Parent_P and Parent_A; the result is not
            // stored.
            get
            {
                // A null, empty or whitespace-only Parent_P falls back to Parent_A, e.g. Parent_P
                // = "  " and Parent_A = "X" gives group "X". If both are null, group is null and
                // matches only a table entry that is also null.
                string? group = string.IsNullOrWhiteSpace(Parent_P) ? Parent_A : Parent_P;
                // The comparison ignores case, so "abc" and "ABC" match the same entry;
                // surrounding whitespace is not trimmed and would cause a mismatch.
                return string.Equals(group, StringTable.DecodedString337(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(group, StringTable.DecodedString338(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(group, StringTable.DecodedString339(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Represents one detail line of a raw Tally voucher.
    /// </summary>
    public class VoucherDetail
    {
        public int Id { get; set; }
        /// <summary>
        /// Date and DisplayDate are free strings, unlike DueDate, which is a nullable DateTime.
        /// </summary>
        public string? Date { get; set; }
        public string? VoucherType { get; set; }
        public string? VchTypeRaw { get; set; }
        public string? VoucherNumber { get; set; }
        public string? Narration { get; set; }
        public string? VoucherGuid { get; set; }
        /// <summary>
        /// Amount, DrAmount and CrAmount are set independently; nothing here keeps them in
        /// agreement with each other or with IsDeemedPositive.
        /// </summary>
        public double Amount { get; set; }
        public double DrAmount { get; set; }
        public double CrAmount { get; set; }
        public bool IsDeemedPositive { get; set; }
        public bool IsOptional { get; set; }
        public double Rate { get; set; }
        public double Discount { get; set; }
        public double NetAmount { get; set; }
        public double Penalty { get; set; }
        public double Interest { get; set; }
        public double Tax { get; set; }
        public string? Currency { get; set; }
        public string? Unit { get; set; }
        public string? Godown { get; set; }
        public string? Batch { get; set; }
        public string? Party { get; set; }
        public string? Memo { get; set; }
        public DateTime? DueDate { get; set; }
        public string? Tag { get; set; }
        public double Quantity { get; set; }

        /// <summary>All bill allocations of this voucher line.</summary>
        public List<BillAllocation> Allocations { get; set; } = new List<BillAllocation>();

        /// <summary>
        /// Each new instance starts with a StringTable entry instead of null; any setter can
        /// replace it.
        /// </summary>
        public string LookupKey { get; set; } = StringTable.DecodedString78();
        public string? Notes { get; set; }

        public string? DisplayDate { get; set; }
        public string? Name { get; set; }
        public string? LedgerName { get; set; }
        public string? ItemName { get; set; }
        public double Freight { get; set; }
        public double OtherCharges { get; set; }
        public string? TaxRate { get; set; }
        public string? TaxCode { get; set; }
        /// <summary>
        /// Because a double defaults to 0, TaxPercent alone cannot distinguish an unset rate from a
        /// real 0; HasTaxPercent is a separate flag next to it.
        /// </summary>
        public double TaxPercent { get; set; }
        public bool HasTaxPercent { get; set; }
        /// <summary>
        /// Independent of Quantity; neither value is derived from the other in this class.
        /// </summary>
        public double LineQuantity { get; set; }
        public double Price { get; set; }
        public bool ManualPrice { get; set; }
        public double LineAmount { get; set; }
        public double CentralTax { get; set; }
        public double StateTax { get; set; }
    }
}
