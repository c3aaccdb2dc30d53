/*
 * Four values compared together, as the key that groups bills by ledger, group, item and
 * narration (Reporting2.BillAllocator.GroupVouchersByLedger).
 */
namespace Reconciliation
{
    public readonly struct Quad<T1, T2, T3, T4> : System.IEquatable<Quad<T1, T2, T3, T4>>
    {
        private readonly (T1, T2, T3, T4) values;

        public Quad(T1 first, T2 second, T3 third, T4 fourth) => values = (first, second, third, fourth);

        public T1 GetFirst() => values.Item1;
        public T2 GetSecond() => values.Item2;
        public T3 GetThird() => values.Item3;
        public T4 GetFourth() => values.Item4;

        public bool Equals(Quad<T1, T2, T3, T4> other) => values.Equals(other.values);
        public override bool Equals(object obj) => obj is Quad<T1, T2, T3, T4> other && Equals(other);
        public override int GetHashCode() => values.GetHashCode();
    }
}
