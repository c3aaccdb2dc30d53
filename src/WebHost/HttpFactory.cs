/*
 * Creates the HTTP clients the program's services use, each with its own timeout, and names the
 * second host a service address falls back to.
 */
using System;
using System.Net.Http;

namespace WebHost
{
    public static class HttpFactory
    {
        public static HttpClient Create(TimeSpan timeout) => new HttpClient { Timeout = timeout };

        // The service's second host, as the sidebar's ServiceEndpoints.MapToAppHost names it: the
        // primary site and its app host each have a fallback host. Any other address has none.
        public static Uri GetFallbackUri(Uri uri)
        {
            string host = uri != null && uri.IsAbsoluteUri ? uri.Host.ToLowerInvariant() : null;
            string fallback = host == "primary.example" || host == "www.primary.example" ? "fallback.example"
                : host == "app.primary.example" ? "app.fallback.example"
                : null;
            return fallback == null ? null : new UriBuilder(uri) { Host = fallback }.Uri;
        }
    }
}
