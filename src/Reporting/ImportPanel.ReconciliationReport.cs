/*
 * Turns a ledger's imported entries into summary text, an on-screen reconciliation report and an
 * Excel workbook. BuildReport gathers grouped name sets from LedgerStore into a
 * Reconciler.ImportRow, and BuildSummary condenses a list of entries into one string, using the
 * availableColumns field to look for duplicate descriptions. BuildLines turns a Reconciler.Ledger
 * into ordered (line, value) rows running from the opening balance to the closing balance.
 * PublishReport shows those rows, together with tables of the ledger lines and unmatched entries,
 * through a MessageBuilder and then subscribes it. ExportWorkbook writes a list of such rows and
 * the full tables to a workbook chosen by the user. Across these methods, amounts whose magnitude
 * is below 0.005 count as zero.
 */
using Bridge;
using OfficeOpenXml;
using Reconciliation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WebHost;
using Messages = global::Resources.Messages;

namespace Reporting
{
    public sealed partial class ImportPanel : BridgeControl
    {
        /// <summary>
        /// Returns null rather than throwing when any load or extraction step fails, so callers
        /// must check the result before using it.
        /// </summary>
        private static Reconciler.ImportRow BuildReport(string ledgerName, string columnName)
        {
            // Picks the first ledger detail whose name matches columnName; that detail's group is
            // compared with the ledger's own group further down.
            var nameFilter = new ItemNameFilter { Name = columnName };
            try
            {
                // Loads five name sets from the ledger, each from its own list of group keys. Some
                // keys appear in more than one list: OB and BNe in the third and fifth, and BNc in
                // the first and third. A name in those groups therefore lands in several sets.
                Reconciler.ImportRow row = Reconciler.ExtractFields(
                    LedgerStore.LoadNamesInGroups(ledgerName, new[] { Messages.BNc(), Messages.BND() }),
                    LedgerStore.LoadNamesInGroups(ledgerName, new[] { Messages.BNd(), Messages.BNE() }),
                    LedgerStore.LoadNamesInGroups(ledgerName, new[] { Messages.UW(), Messages.BNe(), Messages.OB(), Messages.BNF(), Messages.BNc() }),
                    LedgerStore.LoadNamesInGroups(ledgerName, new[] { Messages.BNf(), Messages.BNG(), Messages.BNg() }),
                    LedgerStore.LoadNamesInGroups(ledgerName, new[] { Messages.BNH(), Messages.BNh(), Messages.eh(), Messages.OB(), Messages.BNe() }));

                string ledgerGroup = LedgerStore.ResolveGroupName(ledgerName);
                // When no detail matches nameFilter, the ?. operators pass null on to
                // NormalizeGroupValue.
                string columnGroup = LedgerStore.NormalizeGroupValue(
                    LedgerStore.LoadLedgerDetails(ledgerName)
                               .FirstOrDefault(nameFilter.NameMatches)?
                               .Group());

                // IsHeader is true only when both groups are non-empty and differ ignoring case.
                // For example, "Sales" against "sales" gives false, while "Sales" against
                // "Purchases" gives true.
                row.IsHeader = ledgerGroup.Length > 0
                               && columnGroup.Length > 0
                               && !string.Equals(ledgerGroup, columnGroup, StringComparison.OrdinalIgnoreCase);
                return row;
            }
            catch (Exception ex)
            {
                // The failure is logged here and not rethrown; the null return is the caller's
                // only signal.
                PageFetcher.LogError(Messages.BNI(), ex);
                return null;
            }
        }

