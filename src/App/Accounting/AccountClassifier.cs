namespace App.Accounting;

public static class AccountClassifier
{
}
