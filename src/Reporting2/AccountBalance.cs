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

        public void SetId(int value) => id = value;
        public void SetName(string value) => name = value;
        public string Group() => group;
        public void SetGroup(string value) => group = value;
        public string StockItem() => stockItem;
        public void SetStockItem(string value) => stockItem = value;
        public string Unit() => unit;
        public void SetUnit(string value) => unit = value;
        public double Debit() => debit;
        public void SetDebit(double value) => debit = value;
        public double Credit() => credit;
        public void SetCredit(double value) => credit = value;
        public void SetDueAmount(double value) => net = value;
        public void SetNote(string value) => note = value;
        public bool IsInternal() => isInternal;
        public void SetInternal(bool value) => isInternal = value;

        public string Name => name;
        public double DueAmount => net;
    }
}
