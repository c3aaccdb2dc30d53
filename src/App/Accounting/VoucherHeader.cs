using System;
using System.Collections.Generic;

namespace App.Accounting
{
    /// <summary>
    /// Outcome of one posting run to the accounting host: its counts, messages and lock state.
    /// </summary>
    public class VoucherHeader
    {
        public DateTime StartedAt { get; set; }
        public DateTime GeneratedAt { get; set; }
        public string Source { get; set; }
        public string ReportType { get; set; }
        public int TotalCount { get; set; }
        public int CreatedCount { get; set; }
        public int AlteredCount { get; set; }
        public int ErrorCount { get; set; }
        public int ExceptionCount { get; set; }
        public int SkippedCount { get; set; }
        public int IgnoredCount { get; set; }
        public int MatchedCount { get; set; }
        public int SyncedCount { get; set; }
        public int SavedCount { get; set; }
        public int FailedCount { get; set; }
        public int DuplicateCount { get; set; }
        public int BatchCount { get; set; }
        public int CompletedBatches { get; set; }
        public bool Cancelled { get; set; }
        public bool Locked { get; set; }
        public int Weight { get; set; }
        public int Position { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
    }
}
