/*
 * Everything one allocation run reads for a company: its tax and round-off ledgers, the two
 * voucher types with their numbering, the two periods, the limits and format, and the stock
 * records, ledger balances and pending bills. ItemLookup builds it.
 */
using System;
using System.Collections.Generic;
using Reporting2;

namespace WebHost
{
    public sealed class ProfileDetails
    {
        internal string company;
        internal string firstLedger;
        internal string secondLedger;
        internal string thirdLedger;
        internal string firstAccount;
        internal string secondAccount;
        internal DateTime startDate;
        internal DateTime endDate;
        internal DateTime compareStartDate;
        internal DateTime compareEndDate;
        internal double firstRate;
        internal double secondRate;
        internal string mode;
        internal string firstAccountSetting;
        internal string secondAccountSetting;
        internal List<FileRecord> parties = new List<FileRecord>();
        internal List<AccountBalance> items = new List<AccountBalance>();
        internal List<Transaction> itemOverrides = new List<Transaction>();

        public string CompanyName() => company;
        public string FirstLedger() => firstLedger;
        public string SecondLedger() => secondLedger;
        public string ThirdLedger() => thirdLedger;
        public string FirstAccount() => firstAccount;
        public string SecondAccount() => secondAccount;
        public DateTime StartDate() => startDate;
        public DateTime EndDate() => endDate;
        public DateTime CompareStartDate() => compareStartDate;
        public DateTime CompareEndDate() => compareEndDate;
        public double FirstRate() => firstRate;
        public double SecondRate() => secondRate;
        public string ModeSetting() => mode;
        public string FirstAccountSetting() => firstAccountSetting;
        public string SecondAccountSetting() => secondAccountSetting;
        public List<FileRecord> Parties() => parties;
        public List<AccountBalance> Items() => items;
        public List<Transaction> ItemOverrides() => itemOverrides;
    }
}
