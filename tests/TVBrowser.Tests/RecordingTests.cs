/*
 * Tests RecordingFile, which reads a channel title and start time from a recording's file name,
 * and ScheduledRecording, which saves to JSON without its run state and rebuilds the channel's
 * stream. The files are made in a temporary folder that is deleted afterwards, even when an
 * assertion fails.
 */
using System.Text.Json;
using TVBrowser.Models;

namespace TVBrowser.Tests;

public class RecordingTests
{
    [Fact]
    public void A_recording_s_name_gives_its_channel_and_start()
    {
        var folder = Directory.CreateTempSubdirectory("recordings").FullName;
        try
        {
            // The name is "channel yyyy-MM-dd HH.mm", with an optional " (n)" copy number that is
            // also dropped from the title.
            var named = Path.Combine(folder, "BBC One HD 2024-05-01 20.30 (2).mp4");
            var impossible = Path.Combine(folder, "News 2024-13-01 20.30.ts");
            var other = Path.Combine(folder, "holiday.mp4");
            // 3 × 1024 × 1024 bytes shows as "3 MB".
            File.WriteAllBytes(named, new byte[3 * 1024 * 1024]);
            File.WriteAllText(impossible, "");
            File.WriteAllText(other, "");

            var recording = new RecordingFile(named);
            Assert.Equal("BBC One HD", recording.Title);
            Assert.Equal(new DateTime(2024, 5, 1, 20, 30, 0), recording.Started);
            Assert.Equal("3 MB", recording.SizeText);
            // Month 13 is not a date, so the whole name stays the title.
            Assert.Equal("News 2024-13-01 20.30", new RecordingFile(impossible).Title);
            Assert.Equal("holiday", new RecordingFile(other).Title);

            // Hours appear only when there are any; minutes and seconds are two digits after the
            // first field.
            Assert.Equal("1:05:03", RecordingFile.FormatLength(new TimeSpan(1, 5, 3)));
            Assert.Equal("4:07", RecordingFile.FormatLength(new TimeSpan(0, 4, 7)));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void A_scheduled_recording_keeps_the_channel_s_address_and_headers_and_saves_without_its_state()
    {
        var stream = new M3UStream { channel = "One", url = "http://streams.example/one", userAgent = "Agent", referrer = "http://ref/" };
        // The times carry a +2 hour offset, and the round trip must return them equal.
        var show = new Programme("Film", "", new DateTimeOffset(2025, 6, 1, 20, 0, 0, TimeSpan.FromHours(2)),
            new DateTimeOffset(2025, 6, 1, 22, 0, 0, TimeSpan.FromHours(2)));
        var item = ScheduledRecording.For(stream, show);
        item.IsRecording = true;

        var json = JsonSerializer.Serialize(item);
        // IsRecording is run state, so it isn't written and comes back false.
        Assert.DoesNotContain("IsRecording", json);
        var back = JsonSerializer.Deserialize<ScheduledRecording>(json)!;
        Assert.Equal(item.Id, back.Id);
        Assert.Equal(show.Start, back.Start);
        Assert.Equal(show.Stop, back.Stop);
        Assert.False(back.IsRecording);

        var replayed = back.ToStream();
        // The rebuilt stream keeps the address and the user agent and referrer headers.
        Assert.Equal(("One", "http://streams.example/one", "Agent", "http://ref/"),
            (replayed.channel, replayed.url, replayed.userAgent, replayed.referrer));
        Assert.Equal("Waiting: 3 recordings are already running", new ScheduledRecording { IsWaiting = true }.StatusText);
    }
}
