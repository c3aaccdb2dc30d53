/*
 * Sends request strings to the server at BaseUrl by HTTP POST and returns the decoded reply,
 * retrying once only after a connection failure. GetPage and GetPageWithinTimeout wrap PostRequest
 * with counters for in-flight and marked requests, which IsBusy and IsRecentlyActive read from any
 * thread through Interlocked and Volatile. Outcomes go out through StatusChanged, ResponseReceived
 * and ErrorLogged, whose handler exceptions are always swallowed, and LogError also appends to a
 * size-capped file. NormalizeUrl turns typed addresses into an absolute http or https base without
 * query or trailing slash, and IsServerReachable probes BaseUrl with raw TCP connects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Reporting2;
namespace WebHost; 

public static class PageFetcher
{
    public enum ServerStatus { Available, Degraded, Unavailable }

    /// <summary>
    /// Each thread has its own copy; while it is true on a thread, marked requests made there still
    /// count as in flight but leave the last-activity time unchanged.
    /// </summary>
    [System.ThreadStatic]
    public static bool IsTimestampFrozen;
    public const string DefaultBaseUrl = "http://localhost:9000";

    private const int MaxAttempts = 2;
    private const int RetryDelayMilliseconds = 1000;
    /// <summary>
    /// Timeout is disabled on the shared client so the per-call CancellationTokenSource in
    /// PostRequest alone limits each attempt, allowing waits such as DefaultCacheTimeout that
    /// exceed the client's usual 100-second limit.
    /// </summary>
    private static readonly System.Net.Http.HttpClient httpClient = new()
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan
    };

    public static readonly System.TimeSpan DefaultCacheTimeout = System.TimeSpan.FromMinutes(10);
    public static readonly System.TimeSpan LongTimeout = System.TimeSpan.FromSeconds(100);
    /// <summary>
    /// Starting value comes from a resource string; the BaseUrl setter stores any assigned value as
    /// given, without calling NormalizeUrl.
    /// </summary>
    private static string baseUrl = Resources.Messages.BCI();

    /// <summary>
    /// Number of marked requests now in flight; together with lastTrackedActivityTicks it is read
    /// by IsRecentlyActive.
    /// </summary>
    private static int trackedRequests;
    /// <summary>
    /// UTC ticks of the last start or finish of a marked request; zero until the first one, so
    /// IsRecentlyActive is then false unless one is running.
    /// </summary>
    private static long lastTrackedActivityTicks;
    public static readonly System.TimeSpan ProbeTimeout = System.TimeSpan.FromSeconds(2);
    /// <summary>
    /// Counts every request inside GetPageWithinTimeout, marked or not; IsBusy reports whether it
    /// is above zero.
    /// </summary>
    private static int pendingRequests;

    public static event System.Action<ServerStatus> StatusChanged;
    public static event System.Action<string, string> ResponseReceived;
    public static event System.Action<string, System.Exception> ErrorLogged;

    /// <summary>
    /// Thrown by PostRequest only when both attempts failed with connection errors.
    /// </summary>
    public sealed class RetryExhaustedException : System.Exception
    {
        public RetryExhaustedException(string message) : base(message)
        {
        }
    }

    public static string BaseUrl
    {
        get { return baseUrl; }
        set { baseUrl = value; }
    }

    /// <summary>
    /// Returns null when the text cannot become an absolute http or https URI with a non-empty host
    /// free of spaces, or when the BHn pattern matches; empty or whitespace input gives the BCI
    /// resource value instead.
    /// </summary>
    public static string NormalizeUrl(string url)
    {
        string text = (url ?? Resources.Messages.s()).Trim();
        if (text.Length == 0)
        {
            return Resources.Messages.BCI();
        }

        // Tested before trailing slashes are removed; when this pattern matches, no prefix is
        // added and the port is never forced.
        bool portExplicit = System.Text.RegularExpressions.Regex.IsMatch(text, Resources.Messages.BHM());
        text = text.TrimEnd('/');
        if (!portExplicit)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(text, Resources.Messages.BHm()))
            {
                text = Resources.Messages.BHN() + text;
            }

            if (System.Text.RegularExpressions.Regex.IsMatch(text, Resources.Messages.BHn()))
            {
                return null;
            }

            // Added to every input that did not match the BHM pattern, after the optional BHN
            // prefix, so Uri.TryCreate sees the combined text.
            text = Resources.Messages.aqr() + text;
        }

        if (!System.Uri.TryCreate(text, System.UriKind.Absolute, out System.Uri uri) ||
            string.IsNullOrEmpty(uri.Host) ||
            ((uri.Scheme != System.Uri.UriSchemeHttp) && (uri.Scheme != System.Uri.UriSchemeHttps)) ||
            uri.Host.Contains(' '))
        {
            return null;
        }

        bool hostExplicit = System.Text.RegularExpressions.Regex.IsMatch(text, Resources.Messages.BHO());
        // Only when neither BHM nor BHO matched is the port set to 9000, the port of
        // DefaultBaseUrl; otherwise the port parsed from the text, or the scheme default, stays.
        if (!portExplicit && !hostExplicit)
        {
            uri = new System.UriBuilder(uri) { Port = 9000 }.Uri;
        }

        // GetLeftPart(Path) keeps scheme, host, port and path but drops query and fragment, and
        // the trim then removes a trailing slash left on the path.
        return uri.GetLeftPart(System.UriPartial.Path).TrimEnd('/');
    }

    public static string GetPage(string request)
    {
        // Uses the ten-minute DefaultCacheTimeout for each attempt.
        return GetPageWithinTimeout(request, DefaultCacheTimeout);
    }

    public static string GetPageWithinTimeout(string request, System.TimeSpan timeout)
    {
        // Requests containing the BHo marker are marked: their translations are replaced and they
        // are counted in trackedRequests.
        bool flag = (request != null) &&
                    (request.IndexOf(Resources.Messages.BHo(), System.StringComparison.OrdinalIgnoreCase) >= 0);
        if (flag)
        {
            try
            {
                request = TranslationCache.ReplaceTranslations(request);
            }
            catch (System.Exception ex)
            {
                // A failed replacement is logged and the request is sent unchanged.
                LogError(Resources.Messages.BHP(), ex);
            }
        }

        if (flag)
        {
            System.Threading.Interlocked.Increment(ref trackedRequests);
            // The time is stamped at start and again at finish, so IsRecentlyActive measures its
            // window from when the last marked request ended.
            if (!IsTimestampFrozen)
            {
                System.Threading.Interlocked.Exchange(ref lastTrackedActivityTicks, System.DateTime.UtcNow.Ticks);
            }
        }

        System.Threading.Interlocked.Increment(ref pendingRequests);
        try
        {
            return PostRequest(request, timeout);
        }
        finally
        {
            System.Threading.Interlocked.Decrement(ref pendingRequests);
            if (flag)
            {
                if (!IsTimestampFrozen)
                {
                    System.Threading.Interlocked.Exchange(ref lastTrackedActivityTicks, System.DateTime.UtcNow.Ticks);
                }

                System.Threading.Interlocked.Decrement(ref trackedRequests);
            }
        }
    }

    public static bool IsBusy
    {
        get { return System.Threading.Volatile.Read(ref pendingRequests) > 0; }
    }

    /// <summary>
    /// Handler exceptions are swallowed so a failing subscriber cannot turn a successful post into
    /// a failure.
    /// </summary>
    private static void OnStatusChanged(ServerStatus status)
    {
        try
        {
            StatusChanged?.Invoke(status);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Blocks the caller until DNS lookup and TCP connects finish or timeout elapses, one token
    /// covering both steps. DNS failure, an empty address list, or any exception such as an
    /// unparsable BaseUrl all yield true; false comes only when every resolved address refuses or
    /// times out.
    /// </summary>
    public static bool IsServerReachable(System.TimeSpan timeout)
    {
        try
        {
            System.Uri uri = new System.Uri(BaseUrl);
            // Uri.Port gives the scheme's default port, 80 for http or 443 for https, when the URL
            // names none.
            int port = uri.Port;
            return System.Threading.Tasks.Task.Run(async delegate ()
            {
                using System.Threading.CancellationTokenSource timeoutCts = new System.Threading.CancellationTokenSource(timeout);
                System.Net.IPAddress[] array;
                try
                {
                    array = await System.Net.Dns.GetHostAddressesAsync(uri.Host).WaitAsync(timeoutCts.Token);
                }
                catch
                {
                    return true;
                }

                if (array.Length == 0)
                {
                    return true;
                }

                // One connect attempt per resolved address starts at once; each reports false
                // instead of throwing.
                List<System.Threading.Tasks.Task<bool>> tasks = array.Select(async delegate (System.Net.IPAddress ip)
                    {
                        try
                        {
                            using System.Net.Sockets.Socket socket = new(ip.AddressFamily,
                                System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                            await socket.ConnectAsync(new System.Net.IPEndPoint(ip, port), timeoutCts.Token);
                            return true;
                        }
                        catch
                        {
                            return false;
                        }
                    }).ToList();

                // Awaits whichever attempt ends first; a success cancels the token so the
                // remaining connects stop, and a failure is removed and the loop waits on the
                // rest.
                while (tasks.Count > 0)
                {
                    System.Threading.Tasks.Task<bool> task = await System.Threading.Tasks.Task.WhenAny(tasks);
                    if (await task)
                    {
                        timeoutCts.Cancel();
                        return true;
                    }

                    tasks.Remove(task);
                }

                return false;
            }).GetAwaiter().GetResult();
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Example: with a five-second window and the last marked request ending three seconds ago, 3
    /// &lt; 5 gives true; at six seconds it gives false unless one is still running.
    /// </summary>
    public static bool IsRecentlyActive(System.TimeSpan window)
    {
        return System.Threading.Volatile.Read(ref trackedRequests) > 0 ||
               System.DateTime.UtcNow.Ticks - System.Threading.Interlocked.Read(ref lastTrackedActivityTicks) < window.Ticks;
    }

    /// <summary>
    /// Makes at most two attempts, each with its own token of the full timeout, so the total wait
    /// can reach twice timeout plus the one-second pause.
    /// </summary>
    private static string PostRequest(string request, System.TimeSpan timeout)
    {
        // Set when an attempt fails for a reason other than a refused connection; it stops the
        // retries and selects the Unavailable status and the timeout message.
        bool flag = false;
        for (int i = 1; i <= 2; i++)
        {
            try
            {
                // The body is sent as UTF-16 (Encoding.Unicode) with the BHp media type.
                System.Net.Http.StringContent content = new(request, System.Text.Encoding.Unicode, Resources.Messages.BHp());
                using System.Threading.CancellationTokenSource cts = new(timeout);
                System.Net.Http.HttpResponseMessage httpResponseMessage = httpClient.PostAsync(BaseUrl, content, cts.Token).Result;
                httpResponseMessage.EnsureSuccessStatusCode();
                byte[] buf = httpResponseMessage.Content.ReadAsByteArrayAsync(cts.Token).Result;
                // The reply is decoded as UTF-16 when the BHQ header equals the Ef value or the
                // charset contains the BHq text; otherwise as UTF-8.
                bool flag2 = string.Equals(GetHeaderValue(httpResponseMessage, Resources.Messages.BHQ()), Resources.Messages.Ef(),
                                 System.StringComparison.OrdinalIgnoreCase) ||
                             (httpResponseMessage.Content.Headers.ContentType?.CharSet ?? Resources.Messages.s()).IndexOf(
                                 Resources.Messages.BHq(), System.StringComparison.OrdinalIgnoreCase) >= 0;
                string text = (flag2 ? System.Text.Encoding.Unicode : System.Text.Encoding.UTF8).GetString(buf);
                OnStatusChanged(ServerStatus.Available);
                // ResponseReceived fires only for requests carrying the BHR or BHo marker, and its
                // handler errors are ignored.
                if (request.IndexOf(Resources.Messages.BHR(), System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    request.IndexOf(Resources.Messages.BHo(), System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        ResponseReceived?.Invoke(request, text);
                    }
                    catch
                    {
                    }
                }

                return text;
            }
            catch (System.Exception ex)
            {
                LogError(
                    new System.Text.StringBuilder().Append(Resources.Messages.BHr()).Append(i)
                        .Append(Resources.Messages.gr()).Append(2).ToString(),
                    ex);
                // Only an HttpRequestException caused by a SocketException is retried; a timeout
                // surfaces as a cancellation and ends the loop at once.
                if (!IsConnectionFailure(ex))
                {
                    flag = true;
                    break;
                }

                // The pause happens only between attempts, never after the last one.
                if (i < 2)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        // Reached only after failure: two connection failures give Degraded and
        // RetryExhaustedException, any other error gives Unavailable and a generic exception.
        OnStatusChanged(flag ? ServerStatus.Unavailable : ServerStatus.Degraded);
        if (!flag)
        {
            throw new RetryExhaustedException(Resources.Messages.BHS() + 2 + Resources.Messages.BHs() + DescribeBaseUrl());
        }

        // The timeout is shown in whole minutes from one minute up, else whole seconds: 10 minutes
        // gives 10, 90 seconds gives 1 minute, 30 seconds gives 30.
        throw new System.Exception(Resources.Messages.BHT() +
                                   ((timeout.TotalMinutes >= 1.0)
                                       ? ((int)timeout.TotalMinutes + Resources.Messages.BHt())
                                       : ((int)timeout.TotalSeconds + Resources.Messages.ahA())) + Resources.Messages.BHU());
    }

    private static bool IsConnectionFailure(System.Exception exception)
    {
        // Blocking on .Result wraps failures in AggregateException, so a single inner exception is
        // unwrapped before the check.
        if (exception is System.AggregateException ex && ex.InnerExceptions.Count == 1)
        {
            exception = ex.InnerExceptions[0];
        }

        return exception is System.Net.Http.HttpRequestException && exception.InnerException is System.Net.Sockets.SocketException;
    }

    /// <summary>
    /// Looks in the response headers first, then the content headers, and returns the first value
    /// trimmed; a missing header yields the s value.
    /// </summary>
    private static string GetHeaderValue(System.Net.Http.HttpResponseMessage response, string name)
    {
        if (response.Headers.TryGetValues(name, out var values))
        {
            foreach (string item in values)
            {
                return item?.Trim() ?? Resources.Messages.s();
            }
        }

        if (response.Content.Headers.TryGetValues(name, out var values2))
        {
            foreach (string item2 in values2)
            {
                return item2?.Trim() ?? Resources.Messages.s();
            }
        }

        return Resources.Messages.s();
    }

    public static string DescribeBaseUrl()
    {
        return Resources.Messages.BHu() + BaseUrl + Resources.Messages.BHV();
    }

    /// <summary>
    /// Subscribers are notified before the file write, and failures in either step are swallowed so
    /// logging never throws to the caller.
    /// </summary>
    public static void LogError(string message, System.Exception exception)
    {
        try
        {
            ErrorLogged?.Invoke(message, exception);
        }
        catch
        {
        }

        try
        {
            string folderPath = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                Resources.Messages.BHv());
            System.IO.Directory.CreateDirectory(folderPath);
            string text = System.IO.Path.Combine(folderPath, Resources.Messages.BHW());
            // Once the log passes 100000 bytes it is renamed with the BCO suffix, overwriting any
            // earlier renamed file, so at most one older log is kept and a new one starts.
            if (System.IO.File.Exists(text) && new System.IO.FileInfo(text).Length > 100000)
            {
                System.IO.File.Move(text, text + Resources.Messages.BCO(), true);
            }

            // Format arguments in order: UTC time, message, exception type name, exception
            // message, newline.
            string value = string.Format(Resources.Messages.BHw(), System.DateTime.UtcNow, message, exception.GetType().Name, exception.Message, System.Environment.NewLine);
            System.IO.File.AppendAllText(text, value, System.Text.Encoding.UTF8);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Joins scriptLines[start] through scriptLines[end] inclusive, each followed by a newline, so
    /// start 2 and end 4 take three lines and end below start takes none; indices outside the array
    /// throw. The joined text and left go through ColumnFormatter.B and the result is posted with
    /// GetPage.
    /// </summary>
    public static string ConcatLines(string left, string[] scriptLines, int start, int end)
    {
        System.Text.StringBuilder sb = new();
        for (int i = start; i <= end; i++)
        {
            sb.AppendLine(scriptLines[i]);
        }

        return GetPage(ColumnFormatter.B(left, sb.ToString()));
    }
}
