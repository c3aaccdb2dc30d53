namespace App.Accounting;

public class VoucherHeader
{
}
