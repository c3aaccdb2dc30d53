namespace Allocation;

public static class LambdaCache
{
}
