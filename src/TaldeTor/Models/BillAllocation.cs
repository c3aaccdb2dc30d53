namespace TaldeTor.Models
{
    public class BillAllocation
    {
    }
}
