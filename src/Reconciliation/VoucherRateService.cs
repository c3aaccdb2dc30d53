/*
 * Parses voucher rate text into a positive number and decides, for each order, whether those rates
 * apply. IsWithinWindow first resolves the order number, where a blank one means the active order.
 * A per-order flag stored by SetWithinWindow then decides the answer. Without that flag,
 * IsWithinWindow runs IsConsistent and caches its answer in detectionCache for 60 seconds. GetRate
 * returns ParseRate's value only for orders that pass.
 */
using Reporting2;
using System;
using System.Globalization;
using WebHost;

namespace Reconciliation
{
    public static class VoucherRateService
    {
        public const string BatchNameRateKey = "Voucher.BatchNameRate";

        /// <summary>
        /// The key is the resolved order number, compared ignoring case. The value is the UTC time
        /// of the check and its result. Entries are overwritten but never removed.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, (DateTime, bool)> detectionCache = new System.Collections.Generic.Dictionary<string, (DateTime, bool)>(System.StringComparer.OrdinalIgnoreCase);

        // Takes the part after '_' and before '/', and parses it as a positive invariant decimal; otherwise 0.
        public static double ParseRate(string rateText)
        {
            if (string.IsNullOrWhiteSpace(rateText))
            {
                return 0d;
            }
            string value = rateText.Trim();
            int underscore = value.IndexOf('_');
            if (underscore >= 0)
            {
                // Only the first '_' and the first '/' are used, so " X_12.5/3 " is reduced to
                // "12.5".
                value = value.Substring(underscore + 1);
            }
            int slash = value.IndexOf('/');
            if (slash >= 0)
            {
                value = value.Substring(0, slash);
            }
            value = value.Replace(Resources.Messages.Eg(), Resources.Messages.s()).Trim();
            // AllowDecimalPoint rejects signs and exponents, so "-2" and "1e3" give 0, as do zero
            // and unparsable text.
            if (!double.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double rate) || !(rate > 0d))
            {
                return 0d;
            }
            return rate;
        }

        // An explicit stored per-order flag wins; otherwise the detected result is cached per order for 60 seconds.
        public static bool IsWithinWindow(string orderNo = null)
        {
            orderNo = ResolveOrderNo(orderNo);
            string stored = SettingStore.GetSetting(Resources.Messages.nT(), Resources.Messages.s(), orderNo) ?? Resources.Messages.s();
            // Only the two flag values written by SetWithinWindow end the check here; any other
            // stored value falls through to detection.
            if (stored == Resources.Messages.nt())
            {
                return true;
            }
            if (stored == Resources.Messages.nU())
            {
                return false;
            }
            (DateTime, bool) cached;
            lock (detectionCache)
            {
                // An entry stored at time t is reused until just before t+60s; at exactly 60
                // seconds it is recomputed.
                if (detectionCache.TryGetValue(orderNo, out cached) && (DateTime.UtcNow - cached.Item1).TotalSeconds < 60d)
                {
                    return cached.Item2;
                }
            }
            // The lock is not held during IsConsistent, so concurrent callers for one order may
            // each run it, and the later write wins. A false from a failure is cached like any
            // other result.
            bool detected = IsConsistent(orderNo);
            lock (detectionCache)
            {
                detectionCache[orderNo] = (DateTime.UtcNow, detected);
            }
            return detected;
        }

        // Explicit per-order flag (empty order number = active order).
        public static void SetWithinWindow(bool flag, string orderNo = null)
        {
            // The new flag takes effect at once, because IsWithinWindow reads it before the cache.
            SettingStore.SetSetting(Resources.Messages.nT(), flag ? Resources.Messages.nt() : Resources.Messages.nU(), ResolveOrderNo(orderNo));
        }

        // Parsed rate, or 0 when the order is not flagged.
        public static double GetRate(string rateText, string orderNo = null)
        {
            if (!IsWithinWindow(orderNo))
            {
                return 0d;
            }
            return ParseRate(rateText);
        }

        // True when at least one rated record exists and at least 60% of the rated records
        // have a parsed rate within 30% of their value.
        public static bool IsConsistent(string orderNo)
        {
            try
            {
                int matching = 0;
                int other = 0;
                foreach (FileRecord record in LedgerStore.LoadVoucherRecords(orderNo))
                {
                    // A record counts toward neither tally if its record.i() text is blank, its
                    // record.F() is not positive, or ParseRate returns 0 for it.
                    if (!string.IsNullOrWhiteSpace(record.IsBatchWiseOn) && !(record.ClosingRate <= 0d))
                    {
                        double rate = ParseRate(record.IsBatchWiseOn);
                        if (!(rate <= 0d))
                        {
                            double ratio = rate / record.ClosingRate;
                            // A rate of 9 against a record.F() of 10 gives 0.9 and matches; 14
                            // against 10 gives 1.4 and counts as other.
                            if (ratio >= 0.7 && ratio <= 1.3)
                            {
                                matching++;
                            }
                            else
                            {
                                other++;
                            }
                        }
                    }
                }
                // With 3 matching and 2 other, 3 >= 0.6 × 5 = 3, so this passes; with no rated
                // records it is false.
                return matching >= 1 && matching >= 0.6 * (matching + other);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Resources.Messages.nu(), ex);
                return false;
            }
        }

        // A blank order number falls back to the active one.
        private static string ResolveOrderNo(string orderNo)
        {
            if (!string.IsNullOrWhiteSpace(orderNo))
            {
                return orderNo.Trim();
            }
            // The result is trimmed in both branches, so cache keys and setting lookups agree.
            return (SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s()).Trim();
        }
    }
}
