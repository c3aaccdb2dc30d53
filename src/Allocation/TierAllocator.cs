/*
 * Allocates a requested quantity for one named ledger across that ledger's dated entries, earliest
 * first, and prices each portion. AllocateTier keeps entries with exactly that ledger name and
 * reads currency and unit from rows without a Region. It turns positive-quantity rows into
 * TierEntry records, sorts them by date then code, and draws from them until the request is met.
 * AllocateAll calls AllocateTier once per request, and no entry quantity is changed, so separate
 * requests never compete for the same stock.
 */
namespace Allocation {
    using App.Accounting;
    using App.Strings;
    using Ledger;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class TierAllocator {
        /// <summary>
        /// Capacity holds the quantity asked for, and Requested holds the total quantity found on
        /// the ledger's rows. For a non-negative request, Allocated plus Unallocated equals the
        /// request up to float rounding.
        /// </summary>
        public class TierResult {
            public string Name { get; set; }

            public double Requested { get; set; }

            public double Capacity { get; set; }

            public double Allocated { get; set; }

            public double Unallocated { get; set; }

            public List<TierLine> Lines { get; set; } = new List<TierLine>();
        }

        public class TierLine {
            public string Code { get; set; }

            public DateTime Date { get; set; }

            public double Amount { get; set; }

            public double Price { get; set; }

            public string Currency { get; set; }

            public string Unit { get; set; }

            public double Rate { get; set; }
        }

        /// <summary>
        /// Price is copied from the entry's Credit.
        /// </summary>
        private struct TierEntry {
            public DateTime Date;
            public string Code;
            public double Amount;
            public double Price;
            public string AmountText;
        }

        /// <summary>
        /// A blank name throws ArgumentException.
        /// </summary>
        public static TierResult AllocateTier(string name, double requested, List<LedgerEntry> entries) {
            if (string.IsNullOrWhiteSpace(name)) {
                throw new ArgumentException(StringTable.GetString1218());
            }
            TierResult result = new TierResult {
                Name = name,
                Capacity = requested
            };
            List<TierEntry> tiers = new List<TierEntry>();
            string currency = StringTable.DecodedString35();
            string unit = StringTable.DecodedString35();
            string rateText = StringTable.GetString1219();
            double total = 0.0;
            double rate = 0.0;

            // The == comparison is ordinal and case-sensitive, unlike the case-insensitive
            // grouping in OrderAllocator.
            List<LedgerEntry> matching = entries.Where((LedgerEntry x) => x.LedgerName == name).ToList();
            if (matching.Count == 0) {
                result.Unallocated = requested;
                return result;
            }

            // Header rows replace null City and Location with StringTable values. Their Quantity
            // still counts toward the total, and a later header row overwrites an earlier one.
            foreach (LedgerEntry entry in matching) {
                if (string.IsNullOrEmpty(entry.Region)) {
                    currency = entry.City ?? StringTable.GetString1220();
                    unit = entry.Location ?? StringTable.DecodedString35();
                    rateText = StringTable.GetString1219();
                    total += entry.Quantity;
                    continue;
                }

                if (entry.Quantity > 0.0) {
                    double price = entry.Credit;
                    tiers.Add(new TierEntry {
                        Date = entry.StartDate ?? DateTime.MinValue,
                        Code = entry.Region,
                        Amount = entry.Quantity,
                        Price = price,
                        AmountText = entry.Quantity.ToString()
                    });
                    total += entry.Quantity;
                }
            }

            result.Requested = total;

            // If there is no priced row, the whole request stays unallocated, though Requested
            // keeps the summed total.
            if (tiers.Count == 0) {
                result.Unallocated = requested;
                return result;
            }

            // A missing start date became DateTime.MinValue, so undated rows are used first.
            tiers.Sort((TierEntry x, TierEntry y) => {
                int order = x.Date.CompareTo(y.Date);
                if (order != 0) {
                    return order;
                }

                return string.Compare(x.Code, y.Code, StringComparison.Ordinal);
            });

            rate = TierAllocator.ParseRate(rateText);
            double left = requested;
            foreach (TierEntry tier in tiers) {
                // 清单工程量已全部消耗完则停止
                if (left <= 0.0) {
                    break;
                }

                // For example, tiers of 30 and 50 with a request of 60 take 30 and then 30,
                // leaving Unallocated at 0.
                double take = Math.Min(tier.Amount, left);
                if (take <= 0.0) {
                    continue;
                }

                string spec = tier.Code?.Trim() ?? StringTable.DecodedString35();
                if (spec.Contains(StringTable.GetString1211())) {
                    spec = spec.Split('_')[1];
                }

                double specPrice = TierAllocator.ParsePrice(spec);
                double price;
                // The step here is always 5, whatever the magnitude. For example, a taxed 12.4 at
                // rate 0 rounds to 10.
                if (specPrice > 0.0) {
                    double fraction = RateFallback.ResolveFraction(rate);
                    double taxed = specPrice * (1.0 + fraction);
                    if (rate == 0.0) {
                        price = TierAllocator.RoundToStep(taxed, 5.0);
                    } else {
                        price = Math.Round(TierAllocator.RoundToStep(taxed * (1.0 + rate), 5.0) / (1.0 + rate), 2);
                    }
                } else if (tier.Price > 0.0) {
                    double fraction = RateFallback.ResolveFraction(rate);
                    double taxed = tier.Price * (1.0 + fraction);
                    if (rate == 0.0) {
                        price = TierAllocator.RoundToStep(taxed, 5.0);
                    } else {
                        price = Math.Round(TierAllocator.RoundToStep(taxed * (1.0 + rate), 5.0) / (1.0 + rate), 2);
                    }
                } else {
                    price = 0.0;
                }

                result.Lines.Add(new TierLine {
                    Code = tier.Code,
                    Date = tier.Date,
                    Amount = take,
                    Price = Math.Round(price, 2),
                    Currency = currency,
                    Unit = unit,
                    Rate = rate
                });
                result.Allocated = result.Allocated + take;
                left -= take;
            }

            // The clamp keeps Unallocated from going negative when the request itself is zero or
            // negative.
            result.Unallocated = left > 0.0 ? left : 0.0;
            return result;
        }

        public static List<TierResult> AllocateAll(Dictionary<string, double> requests, List<LedgerEntry> entries) {
            List<TierResult> list = new List<TierResult>();
            foreach (KeyValuePair<string, double> item in requests) {
                TierResult tier = TierAllocator.AllocateTier(item.Key, item.Value, entries);
                list.Add(tier);
            }
            return list;
        }

        private static double RoundToStep(double value, double step) {
            if (step != 0.0) {
                return Math.Round(value / step) * step;
            }
            return value;
        }

        /// <summary>
        /// The input is trimmed and a StringTable value is removed. If the percent marker was
        /// present, the number is divided by 100. A failed parse returns 0.
        /// </summary>
        private static double ParseRate(string text) {
            text = (text ?? StringTable.DecodedString35()).Trim().Replace(StringTable.DecodedString282(), StringTable.DecodedString35());
            bool isPercent = text.Contains(StringTable.GetString1215());
            text = text.Replace(StringTable.GetString1215(), StringTable.DecodedString35());
            if (!NumberParser.TryParseDouble(text, out double result)) {
                return 0.0;
            }
            if (isPercent) {
                return result / 100.0;
            }
            return result;
        }

        /// <summary>
        /// The whole text is tried as a number first. If that fails, only the part before the first
        /// '/' is parsed. Null or empty text returns 0.
        /// </summary>
        private static double ParsePrice(string text) {
            text = text?.Trim();
            if (string.IsNullOrEmpty(text)) {
                return 0.0;
            }
            if (NumberParser.TryParseDouble(text, out double result)) {
                return result;
            }
            int slash = text.IndexOf('/');
            return NumberParser.ParseDouble((slash >= 0) ? text.Substring(0, slash) : text);
        }
    }
}
