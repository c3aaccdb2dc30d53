/*
 * Holds the settings of one import profile as plain fields behind get/set properties that do no
 * validation or copying. Every list and dictionary field starts allocated, so a new instance has
 * empty collections rather than nulls. The getters return the live collections, so adding to or
 * removing from them changes the profile itself.
 */
using System;
using System.Collections.Generic;

namespace Allocation
{
    /// <summary>
    /// Holds the settings of an import profile.
    /// </summary>
    public class ImportProfile
    {
        private bool isEnabled;
        private string sourceFile;
        private string sheetName;
        private string dateColumn;
        private string amountColumn;
        /// <summary>
        /// The six list fields start empty, but a setter can later replace one with any list,
        /// including null.
        /// </summary>
        private List<string> includedLedgers = new List<string>();
        private List<string> excludedLedgers = new List<string>();
        private List<string> includedTaxCodes = new List<string>();
        private List<string> excludedTaxCodes = new List<string>();
        private string currencyCode;
        private List<string> includedVouchers = new List<string>();
        private List<string> excludedVouchers = new List<string>();
        /// <summary>
        /// Both dictionaries compare keys with OrdinalIgnoreCase, so "Date" and "DATE" name the
        /// same entry. A dictionary assigned through a setter keeps whatever comparer it was built
        /// with.
        /// </summary>
        private Dictionary<string, DateTime> importTimestamps = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> columnAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each property reads and writes its field directly.
        /// </summary>
        public bool IsEnabled { get => isEnabled; set => isEnabled = value; }
        public string SourceFile { get => sourceFile; set => sourceFile = value; }
        public string SheetName { get => sheetName; set => sheetName = value; }
        public string DateColumn { get => dateColumn; set => dateColumn = value; }
        public string AmountColumn { get => amountColumn; set => amountColumn = value; }
        /// <summary>
        /// Assigning replaces the stored reference, and the caller's list becomes the profile's
        /// list.
        /// </summary>
        public List<string> IncludedLedgers { get => includedLedgers; set => includedLedgers = value; }
        public List<string> ExcludedLedgers { get => excludedLedgers; set => excludedLedgers = value; }
        public List<string> IncludedTaxCodes { get => includedTaxCodes; set => includedTaxCodes = value; }
        public List<string> ExcludedTaxCodes { get => excludedTaxCodes; set => excludedTaxCodes = value; }
        public string CurrencyCode { get => currencyCode; set => currencyCode = value; }
        public List<string> IncludedVouchers { get => includedVouchers; set => includedVouchers = value; }
        public List<string> ExcludedVouchers { get => excludedVouchers; set => excludedVouchers = value; }
        public Dictionary<string, DateTime> ImportTimestamps { get => importTimestamps; set => importTimestamps = value; }
        public Dictionary<string, string> ColumnAliases { get => columnAliases; set => columnAliases = value; }
    }
}
