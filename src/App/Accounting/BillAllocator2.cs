namespace App.Accounting;

public static class BillAllocator2
{
}
