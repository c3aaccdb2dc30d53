/*
 * Splits an invoice amount across charge codes and builds the query strings whose results, read
 * through PageFetcher.GetPage, supply candidate codes, display names, account records and unique
 * value sets. AllocateAmountsDetailed narrows the matching codes held in a per-call RateLookup and
 * returns code/amount pairs, or null together with an error message and an AllocationError. Every
 * query string comes from BuildDateRangeRequest, either directly or through BuildRequest.
 * FormatMessage turns an InvoiceDocument2 into either a copied XML element with some fields
 * overwritten or a piece-by-piece text summary. Helper objects such as RateLookup, CodeGroupFilter
 * and LineSelector are created fresh in each call, so no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using WebHost;

namespace Reconciliation; public static partial class ReportBuilder2 { static string FormatMessage(InvoiceDocument2 document) { if(document.Source!=null){ElementHolder holder;holder.Element=(XmlElement)document.Source.CloneNode(true);SetChildElementText(Resources.Messages.Yy(),document.Report.PostalCode,ref holder);SetChildElementText(Resources.Messages.YZ(),document.ClosedDate.ToString(Resources.Messages.BU(),CultureInfo.InvariantCulture),ref holder);foreach(var parent in holder.Element.ChildNodes.OfType<XmlElement>().Where(Predicates.Shared.IsFirstNameElement)){foreach(var child in parent.ChildNodes.OfType<XmlElement>()){if(child.Name==Resources.Messages.Yz())child.InnerText=document.Report.Region??Resources.Messages.s();else if(child.Name==Resources.Messages.yA())child.InnerText=document.Report.Email??Resources.Messages.s();else if(child.Name==Resources.Messages.ya())child.InnerText=DateTime.TryParseExact(document.Report.Phone,Resources.Messages.Bs(),CultureInfo.InvariantCulture,DateTimeStyles.None,out var date)?date.ToString(Resources.Messages.BU(),CultureInfo.InvariantCulture):Resources.Messages.s(); }}return Resources.Messages.k()+holder.Element.OuterXml+Resources.Messages.FQ();}
// This text path runs only when document.Source is null. The closed date and the cleaned postal
// code are always written. The secondary phone and the owner each get a segment only when their
// length is above zero, with null first replaced by Resources.Messages.s().
var builder=new StringBuilder(Resources.Messages.yB());builder.Append($"{Resources.Messages.yb()}{document.ClosedDate.ToString(Resources.Messages.BU(),CultureInfo.InvariantCulture)}{Resources.Messages.yC()}{CleanValue(document.Report.PostalCode)}{Resources.Messages.yc()}");var secondary=document.Secondary?.Phone??Resources.Messages.s();var owner=document.Owner??Resources.Messages.s();if(secondary.Length>0)builder.Append($"{Resources.Messages.yD()}{CleanValue(secondary)}{Resources.Messages.yd()}");if(owner.Length>0)builder.Append($"{Resources.Messages.yE()}{CleanValue(owner)}{Resources.Messages.ye()}");builder.Append(Resources.Messages.yF());return builder.ToString();}
/// <summary>
/// Passes no rates and discards the AllocationError, so callers get only the pairs and the message
/// text.
/// </summary>
public static List<(string,double)> AllocateAmounts(string code,double amount,List<ChargeLine> lines,InvoiceTotals totals,List<ChargeCode> codes,int decimals,out string error)=>AllocateAmountsDetailed(code,amount,lines,totals,codes,decimals,null,out error,out _);
/// <summary>
/// Steps run in this order, and the first one that decides wins. A direct rate hit, or the first
/// selected section code without a rate, gets the whole amount. Otherwise lines are grouped by
/// limit, and each group's candidates are narrowed until exactly one remains, or the method fails.
/// Group weights are split proportionally. Each share is rounded, and the last share takes the
/// amount minus what was already assigned, so the rounded shares sum to the amount. For example,
/// 100 split over weights 1 and 2 at 2 decimals gives 33.33 and 66.67. When the total weight is 0,
/// the last entry receives everything.
/// </summary>
public static List<(string,double)> AllocateAmountsDetailed(string code,double amount,List<ChargeLine> lines,InvoiceTotals totals,List<ChargeCode> codes,int decimals,IReadOnlyList<NoteEntry> rates,out string error,out AllocationError allocationError){var lookup=new RateLookup();lookup.Code=code;lookup.Rates=rates;error=null;allocationError=null;lookup.Items=codes.Where(lookup.MatchesCodeAndKind).ToList();var label=lookup.Code==Resources.Messages.sc()?Resources.Messages.sD():lookup.Code;if(lookup.Items.Count==0){error=$"{Resources.Messages.TD()}{label}{Resources.Messages.yf()}{label}{Resources.Messages.Bz()}";return null;}var direct=lookup.FindRate((double?)null);if(direct!=null)return new(){(direct.Code,amount)};lookup.Selected=(totals?.Sections??new List<string>()).Select(lookup.FindItem).Where(Predicates.Shared.FieldIsPresent).Distinct().ToList();var selected=lookup.Selected.FirstOrDefault(lookup.HasNoRate);if(selected!=null)return new(){(selected.Code,amount)};var remaining=lookup.Items.Where(lookup.HasRate).ToList();if(remaining.Count>0){if(lines.All(Predicates.Shared.LineHasPositiveLimit)){var filter=new CodeGroupFilter();filter.Lookup=lookup;filter.Code=lookup.Selected.Count>0?NormalizeKey(lookup.Selected[0].Code):null;var totalsByCode=new List<(string,double)>();foreach(var group in lines.GroupBy(Predicates.Shared.LineLimit)){var groupFilter=new GroupRateFilter();groupFilter.Filter=filter;groupFilter.Group=group;var candidates=remaining.Where(groupFilter.MatchesGroupRate).ToList();var match=lookup.FindRate(group.Key);if(match!=null)candidates=new(){match};if(candidates.Count>1&&totals!=null&&totals.IsEnabled)if(candidates.Where(lookup.IsSelected).ToList() is{Count:1} enabled)candidates=enabled;if(candidates.Count>1&&filter.Code!=null)if(candidates.Where(filter.MatchesGroupCode).ToList() is{Count:>0} sameCode)candidates=sameCode;if(candidates.Count>1)if(FilterCandidates(candidates) is{Count:1} filtered)candidates=filtered;if(candidates.Count!=1){error=$"{Resources.Messages.Tb()}{label}{Resources.Messages.yG()}{group.Key.ToString(Resources.Messages.OM(),CultureInfo.InvariantCulture)}{Resources.Messages.yg()}"+(candidates.Count==0?Resources.Messages.yh():Resources.Messages.yH()+string.Join(Resources.Messages.fp(),candidates.Select(Predicates.Shared.FieldText))+Resources.Messages.Bz());allocationError=new AllocationError{Group=lookup.Code,Score=group.Key,Tags=(candidates.Count>0?candidates:lookup.Items).Select(Predicates.Shared.FieldValue).ToList()};return null;}totalsByCode.Add((candidates[0].Code,group.Sum(Predicates.Shared.LineAmountBase)*group.Key));}double total=totalsByCode.Sum(Predicates.Shared.PairMagnitude);var allocated=new List<(string,double)>();double assigned=0;for(int index=0;index<totalsByCode.Count;index++){double share=index==totalsByCode.Count-1?DecimalSettings.RoundAmount(amount-assigned,decimals):DecimalSettings.RoundAmount(total>0?amount*totalsByCode[index].Item2/total:0,decimals);assigned+=share;allocated.Add((totalsByCode[index].Item1,share));}return allocated.GroupBy(Predicates.Shared.PairDisplayName).Select(Predicates.Shared.GroupSize).ToList();}}if(lookup.Selected.Count==1)return new(){(lookup.Selected[0].Code,amount)};var unrated=lookup.Items.Where(lookup.LacksRate).ToList();var chosen=unrated.Count==1?unrated:FilterCandidates(unrated);if(chosen.Count==1)return new(){(chosen[0].Code,amount)};if(lookup.Items.Count==1)return new(){(lookup.Items[0].Code,amount)};error=Resources.Messages.Tb()+label+Resources.Messages.yI()+string.Join(Resources.Messages.fp(),lookup.Items.Select(Predicates.Shared.FieldDisplayText).Take(8))+Resources.Messages.Bz();allocationError=new AllocationError{Group=lookup.Code};allocationError.Tags=lookup.Items.Select(Predicates.Shared.FieldRawText).ToList();return null;}
/// <summary>
/// Lowercases with the invariant culture, then removes every match of the pattern, treating null as
/// Resources.Messages.s(). The result is used to compare the first selected code against group
/// candidates.
/// </summary>
static string NormalizeKey(string value)=>Regex.Replace((value??Resources.Messages.s()).ToLowerInvariant(),Resources.Messages.yi(),Resources.Messages.s());
/// <summary>
/// Keeps candidates that pass IsFieldMatchingPattern. Callers use the result only when exactly one
/// candidate survives.
/// </summary>
static List<ChargeCode> FilterCandidates(List<ChargeCode> candidates){return candidates.Where(Predicates.Shared.IsFieldMatchingPattern).ToList();}
/// <summary>
/// The same request as BuildDateRangeRequest, but with no date range.
/// </summary>
static string BuildRequest(string key,string kind,string body)=>BuildDateRangeRequest(key,kind,body,null,null);
/// <summary>
/// The date segment is included only when both from and to have values; if only one is given, the
/// segment is dropped. Both dates are formatted with the invariant culture. The key passes through
/// ColumnFormatter.C, while kind and body are inserted as given.
/// </summary>
static string BuildDateRangeRequest(string key,string kind,string body,DateTime? from,DateTime? to)=>$"{Resources.Messages.np()}{kind}{Resources.Messages.nQ()}{ColumnFormatter.C(key)}{Resources.Messages.yJ()}{(from.HasValue&&to.HasValue?$"{Resources.Messages.yj()}{from.Value.ToString(Resources.Messages.BB(),CultureInfo.InvariantCulture)}{Resources.Messages.Jc()}{to.Value.ToString(Resources.Messages.BB(),CultureInfo.InvariantCulture)}{Resources.Messages.yK()}":Resources.Messages.s())}{Resources.Messages.yk()}{body}{Resources.Messages.nR()}";
/// <summary>
/// Each returned element becomes one ChargeCode. The kind is trimmed and uppercased, and two
/// prefixes collapse into a single label, while every other kind is kept as it is. There is no
/// try/catch here, so failures from the fetch propagate to the caller.
/// </summary>
public static List<ChargeCode> ParseCandidates(string key){var document=ColumnFormatter.b(PageFetcher.GetPage(BuildRequest(key,Resources.Messages.yL(),Resources.Messages.yl())));var result=new List<ChargeCode>();foreach(XmlElement element in ColumnFormatter.A(document,Resources.Messages.IK())){var kind=ColumnFormatter.A(element,Resources.Messages.yM()).Trim().ToUpperInvariant();kind=kind.StartsWith(Resources.Messages.lv())||kind.StartsWith(Resources.Messages.Sy())?Resources.Messages.lv():kind==Resources.Messages.ix()||kind==Resources.Messages.iy()?kind:kind==Resources.Messages.sc()?Resources.Messages.sc():kind;result.Add(new ChargeCode{Code=ColumnFormatter.A(element),Name=ColumnFormatter.A(element,Resources.Messages.Te()).Trim().ToUpperInvariant(),Label=kind,Rate=ParseNumber(ColumnFormatter.A(element,Resources.Messages.ym())),Detail=ColumnFormatter.c(ColumnFormatter.A(element,Resources.Messages.yN()))});}return result;}
/// <summary>
/// When no name passes the filter, the method returns an empty dictionary without making a request.
/// Names are deduplicated case-insensitively before joining. The primary field is preferred, and
/// the secondary is used only when the primary has no visible text. A RetryExhaustedException is
/// rethrown, while any other failure is logged and leaves whatever entries were already added.
/// </summary>
public static Dictionary<string,string> ResolveNames(string key,IEnumerable<string> names){var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);var distinct=names.Where(Predicates.Shared.IsSafeQuotedText).Distinct(StringComparer.OrdinalIgnoreCase).ToList();if(distinct.Count==0)return result;var joined=string.Join(Resources.Messages.TV(),distinct.Select(Predicates.Shared.WrapTrimmed));var request=BuildRequest(key,Resources.Messages.yn(),$"{Resources.Messages.yO()}{ColumnFormatter.C(joined)}{Resources.Messages.Tv()}");try{var document=ColumnFormatter.b(PageFetcher.GetPage(request));foreach(XmlElement element in ColumnFormatter.A(document,Resources.Messages.IK())){var primary=TrimmedText(ColumnFormatter.A(element,Resources.Messages.yo()));var secondary=TrimmedText(ColumnFormatter.A(element,Resources.Messages.yP()));var name=HasVisibleText(primary)?primary:(HasVisibleText(secondary)?secondary:null);if(name!=null)result[ColumnFormatter.A(element)]=name;}}catch(PageFetcher.RetryExhaustedException){throw;}catch(Exception ex){PageFetcher.LogError(Resources.Messages.yp(),ex);}return result;}
/// <summary>
/// includeAll chooses which filter segment goes into the request body. Elements with an empty code
/// are skipped, and a later element with the same code, ignoring case, overwrites an earlier one.
/// IsDefault is true only when the trimmed field equals Resources.Messages.Ef(), ignoring case.
/// </summary>
public static Dictionary<string,ResolvedAccount> LoadRecords(string key,bool includeAll=false){var filter=!includeAll?Resources.Messages.s():Resources.Messages.yQ();var document=ColumnFormatter.b(PageFetcher.GetPage(BuildRequest(key,Resources.Messages.yq(),$"{Resources.Messages.yR()}{filter}{Resources.Messages.yr()}")));var result=new Dictionary<string,ResolvedAccount>(StringComparer.OrdinalIgnoreCase);foreach(XmlElement element in ColumnFormatter.A(document,Resources.Messages.yS())){var code=ColumnFormatter.A(element);if(code.Length==0)continue;result[code]=new ResolvedAccount{Code=code,Name=ColumnFormatter.A(element,Resources.Messages.ys()).Trim(),Description=ColumnFormatter.c(ColumnFormatter.A(element,Resources.Messages.yT())).Trim(),Percent=ParseNumber(ColumnFormatter.A(element,Resources.Messages.yt())),Threshold=ParseNumber(ColumnFormatter.A(element,Resources.Messages.yU())),IsDefault=ColumnFormatter.A(element,Resources.Messages.yu()).Trim().Equals(Resources.Messages.Ef(),StringComparison.OrdinalIgnoreCase),Group=ColumnFormatter.A(element,Resources.Messages.yV()).Trim(),Region=ColumnFormatter.c(ColumnFormatter.A(element,Resources.Messages.dV())).Trim(),Country=ColumnFormatter.A(element,Resources.Messages.yv()).Trim(),Type=ColumnFormatter.A(element,Resources.Messages.yW()).Trim()};}return result;}
/// <summary>
/// Same shape as NormalizeKey but with a different removal pattern.
/// </summary>
static string NormalizeText(string value)=>Regex.Replace((value??Resources.Messages.s()).ToLowerInvariant(),Resources.Messages.yw(),Resources.Messages.s());
/// <summary>
/// The set ignores case, so values that differ only in case keep the first one seen. Values that
/// are empty after trimming are dropped.
/// </summary>
static HashSet<string> LoadUniqueValues(string key){var request=BuildRequest(key,Resources.Messages.yX(),Resources.Messages.yx());var values=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(XmlElement element in ColumnFormatter.A(ColumnFormatter.b(PageFetcher.GetPage(request)),Resources.Messages.yY())){var value=ColumnFormatter.c(ColumnFormatter.A(element)).Trim();if(value.Length>0)values.Add(value);}return values;}
/// <summary>
/// Tries the sources in order and returns the first hit. First the account's own key, when
/// checkDirect is set. Then, when the alternate key is in use and totals exist, each dst value
/// whose named account is above the threshold. Then the key with its pattern replaced by the
/// formatted threshold. Then the most common code among accounts with a selectable key. Last comes
/// a candidate matching the pattern, but only if exactly one matches; otherwise the method returns
/// null.
/// </summary>
static string ResolveMatch(bool useAlternateKey,ResolvedAccount account,bool checkDirect,double threshold,InvoiceTotals totals,Dictionary<string,ResolvedAccount> accounts,HashSet<string> codes,List<string> candidates){var selector=new LineSelector();selector.UseAlternateKey=useAlternateKey;selector.Threshold=threshold;selector.Codes=codes;if(checkDirect&&FindFirstKey(selector.Codes,new[]{selector.SelectKey(account)})is{} direct)return direct;if(selector.UseAlternateKey&&totals!=null){foreach(var (name,value) in totals.Mappings){if(accounts.TryGetValue(name,out var other)&&selector.AboveThreshold(other)){var found=FindFirstKey(selector.Codes,new[]{value});if(found!=null)return found;}}}selector.Pattern=selector.Threshold.ToString(Resources.Messages.OM(),CultureInfo.InvariantCulture);if(Regex.IsMatch(selector.SelectKey(account),Resources.Messages.yy())){var replaced=FindFirstKey(selector.Codes,new[]{Regex.Replace(selector.SelectKey(account),Resources.Messages.yZ(),$"{selector.Pattern}{Resources.Messages.yz()}")});if(replaced!=null)return replaced;}var common=accounts.Values.Where(selector.HasSelectableKey).GroupBy(selector.ResolveCodes,StringComparer.OrdinalIgnoreCase).OrderByDescending(Predicates.Shared.GroupSize).Select(Predicates.Shared.GroupKey).FirstOrDefault();if(common!=null)return common;var matching=candidates.Where(selector.MatchesPattern).ToList();return matching.Count==1?matching[0]:null;}
/// <summary>
/// Returns null when totals is null. Otherwise it returns the most frequent non-empty override
/// value, ignoring case. Because OrderByDescending is stable, a tie goes to the group that appeared
/// first.
/// </summary>
static string MostCommonValue(InvoiceTotals totals)=>totals?.Overrides.Values.Where(Predicates.Shared.IsTextFilled).GroupBy(Predicates.Shared.TextIdentity,StringComparer.OrdinalIgnoreCase).OrderByDescending(Predicates.Shared.GroupSize).Select(Predicates.Shared.GroupKey).FirstOrDefault();
}
