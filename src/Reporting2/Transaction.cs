/*
 * One pending bill of a party ledger: the ledger, the bill's name and date, its amount, its
 * reference kind and the side (debit or credit) it stands on.
 */
namespace Reporting2
{
    public sealed class Transaction
    {
        private int id;
        private string ledger;
        private string name;
        private string date;
        private double amount;
        private string kind;
        private string side;

        public void A(int value) => id = value;
        public string a() => ledger;
        public void A(string value) => ledger = value;
        public string B() => name;
        public void a(string value) => name = value;
        public string b() => date;
        public void B(string value) => date = value;
        public double C() => amount;
        public void A(double value) => amount = value;
        public string c() => kind;
        public void b(string value) => kind = value;
        public string D() => side;
        public void C(string value) => side = value;

        public string PartyLedger => ledger;
        public string PartyName => ledger;
        public string GetLedgerName() => ledger;
        public string Name => name;
        public string BillName => name;
        public string GetBillName() => name;
        public string BillDate => date;
        public string DateText => date;
        public string Date => date;
        public double Amount => amount;
        public double GetAmount() => amount;
        public string RefType => kind;
        public string Reference => kind;
        public string BillType => side;
        public string Kind => side;
        public string VoucherType => side;
        public string GetSide() => side;
    }
}
