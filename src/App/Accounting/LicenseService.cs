namespace App.Accounting;

public static class LicenseService
{
}
