/*
 * Combines a local SQLite store with XML responses fetched through PageFetcher to answer
 * reconciliation questions. Database lookups resolve names through an alias query, read stored
 * codes and registrations, and choose at most one candidate code, returning null or a fixed
 * fallback when the choice is not unique. Server calls build a request, treat a blank response or
 * one containing a fixed marker as having no data, then parse the XML and walk nested child
 * elements to build result objects or totals. Each database method opens and disposes its own
 * connection, except ResolveAlias, which runs on the caller's. Station listings are cached per
 * company for five minutes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Data.Sqlite;
using Reporting2;
using WebHost;

namespace Reconciliation
{
    public static partial class ReportBuilder2
    {
        /// <summary>
        /// Searches the caller's group first and then a fixed second group, and returns as soon as
        /// one group yields any matched or partial entry. Found means something matched, and
        /// Preferred means accepted pairs outnumber partial entries. Key is the first key mapped
        /// from an accepted pair and may stay null. A database error is logged and gives (false,
        /// false, null).
        /// </summary>
        static (bool Found, bool Preferred, string Key) ResolveStationMatch(string companyId, string groupKey, HashSet<string> keys)
        {
            var holder = new ValuePredicateHolder();
            // The known values compare case-insensitively, and a null candidate list gives an
            // empty set, so no pair is accepted.
            holder.KnownValues = new HashSet<string>(GstCandidateStore.GetRoundOffCandidates(companyId) ?? [], StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var group in new[] { groupKey, Resources.Messages.s() })
                {
                    using var connection = SqliteStore.OpenConnection();
                    using var command = connection.CreateCommand();
                    // The number placed into the query text is 20 when the group is non-empty and
                    // 60 otherwise.
                    command.CommandText = $"{Resources.Messages.aAr()}{(group?.Length > 0 ? 20 : 60)}{Resources.Messages.aAS()}";
                    command.Parameters.AddWithValue(Resources.Messages.RF(), companyId);
                    command.Parameters.AddWithValue(Resources.Messages.Sb(), group ?? Resources.Messages.s());
                    var entries = new List<(string Key, string Text, List<(string Name, double Value)> Items)>();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var key = reader.GetString(0);
                            // Rows are grouped only while the same key repeats on consecutive
                            // rows. If a key appears again after a different one, a separate entry
                            // starts, so this relies on the query returning rows ordered by key.
                            if (entries.Count == 0 || entries[^1].Key != key)
                                entries.Add((key, reader.IsDBNull(1) ? Resources.Messages.s() : reader.GetString(1), []));
                            // A null name column becomes the fallback text, and a null value
                            // column becomes 0.
                            entries[^1].Items.Add((reader.IsDBNull(2) ? Resources.Messages.s() : reader.GetString(2), reader.IsDBNull(3) ? 0 : reader.GetDouble(3)));
                        }
                    }
                    var matched = 0;
                    var partial = 0;
                    string firstKey = null;
                    foreach (var entry in entries)
                    {
                        var matcher = new SearchTextMatcher();
                        matcher.SearchText = entry.Text;
                        var items = entry.Items;
                        var hit = items.FirstOrDefault(holder.IsAcceptedPair);
                        // FirstOrDefault on a tuple list returns a tuple whose Name is null when
                        // nothing is accepted, so a null Name means no hit.
                        if (hit.Name != null)
                        {
                            matched++;
                            // Only the first accepted pair across all entries sets the key, and
                            // later hits only raise the count.
                            firstKey ??= FindFirstKey(keys, new[] { hit.Name });
                            continue;
                        }
                        // An entry with no accepted pair counts as partial when IsNonIntegral
                        // reports the summed rate of its text-matching items.
                        if (IsNonIntegral(items.Where(matcher.MatchesSearchText).Sum(Predicates.Shared.PairRate))) partial++;
                    }
                    // Example: 2 matched and 1 partial gives (true, true, key), while 1 and 1
                    // gives (true, false, key) because the counts must differ.
                    if (matched + partial > 0) return (true, matched > partial, firstKey);
                }
            }
            catch (Exception ex) { PageFetcher.LogError(Resources.Messages.aAs(), ex); }
            return (false, false, null);
        }
        static string QueryStationName(string companyId, string code)
        {
            using var connection = SqliteStore.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = Resources.Messages.aAT();
            command.Parameters.AddWithValue(Resources.Messages.RF(), companyId);
            command.Parameters.AddWithValue(Resources.Messages.Rf(), code);
            // A non-string scalar, such as no row or a database null, becomes the fallback value
            // instead of null.
            return command.ExecuteScalar() as string ?? Resources.Messages.s();
        }
        /// <summary>
        /// Uses the caller's open connection and does not dispose it. Any failure, or a result that
        /// is not a string, falls back to the trimmed input name, so the method never throws.
        /// </summary>
        internal static string ResolveAlias(SqliteConnection connection, string companyId, string name)
        {
            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = Resources.Messages.aAt();
                command.Parameters.AddWithValue(Resources.Messages.RF(), companyId);
                command.Parameters.AddWithValue(Resources.Messages.Sb(), (name ?? Resources.Messages.s()).Trim());
                if (command.ExecuteScalar() is not string alias) alias = (name ?? Resources.Messages.s()).Trim();
                return alias;
            }
            catch { return (name ?? Resources.Messages.s()).Trim(); }
        }
        /// <summary>
        /// Returns null when no row exists. Otherwise it returns the first two columns and a parsed
        /// stamp, which is DateTime.MinValue when the text does not fit the exact format.
        /// </summary>
        internal static (string, string, DateTime)? ReadLatestStamp(string companyId, string name, string kind)
        {
            using var connection = SqliteStore.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = Resources.Messages.aAU();
            command.Parameters.AddWithValue(Resources.Messages.RF(), companyId);
            // The alias is resolved on this same connection before the main query runs, so the
            // lookup is by the stored alias and not the raw name.
            command.Parameters.AddWithValue(Resources.Messages.Sb(), ResolveAlias(connection, companyId, name));
            command.Parameters.AddWithValue(Resources.Messages.VU(), (kind ?? Resources.Messages.s()).Trim());
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            DateTime.TryParseExact(reader.GetString(2), Resources.Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamp);
            return (reader.GetString(0), reader.GetString(1), stamp);
        }
        public static double? GetRainfallTotal(string companyId, string filterName, string matchName, DateTime from, DateTime to) => GetRainfallTotalAndPeak(companyId, filterName, matchName, from, to, out _);
        /// <summary>
        /// Peak is the largest absolute total of any single voucher. Example: voucher totals 100,
        /// -250 and 30 give a total of -120 and a peak of 250. Peak stays 0 when null is returned
        /// or there are no vouchers.
        /// </summary>
        public static double? GetRainfallTotalAndPeak(string companyId, string filterName, string matchName, DateTime from, DateTime to, out double peak)
        {
            peak = 0;
            // The filter name is concatenated directly into the filter text, so a name containing
            // a double quote returns null before any request is built.
            if ((filterName ?? Resources.Messages.s()).Contains('"')) return null;
            string filter;
            string response;
            // Both range ends use the same date format string as the request range passed below.
            filter = Resources.Messages.aAu()
                   + from.ToString(Resources.Messages.BB(), CultureInfo.InvariantCulture)
                   + Resources.Messages.aAV()
                   + to.ToString(Resources.Messages.BB(), CultureInfo.InvariantCulture)
                   + Resources.Messages.aAv()
                   + filterName
                   + Resources.Messages.bg();
            response = PageFetcher.GetPage(BuildDateRangeRequest(companyId, Resources.Messages.aAW(),
                    Resources.Messages.aAw() + ColumnFormatter.C(filter) + Resources.Messages.Tv(), from, to));
            if (string.IsNullOrWhiteSpace(response) || response.IndexOf(Resources.Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0) return null;
            var document = ColumnFormatter.b(response);
            var total = 0d;
            foreach (XmlElement voucher in document.GetElementsByTagName(Resources.Messages.TW()).OfType<XmlElement>())
            {
                // A voucher is skipped entirely when either of two attributes equals the fixed
                // value, compared case-insensitively.
                if (ColumnFormatter.A(voucher, Resources.Messages.Tx()).Equals(Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase) || ColumnFormatter.A(voucher, Resources.Messages.TY()).Equals(Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase)) continue;
                var voucherTotal = 0d;
                foreach (var section in voucher.ChildNodes.OfType<XmlElement>().Where(Predicates.Shared.IsLabelElement))
                {
                    foreach (var entry in section.ChildNodes.OfType<XmlElement>().Where(Predicates.Shared.IsCategoryElement))
                    {
                        // Only entries whose name equals matchName contribute. Within those, only
                        // lines whose attribute equals a fixed value are summed.
                        if (!TextEquals(ColumnFormatter.c(ColumnFormatter.A(entry, Resources.Messages.Zc())), matchName)) continue;
                        foreach (var line in entry.ChildNodes.OfType<XmlElement>().Where(Predicates.Shared.IsTagElement))
                        {
                            if (!TextEquals(ColumnFormatter.A(line, Resources.Messages.aAX()), Resources.Messages.aAx())) continue;
                            voucherTotal += ParseNumber(ColumnFormatter.A(line, Resources.Messages.aAY()));
                        }
                    }
                }
                total += voucherTotal;
                // The peak uses the voucher total after all of its lines are summed, not
                // individual line amounts.
                peak = Math.Max(peak, Math.Abs(voucherTotal));
            }
            return total;
        }
        /// <summary>
        /// Returns null when the service check fails, when the request fails, or when the response
        /// is empty or flagged. RetryExhaustedException propagates to the caller.
        /// </summary>
        public static List<Adjustment2> GetStations(string companyId)
        {
            // This check runs before the cache, so cached data is not returned while the service
            // is unavailable.
            if (!IsServiceAvailable()) return null;
            // A cached list younger than five minutes is returned as the same list object that is
            // stored in the cache.
            lock (cachedEntries) if (cachedEntries.TryGetValue(companyId, out var cached) && DateTime.UtcNow - cached.Item1 < TimeSpan.FromMinutes(5)) return cached.Item2;
            var request = BuildRequest(companyId, Resources.Messages.aAy(), Resources.Messages.aAZ());
            string response;
            try { response = PageFetcher.GetPage(request); }
            catch (PageFetcher.RetryExhaustedException) { throw; }
            catch (Exception ex) { PageFetcher.LogError(Resources.Messages.aAz(), ex); return null; }
            // Failed or flagged responses are not cached, so the next call issues the request
            // again.
            if (string.IsNullOrWhiteSpace(response) || response.IndexOf(Resources.Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0) return null;
            var result = new List<Adjustment2>();
            foreach (var element in ColumnFormatter.A(ColumnFormatter.b(response), Resources.Messages.aaA()))
            {
                // IsCurrent is true unless the attribute equals the fixed value, so a missing
                // attribute also counts as current.
                var station = new Adjustment2 { Source = ColumnFormatter.A(element), IsLoaded = HasFlagValue(element, Resources.Messages.aaa()), IsCurrent = !ColumnFormatter.A(element, Resources.Messages.aaB()).Equals(Resources.Messages.hs(), StringComparison.OrdinalIgnoreCase) };
                foreach (var rateElement in element.ChildNodes.OfType<XmlElement>().Where(Predicates.Shared.IsDescriptionElement))
                {
                    // An unparseable date leaves DateTime.MinValue on the rate instead of skipping
                    // it.
                    DateTime.TryParseExact(ColumnFormatter.A(rateElement, Resources.Messages.aab()), Resources.Messages.BU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date);
                    // Average and Median are stored as absolute values, while Opening, Closing,
                    // High and Low keep their sign.
                    station.Entries.Add(new PeriodRate { Date = date, Note = ColumnFormatter.c(ColumnFormatter.A(rateElement, Resources.Messages.aaC())), Opening = ParseNumber(ColumnFormatter.A(rateElement, Resources.Messages.aac())), Closing = ParseNumber(ColumnFormatter.A(rateElement, Resources.Messages.aaD())), High = ParseNumber(ColumnFormatter.A(rateElement, Resources.Messages.aad())), Low = ParseNumber(ColumnFormatter.A(rateElement, Resources.Messages.aaE())), Average = Math.Abs(ParseNumber(ColumnFormatter.A(rateElement, Resources.Messages.aae()))), Median = Math.Abs(ParseNumber(ColumnFormatter.A(rateElement, Resources.Messages.aaF()))), IsHoliday = HasFlagValue(rateElement, Resources.Messages.aaf()), IsWeekend = HasFlagValue(rateElement, Resources.Messages.aaG()), IsAdjusted = HasFlagValue(rateElement, Resources.Messages.aag()) });
                }
                // Stations whose source text is empty are dropped but still parsed.
                if (station.Source.Length > 0) result.Add(station);
            }
            // Only successful parses are stored, replacing any earlier entry for the company.
            lock (cachedEntries) cachedEntries[companyId] = (DateTime.UtcNow, result);
            return result;
        }
        static bool IsServiceAvailable()
        {
            // The base URL must parse and point to a loopback address. A malformed URL gives false
            // instead of throwing.
            try { if (!new Uri(PageFetcher.BaseUrl).IsLoopback) return false; } catch { return false; }
            var match = Regex.Match(UsageReporter.ProcessPath ?? Resources.Messages.s(), Resources.Messages.aaH());
            if (!match.Success) return false;
            var major = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            var minor = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            // Example: version groups 7.0 give false, while 7.1 and 8.0 give true.
            return major > 7 || major == 7 && minor >= 1;
        }
        /// <summary>
        /// Returns an empty dictionary without any request when no usable names remain, but returns
        /// null on a failed or flagged response, so callers can tell "nothing asked" from "request
        /// failed".
        /// </summary>
        static Dictionary<string, TaxRate> FetchSiteDetails(string companyId, IEnumerable<string> names)
        {
            // Names are deduplicated case-insensitively before being joined, so each appears once
            // in the filter.
            var wanted = names.Where(Predicates.Shared.IsTextClean).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var result = new Dictionary<string, TaxRate>(StringComparer.OrdinalIgnoreCase);
            if (wanted.Count == 0) return result;
            var filter = string.Join(Resources.Messages.TV(), wanted.Select(Predicates.Shared.WrapAsSearchTerm));
            var request = BuildRequest(companyId, Resources.Messages.aah(), Resources.Messages.aaI() + ColumnFormatter.C(filter) + Resources.Messages.Tv());
            string response;
            try { response = PageFetcher.GetPage(request); }
            catch (PageFetcher.RetryExhaustedException) { throw; }
            catch (Exception ex) { PageFetcher.LogError(Resources.Messages.aai(), ex); return null; }
            if (string.IsNullOrWhiteSpace(response) || response.IndexOf(Resources.Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0) return null;
            foreach (var element in ColumnFormatter.A(ColumnFormatter.b(response), Resources.Messages.IK()))
            {
                // Keys keeps only heading values that pass IsUsableCode.
                var rate = new TaxRate { IsExcluded = ColumnFormatter.A(element, Resources.Messages.zy()).Equals(Resources.Messages.Ef(), StringComparison.OrdinalIgnoreCase), Name = ColumnFormatter.c(ColumnFormatter.A(element, Resources.Messages.aaJ())), Description = ColumnFormatter.c(ColumnFormatter.A(element, Resources.Messages.aaj())), Kind = ColumnFormatter.c(ColumnFormatter.A(element, Resources.Messages.yN())), Keys = element.ChildNodes.OfType<XmlElement>().Where(Predicates.Shared.IsHeadingElement).Select(Predicates.Shared.ElementMappedValue).Where(v => IsUsableCode(v)).ToList() };
                foreach (var section in element.ChildNodes.OfType<XmlElement>().Where(Predicates.Shared.IsNoteTypeElement))
                {
                    var code = ColumnFormatter.c(ColumnFormatter.A(section, Resources.Messages.zZ()));
                    // Every window in a section shares that section's code. Limit is stored as an
                    // absolute value.
                    foreach (var window in section.ChildNodes.OfType<XmlElement>().Where(Predicates.Shared.IsKindElement))
                        rate.Windows.Add(new ActivePeriod { Code = code, Name = ColumnFormatter.c(ColumnFormatter.A(window, Resources.Messages.aaK())), Tag = ColumnFormatter.c(ColumnFormatter.A(window, Resources.Messages.aak())), Start = ReadDateAttribute(window, Resources.Messages.aaL()), End = ReadDateAttribute(window, Resources.Messages.aal()), Weight = ParseNumber(ColumnFormatter.A(window, Resources.Messages.aaM())), Limit = Math.Abs(ParseNumber(ColumnFormatter.A(window, Resources.Messages.aam()))) });
                }
                foreach (var flag in element.ChildNodes.OfType<XmlElement>().Where(Predicates.Shared.IsFlagElement))
                {
                    var value = ColumnFormatter.c(ColumnFormatter.A(flag, Resources.Messages.zZ()));
                    // The fixed value sets MatchAll instead of being added as an exclusion. Other
                    // usable values become exclusions.
                    if (TextEquals(value, Resources.Messages.aaN())) rate.MatchAll = true;
                    else if (IsUsableCode(value)) rate.Exclusions.Add(value);
                }
                // Results are keyed by the value read from each element, so a later element with
                // the same key, ignoring case, overwrites an earlier one.
                result[ColumnFormatter.A(element)] = rate;
            }
            return result;
        }
        static bool IsPlaceholder(string value) => TextEquals((value ?? Resources.Messages.s()).Trim('\u0004', ' '), Resources.Messages.Ok());
        static string NormalizeName(string value) => IsPlaceholder(value) ? Resources.Messages.Zu() : ColumnFormatter.C(value ?? Resources.Messages.s());
        static bool IsUsableCode(string code)
        {
            var matcher = new SearchTermMatcher { SearchTerm = code };
            // A code is rejected when it is blank, or when the matcher reports a hit for any of
            // the five fixed values.
            return !string.IsNullOrWhiteSpace(matcher.SearchTerm) && !(new[] { Resources.Messages.aan(), Resources.Messages.Ok(), Resources.Messages.aaO(), Resources.Messages.aaN(), Resources.Messages.aao() }).Any(matcher.ContainsSearchTerm);
        }
        /// <summary>
        /// Returns a code only when exactly one distinct usable code exists, ignoring case.
        /// Example: ["A1", "a1"] gives "A1", and ["A1", "B2"] gives null.
        /// </summary>
        static string PickSingleCode(IEnumerable<string> codes)
        {
            var distinct = (codes ?? Enumerable.Empty<string>()).Where(v => IsUsableCode(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return distinct.Count == 1 ? distinct[0] : null;
        }
        /// <summary>
        /// A non-blank code is judged by the regex alone and the number is ignored. Otherwise the
        /// number must be 10 characters long with P or H, in either case, at index 3, and a null
        /// number gives false.
        /// </summary>
        static bool IsCodeFormat(string code, string number) => !string.IsNullOrWhiteSpace(code) ? Regex.IsMatch(code, Resources.Messages.aaP(), RegexOptions.IgnoreCase) : number?.Length == 10 && char.ToUpperInvariant(number[3]) is 'P' or 'H';
        static string LookupCodeByName(string companyId, string name)
        {
            try
            {
                using var connection = SqliteStore.OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = Resources.Messages.aap();
                command.Parameters.AddWithValue(Resources.Messages.RF(), companyId);
                command.Parameters.AddWithValue(Resources.Messages.Sb(), name);
                using var reader = command.ExecuteReader();
                // Unlike FindMatchingCode, a missing row or an error gives the fallback value
                // instead of null.
                if (!reader.Read()) return Resources.Messages.s();
                var code = reader.GetString(0).Trim().ToUpperInvariant();
                var registration = reader.GetString(1).Trim().ToUpperInvariant();
                // The stored code wins when it fits the pattern. Otherwise a 15-character
                // registration is tried by taking the 10 characters from index 2, that is
                // positions 3 through 12.
                return MatchesPattern(code) ? code : registration.Length == 15 && MatchesPattern(registration.Substring(2, 10)) ? registration.Substring(2, 10) : Resources.Messages.s();
            }
            catch { return Resources.Messages.s(); }
        }
        /// <summary>
        /// Only labelled codes are considered. A single code matching the target wins. If none
        /// match and exactly one is unlinked, that one is used. Two or more matches give null.
        /// </summary>
        static string ChooseBestCandidate(string target, List<ChargeCode> codes, HashSet<string> keys)
        {
            var matcher = new TargetTextFieldMatcher { TargetText = target };
            var labelled = codes.Where(Predicates.Shared.IsFieldLabelled).ToList();
            var matching = labelled.Where(matcher.FieldMatchesTarget).ToList();
            if (matching.Count == 1) return FindFirstKey(keys, new[] { matching[0].Code });
            var unlinked = labelled.Where(Predicates.Shared.IsFieldUnlinked).ToList();
            return matching.Count == 0 && unlinked.Count == 1 ? FindFirstKey(keys, new[] { unlinked[0].Code }) : null;
        }
        /// <summary>
        /// Resolves a key in three stages: a database lookup over all candidates, then a single
        /// candidate fitting the pattern, then a single candidate overall. Each stage returns only
        /// when its result maps to a key.
        /// </summary>
        static string MatchByNameOrCandidates(string companyId, HashSet<string> keys, List<ChargeCode> codes, string filter = null)
        {
            var matcher = new ActiveFieldMatcher { FieldFilter = filter };
            var candidates = codes.Where(matcher.IsActiveFieldMatch).Select(Predicates.Shared.FieldRawValue).ToList();
            if (candidates.Count == 0) return null;
            try
            {
                using var connection = SqliteStore.OpenConnection();
                using var command = connection.CreateCommand();
                // Candidate values are bound as parameters whose names end in the candidate index,
                // 0 to n-1, so the text joined between the fixed fragments must refer to those
                // same names.
                command.CommandText = Resources.Messages.aaQ() +
                                      string.Join(Resources.Messages.Eg(), candidates.Select(Predicates.Shared.IndexedLabelText)) +
                                      Resources.Messages.aaq();
                command.Parameters.AddWithValue(Resources.Messages.RF(), companyId);
                for (var index = 0; index < candidates.Count; index++) command.Parameters.AddWithValue(Resources.Messages.zf() + index, candidates[index]);
                if (command.ExecuteScalar() is string found)
                {
                    var key = FindFirstKey(keys, new[] { found });
                    // A database hit that maps to no key falls through to the pattern rules
                    // instead of returning null.
                    if (key != null) return key;
                }
            }
            catch (Exception ex) { PageFetcher.LogError(Resources.Messages.aaR(), ex); }

            var patterned = candidates.Where(Predicates.Shared.MatchesPattern).ToList();
            // Example: with candidates ["X", "Y"] where only one fits the pattern and no filter is
            // set, that candidate is used. With a filter, the filter must also match the regex.
            if (patterned.Count == 1 && (matcher.FieldFilter == null || Regex.IsMatch(matcher.FieldFilter, Resources.Messages.wI(), RegexOptions.IgnoreCase))) return FindFirstKey(keys, new[] { patterned[0] });
            // With several candidates and no unique pattern match, the result is null.
            return candidates.Count == 1 ? FindFirstKey(keys, new[] { candidates[0] }) : null;
        }
        /// <summary>
        /// Returns only the 10-character slice embedded in a 15-character registration, and only
        /// when the stored code itself does not fit the pattern. Any other case, or an error, gives
        /// null.
        /// </summary>
        static string FindMatchingCode(string companyId, string name)
        {
            try
            {
                using var connection = SqliteStore.OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = Resources.Messages.aap();
                command.Parameters.AddWithValue(Resources.Messages.RF(), companyId);
                command.Parameters.AddWithValue(Resources.Messages.Sb(), name);
                using var reader = command.ExecuteReader();
                if (!reader.Read()) return null;
                var code = reader.GetString(0).Trim();
                var registration = reader.GetString(1).Trim().ToUpperInvariant();
                // The code is uppercased only for this check, and a registration of any length
                // other than 15 ends the search.
                if (MatchesPattern(code.ToUpperInvariant()) || registration.Length != 15) return null;
                var embedded = registration.Substring(2, 10);
                return MatchesPattern(embedded) ? embedded : null;
            }
            catch (Exception ex) { PageFetcher.LogError(Resources.Messages.aar(), ex); return null; }
        }
        /// <summary>
        /// Returns true when no row exists and on any failure. Otherwise it returns true when the
        /// code matches a fixed regex or the trimmed registration is exactly 15 characters long.
        /// </summary>
        static bool HasAmbiguousRecord(string companyId, string name)
        {
            try
            {
                using var connection = SqliteStore.OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = Resources.Messages.aap();
                command.Parameters.AddWithValue(Resources.Messages.RF(), companyId);
                command.Parameters.AddWithValue(Resources.Messages.Sb(), name);
                using var reader = command.ExecuteReader();
                if (!reader.Read()) return true;
                var code = reader.GetString(0).Trim();
                var registration = reader.GetString(1).Trim();
                return Regex.IsMatch(code, Resources.Messages.aaS(), RegexOptions.IgnoreCase) || registration.Length == 15;
            }
            catch { return true; }
        }
    }
}
