/*
 * Turns a month of declaration data fetched from a remote service into per-day priced rows, and
 * later posts those rows as vouchers. BuildMonthReport asks the service for two declarations over
 * the month ("TV05" feeds the N11 side and "TV06" the N12 side). Each reply is scanned as text
 * into per-day quantity totals keyed by normalized unit. For any extra unit key without a price,
 * it takes a price from the local store or asks the user in a small dialog. CalculateDataForView
 * then builds one TrialBalance per day, prices it and saves the list. CreateMonthResult takes such
 * rows and a price table, sends up to two vouchers per day in one request, and writes the
 * resulting status back onto the rows it posted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Allocation;
using App.Strings;
using Ledger;

namespace App.Accounting
{
    /// <summary>
    /// Stateless apart from StandardUnitKeys, so every method works only on its arguments, the
    /// remote service and the local store.
    /// </summary>
    public static class ReportBuilder
    {
        /// <summary>
        /// The three standard unit keys, compared case-insensitively. Any key outside this set is
        /// an extra unit: it goes into Balances or Totals instead of a fixed field, and it needs
        /// its own entry in the price table. The StringTable values are read once, when the type is
        /// first used.
        /// </summary>
        private static readonly HashSet<string> StandardUnitKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                StringTable.FirstUnit(), StringTable.SecondUnit(), StringTable.ThirdUnit()
            };

        /// <summary>
        /// Tính dữ liệu một tháng từ N11 + N12 + công tăng thêm.
        /// Cũng quét N11/N12 để biết các key phụ nào có trong XML.
        /// </summary>
        public static List<TrialBalance> BuildMonthReport(
            string soDangKy,
            int monthNumber,
            int year,
            Dictionary<string, double> congTangThem)
        {
            // This check sits before the try, so a bad month is thrown straight to the caller
            // without being logged by the catch below.
            if (monthNumber < 1 || monthNumber > 12)
            {
                throw new ArgumentException(
                    "Tháng phải trong khoảng 1-12.");
            }

            var result = new List<TrialBalance>();

            try
            {
                DateTime firstDayOfMonth = new DateTime(
                    year,
                    monthNumber,
                    1);

                // Adding a month and then going back one day gives the true month end with no
                // table of month lengths. For example, 2024-02-01 becomes 2024-03-01 and then
                // 2024-02-29.
                DateTime lastDayOfMonth = firstDayOfMonth
                    .AddMonths(1)
                    .AddDays(-1);

                // The invariant culture keeps the request dates as plain yyyyMMdd digits, such as
                // "20240201", whatever the machine culture.
                string fromDate =
                    firstDayOfMonth.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

                string toDate =
                    lastDayOfMonth.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

                // BuildRequestXml picks its outward template only for exactly "TV05", so these two
                // literals must match it. A failure in either fetch propagates to the catch below,
                // which logs it and rethrows.
                var n11Data = GetDataFromXmlFiles(
                    soDangKy,
                    "TV05",
                    fromDate,
                    toDate);

                var n12Data = GetDataFromXmlFiles(
                    soDangKy,
                    "TV06",
                    fromDate,
                    toDate);

                // Gom tất cả key phụ có trong XML của N11 và N12.
                var allExtraAddonKeys = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);

                // Keys here are already normalized by NormalizeUnit. Only non-standard ones are
                // collected, and the set drops duplicates across days and across both
                // declarations.
                foreach (var dayData in n11Data.Values)
                {
                    foreach (string key in dayData.Keys)
                    {
                        if (!StandardUnitKeys.Contains(key))
                        {
                            allExtraAddonKeys.Add(key);
                        }
                    }
                }

                foreach (var dayData in n12Data.Values)
                {
                    foreach (string key in dayData.Keys)
                    {
                        if (!StandardUnitKeys.Contains(key))
                        {
                            allExtraAddonKeys.Add(key);
                        }
                    }
                }

                // Nếu cấu hình chưa có key phụ mà XML có,
                // lấy giá đã lưu hoặc hỏi nhanh đơn giá và lưu cache.
                foreach (string key in allExtraAddonKeys)
                {
                    // Only keys the caller's dictionary lacks are filled. The dictionary is
                    // changed in place, so any price added here stays visible to the caller after
                    // this method returns.
                    if (!congTangThem.ContainsKey(key))
                    {
                        // The store key is the fixed prefix plus the upper-cased unit key, so
                        // "abc" and "ABC" share one stored price.
                        string s = LocalDatabase.ReadValue(
                            "CongTangThem_" + key.ToUpper());

                        // This parses with NumberStyles.Any and the invariant culture, matching
                        // the format saved below. A missing or unparsable stored value falls
                        // through to asking the user.
                        if (s != null &&
                            double.TryParse(
                                s,
                                System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out double cachedVal))
                        {
                            congTangThem[key] = cachedVal;
                        }
                        else
                        {
                            // A skipped dialog gives null. The price becomes 0 for this run but
                            // nothing is saved, so the same key is asked for again on the next
                            // run.
                            double? val = PromptForUnitPrice(key);
                            congTangThem[key] = val ?? 0;

                            if (val.HasValue)
                            {
                                LocalDatabase.SaveValue(
                                    "CongTangThem_" + key.ToUpper(),
                                    val.Value.ToString(
                                        System.Globalization.CultureInfo.InvariantCulture));
                            }
                        }
                    }
                }

                // This runs only after every extra key found in the data has an entry in
                // congTangThem, so CalculateAmount can price each one.
                result = CalculateDataForView(
                    soDangKy,
                    n11Data,
                    n12Data,
                    congTangThem);
            }
            catch (Exception ex)
            {
                // `throw;` rethrows with the original stack, so the caller gets the failure after
                // it has been logged.
                ServiceGateway.LogError(
                    "CRITICAL ERROR in RecalculateN10Service",
                    ex);

                throw;
            }

            return result;
        }

        /// <summary>
        /// Shows the price dialog on the UI thread. When called from another thread, it marshals to
        /// the first open form. Invoke blocks until the dialog closes, so res is already set when
        /// it is returned. With no open form, or when already on the UI thread, the dialog is shown
        /// directly.
        /// </summary>
        private static double? PromptForUnitPrice(
            string key)
        {
            if (Application.OpenForms.Count > 0 &&
                Application.OpenForms[0].InvokeRequired)
            {
                double? res = null;

                Application.OpenForms[0].Invoke(
                    new Action(() =>
                    {
                        res = PromptForUnitPrice_UI(key);
                    }));

                return res;
            }

            return PromptForUnitPrice_UI(key);
        }

        /// <summary>
        /// Builds a fixed-size modal dialog in code. It returns the parsed number only when the
        /// user confirms with non-blank text; otherwise it returns null. The using block disposes
        /// the form and its controls after ShowDialog returns.
        /// </summary>
        private static double? PromptForUnitPrice_UI(
            string key)
        {
            using (var form = new System.Windows.Forms.Form())
            {
                form.Text =
                    "Nhập thông số đơn giá công tăng thêm";

                form.Width = 360;
                form.Height = 160;
                form.StartPosition =
                    System.Windows.Forms.FormStartPosition
                        .CenterScreen;

                form.FormBorderStyle =
                    System.Windows.Forms.FormBorderStyle
                        .FixedDialog;

                form.MinimizeBox = false;
                form.MaximizeBox = false;

                // The unit key appears twice in the prompt, between three StringTable fragments.
                var label = new System.Windows.Forms.Label
                {
                    Text =
                        StringTable.UnitPricePromptStart() +
                        key +
                        StringTable.UnitPricePromptMiddle() +
                        key +
                        StringTable.UnitPricePromptEnd(),
                    Left = 12,
                    Top = 12,
                    Width = 320,
                    Height = 40
                };

                // The box starts with "0", so confirming without typing passes "0" to
                // NumberParser.
                var textBox = new System.Windows.Forms.TextBox
                {
                    Text = "0",
                    Left = 12,
                    Top = 58,
                    Width = 200
                };

                var okBtn = new System.Windows.Forms.Button
                {
                    Text = "Đồng ý",
                    Left = 220,
                    Top = 55,
                    Width = 60,
                    Height = 28,
                    DialogResult =
                        System.Windows.Forms.DialogResult.OK
                };

                var cancelBtn = new System.Windows.Forms.Button
                {
                    Text = "Bỏ qua",
                    Left = 284,
                    Top = 55,
                    Width = 60,
                    Height = 28,
                    DialogResult =
                        System.Windows.Forms.DialogResult.Cancel
                };

                form.Controls.AddRange(new System.Windows.Forms.Control[]
                {
                    label,
                    textBox,
                    okBtn,
                    cancelBtn
                });

                // These map Enter and Esc to the two buttons. Their DialogResult values close the
                // modal and become the ShowDialog result.
                form.AcceptButton = okBtn;
                form.CancelButton = cancelBtn;

                // Text that is empty or only whitespace counts as skipped, even when OK was
                // pressed.
                if (form.ShowDialog() ==
                    System.Windows.Forms.DialogResult.OK &&
                    textBox.Text.Trim().Length > 0)
                {
                    return NumberParser.ToDouble(textBox.Text);
                }

                return null;
            }
        }

        /* =========================================================
           LẤY DATA TỪ XML
        ========================================================= */

        private static Dictionary<
            DateTime,
            Dictionary<string, double>
        > GetDataFromXmlFiles(
            string soDangKy,
            string toKhai,
            string fromDate,
            string toDate)
        {
            // The result maps each registration date to a case-insensitive map of unit key to
            // summed quantity. The reply is read as plain text with IndexOf rather than an XML
            // parser. It walks each Message block, drops those with status "-M", reads the date,
            // and then adds up the quantity found in each Data block of that message.
            var dataByDay = new Dictionary<
                DateTime,
                Dictionary<string, double>
            >();

            try
            {
                string responseXml =
                    ServiceGateway.SendWithDefaultTimeout(
                        BuildRequestXml(
                            soDangKy,
                            toKhai,
                            fromDate,
                            toDate));

                // A reply shorter than 100 characters, or one containing the denial text, is
                // logged and yields an empty map instead of an exception. The month is then
                // computed as if this declaration had no data.
                if (responseXml.Length < 100 ||
                    responseXml.IndexOf("Request Failed. Denied!", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ServiceGateway.LogError(
                        "TaxDataFetchService increments after 10 is denied",
                        new Exception(
                            "Hosting control flag value on remote server set to 'Off'. " +
                            "Request to list XMLs for declaration " + toKhai));
                    return dataByDay;
                }

                // searchPos moves past each closing tag, so every Message block is read once. An
                // opening tag with no closing tag ends the scan.
                int searchPos = 0;

                while (true)
                {
                    int messageStart = responseXml.IndexOf(
                        "<Message>",
                        searchPos,
                        StringComparison.OrdinalIgnoreCase);

                    if (messageStart < 0)
                    {
                        break;
                    }

                    int messageEnd = responseXml.IndexOf(
                        "</Message>",
                        messageStart,
                        StringComparison.OrdinalIgnoreCase);

                    if (messageEnd < 0)
                    {
                        break;
                    }

                    messageEnd += "</Message>".Length;

                    string messageContent =
                        responseXml.Substring(
                            messageStart,
                            messageEnd - messageStart);

                    searchPos = messageEnd;

                    // ParseXmlValue returns "" when the tag is missing, so ToUpper is never called
                    // on null here.
                    string status = ParseXmlValue(
                        messageContent,
                        StringTable.StatusTagName());

                    if (status.ToUpper().Trim() == "-M")
                    {
                        continue;
                    }

                    // Only the first eight characters are used, as yyyy, MM and dd. For example,
                    // "20240215" gives 2024-02-15. Non-digits or an impossible date such as month
                    // 13 throw, and the whole message is skipped.
                    string dateStr = ParseXmlValue(
                        messageContent,
                        "NGAY_DANG_KY").Trim();

                    if (dateStr.Length < 8)
                    {
                        continue;
                    }

                    DateTime date;

                    try
                    {
                        date = new DateTime(
                            int.Parse(dateStr.Substring(0, 4)),
                            int.Parse(dateStr.Substring(4, 2)),
                            int.Parse(dateStr.Substring(6, 2)));
                    }
                    catch
                    {
                        continue;
                    }

                    // Data blocks are searched only inside this message, so every quantity found
                    // is dated by the message's registration date.
                    int dataSearchPos = 0;

                    while (true)
                    {
                        int dataStart = messageContent.IndexOf(
                            "<Data>",
                            dataSearchPos,
                            StringComparison.OrdinalIgnoreCase);

                        if (dataStart < 0)
                        {
                            break;
                        }

                        int dataEnd = messageContent.IndexOf(
                            "</Data>",
                            dataStart,
                            StringComparison.OrdinalIgnoreCase);

                        if (dataEnd < 0)
                        {
                            break;
                        }

                        dataEnd += "</Data>".Length;

                        string dataContent =
                            messageContent.Substring(
                                dataStart,
                                dataEnd - dataStart);

                        dataSearchPos = dataEnd;

                        // The detail-list section, from its first opening tag to its first closing
                        // tag, is cut out. ParseXmlValue returns the first matching tag, so
                        // without this cut a quantity tag nested in the details could be read
                        // instead of the block's own.
                        int dsStart = dataContent.IndexOf(
                            "<DS_CHI_TIET_HOP_CDT>",
                            StringComparison.OrdinalIgnoreCase);

                        int dsEnd = dataContent.IndexOf(
                            "</DS_CHI_TIET_HOP_CDT>",
                            StringComparison.OrdinalIgnoreCase);

                        if (dsStart >= 0 && dsEnd >= 0)
                        {
                            dataContent =
                                dataContent.Substring(0, dsStart) +
                                dataContent.Substring(dsEnd + "</DS_CHI_TIET_HOP_CDT>".Length);
                        }

                        string str = ParseXmlValue(
                            dataContent,
                            StringTable.QuantityTagName()).Trim();

                        if (string.IsNullOrEmpty(str))
                        {
                            continue;
                        }

                        double qty = 0;
                        string unitStr = "";

                        // For example, "12.5 ABC" gives qty 12.5 and unitStr "ABC". A zero or
                        // unparsable number is skipped below.
                        ParseNumberWithUnit(
                            str,
                            out qty,
                            out unitStr);

                        if (qty <= 0)
                        {
                            continue;
                        }

                        // Quantities with no unit are dropped. Two blocks on the same day with the
                        // same normalized unit add together, such as 3 + 2 = 5.
                        if (!string.IsNullOrEmpty(unitStr))
                        {
                            string finalKey =
                                NormalizeUnit(unitStr);

                            if (!string.IsNullOrEmpty(finalKey))
                            {
                                if (!dataByDay.ContainsKey(date))
                                {
                                    dataByDay[date] = new Dictionary<
                                        string,
                                        double
                                    >(StringComparer.OrdinalIgnoreCase);
                                }

                                if (!dataByDay[date]
                                        .ContainsKey(finalKey))
                                {
                                    dataByDay[date][finalKey] = 0;
                                }

                                dataByDay[date][finalKey] += qty;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from the service call, is logged with the declaration
                // code and then rethrown, so no partial map is returned.
                ServiceGateway.LogError(
                    "Error fetching " +
                    toKhai +
                    StringTable.CachedString593(),
                    ex);

                throw;
            }

            return dataByDay;
        }

        /// <summary>
        /// Fills a request template with the registration number, which is encoded, and the two
        /// yyyyMMdd dates, which are inserted as they are. "TV05" selects the outward template and
        /// any other value selects the inward one.
        /// </summary>
        private static string BuildRequestXml(
            string soDangKy,
            string toKhai,
            string fromDate,
            string toDate)
        {
            if (toKhai == "TV05")
            {
                return StringTable.OutwardRequestStart() +
                    TextHelper.EncodePlaceholders(soDangKy) +
                    StringTable.OutwardRequestFromDate() +
                    fromDate +
                    StringTable.RequestToDate() +
                    toDate +
                    StringTable.RequestEnd();
            }

            return StringTable.InwardRequestStart() +
                TextHelper.EncodePlaceholders(soDangKy) +
                StringTable.InwardRequestFromDate() +
                fromDate +
                StringTable.RequestToDate() +
                toDate +
                StringTable.RequestEnd();
        }

        /// <summary>
        /// Accepts exactly three formats, including the dd/MM/yyyy that CalculateDataForView writes
        /// into ItemName. Null is treated as empty, so it returns false.
        /// </summary>
        private static bool TryParseDate(
            string value,
            out DateTime date)
        {
            return DateTime.TryParseExact(
                value ?? "",
                new[] { "dd/MM/yyyy", "yyyyMMdd", StringTable.AlternateDateFormat() },
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out date);
        }

        /* =========================================================
           LẬP CHỨNG TỪ CHO THÁNG
        ========================================================= */

        public static VoucherHeader CreateMonthResult(
            string companyName,
            string n11FirstLedger,
            string n11SecondLedger,
            string n12FirstLedger,
            string n12SecondLedger,
            List<TrialBalance> rows,
            Dictionary<string, double> unitPrices)
        {
            // The header is created before the try, so a header is returned even when posting
            // fails.
            var header = new VoucherHeader
            {
                GeneratedAt = DateTime.Now,
                ReportType = StringTable.ReportTypeName()
            };

            try
            {
                var xml = new StringBuilder();
                // This starts at 1 and goes up once per appended voucher. voucherIndex - 1 is
                // therefore the number of vouchers, and 1 means none were built.
                int voucherIndex = 1;
                var invalidDates = new List<string>();
                var postedRows = new List<TrialBalance>();
                string voucherType = VoucherLookup.DefaultPaymentName(companyName);
                ScheduleStore.IdentifierFormatter formatter =
                    ScheduleStore.CreateFormatter(companyName, voucherType, null);

                foreach (var row in rows)
                {
                    // A row whose ItemName is not a date is skipped and kept for the warning
                    // message. A blank name is shown as the missing-date label.
                    if (!TryParseDate(row.ItemName, out DateTime day))
                    {
                        invalidDates.Add(string.IsNullOrWhiteSpace(row.ItemName)
                            ? StringTable.MissingDateLabel()
                            : row.ItemName);
                        continue;
                    }

                    // The N11 voucher uses the same fields CalculateDataForView fills from the N11
                    // side, priced with unitPrices and rounded to tens. Only a positive amount
                    // produces a voucher.
                    double n11Amount = RoundToTens(CalculateAmount(
                        row.OpeningValue,
                        row.InwardValue,
                        row.OutwardValue,
                        row.Balances,
                        unitPrices));

                    if (n11Amount > 0)
                    {
                        string narration = DescribeQuantities(
                            StringTable.N11VoucherLabel(),
                            row.OpeningValue,
                            row.InwardValue,
                            row.OutwardValue,
                            row.Balances);

                        // Both ledger lines carry the same amount, and the voucher number comes
                        // from the formatter for that day.
                        xml.AppendLine(BuildVoucherXml(
                            voucherType,
                            day,
                            formatter.Format(day),
                            narration,
                            n11FirstLedger,
                            n11SecondLedger,
                            n11Amount));

                        voucherIndex++;
                    }

                    // The N12 voucher uses ClosingValue, OpeningQuantity, ClosingQuantity and
                    // Totals, which are the fields filled from the N12 side.
                    double n12Amount = RoundToTens(CalculateAmount(
                        row.ClosingValue,
                        row.OpeningQuantity,
                        row.ClosingQuantity,
                        row.Totals,
                        unitPrices));

                    if (n12Amount > 0)
                    {
                        string narration = DescribeQuantities(
                            StringTable.N12VoucherLabel(),
                            row.ClosingValue,
                            row.OpeningQuantity,
                            row.ClosingQuantity,
                            row.Totals);

                        xml.AppendLine(BuildVoucherXml(
                            voucherType,
                            day,
                            formatter.Format(day),
                            narration,
                            n12FirstLedger,
                            n12SecondLedger,
                            n12Amount));

                        voucherIndex++;
                    }

                    // A row counts as posted if at least one of its two vouchers was built, and
                    // only such rows get a status later.
                    if (n11Amount > 0 || n12Amount > 0)
                    {
                        postedRows.Add(row);
                    }
                }

                // The count includes repeated names, but at most five distinct names are listed.
                // The suffix is added when there are more than five distinct names.
                if (invalidDates.Count > 0)
                {
                    header.Tags.Add(
                        $"{invalidDates.Count}{StringTable.InvalidDatesMessage()}" +
                        string.Join(StringTable.CachedString433(), invalidDates.Distinct().Take(5)) +
                        (invalidDates.Distinct().Count() > 5 ? StringTable.MoreItemsSuffix() : ""));
                }

                // With no vouchers, it returns before any request is sent and before SaveRun.
                if (voucherIndex == 1)
                {
                    header.Tags.Add(StringTable.NothingToPostMessage());
                    return header;
                }

                // The range is taken from every row's ItemName, including rows rejected above. The
                // existing keys are read before sending and are handed to SaveRun afterwards.
                var (fromDate, toDate) = AccountClassifier.GetDateRange(
                    (rows ?? new List<TrialBalance>()).Select(item => item.ItemName));

                HashSet<string> existingKeys =
                    AccountClassifier.GetExistingKeys(companyName, fromDate, toDate);

                header.TotalCount = voucherIndex - 1;

                string status;

                try
                {
                    string response = ServiceGateway.SendWithDefaultTimeout(
                        TextHelper.WrapValue(companyName, xml.ToString()));

                    var (created, altered, errors, exceptions) =
                        TextHelper.ParseIntTuple(response);

                    header.CreatedCount = created;
                    header.AlteredCount = altered;
                    header.ErrorCount = errors;
                    header.ExceptionCount = exceptions;

                    bool accepted = AccountClassifier.IsSuccessResponse(response);

                    // Worked example: with TotalCount 4, created 3, altered 1, no errors or
                    // exceptions, and an accepted response, the first status is used. An accepted
                    // response with 0 created or altered and no exceptions gives the second
                    // status. Anything else, such as created 2 of 4, gives the third.
                    status = accepted && created + altered >= header.TotalCount && errors == 0 && exceptions == 0
                        ? StringTable.CachedString497()
                        : accepted && created + altered == 0 && exceptions == 0
                            ? StringTable.DecodedString78()
                            : StringTable.CachedString590();
                }
                catch (Exception ex)
                {
                    // When the send fails, every voucher counts as an error.
                    // ServiceUnavailableException maps to the same status as "nothing created",
                    // and any other exception maps to the third status.
                    ServiceGateway.LogError(StringTable.PostingErrorMessage(), ex);
                    header.ErrorCount = header.TotalCount;
                    header.Tags.Add(ex.Message);
                    status = ex is ServiceGateway.ServiceUnavailableException
                        ? StringTable.DecodedString78()
                        : StringTable.CachedString590();
                }

                // This writes to the caller's row objects. Rows that produced no voucher keep the
                // status they already had.
                foreach (var postedRow in postedRows)
                {
                    postedRow.Currency = status;
                }

                // SyncedCount counts rows, not vouchers, and is set only when the status counts as
                // posted.
                if (AccountClassifier.IsPosted(status))
                {
                    header.SyncedCount = postedRows.Count;
                }

                // A failure to record the run is only logged, so the posting counts and statuses
                // already set are kept.
                try
                {
                    AccountClassifier.SaveRun(
                        companyName,
                        existingKeys,
                        fromDate,
                        toDate,
                        StringTable.ReportCategory(),
                        null);
                }
                catch (Exception ex)
                {
                    ServiceGateway.LogError(StringTable.SyncRecordErrorMessage(), ex);
                }
            }
            catch (Exception ex)
            {
                // Here ErrorCount is the number of input rows, not vouchers, because the failure
                // may happen before any vouchers are counted.
                ServiceGateway.LogError(StringTable.PostingErrorMessage(), ex);
                header.ErrorCount = rows.Count;
                header.Tags.Add(ex.Message);
            }

            return header;
        }

        /// <summary>
        /// Rounds to the nearest ten, with halves going away from zero. For example, 1234 becomes
        /// 123.4, then 123, then 1230. 1235 becomes 123.5, then 124, then 1240. -15 becomes -20.
        /// </summary>
        private static double RoundToTens(
            double value)
        {
            return Math.Round(value / 10d, MidpointRounding.AwayFromZero) * 10d;
        }

        /// <summary>
        /// Builds the voucher narration. Each positive standard quantity is added with its unit
        /// suffix, followed by positive extras in key order, each with a separator and its key. If
        /// nothing is positive, only the label is returned. For example, first 2 and third 3 give
        /// the label, a separator, "2" with the first suffix, a joiner, and "3" with the third
        /// suffix.
        /// </summary>
        private static string DescribeQuantities(
            string label,
            double firstQty,
            double secondQty,
            double thirdQty,
            Dictionary<string, double> extras = null)
        {
            var parts = new List<string>();

            if (firstQty > 0)
            {
                parts.Add($"{firstQty}{StringTable.FirstUnitSuffix()}");
            }

            if (secondQty > 0)
            {
                parts.Add($"{secondQty}{StringTable.SecondUnitSuffix()}");
            }

            if (thirdQty > 0)
            {
                parts.Add($"{thirdQty}{StringTable.ThirdUnitSuffix()}");
            }

            if (extras != null)
            {
                foreach (var extra in extras.OrderBy(pair => pair.Key))
                {
                    if (extra.Value > 0)
                    {
                        parts.Add($"{extra.Value}{StringTable.DecodedString37()}{extra.Key}");
                    }
                }
            }

            if (parts.Count <= 0)
            {
                return label;
            }

            return label + StringTable.CachedString583() + string.Join(StringTable.CachedString433(), parts);
        }

        /// <summary>
        /// Fills the voucher template. The same date fills both the date and the effective date,
        /// and the encoded type fills two places. Both ledger lines get the same formatted amount.
        /// Text values are encoded, while the date and the amount are inserted as they are.
        /// </summary>
        private static string BuildVoucherXml(
            string voucherType,
            DateTime date,
            string voucherNumber,
            string narration,
            string firstLedger,
            string secondLedger,
            double amount)
        {
            string encodedType = TextHelper.EncodePlaceholders(voucherType);

            return StringTable.VoucherXmlStart() +
                encodedType +
                StringTable.VoucherXmlDate() +
                date.ToString("yyyyMMdd", CultureInfo.InvariantCulture) +
                StringTable.VoucherXmlEffectiveDate() +
                date.ToString("yyyyMMdd", CultureInfo.InvariantCulture) +
                StringTable.VoucherXmlNumber() +
                TextHelper.EncodePlaceholders(voucherNumber) +
                StringTable.VoucherXmlType() +
                encodedType +
                StringTable.VoucherXmlNarration() +
                TextHelper.EncodePlaceholders(narration) +
                StringTable.VoucherXmlFirstLedger() +
                TextHelper.EncodePlaceholders(firstLedger) +
                StringTable.VoucherXmlFirstAmount() +
                AmountRounding.FormatAmount(amount) +
                StringTable.VoucherXmlSecondLedger() +
                TextHelper.EncodePlaceholders(secondLedger) +
                StringTable.VoucherXmlSecondAmount() +
                AmountRounding.FormatAmount(amount) +
                StringTable.VoucherXmlEnd();
        }

        /* =========================================================
           TÍNH TOÁN
        ========================================================= */

        private static List<TrialBalance> CalculateDataForView(
            string soDangKy,
            Dictionary<
                DateTime,
                Dictionary<string, double>
            > n11Data,
            Dictionary<
                DateTime,
                Dictionary<string, double>
            > n12Data,
            Dictionary<string, double> congTangThem)
        {
            // The SortedSet merges days from both sides and keeps rows in ascending date order. A
            // day found on only one side gets zeros for the other side's fields.
            var reportData = new List<TrialBalance>();

            var allDays = new SortedSet<DateTime>(
                n11Data.Keys);

            allDays.UnionWith(n12Data.Keys);

            // Earlier saved valuations are grouped by ItemName, keeping the first Currency for
            // each. A null name becomes "" and a null currency becomes "".
            var statusByDate = LedgerQueries
                .GetValuations(soDangKy)
                .GroupBy(item => item.ItemName ?? "")
                .ToDictionary(
                    g => g.Key,
                    g =>
                        g.First()
                         .Currency ?? "",
                    StringComparer.Ordinal);

            // Both sets hold day keys in yyyyMMdd form, which is why ResolveStatus formats the day
            // that way.
            var (actualDates, forecastDates) =
                AccountClassifier.GetDayStatusSets(
                    soDangKy,
                    StringTable.ReportCategory());

            foreach (DateTime date in allDays)
            {
                n11Data.TryGetValue(
                    date,
                    out var col1);

                n12Data.TryGetValue(
                    date,
                    out var col2);

                var row = new TrialBalance
                {
                    ItemName = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
                };

                // N11's first, second and third units go to OpeningValue, InwardValue and
                // OutwardValue. N12's go to ClosingValue, OpeningQuantity and ClosingQuantity. A
                // missing side or unit gives 0.
                row.OpeningValue = col1 != null && col1.TryGetValue(StringTable.FirstUnit(), out var q11) ? q11 : 0;
                row.InwardValue = col1 != null && col1.TryGetValue(StringTable.SecondUnit(), out var q12) ? q12 : 0;
                row.OutwardValue = col1 != null && col1.TryGetValue(StringTable.ThirdUnit(), out var q13) ? q13 : 0;
                row.ClosingValue = col2 != null && col2.TryGetValue(StringTable.FirstUnit(), out var q21) ? q21 : 0;
                row.OpeningQuantity = col2 != null && col2.TryGetValue(StringTable.SecondUnit(), out var q22) ? q22 : 0;
                row.ClosingQuantity = col2 != null && col2.TryGetValue(StringTable.ThirdUnit(), out var q23) ? q23 : 0;
                row.Currency = ResolveStatus(date);

                // Non-standard units go to Balances from the N11 side and to Totals from the N12
                // side. These are the same dictionaries CalculateAmount prices as extras.
                if (col1 != null)
                {
                    foreach (var addon in col1)
                    {
                        if (!StandardUnitKeys.Contains(addon.Key))
                        {
                            row.Balances[addon.Key] = addon.Value;
                        }
                    }
                }

                if (col2 != null)
                {
                    foreach (var addon in col2)
                    {
                        if (!StandardUnitKeys.Contains(addon.Key))
                        {
                            row.Totals[addon.Key] = addon.Value;
                        }
                    }
                }

                // Rate and Tax hold the rounded N11 and N12 amounts. This is the same calculation
                // CreateMonthResult repeats with its own price table.
                row.Rate = RoundToTens(CalculateAmount(
                    row.OpeningValue,
                    row.InwardValue,
                    row.OutwardValue,
                    row.Balances,
                    congTangThem));

                row.Tax = RoundToTens(CalculateAmount(
                    row.ClosingValue,
                    row.OpeningQuantity,
                    row.ClosingQuantity,
                    row.Totals,
                    congTangThem));

                reportData.Add(row);
            }

            // The whole month's rows are saved before they are returned. The Currency values saved
            // here feed statusByDate on the next run.
            LedgerQueries.SaveValuations(soDangKy, reportData);

            return reportData;

            // Status precedence: a day in actualDates gets the first status, and a day in
            // forecastDates gets the second. Otherwise the saved status for the dd/MM/yyyy name is
            // used. It is kept only if it equals the first status or IsPosted accepts it; anything
            // else, including no saved entry, becomes the second status.
            string ResolveStatus(DateTime day)
            {
                string dayKey = day.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

                if (actualDates.Contains(dayKey))
                {
                    return StringTable.CachedString497();
                }

                if (forecastDates.Contains(dayKey))
                {
                    return StringTable.DecodedString78();
                }

                statusByDate.TryGetValue(
                    day.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    out string state);

                if (state != StringTable.CachedString497() &&
                    !AccountClassifier.IsPosted(state))
                {
                    return StringTable.DecodedString78();
                }

                return state;
            }
        }

        /// <summary>
        /// Multiplies each standard quantity by its price and adds every extra that has a price,
        /// while extras without a price add nothing. A null price table gives 0. For example,
        /// quantities 2, 0 and 3 at prices 100, 50 and 20, plus an extra of 1.5 at 40, give 200 + 0
        /// + 60 + 60 = 320.
        /// </summary>
        private static double CalculateAmount(
            double firstQty,
            double secondQty,
            double thirdQty,
            Dictionary<string, double> addonColumns,
            Dictionary<string, double> congTangThem)
        {
            double firstPrice = congTangThem != null && congTangThem.TryGetValue(StringTable.FirstUnit(), out var p1) ? p1 : 0;
            double secondPrice = congTangThem != null && congTangThem.TryGetValue(StringTable.SecondUnit(), out var p2) ? p2 : 0;
            double thirdPrice = congTangThem != null && congTangThem.TryGetValue(StringTable.ThirdUnit(), out var p3) ? p3 : 0;

            double total = firstQty * firstPrice + secondQty * secondPrice + thirdQty * thirdPrice;

            if (addonColumns != null && congTangThem != null)
            {
                foreach (var addonCol in addonColumns)
                {
                    if (congTangThem.TryGetValue(
                            addonCol.Key,
                            out var price))
                    {
                        total +=
                            addonCol.Value * price;
                    }
                }
            }

            return total;
        }

        /* =========================================================
           XML HELPERS
        ========================================================= */

        private static string ParseXmlValue(
            string xmlSegment,
            string tagName)
        {
            // Finds the first opening tag case-insensitively, then the first '>' after it. The
            // inner text is returned raw, with no entity decoding. A missing tag, a missing '>' or
            // a missing closing tag gives "".
            int index = xmlSegment.IndexOf(
                StringTable.TagOpen() + tagName,
                StringComparison.OrdinalIgnoreCase);

            if (index < 0)
            {
                return "";
            }

            int openBracketIndex = xmlSegment.IndexOf(
                '>',
                index);

            if (openBracketIndex < 0)
            {
                return "";
            }

            // A self-closing tag ends in "/>" and has no inner text, so it yields "".
            if (openBracketIndex > 0 &&
                xmlSegment[openBracketIndex - 1] == '/')
            {
                return "";
            }

            int endIndex = xmlSegment.IndexOf(
                StringTable.ClosingTagOpen() + tagName + StringTable.TagClose(),
                openBracketIndex,
                StringComparison.OrdinalIgnoreCase);

            if (endIndex < 0)
            {
                return "";
            }

            return xmlSegment.Substring(
                openBracketIndex + 1,
                endIndex - openBracketIndex - 1);
        }

        /// <summary>
        /// Splits text such as "12.5 ABC=xyz" into a number and a unit. Everything from '=' onward
        /// is dropped, leaving "12.5 ABC". Digits, '.' and '-' are gathered into "12.5". The first
        /// space or letter after them starts the unit, "ABC". Other characters, such as the ',' in
        /// "1,000", are skipped, which gives "1000".
        /// </summary>
        private static void ParseNumberWithUnit(
            string rawValue,
            out double quantity,
            out string unitKey)
        {
            quantity = 0;
            unitKey = "";

            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return;
            }

            rawValue = rawValue.Trim();

            // Only the text before the first '=' is used, so a value like "5 ABC=..." keeps "5
            // ABC".
            int eqIndex = rawValue.IndexOf('=');

            if (eqIndex >= 0)
            {
                rawValue = rawValue
                    .Substring(0, eqIndex)
                    .Trim();
            }

            string numericPart = "";
            char[] chars = rawValue.ToCharArray();

            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];

                if ((c >= '0' && c <= '9') ||
                    c == '.' ||
                    c == '-')
                {
                    numericPart += c;
                }
                else if ((c == ' ' || char.IsLetter(c)) &&
                         numericPart.Length > 0)
                {
                    unitKey = rawValue
                        .Substring(i)
                        .Trim();

                    break;
                }
            }

            // If parsing fails, quantity stays 0 and the caller drops the entry. Math.Abs turns
            // "-4" into 4.
            if (NumberParser.TryParseDouble(
                    numericPart,
                    out double parsed))
            {
                quantity = Math.Abs(parsed);
            }
        }

        /// <summary>
        /// Maps each known alias to its standard key by upper-casing and trimming the input and
        /// comparing it with ==. Any other unit comes back upper-cased and trimmed, so extra keys
        /// always reach the price table in upper case. Blank input gives "", which the caller
        /// skips.
        /// </summary>
        private static string NormalizeUnit(
            string unit)
        {
            string u = unit.ToUpper().Trim();

            if (u.Length == 0)
            {
                return "";
            }

            if (u == StringTable.FirstUnit() ||
                u == StringTable.FirstUnitAlias())
            {
                return StringTable.FirstUnit();
            }

            if (u == StringTable.SecondUnit() ||
                u == StringTable.SecondUnitAlias() ||
                u == StringTable.SecondUnitLongAlias())
            {
                return StringTable.SecondUnit();
            }

            if (u == StringTable.ThirdUnit() ||
                u == StringTable.ThirdUnitShortAlias() ||
                u == StringTable.ThirdUnitAlias() ||
                u == StringTable.ThirdUnitPluralAlias() ||
                u == StringTable.ThirdUnitAbbreviation())
            {
                return StringTable.ThirdUnit();
            }

            return unit.ToUpper().Trim();
        }
    }
}
