namespace Allocation
{
    /// <summary>
    /// The tax fraction an allocated line takes when its own tax percent is missing: the rate of
    /// its bill-of-quantities group, when that rate is a valid fraction.
    /// </summary>
    public static class RateFallback
    {
        public static double ResolveFraction(double rate)
        {
            return rate > 0.0 && rate < 1.0 ? rate : 0.0;
        }
    }
}
