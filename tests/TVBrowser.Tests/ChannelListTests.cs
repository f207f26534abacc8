/*
 * Tests ChannelFilter.Apply's matching, ordering and filters, and ChoiceFilter's checklist and
 * saved value. Channels come from a helper and schedules are set against a fixed Now, so which
 * show is sooner never depends on the clock. Apply also sets or clears MatchedShow on the channels
 * it sees, so the tests read that after each call. ChoiceFilter saves through a callback, and a
 * second filter is built from what the first one saved.
 */
using TVBrowser.Models;
using TVBrowser.Utility;

namespace TVBrowser.Tests;

public class ChannelListTests
{
    /// <summary>
    /// Fixed instant the schedules and ChannelFilterOptions.Now share.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 20, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The address is built from the name, so two channels with the same name share an address;
    /// Schedule stays null, not empty, when no programmes are given.
    /// </summary>
    private static M3UStream Channel(string name, string group = "", int failed = 0, bool hidden = false,
        bool favorite = false, params Programme[] schedule) => new()
    {
        channel = name, url = "http://streams.example/" + name, group = group, FailedStarts = failed,
        IsHidden = hidden, IsFavorite = favorite, Schedule = schedule.Length > 0 ? schedule : null
    };

    [Fact]
    public void The_list_shows_name_matches_then_show_matches_by_start_with_failed_channels_last()
    {
        var later = new Programme("One Big Match", "", Now.AddHours(1), Now.AddHours(2));
        var sooner = new Programme("The One Show", "", Now.AddMinutes(-10), Now.AddMinutes(20));
        var channels = new[]
        {
            Channel("Zed One", "News"),
            Channel("Sports", "Sport", schedule: later),
            Channel("Talk", "Talk", schedule: sooner),
            Channel("Broken One", "News", failed: 1),
            Channel("Hidden One", hidden: true),
            Channel("Alpha One", "News"),
        };
        // The spaces around "one" and its lower case still find "Alpha One", so the text is
        // trimmed and matched without regard to case.
        var options = new ChannelFilterOptions { Text = " one ", SearchShows = true, Now = Now };

        // channels[0] is passed twice but listed once. Name matches come first, in name order
        // (Alpha, Zed); then show matches by start, Talk's show starting 10 minutes before Now
        // ahead of Sports' starting an hour after; Broken One matches by name but goes last for
        // its failed start; Hidden One is left out.
        var listed = ChannelFilter.Apply(channels.Append(channels[0]), options);
        Assert.Equal(["Alpha One", "Zed One", "Talk", "Sports", "Broken One"], listed.Select(c => c.channel));
        // A show match records the programme it matched; a name match leaves MatchedShow null.
        Assert.Same(later, channels[1].MatchedShow);
        Assert.Null(channels[0].MatchedShow);

        // a locked guide searches names only, and clears what the last search matched
        listed = ChannelFilter.Apply(channels, options with { SearchShows = false });
        // Without show search only name matches remain, and Sports' earlier MatchedShow is
        // cleared.
        Assert.Equal(["Alpha One", "Zed One", "Broken One"], listed.Select(c => c.channel));
        Assert.Null(channels[1].MatchedShow);
    }

    [Fact]
    public void Filters_keep_groups_countries_languages_favorites_and_the_channel_playing()
    {
        // "News;World" splits into two groups, and the category "world" matches "World", so the
        // case of group names is ignored.
        var news = Channel("News", "News;World");
        news.Country = "GB";
        news.Languages = ["English"];
        var dead = Channel("Dead", "News", failed: 2, favorite: true);
        var nothing = Channel("Nothing");

        Assert.Equal([news], ChannelFilter.Apply([news, dead, nothing],
            new ChannelFilterOptions { Categories = ["world"], HideAfterFailures = 2 }));
        // Keep holds dead in the list although its 2 failed starts reach HideAfterFailures.
        Assert.Equal([dead], ChannelFilter.Apply([news, dead, nothing],
            new ChannelFilterOptions { FavoritesOnly = true, HideAfterFailures = 2, Keep = dead }));
        // NotListed picks channels with no country and no language; dead comes after nothing
        // because of its failed starts.
        Assert.Equal([nothing, dead], ChannelFilter.Apply([news, dead, nothing],
            new ChannelFilterOptions { Countries = [ChannelFilter.NotListed], Languages = [ChannelFilter.NotListed] }));
        Assert.Equal([news], ChannelFilter.Apply([news, dead, nothing],
            new ChannelFilterOptions { Countries = ["GB"], Languages = ["English"] }));
        // A separate object with the same name and address doesn't keep dead, so Keep is matched
        // as that object, not by its fields.
        Assert.Equal([news, nothing], ChannelFilter.Apply([news, dead, nothing],
            new ChannelFilterOptions { HideAfterFailures = 2, Keep = Channel("Dead") }));
    }

    [Fact]
    public void A_checklist_remembers_what_is_kept_so_new_choices_come_unticked()
    {
        string? saved = null;
        // An empty saved value starts with every choice ticked; the callback receives each new
        // value to store.
        var filter = new ChoiceFilter("", "All", "None", "groups", value => saved = value);
        filter.Update([("a", "A", 1), ("b", "B", 2), ("c", "C", 3)]);
        // With everything ticked there is no active filter, and Text shows the all-text.
        Assert.Null(filter.Active);
        Assert.Equal("All", filter.Text);
        // Labels read "name (count)".
        Assert.Equal("B (2)", filter.Choices[1].Label);

        filter.Choices[2].IsChecked = false;
        // The saved value lists the kept keys joined by commas, and Text lists their display
        // names.
        Assert.Equal("a,b", saved);
        Assert.Equal(["a", "b"], filter.Active!.Order());
        Assert.Equal("A, B", filter.Text);

        // Rebuilt from "a,b", the new key d comes unticked because the saved value names what is
        // kept, not what is dropped.
        var next = new ChoiceFilter(saved, "All", "None", "groups", value => saved = value);
        next.Update([("a", "A", 1), ("b", "B", 2), ("c", "C", 3), ("d", "D", 1)]);
        Assert.Equal([true, true, false, false], next.Choices.Select(c => c.IsChecked));
        next.Include("d");
        Assert.Equal("a,b,d", saved);

        next.CheckNoneCommand.Execute(null);
        // None is saved as "-" with an empty Active set; all is saved as "" with Active null.
        Assert.Equal("-", saved);
        Assert.Empty(next.Active!);
        Assert.Equal("None", next.Text);
        next.CheckAllCommand.Execute(null);
        Assert.Equal("", saved);
        Assert.Null(next.Active);

        // with one choice there is nothing to filter by
        var single = new ChoiceFilter("x", "All", "None", "groups", _ => { });
        // With a single choice HasChoices is false and Active is null, even though the saved "x"
        // doesn't name y.
        single.Update([("y", "Y", 1)]);
        Assert.False(single.HasChoices);
        Assert.Null(single.Active);
    }
}
