/*
 * Declares a private enum of the five file kinds that DetectFileType tells apart by their leading
 * bytes, nested in the partial Reconciler class.
 */
namespace Reconciliation
{
    public static partial class Reconciler
    {
        private enum FileKind
        {
            Zip,
            CompoundDocument,
            Markup,
            PlainText,
            Pdf
        }
    }
}
