namespace Allocation;

public static class AmountRounding
{
}
