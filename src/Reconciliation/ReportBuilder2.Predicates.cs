/*
 * Small predicate, selector and writer objects used while building the reconciliation report. A
 * caller sets an object's public fields and then passes one of its methods as a delegate to LINQ
 * calls such as Any, FirstOrDefault, Where or Sum. They compare codes through
 * ReportBuilder2.TextEquals, NormalizeText, NormalizeKey or Singularize, screen transactions
 * against a cutoff date, match rates within a 0.001 tolerance, total grouped charge lines and
 * append adjustment rows to a shared StringBuilder. RateLookup is the shared hub: RateMatch and
 * GroupRateFilter read its Code and call its RateFor. No method assigns its own fields, so a
 * reference field left null makes any method that dereferences it throw.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Xml;
using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Fonts;
using Reporting2;



namespace Reconciliation
{
    public static partial class ReportBuilder2
    {
        private sealed partial class LineMatch
        {
            public LineMatch()
            {
            }

            /// <summary>
            /// Compares the line's fallback code with EntryRecord.Code through TextEquals;
            /// MatchesRightLine below does the same against LinkedSchema.Title.
            /// </summary>
            internal bool MatchesLeftLine(LineAllocation line)
            {
                return ReportBuilder2.TextEquals(line.Fallback.Code, EntryRecord.Code);
            }

            internal bool MatchesRightLine(LineAllocation line)
            {
                return ReportBuilder2.TextEquals(line.Fallback.Code, LinkedSchema.Title);
            }

            internal bool MatchesAccount(ResolvedAccount account)
            {
                // Because && binds tighter than ||, this is true when the normalized Code equals
                // Account, or when Region is non-empty and its normalized form equals Account; an
                // empty Region is never compared.
                return ReportBuilder2.NormalizeText(account.Code) == Account || account.Region.Length > 0 && ReportBuilder2.NormalizeText(account.Region) == Account;
            }

            internal bool SameLeftCode(string code)
            {
                // Both sides go through Singularize before an ordinal == comparison, so codes
                // match when their transformed forms are equal even if the raw strings differ.
                return ReportBuilder2.Singularize(code) == ReportBuilder2.Singularize(LinkedSchema.Kind);
            }

            internal bool SameRightCode(string code)
            {
                return ReportBuilder2.Singularize(code) == ReportBuilder2.Singularize(LinkedSchema.Label);
            }
        }

        private sealed class ItemCheck
        {
            /// <summary>
            /// Must be set before MatchesLine runs, since MatchesLine reads Row.Code.
            /// </summary>
            public ResolvedAccount Row;
            public ItemCheck()
            {
            }

            internal bool MatchesLine(LineAllocation line)
            {
                return ReportBuilder2.TextEquals(line.Fallback.Code, Row.Code);
            }
        }

        private sealed class DiscountItem
        {
            public string Code;
            public DiscountItem()
            {
            }

            internal bool MatchesCode(string code)
            {
                return ReportBuilder2.TextEquals(code, Code);
            }
        }

        private sealed class InvoiceMatcher
        {
            public Adjustment Item;
            public InvoiceMatcher()
            {
            }

            internal bool MatchesItem(ChargeCode charge)
            {
                // Both conditions are required: the charge name must equal Resources.Messages.lw()
                // exactly and the code must match Item.Code under TextEquals.
                return charge.Name == Resources.Messages.lw() && ReportBuilder2.TextEquals(charge.Code, Item.Code);
            }
        }

        private sealed class AmountMatcher
        {
            /// <summary>
            /// Only Item1 is read by MatchesAmountItem; AmountFilter below tests the same code but
            /// skips the name check.
            /// </summary>
            public (string, double) Bound;
            public AmountMatcher()
            {
            }

            internal bool MatchesAmountItem(ChargeCode charge)
            {
                return charge.Name == Resources.Messages.lw() && ReportBuilder2.TextEquals(charge.Code, Bound.Item1);
            }
        }

        private sealed class AmountFilter
        {
            public (string, double) Bound;
            public AmountFilter()
            {
            }

            internal bool WithinBound(ChargeCode charge)
            {
                return ReportBuilder2.TextEquals(charge.Code, Bound.Item1);
            }
        }

        private sealed class CodeMatcher
        {
            public string Code;
            public CodeMatcher()
            {
            }

            internal bool MatchesCodeText(string code)
            {
                return ReportBuilder2.TextEquals(code, Code);
            }
        }

        private sealed class CodeResolver
        {
            public HashSet<string> Codes;
            public string Fallback;
            public CodeResolver()
            {
            }

            internal string ResolveCode(InvoiceItem item)
            {
                // FindFirstKey is given a one-element array holding the item's Status; when it
                // returns null, Fallback is returned instead, and that can itself be null.
                return ReportBuilder2.FindFirstKey(Codes, new string[]
                {
                    item.Status
                })
                ?? Fallback;
            }
        }

        private sealed class PostingEligibility
        {
            public string Name;
            public DateTime Cutoff;
            public PostingEligibility()
            {
            }

            internal bool IsEligible(Transaction transaction)
            {
                if (transaction != null)
                {
                    // Every test must pass: the trimmed name matches Name ignoring case (null on
                    // either side is replaced by Resources.Messages.s()), D() equals eO(), B() is
                    // not blank and neither c() nor trimmed B() is one of the excluded values, and
                    // the absolute amount exceeds 0.004, so 0.003 counts as zero and is rejected.
                    if (string.Equals((transaction.GetLedgerName() ?? Resources.Messages.s()).Trim(), (Name ?? Resources.Messages.s()).Trim(), StringComparison.OrdinalIgnoreCase) && string.Equals(transaction.GetSide(), Resources.Messages.eO(), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(transaction.GetBillName()) && !string.Equals(transaction.RefType, Resources.Messages.cf(), StringComparison.OrdinalIgnoreCase) && !string.Equals(transaction.GetBillName().Trim(), Resources.Messages.cf(), StringComparison.OrdinalIgnoreCase) && !string.Equals(transaction.GetBillName().Trim(), Resources.Messages.BIJ(), StringComparison.OrdinalIgnoreCase) && Math.Abs(transaction.GetAmount()) > 0.004)
                    {
                        DateTime date;
                        // When the date text cannot be parsed the transaction is still eligible;
                        // only a parsed date later than the cutoff rejects it.
                        DateTime? parsed = ReportBuilder2.ParseDate(transaction.Date);
                        if (parsed.HasValue)
                        {
                            date = parsed.GetValueOrDefault();
                            // Only calendar dates are compared, so a transaction at 23:00 on the
                            // cutoff day stays eligible even when Cutoff carries an earlier time.
                            return !(date.Date > Cutoff.Date);
                        }
                        return true;
                    }
                }
                return false;
            }
        }

        private sealed class GroupTotaler
        {
            public double Rate;
            public double Base;
            public GroupTotaler()
            {
            }

            internal (string, double) SumGroup(IGrouping<string, ChargeLine> group)
            {
                // Returns the key with the raw amounts summed, plus Base times the summed display
                // amounts divided by Rate when Rate is positive; raw sum 100, display sum 50, Base
                // 2 and Rate 4 give 100 + 2 * 50 / 4 = 125. A Rate of zero or less adds nothing,
                // which avoids dividing by zero. Both selector delegates are created on first use
                // and cached in Predicates.
                return (group.Key, group.Sum(Predicates.LineBalanceSelector ?? (Predicates.LineBalanceSelector = new Func<ChargeLine, double>(Predicates.Shared.LineRawAmount))) + (Rate > 0d ? Base * group.Sum(Predicates.LineCreditSelector ?? (Predicates.LineCreditSelector = new Func<ChargeLine, double>(Predicates.Shared.LineDisplayAmount))) / Rate : 0d));
            }
        }

        private sealed class AmountSelector
        {
            public bool UseAlternate;
            public AmountSelector()
            {
            }

            internal double SelectAmount(ChargeLine line)
            {
                if (!UseAlternate)
                {
                    // UseAlternate false selects ItemWeight; true selects Price.
                    return line.ItemWeight;
                }
                return line.Price;
            }
        }

        private sealed class ReportWriter
        {
            public bool Signed;
            public List<ChargeLine> Entries;
            public List<Adjustment> Items;
            public InvoiceDocument2 Layout;
            public List<ChargeLine> Lines;
            public List<(Adjustment, int, double[])> Pending;
            public StringBuilder Output;
            public ReportWriter()
            {
            }

            internal string FormatSign(double amount)
            {
                // The negated test also takes this branch for NaN, so an unsigned writer gives NaN
                // the same marker as a negative amount; signed writers always get Ef().
                if (!Signed && !(amount >= 0d))
                {
                    return Resources.Messages.hs();
                }
                return Resources.Messages.Ef();
            }

            internal (Adjustment, int) OffsetItem(Adjustment item, int index)
            {
                // Shifts the index past two rows and the entry rows: index 0 with 3 entries gives
                // 5.
                return (item, index + 2 + Entries.Count);
            }

            internal (Adjustment, int) TotalOffset(Adjustment item, int index)
            {
                // Also skips the item rows and the layout's tax rows: index 1 with 3 entries, 4
                // items and 2 taxes gives 1 + 2 + 3 + 4 + 2 = 12.
                return (item, index + 2 + Entries.Count + Items.Count + Layout.Taxes.Count);
            }

            internal (Adjustment, int, double[]) BuildPending((Adjustment, int) entry)
            {
                // Pairs the entry with the per-line split from DistributeAmounts, computed over
                // Lines with the layout version.
                return (entry.Item1, entry.Item2, ReportBuilder2.DistributeAmounts(entry.Item1, Lines, Layout.Version));
            }

            internal void WriteRow(Adjustment item)
            {
                ItemMatcher matcher = new ItemMatcher();
                matcher.Target = item;
                // Pending is searched by reference identity, so only the same Adjustment instance
                // that was queued counts as pending.
                bool isPending = Pending.Any(matcher.IsTarget);
                Output.Append(Resources.Messages.xx());
                if (isPending)
                {
                    // The label fragment is written only for pending items; every row gets the
                    // code, sign and amount fragments.
                    Output.Append(Resources.Messages.BiJ())
                        .Append(ReportBuilder2.CleanLabel(matcher.Target.Label))
                        .Append(Resources.Messages.xQ());
                }
                Output.Append(Resources.Messages.xY())
                    .Append(ReportBuilder2.CleanLabel(matcher.Target.Code))
                    .Append(Resources.Messages.Yc())
                    .Append(FormatSign(matcher.Target.Amount))
                    .Append(Resources.Messages.YD());
                Output.Append(Resources.Messages.xZ())
                    .Append(ReportBuilder2.FormatAmount(-matcher.Target.Amount))
                    .Append(Resources.Messages.IA());
                Output.Append(Resources.Messages.YC());
            }
        }

        private sealed class ItemMatcher
        {
            public Adjustment Target;
            public ItemMatcher()
            {
            }

            internal bool IsTarget((Adjustment, int, double[]) entry)
            {
                // Reference equality, not value equality: a separate Adjustment with identical
                // fields does not match.
                return object.ReferenceEquals(entry.Item1, Target);
            }
        }

        private sealed class ElementNameMatcher
        {
            public string ExpectedName;
            public ElementNameMatcher()
            {
            }

            internal bool HasName(XmlElement element)
            {
                // Exact, case-sensitive comparison of the element's qualified name, prefix
                // included.
                return element.Name == ExpectedName;
            }
        }

        private sealed class RateLookup
        {
            public string Code;
            public List<ChargeCode> Items;
            public IReadOnlyList<NoteEntry> Rates;
            public List<ChargeCode> Selected;
            public Func<ChargeCode, bool> Predicate;
            public RateLookup()
            {
            }

            internal bool MatchesCodeAndKind(ChargeCode charge)
            {
                // Unlike most matchers here, the label is compared with plain == rather than
                // TextEquals, so case and spacing differences prevent a match.
                return charge.Name == Resources.Messages.lV() && charge.Label == Code;
            }

            internal double? RateFor(ChargeCode charge)
            {
                // When Code equals Resources.Messages.sc() no rate is computed and null is
                // returned; otherwise the nullable result of CalculateRate is passed through, so
                // HasRate, HasNoRate and LacksRate all depend on both cases.
                if (!(Code == Resources.Messages.sc()))
                {
                    return RateCalculator.CalculateRate(Code, charge.Rate, charge.Code);
                }
                return default(double?);
            }

            internal ChargeCode FindItem(string reference)
            {
                ReferenceMatcher matcher = new ReferenceMatcher();
                matcher.Reference = reference;
                // Returns the first item whose code matches the reference under TextEquals, or
                // null when none does.
                return Items.FirstOrDefault(matcher.MatchesReference);
            }

            internal ChargeCode FindRate(double? rate)
            {
                RateMatch match = new RateMatch();
                match.Owner = this;
                match.Rate = rate;
                IReadOnlyList<NoteEntry> rates = Rates;
                NoteEntry found;
                // A null Rates list means no rate notes exist, so the lookup yields null rather
                // than throwing.
                if (rates == null)
                {
                    found = null;
                }
                else
                {
                    found = rates.FirstOrDefault(match.MatchesRate);
                }
                NoteEntry entry = found;
                if (entry != null)
                {
                    // The matching note's Details text is used as the code to find in Items, so a
                    // note that matches without a corresponding item still returns null.
                    return FindItem(entry.Details);
                }
                return null;
            }

            internal bool HasNoRate(ChargeCode charge)
            {
                return !RateFor(charge).HasValue;
            }

            internal bool HasRate(ChargeCode charge)
            {
                return RateFor(charge).HasValue;
            }

            internal bool IsSelected(ChargeCode charge)
            {
                // List.Contains is a linear scan and uses ChargeCode's own equality.
                return Selected.Contains(charge);
            }

            internal bool LacksRate(ChargeCode charge)
            {
                return !RateFor(charge).HasValue;
            }
        }

        private sealed class ReferenceMatcher
        {
            public string Reference;
            public ReferenceMatcher()
            {
            }

            internal bool MatchesReference(ChargeCode charge)
            {
                return ReportBuilder2.TextEquals(charge.Code, Reference);
            }
        }

        private sealed class RateMatch
        {
            public double? Rate;
            public RateLookup Owner;
            public RateMatch()
            {
            }

            internal bool MatchesRate(NoteEntry entry)
            {
                // The note must belong to this lookup's Code. With a rate of 0.2, a weight of
                // 0.2005 matches (difference 0.0005) and 0.202 does not; a null rate only matches
                // notes that have no weight.
                if (entry.Name == Owner.Code)
                {
                    if (Rate.HasValue)
                    {
                        return entry.Weight.HasValue && Math.Abs(entry.Weight.Value - Rate.Value) < 0.001;
                    }
                    return !entry.Weight.HasValue;
                }
                return false;
            }
        }

        private sealed class CodeGroupFilter
        {
            public string Code;
            public RateLookup Lookup;
            public Func<ChargeCode, bool> Filter;
            public CodeGroupFilter()
            {
            }

            internal bool MatchesGroupCode(ChargeCode charge)
            {
                // Code is compared against the NormalizeKey form of the charge code, so it only
                // matches if it was assigned in that normalized form.
                return ReportBuilder2.NormalizeKey(charge.Code) == Code;
            }
        }

        private sealed class GroupRateFilter
        {
            public IGrouping<double, ChargeLine> Group;
            public CodeGroupFilter Filter;
            public GroupRateFilter()
            {
            }

            internal bool MatchesGroupRate(ChargeCode charge)
            {
                // RateFor(charge).Value throws InvalidOperationException when no rate exists, so
                // charges must first pass HasRate. The 0.001 tolerance mirrors RateMatch.
                return Math.Abs(Filter.Lookup.RateFor(charge).Value - Group.Key) < 0.001;
            }
        }

        private sealed class LineSelector
        {
            public bool UseAlternateKey;
            public double Threshold;
            public HashSet<string> Codes;
            public string Pattern;
            public LineSelector()
            {
            }

            internal string SelectKey(ResolvedAccount account)
            {
                if (!UseAlternateKey)
                {
                    // UseAlternateKey false keys accounts by Country; true keys them by Group.
                    return account.Country;
                }
                return account.Group;
            }

            internal bool AboveThreshold(ResolvedAccount account)
            {
                // True only when the formatted Type lies within 0.001 of Threshold on either side:
                // with Threshold 5, the value 5.0005 passes and 6 does not.
                return Math.Abs(ValueFormatter.ToNumber(account.Type) - Threshold) < 0.001;
            }

            internal bool HasSelectableKey(ResolvedAccount account)
            {
                // Short-circuits in order: the tolerance test, then a non-empty key, then a key
                // FindFirstKey can resolve. Accounts that pass are exactly those for which
                // ResolveCodes returns non-null.
                return AboveThreshold(account) && SelectKey(account).Length > 0 && ReportBuilder2.FindFirstKey(Codes, new string[]
                {
                    SelectKey(account)
                })
                != null;
            }

            internal string ResolveCodes(ResolvedAccount account)
            {
                return ReportBuilder2.FindFirstKey(Codes, new string[]
                {
                    SelectKey(account)
                });
            }

            internal bool MatchesPattern(string text)
            {
                // Pattern is escaped, so its characters match literally between the fixed prefix
                // and suffix taken from Resources.Messages.
                return Regex.IsMatch(text, Resources.Messages.Bij() + Regex.Escape(Pattern) + Resources.Messages.BiK());
            }
        }

        private sealed class MessageFilter
        {
            public bool ExcludeOpening;
            public List<InvoiceRecord> Messages;
            public HashSet<string> Ids;
            public MessageFilter()
            {
            }

            internal bool IsIncluded(InvoiceRecord record)
            {
                // With ExcludeOpening false every record is included; with it true, only records
                // whose MiddleName equals Resources.Messages.qP() are dropped.
                return !ExcludeOpening || !(record.MiddleName == Resources.Messages.qP());
            }

            internal List<InvoiceRecord> TakeFirstFive(IEnumerable<InvoiceRecord> records)
            {
                // Filters before taking, so up to five included records are returned in input
                // order; empty input gives an empty list.
                return records.Where(IsIncluded).Take(5).ToList();
            }

            internal bool HasMatch(InvoiceRecord record)
            {
                MessageMatcher matcher = new MessageMatcher();
                matcher.Message = record;
                // A fresh matcher is created per record, and Any stops at the first entry in
                // Messages that SameRecord accepts.
                return Messages.Any(matcher.SameMessage);
            }

            internal bool HasKnownId(InvoiceRecord record)
            {
                // The lookup key is ComposeFullName of the record, compared with whatever comparer
                // Ids was built with.
                return Ids.Contains(ReportBuilder2.ComposeFullName(record));
            }
        }

        private sealed class MessageMatcher
        {
            public InvoiceRecord Message;
            public MessageMatcher()
            {
            }

            internal bool SameMessage(InvoiceRecord record)
            {
                return ReportBuilder2.SameRecord(Message, record);
            }
        }

        private sealed class XmlMatcher
        {
            public InvoiceRecord Message;
            public Func<XmlElement, bool> Predicate;
            public XmlMatcher()
            {
            }

            internal bool MatchesElement(XmlElement element)
            {
                // The Predicate field is not read here; only Message is passed on to
                // ReportBuilder2.MatchesElement.
                return ReportBuilder2.MatchesElement(element, Message);
            }
        }

        public static class DocumentKinds
        {
            /// <summary>
            /// Fixed lowercase kind names; comparisons against them with == are case-sensitive.
            /// </summary>
            public const string Invoice = "invoice";
            public const string Voucher = "voucher";
            public const string Journal = "journal";
        }

        private struct ElementHolder
        {
            public XmlElement Element;
        }

        private struct TextHolder
        {
            public string Text;
        }

        private struct ReaderHolder
        {
            public SqliteDataReader Reader;
        }

        private static class AccountFilter
        {
            /// <summary>
            /// Static delegate slots that stay null until something assigns them; every
            /// ReportBuilder2 call path shares them.
            /// </summary>
            public static Func<string, bool> IsNonEmpty;
            public static Func<InvoiceRecord, string> SelectKey;
            public static Func<InvoiceRecord, string> SelectName;
        }

        private struct ReportDraft
        {
            public BillSyncService.BillResult Source;
        }
    }
}
