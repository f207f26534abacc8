using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TVBrowser.Models;

/// <summary>
/// A programme that is, or will be, recorded. It waits while there are already three recordings running.
/// </summary>
public partial class ScheduledRecording : ObservableObject
{
    /// <summary>
    /// Set anew for each recording made here; a recording read back from JSON keeps the id it was
    /// saved with.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The channel's name, for the user to see.</summary>
    public string Channel { get; set; } = string.Empty;

    /// <summary>
    /// The address played and recorded, taken from the playlist entry by For and handed back by
    /// ToStream.
    /// </summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>The useragent and referrer the channel's playlist asks to be played with.</summary>
    public string UserAgent { get; set; } = string.Empty;
    public string Referrer { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;
    public DateTimeOffset Start { get; set; }
    public DateTimeOffset Stop { get; set; }

    /// <summary>
    /// Not saved, so a recording read back from disk is neither recording nor waiting until it is
    /// started again.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText))]
    [property: JsonIgnore]
    private bool _isRecording;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText))]
    [property: JsonIgnore]
    private bool _isWaiting;

    [JsonIgnore]
    public string WhenText => $"{Start.LocalDateTime:ddd, MMM d}, {Start.LocalDateTime:t} – {Stop.LocalDateTime:t}";

    /// <summary>
    /// Recording wins over waiting when both flags are set. Otherwise, with neither set, it shows
    /// the scheduled time.
    /// </summary>
    [JsonIgnore]
    public string StatusText => IsRecording ? $"Recording now, until {Stop.LocalDateTime:t}"
        : IsWaiting ? $"Waiting: {3} recordings are already running"
        : WhenText;

    /// <summary>
    /// Rebuilds the playlist entry with its useragent and referrer, which the channel asks to be
    /// played with.
    /// </summary>
    public M3UStream ToStream() =>
        new() { channel = Channel, url = Url, userAgent = UserAgent, referrer = Referrer };

    /// <summary>
    /// Copies the programme's times as they are, so the recording runs exactly over the guide's
    /// slot.
    /// </summary>
    public static ScheduledRecording For(M3UStream stream, Programme programme) => new()
    {
        Channel = stream.channel, Url = stream.url, UserAgent = stream.userAgent, Referrer = stream.referrer,
        Title = programme.Title, Start = programme.Start, Stop = programme.Stop
    };
}
