/*
 * Fetches three rule documents from a remote service for one election key and stops at the first
 * that fails. From what they hold it saves rounding rules per restricted name, a decimal count,
 * fiscal-year dates, name lists and rule flags in the local SQLite database, schedule items, and
 * schedule comments built from a history query. Import is the main entry point. ReadEntries only
 * re-fetches the locale rule document and refreshes schedule start data. Every fetch goes through
 * LoadElectionRulesDoc, which turns an error marker in the response into a message and a null
 * document. NameResolver is static state shared by all calls: when a name list offers a choice,
 * Import asks it to pick, and it keeps only picks found in the lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml;
using App.Accounting;
using App.Strings;
using Ledger;
using Microsoft.Data.Sqlite;

namespace Allocation;

public static class FeedImporter
{
    /// <summary>
    /// Backing field for NameResolver. Being static, one resolver serves every Import call in the
    /// process, and null turns the choice step off.
    /// </summary>
    private static Func<List<string>, List<string>, List<string>, (string sing, string plur, string singShort)> _lastLocaleBeforeTestRule;
    /// <summary>
    /// Gets the singular, plural and short candidate lists and returns one pick for each. A list is
    /// narrowed to the stored name when that name is still offered. A pick that is not in the full
    /// candidate list is ignored.
    /// </summary>
    public static Func<List<string>, List<string>, List<string>, (string sing, string plur, string singShort)> NameResolver
    {
        get => _lastLocaleBeforeTestRule;
        set => _lastLocaleBeforeTestRule = value;
    }

    /// <summary>
    /// Returns a profile whose enabled state says whether the whole import ran. Fetch failures and
    /// exceptions come back as a disabled profile that carries the error text instead of being
    /// thrown.
    /// </summary>
    public static ImportProfile Import(string electionGuid)
    {
        // A null, empty or whitespace-only key throws before any network call; this is the only
        // failure that leaves the method as an exception.
        if (string.IsNullOrWhiteSpace(electionGuid))
        {
            throw new ArgumentException(StringTable.LookupString1670());
        }

        // Created before the try so the catch block can still mark it disabled and return it.
        var result = new ImportProfile();

        try
        {
            // Documents are fetched in a fixed order: national rules, locale rules, locale
            // details. A null document means an error was reported, and the early return means
            // nothing is saved unless all three loaded.
            var xNationalRuleDoc = LoadElectionRulesDoc(BuildNationalRuleUrl(electionGuid), StringTable.LookupString1671(), out var error1);
            if (xNationalRuleDoc == null)
            {
                return FailElectionRuleUpdate(result, error1);
            }

            var xLocaleRuleDoc = LoadElectionRulesDoc(BuildLocaleRuleUrl(electionGuid), StringTable.LookupString1672(), out var error2);
            if (xLocaleRuleDoc == null)
            {
                return FailElectionRuleUpdate(result, error2);
            }

            var xLocaleDetailsDoc = LoadElectionRulesDoc(BuildLocaleInfoUrl(electionGuid), StringTable.LookupString1673(), out var error3);
            if (xLocaleDetailsDoc == null)
            {
                return FailElectionRuleUpdate(result, error3);
            }

            var namesSing = new List<string>();
            var namesPlur = new List<string>();
            var namesSingShort = new List<string>();
            var restrictedNames = new List<string>();
            // Keys ignore case, so restricted names that differ only in case share one rounding
            // entry and the later one overwrites it.
            var roundRules = new Dictionary<string, (string Type, double Value)>(StringComparer.OrdinalIgnoreCase);

            // One pass fills the four lists and the rounding map. The lists keep document order,
            // which matters because the first entry of each becomes the default name below.
            ProcessNationalRuleNodes(xNationalRuleDoc, namesSing, namesPlur, namesSingShort, restrictedNames, roundRules);

            // Saves one rounding per restricted name that carried a number parseable in the
            // invariant culture.
            foreach (var kvp in roundRules)
            {
                RoundingHelper.SaveRounding(electionGuid, kvp.Key, kvp.Value.Type, kvp.Value.Value);
            }

            var specialNameRules = GetSpecialNameRules(xLocaleRuleDoc);
            var localeName = GetLocaleName(xLocaleDetailsDoc);
            var localeCode = GetLocaleCode(xLocaleDetailsDoc);
            // A missing, unparsable or negative code leaves the stored decimal setting as it was.
            if (localeCode.HasValue)
            {
                AmountRounding.SetDecimals(electionGuid, localeCode.Value);
            }

            // Only the first matching locale element supplies fiscal-year dates; the break stops
            // after it, and with no match no dates are saved.
            foreach (XmlElement localeNode in TextHelper.SelectAttributedElements(xLocaleDetailsDoc, StringTable.CachedString642()))
            {
                FiscalYearService.SaveYearDates(electionGuid, TextHelper.GetChildText(localeNode, StringTable.GetString1224()), TextHelper.GetChildText(localeNode, StringTable.GetString1225()));
                break;
            }

            // Each name list is stored with its own tag string. The singular and plural tag
            // strings are the same ones ProcessNationalRuleNodes matches rule tags against.
            AddRulesToDB(electionGuid, namesSing, StringTable.LookupString1674());
            AddRulesToDB(electionGuid, namesPlur, StringTable.LookupString1675());
            AddRulesToDB(electionGuid, namesSingShort, StringTable.LookupString1676());
            // This overload clears the key's earlier rows before inserting. An empty list returns
            // first, so earlier rows survive.
            AddRulesToDB(electionGuid, restrictedNames);
            // Special-name rules follow the same rule: a delete and then inserts, but only when
            // there is at least one rule.
            AddRulesToDB(electionGuid, specialNameRules);
            SaveRuleFlagsToDB(electionGuid, xLocaleRuleDoc);
            // Fetches a fourth document and writes schedule items that RefreshScheduleComments
            // later reads through SelectItem. Its failures are only logged, so Import still
            // succeeds.
            UpdateScheduleItems(electionGuid);
            // Must run before RefreshScheduleComments, which reads the StartDate written here.
            // Swapping the two would build history ranges from the previous import's dates.
            SaveSpecialNameRules(electionGuid, xLocaleRuleDoc);
            RefreshScheduleComments(electionGuid, specialNameRules.Select(r => r.name));

            // The default picks are the first entry of each list, or null when a list is empty.
            var singleName = namesSing.Count > 0 ? namesSing[0] : null;
            var pluralName = namesPlur.Count > 0 ? namesPlur[0] : null;
            var shortName = namesSingShort.Count > 0 ? namesSingShort[0] : null;

            // The resolver is asked only when at least one list offers more than one name and a
            // resolver is set; otherwise the first entries stand.
            if ((namesSing.Count > 1 || namesPlur.Count > 1 || namesSingShort.Count > 1) && NameResolver != null)
            {
                // Each stored value counts only if it is not blank and matches a fresh candidate,
                // ignoring case.
                var existingSingle = GstLedgerHelper.GetCgstLedger(null);
                var existingPlural = GstLedgerHelper.GetSgstLedger(null);
                var existingShort = GstLedgerHelper.GetRoundOffLedger(null);
                var existingLocaleSingleExists = !string.IsNullOrWhiteSpace(existingSingle) &&
                    namesSing.Any(value => value.Equals(existingSingle, StringComparison.OrdinalIgnoreCase));
                var existingLocalePluralExists = !string.IsNullOrWhiteSpace(existingPlural) &&
                    namesPlur.Any(value => value.Equals(existingPlural, StringComparison.OrdinalIgnoreCase));
                var existingLocaleShortExists = !string.IsNullOrWhiteSpace(existingShort) &&
                    namesSingShort.Any(value => value.Equals(existingShort, StringComparison.OrdinalIgnoreCase));

                // When all three stored names are still offered, they are kept and the resolver is
                // never called.
                if (existingLocaleSingleExists && existingLocalePluralExists && existingLocaleShortExists)
                {
                    singleName = existingSingle;
                    pluralName = existingPlural;
                    shortName = existingShort;
                }
                else
                {
                    // The resolver gets the stored name alone when it is still offered, else the
                    // full list, else a one-item fallback from the string table, so it never sees
                    // an empty list. Example: stored singular still offered, no stored plural,
                    // plural candidates A and B; the resolver gets [stored] and [A, B].
                    var preferredSingle = existingLocaleSingleExists
                        ? [existingSingle]
                        : (namesSing.Count > 0 ? namesSing : [StringTable.LookupString1677()]);
                    var preferredPlural = existingLocalePluralExists
                        ? [existingPlural]
                        : (namesPlur.Count > 0 ? namesPlur : [StringTable.LookupString1677()]);
                    var preferredShort = existingLocaleShortExists
                        ? [existingShort]
                        : (namesSingShort.Count > 0 ? namesSingShort : [StringTable.LookupString1677()]);
                    // Each pick is accepted only if ContainsName finds it in the full list. A pick
                    // from a fallback list, or any unknown value, leaves the default first entry.
                    var testResult = NameResolver(preferredSingle, preferredPlural, preferredShort);
                    var sing = testResult.sing;
                    var plur = testResult.plur;
                    var singShort = testResult.singShort;

                    if (ContainsName(namesSing, sing))
                    {
                        singleName = sing;
                    }
                    if (ContainsName(namesPlur, plur))
                    {
                        pluralName = plur;
                    }
                    if (ContainsName(namesSingShort, singShort))
                    {
                        shortName = singShort;
                    }
                }
            }

            // The chosen names and the full candidate lists go onto the profile, and the three
            // lists are also saved as candidates under the same key.
            result.SheetName = singleName;
            result.DateColumn = pluralName;
            result.AmountColumn = shortName;
            result.IncludedLedgers = namesSing;
            result.ExcludedLedgers = namesPlur;
            result.IncludedTaxCodes = namesSingShort;
            result.ExcludedTaxCodes = restrictedNames;
            result.CurrencyCode = localeName;
            GstCandidates.SaveCandidates(electionGuid, namesSing, namesPlur, namesSingShort);
            result.IncludedVouchers = specialNameRules.Select(r => r.name).ToList();
            result.ExcludedVouchers = GetVisibleRuleNames(xLocaleRuleDoc);
            // Builds two maps from the special-name rules: one of vote dates and one of response
            // texts, skipping blank names. GetSpecialNameRules already drops names that repeat
            // ignoring case, so ToDictionary never meets a duplicate key.
            result.ImportTimestamps = specialNameRules.Where(v => !string.IsNullOrWhiteSpace(v.name) && v.VoteDate.HasValue).ToDictionary(v => v.name, v => v.VoteDate.Value, StringComparer.OrdinalIgnoreCase);
            result.ColumnAliases = specialNameRules.Where(v => !string.IsNullOrWhiteSpace(v.name) && !string.IsNullOrWhiteSpace(v.Response)).ToDictionary(v => v.name, v => v.Response, StringComparer.OrdinalIgnoreCase);
            // Set last, so any exception above reaches the catch and leaves the profile disabled.
            result.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // Any exception after the key check is logged and its message goes onto the disabled
            // profile. Writes made before the exception stay in place.
            ServiceGateway.LogError(StringTable.LookupString1678(), ex);
            result.IsEnabled = false;
            result.SourceFile = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Re-fetches only the locale rule document, refreshes each schedule's source, published flag
    /// and start date, and returns the parsed special-name rules. It returns null, not an empty
    /// list, when the fetch fails.
    /// </summary>
    public static List<(string name, string comment, DateTime? VoteDate, string Response)> ReadEntries(string electionGuid)
    {
        var xLocaleRuleDoc = LoadElectionRulesDoc(BuildLocaleRuleUrl(electionGuid), StringTable.LookupString1672(), out var error2);
        if (xLocaleRuleDoc == null)
        {
            ServiceGateway.LogError(StringTable.LookupString1679(), new InvalidOperationException(error2));
            return null;
        }

        SaveSpecialNameRules(electionGuid, xLocaleRuleDoc);
        return GetSpecialNameRules(xLocaleRuleDoc);
    }

    /// <summary>
    /// Merges each named rule from the schedule document into its stored schedule. Items and name
    /// are replaced, other fields of an existing schedule are kept, and a missing schedule starts
    /// new. Errors are logged and never propagate.
    /// </summary>
    private static void UpdateScheduleItems(string electionGuid)
    {
        try
        {
            var xRuleDoc = LoadElectionRulesDoc(BuildScheduleUrl(electionGuid), StringTable.LookupString1680(), out var error);
            if (xRuleDoc == null)
            {
                ServiceGateway.LogError(StringTable.LookupString1681(), new InvalidOperationException(error));
                return;
            }

            foreach (XmlElement ruleNode in TextHelper.SelectAttributedElements(xRuleDoc, StringTable.LookupString1682()))
            {
                var ruleName = ruleNode.GetAttribute(StringTable.DecodedString258()).Trim();
                var schedule = ScheduleStore.LoadSchedule(electionGuid, ruleName) ?? new ScheduleStore.Schedule();
                schedule.Items = ScheduleStore.ReadItems(ruleNode);
                schedule.Name = TextHelper.GetChildText(ruleNode, StringTable.LookupString1683());
                ScheduleStore.SaveSchedule(electionGuid, ruleName, schedule);
            }
        }
        catch (Exception ex)
        {
            ServiceGateway.LogError(StringTable.LookupString1681(), ex);
        }
    }

    /// <summary>
    /// Sets each special-name schedule's comment and end date from its newest history entry. Each
    /// name runs in its own try, so a failed fetch or parse skips only that name.
    /// </summary>
    private static void RefreshScheduleComments(string electionGuid, IEnumerable<string> ruleNames)
    {
        foreach (var ruleName in ruleNames ?? Enumerable.Empty<string>())
        {
            try
            {
                var schedule = ScheduleStore.LoadSchedule(electionGuid, ruleName);
                var item = ScheduleStore.SelectItem(schedule);
                if (schedule == null)
                {
                    continue;
                }

                // Schedules with no flagged item or no start date, or whose name contains a double
                // quote, get their comment and end date reset. They are saved only when there was
                // something to reset.
                if (!ScheduleStore.IsFlagged(item) || !schedule.StartDate.HasValue || ruleName.Contains('"'))
                {
                    if (schedule.Comment.Length > 0 || schedule.EndDate.HasValue)
                    {
                        schedule.Comment = StringTable.DecodedString35();
                        schedule.EndDate = null;
                        ScheduleStore.SaveSchedule(electionGuid, ruleName, schedule);
                    }
                    continue;
                }

                // The time of day is dropped so the range covers whole days.
                var toDate = schedule.StartDate.Value.Date;
                var fromDate = ScheduleStore.GetAdjustedDate(item, toDate);
                // The window is capped at one year. An adjusted date three years back is raised to
                // exactly one year before the start date, while one six months back is kept.
                if (fromDate < toDate.AddYears(-1))
                {
                    fromDate = toDate.AddYears(-1);
                }

                var xHistoryDoc = LoadElectionRulesDoc(BuildHistoryUrl(electionGuid, ruleName, fromDate, toDate), StringTable.LookupString1684(), out var error);
                if (xHistoryDoc == null)
                {
                    ServiceGateway.LogError(StringTable.LookupString1685(), new InvalidOperationException(error));
                    continue;
                }

                // If no entry yields a number, the comment becomes the same default string used
                // for resetting above, and the end date becomes null.
                var latestText = StringTable.DecodedString35();
                DateTime? latestDate = null;
                // Starting at -1 lets item number zero win. Only a strictly larger number replaces
                // the current one, so with numbers 4, 7, 7 the first entry numbered 7 is kept.
                var latestNumber = -1;
                foreach (XmlNode node in xHistoryDoc.SelectNodes(StringTable.LookupString1686()))
                {
                    // Entries whose date fails to parse are skipped, as are those for which
                    // ParseItemNumber returns null.
                    if (node is XmlElement entry && ScheduleStore.TryParseDate(TextHelper.GetChildText(entry, StringTable.DecodedString342()), out var entryDate))
                    {
                        var text = TextHelper.GetChildText(entry, StringTable.GetString1247());
                        var number = ScheduleStore.ParseItemNumber(item, text, entryDate);
                        if (number.HasValue && number.Value > latestNumber)
                        {
                            latestNumber = number.Value;
                            latestText = text;
                            latestDate = entryDate;
                        }
                    }
                }

                schedule.Comment = latestText;
                schedule.EndDate = latestDate;
                ScheduleStore.SaveSchedule(electionGuid, ruleName, schedule);
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.LookupString1685(), ex);
            }
        }
    }

    /// <summary>
    /// Both dates use the same invariant-culture pattern. The rule name is encoded here because
    /// BuildRuleUrl inserts this query segment as it is.
    /// </summary>
    private static string BuildHistoryUrl(string electionGuid, string ruleName, DateTime fromDate, DateTime toDate)
    {
        var fromText = fromDate.ToString(StringTable.GetString920(), CultureInfo.InvariantCulture);
        var toText = toDate.ToString(StringTable.GetString920(), CultureInfo.InvariantCulture);
        return BuildRuleUrl(electionGuid, StringTable.LookupString1687(),
            $"{StringTable.LookupString1688()}{TextHelper.EncodePlaceholders(ruleName)}{StringTable.LookupString1689()}{fromText}{StringTable.LookupString1690()}{toText}{StringTable.LookupString1691()}");
    }

    /// <summary>
    /// Updates source, published flag and start date on each stored schedule from the locale rule
    /// document. Errors are logged and never propagate.
    /// </summary>
    private static void SaveSpecialNameRules(string electionGuid, XmlDocument xLocaleRuleDoc)
    {
        try
        {
            foreach (XmlElement ruleNode in TextHelper.SelectAttributedElements(xLocaleRuleDoc, StringTable.LookupString1682()))
            {
                var ruleName = ruleNode.GetAttribute(StringTable.DecodedString258()).Trim();
                // The count is parsed after a string-table substitution. A count of 0 marks the
                // schedule published with no source and no start date. A positive count sets the
                // source, and the start date when it parses. Unparsable text leaves people at 0
                // but unpublished, because hasPeople is false.
                var hasPeople = int.TryParse(TextHelper.GetChildText(ruleNode, StringTable.LookupString1692()).Replace(StringTable.DecodedString282(), StringTable.DecodedString35()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var people);

                var schedule = ScheduleStore.LoadSchedule(electionGuid, ruleName) ?? new ScheduleStore.Schedule();
                schedule.Source = people > 0 ? TextHelper.GetChildText(ruleNode, StringTable.LookupString1693()) : StringTable.DecodedString35();
                schedule.IsPublished = hasPeople && people == 0;
                // Reset to null whenever the count is not positive or the date fails, so a date
                // from an earlier import does not survive.
                schedule.StartDate = people > 0 && ScheduleStore.TryParseDate(TextHelper.GetChildText(ruleNode, StringTable.LookupString1694()), out var voteDate)
                    ? voteDate
                    : null;
                ScheduleStore.SaveSchedule(electionGuid, ruleName, schedule);
            }
        }
        catch (Exception ex)
        {
            ServiceGateway.LogError(StringTable.LookupString1695(), ex);
        }
    }

    /// <summary>
    /// Sorts each national rule into the name lists. The three checks are independent, so one rule
    /// can land in several lists. Duplicates are filtered with case-sensitive Contains.
    /// </summary>
    private static void ProcessNationalRuleNodes(XmlDocument xNationalRuleDoc, List<string> namesSing, List<string> namesPlur,
        List<string> namesSingShort, List<string> restrictedNames, Dictionary<string, (string Type, double Value)> roundRules = null)
    {
        foreach (XmlElement ruleNode in TextHelper.SelectAttributedElements(xNationalRuleDoc, StringTable.GetString1372()))
        {
            var ruleName = ruleNode.GetAttribute(StringTable.DecodedString258()).Trim();

            if (TextHelper.GetChildText(ruleNode, StringTable.LookupString1712()).Equals(StringTable.LookupString1713(), StringComparison.OrdinalIgnoreCase))
            {
                // The tag is uppercased. Singular needs an exact match, while plural accepts
                // either of two substrings. Because of the else, a tag that matches singular never
                // also counts as plural.
                var tag = TextHelper.GetChildText(ruleNode, StringTable.LookupString1714()).ToUpperInvariant();
                if (tag == StringTable.LookupString1674() && !namesSing.Contains(ruleName))
                {
                    namesSing.Add(ruleName);
                }
                else if (tag.Contains(StringTable.LookupString1675()) || tag.Contains(StringTable.LookupString1715()))
                {
                    if (!namesPlur.Contains(ruleName))
                    {
                        namesPlur.Add(ruleName);
                    }
                }
            }

            if (TextHelper.GetChildText(ruleNode, StringTable.LookupString1716()).Equals(StringTable.LookupString1717(), StringComparison.OrdinalIgnoreCase))
            {
                if (!restrictedNames.Contains(ruleName))
                {
                    restrictedNames.Add(ruleName);
                    // Only the first time a restricted name appears can it set a rounding rule. A
                    // number that fails invariant parsing leaves the name restricted but with no
                    // rounding. Passing a null map skips rounding collection.
                    if (roundRules != null && double.TryParse(TextHelper.GetChildText(ruleNode, StringTable.LookupString1718()), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    {
                        roundRules[ruleName] = (TextHelper.GetChildText(ruleNode, StringTable.LookupString1719()), value);
                    }
                }
            }

            if (TextHelper.GetChildText(ruleNode, StringTable.LookupString1720()).Equals(StringTable.DecodedString280(), StringComparison.OrdinalIgnoreCase) && !namesSingShort.Contains(ruleName))
            {
                namesSingShort.Add(ruleName);
            }
        }
    }

    /// <summary>
    /// Builds one tuple per distinct rule name, keeping the first occurrence and ignoring case. The
    /// comment prefers one child's text and falls back to another child when the first is empty.
    /// </summary>
    private static List<(string name, string comment, DateTime? VoteDate, string Response)> GetSpecialNameRules(XmlDocument xLocaleRuleDoc)
    {
        var specialNameRules = new List<(string name, string comment, DateTime? VoteDate, string Response)>();

        foreach (XmlElement ruleNode in TextHelper.SelectAttributedElements(xLocaleRuleDoc, StringTable.LookupString1682()))
        {
            var ruleName = ruleNode.GetAttribute(StringTable.DecodedString258()).Trim();
            if (specialNameRules.Any(r => r.name.Equals(ruleName, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // The result is ignored: an unparsable count leaves people at 0, so the rule is
            // treated as not phased and gets no vote date or response.
            int.TryParse(TextHelper.GetChildText(ruleNode, StringTable.LookupString1692()).Replace(StringTable.DecodedString282(), StringTable.DecodedString35()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var people);
            var isPhasedRule = people > 0;
            DateTime? voteDate = null;
            if (isPhasedRule)
            {
                // Tries the strict ScheduleStore parse first, then ParseLooseDate on a different
                // child. If both fail, the date is null.
                voteDate = ScheduleStore.TryParseDate(TextHelper.GetChildText(ruleNode, StringTable.LookupString1694()), out var parsedVoteDate)
                    ? parsedVoteDate
                    : ParseLooseDate(TextHelper.GetChildText(ruleNode, StringTable.LookupString1721()));
            }
            var response = TextHelper.GetChildText(ruleNode, StringTable.LookupString1722());
            specialNameRules.Add((ruleName, response.Length > 0 ? response : TextHelper.GetChildText(ruleNode, StringTable.DecodedString260()), voteDate, isPhasedRule ? TextHelper.GetChildText(ruleNode, StringTable.LookupString1693()) : StringTable.DecodedString35()));
        }

        return specialNameRules;
    }

    /// <summary>
    /// Returns the names of locale rules whose child text matches one string-table value, ignoring
    /// case. Document order and duplicates are kept.
    /// </summary>
    private static List<string> GetVisibleRuleNames(XmlDocument xLocaleRuleDoc)
    {
        return TextHelper.SelectAttributedElements(xLocaleRuleDoc, StringTable.LookupString1682())
            .Where(ruleNode => TextHelper.GetChildText(ruleNode, StringTable.GetString4431()).Equals(StringTable.DecodedString280(), StringComparison.OrdinalIgnoreCase))
            .Select(ruleNode => ruleNode.GetAttribute(StringTable.DecodedString258()).Trim())
            .ToList();
    }

    /// <summary>
    /// One command is reused for every rule. The key is bound once, and only the name, comment and
    /// flag values change per row.
    /// </summary>
    private static void SaveRuleFlagsToDB(string electionGuid, XmlDocument xLocaleRuleDoc)
    {
        using var conn = LocalDatabase.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = StringTable.LookupString1723();
        cmd.Parameters.AddWithValue(StringTable.DecodedString185(), electionGuid);
        var nameParameter = cmd.Parameters.Add(StringTable.GetString1093(), SqliteType.Text);
        var commentParameter = cmd.Parameters.Add(StringTable.DecodedString232(), SqliteType.Text);
        var flagParameter = cmd.Parameters.Add(StringTable.LookupString1724(), SqliteType.Integer);

        foreach (XmlElement ruleNode in TextHelper.SelectAttributedElements(xLocaleRuleDoc, StringTable.LookupString1682()))
        {
            var isVisible = TextHelper.GetChildText(ruleNode, StringTable.LookupString1725()).Equals(StringTable.DecodedString280(), StringComparison.OrdinalIgnoreCase);
            nameParameter.Value = ruleNode.GetAttribute(StringTable.DecodedString258()).Trim();
            // The comment is filled only for visible rules. The flag is 0 only when the child
            // equals one string-table value ignoring case; otherwise it is 1.
            commentParameter.Value = isVisible ? TextHelper.GetChildText(ruleNode, StringTable.LookupString1726()) : StringTable.DecodedString35();
            flagParameter.Value = !TextHelper.GetChildText(ruleNode, StringTable.LookupString1727()).Equals(StringTable.CachedString551(), StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Tries the listed exact formats in the invariant culture first. It then falls back to a
    /// general parse, which uses the machine's current culture. Null or blank input returns null.
    /// </summary>
    private static DateTime? ParseLooseDate(string value)
    {
        value = (value ?? StringTable.DecodedString35()).Trim();
        if (value.Length == 0)
        {
            return null;
        }

        var formats = new[]
        {
            StringTable.DecodedString167(),
            StringTable.DecodedString106(),
            StringTable.DecodedString55(),
            StringTable.GetString913(),
            StringTable.GetString923(),
            StringTable.GetString922(),
            StringTable.GetString914(),
            StringTable.GetString920(),
            StringTable.LookupString1728(),
            StringTable.GetString928()
        };

        if (DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exactDate))
        {
            return exactDate;
        }

        if (DateTime.TryParse(value, out var parsedDate))
        {
            return parsedDate;
        }

        return null;
    }

    /// <summary>
    /// Runs one insert per name with the given tag and rebuilds the parameters on each pass. No
    /// separate delete statement runs here, and an empty list executes nothing.
    /// </summary>
    private static void AddRulesToDB(string electionGuid, List<string> namesList, string tag)
    {
        using var conn = LocalDatabase.OpenConnection();
        using var cmd = conn.CreateCommand();
        foreach (var name in namesList)
        {
            cmd.CommandText = StringTable.LookupString1729();
            cmd.Parameters.Clear();

            cmd.Parameters.AddWithValue(StringTable.DecodedString44(), electionGuid);
            cmd.Parameters.AddWithValue(StringTable.DecodedString286(), name);
            cmd.Parameters.AddWithValue(StringTable.DecodedString46(), tag);

            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Deletes the key's existing rows, then inserts each name. A null or empty list returns before
    /// the delete.
    /// </summary>
    private static void AddRulesToDB(string electionGuid, List<string> namesList)
    {
        using var conn = LocalDatabase.OpenConnection();
        using var cmd = conn.CreateCommand();
        if (namesList == null || namesList.Count == 0)
        {
            return;
        }

        cmd.CommandText = StringTable.LookupString1730();
        cmd.Parameters.AddWithValue(StringTable.DecodedString44(), electionGuid);
        cmd.ExecuteNonQuery();

        foreach (var name in namesList)
        {
            cmd.CommandText = StringTable.GetString1731();
            cmd.Parameters.Clear();

            cmd.Parameters.AddWithValue(StringTable.DecodedString44(), electionGuid);
            cmd.Parameters.AddWithValue(StringTable.DecodedString286(), name);

            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Same pattern as the name-list overload, but each row also stores the rule's comment, with
    /// null saved as the default string.
    /// </summary>
    private static void AddRulesToDB(string electionGuid, List<(string name, string comment, DateTime? VoteDate, string Response)> specialNameRules)
    {
        if (specialNameRules == null || specialNameRules.Count == 0)
        {
            return;
        }

        using var conn = LocalDatabase.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = StringTable.GetString1732();
        cmd.Parameters.AddWithValue(StringTable.DecodedString185(), electionGuid);
        cmd.ExecuteNonQuery();

        foreach (var specialNameRule in specialNameRules)
        {
            var name = specialNameRule.name;
            var comment = specialNameRule.comment;

            cmd.CommandText = StringTable.GetString1733();
            cmd.Parameters.Clear();

            cmd.Parameters.AddWithValue(StringTable.DecodedString44(), electionGuid);
            cmd.Parameters.AddWithValue(StringTable.DecodedString286(), name);
            cmd.Parameters.AddWithValue(StringTable.DecodedString288(), comment ?? StringTable.DecodedString35());

            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Matches ignoring case. A blank pick always fails, so a resolver returning null or whitespace
    /// keeps the default. names must not be null.
    /// </summary>
    internal static bool ContainsName(List<string> names, string sing)
    {
        return !string.IsNullOrWhiteSpace(sing) && names.Any(value => value.Equals(sing, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the same profile so callers can return it directly. The error is logged wrapped in
    /// an exception so the log gets the same shape as real failures.
    /// </summary>
    private static ImportProfile FailElectionRuleUpdate(ImportProfile result, string error)
    {
        result.IsEnabled = false;
        result.SourceFile = error;
        ServiceGateway.LogError(StringTable.LookupString1678(), new InvalidOperationException(error));
        return result;
    }

    /// <summary>
    /// Fetches with the gateway's default timeout and checks the raw text for an error marker
    /// before parsing. On error it returns null with a message built from the document label and
    /// the extracted text.
    /// </summary>
    private static XmlDocument LoadElectionRulesDoc(string url, string ruleType, out string error)
    {
        var xml = ServiceGateway.SendWithDefaultTimeout(url);
        var xmlError = GetErrorText(xml);
        if (xmlError.Length > 0)
        {
            error = StringTable.LookupString1696() + ruleType + StringTable.LookupString1697() + xmlError;
            return null;
        }

        error = StringTable.DecodedString35();
        return TextHelper.ParseXml(xml);
    }

    /// <summary>
    /// A blank response gets its own message. Otherwise the text between the start marker and the
    /// end marker is HTML-decoded and trimmed. Example: marker at index 10 with length 7 and end
    /// marker at 30 takes 13 characters starting at 17.
    /// </summary>
    private static string GetErrorText(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return StringTable.LookupString1698();
        }

        var errorStart = xml.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase);
        if (errorStart < 0)
        {
            return StringTable.DecodedString35();
        }

        errorStart += StringTable.DecodedString254().Length;

        var errorEnd = xml.IndexOf(StringTable.LookupString1699(), errorStart, StringComparison.OrdinalIgnoreCase);
        // A missing end marker, or one that ends the match immediately, gives an empty slice. An
        // empty slice or one that is empty after trimming returns a separate string-table message.
        var error = errorEnd > errorStart
            ? xml.Substring(errorStart, errorEnd - errorStart)
            : StringTable.DecodedString35();
        error = WebUtility.HtmlDecode(error).Trim();

        if (error.Length <= 0)
        {
            return StringTable.LookupString1700();
        }

        return error;
    }

    /// <summary>
    /// Joins fixed pieces, the relative path, the encoded key and the query segment. Only the key
    /// is encoded here, so callers must encode any text they put in the segment.
    /// </summary>
    private static string BuildRuleUrl(string electionGuid, string relativePath, string ruleType)
    {
        return $"{StringTable.LookupString1701()}{relativePath}{StringTable.LookupString1702()}{TextHelper.EncodePlaceholders(electionGuid)}{StringTable.LookupString1703()}{ruleType}{StringTable.GetString1349()}";
    }

    /// <summary>
    /// The four builders differ only in the path and query strings taken from the string table.
    /// </summary>
    private static string BuildNationalRuleUrl(string electionGuid)
    {
        return BuildRuleUrl(electionGuid, StringTable.LookupString1704(), StringTable.LookupString1705());
    }

    private static string BuildLocaleRuleUrl(string electionGuid)
    {
        return BuildRuleUrl(electionGuid, StringTable.LookupString1706(), StringTable.LookupString1707());
    }

    private static string BuildScheduleUrl(string electionGuid)
    {
        return BuildRuleUrl(electionGuid, StringTable.LookupString1708(), StringTable.LookupString1709());
    }

    private static string BuildLocaleInfoUrl(string electionGuid)
    {
        return BuildRuleUrl(electionGuid, StringTable.LookupString1710(), StringTable.LookupString1711());
    }

    /// <summary>
    /// Reads only the first locale element. With none, it returns the default string.
    /// </summary>
    private static string GetLocaleName(XmlDocument xLocaleDetailsDoc)
    {
        foreach (XmlElement localeNode in TextHelper.SelectAttributedElements(xLocaleDetailsDoc, StringTable.CachedString642()))
        {
            return TextHelper.GetChildText(localeNode, StringTable.GetString1264());
        }

        return StringTable.DecodedString35();
    }

    /// <summary>
    /// Only the first locale element is read, so if its code is unparsable or negative the result
    /// is null even when later elements hold valid codes. The parse uses the current culture.
    /// </summary>
    private static int? GetLocaleCode(XmlDocument xLocaleDetailsDoc)
    {
        foreach (XmlElement localeNode in TextHelper.SelectAttributedElements(xLocaleDetailsDoc, StringTable.CachedString642()))
        {
            if (!int.TryParse(TextHelper.GetChildText(localeNode, StringTable.LookupString1504()), out var localeCode) || localeCode < 0)
            {
                return null;
            }

            return localeCode;
        }

        return null;
    }
}
