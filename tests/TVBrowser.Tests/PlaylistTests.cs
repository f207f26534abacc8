/*
 * Tests M3UStation loading, parsing and decoding playlists: a served playlist is loaded, a failed
 * refresh must keep the channels, and the copy written to the disk cache is reloaded as at the
 * next start. Other tests parse text directly to check groups, countries, headers, the guide
 * address, errors, byte decoding and rewritten addresses.
 */
using System.Text;
using System.Text.Json;
using TVBrowser.Models;
using TVBrowser.Utility;

namespace TVBrowser.Tests;

public class PlaylistTests
{
    /// <summary>
    /// Channel One has two groups joined by ";" and two #EXTVLCOPT lines for user agent and
    /// referrer; Channel Two has a "US:" group prefix and "(UK)" in its title.
    /// </summary>
    private const string Playlist = """
        #EXTM3U url-tvg="http://guide.example/tv.xml"
        #EXTINF:-1 tvg-id="One.uk" tvg-logo="http://logo.example/1.png" group-title="News;Sport",Channel One
        #EXTVLCOPT:http-user-agent=Agent/1
        #EXTVLCOPT:http-referrer=http://referrer.example/
        http://streams.example/one.m3u8
        #EXTINF:-1 group-title="US: Movies",Channel Two (UK)
        http://streams.example/two.m3u8
        """;

    [Fact]
    public async Task A_served_playlist_loads_survives_a_failed_refresh_and_comes_back_from_disk()
    {
        using var server = new LoopbackServer();
        var station = new M3UStation { Name = "Test", Url = server.Put("list.m3u", Playlist, "audio/x-mpegurl") };

        Assert.True(await station.GetStreamListAsync());
        var one = station.ChannelStreams[0];
        var two = station.ChannelStreams[1];
        Assert.Equal(["Channel One", "Channel Two (UK)"], station.ChannelStreams.Select(c => c.channel));
        Assert.Equal(["News", "Sport"], one.Groups);
        // The "US: " prefix is removed from the group name.
        Assert.Equal(["Movies"], two.Groups);
        Assert.Equal("GB", one.Country);
        // Two gets GB from "(UK)" in its title, not US from its group.
        Assert.Equal("GB", two.Country);
        Assert.Equal("Agent/1", one.userAgent);
        Assert.Equal("http://referrer.example/", one.referrer);
        // Missing VLC options leave an empty string, not null.
        Assert.Equal("", two.userAgent);
        Assert.Equal("http://guide.example/tv.xml", station.PlaylistGuideUrl);
        Assert.Equal("2 channels", station.StatusText);

        server.Put("list.m3u", "down", "text/plain", 500);
        // A failed refresh returns false but keeps the loaded channels and sets no LoadError.
        Assert.False(await station.GetStreamListAsync());
        Assert.Equal(2, station.ChannelStreams.Count);
        Assert.Null(station.LoadError);

        var kept = DiskCache.PathFor("playlists", station.Url);
        // The cache file is written after the load returns, so this waits up to 50 times 50 ms,
        // 2.5 seconds, for it to appear.
        for (var i = 0; i < 50 && !File.Exists(kept); i++) await Task.Delay(50);
        var nextStart = new M3UStation { Name = "Test", Url = station.Url };
        Assert.True(await nextStart.LoadKeptAsync());
        Assert.Equal(["Channel One", "Channel Two (UK)"], nextStart.ChannelStreams.Select(c => c.channel));
    }

    [Fact]
    public async Task A_playlist_that_does_not_load_says_why()
    {
        using var server = new LoopbackServer();
        var missing = new M3UStation { Name = "Missing", Url = server.Url + "nothing.m3u" };
        await missing.GetStreamListAsync();
        Assert.Empty(missing.ChannelStreams);
        // The message carries the status code and its name.
        Assert.Equal("Couldn't download the playlist (404 NotFound).", missing.LoadError);

        var page = new M3UStation { Name = "Page", Url = server.Put("page", "<html></html>", "text/html") };
        await page.GetStreamListAsync();
        // An HTML page loads with 200 but yields no channels.
        Assert.Equal("The playlist has no channels.", page.LoadError);
    }

