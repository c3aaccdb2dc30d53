/*
 * Reads a company's allocation profile from its stored settings and local tables, and resolves
 * a voucher type name from its setting.
 */
using Reconciliation;
using Reporting2;
using Resources;

namespace WebHost
{
    public static class ItemLookup
    {
        // The stored voucher type name for the setting, else the default or the nearest name the
        // company has.
        public static string ResolveVoucherTypeName(string company, string settingKey, string defaultName)
            => VoucherLookup.ResolveAccountName(settingKey, defaultName, company);

        public static ProfileDetails LoadProfile(string company)
        {
            DateRanges.PeriodBounds bounds = DateRanges.ReadSavedBounds();
            string firstAccount = ResolveVoucherTypeName(company, Messages.agH(), Messages.aeV());
            string secondAccount = ResolveVoucherTypeName(company, Messages.agh(), Messages.aeu());
            return new ProfileDetails
            {
                company = company,
                firstLedger = GstLedgers.FindCgstLedgerName(company),
                secondLedger = GstLedgers.FindSgstLedgerName(company),
                thirdLedger = GstLedgers.FindRoundOffLedgerName(company),
                firstAccount = firstAccount,
                secondAccount = secondAccount,
                startDate = bounds.Start,
                endDate = bounds.Pivot,
                compareStartDate = bounds.End,
                compareEndDate = bounds.Stamp,
                // No setting holds these; they are the values the allocation takes when none is
                // given: no amount limit, a noise limit of 2500 and an unknown format.
                firstRate = 0,
                secondRate = 2500,
                mode = "Unknown",
                firstAccountSetting = SettingStore.GetSetting(Messages.aTL(), Messages.s(), null),
                secondAccountSetting = SettingStore.GetSetting(Messages.aTl(), Messages.s(), null),
                parties = LedgerStore.LoadVoucherRecords(company),
                items = LedgerStore.LoadOpeningBalances(company),
                itemOverrides = LedgerStore.LoadPendingBills(company),
            };
        }
    }
}
