/*
 * Declares a private enum of five boundary kinds, nested in the partial Reconciler class.
 */
namespace Reconciliation
{
    public static partial class Reconciler
    {
        private enum BoundaryKind
        {
            Left,
            LeftEdge,
            Right,
            RightEdge,
            Center
        }
    }
}
