namespace App.Accounting;

public class LedgerGroup
{
}
