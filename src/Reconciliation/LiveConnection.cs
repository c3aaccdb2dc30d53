/*
 * Keeps one WebSocket to the backend open for the current company and turns its messages into
 * refresh requests. StartLoop runs RunLoopAsync once per process; each pass calls
 * ConnectOnceAsync, which builds the address and callbacks and hands them to ConnectSocketAsync.
 * That method tries the primary and fallback address, reads frames until the socket ends, and runs
 * RunKeepAliveAsync alongside to send pings and abort a silent or stale socket. The loop then
 * chooses the wait before the next pass from how the pass ended. isConnected and lastActivityTicks
 * are shared between the reader, the keep-alive task and callers such as RefreshScheduler.
 */
using WebHost;

namespace Reconciliation;

/// <summary>
/// Live WebSocket link to the backend. A message from the server asks for an
/// immediate refresh; the link is kept alive with a periodic ping and is
/// re-established with a growing back-off after failures.
/// </summary>
public static class LiveConnection
{
    private static int started;

    /// <summary>
    /// Set true once a socket opens and false when it ends or when the loop waits; RefreshScheduler
    /// reads it through IsConnected.
    /// </summary>
    private static volatile bool isConnected;

    /// <summary>
    /// UTC ticks of the last open or received frame; written by the reader and read by the
    /// keep-alive task, hence the Interlocked access.
    /// </summary>
    private static long lastActivityTicks;

    /// <summary>
    /// Multicast delegate changed only through the compare-and-swap loops below, so no lock is
    /// needed.
    /// </summary>
    private static System.Action statusListeners;

    /// <summary>
    /// Limits error logging in RunLoopAsync to once per hour.
    /// </summary>
    private static System.DateTime lastErrorLoggedAt = System.DateTime.MinValue;

    /// <summary>
    /// ASCII bytes of a resource string, sent as a text frame by the keep-alive task.
    /// </summary>
    private static readonly byte[] pingBytes = System.Text.Encoding.ASCII.GetBytes(Resources.Messages.ST());

    /// <summary>Whether the live socket is currently open.</summary>
    public static bool IsConnected => isConnected;

    /// <summary>
    /// Starts the background connection loop if it is not already running. Cheap to
    /// call repeatedly.
    /// </summary>
    public static void StartLoop()
    {
        // Only the first caller sees 0 and starts the loop; the flag is never reset and the loop
        // has no exit.
        if (System.Threading.Interlocked.Exchange(ref started, 1) == 1)
        {
            return;
        }

        System.Threading.Tasks.Task.Run(RunLoopAsync);
    }

    private static async System.Threading.Tasks.Task RunLoopAsync()
    {
        int failures = 0;
        while (true)
        {
            System.TimeSpan delay;
            try
            {
                (System.TimeSpan connectedFor, bool unavailable) = await ConnectOnceAsync();
                if (unavailable)
                {
                    delay = System.TimeSpan.FromMinutes(10);
                    failures = 0;
                }
                else if (connectedFor >= System.TimeSpan.FromMinutes(1))
                {
                    delay = System.TimeSpan.FromSeconds(2);
                    failures = 0;
                }
                else
                {
                    failures++;
                    delay = GetBackoff(failures);
                }
            }
            catch (System.Exception ex)
            {
                failures++;
                delay = GetBackoff(failures);
                // Back-off still grows on every exception; only the log is throttled.
                if (System.DateTime.UtcNow - lastErrorLoggedAt > System.TimeSpan.FromHours(1))
                {
                    lastErrorLoggedAt = System.DateTime.UtcNow;
                    PageFetcher.LogError(Resources.Messages.BIU(), ex);
                }
            }

            // Set again here because an exception can skip the reset inside ConnectSocketAsync.
            isConnected = false;
            await System.Threading.Tasks.Task.Delay(delay);
        }
    }

    /// <summary>Back-off before the next connect pass, capped at 120 s.</summary>
    private static System.TimeSpan GetBackoff(int attempt)
    {
        // Attempts beyond the last step are clamped to it. Example: 3 failures give steps[2] = 30
        // s; 6 failures give Min(6, 5) - 1 = 4, so 120 s. Callers always pass at least 1, because
        // failures is incremented first.
        int[] steps = new int[] { 5, 15, 30, 60, 120 };
        return System.TimeSpan.FromSeconds(System.Math.Min(120, steps[System.Math.Min(attempt, steps.Length) - 1]));
    }

