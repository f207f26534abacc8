using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Threading;
using System.Xml;
using BravoTra.Diagnostics;
using TVBrowser.Models;

namespace TVBrowser.Utility;

/// <summary>
/// Shares the channels with a TV on the home network, for Jellyfin or an IPTV app: a playlist, its
/// guide, and what's on TVBrowser, from a small HTTP server on every network address of this PC.
/// </summary>
public sealed class TvShare
{
    /// <summary>One shared channel; Key is how the playlist and the guide name it.</summary>
    public sealed record Channel(string Key, string Name, string Url, string Logo, string Group, string UserAgent,
        string Referrer, IReadOnlyList<Programme>? Schedule);

    private const int MostHeaderBytes = 8192;
    private const string XmltvTime = "yyyyMMddHHmmss '+0000'";

    private readonly Dispatcher _dispatcher;
    private readonly Func<IReadOnlyList<Channel>> _lineup;
    private readonly Func<string, Channel?> _find;
    private TcpListener? _listener;
    private CancellationTokenSource? _stop;

    /// <param name="lineup">the channels shared; read on the dispatcher's thread</param>
    /// <param name="find">a channel by its key, shared or not; read on the dispatcher's thread</param>
    public TvShare(Dispatcher dispatcher, Func<IReadOnlyList<Channel>> lineup, Func<string, Channel?> find)
    {
        _dispatcher = dispatcher;
        _lineup = lineup;
        _find = find;
    }

    /// <summary>Raised on the dispatcher's thread when it starts, stops or fails to start.</summary>
    public event EventHandler? Changed;

    /// <summary>What's on TVBrowser, for /now.ts.</summary>
    public Restream Restream { get; } = new();

    public bool IsRunning => _listener != null;

    /// <summary>Why it couldn't start; null otherwise.</summary>
    public string? Error { get; private set; }

    public int Port { get; private set; }

    /// <summary>Starts, restarts on a new port, or stops.</summary>
    public void Update(bool run, int port)
    {
        // nothing to do: running on that port already, or stopped with no error left to clear
        if (run ? IsRunning && port == Port : !IsRunning && Error == null) return;
        Stop();
        Error = null;
        Port = port;
        if (run)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            try
            {
                listener.Start();
                _listener = listener;
                _stop = new CancellationTokenSource();
                _ = AcceptAsync(listener, _stop.Token);
                AppLog.Info($"TV sharing: on port {port}");
            }
            catch (SocketException ex)
            {
                Error = ex.SocketErrorCode == SocketError.AddressAlreadyInUse
                    ? $"Port {port} is taken by another program. Pick another port."
                    : $"Couldn't share on port {port}: {ex.Message}";
                AppLog.Warn("TV sharing: " + Error);
            }
        }

