namespace App.Accounting;

public class LedgerEntry
{
}
