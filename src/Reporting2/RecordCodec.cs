/*
 * Stores a per-company numbering record as a JSON setting, rebuilds it from that JSON or from XML
 * elements, and issues voucher numbers from it through NumberingSession. CreateNumbering and
 * CreateNumberingUpTo load the record, pick one Registration with SelectRegistration, and seed a
 * session with the last known value and its date. When the chosen registration is current, the
 * session splits time into periods with RevisionAt and ApplyRevisionRule and counts within each
 * period, wrapping the count in dated prefix and suffix labels. Otherwise it falls back to
 * NumberPattern, which increments the number found in a free-text value and can roll a year range
 * embedded in it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using Reconciliation;
using WebHost;
using Messages = Resources.Messages;

namespace Reporting2;

/// <summary>Numbering records kept per company setting: JSON and XML reading and writing,
/// and the session that issues the next number for a date.</summary>
public static class RecordCodec {
    /// <summary>
    /// Comparer over CompareNatural, so runs of digits sort by numeric value rather than character
    /// by character.
    /// </summary>
    public static readonly IComparer<string> NaturalOrder = Comparer<string>.Create(CompareNatural);

    /// <summary>
    /// Orders items by the first key, then by the second, both in NaturalOrder.
    /// </summary>
    public static IEnumerable<T> A<T>(IEnumerable<T> items, Func<T, string> first, Func<T, string> second) {
        return items.OrderBy(first, NaturalOrder).ThenBy(second, NaturalOrder);
    }

    /// <summary>
    /// Cancelled is checked before the current and retired tests, so a cancelled status wins. A
    /// blank key, no stored record or no registration all give None.
    /// </summary>
    public static ResolutionKind ResolveStatus(string company, string key) {
        if (string.IsNullOrWhiteSpace(key)) return ResolutionKind.None;
        Registration? registration = SelectRegistration(LoadRecord(company, key.Trim()));
        if (registration == null) return ResolutionKind.None;
        if (registration.IsCancelled) return ResolutionKind.Cancelled;
        if (!registration.IsCurrent || registration.IsRetired) return ResolutionKind.Incomplete;
        return ResolutionKind.Complete;
    }

    /// <summary>
    /// Returns the trimmed Title of the stored record. A null key is replaced by Messages.s()
    /// before the lookup, and a missing record gives the trimmed Messages.s() value.
    /// </summary>
    public static string LookupValue(string company, string key) {
        return (LoadRecord(company, (key ?? Messages.s()).Trim())?.Title ?? Messages.s()).Trim();
    }

    /// <summary>
    /// Makes the same choice the numbering sessions make, so callers see the registration that
    /// numbers will follow.
    /// </summary>
    public static Registration? FirstRegistration(Document document) {
        return SelectRegistration(document);
    }

    /// <summary>
    /// Only a current registration can carry the marker. The Note is searched case-insensitively
    /// for Messages.BBN().
    /// </summary>
    public static bool HasMarker(Registration registration) {
        if (registration != null && registration.IsCurrent) {
            return (registration.Note ?? Messages.s()).IndexOf(Messages.BBN(), StringComparison.OrdinalIgnoreCase) >= 0;
        }
        return false;
    }

    /// <summary>
    /// A null registration counts as open. Otherwise it must be current, not retired and free of
    /// the marker, the same test CreateNumberingUpTo applies.
    /// </summary>
    public static bool IsOpen(Registration registration) {
        return registration == null || registration.IsCurrent && !registration.IsRetired && !HasMarker(registration);
    }

    /// <summary>
    /// Maps a date to the start of its numbering period under the revision in effect on that date.
    /// With no revision in effect the result is DateTime.MinValue, so all such dates share one
    /// period.
    /// </summary>
    public static DateTime ResolveDate(Registration registration, DateTime date) {
        return ApplyRevisionRule(date.Date, RevisionAt(registration, date.Date));
    }

    /// <summary>
    /// True when both dates fall in one numbering period, which means their numbers share one
    /// count. A null registration always gives true.
    /// </summary>
    public static bool SameVersion(Registration registration, DateTime first, DateTime second) {
        return registration == null || ResolveDate(registration, first) == ResolveDate(registration, second);
    }

    /// <summary>
    /// Recovers the running count from an issued number. With a date, the prefix and suffix labels
    /// in effect on that date must enclose only digits, so with prefix A and suffix /X the value
    /// A12/X gives 12. Otherwise, or if that fails, the first non-empty suffix label the value ends
    /// with is cut off and the trailing digits are read. Null is returned when there are none.
    /// </summary>
    public static int? ParseSequenceNumber(Registration registration, string value, DateTime? date) {
        value = (value ?? Messages.s()).Trim();
        if (value.Length == 0 || registration == null) return null;
        if (date.HasValue) {
            string prefix = LabelAt(registration.Labels, date.Value.Date);
            string suffix = LabelAt(registration.PreviousLabels, date.Value.Date);
            if (value.Length > prefix.Length + suffix.Length && value.StartsWith(prefix, StringComparison.Ordinal) && value.EndsWith(suffix, StringComparison.Ordinal)) {
                string digits = value.Substring(prefix.Length, value.Length - prefix.Length - suffix.Length);
                // NumberStyles.None rejects signs and spaces. An overflowing digit run makes
                // TryParse fail, and the value falls through to the looser path below.
                if (digits.All(char.IsDigit) && int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out int number)) {
                    return number;
                }
            }
        }
        // Labels are tried in list order and only the first match is removed, so list order
        // decides between overlapping suffixes.
        foreach (string suffix in registration.PreviousLabels.Select(l => l.Label).Where(l => l.Length > 0)) {
            if (value.EndsWith(suffix, StringComparison.Ordinal)) {
                value = value.Substring(0, value.Length - suffix.Length);
                break;
            }
        }
        SplitTrailingNumber(value, out _, out int parsed, out int digitCount);
        if (digitCount <= 0) return null;
        return parsed;
    }

    /// <summary>
    /// All records share one setting namespace, Messages.BBn() followed by the trimmed key, so keys
    /// that differ only in outer spaces map to one setting.
    /// </summary>
    private static string SettingKey(string key) {
        return Messages.BBn() + (key ?? Messages.s()).Trim();
    }

    /// <summary>
    /// Blank keys and null documents are ignored without error. Otherwise the whole document
    /// replaces the stored JSON.
    /// </summary>
    public static void SaveRecord(string company, string key, Document document) {
        if (string.IsNullOrWhiteSpace(key) || document == null) return;
        SettingStore.SetSetting(SettingKey(key), SerializeCatalog(document), company);
    }

    /// <summary>
    /// Any exception from DeserializeCatalog, such as one from an element of the wrong JSON kind,
    /// is swallowed and reported as no record, the same as a missing setting.
    /// </summary>
    public static Document? LoadRecord(string company, string key) {
        if (string.IsNullOrWhiteSpace(key)) return null;
        string json = SettingStore.GetSetting(SettingKey(key), Messages.s(), company) ?? Messages.s();
        if (json.Length == 0) return null;
        try {
            return DeserializeCatalog(json);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Dates use the Messages.BU() format with the invariant culture, the same format TryParseDate
    /// expects when reading them back.
    /// </summary>
    private static string FormatDate(DateTime? date) {
        if (!date.HasValue) return Messages.s();
        return date.Value.ToString(Messages.BU(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Labels become [date, label] pairs and occurrences become [date, count] pairs. Each revision
    /// becomes a [date, title, sequence, occurrences] array, which DeserializeCatalog reads by
    /// position.
    /// </summary>
    internal static string SerializeCatalog(Document document) {
        using var stream = new MemoryStream();
        // The writer sits in its own using block so that it is disposed, and its output flushed,
        // before the stream is read at the end.
        using (var writer = new Utf8JsonWriter(stream)) {
            // Local helper shared by the prefix and suffix label lists. A null list is written as
            // an empty array.
            void WriteLabels(string name, List<DatedLabel> labels) {
                writer.WritePropertyName(name);
                writer.WriteStartArray();
                foreach (DatedLabel label in labels ?? new List<DatedLabel>()) {
                    writer.WriteStartArray();
                    writer.WriteStringValue(FormatDate(label.Date));
                    writer.WriteStringValue(label.Label ?? Messages.s());
                    writer.WriteEndArray();
                }
                writer.WriteEndArray();
            }

            writer.WriteStartObject();
            writer.WriteNumber(Messages.eR(), 1);
            writer.WriteString(Messages.BBO(), document.Title ?? Messages.s());
            writer.WriteString(Messages.BBo(), FormatDate(document.Date));
            writer.WriteString(Messages.BBP(), document.Author ?? Messages.s());
            writer.WriteString(Messages.BBp(), document.Reference ?? Messages.s());
            writer.WriteString(Messages.BBQ(), FormatDate(document.Modified));
            // The lock flag is written only when it is set, and DeserializeCatalog reads a missing
            // flag as false.
            if (document.IsLocked) {
                writer.WriteBoolean(Messages.BBq(), true);
            }
            // Written only when there are entries, because a missing array reads back as an empty
            // list.
            if (document.Occurrences != null && document.Occurrences.Count > 0) {
                writer.WritePropertyName(Messages.BBR());
                writer.WriteStartArray();
                foreach (Occurrence occurrence in document.Occurrences) {
                    writer.WriteStartArray();
                    writer.WriteStringValue(FormatDate(occurrence.Date));
                    writer.WriteNumberValue(occurrence.Count);
                    writer.WriteEndArray();
                }
                writer.WriteEndArray();
            }
            writer.WritePropertyName(Messages.BY());
            writer.WriteStartArray();
            foreach (Registration registration in document.Registrations ?? new List<Registration>()) {
                writer.WriteStartObject();
                writer.WriteString(Messages.aIp(), registration.Name ?? Messages.s());
                writer.WriteString(Messages.bM(), registration.Status ?? Messages.s());
                writer.WriteString(Messages.BBr(), registration.Note ?? Messages.s());
                writer.WriteBoolean(Messages.BBS(), registration.IsPrimary);
                writer.WriteNumber(Messages.BBs(), registration.Start);
                writer.WriteNumber(Messages.aIQ(), registration.Step);
                WriteLabels(Messages.BBT(), registration.Labels);
                WriteLabels(Messages.BE(), registration.PreviousLabels);
                writer.WritePropertyName(Messages.bl());
                writer.WriteStartArray();
                // The nested occurrence array is always written as the fourth item, though the
                // reader also accepts three-item revision arrays.
                foreach (Revision revision in registration.Revisions ?? new List<Revision>()) {
                    writer.WriteStartArray();
                    writer.WriteStringValue(FormatDate(revision.Date));
                    writer.WriteStringValue(revision.Title ?? Messages.s());
                    writer.WriteNumberValue(revision.Sequence);
                    writer.WriteStartArray();
                    foreach (Occurrence occurrence in revision.Occurrences ?? new List<Occurrence>()) {
                        writer.WriteStartArray();
                        writer.WriteStringValue(FormatDate(occurrence.Date));
                        writer.WriteNumberValue(occurrence.Count);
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
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Reads the layout SerializeCatalog writes. Missing or non-string text fields become
    /// Messages.s() and unparsable dates become null. Entries that are too short or have a bad date
    /// are dropped rather than failing. Values of the wrong JSON kind still throw, and LoadRecord
    /// catches that.
    /// </summary>
    internal static Document DeserializeCatalog(string json) {
        using JsonDocument parsed = JsonDocument.Parse(json);
        JsonElement root = parsed.RootElement;
        var document = new Document {
            Title = ReadJsonString(root, Messages.BBO()),
            Date = ParseNullableDate(ReadJsonString(root, Messages.BBo())),
            Author = ReadJsonString(root, Messages.BBP()),
            Reference = ReadJsonString(root, Messages.BBp()),
            Modified = ParseNullableDate(ReadJsonString(root, Messages.BBQ()))
        };
        // Only a literal true sets the flag. False, a missing value or any other kind leaves it
        // false.
        document.IsLocked = root.TryGetProperty(Messages.BBq(), out JsonElement locked) && locked.ValueKind == JsonValueKind.True;
        if (root.TryGetProperty(Messages.BBR(), out JsonElement occurrences) && occurrences.ValueKind == JsonValueKind.Array) {
            foreach (JsonElement item in occurrences.EnumerateArray()) {
                if (item.GetArrayLength() >= 2 && TryParseDate(item[0].GetString(), out DateTime date)) {
                    document.Occurrences.Add(new Occurrence { Date = date, Count = item[1].GetInt32() });
                }
            }
        }
        // Without a registrations array the document is returned with no registrations, so
        // SelectRegistration yields null.
        if (!root.TryGetProperty(Messages.BY(), out JsonElement registrations) || registrations.ValueKind != JsonValueKind.Array) {
            return document;
        }
        foreach (JsonElement element in registrations.EnumerateArray()) {
            var registration = new Registration {
                Name = ReadJsonString(element, Messages.aIp()),
                Status = ReadJsonString(element, Messages.bM()),
                Note = ReadJsonString(element, Messages.BBr())
            };
            registration.IsPrimary = element.TryGetProperty(Messages.BBS(), out JsonElement primary) && primary.ValueKind == JsonValueKind.True;
            // A missing Start defaults to 0 and a missing Step to 1, matching the Registration
            // defaults.
            registration.Start = element.TryGetProperty(Messages.BBs(), out JsonElement start) ? start.GetInt32() : 0;
            registration.Step = element.TryGetProperty(Messages.aIQ(), out JsonElement step) ? step.GetInt32() : 1;
            registration.Labels = ReadJsonLabels(element, Messages.BBT());
            registration.PreviousLabels = ReadJsonLabels(element, Messages.BE());
            if (element.TryGetProperty(Messages.bl(), out JsonElement revisions) && revisions.ValueKind == JsonValueKind.Array) {
                foreach (JsonElement item in revisions.EnumerateArray()) {
                    if (item.GetArrayLength() >= 3 && TryParseDate(item[0].GetString(), out DateTime date)) {
                        var revision = new Revision {
                            Date = date,
                            Title = item[1].GetString() ?? Messages.s(),
                            Sequence = item[2].GetInt32()
                        };
                        // The occurrence list is optional here, so three-item revision arrays
                        // still load.
                        if (item.GetArrayLength() > 3) {
                            foreach (JsonElement entry in item[3].EnumerateArray()) {
                                if (entry.GetArrayLength() >= 2 && TryParseDate(entry[0].GetString(), out DateTime occurrenceDate)) {
                                    revision.Occurrences.Add(new Occurrence { Date = occurrenceDate, Count = entry[1].GetInt32() });
                                }
                            }
                        }
                        registration.Revisions.Add(revision);
                    }
                }
            }
            document.Registrations.Add(registration);
        }
        return document;
    }

    /// <summary>
    /// Builds registrations from direct children named Messages.BBt(), with attribute values read
    /// through ColumnFormatter.A. IsPrimary is set only by the Messages.Ef() value, compared
    /// case-insensitively. An unparsable Start falls back to 0 and an unparsable Step to 1, and a
    /// revision without a valid sequence takes the registration Step.
    /// </summary>
    public static List<Registration> ReadXmlRegistrations(XmlElement root) {
        var registrations = new List<Registration>();
        foreach (XmlElement element in ChildElements(root, Messages.BBt())) {
            var registration = new Registration {
                Name = ColumnFormatter.A(element, Messages.du()),
                Status = ColumnFormatter.A(element, Messages.BBU()),
                Note = ColumnFormatter.A(element, Messages.BBu()),
                IsPrimary = ColumnFormatter.A(element, Messages.BBV()).Equals(Messages.Ef(), StringComparison.OrdinalIgnoreCase),
                Start = ParseInt(ColumnFormatter.A(element, Messages.BBv()), 0),
                Step = ParseInt(ColumnFormatter.A(element, Messages.BBW()), 1)
            };
            registration.Labels = ReadXmlLabels(element, Messages.BBw());
            registration.PreviousLabels = ReadXmlLabels(element, Messages.BBX());
            // A revision whose date does not parse is skipped along with its occurrences.
            foreach (XmlElement revisionElement in ChildElements(element, Messages.BBx())) {
                if (TryParseDate(ColumnFormatter.A(revisionElement, Messages.eK()), out DateTime date)) {
                    var revision = new Revision {
                        Date = date,
                        Title = ColumnFormatter.A(revisionElement, Messages.BBY()),
                        Sequence = ParseInt(ColumnFormatter.A(revisionElement, Messages.BBy()), registration.Step)
                    };
                    foreach (XmlElement occurrenceElement in ChildElements(revisionElement, Messages.BBZ())) {
                        // Messages.Eg() is stripped from the count before parsing, as ParseInt
                        // does. Occurrences with a bad date or count are dropped.
                        if (TryParseDate(ColumnFormatter.A(occurrenceElement, Messages.eK()), out DateTime occurrenceDate)
                            && int.TryParse(ColumnFormatter.A(occurrenceElement, Messages.BBz()).Replace(Messages.Eg(), Messages.s()), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)) {
                            revision.Occurrences.Add(new Occurrence { Date = occurrenceDate, Count = count });
                        }
                    }
                    registration.Revisions.Add(revision);
                }
            }
            // Registrations with a zero-length name are discarded and never reach
            // SelectRegistration.
            if (registration.Name.Length > 0) {
                registrations.Add(registration);
            }
        }
        return registrations;
    }

    /// <summary>
    /// Labels with an unparsable date are skipped. The text is read with the Messages.du() name,
    /// the same name used for a registration's Name.
    /// </summary>
    private static List<DatedLabel> ReadXmlLabels(XmlElement parent, string name) {
        var labels = new List<DatedLabel>();
        foreach (XmlElement element in ChildElements(parent, name)) {
            if (TryParseDate(ColumnFormatter.A(element, Messages.eK()), out DateTime date)) {
                labels.Add(new DatedLabel { Date = date, Label = ColumnFormatter.A(element, Messages.du()) });
            }
        }
        return labels;
    }

    /// <summary>
    /// Searches direct children only, matching names case-insensitively. Deeper descendants are not
    /// searched.
    /// </summary>
    private static IEnumerable<XmlElement> ChildElements(XmlElement parent, string name) {
        foreach (XmlNode node in parent.ChildNodes) {
            if (node is XmlElement element && element.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) {
                yield return element;
            }
        }
    }

    /// <summary>
    /// Trims the text and removes Messages.Eg() before parsing. Null, blank or non-integer input
    /// returns the fallback.
    /// </summary>
    private static int ParseInt(string text, int fallback) {
        if (!int.TryParse((text ?? Messages.s()).Trim().Replace(Messages.Eg(), Messages.s()), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) {
            return fallback;
        }
        return value;
    }

    /// <summary>
    /// Exact parse against the Messages.BU() format with the invariant culture. Null is replaced by
    /// Messages.s(), and the text is trimmed first.
    /// </summary>
    internal static bool TryParseDate(string? text, out DateTime date) {
        return DateTime.TryParseExact((text ?? Messages.s()).Trim(), Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }

    /// <summary>
    /// Walks both strings together. Digit runs compare by value: leading zeros are dropped, a
    /// longer run is larger, and runs of equal length compare ordinally, so A9 sorts before A10 and
    /// 007 ties with 7. Other characters compare by their invariant upper case. When one string
    /// runs out, the one with fewer characters left sorts first. Null counts as Messages.s().
    /// </summary>
    private static int CompareNatural(string? left, string? right) {
        if (left == null) left = Messages.s();
        if (right == null) right = Messages.s();
        int i = 0;
        int j = 0;
        while (i < left.Length && j < right.Length) {
            if (char.IsDigit(left[i]) && char.IsDigit(right[j])) {
                int leftStart = i;
                int rightStart = j;
                while (i < left.Length && char.IsDigit(left[i])) i++;
                while (j < right.Length && char.IsDigit(right[j])) j++;
                // Trimming the zeros lets the length test stand in for a numeric comparison
                // without parsing, so digit runs of any length cannot overflow.
                string leftDigits = left.Substring(leftStart, i - leftStart).TrimStart('0');
                string rightDigits = right.Substring(rightStart, j - rightStart).TrimStart('0');
                if (leftDigits.Length != rightDigits.Length) {
                    return leftDigits.Length.CompareTo(rightDigits.Length);
                }
                int compared = string.CompareOrdinal(leftDigits, rightDigits);
                if (compared != 0) return compared;
            } else {
                int compared = char.ToUpperInvariant(left[i]).CompareTo(char.ToUpperInvariant(right[j]));
                if (compared != 0) return compared;
                i++;
                j++;
            }
        }
        return (left.Length - i).CompareTo(right.Length - j);
    }

    /// <summary>
    /// Seeds a session from the stored record. With no current value, the stored Title is used. The
    /// stored Date, the last issued Reference with its Modified date and the occurrence counts are
    /// trusted only when the value equals that Title. A non-blank value that differs from the Title
    /// marks the session as title-changed.
    /// </summary>
    public static NumberingSession CreateNumbering(string company, string key, string? current) {
        Document? document = LoadRecord(company, key);
        string value = (current ?? Messages.s()).Trim();
        if (value.Length == 0 && document != null) {
            value = (document.Title ?? Messages.s()).Trim();
        }
        bool sameTitle = document != null && string.Equals((document.Title ?? Messages.s()).Trim(), value, StringComparison.Ordinal);
        DateTime? valueDate = sameTitle ? document!.Date : null;
        Registration? registration = SelectRegistration(document);
        int count = document?.Registrations?.Count ?? 0;
        var session = new NumberingSession(registration, count, value, valueDate, company, !sameTitle && value.Length > 0);
        // The last issued reference is fed through Advance so that later numbers continue past it.
        // Both a reference and its date are required.
        if (sameTitle && !string.IsNullOrWhiteSpace(document!.Reference) && document.Modified.HasValue) {
            session.Advance(document.Reference.Trim(), document.Modified.Value);
        }
        if (sameTitle && document!.Occurrences?.Count > 0) {
            session.SetOccurrences(document.Occurrences);
        }
        return session;
    }

    /// <summary>
    /// Handles a date earlier than the stored Date of an open registration. In that case upTo
    /// supplies the value and date to start from, and no stored reference or occurrences are
    /// applied. If upTo returns null, the session starts from Messages.s() with no date. Every
    /// other case, including a null upTo, falls back to CreateNumbering with no current value.
    /// </summary>
    public static NumberingSession CreateNumberingUpTo(string company, string key, DateTime date, Func<(string, DateTime)?> upTo) {
        Document? document = LoadRecord(company, key);
        Registration? registration = SelectRegistration(document);
        if (registration != null && registration.IsCurrent && !registration.IsRetired && !HasMarker(registration)
            && document?.Date is DateTime documentDate && documentDate.Date > date.Date && upTo != null) {
            (string, DateTime)? last = upTo();
            int count = document.Registrations == null ? 0 : document.Registrations.Count;
            return new NumberingSession(registration, count, last?.Item1 ?? Messages.s(), last?.Item2, company, false);
        }
        return CreateNumbering(company, key, null);
    }

    /// <summary>
    /// A single registration is used as it is. Among several, the one whose Name equals the
    /// document Author case-insensitively wins, else the first.
    /// </summary>
    private static Registration? SelectRegistration(Document? document) {
        List<Registration>? registrations = document?.Registrations;
        if (registrations == null || registrations.Count == 0) return null;
        if (registrations.Count == 1) return registrations[0];
        return registrations.FirstOrDefault(r => r.Name.Equals(document!.Author ?? Messages.s(), StringComparison.OrdinalIgnoreCase)) ?? registrations[0];
    }

    /// <summary>
    /// Picks the label with the latest date on or before the given date. OrderBy is stable, so
    /// among labels with the same date the one later in the list wins. No such label gives
    /// Messages.s().
    /// </summary>
    private static string LabelAt(List<DatedLabel> labels, DateTime date) {
        string? label = labels?.Where(l => l.Date <= date).OrderBy(l => l.Date).LastOrDefault()?.Label;
        return label ?? Messages.s();
    }

    /// <summary>
    /// Makes the same choice as LabelAt: the latest revision dated on or before the date, or null
    /// when none has started yet.
    /// </summary>
    private static Revision? RevisionAt(Registration registration, DateTime date) {
        List<Revision> revisions = registration.Revisions;
        if (revisions == null) return null;
        return revisions.Where(r => r.Date <= date).OrderBy(r => r.Date).LastOrDefault();
    }

    /// <summary>
    /// Returns the start of the period containing the date. A rule equal to Messages.BbA() gives
    /// the date itself, so a new period starts each day. Messages.Bba() steps back to the Sunday of
    /// that week, since DayOfWeek counts Sunday as zero. Messages.BbB() and Messages.Bbb() use
    /// periods of 1 and 12 months counted from the revision date. Any other rule returns the
    /// revision date, so the count never restarts.
    /// </summary>
    internal static DateTime ApplyRevisionRule(DateTime date, Revision? revision) {
        if (revision == null) return DateTime.MinValue;
        DateTime start = revision.Date.Date;
        string rule = (revision.Title ?? Messages.s()).Trim().ToLowerInvariant();
        if (rule == Messages.BbA()) return date;
        if (rule == Messages.Bba()) return date.AddDays(-(int)date.DayOfWeek);
        int months = rule == Messages.BbB() ? 1 : rule == Messages.Bbb() ? 12 : 0;
        if (months == 0) return start;
        // Counts whole months from the revision start, less one when the day of month has not yet
        // been reached. For a start on day 15 and a date three months later on day 10, elapsed is
        // 2. With 12-month periods the offset is 0 and the start itself is returned; with 1-month
        // periods the result is the start plus 2 months.
        int elapsed = (date.Year - start.Year) * 12 + date.Month - start.Month;
        if (date.Day < start.Day) elapsed--;
        // Math.Floor rounds a negative elapsed count down to the earlier period rather than toward
        // zero.
        int offset = (int)Math.Floor((double)elapsed / months) * months;
        return start.AddMonths(offset);
    }

    /// <summary>
    /// Splits text into everything before the trailing digit run and the value of that run.
    /// digitCount is 0 when the text does not end in a digit, and number is 0 when the run
    /// overflows an int.
    /// </summary>
    private static void SplitTrailingNumber(string text, out string prefix, out int number, out int digitCount) {
        if (text == null) text = Messages.s();
        int end = text.Length;
        while (end > 0 && char.IsDigit(text[end - 1])) end--;
        prefix = text.Substring(0, end);
        string digits = text.Substring(end);
        digitCount = digits.Length;
        int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// Left-pads the number with zeros to the given width; a width at or below the digit count adds
    /// nothing. For number 43 and width 4 the result is the prefix followed by 0043.
    /// </summary>
    private static string PadNumber(string prefix, int number, int width) {
        string text = number.ToString(CultureInfo.InvariantCulture);
        if (text.Length < width) {
            text = new string('0', width - text.Length) + text;
        }
        return prefix + text;
    }

    /// <summary>
    /// A missing property or a non-string value yields Messages.s() instead of throwing, unlike the
    /// GetInt32 reads.
    /// </summary>
    internal static string ReadJsonString(JsonElement element, string name) {
        if (!element.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String) {
            return Messages.s();
        }
        return value.GetString() ?? Messages.s();
    }

    internal static DateTime? ParseNullableDate(string text) {
        if (!TryParseDate(text, out DateTime date)) return null;
        return date;
    }

    /// <summary>
    /// Reads [date, label] pairs. Pairs that are too short or have an unparsable date are skipped,
    /// and a JSON null label becomes Messages.s().
    /// </summary>
    internal static List<DatedLabel> ReadJsonLabels(JsonElement element, string name) {
        var labels = new List<DatedLabel>();
        if (element.TryGetProperty(name, out JsonElement array) && array.ValueKind == JsonValueKind.Array) {
            foreach (JsonElement item in array.EnumerateArray()) {
                if (item.GetArrayLength() >= 2 && TryParseDate(item[0].GetString(), out DateTime date)) {
                    labels.Add(new DatedLabel { Date = date, Label = item[1].GetString() ?? Messages.s() });
                }
            }
        }
        return labels;
    }

    /// <summary>
    /// The text in effect from Date onward, until a later-dated entry in the same list takes over.
    /// Used as the prefix or suffix around a sequence.
    /// </summary>
    public sealed class DatedLabel {
        public DateTime Date { get; set; }
        public string Label { get; set; } = Messages.s();
    }

    /// <summary>
    /// Starts a numbering rule on Date. Title is the restart rule read by ApplyRevisionRule,
    /// Sequence is the first number of each period, and Occurrences record counts by date.
    /// </summary>
    public sealed class Revision {
        public DateTime Date { get; set; }
        public string Title { get; set; } = Messages.s();
        public int Sequence { get; set; } = 1;
        public List<Occurrence> Occurrences { get; set; } = new List<Occurrence>();
    }

    /// <summary>
    /// A count tied to a date. Sessions sum these over a period, and a revision's latest one in a
    /// period gives the count to continue from.
    /// </summary>
    public sealed class Occurrence {
        public DateTime Date { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Numbering settings for one series. Labels supply the text before the number and
    /// PreviousLabels the text after it. When IsPrimary is set, Start is the zero-padded width of
    /// the number. Step is the first number when no revision is in effect.
    /// </summary>
    public sealed class Registration {
        public string Name { get; set; } = Messages.s();
        public string Status { get; set; } = Messages.s();
        public string Note { get; set; } = Messages.s();
        public bool IsPrimary { get; set; }
        public int Start { get; set; }
        public int Step { get; set; } = 1;
        public List<DatedLabel> Labels { get; set; } = new List<DatedLabel>();
        public List<DatedLabel> PreviousLabels { get; set; } = new List<DatedLabel>();
        public List<Revision> Revisions { get; set; } = new List<Revision>();

        /// <summary>
        /// A substring test, so any status containing Messages.BjA() counts, compared
        /// case-insensitively.
        /// </summary>
        public bool IsCurrent => (Status ?? Messages.s()).IndexOf(Messages.BjA(), StringComparison.OrdinalIgnoreCase) >= 0;

        public bool IsRetired => (Status ?? Messages.s()).IndexOf(Messages.Bja(), StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// An exact match after trimming, unlike the two substring tests above.
        /// </summary>
        public bool IsCancelled => string.Equals((Status ?? Messages.s()).Trim(), Messages.aNi(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The stored record for one key. Title with Date is the value a session starts from, Reference
    /// with Modified is the last issued value, and Author selects among several registrations.
    /// </summary>
    public sealed class Document {
        public List<Registration> Registrations { get; set; } = new List<Registration>();
        public string Title { get; set; } = Messages.s();
        public DateTime? Date { get; set; }
        public string Author { get; set; } = Messages.s();
        public string Reference { get; set; } = Messages.s();
        public DateTime? Modified { get; set; }
        public bool IsLocked { get; set; }
        public List<Occurrence> Occurrences { get; set; } = new List<Occurrence>();
    }

    /// <summary>
    /// Issues successive numbers for one key. A linked session counts within revision periods. It
    /// remembers the last period, revision and number, plus every date issued, so it can recount
    /// when a call moves to another period. Within one period, each call takes the next number
    /// whatever the order of the dates. An unlinked session increments the number in its initial
    /// value through NumberPattern.
    /// </summary>
    public sealed class NumberingSession {
        private readonly Registration? registration;
        private readonly int registrationCount;
        private readonly string initialValue;
        private readonly DateTime? initialDate;
        private string? lastValue;
        private DateTime? lastDate;
        private DateTime? currentFloor;
        private Revision? currentRevision;
        private int currentNumber;
        private readonly NumberPattern pattern;
        private int nextSequence;
        private readonly string? company;
        private readonly bool titleChanged;
        /// <summary>
        /// Stored counts by date, added when the session recounts. Null until SetOccurrences is
        /// called.
        /// </summary>
        private List<Occurrence>? occurrences;
        /// <summary>
        /// Every date issued by this session, used to recount after switching periods.
        /// </summary>
        private readonly List<DateTime> issuedDates = new List<DateTime>();
        /// <summary>
        /// The next sequence for each year, used by unlinked patterns whose year has moved past
        /// BaseYear.
        /// </summary>
        private readonly Dictionary<int, int> yearCounters = new Dictionary<int, int>();

        internal NumberingSession(Registration? registration, int registrationCount, string initialValue, DateTime? initialDate, string? company = null, bool titleChanged = false) {
            this.registration = registration;
            this.registrationCount = registrationCount;
            this.initialValue = initialValue ?? Messages.s();
            this.initialDate = initialDate;
            this.company = company;
            this.titleChanged = titleChanged;
            // nextSequence starts one past the number found in the initial value, so an initial
            // value holding 42 makes the first unlinked number 43.
            pattern = NumberPattern.Parse(this.initialValue);
            nextSequence = pattern.Number + 1;
        }

        /// <summary>
        /// Records the last issued value and date for StartNumber. For unlinked sessions, a value
        /// with the same prefix and suffix as the initial pattern also raises nextSequence past its
        /// number, never lowering it.
        /// </summary>
        internal void Advance(string value, DateTime date) {
            lastValue = value;
            lastDate = date;
            if (registration == null || !registration.IsCurrent) {
                NumberPattern parsed = NumberPattern.Parse(value);
                if (parsed.IsSameAs(pattern) && parsed.Number + 1 > nextSequence) {
                    nextSequence = parsed.Number + 1;
                }
            }
        }

        internal void SetOccurrences(List<Occurrence> occurrences) {
            this.occurrences = occurrences;
        }

        /// <summary>
        /// Sums the counts of stored occurrences dated between the two bounds inclusive. Returns 0
        /// when none were set.
        /// </summary>
        private int CountOccurrences(DateTime from, DateTime to) {
            List<Occurrence>? list = occurrences;
            if (list == null) return 0;
            return list.Where(o => o.Date >= from && o.Date <= to).Sum(o => o.Count);
        }

        public bool IsLinked => registration != null && registration.IsCurrent;

        /// <summary>
        /// Null unless the record holds more than one registration, so a name is returned only when
        /// there was a choice.
        /// </summary>
        public string? RegistrationName {
            get {
                if (registrationCount <= 1 || registration == null) return null;
                return registration.Name;
            }
        }

        public string NextNumber(DateTime date) {
            if (!IsLinked) {
                // Applies when the pattern holds a year range and DataRefresher.GetRangeStart yields a later
                // year than BaseYear. That year gets its own count starting at 1, and Format
                // rewrites the year range. Otherwise the running nextSequence is used, as for
                // patterns without a year.
                if (pattern.BaseYear.HasValue) {
                    int year = DataRefresher.GetRangeStart(date, company).Year;
                    if (year > pattern.BaseYear.Value) {
                        int sequence = yearCounters.TryGetValue(year, out int stored) ? stored : 1;
                        yearCounters[year] = sequence + 1;
                        return pattern.Format(sequence, year);
                    }
                }
                return pattern.Format(nextSequence++, null);
            }
            date = date.Date;
            Revision? revision = RevisionAt(registration!, date);
            DateTime floor = ApplyRevisionRule(date, revision);
            int number;
            // In the same period under the same revision object, the number continues from the
            // last one. After moving periods, the number is recounted from the base, plus the
            // stored occurrences from the new floor up to the date, plus this session's earlier
            // issues that fall in the same period. The first call of the session gets its start from
            // StartNumber.
            if (currentFloor.HasValue && currentFloor.Value == floor && ReferenceEquals(currentRevision, revision)) {
                number = currentNumber + 1;
            } else if (currentFloor.HasValue) {
                number = BaseSequence(revision) + CountOccurrences(floor, date) + issuedDates.Count(d => ResolveDate(registration!, d) == floor);
            } else {
                number = StartNumber(floor, revision, date);
            }
            currentFloor = floor;
            currentRevision = revision;
            currentNumber = number;
            issuedDates.Add(date);
            // The prefix and suffix labels are chosen by date, so a label change takes effect
            // mid-period without resetting the count.
            return LabelAt(registration!.Labels, date) + FormatSequence(number) + LabelAt(registration.PreviousLabels, date);
        }

        /// <summary>
        /// Tries three sources in order. If stored occurrences exist and the initial value falls
        /// under a different revision, the count is the revision base plus those occurrences. A
        /// retired registration whose title did not change continues after the revision's latest
        /// occurrence in this period. Otherwise the highest number parsed from the initial and last
        /// values in the same period, plus one, is used, or the base when neither qualifies.
        /// </summary>
        private int StartNumber(DateTime floor, Revision? revision, DateTime date) {
            if (revision != null && occurrences != null && initialDate.HasValue) {
                if (!ReferenceEquals(RevisionAt(registration!, initialDate.Value.Date), revision)) {
                    return BaseSequence(revision) + CountOccurrences(floor, date);
                }
            }
            if (registration!.IsRetired && revision != null && !titleChanged) {
                Occurrence? latest = revision.Occurrences
                    .Where(o => ApplyRevisionRule(o.Date.Date, revision) == floor)
                    .OrderBy(o => o.Date)
                    .LastOrDefault();
                if (latest != null) return latest.Count + 1;
            }
            int? highest = null;
            // Values without a date are not checked against the period and take part unless they
            // are blank.
            foreach ((string? value, DateTime? valueDate) in new[] { (initialValue, initialDate), (lastValue, lastDate) }) {
                if (string.IsNullOrWhiteSpace(value)) continue;
                if (valueDate.HasValue && ResolveDate(registration, valueDate.Value) != floor) continue;
                int? parsed = ParseSequenceNumber(registration, value, valueDate);
                if (parsed.HasValue && (!highest.HasValue || parsed.Value > highest.Value)) {
                    highest = parsed;
                }
            }
            if (!highest.HasValue) return BaseSequence(revision);
            return highest.Value + 1;
        }

        /// <summary>
        /// The revision's Sequence when a revision is in effect, else the registration Step.
        /// </summary>
        private int BaseSequence(Revision? revision) {
            return revision?.Sequence ?? registration!.Step;
        }

        /// <summary>
        /// Pads only for primary registrations. With Start 4 the number 7 becomes 0007, while 12345
        /// stays as it is. Non-primary numbers are never padded.
        /// </summary>
        private string FormatSequence(int number) {
            string text = number.ToString(CultureInfo.InvariantCulture);
            if (!registration!.IsPrimary || text.Length >= registration.Start) return text;
            return new string('0', registration.Start - text.Length) + text;
        }
    }

    /// <summary>
    /// Finds the running number in a free-text value and rebuilds values around it. It also records
    /// a consecutive-year range so that Format can substitute another year.
    /// </summary>
    public sealed class NumberPattern {
        private static readonly Regex YearRangePattern = new Regex(Messages.BjB(), RegexOptions.Compiled);

        /// <summary>
        /// Where the year range sits: in the prefix or the suffix, its start offset there, its
        /// total length, the digit count of each year and the separator between them.
        /// </summary>
        private bool yearInPrefix;
        private int yearOffset;
        private int yearLength;
        private int firstYearDigits;
        private int secondYearDigits;
        private string yearSeparator = Messages.Bd();

        public string Prefix { get; private set; } = Messages.s();
        public string Suffix { get; private set; } = Messages.s();
        public int Number { get; private set; }
        public int Width { get; private set; }
        public int? BaseYear { get; private set; }

        /// <summary>
        /// Matches of the Messages.Ff() pattern are the candidate numbers. A YearRangePattern match
        /// counts only if the second year is the first plus one modulo 100 and any four-digit first
        /// year lies between 1990 and 2099; the last qualifying match wins. Numbers inside the year
        /// range are excluded, and four-digit values from 2000 to 2099 are dropped while others
        /// remain. The last remaining candidate becomes the number, with the text around it as
        /// Prefix and Suffix.
        /// </summary>
        public static NumberPattern Parse(string text) {
            if (text == null) text = Messages.s();
            var result = new NumberPattern();
            List<Match> numbers = Regex.Matches(text, Messages.Ff()).Cast<Match>().ToList();
            // Text without numbers becomes the whole Prefix, with Number 0.
            if (numbers.Count == 0) {
                result.Prefix = text;
                return result;
            }
            Match? bestMatch = null;
            int matchLength = 0;
            foreach (Match match in YearRangePattern.Matches(text)) {
                int first = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                int second = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                // For the two-digit years 19 and 20, (19 + 1) % 100 is 20, so the pair is
                // accepted. The modulo also lets 99 pair with 0.
                if ((first + 1) % 100 == second % 100) {
                    if (match.Groups[1].Length != 4 || first >= 1990 && first <= 2099) {
                        bestMatch = match;
                        // The three groups are treated as contiguous, so their summed length is
                        // the span of the year range from its index.
                        matchLength = match.Groups[1].Length + match.Groups[2].Length + match.Groups[3].Length;
                    }
                }
            }
            List<Match> candidates = numbers
                .Where(m => !(bestMatch != null && m.Index >= bestMatch.Index && m.Index < bestMatch.Index + matchLength))
                .ToList();
            if (candidates.Count > 1) {
                List<Match> nonYears = candidates
                    .Where(m => m.Length != 4 || !int.TryParse(m.Value, NumberStyles.None, CultureInfo.InvariantCulture, out int year) || year < 2000 || year > 2099)
                    .ToList();
                if (nonYears.Count > 0) candidates = nonYears;
            }
            Match number = candidates.Count > 0 ? candidates[candidates.Count - 1] : numbers[numbers.Count - 1];
            // If every number lay inside the year range, the last number is used after all and the
            // year range is forgotten, so Format never substitutes a year.
            if (candidates.Count == 0) bestMatch = null;
            result.Prefix = text.Substring(0, number.Index);
            result.Suffix = text.Substring(number.Index + number.Length);
            // Width is kept only when there is a leading zero: 007 gives width 3, while 7 or 10
            // give 0 and are never padded.
            result.Width = number.Length > 1 && number.Value[0] == '0' ? number.Length : 0;
            // Only the last nine digits are read so the value fits an int.
            string digits = number.Value.Length <= 9 ? number.Value : number.Value.Substring(number.Value.Length - 9);
            int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed);
            result.Number = parsed;
            if (bestMatch != null) {
                int year = int.Parse(bestMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                // A two-digit first year is taken as 2000 plus its value.
                result.BaseYear = bestMatch.Groups[1].Length == 4 ? year : 2000 + year;
                result.firstYearDigits = bestMatch.Groups[1].Length;
                result.secondYearDigits = bestMatch.Groups[3].Length;
                result.yearSeparator = bestMatch.Groups[2].Value;
                result.yearLength = matchLength;
                result.yearInPrefix = bestMatch.Index < number.Index;
                // The offset is measured from the start of Prefix, or from the start of Suffix
                // when the year range follows the number.
                result.yearOffset = result.yearInPrefix ? bestMatch.Index : bestMatch.Index - (number.Index + number.Length);
            }
            return result;
        }

        /// <summary>
        /// Rebuilds a value with the given number. When the year differs from BaseYear, the year
        /// range span is overwritten in place with the year, the original separator and the year
        /// plus one, each written by FormatYear with the original digit counts. Padding then uses
        /// Width.
        /// </summary>
        public string Format(int number, int? year) {
            string prefix = Prefix;
            string suffix = Suffix;
            if (year.HasValue && BaseYear.HasValue && year.Value != BaseYear.Value) {
                string years = FormatYear(year.Value, firstYearDigits) + yearSeparator + FormatYear(year.Value + 1, secondYearDigits);
                if (yearInPrefix) {
                    prefix = prefix.Substring(0, yearOffset) + years + prefix.Substring(yearOffset + yearLength);
                } else {
                    suffix = suffix.Substring(0, yearOffset) + years + suffix.Substring(yearOffset + yearLength);
                }
            }
            return PadNumber(prefix, number, Width) + suffix;
        }

        /// <summary>
        /// Compares only Prefix and Suffix, ordinally, and ignores the number. A value whose year
        /// range was rolled therefore has a different prefix or suffix and does not match.
        /// </summary>
        public bool IsSameAs(NumberPattern other) {
            return other != null
                && string.Equals(Prefix, other.Prefix, StringComparison.Ordinal)
                && string.Equals(Suffix, other.Suffix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Four digits print the full year. Any other digit count prints the year modulo 100 using
        /// the Messages.sQ() format.
        /// </summary>
        internal static string FormatYear(int year, int digits) {
            if (digits != 4) {
                return (year % 100).ToString(Messages.sQ(), CultureInfo.InvariantCulture);
            }
            return year.ToString(CultureInfo.InvariantCulture);
        }
    }

    public enum ResolutionKind {
        None,
        Incomplete,
        Complete,
        Cancelled
    }
}
