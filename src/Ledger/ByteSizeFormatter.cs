/*
 * Turns a byte count into a short display string in B, KB or MB, with zero or negative input shown
 * as 0 B.
 */
using System;

namespace Ledger;

public static class ByteSizeFormatter
{
    public static string FormatBytes(long bytes)
    {
        if (bytes <= 0)
        {
            return "0 B";
        }
        if (bytes < 1024)
        {
            return bytes + " B";
        }
        if (bytes < 1024 * 1000)
        {
            return (bytes / 1024d).ToString("0.0") + " KB";
        }
        return (bytes / (1024d * 1024d)).ToString("0.00") + " MB";
    }

    /// <summary>
    /// Rounds to the nearest whole byte first, so 1023.6 becomes 1024 and formats as 1.0 KB.
    /// </summary>
    public static string FormatBytes(double bytes) => FormatBytes((long)Math.Round(bytes));
}
