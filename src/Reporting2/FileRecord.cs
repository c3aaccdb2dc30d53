/*
 * A stock item, or one batch row of it, as the stock import builds it and LedgerStore reads it
 * back: names and GST details, reorder level, closing quantity, rate and value, fee terms and
 * batch details.
 */
using System;

namespace Reporting2
{
    public sealed class FileRecord
    {
        private int id;
        private DateTime? syncedAt;

        public void SetId(int value) => id = value;
        public void SetSyncedAt(DateTime? value) => syncedAt = value;

        public string Name { get; set; }
        public string ItemName() => Name;
        public string Parent { get; set; }
        public string Group() => Parent;
        public string Alias { get; set; }
        public string BaseUnitSymbol { get; set; }
        public string GstApplicable { get; set; }
        public string GstTaxability { get; set; }
        public string HsnCode { get; set; }
        public string Code() => HsnCode;
        public int? ReorderLevel { get; set; }
        public double ClosingQuantity { get; set; }
        // The bill allocator's row rate is the quantity still to place, and its amount the unit price.
        public double DefaultRate() => ClosingQuantity;
        public double ClosingRate { get; set; }
        public double Amount() => ClosingRate;
        // No import or store gives a stock record a narration; the bill row then takes the default one.
        public string Narration() => null;
        public double ClosingValue { get; set; }
        public string CategoryName { get; set; }
        public bool? DiscardMaintainInventory { get; set; }
        public double FeePercent { get; set; }
        public double FeeFixed { get; set; }
        public string InventoryValuesAffected { get; set; }
        public string ReferenceCode() => InventoryValuesAffected;
        public string IsBatchWiseOn { get; set; }
        public DateTime? BatchDate { get; set; }
    }
}
