namespace Allocation
{
    /// <summary>A currency master as stored locally: name, symbol, decimal places and formal name.</summary>
    public class CurrencyRecord
    {
        public string Name { get; set; }
        public string Symbol { get; set; }
        public string DecimalPlaces { get; set; }
        public string FormalName { get; set; }
    }
}
