// Stands in for the product's web service on 127.0.0.1: the licence server, the update check's
// newest version and the crash reports. A licence server stand-in never accepts a key.
using System.Net;
using System.Text;

namespace TVBrowser.Services;

public sealed class ServiceStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _newest;
    private readonly List<string> _reports = [];

    /// <summary>Listens on 127.0.0.1 at the port given, or at a free one for 0.</summary>
    public ServiceStandIn(string newest, int port = 0)
    {
        _newest = newest;
        for (var tries = 0; ; tries++)
        {
            var tryPort = port != 0 ? port : FreePort();
            _listener.Prefixes.Clear();
            _listener.Prefixes.Add($"http://127.0.0.1:{tryPort}/");
            try
            {
                _listener.Start();
                Url = $"http://127.0.0.1:{tryPort}/";
                break;
            }
            catch (HttpListenerException) when (port == 0 && tries < 5)
            {
                // taken in the meantime; another
            }
        }

        _ = ServeAsync();
    }

    /// <summary>The address to set ServiceUrl to.</summary>
    public string Url { get; }

    /// <summary>The reports sent, by their number less one.</summary>
    public IReadOnlyList<string> Reports
    {
        get { lock (_reports) return _reports.ToList(); }
    }

    private static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            using var response = context.Response;
            var request = context.Request;
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            var (status, answer) = (request.HttpMethod, request.Url!.AbsolutePath) switch
            {
                ("POST", "/activate") => (403, "This product key isn't valid."),
                ("GET", "/version") => (200, _newest),
                ("POST", "/report") => (200, Keep(body).ToString()),
                _ => (404, "Not found")
            };
            var bytes = Encoding.UTF8.GetBytes(answer);
            response.StatusCode = status;
            response.ContentType = "text/plain; charset=utf-8";
            await response.OutputStream.WriteAsync(bytes);
        }
    }

    /// <summary>Keeps a report; its number.</summary>
    private int Keep(string report)
    {
        lock (_reports)
        {
            _reports.Add(report);
            Console.WriteLine($"Report {_reports.Count}: {report.Length:N0} characters");
            return _reports.Count;
        }
    }

    public void Dispose() => _listener.Close();
}