        /// <summary>
        /// The text is built only from counts and sums; note, when it is not null, is appended last
        /// after a separator.
        /// </summary>
        private string BuildSummary(string path, string label, List<LedgerEntry> entries, string note)
        {
            var filter = new CultureItemFilter
            {
                Path = path,
                Culture = CultureInfo.GetCultureInfo(Messages.fE())
            };

            // Splits the entries into three groups. The first holds entries that filter.IsInPath
            // accepts. The rest are split into those with a positive value and those without. For
            // example, 10 entries with 3 in the path leave 7, which might split 4 and 3.
            List<LedgerEntry> inPath = entries.Where(filter.IsInPath).ToList();
            // Except removes the in-path entries, so the positive and non-positive groups below
            // never repeat an in-path entry.
            List<LedgerEntry> remaining = entries.Except(inPath).ToList();
            List<LedgerEntry> positive = remaining.Where(DelegateCache2.Instance.HasPositiveValue).ToList();
            List<LedgerEntry> nonPositive = remaining.Where(DelegateCache2.Instance.HasNoPositiveValue).ToList();

            // The opening count covers all entries, whichever group they fall into.
            var summary = new StringBuilder($"{entries.Count}{Messages.BNi()}{label}{Messages.BNJ()}");

            if (positive.Count > 0)
            {
                // Positive entries are summed with GetValueD, but non-positive ones below use
                // GetValueC, so the two totals come from different values.
                summary.Append($"{Messages.BKf()}{positive.Count}{Messages.BNj()}{filter.FormatValue(positive.Sum(DelegateCache2.Instance.GetValueD))}");
            }

            if (nonPositive.Count > 0)
            {
                summary.Append($"{Messages.BKf()}{nonPositive.Count}{Messages.BNK()}{filter.FormatValue(nonPositive.Sum(DelegateCache2.Instance.GetValueC))}");
            }

            if (inPath.Count > 0)
            {
                summary.Append($"{Messages.BKf()}{inPath.Count}{Messages.BNk()}");
            }

            // The loaded count and the weak-match count are taken over all entries, in-path ones
            // included.
            int loadedCount = entries.Count(DelegateCache2.Instance.IsPrimaryKindEntry);
            if (loadedCount > 0)
            {
                summary.Append($"{Messages.BKf()}{loadedCount}{Messages.BNL()}");
            }

            int weakCount = entries.Count(Reconciler.IsWeakMatch);
            if (weakCount > 0)
            {
                summary.Append($"{Messages.atw()}{weakCount}{Messages.BNl()}");
            }

            // Builds a case-insensitive set so that FindDuplicateDescriptions matches column names
            // regardless of letter case.
            var columns = new HashSet<string>(availableColumns ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            List<(string, bool)> duplicates = Reconciler.FindDuplicateDescriptions(entries, columns);
            if (duplicates.Count > 0)
            {
                // Draws two lists of names from the duplicate tuples using different predicates;
                // each list is previewed through JoinPreview only when it is non-empty.
                List<string> firstNames = duplicates
                                              .Where(DelegateCache2.Instance.FormatNameValue)
                                              .Select(DelegateCache2.Instance.GetTupleName)
                                              .ToList();
                List<string> flaggedNames = duplicates
                                                .Where(DelegateCache2.Instance.IsFlagged)
                                                .Select(DelegateCache2.Instance.GetTupleName)
                                                .ToList();

                // The duplicate count reported here is the number of tuples, whether or not any of
                // them made it into the two name lists.
                summary.Append($"{Messages.atw()}{duplicates.Count}{Messages.BNM()}");

                if (firstNames.Count > 0)
                {
                    summary.Append($"{Messages.BNm()}{JoinPreview(firstNames)}");
                }

                if (flaggedNames.Count > 0)
                {
                    summary.Append($"{Messages.BNN()}{JoinPreview(flaggedNames)}");
                }
            }

            if (note != null)
            {
                // An empty note still adds the separator; only a null note is skipped.
                summary.Append(Messages.atw() + note);
            }

            return summary.ToString();
        }

        /// <summary>
        /// Puts one of two prefixes in front of the absolute value, chosen by the sign. For
        /// example, -12.5 gets Messages.nS() in front of 12.5 formatted in the fixed culture, and
        /// 12.5 gets Messages.nr() instead.
        /// </summary>
        private static string FormatAmount(double x)
        {
            return (x < 0
                            ? Messages.nS()
                            : Messages.nr()) + Math.Abs(x).ToString(
                    Messages.bD(),
                    CultureInfo.GetCultureInfo(Messages.fE()));
        }

        /// <summary>
        /// Builds the (line, value) rows of the reconciliation statement, from the
        /// opening balance through excepted and violating lines to the closing balance.
        /// </summary>
        private static List<(string line, double value)> BuildLines(Reconciler.Ledger dsr,
                                            double? combinedFolioAmt)
        {
            // The first row always carries the opening balance, so the statement starts there even
            // when nothing else is added.
            var output = new List<(string line, double value)> {(Messages.BNn()
                                                            + dsr.EndDate.ToString(Messages.BB()),
                                                           dsr.OpeningBalance)};
            // The rows are held in a ColumnValues so that AddSummaryLines can receive it by ref
            // further down.
            var values = new ColumnValues { Values = output };

            List<Reconciler.LedgerLine> excepted =
                                dsr.Lines
                                    .Where(DelegateCache2.Instance.HasPositiveCountH)
                                    .ToList();

            List<Reconciler.LedgerLine> violations =
                                dsr.Lines
                                    .Where(DelegateCache2.Instance.HasPositiveCountG)
                                    .ToList();

            if (excepted.Count > 0)
            {
                // Excepted lines add their summed GetCountH as a positive amount, and the label
                // includes how many lines there are.
                values.Values.Add((Messages.BNO()
                                                            + excepted.Count
                                                            + Messages.BNo(),
                                           excepted.Sum(DelegateCache2.Instance.GetCountH)));
            }

            if (violations.Count > 0)
            {
                // The violation total is negated. For example, two violating lines with GetCountG
                // of 40 and 60 give a row value of -100.
                values.Values.Add((Messages.BNP()
                                                            + violations.Count
                                                            + Messages.BNp(),
                                           -violations.Sum(DelegateCache2.Instance.GetCountG)));
            }

            // Both calls receive values by ref, so they can change values itself as well as the
            // list it holds.
            AddSummaryLines(dsr.Transactions, Messages.BNQ(), ref values);
            AddSummaryLines(dsr.Unmatched, Messages.BNq(), ref values);

            // Totals below 0.005 in magnitude add no row. For example, a total of 0.004 is
            // skipped, while 0.01 is shown.
            if (Math.Abs(dsr.Total) >= 0.005)
            {
                // The first wording is used only when combinedFolioAmt is present and cancels the
                // total to within 0.005. For example, -250.00 against a total of 250.00 sums to 0
                // and uses the first wording, and the total's sign then picks between BNt and BNT.
                // Otherwise the second wording is used.
                string hMoves = (combinedFolioAmt is not null)
                                        && Math.Abs((double) combinedFolioAmt + dsr.Total) < 0.005
                                            ? Messages.BNS()
                                              + dsr.StartDate.ToString(Messages.BB())
                                              + Messages.BNs()
                                              + (dsr.Total > 0 ? Messages.BNt() : Messages.BNT())
                                              + Messages.BNU()
                                            : Messages.BNR()
                                              + dsr.StartDate.ToString(Messages.BB())
                                              + Messages.BNr();

                values.Values.Add((
                                   (dsr.Total > 0
                                        ? Messages.BNV()
                                        : Messages.BNu())
                                   + Messages.By()
                                   + hMoves,
                                                           dsr.Total));
            }

            // The closing balance row is always added last, after every other row.
            values.Values.Add((
                   Messages.BNv()
                   + dsr.EndDate.ToString(Messages.BB()),
                           dsr.ClosingBalance));

            // Returns values.Values rather than output, so the result is whatever list values
            // holds after the ref calls.
            return values.Values;
        }

        private void PublishReport(Reconciler.Ledger ledger,
                                   double? combinedAmount)
        {
            // The updater holds the owner, the ledger and the computed rows; its OnUpdate method
            // is what gets subscribed at the end.
            var updater = new ListUpdater { Owner = this, Info = ledger };
            updater.Values = BuildLines(updater.Info, combinedAmount);

            string popupTitle = Messages.BNW();

            var report = new BridgeControl.MessageBuilder(
                                popupTitle,
                                $"{updater.Info.Title}{Messages.aPG()}{updater.Info.StartDate.ToString(Messages.BB())}{Messages.TJ()}{updater.Info.EndDate.ToString(Messages.BB())}",
                                true);

            // The extra message is added only when there are no lines, transactions or unmatched
            // entries and the total is under 0.005. It shows the closing balance as of the end
            // date, formatted by FormatAmount.
            if (updater.Info.Lines.Count == 0 &&
                updater.Info.Transactions.Count == 0 &&
                updater.Info.Unmatched.Count == 0 &&
                Math.Abs(updater.Info.Total) < 0.005)
            {
                report.Instruction(Messages.ar())
                      .Paragraph($"{Messages.BNw()}{updater.Info.EndDate.ToString(Messages.BB())}{Messages.By()}{FormatAmount(updater.Info.ClosingBalance)}{Messages.BNX()}");
            }

            // The statement table is always added and has two column definitions; the second of
            // them sets the BNy key to true.
            report.Options(Messages.avx(),
                     Messages.BNx(),
                     new (string, object)[]
                     {
                         (Messages.BG(), Messages.BNY()),
                         (Messages.aqO(), new object[]
                                          {
                                              new Dictionary<string, object>
                                              {
                                                  [Messages.BBp()] = Messages.s()
                                              },
                                              new Dictionary<string, object>
                                              {
                                                  [Messages.BBp()] = Messages.bR(),
                                                  [Messages.BNy()] = true
                                              }
                                          }),
                         (Messages.acW(), updater.Values
                                                 .Select(DelegateCache2.Instance.FormatNameValue)
                                                 .ToArray())
                     });

            // The lines table shows at most 300 rows. Its trailing note is set only when the count
            // exceeds 300; for example, 450 lines show 300 rows plus a note that gives 450.
            if (updater.Info.Lines.Count > 0)
            {
                report.Options(Messages.avx(),
                         Messages.BNZ(),
                         new (string, object)[]
                         {
                             (Messages.BG(), $"{Messages.BNz()}{updater.Info.Lines.Count}{Messages.Go()}"),
                             (Messages.aqO(), new object[]
                                              {
                                                  BuildParameters(Messages.bN(), false),
                                                  BuildParameters(Messages.BnA(), false),
                                                  BuildParameters(Messages.Bna(), false),
                                                  BuildParameters(Messages.BMu(), true),
                                                  BuildParameters(Messages.BMU(), true)
                                              }),
                             (Messages.acW(), updater.Info.Lines
                                                     .Take(300)
                                                     .Select(DelegateCache2.Instance.FormatCountRow)
                                                     .ToArray()),
                             (Messages.BnB(), updater.Info.Lines.Count <= 300
                                                  ? null
                                                  : $"{Messages.Bnb()}{updater.Info.Lines.Count}{Messages.Bz()}")
                         });
            }

            // The unmatched table is likewise capped at 300 rows, but no note about the full count
            // is added to it.
            if (updater.Info.Unmatched.Count > 0)
            {
                report.Options(Messages.avx(),
                         Messages.BnC(),
                         new (string, object)[]
                         {
                             (Messages.BG(), $"{Messages.Bnc()}{updater.Info.Unmatched.Count}{Messages.Go()}"),
                             (Messages.aqO(), new object[]
                                              {
                                                  BuildParameters(Messages.bN(), false),
                                                  BuildParameters(Messages.bu(), false),
                                                  BuildParameters(Messages.BMu(), true),
                                                  BuildParameters(Messages.BMU(), true)
                                              }),
                             (Messages.acW(), updater.Info.Unmatched
                                                     .Take(300)
                                                     .Select(DelegateCache2.Instance.FormatItemRow)
                                                     .ToArray())
                         });
            }

            // Adds two further entries to the report after the tables; their order here is the
            // order in which they are added.
            report.Action(Messages.BnD(), Messages.Bnd(), Messages.Bds(), false, false, false, null, null, null)
                  .Action(Messages.Bdq(), Messages.BEq(), Messages.BEN(), true, false, false, null, null, null);

            // Subscribes only after the report is fully built, passing updater.OnUpdate as the
            // callback.
            base.Subscribe(Messages.BMm(),
                           report,
                           updater.OnUpdate,
                           null);
        }

        /// <summary>
        /// Writes lines as rows of text and amount, then the full ledger lines and the non-empty
        /// entry sections with no row cap. The user chooses the file, and the outcome is reported
        /// through Post.
        /// </summary>
        private void ExportWorkbook(Reconciler.Ledger ledger,
                                    List<(string line, double value)> lines)
        {
            using SaveFileDialog dialog = new SaveFileDialog
            {
                Title = Messages.BnE(),
                FileName = $"{Messages.Bne()}{ledger.Title}{Messages.t()}{ledger.EndDate.ToString(Messages.BB())}{Messages.FN()}"
                               .Replace('/', '-'),
                Filter = Messages.BnF()
            };

            // If the user cancels the dialog, the method returns before any workbook is created.
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
            {
                return;
            }

            try
            {
                using ExcelPackage package = new ExcelPackage();

                // The cursor holds the sheet and the next row to write; WriteHeaderRow takes it by
                // ref so it can move the row on.
                SheetCursor cursor = default;
                cursor.Worksheet = package.Workbook.Worksheets.Add(Messages.Bnf());
                cursor.RowIndex = 1;

                cursor.Worksheet.Cells[cursor.RowIndex, 1].Value =
                    $"{Messages.BnG()}{ledger.Title}{Messages.iE()}{ledger.StartDate.ToString(Messages.BB())}{Messages.TJ()}{ledger.EndDate.ToString(Messages.BB())}";
                cursor.Worksheet.Cells[cursor.RowIndex, 1].Style.Font.Bold = true;
                // Adding 2 leaves a blank row between the bold title and the statement rows.
                cursor.RowIndex += 2;

                foreach ((string text, double amount) in lines)
                {
                    cursor.Worksheet.Cells[cursor.RowIndex, 1].Value = text;
                    // Statement amounts go in column 5, the same column that holds credits in the
                    // tables below.
                    cursor.Worksheet.Cells[cursor.RowIndex, 5].Value = amount;
                    cursor.Worksheet.Cells[cursor.RowIndex, 5].Style.Numberformat.Format = Messages.Bng();
                    cursor.RowIndex++;
                }

                if (ledger.Lines.Count > 0)
                {
                    // Leaves a blank row, writes the section heading, and moves past it with the
                    // post-increment.
                    cursor.RowIndex++;
                    cursor.Worksheet.Cells[cursor.RowIndex++, 1].Value =
                        $"{Messages.BNz()}{ledger.Lines.Count}{Messages.Go()}";

                    WriteHeaderRow(new[] { Messages.bN(), Messages.BnA(), Messages.Bna(), Messages.BMu(), Messages.BMU() }, ref cursor);

                    foreach (Reconciler.LedgerLine line in ledger.Lines)
                    {
                        cursor.Worksheet.Cells[cursor.RowIndex, 1].Value = line.Description;
                        cursor.Worksheet.Cells[cursor.RowIndex, 2].Value = line.Reference;
                        cursor.Worksheet.Cells[cursor.RowIndex, 3].Value = line.Category;

                        // Debit and credit are written only when positive, so a zero or negative
                        // side stays blank rather than showing 0.
                        if (line.Debit > 0)
                        {
                            cursor.Worksheet.Cells[cursor.RowIndex, 4].Value = line.Debit;
                        }

                        if (line.Credit > 0)
                        {
                            cursor.Worksheet.Cells[cursor.RowIndex, 5].Value = line.Credit;
                        }

                        cursor.RowIndex++;
                    }
                }

                (string heading, List<LedgerEntry> entries)[] sections =
                {
                    (Messages.BnH(), ledger.Transactions),
                    (Messages.Bnh(), ledger.Unmatched)
                };

                foreach ((string heading, List<LedgerEntry> entries) in sections)
                {
                    // Empty sections are skipped entirely, with no blank row, heading or header
                    // row.
                    if (entries.Count == 0)
                    {
                        continue;
                    }

                    cursor.RowIndex++;
                    cursor.Worksheet.Cells[cursor.RowIndex++, 1].Value =
                        $"{heading}{Messages.Gg()}{entries.Count}{Messages.Go()}";

                    WriteHeaderRow(new[] { Messages.bN(), Messages.bu(), Messages.s(), Messages.BMu(), Messages.BMU() }, ref cursor);

                    foreach (LedgerEntry entry in entries)
                    {
                        cursor.Worksheet.Cells[cursor.RowIndex, 1].Value = entry.b();
                        // A null value becomes Messages.s() before the replace, so Regex.Replace
                        // never receives null.
                        cursor.Worksheet.Cells[cursor.RowIndex, 2].Value =
                            Regex.Replace(entry.C() ?? Messages.s(), Messages.fK(), Messages.t());

                        // As with ledger lines, only positive amounts are written, in columns 4
                        // and 5.
                        if (entry.D() > 0)
                        {
                            cursor.Worksheet.Cells[cursor.RowIndex, 4].Value = entry.D();
                        }

                        if (entry.c() > 0)
                        {
                            cursor.Worksheet.Cells[cursor.RowIndex, 5].Value = entry.c();
                        }

                        cursor.RowIndex++;
                    }
                }

                // Applies the number format to columns 4 and 5 from row 1 through cursor.RowIndex,
                // which is one row past the last row written.
                cursor.Worksheet.Cells[1, 4, cursor.RowIndex, 5].Style.Numberformat.Format = Messages.Bng();
                // Column 1 is the widest because it holds the statement text and descriptions.
                cursor.Worksheet.Column(1).Width = 70;
                cursor.Worksheet.Column(2).Width = 28;
                cursor.Worksheet.Column(3).Width = 28;
                cursor.Worksheet.Column(4).Width = 16;
                cursor.Worksheet.Column(5).Width = 16;

                package.SaveAs(new FileInfo(dialog.FileName));

                // Success is reported with only the file name, not the full path.
                Post(Messages.BnI(),
                     Messages.Bni() + Path.GetFileName(dialog.FileName) + Messages.Bz(),
                     false);
            }
            catch (Exception ex)
            {
                // Any failure, whether building the sheet or saving the file, is reported to the
                // user with the exception message instead of being thrown.
                Post(Messages.BnJ(), ex.Message, false);
            }
        }
    }
}
