using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml;
using Allocation;
using App.Strings;
using Ledger;

namespace App.Accounting
{
    public static partial class ScheduleStore
    {
        public static readonly IComparer<string> NaturalComparer = Comparer<string>.Create(CompareNatural);

        /// <summary>The items ordered by one key and then another, both compared naturally ("2" before "10").</summary>
        public static List<T> SortByKeys<T>(IEnumerable<T> items, Func<T, string> firstKey, Func<T, string> secondKey) =>
            (items ?? Enumerable.Empty<T>()).OrderBy(item => firstKey(item) ?? "", NaturalComparer).ThenBy(item => secondKey(item) ?? "", NaturalComparer).ToList();

        public static ScheduleItem SelectItem(Schedule schedule)
        {
            return ResolveItem(schedule);
        }

        public static bool IsFlagged(ScheduleItem item)
        {
            if (item != null && item.IsDeferred)
            {
                return (item.Code ?? string.Empty).IndexOf(StringTable.aaY(), StringComparison.OrdinalIgnoreCase) >= 0;
            }

            return false;
        }

        public static DateTime GetAdjustedDate(ScheduleItem item, DateTime date)
        {
            return ApplyRecurrence(date.Date, FindOccurrence(item, date.Date));
        }

        public static int? ParseItemNumber(ScheduleItem item, string text, DateTime? date)
        {
            text = (text ?? string.Empty).Trim();
            if (text.Length == 0 || item == null)
            {
                return null;
            }

            if (date.HasValue)
            {
                string prefix = GetTextAt(item.Dates, date.Value.Date);
                string suffix = GetTextAt(item.Notes, date.Value.Date);
                if (text.Length > prefix.Length + suffix.Length
                    && text.StartsWith(prefix, StringComparison.Ordinal)
                    && text.EndsWith(suffix, StringComparison.Ordinal))
                {
                    string digits = text.Substring(prefix.Length, text.Length - prefix.Length - suffix.Length);
                    if (digits.All(char.IsDigit) && int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out int number))
                    {
                        return number;
                    }
                }
            }

            foreach (string suffix in item.Notes.Select(note => note.Text).Where(value => value.Length > 0))
            {
                if (text.EndsWith(suffix, StringComparison.Ordinal))
                {
                    text = text.Substring(0, text.Length - suffix.Length);
                    break;
                }
            }

            SplitTrailingNumber(text, out string _, out int value, out int digitCount);
            if (digitCount <= 0)
            {
                return null;
            }

            return value;
        }

        private static string BuildSettingKey(string name)
        {
            return StringTable.aay() + (name ?? string.Empty).Trim();
        }

        public static void SaveSchedule(string company, string name, Schedule schedule)
        {
            if (string.IsNullOrWhiteSpace(name) || schedule == null)
            {
                return;
            }

            SettingsStore.SetSetting(BuildSettingKey(name), SerializeSchedule(schedule), company);
        }

        public static Schedule LoadSchedule(string company, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string json = SettingsStore.GetSetting(BuildSettingKey(name), string.Empty, company) ?? string.Empty;
            if (json.Length == 0) return null;
            try { return DeserializeSchedule(json); }
            catch { return null; }
        }

        private static string FormatDate(DateTime? value)
        {
            return value.HasValue ? value.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty;
        }

