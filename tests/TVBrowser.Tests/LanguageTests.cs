/*
 * Tests LanguageIndex, built from a playlist whose group-title names each channel's language, and
 * how For and M3UStation.ApplyLanguages use it. A channel is found by id, by name when it is a US
 * channel, or, on a US feed, by words in its group; the Samsung case reads the country from the id
 * prefix. The index text uses CRLF line ends, so parsing has to accept them.
 */
using TVBrowser.Models;
using TVBrowser.Utility;

namespace TVBrowser.Tests;

public class LanguageTests
{
    /// <summary>
    /// Converted to CRLF so the index is read from Windows-style lines.
    /// </summary>
    private static readonly LanguageIndex Index = LanguageIndex.Parse("""
        #EXTM3U
        #EXTINF:-1 tvg-id="AE24.de@East" tvg-logo="" group-title="German",AE24 (720p)
        http://a.example/1
        #EXTINF:-1 tvg-id="AmericaMic.us" group-title="English",America Mic HD
        http://a.example/2
        #EXTINF:-1 tvg-id="AmericaMic.us@Latino" group-title="Spanish",America Mic HD
        http://a.example/3
        #EXTINF:-1 tvg-id="Blank.fr" group-title="Undefined",Blank
        http://a.example/4
        """.Replace("\n", "\r\n"));

    [Fact]
    public async Task Channels_get_their_languages_by_id_by_US_name_or_by_a_US_feed_s_words()
    {
        var roku = new M3UStation { Url = "https://www.apsattv.com/rok.m3u" };
        await roku.GetM3UStreamList("""
            #EXTM3U
            #EXTINF:-1 tvg-id="AE24.de@West",AE24
            http://a.example/1
            #EXTINF:-1,America Mic (1080p)
            http://a.example/2
            #EXTINF:-1 group-title="Novelas",Drama
            http://a.example/3
            #EXTINF:-1,Drama
            http://a.example/4
            """);
        // AE24.de@West finds AE24.de@East by id; "America Mic (1080p)" finds "America Mic HD" and
        // takes both its languages; the "Novelas" group gives Spanish; a channel with nothing to
        // go on gets English.
        roku.ApplyLanguages(Index);
        Assert.Equal([["German"], ["English", "Spanish"], ["Spanish"], ["English"]],
            roku.ChannelStreams.Select(c => c.Languages));

        var samsung = new M3UStation { Url = M3UStation.SamsungPlaylist };
        await samsung.GetM3UStreamList("#EXTM3U\n#EXTINF:-1 tvg-id=\"US1\",Drama\nhttp://a/1\n#EXTINF:-1 tvg-id=\"GB2\",Drama\nhttp://a/2\n");
        samsung.ApplyLanguages(Index);
        // The US1 id gives English and the GB2 one gives nothing.
        Assert.Equal([["English"], []], samsung.ChannelStreams.Select(c => c.Languages));
    }

    [Fact]
    public void Names_match_only_for_US_channels_and_undefined_languages_are_dropped()
    {
        // Without Country "US" a name match is not tried, "Undefined" is dropped, and "ae24.DE"
        // finds AE24.de@East, ignoring case and the @ part.
        Assert.Empty(Index.For(new M3UStream { channel = "America Mic" }, usPlatform: false));
        Assert.Equal(["English", "Spanish"], Index.For(new M3UStream { channel = "America Mic", Country = "US" }, false));
        Assert.Empty(Index.For(new M3UStream { tvgId = "Blank.fr" }, false));
        Assert.Equal(["German"], Index.For(new M3UStream { tvgId = "ae24.DE" }, false));
    }
}
