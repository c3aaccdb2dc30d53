/*
 * The month worksheet's exchange with the accounting package, as the sidebar program's
 * App.Accounting.ReportBuilder does it (BuildMonthReport, CreateMonthResult). BuildRecords gathers
 * the days of a month with the worksheet rows saved for them; a unit with no rate yet takes the
 * saved rate or asks for one. The sidebar reads those days from the package's declaration lists,
 * whose request texts only its own string table holds, so this program starts from the saved rows.
 * PostRecords posts one voucher per positive amount of a record, all in one request, and gives
 * every posted record the status that the reply earns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Reconciliation;
using Reporting;
using Reporting2;
using WebHost;
using Msg = Resources.Messages;

namespace App.Billing
{
    public static class ReportExporter
    {
        /// <summary>
        /// The month's saved rows in date order, each with the status saved for it or the default
        /// one.
        /// </summary>
        public static List<ForecastRecord> BuildRecords(string company, int month, int year, Dictionary<string, double> rates, Func<string, double?> askRate)
        {
            if (month < 1 || month > 12) throw new ArgumentOutOfRangeException(nameof(month));
            var records = new List<(DateTime Day, ForecastRecord Record)>();
            foreach (var record in LedgerStore.LoadLedgerSummaries(company))
            {
                if (TryParseDay(record.Name, out DateTime day) && day.Month == month && day.Year == year)
                    records.Add((day, record));
            }

            // A unit beyond the three standard ones takes its saved rate, or asks once and saves
            // the answer (0 when the question is left).
            foreach (string key in records.SelectMany(r => r.Record.PrimaryExtras.Keys.Concat(r.Record.SecondaryExtras.Keys)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            {
                if (rates.ContainsKey(key)) continue;
                string setting = Msg.BbK() + key.ToUpper();
                if (!double.TryParse(SettingStore.GetSetting(setting, Msg.s(), null), NumberStyles.Any, CultureInfo.InvariantCulture, out double rate))
                {
                    rate = askRate?.Invoke(key) ?? 0d;
                    SettingStore.SetSetting(setting, rate.ToString(CultureInfo.InvariantCulture), null);
                }
                rates[key] = rate;
            }
            foreach (var (_, record) in records)
                if (string.IsNullOrEmpty(record.Status)) record.Status = Msg.Bw();
            return records.OrderBy(r => r.Day).Select(r => r.Record).ToList();
        }

        /// <summary>
        /// Posts the primary amount from firstAccount to firstDefault and the secondary amount from
        /// secondAccount to secondDefault, each rounded to tens, for every record whose name is a
        /// date. Records with an unreadable date are skipped; a failed request fails them all.
        /// </summary>
        public static BillOutcome PostRecords(string company, string firstAccount, string firstDefault, string secondAccount, string secondDefault,
            List<ForecastRecord> records, Dictionary<string, double> rates)
        {
            var outcome = new BillOutcome();
            string voucherType = VoucherLookup.ResolveAccountName(VoucherTypes.ResolveCode(Msg.Bv()), Msg.Bv(), company);
            RecordCodec.NumberingSession numbering = RecordCodec.CreateNumbering(company, voucherType, null);
            var xml = new StringBuilder();
            var posted = new List<ForecastRecord>();
            int vouchers = 0;
            foreach (var record in records)
            {
                if (!TryParseDay(record.Name, out DateTime day))
                {
                    outcome.Skipped++;
                    continue;
                }
                double primary = Amount(record.PrimaryA, record.PrimaryB, record.PrimaryC, record.PrimaryExtras, rates);
                double secondary = Amount(record.SecondaryA, record.SecondaryB, record.SecondaryC, record.SecondaryExtras, rates);
                if (primary > 0)
                {
                    xml.AppendLine(BillStatementBuilder.BuildVoucherXml(voucherType, day, numbering.NextNumber(day), firstAccount, firstDefault, primary,
                        JournalExport.BuildReason(Msg.BbU(), record.PrimaryA, record.PrimaryB, record.PrimaryC, record.PrimaryExtras), null, null));
                    vouchers++;
                }
                if (secondary > 0)
                {
                    xml.AppendLine(BillStatementBuilder.BuildVoucherXml(voucherType, day, numbering.NextNumber(day), secondAccount, secondDefault, secondary,
                        JournalExport.BuildReason(Msg.Bbu(), record.SecondaryA, record.SecondaryB, record.SecondaryC, record.SecondaryExtras), null, null));
                    vouchers++;
                }
                if (primary > 0 || secondary > 0) posted.Add(record);
            }
            if (vouchers == 0) return outcome;

            outcome.Total = vouchers;
            string status;
            try
            {
                var (created, altered, errors, exceptions) = ColumnFormatter.e(PageFetcher.GetPage(ColumnFormatter.B(company, xml.ToString())));
                outcome.Created = created;
                outcome.Updated = altered;
                outcome.Failed = errors + exceptions;
                outcome.Missing = Math.Max(0, vouchers - created - altered - errors - exceptions);
                // All vouchers taken counts as pushed; nothing taken and nothing thrown leaves the
                // records as they were; anything else marks them failed.
                status = created + altered >= vouchers && errors == 0 && exceptions == 0
                    ? RecordStore.StatusLabel(RecordStore.MatchStatus.Pushed)
                    : created + altered == 0 && exceptions == 0 ? Msg.Bw() : RecordStore.StatusLabel(RecordStore.MatchStatus.Pending);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Msg.BWJ(), ex);
                outcome.Failed = vouchers;
                outcome.Problems().Add(ex.Message);
                status = RecordStore.StatusLabel(RecordStore.MatchStatus.Pending);
            }
            foreach (var record in posted) record.Status = status;
            return outcome;
        }

        static double Amount(double first, double second, double third, Dictionary<string, double> extras, Dictionary<string, double> rates) =>
            JournalExport.RoundToTen(JournalExport.ComputeAmount(first, second, third, extras, Rate(rates, Msg.Bbs()), Rate(rates, Msg.BbT()), Rate(rates, Msg.aUZ()), rates));

        static double Rate(Dictionary<string, double> rates, string key) => rates != null && rates.TryGetValue(key, out double rate) ? rate : 0d;

        static bool TryParseDay(string name, out DateTime day) =>
            DateTime.TryParseExact(name ?? Msg.s(), new[] { Msg.BB(), Msg.BU(), Msg.Bs() }, CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
    }
}
