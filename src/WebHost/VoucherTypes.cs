/*
 * Maps an input string to one of three Messages strings by checking it against two Messages values
 * in turn.
 */
using Resources;

namespace WebHost
{
    public static class VoucherTypes
    {
        public const string ReceiptKind = "Receipt";
        public const string PaymentKind = "Payment";
        public const string ContraKind = "Contra";
        public static string ResolveCode(string v)
        {
            if (v == Messages.BW())
            {
                return Messages.avj();
            }
            if (v == Messages.Bv())
            {
                return Messages.avk();
            }
            // Every input that matched neither check ends here.
            return Messages.avl();
        }
    }
}
