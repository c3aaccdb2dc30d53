// Declaration of the hidden-string accessor "key".GetLocalization(). The text itself is not in this
// repository: it returns an empty string.
namespace TaldeTor.Helpers
{
    internal static class StringExtensions
    {
        public static string GetLocalization(this string key) => "";
    }
}
