/*
 * Builds XML requests to a source's server and reads voucher and party data out of the XML it
 * returns. BuildDocument and BuildHeaderLines assemble request text from an InvoiceHeader and its
 * PartyInfo. LoadElements fetches voucher elements for a batch of records, and Parse turns one of
 * them into an InvoiceTotals. FindMatchingKeys, TryGetCached and ClearCache share the CurrentKey,
 * SeenKeys and PendingElements fields, so FindMatchingKeys must run before TryGetCached can return
 * anything. ResolveValue first refreshes stored registrations through RefreshSource and then
 * checks the SQLite pairs through AllPairsMatch before it falls back to numbering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Reporting2;
using WebHost;

namespace Reconciliation;

public static partial class ReportBuilder2
{
    /// <summary>
    /// Returns the lines in a fixed order: city, registration type, street, an unconditional fixed
    /// line, the 15-character name, the number, then province. Optional parts are left out when
    /// their value is empty. Values pass through CleanSegment, but the chosen type label does not.
    /// </summary>
    private static List<string> BuildHeaderLines(InvoiceHeader header, bool includeRegistration)
    {
        PartyInfo party = header.Header;
        List<string> lines = new List<string>();
        if (party.City.Length > 0)
        {
            lines.Add(Resources.Messages.zv() + CleanSegment(party.City) + Resources.Messages.zW());
        }
        if (includeRegistration)
        {
            // The type label uses the same rule as typeLabel in BuildDocument: a Name of exactly
            // 15 characters picks VB(), and any other length picks Va().
            lines.Add(Resources.Messages.zm() + (party.Name.Length == 15 ? Resources.Messages.VB() : Resources.Messages.Va()) + Resources.Messages.zN());
        }
        if (party.Street.Length > 0)
        {
            lines.Add(Resources.Messages.zn() + CleanSegment(party.Street) + Resources.Messages.zO());
        }
        lines.Add(Resources.Messages.zo());
        if (includeRegistration && party.Name.Length == 15)
        {
            lines.Add(Resources.Messages.zP() + CleanSegment(party.Name) + Resources.Messages.zp());
        }
        lines.Add(Resources.Messages.zQ() + CleanSegment(header.Number) + Resources.Messages.zq());
        if (party.Province.Length > 0)
        {
            lines.Add(Resources.Messages.zw() + CleanSegment(party.Province) + Resources.Messages.zX());
        }
        return lines;
    }
    /// <summary>
    /// Builds the request text by appending fragments in a fixed order. The value in includesParty
    /// is true only when the party is active and the source's secondary flag allows party data. A
    /// lookupName containing a double quote skips the server lookup, because the name is embedded
    /// in the request. In that case description, registeredFlag and extraValue keep their resource
    /// defaults.
    /// </summary>
    private static string BuildDocument(string source, InvoiceHeader header, string lookupName, bool keepExisting, string overrideValue, out bool includesParty)
    {
        PartyInfo party = header.Header;
        string description = Resources.Messages.uW();
        string registeredFlag = Resources.Messages.s();
        string extraValue = Resources.Messages.s();
        if (!string.IsNullOrWhiteSpace(lookupName) && !lookupName.Contains('"'))
        {
            // Only the first element returned by the lookup is used. Every value from the request
            // is written into the request, so a failed or empty lookup leaves the defaults in
            // place.
            XmlElement? found = ColumnFormatter.A(ColumnFormatter.b(PageFetcher.GetPage(BuildRequest(source, Resources.Messages.zx(), Resources.Messages.zY() + ColumnFormatter.C(Resources.Messages.ZX() + lookupName + Resources.Messages.bg()) + Resources.Messages.Tv()))), Resources.Messages.IK())
                .FirstOrDefault();
            if (found != null)
            {
                string foundText = ColumnFormatter.c(ColumnFormatter.A(found, Resources.Messages.dv())).Trim();
                // The description is replaced only by non-empty text. registeredFlag below is
                // taken as is, even when it is empty.
                if (foundText.Length > 0)
                {
                    description = foundText;
                }
                registeredFlag = ColumnFormatter.A(found, Resources.Messages.zy()).Trim();
                XmlElement? detail = found.ChildNodes.OfType<XmlElement>().FirstOrDefault(Predicates.Shared.IsSubtitleElement);
                if (detail != null)
                {
                    extraValue = ColumnFormatter.c(ColumnFormatter.A(detail, Resources.Messages.zZ())).Trim();
                }
            }
        }
        bool hasFullId = party.Name.Length == 15;
        // A null secondary flag counts as true, so party data is included unless the source turns
        // it off.
        bool includeParty = GetSecondaryFlag(source) ?? true;
        includesParty = party.IsActive && includeParty;
        if (party.IsActive)
        {
            // An override that is blank, or equal to the Bd() value, counts as no override. For
            // example, "  X " becomes "X" and replaces extraValue. With no override, the looked-up
            // value is kept only when keepExisting is set; otherwise it is cleared.
            string stringValue = string.IsNullOrWhiteSpace(overrideValue) || overrideValue == Resources.Messages.Bd() ? Resources.Messages.s() : overrideValue.Trim();
            extraValue = stringValue.Length > 0 ? stringValue : keepExisting ? extraValue : Resources.Messages.s();
        }
        // With a 15-character Name, the code is the 10 characters at indexes 2 to 11. Otherwise
        // the Currency is used if it passes MatchesPattern, and if not, the code is empty. Only a
        // code of exactly 10 characters is written further down.
        string shortCode = hasFullId ? party.Name.Substring(2, 10) : MatchesPattern(header.Currency) ? header.Currency : Resources.Messages.s();
        string typeLabel = hasFullId ? Resources.Messages.VB() : Resources.Messages.Va();
        StringBuilder builder = new StringBuilder();
        builder.Append(Resources.Messages.uL() + CleanKey(header.Number) + Resources.Messages.Vb());
        builder.Append(Resources.Messages.VC() + CleanKey(header.Number) + Resources.Messages.Vc());
        builder.Append(Resources.Messages.VD() + CleanKey(description) + Resources.Messages.zz());
        if (includeParty)
        {
            builder.Append(Resources.Messages.VF() + typeLabel + Resources.Messages.Vf());
        }
        if (includeParty && hasFullId)
        {
            builder.Append(Resources.Messages.VG() + CleanKey(party.Name) + Resources.Messages.Vg());
        }
        if (shortCode.Length == 10)
        {
            builder.Append(Resources.Messages.VH() + CleanKey(shortCode) + Resources.Messages.Vh() + CleanKey(header.Number) + Resources.Messages.VI());
        }
        // The registration block needs three things: registeredFlag must equal the Ef() value
        // ignoring case, the short code must have 10 characters, and the primary flag must be true
        // or unset. The category and extra value inside the block are each added only when
        // non-empty.
        if (registeredFlag.Equals(Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase) && shortCode.Length == 10 && (GetPrimaryFlag(source) ?? true))
        {
            builder.Append(Resources.Messages.aAA());
            string category = GetCategory(shortCode);
            if (category.Length > 0)
            {
                builder.Append(Resources.Messages.aAa() + CleanKey(category) + Resources.Messages.aAB());
            }
            if (extraValue.Length > 0)
            {
                builder.Append(Resources.Messages.aAb() + CleanKey(extraValue) + Resources.Messages.aAC());
            }
        }
        // The party block is written only when includeParty is true. The inner active-party
        // section also needs IsActive, which matches the includesParty output. Street is written
        // twice inside this block.
        if (includeParty)
        {
            builder.Append(Resources.Messages.Vj());
            builder.Append(Resources.Messages.VK() + typeLabel + Resources.Messages.Vf());
            if (party.Street.Length > 0)
            {
                builder.Append(Resources.Messages.Vk() + CleanKey(party.Street) + Resources.Messages.VL() + CleanKey(party.Street) + Resources.Messages.Vl());
            }
            if (hasFullId)
            {
                builder.Append(Resources.Messages.VM() + CleanKey(party.Name) + Resources.Messages.Vm());
            }
            if (includesParty)
            {
                builder.Append(Resources.Messages.aAc());
                // The Zip value is added only for a party without a 15-character Name and only
                // when Zip itself is exactly 15 characters long.
                if (!hasFullId && party.Zip.Length == 15)
                {
                    builder.Append(Resources.Messages.aAD() + CleanKey(party.Zip) + Resources.Messages.aAd());
                }
            }
            builder.Append(Resources.Messages.VN());
        }
        // From here on, fragments are always appended, and only the optional city, province and
        // street values depend on being non-empty.
        builder.Append(Resources.Messages.Vn());
        if (party.City.Length > 0)
        {
            builder.Append(Resources.Messages.VO() + CleanKey(party.City) + Resources.Messages.Vo());
        }
        builder.Append(Resources.Messages.VP());
        if (party.Province.Length > 0)
        {
            builder.Append(Resources.Messages.VQ() + CleanKey(party.Province) + Resources.Messages.Vq());
        }
        builder.Append(Resources.Messages.VR() + CleanKey(header.Number) + Resources.Messages.Vr());
        if (party.Street.Length > 0)
        {
            builder.Append(Resources.Messages.Vk() + CleanKey(party.Street) + Resources.Messages.VS());
        }
        builder.Append(Resources.Messages.Vs());
        builder.Append(Resources.Messages.VT());
        return builder.ToString();
    }
    /// <summary>
    /// Picks a category from the fourth character of the code, ignoring case. For example,
    /// "ABCpXYZ123" gives 'P' and so aAe(). Codes shorter than 4 characters, or characters not
    /// listed, give the s() value, which BuildDocument treats as empty when it has no length.
    /// </summary>
    private static string GetCategory(string code)
    {
        return (code.Length >= 4 ? char.ToUpperInvariant(code[3]) : ' ') switch
        {
            'C' => Resources.Messages.aAE(),
            'P' or 'H' => Resources.Messages.aAe(),
            'F' => Resources.Messages.aAF(),
            'T' or 'A' => Resources.Messages.aAf(),
            'B' => Resources.Messages.aAG(),
            'L' => Resources.Messages.aAg(),
            'J' => Resources.Messages.aAH(),
            'G' => Resources.Messages.aAh(),
            _ => Resources.Messages.s()
        };
    }
    /// <summary>
    /// Works on a deep clone, so the caller's element is left unchanged.
    /// </summary>
    private static XmlElement? StripAnnotations(XmlElement? element)
    {
        if (element == null)
        {
            return null;
        }
        XmlElement copy = (XmlElement)element.CloneNode(true);
        // The child list is copied with ToList before removal, because removing nodes while
        // enumerating ChildNodes directly would change the collection mid-loop.
        foreach (XmlElement child in copy.ChildNodes.OfType<XmlElement>().ToList())
        {
            if (child.Name.StartsWith(Resources.Messages.aAI(), StringComparison.Ordinal))
            {
                copy.RemoveChild(child);
            }
        }
        // Removals here happen on each child's own child list, which is also copied with ToList
        // first. The outer enumeration of copy is not modified.
        foreach (XmlElement child in copy.ChildNodes.OfType<XmlElement>().Where(Predicates.Shared.IsIdentifierElement))
        {
            foreach (XmlElement inner in child.ChildNodes.OfType<XmlElement>().Where(Predicates.Shared.IsTypeElement).ToList())
            {
                child.RemoveChild(inner);
            }
        }
        return copy;
    }
    /// <summary>
    /// Always performs a fresh load and ignores the cache fields. A failed load (null) is turned
    /// into an empty list, so callers cannot tell failure from no results.
    /// </summary>
    private static List<XmlElement> GetOrLoadElements(string source, List<InvoiceRecord> records)
    {
        return LoadElements(source, records) ?? new List<XmlElement>();
    }
    /// <summary>
    /// Joins the formatted timestamp and the three name parts with a separator and upper-cases the
    /// result. Records that differ only in letter case therefore share one key.
    /// </summary>
    private static string BuildCacheKey(InvoiceRecord record)
    {
        return (record.Timestamp.ToString(Resources.Messages.BU()) + Resources.Messages.dB() + record.LastName + Resources.Messages.dB() + record.Salutation + Resources.Messages.dB() + record.FirstName).ToUpperInvariant();
    }
    /// <summary>
    /// Removes null records and keeps only the first record for each cache key. It then loads their
    /// elements and stores the source, the keys and the elements together. On an empty input or a
    /// failed load it returns early and leaves any earlier cache fields as they were.
    /// </summary>
    private static void FindMatchingKeys(string source, IEnumerable<InvoiceRecord> records)
    {
        List<InvoiceRecord> list = (records ?? Enumerable.Empty<InvoiceRecord>()).Where(Predicates.Shared.IsRecordNotNull).GroupBy(BuildCacheKey)
            .Select(Predicates.Shared.FirstRecordOfGroup)
            .ToList();
        if (list.Count == 0)
        {
            return;
        }
        List<XmlElement>? elements = LoadElements(source, list);
        if (elements == null)
        {
            return;
        }
        CurrentKey = source;
        SeenKeys = new HashSet<string>(list.Select(BuildCacheKey));
        PendingElements = elements;
    }
    /// <summary>
    /// Returns the stored elements only when a cache exists, it was built for the same source
    /// (compared ordinally), and every requested record passes IsRecordInSet. Any other case
    /// returns null, so the caller must load again.
    /// </summary>
    private static List<XmlElement>? TryGetCached(string source, List<InvoiceRecord> records)
    {
        if (SeenKeys == null || !string.Equals(CurrentKey, source, StringComparison.Ordinal) || !records.All(Predicates.Shared.IsRecordInSet))
        {
            return null;
        }
        return PendingElements;
    }
    /// <summary>
    /// Resets all three shared fields together, so TryGetCached returns null until FindMatchingKeys
    /// runs again.
    /// </summary>
    private static void ClearCache()
    {
        CurrentKey = null;
        SeenKeys = null;
        PendingElements = null;
    }
    /// <summary>
    /// Returns an empty list when no record passes HasNoEmptyFields, and null when the fetch fails.
    /// Callers use this to tell "nothing to ask for" apart from failure.
    /// </summary>
    private static List<XmlElement>? LoadElements(string source, List<InvoiceRecord> records)
    {
        List<InvoiceRecord> list = records.Where(Predicates.Shared.HasNoEmptyFields).ToList();
        if (list.Count == 0)
        {
            return new List<XmlElement>();
        }
        // A single record uses BuildRecordLabel. Several records are wrapped one by one and joined
        // with the TV() separator.
        string value = ((list.Count == 1) ? BuildRecordLabel(list[0]) : string.Join(Resources.Messages.TV(), list.Select(Predicates.Shared.RecordWrapped)));
        // The date range runs from the smallest RecordStamp to the largest RecordTimestamp among
        // the filtered records.
        string request = BuildDateRangeRequest(source, Resources.Messages.aAi(), Resources.Messages.aAJ() + ColumnFormatter.C(value) + Resources.Messages.Tv(), list.Min(Predicates.Shared.RecordStamp), list.Max(Predicates.Shared.RecordTimestamp));
        try
        {
            return (from element in ColumnFormatter.b(PageFetcher.GetPage(request)).GetElementsByTagName(Resources.Messages.TW()).OfType<XmlElement>()
                where Predicates.Shared.HasIdentifierAttribute(element)
                select element).ToList();
        }
        catch (PageFetcher.RetryExhaustedException)
        {
            // Exhausted retries are passed up to the caller. Every other failure is logged and
            // turned into null.
            throw;
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.aAj(), ex);
            return null;
        }
    }
    /// <summary>
    /// Reads one voucher element into an InvoiceTotals. matchesRecord is true when the record's
    /// MiddleName equals the qP() value, and it changes how Locale and the own entry are chosen.
    /// </summary>
    public static InvoiceTotals Parse(XmlElement element, DateTime createdAt, InvoiceRecord? record = null)
    {
        bool matchesRecord = record?.MiddleName == Resources.Messages.qP();
        InvoiceTotals totals = new InvoiceTotals
        {
            CreatedAt = createdAt,
            DocumentTitle = ColumnFormatter.A(element, Resources.Messages.sT()).Trim(),
            DocumentSubtitle = ColumnFormatter.c(ColumnFormatter.A(element, Resources.Messages.zk())).Trim(),
            Encoding = ColumnFormatter.A(element, Resources.Messages.tA()).Trim(),
            Culture = ColumnFormatter.A(element, Resources.Messages.TZ()).Trim(),
            Root = element.ChildNodes.OfType<XmlElement>().FirstOrDefault(Predicates.Shared.IsCreditElement),
            Author = record
        };
        string statusText = ColumnFormatter.A(element, Resources.Messages.aAK()).Trim();
        string kindText = ColumnFormatter.A(element, Resources.Messages.aAk()).Trim();
        // Locale is chosen in this order. A matching record gives qP(). Otherwise a status equal
        // to Ef() gives vx(). Any other non-empty status, or a kind equal to XP(), gives rN(). An
        // empty status with any other kind gives vx().
        totals.Locale = ((!matchesRecord) ? (statusText.Equals(Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase) ? Resources.Messages.vx() : (((statusText.Length != 0 || kindText.Equals(Resources.Messages.XP(), StringComparison.OrdinalIgnoreCase)) ? Resources.Messages.rN() : Resources.Messages.vx()))) : Resources.Messages.qP());
        foreach (XmlElement item in element.ChildNodes.OfType<XmlElement>())
        {
            bool isEmpty = item.InnerText.Trim().Length == 0;
            // Children with only whitespace text are skipped. A child may be added to both Headers
            // and Footers if its name is in both sets.
            if (!isEmpty && defaultKeys.Contains(item.Name))
            {
                totals.Headers.Add(item.OuterXml);
            }
            if (!isEmpty && detailElementNames.Contains(item.Name))
            {
                totals.Footers.Add(item.OuterXml);
            }
        }
        foreach (XmlElement section in element.ChildNodes.OfType<XmlElement>().Where(Predicates.Shared.IsCopyrightElement))
        {
            // Sections without a key add nothing at all, including nothing to Width.
            string key = ColumnFormatter.A(section, Resources.Messages.aAL()).Trim();
            if (key.Length == 0)
            {
                continue;
            }
            // Width adds absolute values. For example, amounts of -120.5 and 80 add up to 200.5.
            totals.Width += Math.Abs(ParseNumber(ColumnFormatter.A(section, Resources.Messages.GT())));
            XmlElement? license = section.ChildNodes.OfType<XmlElement>().FirstOrDefault(Predicates.Shared.IsLicenseElement);
            if (license != null)
            {
                string overrideText = ColumnFormatter.A(license, Resources.Messages.aAl()).Trim();
                string variableText = ColumnFormatter.A(license, Resources.Messages.aAM()).Trim();
                if (overrideText.Length > 0)
                {
                    // Keys repeated across sections overwrite earlier entries, so the last section
                    // wins.
                    totals.Overrides[key] = overrideText;
                }
                if (variableText.Length > 0)
                {
                    totals.Variables[key] = variableText;
                }
                string orientationText = ColumnFormatter.c(ColumnFormatter.A(license, Resources.Messages.aAm())).Trim();
                // IsLandscape is only ever set to true here. Once any section has non-empty
                // orientation text without the Ok() value, later sections cannot reset it.
                if (orientationText.Length > 0 && orientationText.IndexOf(Resources.Messages.Ok(), StringComparison.OrdinalIgnoreCase) < 0)
                {
                    totals.IsLandscape = true;
                }
            }
            XmlElement? rights = section.ChildNodes.OfType<XmlElement>().FirstOrDefault(Predicates.Shared.IsRightsElement);
            if (rights != null)
            {
                string mappedName = ColumnFormatter.A(rights, Resources.Messages.aAN()).Trim();
                if (mappedName.Length > 0)
                {
                    totals.Mappings[key] = mappedName;
                }
                XmlElement? owner = rights.ChildNodes.OfType<XmlElement>().FirstOrDefault(Predicates.Shared.IsOwnerElement);
                string ownerText = ((owner == null) ? Resources.Messages.s() : ColumnFormatter.A(owner, Resources.Messages.zZ()).Trim());
                if (mappedName.Length > 0 && ownerText.Length > 0)
                {
                    // Tokens is keyed by mapped name here. The entry loop below writes into the
                    // same dictionary by entry name and can overwrite these values.
                    totals.Tokens[mappedName] = ownerText;
                }
            }
        }
        // Audience elements are used when present. Role elements are read only when there are no
        // audience elements.
        List<XmlElement> list = element.ChildNodes.OfType<XmlElement>().Where(Predicates.Shared.IsAudienceElement).ToList();
        if (list.Count == 0)
        {
            list = element.ChildNodes.OfType<XmlElement>().Where(Predicates.Shared.IsRoleElement).ToList();
        }
        bool hasMarkers = list.Any(Predicates.Shared.IsLocaleElement);
        bool isFirst = true;
        foreach (XmlElement entry in list)
        {
            string name = ColumnFormatter.A(entry, Resources.Messages.aAN()).Trim();
            if (name.Length == 0)
            {
                continue;
            }
            // When any entry carries the locale marker, the marker attribute alone decides
            // ownership. Without markers, only a matching record whose FirstName equals the entry
            // name counts as the own entry.
            bool isOwnEntry = (hasMarkers ? ColumnFormatter.A(entry, Resources.Messages.aAn()).Trim().Equals(Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase) : matchesRecord && TextEquals(name, record!.FirstName));
            // IsCompact comes from the first entry with a non-empty name. Entries skipped for an
            // empty name do not count.
            if (isFirst)
            {
                totals.IsCompact = isOwnEntry;
                isFirst = false;
            }
            XmlElement? classification = entry.ChildNodes.OfType<XmlElement>().FirstOrDefault(Predicates.Shared.IsClassificationElement);
            // The own entry sets subtitle, visibility and layout. It is then skipped, so it never
            // appears in Sections or Margins.
            if (isOwnEntry)
            {
                if (matchesRecord)
                {
                    totals.DocumentSubtitle = name;
                }
                totals.IsVisible = entry.ChildNodes.OfType<XmlElement>().Any(Predicates.Shared.IsGenreElement);
                if (classification != null)
                {
                    totals.Layout = ColumnFormatter.A(classification, Resources.Messages.Zc()).Trim();
                }
                continue;
            }
            totals.Sections.Add(name);
            totals.Margins.Add((name, ParseNumber(ColumnFormatter.A(entry, Resources.Messages.GT()))));
            XmlElement? format = entry.ChildNodes.OfType<XmlElement>().FirstOrDefault(Predicates.Shared.IsFormatElement);
            string formatText = ((format == null) ? Resources.Messages.s() : ColumnFormatter.A(format, Resources.Messages.zZ()).Trim());
            if (formatText.Length > 0)
            {
                totals.Tokens[name] = formatText;
            }
            string lookupText = ColumnFormatter.A(entry, Resources.Messages.aAO()).Trim();
            if (lookupText.Length > 0 && !lookupText.Contains(Resources.Messages.Ok(), StringComparison.OrdinalIgnoreCase))
            {
                totals.Lookup[name] = lookupText;
            }
            string footerText = ColumnFormatter.A(entry, Resources.Messages.ua()).Trim();
            if (footerText.Length > 0 && !footerText.Contains(Resources.Messages.Ok(), StringComparison.OrdinalIgnoreCase))
            {
                // When several entries have footer text, the last one sets Header, Footer and
                // Watermark.
                totals.Header = name;
                totals.Footer = footerText;
                totals.Watermark = ColumnFormatter.A(entry, Resources.Messages.uc()).Trim();
            }
            if (classification != null)
            {
                XmlElement? status = classification.ChildNodes.OfType<XmlElement>().FirstOrDefault(Predicates.Shared.IsStatusElement);
                double statusValue = ((status == null) ? 0.0 : ParseNumber(ColumnFormatter.A(status, Resources.Messages.lW())));
                // Entries with a zero or missing status value are ignored. Among the rest, the
                // last one wins for Language, Theme and Height.
                if (statusValue != 0.0)
                {
                    totals.Language = name;
                    totals.Theme = ColumnFormatter.A(classification, Resources.Messages.Zc()).Trim();
                    totals.Height = ParseNumber(ColumnFormatter.A(status, Resources.Messages.aAo()));
                }
            }
        }
        // A non-positive Height clears Language but keeps Theme. For example, a status value of 1
        // with a height of 0 leaves Language empty.
        if (totals.Height <= 0.0)
        {
            totals.Language = Resources.Messages.s();
        }
        return totals;
    }
    /// <summary>
    /// Refreshing comes first, so the status check sees the latest registrations. A Complete or
    /// Cancelled status gives an empty result. If every stored pair for the header number matches,
    /// the header's Title is returned. Otherwise the value comes from numbering, and a blank
    /// station name is passed as null.
    /// </summary>
    private static string ResolveValue(string source, string key, DateTime date, InvoiceHeader header)
    {
        RefreshSource(source);
        RecordCodec.ResolutionKind status = RecordCodec.ResolveStatus(source, key);
        if (status == RecordCodec.ResolutionKind.Complete || status == RecordCodec.ResolutionKind.Cancelled)
        {
            return Resources.Messages.s();
        }
        if (AllPairsMatch(source, header.Number))
        {
            return header.Title;
        }
        string anomarlyCode = QueryStationName(source, key);
        // A null result from NextNumber(date) becomes the s() value.
        return RecordCodec.CreateNumbering(source, key, string.IsNullOrWhiteSpace(anomarlyCode) ? null : anomarlyCode).NextNumber(date) ?? Resources.Messages.s();
    }
    private static void RefreshSource(string source)
    {
        string request = BuildRequest(source, Resources.Messages.aAP(), Resources.Messages.aAp());
        try
        {
            // Elements with an empty id are skipped. Each remaining element is merged into the
            // stored document, or into a new one if nothing is stored, and saved back.
            foreach (XmlElement item in ColumnFormatter.A(ColumnFormatter.b(PageFetcher.GetPage(request)), Resources.Messages.aAQ()))
            {
                string id = ColumnFormatter.A(item);
                if (id.Length != 0)
                {
                    RecordCodec.Document document = RecordCodec.LoadRecord(source, id) ?? new RecordCodec.Document();
                    document.Registrations = RecordCodec.ReadXmlRegistrations(item);
                    RecordCodec.SaveRecord(source, id, document);
                }
            }
        }
        catch (PageFetcher.RetryExhaustedException)
        {
            // Only exhausted retries stop the caller. Other failures are logged and swallowed, so
            // ResolveValue carries on with whatever is already stored.
            throw;
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Resources.Messages.aAq(), ex);
        }
    }
    /// <summary>
    /// Compares the first two columns of each row, trimmed and ignoring case. An empty first column
    /// never counts as a match. The result is true only when there is at least one row and every
    /// row matches. For example, 3 rows with 2 matches gives false, and 0 rows gives false.
    /// </summary>
    private static bool AllPairsMatch(string source, string number)
    {
        using Microsoft.Data.Sqlite.SqliteConnection sqliteConnection = SqliteStore.OpenConnection();
        using Microsoft.Data.Sqlite.SqliteCommand sqliteCommand = sqliteConnection.CreateCommand();
        sqliteCommand.CommandText = Resources.Messages.aAR();
        sqliteCommand.Parameters.AddWithValue(Resources.Messages.RF(), source);
        sqliteCommand.Parameters.AddWithValue(Resources.Messages.Sb(), number);
        using Microsoft.Data.Sqlite.SqliteDataReader sqliteDataReader = sqliteCommand.ExecuteReader();
        int total = 0;
        int num = 0;
        while (sqliteDataReader.Read())
        {
            total++;
            string text = sqliteDataReader.GetString(0).Trim();
            string strB = sqliteDataReader.GetString(1).Trim();
            if (text.Length > 0 && text.Equals(strB, StringComparison.OrdinalIgnoreCase))
            {
                num++;
            }
        }
        return total > 0 && num == total;
    }
}
