using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Accounting;
using App.Strings;
using CsvHelper;
using Ledger;
using OfficeOpenXml;

namespace Allocation
{
    /// <summary>
    /// Utility class for reading voucher rows from CSV and Excel spreadsheet files.
    /// </summary>
    public static class RecordImporter
    {
        /// <summary>
        /// Reads a CSV file and returns the rows whose two key fields are filled.
        /// </summary>
        /// <param name="filePath">Full path to the CSV file.</param>
        /// <returns>List of parsed entries.</returns>
        /// <exception cref="FileNotFoundException">Thrown when the specified file does not exist.</exception>
        public static List<VoucherDetail> ReadCsvRecords(string filePath)
        {
            if (!File.Exists(filePath)) throw new FileNotFoundException(StringTable.qk() + filePath);

            List<VoucherDetail> allTransactions = new List<VoucherDetail>();

            try
            {
                using (var reader = new StreamReader(filePath, Encoding.UTF8))
                using (var csv = new CsvReader(reader, System.Globalization.CultureInfo.InvariantCulture, false))
                {
                    csv.Read();
                    csv.ReadHeader();

                    while (csv.Read())
                    {
                        try
                        {
                            var tx = new VoucherDetail();
                            tx.Date = PrepareTally(csv.GetField(StringTable.DecodedString53()));
                            tx.DisplayDate = csv.GetField(StringTable.qL());
                            tx.VoucherType = csv.GetField(StringTable.DecodedString56());
                            tx.VoucherNumber = csv.GetField(StringTable.DecodedString57());
                            tx.LedgerName = csv.GetField(StringTable.DecodedString58());
                            tx.ItemName = csv.GetField(StringTable.DecodedString59());
                            tx.Amount = SafeDouble(csv.GetField(StringTable.DecodedString60()));
                            tx.Rate = SafeDouble(csv.GetField(StringTable.DecodedString61()));
                            tx.Discount = SafeDouble(csv.GetField(StringTable.DecodedString62()));
                            tx.NetAmount = SafeDouble(csv.GetField(StringTable.DecodedString63()));
                            tx.Freight = SafeDouble(csv.GetField(StringTable.DecodedString64()));
                            tx.Penalty = SafeDouble(csv.GetField(StringTable.DecodedString65()));
                            tx.Interest = SafeDouble(csv.GetField(StringTable.DecodedString66()));
                            tx.Tax = SafeDouble(csv.GetField(StringTable.DecodedString67()));
                            tx.Currency = csv.GetField(StringTable.DecodedString68());
                            tx.Unit = csv.GetField(StringTable.DecodedString69());
                            tx.Godown = csv.GetField(StringTable.DecodedString70());
                            tx.Batch = csv.GetField(StringTable.DecodedString71());
                            tx.LookupKey = StringTable.DecodedString78();

                            if (!string.IsNullOrWhiteSpace(tx.DisplayDate) &&
                                !string.IsNullOrWhiteSpace(tx.VoucherNumber))
                            {
                                allTransactions.Add(tx);
                            }
                        }
                        catch (CsvHelper.MissingFieldException)
                        {
                            throw;
                        }
                        catch (Exception recordEx)
                        {
                            ServiceGateway.LogError(StringTable.ql(), recordEx);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.qM(), ex);
                throw;
            }

            return allTransactions;
        }

        /// <summary>
        /// Reads the first worksheet of an Excel (.xlsx) file and returns the rows
        /// whose two key fields are filled. Expects headers matching the CSV format.
        /// </summary>
        /// <param name="filePath">Full path to the Excel file.</param>
        /// <returns>List of parsed entries.</returns>
        /// <exception cref="FileNotFoundException">Thrown when the specified file does not exist.</exception>
        public static List<VoucherDetail> ReadExcelRecords(string filePath)
        {
            if (!File.Exists(filePath)) throw new FileNotFoundException(StringTable.qk() + filePath);

            List<VoucherDetail> allTransactions = new List<VoucherDetail>();

            try
            {

                var fileInfo = new FileInfo(filePath);
                using (var package = new ExcelPackage(fileInfo))
                {
                    var worksheet = package.Workbook.Worksheets[0]; // First sheet

                    // Get headers
                    var headers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    for (int col = 1; col <= worksheet.Dimension.Columns; col++)
                    {
                        var headerValue = worksheet.Cells[1, col].Value?.ToString() ?? StringTable.DecodedString35();
                        if (!string.IsNullOrEmpty(headerValue))
                        {
                            headers[headerValue] = col;
                        }
                    }

                    // Read data rows (starting from row 2)
                    for (int row = 2; row <= worksheet.Dimension.Rows; row++)
                    {
                        try
                        {
                            var tx = new VoucherDetail();
                            tx.Date = GetExcelDateValue(worksheet, row, headers, StringTable.DecodedString53());
                            tx.DisplayDate = GetExcelValue(worksheet, row, headers, StringTable.qL());
                            tx.VoucherType = GetExcelValue(worksheet, row, headers, StringTable.DecodedString56());
                            tx.VoucherNumber = GetExcelValue(worksheet, row, headers, StringTable.DecodedString57());
                            tx.LedgerName = GetExcelValue(worksheet, row, headers, StringTable.DecodedString58());
                            tx.ItemName = GetExcelValue(worksheet, row, headers, StringTable.DecodedString59());
                            tx.Amount = GetExcelDoubleValue(worksheet, row, headers, StringTable.DecodedString60());
                            tx.Rate = GetExcelDoubleValue(worksheet, row, headers, StringTable.DecodedString61());
                            tx.Discount = GetExcelDoubleValue(worksheet, row, headers, StringTable.DecodedString62());
                            tx.NetAmount = GetExcelDoubleValue(worksheet, row, headers, StringTable.DecodedString63());
                            tx.Freight = GetExcelDoubleValue(worksheet, row, headers, StringTable.DecodedString64());
                            tx.Penalty = GetExcelDoubleValue(worksheet, row, headers, StringTable.DecodedString65());
                            tx.Interest = GetExcelDoubleValue(worksheet, row, headers, StringTable.DecodedString66());
                            tx.Tax = GetExcelDoubleValue(worksheet, row, headers, StringTable.DecodedString67());
                            tx.Currency = GetExcelValue(worksheet, row, headers, StringTable.DecodedString68());
                            tx.Unit = GetExcelValue(worksheet, row, headers, StringTable.DecodedString69());
                            tx.Godown = GetExcelValue(worksheet, row, headers, StringTable.DecodedString70());
                            tx.Batch = GetExcelValue(worksheet, row, headers, StringTable.DecodedString71());
                            tx.LookupKey = StringTable.DecodedString78();

                            if (!string.IsNullOrWhiteSpace(tx.DisplayDate) &&
                                !string.IsNullOrWhiteSpace(tx.VoucherNumber))
                            {
                                allTransactions.Add(tx);
                            }
                        }
                        catch (Exception recordEx)
                        {
                            ServiceGateway.LogError(StringTable.qm() + row + StringTable.qN(), recordEx);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.qn(), ex);
                throw;
            }

            return allTransactions;
        }

        /// <summary>
        /// Parses a date string into the output date format.
        /// Supports multiple input date formats.
        /// </summary>
        /// <param name="dateStr">Input date string to parse.</param>
        /// <returns>The formatted date, or <see langword="null"/> if parsing fails.</returns>
        private static string PrepareTally(string dateStr)
        {
            if (string.IsNullOrEmpty(dateStr)) return null;
            dateStr = dateStr.Trim();

            string[] formats = {
                StringTable.DecodedString106(), StringTable.DecodedString167(), StringTable.DecodedString55(),
                StringTable.GetString913(), StringTable.GetString923(), StringTable.GetString922(),
                StringTable.GetString914(), StringTable.GetString920(), StringTable.GetString918(),
                StringTable.GetString919()
            };

            if (DateTime.TryParseExact(dateStr, formats,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
            {
                return parsed.ToString(StringTable.DecodedString167());
            }

            if (DateTime.TryParse(dateStr, out parsed))
            {
                return parsed.ToString(StringTable.DecodedString167());
            }

            return null;
        }

        /// <summary>
        /// Safely converts a string value to <see langword="double"/>.
        /// </summary>
        /// <param name="value">The input string.</param>
        /// <returns>Parsed numeric value.</returns>
        private static double SafeDouble(string value)
        {
            return NumberParser.ParseDouble(value);
        }

        /// <summary>
        /// Extracts a string value from an Excel worksheet cell based on column name.
        /// </summary>
        /// <param name="worksheet">Excel worksheet to read from.</param>
        /// <param name="row">Row number.</param>
        /// <param name="headers">Dictionary mapping column names to column indices.</param>
        /// <param name="columnName">Column name to look up.</param>
        /// <returns>Cell value as string, or <see langword="null"/> if column not found.</returns>
        private static string GetExcelValue(ExcelWorksheet worksheet, int row, Dictionary<string, int> headers, string columnName)
        {
            if (!headers.ContainsKey(columnName)) return null;
            var value = worksheet.Cells[row, headers[columnName]].Value;
            return value?.ToString();
        }

        /// <summary>
        /// Extracts and formats a date value from an Excel worksheet cell.
        /// Handles both <see langword="double"/> (Excel serial date) and string values.
        /// </summary>
        /// <param name="worksheet">Excel worksheet to read from.</param>
        /// <param name="row">Row number.</param>
        /// <param name="headers">Dictionary mapping column names to column indices.</param>
        /// <param name="columnName">Column name to look up.</param>
        /// <returns>The formatted date, or <see langword="null"/>.</returns>
        private static string GetExcelDateValue(ExcelWorksheet worksheet, int row, Dictionary<string, int> headers, string columnName)
        {
            if (!headers.ContainsKey(columnName)) return null;
            var value = worksheet.Cells[row, headers[columnName]].Value;
            if (value == null) return null;

            if (value is double doubleValue)
            {
                // Excel date serial number
                var date = DateTime.FromOADate(doubleValue);
                return date.ToString(StringTable.DecodedString167());
            }
            else
            {
                return PrepareTally(value.ToString());
            }
        }

        /// <summary>
        /// Extracts a numeric value from an Excel worksheet cell.
        /// Handles both <see langword="double"/> and string values.
        /// </summary>
        /// <param name="worksheet">Excel worksheet to read from.</param>
        /// <param name="row">Row number.</param>
        /// <param name="headers">Dictionary mapping column names to column indices.</param>
        /// <param name="columnName">Column name to look up.</param>
        /// <returns>Numeric value, or <c>0</c> if not found.</returns>
        private static double GetExcelDoubleValue(ExcelWorksheet worksheet, int row, Dictionary<string, int> headers, string columnName)
        {
            if (!headers.ContainsKey(columnName)) return 0;
            var value = worksheet.Cells[row, headers[columnName]].Value;
            if (value == null) return 0;

            if (value is double doubleValue)
            {
                return doubleValue;
            }
            else
            {
                return SafeDouble(value.ToString());
            }
        }
    }
}
