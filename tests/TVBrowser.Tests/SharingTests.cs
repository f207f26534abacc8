/*
 * Serves a generated MP3 from a LoopbackServer, has Restream play it through LibVLC, and checks
 * that ServeAsync writes bytes to the viewer while it is still running.
 */
using LibVLCSharp.Shared;
using TVBrowser.Models;
using TVBrowser.Utility;

namespace TVBrowser.Tests;

/// <summary>Plays through the real LibVLC (on Debian, libvlc-dev and vlc-plugin-base).</summary>
public class SharingTests
{
    [Fact]
    public async Task The_first_viewer_gets_the_channel_once_the_player_s_output_is_up()
    {
        using var server = new LoopbackServer();
        // MPEG audio frames of silence, each led by its header (128 kbit/s, 44.1 kHz)
        var frame = new byte[417];
        new byte[] { 0xFF, 0xFB, 0x90, 0x64 }.CopyTo(frame, 0);
        // 2000 frames of 417 bytes give 834,000 bytes.
        var url = server.Put("live.mp3", Enumerable.Repeat(frame, 2000).SelectMany(f => f).ToArray(), "audio/mpeg");

        var restream = new Restream();
        restream.Attach(new LibVLC("--quiet"));
        restream.SetChannel(new M3UStream { url = url, channel = "Test" });

        using var viewer = new MemoryStream();
        using var leave = new CancellationTokenSource();
        var watching = restream.ServeAsync(viewer, leave.Token);
        // Polls every 100 ms up to 200 times, about 20 seconds, and stops early once data arrives
        // or serving ends.
        for (int i = 0; i < 200 && !watching.IsCompleted && viewer.Length == 0; i++)
            await Task.Delay(100);

        Assert.False(watching.IsCompleted);
        Assert.True(viewer.Length > 0);
        leave.Cancel();
        await watching;
        restream.StopAll();
    }
}
