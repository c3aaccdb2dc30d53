/*
 * Supplies the assembly version strings, maps primary service hosts to their fallback hosts,
 * builds HttpClients and gives a build label. Every HttpClient from CreateHttpClient sends through
 * ThrottleRetryHandler, which calls MapToAppHost on each request. Those handlers share one static
 * deadline. A transport failure against a primary host sets that deadline, and until it passes
 * every handler in the process sends primary-host requests straight to the fallback host.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;

namespace Ledger;

internal static class AppVersion
{
    /// <summary>
    /// ToString(3) keeps major.minor.build. An assembly without a version gives an empty string.
    /// </summary>
    public static readonly string ShortVersion = typeof(AppVersion).Assembly.GetName().Version?.ToString(3) ?? string.Empty;
    public static readonly string FullVersion = typeof(AppVersion).Assembly.GetName().Version?.ToString() ?? string.Empty;
}

public static class ServiceEndpoints
{
    public const string ProductionBaseUrl = "https://primary.example";
    public const string AppBaseUrl = "https://app.primary.example";

    private const string ProductionDomain = "primary.example";
    private const string LocalDomain = "app.primary.example";
    private const string CentralAppDomain = "fallback.example";
    private const string CentralPaymentDomain = "app.fallback.example";

    internal static Uri MapToAppHost(Uri uri)
    {
        if (uri == null || !uri.IsAbsoluteUri)
        {
            return null;
        }

        var host = uri.Host.ToLowerInvariant();
        var targetHost = host == ProductionDomain || host == $"www.{ProductionDomain}" ? CentralAppDomain
            : host == LocalDomain ? CentralPaymentDomain
            : null;
        if (targetHost == null)
        {
            return null;
        }

        return new UriBuilder(uri) { Host = targetHost }.Uri;
    }

    /// <summary>
    /// The caller owns the returned client, which wraps ThrottleRetryHandler around a plain
    /// HttpClientHandler.
    /// </summary>
    public static HttpClient CreateHttpClient(TimeSpan timeout)
    {

        // The request timeout applies to the whole exchange (net48's handler has no separate connect timeout).
        var handler = new ThrottleRetryHandler(new HttpClientHandler());
        var client = new HttpClient(handler);

        client.Timeout = timeout;
        return client;
    }

}

/// <summary>
/// A DelegatingHandler that, once a request to a primary host fails at the transport level,
/// retries it against the equivalent fallback host and sends straight to the fallback host
/// for a while afterwards.
///
/// Large or unsized request bodies are deliberately not buffered here, so such requests are
/// not replayed against the fallback host.
/// </summary>
internal sealed class ThrottleRetryHandler : DelegatingHandler
{
    /// <summary>
    /// 4 MiB, that is 4,194,304 bytes. Only bodies of known length up to this size are buffered so
    /// they can be sent twice.
    /// </summary>
    private const long MaxBufferedRequestBytes = 4 * 1024 * 1024;
    private static readonly TimeSpan RetryWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// A single value for the whole process, holding UTC ticks until which primary-host requests go
    /// to the fallback host. It starts at zero, so the window is closed until a failure is
    /// recorded. Interlocked keeps the 64-bit reads and writes whole.
    /// </summary>
    private static long _calletorFailedUntilUtcTicks;

    public ThrottleRetryHandler(HttpMessageHandler innerHandler) : base(innerHandler)
    {
    }

    private static bool UseFallbackDomain() =>
        DateTime.UtcNow.Ticks < Interlocked.Read(ref _calletorFailedUntilUtcTicks);

    /// <summary>
    /// Each failure restarts the window, so a failure at time T keeps the fallback in use until T
    /// plus 10 minutes.
    /// </summary>
    private static void RecordCalletorFailure(Uri requestUri, Exception ex)
    {
        Interlocked.Exchange(ref _calletorFailedUntilUtcTicks, DateTime.UtcNow.Add(RetryWindow).Ticks);
        ServiceGateway.LogError("Http.CalletorHostFallback." + requestUri.Host, ex);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var foreignUri = ServiceEndpoints.MapToAppHost(request.RequestUri);
        if (foreignUri == null)
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        // While the window is open, the original request is rewritten in place and sent once, with
        // no attempt against the primary host.
        if (UseFallbackDomain())
        {
            request.RequestUri = foreignUri;
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        var contentLength = request.Content?.Headers.ContentLength;
        // For an unknown or oversized body, the request goes out once without buffering. A
        // transport failure still opens the window for later requests, but this request's
        // exception is rethrown.
        if (request.Content != null && (!contentLength.HasValue || contentLength.Value > MaxBufferedRequestBytes))
        {
            try
            {
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsTransportError(ex) && !cancellationToken.IsCancellationRequested)
            {
                RecordCalletorFailure(request.RequestUri, ex);
                throw;
            }
        }

        byte[] requestBytes = null;
        if (request.Content != null)
        {
            // The body is read once so both attempts can send the same bytes.
            requestBytes = await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        }

        try
        {
            // A clone is sent, so the original request stays unsent and is never reused across
            // attempts.
            return await base.SendAsync(CloneRequest(request, request.RequestUri, requestBytes), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsTransportError(ex) && !cancellationToken.IsCancellationRequested)
        {
            // The exception is swallowed here, and control falls through to one attempt on the
            // fallback host.
            RecordCalletorFailure(request.RequestUri, ex);
        }

        // This second attempt has no catch, so its errors reach the caller.
        return await base.SendAsync(CloneRequest(request, foreignUri, requestBytes), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// TaskCanceledException derives from OperationCanceledException, so the last test alone would
    /// also match it.
    /// </summary>
    private static bool IsTransportError(Exception ex) =>
        ex is HttpRequestException || ex is TaskCanceledException || ex is OperationCanceledException;

    /// <summary>
    /// Copies the method, version, request headers, Properties and, when bytes are given, a new
    /// body with the original content headers.
    /// </summary>
    private static HttpRequestMessage CloneRequest(
        HttpRequestMessage request,
        Uri requestUri,
        byte[] requestBytes)
    {
        var clone = new HttpRequestMessage(request.Method, requestUri)
        {
            Version = request.Version,
        };

        foreach (var header in request.Headers)
        {
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        if (requestBytes != null)
        {
            clone.Content = new ByteArrayContent(requestBytes);
            foreach (var header in request.Content.Headers)
            {
                // Content-Length is skipped because ByteArrayContent sets it from the array
                // length.
                if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
        }

        foreach (var option in request.Properties)
        {
            clone.Properties[option.Key] = option.Value;
        }

        return clone;
    }
}

public static class PlatformInfo
{
    public static bool AlwaysTrue() => true;

    public static bool AlwaysFalse() => false;

    public static string GetBuildLabel()
    {
        // Uses StringTable.DecodedString35() when WindowTitle returns null or throws.
        try { return global::App.Accounting.AppMode.WindowTitle() ?? StringTable.DecodedString35(); }
        catch { return StringTable.DecodedString35(); }
    }
}
