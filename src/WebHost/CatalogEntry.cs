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

        public void SetKeywords(string value) => keywords = value;
        public void SetAccountName(string value) => accountName = value;
        public void SetSplits(List<Author> value) => splits = value;
        public void SetExtra(string value) => extra = value;

        public string Keywords => keywords;
        public string AccountName => accountName;
        public List<Author> Splits => splits;
    }
}
