/*
 * One allocation line of a split statement row: the ledger it goes to, its amount, and whether
 * the amount is fixed or may be rescaled with the others.
 */
namespace WebHost
{
    public sealed class Author
    {
        private string name;
        private double amount;
        private bool isFixed;

        public string Name { get => name; set => name = value; }
        public string LedgerName => name;
        public double Amount { get => amount; set => amount = value; }
        public bool IsFixed { get => isFixed; set => isFixed = value; }
    }
}
