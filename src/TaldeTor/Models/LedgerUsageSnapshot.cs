namespace TaldeTor.Models
{
    public class LedgerUsageSnapshot
    {
    }
}
