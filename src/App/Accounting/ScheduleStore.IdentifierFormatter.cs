using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace App.Accounting
{
    public static partial class ScheduleStore
    {
        public sealed class IdentifierFormatter
        {
            private readonly ScheduleItem _item;
            private readonly int _itemCount;
            private readonly string _reference;
            private readonly DateTime? _referenceDate;
            private string _lastText;
            private DateTime? _lastDate;
            private DateTime? _lastPeriod;
            private Occurrence _lastOccurrence;
            private int _lastNumber;
            private readonly string _prefix;
            private readonly int _digitCount;
            private int _nextNumber;

            // Dates already issued through Format, used to continue a period's count.
            private readonly List<DateTime> _dates = new List<DateTime>();

            internal IdentifierFormatter(ScheduleItem item, int itemCount, string reference, DateTime? referenceDate)
            {
                _item = item;
                _itemCount = itemCount;
                _reference = reference ?? string.Empty;
                _referenceDate = referenceDate;
                SplitTrailingNumber(_reference, out _prefix, out int number, out _digitCount);
                _nextNumber = number + 1;
            }

            internal void SetLast(string text, DateTime date)
            {
                _lastText = text;
                _lastDate = date;
            }

            public bool IsRecurring => _item != null && _item.IsDeferred;

            public string GetTitle
            {
                get
                {
                    if (_itemCount <= 1 || _item == null)
                    {
                        return null;
                    }

                    return _item.Title;
                }
            }

            public string Format(DateTime date)
            {
                if (!IsRecurring)
                {
                    return FormatNumber(_prefix, _nextNumber++, _digitCount);
                }

                date = date.Date;
                Occurrence occurrence = FindOccurrence(_item, date);
                DateTime period = ApplyRecurrence(date, occurrence);

                int number;
                if (_lastPeriod.HasValue && _lastPeriod.Value == period && ReferenceEquals(_lastOccurrence, occurrence))
                {
                    number = _lastNumber + 1;
                }
                else if (_lastPeriod.HasValue)
                {
                    number = GetSequenceStart(occurrence) + _dates.Count(issued => issued >= period && GetAdjustedDate(_item, issued) == period);
                }
                else
                {
                    number = FindNextNumber(period, occurrence);
                }

                _lastPeriod = period;
                _lastOccurrence = occurrence;
                _lastNumber = number;
                _dates.Add(date);
                return GetTextAt(_item.Dates, date) + PadNumber(number) + GetTextAt(_item.Notes, date);
            }

            private int FindNextNumber(DateTime period, Occurrence occurrence)
            {
                if (_item.IsArchived && occurrence != null)
                {
                    OccurrenceStep step = occurrence.Steps
                        .Where(candidate => ApplyRecurrence(candidate.Date.Date, occurrence) == period)
                        .OrderBy(candidate => candidate.Date)
                        .LastOrDefault();
                    if (step != null)
                    {
                        return step.Amount + 1;
                    }
                }

                int? highest = null;
                foreach ((string text, DateTime? textDate) in new[] { (_reference, _referenceDate), (_lastText, _lastDate) })
                {
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }

                    if (textDate.HasValue && GetAdjustedDate(_item, textDate.Value) != period)
                    {
                        continue;
                    }

                    int? number = ParseItemNumber(_item, text, textDate);
                    if (number.HasValue && (!highest.HasValue || number.Value > highest.Value))
                    {
                        highest = number;
                    }
                }

                if (!highest.HasValue)
                {
                    return GetSequenceStart(occurrence);
                }

                return highest.Value + 1;
            }

            private int GetSequenceStart(Occurrence occurrence)
            {
                return occurrence?.Sequence ?? _item.Width;
            }

            private string PadNumber(int number)
            {
                string text = number.ToString(CultureInfo.InvariantCulture);
                if (!_item.Enabled || text.Length >= _item.Index)
                {
                    return text;
                }

                return new string('0', _item.Index - text.Length) + text;
            }
        }
    }
}
