/*
 * Holds the settings for one report export as private fields, each read and written through a
 * Get/Set method pair with no checks, conversion or side effects. The collection fields start as
 * empty instances, so callers can add to them straight away. The string fields and the flag start
 * at their defaults, null and false, until set. Getters hand out the stored collection itself, so
 * a change made through a returned list or dictionary changes these options, and setters replace
 * the reference outright.
 */
namespace Reconciliation {
    using System.Collections.Generic;
    using System;

    public class ExportOptions
    {
        private bool enabled;

        /// <summary>
        /// The string settings stay null until their setter runs, so a reader must handle null, not
        /// only an empty string.
        /// </summary>
        private string reportTitle;

        private string exportFolder;

        private string fileNamePattern;

        private string dateFormat;

        /// <summary>
        /// Each list starts empty, not null; a null only appears here if a caller passes null to
        /// the matching setter.
        /// </summary>
        private List<string> includedTaxes = new List<string>();

        private List<string> excludedTaxes = new List<string>();

        private List<string> categoryNames = new List<string>();

        private List<string> ledgerNames = new List<string>();

        private List<string> hiddenColumns = new List<string>();

        private string currency;

        private List<string> sortColumns = new List<string>();

        private List<string> groupColumns = new List<string>();

        /// <summary>
        /// Keys compare case-insensitively, so "Monthly" and "monthly" name the same entry, and a
        /// later write under either spelling overwrites the earlier one.
        /// </summary>
        private Dictionary<string, DateTime> lastRunTimes = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the same case-insensitive lookup as the run-time map, so an alias added under one
        /// casing is found under any other.
        /// </summary>
        private Dictionary<string, string> aliasMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        [System.Runtime.CompilerServices.SpecialName]
        public bool GetEnabled()
        {
            return enabled;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetEnabled(bool value)
        {
            enabled = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string GetReportTitle()
        {
            return reportTitle;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetReportTitle(string value)
        {
            reportTitle = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string GetExportFolder()
        {
            return exportFolder;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetExportFolder(string value)
        {
            exportFolder = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string GetFileNamePattern()
        {
            return fileNamePattern;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetFileNamePattern(string value)
        {
            fileNamePattern = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string GetDateFormat()
        {
            return dateFormat;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetDateFormat(string value)
        {
            dateFormat = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public List<string> GetIncludedTaxes()
        {
            // Returns the live list, not a copy: adding to the result changes what every other
            // holder of these options sees.
            return includedTaxes;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetIncludedTaxes(List<string> value)
        {
            // Stores the given reference as is, so the caller and these options share one list
            // afterwards; null is accepted too.
            includedTaxes = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public List<string> GetExcludedTaxes()
        {
            return excludedTaxes;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetExcludedTaxes(List<string> value)
        {
            excludedTaxes = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public List<string> GetCategoryNames()
        {
            return categoryNames;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetCategoryNames(List<string> value)
        {
            categoryNames = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public List<string> GetLedgerNames()
        {
            return ledgerNames;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetLedgerNames(List<string> value)
        {
            ledgerNames = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public List<string> GetHiddenColumns()
        {
            return hiddenColumns;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetHiddenColumns(List<string> value)
        {
            hiddenColumns = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string GetCurrency()
        {
            return currency;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetCurrency(string value)
        {
            currency = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public List<string> GetSortColumns()
        {
            return sortColumns;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetSortColumns(List<string> value)
        {
            sortColumns = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public List<string> GetGroupColumns()
        {
            return groupColumns;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetGroupColumns(List<string> value)
        {
            groupColumns = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public Dictionary<string, DateTime> GetLastRunTimes()
        {
            return lastRunTimes;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetLastRunTimes(Dictionary<string, DateTime> value)
        {
            // A replacement dictionary keeps its own comparer, so one built without
            // StringComparer.OrdinalIgnoreCase makes key lookup case-sensitive from then on.
            lastRunTimes = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public Dictionary<string, string> GetAliasMap()
        {
            return aliasMap;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetAliasMap(Dictionary<string, string> value)
        {
            // As with the run-time map, whether alias lookup ignores case now depends on the
            // dictionary passed in.
            aliasMap = value;
        }
    }
}
