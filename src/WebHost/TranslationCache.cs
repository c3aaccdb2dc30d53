/*
 * The exact ledger names a company's books hold, keyed by the plain names the program shows, so
 * requests to the accounting package carry the names as the books spell them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebHost
{
    public static class TranslationCache
    {
        private static readonly Dictionary<string, Dictionary<string, string>> Names = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public static void LoadTranslations(string company, List<(string, string)> pairs)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach ((string shown, string exact) in pairs ?? new List<(string, string)>())
                if (!string.IsNullOrWhiteSpace(shown) && !string.IsNullOrEmpty(exact)) map[shown.Trim()] = exact;
            lock (Names) Names[company ?? string.Empty] = map;
        }

        // The exact name for the company, escaped for a request; an unknown name is used as given.
        public static string TranslateDecoded(string company, string name)
        {
            string exact = null;
            lock (Names)
                if (name != null && Names.TryGetValue(company ?? string.Empty, out var map)) map.TryGetValue(name.Trim(), out exact);
            return ColumnFormatter.C(exact ?? name);
        }

        // Puts every known exact name in place of its shown name where it stands as an element's
        // whole value.
        public static string ReplaceTranslations(string request)
        {
            if (string.IsNullOrEmpty(request)) return request;
            List<KeyValuePair<string, string>> pairs;
            lock (Names) pairs = Names.Values.SelectMany(map => map).Where(pair => pair.Key != pair.Value).ToList();
            foreach (var pair in pairs)
                request = request.Replace(">" + ColumnFormatter.C(pair.Key) + "<", ">" + ColumnFormatter.C(pair.Value) + "<");
            return request;
        }
    }
}
