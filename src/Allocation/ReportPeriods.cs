/*
 * Works out two reporting periods, one per configured entry name, from entry dates supplied by
 * FeedImporter. It saves them into SettingsStore and as per-company stored dates, and reads them
 * back later. LoadPeriodRange is the main path. Each start defaults to 29 days before today, which
 * gives a 30-day window that includes today; a future date is pulled back to today, and an empty
 * override falls back to ClampDate. Both ends are always today. ResolvePeriod merges the two
 * periods into one span. GetSavedPeriod and LoadSavedRange rebuild periods from the settings
 * LoadPeriodRange wrote and fall back to the last 30 days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using Ledger;

namespace Allocation;

public static class ReportPeriods
{
    /// <summary>
    /// The collection is passed as the company argument and the suffix as the first entry name. The
    /// result is the date found for that name, or null.
    /// </summary>
    public static DateTime? GetInvoiceDate(string collection, string fallbackSuffix = "Tax Invoice")
        => ReadEntryDates(collection, fallbackSuffix, null).TryGetValue(fallbackSuffix, out var value) ? value : null;

    /// <summary>
    /// The two entry names come from settings, with defaults, scoped to the current company.
    /// </summary>
    public static (DateTime From, DateTime To) GetDefaultPeriod(string company)
    {
        string firstEntry = SettingsStore.GetSetting(StringTable.FirstEntryNameKey(), StringTable.FirstEntryNameDefault(), null);
        string secondEntry = SettingsStore.GetSetting(StringTable.SecondEntryNameKey(), StringTable.SecondEntryNameDefault(), null);
        return ResolvePeriod(company, firstEntry, secondEntry);
    }

    /// <summary>
    /// Returns the earliest start and the latest end. For example, first starts 10 days ago and
    /// second 40 days ago, so the span runs from 40 days ago to today.
    /// </summary>
    public static (DateTime From, DateTime To) ResolvePeriod(string company, string firstEntry, string secondEntry)
    {
        PeriodPair range = LoadPeriodRange(company, firstEntry, secondEntry);
        DateTime from = range.FirstStart <= range.SecondStart ? range.FirstStart : range.SecondStart;
        DateTime to = range.FirstEnd >= range.SecondEnd ? range.FirstEnd : range.SecondEnd;
        return (from, to);
    }

    /// <summary>
    /// The key is prefix, company, "|", entry. A blank company falls back to the current company
    /// name stored in the local database.
    /// </summary>
    private static string StoredDateKey(string entry, string company)
    {
        string scope = string.IsNullOrWhiteSpace(company)
            ? (LocalDatabase.ReadValue(StringTable.DecodedString16()) ?? "").Trim()
            : company.Trim();
        return StringTable.StoredDatePrefix() + scope + "|" + (entry ?? "").Trim();
    }

    /// <summary>
    /// Returns null for a blank entry or for an empty or unparsable stored value, including the
    /// empty value written by ClearStoredDate.
    /// </summary>
    public static DateTime? ReadStoredDate(string entry, string company = null)
    {
        if (string.IsNullOrWhiteSpace(entry)) return null;
        DateTime parsed;
        if (!TryParseDate(LocalDatabase.ReadValue(StoredDateKey(entry, company)), out parsed)) return null;
        return parsed;
    }

    /// <summary>
    /// Returns null unless the entry is non-blank and the date is strictly after today, so only
    /// future dates produce a condition. The company fragment is left out when the company is
    /// blank.
    /// </summary>
    public static string BuildDateCondition(string entry, DateTime? date, string company)
    {
        if (string.IsNullOrWhiteSpace(entry) || !date.HasValue || date.Value.Date <= DateTime.Today)
            return null;

        string companyPart = string.IsNullOrWhiteSpace(company)
            ? ""
            : StringTable.CompanyConditionPrefix() + company.Trim() + StringTable.CachedString593();
        string datePart = date.Value.ToString(StringTable.GetString914(), System.Globalization.CultureInfo.InvariantCulture);
        return StringTable.DateConditionPart1() + entry.Trim()
            + StringTable.DateConditionPart2() + companyPart
            + StringTable.DateConditionPart3() + datePart
            + StringTable.DateConditionPart4()
            + StringTable.DateConditionPart5();
    }

    /// <summary>
    /// Picks the later of the financial-year start and the books-from date, but never returns
    /// anything after the given date. Example: the year starts in April and books begin in June, so
    /// a date in August gives June, while a date in May gives May itself.
    /// </summary>
    public static DateTime ClampDate(string company, DateTime date)
    {
        date = date.Date;
        DateTime start = FiscalYearService.GetFinancialYearStart(date, company);
        DateTime? booksFrom = FiscalYearService.GetBooksFrom(company);
        if (booksFrom.HasValue && booksFrom.Value.Date > start)
            start = booksFrom.Value.Date;
        return start > date ? date : start;
    }

    /// <summary>
    /// Writes an empty value rather than removing the key, and ReadStoredDate treats that as no
    /// date.
    /// </summary>
    public static void ClearStoredDate(string entry, string company = null)
    {
        if (string.IsNullOrWhiteSpace(entry)) return;
        LocalDatabase.SaveValue(StoredDateKey(entry, company), "");
    }

    /// <summary>
    /// A null date writes nothing, so an earlier stored value is kept.
    /// </summary>
    public static void SaveStoredDate(string entry, DateTime? date, string company = null)
    {
        if (string.IsNullOrWhiteSpace(entry) || !date.HasValue) return;
        LocalDatabase.SaveValue(StoredDateKey(entry, company), date.Value.ToString(StringTable.DecodedString106(), System.Globalization.CultureInfo.InvariantCulture));
    }

    public static PeriodPair LoadPeriodRange(string company, string firstEntry, string secondEntry)
    {
        DateTime today = DateTime.Today;
        DateTime firstStart;
        // Both starts default to 29 days back, which gives a 30-day window ending today.
        DateTime secondStart = firstStart = today.AddDays(-29);
        try
        {
            Dictionary<string, DateTime?> dates = ReadEntryDates(company, firstEntry, secondEntry);
            dates.TryGetValue(firstEntry ?? "", out DateTime? firstDate);
            dates.TryGetValue(secondEntry ?? "", out DateTime? secondDate);

            if (firstDate.HasValue)
            {
                firstStart = firstDate.Value;
                if (firstStart > today) firstStart = today;
            }
            else if (KeyValueStore.IsEmptyOverride(firstEntry, company))
            {
                firstStart = ClampDate(company, today);
            }

            if (secondDate.HasValue)
            {
                secondStart = secondDate.Value;
                if (secondStart > today) secondStart = today;
            }
            else if (KeyValueStore.IsEmptyOverride(secondEntry, company))
            {
                secondStart = ClampDate(company, today);
            }

            // A null company means each setting is written under the current company's scope. Both
            // end dates are always today.
            SettingsStore.SetSetting(StringTable.FirstStartKey(), firstStart.ToString(StringTable.DecodedString106(), System.Globalization.CultureInfo.InvariantCulture), null);
            SettingsStore.SetSetting(StringTable.FirstEndKey(), today.ToString(StringTable.DecodedString106(), System.Globalization.CultureInfo.InvariantCulture), null);
            SettingsStore.SetSetting(StringTable.SecondStartKey(), secondStart.ToString(StringTable.DecodedString106(), System.Globalization.CultureInfo.InvariantCulture), null);
            SettingsStore.SetSetting(StringTable.SecondEndKey(), today.ToString(StringTable.DecodedString106(), System.Globalization.CultureInfo.InvariantCulture), null);
            // The combined range start is the earlier of the two starts.
            SettingsStore.SetSetting(StringTable.RangeStartKey(),
                firstStart <= secondStart ? firstStart.ToString(StringTable.DecodedString106(), System.Globalization.CultureInfo.InvariantCulture) : secondStart.ToString(StringTable.DecodedString106(), System.Globalization.CultureInfo.InvariantCulture),
                null);
            SettingsStore.SetSetting(StringTable.RangeEndKey(), today.ToString(StringTable.DecodedString106(), System.Globalization.CultureInfo.InvariantCulture), null);
            // Holds the raw found date, not the clamped start, and is empty when no date was
            // found.
            SettingsStore.SetSetting(StringTable.FirstEntryDateKey(),
                (firstDate.HasValue ? firstDate.GetValueOrDefault().ToString(StringTable.DecodedString106(), System.Globalization.CultureInfo.InvariantCulture) : null) ?? "",
                null);
            SettingsStore.SetSetting(StringTable.SecondEntryDateKey(),
                (secondDate.HasValue ? secondDate.GetValueOrDefault().ToString(StringTable.DecodedString106(), System.Globalization.CultureInfo.InvariantCulture) : null) ?? "",
                null);
            // With no date found, SaveStoredDate writes nothing, so the previous stored date
            // survives.
            SaveStoredDate(firstEntry, firstDate, company);
            SaveStoredDate(secondEntry, secondDate, company);
        }
        catch (Exception ex)
        {
            // After a failure the starts already assigned are still returned, and some settings
            // may already have been written.
            ServiceGateway.LogError(StringTable.PeriodRangeFailedMessage(), ex);
        }
        return new PeriodPair(firstStart, today, secondStart, today);
    }

    /// <summary>
    /// Results are keyed by the caller's untrimmed entry strings in a case-insensitive dictionary.
    /// An entry name matching both inputs fills only the first. A later matching entry overwrites
    /// an earlier one, and entries without a date are skipped.
    /// </summary>
    private static Dictionary<string, DateTime?> ReadEntryDates(string company, string firstEntry, string secondEntry)
    {
        var values = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            List<(string, string, DateTime?, string)> entries = FeedImporter.ReadEntries(company);
            // A null list, or any exception below, yields an empty dictionary, and callers then
            // use their defaults.
            if (entries == null) return values;
            foreach ((string, string, DateTime?, string) entry in entries)
            {
                if (!entry.Item3.HasValue) continue;
                if (!string.IsNullOrWhiteSpace(firstEntry) && entry.Item1.Trim().Equals(firstEntry.Trim(), StringComparison.OrdinalIgnoreCase))
                    values[firstEntry] = entry.Item3;
                else if (!string.IsNullOrWhiteSpace(secondEntry) && entry.Item1.Trim().Equals(secondEntry.Trim(), StringComparison.OrdinalIgnoreCase))
                    values[secondEntry] = entry.Item3;
            }
        }
        catch (Exception ex)
        {
            ServiceGateway.LogError(StringTable.EntryDatesFailedMessage(), ex);
        }
        return values;
    }

    public static (DateTime From, DateTime To) GetSavedPeriod()
    {
        string fromValue = SettingsStore.GetSetting(StringTable.RangeStartKey(), "", null);
        string toValue = SettingsStore.GetSetting(StringTable.RangeEndKey(), "", null);
        // Missing or unparsable values fall back to the last 30 days ending today.
        DateTime from = TryParseDate(fromValue, out DateTime parsedFrom) ? parsedFrom : DateTime.Today.AddDays(-29);
        DateTime to = TryParseDate(toValue, out DateTime parsedTo) ? parsedTo : DateTime.Today;
        return (from, to);
    }

    /// <summary>
    /// Three formats are tried; null becomes empty and fails parsing.
    /// </summary>
    private static bool TryParseDate(string value, out DateTime result)
        => DateTime.TryParseExact(value ?? "",
            new[] { StringTable.DecodedString106(), StringTable.DecodedString167(), StringTable.DecodedString55() },
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out result);

    /// <summary>
    /// Each of the four bounds falls back separately to the saved combined range when its own
    /// setting is missing or unparsable.
    /// </summary>
    public static PeriodPair LoadSavedRange()
    {
        (DateTime From, DateTime To) saved = GetSavedPeriod();
        DateTime firstStart = TryParseDate(SettingsStore.GetSetting(StringTable.FirstStartKey(), "", null), out DateTime parsedFirstStart) ? parsedFirstStart : saved.From;
        DateTime firstEnd = TryParseDate(SettingsStore.GetSetting(StringTable.FirstEndKey(), "", null), out DateTime parsedFirstEnd) ? parsedFirstEnd : saved.To;
        DateTime secondStart = TryParseDate(SettingsStore.GetSetting(StringTable.SecondStartKey(), "", null), out DateTime parsedSecondStart) ? parsedSecondStart : saved.From;
        DateTime secondEnd = TryParseDate(SettingsStore.GetSetting(StringTable.SecondEndKey(), "", null), out DateTime parsedSecondEnd) ? parsedSecondEnd : saved.To;
        return new PeriodPair(firstStart, firstEnd, secondStart, secondEnd);
    }

    /// <summary>
    /// Immutable start and end dates for the first and second entry periods.
    /// </summary>
    public readonly struct PeriodPair
    {
        public PeriodPair(DateTime firstStart, DateTime firstEnd, DateTime secondStart, DateTime secondEnd)
        {
            FirstStart = firstStart;
            FirstEnd = firstEnd;
            SecondStart = secondStart;
            SecondEnd = secondEnd;
        }

        public DateTime FirstStart { get; }

        public DateTime FirstEnd { get; }

        public DateTime SecondStart { get; }

        public DateTime SecondEnd { get; }
    }
}
