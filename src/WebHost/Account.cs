/*
 * A ledger master rule as LedgerStore.LoadLedgerMasters reads it: the key text, the ledger it
 * maps to, an alias, four status flags, how often it was used and when.
 */
namespace WebHost
{
    public sealed class Account
    {
        private int id;
        private string key;
        private string ledgerName;
        private string alias;
        private bool isLocked;
        private bool isConfirmed;
        private bool isEdited;
        private bool isSuggested;
        private int usageCount;
        private string lastUsed;

        public void SetId(int value) => id = value;
        public void SetKey(string value) => key = value;
        public void SetLedgerName(string value) => ledgerName = value;
        public void SetLocked(bool value) => isLocked = value;
        public void SetConfirmed(bool value) => isConfirmed = value;
        public void SetUsageCount(int value) => usageCount = value;
        public void SetLastUsed(string value) => lastUsed = value;

        public int Id => id;
        public string Key => key;
        public string LedgerName => ledgerName;
        public string Caption => ledgerName;
        public string Alias { get => alias; set => alias = value; }
        public bool IsLocked => isLocked;
        public bool IsConfirmed => isConfirmed;
        public bool IsVerified => isConfirmed;
        public bool IsEdited { get => isEdited; set => isEdited = value; }
        public bool IsSuggested { get => isSuggested; set => isSuggested = value; }
        public int UsageCount => usageCount;
        public string LastUsed => lastUsed;
        public bool IsLowPriority { get; set; }
        public bool IsPartyRule { get; set; }
    }
}
