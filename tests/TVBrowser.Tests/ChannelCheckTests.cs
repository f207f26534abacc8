/*
 * Tests the stream check, the per-address failure record and the ad-break watch against playlists
 * served by LoopbackServer on the local machine. The check test serves a master playlist whose
 * variants answer differently and expects each kind of answer to map to its own
 * StreamCheck.Outcome. The health test walks one address through viewer failures, check results
 * and seeding, then reads the saved record back with a fresh Load. The ad-break test changes the
 * served media playlist between calls, which is how the watch is made to see a break end.
 */
using TVBrowser.Models;
using TVBrowser.Utility;

namespace TVBrowser.Tests;

public class ChannelCheckTests
{
    /// <summary>
    /// Two variants at 800000 and 3000000 bandwidth; the first test serves an error for low.m3u8
    /// and a working chain for high.m3u8.
    /// </summary>
    private const string Master = """
        #EXTM3U
        #EXT-X-STREAM-INF:BANDWIDTH=800000
        low.m3u8
        #EXT-X-STREAM-INF:BANDWIDTH=3000000
        high.m3u8
        """;

    /// <summary>
    /// Builds a media playlist with a six-second target and one six-second #EXTINF entry per name,
    /// so Media("a.ts") gives the two header lines plus "#EXTINF:6," and "a.ts".
    /// </summary>
    private static string Media(params string[] segments) =>
        "#EXTM3U\n#EXT-X-TARGETDURATION:6\n" + string.Concat(segments.Select(s => $"#EXTINF:6,\n{s}\n"));

    [Fact]
    public async Task A_check_follows_the_playlists_to_a_segment_and_tells_refusals_and_pages_apart()
    {
        using var server = new LoopbackServer();
        server.Put("live/master.m3u8", Master);
        server.Put("live/high.m3u8", Media("seg1.ts", "seg2.ts"));
        // Of the two segments high.m3u8 lists, only seg2.ts is served, as 20,000 bytes of
        // video/mp2t; seg1.ts gets the server's 404.
        server.Put("live/seg2.ts", Enumerable.Repeat((byte)0x47, 20000).ToArray(), "video/mp2t");
        // A 500 status on a variant is a refusal when that playlist is checked on its own.
        server.Put("live/low.m3u8", "not this one", "text/plain", 500);

        async Task<StreamCheck.Outcome> Check(string url) =>
            await StreamCheck.CheckAsync(new M3UStream { url = url }, CancellationToken.None);

        Assert.Equal(StreamCheck.Outcome.Answered, await Check(server.Url + "live/master.m3u8"));
        Assert.Equal(StreamCheck.Outcome.Refused, await Check(server.Url + "live/low.m3u8"));
        // A playlist that answers 200 but lists no segments also counts as Refused.
        Assert.Equal(StreamCheck.Outcome.Refused, await Check(server.Put("empty.m3u8", "#EXTM3U\n#EXT-X-ENDLIST\n")));
        // An HTML page served with 200 is NoAnswer, kept apart from Refused.
        Assert.Equal(StreamCheck.Outcome.NoAnswer, await Check(server.Put("page", "<!DOCTYPE html><html></html>", "text/html")));
        // An address that isn't HTTP gives NotChecked.
        Assert.Equal(StreamCheck.Outcome.NotChecked, await Check("rtmp://streams.example/live"));
    }

    [Fact]
    public void Health_counts_failures_and_lets_a_check_undo_only_what_checks_found()
    {
        var health = ChannelHealth.Load();
        // A new Guid per run keeps counts saved by earlier runs from touching this address.
        var url = "http://health.example/" + Guid.NewGuid();

        // Failed returns the count after adding one, so two calls give 1 then 2.
        Assert.Equal(1, health.Failed(url));
        Assert.Equal(2, health.Failed(url));
        Assert.False(health.OnlyChecksFailed(url));
        // a check that answers doesn't overrule what the viewer saw
        health.CheckAnswered(url);
        // Viewer failures stay at 2 after CheckAnswered; only Played clears them.
        Assert.Equal(2, health.FailuresFor(url));
        health.Played(url);
        Assert.Equal(0, health.FailuresFor(url));

        // On a clean address a failed check is the only failure, so OnlyChecksFailed turns true
        // and CheckAnswered may then clear it.
        health.CheckFailed(url);
        Assert.True(health.OnlyChecksFailed(url));
        Assert.True(health.CheckedSince(url, DateTime.UtcNow.AddMinutes(-1)));
        health.CheckAnswered(url);
        Assert.Equal(0, health.FailuresFor(url));

        var seeded = "http://health.example/" + Guid.NewGuid();
        health.Failed(url);
        // Seed with 2 returns 1: url already holds a failure and keeps its count of 1, while the
        // unseen address gets 2, marked as found by checks.
        Assert.Equal(1, health.Seed([url, seeded], 2));
        Assert.Equal(1, health.FailuresFor(url));
        Assert.Equal(2, health.FailuresFor(seeded));
        Assert.True(health.OnlyChecksFailed(seeded));

        // Flush writes the record, so a new Load sees the seeded count.
        health.Flush();
        Assert.Equal(2, ChannelHealth.Load().FailuresFor(seeded));
    }

    [Fact]
    public async Task An_ad_break_is_seen_in_the_media_playlist_and_waited_out()
    {
        using var server = new LoopbackServer();
        // Both variants point at one media playlist, so either choice leads to the same segments.
        server.Put("pluto/master.m3u8", Master.Replace("low.m3u8", "media.m3u8").Replace("high.m3u8", "media.m3u8"));
        server.Put("pluto/media.m3u8", Media("show/1.ts", "creative/ad1.ts", "bumper/2.ts"));
        var stream = new M3UStream { url = server.Url + "pluto/master.m3u8" };

        var watch = new AdBreak.Watch(stream);
        // The watch is expected to report a break from this list of show, creative and bumper
        // segments.
        Assert.True(await watch.StartAsync(CancellationToken.None));

        // With only show segments served, WaitForEndAsync returns true and a fresh watch finds no
        // break.
        server.Put("pluto/media.m3u8", Media("show/3.ts", "show/4.ts"));
        Assert.True(await watch.WaitForEndAsync(CancellationToken.None));
        Assert.False(await new AdBreak.Watch(stream).StartAsync(CancellationToken.None));

        // IsPluto is judged from the address alone: a short link whose path starts plu- and the
        // stitcher host are true, a path starting sam- is false.
        Assert.True(AdBreak.IsPluto("https://jmp2.uk/plu-abc.m3u8"));
        Assert.False(AdBreak.IsPluto("https://jmp2.uk/sam-abc.m3u8"));
        Assert.True(AdBreak.IsPluto("https://service-stitcher.clusters.pluto.tv/x.m3u8"));
    }
}
