namespace Ledger
{
    /// <summary>Compile-time product identity.</summary>
    public static class BrandInfo
    {
        /// <summary>Official product / license display name.</summary>
        public const string ShortName = "Calletor";

        /// <summary>Full product name.</summary>
        public const string LongName = "Calletor Setu";

        /// <summary>Official website host.</summary>
        public const string Website = "calletor.example";
    }
}
