/*
 * Loads statement records for a company and ledger, matches imported entries to ledger accounts,
 * and saves name-to-account links so later imports can resolve the same names. It also builds
 * summary text, JSON objects and Excel header rows from entries. FetchRecords checks the company
 * id against the cached catalog before fetching. SaveExports and PersistRecords both load the
 * company's ledger masters and call LedgerStore.SaveBillLink for a simplified description plus
 * each extracted name part. Timer and event handlers refresh the view only while the panel is
 * visible, checking whether any BridgeControl is active, and DelegateCache2's single instance
 * supplies predicates, selectors and comparers for LINQ and sorting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Bridge;
using Reconciliation;
using Reporting2;
using WebHost;

namespace Reporting
{
    public sealed partial class ImportPanel : BridgeControl
    {
        /// <summary>
        /// Throws an exception whose message starts with the company id when the id is not among
        /// the cached company names, compared ignoring case, so no statement fetch is attempted for
        /// an unknown company. Otherwise it returns Reconciler.FetchStatementsByMonth's result,
        /// passing the boundaries and cancellation token straight through.
        /// </summary>
        private static List<CacheStore.RecordDetails> FetchRecords(string cid, string ledgerName, DateTime startBoundary, DateTime endBoundary, CancellationToken ct)
        {
            if (!CompanyCatalog.GetCachedNames(PageFetcher.LongTimeout).Any(c => string.Equals(c, cid, StringComparison.OrdinalIgnoreCase)))
            { throw new Exception(cid + Resources.Messages.Bnj()); }
            return Reconciler.FetchStatementsByMonth(cid, ledgerName, startBoundary, endBoundary, ct);
        }

        /// <summary>
        /// Matches eb against uv by rules using the company's ledger masters, stores a link from
        /// each matched entry's names to its ledger, and returns the number of matched pairs. Any
        /// exception is logged and returns 0, so a caller cannot tell a failure from a run that
        /// matched nothing.
        /// </summary>
        private static int SaveExports(string cid, IEnumerable<LedgerEntry> eb, List<LedgerEntry> uv, string cs, List<CacheStore.RecordDetails> mp)
        {
            try
            {
                var accounts = LedgerStore.LoadLedgerMasters(cid);
                var pairs = Reconciler.MatchByRules(eb, uv, cs, mp, accounts);

                // Seeded with keys formatted from the loaded accounts, ignoring case. The keys
                // added below are name, then dC(), then ledger, and Add returns false for a key
                // already present, so a pair repeated within this run is saved at most once.
                var savedKeys = new HashSet<string>(accounts.Select(a => DelegateCache2.Instance.FormatPair(a)), StringComparer.OrdinalIgnoreCase);
                foreach (var (entry, ledger) in pairs)
                {
                    // The link kind is the company's contra account name when the ledger is a
                    // stored page for this company. Otherwise it follows the sign of entry.D(): a
                    // value above zero takes BW(), while zero or below takes Bv(), so D() = 0
                    // gives Bv().
                    var kind = PageStore.ContainsPage(cid, ledger) ? VoucherLookup.ContraAccountName(cid) : (entry.D() > 0d ? Resources.Messages.BW() : Resources.Messages.Bv());
                    // One entry yields its simplified full C() text plus every extracted name part
                    // passed through PrefixWithTag, so it can produce several links to the same
                    // ledger.
                    var names = new List<string> { Reconciler.SimplifyText(entry.C()) };
                    names.AddRange(Reconciler.ExtractNameParts(entry.C()).Select(p => DelegateCache2.Instance.PrefixWithMarker(p)));
                    foreach (var name in names)
                    {
                        // Blank names are rejected before Add runs, so no key is ever recorded for
                        // them.
                        if (!string.IsNullOrWhiteSpace(name) && savedKeys.Add(name + Resources.Messages.dC() + ledger))
                        {
                            // Links saved from a rule match always carry the flags false, false,
                            // true, whereas PersistRecords saves with false, the weak flag, false.
                            LedgerStore.SaveBillLink(cid, name, ledger, kind, false, false, true);
                        }
                    }
                }
                return pairs.Count;
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Resources.Messages.BnK(), ex);
                return 0;
            }
        }

        /// <summary>
        /// Keeps only entries that IsMatchingKey accepts and saves their bill keys and pages. Then,
        /// for those that HasNameAndNotLoaded accepts, it adds name links when the entry neither
        /// matches a candidate account nor has a derived key. Any exception is logged and
        /// swallowed, so a failure partway leaves earlier saves in place.
        /// </summary>
        private static void PersistRecords(string cid, List<LedgerEntry> eb)
        {
            try
            {
                var bs = eb.Where(e => DelegateCache2.Instance.HasLedgerAndIncluded(e)).ToList();
                // With no qualifying entry nothing is saved and the ledger masters are never
                // loaded.
                if (bs.Count == 0)
                {
                    return;
                }
                LedgerStore.SaveBillKeys(cid, bs);
                PageStore.SavePages(cid, bs);
                var accounts = LedgerStore.LoadLedgerMasters(cid);

                foreach (var e in bs.Where(p => DelegateCache2.Instance.IsNotPrimaryKind(p)))
                {
                    if (!Reconciler.HasMatchingCandidate(e.C(), accounts) && !Reconciler.HasDerivedKey(e))
                    {
                        // Computed once per entry, so the full-text link and every name-part link
                        // get the same weak flag.
                        var weak = Reconciler.IsWeakMatch(e);
                        // Unlike SaveExports, ledger and kind come from the entry's own F() and
                        // j(), not from a rule match.
                        LedgerStore.SaveBillLink(cid, Reconciler.SimplifyText(e.C()), e.F(), e.j(), false, weak, false);
                        foreach (var part in Reconciler.ExtractNameParts(e.C()))
                        {
                            // Name parts get the gv() prefix directly, the same text
                            // PrefixWithMarker adds.
                            LedgerStore.SaveBillLink(cid, Resources.Messages.gv() + part, e.F(), e.j(), false, weak, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Resources.Messages.Bnk(), ex);
            }
        }

        /// <summary>
        /// Does nothing while the panel is hidden. ReloadIfNameChanged is called only when no
        /// BridgeControl is active, because &amp;&amp; short-circuits, and a reload it reports ends
        /// the tick. In every other case the ledger view is refreshed.
        /// </summary>
        private void OnTimerTick(object sender, EventArgs e)
        {
            if (!Visible)
            {
                return;
            }
            if (!BridgeControl.IsAnyActive() && ReloadIfNameChanged())
            {
                return;
            }
            RefreshLedgerView();
        }

        /// <summary>
        /// A new delegate over the same method and instance compares equal, so this removal matches
        /// a PostUpdateRequest handler added the same way.
        /// </summary>
        private void OnRefreshRequested(object sender, EventArgs e)
        {
            LedgerStore.RemoveChangeListener(new Action<string>(PostUpdateRequest));
        }

        private void OnConnected(object sender, EventArgs e)
        {
            // Detaches PostStatusMessage from SubtitleCache's file-ready notifications through the
            // same delegate-equality rule.
            SubtitleCache.UnsubscribeFileReady(new Action<string>(PostStatusMessage));
        }

        private void OnDisconnected(object sender, EventArgs e)
        {
            // Detaches ScheduleLedgerLoad from SubtitleCache's entry-stored notifications.
            SubtitleCache.UnsubscribeEntryStored(new Action<string>(ScheduleLedgerLoad));
        }

        private void OnSettingsChanged(object sender, EventArgs e)
        {
            // Detaches OnRefreshTick from BridgeControl's active-changed notifications.
            BridgeControl.RemoveActiveChanged(new Action(OnRefreshTick));
        }

        private void OnPeriodicCheck(object sender, EventArgs e)
        {
            ReloadIfChanged();
        }

        /// <summary>
        /// Stops the timer before disposing it, so no further tick is raised once the form is
        /// closed.
        /// </summary>
        private void OnFormClosed(object sender, EventArgs e)
        {
            refreshTimer.Stop();
            refreshTimer.Dispose();
        }

        /// <summary>
        /// Refreshes only while no BridgeControl is active; unlike OnTimerTick, it never attempts a
        /// reload.
        /// </summary>
        private void RefreshIfNeeded()
        {
            if (!BridgeControl.IsAnyActive())
            {
                RefreshLedgerView();
            }
        }

        /// <summary>
        /// Compares the entry id, which GetSequence also returns, with maxSequence; an equal value
        /// is not above.
        /// </summary>
        private bool IsAboveThreshold(LedgerEntry entry)
        {
            return entry.Sequence() > maxSequence;
        }

        /// <summary>
        /// Applies the first SubtitleCache entry for the active ledger only when its Title differs,
        /// ignoring case, from the trimmed bankFilePath. A null entry or an equal title leaves
        /// everything as is, and a null bankFilePath differs from any non-null title.
        /// </summary>
        private void SyncConfigSelection()
        {
            var entry = SubtitleCache.GetFirstEntry(activeLedger);
            if (entry != null && !string.Equals(bankFilePath?.Trim(), entry.Title, StringComparison.OrdinalIgnoreCase))
            {
                ApplyAndRefresh(entry);
            }
        }

        private string NextRowNumber(LedgerEntry entry)
        {
            // rowCounter is incremented before formatting, so if it starts at 0 the first call
            // returns "1". The invariant culture keeps the digits free of culture-specific
            // formatting.
            rowCounter++;
            return rowCounter.ToString(CultureInfo.InvariantCulture);
        }

        private Task ReloadAsync()
        {
            // Passes previousDisplayName only when the trimmed bankFilePath equals
            // previousSourcePath, ignoring case; otherwise it passes null, so a changed source
            // never reuses the old display name. ReloadAllAsync instead always passes null and
            // true.
            return SendCommandAsync(string.Equals(bankFilePath?.Trim(), previousSourcePath, StringComparison.OrdinalIgnoreCase) ? previousDisplayName : null, false);
        }

        private Task ReloadAllAsync()
        {
            return SendCommandAsync(null, true);
        }

        /// <summary>
        /// True when key equals the context text or the Qq() text, both ignoring case. The context
        /// is passed by ref but only read.
        /// </summary>
        private static bool MatchesKey(string key, ref ScoreContext context)
        {
            return string.Equals(key, context.Text, StringComparison.OrdinalIgnoreCase) || string.Equals(key, Resources.Messages.Qq(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds one text line for a group from these parts in order: the group key; BnL() when
        /// IsSignedColumn accepts the key; the entry count, followed by BY() unless the count is 1;
        /// and one marker for each of HasSecondPrefix, HasFirstPrefix and HasMarker that any entry
        /// satisfies. For example, a group of 3 entries matching none of these gets BY() and no
        /// markers, with s() used for every omitted part.
        /// </summary>
        private string DescribeGroup(IGrouping<string, LedgerEntry> group)
        {
            var count = group.Count();
            var text = Resources.Messages.arL() + group.Key + (IsSignedColumn(group.Key) ? Resources.Messages.BnL() : Resources.Messages.s()) +
                Resources.Messages.iE() + count + Resources.Messages.BZ() + (count == 1 ? Resources.Messages.s() : Resources.Messages.BY());
            return text +
                (group.Any(HasSecondPrefix) ? Resources.Messages.Bnl() : Resources.Messages.s()) +
                (group.Any(HasFirstPrefix) ? Resources.Messages.BnM() : Resources.Messages.s()) +
                (group.Any(e => DelegateCache2.Instance.HasMarker(e)) ? Resources.Messages.Bnm() : Resources.Messages.s());
        }

        /// <summary>
        /// Writes one JSON object holding the name, or s() when null, then the amount formatted by
        /// FormatInvariant with holder.Options.Decimals, and then the flag. The amount is written
        /// only when it is above zero; zero and negative amounts all write s(). The writer must be
        /// at a position where a value is allowed, such as inside an array.
        /// </summary>
        private static void WriteJsonEntry(string name, double amount, bool flag, ref JsonWriterHolder holder)
        {
            holder.Writer.WriteStartObject();
            holder.Writer.WriteString(Resources.Messages.BBO(), name ?? Resources.Messages.s());
            holder.Writer.WriteString(Resources.Messages.aJn(), amount > 0d ? FormatInvariant(amount, holder.Options.Decimals) : Resources.Messages.s());
            holder.Writer.WriteBoolean(Resources.Messages.BlR(), flag);
            holder.Writer.WriteEndObject();
        }

        /// <summary>
        /// Replaces every match of the fK() pattern with t(), trims, and caps the result at 38
        /// characters: a longer text keeps its first 37 and gets GO() appended, so a 40-character
        /// input becomes 37 characters plus GO(). A null input is read as s().
        /// </summary>
        internal static string NormalizeName(string text)
        {
            text = Regex.Replace(text ?? Resources.Messages.s(), Resources.Messages.fK(), Resources.Messages.t()).Trim();
            if (text.Length <= 38)
            {
                return text;
            }
            return text.Substring(0, 37) + Resources.Messages.GO();
        }

        /// <summary>
        /// Same steps and limits as NormalizeName, so both give equal output for equal input.
        /// </summary>
        internal static string NormalizeLabel(string text)
        {
            text = Regex.Replace(text ?? Resources.Messages.s(), Resources.Messages.fK(), Resources.Messages.t()).Trim();
            if (text.Length <= 38)
            {
                return text;
            }
            return text.Substring(0, 37) + Resources.Messages.GO();
        }

        /// <summary>
        /// Enumerates items once into a list and joins the first six with fp(). For more than six
        /// it appends eT(), the number left over, and JH(): with 9 items the tail carries 3, and
        /// with six or fewer the tail is s().
        /// </summary>
        internal static string JoinPreview(IEnumerable<string> items)
        {
            var list = items.ToList();
            var head = string.Join(Resources.Messages.fp(), list.Take(6));
            var tail = list.Count <= 6
                ? Resources.Messages.s()
                : Resources.Messages.eT() + (list.Count - 6) + Resources.Messages.JH();
            return head + tail;
        }

        /// <summary>
        /// Adds up to two totals. The first sums GetValueDB over entries that HasPositiveValueD
        /// accepts. The second sums GetValueCB over entries that HasPositiveValueC accepts and is
        /// negated, so it enters as a negative value. An entry accepted by both counts in both
        /// lines, each label embeds the label and count, and an empty side adds nothing, so an
        /// empty list leaves values unchanged.
        /// </summary>
        private static void AddSummaryLines(List<LedgerEntry> entries, string label, ref ColumnValues values)
        {
            var first = entries.Where(e => DelegateCache2.Instance.HasPositiveValue(e)).ToList();
            var second = entries.Where(e => DelegateCache2.Instance.HasPositiveValueC(e)).ToList();
            if (first.Count > 0)
            {
                values.Values.Add((Resources.Messages.BnN() + label + Resources.Messages.Gg() + first.Count + Resources.Messages.Go(),
                    first.Sum(e => DelegateCache2.Instance.GetValueD(e))));
            }
            if (second.Count > 0)
            {
                values.Values.Add((Resources.Messages.Bnn() + label + Resources.Messages.Gg() + second.Count + Resources.Messages.Go(),
                    -second.Sum(e => DelegateCache2.Instance.GetValueC(e))));
            }
        }

        /// <summary>
        /// Puts value under BBp() and flag under BNy(); flag defaults to false when omitted.
        /// </summary>
        internal static Dictionary<string, object> BuildParameters(string value, bool flag = false)
        {
            return new Dictionary<string, object>
            {
                [Resources.Messages.BBp()] = value,
                [Resources.Messages.BNy()] = flag
            };
        }

        /// <summary>
        /// Writes headers bold across the current row starting at column 1, because EPPlus cells
        /// are 1-based. It then advances RowIndex so the caller's next row goes below, and that
        /// advance reaches the caller through the ref parameter.
        /// </summary>
        private static void WriteHeaderRow(string[] headers, ref SheetCursor cursor)
        {
            for (var i = 0; i < headers.Length; i++)
            {
                cursor.Worksheet.Cells[cursor.RowIndex, i + 1].Value = headers[i];
                cursor.Worksheet.Cells[cursor.RowIndex, i + 1].Style.Font.Bold = true;
            }
            cursor.RowIndex++;
        }

        /// <summary>
        /// Plain mutable holder; Note starts as s() rather than null.
        /// </summary>
        private sealed class ExtraSectionWriter
        {
            public int Count;
            public LedgerEntry Entry;
            public string Key;
            public string Name;
            public string Label;
            public double Amount;
            public int Decimals;
            public bool Include;
            public bool IsCredit;
            public string Note = Resources.Messages.s();
            public string RequestId;
            public string Error;
            public string BillKey;
            public bool CanRemember;
            public string PreviousKey;
        }

        /// <summary>
        /// Outcome of one import. Entries, Message, Warnings and Notes are initialised with the
        /// object, so they start non-null; the Warnings and Notes references cannot be replaced,
        /// although their contents can change.
        /// </summary>
        private sealed class ImportResult
        {
            public string FilePath;
            public Reconciler.ImportException Error;
            public bool IsCancelled;
            public bool IsPartial;
            public string Source;
            public string Ledger;
            public bool Saved;
            public List<LedgerEntry> Entries = new List<LedgerEntry>();
            public string Message = Resources.Messages.s();
            public readonly List<string> Warnings = new List<string>();
            public readonly List<string> Notes = new List<string>();
            public bool IsPdf;
            public bool Succeeded;
            public string ErrorMessage;
            public string ErrorKind;
            public string ColumnSummary;
            public bool NeedsRetry;
        }

        /// <summary>
        /// Adapts a delegate to IProgress&lt;T&gt;. Report invokes the callback synchronously on
        /// the reporting thread, with no captured synchronization context as Progress&lt;T&gt;
        /// uses, so a callback that touches controls must marshal to the UI thread itself.
        /// </summary>
        private sealed class CallbackProgress<T> : IProgress<T>
        {
            private readonly Action<T> _callback;

            public CallbackProgress(Action<T> callback)
            {
                _callback = callback;
            }

            public void Report(T value)
            {
                _callback(value);
            }
        }

        /// <summary>
        /// Fetched records with optional opening and closing balances, each null when not set.
        /// </summary>
        private sealed class ProgressReport
        {
            public List<CacheStore.RecordDetails> Records;
            public double? OpeningBalance;
            public double? ClosingBalance;
        }

        [Serializable]
        private sealed partial class DelegateCache2
        {
            /// <summary>
            /// Single shared instance whose methods serve as delegates for filters, projections and
            /// comparers; none of its methods read instance state.
            /// </summary>
            public static readonly DelegateCache2 Instance = new DelegateCache2();

            internal int GetSequence(LedgerEntry entry)
            {
                return entry.Sequence();
            }

            /// <summary>
            /// Rejects entries whose K(), with null read as s(), is accepted by IsExcludedKey, and
            /// entries whose K() equals Hu(). IsExcludedOrPending is its exact negation.
            /// </summary>
            internal bool IsValidPending(LedgerEntry entry)
            {
                return !ImportPanel.IsExcludedKey(entry.K() ?? Resources.Messages.s()) && entry.K() != Resources.Messages.Hu();
            }

            internal bool ContainsKeyword(string text)
            {
                return text.IndexOf(Resources.Messages.QD(), StringComparison.OrdinalIgnoreCase) >= 0;
            }

            internal bool HasTextAndIncluded(LedgerEntry entry)
            {
                return !ImportPanel.IsExcludedKey(entry.K() ?? Resources.Messages.s()) && !string.IsNullOrWhiteSpace(entry.e());
            }

            /// <summary>
            /// Expects a non-null e(), as guaranteed after HasTextAndIncluded;
            /// GetTrimmedTextOrEmpty also accepts null.
            /// </summary>
            internal string GetTrimmedText(LedgerEntry entry)
            {
                return entry.e().Trim();
            }

            internal bool IsPrimaryKind(LedgerEntry entry)
            {
                return entry.K() == Resources.Messages.gu();
            }

            internal bool IsAccountFlagged(Account account)
            {
                return account.IsEdited;
            }

            internal string GetAuthorName(Author author)
            {
                return author.Name;
            }

            internal bool IsAccountOpen(Account account)
            {
                return !account.IsConfirmed;
            }

            /// <summary>
            /// A null B() is matched as s(), so Regex.IsMatch, which throws on null input, never
            /// receives null.
            /// </summary>
            internal bool ReferenceMatchesPattern(LedgerEntry entry)
            {
                return Regex.IsMatch(entry.B() ?? Resources.Messages.s(), Resources.Messages.gm());
            }

            internal bool HasAmount(LedgerEntry entry)
            {
                return entry.d() != 0d;
            }

            internal int GetTotalCount(KeyValuePair<string, (Dictionary<string, int>, int, double, double, string)> kv)
            {
                return kv.Value.Item2;
            }

            internal string GetKey(KeyValuePair<string, (Dictionary<string, int>, int, double, double, string)> kv)
            {
                return kv.Key;
            }

            internal (string, string) GetKeyAndTopEntry(KeyValuePair<string, (Dictionary<string, int>, int, double, double, string)> kv)
            {
                // OrderByDescending is stable, so among equal counts the first inner key in
                // enumeration order wins. First throws on an empty inner dictionary.
                return (kv.Key, kv.Value.Item1.OrderByDescending(GetEntryCount).First().Key);
            }

            internal int GetEntryCount(KeyValuePair<string, int> pair)
            {
                return pair.Value;
            }

            internal bool IsNotEmpty(string text)
            {
                return text.Length > 0;
            }

            internal string Same(string text)
            {
                return text;
            }

            /// <summary>
            /// Same test as HasTextAndIncluded.
            /// </summary>
            internal bool HasDescription(LedgerEntry entry)
            {
                return !ImportPanel.IsExcludedKey(entry.K() ?? Resources.Messages.s()) && !string.IsNullOrWhiteSpace(entry.e());
            }

            internal string GetDescription(LedgerEntry entry)
            {
                return entry.e().Trim();
            }

            internal int CompareByReference(LedgerEntry x, LedgerEntry y)
            {
                // Ordinal comparison, so case matters and uppercase sorts first: "Z" (90) comes
                // before "a" (97).
                return string.CompareOrdinal(x.B() ?? Resources.Messages.s(), y.B() ?? Resources.Messages.s());
            }

            internal int CompareByDescription(LedgerEntry x, LedgerEntry y)
            {
                return string.Compare(x.C() ?? Resources.Messages.s(), y.C() ?? Resources.Messages.s(), StringComparison.OrdinalIgnoreCase);
            }

            internal int CompareBySecondAmount(LedgerEntry x, LedgerEntry y)
            {
                // Double.CompareTo places NaN before every other value, including negative
                // infinity.
                return x.c().CompareTo(y.c());
            }

            internal int CompareByFirstAmount(LedgerEntry x, LedgerEntry y)
            {
                return x.D().CompareTo(y.D());
            }

            internal int CompareByThirdAmount(LedgerEntry x, LedgerEntry y)
            {
                return x.d().CompareTo(y.d());
            }

            internal int CompareByLedger(LedgerEntry x, LedgerEntry y)
            {
                return string.Compare(x.F() ?? Resources.Messages.s(), y.F() ?? Resources.Messages.s(), StringComparison.OrdinalIgnoreCase);
            }

            internal int CompareByKind(LedgerEntry x, LedgerEntry y)
            {
                return string.Compare(x.j() ?? Resources.Messages.s(), y.j() ?? Resources.Messages.s(), StringComparison.OrdinalIgnoreCase);
            }

            internal int CompareByDetail(LedgerEntry x, LedgerEntry y)
            {
                return string.Compare(x.E() ?? Resources.Messages.s(), y.E() ?? Resources.Messages.s(), StringComparison.OrdinalIgnoreCase);
            }

            internal int CompareByStatus(LedgerEntry x, LedgerEntry y)
            {
                return string.Compare(x.K() ?? Resources.Messages.s(), y.K() ?? Resources.Messages.s(), StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Returns 0 for every pair. A stable sort such as LINQ OrderBy then keeps input order,
            /// while List&lt;T&gt;.Sort gives no such guarantee.
            /// </summary>
            internal int KeepOrder(LedgerEntry x, LedgerEntry y)
            {
                return 0;
            }

            internal string GetStringOrEmpty(JsonElement element)
            {
                // GetString returns null for a JSON null and throws for non-string kinds; null
                // becomes s().
                return element.GetString() ?? Resources.Messages.s();
            }

            /// <summary>
            /// Accepts only entries whose l() is false and whose K(), with null read as s(), is not
            /// excluded.
            /// </summary>
            internal bool IsUnloadedIncluded(LedgerEntry entry)
            {
                if (!entry.l())
                {
                    return !ImportPanel.IsExcludedKey(entry.K() ?? Resources.Messages.s());
                }
                return false;
            }

            internal string PrefixWithMarker(string text)
            {
                return Resources.Messages.gv() + text;
            }

            internal string GetGroupKey(LedgerEntry entry)
            {
                return entry.H();
            }

            internal int CountGroup(IGrouping<string, LedgerEntry> group)
            {
                return group.Count();
            }

            internal bool HasMarker(LedgerEntry entry)
            {
                // A null k() is read as s() before the ordinal Contains check for BUu().
                return (entry.k() ?? Resources.Messages.s()).Contains(Resources.Messages.BUu());
            }

            internal bool IsPrimaryOrSecondaryKind(LedgerEntry entry)
            {
                return entry.K() == Resources.Messages.gu() || entry.K() == Resources.Messages.dc();
            }

            internal bool IsNotPrimaryKind(LedgerEntry entry)
            {
                return entry.K() != Resources.Messages.gu();
            }

            internal string SimplifyDescription(LedgerEntry entry)
            {
                return Reconciler.SimplifyText(entry.C());
            }

            internal bool HasMinimumLength(string text)
            {
                // The comparison is >= 3, so exactly three characters passes.
                return text.Length >= 3;
            }

            internal (CatalogEntry, string[]) SplitTitle(CatalogEntry entry)
            {
                // Splits A(), null read as s(), on single spaces and drops empty pieces, so "a  b"
                // yields two words; tabs are not separators.
                return (entry, (entry.Keywords ?? Resources.Messages.s()).Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }

            internal int CountWords((CatalogEntry, string[]) item)
            {
                return item.Item2.Length;
            }

            internal CatalogEntry GetCatalogEntry((CatalogEntry, string[]) item)
            {
                return item.Item1;
            }

            internal string GetAuthorKey(Author author)
            {
                return author.Name;
            }

            internal bool HasDuplicates(IGrouping<string, Author> group)
            {
                // True when one key groups more than one author.
                return group.Count() > 1;
            }

            internal double GetAuthorValue(Author author)
            {
                return author.Amount;
            }

            internal object BuildMessage(string text)
            {
                return BridgeControl.MessageBuilder.Columns(text, null, null, false);
            }

            internal string GetTrimmedTextOrEmpty(LedgerEntry entry)
            {
                return (entry.e() ?? Resources.Messages.s()).Trim();
            }

            internal int CountGroupEntries(IGrouping<string, LedgerEntry> group)
            {
                return group.Count();
            }

            internal string GetReferenceOrEmpty(LedgerEntry entry)
            {
                return entry.B() ?? Resources.Messages.s();
            }

            internal bool MatchesReferencePattern(string text)
            {
                return Regex.IsMatch(text, Resources.Messages.gm());
            }

            internal bool IsIncluded(LedgerEntry entry)
            {
                return !ImportPanel.IsExcludedKey(entry.K() ?? Resources.Messages.s());
            }

            internal (AccountSession.AccountInfo, string, bool) GetAccountInfo()
            {
                string message;
                bool flag;
                // Each of the four GetAccountInfo variants calls FetchAccountInfo with true and
                // returns its two out values in a tuple alongside the result.
                return (AccountSession.FetchAccountInfo(out message, out flag, true), message, flag);
            }

            internal (AccountSession.AccountInfo, string, bool) GetAccountInfoSecond()
            {
                string message;
                bool flag;
                return (AccountSession.FetchAccountInfo(out message, out flag, true), message, flag);
            }

            internal (AccountSession.AccountInfo, string, bool) GetAccountInfoThird()
            {
                string message;
                bool flag;
                return (AccountSession.FetchAccountInfo(out message, out flag, true), message, flag);
            }

            internal (AccountSession.AccountInfo, string, bool) GetAccountInfoFourth()
            {
                string message;
                bool flag;
                return (AccountSession.FetchAccountInfo(out message, out flag, true), message, flag);
            }

            internal void OpenAuthPage()
            {
                // Both auth methods pass the result of DeviceRegistry.GetAuthToken to OpenUrl.
                ImportPanel.OpenUrl(DeviceRegistry.GetAuthToken());
            }

            internal void OpenAuthPageAgain()
            {
                ImportPanel.OpenUrl(DeviceRegistry.GetAuthToken());
            }

            internal string GetSimplifiedDescription(LedgerEntry entry)
            {
                return Reconciler.SimplifyText(entry.C());
            }

            internal bool IsLongEnough(string text)
            {
                return text.Length >= 3;
            }

            internal bool HasNoLedger(LedgerEntry entry)
            {
                return string.IsNullOrWhiteSpace(entry.F());
            }

            internal bool IsPrimaryKindEntry(LedgerEntry entry)
            {
                return entry.K() == Resources.Messages.gu();
            }

            internal bool HasLedgerAndIncluded(LedgerEntry entry)
            {
                // Accepts entries with a non-blank F() whose K() is not excluded; IsAssignable
                // applies the identical test.
                if (!string.IsNullOrWhiteSpace(entry.F()))
                {
                    return !ImportPanel.IsExcludedKey(entry.K() ?? Resources.Messages.s());
                }
                return false;
            }

            internal string GetReferenceText(LedgerEntry entry)
            {
                return entry.B() ?? Resources.Messages.s();
            }

            internal bool IsReferenceMatch(string text)
            {
                return Regex.IsMatch(text, Resources.Messages.gm());
            }

            internal string Unchanged(string text)
            {
                return text;
            }

            internal string GetReferenceValue(LedgerEntry entry)
            {
                return entry.B() ?? Resources.Messages.s();
            }

            internal bool ReferenceMatches(string text)
            {
                return Regex.IsMatch(text, Resources.Messages.gm());
            }

            internal string FormatEntryRow(LedgerEntry entry)
            {
                // Uses D() when above zero, otherwise c(); for example, D() = 0 and c() = 12.5
                // shows 12.5. The row joins b(), that amount, and the normalized C(), with BnS()
                // between them. The amount uses format bD() under the culture named by fE();
                // GetCultureInfo returns a cached read-only instance and throws for an unknown
                // name.
                var amount = entry.D() > 0d ? entry.D() : entry.c();
                return entry.b() + Resources.Messages.BnS() +
                    amount.ToString(Resources.Messages.bD(), CultureInfo.GetCultureInfo(Resources.Messages.fE())) +
                    Resources.Messages.BnS() + ImportPanel.NormalizeName(entry.C());
            }

            internal bool IsAssignable(LedgerEntry entry)
            {
                if (!string.IsNullOrWhiteSpace(entry.F()))
                {
                    return !ImportPanel.IsExcludedKey(entry.K() ?? Resources.Messages.s());
                }
                return false;
            }

            internal bool IsErrorStatus(LedgerEntry entry)
            {
                // K() is handed to RecordStore.IsErrorValue without replacing null.
                return RecordStore.IsErrorValue(entry.K());
            }

            internal bool IsExcludedOrPending(LedgerEntry entry)
            {
                // Exact negation of IsValidPending for the same entry.
                return ImportPanel.IsExcludedKey(entry.K() ?? Resources.Messages.s()) || entry.K() == Resources.Messages.Hu();
            }
        }
    }
}
