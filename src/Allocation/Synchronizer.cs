/*
 * Matches a company's visible account snapshots against release notes and sends the matched ones
 * through ServiceGateway, then reports counts and messages in a SyncResult. Synchronize fetches
 * notes for the snapshots' date range, skips snapshots whose note is missing or mandatory, and
 * marks those processed at once. Matched snapshots go out in batches of BatchSize, each rendered
 * by BuildReport. Notes are then fetched again, and a snapshot counts as updated only if its note
 * has disappeared. Confirmed snapshots are marked processed and passed to
 * AccountClassifier.ApplyUpdates, and its rejections are summarized in the messages.
 */
using App.Accounting;
using App.Strings;
using Ledger;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace Allocation
{
    public static class Synchronizer
    {
        private const int BatchSize = 50;

        /// <summary>
        /// Whenever this returns, Skipped + Updated + Failed equals Total. Cancellation throws
        /// OperationCanceledException instead of returning, and snapshots already marked processed
        /// as skipped stay marked.
        /// </summary>
        public static SyncResult Synchronize(string company, string source, IProgress<ProgressDialog.ProgressReport> progress = null, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            SyncResult result = new SyncResult();
            // Hidden snapshots are dropped before counting, so Total covers only visible ones.
            List<AccountClassifier.Snapshot> pending = AccountClassifier.LoadSnapshots(company, source).Where(snapshot => !snapshot.IsHidden()).ToList();
            result.Total(pending.Count);
            if (pending.Count == 0)
            {
                result.Messages().Add(StringTable.GetString2301());
                return result;
            }
            if (progress != null)
            {
                ProgressDialog.ProgressReport fetchReport = new ProgressDialog.ProgressReport();
                fetchReport.StatusText = StringTable.GetString2302();
                progress.Report(fetchReport);
            }
            // The same from and to are reused by the verification fetch, so both fetches cover the
            // same window.
            var (from, to) = AccountClassifier.GetDateRange(pending.Select(snapshot => snapshot.Date()));
            // Names are compared ignoring case, and ToDictionary throws ArgumentException if two
            // notes have the same name under that comparison.
            Dictionary<string, ReleaseNotes.ReleaseNote> notesByName = ReleaseNotes.FetchReleaseNotes(company, from, to).ToDictionary(note => note.Name(), note => note, (IEqualityComparer<string>)StringComparer.OrdinalIgnoreCase);
            cancellationToken.ThrowIfCancellationRequested();
            List<AccountClassifier.Snapshot> matched = new List<AccountClassifier.Snapshot>();
            List<string> missing = new List<string>();
            foreach (AccountClassifier.Snapshot snapshot in pending)
            {
                // Skipped snapshots are never sent.
                if (!notesByName.TryGetValue(snapshot.Name(), out var note) || note.IsMandatory())
                {
                    missing.Add(snapshot.Name());
                    continue;
                }
                snapshot.Title(note.Title());
                snapshot.FileSize(note.FileSize());
                matched.Add(snapshot);
            }
            result.Skipped(missing.Count);
            if (missing.Count > 0)
            {
                AccountClassifier.MarkProcessed(company, missing);
            }
            if (matched.Count == 0)
            {
                result.Messages().Add(StringTable.GetString2303());
                return result;
            }
            // Ceiling division: with 120 matched snapshots, (120 + 49) / 50 = 3 batches holding
            // 50, 50 and 20.
            int batchCount = (matched.Count + BatchSize - 1) / BatchSize;
            for (int batchIndex = 0; batchIndex < batchCount; batchIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                List<AccountClassifier.Snapshot> batch = matched.Skip(batchIndex * BatchSize).Take(BatchSize).ToList();
                if (progress != null)
                {
                    ProgressDialog.ProgressReport batchReport = new ProgressDialog.ProgressReport();
                    batchReport.Completed = batchIndex + 1;
                    batchReport.Total = batchCount;
                    // The status shows the one-based batch number and the batch count, for example
                    // 2 and 3 for the second of three batches.
                    batchReport.StatusText = $"{StringTable.GetString2304()}{batchIndex + 1}{StringTable.CachedString384()}{batchCount}{StringTable.CachedString593()}";
                    progress.Report(batchReport);
                }
                string response;
                try
                {
                    response = ServiceGateway.SendWithDefaultTimeout(BuildReport(company, batch));
                }
                catch (Exception ex)
                {
                    result.Failed(result.Failed() + batch.Count);
                    result.Messages().Add($"{StringTable.CachedString596()}{batchIndex + 1}{StringTable.CachedString583()}{ex.Message}");
                    continue;
                }
                // Only capture group 1 is kept. A response that does not match adds no message and
                // leaves HasWarnings unchanged.
                Match match = Regex.Match(response, StringTable.GetString2305(), RegexOptions.Singleline);
                if (match.Success)
                {
                    result.Messages().Add(match.Groups[1].Value.Trim());
                    // Once set, HasWarnings is never cleared during this call.
                    if (match.Groups[1].Value.IndexOf(StringTable.GetString2306(), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.HasWarnings(true);
                    }
                }
            }
            if (progress != null)
            {
                ProgressDialog.ProgressReport verifyReport = new ProgressDialog.ProgressReport();
                verifyReport.StatusText = StringTable.GetString2307();
                progress.Report(verifyReport);
            }
            HashSet<string> remaining;
            try
            {
                // Any non-mandatory note that is still listed means its snapshot is not confirmed.
                remaining = ReleaseNotes.FetchReleaseNotes(company, from, to).Where(note => !note.IsMandatory()).Select(note => note.Name()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // If verification fails, every matched snapshot counts as failed, replacing the
                // batch total, and nothing is marked processed or counted as updated.
                result.Failed(matched.Count);
                result.Messages().Add(StringTable.GetString2308() + ex.Message + StringTable.GetString2309());
                return result;
            }
            List<string> confirmed = matched.Where(snapshot => !remaining.Contains(snapshot.Name())).Select(snapshot => snapshot.Name()).ToList();
            if (confirmed.Count > 0)
            {
                AccountClassifier.MarkProcessed(company, confirmed);
            }
            result.Updated(confirmed.Count);
            // This replaces the sum added by failed batches. A snapshot from a failed batch counts
            // as failed only if its note is still listed.
            result.Failed(matched.Count - confirmed.Count);
            if (confirmed.Count > 0)
            {
                // ToDictionary throws if two matched names are equal ignoring case. That exception
                // leaves Synchronize, because this line sits outside the try below.
                Dictionary<string, AccountClassifier.Snapshot> byName = matched.ToDictionary(snapshot => snapshot.Name(), snapshot => snapshot, StringComparer.OrdinalIgnoreCase);
                List<AccountClassifier.Snapshot> confirmedItems = confirmed.Where(byName.ContainsKey).Select(name => byName[name]).ToList();
                // The code comes from the first pending snapshot, skipped ones included, whose
                // Code is not blank. It is null when no snapshot has one.
                string code = pending.Select(snapshot => snapshot.Code()).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
                try
                {
                    // ApplyUpdates returns a deleted count and the snapshots it rejected.
                    var (deleted, rejected) = AccountClassifier.ApplyUpdates(company, code, confirmedItems);
                    result.Deleted(deleted);
                    if (rejected.Count > 0)
                    {
                        // Each summary shows the date reformatted if it parses with the table's
                        // exact format, otherwise the raw date. The label follows, and the note is
                        // appended only when it is not blank.
                        IEnumerable<string> summaries = rejected.Take(5).Select(snapshot => (DateTime.TryParseExact(snapshot.Date(), StringTable.DecodedString167(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date.ToString(StringTable.DecodedString55()) : snapshot.Date()) + StringTable.DecodedString19() + snapshot.Label() + (string.IsNullOrWhiteSpace(snapshot.Note()) ? StringTable.DecodedString35() : StringTable.GetString4457() + snapshot.Note()));
                        // At most five rejections are listed. With 8 rejected, five appear and the
                        // suffix reports 3 more. An extra text is added only when code equals a
                        // particular table value.
                        result.Messages().Add(new StringBuilder().Append(rejected.Count).Append(StringTable.GetString2310()).Append(StringTable.GetString2311()).Append(string.Join(StringTable.CachedString577(), summaries))
                            .Append((rejected.Count > 5) ? $"{StringTable.GetString2312()}{rejected.Count - 5}{StringTable.GetString2313()}" : StringTable.DecodedString35())
                            .Append((code == StringTable.CachedString579()) ? StringTable.GetString2314() : StringTable.DecodedString35())
                            .ToString());
                    }
                }
                catch (Exception ex)
                {
                    // A failure here only adds a message, and Updated, Failed and Deleted keep
                    // their values.
                    result.Messages().Add(StringTable.GetString2315() + ex.Message);
                }
            }
            if (result.HasWarnings())
            {
                result.Messages().Add(StringTable.GetString2316());
            }
            return result;
        }

        /// <summary>
        /// Builds the request text: fixed header lines, a line carrying the company, three lines
        /// per item, then fixed footer lines. The company and each item's name, description and
        /// reference pass through TextHelper.EncodePlaceholders before insertion. An empty list
        /// still yields the header and footer.
        /// </summary>
        internal static string BuildReport(string company, List<AccountClassifier.Snapshot> items)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(StringTable.GetString2317());
            builder.AppendLine(StringTable.GetString2318());
            builder.AppendLine(StringTable.GetString2319());
            builder.AppendLine(StringTable.GetString2320());
            builder.AppendLine(new StringBuilder().Append(StringTable.GetString2321()).Append(TextHelper.EncodePlaceholders(company)).Append(StringTable.GetString2322()).ToString());
            builder.AppendLine(StringTable.GetString2323());
            builder.AppendLine(StringTable.GetString2324());
            foreach (AccountClassifier.Snapshot item in items)
            {
                // Name, description and reference are each followed by the same separator,
                // GetString2326.
                builder.AppendLine(string.Format("{0}{1}{2}{3}{4}{5}{6}{7}{8}{9}", StringTable.GetString2325(), TextHelper.EncodePlaceholders(item.Name()), StringTable.GetString2326(),
                    StringTable.GetString2327(), TextHelper.EncodePlaceholders(item.Description()), StringTable.GetString2326(), StringTable.GetString2328(), TextHelper.EncodePlaceholders(item.Reference()), StringTable.GetString2326(), StringTable.GetString2329()));
                // The item's name appears a second time on its own line.
                builder.AppendLine(new StringBuilder().Append(StringTable.GetString2330()).Append(TextHelper.EncodePlaceholders(item.Name())).Append(StringTable.GetString2331()).ToString());
                builder.AppendLine(StringTable.GetString2332());
            }
            builder.AppendLine(StringTable.GetString2333());
            builder.AppendLine(StringTable.GetString2334());
            builder.AppendLine(StringTable.GetString2335());
            return builder.ToString();
        }

        /// <summary>
        /// Each counter has a method pair for reading and writing, and nothing increments a counter
        /// by itself. Callers read, add and write back, as the batch failure path does.
        /// </summary>
        public class SyncResult
        {
            private int total;
            private int skipped;
            private int updated;
            private int failed;
            private int deleted;
            private bool hasWarnings;

            public int Total()
            {
                return total;
            }

            public void Total(int value)
            {
                total = value;
            }

            public int Skipped()
            {
                return skipped;
            }

            public void Skipped(int value)
            {
                skipped = value;
            }

            public int Updated()
            {
                return updated;
            }

            public void Updated(int value)
            {
                updated = value;
            }

            public int Failed()
            {
                return failed;
            }

            public void Failed(int value)
            {
                failed = value;
            }

            public int Deleted()
            {
                return deleted;
            }

            public void Deleted(int value)
            {
                deleted = value;
            }

            public bool HasWarnings()
            {
                return hasWarnings;
            }

            public void HasWarnings(bool value)
            {
                hasWarnings = value;
            }

            /// <summary>
            /// Messages is readonly and returned directly, so callers append to this one list.
            /// </summary>
            private readonly List<string> messages = new List<string>();

            public List<string> Messages()
            {
                return messages;
            }

            /// <summary>
            /// Skipped and Deleted do not count against a clean result, so a run where every
            /// snapshot was skipped is clean.
            /// </summary>
            public bool IsClean() => Failed() == 0 && !HasWarnings();
        }
    }
}
