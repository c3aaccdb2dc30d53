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

        public string A() => BillType;
        public void A(string kind) => BillType = kind;
        public string a() => Name;
        public void a(string name) => Name = name;
        public double B() => Amount;
        public void A(double amount) => Amount = amount;
        public string b() => Side;
        public void B(string side) => Side = side;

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
