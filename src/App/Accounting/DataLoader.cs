namespace App.Accounting;

public static class DataLoader
{
}
