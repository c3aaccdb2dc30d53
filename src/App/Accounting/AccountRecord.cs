namespace App.Accounting;

public class AccountRecord
{
}
