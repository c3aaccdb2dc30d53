/*
 * Splits voucher detail lines across a ledger's stock entries in date order and prices each
 * portion. Allocate first collapses the details through MergeByKey and BuildKey. It then groups
 * ledger entries by ledger name: rows without a Region supply group-level Title, Note, Unit and
 * Amount, and rows with a Region and positive quantity become AllocationEntry records. Each merged
 * detail draws from its group's sorted entries and emits one line per entry touched, plus one line
 * for any quantity left unmatched. AllocationEntry.Remaining is shared across details, so details
 * earlier in the merged order take stock first.
 */
namespace Allocation {
    using App.Accounting;
    using App.Strings;
    using Ledger;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public static class OrderAllocator {
        /// <summary>
        /// Returns an empty list when either input is null. A detail with no ledger name,
        /// non-positive LineQuantity, an unknown ledger or an empty group is passed through as its
        /// merged copy.
        /// </summary>
        public static List<VoucherDetail> Allocate(List<VoucherDetail> details, List<LedgerEntry> entries) {
            List<VoucherDetail> result = new List<VoucherDetail>();
            if (details == null || entries == null) {
                return result;
            }
            // The local RoundMoney function captures digits, so every money amount in this call
            // rounds to the same number of decimals.
            int digits = AmountRounding.GetDecimals(null);
            List<VoucherDetail> merged = OrderAllocator.MergeByKey(details);
            // The ledger name is compared case-insensitively, so "Steel" and "STEEL" rows fill one
            // group.
            Dictionary<string, AllocationGroup> groups = new Dictionary<string, AllocationGroup>(StringComparer.OrdinalIgnoreCase);
            foreach (LedgerEntry entry in entries) {
                if (!string.IsNullOrWhiteSpace(entry.LedgerName)) {
                    if (!groups.TryGetValue(entry.LedgerName, out AllocationGroup group)) {
                        group = new AllocationGroup();
                        groups[entry.LedgerName] = group;
                    }
                    // These are header rows. A later header row for the same ledger overwrites
                    // Title, Note and Unit only with non-blank values, but always overwrites
                    // Amount.
                    if (string.IsNullOrWhiteSpace(entry.Region)) {
                        if (!string.IsNullOrWhiteSpace(entry.Category)) {
                            group.Title = entry.Category;
                        }
                        if (!string.IsNullOrWhiteSpace(entry.Location)) {
                            group.Note = entry.Location;
                        }
                        if (!string.IsNullOrWhiteSpace(entry.Email)) {
                            group.Unit = entry.Email;
                        }
                        group.Amount = entry.Quantity;
                        continue;
                    }
                    // Stock rows with zero or negative quantity are never allocated from.
                    if (!(entry.Quantity <= 0.0)) {
                        // Quantity is already positive here, so a non-zero Balance decides. For
                        // example, Balance -150 and Quantity 40 give 3.75; a zero Balance falls
                        // back to the price parsed from the Region text.
                        double unitPrice = ((!(entry.Quantity > 0.0) || !(Math.Abs(entry.Balance) > 0.0)) ? OrderAllocator.ParseSpecPrice(entry.Region) : Math.Round(Math.Abs(entry.Balance) / entry.Quantity, 2));
                        group.Entries.Add(new AllocationEntry {
                            Source = entry,
                            Remaining = entry.Quantity,
                            UnitPrice = unitPrice
                        });
                    }
                }
            }
            foreach (AllocationGroup value in groups.Values) {
                // A missing start date counts as 1900-01-01, so undated rows are consumed first.
                // Ties use an ordinal Region comparison, which keeps the consumption order stable
                // from run to run.
                value.Entries.Sort(delegate (AllocationEntry x, AllocationEntry y) {
                    DateTime firstDate;
                    DateTime secondDate;
                    int order;
                    DateTime? dateTime = x.Source.StartDate;
                    firstDate = ((!dateTime.HasValue) ? new DateTime(1900, 1, 1) : dateTime.GetValueOrDefault());
                    dateTime = y.Source.StartDate;
                    secondDate = ((!dateTime.HasValue) ? new DateTime(1900, 1, 1) : dateTime.GetValueOrDefault());
                    order = firstDate.CompareTo(secondDate);
                    return order == 0 ? string.Compare(x.Source.Region, y.Source.Region, StringComparison.Ordinal) : order;
                });
            }
            // This applies only when some line has a memo. Ledgers keep their first-seen order,
            // and within a ledger, lines with a memo move ahead of lines without one, so
            // memo-restricted lines reach their matching entries before unrestricted lines drain
            // them. OrderBy is stable, so other relative order is kept.
            if (merged.Any((VoucherDetail x) => !string.IsNullOrWhiteSpace(x.Memo))) {
                Dictionary<string, int> ledgerOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (VoucherDetail item in merged) {
                    // TryAdd keeps the first index seen for each ledger, and all null ledger names
                    // share the same key.
                    ledgerOrder.TryAdd(item.LedgerName ?? StringTable.DecodedString35(), ledgerOrder.Count);
                }
                merged = merged.OrderBy((VoucherDetail x) => ledgerOrder[x.LedgerName ?? StringTable.DecodedString35()])
                    .ThenBy((VoucherDetail x) => string.IsNullOrWhiteSpace(x.Memo) ? 1 : 0)
                    .ToList();
            }
            foreach (VoucherDetail detail in merged) {
                if (string.IsNullOrWhiteSpace(detail.LedgerName) || detail.LineQuantity <= 0.0 || !groups.TryGetValue(detail.LedgerName, out AllocationGroup group) || group.Entries.Count == 0) {
                    result.Add(detail);
                    continue;
                }
                // ParsePercent divides the parsed Unit text by 100, so Unit text that parses to 18
                // yields 0.18. Zero means no group tax.
                double groupRate = OrderAllocator.ParsePercent(group.Unit);
                // 优先保留原表数据中已经解析出来的清单税率数值；仅无效时才按清单税类型补默认值。
                double taxFraction = ((detail.HasTaxPercent || detail.TaxPercent > 0.0) ? (detail.TaxPercent / 100.0) : RateFallback.ResolveFraction(groupRate));
                // With a memo, only entries whose trimmed Source.City equals it, ignoring case,
                // are eligible.
                string memo = (string.IsNullOrWhiteSpace(detail.Memo) ? null : detail.Memo.Trim());
                double remaining = detail.LineQuantity;
                foreach (AllocationEntry entry in group.Entries) {
                    // The 1E-4 tolerance treats leftovers from floating subtraction as zero, both
                    // for the detail and for each entry.
                    if (remaining <= 1E-4) {
                        break;
                    }
                    if (entry.Remaining <= 1E-4) {
                        continue;
                    }
                    if (memo != null && !string.Equals(entry.Source.City?.Trim(), memo, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    // If an entry has 30 left and the detail needs 50, this takes 30 and the
                    // remaining 20 moves on to the next entry.
                    double take = Math.Min(entry.Remaining, remaining);
                    string spec = entry.Source.Region?.Trim() ?? StringTable.DecodedString35();
                    // When the marker is present, only the second '_' segment is kept.
                    // ParseSpecPrice repeats this step on its own input.
                    if (spec.Contains(StringTable.GetString1211())) {
                        spec = spec.Split('_')[1];
                    }
                    double specPrice = OrderAllocator.ParseSpecPrice(spec);
                    double price;
                    // Prices are chosen in this order: a manual positive price, then the spec
                    // price, then the entry's unit price, then zero.
                    if (detail.ManualPrice && detail.Price > 0.0) {
                        price = detail.Price;
                    } else if (specPrice > 0.0) {
                        // 材料规格形如 "0.972/50"，直接从规格中取价格。
                        double fraction = taxFraction;
                        double taxed = specPrice * (1.0 + fraction);
                        // With no group rate, the taxed price is rounded by RoundPrice. Otherwise
                        // the price is grossed up by the rate, stepped, then divided back, so the
                        // gross price lands on a step. For example, 0.972 with fraction 0.13 gives
                        // 1.09836; at rate 0 that becomes 1.1, and at rate 0.18 it becomes
                        // 1.2960648, then 1.3, then 1.1.
                        price = ((groupRate == 0.0) ? OrderAllocator.RoundPrice(taxed) : Math.Round(OrderAllocator.RoundPrice(taxed * (1.0 + groupRate)) / (1.0 + groupRate), 2));
                    } else if (entry.UnitPrice > 0.0) {
                        // 无规格时退回该单行清单原表的单价
                        double fraction = taxFraction;
                        double taxed = entry.UnitPrice * (1.0 + fraction);
                        // This uses the same formula as the spec-price branch, applied to the
                        // entry's unit price taken from Balance or Region.
                        price = ((groupRate == 0.0) ? OrderAllocator.RoundPrice(taxed) : Math.Round(OrderAllocator.RoundPrice(taxed * (1.0 + groupRate)) / (1.0 + groupRate), 2));
                    } else {
                        price = 0.0;
                    }
                    price = Math.Round(price, 2);
                    double amount = RoundMoney(take * price);
                    // The group tax is split evenly into CentralTax and StateTax. For example,
                    // amount 1000 at 0.18 gives 90 each and Tax 1180.
                    double halfTax = ((!(groupRate == 0.0)) ? RoundMoney(amount * groupRate / 2.0) : 0.0);
                    // Each portion keeps the detail's identity and replaces quantity, price,
                    // amounts, batch, date and party with values from the consumed entry. A blank
                    // TaxCode is resolved from TaxRate, or from the group rate as a percentage,
                    // together with ledger and title.
                    result.Add(new VoucherDetail {
                        VoucherType = detail.VoucherType,
                        VoucherNumber = detail.VoucherNumber,
                        ItemName = detail.ItemName,
                        TaxRate = detail.TaxRate,
                        TaxCode = (string.IsNullOrWhiteSpace(detail.TaxCode) ? DictionaryLookup.Resolve((string.IsNullOrWhiteSpace(detail.TaxRate) ? DictionaryLookup.SelectSource(groupRate * 100.0, null) : detail.TaxRate), detail.LedgerName, group.Title, null).Word : detail.TaxCode),
                        LedgerName = detail.LedgerName,
                        LineQuantity = take,
                        Price = price,
                        ManualPrice = (detail.ManualPrice && detail.Price > 0.0),
                        LineAmount = amount,
                        CentralTax = halfTax,
                        StateTax = halfTax,
                        Penalty = 0.0,
                        Interest = 0.0,
                        Tax = RoundMoney(amount + halfTax + halfTax),
                        Currency = detail.Currency,
                        Unit = detail.Unit,
                        Godown = (string.IsNullOrWhiteSpace(group.Note) ? detail.Godown : group.Note),
                        Batch = entry.Source.Region,
                        Date = entry.Source.StartDate.HasValue ? TextHelper.FormatDate(entry.Source.StartDate.Value) : null,
                        Party = entry.Source.City,
                        Memo = memo,
                        Tag = detail.Tag,
                        Quantity = ((detail.Quantity > 0.0) ? detail.Quantity : detail.LineQuantity),
                        LookupKey = detail.LookupKey,
                        Notes = detail.Notes,
                        Allocations = detail.Allocations
                    });
                    // Both counters are re-rounded after each subtraction to limit drift. The
                    // entry's reduced Remaining carries over to later details in the same group.
                    entry.Remaining = DecimalRounding.Round(entry.Remaining - take);
                    remaining = DecimalRounding.Round(remaining - take);
                }
                // Once nothing meaningful is left the detail is done. Otherwise the leftover is
                // emitted at the detail's own price, without tax, with a note built from the
                // quantity, the group Note and the memo.
                if (!(remaining > 1E-4)) {
                    continue;
                }
                // 剩余工程量无清单匹配：仍需输出材料（使用原表输入的单价）
                result.Add(new VoucherDetail {
                    VoucherType = detail.VoucherType,
                    VoucherNumber = detail.VoucherNumber,
                    ItemName = detail.ItemName,
                    TaxRate = detail.TaxRate,
                    TaxCode = detail.TaxCode,
                    LedgerName = detail.LedgerName,
                    LineQuantity = remaining,
                    Price = detail.Price,
                    LineAmount = RoundMoney(remaining * detail.Price),
                    CentralTax = 0.0,
                    StateTax = 0.0,
                    Penalty = 0.0,
                    Interest = 0.0,
                    Tax = RoundMoney(remaining * detail.Price),
                    Currency = detail.Currency,
                    Unit = detail.Unit,
                    Godown = detail.Godown,
                    Batch = detail.Batch,
                    Party = (memo ?? detail.Party),
                    Memo = memo,
                    Tag = detail.Tag,
                    Quantity = ((detail.Quantity > 0.0) ? detail.Quantity : detail.LineQuantity),
                    LookupKey = StringTable.GetString1212(),
                    Notes = StringTable.GetString1213() + DecimalRounding.FormatAmount(remaining, null) + StringTable.DecodedString37() + group.Note + ((memo != null) ? (StringTable.GetString1214() + memo) : StringTable.DecodedString35()),
                    Allocations = detail.Allocations
                });
            }
            return result;

            // RoundMoney passes every amount through AmountRounding with the digits read once at
            // the start of Allocate.
            double RoundMoney(double value) {
                return AmountRounding.RoundAmount(value, digits);
            }
        }

        /// <summary>
        /// The text before the first '/' is the price, so "0.972/50" yields 0.972. A StringTable
        /// value is removed first, then the text is parsed with the invariant culture. Blank input
        /// or a parse failure returns 0.
        /// </summary>
        private static double ParseSpecPrice(string spec) {
            if (string.IsNullOrWhiteSpace(spec)) {
                return 0.0;
            }
            string text = spec.Trim();
            if (text.Contains(StringTable.GetString1211())) {
                text = text.Split('_')[1];
            }
            int slash = text.IndexOf('/');
            string number = ((slash >= 0) ? text.Substring(0, slash) : text);
            number = number.Replace(StringTable.DecodedString282(), StringTable.DecodedString35()).Trim();
            if (!double.TryParse(number, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var result)) {
                return 0.0;
            }
            return result;
        }

        /// <summary>
        /// Three StringTable values are stripped before an invariant-culture parse, and the result
        /// is divided by 100. Blank input or unparsable text yields 0.
        /// </summary>
        private static double ParsePercent(string text) {
            if (string.IsNullOrWhiteSpace(text)) {
                return 0.0;
            }
            text = text.Replace(StringTable.GetString1215(), StringTable.DecodedString35()).Replace(StringTable.GetString1216(), StringTable.DecodedString35()).Replace(StringTable.CachedString593(), StringTable.DecodedString35())
                .Trim();
            if (!double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var result)) {
                return 0.0;
            }
            return result / 100.0;
        }

        /// <summary>
        /// The step depends on magnitude: 5 at 1000 or more, 1 at 100 or more, 0.5 at 20 or more,
        /// otherwise 0.1. For example, 23.3 becomes 23.5 and 1237 becomes 1235. The final
        /// two-decimal round removes float noise from the multiplication.
        /// </summary>
        public static double RoundPrice(double value) {
            double magnitude = Math.Abs(value);
            double step = ((magnitude >= 1000.0) ? 5.0 : ((magnitude >= 100.0) ? 1.0 : ((!(magnitude >= 20.0)) ? 0.1 : 0.5)));
            return Math.Round(OrderAllocator.RoundToStep(value, step), 2);
        }

        /// <summary>
        /// Math.Round uses banker's rounding by default, so an exact half step goes to the even
        /// multiple: 2.5 steps round to 2. A zero step leaves the value unchanged.
        /// </summary>
        private static double RoundToStep(double value, double step) {
            if (step != 0.0) {
                return Math.Round(value / step) * step;
            }
            return value;
        }

        /// <summary>
        /// Null details are dropped, and GroupBy keeps the order in which keys first appear. Money
        /// fields are summed and other fields come from the first line. Tag becomes the group key,
        /// so untagged lines end up tagged with their hash.
        /// </summary>
        private static List<VoucherDetail> MergeByKey(List<VoucherDetail> details) {
            List<VoucherDetail> list = new List<VoucherDetail>();
            IEnumerable<IGrouping<string, VoucherDetail>> groups = details
                .Where((VoucherDetail x) => x != null)
                .GroupBy(OrderAllocator.BuildKey, StringComparer.Ordinal);
            foreach (IGrouping<string, VoucherDetail> item in groups) {
                VoucherDetail first = item.First();
                // A positive Quantity on the first line wins. Otherwise line quantities are
                // summed, so lines with 10, 5 and 5 give 20, and this value fills both
                // LineQuantity and Quantity.
                double quantity = ((first.Quantity > 0.0) ? first.Quantity : item.Sum((VoucherDetail x) => x.LineQuantity));
                list.Add(new VoucherDetail {
                    Date = first.Date,
                    VoucherType = first.VoucherType,
                    VoucherNumber = first.VoucherNumber,
                    ItemName = first.ItemName,
                    TaxRate = first.TaxRate,
                    TaxCode = first.TaxCode,
                    LedgerName = first.LedgerName,
                    LineQuantity = quantity,
                    Price = first.Price,
                    TaxPercent = first.TaxPercent,
                    HasTaxPercent = first.HasTaxPercent,
                    ManualPrice = first.ManualPrice,
                    LineAmount = item.Sum((VoucherDetail x) => x.LineAmount),
                    CentralTax = item.Sum((VoucherDetail x) => x.CentralTax),
                    StateTax = item.Sum((VoucherDetail x) => x.StateTax),
                    Penalty = item.Sum((VoucherDetail x) => x.Penalty),
                    Interest = item.Sum((VoucherDetail x) => x.Interest),
                    Tax = item.Sum((VoucherDetail x) => x.Tax),
                    Currency = first.Currency,
                    Unit = first.Unit,
                    Godown = first.Godown,
                    Batch = first.Batch,
                    Party = first.Party,
                    Memo = first.Memo,
                    Tag = item.Key,
                    Quantity = quantity,
                    LookupKey = first.LookupKey,
                    Notes = first.Notes,
                    Allocations = first.Allocations
                });
            }
            return list;
        }

        /// <summary>
        /// A non-blank Tag is used as-is. Otherwise eight fields are joined, plus the trimmed
        /// upper-case memo, so memos differing only in case merge. The joined text is hashed with
        /// SHA-256 into 64 upper-case hex characters.
        /// </summary>
        private static string BuildKey(VoucherDetail detail) {
            // 缺少编码时，用各字段生成稳定的本地编码，便于合并同类行。
            if (!string.IsNullOrWhiteSpace(detail.Tag)) {
                return detail.Tag;
            }
            string key = string.Join(StringTable.DecodedString222(), detail.VoucherType ?? StringTable.DecodedString35(), detail.VoucherNumber ?? StringTable.DecodedString35(), detail.ItemName ?? StringTable.DecodedString35(), detail.TaxRate ?? StringTable.DecodedString35(), detail.TaxCode ?? StringTable.DecodedString35(), detail.LedgerName ?? StringTable.DecodedString35(), detail.Currency ?? StringTable.DecodedString35(), detail.Unit ?? StringTable.DecodedString35());
            if (!string.IsNullOrWhiteSpace(detail.Memo)) {
                key = key + StringTable.GetString1217() + detail.Memo.Trim().ToUpperInvariant();
            }
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) {
                return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(key)));
            }
        }

        /// <summary>
        /// Holds per-ledger header values plus the stock entries that details draw from.
        /// </summary>
        private sealed class AllocationGroup {
            public string Title { get; set; } = StringTable.DecodedString35();

            public string Note { get; set; } = StringTable.DecodedString35();

            public string Unit { get; set; } = StringTable.GetString1219();

            public double Amount { get; set; }

            public List<AllocationEntry> Entries { get; } = new List<AllocationEntry>();
        }

        /// <summary>
        /// Remaining is reduced in place as details consume the entry. UnitPrice is fixed when the
        /// entry is created.
        /// </summary>
        private sealed class AllocationEntry {
            public LedgerEntry Source { get; set; }

            public double Remaining { get; set; }

            public double UnitPrice { get; set; }
        }
    }
}
