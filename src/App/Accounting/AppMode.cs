namespace App.Accounting
{
    /// <summary>The title the main window carries: the product name and version.</summary>
    public static class AppMode
    {
        public static string WindowTitle() => "TaldeTor v" + global::Ledger.AppVersion.ShortVersion;
    }
}
