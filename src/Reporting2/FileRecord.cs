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

        public void A(int value) => id = value;
        public string a() => Name;
        public void A(string value) => Name = value;
        public string B() => Parent;
        public void a(string value) => Parent = value;
        public string b() => Alias;
        public void B(string value) => Alias = value;
        public void b(string value) => BaseUnitSymbol = value;
        public string c() => GstApplicable;
        public void C(string value) => GstApplicable = value;
        public string D() => GstTaxability;
        public void c(string value) => GstTaxability = value;
        public string d() => HsnCode;
        public void D(string value) => HsnCode = value;
        public int? E() => ReorderLevel;
        public void A(int? value) => ReorderLevel = value;
        public double e() => ClosingQuantity;
        public void A(double value) => ClosingQuantity = value;
        public double F() => ClosingRate;
        public void a(double value) => ClosingRate = value;
        public double f() => ClosingValue;
        public void B(double value) => ClosingValue = value;
        public string G() => CategoryName;
        public void d(string value) => CategoryName = value;
        public bool? g() => DiscardMaintainInventory;
        public void A(bool? value) => DiscardMaintainInventory = value;
        public double H() => FeePercent;
        public void b(double value) => FeePercent = value;
        public double h() => FeeFixed;
        public void C(double value) => FeeFixed = value;
        public string I() => InventoryValuesAffected;
        public void E(string value) => InventoryValuesAffected = value;
        public string i() => IsBatchWiseOn;
        public void e(string value) => IsBatchWiseOn = value;
        public DateTime? J() => BatchDate;
        public void A(DateTime? value) => BatchDate = value;
        public void a(DateTime? value) => syncedAt = value;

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
