namespace Allocation;

public static class JsonRepair
{
}
