namespace TaldeTor.Models
{
    /// <summary>
    /// One bill-wise allocation of a voucher line: the reference kind, the bill name, the amount
    /// and the Dr/Cr side it stands on.
    /// </summary>
    public class BillAllocation
    {
        public string BillType { get; set; }
        public string Name { get; set; }
        public double Amount { get; set; }
        public string Side { get; set; }

        public string GetKind() => BillType;
        public void SetKind(string kind) => BillType = kind;
        public string GetName() => Name;
        public void SetName(string name) => Name = name;
        public double GetAmount() => Amount;
        public void SetAmount(double amount) => Amount = amount;
        public string GetSide() => Side;
        public void SetSide(string side) => Side = side;
    }
}
