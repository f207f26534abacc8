using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using BravoTra.Diagnostics;
using TVBrowser.Models;

namespace TVBrowser.Utility;

/// <summary>
/// Connects to a stream and reads only as much as it takes to judge it. Real data counts as an answer; a refused request doesn't. A page arriving in place of the stream is not an answer either.
/// </summary>
public static class StreamCheck
{
    /// <summary>
    /// NotChecked is for addresses this check can't fetch over HTTP; they are neither alive nor
    /// dead.
    /// </summary>
    public enum Outcome { Answered, Refused, NoAnswer, NotChecked }

    private const string VlcUserAgent = "VLC/3.0.24 LibVLC/3.0.24";
    private const int MaxPlaylistBytes = 512 * 1024;
    private const int SegmentBytes = 16 * 1024;
    /// <summary>
    /// Each step follows one playlist level, so master to media to segment fits with room for one
    /// more redirecting playlist.
    /// </summary>
    private const int MaxSteps = 4;
    private const char ByteOrderMark = '\uFEFF';

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The client's own timeout is off because each call carries a linked 20-second deadline
    /// instead.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        MaxConnectionsPerServer = 2,
    }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    /// <summary>In a master playlist the rendition with the highest stated rate is the one followed.</summary>
    private static readonly Regex BandwidthAttribute = new(@"(?:^|[:,])BANDWIDTH=(\d+)", RegexOptions.Compiled);

    public static async Task<Outcome> CheckAsync(M3UStream stream, CancellationToken cancel)
    {
        if (!Uri.TryCreate(stream.url, UriKind.Absolute, out Uri? url)
            || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
            return Outcome.NotChecked;

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // One deadline covers every step, not each request.
        timeout.CancelAfter(Timeout);

        try
        {
            for (int step = 0; step < MaxSteps; step++)
            {
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("User-Agent",
                    string.IsNullOrEmpty(stream.userAgent) ? VlcUserAgent : stream.userAgent);
                if (!string.IsNullOrEmpty(stream.referrer))
                    request.Headers.TryAddWithoutValidation("Referer", stream.referrer);

                using HttpResponseMessage response = await Http
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                    .ConfigureAwait(false);

                // A refusal is still a reply from the server, so it is kept apart from NoAnswer.
                if (!response.IsSuccessStatusCode)
                    return Outcome.Refused;   // an unusable answer, not a silent network

                byte[] first = await ReadSomeAsync(response.Content, MaxPlaylistBytes, timeout.Token).ConfigureAwait(false);
                if (first.Length == 0)
                    return Outcome.NoAnswer;  // no checkable answer, not an answer saying it works

                (PlaylistKind kind, Uri? variant) = ReadPlaylist(Encoding.UTF8.GetString(first),
                    response.RequestMessage?.RequestUri ?? url);
                switch (kind)
                {
                    case PlaylistKind.NotPlaylist:
                        // Bytes that are not a playlist count as stream data unless they open like
                        // an HTML page.
                        return LooksLikePage(first) ? Outcome.NoAnswer : Outcome.Answered;
                    case PlaylistKind.Master:
                    case PlaylistKind.Media:
                        // A playlist that names nothing playable is a refusal, not a silent
                        // network.
                        if (variant is null) return Outcome.Refused;   // a playlist that names nothing to play
                        url = variant;
                        continue;
                }
            }
            // Still following playlists after four steps means no segment was ever reached.
            return Outcome.NoAnswer;
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            return Outcome.NoAnswer;     // the check's own deadline, not the caller's
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return Outcome.NoAnswer;
        }
    }

    /// <summary>
    /// The playlist text itself rather than a verdict about it. Null when there is no playlist to show – the request failed or the reply was not a playlist.
    /// </summary>
    internal static async System.Threading.Tasks.Task<(string Text, Uri AfterRedirect)?> FetchPlaylistAsync(Uri url, M3UStream stream, CancellationToken cancel)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(Timeout);
        try
        {
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("User-Agent",
                string.IsNullOrEmpty(stream.userAgent) ? VlcUserAgent : stream.userAgent);
            if (!string.IsNullOrEmpty(stream.referrer)) request.Headers.TryAddWithoutValidation("Referer", stream.referrer);

            using HttpResponseMessage response = await Http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            byte[] bytes = await ReadSomeAsync(response.Content, MaxPlaylistBytes, timeout.Token).ConfigureAwait(false);
            string text = Encoding.UTF8.GetString(bytes);
            // The kind is judged against the first address, but the returned one is after
            // redirects for resolving lines later.
            if (ReadPlaylist(text, url).Kind == PlaylistKind.NotPlaylist) return null;
            return (text, response.RequestMessage?.RequestUri ?? url);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { return null; }
        catch (Exception error) when (error is not OperationCanceledException) { return null; }
    }

    internal enum PlaylistKind { NotPlaylist, Master, Media }

    /// <summary>A playlist says what a player reads next, not that the stream answers – answering is the player reading an actual segment.</summary>
    internal static (PlaylistKind Kind, Uri? Step) ReadPlaylist(string text, Uri baseUrl)
    {
        var lines = text.TrimStart(ByteOrderMark, ' ', '\t', '\r', '\n').Split('\n').Select(line => line.Trim()).ToList();
        // A BOM or leading blank lines before #EXTM3U are allowed; anything else in front makes it
        // not a playlist.
        if (lines.Count == 0 || !lines[0].StartsWith("#EXTM3U", StringComparison.Ordinal)) return (PlaylistKind.NotPlaylist, null);
        if (!lines.Any(line => line.StartsWith("#EXT-X-STREAM-INF", StringComparison.Ordinal)))
            return (PlaylistKind.Media, lines.Select(Resolve).LastOrDefault(uri => uri != null));

        Uri? best = null;
        long bestRate = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            if (!lines[i].StartsWith("#EXT-X-STREAM-INF", StringComparison.Ordinal)) continue;
            // The variant is the first non-comment line after the tag, so blank lines and other
            // tags between them are skipped.
            Uri? variant = lines.Skip(i + 1).Where(l => l.Length > 0 && !l.StartsWith('#')).Select(Resolve).FirstOrDefault();
            if (variant is null) continue;
            Match match = BandwidthAttribute.Match(lines[i]);
            // A missing or overflowing BANDWIDTH counts as 0, so such a variant still wins when
            // none states a rate.
            long rate = match.Success && long.TryParse(match.Groups[1].Value, out long value) ? value : 0;
            // Strictly greater keeps the earlier variant on a tie.
            if (rate > bestRate) { best = variant; bestRate = rate; }
        }
        return (PlaylistKind.Master, best);

        Uri? Resolve(string line) =>
            line.Length > 0 && !line.StartsWith('#')
            && Uri.TryCreate(baseUrl, line, out Uri? resolved)
            && (resolved.Scheme == Uri.UriSchemeHttp || resolved.Scheme == Uri.UriSchemeHttps)
                ? resolved : null;
    }

    /// <summary>A page arriving is not a stream arriving.</summary>
    internal static bool LooksLikePage(byte[] bytes)
    {
        // Only the first 64 bytes are looked at, decoded as UTF-8 without a byte order mark and lowercased.
        string start = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 64)).TrimStart(ByteOrderMark).TrimStart().ToLowerInvariant();
        return start.StartsWith("<!doctype html", StringComparison.Ordinal) || start.StartsWith("<html", StringComparison.Ordinal);
    }

    private static async Task<byte[]> ReadSomeAsync(HttpContent content, int max, CancellationToken cancel)
    {
        await using Stream body = await content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        byte[] buffer = new byte[Math.Min(max, 64 * 1024)];
        using MemoryStream kept = new MemoryStream();
        int read;
        // Reading stops at max bytes, so a 512 KiB limit never grows past it even with a 64 KiB
        // buffer.
        while (kept.Length < max && (read = await body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, max - kept.Length)), cancel).ConfigureAwait(false)) > 0)
        {
            kept.Write(buffer, 0, read);
            // Once 16 KiB is in and it doesn't start like a playlist, it is stream data and
            // reading more adds nothing.
            if (kept.Length >= SegmentBytes && !StartsLikePlaylist(kept)) break;
        }
        return kept.ToArray();
    }

    /// <summary>Whether what was read so far starts like a playlist.</summary>
    private static bool StartsLikePlaylist(MemoryStream kept) =>
        Encoding.UTF8.GetString(kept.GetBuffer(), 0, (int)Math.Min(kept.Length, 16))
            .TrimStart(ByteOrderMark, ' ', '\r', '\n').StartsWith("#EXTM3U", StringComparison.Ordinal);
}

/// <summary>
/// Whether what a playlist names can be opened as a stream: the network schemes listed here. Files and UNC paths are refused.
/// </summary>
public static class StreamUrl
{
    public static bool TryParse(string url, out Uri? uri)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? candidate) && IsAllowed(candidate))
        {
            uri = candidate;
            return true;
        }

        // A relative or unparseable address gives no candidate and is refused without a log line.
        if (candidate is not null)
            AppLog.Warn($"Refused a channel address that isn't a stream ({candidate.Scheme}://)");

        uri = null;
        return false;
    }

    private static readonly HashSet<string> Allowed = new(StringComparer.OrdinalIgnoreCase)
    {
        "http", "https",
        "rtmp", "rtmps", "rtmpe", "rtmpt", "rtsp", "rtsps", "mms", "mmsh", "mmst", "srt",
    };

    /// <summary>
    /// The file and UNC checks refuse those forms even where the scheme test alone would let them
    /// through.
    /// </summary>
    internal static bool IsAllowed(Uri uri) => !uri.IsFile && !uri.IsUnc && Allowed.Contains(uri.Scheme);
}
