/*
 * What one posting run did: when and for what it started, how many rows were sent, created,
 * altered, failed, rejected and skipped, how many batches ran out of how many, whether it stopped
 * part-way, and the problems and names it collected.
 */
using System;
using System.Collections.Generic;

namespace WebHost
{
    public sealed class BillOutcome
    {
        private DateTime started;
        private string label;
        private int created;
        private int added;
        private int updated;
        private int failed;
        private int rejected;
        private int skipped;
        private bool isPartial;
        private int processed;
        private int total;
        private readonly List<string> problems = new List<string>();
        private readonly List<string> failedNames = new List<string>();
        private readonly List<string> warnings = new List<string>();

        public void SetStarted(DateTime value) => started = value;
        public void SetLabel(string value) => label = value;

        public int Created { get => created; set => created = value; }
        public int Added { get => added; set => added = value; }
        public int Allocated() => added;
        public int Updated { get => updated; set => updated = value; }
        public int Failed { get => failed; set => failed = value; }
        public int Rejected { get => rejected; set => rejected = value; }
        public int Skipped { get => skipped; set => skipped = value; }
        public int Unallocated() => skipped;
        public bool IsPartial { get => isPartial; set => isPartial = value; }
        public bool WasCancelled() => isPartial;
        public int Processed { get => processed; set => processed = value; }
        public int Total { get => total; set => total = value; }
        public List<string> Problems() => problems;
        public List<string> FailedNames => failedNames;
        public List<string> Warnings() => warnings;
        public int Missing { get; set; }
        public int Unchanged { get; set; }
    }
}