        internal static string SerializeSchedule(Schedule schedule)
        {
            using var stream = new MemoryStream();
            using var writer = new Utf8JsonWriter(stream);
            writer.WriteStartObject();
            writer.WriteNumber("version", 1);
            writer.WriteString("pdfPath", schedule.Name ?? string.Empty);
            writer.WriteString("loanDate", FormatDate(schedule.StartDate));
            writer.WriteString("interestRateText", schedule.Source ?? string.Empty);
            writer.WriteString("excelTokenSeed", schedule.Comment ?? string.Empty);
            writer.WriteString("excelLoanDate", FormatDate(schedule.EndDate));
            if (schedule.IsPublished)
            {
                writer.WriteBoolean("excelLoanDateSpecified", true);
            }
            writer.WritePropertyName("rateChanges");
            writer.WriteStartArray();
            foreach (ScheduleItem item in schedule.Items ?? new List<ScheduleItem>())
            {
                writer.WriteStartObject();
                writer.WriteString("startDate", item.Title ?? string.Empty);
                writer.WriteString("loanRateText", item.Subtitle ?? string.Empty);
                writer.WriteString("excelEvenDate", item.Code ?? string.Empty);
                writer.WriteBoolean("parsed", item.Enabled);
                writer.WriteNumber("generatedPaymentNumber", item.Index);
                writer.WriteNumber("generatedRunLength", item.Width);
                WriteDatedTexts("generatedDueDates", item.Dates, writer);
                WriteDatedTexts("generatedActualDates", item.Notes, writer);
                writer.WritePropertyName("estimatedTokens");
                writer.WriteStartArray();
                foreach (Occurrence occurrence in item.Occurrences ?? new List<Occurrence>())
                {
                    writer.WriteStartArray();
                    writer.WriteStringValue(FormatDate(occurrence.Date));
                    writer.WriteStringValue(occurrence.Text ?? string.Empty);
                    writer.WriteNumberValue(occurrence.Sequence);
                    writer.WriteStartArray();
                    foreach (OccurrenceStep step in occurrence.Steps ?? new List<OccurrenceStep>())
                    {
                        writer.WriteStartArray();
                        writer.WriteStringValue(FormatDate(step.Date));
                        writer.WriteNumberValue(step.Amount);
                        writer.WriteEndArray();
                    }
                    writer.WriteEndArray();
                    writer.WriteEndArray();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
            writer.Flush();
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }

        internal static Schedule DeserializeSchedule(string json)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            var schedule = new Schedule
            {
                Name = GetStringProperty(root, "pdfPath"),
                StartDate = ParseNullableDate(GetStringProperty(root, "loanDate")),
                Source = GetStringProperty(root, "interestRateText"),
                Comment = GetStringProperty(root, "excelTokenSeed"),
                EndDate = ParseNullableDate(GetStringProperty(root, "excelLoanDate")),
                IsPublished = root.TryGetProperty("excelLoanDateSpecified", out JsonElement publishedElement) && publishedElement.ValueKind == JsonValueKind.True
            };

            if (!root.TryGetProperty("rateChanges", out JsonElement itemsElement) || itemsElement.ValueKind != JsonValueKind.Array)
            {
                return schedule;
            }

            foreach (JsonElement element in itemsElement.EnumerateArray())
            {
                var item = new ScheduleItem();
                item.Title = GetStringProperty(element, "startDate");
                item.Subtitle = GetStringProperty(element, "loanRateText");
                item.Code = GetStringProperty(element, "excelEvenDate");
                item.Enabled = element.TryGetProperty("parsed", out JsonElement enabledElement) && enabledElement.ValueKind == JsonValueKind.True;
                item.Index = element.TryGetProperty("generatedPaymentNumber", out JsonElement indexElement) ? indexElement.GetInt32() : 0;
                item.Width = element.TryGetProperty("generatedRunLength", out JsonElement widthElement) ? widthElement.GetInt32() : 1;
                item.Dates = ReadDatedTextArray(element, "generatedDueDates");
                item.Notes = ReadDatedTextArray(element, "generatedActualDates");

                if (element.TryGetProperty("estimatedTokens", out JsonElement occurrencesElement) && occurrencesElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement occurrenceElement in occurrencesElement.EnumerateArray())
                    {
                        if (occurrenceElement.GetArrayLength() < 3)
                        {
                            continue;
                        }

                        if (!TryParseDate(occurrenceElement[0].GetString(), out DateTime date))
                        {
                            continue;
                        }

                        var occurrence = new Occurrence
                        {
                            Date = date,
                            Text = occurrenceElement[1].GetString() ?? string.Empty,
                            Sequence = occurrenceElement[2].GetInt32()
                        };

                        if (occurrenceElement.GetArrayLength() > 3)
                        {
                            foreach (JsonElement stepElement in occurrenceElement[3].EnumerateArray())
                            {
                                if (stepElement.GetArrayLength() < 2)
                                {
                                    continue;
                                }

                                if (!TryParseDate(stepElement[0].GetString(), out DateTime stepDate))
                                {
                                    continue;
                                }

                                occurrence.Steps.Add(new OccurrenceStep
                                {
                                    Date = stepDate,
                                    Amount = stepElement[1].GetInt32()
                                });
                            }
                        }

                        item.Occurrences.Add(occurrence);
                    }
                }

                schedule.Items.Add(item);
            }

            return schedule;
        }

