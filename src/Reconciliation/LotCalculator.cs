/*
 * Spreads a requested quantity of one product across that product's dated lots, first in first
 * out, and repeats this for each entry of a dictionary. Records whose a() equals the key are split
 * up: one with an empty i() sets the market and account and adds to the total, while any other
 * with a positive e() becomes a lot. Lots are taken in date order until the request is met. Each
 * lot taken yields a LotAllocation priced from the lot id or the record's F(), and whatever is
 * left is reported as unallocated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Reporting2;
using WebHost;

namespace Reconciliation
{
    public static class LotCalculator
    {
        /// <summary>
        /// 單個產品 - 只從可轉移批次中扣除需要的數量
        /// </summary>
        public static LotResult BuildLots(string key, double requested,
            List<FileRecord> records)
        {
            var productKey = key;
            if (string.IsNullOrWhiteSpace(productKey))
                throw new ArgumentException(Resources.Messages.aHl());

            var result = new LotResult();
            result.Key(productKey);
            result.Requested(requested);

            var lots = new List<LotEntry>();
            var market = Resources.Messages.s();
            var account = Resources.Messages.s();
            var rateText = Resources.Messages.aHM();
            double total = 0;
            double taxRate = 0;

            // 找出所有該產品的批次
            var matching = records.Where(record => record.Name == productKey).ToList();

            // The key match uses string ==, so it is ordinal and case-sensitive. With no match,
            // the whole request is unallocated and Total stays 0.
            if (matching.Count == 0)
            {
                result.Unallocated(requested);
                return result;
            }

            // Total sums e() over both settings records and lots. A later settings record
            // overwrites the market and account, and rateText is reset to the same default each
            // time.
            foreach (var record in matching)
            {
                if (string.IsNullOrEmpty(record.IsBatchWiseOn))
                {
                    market = record.InventoryValuesAffected ?? Resources.Messages.Wp();
                    account = record.HsnCode ?? Resources.Messages.s();
                    rateText = Resources.Messages.aHM();
                    total += record.ClosingQuantity;
                }
                else if (record.ClosingQuantity > 0)
                {
                    var unitPrice = record.ClosingRate;
                    lots.Add(new LotEntry
                    {
                        date = record.BatchDate ?? DateTime.MinValue,
                        lotId = record.IsBatchWiseOn,
                        quantity = record.ClosingQuantity,
                        price = unitPrice,
                        quantityText = record.ClosingQuantity.ToString()
                    });
                    total += record.ClosingQuantity;
                }
            }


            result.Total(total);

            // Settings records alone set a total but leave the whole request unallocated.
            if (lots.Count == 0)
            {
                result.Unallocated(requested);
                return result;
            }

            // 按交貨日期排序（先進先出）
            lots.Sort(static (left, right) =>
            {
                // Lots are ordered oldest first, and a missing date counts as DateTime.MinValue so
                // it sorts first. Equal dates are broken by lotId in ordinal order.
                var order = left.date.CompareTo(right.date);
                return order == 0 ? string.Compare(left.lotId, right.lotId, StringComparison.Ordinal) : order;
            });

            // One rate serves every allocation in this result.
            taxRate = ParseRate(rateText);

            var remaining = requested;

            // 按 FIFO 順序扣除
            foreach (var lot in lots)
            {
                // A request of zero or less makes no allocations.
                if (remaining <= 0)
                    break;

                // For example, lots of 4 and 10 against a request of 7 take 4, then 3, leaving 0.
                var take = Math.Min(lot.quantity, remaining);
                if (take <= 0)
                    continue;

                // When the lot id contains the marker from Messages.aFw(), only the part after the
                // first '_' is parsed.
                string valueText = lot.lotId?.Trim() ?? Resources.Messages.s();
                if (valueText.Contains(Resources.Messages.aFw()))
                    valueText = valueText.Split('_')[1]; 

                // A number read from the lot id takes priority over the record's F() price.
                var baseValue = ParseQuantity(valueText);
                double price;
                if (baseValue > 0)
                {
                    var markup = RateSettings.GetPercent(taxRate);
                    var gross = baseValue * (1 + markup);
                    // The price is rounded so that the taxed amount is a multiple of 5. For
                    // example, base 40 with markup 0.2 gives 48. At a rate of 0, 48 / 5 = 9.6
                    // rounds to 10, giving 50. At 0.05, 50.4 rounds to 50, and 50 / 1.05 gives
                    // 47.62.
                    price = taxRate == 0 ? RoundToStep(gross, 5) : Math.Round(RoundToStep(gross * (1 + taxRate), 5) / (1 + taxRate), 2);
                }
                else if (lot.price > 0)
                {
                    var markup = RateSettings.GetPercent(taxRate);
                    var gross = lot.price * (1 + markup);
                    price = taxRate == 0 ? RoundToStep(gross, 5) : Math.Round(RoundToStep(gross * (1 + taxRate), 5) / (1 + taxRate), 2);
                }
                else
                {
                    price = 0;
                }

                var allocations = result.Allocations();
                var allocation = new LotAllocation();
                allocation.LotId(lot.lotId);
                allocation.Date(lot.date);
                allocation.Quantity(take);
                allocation.Price(Math.Round(price, 2));
                allocation.Market(market);
                allocation.Account(account);
                allocation.TaxRate(taxRate);
                allocations.Add(allocation);

                // Allocated accumulates the quantities taken. For a non-negative request,
                // Allocated plus Unallocated equals Requested.
                result.Allocated(result.Allocated() + take);
                remaining -= take;
            }

            // 設定剩餘數量
            result.Unallocated(remaining > 0 ? remaining : 0);

            // A negative request ends with 0 unallocated, because remaining is never positive.
            return result;
        }



        /// <summary>
        /// 批次轉移多個產品的庫存
        /// </summary>
        public static List<LotResult> BuildAll(Dictionary<string, double> quantities,
            List<FileRecord> records)
        {
            // Produces one result per dictionary entry, in enumeration order. Each product starts
            // from the full records list, so nothing taken for one key reduces another. A blank
            // key throws from BuildLots and stops the loop.
            var results = new List<LotResult>();

            foreach (var kvp in quantities)
            {
                var lotResult = BuildLots(kvp.Key, kvp.Value, records);
                results.Add(lotResult);
            }

            return results;
        }

        /// <summary>
        /// 四捨五入到指定微調值
        /// </summary>
        private static double RoundToStep(double value, double step)
        {
            // Math.Round rounds half to even, so a value exactly halfway between steps goes to the
            // even multiple.
            return step == 0 ? value : Math.Round(value / step) * step;
        }

        /// <summary>
        /// 從字串解析比率
        /// </summary>
        private static double ParseRate(string text)
        {
            // Null is treated as empty and the Messages.Eg() string is removed. When the
            // Messages.wQ() marker was present, the parsed value is divided by 100, so "7" with
            // the marker gives 0.07. Unparseable text gives 0.
            text = (text ?? Resources.Messages.s()).Trim().Replace(Resources.Messages.Eg(), Resources.Messages.s());
            var hasMarker = text.Contains(Resources.Messages.wQ());
            text = text.Replace(Resources.Messages.wQ(), Resources.Messages.s());
            if (!NumberConverter.TryParseLoose(text, out var value)) return 0;
            return hasMarker ? value / 100d : value;
        }

        /// <summary>
        /// 從字串中解析出數量
        /// </summary>
        private static double ParseQuantity(string text)
        {
            // The whole text is tried first. Only when that fails is the part before the first '/'
            // handed to the NumberConverter.ParseLoose.
            text = text?.Trim();
            if (string.IsNullOrEmpty(text)) return 0;
            
            // 直接嘗試解析（已是純數字）
            if (NumberConverter.TryParseLoose(text, out var result))
                return result;

            // 處理 "XX/YY" 格式（例如 "18/R"）
            var slash = text.IndexOf('/');
            return NumberConverter.ParseLoose(slash >= 0 ? text.Substring(0, slash) : text);
        }

        /// <summary>
        /// Copied into the list by value. Only the date and lotId are read for sorting, and the
        /// quantity and price for allocation.
        /// </summary>
        private struct LotEntry
        {
            public DateTime date;
            public string lotId;
            public double quantity;
            public double price;
            public string quantityText;
        }

        /// <summary>
        /// Total counts every matching e(), including settings records, so it can exceed what the
        /// lots alone could supply.
        /// </summary>
        public class LotResult
        {
            private string key;
            private double total;
            private double requested;
            private double allocated;
            private double unallocated;
            private List<LotAllocation> allocations = [];

            public string Key()
            {
                return key;
            }

            public void Key(string value)
            {
                key = value;
            }

            public double Total()
            {
                return total;
            }

            public void Total(double value)
            {
                total = value;
            }

            public double Requested()
            {
                return requested;
            }

            public void Requested(double value)
            {
                requested = value;
            }

            public double Allocated()
            {
                return allocated;
            }

            public void Allocated(double value)
            {
                allocated = value;
            }

            public double Unallocated()
            {
                return unallocated;
            }

            public void Unallocated(double value)
            {
                unallocated = value;
            }

            public List<LotAllocation> Allocations()
            {
                return allocations;
            }

            public void Allocations(List<LotAllocation> value)
            {
                allocations = value;
            }
        }

        /// <summary>
        /// One slice of one lot. Price is rounded to 2 places, and TaxRate is the same for every
        /// slice in a result.
        /// </summary>
        public class LotAllocation
        {
            private string lotId;
            private DateTime date;
            private double quantity;
            private double price;
            private string market;
            private string account;
            private double taxRate;

            public string LotId()
            {
                return lotId;
            }

            public void LotId(string value)
            {
                lotId = value;
            }

            public DateTime Date()
            {
                return date;
            }

            public void Date(DateTime value)
            {
                date = value;
            }

            public double Quantity()
            {
                return quantity;
            }

            public void Quantity(double value)
            {
                quantity = value;
            }

            public double Price()
            {
                return price;
            }

            public void Price(double value)
            {
                price = value;
            }

            public string Market()
            {
                return market;
            }

            public void Market(string value)
            {
                market = value;
            }

            public string Account()
            {
                return account;
            }

            public void Account(string value)
            {
                account = value;
            }

            public double TaxRate()
            {
                return taxRate;
            }

            public void TaxRate(double value)
            {
                taxRate = value;
            }
        }
    }
}
