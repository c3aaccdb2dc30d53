/*
 * Writes a byte count in the largest unit that keeps it at or above one: 1536 gives "1.5 KB".
 */
using System.Globalization;

namespace WebHost
{
    public static class SizeFormat
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        public static string Format(long bytes)
        {
            double size = bytes;
            int unit = 0;
            while (System.Math.Abs(size) >= 1024 && unit < Units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return (unit == 0 ? size.ToString("0", CultureInfo.InvariantCulture) : size.ToString("0.#", CultureInfo.InvariantCulture)) + " " + Units[unit];
        }

    }
}
