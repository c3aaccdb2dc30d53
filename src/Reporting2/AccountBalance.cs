/*
 * A ledger's balance row: its name, group, stock item and unit, the debit, credit and net
 * amounts (or opening, closing and change), one more text and whether the ledger is internal.
 */
namespace Reporting2
{
    public sealed class AccountBalance
    {
        private int id;
        private string name;
        private string group;
        private string stockItem;
        private string unit;
        private double debit;
        private double credit;
        private double net;
        private string note;
        private bool isInternal;

        public void A(int value) => id = value;
        public string a() => name;
        public void A(string value) => name = value;
        public string B() => group;
        public void a(string value) => group = value;
        public string b() => stockItem;
        public void B(string value) => stockItem = value;
        public string C() => unit;
        public void b(string value) => unit = value;
        public double c() => debit;
        public void A(double value) => debit = value;
        public double D() => credit;
        public void a(double value) => credit = value;
        public double d() => net;
        public void B(double value) => net = value;
        public void C(string value) => note = value;
        public bool e() => isInternal;
        public void A(bool value) => isInternal = value;

        public string Name => name;
        public double DueAmount => net;
    }
}
