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

        public void SetId(int value) => id = value;
        public void SetLedgerName(string value) => ledger = value;
        public void SetBillName(string value) => name = value;
        public void SetDate(string value) => date = value;
        public void SetAmount(double value) => amount = value;
        public void SetRefType(string value) => kind = value;
        public void SetSide(string value) => side = value;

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
