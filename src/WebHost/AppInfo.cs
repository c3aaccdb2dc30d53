/*
 * The running program's version, as its assembly states it.
 */
using System.Reflection;

namespace WebHost
{
    public static class AppInfo
    {
        public static readonly string A = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? string.Empty;
        public static string Version => A;
    }
}