    [Fact]
    public void Decoding_drops_the_byte_order_mark_and_reads_stray_bytes_as_Windows_1252()
    {
        // Valid UTF-8 and stray single bytes sit in one array, and the expected text shows both
        // read, so one encoding isn't picked for the whole input.
        byte[] bytes = [0xEF, 0xBB, 0xBF, .. "Caf"u8, 0xE9, (byte)' ', .. "über"u8, (byte)' ', 0x93, (byte)'x', 0x94];
        Assert.Equal("Café über “x”", M3UStation.DecodePlaylist(bytes));
        Assert.Equal("plain", M3UStation.DecodePlaylist(Encoding.UTF8.GetBytes("plain")));
    }

    [Fact]
    public void Saved_playlists_at_a_moved_address_are_read_at_the_new_one()
    {
        var saved = JsonSerializer.Serialize(new List<M3UStation>
        {
            new() { Name = "Samsung", Url = "https://apsattv.com/ssungusa.m3u" },
            new() { Name = "Other", Url = "https://other.example/list.m3u" }
        });
        // Saved JSON with the old Samsung address comes back with SamsungPlaylist; other addresses
        // are unchanged.
        var providers = JsonSerializer.Deserialize<List<M3UStation>>(M3UStation.MovePlaylists(saved))!;
        Assert.Equal([M3UStation.SamsungPlaylist, "https://other.example/list.m3u"], providers.Select(p => p.Url));

        Assert.Equal(M3UStation.SamsungPlaylist + "|https://other.example/list.m3u",
            M3UStation.MovePlaylists("https://www.apsattv.com/ssungusa.m3u|https://other.example/list.m3u"));
    }

    [Fact]
    public async Task Countries_come_from_Samsung_prefixes_ids_titles_and_US_feeds()
    {
        var samsung = new M3UStation { Url = M3UStation.SamsungPlaylist };
        await samsung.GetM3UStreamList("""
            #EXTM3U
            #EXTINF:-1 tvg-id="GB1000001",British
            http://a.example/1
            #EXTINF:-1 tvg-id="US1000002",American
            http://a.example/2
            #EXTINF:-1 tvg-id="SamsungNews",Service
            http://a.example/3
            """);
        // The GB and US id prefixes give the country; an id with neither gives "".
        Assert.Equal(["GB", "US", ""], samsung.ChannelStreams.Select(c => c.Country));

        var roku = new M3UStation { Url = "https://www.apsattv.com/rok.m3u" };
        await roku.GetM3UStreamList("#EXTM3U\n#EXTINF:-1,Anything\nhttp://a.example/4\n");
        // Every channel on this US feed gets US.
        Assert.Equal("US", roku.ChannelStreams.Single().Country);
    }

    [Fact]
    public void Parsing_takes_the_channel_attributes_only_and_moves_retired_stream_hosts()
    {
        var (streams, guide) = M3UStation.ParseM3U("""
            #EXTM3U x-tvg-url="a.xml, b.xml"
            #EXTINF:-1 tvg-id="real.us" group-title="Undefined",Title, with "tvg-id="fake.us""
            http://aka-live491.delivery.roku.com/path/playlist.m3u8
            http://stray.example/second-address
            #EXTINF:-1 tvg-id="no.title"
            http://orphan.example/
            """);
        // Only the first address of the comma-separated x-tvg-url is taken.
        Assert.Equal("a.xml", guide);
        var only = Assert.Single(streams);
        // Attributes are read only before the comma that starts the title, so the quoted tvg-id
        // inside the title is ignored; "Undefined" group becomes "".
        Assert.Equal("real.us", only.tvgId);
        Assert.Equal("", only.group);
        Assert.Equal("Title, with \"tvg-id=\"fake.us\"\"", only.channel);
        // The second address line is ignored, the entry without a title is dropped with its
        // address, and the retired host number is rewritten.
        Assert.Equal("http://aka-live1050.delivery.roku.com/path/playlist.m3u8", only.url);
    }
}
