/*
 * A split rule as LedgerStore.LoadLedgerAllocations reads it: the keywords that trigger it, the
 * account it applies to, its allocation lines and one more text.
 */
using System.Collections.Generic;

namespace WebHost
{
    public sealed class CatalogEntry
    {
        private string keywords;
        private string accountName;
        private List<Author> splits;
        private string extra;

        public string A() => keywords;
        public void A(string value) => keywords = value;
        public void a(string value) => accountName = value;
        public void A(List<Author> value) => splits = value;
        public void B(string value) => extra = value;

        public string Keywords => keywords;
        public string AccountName => accountName;
        public List<Author> Splits => splits;
    }
}
