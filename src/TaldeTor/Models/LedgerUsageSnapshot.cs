using System.Collections.Generic;

namespace TaldeTor.Models
{
    /// <summary>
    /// Per-ledger usage rows of a company together with its two record counts.
    /// </summary>
    public class LedgerUsageSnapshot
    {
        public List<LedgerUsageRow> Rows { get; set; } = new List<LedgerUsageRow>();
        public int TotalCount { get; set; }
        public int MaxUsage { get; set; }

        public void SetRows(List<LedgerUsageRow> rows) => Rows = rows ?? new List<LedgerUsageRow>();
    }
}
