namespace App.Accounting;

public class LedgerSummary
{
}
