/*
 * What building an invoice produced: the request text, the party record it locked or created,
 * its date and tolerance, the slots and listing keys it met, and its party code and number.
 */
using System;
using System.Collections.Generic;

namespace Reconciliation
{
    public sealed class InvoiceDocument
    {
        public string Heading { get; set; }
        public string Subheading { get; set; }
        public string Owner { get; set; }
        public DateTime StartDate { get; set; }
        public double Hours { get; set; }
        public List<(string, string)> Slots { get; set; }
        public string Code { get; set; }
        public string Comment { get; set; }
        public HashSet<string> Skills { get; set; }
        public string Location { get; set; }
    }
}
