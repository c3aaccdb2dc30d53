/*
 * Turns bank statement rows into UsageReport transactions, either from a DataTable or from text
 * sent to a language model. ParseTable finds a header row, reads each data row through the
 * detected column map, folds continuation lines into the previous transaction, and may hand rows
 * with negative amounts to ReconcilePairs. ParseChunkedText splits long text into line chunks and
 * calls ParseRemoteText for each one. Both text paths finish with FormatIndexList, which reassigns
 * amounts between the debit (Total) and credit (Tax) fields when the running balance (Discount)
 * points the other way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Accounting;
using App.Strings;

namespace Allocation
{
    /// <summary>
    /// Parses bank statements (PDF, Excel, CSV) to extract transactions.
    /// </summary>
    public static partial class StatementParser
    {
        #region Excel/CSV Parsing

        /// <summary>
        /// Returns an empty list when none of the first 40 rows gives a complete column map. With
        /// multiColumnDescriptions set, a description spilling into extra cells is joined back
        /// together, and later mapped columns are shifted right to match.
        /// </summary>
        private static List<UsageReport> ParseTable(
            System.Data.DataTable table, string sourceBank, string sourceType, bool multiColumnDescriptions = false)
        {
            var transactions = new List<UsageReport>();
            int rowCount = table.Rows.Count;
            int columnCount = table.Columns.Count;

            // HeaderRow stays -1 and HeaderMapping stays null until a row yields a complete map;
            // the null check below depends on this.
            var mapping = (HeaderMapping: (Anchors)null, HeaderRow: -1);
            int startRow = -1;

            // Scan for the first complete header row
            for (int i = 0; i < Math.Min(40, rowCount); i++)
            {
                // The first row whose map is complete wins, and data rows start just after it.
                var result = DetectColumnMap(table, i);
                if (result.IsComplete)
                {
                    mapping = (result, i);
                    startRow = i;
                    break;
                }
            }

            if (mapping.HeaderMapping == null) return transactions;

            // Process data rows
            int lastProcessedRow = -1;
            // Collects rows whose raw debit or credit was negative; ReconcilePairs may later swap
            // their direction.
            HashSet<UsageReport> CreditTransactions = new HashSet<UsageReport>();
            // lastProcessedRow is only set after a row is added or appended, so a continuation row
            // can only follow a row that produced or extended a transaction.
            for (int rowIdx = startRow + 1; rowIdx < rowCount; rowIdx++)
            {
                var row = table.Rows[rowIdx];
                int extraCols = 0;

                // Determine any spill columns
                if (multiColumnDescriptions)
                {
                    // Finds the rightmost non-blank cell, scanning right to left.
                    int lastNonEmptyFieldIndex = -1;
                    for (int fi = columnCount - 1; fi >= 0; fi--)
                    {
                        if (ToInvariantString(row[fi]).Trim().Length > 0)
                        {
                            lastNonEmptyFieldIndex = fi;
                            break;
                        }
                    }
                    // Cells past the ninth mapped column count as spill. For example, with the
                    // ninth mapped column at 5 and the last filled cell at 7, extraCols is 2.
                    if (lastNonEmptyFieldIndex > mapping.HeaderMapping.ninth)
                    {
                        extraCols = lastNonEmptyFieldIndex - mapping.HeaderMapping.ninth;
                    }
                }

                object ReadValue(int column)
                {
                    // Columns after the description column are shifted by extraCols. With the
                    // description at 1 and extraCols 2, mapped column 3 reads cell 5, and
                    // out-of-range indexes read as null.
                    int index = column > mapping.HeaderMapping.second ? column + extraCols : column;
                    return index >= 0 && index < columnCount ? row[index] : null;
                }

                var dateValue = ReadValue(mapping.HeaderMapping.first);
                string dateStr = ToInvariantString(dateValue).Trim();
                // With spill, the description joins cells second through second+extraCols, so it
                // takes the cells that ReadValue skips.
                string descStr = extraCols == 0
                    ? ToInvariantString(ReadValue(mapping.HeaderMapping.second))
                    : string.Join(StringTable.DecodedString282(), Enumerable.Range(mapping.HeaderMapping.second, extraCols + 1).Select(i => ToInvariantString(row[i])));
                descStr = Regex.Replace(descStr, StringTable.CachedString409(), StringTable.DecodedString37()).Trim();

                // Rows with neither a date nor a description are skipped entirely.
                if (string.IsNullOrWhiteSpace(dateStr) && string.IsNullOrWhiteSpace(descStr)) continue;

                // An unmapped column (index below 0) gives an amount of 0.
                double rawDebit = mapping.HeaderMapping.third >= 0 ? ParseAmount(ToInvariantString(ReadValue(mapping.HeaderMapping.third))) : 0;
                double rawCredit = mapping.HeaderMapping.fourth >= 0 ? ParseAmount(ToInvariantString(ReadValue(mapping.HeaderMapping.fourth))) : 0;

                double debit = Math.Abs(rawDebit), credit = Math.Abs(rawCredit);
                // A minus sign in either column is kept here, since debit and credit are stored as
                // absolute values.
                bool mainCredit = rawDebit < 0 || rawCredit < 0;
                double balance = 0;

                // ParseSignedAmount reports the sign separately, and a negative sign forces the
                // stored balance negative.
                string balStr = mapping.HeaderMapping.fifth >= 0 ? ToInvariantString(ReadValue(mapping.HeaderMapping.fifth)).Trim() : StringTable.DecodedString35();
                if (balStr.Length > 0)
                {
                    balance = ParseSignedAmount(balStr, out int sign);
                    if (sign < 0) balance = -Math.Abs(balance);
                }

                string type = mapping.HeaderMapping.sixth >= 0 ? ToInvariantString(ReadValue(mapping.HeaderMapping.sixth)).Trim() : StringTable.DecodedString35();

                // A single signed amount column is used only when neither the debit nor the credit
                // column gave a value.
                if (mapping.HeaderMapping.seventh >= 0 && debit == 0 && credit == 0)
                {
                    double signedAmt = ParseSignedAmount(ToInvariantString(ReadValue(mapping.HeaderMapping.seventh)), out int hintSign);
                    if (signedAmt != 0)
                    {
                        int sign = mapping.HeaderMapping.eighth >= 0 ? ClassifyDirection(ToInvariantString(ReadValue(mapping.HeaderMapping.eighth))) : 0;
                        if (sign == 0) sign = hintSign;
                        // The direction comes from the direction column, then the amount's own
                        // sign hint, then a fallback. The fallback is a debit when the amount is
                        // negative or a direction column exists but gave no answer; otherwise it
                        // is a credit.
                        if (sign == 0) sign = (signedAmt < 0 || mapping.HeaderMapping.eighth >= 0) ? -1 : 1;
                        if (sign < 0) debit = Math.Abs(signedAmt);
                        else credit = Math.Abs(signedAmt);
                    }
                }

                // A row with no amount is either a continuation of the previous transaction or
                // ignored; it never becomes a transaction of its own.
                if (debit == 0 && credit == 0)
                {
                    // A continuation needs to directly follow the last processed row, have no date
                    // and no balance, have a description, and contain none of the ExcludedTerms in
                    // its upper-cased text.
                    if (lastProcessedRow == rowIdx - 1 && dateStr.Length == 0 && descStr.Length > 0 && balStr.Length == 0
                        && !ExcludedTerms.Any(descStr.ToUpper().Contains))
                    {
                        transactions[transactions.Count - 1].Owner = (transactions[transactions.Count - 1].Owner + StringTable.DecodedString37() + descStr).Trim();
                        lastProcessedRow = rowIdx;
                    }
                    continue;
                }
                // Rows holding both a debit and a credit are dropped.
                if (debit > 0 && credit > 0) continue;

                // Excel serial numbers between 20000 and 80000 are converted through FromOADate,
                // while other values go through NormalizeDate as text.
                string dateString = dateValue is DateTime dt ? dt.ToString(StringTable.DecodedString167())
                                   : (dateValue is double dnum && dnum > 20000 && dnum < 80000 ? DateTime.FromOADate(dnum).ToString(StringTable.DecodedString167())
                                   : NormalizeDate(dateStr));

                var txnToAdd = new UsageReport
                {
                    Code = sourceBank,
                    Title = dateString,
                    Period = FormatDisplayDate(dateString),
                    Owner = descStr,
                    Total = debit,
                    Tax = credit,
                    Discount = balance,
                    Currency = type,
                    Reference = sourceType,
                    Region = credit > 0 ? StringTable.DecodedString112() : StringTable.CachedString430(),
                    Token = StringTable.DecodedString78()
                };
                transactions.Add(txnToAdd);
                // Only rows that are actually added can be reconciled, so skipped rows never enter
                // the set.
                if (mainCredit) CreditTransactions.Add(txnToAdd);

                lastProcessedRow = rowIdx;
            }

            // Once any row satisfies IsDateCode, every row that is not IsPosted is removed.
            if (transactions.Any(IsDateCode))
            {
                transactions.RemoveAll(t => !t.IsPosted);
            }

            // Reconciliation runs only when some amount carried a minus sign.
            if (CreditTransactions.Count > 0)
                ReconcilePairs(transactions, CreditTransactions);

            return transactions;
        }

        /// <summary>
        /// If at most half of the transactions carry a negative-sign marker and the running balances of
        /// neighbouring rows agree in at least 80% of cases, swaps debit and credit on the marked rows
        /// whose balance only fits the opposite direction.
        /// </summary>
        private static void ReconcilePairs(List<UsageReport> transactions, HashSet<UsageReport> CreditTransactions)
        {
            // A row marked negative counts as a match even when its balance does not fit.
            bool IsMatchOrContained(double balance, UsageReport txn)
                => IsForwardMatch(balance, txn) || CreditTransactions.Contains(txn);

            // For example, 10 transactions with 5 marked rows proceed, but 6 marked rows return
            // unchanged.
            if (transactions.Count < 2 || (CreditTransactions.Count * 2) > transactions.Count) return;

            int debitScore = 0, creditScore = 0;
            // Each adjacent pair is scored twice: once with the earlier row's balance against the
            // later row, and once the other way round.
            for (int i = 1; i < transactions.Count; i++)
            {
                if (IsMatchOrContained(transactions[i - 1].Discount, transactions[i])) debitScore++;
                if (IsMatchOrContained(transactions[i].Discount, transactions[i - 1])) creditScore++;
            }

            int n = transactions.Count - 1;
            // With 10 transactions n is 9, so the better score needs to reach 7.2, which in
            // practice means 8.
            if (Math.Max(debitScore, creditScore) < (n * 0.80)) return;

            // preferDebit compares against the next row's balance; otherwise the previous row's
            // balance is used.
            bool preferDebit = creditScore > debitScore;

            for (int i = 0; i < transactions.Count; i++)
            {
                var txn = transactions[i];
                if (!CreditTransactions.Contains(txn)) continue;

                int neighbour = preferDebit ? i + 1 : i - 1;
                if (neighbour < 0 || neighbour >= transactions.Count) continue;

                double expected = transactions[neighbour].Discount;
                // Swaps only when the neighbour's balance fails the forward check but passes the
                // backward one.
                if (!IsForwardMatch(expected, txn) && IsBackwardMatch(expected, txn))
                {
                    double oldDebit = txn.Total;
                    // Region is recomputed after the swap so that the label follows the new credit
                    // value.
                    txn.Total = txn.Tax; txn.Tax = oldDebit;
                    txn.Region = txn.Tax > 0 ? StringTable.DecodedString112() : StringTable.CachedString430();
                }
            }
        }

        #endregion

        #region Text Parsing

        /// <summary>
        /// Parses bank statement text through the configured language model and builds
        /// transactions from the JSON array it returns.
        /// </summary>
        /// <param name="text">Raw text extracted from a PDF or other document.</param>
        /// <param name="model">Model ID (caller passes the configured model).</param>
        /// <param name="sourceBank">Bank identifier to stamp on each transaction.</param>
        /// <param name="sourceType">Source type to stamp on each transaction.</param>
        /// <param name="ct">Cancellation token.</param>
        public static List<UsageReport> ParseRemoteText(
            string text, string model, string sourceBank, string sourceType,
            System.Threading.CancellationToken ct = default
        )
        {
            var transactions = new List<UsageReport>();
            // Input longer than 12000 characters is cut, and a marker string from the table is
            // appended.
            if (text.Length > 12000) text = text.Substring(0, 12000) + StringTable.CachedString475();
            string userPrompt = StringTable.CachedString476() + text;
            string rawResult;
            // Cloud providers go through LanguageModelClient; otherwise a local call with a 2048
            // limit is used.
            if (LanguageModelClient.IsCloudProvider())
                rawResult = LanguageModelClient.SendPrompt(LanguageModelClient.GetApiKey() != StringTable.DecodedString35() ? model : model, userPrompt, ct);
            else
                rawResult = JsonRepair.SendLocalPrompt(model, userPrompt, ct, true, 2048);

            // The reply is either an object holding the transactions array or text
            // from which the array is extracted.
            JsonElement txnArray;
            try
            {
                // A reply whose root is not an object makes TryGetProperty throw, so such replies
                // also take the extraction path in the catch. If that extraction fails too, the
                // exception reaches the caller.
                using (var env = JsonDocument.Parse(rawResult))
                {
                    // Clone keeps the element usable after the JsonDocument is disposed at the end
                    // of the using block.
                    if (env.RootElement.TryGetProperty(StringTable.CachedString477(), out var t))
                        txnArray = t.Clone();
                    else
                        txnArray = ParseAndClone(JsonRepair.ExtractJsonArray(rawResult));
                }
            }
            catch
            {
                txnArray = ParseAndClone(JsonRepair.ExtractJsonArray(rawResult));
            }

            string arrayJson = txnArray.GetRawText();
            try
            {
                // If the root is not an array, or any element fails to read, the catch below keeps
                // the rows added so far.
                using var arr = JsonDocument.Parse(arrayJson);
                foreach (var el in arr.RootElement.EnumerateArray())
                {
                    string dateRaw = GetStringProperty(el, StringTable.CachedString478());
                    string desc = GetStringProperty(el, StringTable.CachedString479());
                    double txDebit = GetNumberProperty(el, StringTable.CachedString480());
                    double txCredit = GetNumberProperty(el, StringTable.CachedString481());
                    double txBalance = GetNumberProperty(el, StringTable.CachedString482());
                    string txType = GetStringProperty(el, StringTable.CachedString483());

                    // Elements without a date, or whose date matches the table pattern, are
                    // skipped.
                    if (string.IsNullOrWhiteSpace(dateRaw)) continue;
                    if (System.Text.RegularExpressions.Regex.IsMatch(dateRaw.Trim(), StringTable.CachedString484()))
                        continue;

                    string normDate = NormalizeDate(dateRaw);
                    if (string.IsNullOrWhiteSpace(normDate)) continue;
                    // The normalized date must parse exactly in the table format, otherwise the
                    // element is dropped.
                    if (!DateTime.TryParseExact(normDate, StringTable.DecodedString167(),
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var parsedDate)) continue;
                    // Dates outside the years 2000 to 2035 are treated as misread and skipped.
                    if (parsedDate.Year < 2000 || parsedDate.Year > 2035) continue;

                    // An element needs either a description or an amount.
                    if (string.IsNullOrWhiteSpace(desc) && txDebit == 0 && txCredit == 0) continue;
                    if (txDebit > 0 && txCredit > 0) continue; // impossible — skip

                    transactions.Add(new UsageReport
                    {
                        Code = sourceBank,
                        Title = normDate,
                        Period = FormatDisplayDate(normDate),
                        Owner = desc,
                        Total = txDebit,
                        Tax = txCredit,
                        Discount = txBalance,
                        Currency = txType,
                        Reference = sourceType,
                        Region = txCredit > 0 ? StringTable.DecodedString112() : StringTable.CachedString430(),
                        Token = StringTable.DecodedString78()
                    });
                }
            }
            catch { /* malformed data — keep the transactions parsed so far */ }

            // Runs even when parsing stopped early, on whatever rows were collected.
            FormatIndexList(transactions);
            return transactions;
        }

        /// <summary>
        /// Returns a detached copy, because the parsed document is disposed on return.
        /// </summary>
        private static JsonElement ParseAndClone(string json)
        {
            using (var doc = JsonDocument.Parse(json))
                return doc.RootElement.Clone();
        }

        /// <summary>
        /// Enforces running-balance consistency of debit/credit assignments:
        ///
        /// Pass 1: when both neighbouring balances are known and the balance moves in the
        ///   opposite direction of the populated column, the amount is moved to the other column.
        ///
        /// Pass 2: starting from the first transaction with a positive balance, walks forward
        ///   and then backward, moving an amount to the other column when that brings the
        ///   balance arithmetic closer to the reported balance.
        /// </summary>
        private static void FormatIndexList(List<UsageReport> transactions)
        {
            // Both passes change rows in place; Total is the debit, Tax the credit, Discount the
            // balance.
            if (transactions.Count < 2) return;

            // ── Pass 1: structural reclassification ──────────────────────────────
            for (int ti = 1; ti < transactions.Count; ti++)
            {
                var prev = transactions[ti - 1];
                var curr = transactions[ti];
                // Only pairs whose balances are both positive are compared.
                if (prev.Discount <= 0 || curr.Discount <= 0) continue;

                double delta = curr.Discount - prev.Discount;
                // Moves under one cent count as no change.
                if (Math.Abs(delta) < 0.01) continue;

                // A row qualifies only when exactly one of the two columns holds an amount.
                bool preferDebit = curr.Total > 0 && curr.Tax == 0;
                bool preferCredit = curr.Tax > 0 && curr.Total == 0;

                // For example, with a previous balance of 100, a current balance of 150 and a
                // debit of 50, the delta is +50 and the amount moves to credit.
                if ((delta > 0 && preferDebit))
                {
                    // Balance goes UP but column says debit → reclassify as credit
                    curr.Tax = curr.Total; curr.Total = 0;
                    curr.Region = StringTable.DecodedString112();
                }
                else if ((delta < 0 && preferCredit))
                {
                    // Balance goes DOWN but column says credit → reclassify as debit
                    curr.Total = curr.Tax; curr.Tax = 0;
                    curr.Region = StringTable.CachedString430();
                }
            }

            // ── Pass 2: forward balance-verification correction ──────────────────
            // Find the first transaction with a trusted anchor balance.
            int anchorIdx = -1;
            // The anchor is the first row with a positive balance; without one, pass 2 is skipped.
            for (int ti = 0; ti < transactions.Count; ti++)
                if (transactions[ti].Discount > 0) { anchorIdx = ti; break; }
            if (anchorIdx < 0) return;

            // Forward pass
            double forwardBalance = transactions[anchorIdx].Discount;
            // Pass 2 works on the columns as left by pass 1.
            for (int ti = anchorIdx + 1; ti < transactions.Count; ti++)
            {
                var txn = transactions[ti];
                // The amount is whichever column is filled, and rows with neither are passed over.
                double amt = txn.Total > 0 ? txn.Total : txn.Tax;
                if (amt <= 0) continue;

                if (txn.Discount > 0)
                {
                    double debitBal = forwardBalance - amt;
                    double creditBal = forwardBalance + amt;

                    bool preferDebit = txn.Total > 0 && txn.Tax == 0;
                    bool preferCredit = txn.Tax > 0 && txn.Total == 0;
                    // For example, with a running balance of 100, a debit of 30 and a reported
                    // 130, debit gives 70 (off by 60) and credit gives 130 (off by 0), so the
                    // amount moves to credit.
                    if (preferDebit && Math.Abs(creditBal - txn.Discount) < Math.Abs(debitBal - txn.Discount))
                    {
                        txn.Tax = txn.Total; txn.Total = 0;
                        txn.Region = StringTable.DecodedString112();
                    }
                    else if (preferCredit && Math.Abs(debitBal - txn.Discount) < Math.Abs(creditBal - txn.Discount))
                    {
                        txn.Total = txn.Tax; txn.Tax = 0;
                        txn.Region = StringTable.CachedString430();
                    }

                    // A reported balance replaces the computed running value.
                    forwardBalance = txn.Discount;
                }
                else
                {
                    // Without a reported balance, credits add to the running value and debits
                    // subtract from it.
                    forwardBalance += txn.Tax - txn.Total; // no authoritative balance — accumulate
                }
            }

            // Restart from the anchor balance for the backward pass.
            forwardBalance = transactions[anchorIdx].Discount;

            // Backward pass: verify transactions BEFORE the anchor, working from the anchor backwards.
            double balanceBeforeAnchor = forwardBalance;
            for (int ti = anchorIdx - 1; ti >= 0; ti--)
            {
                var txn = transactions[ti];
                double amt = txn.Total > 0 ? txn.Total : txn.Tax;
                // Only rows with an amount and a positive balance are compared.
                if (amt <= 0 || txn.Discount <= 0) continue;

                double debitOldBal = txn.Discount - amt;
                double creditOldBal = txn.Discount + amt;

                bool preferDebit = txn.Total > 0 && txn.Tax == 0;
                bool preferCredit = txn.Tax > 0 && txn.Total == 0;
                // Compares balance minus amount and balance plus amount against the current
                // reference, which starts as the anchor balance.
                if (preferDebit && Math.Abs(creditOldBal - balanceBeforeAnchor) < Math.Abs(debitOldBal - balanceBeforeAnchor))
                {
                    txn.Tax = txn.Total; txn.Total = 0;
                    txn.Region = StringTable.DecodedString112();
                }
                else if (preferCredit && Math.Abs(debitOldBal - balanceBeforeAnchor) < Math.Abs(creditOldBal - balanceBeforeAnchor))
                {
                    txn.Total = txn.Tax; txn.Tax = 0;
                    txn.Region = StringTable.CachedString430();
                }

                // The reference moves to each compared row's balance.
                balanceBeforeAnchor = txn.Discount;
            }
        }

        #endregion

        /// <summary>
        /// Parses bank statement text from large PDF files by splitting it into chunks of lines.
        /// Processes each chunk in turn, aggregates the results, and handles progress
        /// reporting and cancellation.
        /// </summary>
        public static List<UsageReport> ParseChunkedText(
            string pdfText, string model, string sourceBank, string sourceType,
            out string errorText,
            int chunkLines = 40,
            System.Threading.CancellationToken ct = default,
            IProgress<string> progress = null)
        {
            // errorText keeps this table default unless no transactions are found.
            errorText = StringTable.DecodedString35();
            var txns = new List<UsageReport>();

            // Splitting on CR and LF with empty entries removed also drops blank lines.
            string[] lines = pdfText.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) { errorText = StringTable.CachedString485(); return txns; }

            // Detect the column-header line: the first line matching at least 2 of the keyword groups.
            string headerLine = StringTable.DecodedString35();
            // Four keyword groups score one point each, and the first line with at least two
            // points becomes the header.
            foreach (var candidate in lines)
            {
                string up = candidate.ToUpperInvariant();
                int score = 0;
                if (up.Contains(StringTable.DecodedString342())) score++;
                if (up.Contains(StringTable.DecodedString343()) || up.Contains(StringTable.DecodedString344())
                    || up.Contains(StringTable.DecodedString345()) || up.Contains(StringTable.DecodedString346())) score++;
                if (up.Contains(StringTable.DecodedString347())
                 || up.Contains(StringTable.CachedString486()) || up.Contains(StringTable.DecodedString348()) || up.Contains(StringTable.DecodedString349())) score++;
                if (up.Contains(StringTable.DecodedString351()) || up.Contains(StringTable.CachedString449())
                    || up.Contains(StringTable.DecodedString352()) || up.Contains(StringTable.DecodedString353())) score++;
                if (score >= 2) { headerLine = candidate; break; }
            }
            // The header line is prepended to every chunk that does not already contain it.

            // Pause between chunks only when a cloud provider is used.
            bool useClaude = LanguageModelClient.IsCloudProvider();
            string lastKeyError = StringTable.DecodedString35();
            // Ceiling division: 95 lines with chunks of 40 gives (95 + 39) / 40 = 3 chunks.
            int numChunks = (lines.Length + chunkLines - 1) / chunkLines;

            for (int start = 0; start < lines.Length; start += chunkLines)
            {
                // Checked before each chunk, so a cancelled run throws here instead of returning
                // partial results.
                ct.ThrowIfCancellationRequested();
                int chunkNum = start / chunkLines + 1;
                progress?.Report(StringTable.CachedString487() + chunkNum + StringTable.CachedString384() + numChunks + StringTable.CachedString488());

                // The last chunk may be shorter than chunkLines.
                var chunk = lines.Skip(start).Take(chunkLines).ToList();

                if (!string.IsNullOrWhiteSpace(headerLine))
                {
                    // An exact match is required, so a chunk already holding the header line does
                    // not get it twice.
                    if (!chunk.Any(line => line == headerLine))
                        chunk.Insert(0, headerLine);
                }

                string chunkText = string.Join(StringTable.CachedString489(), chunk);

                try
                {
                    // Each chunk is balance-checked inside ParseRemoteText, and the combined list
                    // is checked again below.
                    var parsed = ParseRemoteText(chunkText, model, sourceBank, sourceType, ct);
                    txns.AddRange(parsed);
                }
                catch (Exception ex)
                {
                    lastKeyError = ex.Message;  // capture and continue; other chunks may succeed
                }

                // The pause of 2500 ms applies only to cloud providers and is skipped after the
                // final chunk.
                if (useClaude && chunkNum < numChunks)
                {
                    progress?.Report(StringTable.CachedString490() + chunkNum + StringTable.CachedString491() + numChunks + StringTable.CachedString492());
                    System.Threading.Thread.Sleep(2500);
                }
            }

            // The error message includes the line and chunk counts, plus the last exception
            // message if any chunk threw.
            if (txns.Count == 0)
            {
                errorText = lines.Length + StringTable.CachedString493() + numChunks + StringTable.CachedString494()
                          + (string.IsNullOrEmpty(lastKeyError) ? StringTable.CachedString496() : StringTable.CachedString495() + lastKeyError);
            }

            // Runs over the merged list, so balances can be compared across chunk boundaries.
            FormatIndexList(txns);
            return txns;
        }

        /// <summary>
        /// True only for a non-null row that is not posted, does not have multiple lines, and has a
        /// Balance strictly between 0 and 0.60.
        /// </summary>
        public static bool IsLowConfidence(UsageReport t)
        {
            return t != null && !t.IsPosted && !t.HasMultipleLines && t.Balance > 0 && t.Balance < 0.60;
        }
    }
}
