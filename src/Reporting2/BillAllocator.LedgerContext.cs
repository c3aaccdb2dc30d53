/*
 * Builds a per-company context holding tax ledger names, the company's decimal precision and a
 * rate table, then loads a rounding rule for each distinct ledger name. Build must run first,
 * since GetAmount and Total read only the rule map it fills. CartLine keeps one cart or bill
 * entry's details, vouchers and allocations, and refers to a LedgerContext.
 */
using Reconciliation;
using Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Reporting2
{
    public static partial class BillAllocator
    {
        private sealed partial class LedgerContext
        {
            /// <summary>
            /// Keys compare case-insensitively, so names that differ only in case share one rule.
            /// Only names whose rule loaded are present.
            /// </summary>
            private readonly Dictionary<string, RoundingRules.RoundingRule> categories = new Dictionary<string, RoundingRules.RoundingRule>(StringComparer.OrdinalIgnoreCase);

            public static LedgerContext Build(string company)
            {
                LedgerContext context = new LedgerContext();
                // Candidates are listed in order: a stored company setting, the SGST ledger
                // lookup, then a fixed default.
                context.Period = FirstNonEmpty(new string[] { SettingStore.GetSetting(Messages.BJW(), Messages.s(), company), GstLedgers.FindSgstLedgerName(company), Messages.lv() });
                context.CompanyName = FirstNonEmpty(new string[] { SettingStore.GetSetting(Messages.BJw(), Messages.s(), company), GstLedgers.FindCgstLedgerName(company), Messages.ix() });
                context.Currency = GstLedgers.FindCessLedgerName(company);
                context.precision = DecimalSettings.GetDecimals(company);
                context.Ledger = RateCalculator.CreateRateTable(company, context.CompanyName, context.Period);

                // The rate-table names are added to the three base names. Blanks are dropped and
                // duplicates are removed ignoring case, so each rule loads once.
                IEnumerable<string> names = new string[] { context.CompanyName, context.Period, context.Currency }
                    .Concat(context.Ledger.GetEntriesFor(Messages.ix()).Select(entry => entry.Item2))
                    .Concat(context.Ledger.GetEntriesFor(Messages.lv()).Select(entry => entry.Item2))
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase);

                foreach (string name in names)
                {
                    if (RoundingRules.TryLoadRoundingRule(name, company, out RoundingRules.RoundingRule rule))
                    {
                        // Indexer assignment rather than Add, so a repeated key cannot throw.
                        context.categories[name] = rule;
                    }
                }

                return context;
            }

            public string FormatLine(string kind, double? amount)
            {
                return FirstNonEmpty(new string[] { Ledger.FindLedgerNameByRate(kind, amount), kind == Messages.ix() ? CompanyName : Period, kind });
            }

            public double GetAmount(string name, double amount)
            {
                // A blank name or one with no loaded rule leaves the amount as given, so 10.456
                // stays 10.456.
                if (string.IsNullOrWhiteSpace(name) || !categories.TryGetValue(name, out RoundingRules.RoundingRule rule))
                {
                    return amount;
                }

                return RoundingRules.RoundWithRule(amount, rule, precision);
            }

            public double Total()
            {
                // Each rule adds its full increment in one mode, half its increment in another,
                // and zero otherwise. For example, increments of 1 and 0.5 in those two modes give
                // 1 + 0.25 = 1.25. With no rules the total is 0.
                return categories.Values.Sum(rule =>
                {
                    if (rule.GetMode() == Messages.aoi())
                    {
                        return rule.GetIncrement();
                    }

                    if (rule.GetMode() == Messages.aoj())
                    {
                        return rule.GetIncrement() / 2d;
                    }

                    return 0d;
                });
            }
        }

        private sealed class CartLine
        {
            public string LedgerName { get; set; }

            public string GroupName { get; set; }

            public string ItemName { get; set; }

            public string Narration { get; set; }

            public string Currency { get; set; }

            public string Reference { get; set; }

            public string Category { get; set; }

            public string Subgroup { get; set; }

            public string Remarks { get; set; }

            public string Label { get; set; }

            public string Code { get; set; }

            public LedgerContext Summary { get; set; }

            public string Unit { get; set; }

            public bool IsExcluded { get; set; }

            /// <summary>
            /// Both lists start empty rather than null, so callers can add to them without
            /// checking.
            /// </summary>
            public List<Bill> Vouchers { get; set; } = new List<Bill>();

            public List<TaldeTor.Models.BillAllocation> Allocations { get; set; } = new List<TaldeTor.Models.BillAllocation>();
        }
    }
}
