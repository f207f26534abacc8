using System;

namespace TVBrowser.Models;

public sealed record Programme(string Title, string Description, DateTimeOffset Start, DateTimeOffset Stop)
{
    public string TimeText => $"{Start.LocalDateTime:t} – {Stop.LocalDateTime:t}";

    /// <summary>
    /// How far through this programme we are, from 0 at Start to 1 at Stop. An instant one
    /// (start == stop) has no length to be through anything of.
    /// </summary>
    public double ProgressAt(DateTimeOffset now)
    {
        var length = (Stop - Start).TotalSeconds;

        // Clamped so that times before Start give 0 and after Stop give 1; e.g. 15 minutes into a
        // 60-minute show gives 0.25.
        return length <= 0 ? 0 : Math.Clamp((now - Start).TotalSeconds / length, 0, 1);
    }
}
