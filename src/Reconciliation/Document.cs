/*
 * One history record of a stock item or ledger: when it was made, its texts, its flags, an
 * optional rating and the fee terms in force.
 */
using System;

namespace Reconciliation
{
    public sealed class Document
    {
        public DateTime CreatedAt { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Notes { get; set; }
        public bool IsActive { get; set; }
        public bool IsPinned { get; set; }
        public bool IsArchived { get; set; }
        public bool HasAuthorLabel { get; set; }
        public double? Rating { get; set; }
        public FeeSchedule Scope { get; set; }
    }
}
