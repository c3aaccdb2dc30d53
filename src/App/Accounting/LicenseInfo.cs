namespace App.Accounting;

public static class LicenseInfo
{
}
