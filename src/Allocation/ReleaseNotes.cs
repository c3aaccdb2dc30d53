using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using Ledger;

namespace Allocation
{
    /// <summary>
    /// The vouchers the accounting host holds for a company in a date range, read through the
    /// voucher register export that ArticleIndex builds and parses.
    /// </summary>
    public static class ReleaseNotes
    {
        /// <summary>One voucher of the host: its key, date, number, amount and whether it is out of the books (optional, cancelled or deleted).</summary>
        public sealed class ReleaseNote
        {
            private readonly string name, date, title;
            private readonly double fileSize;
            private readonly bool isMandatory;

            public ReleaseNote(string name, string date, string title, double fileSize, bool isMandatory)
            {
                this.name = name;
                this.date = date;
                this.title = title;
                this.fileSize = fileSize;
                this.isMandatory = isMandatory;
            }

            public string Name() => name;
            public string Date() => date;
            public string Title() => title;
            public double FileSize() => fileSize;
            public bool IsMandatory() => isMandatory;
        }

        /// <summary>Asks the host for the vouchers of the range; a host error is thrown.</summary>
        public static List<ReleaseNote> FetchReleaseNotes(string company, DateTime from, DateTime to)
        {
            string response = ServiceGateway.SendWithDefaultTimeout(ArticleIndex.BuildExportRequest(company, from, to));
            if (!string.IsNullOrWhiteSpace(response) && response.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                throw new Exception(StringTable.DecodedString1230() + ArticleIndex.ExtractTagValue(response, StringTable.DecodedString1117()));
            }
            return ArticleIndex.ParseVouchers(response, company)
                .Select(record => new ReleaseNote(record.Title, record.Category, record.Description, record.Threshold, record.IsHidden || record.IsLocked || record.IsEnabled))
                .ToList();
        }
    }
}
