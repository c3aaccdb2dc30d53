/*
 * A company's GST rate schedule: the rate each stock item carries from each effective date, as
 * the accounting package reports it, and the rate texts the program reads and writes. A company
 * marked exempt has no rate at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Reconciliation;

namespace Reporting2
{
    public sealed class ValueFormatter
    {
        // GST rates start on this day; no period before it has one.
        public static readonly DateTime EarliestDate = new DateTime(2017, 7, 1);

        private readonly bool disabled;
        private readonly List<(string Item, double Rate, DateTime From)> schedule;

        internal ValueFormatter(bool disabled, List<(string Item, double Rate, DateTime From)> schedule)
        {
            this.disabled = disabled;
            this.schedule = schedule.OrderBy(s => s.From).ToList();
        }

        public static ValueFormatter ForCompany(string company)
        {
            bool exempt = GstImporter.IsExempt(company);
            var schedule = (exempt ? null : GstImporter.ImportRateDates(company)) ?? new List<(string, string, DateTime?, string)>();
            return new ValueFormatter(exempt, schedule
                .Where(s => !string.IsNullOrWhiteSpace(s.ItemName))
                .Select(s => (s.ItemName.Trim(), ToNumber(s.GstRate), s.EffectiveFrom ?? EarliestDate))
                .ToList());
        }

        public static ValueFormatter ffx(string company) => ForCompany(company);

        public bool IsDisabled() => disabled;
        public bool a() => disabled;
        public bool HasSchedule() => schedule.Count > 0;

        // The days after start, up to end, on which some item's rate changes.
        public List<DateTime> ChangeDates(DateTime start, DateTime end)
            => schedule.Select(s => s.From.Date).Where(d => d > start.Date && d <= end.Date).Distinct().ToList();

        // The rate in force on the date for the first of the names the schedule knows.
        private double? RateOn(DateTime date, params string[] names)
        {
            foreach (string name in names.Where(n => !string.IsNullOrWhiteSpace(n)))
            {
                var entries = schedule.Where(s => string.Equals(s.Item, name.Trim(), StringComparison.OrdinalIgnoreCase) && s.From.Date <= date.Date).ToList();
                if (entries.Count > 0) return entries[entries.Count - 1].Rate;
            }
            return null;
        }

        public double? ConfiguredRate(string item, string alias, string code, string group)
            => disabled ? 0 : RateOn(DateTime.Today, item, alias, group) ?? (string.IsNullOrWhiteSpace(code) ? (double?)null : ToNumber(code));

        public LedgerFlags Evaluate(DateTime date, string name, string item, string alias, FeeSchedule fees, string code, string group)
        {
            double? rate = disabled ? 0 : RateOn(date, item, name, alias, group);
            return new LedgerFlags(rate, rate > 0 ? fees : FeeSchedule.Zero);
        }

        // The same evaluation in the argument order the allocation's calendar uses.
        public LedgerFlags ffx(DateTime date, string name, string category, bool? discard, FeeSchedule fees, string group, string alias)
            => Evaluate(date, name, name, alias, fees, null, group);

        public FeeSchedule ResolveFees(FeeSchedule fees, string item, string alias, string code, string group)
            => ConfiguredRate(item, alias, code, group) > 0 ? fees : FeeSchedule.Zero;

        // Whether a rate text gives this company a rate: not when exempt, inactive or unreadable.
        public bool a(string rateText, bool? active, string code, string notes)
            => !disabled && active != false && TryNumber(rateText, out _);

        public double ffx(string rateText, bool? active, string code, string notes)
            => a(rateText, active, code, notes) ? ToNumber(rateText) : 0;

        public FeeSchedule ffx(FeeSchedule terms, string rateText, bool? active, string code, string notes)
            => ffx(rateText, active, code, notes) > 0 ? terms : FeeSchedule.Zero;

        private static bool TryNumber(string text, out double value)
            => double.TryParse((text ?? string.Empty).Replace("%", string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        // "18%" and "18" both read as 18; anything else as 0.
        public static double ToNumber(string text) => TryNumber(text, out double value) ? value : 0;

        public static string Format(double rate) => rate.ToString("0.##", CultureInfo.InvariantCulture) + "%";
        public static string FromNumber(double rate) => rate.ToString("0.##", CultureInfo.InvariantCulture);
        public static string ffx(double rate) => Format(rate);
    }
}
