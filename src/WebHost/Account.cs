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

        public void A(int value) => id = value;
        public string a() => key;
        public void A(string value) => key = value;
        public string B() => ledgerName;
        public void a(string value) => ledgerName = value;
        public void B(string value) => alias = value;
        public bool hcv() => isLocked;
        public void A(bool value) => isLocked = value;
        public bool c() => isConfirmed;
        public void a(bool value) => isConfirmed = value;
        public bool D() => isEdited;
        public void B(bool value) => isEdited = value;
        public void b(bool value) => isSuggested = value;
        public int E() => usageCount;
        public void a(int value) => usageCount = value;
        public string e() => lastUsed;
        public void b(string value) => lastUsed = value;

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
