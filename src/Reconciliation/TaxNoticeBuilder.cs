/*
 * Turns one voucher record into a tax notice and posts it. The header and line items come either
 * from the record's JSON source (BuildNotice) or from its free text and a single ledger
 * (BuildNoticeSimple). Allocate checks the taxpayer name and charge codes, rejects duplicates, and
 * picks an earlier stored document for supplier and period. It assigns a ledger to each tax head,
 * splits each taxable value into credited and uncredited parts against tax still available for the
 * period, and checks the total. It then renders an HTML import body. ImportNoticeDetails posts
 * that body, records the outcome and re-imports records to fill the result, and failures come back
 * as rejected or skipped results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Reconciliation
{
  /// <summary>
  /// All members are static and keep no state between calls except the shared IndianCulture, so
  /// separate records can be built one after another without any reset.
  /// </summary>
  public static class TaxNoticeBuilder
  {
    /// <summary>
    /// One tax head on a notice. The taxable value is held apart from the four tax components
    /// because Allocate splits only the taxable value into credited and uncredited parts and posts
    /// the components as they are.
    /// </summary>
    public sealed class LineItem
    {
      /// <summary>
      /// Holds an upper-cased head code. ParseHeader folds both prefixed forms into the lv() code,
      /// and Allocate rejects the record if any kept item's code does not normalize to a known
      /// head.
      /// </summary>
      public string TaxHeadCode = Resources.Messages.s();
      public double TaxableValue;
      public double Cgst, Sgst, Igst, Cess;
      /// <summary>
      /// Sums only the four tax components. Allocate and BuildFromFiledRecord add TaxableValue to
      /// it separately when they need a line's gross amount.
      /// </summary>
      public double GetTotalTax() => Cgst + Sgst + Igst + Cess;
    }

    /// <summary>
    /// Fields parsed from one source record. Allocate reads CounterpartyName as a date in the Bs()
    /// format to get the invoice date, and ParseHeaderFromText writes a date string into it for
    /// that purpose.
    /// </summary>
    public sealed class InvoiceHeader
    {
      public string InvoiceNumber = Resources.Messages.s(), OriginalInvoiceNumber = Resources.Messages.s(), CounterpartyGstin = Resources.Messages.s(), CounterpartyName = Resources.Messages.s();
      public string SupplierName = Resources.Messages.s(), NoticeReason = Resources.Messages.s(), SupplierGstin = Resources.Messages.s(), PeriodFrom = Resources.Messages.s();
      public string PeriodTo = Resources.Messages.s(), ReferenceText = Resources.Messages.s();
      /// <summary>
      /// Zero or a negative value turns off the total check in Allocate and BuildFromFiledRecord,
      /// so a source without a reported total is never rejected for a mismatch.
      /// </summary>
      public double ReportedTotal;
      public List<LineItem> LineItems = new List<LineItem>();
    }

    /// <summary>
    /// Passed from Allocate or BuildFromFiledRecord to ImportNoticeDetails. It exists only when
    /// building succeeded; a null computation means the result is already rejected or skipped and
    /// nothing is posted.
    /// </summary>
    public sealed class ComputationResult
    {
      public string HtmlBody = Resources.Messages.s(), NoticeType = Resources.Messages.s(), NoticeReference = Resources.Messages.s();
      public DateTime NoticeDate;
      public double NoticeAmount;
    }

    /// <summary>
    /// A row read from the SQLite store. Gstin is filled only by FindLatestFiledRecord; the other
    /// queries read three columns.
    /// </summary>
    private sealed class InvoiceRecord
    {
      public DateTime InvoiceDate;
      public string InvoiceNumber = Resources.Messages.s(), Category = Resources.Messages.s(), Gstin = Resources.Messages.s();
    }

    /// <summary>
    /// One posted amount. Reference names the ledger it goes to, and BuildNoticeHtml groups
    /// allocations by Reference first and then by TaxHead.
    /// </summary>
    public sealed class TaxAllocation
    {
      public double Amount;
      public string TaxHead = Resources.Messages.s(), Reference = Resources.Messages.s(), Component = Resources.Messages.s();
    }

    /// <summary>
    /// Everything BuildNoticeHtml needs in one object. MatchedRecord is the source document, which
    /// is never null here. ParentRecord is the matched earlier document and may be null, in which
    /// case the rate block and the supplier fallback are left out.
    /// </summary>
    public sealed class DemandNotice
    {
      public DateTime InvoiceDate, FilingDate, PeriodStart, PeriodEnd;
      /// <summary>
      /// The null! initializers mean callers must assign Header and MatchedRecord, because
      /// BuildNoticeHtml dereferences both without checking.
      /// </summary>
      public InvoiceHeader Header = null!;
      public System.Xml.XmlElement MatchedRecord = null!;
      public System.Xml.XmlElement? ParentRecord;
      public string Authority = Resources.Messages.s(), OfficeCode = Resources.Messages.s(), TaxpayerGstin = Resources.Messages.s(), TaxpayerName = Resources.Messages.s();
      public List<TaxAllocation> Allocations = new List<TaxAllocation>();
    }

    /// <summary>
    /// Fixed texts for the kinds of amount a notice can carry, public so other code can refer to
    /// them.
    /// </summary>
    public const string TaxReverseChargeLabel = "Tax (Reverse Charge)";
    public const string TaxOtherLabel = "Tax (Other than Reverse Charge)";
    public const string InterestLabel = "Interest";
    public const string LateFeesLabel = "Late Fees";
    public const string PenaltyLabel = "Penalty";
    public const string OthersLabel = "Others";

    /// <summary>
    /// Reads header fields from the record's JSON source. Any missing node becomes an empty string
    /// or zero through ReadText and ReadNumber, so a sparse source gives a header with blanks
    /// rather than an exception. Invoice numbers and GSTINs are upper-cased so later
    /// case-insensitive matches and display agree.
    /// </summary>
    public static InvoiceHeader ParseHeader(BillSyncService.VoucherRecord record)
    {
      var source = record.Source;
      var details = source?[Resources.Messages.St()];
      var header = new InvoiceHeader
      {
        InvoiceNumber = ReadText(details?[Resources.Messages.SU()]),
        OriginalInvoiceNumber = ReadText(details?[Resources.Messages.Su()]).ToUpperInvariant(),
        CounterpartyGstin = ReadText(details?[Resources.Messages.SV()]).ToUpperInvariant(),
        CounterpartyName = ReadText(details?[Resources.Messages.BS()]),
        SupplierName = ReadText(details?[Resources.Messages.QD()]),
        NoticeReason = ReadText(details?[Resources.Messages.Sv()]),
        SupplierGstin = ReadText(details?[Resources.Messages.SW()]).ToUpperInvariant(),
        PeriodFrom = ReadText(source?[Resources.Messages.Sw()]?[Resources.Messages.Qm()]),
        PeriodTo = ReadText(source?[Resources.Messages.Sw()]?[Resources.Messages.QN()]),
        ReferenceText = ReadText(source?[Resources.Messages.SX()]),
        ReportedTotal = ReadNumber(source?[Resources.Messages.qC()])
      };
      // A missing line array becomes an empty array. The header then has no items and Allocate
      // rejects it as having nothing to allocate.
      var lines = source?[Resources.Messages.Sx()]?.AsArray() ?? new System.Text.Json.Nodes.JsonArray();
      foreach (var line in lines)
      {
        // Null array entries are skipped, not turned into zero lines.
        if (line == null) continue;
        var head = ReadText(line[Resources.Messages.SY()]).ToUpperInvariant();
        // Heads that start with either prefix collapse into the single lv() code. This is the same
        // folding NormalizeHead does, so items and stored rate entries compare equal.
        if (head.StartsWith(Resources.Messages.lv()) || head.StartsWith(Resources.Messages.Sy())) head = Resources.Messages.lv();
        header.LineItems.Add(new LineItem
        {
          TaxHeadCode = head,
          TaxableValue = ReadNumber(line[Resources.Messages.SZ()]),
          Cgst = ReadNumber(line[Resources.Messages.Sz()]),
          Sgst = ReadNumber(line[Resources.Messages.sA()]),
          Igst = ReadNumber(line[Resources.Messages.sa()]),
          Cess = ReadNumber(line[Resources.Messages.sB()]),
        });
      }
      return header;
    }

    /// <summary>
    /// String nodes are returned trimmed. For any other node kind, GetValue throws and the raw JSON
    /// text is used with quotes stripped, so the number 12 reads as "12".
    /// </summary>
    static string ReadText(System.Text.Json.Nodes.JsonNode? node)
    {
      if (node == null) return Resources.Messages.s();
      try { return (node.GetValue<string>() ?? Resources.Messages.s()).Trim(); }
      catch { return node.ToJsonString().Trim('"').Trim(); }
    }

    /// <summary>
    /// A numeric node is read directly. A string such as "1234.50" is parsed with the invariant
    /// culture, and anything unparsable gives 0.
    /// </summary>
    static double ReadNumber(System.Text.Json.Nodes.JsonNode? node)
    {
      if (node == null) return 0;
      try { return node.GetValue<double>(); }
      catch { return double.TryParse(ReadText(node), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0; }
    }

    /// <summary>
    /// Uses the invariant culture and NumberStyles.Float, which allows no group separators.
    /// "1180.5" parses, but "1,180.50" gives 0, as do null and blank text.
    /// </summary>
    static double ParseAmount(string text) => double.TryParse((text ?? Resources.Messages.s()).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>
    /// Clones the invariant culture and changes only the grouping. The first group is three digits
    /// and later groups are two, so a grouped format renders 1234567 as 12,34,567.
    /// </summary>
    static System.Globalization.CultureInfo CreateIndianCulture()
    {
      var culture = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
      culture.NumberFormat.NumberGroupSizes = new[] { 3, 2 };
      return culture;
    }

    /// <summary>
    /// Built once and shared by FormatRupees and FormatIndianAmount.
    /// </summary>
    static readonly System.Globalization.CultureInfo IndianCulture = CreateIndianCulture();

    /// <summary>
    /// Puts the nr() prefix in front of the Indian-grouped number. It is used only in rejection and
    /// comment text, never in the posted HTML, which uses FormatMoney.
    /// </summary>
    static string FormatRupees(double amount) => Resources.Messages.nr() + amount.ToString(Resources.Messages.sb(), IndianCulture);

    /// <summary>
    /// Uses the invariant culture so month names do not depend on the machine's settings.
    /// </summary>
    static string FormatDate(DateTime date) => date.ToString(Resources.Messages.sC(), System.Globalization.CultureInfo.InvariantCulture);

    static string FormatDateShort(DateTime date) => date.ToString(Resources.Messages.NZ(), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Treats null as empty, trims both sides and ignores case. So null, "" and "  " all count as
    /// equal, and " ab " equals "AB".
    /// </summary>
    static bool SameText(string? left, string? right) => string.Equals((left ?? Resources.Messages.s()).Trim(), (right ?? Resources.Messages.s()).Trim(), System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Drops every character below space, such as tabs and line breaks, before trimming. Multi-line
    /// field values therefore compare as single strings.
    /// </summary>
    static string ReadField(System.Xml.XmlElement element, string name)
    {
      var text = global::WebHost.ColumnFormatter.c(global::WebHost.ColumnFormatter.A(element, name));
      var builder = new System.Text.StringBuilder(text.Length);
      foreach (var ch in text) if (ch >= ' ') builder.Append(ch);
      return builder.ToString().Trim();
    }

    /// <summary>
    /// Accepts only the exact BU() format. Anything else, including null, gives null, and callers
    /// substitute a fallback date.
    /// </summary>
    static DateTime? ParseDate(string text) => DateTime.TryParseExact((text ?? Resources.Messages.s()).Trim(), Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) ? date : null;

    /// <summary>
    /// Looks only at direct children, not descendants, and matches element names without regard to
    /// case.
    /// </summary>
    static IEnumerable<System.Xml.XmlElement> ChildElements(System.Xml.XmlElement element, string name) => element.ChildNodes.OfType<System.Xml.XmlElement>().Where(child => child.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Swaps two head codes for their display texts and leaves every other value as it is.
    /// </summary>
    static string DisplayHead(string head) => head == Resources.Messages.lv() ? Resources.Messages.sd() : head == Resources.Messages.sc() ? Resources.Messages.sD() : head;

    /// <summary>
    /// Maps any head text to one of four codes, or to an empty string when it is not recognized.
    /// Callers reject items whose head comes back empty and skip stored rates with an unrecognized
    /// head.
    /// </summary>
    static string NormalizeHead(string head)
    {
      var key = (head ?? Resources.Messages.s()).Trim().ToUpperInvariant();
      return key.StartsWith(Resources.Messages.lv()) || key.StartsWith(Resources.Messages.Sy()) ? Resources.Messages.lv() : (key == Resources.Messages.ix() || key == Resources.Messages.iy()) ? key : key == Resources.Messages.sc() ? Resources.Messages.sc() : Resources.Messages.s();
    }

    /// <summary>
    /// Replaces only the sc() code with its label. The other codes are shown as they are.
    /// </summary>
    static string LabelFor(string head) => head == Resources.Messages.sc() ? Resources.Messages.sD() : head;

    /// <summary>
    /// Checks the lower-cased reason text against a fixed series of rules, and the first rule that
    /// matches wins, so the order of the rules matters. An empty result means no rule matched, and
    /// Allocate then appends the raw reason to the result comment.
    /// </summary>
    public static string ClassifyNoticeType(string text)
    {
      var lower = (text ?? Resources.Messages.s()).ToLowerInvariant();
      if (lower.Contains(Resources.Messages.BT())) return Resources.Messages.sE();
      if (lower.Contains(Resources.Messages.Bt())) return Resources.Messages.se();
      if (lower.Contains(Resources.Messages.sF()) || lower.Contains(Resources.Messages.sf())) return Resources.Messages.sG();
      // Because && binds tighter than ||, the first alternative needs both substrings together,
      // while either of the other two is enough on its own.
      if (lower.Contains(Resources.Messages.sg()) && lower.Contains(Resources.Messages.QD()) || lower.Contains(Resources.Messages.sH()) || lower.Contains(Resources.Messages.sh())) return Resources.Messages.sI();
      if (lower.Contains(Resources.Messages.si()) || lower.Contains(Resources.Messages.sJ())) return Resources.Messages.sj();
      if (lower.Contains(Resources.Messages.sK()) || System.Text.RegularExpressions.Regex.IsMatch(lower, Resources.Messages.sk())) return Resources.Messages.sL();
      if (lower.Contains(Resources.Messages.ny()) || lower.Contains(Resources.Messages.sl()) || lower.Contains(Resources.Messages.sM())) return Resources.Messages.sm();
      return Resources.Messages.s();
    }

    /// <summary>
    /// The JSON-source path. The notice is posted only when building produced a computation.
    /// </summary>
    public static BillSyncService.BillResult BuildNotice(BillSyncService.VoucherRecord record)
    {
      var result = BuildNoticeResult(record, out var computation);
      return computation != null ? ImportNoticeDetails(record, result, computation) : result;
    }

    /// <summary>
    /// Posts the rendered body, records the counts, and on success re-imports the day's records to
    /// copy ledger, status and type back into the result. Running out of retries anywhere gives a
    /// skipped result. Any other exception is logged and gives a rejected result that carries its
    /// message.
    /// </summary>
    static BillSyncService.BillResult ImportNoticeDetails(BillSyncService.VoucherRecord record, BillSyncService.BillResult result, ComputationResult computation)
    {
      try
      {
        var company = record.PartyName;
        // The keys are loaded for the notice date before posting and handed to ImportRecords
        // afterwards, so the import works from the state before the notice existed.
        var keys = global::Reporting2.RecordStore.LoadKeys(company, computation.NoticeDate, computation.NoticeDate);
        string page;
        try { page = global::WebHost.PageFetcher.GetPage(global::WebHost.ColumnFormatter.B(company, computation.HtmlBody)); }
        catch (global::WebHost.PageFetcher.RetryExhaustedException) { return BillSyncService.MarkSkipped(result); }

        // Reads the created, altered and error counts from the response page. The fourth value is
        // not used.
        var (created, altered, errors, _) = global::WebHost.ColumnFormatter.e(page);
        var renderer = new global::Reporting2.ImportLog(Resources.Messages.QS());
        // The outcome is recorded in the import log whether or not anything was created, and
        // Save() is called after Record().
        renderer.Record(0, 1, 1, created, altered, errors, 0, null, page, computation.HtmlBody);
        renderer.Save();
        // Nothing created counts as a rejection. The message is taken from the first group of the
        // Iw() pattern in the page, HTML-decoded, or falls back to the Qs() text when the pattern
        // is absent.
        if (created < 1)
        {
          var match = System.Text.RegularExpressions.Regex.Match(page ?? Resources.Messages.s(), Resources.Messages.Iw(), System.Text.RegularExpressions.RegexOptions.Singleline);
          return BillSyncService.MarkRejected(result, match.Success ? Resources.Messages.QT() + System.Net.WebUtility.HtmlDecode(match.Groups[1].Value.Trim()) : Resources.Messages.Qs());
        }
        // Runs only after a successful create.
        global::Reporting2.PartyImporter.ClearFetchedAt(company);

        // The batch name carries a timestamp so LoadReportRows reads only the rows from this
        // import.
        var batch = Resources.Messages.Rb() + DateTime.Now.ToString(Resources.Messages.Qt(), System.Globalization.CultureInfo.InvariantCulture);
        try
        {
          global::Reporting2.RecordStore.ImportRecords(company, keys, computation.NoticeDate, computation.NoticeDate, Resources.Messages.QS(), batch, page);
          // Prefers a row whose absolute measure is within 0.01 of the notice amount, so a measure
          // of -1180.00 matches 1180. If no row matches, the first row of the batch is used.
          var row = global::Reporting2.RecordStore.LoadReportRows(company, batch).FirstOrDefault(r => r.GetMeasure().HasValue && Math.Abs(Math.Abs(r.GetMeasure()!.Value) - computation.NoticeAmount) < 0.01) ?? global::Reporting2.RecordStore.LoadReportRows(company, batch).FirstOrDefault();
          if (row != null)
          {
            result.LedgerName = row.GetLocality(); result.Status = row.GetTitle();
            result.DueDateText = string.IsNullOrWhiteSpace(row.GetRegion()) ? computation.NoticeType : row.GetRegion();
          }
        }
        catch (Exception ex) { global::WebHost.PageFetcher.LogError(Resources.Messages.sN(), ex); }

        result.IsSynced = true;
        result.Amount = computation.NoticeAmount;
        result.BillName = record.DueDateText;
        // If no report row supplied a ledger name, the resolved notice reference is shown instead.
        if (string.IsNullOrWhiteSpace(result.LedgerName)) result.LedgerName = computation.NoticeReference;
        return result;
      }
      catch (global::WebHost.PageFetcher.RetryExhaustedException) { return BillSyncService.MarkSkipped(result); }
      catch (Exception ex) { global::WebHost.PageFetcher.LogError(Resources.Messages.sn(), ex); return BillSyncService.MarkRejected(result, ex.Message); }
    }

    /// <summary>
    /// The JSON path passes no ledger filter, so each head's ledger is found from documents and
    /// charge codes.
    /// </summary>
    public static BillSyncService.BillResult BuildNoticeResult(BillSyncService.VoucherRecord record, out ComputationResult? computation)
    {
      return Allocate(record, ParseHeader(record), null, out computation);
    }

    /// <summary>
    /// The free-text path. Like BuildNotice, it posts only when a computation was produced.
    /// </summary>
    public static BillSyncService.BillResult BuildNoticeSimple(BillSyncService.VoucherRecord record)
    {
      var result = BuildNoticeFromSource(record, out var computation);
      return computation != null ? ImportNoticeDetails(record, result, computation) : result;
    }

    /// <summary>
    /// Passes record.LedgerName as the filter, which makes Allocate post the whole amount as one
    /// item against that single ledger.
    /// </summary>
    public static BillSyncService.BillResult BuildNoticeFromSource(BillSyncService.VoucherRecord record, out ComputationResult? computation)
    {
      return Allocate(record, ParseHeaderFromText(record), record.LedgerName, out computation);
    }

    /// <summary>
    /// Builds a header from the record's status text using regex patterns, taking group 1 of each.
    /// The reported total comes from record.Amount, so the total check compares against the
    /// voucher's own amount.
    /// </summary>
    public static InvoiceHeader ParseHeaderFromText(BillSyncService.VoucherRecord record)
    {
      var text = record.Status ?? Resources.Messages.s();
      var header = new InvoiceHeader { ReportedTotal = record.Amount };
      var match = System.Text.RegularExpressions.Regex.Match(text, Resources.Messages.sO(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
      if (match.Success) header.InvoiceNumber = match.Groups[1].Value;

      match = System.Text.RegularExpressions.Regex.Match(text, Resources.Messages.so(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
      if (match.Success) header.OriginalInvoiceNumber = match.Groups[1].Value.ToUpperInvariant();

      match = System.Text.RegularExpressions.Regex.Match(text, Resources.Messages.sP(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
      if (match.Success) header.CounterpartyGstin = match.Groups[1].Value.ToUpperInvariant();

      match = System.Text.RegularExpressions.Regex.Match(text, Resources.Messages.sp());
      // Rebuilds the date from groups 3, 2 and 1 in that order, reformatting the last two as
      // numbers, and keeps it only if it parses in the Bs() format. The result is stored in
      // CounterpartyName, which Allocate reads as the invoice date.
      if (match.Success && DateTime.TryParseExact($"{match.Groups[3].Value}{Resources.Messages.Bd()}{int.Parse(match.Groups[2].Value).ToString(Resources.Messages.sQ())}{Resources.Messages.Bd()}{int.Parse(match.Groups[1].Value).ToString(Resources.Messages.sQ())}", Resources.Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)) header.CounterpartyName = date.ToString(Resources.Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture);
      return header;
    }

    /// <summary>
    /// Core of notice building. Each failed check returns a rejected or skipped result and leaves
    /// computation null. Only the final step sets computation, which is how callers know whether to
    /// post.
    /// </summary>
    static BillSyncService.BillResult Allocate(BillSyncService.VoucherRecord record, InvoiceHeader header, string? ledgerFilter, out ComputationResult? computation)
    {
      computation = null;
      // The result starts as a copy of the voucher's identity and amount, so every early rejection
      // still reports which voucher it concerns.
      var result = new BillSyncService.BillResult { VoucherNumber = record.VoucherNumber, PartyName = record.PartyName, VoucherType = record.VoucherType, ReferenceText = record.LedgerName, Amount = record.Amount };

      try
      {
        var company = record.PartyName;
        // The notice date must parse from DueDateText in the Bs() format, or the record is
        // rejected at once.
        if (!DateTime.TryParseExact(record.DueDateText, Resources.Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var noticeDate)) return BillSyncService.MarkRejected(result, Resources.Messages.Qo());

        // If the header holds no parsable invoice date, the notice date is used. Period and filing
        // dates then fall back to it.
        var invoiceDate = DateTime.TryParseExact(header.CounterpartyName, Resources.Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDate) ? parsedDate : noticeDate;

        // A false secondary flag rejects the record before any ledger work is done.
        if (ReportBuilder2.GetSecondaryFlag(company) == false) return BillSyncService.MarkRejected(result, Resources.Messages.sq());
        var knownKeys = new HashSet<string>(LedgerStore.LoadSecondaryNames(company) ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        // If the taxpayer name is not among the known names, the ledgers are re-imported once and
        // the set reloaded. Running out of retries during that import gives a skipped result.
        if (!knownKeys.Contains(record.BillName))
        {
          try { LedgerStore.ImportLedgerXml(company); }
          catch (global::WebHost.PageFetcher.RetryExhaustedException) { return BillSyncService.MarkSkipped(result); }
          knownKeys = new HashSet<string>(LedgerStore.LoadSecondaryNames(company) ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        }
        // A blank name, or one still unknown after the reload, rejects the record.
        if (string.IsNullOrWhiteSpace(record.BillName) || !knownKeys.Contains(record.BillName)) return BillSyncService.MarkRejected(result, Resources.Messages.pF() + record.BillName + Resources.Messages.sR());

        // Only candidates named lV() act as charge codes. Their Code, Label and Rate drive the
        // ledger choice and the document search.
        var records = ReportBuilder2.ParseCandidates(company).Where(code => code.Name == Resources.Messages.lV()).ToList();
        if (records.Count == 0) return BillSyncService.MarkRejected(result, Resources.Messages.sr());

        if (ledgerFilter != null)
        {
          // The filter must match a charge code's Code, ignoring case, and that code's label must
          // normalize to a known head.
          var chosen = records.FirstOrDefault(code => SameText(code.Code, ledgerFilter));
          if (chosen == null || NormalizeHead(DisplayHead(chosen.Label)) == Resources.Messages.s()) return BillSyncService.MarkRejected(result, Resources.Messages.pF() + ledgerFilter + Resources.Messages.sS());
          // With a filter, the parsed lines are replaced by one item carrying the code's label and
          // the whole voucher amount as taxable value, with no tax components.
          header.LineItems = new List<LineItem> { new LineItem { TaxHeadCode = chosen.Label, TaxableValue = record.Amount } };
        }

        // Lines whose taxable value and total tax are both at most 0.004 are dropped. A 0.003
        // rounding remnant therefore produces no item.
        var items = header.LineItems.Where(item => item.TaxableValue > 0.004 || item.GetTotalTax() > 0.004).ToList();
        // Any remaining item with an unknown head rejects the whole record, not just that line.
        if (items.Count == 0 || items.Any(item => NormalizeHead(DisplayHead(item.TaxHeadCode)) == Resources.Messages.s())) return BillSyncService.MarkRejected(result, Resources.Messages.ss());

        // Reads up to 8 stored records for the charge codes and fetches them as documents, keeping
        // those whose aDb() field equals lV(). FetchRecordElements returns them newest first.
        var documents = FetchRecordElements(company, FindRecordsByGstin(company, records.Select(code => code.Code).ToList(), 8)).Where(element => SameText(ReadField(element, Resources.Messages.aDb()), Resources.Messages.lV())).ToList();

        // Flagged records skip both duplicate checks.
        if (!record.IsFlagged)
        {
          // A document counts as a duplicate when its BIw() field matches the original number or
          // its BIX() field matches the invoice number. Each test runs only if that header number
          // is non-empty, so blank numbers never match.
          var existing = documents.FirstOrDefault(element => header.OriginalInvoiceNumber.Length > 0 && SameText(ReadField(element, Resources.Messages.BIw()), header.OriginalInvoiceNumber) || header.InvoiceNumber.Length > 0 && SameText(ReadField(element, Resources.Messages.BIX()), header.InvoiceNumber));
          // The rejection names the existing document's type, number and date. If its date does
          // not parse, the notice date is shown instead.
          if (existing != null) return BillSyncService.MarkRejected(result, $"{Resources.Messages.QR()}{ReadField(existing, Resources.Messages.sT())}{Resources.Messages.t()}{ReadField(existing, Resources.Messages.st())}{Resources.Messages.Fs()}{FormatDateShort(ParseDate(ReadField(existing, Resources.Messages.eK())) ?? noticeDate)}{Resources.Messages.sU()}{header.InvoiceNumber}{Resources.Messages.su()}");
          // A second duplicate check runs against listings for the notice date. A listing matches
          // if it is not featured, its absolute price is within 0.01 of the voucher amount, and
          // its seller is the taxpayer name or one of the charge codes.
          var listing = global::Reporting2.ListingScraper.FetchListings(company, noticeDate, noticeDate).FirstOrDefault(entry => !entry.IsFeatured && entry.Price.HasValue && Math.Abs(Math.Abs(entry.Price!.Value) - record.Amount) < 0.01 && (SameText(entry.Seller, record.BillName) || records.Any(code => SameText(entry.Seller, code.Code))));
          if (listing != null) return BillSyncService.MarkRejected(result, $"{Resources.Messages.QR()}{listing.Category}{Resources.Messages.t()}{listing.Status()}{Resources.Messages.Qr()}");
        }

        // Only the unfiltered path can switch to a filed record.
        if (ledgerFilter == null)
        {
          var filedRecord = FindLatestFiledRecord(company, records, knownKeys);
          // The filed record is used when there are no documents or it is newer than the newest
          // document. A newest document with no parsable date counts as MinValue, so any filed
          // record beats it.
          if (filedRecord != null && (documents.Count == 0 || filedRecord.InvoiceDate > (ParseDate(ReadField(documents[0], Resources.Messages.eK())) ?? DateTime.MinValue)))
            return BuildFromFiledRecord(record, result, header, items, filedRecord, noticeDate, invoiceDate, out computation);
        }

        // The matched document is the one whose sV() field equals the header's supplier GSTIN, or
        // failing that the newest document.
        var matched = header.SupplierGstin.Length > 0 ? documents.FirstOrDefault(element => SameText(ReadField(element, Resources.Messages.sV()), header.SupplierGstin)) : null;
        matched ??= documents.FirstOrDefault();
        // With no documents at all, the company's latest stored record stands in as source, but
        // matched stays null.
        var source = matched ?? FindLatestRecord(company, header.SupplierGstin);
        // The source must carry a non-empty sV() value, since the supplier block and the tax
        // totals both depend on it.
        if (source == null || ReadField(source, Resources.Messages.sV()).Length == 0) return BillSyncService.MarkRejected(result, Resources.Messages.sv());
        // A supplier GSTIN given in the header must equal the source's. Otherwise the record is
        // rejected with both values shown.
        if (header.SupplierGstin.Length > 0 && !SameText(ReadField(source, Resources.Messages.sV()), header.SupplierGstin))
        {
          return BillSyncService.MarkRejected(result, $"{Resources.Messages.sW()}{header.SupplierGstin}{Resources.Messages.eW()}{company}{Resources.Messages.sw()}{ReadField(source, Resources.Messages.sV())}{Resources.Messages.sX()}");
        }

        if (matched != null && !SameText(ReadField(matched, Resources.Messages.sV()), ReadField(source, Resources.Messages.sV()))) matched = null;

        // A source whose sx() field contains sY(), ignoring case, is rejected with the company
        // name in the message.
        if (ReadField(source, Resources.Messages.sx()).IndexOf(Resources.Messages.sY(), StringComparison.OrdinalIgnoreCase) >= 0) return BillSyncService.MarkRejected(result, company + Resources.Messages.sy());

        DateTime periodStart, periodEnd;
        // An explicit period from the header is used only when both ends parse and the start is
        // not after the end.
        if (DateTime.TryParseExact(header.PeriodFrom, Resources.Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var headerFrom) && DateTime.TryParseExact(header.PeriodTo, Resources.Messages.Bs(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var headerTo) && headerFrom <= headerTo) (periodStart, periodEnd) = (headerFrom, headerTo);
        else
        {
          // Defaults to the single month before the invoice month. An invoice in month M gives a
          // period from the first to the last day of M−1.
          var (monthsBack, monthCount) = (1, 1);
          // The matched document's pattern is used only when ReferenceText does not match sZ() and
          // there is a matched document.
          if (!System.Text.RegularExpressions.Regex.IsMatch(header.ReferenceText, Resources.Messages.sZ(), System.Text.RegularExpressions.RegexOptions.IgnoreCase) && matched != null)
          {
            var coveredFrom = ParseDate(ReadField(matched, Resources.Messages.sz())); var coveredTo = ParseDate(ReadField(matched, Resources.Messages.TA())); var filedOn = ParseDate(ReadField(matched, Resources.Messages.Ta())) ?? ParseDate(ReadField(matched, Resources.Messages.eK()));
            if (coveredFrom is { } startMonth && coveredTo is { } endMonth && filedOn is { } filedMonth)
            {
              // Lag is the number of months between the end of the covered period and the filing
              // month. A document covering months ending in E and filed in E+1 gives a lag of 1.
              var lag = (filedMonth.Year - endMonth.Year) * 12 + filedMonth.Month - endMonth.Month;
              // Span counts covered months inclusively, so a period from E−2 to E gives 3.
              var span = (endMonth.Year - startMonth.Year) * 12 + endMonth.Month - startMonth.Month + 1;
              // The document's pattern is accepted only if both lag and span lie from 1 to 3, with
              // lag allowed to be 0. Otherwise the one-month default stays. With lag 1 and span 3,
              // an invoice in month M gives the three months ending M−1.
              if (lag is >= 0 and <= 3 && span is >= 1 and <= 3) (monthsBack, monthCount) = (lag, span);
            }
          }
          var lastMonth = new DateTime(invoiceDate.Year, invoiceDate.Month, 1).AddMonths(-monthsBack);
          periodStart = lastMonth.AddMonths(-(monthCount - 1));
          // The end is the last day of lastMonth, found as the first day of the next month minus
          // one day.
          periodEnd = lastMonth.AddMonths(1).AddDays(-1);
        }

        // Maps each head code to the ledger its taxable parts post to. The comparer ignores case.
        var assigned = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
          // With a filter, every head goes to the filter ledger without any search.
          if (ledgerFilter != null) { assigned[item.TaxHeadCode] = ledgerFilter; continue; }
          // First tries the matched document. It takes the first ledger entry that has a rate
          // entry whose head normalizes to this item's head and whose name is a known name.
          var ledger = matched == null ? null : ChildElements(matched, Resources.Messages.TB())
            .Where(entry => ChildElements(entry, Resources.Messages.BIv()).Any(rate => NormalizeHead(ReadField(rate, Resources.Messages.Te())) == item.TaxHeadCode))
            .Select(entry => ReadField(entry, Resources.Messages.aAN()))
            .FirstOrDefault(name => knownKeys.Contains(name));

          if (ledger == null)
          {
            // Falls back to charge codes whose Label equals the head. byRate narrows these to
            // codes where the head is sc() or CalculateRate gives no value.
            var byLabel = records.Where(code => code.Label == item.TaxHeadCode).ToList();
            var byRate = byLabel.Where(code => item.TaxHeadCode == Resources.Messages.sc() || !RateCalculator.CalculateRate(item.TaxHeadCode, code.Rate, code.Code).HasValue).ToList();
            // Choose the single byRate code, or else the single byLabel code, or else the byRate
            // codes whose Code equals the head's label. More than one candidate means no choice.
            var chosen = byRate.Count == 1 ? byRate : byLabel.Count == 1 ? byLabel : byRate.Where(code => SameText(code.Code, LabelFor(item.TaxHeadCode))).ToList();
            if (chosen.Count != 1)
            {
              // As a last tie-break, a single candidate whose code matches BIu() and not BIV() is
              // accepted.
              var patterned = (byRate.Count > 0 ? byRate : byLabel).Where(code => System.Text.RegularExpressions.Regex.IsMatch(code.Code, Resources.Messages.BIu(), System.Text.RegularExpressions.RegexOptions.IgnoreCase) && !System.Text.RegularExpressions.Regex.IsMatch(code.Code, Resources.Messages.BIV(), System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToList();
              if (patterned.Count == 1) chosen = patterned;
            }
            if (chosen.Count != 1)
            {
              // When still ambiguous, the rejection lists the candidate codes. When no code has
              // this label at all, it names the missing label instead.
              return BillSyncService.MarkRejected(result, byLabel.Count != 0 ? $"{Resources.Messages.Tb()}{LabelFor(item.TaxHeadCode)}{Resources.Messages.TC()}{string.Join(Resources.Messages.fp(), byLabel.Select(code => code.Code))}{Resources.Messages.Tc()}" : $"{Resources.Messages.TD()}{LabelFor(item.TaxHeadCode)}{Resources.Messages.Td()}{LabelFor(item.TaxHeadCode)}{Resources.Messages.Bz()}");
            }
            ledger = chosen[0].Code;
          }
          assigned[item.TaxHeadCode] = ledger;
        }

        // Tax available for the period is summed only over vouchers of the source's GSTIN. Totals
        // are keyed by normalized head and already rounded to whole rupees.
        var taxByRate = SumTaxByRateWithFilter(company, periodStart, periodEnd, ReadField(source, Resources.Messages.sV()), out var hasPendingReturns);
        var claimed = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Credits already claimed are counted only from documents whose covered period equals this
        // period exactly. Absolute Tf() amounts are added per head, so the same tax is not
        // credited twice across notices.
        foreach (var document in documents.Where(element => ParseDate(ReadField(element, Resources.Messages.sz())) == periodStart && ParseDate(ReadField(element, Resources.Messages.TA())) == periodEnd))
          foreach (var entry in ChildElements(document, Resources.Messages.TB()).SelectMany(ledgerEntry => ChildElements(ledgerEntry, Resources.Messages.BIv())))
            foreach (var tax in ChildElements(entry, Resources.Messages.TE()).Where(component => SameText(ReadField(component, Resources.Messages.aev()), Resources.Messages.Tf())))
              claimed[NormalizeHead(ReadField(entry, Resources.Messages.Te()))] = claimed.GetValueOrDefault(NormalizeHead(ReadField(entry, Resources.Messages.Te()))) + Math.Abs(ParseAmount(ReadField(tax, Resources.Messages.GT())));

        // Finds a ledger from earlier documents for one tax component. The ledger must not be a
        // charge code, must be a known name, and must hold a rate entry for this head that
        // contains the component. It returns null when there is none.
        string? FindLedgerFor(string component, string headCode) => documents
          .SelectMany(element => ChildElements(element, Resources.Messages.TB()))
          .Where(entry => !records.Any(code => SameText(code.Code, ReadField(entry, Resources.Messages.aAN()))) && knownKeys.Contains(ReadField(entry, Resources.Messages.aAN()))
            && ChildElements(entry, Resources.Messages.BIv()).Any(rate => NormalizeHead(ReadField(rate, Resources.Messages.Te())) == headCode
              && ChildElements(rate, Resources.Messages.TE()).Any(part => SameText(ReadField(part, Resources.Messages.aev()), component))))
          .Select(entry => ReadField(entry, Resources.Messages.aAN()))
          .FirstOrDefault();

        // Every amount below is rounded to the company's configured number of decimals.
        var decimals = DecimalSettings.GetDecimals(company);
        var allocations = new List<TaxAllocation>();
        foreach (var item in items)
        {
          // Available credit is the period total minus what is already claimed, floored at zero,
          // so an over-claimed head gives 0 and not a negative number.
          var available = Math.Max(0, taxByRate.GetValueOrDefault(item.TaxHeadCode) - claimed.GetValueOrDefault(item.TaxHeadCode));
          // The credited part is capped by both the taxable value and the credit still available.
          // With a taxable value of 10000 and 6000 available, 6000 goes to Tf() and 4000 to TF().
          var credited = DecimalSettings.RoundAmount(Math.Min(item.TaxableValue, available), decimals);
          foreach (var (component, amount) in new[] { (Resources.Messages.TF(), item.TaxableValue - credited), (Resources.Messages.Tf(), credited), (Resources.Messages.TG(), item.Cgst), (Resources.Messages.Tg(), item.Igst), (Resources.Messages.TH(), item.Sgst), (Resources.Messages.Th(), item.Cess) })
          {
            // Components of 0.004 or less are left out, so a line that is fully credited posts no
            // TF() amount.
            if (amount > 0.004) allocations.Add(new TaxAllocation
            {
              TaxHead = item.TaxHeadCode,
              Component = component,
              Amount = DecimalSettings.RoundAmount(amount, decimals),
              Reference = component != Resources.Messages.TF() && component != Resources.Messages.Tf() && ledgerFilter == null ? FindLedgerFor(component, item.TaxHeadCode) ?? assigned[item.TaxHeadCode] : assigned[item.TaxHeadCode]
            });
          }
        }

        // The sum of the already rounded allocations is rounded once more before it is compared.
        var total = DecimalSettings.RoundAmount(allocations.Sum(allocation => allocation.Amount), decimals);
        // Differences below 0.5 pass: 1180.40 against a reported 1180 is accepted, while 1181 is
        // rejected. A reported total of zero skips the check.
        if (header.ReportedTotal > 0 && Math.Abs(total - header.ReportedTotal) >= 0.5) return BillSyncService.MarkRejected(result, $"{Resources.Messages.TI()}{FormatRupees(total)}{Resources.Messages.Ti()}{FormatRupees(header.ReportedTotal)}{Resources.Messages.Bz()}");

        // A record that already has a voucher number gets an empty type, as does one with no
        // matched document. Otherwise the type is the matched document's sT() field.
        var noticeType = BillSyncService.GetVoucherNumber(record).Length > 0 ? Resources.Messages.s() : matched != null ? ReadField(matched, Resources.Messages.sT()) : Resources.Messages.s();
        if (noticeType.Length == 0)
        {
          // An empty type is resolved through BillSyncService.ResolveVoucherType. A null answer returns the result
          // without any computation.
          noticeType = BillSyncService.ResolveVoucherType(record, Resources.Messages.Bv(), company, result, true);
          if (noticeType == null) return result;
        }
        var noticeReference = Resources.Messages.s();
        // Only a type whose status is Incomplete needs a reference number resolved for the notice
        // date. Null there gives a skipped result.
        if (global::Reporting2.RecordCodec.ResolveStatus(company, noticeType) == global::Reporting2.RecordCodec.ResolutionKind.Incomplete)
        {
          noticeReference = BillSyncService.ResolveVoucherNumber(company, noticeType, noticeDate, false);
          if (noticeReference == null) return BillSyncService.MarkSkipped(result);
        }

        // The notice date is passed as InvoiceDate and the header's invoice date as FilingDate.
        // TaxpayerGstin receives record.BillName.
        var html = BuildNoticeHtml(new DemandNotice { Authority = noticeType, OfficeCode = noticeReference, InvoiceDate = noticeDate, FilingDate = invoiceDate, PeriodStart = periodStart, PeriodEnd = periodEnd, TaxpayerGstin = record.BillName, TaxpayerName = record.Status ?? Resources.Messages.s(), Header = header, Allocations = allocations, MatchedRecord = source, ParentRecord = matched });

        result.DueDateText = noticeType;
        // A one-month period shows only its start. A longer period shows the start, the TJ()
        // separator and the end.
        var period = FormatDate(periodStart) + (periodStart.Month != periodEnd.Month || periodStart.Year != periodEnd.Year ? Resources.Messages.TJ() + FormatDate(periodEnd) : Resources.Messages.s());
        // The comment lists each head with its label and total, then its parts other than TF().
        // Each part names its ledger only when that ledger differs from the head's assigned
        // ledger.
        result.Comment = (ledgerFilter != null ? Resources.Messages.Tj() : Resources.Messages.s()) + Resources.Messages.TK() + period + Resources.Messages.By() + string.Join(Resources.Messages.fp(), allocations.GroupBy(allocation => allocation.TaxHead).Select(group =>
        {
          var parts = group.Where(allocation => allocation.Component != Resources.Messages.TF()).Select(allocation => FormatRupees(allocation.Amount) + Resources.Messages.t() + NormalizeFormType(allocation.Component) + (SameText(allocation.Reference, assigned[group.Key]) ? Resources.Messages.s() : Resources.Messages.TJ() + allocation.Reference)).ToList();
          return LabelFor(group.Key) + Resources.Messages.t() + FormatRupees(group.Sum(allocation => allocation.Amount)) + (parts.Count > 0 ? Resources.Messages.Gg() + string.Join(Resources.Messages.fp(), parts) + Resources.Messages.Go() : Resources.Messages.s());
        })) + Resources.Messages.Bz();
        // A note is added when exactly one of the ix() and lv() heads appears among the items. The
        // wording depends on which one is present.
        if (ledgerFilter == null && items.Any(item => item.TaxHeadCode == Resources.Messages.ix()) != items.Any(item => item.TaxHeadCode == Resources.Messages.lv()))
          result.Comment = result.Comment + Resources.Messages.Tk() + (items.Any(item => item.TaxHeadCode == Resources.Messages.ix()) ? Resources.Messages.Tl() : Resources.Messages.TL()) + Resources.Messages.TM();
        // When one or both invoice numbers are missing, a note says which: both, the invoice
        // number only, or the original only.
        if (header.InvoiceNumber.Length == 0 || header.OriginalInvoiceNumber.Length == 0)
          result.Comment = result.Comment + Resources.Messages.Tm() + (header.InvoiceNumber.Length == 0 && header.OriginalInvoiceNumber.Length == 0 ? Resources.Messages.TO() : header.InvoiceNumber.Length == 0 ? Resources.Messages.Tn() : Resources.Messages.TN()) + Resources.Messages.To();
        if (hasPendingReturns) result.Comment += Resources.Messages.TP();
        // A reason that matches no ClassifyNoticeType rule is appended to the comment as it
        // stands.
        if (ClassifyNoticeType(header.NoticeReason).Length == 0 && header.NoticeReason.Length > 0) result.Comment = result.Comment + Resources.Messages.Tp() + header.NoticeReason + Resources.Messages.TQ();

        // Computation is set only here, after every check has passed.
        computation = new ComputationResult { HtmlBody = html, NoticeType = noticeType, NoticeReference = noticeReference, NoticeDate = noticeDate, NoticeAmount = total };
        return result;
      }
      catch (global::WebHost.PageFetcher.RetryExhaustedException) { return BillSyncService.MarkSkipped(result); }
      catch (Exception ex) { global::WebHost.PageFetcher.LogError(Resources.Messages.Tq(), ex); return BillSyncService.MarkRejected(result, ex.Message); }
    }

    /// <summary>
    /// Returns stored records whose code is in the given list, at most limit rows. An empty list
    /// returns an empty result without querying. Query errors are logged and whatever rows were
    /// read so far are returned.
    /// </summary>
    static List<InvoiceRecord> FindRecordsByGstin(string company, List<string> codes, int limit)
    {
      var found = new List<InvoiceRecord>();
      if (codes.Count == 0) return found;
      try
      {
        using var connection = global::WebHost.SqliteStore.OpenConnection();
        // Each code gets its own numbered parameter name, so the values are bound and not placed
        // in the SQL text.
        using var command = connection.CreateCommand(); var names = codes.Select((_, index) => Resources.Messages.zf() + index.ToString()).ToList();
        // Only the resource fragments, the generated parameter names and the integer limit are
        // placed directly into the command text.
        command.CommandText = $"{Resources.Messages.TR()}{string.Join(Resources.Messages.Eg(), names)}{Resources.Messages.Tr()}{limit}";
        command.Parameters.AddWithValue(Resources.Messages.RF(), company);
        for (int index = 0; index < codes.Count; index++) command.Parameters.AddWithValue(names[index], codes[index]);
        // Rows whose first column does not parse as a BU() date are dropped.
        using var reader = command.ExecuteReader();
        while (reader.Read()) if (ParseDate(reader.GetString(0)) is { } date) found.Add(new InvoiceRecord { InvoiceDate = date, InvoiceNumber = reader.GetString(1), Category = reader.GetString(2) });
      }
      catch (Exception ex) { global::WebHost.PageFetcher.LogError(Resources.Messages.TS(), ex); }
      return found;
    }

    /// <summary>
    /// Reads the company's stored records with one fixed query, fetches them as documents, and
    /// keeps those with an sV() value. A document whose sV() matches the GSTIN is preferred;
    /// otherwise the newest one is returned, because FetchRecordElements sorts newest first.
    /// </summary>
    static System.Xml.XmlElement? FindLatestRecord(string company, string gstin)
    {
      var found = new List<InvoiceRecord>();
      try
      {
        using var connection = global::WebHost.SqliteStore.OpenConnection(); using var command = connection.CreateCommand();
        command.CommandText = Resources.Messages.Ts(); command.Parameters.AddWithValue(Resources.Messages.RF(), company);
        using var reader = command.ExecuteReader();
        while (reader.Read()) if (ParseDate(reader.GetString(0)) is { } date) found.Add(new InvoiceRecord { InvoiceDate = date, InvoiceNumber = reader.GetString(1), Category = reader.GetString(2) });
      }
      catch (Exception ex) { global::WebHost.PageFetcher.LogError(Resources.Messages.TT(), ex); }

      var elements = FetchRecordElements(company, found).Where(element => ReadField(element, Resources.Messages.sV()).Length > 0).ToList();
      var match = gstin.Length > 0 ? elements.FirstOrDefault(element => SameText(ReadField(element, Resources.Messages.sV()), gstin)) : null;
      return match ?? elements.FirstOrDefault();
    }

    /// <summary>
    /// The company name is escaped through ColumnFormatter.C and the dates are written in the BB()
    /// format with the invariant culture. The filter is inserted as given, so callers must escape
    /// it themselves.
    /// </summary>
    static string BuildQuery(string company, string reportName, string filter, DateTime from, DateTime to)
    {
      return $"{Resources.Messages.np()}{reportName}{Resources.Messages.nQ()}{(global::WebHost.ColumnFormatter.C(company))}{Resources.Messages.JC()}{from.ToString(Resources.Messages.BB(), System.Globalization.CultureInfo.InvariantCulture)}{Resources.Messages.Jc()}{to.ToString(Resources.Messages.BB(), System.Globalization.CultureInfo.InvariantCulture)}{Resources.Messages.Tt()}{filter}{Resources.Messages.nR()}";
    }

    /// <summary>
    /// Fetches all given records in one request that spans their earliest to latest invoice date.
    /// </summary>
    static List<System.Xml.XmlElement> FetchRecordElements(string company, List<InvoiceRecord> records)
    {
      // Records whose number or category contains a double quote are left out, because
      // DescribeRecord places those values inside the filter text. If none remain, no request is
      // made.
      var usable = records.Where(record => !(record.InvoiceNumber + record.Category).Contains('"')).ToList();
      if (usable.Count == 0) return new List<System.Xml.XmlElement>();
      // Keeps elements carrying either of two attributes. They are sorted newest date first, with
      // undated ones last, and by larger aEE() amount within the same date, so callers can treat
      // index 0 as the latest document.
      return global::WebHost.ColumnFormatter.b(global::WebHost.PageFetcher.GetPage(BuildQuery(company, Resources.Messages.TU(), Resources.Messages.Tu() + global::WebHost.ColumnFormatter.C(string.Join(Resources.Messages.TV(), usable.Select(DescribeRecord))) + Resources.Messages.Tv(), usable.Min(record => record.InvoiceDate), usable.Max(record => record.InvoiceDate))))
        .GetElementsByTagName(Resources.Messages.TW()).OfType<System.Xml.XmlElement>()
        .Where(element => element.HasAttribute(Resources.Messages.aEc()) || element.HasAttribute(Resources.Messages.aFm())).ToList()
        .OrderByDescending(element => ParseDate(ReadField(element, Resources.Messages.eK())) ?? DateTime.MinValue)
        .ThenByDescending(element => ParseAmount(ReadField(element, Resources.Messages.aEE())))
        .ToList();
    }

    /// <summary>
    /// An empty GSTIN turns off GSTIN filtering, because IsOtherGstin never excludes anything when
    /// it is given an empty GSTIN.
    /// </summary>
    public static Dictionary<string, double> SumTaxByRate(string company, DateTime from, DateTime to, out bool hasPendingReturns)
    {
      return SumTaxByRateWithFilter(company, from, to, Resources.Messages.s(), out hasPendingReturns);
    }

    /// <summary>
    /// Sums tax for the period by normalized head from the voucher report, then separately checks
    /// whether any returns are pending. The returned totals are rounded to whole rupees and never
    /// negative.
    /// </summary>
    public static Dictionary<string, double> SumTaxByRateWithFilter(string company, DateTime from, DateTime to, string gstin, out bool hasPendingReturns)
    {
      hasPendingReturns = false;
      var totals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
      foreach (var voucher in global::WebHost.ColumnFormatter.b(global::WebHost.PageFetcher.GetPage(BuildQuery(company, Resources.Messages.Tw(), Resources.Messages.TX(), from, to))).GetElementsByTagName(Resources.Messages.TW()).OfType<System.Xml.XmlElement>())
      {
        // Skips vouchers where any of three fields equals Ef(), or whose GSTIN belongs to another
        // registration.
        if (SameText(ReadField(voucher, Resources.Messages.Tx()), Resources.Messages.Ef()) || SameText(ReadField(voucher, Resources.Messages.TY()), Resources.Messages.Ef()) || SameText(ReadField(voucher, Resources.Messages.Ty()), Resources.Messages.Ef()) || IsOtherGstin(voucher, gstin)) continue;
        var partyState = ReadField(voucher, Resources.Messages.TZ()); var supplyState = ReadField(voucher, Resources.Messages.Tz());
        // When the first supply-state field is blank, tA() is read instead.
        if (supplyState.Length == 0) supplyState = ReadField(voucher, Resources.Messages.tA());
        var supplyType = ReadField(voucher, Resources.Messages.ta());
        // A voucher counts as inter-state if its supply type is present and is not tB(), or if
        // both states are present and differ.
        var interState = supplyType.Length > 0 && !SameText(supplyType, Resources.Messages.tB()) || partyState.Length > 0 && supplyState.Length > 0 && !SameText(supplyState, partyState);
        // Ledger entries are read from two kinds of child list.
        foreach (var entry in ChildElements(voucher, Resources.Messages.TB()).Concat(ChildElements(voucher, Resources.Messages.tb())))
        {
          if (!SameText(ReadField(entry, Resources.Messages.tC()), Resources.Messages.tc())) continue;
          var kind = ReadField(entry, Resources.Messages.tD());
          // Only entries whose tC() equals tc() count, and only when their kind is blank or equals
          // td().
          if (kind.Length > 0 && !SameText(kind, Resources.Messages.td())) continue;
          // The amount is negated, so a field value of -10000 contributes +10000.
          var amount = -ParseAmount(ReadField(entry, Resources.Messages.GT()));
          foreach (var rate in ChildElements(entry, Resources.Messages.tE()))
          {
            var head = NormalizeHead(ReadField(rate, Resources.Messages.te())); var percent = ParseAmount(ReadField(rate, Resources.Messages.tF()));
            // Rates with an unrecognized head or a zero percent contribute nothing.
            if (head == Resources.Messages.s() || percent == 0) continue;
            var rateKind = ReadField(rate, Resources.Messages.tf());
            // A rate kind that is present must start with tG(), ignoring case. A blank kind is
            // accepted.
            if (rateKind.Length > 0 && !rateKind.StartsWith(Resources.Messages.tG(), StringComparison.OrdinalIgnoreCase)) continue;
            // The iy() head counts only on inter-state vouchers, while ix() and lv() count only on
            // vouchers that are not inter-state. The sc() head counts in both cases.
            if (head == Resources.Messages.iy() ? !interState : (head == Resources.Messages.ix() || head == Resources.Messages.lv()) && interState) continue;
            // Adds the tax share. An amount of 10000 at 9 percent adds 900 to that head.
            totals[head] = totals.GetValueOrDefault(head) + amount * percent / 100;
          }
        }
      }
      var query = BuildQuery(company, Resources.Messages.tg(), Resources.Messages.tH(), from, to);
      try
      {
        var document = global::WebHost.ColumnFormatter.b(global::WebHost.PageFetcher.GetPage(query));
        // Returns are pending when a voucher that is not excluded has BIW() in either of two
        // fields, ignoring case.
        hasPendingReturns = document.GetElementsByTagName(Resources.Messages.TW()).OfType<System.Xml.XmlElement>().Any(voucher => !SameText(ReadField(voucher, Resources.Messages.Tx()), Resources.Messages.Ef()) && !SameText(ReadField(voucher, Resources.Messages.TY()), Resources.Messages.Ef()) && !IsOtherGstin(voucher, gstin) && new[] { ReadField(voucher, Resources.Messages.BIx()), ReadField(voucher, Resources.Messages.BIY()) }.Any(text => text.IndexOf(Resources.Messages.BIW(), StringComparison.OrdinalIgnoreCase) >= 0));
      }
      catch (global::WebHost.PageFetcher.RetryExhaustedException) { throw; }
      catch (Exception ex) { global::WebHost.PageFetcher.LogError(Resources.Messages.th(), ex); }
      // Totals whose magnitude is 0.004 or less are dropped. The rest are rounded away from zero
      // (899.5 becomes 900) and floored at zero, so a net -20 is kept as 0.
      return totals.Where(x => Math.Abs(x.Value) > 0.004).ToDictionary(x => x.Key, x => Math.Max(0, Math.Round(x.Value, 0, MidpointRounding.AwayFromZero)), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only when both GSTINs are non-empty and differ. A voucher with no GSTIN is never
    /// treated as belonging to another registration.
    /// </summary>
    static bool IsOtherGstin(System.Xml.XmlElement voucher, string gstin) => (gstin ?? Resources.Messages.s()).Length > 0 && ReadField(voucher, Resources.Messages.sV()).Length > 0 && !SameText(ReadField(voucher, Resources.Messages.sV()), gstin);

    /// <summary>
    /// Looks for a stored record posted to one of the known names that is not a charge code,
    /// matches BIy() and does not match BIZ(). Only the first row the query returns is used.
    /// </summary>
    static InvoiceRecord? FindLatestFiledRecord(string company, List<ReportBuilder2.ChargeCode> codes, HashSet<string> names)
    {
      // With no such name, null is returned without querying.
      var candidates = names.Where(name => !codes.Any(code => SameText(code.Code, name)) && System.Text.RegularExpressions.Regex.IsMatch(name, Resources.Messages.BIy(), System.Text.RegularExpressions.RegexOptions.IgnoreCase) && !System.Text.RegularExpressions.Regex.IsMatch(name, Resources.Messages.BIZ(), System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToList();
      if (candidates.Count == 0) return null;
      try
      {
        using var connection = global::WebHost.SqliteStore.OpenConnection(); using var command = connection.CreateCommand();
        var parameterNames = candidates.Select((_, index) => Resources.Messages.zf() + index.ToString()).ToList();
        command.CommandText = Resources.Messages.tI() + string.Join(Resources.Messages.Eg(), parameterNames) + Resources.Messages.ti();
        command.Parameters.AddWithValue(Resources.Messages.RF(), company);
        for (int index = 0; index < candidates.Count; index++) command.Parameters.AddWithValue(parameterNames[index], candidates[index]);
        using var reader = command.ExecuteReader();
        // This query reads a fourth column into Gstin, which BuildFromFiledRecord uses as the
        // ledger for the notice.
        if (reader.Read() && ParseDate(reader.GetString(0)) is { } date) return new InvoiceRecord { InvoiceDate = date, InvoiceNumber = reader.GetString(1), Category = reader.GetString(2), Gstin = reader.GetString(3) };
      }
      catch (Exception ex) { global::WebHost.PageFetcher.LogError(Resources.Messages.tJ(), ex); }
      return null;
    }

    /// <summary>
    /// Builds the notice from an earlier filed record. Each line posts its full gross amount as a
    /// single total, without splitting taxable values against available credit.
    /// </summary>
    static BillSyncService.BillResult BuildFromFiledRecord(BillSyncService.VoucherRecord record, BillSyncService.BillResult result, InvoiceHeader header, List<LineItem> items, InvoiceRecord filed, DateTime noticeDate, DateTime invoiceDate, out ComputationResult? computation)
    {
      computation = null;

      var company = record.PartyName; var decimals = DecimalSettings.GetDecimals(company);
      // The total is the sum of each item's taxable value plus its tax, and it is checked against
      // the reported total with the same 0.5 tolerance as Allocate.
      var total = DecimalSettings.RoundAmount(items.Sum(item => item.TaxableValue + item.GetTotalTax()), decimals);
      if (header.ReportedTotal > 0 && Math.Abs(total - header.ReportedTotal) >= 0.5) return BillSyncService.MarkRejected(result, $"{Resources.Messages.TI()}{FormatRupees(total)}{Resources.Messages.Ti()}{FormatRupees(header.ReportedTotal)}{Resources.Messages.Bz()}");

      // The filed record's number serves as the notice type unless the voucher already has a
      // number. Type and reference are then resolved the same way as in Allocate.
      var noticeType = BillSyncService.GetVoucherNumber(record).Length > 0 ? Resources.Messages.s() : filed.InvoiceNumber;
      if (noticeType.Length == 0) { noticeType = BillSyncService.ResolveVoucherType(record, Resources.Messages.Bv(), company, result, true); if (noticeType == null) return result; }
      var noticeReference = Resources.Messages.s();
      if (global::Reporting2.RecordCodec.ResolveStatus(company, noticeType) == global::Reporting2.RecordCodec.ResolutionKind.Incomplete) { noticeReference = BillSyncService.ResolveVoucherNumber(company, noticeType, noticeDate, false); if (noticeReference == null) return BillSyncService.MarkSkipped(result); }

      var element = FetchRecordElements(company, new List<InvoiceRecord> { filed }).FirstOrDefault();
      // The rate block uses the first UH() child of the filed document's ledger entry that is
      // named after the taxpayer, if there is one.
      var rateEntry = element == null ? null : ChildElements(element, Resources.Messages.TB())
        .Where(entry => SameText(ReadField(entry, Resources.Messages.aAN()), record.BillName))
        .SelectMany(entry => ChildElements(entry, Resources.Messages.UH()))
        .FirstOrDefault();

      // Each line shows its label and gross amount, grouped in the Indian style without a currency
      // prefix.
      var summary = string.Join(Resources.Messages.fp(), items.Select(item => LabelFor(item.TaxHeadCode) + Resources.Messages.t() + FormatIndianAmount(item.TaxableValue + item.GetTotalTax())));
      var status = (record.Status ?? Resources.Messages.s()).Trim();
      // Non-empty status text on the record becomes the narration as it stands. Otherwise the
      // narration is built from whichever header numbers and GSTIN are present, the invoice date
      // and the summary.
      var narration = status.Length > 0 ? status : $"{Resources.Messages.tj()}{(header.InvoiceNumber.Length > 0 ? Resources.Messages.tK() + header.InvoiceNumber : Resources.Messages.s())}{(header.OriginalInvoiceNumber.Length > 0 ? Resources.Messages.tk() + header.OriginalInvoiceNumber : Resources.Messages.s())}{(header.CounterpartyGstin.Length > 0 ? Resources.Messages.tL() + header.CounterpartyGstin : Resources.Messages.s())}{Resources.Messages.tl()}{invoiceDate.ToString(Resources.Messages.BB())}{Resources.Messages.By()}{summary}";
      var html = new StringBuilder();
      // Every text value goes through Html so that escaping is applied. The filed GSTIN appears
      // twice, and the total is posted once against it and once against the taxpayer ledger.
      html.Append($"{Resources.Messages.hT()}{Html(noticeType)}{Resources.Messages.tM()}{noticeDate.ToString(Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture)}{Resources.Messages.hU()}{Html(narration)}{Resources.Messages.hu()}{Html(noticeType)}{Resources.Messages.hV()}{(noticeReference.Length == 0 ? Resources.Messages.s() : Resources.Messages.hq() + Html(noticeReference) + Resources.Messages.hR())}{Resources.Messages.hv()}{Html(filed.Gstin)}{Resources.Messages.tm()}{Html(filed.Gstin)}{Resources.Messages.tN()}{FormatMoney(total)}{Resources.Messages.hX()}{Html(record.BillName)}{Resources.Messages.hx()}{FormatMoney(total)}{Resources.Messages.Ro()}");
      // The rate block is added only when the rate entry has a non-empty gj() value. A blank tp()
      // field is replaced by tQ().
      if (rateEntry is not null && ReadField(rateEntry, Resources.Messages.gj()).Length > 0) html.Append($"{Resources.Messages.tn()}{noticeDate.ToString(Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture)}{Resources.Messages.tO()}{invoiceDate.ToString(Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture)}{Resources.Messages.to()}{Html(ReadField(rateEntry, Resources.Messages.gj()))}{Resources.Messages.tP()}{Html(ReadField(rateEntry, Resources.Messages.tp()).Length > 0 ? ReadField(rateEntry, Resources.Messages.tp()) : Resources.Messages.tQ())}{Resources.Messages.tq()}{FormatMoney(total)}{Resources.Messages.tR()}");
      html.Append(Resources.Messages.tr());

      result.DueDateText = noticeType;
      result.Comment = $"{Resources.Messages.tS()}{filed.Gstin}{Resources.Messages.ts()}{filed.InvoiceNumber}{Resources.Messages.t()}{filed.Category}{Resources.Messages.Fs()}{FormatDateShort(filed.InvoiceDate)}{Resources.Messages.tT()}{summary}{Resources.Messages.oh()}";
      computation = new ComputationResult { HtmlBody = html.ToString(), NoticeDate = noticeDate, NoticeAmount = total, NoticeType = noticeType, NoticeReference = noticeReference };
      return result;
    }

    /// <summary>
    /// Escapes text through ColumnFormatter.C, with null treated as empty.
    /// </summary>
    static string Html(string text) => global::WebHost.ColumnFormatter.C(text ?? Resources.Messages.s());

    /// <summary>
    /// Posted amounts use the invariant format from DecimalSettings, never the Indian grouping used
    /// in comments.
    /// </summary>
    static string FormatMoney(double amount) => DecimalSettings.FormatInvariant(amount);

    /// <summary>
    /// Renders the import body for Allocate's notice: a header block, an optional rate block, then
    /// one section per ledger, each with per-head subtotals and their component lines.
    /// </summary>
    public static string BuildNoticeHtml(DemandNotice notice)
    {
      var header = notice.Header;
      var record = notice.MatchedRecord;
      // The allocations were already rounded, so their plain sum is the posted total.
      var total = notice.Allocations.Sum(allocation => allocation.Amount);
      var noticeType = ClassifyNoticeType(header.NoticeReason);
      // The header's supplier name is used upper-cased. Without it, the parent document's tt()
      // field is used, and with no parent the supplier is left out.
      var supplier = header.SupplierName.Length > 0 ? header.SupplierName.ToUpperInvariant() : notice.ParentRecord is { } parent ? ReadField(parent, Resources.Messages.tt()) : Resources.Messages.s();
      var html = new StringBuilder();

      // Each optional part is written only when its source field is non-empty, so blank GSTINs,
      // numbers or states leave no empty tags behind.
      html.Append($"{Resources.Messages.hT()}{Html(notice.Authority)}{Resources.Messages.tM()}{notice.InvoiceDate.ToString(Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture)}{Resources.Messages.tU()}{notice.FilingDate.ToString(Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture)}{Resources.Messages.tu()}{notice.PeriodStart.ToString(Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture)}{Resources.Messages.tV()}{notice.PeriodEnd.ToString(Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture)}{Resources.Messages.tv()}{Html(notice.TaxpayerName)}{Resources.Messages.hu()}{Html(notice.Authority)}{Resources.Messages.hV()}{(string.IsNullOrWhiteSpace(notice.OfficeCode) ? Resources.Messages.s() : Resources.Messages.hq() + Html(notice.OfficeCode) + Resources.Messages.hR())}{Resources.Messages.hv()}{Html(notice.TaxpayerGstin)}{Resources.Messages.tW()}{(ReadField(record, Resources.Messages.tw()).Length > 0 ? Resources.Messages.tX() + Html(ReadField(record, Resources.Messages.tw())) + Resources.Messages.tx() : Resources.Messages.s())}{Resources.Messages.tY()}{Html(ReadField(record, Resources.Messages.sV()))}{Resources.Messages.ty()}{(ReadField(record, Resources.Messages.sx()).Length > 0 ? Resources.Messages.tZ() + Html(ReadField(record, Resources.Messages.sx())) + Resources.Messages.tz() : Resources.Messages.s())}{(ReadField(record, Resources.Messages.TZ()).Length > 0 ? Resources.Messages.UA() + Html(ReadField(record, Resources.Messages.TZ())) + Resources.Messages.Ua() : Resources.Messages.s())}{Resources.Messages.UB()}{(supplier.Length > 0 ? Resources.Messages.Ub() + Html(supplier) + Resources.Messages.UC() : Resources.Messages.s())}{(header.CounterpartyGstin.Length > 0 ? Resources.Messages.Uc() + Html(header.CounterpartyGstin) + Resources.Messages.UD() : Resources.Messages.s())}{(noticeType.Length > 0 ? Resources.Messages.Ud() + Html(noticeType) + Resources.Messages.UE() : Resources.Messages.s())}{Resources.Messages.FQ()}{(header.InvoiceNumber.Length > 0 ? Resources.Messages.Ue() + Html(header.InvoiceNumber) + Resources.Messages.UF() : Resources.Messages.s())}{(header.OriginalInvoiceNumber.Length > 0 ? Resources.Messages.Uf() + Html(header.OriginalInvoiceNumber) + Resources.Messages.UG() : Resources.Messages.s())}{Resources.Messages.hy()}{Html(notice.TaxpayerGstin)}{Resources.Messages.Ug()}{FormatMoney(total)}{Resources.Messages.Ro()}");

      // TaxpayerGstin holds the taxpayer ledger name, so this finds the parent document's entry
      // for that ledger.
      var ledgerEntry = notice.ParentRecord is { } parentRecord ? ChildElements(parentRecord, Resources.Messages.TB()).FirstOrDefault(entry => SameText(ReadField(entry, Resources.Messages.aAN()), notice.TaxpayerGstin)) : null;
      var rateEntry = ledgerEntry == null ? null : ChildElements(ledgerEntry, Resources.Messages.UH()).FirstOrDefault();
      // As in BuildFromFiledRecord, the rate block needs a non-empty gj() value, and a UI() part
      // is added only when that field is present.
      if (rateEntry is not null && ReadField(rateEntry, Resources.Messages.gj()).Length > 0) html.Append($"{Resources.Messages.tn()}{notice.InvoiceDate.ToString(Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture)}{Resources.Messages.tO()}{notice.FilingDate.ToString(Resources.Messages.BU(), System.Globalization.CultureInfo.InvariantCulture)}{Resources.Messages.to()}{Html(ReadField(rateEntry, Resources.Messages.gj()))}{Resources.Messages.Uh()}{(ReadField(rateEntry, Resources.Messages.UI()).Length > 0 ? Resources.Messages.Ui() + Html(ReadField(rateEntry, Resources.Messages.UI())) + Resources.Messages.UJ() : Resources.Messages.s())}{Resources.Messages.Uj()}{Html(ReadField(rateEntry, Resources.Messages.tp()).Length > 0 ? ReadField(rateEntry, Resources.Messages.tp()) : Resources.Messages.tQ())}{Resources.Messages.tq()}{FormatMoney(total)}{Resources.Messages.tR()}");

      html.Append(Resources.Messages.Ia());
      // Ledgers are grouped ignoring case, so references that differ only in case share one
      // section. GroupBy keeps the order in which each ledger first appears among the allocations.
      foreach (var ledger in notice.Allocations.GroupBy(allocation => allocation.Reference, StringComparer.OrdinalIgnoreCase))
      {
        html.Append($"{Resources.Messages.hy()}{Html(ledger.Key)}{Resources.Messages.hw()}{FormatMoney(ledger.Sum(allocation => allocation.Amount))}{Resources.Messages.Ro()}");
        foreach (var head in ledger.GroupBy(allocation => allocation.TaxHead))
        {
          html.Append($"{Resources.Messages.UK()}{Html(DisplayHead(head.Key))}{Resources.Messages.Uk()}{FormatMoney(head.Sum(allocation => allocation.Amount))}{Resources.Messages.Ro()}");
          foreach (var allocation in head) html.Append($"{Resources.Messages.UL()}{Html(allocation.Component)}{Resources.Messages.Ul()}{FormatMoney(allocation.Amount)}{Resources.Messages.UM()}");
          html.Append(Resources.Messages.Um());
        }
        html.Append(Resources.Messages.Ia());
      }

      // The closing fragment is appended last.
      html.Append(Resources.Messages.Ib()); return html.ToString();
    }

    /// <summary>
    /// Two components map to fixed texts for comments, and every other component is simply
    /// lower-cased.
    /// </summary>
    internal static string NormalizeFormType(string component) => component == Resources.Messages.Tf() ? Resources.Messages.Un() : component == Resources.Messages.Tg() ? Resources.Messages.UN() : component.ToLowerInvariant();

    /// <summary>
    /// Describes one record as a filter term from its BB()-formatted date, number and category.
    /// FetchRecordElements has already dropped values that contain quotes.
    /// </summary>
    static string DescribeRecord(InvoiceRecord record) => $"{Resources.Messages.UO()}{record.InvoiceDate.ToString(Resources.Messages.BB())}{Resources.Messages.Uo()}{record.InvoiceNumber}{Resources.Messages.UP()}{record.Category}{Resources.Messages.Up()}";

    /// <summary>
    /// The same Indian grouping as FormatRupees but without the nr() prefix.
    /// </summary>
    internal static string FormatIndianAmount(double amount) => amount.ToString(Resources.Messages.sb(), IndianCulture);
  }
}