        public static List<ScheduleItem> ReadItems(XmlElement root)
        {
            var items = new List<ScheduleItem>();
            foreach (XmlElement element in GetChildElements(root, StringTable.aBe()))
            {
                var item = new ScheduleItem
                {
                    Title = TextHelper.GetChildText(element, StringTable.DecodedString258()),
                    Subtitle = TextHelper.GetChildText(element, StringTable.aBF()),
                    Code = TextHelper.GetChildText(element, StringTable.aBf()),
                    Enabled = TextHelper.GetChildText(element, StringTable.aBG()).Equals(StringTable.DecodedString280(), StringComparison.OrdinalIgnoreCase),
                    Index = ParseIntOrDefault(TextHelper.GetChildText(element, StringTable.aBg()), 0),
                    Width = ParseIntOrDefault(TextHelper.GetChildText(element, StringTable.aBH()), 1)
                };
                item.Dates = ReadDatedTextElements(element, StringTable.aBh());
                item.Notes = ReadDatedTextElements(element, StringTable.aBI());

                foreach (XmlElement occurrenceElement in GetChildElements(element, StringTable.aBi()))
                {
                    if (!TryParseDate(TextHelper.GetChildText(occurrenceElement, StringTable.DecodedString342()), out DateTime date))
                    {
                        continue;
                    }

                    var occurrence = new Occurrence
                    {
                        Date = date,
                        Text = TextHelper.GetChildText(occurrenceElement, StringTable.aBJ()),
                        Sequence = ParseIntOrDefault(TextHelper.GetChildText(occurrenceElement, StringTable.aBj()), item.Width)
                    };

                    foreach (XmlElement stepElement in GetChildElements(occurrenceElement, StringTable.aBK()))
                    {
                        if (TryParseDate(TextHelper.GetChildText(stepElement, StringTable.DecodedString342()), out DateTime stepDate)
                            && int.TryParse(TextHelper.GetChildText(stepElement, StringTable.aBk()).Replace(StringTable.DecodedString282(), string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount))
                        {
                            occurrence.Steps.Add(new OccurrenceStep
                            {
                                Date = stepDate,
                                Amount = amount
                            });
                        }
                    }

                    item.Occurrences.Add(occurrence);
                }

                if (item.Title.Length > 0)
                {
                    items.Add(item);
                }
            }

            return items;
        }

        private static List<DatedText> ReadDatedTextElements(XmlElement parent, string tagName)
        {
            var values = new List<DatedText>();
            foreach (XmlElement element in GetChildElements(parent, tagName))
            {
                if (TryParseDate(TextHelper.GetChildText(element, StringTable.DecodedString342()), out DateTime date))
                {
                    values.Add(new DatedText
                    {
                        Date = date,
                        Text = TextHelper.GetChildText(element, StringTable.DecodedString258())
                    });
                }
            }

            return values;
        }

        private static IEnumerable<XmlElement> GetChildElements(XmlElement parent, string tagName)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement element && element.Name.Equals(tagName, StringComparison.OrdinalIgnoreCase))
                {
                    yield return element;
                }
            }
        }

        private static int ParseIntOrDefault(string value, int fallback)
        {
            return int.TryParse((value ?? string.Empty).Trim().Replace(StringTable.DecodedString282(), string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                ? parsed
                : fallback;
        }

        internal static bool TryParseDate(string value, out DateTime date)
        {
            return DateTime.TryParseExact((value ?? string.Empty).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        private static int CompareNatural(string left, string right)
        {
            left ??= string.Empty;
            right ??= string.Empty;
            int leftIndex = 0;
            int rightIndex = 0;
            while (leftIndex < left.Length && rightIndex < right.Length)
            {
                if (char.IsDigit(left[leftIndex]) && char.IsDigit(right[rightIndex]))
                {
                    int leftStart = leftIndex;
                    int rightStart = rightIndex;
                    while (leftIndex < left.Length && char.IsDigit(left[leftIndex]))
                    {
                        leftIndex++;
                    }

                    while (rightIndex < right.Length && char.IsDigit(right[rightIndex]))
                    {
                        rightIndex++;
                    }

                    string leftDigits = left.Substring(leftStart, leftIndex - leftStart).TrimStart('0');
                    string rightDigits = right.Substring(rightStart, rightIndex - rightStart).TrimStart('0');
                    if (leftDigits.Length != rightDigits.Length)
                    {
                        return leftDigits.Length.CompareTo(rightDigits.Length);
                    }

                    int result = string.CompareOrdinal(leftDigits, rightDigits);
                    if (result != 0)
                    {
                        return result;
                    }
                }
                else
                {
                    int result = char.ToUpperInvariant(left[leftIndex]).CompareTo(char.ToUpperInvariant(right[rightIndex]));
                    if (result != 0)
                    {
                        return result;
                    }

                    leftIndex++;
                    rightIndex++;
                }
            }

            return (left.Length - leftIndex).CompareTo(right.Length - rightIndex);
        }

        public static IdentifierFormatter CreateFormatter(string company, string name, string reference)
        {
            Schedule schedule = LoadSchedule(company, name);
            string identifier = (reference ?? string.Empty).Trim();
            if (identifier.Length == 0 && schedule != null)
            {
                identifier = (schedule.Name ?? string.Empty).Trim();
            }

            bool sameName = schedule != null
                && string.Equals((schedule.Name ?? string.Empty).Trim(), identifier, StringComparison.Ordinal);
            DateTime? startDate = sameName ? schedule.StartDate : null;
            ScheduleItem item = ResolveItem(schedule);
            int? itemCount = schedule?.Items?.Count;
            var formatter = new IdentifierFormatter(item, itemCount.GetValueOrDefault(), identifier, startDate);
            if (sameName && !string.IsNullOrWhiteSpace(schedule.Comment) && schedule.EndDate.HasValue)
            {
                formatter.SetLast(schedule.Comment.Trim(), schedule.EndDate.Value);
            }

            return formatter;
        }

        private static ScheduleItem ResolveItem(Schedule schedule)
        {
            List<ScheduleItem> items = schedule?.Items;
            if (items == null || items.Count == 0)
            {
                return null;
            }

            if (items.Count == 1)
            {
                return items[0];
            }

            return items.FirstOrDefault(item => item.Title.Equals(schedule.Source ?? string.Empty, StringComparison.OrdinalIgnoreCase)) ?? items[0];
        }

        private static string GetTextAt(List<DatedText> values, DateTime date)
        {
            return values?
                .Where(value => value.Date <= date)
                .OrderBy(value => value.Date)
                .LastOrDefault()?.Text ?? string.Empty;
        }

        private static Occurrence FindOccurrence(ScheduleItem item, DateTime date)
        {
            List<Occurrence> occurrences = item.Occurrences;
            if (occurrences == null)
            {
                return null;
            }

            return occurrences
                .Where(occurrence => occurrence.Date <= date)
                .OrderBy(occurrence => occurrence.Date)
                .LastOrDefault();
        }

        internal static DateTime ApplyRecurrence(DateTime date, Occurrence occurrence)
        {
            if (occurrence == null)
            {
                return DateTime.MinValue;
            }

            DateTime start = occurrence.Date.Date;
            string kind = (occurrence.Text ?? string.Empty).Trim().ToLowerInvariant();
            if (kind == StringTable.aBL())
            {
                return date;
            }

            if (kind == StringTable.aBl())
            {
                return date.AddDays(-(int)date.DayOfWeek);
            }

            int months;
            if (kind == StringTable.aBM())
            {
                months = 1;
            }
            else if (kind == StringTable.aBm())
            {
                months = 12;
            }
            else
            {
                months = 0;
            }

            if (months == 0)
            {
                return start;
            }

            int elapsed = (date.Year - start.Year) * 12 + date.Month - start.Month;
            if (date.Day < start.Day)
            {
                elapsed--;
            }

            int offset = (int)Math.Floor((double)elapsed / months) * months;
            return start.AddMonths(offset);
        }

        private static void SplitTrailingNumber(string value, out string prefix, out int number, out int digitCount)
        {
            value ??= string.Empty;
            int end = value.Length;
            while (end > 0 && char.IsDigit(value[end - 1]))
            {
                end--;
            }

            prefix = value.Substring(0, end);
            string digits = value.Substring(end);
            digitCount = digits.Length;
            int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out number);
        }

        private static string FormatNumber(string prefix, int number, int width)
        {
            string text = number.ToString(CultureInfo.InvariantCulture);
            if (text.Length < width)
            {
                text = new string('0', width - text.Length) + text;
            }

            return prefix + text;
        }

        private static void WriteDatedTexts(string propertyName, List<DatedText> values, Utf8JsonWriter writer)
        {
            writer.WritePropertyName(propertyName);
            writer.WriteStartArray();
            foreach (DatedText value in values ?? new List<DatedText>())
            {
                writer.WriteStartArray();
                writer.WriteStringValue(FormatDate(value.Date));
                writer.WriteStringValue(value.Text ?? string.Empty);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
        }

        internal static string GetStringProperty(JsonElement element, string propertyName)
        {
            return element.TryGetProperty(propertyName, out JsonElement value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : string.Empty;
        }

        internal static DateTime? ParseNullableDate(string value)
        {
            return TryParseDate(value, out DateTime parsed)
                ? parsed
                : null;
        }

        internal static List<DatedText> ReadDatedTextArray(JsonElement element, string propertyName)
        {
            var values = new List<DatedText>();
            if (!element.TryGetProperty(propertyName, out JsonElement arrayElement) || arrayElement.ValueKind != JsonValueKind.Array)
            {
                return values;
            }

            foreach (JsonElement entry in arrayElement.EnumerateArray())
            {
                if (entry.GetArrayLength() < 2)
                {
                    continue;
                }

                if (TryParseDate(entry[0].GetString(), out DateTime parsed))
                {
                    values.Add(new DatedText
                    {
                        Date = parsed,
                        Text = entry[1].GetString() ?? string.Empty
                    });
                }
            }

            return values;
        }

        public sealed class DatedText
        {
            public DateTime Date { get; set; }

            public string Text { get; set; } = string.Empty;
        }

        public sealed class Occurrence
        {
            public DateTime Date { get; set; }

            public string Text { get; set; } = string.Empty;

            public int Sequence { get; set; } = 1;

            public List<OccurrenceStep> Steps { get; set; } = new List<OccurrenceStep>();
        }

        public sealed class OccurrenceStep
        {
            public DateTime Date { get; set; }

            public int Amount { get; set; }
        }

        public sealed class ScheduleItem
        {
            public string Title { get; set; } = string.Empty;

            public string Subtitle { get; set; } = string.Empty;

            public string Code { get; set; } = string.Empty;

            public bool Enabled { get; set; }

            public int Index { get; set; }

            public int Width { get; set; } = 1;

            public List<DatedText> Dates { get; set; } = new List<DatedText>();

            public List<DatedText> Notes { get; set; } = new List<DatedText>();

            public List<Occurrence> Occurrences { get; set; } = new List<Occurrence>();

            public bool IsDeferred => (Subtitle ?? string.Empty).IndexOf(StringTable.aES(), StringComparison.OrdinalIgnoreCase) >= 0;

            public bool IsArchived => (Subtitle ?? string.Empty).IndexOf(StringTable.aRB(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public sealed class Schedule
        {
            public List<ScheduleItem> Items { get; set; } = new List<ScheduleItem>();

            public string Name { get; set; } = string.Empty;

            public DateTime? StartDate { get; set; }

            public string Source { get; set; } = string.Empty;

            public string Comment { get; set; } = string.Empty;

            public DateTime? EndDate { get; set; }

            public bool IsPublished { get; set; }
        }
    }
}
