/*
 * Imports one company's party balances and outstanding bills into the local SQLite store, then
 * stamps a UTC fetch time. TryImport runs the steps in order: ledger metadata, balances for two
 * groups, bills for the ledgers found, one transactional save, then the timestamp. Balances come
 * from a formula request first, with a line-based parse as the fallback. Bills come from one
 * request for all ledgers, falling back to one request per ledger. ImportIfStale gates the whole
 * import on the timestamp's age and on a company mark stored under a separate key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Reconciliation;
using Resources;
using WebHost;

namespace Reporting2
{
    /// <summary>
    /// Fetches party ledger balances and their outstanding bills from a Tally company and
    /// caches them in the local store, together with the fetch time.
    /// </summary>
    public static class PartyImporter
    {
        /// <summary>
        /// Every progress report in this class uses this value as Total. All bill fetching,
        /// including the per-ledger loop, reports as step 4, so Current never goes past 4.
        /// </summary>
        public const int ProgressTotal = 4;
        const string FetchedAtPrefix = "PartyDataFetchedAt:";
        const string TallyMarkPrefix = "PartyDataTallyMark:";

        /// <summary>Fetch party data for the company and cache it. Returns true on success.</summary>
        public static bool Import(string company,
            IProgress<TaskModels.ProgressReport>? progress = null, System.Threading.CancellationToken cancellationToken = default) =>
            TryImport(company, out _, progress, cancellationToken);

        /// <summary>Fetch party data for the company, cache it, and report the error on failure.</summary>
        public static bool TryImport(string company, out string? error,
            IProgress<TaskModels.ProgressReport>? progress = null, System.Threading.CancellationToken cancellationToken = default)
        {
            error = null;
            // A blank company fails before any request is sent, with the error text taken from
            // Messages.aPj().
            if (string.IsNullOrWhiteSpace(company)) { error = Messages.aPj(); return false; }

            try
            {
                // Steps are reported before their work starts, and the token is checked after each
                // report. A cancel between steps therefore stops the import before the next
                // request.
                progress?.Report(new TaskModels.ProgressReport { Current = 1, Total = ProgressTotal, Message = Messages.aPK() });

                cancellationToken.ThrowIfCancellationRequested();
                // Alias returns the translated text for a key when the table has one, and
                // otherwise the key itself. The column name sent for a group is therefore never
                // missing.
                var aliases = LocalizationTable.LoadTranslations(company);
                string Alias(string key) => aliases.TryGetValue(key, out var translated) ? translated : key;
                // The ledger metadata is read once and shared by both balance fetches. Its request
                // sits outside LoadLedgerInfo's try, so a failing request ends the import here.
                var ledgerInfo = LoadLedgerInfo(company);

                progress?.Report(new TaskModels.ProgressReport { Current = 2, Total = ProgressTotal, Message = Messages.aPk() });
                cancellationToken.ThrowIfCancellationRequested();
                // The untranslated key is passed as the group stored on each balance. The aliased
                // key is passed as the column sent in the request.
                var balances = FetchBalances(company, Messages.Jh(), Alias(Messages.Jh()), ledgerInfo);

                progress?.Report(new TaskModels.ProgressReport { Current = 3, Total = ProgressTotal, Message = Messages.aPL() });
                cancellationToken.ThrowIfCancellationRequested();
                // The second group's balances are appended to the same list, so FetchBills and
                // SaveResults see both groups.
                balances.AddRange(FetchBalances(company, Messages.uW(), Alias(Messages.uW()), ledgerInfo));

                progress?.Report(new TaskModels.ProgressReport { Current = 4, Total = ProgressTotal, Message = Messages.aPl(), Detail = Messages.aPM() });
                cancellationToken.ThrowIfCancellationRequested();
                // Bills are only requested for ledgers that appear in the balances. With no
                // balances, FetchBills returns an empty list without sending a request.
                var bills = FetchBills(company, balances, progress, cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();
                // The save runs before the stamp, so a failed save leaves the old fetch time in
                // place. An exception from SaveResults reaches the catch below and returns false.
                SaveResults(company, balances, bills);
                StampFetchedAt(company);
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Cancellation was rethrown by the catch above, so only real failures are logged
                // here. Their message is handed back to the caller through error.
                PageFetcher.LogError(Messages.aPm(), ex);
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes all balances and bills for the company inside one SQLite transaction. If any
        /// statement throws before Commit, disposing the uncommitted transaction rolls the whole
        /// batch back, and the store keeps its previous rows.
        /// </summary>
        static void SaveResults(string company, List<AccountBalance> balances, List<Transaction> bills)
        {
            using var connection = SqliteStore.OpenConnection();
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            // Every statement runs through this single command, so it has to be bound to the
            // transaction before the first ExecuteNonQuery.
            command.Transaction = transaction;

            // The two statements that run before the inserts both see the company parameter.
            // Parameters are not cleared between them, so the second statement reuses the value
            // added for the first.
            command.CommandText = Messages.aPN();
            command.Parameters.AddWithValue(Messages.bJ(), company);
            command.ExecuteNonQuery();
            command.CommandText = Messages.aPn();
            command.ExecuteNonQuery();

            command.CommandText = Messages.aPO();
            foreach (var data in balances)
            {
                // AddWithValue appends to the collection, so it is cleared on every row. Without
                // this, each insert would carry the previous row's parameters as duplicates.
                command.Parameters.Clear();
                command.Parameters.AddWithValue(Messages.bJ(), company);
                // Null strings are replaced with Messages.s(), so no string column receives a null
                // parameter.
                command.Parameters.AddWithValue(Messages.aPo(), data.Name ?? Messages.s());
                command.Parameters.AddWithValue(Messages.aPP(), data.Group() ?? Messages.s());
                command.Parameters.AddWithValue(Messages.aPp(), data.StockItem() ?? Messages.s());
                command.Parameters.AddWithValue(Messages.ES(), data.Unit() ?? Messages.s());
                command.Parameters.AddWithValue(Messages.aPQ(), data.Debit());
                command.Parameters.AddWithValue(Messages.aPq(), data.Credit());
                command.Parameters.AddWithValue(Messages.Es(), data.DueAmount);
                // The boolean is written as 1 or 0 for SQLite's integer storage.
                command.Parameters.AddWithValue(Messages.aPR(), data.IsInternal() ? 1 : 0);
                command.ExecuteNonQuery();
            }

            command.CommandText = Messages.aPr();
            foreach (var bill in bills)
            {
                command.Parameters.Clear();
                command.Parameters.AddWithValue(Messages.bJ(), company);
                command.Parameters.AddWithValue(Messages.Cb(), bill.GetLedgerName() ?? Messages.s());
                command.Parameters.AddWithValue(Messages.aPS(), bill.GetBillName() ?? Messages.s());
                command.Parameters.AddWithValue(Messages.CB(), bill.Date ?? Messages.s());
                command.Parameters.AddWithValue(Messages.ajy(), bill.GetAmount());
                command.Parameters.AddWithValue(Messages.bK(), bill.RefType ?? Messages.s());
                command.Parameters.AddWithValue(Messages.aPs(), bill.GetSide() ?? Messages.s());
                command.ExecuteNonQuery();
            }

            // Commit only happens after every row is written. The caller stamps the fetch time
            // only once this returns.
            transaction.Commit();
        }

        static void StampFetchedAt(string company)
        {
            // The time is taken in UTC and formatted with the invariant culture, so ReadFetchedAt
            // can parse it regardless of the machine locale. A failure is only logged, and the
            // import still reports success.
            try { SqliteStore.SetValue(Messages.afT() + company, DateTime.UtcNow.ToString(Messages.PF(), System.Globalization.CultureInfo.InvariantCulture)); }
            catch (Exception ex) { PageFetcher.LogError(Messages.aPT(), ex); }
        }

        /// <summary>Mark party data for a company as stale; the next load re-fetches it.</summary>
        public static void ClearFetchedAt(string company)
        {
            if (string.IsNullOrWhiteSpace(company)) return;
            // Errors are logged rather than thrown, so callers can mark data stale without
            // guarding the call.
            try { SqliteStore.SetValue(Messages.afT() + company, Messages.s()); }
            catch (Exception ex) { PageFetcher.LogError(Messages.aPt(), ex); }
        }

        public static DateTime? ReadFetchedAt(string company)
        {
            // A blank company, a blank stored value, an unparseable value or a store error all
            // give null. ImportIfStale treats null as no usable fetch time and re-fetches.
            if (string.IsNullOrWhiteSpace(company)) return null;
            try
            {
                var raw = SqliteStore.GetValue(Messages.afT() + company);
                if (string.IsNullOrWhiteSpace(raw)) return null;
                // RoundtripKind keeps the kind recorded in the stored text, and ToUniversalTime
                // then lines the value up with the DateTime.UtcNow comparison in ImportIfStale.
                return DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
                    ? dt.ToUniversalTime()
                    : null;
            }
            catch (Exception ex) { PageFetcher.LogError(Messages.aPU(), ex); return null; }
        }

        /// <summary>
        /// Re-fetches party data from Tally unless the cached data is younger than the given age
        /// and the company's current mark matches the stored one.
        /// Returns false only when a re-fetch was attempted and failed.
        /// </summary>
        public static bool ImportIfStale(string company, TimeSpan maxAge,
            IProgress<TaskModels.ProgressReport>? progress = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // A blank company counts as nothing to refresh and returns true without fetching.
            if (string.IsNullOrWhiteSpace(company)) return true;

            // Company's current mark, compared against the mark stored with the cached data.
            var mark = GetCompanyMark(company);
            // The mark is the Master and Voucher numbers joined by Messages.dB(). It is compared
            // as plain text with the value stored after the last successful fetch.
            var markText = mark == null ? null : $"{mark.Value.Master}{Messages.dB()}{mark.Value.Voucher}";
            // When no mark can be read, the comparison counts as unchanged, so only the timestamp
            // age decides. A company with no stored mark compares against Messages.s().
            bool markUnchanged = (markText == null) || (markText == (SqliteStore.GetValue(Messages.aPu() + company) ?? Messages.s()));

            var fetchedAt = ReadFetchedAt(company);

            // All three conditions must hold to skip the fetch. For example, with maxAge at 30
            // minutes, a fetch 10 minutes ago and an equal mark, this returns true without a
            // request. At 40 minutes old, or with a different mark, it re-fetches.
            if (fetchedAt.HasValue && (DateTime.UtcNow - fetchedAt.Value) < maxAge && markUnchanged)
                return true;

            // A failed import leaves both the timestamp and the stored mark unchanged, so the next
            // call tries again.
            bool refreshed = Import(company, progress, cancellationToken);
            // Only record the mark after a successful fetch.
            if (refreshed && markText != null)
            {
                // A failure to store the mark is ignored. The next call then sees a mismatch and
                // re-fetches, even though the data is fresh.
                try { SqliteStore.SetValue(Messages.aPu() + company, markText); } catch { }
            }
            return refreshed;
        }

        // Company mark used for the freshness comparison. Best-effort: a null result just
        // degrades to the stored-timestamp rule.
        static (long Master, long Voucher)? GetCompanyMark(string company)
        {
            // The company names are refreshed with PageFetcher.LongTimeout before the marks are
            // read. Any exception from either call yields null instead of failing the staleness
            // check.
            try { CompanyCatalog.RefreshCompanyNames(PageFetcher.LongTimeout); return CompanyCatalog.GetCompanyMarks(company); }
            catch { return null; }
        }

        static Dictionary<string, (string Stockitem, string Unit, bool Internal)> LoadLedgerInfo(string company)
        {
            // Keys ignore case, so lookups by the ledger names in later responses match regardless
            // of casing. A later element with the same name overwrites an earlier one.
            var ledgerInfo = new Dictionary<string, (string Stockitem, string Unit, bool Internal)>(StringComparer.OrdinalIgnoreCase);
            var response = PageFetcher.GetPage(Messages.aPV() + ColumnFormatter.C(company) + Messages.aPv());
            try
            {
                // An empty response, or one containing Messages.ds(), returns the empty map. The
                // balance fetches then fall back to their own defaults for every ledger.
                if (string.IsNullOrWhiteSpace(response) ||
                    response.IndexOf(Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0) return ledgerInfo;

                foreach (XmlElement element in ColumnFormatter.A(ColumnFormatter.b(response), Messages.IK()))
                {
                    var name = ColumnFormatter.A(element);
                    // Elements whose name comes back empty are skipped, so the map never holds an
                    // empty key.
                    if (name.Length == 0) continue;
                    // CleanText returns Messages.aBO() for empty, control-only or matching text. A
                    // unit equal to that value is stored as Messages.s(), so
                    // FetchBalancesByFormula keeps its own empty default.
                    var unit = CleanText(ColumnFormatter.A(element, Messages.Eb()));
                    // The internal flag is true only when the cleaned value equals Messages.Ef(),
                    // ignoring case.
                    ledgerInfo[name] = (CleanText(ColumnFormatter.A(element, Messages.EC())),
                        unit == Messages.aBO() ? Messages.s() : unit,
                        CleanText(ColumnFormatter.A(element, Messages.EF())).Equals(Messages.Ef(), StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (Exception ex) { PageFetcher.LogError(Messages.aPW(), ex); }
            // A parse error is logged and whatever entries were read before it are still returned.
            return ledgerInfo;
        }

        /// <summary>
        /// Tries the formula request first and uses the closing-based request when it yields no
        /// rows or throws. For example, if every formula amount is under 0.005, the list is empty
        /// and the fallback runs. An exception from the fallback itself propagates to TryImport.
        /// </summary>
        static List<AccountBalance> FetchBalances(string company, string group, string column, Dictionary<string, (string Stockitem, string Unit, bool Internal)>? ledgerInfo)
        {
            try
            {
                var balances = FetchBalancesByFormula(company, group, column, ledgerInfo);
                return balances.Count > 0 ? balances : FetchBalancesByClosing(company, group, column, ledgerInfo);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.aPw(), ex);
                return FetchBalancesByClosing(company, group, column, ledgerInfo);
            }
        }

        static List<AccountBalance> FetchBalancesByFormula(string company, string group, string? column, Dictionary<string, (string Stockitem, string Unit, bool Internal)>? ledgerInfo)
        {
            // A blank column falls back to the group name for the request text.
            var columns = string.IsNullOrWhiteSpace(column) ? group : column;
            var request = Messages.aPX() + ColumnFormatter.C(company) + Messages.aPx() + ColumnFormatter.C(columns) + Messages.alG();
            var response = PageFetcher.GetPage(request);
            var error = ColumnFormatter.A(response ?? Messages.s(), Messages.afy());
            // A non-null result from the Messages.afy() check becomes an exception. FetchBalances
            // catches it and switches to the closing-based route.
            if (error != null) throw new Exception(Messages.aPY() + column + Messages.aPy() + error.Trim());

            var balances = new List<AccountBalance>();
            foreach (XmlElement element in ColumnFormatter.A(ColumnFormatter.b(response), Messages.IK()))
            {
                var name = ColumnFormatter.A(element);
                if (name.Length == 0) continue;

                var amount = ParseAmount(ColumnFormatter.A(element, Messages.aIR()));
                // Amounts within half a cent of zero are dropped, so settled ledgers produce no
                // balance row.
                if (Math.Abs(amount) < 0.005) continue;

                var stockitem = Messages.aBO();
                var unit = Messages.s();
                bool isInternal = false;
                // Stock item and unit from the ledger metadata are used only when they are
                // non-empty. Otherwise the defaults set just above stay in place.
                if (ledgerInfo != null && ledgerInfo.TryGetValue(name, out var info))
                {
                    if (!string.IsNullOrEmpty(info.Stockitem)) stockitem = info.Stockitem;
                    if (!string.IsNullOrEmpty(info.Unit)) unit = info.Unit;
                    isInternal = info.Internal;
                }

                // A negative amount is a debit and a positive one a credit, and the net stored is
                // credit minus debit. For example, -250 gives debit 250, credit 0 and net -250,
                // while 400 gives debit 0, credit 400 and net 400.
                double debit = amount < 0 ? -amount : 0;
                double credit = amount > 0 ? amount : 0;
                var balance = new AccountBalance();
                balance.SetName(name);
                balance.SetGroup(group);
                balance.SetStockItem(stockitem);
                balance.SetUnit(unit);
                balance.SetDebit(debit);
                balance.SetCredit(credit);
                balance.SetDueAmount(credit - debit);
                balance.SetInternal(isInternal);
                balances.Add(balance);
            }
            return balances;
        }

        // Line-based fallback: reads each ledger's opening and closing values from the raw response.
        static List<AccountBalance> FetchBalancesByClosing(string company, string group, string? column, Dictionary<string, (string Stockitem, string Unit, bool Internal)>? ledgerInfo)
        {
            // Request errors are raised here the same way as in the formula route, with
            // Messages.apa() in the exception text.
            var request = Messages.aPZ() + ColumnFormatter.C(company) + Messages.aPz() + ColumnFormatter.C(column) + Messages.apA();
            var response = PageFetcher.GetPage(request);
            var error = ColumnFormatter.A(response ?? Messages.s(), Messages.afy());
            if (error != null) throw new Exception(Messages.aPY() + column + Messages.apa() + error.Trim());
            // From here on response is treated as text, so a null response becomes Messages.s()
            // and yields no lines and no balances.
            response ??= Messages.s();

            // The parse is a line-by-line state machine. Name, stock item, unit and opening
            // persist across lines until a closing line turns them into one balance.
            var lines = response.Split('\n');
            var name = Messages.s();
            var opening = Messages.s();
            var closing = Messages.s();
            var stockitem = Messages.s();
            var unit = Messages.s();
            bool done = false;
            var balances = new List<AccountBalance>();

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                // A name line starts a new ledger and clears done, which re-arms the closing
                // handler for it.
                if (line.Contains(Messages.apB())) { name = InnerValue(line); done = false; }
                if (line.Contains(Messages.apb())) stockitem = CleanText(InnerValue(line));
                if (line.Contains(Messages.apC())) unit = CleanText(InnerValue(line));
                if (line.Contains(Messages.apc())) opening = InnerValue(line);
                if (line.Contains(Messages.apD()))
                {
                    closing = InnerValue(line);
                    // After a ledger has produced its balance, further closing lines are ignored
                    // until the next name line, so each name yields at most one row.
                    if (done) continue;

                    bool isInternal = false;
                    // Metadata overrides the values parsed from the response, except a stock item
                    // equal to Messages.aBO(). That value would otherwise replace a real stock
                    // item read from the response.
                    if (ledgerInfo != null && ledgerInfo.TryGetValue(name, out var info))
                    {
                        if (!string.IsNullOrEmpty(info.Stockitem) && info.Stockitem != Messages.aBO()) stockitem = info.Stockitem;
                        if (!string.IsNullOrEmpty(info.Unit)) unit = info.Unit;
                        isInternal = info.Internal;
                    }
                    // An empty stock item falls back to Messages.aBO(), matching the formula
                    // route's default.
                    if (string.IsNullOrEmpty(stockitem)) stockitem = Messages.aBO();

                    // Opening and closing are taken as absolute values, and the change is closing
                    // minus opening. For example, opening -100 and closing 300 store 100, 300 and
                    // a change of 200.
                    double openingAmount = Math.Abs(ParseAmount(opening));
                    double closingAmount = Math.Abs(ParseAmount(closing));
                    double change = closingAmount - openingAmount;

                    var balance = new AccountBalance();
                    balance.SetName(name);
                    balance.SetGroup(group);
                    balance.SetStockItem(stockitem);
                    balance.SetUnit(unit);
                    balance.SetDebit(openingAmount);
                    balance.SetCredit(closingAmount);
                    balance.SetDueAmount(change);
                    balance.SetInternal(isInternal);
                    balances.Add(balance);
                    // All carried fields are cleared, so values from one ledger never leak into
                    // the next.
                    unit = stockitem = closing = opening = name = Messages.s();
                    done = true;
                }
            }
            return balances;
        }

        static List<Transaction> FetchBills(string company, List<AccountBalance> balances, IProgress<TaskModels.ProgressReport>? progress = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // The set keeps each balance's non-blank a() value and ignores case. Duplicates across
            // the two groups collapse into one entry.
            var ledgers = new HashSet<string>(balances.Select(balance => balance.Name).Where(s => !string.IsNullOrWhiteSpace(s)), StringComparer.OrdinalIgnoreCase);
            // With no ledgers there is nothing to match, so no request is sent.
            if (ledgers.Count == 0) return new List<Transaction>();
            cancellationToken.ThrowIfCancellationRequested();

            var request = Messages.apd() + ColumnFormatter.C(company) + Messages.apE();

            string response;
            try
            {
                // If the single request for all bills throws, the error is logged and every ledger
                // is requested on its own instead.
                response = PageFetcher.GetPage(request);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Messages.ape(), ex);
                return FetchBillsPerLedger(company, ledgers, progress, cancellationToken);
            }

            // Progress stays at step 4, and the detail shows how many ledgers are being matched.
            progress?.Report(new TaskModels.ProgressReport { Current = 4, Total = ProgressTotal, Message = Messages.aPl(), Detail = Messages.apF() + ledgers.Count + Messages.apf() });
            var bills = ParseBills(response, ledgers, cancellationToken);
            // An empty result falls back to per-ledger requests unless IsGenuinelyEmpty confirms
            // the response really holds no bills. A response ParseBills could not load also leads
            // to the fallback.
            if (bills.Count == 0 && !IsGenuinelyEmpty(response))
                return FetchBillsPerLedger(company, ledgers, progress, cancellationToken);

            return bills;
        }

        /// <summary>
        /// True when an empty bill list is a valid, error-free response rather than a layout that
        /// could not be read; otherwise the bills are fetched ledger by ledger.
        /// </summary>
        static bool IsGenuinelyEmpty(string response)
        {
            // A response without Messages.apG(), or one containing Messages.ds(), is never
            // accepted as empty.
            if (string.IsNullOrWhiteSpace(response) ||
                response.IndexOf(Messages.apG(), StringComparison.OrdinalIgnoreCase) < 0) return false;
            if (response.IndexOf(Messages.ds(), StringComparison.OrdinalIgnoreCase) >= 0) return false;

            // A match on the Messages.apg() pattern also rejects the response, ignoring case.
            if (System.Text.RegularExpressions.Regex.IsMatch(response, Messages.apg(),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return false;

            try
            {
                // The final test is that ColumnFormatter.b accepts the response without throwing.
                // Any exception counts as unreadable and triggers the per-ledger fallback.
                ColumnFormatter.b(response);
                return true;
            }
            catch { return false; }
        }

        static List<Transaction> FetchBillsPerLedger(string company, HashSet<string> ledgers, IProgress<TaskModels.ProgressReport>? progress, System.Threading.CancellationToken cancellationToken)
        {
            var bills = new List<Transaction>();
            // The set is copied to a list so the loop can report a position. For example, with 3
            // ledgers the details read 1, 2 and 3 of 3. Cancellation is checked before each
            // request.
            var ledgerList = new List<string>(ledgers);
            for (int i = 0; i < ledgerList.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new TaskModels.ProgressReport { Current = 4, Total = ProgressTotal, Message = Messages.aPl(), Detail = Messages.k() + ledgerList[i] + Messages.apH() + (i + 1) + Messages.Fs() + ledgerList.Count + Messages.Go() });
                bills.AddRange(FetchLedgerBills(company, ledgerList[i]));
            }
            return bills;
        }

        static List<Transaction> ParseBills(string response, HashSet<string> ledgers, System.Threading.CancellationToken cancellationToken)
        {
            var bills = new List<Transaction>();
            // Setting XmlResolver to null stops XmlDocument from resolving external entities or
            // DTDs referenced by the response.
            var document = new XmlDocument { XmlResolver = null };
            // Malformed XML is logged and gives an empty list, which FetchBills then weighs with
            // IsGenuinelyEmpty.
            try { document.LoadXml(response); }
            catch (XmlException ex) { PageFetcher.LogError(Messages.aph(), ex); return bills; }

            foreach (XmlNode billNode in document.GetElementsByTagName(Messages.Le()))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string type = Messages.s(), reference = Messages.s(), amountText = Messages.s(), ledger = Messages.s();
                foreach (XmlNode child in billNode.ChildNodes)
                {
                    if (child.NodeType != XmlNodeType.Element) continue;
                    var childName = child.Name;
                    if (childName == Messages.du()) type = (child.InnerText ?? Messages.s()).Trim();
                    else if (childName == Messages.YZ()) reference = (child.InnerText ?? Messages.s()).Trim();
                    else if (childName == Messages.aIR()) amountText = (child.InnerText ?? Messages.s()).Trim();
                    else if (childName == Messages.dv()) ledger = (child.InnerText ?? Messages.s()).Trim();
                }
                // Bills with no ledger, or a ledger outside the imported balances, are skipped.
                // Matching uses the set's case-insensitive comparer.
                if (ledger.Length == 0 || !ledgers.Contains(ledger)) continue;
                // A missing type defaults to Messages.cf(), which is also the kind chosen when the
                // type matches Messages.apI().
                if (string.IsNullOrEmpty(type)) type = Messages.cf();

                double amount = ParseAmount(amountText);
                if (Math.Abs(amount) > 0.005)
                {
                    // The type is lowercased before the comparison, so only the lowercase form of
                    // Messages.apI() needs to match.
                    var kind = type.ToLower() == Messages.apI() ? Messages.cf() : Messages.nW();
                    // The sign of the amount picks the side, and the stored amount is always its
                    // absolute value. For example, -75 is stored as 75 with side Messages.eO().
                    var side = amount > 0 ? Messages.cF() : Messages.eO();
                    var bill = new Transaction();
                    bill.SetLedgerName(ledger);
                    bill.SetBillName(type);
                    bill.SetDate(reference);
                    bill.SetAmount(Math.Abs(amount));
                    bill.SetRefType(kind);
                    bill.SetSide(side);
                    bills.Add(bill);
                }
            }
            return bills;
        }

        static List<Transaction> FetchLedgerBills(string company, string ledger)
        {
            var bills = new List<Transaction>();
            // The request sits outside the try, so a failed request for one ledger propagates and
            // ends the whole import. A parse error inside the try is logged and ends it too.
            var request = Messages.apd() + ColumnFormatter.C(company) + Messages.api() + ColumnFormatter.C(ledger) + Messages.apJ();
            var response = PageFetcher.GetPage(request);

            try
            {
                var document = new XmlDocument { XmlResolver = null };
                document.LoadXml(response);
                foreach (XmlNode billNode in document.GetElementsByTagName(Messages.Le()))
                {
                    string type = Messages.s(), reference = Messages.s(), amountText = Messages.s();
                    foreach (XmlNode child in billNode.ChildNodes)
                    {
                        if (child.NodeType != XmlNodeType.Element) continue;
                        var childName = child.Name;
                        if (childName == Messages.du()) type = (child.InnerText ?? Messages.s()).Trim();
                        else if (childName == Messages.YZ()) reference = (child.InnerText ?? Messages.s()).Trim();
                        else if (childName == Messages.aIR()) amountText = (child.InnerText ?? Messages.s()).Trim();
                    }
                    // Each bill is attributed to the requested ledger, not to a ledger read from
                    // the bill. Otherwise the rules match ParseBills.
                    if (string.IsNullOrEmpty(type)) type = Messages.cf();

                    double amount = ParseAmount(amountText);
                    if (Math.Abs(amount) > 0.005)
                    {
                        var kind = type.ToLower() == Messages.apI() ? Messages.cf() : Messages.nW();
                        var side = amount > 0 ? Messages.cF() : Messages.eO();
                        var bill = new Transaction();
                        bill.SetLedgerName(ledger);
                        bill.SetBillName(type);
                        bill.SetDate(reference);
                        bill.SetAmount(Math.Abs(amount));
                        bill.SetRefType(kind);
                        bill.SetSide(side);
                        bills.Add(bill);
                    }
                }
            }
            catch (Exception ex) { PageFetcher.LogError(Messages.apj() + ledger + Messages.Go(), ex); throw; }
            return bills;
        }

        static string InnerValue(string line)
        {
            // Takes the text between the first '>' and the last '<'. For example, "<A>x</A>" gives
            // start 2 and end 4, so one character, "x", is returned. A line without both brackets
            // in that order gives Messages.s().
            var start = line.IndexOf('>');
            var end = line.LastIndexOf('<');
            if (start < 0 || end <= start) return Messages.s();
            return line.Substring(start + 1, end - start - 1).Trim().Replace(Messages.apK(), Messages.apk()).Replace(Messages.apL(), Messages.ug()).Replace(Messages.apl(), Messages.uH()).Replace(Messages.apM(), Messages.bg()).Replace(Messages.apm(), Messages.apN());
        }

        static string CleanText(string text)
        {
            // Empty input, control-only input and text containing Messages.ef() all map to
            // Messages.aBO(). That value is the shared default for stock items and units.
            if (string.IsNullOrEmpty(text)) return Messages.aBO();

            var builder = new System.Text.StringBuilder();
            // Characters below code 32 are dropped, so tabs, carriage returns and line feeds
            // disappear. For example, "a\tb" becomes "ab".
            foreach (char character in text)
                if (character >= 32) builder.Append(character);

            var cleaned = builder.ToString().Trim();
            if (string.IsNullOrEmpty(cleaned) || cleaned.ToLower().Contains(Messages.ef())) return Messages.aBO();
            return cleaned;
        }

        /// <summary>
        /// Every amount in the formula, closing and bill routes is read through this one helper, so
        /// they all parse numbers the same way.
        /// </summary>
        static double ParseAmount(string text) =>
            NumberConverter.ParseLoose(text);
    }
}
