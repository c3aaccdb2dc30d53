/*
 * Creates the HTTP clients the program's services use, each with its own timeout.
 */
using System;
using System.Net.Http;

namespace WebHost
{
    public static class HttpFactory
    {
        public static HttpClient A(TimeSpan timeout) => new HttpClient { Timeout = timeout };

        // No second address is known for any service, so there is no fallback.
        public static Uri GetFallbackUri(Uri uri) => null;
    }
}
