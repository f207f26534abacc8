using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TVBrowser.Models;

namespace TVBrowser.Utility;

// Recognises ad breaks on Pluto streams from their segment names, so that a break can be waited out.
public static class AdBreak
{
    public static bool IsPluto(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        // The && binds tighter than ||, so the /plu- path test applies only to the jmp2.uk host;
        // any pluto.tv host matches whatever its path.
        return u.Host.Equals("jmp2.uk", StringComparison.OrdinalIgnoreCase)
            && u.AbsolutePath.StartsWith("/plu-", StringComparison.OrdinalIgnoreCase)
            || u.Host.Equals("pluto.tv", StringComparison.OrdinalIgnoreCase)
            || u.Host.EndsWith(".pluto.tv", StringComparison.OrdinalIgnoreCase);
    }

    // A break is recognisable from its segment names alone.
    internal static bool IsBreakSegment(Uri segment)
    {
        // Unescaped first so that an encoded slash or letter in the path still matches the markers
        // below.
        var path = Uri.UnescapeDataString(segment.AbsolutePath);
        return path.Contains("oando", StringComparison.OrdinalIgnoreCase)
            || path.Contains("bumper", StringComparison.OrdinalIgnoreCase)
            || path.Contains("/creative/", StringComparison.OrdinalIgnoreCase);
    }

    internal static List<Uri> Segments(string text, Uri baseUrl)
    {
        var list = new List<Uri>();
        // Splitting on '\n' alone leaves a '\r' on CRLF lines; the Trim removes it.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Blank lines and tags (#EXT...) are not segments; only URI lines are.
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // Relative lines resolve against the playlist's own final URL, so a redirect moves the
            // base with it. Non-http results such as data: or file: are dropped.
            if (Uri.TryCreate(baseUrl, line, out var u)
                && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                list.Add(u);
        }
        return list;
    }

    /// <summary>
    /// One break segment anywhere in the window is enough; an empty playlist is never in a break.
    /// </summary>
    internal static bool InBreak(string text, Uri baseUrl)
        => Segments(text, baseUrl).Any(IsBreakSegment);

    public static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(5);

    public sealed class Watch
    {
        private readonly M3UStream _stream;

        // _media is the media playlist, once locating has resolved a master to one.
        private Uri? _media;

        public Watch(M3UStream stream) => _stream = stream;

        // Resolve the URL to a media playlist and report whether it begins inside a break.
        //
        // The media playlist is where a break is to be read, so it is located once
        // rather than once per poll.
        public async Task<bool> StartAsync(CancellationToken cancel)
        {
            if (!Uri.TryCreate(_stream.url, UriKind.Absolute, out var url)) return false;

            // At most three fetches: a master, possibly a nested master, then the media playlist.
            // A deeper chain gives up and reports no break.
            for (var step = 0; step < 3; step++)
            {
                var fetched = await StreamCheck.FetchPlaylistAsync(url, _stream, cancel).ConfigureAwait(false);
                // A failed fetch ends locating with false, leaving _media null so WaitForEndAsync
                // returns at once.
                if (fetched is not var (text, final)) return false;

                var (kind, media) = StreamCheck.ReadPlaylist(text, final);
                if (kind == StreamCheck.PlaylistKind.Media)
                {
                    // The final URL after redirects is kept, so polls skip the redirect and
                    // relative segments resolve the same way.
                    _media = final;
                    return InBreak(text, final);
                }
                if (media == null) return false;
                url = media;
            }
            return false;
        }

        // Poll until the break clears, or MaxWait passes.
        public async Task<bool> WaitForEndAsync(CancellationToken cancel)
        {
            // Without a located media playlist there is nothing to poll; false means the break was
            // not seen to end.
            if (_media == null) return false;

            var until = DateTime.UtcNow + MaxWait;
            while (DateTime.UtcNow < until)
            {
                // The delay comes first: the caller has just read the playlist in StartAsync, so
                // an immediate refetch would tell nothing new.
                await Task.Delay(PollEvery, cancel).ConfigureAwait(false);

                var fetched = await StreamCheck.FetchPlaylistAsync(_media, _stream, cancel).ConfigureAwait(false);
                // A failed poll is skipped rather than ending the wait; only MaxWait or
                // cancellation stops it.
                if (fetched is not var (text, final)) continue;

                // Stop only once a media playlist with segments lists no break segment.
                if (StreamCheck.ReadPlaylist(text, final).Kind == StreamCheck.PlaylistKind.Media
                    && Segments(text, final).Count > 0
                    && !InBreak(text, final))
                    return true;
            }
            return false;
        }
    }
}
