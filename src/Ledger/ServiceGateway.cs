/*
 * Posts text requests over HTTP to a settable service URL and returns the decoded reply.
 * SendMonitored treats requests carrying a marker as busy, counting them and stamping their start
 * and end times for IsRecentlyBusy. It then calls PostWithRetry, which makes up to two attempts,
 * retries only refused connections and logs each failure through LogError. IsEndpointReachable
 * separately probes the URL's host and port with raw TCP connections. All state is static and
 * shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;

namespace Ledger
{
    public static class ServiceGateway
    {
        public const string LocalServiceUrl = "http://localhost:9000";
        private const int MaxAttempts = 2;
        private const int RetryDelayMilliseconds = 1000;
        /// <summary>
        /// The client itself never times out; each request gets its own limit through the
        /// CancellationTokenSource in PostWithRetry.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan LongTimeout = TimeSpan.FromSeconds(100);
        public static readonly TimeSpan ReachabilityTimeout = TimeSpan.FromSeconds(2);
        private static string serviceUrl = StringTable.abs();
        private static int busyCalls;
        /// <summary>
        /// UTC ticks stamped when a tracked request starts and again when it ends. The value is
        /// zero until the first such request, which makes IsRecentlyBusy report idle.
        /// </summary>
        private static long lastBusyTicks;

        public static string ServiceUrl
        {
            get { return serviceUrl; }
            set { serviceUrl = value; }
        }

        public static string SendWithDefaultTimeout(string request)
        {
            return SendMonitored(request, DefaultTimeout);
        }

        public static string SendMonitored(string request, TimeSpan timeout)
        {
            // Only requests containing the apu marker, compared ignoring case, are tracked; a null
            // request never is.
            bool tracked = request != null && request.IndexOf(StringTable.apu(), StringComparison.OrdinalIgnoreCase) >= 0;
            if (tracked)
            {
                Interlocked.Increment(ref busyCalls);
                lastBusyTicks = DateTime.UtcNow.Ticks;
            }
            try
            {
                return PostWithRetry(request, timeout);
            }
            finally
            {
                // The end is stamped in finally, so a failed request still restarts the busy
                // window.
                if (tracked)
                {
                    lastBusyTicks = DateTime.UtcNow.Ticks;
                    Interlocked.Decrement(ref busyCalls);
                }
            }
        }

        /// <summary>
        /// Returns false only when name lookup succeeds and no address accepts a TCP connection
        /// within the timeout. A bad URL, a failed lookup, an empty address list or any other error
        /// counts as reachable.
        /// </summary>
        public static bool IsEndpointReachable(TimeSpan timeout)
        {
            try
            {
                Uri endpoint = new Uri(ServiceUrl);
                int port = endpoint.Port;
                return Task.Run(async delegate
                {
                    using (var cancellation = new CancellationTokenSource(timeout))
                    {
                        IPAddress[] addresses;
                        try
                        {
                            addresses = await Dns.GetHostAddressesAsync(endpoint.Host);
                        }
                        catch
                        {
                            return true;
                        }
                        if (addresses.Length == 0) return true;
                        // All addresses are tried at once. The first success cancels the rest, and
                        // a failed attempt is dropped so the wait continues with those still
                        // pending.
                        var attempts = addresses.Select(address => TryConnectAsync(address, port, cancellation.Token)).ToList();
                        while (attempts.Count > 0)
                        {
                            var finished = await Task.WhenAny(attempts);
                            if (await finished)
                            {
                                cancellation.Cancel();
                                return true;
                            }
                            attempts.Remove(finished);
                        }
                        return false;
                    }
                }).GetAwaiter().GetResult();
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Any failure, including cancellation when the reachability timeout runs out, reports
        /// false; the socket is disposed either way.
        /// </summary>
        private static async Task<bool> TryConnectAsync(IPAddress address, int port, CancellationToken token)
        {
            using (var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
            {
                try
                {
                    await socket.ConnectAsync(new IPEndPoint(address, port), token);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        public static bool IsRecentlyBusy(TimeSpan window)
        {
            if (Volatile.Read(ref busyCalls) > 0) return true;
            // With a 30-second window and the last tracked request ending 10 seconds ago this
            // returns true; with the request ending 40 seconds ago it returns false.
            return DateTime.UtcNow.Ticks - Interlocked.Read(ref lastBusyTicks) < window.Ticks;
        }

        private static string PostWithRetry(string request, TimeSpan timeout)
        {
            bool otherFailure = false;
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                try
                {
                    var content = new StringContent(request, Encoding.Unicode, StringTable.apV());
                    using (var cancellation = new CancellationTokenSource(timeout))
                    {
                        // The blocking .Result wraps failures in AggregateException, which is why
                        // IsConnectionRefused unwraps one level.
                        var response = httpClient.PostAsync(ServiceUrl, content, cancellation.Token).Result;
                        response.EnsureSuccessStatusCode();
                        var body = response.Content.ReadAsByteArrayAsync(cancellation.Token).Result;
                        // The reply is read as UTF-16 when the apv header equals the expected
                        // value or the charset contains the apW marker, and as UTF-8 otherwise.
                        var isUnicode = string.Equals(GetHeaderValue(response, StringTable.apv()), StringTable.DecodedString280(), StringComparison.OrdinalIgnoreCase) || !((response.Content.Headers.ContentType?.CharSet ?? StringTable.DecodedString35()).IndexOf(StringTable.apW(), StringComparison.OrdinalIgnoreCase) < 0);
                        return (isUnicode ? Encoding.Unicode : Encoding.UTF8).GetString(body);
                    }
                }
                catch (Exception ex)
                {
                    LogError(StringTable.apw() + attempt + StringTable.CachedString491() + MaxAttempts, ex);
                    // Only refused connections are retried. A timeout, a non-success status or any
                    // other error ends the loop at once and leads to the general exception below.
                    if (!IsConnectionRefused(ex))
                    {
                        otherFailure = true;
                        break;
                    }
                    // A one-second pause comes between attempts, never after the last one.
                    if (attempt < MaxAttempts) Thread.Sleep(RetryDelayMilliseconds);
                }
            }
            // When every attempt was refused, the caller gets ServiceUnavailableException naming
            // the endpoint. Otherwise the message states the timeout truncated to whole units, so
            // 10 minutes reads as 10 and 100 seconds reads as 1 minute.
            if (!otherFailure) throw new ServiceUnavailableException(StringTable.apX() + MaxAttempts.ToString() + StringTable.apx() + DescribeEndpoint());
            throw new Exception(StringTable.apY() + (timeout.TotalMinutes >= 1 ? ((int)timeout.TotalMinutes).ToString() + StringTable.apZ() : ((int)timeout.TotalSeconds).ToString() + StringTable.apy()) + StringTable.apz());
        }

        private static bool IsConnectionRefused(Exception error)
        {
            var aggregate = error as AggregateException;
            // Only an AggregateException holding exactly one inner exception is unwrapped.
            if (aggregate != null && aggregate.InnerExceptions.Count == 1) error = aggregate.InnerExceptions[0];
            return error is HttpRequestException && error.InnerException is SocketException;
        }

        /// <summary>
        /// Returns the first value of the named header, trimmed, looked up in the response headers
        /// and then the content headers, or DecodedString35 when it is absent.
        /// </summary>
        private static string GetHeaderValue(HttpResponseMessage response, string name)
        {
            if (response.Headers.TryGetValues(name, out IEnumerable<string> values))
            {
                foreach (var value in values)
                {
                    return value?.Trim() ?? StringTable.DecodedString35();
                }
            }
            if (response.Content.Headers.TryGetValues(name, out IEnumerable<string> contentValues))
            {
                foreach (var value in contentValues)
                {
                    return value?.Trim() ?? StringTable.DecodedString35();
                }
            }
            return StringTable.DecodedString35();
        }

        public static string DescribeEndpoint()
        {
            return StringTable.aQA() + ServiceUrl + StringTable.aQa();
        }

        public static void LogError(string message, Exception error)
        {
            // Any failure while logging is swallowed, so logging cannot replace the error being
            // reported.
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.aQB());
                Directory.CreateDirectory(folder);
                string logFile = Path.Combine(folder, StringTable.aQb());
                // Once the log passes 100000 bytes it is moved to a backup name, replacing any
                // earlier backup, and a new file starts.
                if (File.Exists(logFile) && new FileInfo(logFile).Length > 100000) File.Move(logFile, logFile + StringTable.aQC(), true);
                string format = StringTable.aQc();
                // The arguments are, in order, the UTC time, the message, the exception type name,
                // the exception message and a newline.
                string entry = string.Format(format, DateTime.UtcNow, message, error.GetType().Name, error.Message, Environment.NewLine);
                File.AppendAllText(logFile, entry, Encoding.UTF8);
            }
            catch { }
        }

        public static string PostLines(string header, string[] lines, int first, int last)
        {
            var builder = new StringBuilder();
            // Sends lines first through last inclusive, so first 2 and last 4 send three lines;
            // last must be below the array length.
            for (int index = first; index <= last; index++) builder.AppendLine(lines[index]);
            return SendWithDefaultTimeout(TextHelper.WrapValue(header, builder.ToString()));
        }

        /// <summary>
        /// Thrown only when every attempt was refused, which lets callers tell an absent service
        /// apart from other failures.
        /// </summary>
        public sealed class ServiceUnavailableException : Exception
        {
            public ServiceUnavailableException(string message) : base(message) { }
        }
    }
}
