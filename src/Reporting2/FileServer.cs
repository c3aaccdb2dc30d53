/*
 * Serves registered files over plain HTTP to other machines on the local network. Start2 binds the
 * first free port and starts an accept thread, and each connection then runs on its own thread.
 * That thread reads the request line and checks the method and the token prefix. It then either
 * renders the file list page or streams one file from the allow-list that AddFile fills. Describe
 * combines GetLocalAddress, the bound port and the token into the link to hand out, so it shows
 * port 0 until Start2 has bound one. Stop2 stops the listener, and the accept loop then ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;
using System.Text;
using System.Threading;
using WebHost;
using Messages = Resources.Messages;

namespace Reporting2;

/// <summary>
/// A tiny HTTP server that shares an allow-listed set of files with devices on the local
/// network. Only the registered files can be downloaded, and only through URLs that carry
/// an unguessable token.
/// </summary>
public sealed class FileServer : IDisposable
{
    /// <summary>
    /// Raised (on a worker thread) after a registered file has been fully delivered, with
    /// the bare file name that was requested.
    /// </summary>
    public event Action<string>? FileServed;

    private readonly string key;
    private TcpListener? listener;
    private Thread? acceptThread;
    /// <summary>
    /// Written by Stop2 on the caller's thread and read by the accept thread, hence volatile, so
    /// the loop sees the change.
    /// </summary>
    private volatile bool running;
    /// <summary>The TCP port the server is listening on (first free one from the start port).</summary>
    public int Port { get => port; private set => port = value; }
    private int port;
    // The unguessable token that every served URL has to start with.
    private readonly string token = CreateToken();
    /// <summary>The unguessable token embedded in the URL served to the user</summary>
    public string Token => token;
    /// <summary>
    /// Keyed by bare file name with a case-insensitive comparer, so a request for "REPORT.XLSX"
    /// finds a file registered as "report.xlsx". Two files with the same name from different
    /// folders cannot both be shared.
    /// </summary>
    private readonly Dictionary<string, FileInfo> sharedFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Creates the server</summary>
    public FileServer(string key) { this.key = key; }

    /// <summary>Shares a file. Only these file names (as registered) can ever be downloaded.</summary>
    public void AddFile(FileInfo file)
    {
        // Missing files are skipped here, and existence is checked again at request time because a
        // file can vanish after registration.
        if (file is null || !file.Exists) return;
        // Indexer assignment, so registering a second file with an equal name replaces the first
        // instead of throwing.
        sharedFiles[file.Name] = file;
    }

    /// <summary>URL of the shared-files page</summary>
    public string Describe() => $"http://{GetLocalAddress()}:{Port}/{Token}";

    /// <summary>
    /// Starts listening on the first free port among the twelve from <paramref name="startPort"/>
    /// on, on all local network addresses (so the page is reachable from other devices on the LAN).
    /// Throws if none of them can be bound.
    /// </summary>
    public void Start2(int startPort = 8088)
    {
        // Twelve candidates: with the default 8088 this tries 8088 through 8099, matching the
        // startPort + 11 in the error message.
        for (int candidate = startPort; candidate < startPort + 12; candidate++)
        {
            try
            {
                // IPAddress.Any accepts connections on every interface, not just the address
                // Describe advertises.
                listener = new TcpListener(IPAddress.Any, candidate);
                listener.Start();
                Port = candidate;
                break;
            }
            catch (SocketException)
            {
                // Reset so that, after the last failed candidate, the null check below detects
                // that nothing was bound.
                listener = null;
                continue;
            }
        }

        if (listener == null)
        {
            throw new Exception($"{Messages.aqS()}{startPort}{Messages.eT()}{startPort + 11}{Messages.Gm()}" + Messages.aqs());
        }

        running = true;
        acceptThread = new Thread(AcceptLoop)
        {
            IsBackground = true,
            Name = Messages.aqT()
        };
        acceptThread.Start();
    }

    /// <summary>Stops the server and releases the listening port</summary>
    public void Stop2()
    {
        running = false;
        // Stopping the listener makes the blocked AcceptTcpClient throw, which is what actually
        // ends AcceptLoop. Requests already in progress keep running on their own threads.
        try { listener?.Stop(); } catch { }
        listener = null;
    }

    /// <summary>Disposes (same as <see cref="Stop2"/>)</summary>
    public void Dispose() => Stop2();
    /// <summary>
    /// Accepts connections until Stop2 runs. Each client gets its own background thread, so one
    /// slow download does not block others. That thread swallows every exception and always closes
    /// the connection.
    /// </summary>
    private void AcceptLoop()
    {
        while (running)
        {
            TcpClient? client = null;
            try
            {
                client = listener!.AcceptTcpClient();
            }
            catch
            {
                // Any accept failure, including the one caused by Stop2, ends the loop for good.
                break;
            }
            new Thread(() => { try { HandleClient(client); } catch { } finally { CloseClient(client); } }) { IsBackground = true }.Start();
        }
    }

    /// <summary>Shuts down the sending side and closes the connection, ignoring errors</summary>
    private static void CloseClient(TcpClient client)
    {
        // Shutting down the send side first signals end of response to the browser before the
        // socket is closed.
        try { client.Client.Shutdown(SocketShutdown.Send); } catch { }
        try { client.Close(); } catch { }
    }

    /// <summary>Handles a single HTTP request</summary>
    private void HandleClient(TcpClient client)
    {
        // 15 s to receive the request, but 120 s per send so large downloads to slow devices are
        // not cut off; linger keeps unsent data up to 2 s after close.
        client.ReceiveTimeout = 15000;
        client.SendTimeout = 120000;
        client.LingerState = new LingerOption(true, 2);
        using var stream = client.GetStream();

        string requestLine = ReadRequestLine(stream);
        // An empty line means the peer closed or sent nothing, so no response is written.
        if (string.IsNullOrEmpty(requestLine)) return;
        string[] parts = requestLine.Split(' ');
        if (parts.Length < 2)
        {
            SendText(stream, 400, Messages.aqt());
            return;
        }

        string method = parts[0];
        // The target is unescaped before the prefix check and lookup, so "%20" in a link matches a
        // space in a registered name.
        string target = Uri.UnescapeDataString(parts[1]);
        if (!string.Equals(method, Messages.aqU(), StringComparison.OrdinalIgnoreCase))
        {
            SendText(stream, 405, Messages.aqu());
            return;
        }

        // Only URLs carrying the unguessable token are served.
        string prefix = Messages.gr() + Token;
        if (!target.StartsWith(prefix, StringComparison.Ordinal))
        {
            SendText(stream, 404, Messages.aqV());
            return;
        }

        // Example: for target prefix + "/report.xlsx?x=1", trimming slashes gives
        // "report.xlsx?x=1" and cutting at '?' gives "report.xlsx". The prefix alone, with or
        // without a trailing slash, leaves an empty name and gets the list page.
        string name = target.Substring(prefix.Length).TrimStart('/');
        int query = name.IndexOf('?');
        if (query >= 0) name = name.Substring(0, query);

        if (name.Length == 0)
        {
            WriteFileList(stream);
            return;
        }

        if (sharedFiles.TryGetValue(name, out FileInfo? file) && file.Exists)
        {
            // If the client drops mid-transfer, SendFile throws, so FileServed is raised only
            // after the whole file was written.
            SendFile(stream, file);
            try { FileServed?.Invoke(file.Name); } catch { }
            return;
        }

        SendText(stream, 404, Messages.aqV());
    }

    /// <summary>Reads the HTTP request line and headers</summary>
    private static string ReadRequestLine(NetworkStream stream)
    {
        var buffer = new StringBuilder();
        int value;
        int count = 0;
        // Reads byte by byte so nothing past the headers is consumed. It stops at a blank line
        // (CRLFCRLF or LFLF), at end of stream or after 16384 bytes.
        while (count < 16384 && (value = stream.ReadByte()) >= 0)
        {
            count++;
            buffer.Append((char)value);
            int length = buffer.Length;
            if (length >= 4 && buffer[length - 4] == '\r' && buffer[length - 3] == '\n' && buffer[length - 2] == '\r' && buffer[length - 1] == '\n') break;
            if (length >= 2 && buffer[length - 2] == '\n' && buffer[length - 1] == '\n') break;
        }

        string text = buffer.ToString();
        int lineEnd = text.IndexOf('\n');
        // Only the first line is kept. For "GET /x HTTP/1.1\r\nHost: a\r\n\r\n" it returns "GET /x
        // HTTP/1.1", and the headers are read only to drain them.
        return (lineEnd < 0 ? text : text.Substring(0, lineEnd)).TrimEnd('\r');
    }

    /// <summary>Renders the list of shared files as a simple HTML page</summary>
    private void WriteFileList(NetworkStream stream)
    {
        var html = new StringBuilder();
        html.Append(Messages.aqv());
        html.Append(Messages.aqW());
        html.Append(Messages.aqw());
        html.Append(Messages.aqX());
        html.Append(Messages.aqx());
        if (sharedFiles.Count == 0) html.Append(Messages.aqY());
        // Sorted by name so the page order is stable however files were added.
        foreach (FileInfo file in sharedFiles.Values.OrderBy(f => f.Name))
        {
            // The name is URL-escaped inside the link and separately escaped for display text, two
            // different encodings for two contexts.
            html.Append($"{Messages.aqy()}{Token}{Messages.gr()}{Uri.EscapeDataString(file.Name)}{Messages.aqZ()}{Escape(file.Name)}{Messages.aqz()}{SizeFormat.Format(file.Length)}{Messages.aPG()}{Messages.aRA()}{file.LastWriteTime:yyyy-MM-dd HH:mm}{Messages.aRB()}");
        }
        html.Append(Messages.aRb());

        Send(stream, 200, Messages.aRC(), Encoding.UTF8.GetBytes(html.ToString()));
    }

    /// <summary>Streams a file back to the browser, with a download Content-Disposition</summary>
    private static void SendFile(NetworkStream stream, FileInfo file)
    {
        // Content-Length comes from FileInfo.Length. Connection: close means the browser reads
        // exactly that many bytes and then expects the socket to end.
        string header = $"HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: {file.Length}\r\nContent-Disposition: attachment; filename=\"{file.Name}\"\r\nConnection: close\r\n\r\n";
        byte[] headerBytes = Encoding.ASCII.GetBytes(header);
        stream.Write(headerBytes, 0, headerBytes.Length);
        using var input = file.OpenRead();
        byte[] chunk = new byte[65536];
        int read;
        while ((read = input.Read(chunk, 0, chunk.Length)) > 0) stream.Write(chunk, 0, read);
    }

    /// <summary>Sends a minimal plain-text response</summary>
    private static void SendText(NetworkStream stream, int status, string text) => Send(stream, status, Messages.aRF(), Encoding.UTF8.GetBytes(text));

    /// <summary>Sends a raw response with explicit status line and content type</summary>
    private static void Send(NetworkStream stream, int status, string contentType, byte[] body)
    {
        // Every non-200 status gets the same reason phrase. Content-Length is the encoded byte
        // count, not the character count.
        byte[] header = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? Messages.aRG() : Messages.IN())}\r\nContent-Type: {contentType}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        stream.Write(header, 0, header.Length);
        stream.Write(body, 0, body.Length);
    }

    /// <summary>Best-effort: the private IPv4 address (192.168.x.x / 10.x.x.x / 172.16-31.x.x) this machine is expected to be reachable on over the LAN</summary>
    public static string GetLocalAddress()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => new { Nic = nic, Rank = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 0 : nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 1 : 2 })
                .SelectMany(entry => entry.Nic.GetIPProperties().UnicastAddresses.Select(unicast => new { entry.Rank, IP = unicast.Address }))
                .Where(candidate => candidate.IP.AddressFamily == AddressFamily.InterNetwork && IsPrivateIPv4(candidate.IP))
                .OrderBy(candidate => candidate.Rank)
                .Select(candidate => candidate.IP.ToString())
                .FirstOrDefault() ?? Messages.aRh();
        }
        catch (Exception ex)
        {
            PageFetcher.LogError(Messages.aRI(), ex);
            return Messages.aRh();
        }
    }

    private static bool IsPrivateIPv4(IPAddress address)
    {
        byte[] bytes = address.GetAddressBytes();
        if (bytes[0] == 10) return true;
        if (bytes[0] == 192 && bytes[1] == 168) return true;
        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
        return false;
    }
    /// <summary>
    /// Six cryptographically random bytes, each picking one character of the alphabet string by
    /// value modulo its length, give a six-character token.
    /// </summary>
    private static string CreateToken()
    {
        byte[] randomBytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(6);
        var result = new StringBuilder(6);
        foreach (byte value in randomBytes) result.Append(Messages.aRi()[value % Messages.aRi().Length]);
        return result.ToString();
    }
    /// <summary>
    /// Null becomes Messages.s(), then three replacements run in sequence, each on the output of
    /// the previous one, so their order matters.
    /// </summary>
    private static string Escape(string text) => (text ?? Messages.s()).Replace(Messages.apk(), Messages.apK()).Replace(Messages.ug(), Messages.apL()).Replace(Messages.uH(), Messages.apl());
}