        _dispatcher.BeginInvoke(() => Changed?.Invoke(this, EventArgs.Empty));
    }

    private void Stop()
    {
        if (_listener == null) return;
        _stop!.Cancel();
        _listener.Stop();
        _listener = null;
        Restream.StopAll();
    }

    /// <summary>This PC's IPv4 addresses on its networks, which a TV can reach.</summary>
    public IReadOnlyList<string> LocalAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address)
        .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
        .Select(a => a.ToString())
        .ToList();

    /// <summary>A short key for a channel's address that stays the same from one start to the next.</summary>
    public static string KeyOf(string url) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)), 0, 6).ToLowerInvariant();

    private async Task AcceptAsync(TcpListener listener, CancellationToken stop)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(stop);
                _ = ServeAsync(client, stop);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
        {
            // stopped
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken stop)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                // a HEAD gets the status and headers a GET would, with no body
                if (await ReadRequestAsync(stream, stop) is not var (path, head)) return;
                // the addresses in the playlist are the one the TV reached this PC at
                var local = (IPEndPoint)client.Client.LocalEndPoint!;
                var root = $"http://{local.Address.MapToIPv4()}:{local.Port}";

                if (path == "/tvbrowser.m3u")
                    await ReplyAsync(stream, "200 OK", "audio/x-mpegurl; charset=utf-8",
                        Encoding.UTF8.GetBytes(Playlist(await _dispatcher.InvokeAsync(_lineup), root)), head, stop);
                else if (path == "/guide.xml")
                    await ReplyAsync(stream, "200 OK", "application/xml; charset=utf-8",
                        Guide(await _dispatcher.InvokeAsync(_lineup)), head, stop);
                else if (path.StartsWith("/channel/", StringComparison.Ordinal))
                {
                    var key = path["/channel/".Length..];
                    var channel = await _dispatcher.InvokeAsync(() => _find(key));
                    if (channel == null)
                        await ReplyAsync(stream, "404 Not Found", "text/plain", "No such channel"u8.ToArray(), head, stop);
                    else
                        await WriteHeadAsync(stream, $"302 Found\r\nLocation: {channel.Url}\r\nContent-Length: 0", stop);
                }
                else if (path == "/now.ts")
                {
                    await WriteHeadAsync(stream, "200 OK\r\nContent-Type: video/mp2t", stop);
                    if (!head) await Restream.ServeAsync(stream, stop);
                }
                else
                    await ReplyAsync(stream, "404 Not Found", "text/plain", "Not found"u8.ToArray(), head, stop);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException
                                           or ObjectDisposedException or InvalidOperationException)
            {
                // the viewer left, or the window is closing
            }
        }
    }

    /// <summary>The path of a GET or HEAD request, and whether it is a HEAD, once its headers are in;
    /// null for anything else.</summary>
    private static async Task<(string Path, bool Head)?> ReadRequestAsync(NetworkStream stream, CancellationToken stop)
    {
        var head = new List<byte>();
        var buffer = new byte[1024];
        while (head.Count < MostHeaderBytes)
        {
            var read = await stream.ReadAsync(buffer, stop);
            if (read == 0) return null;
            head.AddRange(buffer.AsSpan(0, read));
            var text = Encoding.ASCII.GetString(head.ToArray());
            if (!text.Contains("\r\n\r\n")) continue;
            var request = text[..text.IndexOf("\r\n", StringComparison.Ordinal)].Split(' ');
            if (request.Length < 2 || request[0] is not ("GET" or "HEAD")) return null;
            return (request[1].Split('?')[0], request[0] == "HEAD");
        }

        return null;
    }

    private static async Task ReplyAsync(NetworkStream stream, string status, string type, byte[] body, bool head,
        CancellationToken stop)
    {
        await WriteHeadAsync(stream, $"{status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}", stop);
        if (!head) await stream.WriteAsync(body, stop);
    }

    private static Task WriteHeadAsync(NetworkStream stream, string statusAndHeaders, CancellationToken stop) =>
        stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {statusAndHeaders}\r\nConnection: close\r\n\r\n"), stop).AsTask();

    /// <summary>What's on TVBrowser first, then each channel at its address on this share.</summary>
    private static string Playlist(IReadOnlyList<Channel> lineup, string root)
    {
        var text = new StringBuilder();
        text.Append($"#EXTM3U url-tvg=\"{root}/guide.xml\"\n");
        text.Append($"#EXTINF:-1 tvg-id=\"now\" group-title=\"TVBrowser\",What's on TVBrowser\n{root}/now.ts\n");
        foreach (var c in lineup)
        {
            text.Append($"#EXTINF:-1 tvg-id=\"{c.Key}\" tvg-logo=\"{Attribute(c.Logo)}\" group-title=\"{Attribute(c.Group)}\",{OneLine(c.Name)}\n");
            if (!string.IsNullOrEmpty(c.UserAgent)) text.Append($"#EXTVLCOPT:http-user-agent={OneLine(c.UserAgent)}\n");
            if (!string.IsNullOrEmpty(c.Referrer)) text.Append($"#EXTVLCOPT:http-referrer={OneLine(c.Referrer)}\n");
            text.Append($"{root}/channel/{c.Key}\n");
        }

        return text.ToString();
    }

    private static string OneLine(string text) => text.Replace('\r', ' ').Replace('\n', ' ');

    private static string Attribute(string text) => OneLine(text).Replace('"', '\'');

    /// <summary>XMLTV of the lineup's schedules, each channel under its key.</summary>
    private static byte[] Guide(IReadOnlyList<Channel> lineup)
    {
        using var bytes = new MemoryStream();
        using (var xml = XmlWriter.Create(bytes, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
        {
            xml.WriteStartElement("tv");
            xml.WriteAttributeString("generator-info-name", "TVBrowser");
            foreach (var c in lineup)
            {
                xml.WriteStartElement("channel");
                xml.WriteAttributeString("id", c.Key);
                xml.WriteElementString("display-name", c.Name);
                if (!string.IsNullOrEmpty(c.Logo))
                {
                    xml.WriteStartElement("icon");
                    xml.WriteAttributeString("src", c.Logo);
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }

            foreach (var c in lineup)
            foreach (var p in c.Schedule ?? [])
            {
                xml.WriteStartElement("programme");
                xml.WriteAttributeString("start", p.Start.ToUniversalTime().ToString(XmltvTime, CultureInfo.InvariantCulture));
                xml.WriteAttributeString("stop", p.Stop.ToUniversalTime().ToString(XmltvTime, CultureInfo.InvariantCulture));
                xml.WriteAttributeString("channel", c.Key);
                xml.WriteElementString("title", p.Title);
                if (p.Description.Length > 0) xml.WriteElementString("desc", p.Description);
                xml.WriteEndElement();
            }

            xml.WriteEndElement();
        }

        return bytes.ToArray();
    }
}
