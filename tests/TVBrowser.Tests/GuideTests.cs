/*
 * Tests TvGuide reading XMLTV listings served plain or gzipped, the matching of guide channels to
 * playlist channels through M3UStation.UseGuides, and M3UStream.UpdateNowNext. Guide times are
 * written by Time relative to the current clock in UTC, so a show made to run now is running
 * whenever the test runs. The GZipStream is closed before the buffer is read so the packed bytes
 * are complete.
 */
using System.IO.Compression;
using System.Text;
using TVBrowser.Models;

namespace TVBrowser.Tests;

public class GuideTests
{
    /// <summary>
    /// Formats as XMLTV does, in UTC with a "+0000" offset: a time of 21:00:00 UTC ends "210000
    /// +0000".
    /// </summary>
    private static string Time(DateTimeOffset t) => t.ToUniversalTime().ToString("yyyyMMddHHmmss '+0000'");

    private static byte[] Gzip(string text)
    {
        using var packed = new MemoryStream();
        // The inner using block closes the GZipStream before ToArray, which writes out its last
        // compressed block.
        using (var gz = new GZipStream(packed, CompressionMode.Compress))
            gz.Write(Encoding.UTF8.GetBytes(text));
        return packed.ToArray();
    }

    [Fact]
    public async Task A_served_gzip_guide_is_matched_to_the_playlist_and_tells_what_is_on_now()
    {
        var now = DateTimeOffset.UtcNow;
        var start = now.AddMinutes(-30);
        // the stray ampersand in a title would stop a plain XML reader
        var xml = $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <tv>
              <channel id="one.us"><display-name>One</display-name></channel>
              <channel id="KARGPhoenix.us"><display-name>KARG</display-name></channel>
              <channel id="wcti.us"><display-name>WCTI1 Media Works (CT)</display-name></channel>
              <programme start="{Time(start.AddHours(1))}" stop="{Time(start.AddHours(2))}" channel="one.us"><title>Next Show</title></programme>
              <programme start="{Time(start)}" stop="{Time(start.AddHours(1))}" channel="one.us"><title>Tom & Jerry</title><desc>Cat &amp; mouse</desc></programme>
              <programme start="{Time(start.AddDays(1))}" stop="{Time(start.AddDays(1).AddHours(1))}" channel="one.us"><title>Too Late</title></programme>
              <programme start="{Time(start)}" stop="{Time(start.AddHours(1))}" channel="KARGPhoenix.us"><title>Local News</title></programme>
              <programme start="{Time(start)}" stop="{Time(start.AddHours(1))}" channel="wcti.us"><title>Morning</title></programme>
            </tv>
            """;
        using var server = new LoopbackServer();
        // The guide is served under a .gz name as packed bytes and has to be unpacked to be read.
        var guide = await TvGuide.GetAsync(server.Put("guide.xml.gz", Gzip(xml)));

        // Programmes come back in start order though "Next Show" is first in the file, the show a
        // day ahead is left out, the title's bare ampersand is kept, and the escaped one in the
        // description is decoded.
        Assert.Equal(["Tom & Jerry", "Next Show"], guide.Find("one.us", "")!.Select(p => p.Title));
        Assert.Equal("Cat & mouse", guide.Find("one.us", "")![0].Description);
        // A playlist id with a "US_" prefix finds the guide id without it.
        Assert.Equal("Local News", guide.Find("US_KARGPhoenix.us", "")!.Single().Title);
        // A display name with " (US)" added finds the guide channel, while the " (ES)" form finds
        // nothing.
        Assert.Equal("Morning", guide.Find("", "WCTI1 Media Works (CT) (US)")!.Single().Title);
        Assert.Null(guide.Find("", "WCTI1 Media Works (ES)"));

        var station = new M3UStation { Url = "http://playlists.example/local.m3u" };
        // The second channel has no tvg-id and a name the guide doesn't list, so it gets no
        // schedule.
        await station.GetM3UStreamList("#EXTM3U\n#EXTINF:-1 tvg-id=\"one.us\",One\nhttp://a.example/1\n#EXTINF:-1,Unknown\nhttp://a.example/2\n");
        station.UseGuides([guide]);
        var one = station.ChannelStreams[0];
        Assert.Equal("Tom & Jerry", one.NowProgramme?.Title);
        Assert.Equal("Next Show", one.NextProgramme?.Title);
        // The show began 30 minutes ago and lasts 60, so progress is about 0.5; the range allows
        // for time passing during the test.
        Assert.InRange(one.NowProgress, 0.45, 0.55);
        Assert.Null(station.ChannelStreams[1].Schedule);
    }

    [Fact]
    public void Now_and_next_skip_what_is_over_and_what_starts_inside_the_current_show()
    {
        var at = new DateTimeOffset(2025, 1, 1, 21, 0, 0, TimeSpan.Zero);
        var stream = new M3UStream
        {
            Schedule =
            [
                new Programme("Over", "", at.AddHours(-1), at),
                new Programme("Film", "", at, at.AddHours(2)),
                new Programme("Inside", "", at.AddHours(1), at.AddHours(1.5)),
                new Programme("After", "", at.AddHours(2), at.AddHours(3))
            ]
        };
        // At 30 minutes past: "Over" has ended, "Film" is on, "Inside" starts within Film and is
        // skipped, so next is "After"; progress is 30 of 120 minutes, 0.25.
        stream.UpdateNowNext(at.AddMinutes(30));
        Assert.Equal("Film", stream.NowProgramme?.Title);
        Assert.Equal("After", stream.NextProgramme?.Title);
        Assert.Equal(0.25, stream.NowProgress);

        // Five hours on every programme has ended, so both are null and progress is 0.
        stream.UpdateNowNext(at.AddHours(5));
        Assert.Null(stream.NowProgramme);
        Assert.Null(stream.NextProgramme);
        Assert.Equal(0, stream.NowProgress);
    }

    [Fact]
    public async Task Channels_outside_the_US_get_no_US_listings()
    {
        var now = DateTimeOffset.UtcNow;
        var xml = $"""
            <tv><programme start="{Time(now.AddMinutes(-5))}" stop="{Time(now.AddMinutes(55))}" channel="Same.us"><title>US Show</title></programme>
            <programme start="{Time(now.AddMinutes(-5))}" stop="{Time(now.AddMinutes(55))}" channel="Same.es"><title>Show</title></programme></tv>
            """;
        using var server = new LoopbackServer();
        // The guide holds a programme for Same.es as well, yet only the .us channel is expected to
        // get listings.
        var guide = await TvGuide.GetAsync(server.Put("us.xml", Encoding.UTF8.GetBytes(xml)));
        var world = new M3UStation { Url = "https://iptv-org.github.io/iptv/index.m3u" };
        await world.GetM3UStreamList("#EXTM3U\n#EXTINF:-1 tvg-id=\"Same.us\",A\nhttp://a.example/1\n#EXTINF:-1 tvg-id=\"Same.es\",B\nhttp://a.example/2\n");
        world.UseGuides([guide]);
        Assert.Equal("US Show", world.ChannelStreams[0].NowProgramme?.Title);
        Assert.Null(world.ChannelStreams[1].Schedule);
    }
}