    /// <summary>
    /// Connects once for the current company. Returns how long the socket stayed
    /// open and whether the backend is unavailable (no credentials or a rejected
    /// handshake).
    /// </summary>
    private static async System.Threading.Tasks.Task<(System.TimeSpan, bool)> ConnectOnceAsync()
    {
        string token = ActivationStore.GetToken();
        // Captured so the shouldStop check can tell when the company has changed; the keep-alive
        // task then aborts the socket and the next pass reconnects for the new company.
        string expectedServer = BillSyncService.GetCompanyName();

        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(expectedServer))
        {
            return (System.TimeSpan.Zero, true);
        }

        return await ConnectSocketAsync(
            new System.Uri(BillSyncService.GetBaseUrl() + Resources.Messages.BIr() + System.Uri.EscapeDataString(expectedServer)),
            token,
            () => !string.Equals(BillSyncService.GetCompanyName(), expectedServer, System.StringComparison.Ordinal),
            () =>
            {
                // A new connection resets the retry window and asks for a sync, so changes made
                // while disconnected are picked up.
                BillSyncService.ResetRetryWindow();
                RefreshScheduler.RequestRefresh();
            },
            RefreshScheduler.RequestRefresh,
            () => statusListeners?.Invoke());
    }

    public static void AddStatusListener(System.Action handler)
    {
        System.Action current;
        System.Action updated;
        // If another thread swapped the delegate between the read and the exchange, the exchange
        // returns a different value and the combine is redone on the new one.
        do
        {
            current = statusListeners;
            updated = (System.Action)System.Delegate.Combine(current, handler);
        }
        while (System.Threading.Interlocked.CompareExchange(ref statusListeners, updated, current) != current);
    }

    public static void RemoveStatusListener(System.Action handler)
    {
        System.Action current;
        System.Action updated;
        do
        {
            current = statusListeners;
            // Removing a handler that is not present leaves the delegate unchanged, and the loop
            // ends after one pass.
            updated = (System.Action)System.Delegate.Remove(current, handler);
        }
        while (System.Threading.Interlocked.CompareExchange(ref statusListeners, updated, current) != current);
    }

    /// <summary>
    /// Connects to <paramref name="uri"/> (or its fallback address) and reads frames
    /// until the socket closes. Returns how long the socket was open, or a zero
    /// duration with <c>true</c> when the server answered the handshake with an
    /// HTTP status.
    /// </summary>
    internal static async System.Threading.Tasks.Task<(System.TimeSpan, bool)> ConnectSocketAsync(System.Uri uri, string authToken, System.Func<bool> shouldStop, System.Action onOpen, System.Action onMessage, System.Action onClose = null)
    {
        System.Net.WebSockets.ClientWebSocket socket = null;
        // The fallback may be null, and that candidate is skipped.
        System.Uri[] candidates = new System.Uri[] { uri, HttpFactory.GetFallbackUri(uri) };

        for (int i = 0; i < candidates.Length; i++)
        {
            System.Uri candidate = candidates[i];
            if (candidate == null)
            {
                continue;
            }

            System.Net.WebSockets.ClientWebSocket attempt = new System.Net.WebSockets.ClientWebSocket();
            attempt.Options.SetRequestHeader(Resources.Messages.Po(), Resources.Messages.PP() + authToken);
            System.Version version = typeof(LiveConnection).Assembly.GetName().Version;
            attempt.Options.SetRequestHeader(Resources.Messages.QX(), Resources.Messages.Qx() + (version == null ? Resources.Messages.nU() : version.ToString(3)));
            // Zero turns off the built-in keep-alive, so RunKeepAliveAsync's text pings are the
            // only ones sent.
            attempt.Options.KeepAliveInterval = System.TimeSpan.Zero;
            System.Uri target = new System.UriBuilder(candidate)
            {
                Scheme = candidate.Scheme == Resources.Messages.BIS() ? Resources.Messages.BIT() : Resources.Messages.BIs()
            }.Uri;

            try
            {
                using (System.Threading.CancellationTokenSource timeout = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(15)))
                {
                    await attempt.ConnectAsync(target, timeout.Token);
                }

                socket = attempt;
                break;
            }
            // On net48 a handshake the server answered with an HTTP status fails with the response inside.
            catch (System.Net.WebSockets.WebSocketException ex) when (ex.InnerException is System.Net.WebException { Response: System.Net.HttpWebResponse })
            {
                attempt.Dispose();
                return (System.TimeSpan.Zero, true);
            }
            catch
            {
                attempt.Dispose();
                // A failure on the primary address falls through to the fallback. A failure on the
                // fallback is rethrown to RunLoopAsync, which logs it and backs off.
                if (candidate != uri)
                {
                    throw;
                }
            }
        }

        if (socket == null)
        {
            // Reached when the primary failed and the fallback was null; the caller counts this as
            // a short connection and backs off.
            return (System.TimeSpan.Zero, false);
        }

        System.DateTime connectedAt = System.DateTime.UtcNow;
        using (socket)
        using (System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource())
        {
            isConnected = true;
            System.Threading.Interlocked.Exchange(ref lastActivityTicks, System.DateTime.UtcNow.Ticks);
            onOpen();
            // Runs beside the read loop and shares the cancellation source, so the finally block
            // can stop it.
            System.Threading.Tasks.Task keepAlive = System.Threading.Tasks.Task.Run(() => RunKeepAliveAsync(socket, cancellation, shouldStop));

            try
            {
                try
                {
                    // Messages are assembled from 64-byte reads, and text stops growing once it
                    // reaches 64 characters. A message is therefore cut to under 128 characters,
                    // and any longer one cannot match the expected strings.
                    byte[] buffer = new byte[64];
                    System.Text.StringBuilder text = new System.Text.StringBuilder();
                    while (socket.State == System.Net.WebSockets.WebSocketState.Open)
                    {
                        System.Net.WebSockets.WebSocketReceiveResult result = await socket.ReceiveAsync(new System.ArraySegment<byte>(buffer), System.Threading.CancellationToken.None);
                        if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                        {
                            break;
                        }

                        // Any frame, not only a whole message, counts as activity for the
                        // keep-alive's 100 s silence check.
                        System.Threading.Interlocked.Exchange(ref lastActivityTicks, System.DateTime.UtcNow.Ticks);
                        if (text.Length < 64)
                        {
                            text.Append(System.Text.Encoding.ASCII.GetString(buffer, 0, result.Count));
                        }

                        if (result.EndOfMessage)
                        {
                            string message = text.ToString();
                            // Only this message asks for a refresh. Both this one and the second
                            // string notify status listeners.
                            if (message == Resources.Messages.ak())
                            {
                                onMessage();
                            }

                            if (message == Resources.Messages.ak() || message == Resources.Messages.BIt())
                            {
                                onClose?.Invoke();
                            }

                            text.Clear();
                        }
                    }
                }
                catch (System.Net.WebSockets.WebSocketException)
                {
                }
                catch (System.OperationCanceledException)
                {
                }
                catch (System.IO.IOException)
                {
                }
            }
            finally
            {
                // Cancelling ends the keep-alive's delay. Awaiting it before the using block
                // disposes the socket keeps it from touching a disposed socket.
                isConnected = false;
                cancellation.Cancel();
                try
                {
                    await keepAlive;
                }
                catch
                {
                }
            }
        }

        // The caller compares this duration with 1 minute to decide between a quick reconnect and
        // back-off.
        return (System.DateTime.UtcNow - connectedAt, false);
    }

    /// <summary>
    /// Pings the server every 40 s and aborts the socket when nothing was received
    /// for 100 s or <paramref name="shouldAbort"/> says the connection is stale.
    /// </summary>
    private static async System.Threading.Tasks.Task RunKeepAliveAsync(System.Net.WebSockets.ClientWebSocket socket, System.Threading.CancellationTokenSource cancellation, System.Func<bool> shouldAbort)
    {
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(40), cancellation.Token);

                // The socket is aborted after 100 s without a received frame, or when the company
                // has changed. Aborting makes the pending ReceiveAsync fail, which ends the read
                // loop.
                if (System.DateTime.UtcNow.Ticks - System.Threading.Interlocked.Read(ref lastActivityTicks) > System.TimeSpan.FromSeconds(100).Ticks || shouldAbort())
                {
                    socket.Abort();
                    return;
                }

                await socket.SendAsync(new System.ArraySegment<byte>(pingBytes), System.Net.WebSockets.WebSocketMessageType.Text, true, cancellation.Token);
            }
        }
        catch
        {
            // Any failure, including cancellation at shutdown, aborts the socket; on an already
            // closed socket this has no further effect.
            try
            {
                socket.Abort();
            }
            catch
            {
            }
        }
    }
}
