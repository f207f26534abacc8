using System.Collections.Generic;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using LibVLCSharp.Shared;

namespace TVBrowser.Models;

public partial class M3UStream : ObservableObject
{
    public string channel { get; set; } = string.Empty;

    public string url { get; set; } = string.Empty;

    public string logo { get; set; } = string.Empty;

    public string group { get; set; } = string.Empty;

    public string userAgent { get; set; } = string.Empty;

    public string referrer { get; set; } = string.Empty;

    public string tvgId { get; set; } = string.Empty;

    /// <summary>
    /// Programmes from the TV schedules, matched to this channel.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<Programme>? Schedule { get; set; }

    [ObservableProperty]
    [property: JsonIgnore]
    private Programme? _nowProgramme;

    [ObservableProperty]
    [property: JsonIgnore]
    private Programme? _nextProgramme;

    /// <summary>
    /// The programme that was matched on this channel. Null when there is none.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MatchedShowText))]
    [property: JsonIgnore]
    private Programme? _matchedShow;

    /// <summary>
    /// How far through NowProgramme we are, 0–1.
    /// </summary>
    [ObservableProperty]
    [property: JsonIgnore]
    private double _nowProgress;

    /// <summary>
    /// Whether the user has pinned this channel.
    /// </summary>
    [ObservableProperty]
    private bool _isFavorite;

    /// <summary>
    /// How many times in a row this one hasn't played.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FailedText))]
    [property: JsonIgnore]
    private int _failedStarts;

    /// <summary>
    /// Whether the last failure was the check (can't be reached) rather than the channel's own
    /// player.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FailedText))]
    [property: JsonIgnore]
    private bool _failedOnCheck;

    [ObservableProperty]
    private bool _isHidden;

    public void UpdateNowNext(System.DateTimeOffset now)
    {
        // Skip anything that has already finished, then take the first that is happening now
        // and the first that hasn't started yet.
        Programme? now2 = null;
        Programme? next = null;

        if (Schedule != null)
        {
            // Assumes the schedule is in start order, since the loop stops at the first programme
            // that qualifies as next.
            foreach (var programme in Schedule)
            {
                // A programme ending exactly now counts as finished, so at 21:00 one running
                // 20:00–21:00 gives way to one starting at 21:00.
                if (programme.Stop <= now)
                {
                    continue;
                }

                if (programme.Start <= now)
                {
                    // Overlapping entries keep the first one in schedule order; later ones that
                    // also cover now are skipped.
                    now2 ??= programme;
                    continue;
                }

                // A programme that starts inside the current one is passed over, so Next is the
                // first one starting at or after Now ends; with no Now, the first one still to
                // come.
                if (programme.Start >= (now2?.Stop ?? now))
                {
                    next = programme;
                    break;
                }
            }
        }

        NowProgramme = now2;
        NextProgramme = next;
        // With nothing on now, progress falls back to 0 rather than keeping the last value.
        NowProgress = now2?.ProgressAt(now) ?? 0;
    }

    [JsonIgnore]
    public string? MatchedShowText => MatchedShow != null ? $"{MatchedShow.Title} · {MatchedShow.TimeText}" : null;

    /// <summary>
    /// Passes the stream's user agent and referrer on to the player.
    /// </summary>
    public void AddHttpOptions(Media media)
    {
        // Options are only added when set, so an empty value never reaches the player as an empty
        // header.
        if (!string.IsNullOrEmpty(userAgent))
        {
            media.AddOption($":http-user-agent={userAgent}");
        }

        if (!string.IsNullOrEmpty(referrer))
        {
            media.AddOption($":http-referrer={referrer}");
        }
    }

    [JsonIgnore]
    public string[] Groups => group.Split(';', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);

    [JsonIgnore]
    public string GroupText => string.Join(" · ", Groups);

    [JsonIgnore]
    public string? FailedText => FailedStarts switch
    {
        0 => null,
        1 when FailedOnCheck => "Didn't answer when checked",
        1 => "Didn't play last time",
        _ when FailedOnCheck => $"Didn't answer the last {FailedStarts} checks",
        _ => $"Didn't play the last {FailedStarts} times",
    };

    /// <summary>The channel's own country, when the feed gave one.</summary>
    [JsonIgnore]
    public string Country { get; set; } = string.Empty;

    /// <summary>Its own languages, when the feed gave them.</summary>
    [JsonIgnore]
    public string[] Languages { get; set; } = [];
}
