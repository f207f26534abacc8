/*
 * Answers HTTP requests on a free loopback port with whatever a test stored for the path. Put can
 * replace a page while the server runs, and the next request sees it; that is how tests change a
 * playlist between calls. ServeAsync handles one request at a time until Dispose closes the
 * listener.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace TVBrowser.Tests;

/// <summary>Stands in for the internet: answers each path with what a test put there, on 127.0.0.1.</summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, (int Status, string Type, byte[] Body)> _pages = new();

    public LoopbackServer()
    {
        // Port 0 lets the system choose a free port; the probe is stopped so HttpListener can bind
        // that port itself.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // Runs in the background; the constructor doesn't wait for it.
        _ = ServeAsync();
    }

    public string Url { get; }

    /// <summary>
    /// Text pages default to a playlist content type and status 200.
    /// </summary>
    public string Put(string path, string text, string type = "application/vnd.apple.mpegurl", int status = 200) =>
        Put(path, Encoding.UTF8.GetBytes(text), type, status);

    public string Put(string path, byte[] body, string type = "application/octet-stream", int status = 200)
    {
        // A second Put on the same path replaces the earlier page.
        _pages[path] = (status, type, body);
        return Url + path;
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                // Closing the listener makes this throw, which ends the loop.
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            using var response = context.Response;
            // The key is the path without its leading slash, and AbsolutePath carries no query;
            // unknown paths get a 404 text page.
            var (status, type, body) = _pages.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var page)
                ? page
                : (404, "text/plain", "Not found"u8.ToArray());
            response.StatusCode = status;
            response.ContentType = type;
            try
            {
                await response.OutputStream.WriteAsync(body);
            }
            catch (Exception)
            {
                // the client left early
            }
        }
    }

    public void Dispose() => _listener.Close();
}
