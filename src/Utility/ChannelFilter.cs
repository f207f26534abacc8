using System;
using System.Collections.Generic;
using System.Linq;
using TVBrowser.Models;

namespace TVBrowser.Utility;

/// <summary>
/// Every control that changes what the left pane shows, in one value.
///
/// Passed as a value rather than read from the window's controls because
/// <see cref="ChannelFilter.Apply"/> may run on a background thread.
/// </summary>
public sealed record ChannelFilterOptions
{
    public string Text { get; init; } = "";
    public bool FavoritesOnly { get; init; }
    public bool LeaveOutHidden { get; init; } = true;

    // Categories are compared lower-cased, as CategoryKeys gives them.
    public HashSet<string>? Categories { get; init; }
    public HashSet<string>? Countries { get; init; }
    public HashSet<string>? Languages { get; init; }

    /// <summary>
    /// Stop listing a channel once it has failed this many times.
    /// Null keeps every channel, however dead.
    /// </summary>
    public int? HideAfterFailures { get; init; }

    /// <summary>
    /// The channel being played or watched. Listed regardless of
    /// <see cref="HideAfterFailures"/>, so that it does not vanish from
    /// the list while it is in use.
    /// </summary>
    public M3UStream? Keep { get; init; }

    public bool SearchShows { get; init; }
    public DateTimeOffset Now { get; init; } = DateTimeOffset.Now;
}

/// <summary>
/// Decides which channels the left pane shows.
///
/// Static and dependent on nothing in the window, so the rules are testable on their own.
/// </summary>
public static class ChannelFilter
{
    public const string NotListed = "?";

    /// <summary>
    /// Missing country and missing languages or groups share the "?" key, so a filter can tick "not
    /// listed" like any other value.
    /// </summary>
    public static string CountryKey(M3UStream s)
        => string.IsNullOrEmpty(s.Country) ? NotListed : s.Country;

    public static IEnumerable<string> LanguageKeys(M3UStream s)
        => s.Languages.Length > 0 ? s.Languages : [NotListed];

    public static IEnumerable<string> CategoryKeys(M3UStream s)
        => s.Groups.Length > 0 ? s.Groups.Select(g => g.ToLowerInvariant()) : [NotListed];

    /// <summary>
    /// The first programme not yet over at <paramref name="now"/> whose title contains
    /// <paramref name="text"/>, or null.
    ///
    /// Only a schedule the channel already holds is searched.
    /// </summary>
    public static Programme? FindShow(M3UStream x, string text, DateTimeOffset now)
        => x.Schedule?.FirstOrDefault(p => p.Stop > now && p.Title.Contains(text, StringComparison.OrdinalIgnoreCase));

    private static bool NameMatches(M3UStream x, ChannelFilterOptions o)
        => string.IsNullOrWhiteSpace(o.Text)
           || x.channel.Contains(o.Text.Trim(), StringComparison.OrdinalIgnoreCase);

    private static Programme? ShowMatch(M3UStream x, ChannelFilterOptions o)
    {
        // A name match wins, so a channel matched by name has no MatchedShow and sorts with the
        // name matches.
        if (!o.SearchShows || string.IsNullOrWhiteSpace(o.Text) || NameMatches(x, o)) return null;
        return FindShow(x, o.Text.Trim(), o.Now);
    }

    public static bool Matches(M3UStream x, ChannelFilterOptions o)
    {
        if (o.FavoritesOnly && !x.IsFavorite) return false;
        if (o.LeaveOutHidden && x.IsHidden) return false;

        if (!NameMatches(x, o) && ShowMatch(x, o) == null) return false;

        // Null means every box in the group is ticked - filtering down to the whole set anyway.
        if (o.Categories != null && !CategoryKeys(x).Any(o.Categories.Contains)) return false;
        // Compared by reference, so Keep must be the same instance as the listed channel, not an
        // equal copy.
        if (o.HideAfterFailures is { } dead && x.FailedStarts >= dead && !ReferenceEquals(x, o.Keep)) return false;
        if (o.Countries != null && !o.Countries.Contains(CountryKey(x))) return false;
        if (o.Languages != null && !LanguageKeys(x).Any(o.Languages.Contains)) return false;

        return true;
    }

    /// <summary>
    /// Every channel in <paramref name="channels"/> that matches, in the order the left pane lists them.
    ///
    /// Meant to run on a background thread against a snapshot of those
    /// channels - the caller brings the result onto the UI thread.
    /// </summary>
    public static List<M3UStream> Apply(IEnumerable<M3UStream> channels, ChannelFilterOptions o)
    {
        // Join each channel to its matching programme here rather than searching again
        // when the rows are drawn. One pass keeps the ordering and MatchedShow agreeing
        // on which show matched.
        var kept = new List<(M3UStream, Programme?)>();

        // The same channel may arrive more than once; it is listed once.
        var seen = new HashSet<M3UStream>();
        foreach (var x in channels)
        {
            // Uses M3UStream equality; a duplicate is dropped before Matches, so its MatchedShow
            // keeps the first pass's value.
            if (!seen.Add(x)) continue;

            if (!Matches(x, o))
            {
                // Cleared so a channel that no longer matches does not keep showing a programme
                // from an earlier filter.
                x.MatchedShow = null;
                continue;
            }

            var show = ShowMatch(x, o);
            x.MatchedShow = show;
            kept.Add((x, show));
        }

        return kept
            // Channels that have failed go last. They are listed, not hidden, but grouping
            // them keeps the working ones at the top.
            .OrderBy(t => t.Item1.FailedStarts > 0)
            // Channels matched by name come before those matched by a show, and those
            // matched by a show are ordered by when it starts.
            .ThenBy(t => t.Item2 != null)
            .ThenBy(t => t.Item2?.Start ?? DateTimeOffset.MinValue)
            .ThenBy(t => t.Item1.channel)
            .Select(t => t.Item1)
            .ToList();
    }
}
