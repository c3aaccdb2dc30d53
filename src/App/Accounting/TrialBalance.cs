namespace App.Accounting;

public class TrialBalance
{
}
