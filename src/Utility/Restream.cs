using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using BravoTra.Diagnostics;
using LibVLCSharp.Shared;
using TVBrowser.Models;

namespace TVBrowser.Utility;

/// <summary>Plays one channel and restreams it over a loopback HTTP port, so several
/// viewers share a single playback of it.</summary>
public sealed class Restream
{
    private const string LocalPath = "/now.ts";

    private readonly PlayerWorker _worker = new();
    private readonly object _lock = new();
    /// <summary>
    /// The port is picked once, so every restart serves on the same local URL.
    /// </summary>
    private readonly int _port = FreeLoopbackPort();

    private LibVLC? _libVLC;
    private M3UStream? _channel;      // what should be on, whether or not a viewer has come
    private M3UStream? _playing;      // and what actually is
    private MediaPlayer? _player;
    private Media? _media;
    private int _clients;
    private int _generation;
    private long _startedAt;
    private long _lastData;
    private System.Threading.Timer? _watchdog;

    // How long without data before the stream is restarted, and how long it may take
    // to deliver its first data.
    private static readonly TimeSpan StallAfter = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan NoStartAfter = TimeSpan.FromSeconds(30);

    // Reads the local restream: no proxy, and no timeout on a stream that runs as long
    // as someone watches.
    private static readonly HttpClient Local = new(new SocketsHttpHandler
    {
        UseProxy = false,
        ConnectTimeout = TimeSpan.FromSeconds(2),
    })
    {
        // ConnectTimeout still limits connecting to 2 seconds while the player's HTTP output comes
        // up.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    public bool HasChannel
    {
        get { lock (_lock) return _channel != null; }
    }

    public void Attach(LibVLC libVLC)
    {
        lock (_lock)
        {
            _libVLC = libVLC;

            // Someone is already watching - start now.
            if (_clients > 0)
                StartLocked();
        }
    }

    public void SetChannel(M3UStream? channel)
    {
        if (channel is null)
            return;

        lock (_lock)
        {
            if (_channel?.url == channel.url)
                return;

            _channel = channel;

            // Already on: switch over now.
            if (_clients > 0)
                StartLocked();
        }
    }

    public void StopAll()
    {
        lock (_lock)
        {
            // Raising the generation stops any delayed stop from a departing viewer from acting
            // later.
            _generation++;
            StopPlayerLocked();
        }
    }

    // The channel being restreamed reconnected elsewhere; restart, unless it only just started.
    public void Restart(string? url)
    {
        lock (_lock)
        {
            if (_player is null || _clients == 0 || url is null || _playing?.url != url)
                return;

            // A reconnect reported within 5 seconds of a start is taken to be that start itself.
            if (Environment.TickCount64 - _startedAt < 5000)
                return;

            AppLog.Info($"TV sharing: the PC reconnected {_playing.channel}; restarting");
            StopPlayerLocked();
            StartLocked();
        }
    }

    // Restarts when data stops arriving, or when none has arrived since the start.
    private void CheckStalled(object? state)
    {
        lock (_lock)
        {
            if (_player is null || _clients == 0)
                return;

            var now = Environment.TickCount64;
            var last = Interlocked.Read(ref _lastData);
            // If no data has come since the start, the longer NoStartAfter applies instead of
            // StallAfter.
            var srv = last > _startedAt;
            var idle = TimeSpan.FromMilliseconds(now - (srv ? last : _startedAt));
            if (idle < (srv ? StallAfter : NoStartAfter))
                return;

            AppLog.Info(srv
                ? $"TV sharing: nothing from {_playing?.channel} for {idle.TotalSeconds:0} s; restarting"
                : $"TV sharing: {_playing?.channel} didn't start in {idle.TotalSeconds:0} s; restarting");
            StopPlayerLocked();
            StartLocked();
        }
    }

    /// <summary>Returns when a viewer disconnects, or immediately if there is nothing to play.</summary>
    public async Task ServeAsync(Stream client, CancellationToken ct)
    {
        {
            int generation;
            lock (_lock)
            {
                if (_libVLC is null || _channel is null)
                    return;

                _clients++;
                // Every new viewer raises the generation, so a delayed stop scheduled before it
                // arrived is cancelled.
                generation = ++_generation;
                if (_player is null)
                    StartLocked();
            }

            try
            {
                HttpResponseMessage response;
                // A player just started may not be listening yet: a refused connect is tried again
                // until the player has had NoStartAfter to come up.
                var since = Environment.TickCount64;
                while (true)
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{_port}{LocalPath}");
                    try
                    {
                        response = await Local.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                        break;
                    }
                    catch (HttpRequestException ex) when (ex.HttpRequestError == HttpRequestError.ConnectionError
                                                          && Environment.TickCount64 - since < NoStartAfter.TotalMilliseconds)
                    {
                        await Task.Delay(250, ct);
                    }
                    catch (Exception ex) when (ex is HttpRequestException or SocketException or InvalidOperationException or TaskCanceledException)
                    {
                        return;
                    }
                }

                using (response)
                await using (var source = await response.Content.ReadAsStreamAsync(ct))
                {
                    var buffer = new byte[64 * 1024];
                    while (true)
                    {
                        var n = await source.ReadAsync(buffer, ct);
                        if (n == 0)
                            break;

                        await client.WriteAsync(buffer.AsMemory(0, n), ct);
                        // Updated by the copying loops outside the lock; the watchdog reads it
                        // with Interlocked.Read.
                        Interlocked.Exchange(ref _lastData, Environment.TickCount64);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or TaskCanceledException)
            {
            }
            finally
            {
                lock (_lock)
                {
                    _clients--;
                    // Only the last viewer to leave schedules a stop, and only if no one has
                    // arrived since; the check is repeated after the delay.
                    if (_clients == 0 && _generation == generation)
                        // Stop a little later, so a viewer switching channels does not
                        // restart the player every time.
                        _ = Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
                        {
                            lock (_lock)
                            {
                                if (_generation == generation && _clients == 0)
                                    StopPlayerLocked();
                            }
                        }, TaskScheduler.Default);
                }
            }
        }
    }

    private void StartLocked()
    {
        if (_libVLC is null || _channel is null)
            return;

        // Already playing this channel.
        if (_player is not null && _playing?.url == _channel.url)
            return;

        StopPlayerLocked();

        if (!StreamUrl.TryParse(_channel.url, out var uri))
            return;

        var media = new Media(_libVLC, uri);
        _channel.AddHttpOptions(media);
        // VLC serves the stream itself over HTTP on the loopback port, and every viewer reads from
        // it through Local.
        media.AddOption($":sout=#std{{access=http,mux=ts,dst=127.0.0.1:{_port}{LocalPath}}}");
        media.AddOption(":sout-all");
        media.AddOption(":sout-keep");
        // Of an adaptive stream, take the highest quality.
        media.AddOption(":adaptive-logic=highest");

        var player = new MediaPlayer(_libVLC);
        // Events name their player, so a late event from a replaced player is ignored in
        // RetryLater.
        player.EndReached += (_, _) => RetryLater(player);
        player.EncounteredError += (_, _) => RetryLater(player);
        _player = player;
        _media = media;
        _playing = _channel;

        AppLog.Info("TV sharing: restreaming " + _channel.channel);
        _startedAt = Environment.TickCount64;
        // One watchdog runs while a player exists; StopPlayerLocked disposes it and the next start
        // creates it again.
        _watchdog ??= new System.Threading.Timer(CheckStalled, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        // Play and Stop both go through _worker so they run one after another on the same thread.
        _worker.Run(() => player.Play(media));
    }

    // A stream that ended or failed is started again while someone watches - but not
    // straight away: a source that failed once tends to fail again immediately.
    private void RetryLater(MediaPlayer which)
    {
        _ = Task.Delay(TimeSpan.FromSeconds(3)).ContinueWith(_ =>
        {
            lock (_lock)
            {
                if (!ReferenceEquals(_player, which) || _clients == 0)
                    return;

                StopPlayerLocked();
                StartLocked();
            }
        }, TaskScheduler.Default);
    }

    private void StopPlayerLocked()
    {
        var player = _player;
        if (player is null)
            return;

        // Nulling the fields inside the lock makes the player's stale events and the watchdog see
        // nothing to act on.
        _watchdog?.Dispose();
        _watchdog = null;

        var media = _media;
        _player = null;
        _media = null;
        _playing = null;

        // On the player's own thread, and disposed.
        _worker.Run(() =>
        {
            player.Stop();
            player.Dispose();
            media?.Dispose();
        });
    }

    // Asks the system for a free loopback port for the restream.
    private static int FreeLoopbackPort()
    {
        // Port 0 lets the system choose; the listener is closed straight away so VLC can bind the
        // port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
